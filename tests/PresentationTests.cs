/*
 * Drives the presentation view models against a migrated test database built by PresentationHost.
 * It covers the sign-in flows (first password change, two-factor with a reset password, remember
 * me, permissions that cannot be read), the settings screen's save, connection tests, update check
 * and two-factor setup, and the database setup dialog. Each test builds its own host from an
 * AppSettings instance; PresentationHost.CreateAsync writes the test database's connection string
 * into that same instance, which the view models and the assertions share. StartupTests instead
 * builds hosts with Host.CreateDefaultBuilder, registering AddApplication, AddInfrastructure and
 * the program's services, and runs in the Startup collection.
 */
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OtpNet;
using Quartz;
using TallyInsightPro.Application;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Application.Services;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Infrastructure;
using TallyInsightPro.Infrastructure.Persistence;
using TallyInsightPro.Integration.Sync;
using TallyInsightPro.Presentation.Navigation;
using TallyInsightPro.Presentation.Settings;
using TallyInsightPro.Presentation.ViewModels.Dashboard;
using TallyInsightPro.Presentation.ViewModels.DatabaseSetup;
using TallyInsightPro.Presentation.ViewModels.Login;
using TallyInsightPro.Presentation.ViewModels.Settings;
using TallyInsightPro.Presentation.ViewModels.Shell;
using TallyInsightPro.Utilities.Settings;
using Xunit;

namespace TallyInsightPro.Tests;

[Collection("Presentation")]
public class PresentationTests
{
    [Fact]
    public async Task Database_setup_dialog_tests_the_connection_and_raises_its_events()
    {
        // The dialog opens already in the error state, holding the message it was given, before
        // any connection test has run.
        var dialog = new DatabaseSetupViewModel(TestHost.ServerConnectionString, "Could not connect to MySQL");
        Assert.True(dialog.StatusIsError);

        // The second argument of Assert.False is printed on failure, so a failed connection shows
        // the dialog's own status text.
        await dialog.TestConnectionCommand.ExecuteAsync(null);
        Assert.False(dialog.StatusIsError, dialog.StatusMessage);
        Assert.StartsWith("Connected to MySQL / MariaDB", dialog.StatusMessage);

        // A free port with a three-second Connection Timeout keeps the failed attempt short.
        dialog.SqlConnectionString = $"Server=localhost;Port={StandIn.FreePort()};User ID=tip;Password=tip;Connection Timeout=3";
        await dialog.TestConnectionCommand.ExecuteAsync(null);
        Assert.True(dialog.StatusIsError);
        // An unknown keyword fails while the string is parsed, and the status must name the
        // offending keyword, in any case.
        dialog.SqlConnectionString = "Server=localhost;Colour=blue";
        await dialog.TestConnectionCommand.ExecuteAsync(null);
        Assert.True(dialog.StatusIsError);
        Assert.Contains("colour", dialog.StatusMessage, StringComparison.OrdinalIgnoreCase);

        // Each handler appends to the list, so the expected order shows that each command raises
        // its own event once and neither raises the other.
        var raised = new List<string>();
        dialog.SaveAndRetryRequested += () => raised.Add("retry");
        dialog.ExitRequested += () => raised.Add("exit");
        dialog.SaveAndRetryCommand.Execute(null);
        dialog.ExitCommand.Execute(null);
        Assert.Equal(["retry", "exit"], raised);
    }

