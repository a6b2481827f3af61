/*
 * Starts the app by loading settings, then building a dependency-injection host and applying the
 * database migrations, retrying in a loop until that succeeds. On each failure it disposes the
 * host and asks for a new MySQL connection string through a setup dialog. It saves that string and
 * tries again, or shuts down if the dialog is cancelled. Once a host passes, it is started, the
 * auto-sync job is scheduled or removed, the main window is shown and an update check runs in the
 * background. Unhandled UI-thread exceptions are reported in a message box instead of ending the
 * process, and on exit the host is stopped and disposed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using TallyInsightPro.Analytics;
using TallyInsightPro.Application;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Integration;
using TallyInsightPro.Infrastructure;
using TallyInsightPro.Infrastructure.Persistence;
using TallyInsightPro.Presentation.Navigation;
using TallyInsightPro.Presentation.Settings;
using TallyInsightPro.Presentation.ViewModels.Companies;
using TallyInsightPro.Presentation.ViewModels.Dashboard;
using TallyInsightPro.Presentation.ViewModels.DashboardBuilder;
using TallyInsightPro.Presentation.ViewModels.DatabaseSetup;
using TallyInsightPro.Presentation.ViewModels.Ledgers;
using TallyInsightPro.Presentation.ViewModels.Login;
using TallyInsightPro.Presentation.ViewModels.ReportBuilder;
using TallyInsightPro.Presentation.ViewModels.Settings;
using TallyInsightPro.Presentation.ViewModels.Shell;
using TallyInsightPro.Presentation.ViewModels.StockItems;
using TallyInsightPro.Presentation.ViewModels.Statistics;
using TallyInsightPro.Presentation.ViewModels.UserManagement;
using TallyInsightPro.Presentation.ViewModels.Vouchers;
using TallyInsightPro.Presentation.Views.DatabaseSetup;
using TallyInsightPro.Presentation.Views.Shell;
using TallyInsightPro.Reporting;
using TallyInsightPro.Integration.Sync;
using TallyInsightPro.Utilities.Settings;

namespace TallyInsightPro.Presentation;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Host of the current attempt; set back to null after a failed attempt is disposed, so
    /// ScheduleAutoSyncAsync, CheckForUpdateAsync and OnExit all check it before use.
    /// </summary>
    private IHost? _host;

    /// <summary>
    /// async void, so an exception escaping after an await is rethrown on the dispatcher, which is
    /// why the handler below is attached before the first await.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        var appSettings = AppSettingsLoader.LoadOrDefault();

        // Until the main window exists, closing the setup dialog (the only window) must not end
        // the app; the mode switches to OnMainWindowClose just before the shell is shown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Leaves only by break once migrations succeed, or by return when the setup dialog is not
        // confirmed.
        while (true)
        {
            _host = BuildHost(appSettings);

            Exception? connectionError = null;
            // The DbContext is resolved in its own scope, which is disposed before the host is
            // started.
            using (var scope = _host.Services.CreateScope())
            {
                try
                {
                    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                    // Connecting and applying pending migrations happen in this one call, so a bad
                    // connection string, an unreachable server and a failing migration all land in
                    // the catch alike.
                    await db.Database.MigrateAsync();
                }
                catch (Exception ex)
                {
                    connectionError = ex;
                }
            }

            if (connectionError is null)
            {
                break;
            }

            // The failed host (never started) is disposed before retrying because its services
            // were registered with the old connection string and cannot be rebound.
            _host.Dispose();
            _host = null;

            // The dialog starts with the connection string that failed and the error text that
            // explains why.
            var setupViewModel = new DatabaseSetupViewModel(
                appSettings.SqlConnectionString,
                "Could not connect to MySQL / apply migrations:\n" + connectionError.Message);
            var window = new DatabaseSetupWindow(setupViewModel);
            var result = window.ShowDialog();
            // ShowDialog returns bool?, so both false and null (window closed) end the app.
            if (result != true)
            {
                Shutdown();
                return;
            }

            // Saved before the next pass so that BuildHost uses the new string and later launches
            // start with it.
            appSettings.SqlConnectionString = setupViewModel.SqlConnectionString;
            AppSettingsLoader.Save(appSettings);
        }

        // Started only once its migration has passed: Quartz keeps the logger factory of a host
        // that started it in a static, so a failed host that had started Quartz would hand the
        // next host's start a disposed factory. The scheduler, too, belongs to the host that passed.
        await _host.StartAsync();
        await ScheduleAutoSyncAsync(appSettings);

        // MainWindow is a singleton; resolving it here also creates a fresh transient
        // ShellViewModel for it.
        var shellWindow = _host.Services.GetRequiredService<MainWindow>();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        shellWindow.Show();

        // Fire-and-forget — never blocks startup, and never shows anything unless an
        // update is genuinely available.
        _ = CheckForUpdateAsync(appSettings);
    }

    /// <summary>
    /// A positive interval, for example 30, is passed as 30 to ScheduleAsync; zero or a negative
    /// value calls UnscheduleAsync instead, and any failure is swallowed.
    /// </summary>
    private async Task ScheduleAutoSyncAsync(AppSettings appSettings)
    {
        if (_host is null)
        {
            return;
        }

        try
        {
            var scheduler = _host.Services.GetRequiredService<SyncScheduler>();
            if (appSettings.ScheduledSyncIntervalMinutes > 0)
            {
                await scheduler.ScheduleAsync(appSettings.ScheduledSyncIntervalMinutes);
            }
            else
            {
                await scheduler.UnscheduleAsync();
            }
        }
        catch
        {
            // Non-fatal — the app still works without the scheduled job.
        }
    }

    /// <summary>
    /// The connection string and the Tally host and port are read once, at registration, which is
    /// why a changed connection string needs a whole new host; the same AppSettings instance is
    /// registered as a singleton in every host built.
    /// </summary>
    private static IHost BuildHost(AppSettings appSettings)
        => Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                services.AddSingleton(appSettings);
                services.AddApplication();
                services.AddInfrastructure(appSettings.SqlConnectionString);
                services.AddIntegration(appSettings.TallyHost, appSettings.TallyPort);
                services.AddReporting();
                services.AddAnalytics();

                services.AddQuartz();
                // When the host is stopped on exit, the Quartz hosted service waits for running
                // jobs to finish.
                services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);

                // Navigation services are shared for the app's lifetime, while each view model
                // resolution yields a new instance.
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
                services.AddSingleton<MainWindow>();
            })
            .Build();

    /// <summary>
    /// Skipped when no manifest URL is configured; the running version falls back to "1.0.0" when
    /// the entry assembly or its version cannot be read.
    /// </summary>
    private async Task CheckForUpdateAsync(AppSettings appSettings)
    {
        if (string.IsNullOrWhiteSpace(appSettings.UpdateManifestUrl) || _host is null)
        {
            return;
        }

        try
        {
            var updateService = _host.Services.GetRequiredService<IUpdateCheckService>();
            var currentVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";
            var result = await updateService.CheckForUpdateAsync(appSettings.UpdateManifestUrl, currentVersion);

            if (!result.UpdateAvailable)
            {
                return;
            }

            // Only absolute http or https links count; for any other link the prompt is still
            // shown, but answering Yes opens nothing.
            var downloadKnown = Uri.TryCreate(result.DownloadUrl, UriKind.Absolute, out var downloadUri)
                && (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps);

            var message = $"Tally Insight Pro v{result.LatestVersion} is available (you have v{currentVersion}).\n\n"
                + $"{result.ReleaseNotes}\n\nOpen the download page now?";
            var caption = "Update Available";

            var choice = System.Windows.MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (choice == MessageBoxResult.Yes && downloadKnown)
            {
                // UseShellExecute is needed for a URL to be opened by the system's default handler
                // instead of being run as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(downloadUri!.ToString()) { UseShellExecute = true });
            }
        }
        catch
        {
            // Non-fatal — never let an update-check failure affect the app.
        }
    }

    /// <summary>
    /// Windows.Count of zero means the failure came before any window opened, so it is reported as
    /// a startup error.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Always handled — an exception thrown in a fire-and-forget event handler (a button
        // Command, ListView/TreeView SelectionChanged, Load click, etc.) must NEVER crash the
        // whole app; otherwise this framework takes the process down and the window closes.
        var message = Windows.Count == 0
            ? "Tally Insight Pro couldn't start:\n\n" + e.Exception.Message
            : "Something went wrong and this action couldn't complete:\n\n" + e.Exception.Message
              + "\n\nTally Insight Pro will stay open - try again, or check Settings if this keeps happening.";

        System.Windows.MessageBox.Show(
            message,
            Windows.Count == 0 ? "Tally Insight Pro - Startup Error" : "Tally Insight Pro - Unexpected Error",
            MessageBoxButton.OK,
            Windows.Count == 0 ? MessageBoxImage.Error : MessageBoxImage.Warning);

        e.Handled = true;

        if (Windows.Count == 0)
        {
            // Startup failed before any window could open — nothing to keep alive; shut down.
            Shutdown();
        }
    }

    /// <summary>
    /// _host is null here when the app was shut down from the setup dialog, so no stop or dispose
    /// is needed then.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            await _host.StopAsync();
            _host.Dispose();
        }

        base.OnExit(e);
    }
}
