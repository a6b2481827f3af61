using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Reporting.Builder;

namespace TallyInsightPro.Presentation.ViewModels.ReportBuilder;

/// <summary>
/// A field the user has placed on the report — one entry in the report column.
/// <see cref="Table"/> is the table the field belongs to; <see cref="Alias"/> and <see cref="Aggregate"/> are
/// the per-field options the user can change in place.
/// </summary>
public sealed partial class SelectedFieldItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _alias;

    [ObservableProperty]
    private AggregateFunction _aggregate;

    public SelectedFieldItemViewModel(string table, string column)
    {
        Table = table;
        Column = column;
        // Alias starts as the column name so a new field shows a usable heading; ToReportField
        // also falls back to Column if the user blanks it.
        _alias = column;
    }

    /// <summary>The owning table — e.g. "vouchers".</summary>
    public string Table { get; }

    /// <summary>The column name on <see cref="Table"/> — e.g. "TOTAL_AMOUNT".</summary>
    public string Column { get; }

    /// <summary>The fully qualified "TABLE.COLUMN" name this field serialises to.</summary>
    public string QualifiedName => $"{Table}.{Column}";

    /// <summary>Materialises this item as the engine's <see cref="ReportField"/> value type.</summary>
    public ReportField ToReportField() =>
        new()
        {
            Table = Table,
            Column = Column,
            Alias = string.IsNullOrWhiteSpace(Alias) ? Column : Alias,
            Aggregate = Aggregate,
        };
}

/// <summary>
/// One ORDER BY column — a fully qualified name plus its direction.
/// </summary>
public sealed partial class SortItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _qualifiedField;

    [ObservableProperty]
    private bool _descending;

    public SortItemViewModel(string qualifiedField)
    {
        _qualifiedField = qualifiedField;
    }

    /// <summary>Materialises this item as the engine's <see cref="ReportSort"/> value type by splitting
    /// the qualified name on its first dot.</summary>
    public ReportSort ToReportSort()
    {
        // Split with a limit of 2 keeps any later dots in the column part, e.g. "vouchers.A.B"
        // gives table "vouchers" and column "A.B".
        var parts = QualifiedField.Split('.', 2);
        // A name with no dot yields that whole name as Table and an empty Column rather than
        // throwing.
        return new ReportSort
        {
            Table = parts[0],
            Column = parts.Length > 1 ? parts[1] : string.Empty,
            Descending = Descending,
        };
    }
}

/// <summary>
/// One table on the left palette, by name plus its (already-qualified) columns.
/// </summary>
public sealed class TablePaletteNode
{
    public string TableName { get; }
    public ObservableCollection<string> Columns { get; }

    public TablePaletteNode(string tableName, IEnumerable<string> columns)
    {
        TableName = tableName;
        // Columns are stored already qualified, e.g. table "vouchers" with column "DATE" gives
        // "vouchers.DATE", the same form SortItemViewModel later splits.
        Columns = new ObservableCollection<string>(columns.Select(c => $"{tableName}.{c}"));
    }
}

/// <summary>
/// A row in the saved-template picker — the row id plus the human-visible name.
/// </summary>
public sealed record TemplateOption(int TemplateId, string Name);
