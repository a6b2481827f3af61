namespace TallyInsightPro.Application.Interfaces;

/// <summary>
/// Tabular result of running a custom report.
/// </summary>
public sealed record ReportRunResult(int ReportId, IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<object>> Rows);
