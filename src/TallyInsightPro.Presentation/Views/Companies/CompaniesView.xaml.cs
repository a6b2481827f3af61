/*
 * Runs the companies view model's load command when the control raises Loaded, so the list fills
 * as the screen appears.
 */
using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.Companies;

namespace TallyInsightPro.Presentation.Views.Companies;

/// <summary>
/// Trigger <see cref="CompaniesViewModel.LoadCommand"/> when the view is
/// shown.
/// </summary>
public partial class CompaniesView : UserControl
{
    public CompaniesView()
    {
        InitializeComponent();
    }

    private void CompaniesView_Loaded(object sender, RoutedEventArgs e)
    {
        // Skips silently when DataContext is null or another type, or when CanExecute returns
        // false.
        if (DataContext is CompaniesViewModel viewModel
            && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }
}
