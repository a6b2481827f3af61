/*
 * Adds the analytics services to a service collection with scoped lifetime, so each DI scope gets
 * one instance of each, and returns the same collection so registration calls can be chained.
 */
namespace TallyInsightPro.Analytics;

using Microsoft.Extensions.DependencyInjection;
using TallyInsightPro.Analytics.AiInsights;
using TallyInsightPro.Analytics.Sales;
using TallyInsightPro.Analytics.Purchase;
using TallyInsightPro.Analytics.Inventory;
using TallyInsightPro.Analytics.Profitability;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Analytics.Statistics;

/// <summary>
/// Registers TallyInsightPro.Analytics services in the DI container.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Add analytics.
    /// </summary>
    public static IServiceCollection AddAnalytics(this IServiceCollection services)
    {
        services.AddScoped<SalesAnalysisService>();
        services.AddScoped<PurchaseAnalysisService>();
        services.AddScoped<InventoryAnalysisService>();
        services.AddScoped<ProfitabilityAnalysisService>();
        services.AddScoped<StatisticsService>();
        // Only the AI insight service is registered behind an interface; the other five are
        // resolved by their concrete class.
        services.AddScoped<IAiInsightService, AiInsightService>();
        return services;
    }
}
