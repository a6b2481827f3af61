/*
 * Builds a landscape A4 PDF holding a title, one table with a row per model row, and a page-number
 * footer. The document is generated synchronously and wrapped in a completed Task. Cell values are
 * turned into strings by a type switch before being placed in the table.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace TallyInsightPro.Reporting.Engines;

/// <summary>
/// Renders a <see cref="ReportRenderModel"/> into a PDF byte array using QuestPDF.
/// </summary>
public sealed class QuestPdfEngine : IReportEngine
{
    /// <summary>
    /// The static constructor sets the QuestPDF license once, before any document is created by
    /// this type.
    /// </summary>
    static QuestPdfEngine()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public string EngineName => "QuestPDF";

    public Task<byte[]> RenderToPdfAsync(ReportRenderModel model, CancellationToken ct = default)
    {
        // Cancellation is checked only here; once generation starts, it runs to completion.
        ct.ThrowIfCancellationRequested();

        var bytes = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Text(model.Title).FontSize(16).Bold();

                page.Content().PaddingTop(10).Table(table =>
                {
                    // One equal-width relative column is added per header name, so the column
                    // count comes from model.Columns alone.
                    table.ColumnsDefinition(columns =>
                    {
                        foreach (var _ in model.Columns)
                            columns.RelativeColumn();
                    });

                    table.Header(header =>
                    {
                        foreach (var column in model.Columns)
                        {
                            header.Cell()
                                  .Background(Colors.Grey.Lighten3)
                                  .Padding(4)
                                  .Text(column)
                                  .Bold();
                        }
                    });

                    // QuestPDF fills cells left to right into the declared columns, so a row whose
                    // length differs from Columns shifts every cell after it.
                    foreach (var row in model.Rows)
                    {
                        foreach (var cell in row)
                        {
                            table.Cell()
                                 .BorderBottom(0.5f)
                                 .BorderColor(Colors.Grey.Lighten2)
                                 .Padding(4)
                                 .Text(FormatCell(cell));
                        }
                    }
                });

                page.Footer().AlignCenter().Text(text =>
                {
                    text.CurrentPageNumber();
                    text.Span(" / ");
                    text.TotalPages();
                });
            });
        }).GeneratePdf();

        return Task.FromResult(bytes);
    }

    /// <summary>
    /// Dates and numbers are formatted with the current culture. For example, 1234.5m becomes
    /// "1,234.50" under en-US. Other types, float included, fall through to ToString.
    /// </summary>
    private static string FormatCell(object? value) => value switch
    {
        null => string.Empty,
        DateTime d => d.ToString("dd-MMM-yyyy"),
        DateOnly d => d.ToString("dd-MMM-yyyy"),
        decimal m => m.ToString("N2"),
        double number => number.ToString("N2"),
        _ => value.ToString() ?? string.Empty
    };
}
