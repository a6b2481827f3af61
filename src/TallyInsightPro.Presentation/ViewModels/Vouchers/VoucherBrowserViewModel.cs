/*
 * Shows one page at a time of the selected company's vouchers, filtered by date range, voucher
 * type, ledger, amount range and search text. LoadAsync reads the selected company and fills the
 * two dropdown lists. It then builds one query from the filter properties, counts the matches,
 * pulls the page index back if it is past the end, and projects one page into VoucherRowViewModel
 * rows. ApplyFilters, PreviousPage and NextPage set PageIndex and then call LoadAsync.
 * OnNavigatedTo only sets filter values, so the view must still run LoadCommand.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Presentation.Navigation;

namespace TallyInsightPro.Presentation.ViewModels.Vouchers;

public sealed partial class VoucherBrowserViewModel : ObservableObject, INavigationAware
{
    /// <summary>
    /// Rows per page, shared by Skip/Take and the page arithmetic below.
    /// </summary>
    private const int PageSize = 100;

    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserContext _currentUser;

    /// <summary>
    /// Default range runs from one month before today up to today, fixed when the view model is
    /// built.
    /// </summary>
    [ObservableProperty] private DateOnly _fromDate = DateOnly.FromDateTime(DateTime.Today.AddMonths(-1));
    [ObservableProperty] private DateOnly _toDate = DateOnly.FromDateTime(DateTime.Today);
    [ObservableProperty] private string? _selectedVoucherTypeName;
    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private string? _ledgerNameFilter;
    [ObservableProperty] private decimal? _minAmount;
    [ObservableProperty] private decimal? _maxAmount;
    [ObservableProperty] private int _pageIndex;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Column visibility flags for the view; godown, cost centre and quantity start hidden.
    /// </summary>
    [ObservableProperty] private bool _showTypeColumn = true;
    [ObservableProperty] private bool _showNumberColumn = true;
    [ObservableProperty] private bool _showReferenceColumn = true;
    [ObservableProperty] private bool _showPartyColumn = true;
    [ObservableProperty] private bool _showGodownColumn;
    [ObservableProperty] private bool _showCostCentreColumn;
    [ObservableProperty] private bool _showNarrationColumn = true;
    [ObservableProperty] private bool _showQuantityColumn;
    [ObservableProperty] private bool _isColumnPickerOpen;

    public string Title => "Voucher Browser";
    public bool HasPreviousPage => PageIndex > 0;
    /// <summary>PageIndex counted from 1, as the view shows it.</summary>
    public int PageNumber => PageIndex + 1;
    /// <summary>
    /// Example: PageIndex 1 and TotalCount 250 give 200 &lt; 250, so true; PageIndex 2 gives 300
    /// &lt; 250, so false.
    /// </summary>
    public bool HasNextPage => ((PageIndex + 1) * PageSize) < TotalCount;
    /// <summary>
    /// Ceiling division: 250 rows give (250 + 99) / 100 = 3 pages; zero rows still report 1 page.
    /// </summary>
    public int TotalPages => TotalCount == 0 ? 1 : (TotalCount + PageSize - 1) / PageSize;

    public ObservableCollection<VoucherRowViewModel> Vouchers { get; } = [];
    public ObservableCollection<string> VoucherTypeNames { get; } = [];
    public ObservableCollection<string> LedgerNames { get; } = [];

    public VoucherBrowserViewModel(
        IUnitOfWork unitOfWork,
        ICurrentUserContext currentUser)
    {
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Pre-fills the date range, voucher type and ledger filters from a <see cref="VoucherBrowserFilter"/>.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        // Any other parameter, including null, leaves the filters untouched.
        if (parameter is VoucherBrowserFilter filter)
        {
            FromDate = filter.FromDate;
            ToDate = filter.ToDate;
            SelectedVoucherTypeName = filter.VoucherTypeName;
            LedgerNameFilter = filter.LedgerName;
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var companyId = _currentUser.SelectedCompanyId;
        // With no company selected, nothing is queried and the current rows stay as they are.
        if (companyId is null)
        {
            ErrorMessage = "Select a company on the Companies screen first.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Populate filter dropdowns once.
            if (VoucherTypeNames.Count == 0)
            {
                var types = await _unitOfWork.Repository<VoucherType>().Query()
                    .Where(vt => vt.CompanyId == companyId.Value)
                    .OrderBy(vt => vt.Name)
                    .Select(vt => vt.Name)
                    .ToListAsync();
                foreach (var t in types) VoucherTypeNames.Add(t);
            }

            if (LedgerNames.Count == 0)
            {
                var names = await _unitOfWork.Repository<Ledger>().Query()
                    .Where(l => l.CompanyId == companyId.Value)
                    .OrderBy(l => l.Name)
                    .Select(l => l.Name)
                    .ToListAsync();
                foreach (var n in names) LedgerNames.Add(n);
            }

            // Both date bounds are inclusive.
            var query = _unitOfWork.Repository<Voucher>().Query()
                .Where(v => v.CompanyId == companyId.Value
                            && v.VoucherDate >= FromDate
                            && v.VoucherDate <= ToDate);

            if (!string.IsNullOrWhiteSpace(SelectedVoucherTypeName))
            {
                query = query.Where(v => v.VoucherType.Name == SelectedVoucherTypeName);
            }

            if (!string.IsNullOrWhiteSpace(LedgerNameFilter))
            {
                // A voucher matches if any of its entries posts to a ledger whose name equals the
                // filter exactly.
                query = query.Where(v => v.Entries.Any(e => e.Ledger != null && e.Ledger.Name == LedgerNameFilter));
            }

            // Both bounds are inclusive and apply to TotalAmount; a minimum above the maximum
            // yields no rows.
            if (MinAmount is { } min) query = query.Where(v => v.TotalAmount >= min);
            if (MaxAmount is { } max) query = query.Where(v => v.TotalAmount <= max);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var term = SearchText.Trim();
                query = query.Where(v =>
                    (v.VoucherNumber != null && v.VoucherNumber.Contains(term)) ||
                    (v.ReferenceNumber != null && v.ReferenceNumber.Contains(term)) ||
                    (v.NarrationText != null && v.NarrationText.Contains(term)));
            }

            // The count runs before paging so that a stale page index can be pulled back. Example:
            // PageIndex 3 with 250 matches gives 300 >= 250, so it becomes TotalPages - 1 = 2;
            // with 0 matches it becomes 0.
            TotalCount = await query.CountAsync();
            if (PageIndex > 0 && PageIndex * PageSize >= TotalCount)
                PageIndex = Math.Max(0, TotalPages - 1);

            // VoucherId breaks ties between vouchers on the same date, so Skip/Take give a steady
            // order across pages.
            var rows = await query
                .OrderByDescending(v => v.VoucherDate)
                .ThenByDescending(v => v.VoucherId)
                .Skip(PageIndex * PageSize)
                .Take(PageSize)
                .Select(v => new VoucherRowViewModel(
                    v.VoucherId,
                    v.VoucherNumber,
                    v.VoucherDate,
                    v.VoucherType.Name,
                    v.Entries.Where(e => e.LedgerId != null).OrderByDescending(e => e.Amount).Select(e => e.Ledger!.Name).FirstOrDefault(),
                    v.TotalAmount,
                    v.NarrationText,
                    v.ReferenceNumber,
                    v.Entries.Where(e => e.GodownId != null).Select(e => e.Godown!.Name).FirstOrDefault(),
                    v.Entries.Where(e => e.CostCentreId != null).Select(e => e.CostCentre!.Name).FirstOrDefault(),
                    v.Entries.Where(e => e.StockItemId != null).Sum(e => e.Quantity)))
                .ToListAsync();

            // Rows are replaced only after the query succeeds, so a failed load leaves the
            // previous page visible.
            Vouchers.Clear();
            foreach (var r in rows) Vouchers.Add(r);

            // These are computed properties with no generated notifications, so they are raised by
            // hand here, and both paging commands are told to re-check CanExecute.
            OnPropertyChanged(nameof(HasPreviousPage));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(PageNumber));
            PreviousPageCommand.NotifyCanExecuteChanged();
            NextPageCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // On failure, the count and rows from the previous load remain.
            ErrorMessage = $"Could not load vouchers: {ex.Message}";
        }
        finally
        {
            // Clears the busy flag on success, on failure and on the early paths inside try.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task ApplyFiltersAsync()
    {
        // Any change of filter starts again from the first page.
        PageIndex = 0;
        return LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasPreviousPage))]
    private Task PreviousPageAsync()
    {
        // The HasPreviousPage guard keeps this from going below zero.
        PageIndex--;
        return LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasNextPage))]
    private Task NextPageAsync()
    {
        // The HasNextPage guard applies only as of the last load; LoadAsync pulls the index back
        // if the data has shrunk since.
        PageIndex++;
        return LoadAsync();
    }
}
