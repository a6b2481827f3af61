/*
 * Reports GST totals and a line-by-line register for one company over a date range. Both public
 * methods start from GstDetailsInRange, a no-tracking query that filters through each row's
 * Voucher by company and date. They build on that query, so the filtering runs in the database.
 */
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Application.Services;

/// <summary>
/// Aggregated GST figures for a date range.
/// All five tax buckets are flat sums over GstDetail rows whose Voucher
/// lies in the requested company + date window.
/// </summary>
public sealed class GstService : IGstService
{
    private readonly IUnitOfWork _unitOfWork;

    public GstService(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Both bounds are inclusive, so passing the same day as fromDate and toDate returns that day's
    /// rows, while a fromDate later than toDate matches none.
    /// </summary>
    private IQueryable<GstDetail> GstDetailsInRange(int companyId, DateOnly fromDate, DateOnly toDate) =>
        _unitOfWork.Repository<GstDetail>().Query(true)
            .Where(g => g.Voucher.CompanyId == companyId
                        && g.Voucher.VoucherDate >= fromDate
                        && g.Voucher.VoucherDate <= toDate);

    public async Task<GstSummaryResult> GetGstSummaryAsync(
        int companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
    {
        var query = GstDetailsInRange(companyId, fromDate, toDate);

        // Each SumAsync runs as its own query against the same filter, so the summary costs five
        // database round trips.
        var totalTaxable = await query.SumAsync(g => g.TaxableAmount, ct);
        var cgst = await query.SumAsync(g => g.CgstAmount, ct);
        var sgst = await query.SumAsync(g => g.SgstAmount, ct);
        var igst = await query.SumAsync(g => g.IgstAmount, ct);
        var cess = await query.SumAsync(g => g.CessAmount, ct);

        return new GstSummaryResult(totalTaxable, cgst, sgst, igst, cess);
    }

    public async Task<IReadOnlyList<GstRegisterRow>> GetGstRegisterAsync(
        int companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
    {
        // Rows are ordered only by voucher date, so rows sharing a date come back in no set order.
        // A null VoucherNumber becomes an empty string.
        return await GstDetailsInRange(companyId, fromDate, toDate)
            .OrderBy(g => g.Voucher.VoucherDate)
            .Select(g => new GstRegisterRow(
                g.Voucher.VoucherDate,
                g.Voucher.VoucherNumber ?? string.Empty,
                g.HsnCode,
                g.TaxableAmount,
                g.CgstAmount,
                g.SgstAmount,
                g.IgstAmount,
                g.CessAmount))
            .ToListAsync(ct);
    }
}
