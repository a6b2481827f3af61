/*
 * Drives the main window by holding whichever view model the navigation service last reported,
 * starting on the login screen. When a LoginViewModel is shown, its LoginSucceeded event is wired
 * to CompleteLogin. CompleteLogin loads the signed-in user's effective permissions, maps eight
 * permission names to flags that gate the menu commands, refreshes those commands and opens the
 * dashboard. Logout reverses this by clearing the user context, resetting every flag, refreshing
 * the commands and returning to login. The dashboard and statistics commands are never gated.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Presentation.Navigation;
using TallyInsightPro.Presentation.ViewModels.Login;

namespace TallyInsightPro.Presentation.ViewModels.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    private readonly INavigationService _navigationService;
    private readonly IPermissionResolver _permissionResolver;
    private readonly ICurrentUserContext _currentUser;

    /// <summary>
    /// Set only from HandleNavigation, so it mirrors what the navigation service last reported.
    /// </summary>
    [ObservableProperty]
    private object? _currentViewModel;

    [ObservableProperty]
    private bool _isLoggedIn;

    [ObservableProperty]
    private string? _selectedCompanyName;

    /// <summary>
    /// Each Can* flag backs the CanExecute of the matching command, but assigning it does not
    /// refresh that command, so callers also call NotifyCanExecuteChanged.
    /// </summary>
    [ObservableProperty]
    private bool _canViewCompanies;

    [ObservableProperty]
    private bool _canViewLedgers;

    [ObservableProperty]
    private bool _canViewStockItems;

    [ObservableProperty]
    private bool _canViewVouchers;

    [ObservableProperty]
    private bool _canViewReportBuilder;

    [ObservableProperty]
    private bool _canViewDashboardBuilder;

    [ObservableProperty]
    private bool _canManageUsers;

    [ObservableProperty]
    private bool _canManageSettings;

    /// <summary>
    /// Falls back to "1.0.0" when there is no entry assembly or it carries no version.
    /// </summary>
    public string ApplicationVersion { get; } = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";
    /// <summary>
    /// Starts empty, so before any login every permission check is false; CompleteLogin replaces
    /// the whole set.
    /// </summary>
    private IReadOnlySet<string> _permissions = new HashSet<string>();

    public ShellViewModel(
        INavigationService navigationService,
        IPermissionResolver permissionResolver,
        ICurrentUserContext currentUser)
    {
        _navigationService = navigationService;
        _permissionResolver = permissionResolver;
        _currentUser = currentUser;
        // Subscribing before the first NavigateTo lets HandleNavigation see the initial login
        // screen if the service raises the event during that call.
        _navigationService.CurrentViewModelChanged += HandleNavigation;
        _navigationService.NavigateTo<LoginViewModel>();
    }

    private void HandleNavigation(object? vm)
    {
        CurrentViewModel = vm;

        switch (vm)
        {
            case LoginViewModel login:
                // Each time a login screen is shown, CompleteLogin is subscribed to that
                // instance's event.
                login.LoginSucceeded += CompleteLogin;
                break;
        }
    }

    [RelayCommand]
    private void NavigateToDashboard()
    {
        _navigationService.NavigateTo<Dashboard.DashboardViewModel>();
    }

    [RelayCommand]
    private void NavigateToStatistics()
    {
        _navigationService.NavigateTo<Statistics.StatisticsViewModel>();
    }

    /// <summary>
    /// CanExecute reads the flag on each query, so the command stays disabled until CompleteLogin
    /// sets the flag and notifies.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanViewCompanies))]
    private void NavigateToCompanies()
    {
        _navigationService.NavigateTo<Companies.CompaniesViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanViewLedgers))]
    private void NavigateToLedgers()
    {
        _navigationService.NavigateTo<Ledgers.LedgersViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanViewStockItems))]
    private void NavigateToStockItems()
    {
        _navigationService.NavigateTo<StockItems.StockItemsViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanViewVouchers))]
    private void NavigateToVouchers()
    {
        _navigationService.NavigateTo<Vouchers.VoucherBrowserViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanViewReportBuilder))]
    private void NavigateToReportBuilder()
    {
        _navigationService.NavigateTo<ReportBuilder.ReportBuilderViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanViewDashboardBuilder))]
    private void NavigateToDashboardBuilder()
    {
        _navigationService.NavigateTo<DashboardBuilder.DashboardBuilderViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanManageUsers))]
    private void NavigateToUserManagement()
    {
        _navigationService.NavigateTo<UserManagement.UserManagementViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanManageSettings))]
    private void NavigateToSettings()
    {
        _navigationService.NavigateTo<Settings.SettingsViewModel>();
    }

    [RelayCommand]
    private void Logout()
    {
        _currentUser.Clear();
        IsLoggedIn = false;
        SelectedCompanyName = null;
        // The chained assignment sets all eight flags to false, and the notifications below make
        // bound controls re-query and disable.
        CanViewCompanies = CanViewLedgers = CanViewStockItems = CanViewVouchers = CanViewReportBuilder = CanViewDashboardBuilder = CanManageUsers = CanManageSettings = false;
        NavigateToCompaniesCommand.NotifyCanExecuteChanged();
        NavigateToLedgersCommand.NotifyCanExecuteChanged();
        NavigateToStockItemsCommand.NotifyCanExecuteChanged();
        NavigateToVouchersCommand.NotifyCanExecuteChanged();
        NavigateToReportBuilderCommand.NotifyCanExecuteChanged();
        NavigateToDashboardBuilderCommand.NotifyCanExecuteChanged();
        NavigateToUserManagementCommand.NotifyCanExecuteChanged();
        NavigateToSettingsCommand.NotifyCanExecuteChanged();
        // The login screen shown here passes through HandleNavigation, which wires CompleteLogin
        // again for the next sign-in.
        _navigationService.NavigateTo<LoginViewModel>();
    }

    /// <summary>
    /// Executes the complete login operation.
    /// </summary>
    public async void CompleteLogin()
    {
        // IsLoggedIn turns true before the permission lookup finishes, and Logout sets it back to
        // false if the lookup throws.
        IsLoggedIn = true;
        try
        {
            // Without an int user id the session gets an empty set, so every gated flag ends false
            // and only dashboard and statistics stay usable.
            _permissions = _currentUser.UserId is int userId
                ? await _permissionResolver.GetEffectivePermissionsAsync(userId)
                : new HashSet<string>();
        }
        catch (Exception ex)
        {
            // Without its permissions the session is signed out again, and the sign-in screen says
            // why, rather than the error escaping this async void handler.
            Logout();
            // Logout has just asked for a login screen; the error text is placed on it only when
            // it is already CurrentViewModel.
            if (CurrentViewModel is LoginViewModel login)
                login.ErrorMessage = $"Could not sign in: {ex.Message}";
            return;
        }
        // A flag is true only when that exact name is in the set; for example, a set holding only
        // "Ledgers.View" enables just the ledgers command among the gated ones.
        CanViewCompanies = _permissions.Contains("Companies.View");
        CanViewLedgers = _permissions.Contains("Ledgers.View");
        CanViewStockItems = _permissions.Contains("StockItems.View");
        CanViewVouchers = _permissions.Contains("Vouchers.View");
        CanViewReportBuilder = _permissions.Contains("ReportBuilder.View");
        CanViewDashboardBuilder = _permissions.Contains("DashboardBuilder.View");
        CanManageUsers = _permissions.Contains("Users.Manage");
        CanManageSettings = _permissions.Contains("Settings.Manage");
        NavigateToCompaniesCommand.NotifyCanExecuteChanged();
        NavigateToLedgersCommand.NotifyCanExecuteChanged();
        NavigateToStockItemsCommand.NotifyCanExecuteChanged();
        NavigateToVouchersCommand.NotifyCanExecuteChanged();
        NavigateToReportBuilderCommand.NotifyCanExecuteChanged();
        NavigateToDashboardBuilderCommand.NotifyCanExecuteChanged();
        NavigateToUserManagementCommand.NotifyCanExecuteChanged();
        NavigateToSettingsCommand.NotifyCanExecuteChanged();
        // The dashboard is opened whatever the permissions, since its command is not gated.
        _navigationService.NavigateTo<Dashboard.DashboardViewModel>();
    }
}
