using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Presentation.Navigation;

namespace TallyInsightPro.Presentation.ViewModels.Ledgers;

/// <summary>
/// Ledgers screen: flat (non-inventory) ledger master per company, with
/// free-text search and a group filter. Each row shows the opening balance
/// and a closing balance derived from the ledger's voucher entries.
/// </summary>
public sealed partial class LedgersViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserContext _currentUser;
    private readonly IDrillDownNavigator _drillDownNavigator;

    public LedgersViewModel(IUnitOfWork unitOfWork, ICurrentUserContext currentUser,
        IDrillDownNavigator drillDownNavigator)
    {
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _drillDownNavigator = drillDownNavigator;
    }

    /// <summary>
    /// View-vouchers drilldown: jump to the Vouchers browser pre-filtered to
    /// this ledger, over a wide fixed window (this past year through today),
    /// so the ledger's recent history (e.g. a credit customer's
    /// sales/receipts) is visible.
    /// </summary>
    [RelayCommand]
    private void ViewVouchers(LedgerRowViewModel row)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        _drillDownNavigator.ToVouchers(new VoucherBrowserFilter(
            FromDate: today.AddYears(-1),
            ToDate: today,
            VoucherTypeName: null,
            LedgerName: row.Name));
    }

    public string Title => "Ledgers";
    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private string? _selectedGroupName;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    public ObservableCollection<LedgerRowViewModel> Ledgers { get; } = new();
    public ObservableCollection<string?> GroupNames { get; } = new();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Without a selected company nothing is queried, and IsLoading and the rows on screen are
        // left as they were.
        if (_currentUser.SelectedCompanyId is not { } companyId)
        {
            ErrorMessage = "Select a company on the Companies screen first.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Groups are fetched once per view-model instance, so a group added later will not
            // appear in the filter until the screen is recreated.
            if (GroupNames.Count == 0)
            {
                var groups = await _unitOfWork.Repository<Group>()
                    .Query(asNoTracking: true)
                    .Where(g => g.CompanyId == companyId)
                    .OrderBy(g => g.Name)
                    .Select(g => g.Name)
                    .ToListAsync();
                foreach (var name in groups)
                    GroupNames.Add(name);
            }

            var query = _unitOfWork.Repository<Ledger>()
                .Query(asNoTracking: true)
                .Where(l => l.CompanyId == companyId);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var term = SearchText.Trim();
                // Contains runs in the database, so whether matching ignores case depends on the
                // column collation.
                query = query.Where(l => l.Name.Contains(term));
            }

            if (!string.IsNullOrWhiteSpace(SelectedGroupName))
                query = query.Where(l => l.Group.Name == SelectedGroupName);

            // Closing balance = opening balance plus the signed sum of the
            // ledger's voucher entries (debits positive, credits negative). The
            // opening balance is stored with Tally's sign (debit negative), so it
            // is negated to match.
            var rows = await query
                .OrderBy(l => l.Name)
                .Select(l => new LedgerRowViewModel(
                    l.LedgerId,
                    l.Name,
                    l.Group.Name,
                    -l.OpeningBalance,
                    l.GstNumber,
                    -l.OpeningBalance
                        + l.VoucherEntries.Sum(e => (decimal?)(e.IsDebit ? e.Amount : -e.Amount) ?? 0m)))
                .ToListAsync();

            // The list is replaced only after the query succeeds, so on an error the previous rows
            // stay visible beside the message.
            Ledgers.Clear();
            foreach (var r in rows)
                Ledgers.Add(r);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not load ledgers: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task ApplyFiltersAsync() => LoadAsync();
}
