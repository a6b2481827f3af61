using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.DashboardBuilder;

namespace TallyInsightPro.Presentation.Views.DashboardBuilder;

/// <summary>
/// The dashboard designer view. Loads its data via the view model's
/// <c>LoadCommand</c> when this view is shown.
/// </summary>
public partial class DashboardBuilderView : UserControl
{
    public DashboardBuilderView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loaded can fire more than once; CanExecute keeps the designer from reloading while a load is
    /// running or disallowed.
    /// </summary>
    private void DashboardBuilderView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardBuilderViewModel viewModel
            && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }
}
