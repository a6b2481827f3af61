/*
 * Titled table for export: column headers plus rows of untyped cell values.
 */
namespace TallyInsightPro.Application.Interfaces;

public sealed record ExportData(string Title, IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<object>> Rows);
