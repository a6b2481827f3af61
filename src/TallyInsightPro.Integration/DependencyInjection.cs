using Microsoft.Extensions.DependencyInjection;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Integration.Mapping;
using TallyInsightPro.Integration.Sync;
using TallyInsightPro.Integration.TallyXml;

namespace TallyInsightPro.Integration;

/// <summary>
/// One-line registration hook for the Integration layer's services. It only knows about
/// <see cref="IServiceCollection"/> itself and the concrete types of this layer.
/// </summary>
public static class DependencyInjection
{
    /// <summary>Registers the HTTP client (with its own retry + circuit-breaker resilience pipeline), the Tally mapper, the sync pipeline steps, and the scheduler.</summary>
    public static IServiceCollection AddIntegration(
        this IServiceCollection services,
        string tallyHost,
        int tallyPort)
    {
        services.AddSingleton<ITallyHttpClient>(_ => new TallyHttpClient(tallyHost, tallyPort));
        services.AddSingleton<TallyToDomainMapper>();
        services.AddScoped<MasterSyncStep>();
        services.AddScoped<VoucherSyncStep>();
        services.AddScoped<SyncHistoryLogger>();
        services.AddScoped<ISyncService, SyncOrchestrator>();
        services.AddScoped<TallyStatisticsProbe>();
        services.AddSingleton<SyncScheduler>();

        return services;
    }
}
