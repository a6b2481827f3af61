using Microsoft.Extensions.DependencyInjection;
using Quartz;
using TallyInsightPro.Analytics;
using TallyInsightPro.Integration;
using TallyInsightPro.Presentation.Navigation;
using TallyInsightPro.Presentation.Settings;
using TallyInsightPro.Presentation.ViewModels.Companies;
using TallyInsightPro.Presentation.ViewModels.Dashboard;
using TallyInsightPro.Presentation.ViewModels.DashboardBuilder;
using TallyInsightPro.Presentation.ViewModels.Ledgers;
using TallyInsightPro.Presentation.ViewModels.Login;
using TallyInsightPro.Presentation.ViewModels.ReportBuilder;
using TallyInsightPro.Presentation.ViewModels.Settings;
using TallyInsightPro.Presentation.ViewModels.Shell;
using TallyInsightPro.Presentation.ViewModels.Statistics;
using TallyInsightPro.Presentation.ViewModels.StockItems;
using TallyInsightPro.Presentation.ViewModels.UserManagement;
using TallyInsightPro.Presentation.ViewModels.Vouchers;
using TallyInsightPro.Reporting;
using Xunit;

namespace TallyInsightPro.Tests;

/// <summary>The tests that write the settings file run one at a time.</summary>
[CollectionDefinition("Presentation")]
public sealed class PresentationCollection;

/// <summary>
/// Hosts with the default logging, as App.BuildHost builds them: Quartz keeps a started host's
/// logger factory in a static, so these run alone, after the others.
/// </summary>
[CollectionDefinition("Startup", DisableParallelization = true)]
public sealed class StartupCollection;

public static class PresentationHost
{
    /// <summary>The registrations App.BuildHost makes (less the WPF window), on a test database.</summary>
    public static async Task<TestHost> CreateAsync(AppSettings settings)
    {
        var built = await TestHost.CreateAsync(services => AddProgram(services, settings));
        settings.SqlConnectionString = built.ConnectionString;
        return built;
    }

    /// <summary>App.BuildHost's registrations beside AddApplication and AddInfrastructure.</summary>
    public static void AddProgram(IServiceCollection services, AppSettings settings)
    {
        services.AddSingleton(settings);
        services.AddIntegration(settings.TallyHost, settings.TallyPort);
        services.AddReporting();
        services.AddAnalytics();
        services.AddQuartz();
        services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IDrillDownNavigator, DrillDownNavigator>();
        services.AddTransient<ShellViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<StatisticsViewModel>();
        services.AddTransient<CompaniesViewModel>();
        services.AddTransient<LedgersViewModel>();
        services.AddTransient<StockItemsViewModel>();
        services.AddTransient<VoucherBrowserViewModel>();
        services.AddTransient<ReportBuilderViewModel>();
        services.AddTransient<DashboardBuilderViewModel>();
        services.AddTransient<UserManagementViewModel>();
        services.AddTransient<SettingsViewModel>();
    }

    /// <summary>Waits for an async-void handler (such as ShellViewModel.CompleteLogin) to get somewhere.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
