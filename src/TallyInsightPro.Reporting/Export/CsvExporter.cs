/*
 * Writes ExportData as UTF-8 CSV. It writes a header line of column names, then one line per row,
 * formatting each value culture-invariantly and quoting it only when needed.
 */
using System.Globalization;
using System.Text;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Reporting.Export;

public sealed class CsvExporter : IExporter
{
    public string FormatName => "CSV";

    public string FileExtension => ".csv";

    public async Task ExportAsync(ExportData data, Stream destination, CancellationToken ct = default)
    {
        // leaveOpen keeps the caller's stream usable after the writer is disposed. Disposing the
        // writer still flushes its buffer into that stream.
        await using var writer = new StreamWriter(destination, Encoding.UTF8, leaveOpen: true);

        await writer.WriteLineAsync(string.Join(',', data.Columns.Select(Escape)));

        foreach (var row in data.Rows)
        {
            // Cancellation is checked once per row, not while the header is written.
            ct.ThrowIfCancellationRequested();
            await writer.WriteLineAsync(string.Join(',', row.Select(v => Escape(Format(v)))));
        }

        await writer.FlushAsync(ct);
    }

    /// <summary>
    /// Invariant culture keeps separators fixed whatever the server locale. For example, 1234.5m is
    /// written as "1234.5", never "1234,5", which would split the field.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => string.Empty,
        decimal d => d.ToString(CultureInfo.InvariantCulture),
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Wraps a value in quotes when it holds a comma, a quote, CR or LF, and doubles any inner
    /// quotes, so a"b becomes "a""b".
    /// </summary>
    private static string Escape(string value)
    {
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }
}
