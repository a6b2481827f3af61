/*
 * Builds an in-memory ClosedXML workbook with one worksheet named after the export title. It
 * writes a bold header row, puts the data rows below it as typed cells, sizes the columns to fit
 * and saves to the destination stream. The work runs synchronously: the token is never checked and
 * the returned task is already complete.
 */
using ClosedXML.Excel;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Reporting.Export;

public sealed class ExcelExporter : IExporter
{
    public string FormatName => "Excel";

    public string FileExtension => ".xlsx";

    public Task ExportAsync(ExportData data, Stream destination, CancellationToken ct = default)
    {
        using var workbook = new XLWorkbook();
        // Excel rejects certain characters in sheet names and names longer than 31 characters, so
        // the title is cleaned first.
        var sheet = workbook.Worksheets.Add(SanitizeSheetName(data.Title));

        for (var c = 0; c < data.Columns.Count; c++)
            sheet.Cell(1, c + 1).Value = data.Columns[c];
        sheet.Row(1).Style.Font.Bold = true;

        for (var r = 0; r < data.Rows.Count; r++)
        {
            var row = data.Rows[r];
            // Each row is written to its own length, so a row shorter or longer than Columns is
            // written as it is.
            for (var c = 0; c < row.Count; c++)
                sheet.Cell(r + 2, c + 1).Value = ToCellValue(row[c]);
        }

        sheet.Columns().AdjustToContents();
        workbook.SaveAs(destination);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Numbers, booleans and dates keep their types, so Excel can sort and sum them. A DateOnly
    /// becomes midnight of that day, and anything else becomes text.
    /// </summary>
    private static XLCellValue ToCellValue(object? value) => value switch
    {
        null => Blank.Value,
        bool b => b,
        int i => i,
        long l => l,
        double d => d,
        decimal m => m,
        DateTime dt => dt,
        DateOnly date => date.ToDateTime(TimeOnly.MinValue),
        string s => s,
        _ => value.ToString() ?? string.Empty,
    };

    private static string SanitizeSheetName(string title)
    {
        char[] invalid = ['\\', '/', '?', '*', '[', ']', ':'];
        var sanitized = new string(title.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // For example, "Sales/Q1" becomes "Sales_Q1", and a 40-character title keeps its first 31
        // characters.
        return sanitized.Length > 31 ? sanitized[..31] : sanitized;
    }
}