    [Fact]
    public async Task The_administrator_is_led_through_the_password_change_and_the_menu_follows_each_users_permissions()
    {
        // A default AppSettings is enough here; the admin account signs in with its first password
        // and is then required to change it, and the viewer gets role 5, whose permissions are
        // checked below.
        await using var host = await PresentationHost.CreateAsync(new AppSettings());
        await host.AddUserAsync("viewer", "Viewer#Pass1", roleId: 5);
        var shell = host.Get<ShellViewModel>();
        // Before anyone signs in, the shell shows the login view.
        var login = Assert.IsType<LoginViewModel>(shell.CurrentViewModel);

        (login.Username, login.Password) = ("admin", "Admin@123");
        // A correct first password does not sign admin in yet: RequiresPasswordChange keeps the
        // login open and the shell stays signed out.
        await login.LoginCommand.ExecuteAsync(null);
        Assert.True(login.RequiresPasswordChange);
        Assert.False(shell.IsLoggedIn);
        (login.NewPassword, login.ConfirmNewPassword) = ("Changed#Pass1", "Changed#Pass1");
        await login.ChangePasswordAndSignInCommand.ExecuteAsync(null);

        // Sign-in finishes in the shell's async-void handler, so the test polls for the dashboard
        // instead of relying on the command's task.
        await PresentationHost.WaitUntilAsync(() => shell.CurrentViewModel is DashboardViewModel);
        Assert.True(shell.IsLoggedIn);
        Assert.True(shell.CanManageUsers && shell.CanManageSettings && shell.CanViewCompanies);
        Assert.True(shell.NavigateToUserManagementCommand.CanExecute(null));

        // Logout clears every permission flag, disables the navigation commands gated by them and
        // empties the shared ICurrentUserContext.
        shell.LogoutCommand.Execute(null);
        Assert.False(shell.IsLoggedIn || shell.CanViewCompanies || shell.CanManageUsers);
        Assert.False(shell.NavigateToCompaniesCommand.CanExecute(null));
        Assert.Null(host.Get<ICurrentUserContext>().UserId);

        // After logout the shell shows a login view again, through which the second user signs in.
        var next = Assert.IsType<LoginViewModel>(shell.CurrentViewModel);
        (next.Username, next.Password) = ("viewer", "Viewer#Pass1");
        await next.LoginCommand.ExecuteAsync(null);
        await PresentationHost.WaitUntilAsync(() => shell.CurrentViewModel is DashboardViewModel);
        // All eight flags are checked at once: the role 5 user may view every data screen and both
        // builders, but not manage users or settings.
        Assert.Equal((true, true, true, true, true, true, false, false),
            (shell.CanViewCompanies, shell.CanViewLedgers, shell.CanViewStockItems, shell.CanViewVouchers,
             shell.CanViewReportBuilder, shell.CanViewDashboardBuilder, shell.CanManageUsers, shell.CanManageSettings));
    }

    [Fact]
    public async Task Permissions_that_cannot_be_read_at_sign_in_sign_the_user_out_again_with_the_reason()
    {
        await using var host = await PresentationHost.CreateAsync(new AppSettings());
        await host.AddUserAsync("viewer", "Viewer#Pass1");
        // These options point at a port where nothing listens, so any database read
        // PermissionResolver makes fails, while the login itself still runs on the host's working
        // services.
        var unreachable = new DbContextOptionsBuilder<AppDbContext>()
            .UseMySql($"Server=localhost;Port={StandIn.FreePort()};User ID=tip;Password=tip", ServerVersion.Parse("10.11-mariadb")).Options;
        // The shell is built by hand so that only its permission resolver uses the unreachable
        // database.
        var shell = new ShellViewModel(host.Get<INavigationService>(), new PermissionResolver(new UnitOfWork(new AppDbContext(unreachable))), host.Get<ICurrentUserContext>());
        var login = Assert.IsType<LoginViewModel>(shell.CurrentViewModel);

        (login.Username, login.Password) = ("viewer", "Viewer#Pass1");
        await login.LoginCommand.ExecuteAsync(null);

        // The wait matches on ErrorMessage as well as the view type, because the shell already
        // shows a login view before the failure.
        await PresentationHost.WaitUntilAsync(() => shell.CurrentViewModel is LoginViewModel { ErrorMessage: not null });
        Assert.StartsWith("Could not sign in:", ((LoginViewModel)shell.CurrentViewModel!).ErrorMessage);
        Assert.False(shell.IsLoggedIn);
        // The failed sign-in leaves no user in the shared context.
        Assert.Null(host.Get<ICurrentUserContext>().UserId);
    }

