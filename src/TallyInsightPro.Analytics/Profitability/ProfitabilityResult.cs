/*
 * Carries sales, purchase, income and expense totals alongside gross and net profit figures.
 */
namespace TallyInsightPro.Analytics.Profitability;

public sealed record ProfitabilityResult(
    decimal Sales,
    decimal Purchase,
    decimal Income,
    decimal Expense,
    decimal GrossProfit,
    decimal NetProfit);
