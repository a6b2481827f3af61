using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Presentation.Settings;
using TallyInsightPro.Utilities.Settings;

namespace TallyInsightPro.Presentation.ViewModels.Login;

/// <summary>
/// Backs <c>LoginWindow</c>. A normal sign-in is username + password only; the password-change and TOTP
/// challenges are reached only when the sign-in result actually requires them.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private const int MinPasswordLength = 8;

    private readonly IAuthService _authService;
    private readonly AppSettings _appSettings;
    private readonly IProtectedSettingStore _protectedSettingStore;

    /// <summary>True while neither a password change nor a TOTP challenge is pending.</summary>
    public bool IsNormalSignIn => !RequiresPasswordChange && !RequiresTwoFactor;
    /// <summary>
    /// IsNormalSignIn is computed, so the generated setters do not raise its change notification;
    /// these hooks raise it whenever either challenge flag flips.
    /// </summary>
    partial void OnRequiresPasswordChangeChanged(bool value) => OnPropertyChanged(nameof(IsNormalSignIn));
    partial void OnRequiresTwoFactorChanged(bool value) => OnPropertyChanged(nameof(IsNormalSignIn));

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _requiresPasswordChange;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private string _confirmNewPassword = string.Empty;

    [ObservableProperty]
    private bool _requiresTwoFactor;

    [ObservableProperty]
    private string _totpCode = string.Empty;

    [ObservableProperty]
    private bool _rememberMe;

    public LoginViewModel(
        IAuthService authService,
        AppSettings appSettings,
        IProtectedSettingStore protectedSettingStore)
    {
        _authService = authService;
        _appSettings = appSettings;
        _protectedSettingStore = protectedSettingStore;

        // Restore "remember me" state on construction so the checkbox + password field
        // come pre-populated as soon as the window opens.
        if (!string.IsNullOrEmpty(_appSettings.RememberedUsername))
        {
            Username = _appSettings.RememberedUsername;
            RememberMe = true;
            if (!string.IsNullOrEmpty(_appSettings.RememberedPasswordProtected))
            {
                // A protected value that cannot be unprotected leaves Password empty while the
                // username and checkbox stay restored, so the user only retypes the password.
                try { Password = _protectedSettingStore.Unprotect(_appSettings.RememberedPasswordProtected); }
                catch { /* keep empty — unprotect can fail across machines/profiles */ }
            }
        }
    }

    /// <summary>
    /// The password is passed in rather than read from Password because after a forced change the
    /// new password, not the old one, must be remembered.
    /// </summary>
    private void SaveOrClearRememberedCredentials(string passwordToRemember)
    {
        try
        {
            if (RememberMe)
            {
                _appSettings.RememberedUsername = Username;
                // Only the protected form of the password is written to settings; unchecking
                // RememberMe clears both values so no stale credential survives.
                _appSettings.RememberedPasswordProtected = _protectedSettingStore.Protect(passwordToRemember);
            }
            else
            {
                _appSettings.RememberedUsername = null;
                _appSettings.RememberedPasswordProtected = null;
            }
            AppSettingsLoader.Save(_appSettings);
        }
        catch
        {
            // Non-fatal: never block a successful sign-in over a settings-persist hiccup.
        }
    }

    /// <summary>Fires once authentication is fully successful. The login dialog subscribes to
    /// this to close with <c>DialogResult = true</c>.</summary>
    public event Action? LoginSucceeded;

    /// <summary>Version string of the running executable, shown as the login window's subtitle.</summary>
    public string ApplicationVersion { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Guards against a second submit while a call is in flight; IsBusy is reset in finally on
        // every path, including early returns and exceptions.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var result = await _authService.LoginAsync(Username, Password);

            if (!result.Succeeded)
            {
                ErrorMessage = result.FailureReason ?? "Login failed.";
                return;
            }

            // Two-factor is checked before the password-change flag, so when both are set the TOTP
            // step is shown first and SubmitTotpCodeAsync then leads on to the change step.
            if (result.RequiresTwoFactor)
            {
                RequiresTwoFactor = true;
                return;
            }

            if (result.RequiresPasswordChange)
            {
                RequiresPasswordChange = true;
                return;
            }

            // Credentials are saved only once sign-in fully succeeds; a pending challenge returns
            // before this point.
            SaveOrClearRememberedCredentials(Password);
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not sign in: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ChangePasswordAndSignInAsync()
    {
        if (IsBusy) return;

        // Length and confirmation are validated locally before IsBusy is set, so these messages
        // appear without a server round trip.
        if (NewPassword.Length < MinPasswordLength)
        {
            ErrorMessage = $"New password must be at least {MinPasswordLength} characters.";
            return;
        }

        if (NewPassword != ConfirmNewPassword)
        {
            ErrorMessage = "New password and confirmation don't match.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // The current Password is sent alongside the new one; the service completes the login
            // in the same call.
            var result = await _authService.ChangePasswordAndCompleteLoginAsync(Username, Password, NewPassword);

            if (!result.Succeeded)
            {
                ErrorMessage = result.FailureReason ?? "Could not change password.";
                return;
            }

            SaveOrClearRememberedCredentials(NewPassword);
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not change password: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SubmitTotpCodeAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var result = await _authService.CompleteTwoFactorLoginAsync(Username, TotpCode);

            if (!result.Succeeded)
            {
                ErrorMessage = result.FailureReason ?? "Could not verify authenticator code.";
                // The rejected code is cleared so the next attempt starts from an empty box.
                TotpCode = string.Empty;
                return;
            }

            // A password that must be changed gets the change step after the code, as after a
            // password; ChangePasswordAndSignInAsync then completes the sign-in.
            if (result.RequiresPasswordChange)
            {
                RequiresTwoFactor = false;
                RequiresPasswordChange = true;
                return;
            }

            // Remembers the original Password; this path never changes it.
            SaveOrClearRememberedCredentials(Password);
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not verify authenticator code: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
