/*
 * Holds one ledger's amounts split across four ageing buckets, as an immutable record.
 */
namespace TallyInsightPro.Analytics.Profitability;

public sealed record AgeingRow(
    string LedgerName,
    decimal Bucket0To30,
    decimal Bucket31To60,
    decimal Bucket61To90,
    decimal Bucket90Plus);