    [Fact]
    public async Task A_two_factor_user_whose_password_was_reset_chooses_a_new_one_after_the_code_before_signing_in()
    {
        await using var host = await PresentationHost.CreateAsync(new AppSettings());
        // The clerk is switched to two-factor with a protected secret and marked to change
        // password directly in the database, not through any view model.
        var userId = await host.AddUserAsync("clerk", "Temp#Pass1");
        var secret = host.Get<ITotpService>().GenerateSecret();
        var protectedSecret = host.Get<IProtectedSettingStore>().Protect(secret);
        await using (var db = host.NewContext())
            await db.Users.Where(u => u.UserId == userId).ExecuteUpdateAsync(u => u
                .SetProperty(x => x.TwoFactorEnabled, true).SetProperty(x => x.TotpSecret, protectedSecret).SetProperty(x => x.MustChangePassword, true));
        var login = host.Get<LoginViewModel>();
        var succeeded = false;
        login.LoginSucceeded += () => succeeded = true;

        (login.Username, login.Password) = ("clerk", "Temp#Pass1");
        await login.LoginCommand.ExecuteAsync(null);
        // The code is computed from the plain Base32 secret, as an authenticator app would.
        login.TotpCode = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
        await login.SubmitTotpCodeCommand.ExecuteAsync(null);

        // A valid code ends the two-factor step but the password change is still owed:
        // LoginSucceeded has not fired and no user is in the context.
        Assert.Equal((false, true, false), (login.RequiresTwoFactor, login.RequiresPasswordChange, succeeded));
        Assert.Null(host.Get<ICurrentUserContext>().UserId);
        (login.NewPassword, login.ConfirmNewPassword) = ("Chosen#Pass1", "Chosen#Pass1");
        // Only the password change completes sign-in, sets the context's user and clears
        // MustChangePassword in the stored row.
        await login.ChangePasswordAndSignInCommand.ExecuteAsync(null);
        Assert.True(succeeded);
        Assert.Equal(userId, host.Get<ICurrentUserContext>().UserId);
        await using (var db = host.NewContext())
            Assert.False((await db.Users.SingleAsync(u => u.UserId == userId)).MustChangePassword);
    }

    [Fact]
    public async Task Remember_me_restores_the_credentials_in_a_new_sign_in_and_a_wrong_password_shows_the_reason()
    {
        // The settings instance is kept so RememberedPasswordProtected can be read from the object
        // the login view model updated.
        var settings = new AppSettings();
        await using var host = await PresentationHost.CreateAsync(settings);
        await host.AddUserAsync("clerk", "Clerk#Pass1", roleId: 5);

        var wrong = host.Get<LoginViewModel>();
        (wrong.Username, wrong.Password) = ("clerk", "nope");
        await wrong.LoginCommand.ExecuteAsync(null);
        // A wrong password leaves this exact message and raises no sign-in.
        Assert.Equal("Invalid username or password.", wrong.ErrorMessage);

        var login = host.Get<LoginViewModel>();
        var succeeded = false;
        login.LoginSucceeded += () => succeeded = true;
        (login.Username, login.Password, login.RememberMe) = ("clerk", "Clerk#Pass1", true);
        await login.LoginCommand.ExecuteAsync(null);
        Assert.True(succeeded);
        // The remembered password is kept only in protected form, both in memory and in the file
        // written at AppSettingsLoader.FilePath.
        Assert.NotEqual("Clerk#Pass1", settings.RememberedPasswordProtected);
        Assert.DoesNotContain("Clerk#Pass1", File.ReadAllText(AppSettingsLoader.FilePath));

        // A new LoginViewModel from the container shows the remembered name and the password
        // unprotected, with RememberMe still on.
        var restored = host.Get<LoginViewModel>();
        Assert.Equal(("clerk", "Clerk#Pass1", true), (restored.Username, restored.Password, restored.RememberMe));
    }

