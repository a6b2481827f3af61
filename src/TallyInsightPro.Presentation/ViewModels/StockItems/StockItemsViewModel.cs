/*
 * Loads the stock items of the selected company into a bindable list, with optional name search,
 * stock-group and below-reorder-level filters. Both commands run the same load. It fills the
 * group-name list once, then builds a company-scoped query and narrows it by whichever filters are
 * set. Each item is projected to a row carrying its net quantity, and the rows replace the list
 * contents.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Presentation.ViewModels.StockItems;

public sealed partial class StockItemsViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserContext _currentUser;

    public StockItemsViewModel(IUnitOfWork unitOfWork, ICurrentUserContext currentUser)
    {
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
    }

    public string Title => "Stock Items";

    public ObservableCollection<StockItemRowViewModel> StockItems { get; } = new();
    public ObservableCollection<string> StockGroupNames { get; } = new();

    [ObservableProperty]
    private string? _searchText;

    [ObservableProperty]
    private string? _selectedStockGroupName;

    [ObservableProperty]
    private bool _showOnlyBelowReorderLevel;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Without a selected company nothing is queried: only the message is set, and IsLoading is
        // never turned on.
        if (_currentUser.SelectedCompanyId is not { } companyId)
        {
            ErrorMessage = "Select a company on the Companies screen first.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Group names are fetched only while the list is empty, so later loads reuse the first
            // result.
            if (StockGroupNames.Count == 0)
            {
                var groupNames = await _unitOfWork.Repository<StockGroup>().Query()
                    .Where(sg => sg.CompanyId == companyId)
                    .OrderBy(sg => sg.Name)
                    .Select(sg => sg.Name)
                    .ToListAsync();

                foreach (var n in groupNames)
                    StockGroupNames.Add(n);
            }

            var query = _unitOfWork.Repository<StockItem>().Query()
                .Where(si => si.CompanyId == companyId);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Trimmed so spaces around the typed text don't block a match, e.g. " bolt "
                // searches for "bolt".
                var term = SearchText.Trim();
                query = query.Where(si => si.Name.Contains(term));
            }

            if (!string.IsNullOrWhiteSpace(SelectedStockGroupName))
            {
                query = query.Where(si => si.StockGroup != null && si.StockGroup.Name == SelectedStockGroupName);
            }

            // Net quantity adds debit entry quantities and subtracts credit ones, with a missing
            // quantity counted as zero; e.g. debits of 10 and 3 and a credit of 4 give 9. The
            // nullable cast lets an item with no entries sum to null, which then becomes 0.
            var entities = await query
                .OrderBy(si => si.Name)
                .Select(si => new StockItemRowViewModel(
                    si.StockItemId,
                    si.Name,
                    si.StockGroup != null ? si.StockGroup.Name : null,
                    si.BaseUnit != null ? si.BaseUnit.Symbol : null,
                    si.HsnCode,
                    si.GstRate,
                    si.ReorderLevel,
                    si.VoucherEntries.Sum(e => (decimal?)(e.IsDebit
                        ? (e.Quantity ?? 0)
                        : -(e.Quantity ?? 0))) ?? 0))
                .ToListAsync();

            // This filter runs in memory on the loaded rows, after the query, using each row's
            // IsBelowReorderLevel.
            var rows = ShowOnlyBelowReorderLevel
                ? entities.Where(r => r.IsBelowReorderLevel)
                : entities;

            // The list is replaced only after the query succeeds, so a failure leaves the previous
            // rows in place.
            StockItems.Clear();
            foreach (var row in rows)
                StockItems.Add(row);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not load stock items: {ex.Message}";
        }
        finally
        {
            // Reset in finally so the busy state ends on both success and error.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task ApplyFiltersAsync() => LoadAsync();
}
