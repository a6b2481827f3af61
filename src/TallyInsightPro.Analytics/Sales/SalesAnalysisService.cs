/*
 * Computes sales figures for one company over a date range that includes both ends: totals per
 * day, and the highest-value ledgers and stock items. Each query filters vouchers in the database
 * by company, date and a pattern on the voucher-type name. It then loads only the projected
 * columns into memory, where it groups, sums, orders and trims the rows.
 */
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace TallyInsightPro.Analytics.Sales;

/// <summary>
/// Sales analysis: period sales, top customers and top products.
/// A voucher counts as sales when its voucher-type name contains "Sales"
/// (the standard Tally type).
/// </summary>
public sealed class SalesAnalysisService
{
    /// <summary>
    /// A LIKE pattern with wildcards on both sides, so any type name that contains the word
    /// matches; the database's comparison rules decide whether letter case matters.
    /// </summary>
    private const string SalesVoucherTypePattern = "%sales%";

    private readonly IUnitOfWork _unitOfWork;

    public SalesAnalysisService(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

    /// <summary>
    /// Both dates are inclusive, and a range whose from date is after its to date matches nothing.
    /// </summary>
    private IQueryable<Voucher> SalesVouchers(int companyId, DateOnly from, DateOnly to) =>
        _unitOfWork.Repository<Voucher>().Query(true)
            .Where(v => v.CompanyId == companyId
                        && EF.Functions.Like(v.VoucherType.Name, SalesVoucherTypePattern)
                        && v.VoucherDate >= from && v.VoucherDate <= to);

    /// <summary>
    /// Applies the same filter through each entry's parent voucher and keeps only entries posted to
    /// a ledger; GetTopCustomersAsync builds on it.
    /// </summary>
    private IQueryable<VoucherEntry> SalesLedgerEntries(int companyId, DateOnly from, DateOnly to) =>
        _unitOfWork.Repository<VoucherEntry>().Query(true)
            .Where(e => e.Voucher.CompanyId == companyId
                        && EF.Functions.Like(e.Voucher.VoucherType.Name, SalesVoucherTypePattern)
                        && e.Voucher.VoucherDate >= from && e.Voucher.VoucherDate <= to
                        && e.LedgerId != null);

    /// <summary>Daily sales trend (ascending).</summary>
    public async Task<IReadOnlyList<SalesByPeriodRow>> GetDailySalesAsync(
        int companyId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Only the date and amount columns are fetched; grouping happens in memory after the query
        // runs.
        var rows = await SalesVouchers(companyId, from, to)
            .Select(v => new { v.VoucherDate, v.TotalAmount })
            .ToListAsync(ct);

        // Days with no sales produce no row; for example, vouchers of 100 and 50 on one date yield
        // a single row of 150.
        return rows.GroupBy(r => r.VoucherDate)
            .Select(g => new SalesByPeriodRow(g.Key, g.Sum(r => r.TotalAmount)))
            .OrderBy(r => r.Period)
            .ToList();
    }

    /// <summary>Top customers ranked by debit amount on sales vouchers.</summary>
    public async Task<IReadOnlyList<TopCustomerRow>> GetTopCustomersAsync(
        int companyId, DateOnly from, DateOnly to, int top = 10, CancellationToken ct = default)
    {
        // Only debit lines count, so the credit side of each sales voucher stays out of the
        // customer totals.
        var rows = await SalesLedgerEntries(companyId, from, to)
            .Where(e => e.IsDebit)
            .Select(e => new { LedgerName = e.Ledger!.Name, e.Amount })
            .ToListAsync(ct);

        // Grouping is by ledger name, so separate ledgers that share a name are merged. A top of
        // zero or less returns an empty list.
        return rows.GroupBy(r => r.LedgerName)
            .Select(g => new TopCustomerRow(g.Key, g.Sum(r => r.Amount)))
            .OrderByDescending(r => r.TotalAmount)
            .Take(top)
            .ToList();
    }

    /// <summary>Top products ranked by amount on sales vouchers (stock-item lines).</summary>
    public async Task<IReadOnlyList<TopProductRow>> GetTopProductsAsync(
        int companyId, DateOnly from, DateOnly to, int top = 10, CancellationToken ct = default)
    {
        // Repeats the sales filter inline but keeps lines tied to a stock item instead of a
        // ledger.
        var rows = await _unitOfWork.Repository<VoucherEntry>().Query(true)
            .Where(e => e.Voucher.CompanyId == companyId
                        && EF.Functions.Like(e.Voucher.VoucherType.Name, SalesVoucherTypePattern)
                        && e.Voucher.VoucherDate >= from && e.Voucher.VoucherDate <= to
                        && e.StockItemId != null)
            .Select(e => new { StockItemName = e.StockItem!.Name, e.Amount, e.Quantity })
            .ToListAsync(ct);

        // A missing quantity adds zero to the quantity sum. Ranking uses amount alone, so 5 units
        // worth 500 rank above 20 units worth 300.
        return rows.GroupBy(r => r.StockItemName)
            .Select(g => new TopProductRow(
                g.Key, g.Sum(r => r.Amount), g.Sum(r => r.Quantity ?? 0)))
            .OrderByDescending(r => r.TotalAmount)
            .Take(top)
            .ToList();
    }
}
