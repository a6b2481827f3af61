namespace TallyInsightPro.Reporting.Engines;

/// <summary>
/// Generic envelope passed to <see cref="IReportEngine.RenderToPdfAsync"/>.
/// Ad-hoc exports can build one directly.
/// </summary>
public sealed record ReportRenderModel(
    string Title,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object>> Rows,
    string? LayoutDefinition = null);
