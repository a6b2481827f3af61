/*
 * When the view loads, runs its StockItemsViewModel's load command, provided a data context of
 * that type is set and the command can execute.
 */
using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.StockItems;

namespace TallyInsightPro.Presentation.Views.StockItems;

public partial class StockItemsView
{
    public StockItemsView()
    {
        InitializeComponent();
    }

    private void StockItemsView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is StockItemsViewModel viewModel && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }
}
