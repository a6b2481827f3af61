/*
 * Reports profit figures for one company and date range, and aged balances per ledger, from
 * voucher and voucher-entry data read through the unit of work's repositories without change
 * tracking. Sales and purchases come from voucher totals matched by voucher-type name, while
 * income and expense come from ledger entries classified by their group's nature. Ageing loads
 * Asset and Liability entries into memory, groups them by ledger name and buckets each amount by
 * its age relative to today. Each query is awaited before the next starts.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Analytics.Profitability;

public sealed class ProfitabilityAnalysisService
{
    private readonly IUnitOfWork _unitOfWork;

    public ProfitabilityAnalysisService(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

    /// <summary>Computes basic Sales/COGS/Income/Expense using voucher-type sums and entry-based nature categorization.</summary>
    public async Task<ProfitabilityResult> GetProfitabilityAsync(
        int                      companyId,
        DateOnly                 from,
        DateOnly                 to,
        CancellationToken        ct = default)
    {
        // Only composes the query; each SumByVoucherType call runs it separately. Both date bounds
        // are inclusive.
        var vouchers = _unitOfWork.Repository<Voucher>().Query(asNoTracking: true)
            .Where(v => v.CompanyId == companyId && v.VoucherDate >= from && v.VoucherDate <= to);

        // The surrounding % wildcards match the text anywhere in the type name, so a type name
        // containing both words is counted in sales and in purchases.
        async Task<decimal> SumByVoucherType(string pattern) =>
            await vouchers.Where(v => EF.Functions.Like(v.VoucherType.Name, pattern))
                          .SumAsync(v => v.TotalAmount, ct);

        // Signed by the nature's own side: credits less debits for income, debits less credits
        // for expense.
        async Task<decimal> ByNature(AccountNature nature, bool debitSide)
        {
            // Entries without a ledger are skipped, and the nature test is on the ledger's group,
            // not on the voucher type.
            return await _unitOfWork.Repository<VoucherEntry>().Query(asNoTracking: true)
                .Where(e => e.LedgerId != null
                         && e.Voucher.CompanyId == companyId
                         && e.Voucher.VoucherDate >= from
                         && e.Voucher.VoucherDate <= to
                         && e.Ledger.Group.Nature == nature)
                .SumAsync(e => e.IsDebit == debitSide ? e.Amount : -e.Amount, ct);
        }

        // Purchase voucher totals serve as cost of goods sold here.
        var sales   = await SumByVoucherType("%sales%");
        var cogs    = await SumByVoucherType("%purchase%");
        var income  = await ByNature(AccountNature.Income, debitSide: false);
        var expense = await ByNature(AccountNature.Expense, debitSide: true);

        var gross = sales - cogs;
        // Sales and purchases post to Income- and Expense-nature ledgers, so net comes from those
        // alone. Example: a sale of 1000 plus 50 tax and a purchase of 600 give sales 1050, gross
        // 450, income 1000, expense 600 and net 400.
        var net   = income - expense;

        return new ProfitabilityResult(sales, cogs, income, expense, gross, net);
    }

    /// <summary>Bucketed ageing AR/AP based on debit/credit sign of voucher entries, group by ledger.</summary>
    public async Task<IReadOnlyList<AgeingRow>> GetOutstandingAgeingAsync(
        int                companyId,
        CancellationToken  ct = default)
    {
        // Uses the local clock, so the same data can land in different buckets depending on the
        // day it runs.
        var today = DateOnly.FromDateTime(DateTime.Today);

        // No date filter applies: every Asset or Liability entry for the company is loaded,
        // projected to four fields, then grouped in memory.
        var rows = await _unitOfWork.Repository<VoucherEntry>().Query(asNoTracking: true)
            .Where(e => e.LedgerId != null
                     && e.Voucher.CompanyId == companyId
                     && (e.Ledger.Group.Nature == AccountNature.Asset
                         || e.Ledger.Group.Nature == AccountNature.Liability))
            .Select(e => new { e.Ledger.Name, e.Voucher.VoucherDate, e.Amount, e.IsDebit })
            .ToListAsync(ct);

        // Ledgers that share a name are merged into one row.
        return rows
            .GroupBy(e => e.Name)
            .Select(g =>
            {
                decimal bucket0To30 = 0, bucket31To60 = 0, bucket61To90 = 0, bucket90Plus = 0;
                foreach (var e in g)
                {
                    // Example: a voucher dated 45 days ago gives 45 and lands in the 31 to 60
                    // bucket; a future-dated voucher gives a negative count and lands in 0 to 30.
                    var days = today.DayNumber - e.VoucherDate.DayNumber;
                    // Debits add and credits subtract, so credit balances such as most liabilities
                    // show as negative.
                    var signed = e.IsDebit ? e.Amount : -e.Amount;
                    if (days <= 30)      bucket0To30 += signed;
                    else if (days <= 60) bucket31To60 += signed;
                    else if (days <= 90) bucket61To90 += signed;
                    else                 bucket90Plus += signed;
                }
                // The next step drops rows whose buckets sum to zero, so a ledger with 100 in one
                // bucket and -100 in another disappears.
                return new AgeingRow(g.Key, bucket0To30, bucket31To60, bucket61To90, bucket90Plus);
            })
            .Where(r => r.Bucket0To30 + r.Bucket31To60 + r.Bucket61To90 + r.Bucket90Plus != 0)
            .ToList();
    }
}
