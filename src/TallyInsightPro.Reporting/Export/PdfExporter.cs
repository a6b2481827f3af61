/*
 * Turns exporter data into a render model and writes the PDF produced by the injected report
 * engine to the caller's stream. The layout definition is left null. The whole byte array is
 * written in one call, and the stream is neither flushed nor disposed, so the caller keeps
 * ownership of it.
 */
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Reporting.Engines;

namespace TallyInsightPro.Reporting.Export;

/// <summary>
/// Application.Interfaces.IExporter implementation for PDF output.
/// </summary>
public sealed class PdfExporter : IExporter
{
    private readonly IReportEngine _reportEngine;

    public PdfExporter(IReportEngine reportEngine)
    {
        _reportEngine = reportEngine;
    }

    public string FormatName => "PDF";
    public string FileExtension => ".pdf";

    public async Task ExportAsync(
        ExportData data,
        Stream destination,
        CancellationToken ct = default)
    {
        var model = new ReportRenderModel(
            Title: data.Title,
            Columns: data.Columns,
            Rows: data.Rows);

        var bytes = await _reportEngine.RenderToPdfAsync(model, ct);
        await destination.WriteAsync(bytes, ct);
    }
}
