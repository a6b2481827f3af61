using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Analytics.Purchase;

/// <summary>
/// Purchase analytics over the vendor side (credit lines) of vouchers with the Purchase voucher
/// type.
/// </summary>
public sealed class PurchaseAnalysisService
{
    private const string PurchaseVoucherTypeName = "Purchase";
    private readonly IUnitOfWork _unitOfWork;

    public PurchaseAnalysisService(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

    private IQueryable<VoucherEntry> PurchaseEntries(int companyId, DateOnly from, DateOnly to)
    {
        // Entries without a ledger are dropped here, so totals cover only ledger-linked entries
        // and the vendor query can dereference the ledger. Only credit lines are the vendor's; the
        // debit lines (the purchase ledger, taxes) are the same purchase seen from the other side.
        return _unitOfWork.Repository<VoucherEntry>().Query(true)
            .Where(e => e.Voucher.CompanyId == companyId
                        && e.Voucher.VoucherType.Name == PurchaseVoucherTypeName
                        && e.Voucher.VoucherDate >= from
                        && e.Voucher.VoucherDate <= to
                        && e.LedgerId != null
                        && !e.IsDebit);
    }

    /// <summary>Daily total purchase amount across purchase vouchers in the date range.</summary>
    public async Task<IReadOnlyList<PurchaseByPeriodRow>> GetDailyPurchasesAsync(
        int companyId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Only date and amount are fetched; grouping and summing happen in memory after the query
        // runs, so every matching entry is loaded first.
        var rows = await PurchaseEntries(companyId, from, to)
            .Select(e => new { e.Voucher.VoucherDate, e.Amount })
            .ToListAsync(ct);

        // Days with no purchase entries produce no row rather than a zero row.
        return rows
            .GroupBy(r => r.VoucherDate)
            .Select(g => new PurchaseByPeriodRow(g.Key, g.Sum(r => r.Amount)))
            .OrderBy(r => r.Period)
            .ToList();
    }

    /// <summary>Top vendors by total purchase amount, sorted desc, limited to <paramref name="top"/> rows.</summary>
    public async Task<IReadOnlyList<TopVendorRow>> GetTopVendorsAsync(
        int companyId, DateOnly from, DateOnly to, int top = 10, CancellationToken ct = default)
    {
        var rows = await PurchaseEntries(companyId, from, to)
            .Select(e => new { LedgerName = e.Ledger!.Name, e.Amount })
            .ToListAsync(ct);

        // Ledgers sharing a name are merged into one vendor row; ties in total keep no defined
        // order.
        return rows
            .GroupBy(r => r.LedgerName)
            .Select(g => new TopVendorRow(g.Key, g.Sum(r => r.Amount)))
            .OrderByDescending(r => r.TotalAmount)
            .Take(top)
            .ToList();
    }
}

public sealed record TopVendorRow(string VendorName, decimal TotalAmount);
