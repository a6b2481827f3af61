/*
 * Stores one SyncHistory row per sync attempt. StartAsync inserts and saves the row at once, so it
 * is stored before the sync runs. CompleteAsync must be given that same entry to stamp the end
 * time, record count and error.
 */
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Integration.Sync;

/// <summary>
/// Records sync attempts in SyncHistory for monitoring and troubleshooting.
/// </summary>
public sealed class SyncHistoryLogger
{
    private readonly IUnitOfWork _unitOfWork;

    public SyncHistoryLogger(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// StartedAt is taken in UTC. Completion fields stay unset until CompleteAsync is called.
    /// </summary>
    public async Task<SyncHistory> StartAsync(int companyId, SyncType syncType, CancellationToken ct = default)
    {
        var entry = new SyncHistory
        {
            CompanyId = companyId,
            SyncType = syncType,
            StartedAt = DateTime.UtcNow
        };
        await _unitOfWork.Repository<SyncHistory>().AddAsync(entry, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return entry;
    }

    /// <summary>
    /// Overwrites ErrorMessage with the value passed, including null. CompletedAt is also in UTC.
    /// </summary>
    public async Task CompleteAsync(SyncHistory entry, int recordsSynced, string? errorMessage, CancellationToken ct = default)
    {
        entry.CompletedAt = DateTime.UtcNow;
        entry.RecordsSynced = recordsSynced;
        entry.ErrorMessage = errorMessage;
        _unitOfWork.Repository<SyncHistory>().Update(entry);
        await _unitOfWork.SaveChangesAsync(ct);
    }
}
