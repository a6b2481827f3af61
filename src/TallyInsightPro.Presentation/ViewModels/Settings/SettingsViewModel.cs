/*
 * Backs a WPF settings screen. The constructor copies the stored AppSettings into observable
 * properties. Commands test the MySQL and Tally connections, check an update manifest, and manage
 * TOTP two-factor sign-in for the current user. Save writes the edits back to the shared
 * AppSettings, persists them and reschedules the recurring sync job. The test, update and 2FA
 * commands all report through StatusMessage and StatusIsError, so the latest one replaces any
 * earlier message. LoadAsync must run after construction to read the stored 2FA flag, and enabling
 * 2FA is a Begin-then-Confirm sequence that Cancel can abandon.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Integration.Sync;
using TallyInsightPro.Integration.TallyXml;
using TallyInsightPro.Presentation.Settings;
using TallyInsightPro.Utilities.Settings;

namespace TallyInsightPro.Presentation.ViewModels.Settings;

/// <summary>
/// Settings screen. Edits a handful of <see cref="AppSettings"/> properties plus the
/// user's own 2FA toggle, persists to disk on Save, and reconfigures the recurring
/// <see cref="SyncScheduler"/> job immediately rather than waiting for a restart.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Save writes straight into this instance before persisting it, so the edits land on the
    /// object that was injected.
    /// </summary>
    private readonly AppSettings _appSettings;
    private readonly IProtectedSettingStore _protectedSettingStore;
    private readonly IAuthService _authService;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserContext _currentUser;
    private readonly IUpdateCheckService _updateCheckService;
    private readonly SyncScheduler _syncScheduler;

    public SettingsViewModel(
        AppSettings appSettings,
        IProtectedSettingStore protectedSettingStore,
        IAuthService authService,
        IUnitOfWork unitOfWork,
        ICurrentUserContext currentUser,
        IUpdateCheckService updateCheckService,
        SyncScheduler syncScheduler)
    {
        _appSettings = appSettings;
        _protectedSettingStore = protectedSettingStore;
        _authService = authService;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _updateCheckService = updateCheckService;
        _syncScheduler = syncScheduler;
        // Runs in the constructor, so the bound properties hold saved values before the view first
        // reads them.
        LoadFromAppSettings();
    }

    public string Title => "Settings";

    [ObservableProperty] private string _sqlConnectionString = string.Empty;
    [ObservableProperty] private string _tallyHost = "localhost";
    [ObservableProperty] private int _tallyPort = 9000;
    [ObservableProperty] private bool _useTallyOdbcFallback;
    [ObservableProperty] private string? _tallyOdbcDsn;
    [ObservableProperty] private int _scheduledSyncIntervalMinutes = 15;
    [ObservableProperty] private string _backupFolderPath = string.Empty;
    [ObservableProperty] private int _backupRetentionCount = 14;
    [ObservableProperty] private string? _smtpHost;
    [ObservableProperty] private int _smtpPort = 587;
    [ObservableProperty] private string? _smtpUsername;
    [ObservableProperty] private string? _smtpPassword;
    [ObservableProperty] private string? _whatsAppPhoneNumberId;
    [ObservableProperty] private string? _whatsAppAccessToken;
    [ObservableProperty] private string _theme = "Light";
    [ObservableProperty] private int _idleLockoutMinutes = 15;
    [ObservableProperty] private string? _updateManifestUrl;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _isTestingSql;
    [ObservableProperty] private bool _isTestingTally;
    [ObservableProperty] private bool _isCheckingForUpdates;
    [ObservableProperty] private string? _availableUpdateDownloadUrl;

    public string CurrentVersion { get; } = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";

    public string[] AvailableThemes { get; } = ["Light", "Dark"];

    // 2FA state. TwoFactorEnabled reflects the user's persisted User.TwoFactorEnabled
    // (loaded on open); TwoFactorSetupInProgress switches the card into its "scan/confirm"
    // state, showing PendingTotpSecret/PendingProvisioningUri until confirmed (or cancelled).
    [ObservableProperty] private bool _twoFactorEnabled;
    [ObservableProperty] private bool _twoFactorSetupInProgress;
    [ObservableProperty] private string? _pendingTotpSecret;
    [ObservableProperty] private string? _pendingProvisioningUri;
    [ObservableProperty] private string _confirmTotpCode = string.Empty;

    /// <summary>
    /// True while 2FA is neither enabled nor being set up. Drives the "Enable 2FA" prompt.
    /// </summary>
    public bool ShowEnableTwoFactorPrompt => !TwoFactorEnabled && !TwoFactorSetupInProgress;

    public event Action? Saved;

    /// <summary>
    /// Applies the theme live as soon as the selection changes, separately from Save.
    /// </summary>
    partial void OnThemeChanged(string value) => ApplyTheme(value);

    /// <summary>
    /// ShowEnableTwoFactorPrompt is computed and has no setter, so its change must be raised by
    /// hand whenever either of its two inputs changes.
    /// </summary>
    partial void OnTwoFactorEnabledChanged(bool value) => OnPropertyChanged(nameof(ShowEnableTwoFactorPrompt));

    partial void OnTwoFactorSetupInProgressChanged(bool value) => OnPropertyChanged(nameof(ShowEnableTwoFactorPrompt));

    [RelayCommand]
    private async Task LoadAsync()
    {
        // With no signed-in user nothing is read, and TwoFactorEnabled keeps its default of false.
        if (_currentUser.UserId is not { } userId)
        {
            return;
        }

        var user = await _unitOfWork.Repository<Domain.Entities.User>().Query(true)
            .FirstOrDefaultAsync(u => u.UserId == userId);
        // A user id with no matching row also yields false.
        TwoFactorEnabled = user?.TwoFactorEnabled ?? false;
    }

    private void LoadFromAppSettings()
    {
        SqlConnectionString = _appSettings.SqlConnectionString;
        TallyHost = _appSettings.TallyHost;
        TallyPort = _appSettings.TallyPort;
        UseTallyOdbcFallback = _appSettings.UseTallyOdbcFallback;
        TallyOdbcDsn = _appSettings.TallyOdbcDsn;
        ScheduledSyncIntervalMinutes = _appSettings.ScheduledSyncIntervalMinutes;
        BackupFolderPath = _appSettings.BackupFolderPath;
        BackupRetentionCount = _appSettings.BackupRetentionCount;
        SmtpHost = _appSettings.SmtpHost;
        SmtpPort = _appSettings.SmtpPort;
        SmtpUsername = _appSettings.SmtpUsername;
        // SmtpPassword and WhatsAppAccessToken are deliberately not loaded here, which is why
        // those fields start null.
        WhatsAppPhoneNumberId = _appSettings.WhatsAppPhoneNumberId;
        // The generated setter calls OnThemeChanged only when the value differs from the current
        // one. A saved "Light" therefore matches the default and does not re-apply the theme.
        Theme = _appSettings.Theme;
        IdleLockoutMinutes = _appSettings.IdleLockoutMinutes;
        UpdateManifestUrl = _appSettings.UpdateManifestUrl;
    }

    /// <summary>
    /// Swaps the app-wide theme resource dictionary.
    /// </summary>
    private static void ApplyTheme(string theme)
    {
        var merged = System.Windows.Application.Current.Resources.MergedDictionaries;
        // Only the first dictionary whose source path contains "Themes/" is removed, so exactly
        // one theme dictionary is swapped out.
        var existing = merged.FirstOrDefault(d => d.Source is { } s && s.OriginalString.Contains("Themes/"));
        if (existing is not null)
        {
            merged.Remove(existing);
        }

        // Adding at the end lets the new theme's keys win over earlier merged dictionaries. Any
        // value other than "Dark", such as "Blue", loads Light.xaml.
        merged.Add(new System.Windows.ResourceDictionary
        {
            Source = new Uri($"Themes/{(theme == "Dark" ? "Dark" : "Light")}.xaml", UriKind.Relative),
        });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Values are copied as entered. No range or format checks happen here, so a port of 0 is
        // stored as-is.
        _appSettings.SqlConnectionString = SqlConnectionString;
        _appSettings.TallyHost = TallyHost;
        _appSettings.TallyPort = TallyPort;
        _appSettings.UseTallyOdbcFallback = UseTallyOdbcFallback;
        _appSettings.TallyOdbcDsn = TallyOdbcDsn;
        _appSettings.ScheduledSyncIntervalMinutes = ScheduledSyncIntervalMinutes;
        _appSettings.BackupFolderPath = BackupFolderPath;
        _appSettings.BackupRetentionCount = BackupRetentionCount;
        _appSettings.SmtpHost = SmtpHost;
        _appSettings.SmtpPort = SmtpPort;
        _appSettings.SmtpUsername = SmtpUsername;
        _appSettings.WhatsAppPhoneNumberId = WhatsAppPhoneNumberId;
        _appSettings.Theme = Theme;
        _appSettings.IdleLockoutMinutes = IdleLockoutMinutes;
        _appSettings.UpdateManifestUrl = UpdateManifestUrl;

        // Passwords/tokens are only overwritten when the user actually typed a new one -
        // the fields start empty either way, so "" means "unchanged", not "clear".
        if (!string.IsNullOrEmpty(SmtpPassword))
        {
            _appSettings.SmtpPasswordProtected = _protectedSettingStore.Protect(SmtpPassword);
        }

        if (!string.IsNullOrEmpty(WhatsAppAccessToken))
        {
            _appSettings.WhatsAppAccessTokenProtected = _protectedSettingStore.Protect(WhatsAppAccessToken);
        }

        // Persisting happens before the scheduler call, so a scheduler failure cannot lose the
        // saved settings. The secret fields are cleared afterwards, so a second Save without new
        // input will not protect them again.
        AppSettingsLoader.Save(_appSettings);
        SmtpPassword = null;
        WhatsAppAccessToken = null;

        try
        {
            // A positive interval, such as 15, (re)schedules the job. Zero or a negative value
            // removes it, which turns off recurring sync.
            if (ScheduledSyncIntervalMinutes > 0)
            {
                await _syncScheduler.ScheduleAsync(ScheduledSyncIntervalMinutes);
            }
            else
            {
                await _syncScheduler.UnscheduleAsync();
            }
        }
        catch
        {
            // Swallow - scheduler not being configured is not a reason not to keep the
            // settings that were just successfully persisted.
        }

        StatusIsError = false;
        // The scheduler has already been updated, but the database and Tally connections are read
        // only at startup, hence the restart hint.
        StatusMessage = "Saved. Restart Tally Insight Pro for the MySQL / Tally connection to pick up these changes.";
        // Raised only when the whole sequence completes. An exception from AppSettingsLoader.Save
        // propagates and skips it.
        Saved?.Invoke();
    }

    [RelayCommand]
    private async Task TestSqlConnectionAsync()
    {
        // IsTestingSql is reset in finally, so the busy flag clears even when the tester throws.
        IsTestingSql = true;
        try
        {
            var (success, message) = await MySqlConnectionTester.TestAsync(SqlConnectionString);
            StatusIsError = !success;
            StatusMessage = message;
        }
        finally
        {
            IsTestingSql = false;
        }
    }

    [RelayCommand]
    private async Task TestTallyConnectionAsync()
    {
        IsTestingTally = true;
        try
        {
            // A short (10s) timeout so a firewalled or powered-off Tally fails this
            // "Test" button quickly.
            using var client = new TallyHttpClient(TallyHost, TallyPort, TimeSpan.FromSeconds(10));
            await using var stream = await client.PostRequestAsync(TallyRequestBuilder.BuildCompanyListRequest());
            // Materialised once, so the count below does not enumerate the parser twice. The
            // response stream is disposed only after parsing has finished.
            var companies = TallyResponseParser.ParseCompanies(stream).ToList();

            StatusIsError = false;
            // Pluralises the count: 1 gives "1 company open", and 3 gives "3 companies open".
            StatusMessage = companies.Count > 0
                ? $"Connected to Tally. {companies.Count} compan{(companies.Count == 1 ? "y" : "ies")} open."
                : "Connected to Tally, but no companies are currently open.";
        }
        catch (TallyUnreachableException ex)
        {
            // An unreachable Tally shows its own message unprefixed. Every other failure below
            // gets the "Tally connection failed:" prefix.
            StatusIsError = true;
            StatusMessage = ex.Message;
        }
        catch (Exception ex)
        {
            StatusIsError = true;
            StatusMessage = "Tally connection failed: " + ex.Message;
        }
        finally
        {
            IsTestingTally = false;
        }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // Null, empty or whitespace-only URLs are rejected before the service is called.
        if (string.IsNullOrWhiteSpace(UpdateManifestUrl))
        {
            StatusIsError = true;
            StatusMessage = "Set an update manifest URL above first.";
            return;
        }

        IsCheckingForUpdates = true;
        // Clears any earlier download link, so a failed check or an up-to-date result cannot leave
        // a stale link to open.
        AvailableUpdateDownloadUrl = null;
        try
        {
            var result = await _updateCheckService.CheckForUpdateAsync(UpdateManifestUrl, CurrentVersion);
            StatusIsError = false;
            if (result.UpdateAvailable)
            {
                AvailableUpdateDownloadUrl = result.DownloadUrl;
                StatusMessage = $"Update available: v{result.LatestVersion} (you have v{CurrentVersion}). {result.ReleaseNotes}".TrimEnd();
            }
            else
            {
                StatusMessage = $"You're up to date (v{CurrentVersion}).";
            }
        }
        catch (Exception ex)
        {
            StatusIsError = true;
            StatusMessage = "Update check failed: " + ex.Message;
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
    }

    // Opens the download page in the user's browser; the update itself is not
    // downloaded or applied here.
    [RelayCommand]
    private void OpenUpdateDownloadPage()
    {
        // Only absolute http or https URLs are opened. Any other scheme, or a relative string,
        // does nothing and shows no message.
        if (AvailableUpdateDownloadUrl is { } url
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private async Task BeginEnableTwoFactorAsync()
    {
        if (_currentUser.UserId is not { } userId)
        {
            return;
        }

        // The auth service issues the secret and provisioning URI. They are held only in these
        // pending properties until the setup is confirmed or cancelled.
        var setup = await _authService.BeginEnableTwoFactorAsync(userId);
        PendingTotpSecret = setup.Secret;
        PendingProvisioningUri = setup.ProvisioningUri;
        // Clears any code left from an earlier attempt so it is not submitted against the new
        // secret.
        ConfirmTotpCode = string.Empty;
        TwoFactorSetupInProgress = true;
        StatusIsError = false;
        StatusMessage = "Scan the QR/enter the secret into your authenticator app, then confirm with a code.";
    }

    [RelayCommand]
    private async Task ConfirmEnableTwoFactorAsync()
    {
        if (_currentUser.UserId is not { } userId)
        {
            return;
        }

        // On a wrong code the pending secret and the setup state are kept, so the user can retry
        // without starting over.
        var confirmed = await _authService.ConfirmEnableTwoFactorAsync(userId, ConfirmTotpCode);
        if (!confirmed)
        {
            StatusIsError = true;
            StatusMessage = "Incorrect code - check your authenticator app and try again.";
            return;
        }

        TwoFactorEnabled = true;
        TwoFactorSetupInProgress = false;
        PendingTotpSecret = null;
        PendingProvisioningUri = null;
        StatusIsError = false;
        StatusMessage = "Two-factor authentication is now enabled on your account.";
    }

    [RelayCommand]
    private void CancelTwoFactorSetup()
    {
        // Resets only local state. The auth service is not called, so whatever
        // BeginEnableTwoFactorAsync recorded on its side is left as it is.
        TwoFactorSetupInProgress = false;
        PendingTotpSecret = null;
        PendingProvisioningUri = null;
        ConfirmTotpCode = string.Empty;
    }

    [RelayCommand]
    private async Task DisableTwoFactorAsync()
    {
        if (_currentUser.UserId is not { } userId)
        {
            return;
        }

        // No TOTP code is asked for before disabling. An exception from the service propagates and
        // leaves TwoFactorEnabled unchanged.
        await _authService.DisableTwoFactorAsync(userId);
        TwoFactorEnabled = false;
        StatusIsError = false;
        StatusMessage = "Two-factor authentication disabled.";
    }
}
