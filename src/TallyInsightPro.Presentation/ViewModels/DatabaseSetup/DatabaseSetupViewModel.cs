using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallyInsightPro.Presentation.Settings;

namespace TallyInsightPro.Presentation.ViewModels.DatabaseSetup;

/// <summary>
/// ViewModel for the DB Setup overlay: holds the SQL connection string and the
/// startup error, and exposes commands to test the connection, save and retry, or exit.
/// </summary>
public sealed partial class DatabaseSetupViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public SqlConnectionString property from this field; the view binds
    /// to that, not the field.
    /// </summary>
    [ObservableProperty]
    private string _sqlConnectionString;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private bool _isTesting;

    public DatabaseSetupViewModel(string initialConnectionString, string? initialErrorMessage)
    {
        _sqlConnectionString = initialConnectionString;

        if (initialErrorMessage is not null)
        {
            // Set the flag before the message so bindings see the error style when the text
            // appears.
            StatusIsError = true;
            StatusMessage = initialErrorMessage;
        }
    }

    /// <summary>Test the SQL connection string and report the result in the status message.</summary>
    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        IsTesting = true;

        try
        {
            // The tester's result replaces any startup error shown at construction; a failed test
            // sets the error flag rather than throwing.
            var (ok, message) = await MySqlConnectionTester.TestAsync(SqlConnectionString);
            StatusIsError = !ok;
            StatusMessage = message;
        }
        finally
        {
            // Runs even if the test throws, so IsTesting never stays true and the screen is not
            // left in the testing state.
            IsTesting = false;
        }
    }

    /// <summary>
    /// Raised by the "Save &amp; Retry" and "Exit" commands; the view handles them.
    /// </summary>
    public event Action? SaveAndRetryRequested;
    public event Action? ExitRequested;

    /// <summary>
    /// With no subscriber this does nothing.
    /// </summary>
    [RelayCommand]
    private void SaveAndRetry() => SaveAndRetryRequested?.Invoke();

    [RelayCommand]
    private void Exit() => ExitRequested?.Invoke();
}
