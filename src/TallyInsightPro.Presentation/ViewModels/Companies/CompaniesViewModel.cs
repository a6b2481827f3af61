/*
 * Lists the stored companies with the result of each one's latest completed sync, lets a permitted
 * user sync a company on demand, and fetches the companies open in Tally so that ones not yet
 * stored can be added. LoadAsync reads companies and sync history through the unit of work,
 * rebuilds the rows and restores the selection kept in the current-user context, and any later
 * selection change is written back there. Discovery keeps only Tally companies whose GUID is not
 * already stored. Adding one saves it and then reloads the list. CanSync is set during load from
 * the "Companies.Sync" permission and is the CanExecute condition for both discovery and sync.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Presentation.ViewModels.Companies;

/// <summary>
/// The company list, the sync trigger, and discovery of new companies from Tally.
/// </summary>
public sealed partial class CompaniesViewModel : ObservableObject
{
    public string Title { get; } = "Companies";

    public ObservableCollection<CompanyRowViewModel> Companies { get; } = [];

    public ObservableCollection<DiscoveredCompanyRowViewModel> DiscoveredCompanies { get; } = [];

    [ObservableProperty] private bool _isLoading;

    [ObservableProperty] private bool _isDiscovering;

    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private CompanyRowViewModel? _selectedCompany;

    [ObservableProperty] private bool _canSync;

    private readonly IUnitOfWork _unitOfWork;
    private readonly ISyncService _syncService;
    private readonly ICurrentUserContext _currentUser;
    private readonly IPermissionResolver _permissionResolver;
    private readonly IServiceScopeFactory _scopeFactory;

    public CompaniesViewModel(
        IUnitOfWork unitOfWork,
        ISyncService syncService,
        ICurrentUserContext currentUser,
        IPermissionResolver permissionResolver,
        IServiceScopeFactory scopeFactory)
    {
        _unitOfWork = unitOfWork;
        _syncService = syncService;
        _currentUser = currentUser;
        _permissionResolver = permissionResolver;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Selecting a row makes that company the user's current one, but clearing the selection (null)
    /// leaves the context unchanged.
    /// </summary>
    partial void OnSelectedCompanyChanged(CompanyRowViewModel? value)
    {
        if (value is not null)
        {
            _currentUser.SetSelectedCompany(value.CompanyId);
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // With no signed-in user, CanSync keeps its earlier value, which starts as false. The
            // explicit notify is needed because changing CanSync does not make the command
            // re-check CanExecute by itself.
            if (_currentUser.UserId is { } userId)
            {
                CanSync = await _permissionResolver.HasPermissionAsync(userId, "Companies.Sync");
                DiscoverFromTallyCommand.NotifyCanExecuteChanged();
            }

            var companies = await _unitOfWork.Repository<Company>()
                .Query(true)
                .OrderBy(c => c.Name)
                .ToListAsync();

            // One query, latest completed run per company, instead of querying per company.
            var latestRuns = await _unitOfWork.Repository<SyncHistory>()
                .Query(true)
                .Where(s => s.CompletedAt != null)
                .GroupBy(s => s.CompanyId)
                .Select(g => g.OrderByDescending(s => s.CompletedAt).First())
                .ToDictionaryAsync(s => s.CompanyId, s => s);

            // Rows are recreated on every load rather than updated in place.
            Companies.Clear();
            foreach (var company in companies)
            {
                var row = new CompanyRowViewModel(
                    company.CompanyId, company.Name, company.FinancialYearFrom,
                    company.FinancialYearTo, company.IsActive);

                // A run counts as failed when its ErrorMessage is non-null, and that message
                // becomes the status. Otherwise 12345 records shows as "12,345 records synced"
                // under an en-US culture.
                if (latestRuns.TryGetValue(company.CompanyId, out var run))
                {
                    row.LastSyncAt = run.CompletedAt;
                    row.LastSyncSucceeded = run.ErrorMessage is null;
                    row.StatusText = run.ErrorMessage ?? $"{run.RecordsSynced:N0} records synced";
                }
                else
                {
                    // A company with no completed run keeps LastSyncAt null and LastSyncSucceeded
                    // at its default of true.
                    row.StatusText = "Never synced";
                }

                Companies.Add(row);
            }

            // Keep the previous selection if the company still exists.
            SelectedCompany = Companies.FirstOrDefault(c => c.CompanyId == _currentUser.SelectedCompanyId)
                              ?? Companies.FirstOrDefault();
            // When the list is empty, SelectedCompany is null and the context keeps whatever
            // company it held.
            if (SelectedCompany is not null)
            {
                _currentUser.SetSelectedCompany(SelectedCompany.CompanyId);
            }
        }
        catch (Exception ex)
        {
            // A failure before Clear runs leaves the previous rows on screen.
            ErrorMessage = $"Could not load companies: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSync))]
    private async Task DiscoverFromTallyAsync()
    {
        IsDiscovering = true;
        ErrorMessage = null;
        try
        {
            var tallyCompanies = await _syncService.DiscoverCompaniesAsync();

            // Stored GUIDs go into a hash set, so checking each Tally company is a single lookup.
            var existingGuids = (await _unitOfWork.Repository<Company>()
                .Query(true).Select(c => c.TallyGuid).ToListAsync()).ToHashSet();

            DiscoveredCompanies.Clear();
            foreach (var tc in tallyCompanies.Where(tc => !existingGuids.Contains(tc.TallyGuid)))
            {
                DiscoveredCompanies.Add(new DiscoveredCompanyRowViewModel(
                    tc.TallyGuid, tc.Name, tc.FinancialYearFrom, tc.FinancialYearTo));
            }

            // This tells "all already added" apart from Tally returning no companies, which shows
            // an empty list and no message.
            if (DiscoveredCompanies.Count == 0 && tallyCompanies.Count > 0)
            {
                ErrorMessage = "Every company currently open in Tally is already added.";
            }
        }
        catch (Integration.TallyXml.TallyUnreachableException ex)
        {
            // The unreachable exception's own message is shown unchanged. It must be caught before
            // the general handler, which adds a prefix.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not reach Tally: {ex.Message}";
        }
        finally
        {
            IsDiscovering = false;
        }
    }

    [RelayCommand]
    private async Task AddDiscoveredCompanyAsync(DiscoveredCompanyRowViewModel discovered)
    {
        var company = new Company
        {
            TallyGuid = discovered.TallyGuid,
            Name = discovered.Name,
            FinancialYearFrom = discovered.FinancialYearFrom,
            FinancialYearTo = discovered.FinancialYearTo,
            IsActive = true
        };

        // Saving comes before the reload so that the new company appears in the rebuilt list.
        // Errors here are not caught and propagate to the command.
        await _unitOfWork.Repository<Company>().AddAsync(company);
        await _unitOfWork.SaveChangesAsync();

        DiscoveredCompanies.Remove(discovered);
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanSync))]
    private async Task SyncNowAsync(CompanyRowViewModel row)
    {
        // A second request for a row that is already syncing is ignored. The flag is cleared in
        // finally, so a throwing run does not leave the row locked.
        if (row.IsSyncing)
        {
            return;
        }

        row.IsSyncing = true;
        row.StatusText = "Syncing...";
        try
        {
            // For Step "Ledgers", Processed 40 and Total 100 the status reads "Ledgers: 40/100",
            // and with Total null it reads "Ledgers: 40".
            var progress = new Progress<SyncProgress>(
                p => row.StatusText = $"{p.Step}: {p.Processed}{(p.Total is { } t ? $"/{t}" : "")}");

            // Each run gets a scope (and database context) of its own, as the scheduled job does,
            // so it never meets entities an earlier run left tracked and its failure stays in it.
            using var scope = _scopeFactory.CreateScope();
            var result = await scope.ServiceProvider.GetRequiredService<ISyncService>()
                .SyncCompanyAsync(row.CompanyId, true, progress);

            row.LastSyncSucceeded = result.Succeeded;
            // The time recorded is this machine's UTC clock at completion, not a CompletedAt read
            // from the history.
            row.LastSyncAt = DateTime.UtcNow;
            // Duration is rounded by N0, so 12.6 seconds shows as "13s".
            row.StatusText = result.Succeeded
                ? $"{result.RecordsSynced:N0} records synced in {result.Duration.TotalSeconds:N0}s"
                : result.ErrorMessage;
        }
        finally
        {
            row.IsSyncing = false;
        }
    }
}