    [Fact]
    public async Task Saving_settings_writes_the_file_with_secrets_only_protected_and_reschedules_the_sync()
    {
        // Values set here and never edited on the screen must come back unchanged after the save,
        // which the strict Equivalent check covers.
        var settings = new AppSettings { TallyHost = "tally.example", TallyPort = 9123, SmtpHost = "smtp.example" };
        await using var host = await PresentationHost.CreateAsync(settings);
        var screen = host.Get<SettingsViewModel>();
        (screen.BackupRetentionCount, screen.ScheduledSyncIntervalMinutes, screen.UpdateManifestUrl) = (7, 30, "http://localhost/manifest.json");
        (screen.SmtpPassword, screen.WhatsAppAccessToken) = ("smtp-secret", "wa-secret");

        // Saving writes the settings file; the SMTP password and WhatsApp token reach it only in
        // protected form.
        await screen.SaveCommand.ExecuteAsync(null);

        var text = File.ReadAllText(AppSettingsLoader.FilePath);
        Assert.DoesNotContain("smtp-secret", text);
        Assert.DoesNotContain("wa-secret", text);
        // Reloading from disk must match the in-memory settings member for member, so the save
        // both updated the shared AppSettings and wrote every field.
        var loaded = AppSettingsLoader.LoadOrDefault();
        Assert.Equivalent(settings, loaded, strict: true);
        Assert.Equal((7, 30), (loaded.BackupRetentionCount, loaded.ScheduledSyncIntervalMinutes));
        Assert.Equal("wa-secret", host.Get<IProtectedSettingStore>().Unprotect(loaded.WhatsAppAccessTokenProtected!));
        // The sync job lives under key scheduled-sync in group sync; its single simple trigger
        // repeats at the saved 30 minutes.
        var quartz = await host.Get<ISchedulerFactory>().GetScheduler();
        var trigger = (ISimpleTrigger)(await quartz.GetTriggersOfJob(new JobKey("scheduled-sync", "sync"))).Single();
        Assert.Equal(TimeSpan.FromMinutes(30), trigger.RepeatInterval);

        // An interval of 0 removes the job instead of scheduling it, and the protected token read
        // back from the rewritten file still unprotects to wa-secret.
        screen.ScheduledSyncIntervalMinutes = 0;
        await screen.SaveCommand.ExecuteAsync(null);
        Assert.False(await quartz.CheckExists(new JobKey("scheduled-sync", "sync")));
        Assert.Equal("wa-secret", host.Get<IProtectedSettingStore>().Unprotect(AppSettingsLoader.LoadOrDefault().WhatsAppAccessTokenProtected!));
    }

    [Fact]
    public async Task Connection_tests_report_on_the_database_and_on_tally_and_on_a_port_where_nothing_listens()
    {
        using var tally = new StandIn();
        // The settings point Tally at the port tally listens on; the expected status reports the
        // two companies it answers with.
        await using var host = await PresentationHost.CreateAsync(new AppSettings { TallyHost = "127.0.0.1", TallyPort = tally.Port });
        var screen = host.Get<SettingsViewModel>();

        // The SQL test uses the connection string that CreateAsync wrote into the settings.
        await screen.TestSqlConnectionCommand.ExecuteAsync(null);
        Assert.False(screen.StatusIsError, screen.StatusMessage);
        await screen.TestTallyConnectionCommand.ExecuteAsync(null);
        Assert.Equal("Connected to Tally. 2 companies open.", screen.StatusMessage);

        // The edited TallyPort takes effect for the next test without a save; with no listener
        // there, the status is an error.
        screen.TallyPort = StandIn.FreePort();
        await screen.TestTallyConnectionCommand.ExecuteAsync(null);
        Assert.True(screen.StatusIsError);
        Assert.StartsWith("Could not connect to Tally Prime", screen.StatusMessage);
    }

    [Fact]
    public async Task Check_for_updates_reads_the_manifest_and_offers_a_newer_version()
    {
        // A listener on a free port serves a single manifest; serving completes after the first
        // request, so awaiting it after the command proves the screen fetched the URL.
        var port = StandIn.FreePort();
        using var server = new HttpListener { Prefixes = { $"http://localhost:{port}/" } };
        server.Start();
        var serving = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("""{ "version": "99.1.0", "downloadUrl": "https://example.com/setup.exe", "releaseNotes": "Faster sync." }""");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        // Version 99.1.0 is newer than CurrentVersion, so the screen offers the update with its
        // notes and download link.
        await using var host = await PresentationHost.CreateAsync(new AppSettings { UpdateManifestUrl = $"http://localhost:{port}/manifest.json" });
        var screen = host.Get<SettingsViewModel>();

        await screen.CheckForUpdatesCommand.ExecuteAsync(null);

        await serving;
        Assert.False(screen.StatusIsError, screen.StatusMessage);
        Assert.Equal($"Update available: v99.1.0 (you have v{screen.CurrentVersion}). Faster sync.", screen.StatusMessage);
        Assert.Equal("https://example.com/setup.exe", screen.AvailableUpdateDownloadUrl);
    }

