using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.ReportBuilder;

namespace TallyInsightPro.Presentation.Views.ReportBuilder;

/// <summary>
/// Trigger <see cref="ReportBuilderViewModel.LoadCommand"/> when the
/// view is shown, from the view's Loaded event handler.
/// </summary>
public partial class ReportBuilderView : UserControl
{
    public ReportBuilderView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loaded can fire more than once; CanExecute keeps a load already running or disallowed from
    /// being started again.
    /// </summary>
    private void ReportBuilderView_Loaded(object sender, RoutedEventArgs e)
    {
        // Does nothing when DataContext is not a ReportBuilderViewModel.
        if (DataContext is ReportBuilderViewModel viewModel
            && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }
}
