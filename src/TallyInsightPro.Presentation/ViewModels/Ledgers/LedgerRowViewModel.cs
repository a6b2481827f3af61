/*
 * Holds one ledger's display data and formats its balance with a debit or credit suffix.
 */
namespace TallyInsightPro.Presentation.ViewModels.Ledgers;

public sealed record LedgerRowViewModel(
    int LedgerId,
    string Name,
    string GroupName,
    decimal OpeningBalance,
    string GstNumber,
    decimal Balance)
{
    /// <summary>
    /// Zero or positive reads as Dr, negative as Cr without the sign; e.g., -1500.5 shows "1,500.50
    /// Cr".
    /// </summary>
    public string BalanceDisplay => Balance >= 0
        ? $"{Balance:N2} Dr"
        : $"{-Balance:N2} Cr";
}
