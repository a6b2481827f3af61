using System.Windows;
using TallyInsightPro.Presentation.ViewModels.DatabaseSetup;

namespace TallyInsightPro.Presentation.Views.DatabaseSetup;

/// <summary>
/// Code-behind for the database connection setup window. Its
/// <see cref="DataContext"/> is set directly to the view model passed
/// in. Dialog result is set when the view model requests the window close.
/// </summary>
public partial class DatabaseSetupWindow : Window
{
    /// <summary>
    /// The view model is set as DataContext before the handlers attach, so bindings see it from the
    /// start.
    /// </summary>
    public DatabaseSetupWindow(DatabaseSetupViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;

        viewModel.SaveAndRetryRequested += () =>
        {
            // DialogResult must be set before Close, and only works when the window was opened
            // with ShowDialog; true tells the caller to retry.
            DialogResult = true;
            Close();
        };

        viewModel.ExitRequested += () =>
        {
            // False tells the caller the user chose to exit rather than retry.
            DialogResult = false;
            Close();
        };
    }
}
