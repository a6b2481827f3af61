/*
 * Builds a read-only summary of one company's locally stored data: counts of master records, the
 * full voucher date span, voucher count and amount within a date range grouped by voucher type,
 * and the latest completed sync. Every query goes through the unit of work's repositories and is
 * awaited one at a time. The per-type grouping runs in memory after the in-range rows are loaded.
 */
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Analytics.Statistics;

/// <summary>Local-only counters + date range + per-voucher-type rollup. No upstream calls.</summary>
public sealed class StatisticsService
{
    private readonly IUnitOfWork _unitOfWork;

    public StatisticsService(IUnitOfWork unitOfWork) { _unitOfWork = unitOfWork; }

    public async Task<LocalStatistics> GetLocalStatisticsAsync(
        int companyId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // The counts run one after another because a single EF Core context cannot run concurrent
        // queries.
        // The "Primary" group that sync creates for ledgers at Tally's root is left out: Tally
        // never lists its root, so the count compares with Tally's.
        var groupCount        = await _unitOfWork.Repository<Group>().Query(true).CountAsync(g  => g.CompanyId  == companyId && g.Name != "Primary", ct);
        var ledgerCount       = await _unitOfWork.Repository<Ledger>().Query(true).CountAsync(l => l.CompanyId  == companyId, ct);
        var stockItemCount    = await _unitOfWork.Repository<StockItem>().Query(true).CountAsync(si => si.CompanyId == companyId, ct);
        var godownCount       = await _unitOfWork.Repository<Godown>().Query(true).CountAsync(g  => g.CompanyId  == companyId, ct);
        var costCentreCount   = await _unitOfWork.Repository<CostCentre>().Query(true).CountAsync(c => c.CompanyId == companyId, ct);
        var voucherTypeCount  = await _unitOfWork.Repository<VoucherType>().Query(true).CountAsync(vt => vt.CompanyId == companyId, ct);

        // This query is not executed here; the date span and the range filter reuse it, and each
        // await sends its own query.
        var vouchersInCompany = _unitOfWork.Repository<Voucher>().Query(true).Where(v => v.CompanyId == companyId);
        // Casting to a nullable date makes MinAsync and MaxAsync return null for a company with no
        // vouchers instead of throwing.
        var minDate           = await vouchersInCompany.Select(v => (DateOnly?)v.VoucherDate).MinAsync(ct);
        var maxDate           = await vouchersInCompany.Select(v => (DateOnly?)v.VoucherDate).MaxAsync(ct);

        // Both bounds are inclusive; unlike the earliest and latest dates, this filter limits the
        // type rollup and the totals.
        var inRange = vouchersInCompany.Where(v => v.VoucherDate >= from && v.VoucherDate <= to);
        var byType = await inRange
            .Select(v => new { Name = v.VoucherType!.Name, v.TotalAmount })
            .ToListAsync(ct);

        // For example, Sales rows of 100, 200 and 50 plus one Receipt of 400 give Sales (3, 350)
        // before Receipt (1, 400), because the order is by count, not amount.
        var voucherTypeStats = byType
            .GroupBy(r => r.Name)
            .Select(g => new VoucherTypeStat(g.Key, g.Count(), g.Sum(r => r.TotalAmount)))
            .OrderByDescending(s => s.Count)
            .ToList();

        var lastSync = await _unitOfWork.Repository<SyncHistory>().Query(true)
            .Where(s => s.CompanyId == companyId && s.CompletedAt != null)
            .OrderByDescending(s => s.CompletedAt)
            .FirstOrDefaultAsync(ct);

        // The voucher count and amount cover only the date range. LastSyncSucceeded is null when
        // no completed sync exists, and otherwise true exactly when that sync's error message is
        // null.
        return new LocalStatistics(
            GroupCount: groupCount,
            LedgerCount: ledgerCount,
            StockItemCount: stockItemCount,
            GodownCount: godownCount,
            CostCentreCount: costCentreCount,
            VoucherTypeCount: voucherTypeCount,
            TotalVoucherCount: byType.Count,
            TotalVoucherAmount: byType.Sum(r => r.TotalAmount),
            EarliestVoucherDate: minDate,
            LatestVoucherDate: maxDate,
            ByVoucherType: voucherTypeStats,
            LastSyncCompletedAt: lastSync?.CompletedAt,
            LastSyncSucceeded: lastSync is null ? null : lastSync.ErrorMessage is null,
            LastSyncRecordsSynced: lastSync?.RecordsSynced);
    }
}
