/*
 * Holds the number of processed vouchers and the reasons given for skipped ones; the orchestrator
 * reports the count of reasons as the number skipped.
 */
namespace TallyInsightPro.Integration.Sync;

public sealed record VoucherSyncResult(int Processed, IReadOnlyList<string> SkipReasons);
