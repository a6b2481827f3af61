using CommunityToolkit.Mvvm.ComponentModel;
using TallyInsightPro.Reporting.Builder;

namespace TallyInsightPro.Presentation.ViewModels.ReportBuilder;

/// <summary>
/// One filter row in the Report Builder UI. Mirrors
/// <see cref="ReportFilter"/> as observable strings for easy two-way binding
/// against TextBoxes; <see cref="Operator"/> is a <see cref="FilterOperator"/>
/// bound to a ComboBox. <see cref="IsBetween"/> tells the view whether to
/// render a second (range-to) TextBox for the current operator.
/// </summary>
public sealed partial class FilterItemViewModel : ObservableObject
{
    public FilterItemViewModel(string qualifiedField)
    {
        _qualifiedField = qualifiedField;
    }

    [ObservableProperty]
    private string _qualifiedField;

    [ObservableProperty]
    private FilterOperator _operator;

    /// <summary>
    /// True when <see cref="Operator"/> is
    /// <see cref="FilterOperator.Between"/> — used by the view to show the
    /// second value box.
    /// </summary>
    public bool IsBetween => Operator == FilterOperator.Between;

    // Kept as string so they bind cleanly to TextBoxes. Both default to empty so
    // the grid shows empty boxes rather than literal "null".
    [ObservableProperty]
    private string _value = string.Empty;

    [ObservableProperty]
    private string _secondValue = string.Empty;

    /// <summary>
    /// Raises a change for IsBetween so the view shows or hides the range box when the operator
    /// changes.
    /// </summary>
    partial void OnOperatorChanged(FilterOperator value) => OnPropertyChanged(nameof(IsBetween));

    public ReportFilter ToReportFilter()
    {
        // Splits on the first dot only, so "Sales.Net.Amount" gives table "Sales" and column
        // "Net.Amount"; with no dot the whole text becomes the table and the column is empty.
        var parts = QualifiedField.Split('.', 2);
        return new ReportFilter
        {
            Table = parts[0],
            Column = parts.Length > 1 ? parts[1] : string.Empty,
            Operator = Operator,
            Value = Value,
            SecondValue = Operator == FilterOperator.Between ? SecondValue : null,
        };
    }
}
