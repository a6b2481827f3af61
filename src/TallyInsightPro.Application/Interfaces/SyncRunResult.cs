/*
 * Records that report sync progress by step and the outcome of a run.
 */
namespace TallyInsightPro.Application.Interfaces;

public sealed record SyncProgress(string Step, int Processed, int? Total = null);

public sealed record SyncRunResult(bool Succeeded, int RecordsSynced, string? ErrorMessage, TimeSpan Duration);
