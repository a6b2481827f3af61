/*
 * When the view loads, runs its StatisticsViewModel's load command, provided a data context of
 * that type is set and the command can execute.
 */
using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.Statistics;

namespace TallyInsightPro.Presentation.Views.Statistics;

public partial class StatisticsView
{
    public StatisticsView()
    {
        InitializeComponent();
    }

    private void StatisticsView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is StatisticsViewModel viewModel && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }
}
