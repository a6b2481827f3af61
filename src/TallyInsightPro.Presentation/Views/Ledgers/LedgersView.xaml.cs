/*
 * Runs the ledgers view model's load command when the control raises Loaded, so its data is
 * fetched as the screen appears.
 */
using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.Ledgers;

namespace TallyInsightPro.Presentation.Views.Ledgers;

/// <summary>
/// Trigger <see cref="LedgersViewModel.LoadCommand"/> when the view is
/// shown.
/// </summary>
public partial class LedgersView : UserControl
{
    public LedgersView()
    {
        InitializeComponent();
    }

    private void LedgersView_Loaded(object sender, RoutedEventArgs e)
    {
        // Does nothing when DataContext is null or not a LedgersViewModel, or when CanExecute
        // returns false.
        if (DataContext is LedgersViewModel viewModel
            && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }
}
