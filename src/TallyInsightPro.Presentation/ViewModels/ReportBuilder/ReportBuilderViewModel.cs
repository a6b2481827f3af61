/*
 * Edits a report definition held as observable collections of fields, filters, group-by names,
 * sorts and calculated fields, with the table and column palette taken from a static field
 * catalog. LoadTemplateAsync turns stored JSON into those collections through ApplyDefinition, and
 * BuildDefinition turns them back into JSON for SaveAsync. SaveAsync updates the template when
 * CurrentTemplateId is set and creates one otherwise. RunAsync always saves first, then runs the
 * report by template id and turns the rows into a DataTable. Failures are reported only through
 * ErrorMessage, which RunAsync also reads to tell whether its save succeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Reporting.Builder;

namespace TallyInsightPro.Presentation.ViewModels.ReportBuilder;

/// <summary>
/// MVVM view-model for the Report Builder. Edits a report definition, saves it as a template
/// through the builder service and runs it. Field references follow the Table.Column pattern,
/// mirroring the palette.
/// </summary>
public sealed partial class ReportBuilderViewModel : ObservableObject
{
    private readonly IReportBuilderService _reportBuilderService;
    /// <summary>
    /// A null UserId blocks both saving and running before any call reaches the service.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;

    public string Title => "Report Builder";

    /// <summary>Palette of tables and their columns, for the pane to show.</summary>
    public ObservableCollection<TablePaletteNode> Tables { get; } = [];

    public ObservableCollection<SelectedFieldItemViewModel> SelectedFields { get; } = [];
    public ObservableCollection<FilterItemViewModel> Filters { get; } = [];
    /// <summary>
    /// Group-by entries are kept as raw "Table.Column" strings, unlike the other collections, which
    /// hold item view-models.
    /// </summary>
    public ObservableCollection<string> GroupByFields { get; } = [];
    public ObservableCollection<SortItemViewModel> Sorts { get; } = [];
    public ObservableCollection<CalculatedFieldItemViewModel> CalculatedFields { get; } = [];
    public ObservableCollection<TemplateOption> SavedTemplates { get; } = [];

    /// <summary>"Table.Column" names for filter/sort pickers.</summary>
    public IReadOnlyList<string> AllKnownFields { get; } =
        ReportFieldCatalog.AllKnownFieldNames().OrderBy(f => f).ToList();

    /// <summary>
    /// Enum values are read once per instance, so the pickers always list every member of each
    /// enum.
    /// </summary>
    public AggregateFunction[] AggregateOptions { get; } = Enum.GetValues<AggregateFunction>();
    public FilterOperator[] OperatorOptions { get; } = Enum.GetValues<FilterOperator>();

    [ObservableProperty]
    private string _templateName = "New Report";

    /// <summary>
    /// Null means the definition has not been saved yet, so the next save creates a template
    /// instead of updating one.
    /// </summary>
    [ObservableProperty]
    private int? _currentTemplateId;

    [ObservableProperty]
    private TemplateOption? _selectedTemplateToLoad;

    [ObservableProperty]
    private DataTable? _resultTable;

    /// <summary>
    /// Only SaveAsync and RunAsync set this; during a run the nested save clears it before RunAsync
    /// sets it again.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    public ReportBuilderViewModel(
        IReportBuilderService reportBuilderService,
        ICurrentUserContext currentUser)
    {
        _reportBuilderService = reportBuilderService;
        _currentUser = currentUser;

        // The palette is filled once, here, and is not refreshed for the life of the view-model.
        foreach (var (table, columns) in ReportFieldCatalog.GetTablesWithColumns())
        {
            Tables.Add(new TablePaletteNode(table, columns));
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            var templates = await _reportBuilderService.ListTemplatesAsync();
            // Clearing first keeps repeated loads from duplicating entries; a success does not
            // clear an earlier ErrorMessage.
            SavedTemplates.Clear();
            foreach (var (id, name) in templates)
            {
                SavedTemplates.Add(new TemplateOption(id, name));
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not load saved reports: {ex.Message}";
        }
    }

    // --- Mutation commands -------------------------------------------------------------------

    [RelayCommand]
    private void AddField(string qualifiedName)
    {
        // Duplicates are matched on the split table and column, so adding "Orders.Amount" twice
        // leaves one entry.
        var (table, column) = SplitQualified(qualifiedName);
        if (SelectedFields.Any(f => f.Table == table && f.Column == column))
        {
            return;
        }

        SelectedFields.Add(new SelectedFieldItemViewModel(table, column));
    }

    [RelayCommand]
    private void RemoveField(SelectedFieldItemViewModel? item)
    {
        if (item is not null)
        {
            SelectedFields.Remove(item);
        }
    }

    [RelayCommand]
    private void AddFilter()
    {
        // A new filter starts on the alphabetically first known field, or an empty name when the
        // catalog is empty.
        Filters.Add(new FilterItemViewModel(AllKnownFields.FirstOrDefault() ?? string.Empty));
    }

    [RelayCommand]
    private void RemoveFilter(FilterItemViewModel? item)
    {
        if (item is not null)
        {
            Filters.Remove(item);
        }
    }

    [RelayCommand]
    private void AddGroupBy(string qualifiedName)
    {
        // The string comparison is exact, so names that differ only in case are both kept.
        if (!GroupByFields.Contains(qualifiedName))
        {
            GroupByFields.Add(qualifiedName);
        }
    }

    [RelayCommand]
    private void RemoveGroupBy(string? qualifiedName)
    {
        if (qualifiedName is not null)
        {
            GroupByFields.Remove(qualifiedName);
        }
    }

    [RelayCommand]
    private void AddSort()
    {
        Sorts.Add(new SortItemViewModel(AllKnownFields.FirstOrDefault() ?? string.Empty));
    }

    [RelayCommand]
    private void RemoveSort(SortItemViewModel? item)
    {
        if (item is not null)
        {
            Sorts.Remove(item);
        }
    }

    [RelayCommand]
    private void AddCalculatedField()
    {
        CalculatedFields.Add(new CalculatedFieldItemViewModel());
    }

    [RelayCommand]
    private void RemoveCalculatedField(CalculatedFieldItemViewModel? item)
    {
        if (item is not null)
        {
            CalculatedFields.Remove(item);
        }
    }

    [RelayCommand]
    private void NewTemplate()
    {
        // Dropping the id makes the next save create a new template rather than overwrite the last
        // one.
        CurrentTemplateId = null;
        TemplateName = "New Report";
        SelectedFields.Clear();
        Filters.Clear();
        GroupByFields.Clear();
        Sorts.Clear();
        CalculatedFields.Clear();
        ResultTable = null;
        ErrorMessage = null;
        StatusMessage = null;
    }

    [RelayCommand]
    private async Task LoadTemplateAsync()
    {
        if (SelectedTemplateToLoad is not { } option)
        {
            return;
        }

        ErrorMessage = null;

        try
        {
            var json = await _reportBuilderService.LoadTemplateDefinitionAsync(option.TemplateId);
            // A null result means the template id no longer resolves to a stored report.
            if (json is null)
            {
                ErrorMessage = "That report no longer exists.";
                return;
            }

            // A JSON "null" literal gives an empty definition, which clears every collection.
            var definition = JsonSerializer.Deserialize<ReportDefinition>(json) ?? new ReportDefinition();
            ApplyDefinition(definition);

            // Re-bind so the next save updates this report instead of creating a new one.
            CurrentTemplateId = option.TemplateId;
            // The name comes from the picker option, since the stored definition JSON carries
            // none.
            TemplateName = option.Name;
            StatusMessage = $"Loaded '{option.Name}'.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not load report: {ex.Message}";
        }
    }

    /// <summary>
    /// Replaces each collection wholesale; a missing alias falls back to the column name, and
    /// filter values become text, so a stored 100 shows as "100".
    /// </summary>
    private void ApplyDefinition(ReportDefinition definition)
    {
        SelectedFields.Clear();
        foreach (var f in definition.SelectedFields)
        {
            SelectedFields.Add(new SelectedFieldItemViewModel(f.Table, f.Column)
            {
                Alias = f.Alias ?? f.Column,
                Aggregate = f.Aggregate
            });
        }

        Filters.Clear();
        foreach (var f in definition.Filters)
        {
            // Filters and sorts are rebuilt from separate table and column values into the
            // "Table.Column" form their pickers use.
            Filters.Add(new FilterItemViewModel($"{f.Table}.{f.Column}")
            {
                Operator = f.Operator,
                Value = f.Value?.ToString() ?? string.Empty,
                SecondValue = f.SecondValue?.ToString() ?? string.Empty
            });
        }

        GroupByFields.Clear();
        foreach (var g in definition.GroupByFields)
        {
            GroupByFields.Add(g);
        }

        Sorts.Clear();
        foreach (var s in definition.Sorts)
        {
            Sorts.Add(new SortItemViewModel($"{s.Table}.{s.Column}") { Descending = s.Descending });
        }

        CalculatedFields.Clear();
        foreach (var c in definition.CalculatedFields)
        {
            CalculatedFields.Add(new CalculatedFieldItemViewModel { Name = c.Name, Expression = c.Expression });
        }
    }

    // --- Save / run --------------------------------------------------------------------------

    /// <summary>
    /// Builds the <see cref="ReportDefinition"/> from the VM collections.
    /// </summary>
    private ReportDefinition BuildDefinition()
    {
        // Reverses ApplyDefinition, with each item view-model converting itself, and copies each
        // collection into a fresh list.
        return new ReportDefinition
        {
            SelectedFields = SelectedFields.Select(f => f.ToReportField()).ToList(),
            Filters = Filters.Select(f => f.ToReportFilter()).ToList(),
            GroupByFields = GroupByFields.ToList(),
            Sorts = Sorts.Select(s => s.ToReportSort()).ToList(),
            CalculatedFields = CalculatedFields.Select(c => c.ToReportCalculatedField()).ToList()
        };
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Login is checked before the field count, and either failure returns before IsBusy
        // changes or the service is called.
        if (_currentUser.UserId is not { } userId)
        {
            ErrorMessage = "You must be logged in to save a report.";
            return;
        }

        if (SelectedFields.Count == 0)
        {
            ErrorMessage = "Add at least one field before saving.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var json = JsonSerializer.Serialize(BuildDefinition());

            // A template id set earlier by a save or a load routes this call to an update of that
            // template.
            if (CurrentTemplateId is { } templateId)
            {
                await _reportBuilderService.UpdateTemplateDefinitionAsync(templateId, json);
                StatusMessage = $"'{TemplateName}' updated.";
            }
            else
            {
                var newId = await _reportBuilderService.SaveTemplateAsync(userId, TemplateName, json);
                CurrentTemplateId = newId;
                // Adding the new template to the picker list makes it loadable without running
                // LoadAsync again.
                SavedTemplates.Add(new TemplateOption(newId, TemplateName));
                StatusMessage = $"'{TemplateName}' saved.";
            }
        }
        catch (ArgumentException ex)
        {
            // Argument errors are shown as they are, without a prefix; this clause must stay above
            // the general catch to take effect.
            ErrorMessage = ex.Message; // bad definition — actionable, show verbatim
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not save report: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        if (_currentUser.UserId is not { } userId)
        {
            ErrorMessage = "You must be logged in to run a report.";
            return;
        }

        // Always persist first — the run goes through the template, so the saved report and
        // the on-screen results can never disagree.
        await SaveAsync();

        // SaveAsync gives no return value, so a non-null ErrorMessage is the only sign that the
        // save failed or was refused.
        if (ErrorMessage is not null)
        {
            return;
        }

        // After a successful save the id is set, so this return is taken only if a save leaves the
        // id null.
        if (CurrentTemplateId is not { } templateId)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // "{}" sends an empty JSON object as the run parameters.
            var result = await _reportBuilderService.RunReportAsync(templateId, userId, "{}");
            ResultTable = ToDataTable(result.Columns, result.Rows);
            // N0 adds group separators with no decimals, so 12345 rows shows as "12,345 row(s)."
            // under the current culture.
            StatusMessage = $"{result.Rows.Count:N0} row(s).";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not run report: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // --- Helpers -----------------------------------------------------------------------------

    private static DataTable ToDataTable(
        IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyList<object?>> rows)
    {
        // Each column is typed object, so cells of mixed types fit one column.
        var table = new DataTable();
        foreach (var column in columns)
        {
            table.Columns.Add(column, typeof(object));
        }

        foreach (var row in rows)
        {
            // Values are placed by position, and nulls become DBNull.Value because DataTable marks
            // missing cells with DBNull.Value; an exception raised here is caught by RunAsync as a
            // run failure.
            table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
        }

        return table;
    }

    private static (string Table, string Column) SplitQualified(string qualifiedName)
    {
        // A count of 2 splits only at the first dot, so "A.B.C" gives ("A", "B.C"), and a name
        // with no dot gives an empty column.
        var parts = qualifiedName.Split('.', 2);
        return (parts[0], parts.Length > 1 ? parts[1] : string.Empty);
    }
}