    [Fact]
    public async Task Two_factor_is_enabled_with_a_computed_code_and_disabled_for_the_signed_in_user()
    {
        await using var host = await PresentationHost.CreateAsync(new AppSettings());
        // The screen acts on the user in ICurrentUserContext, so user 1, admin, is set directly
        // instead of signing in.
        host.Get<ICurrentUserContext>().SetUser(1, "admin", "Administrator");
        var screen = host.Get<SettingsViewModel>();

        // Enabling takes two steps: Begin creates PendingTotpSecret, and Confirm accepts a code
        // computed from that secret.
        await screen.BeginEnableTwoFactorCommand.ExecuteAsync(null);
        Assert.True(screen.TwoFactorSetupInProgress);
        screen.ConfirmTotpCode = new Totp(Base32Encoding.ToBytes(screen.PendingTotpSecret)).ComputeTotp();
        await screen.ConfirmEnableTwoFactorCommand.ExecuteAsync(null);

        Assert.True(screen.TwoFactorEnabled);
        await using (var db = host.NewContext())
            Assert.True((await db.Users.SingleAsync(u => u.UserId == 1)).TwoFactorEnabled);
        await screen.DisableTwoFactorCommand.ExecuteAsync(null);
        await using (var db = host.NewContext())
            Assert.False((await db.Users.SingleAsync(u => u.UserId == 1)).TwoFactorEnabled);
        // Disable writes to the database; LoadCommand rereads it, so the screen's flag reflects
        // the stored state.
        await screen.LoadCommand.ExecuteAsync(null);
        Assert.False(screen.TwoFactorEnabled);
    }
}

[Collection("Startup")]
public class StartupTests
{
    /// <summary>
    /// AddInfrastructure receives the connection string's value at build time, so a changed string
    /// needs a newly built host.
    /// </summary>
    private static IHost BuildHost(AppSettings settings) => Host.CreateDefaultBuilder().ConfigureServices(services =>
    {
        services.AddApplication();
        services.AddInfrastructure(settings.SqlConnectionString);
        PresentationHost.AddProgram(services, settings);
    }).Build();

    /// <summary>
    /// The context is resolved in a scope that is disposed once migration ends.
    /// </summary>
    private static async Task MigrateAsync(IHost host)
    {
        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.MigrateAsync();
    }

    [Fact]
    public async Task Save_and_retry_after_a_failed_migration_migrates_starts_and_schedules_the_sync_on_the_next_host()
    {
        // The first connection string points at a free port with a three-second timeout, so the
        // first host's migration throws quickly, and that host is disposed without being started.
        var settings = new AppSettings { ScheduledSyncIntervalMinutes = 30,
            SqlConnectionString = $"Server=localhost;Port={StandIn.FreePort()};User ID=tip;Password=tip;Connection Timeout=3" };
        // As App.OnStartup: each pass builds a host and migrates; only the host that passed is started.
        using (var failed = BuildHost(settings))
            await Assert.ThrowsAnyAsync<Exception>(() => MigrateAsync(failed));
        // A uniquely named database lets the second host migrate from empty; the finally block
        // drops it.
        settings.SqlConnectionString = $"{TestHost.ServerConnectionString};Database=tip_{Guid.NewGuid():N}";
        using var host = BuildHost(settings);
        try
        {
            await MigrateAsync(host);
            await host.StartAsync();
            // The interval from the settings, 30 minutes, is scheduled only after the host has
            // started.
            await host.Services.GetRequiredService<SyncScheduler>().ScheduleAsync(settings.ScheduledSyncIntervalMinutes);

            var quartz = await host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
            var triggerKey = (await quartz.GetTriggersOfJob(new JobKey("scheduled-sync", "sync"))).Single().Key;
            // The scheduler runs: the trigger, set to start now, fires.
            await PresentationHost.WaitUntilAsync(() => quartz.GetTrigger(triggerKey).Result!.GetPreviousFireTimeUtc() is not null);
            // The shell from the started host opens on the login view.
            Assert.IsType<LoginViewModel>(host.Services.GetRequiredService<ShellViewModel>().CurrentViewModel);
            await host.StopAsync();
        }
        finally
        {
            // The test database is dropped even when an assertion fails, in a fresh scope.
            using var scope = host.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureDeletedAsync();
        }
    }
}
