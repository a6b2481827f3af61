using Microsoft.Extensions.DependencyInjection;
using TallyInsightPro.Presentation.ViewModels.Vouchers;

namespace TallyInsightPro.Presentation.Navigation;

public interface INavigationService
{
    /// <summary>Raised with the view model that is now shown.</summary>
    event Action<object?>? CurrentViewModelChanged;
    void NavigateTo<TViewModel>(object? parameter = null) where TViewModel : class;
}

/// <summary>A view model that takes a parameter when it is navigated to.</summary>
public interface INavigationAware
{
    void OnNavigatedTo(object? parameter);
}

/// <summary>Resolves each view model from the container, so every navigation gets a fresh one.</summary>
public sealed class NavigationService(IServiceProvider services) : INavigationService
{
    public event Action<object?>? CurrentViewModelChanged;

    public void NavigateTo<TViewModel>(object? parameter = null) where TViewModel : class
    {
        var viewModel = services.GetRequiredService<TViewModel>();
        (viewModel as INavigationAware)?.OnNavigatedTo(parameter);
        CurrentViewModelChanged?.Invoke(viewModel);
    }
}

/// <summary>The filter a drill-down hands to the voucher browser.</summary>
public sealed record VoucherBrowserFilter(DateOnly FromDate, DateOnly ToDate, string? VoucherTypeName, string? LedgerName);

public interface IDrillDownNavigator
{
    void ToVouchers(VoucherBrowserFilter filter);
}

public sealed class DrillDownNavigator(INavigationService navigationService) : IDrillDownNavigator
{
    public void ToVouchers(VoucherBrowserFilter filter) => navigationService.NavigateTo<VoucherBrowserViewModel>(filter);
}
