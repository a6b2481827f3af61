namespace TallyInsightPro.Reporting.Engines;

/// <summary>
/// A pluggable rendering backend that produces PDF output for a report.
/// </summary>
public interface IReportEngine
{
    /// <summary>
    /// Name that identifies this backend among the registered engines.
    /// </summary>
    string EngineName { get; }
    /// <summary>
    /// Returns the complete PDF document as bytes.
    /// </summary>
    Task<byte[]> RenderToPdfAsync(ReportRenderModel model, CancellationToken ct = default);
}
