using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Analytics.Statistics;

/// <summary>
/// Snapshot of the local mirror's collection counts and voucher-side aggregates.
/// </summary>
/// <param name="GroupCount">Number of <see cref="Group"/> rows in the local mirror, less the "Primary" group sync creates.</param>
/// <param name="LedgerCount">Number of <see cref="Ledger"/> rows.</param>
/// <param name="StockItemCount">Number of <see cref="StockItem"/> rows.</param>
/// <param name="GodownCount">Number of <see cref="Godown"/> rows.</param>
/// <param name="CostCentreCount">Number of <see cref="CostCentre"/> rows.</param>
/// <param name="VoucherTypeCount">Number of <see cref="VoucherType"/> rows.</param>
/// <param name="TotalVoucherCount">Total voucher count across all dates and types.</param>
/// <param name="TotalVoucherAmount">Sum of <see cref="Voucher.TotalAmount"/>, signed as Tally stores it.</param>
/// <param name="EarliestVoucherDate">Earliest voucher date in the mirror, or <c>null</c> when the mirror has no vouchers.</param>
/// <param name="LatestVoucherDate">Latest voucher date in the mirror, or <c>null</c> when the mirror has no vouchers.</param>
/// <param name="ByVoucherType">Per-type count + total, descending by count.</param>
/// <param name="LastSyncCompletedAt">End-time of the most recent successful sync, or <c>null</c> when no sync has completed yet.</param>
/// <param name="LastSyncSucceeded">Whether the most recent sync completed without errors. <c>null</c> when no sync has run yet.</param>
/// <param name="LastSyncRecordsSynced">Row count merged by the most recent sync, or <c>null</c> when no sync has completed yet.</param>
public sealed record LocalStatistics(
    int GroupCount,
    int LedgerCount,
    int StockItemCount,
    int GodownCount,
    int CostCentreCount,
    int VoucherTypeCount,
    int TotalVoucherCount,
    decimal TotalVoucherAmount,
    DateOnly? EarliestVoucherDate,
    DateOnly? LatestVoucherDate,
    IReadOnlyList<VoucherTypeStat> ByVoucherType,
    DateTime? LastSyncCompletedAt,
    bool? LastSyncSucceeded,
    int? LastSyncRecordsSynced);

/// <summary>One row of the per-voucher-type aggregate, ordered descending by <see cref="Count"/>.</summary>
/// <param name="VoucherTypeName">Tally voucher-type display name (e.g. "Sales", "Receipt").</param>
/// <param name="Count">Total vouchers of this type in the mirror.</param>
/// <param name="TotalAmount">Signed sum of <see cref="Voucher.TotalAmount"/> for this type.</param>
public sealed record VoucherTypeStat(string VoucherTypeName, int Count, decimal TotalAmount);
