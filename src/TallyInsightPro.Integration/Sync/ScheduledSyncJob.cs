using Microsoft.EntityFrameworkCore;
using Quartz;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Integration.Sync;

/// <summary>
/// Quartz job that runs scheduled sync for all active companies.
/// Uses [DisallowConcurrentExecution] so only one run at a time.
/// </summary>
[DisallowConcurrentExecution]
public sealed class ScheduledSyncJob : IJob
{
    private readonly ISyncService _syncService;
    private readonly IUnitOfWork _unitOfWork;

    public ScheduledSyncJob(ISyncService syncService, IUnitOfWork unitOfWork)
    {
        _syncService = syncService;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Syncs companies one after another in a single run; cancellation of the job stops both the
    /// company query and the current sync.
    /// </summary>
    public async Task Execute(IJobExecutionContext context)
    {
        var companyIds = await _unitOfWork.Repository<Company>()
            .Query(asNoTracking: true)
            .Where(c => c.IsActive)
            .Select(c => c.CompanyId)
            .ToListAsync(context.CancellationToken);

        foreach (var companyId in companyIds)
        {
            // An exception from one company's sync ends the run, so later companies in the list
            // are skipped until the next trigger.
            await _syncService.SyncCompanyAsync(companyId, false, null, context.CancellationToken);
        }
    }
}
