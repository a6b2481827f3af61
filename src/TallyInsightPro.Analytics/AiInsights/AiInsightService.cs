/*
 * Builds a list of rule-based business insights for one company by querying the sales,
 * profitability and inventory analytics services and turning threshold crossings into AiInsight
 * records. GetInsightsAsync fixes today's date once and runs five private helpers, each appending
 * zero or more insights to one shared list. Most comparisons use the 30 days ending today against
 * the 30 days before them. Each insight carries a JSON drill-down filter serialized from an
 * anonymous object.
 */
using System.Text.Json;
using TallyInsightPro.Analytics.Inventory;
using TallyInsightPro.Analytics.Profitability;
using TallyInsightPro.Analytics.Sales;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Analytics.AiInsights;

/// <summary>
/// Rules/templates implementation of <see cref="IAiInsightService"/> (no external AI call).
/// Composes the existing analytics services and emits structured insights.
/// </summary>
public sealed class AiInsightService : IAiInsightService
{
    /// <summary>
    /// Appears only in the outstanding insight's wording; which rows qualify is decided by the
    /// ageing report's Bucket90Plus column, so changing this number alters the text, not the
    /// selection.
    /// </summary>
    private const int HighOutstandingAgeDays = 90;
    /// <summary>
    /// Compared against the negated change, so a drop of exactly 15% triggers: prior 1000, current
    /// 850 gives -15, which is &lt;= -15.
    /// </summary>
    private const decimal DecliningSalesThresholdPercent = 15m; // alert when sales drop by this % or more
    /// <summary>
    /// Passed to the inventory service as its window and repeated in the title, explanation and
    /// filter.
    /// </summary>
    private const int DeadStockWindowDays = 180;

    private readonly SalesAnalysisService _salesAnalysis;
    private readonly ProfitabilityAnalysisService _profitabilityAnalysis;
    private readonly InventoryAnalysisService _inventoryAnalysis;

    public AiInsightService(
        SalesAnalysisService salesAnalysis,
        ProfitabilityAnalysisService profitabilityAnalysis,
        InventoryAnalysisService inventoryAnalysis)
    {
        _salesAnalysis = salesAnalysis;
        _profitabilityAnalysis = profitabilityAnalysis;
        _inventoryAnalysis = inventoryAnalysis;
    }

    public async Task<IReadOnlyList<AiInsight>> GetInsightsAsync(int companyId, CancellationToken ct = default)
    {
        var insights = new List<AiInsight>();
        // Taken once so every helper uses the same reference day; DateTime.Today reads the local
        // clock.
        var today = DateOnly.FromDateTime(DateTime.Today);

        // Helpers are awaited one at a time and append in this order, so the returned list follows
        // this category sequence.
        await AddTopSellingProductInsight(companyId, today, insights, ct);
        await AddDecliningSalesInsight(companyId, today, insights, ct);
        await AddHighOutstandingInsight(companyId, insights, ct);
        await AddDeadStockInsight(companyId, insights, ct);
        await AddProfitabilityTrendInsight(companyId, today, insights, ct);

        return insights;
    }

    private async Task AddTopSellingProductInsight(int companyId, DateOnly today, List<AiInsight> insights, CancellationToken ct)
    {
        var from = today.AddDays(-30);
        // Requests a single product; the filter later reuses the same from/to pair.
        var top = await _salesAnalysis.GetTopProductsAsync(companyId, from, today, 1, ct);
        // No sales in the window means no top-seller insight.
        if (top.Count == 0)
            return;

        var t = top[0];
        insights.Add(new AiInsight(
            Category: "Top Selling Products",
            Title: $"{t.ProductName} is your top seller",
            Explanation: $"{t.ProductName} generated {t.TotalAmount:N0} in sales over the last 30 days ({t.TotalQuantity:N0} units).",
            DrillDownFilterJson: JsonSerializer.Serialize(new { StockItemName = t.ProductName, From = from, To = today }),
            Severity: InsightSeverity.Info));
    }

