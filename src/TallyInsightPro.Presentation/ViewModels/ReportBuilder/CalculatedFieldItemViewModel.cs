using CommunityToolkit.Mvvm.ComponentModel;
using TallyInsightPro.Reporting.Builder;

namespace TallyInsightPro.Presentation.ViewModels.ReportBuilder;

/// <summary>
/// Editable per-calculated-field row shown by the Report Builder's calculated-fields
/// editor. Note the WPF binding path: these observable properties live on this nested
/// ViewModel (a row snapshot of <see cref="ReportCalculatedField"/>), NOT on
/// ReportBuilderViewModel — so binding must go through the row
/// (ViewModel.SelectedCalculatedField.Name).
/// </summary>
public sealed partial class CalculatedFieldItemViewModel : ObservableObject
{
    /// <summary>
    /// Default name for a new row; nothing here keeps names unique across rows.
    /// </summary>
    [ObservableProperty]
    private string _name = "Calc1";

    [ObservableProperty]
    private string _expression = string.Empty;

    /// <summary>
    /// Builds a fresh engine object on each call, so later edits to this row never reach an earlier
    /// result.
    /// </summary>
    public ReportCalculatedField ToReportCalculatedField() => new()
    {
        Name = Name,
        Expression = Expression,
    };
}
