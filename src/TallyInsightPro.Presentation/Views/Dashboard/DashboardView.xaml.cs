using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.Dashboard;

namespace TallyInsightPro.Presentation.Views.Dashboard;

/// <summary>
/// The dashboard view. Loads its data via the view model's
/// <c>LoadCommand</c> when this view is shown.
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every Loaded, so CanExecute prevents starting a second load while one is running or
    /// disallowed.
    /// </summary>
    private void DashboardView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardViewModel viewModel
            && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }
}