    private async Task AddDecliningSalesInsight(int companyId, DateOnly today, List<AiInsight> insights, CancellationToken ct)
    {
        var currentPeriod = await _salesAnalysis.GetDailySalesAsync(companyId, today.AddDays(-30), today, ct);
        // The prior window ends the day before the current window starts.
        var priorPeriod = await _salesAnalysis.GetDailySalesAsync(companyId, today.AddDays(-60), today.AddDays(-31), ct);

        var currentTotal = currentPeriod.Sum(r => r.TotalAmount);
        var priorTotal = priorPeriod.Sum(r => r.TotalAmount);
        // Skipping a non-positive prior total avoids dividing by zero and a meaningless
        // percentage.
        if (priorTotal <= 0)
            return;

        // Example: prior 2000, current 1500 gives (1500 - 2000) / 2000 * 100 = -25, which passes
        // the threshold and is shown as 25.0%.
        var changePercent = (currentTotal - priorTotal) / priorTotal * 100m;
        if (changePercent <= -DecliningSalesThresholdPercent)
        {
            insights.Add(new AiInsight(
                Category: "Declining Sales",
                Title: "Sales dropped compared to the previous month",
                Explanation: $"Sales are down {Math.Abs(changePercent):N1}% over the last 30 days ({currentTotal:N0}) versus the prior 30 days ({priorTotal:N0}).",
                DrillDownFilterJson: JsonSerializer.Serialize(new { From = today.AddDays(-30), To = today }),
                Severity: InsightSeverity.Warning));
        }
    }

    private async Task AddHighOutstandingInsight(int companyId, List<AiInsight> insights, CancellationToken ct)
    {
        var ageing = await _profitabilityAnalysis.GetOutstandingAgeingAsync(companyId, ct);
        // Keeps at most five ledgers with a positive 90-plus balance, largest first; each becomes
        // its own Critical insight.
        var overdue = ageing
            .Where(r => r.Bucket90Plus > 0)
            .OrderByDescending(r => r.Bucket90Plus)
            .Take(5);

        foreach (var row in overdue)
        {
            insights.Add(new AiInsight(
                Category: "High Outstanding Customers",
                Title: $"{row.LedgerName} has dues older than {HighOutstandingAgeDays} days",
                Explanation: $"{row.LedgerName} has {row.Bucket90Plus:N0} outstanding for more than {HighOutstandingAgeDays} days.",
                DrillDownFilterJson: JsonSerializer.Serialize(new { ledgerName = row.LedgerName }),
                Severity: InsightSeverity.Critical));
        }
    }

    private async Task AddDeadStockInsight(int companyId, List<AiInsight> insights, CancellationToken ct)
    {
        var deadStock = await _inventoryAnalysis.GetDeadStockAsync(companyId, DeadStockWindowDays, ct);
        // One summary insight covers all dead items, and none is added when the list is empty.
        if (deadStock.Count == 0)
            return;

        insights.Add(new AiInsight(
            Category: "Dead Stock Alerts",
            Title: $"{deadStock.Count} item(s) with no movement in {DeadStockWindowDays}+ days",
            Explanation: $"{deadStock.Count} stock item(s) have had zero movement for at least {DeadStockWindowDays} days. Review for write-off or clearance pricing.",
            DrillDownFilterJson: JsonSerializer.Serialize(new { ageDays = DeadStockWindowDays }),
            Severity: InsightSeverity.Warning));
    }

    private async Task AddProfitabilityTrendInsight(int companyId, DateOnly today, List<AiInsight> insights, CancellationToken ct)
    {
        var current = await _profitabilityAnalysis.GetProfitabilityAsync(companyId, today.AddDays(-30), today, ct);
        var prior = await _profitabilityAnalysis.GetProfitabilityAsync(companyId, today.AddDays(-60), today.AddDays(-31), ct);

        // A zero prior profit would divide by zero, so no trend is reported.
        if (prior.NetProfit == 0)
            return;

        // Dividing by the absolute prior profit keeps the sign tied to the direction of change
        // even from a loss: prior -1000, current -500 gives 500 / 1000 * 100 = +50, reported as up
        // 50.0%; prior 4000, current 3000 gives -25, down 25.0% with Warning.
        var changePercent = (current.NetProfit - prior.NetProfit) / Math.Abs(prior.NetProfit) * 100m;
        // A change of exactly zero counts as up and stays Info.
        var trend = changePercent >= 0 ? "up" : "down";
        insights.Add(new AiInsight(
            Category: "Profitability Trends",
            Title: $"Net profit is {trend} {Math.Abs(changePercent):N1}% month-over-month",
            Explanation: $"Net profit for the last 30 days is {current.NetProfit:N0}, versus {prior.NetProfit:N0} for the prior 30 days.",
            DrillDownFilterJson: JsonSerializer.Serialize(new { From = today.AddDays(-30), To = today }),
            Severity: changePercent < 0 ? InsightSeverity.Warning : InsightSeverity.Info));
    }
}
