/*
 * When the view loads, runs its VoucherBrowserViewModel's load command, provided a data context of
 * that type is set and the command can execute.
 */
using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.Vouchers;

namespace TallyInsightPro.Presentation.Views.Vouchers;

public partial class VoucherBrowserView
{
    public VoucherBrowserView()
    {
        InitializeComponent();
    }

    private void VoucherBrowserView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is VoucherBrowserViewModel viewModel && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }
}
