/*
 * Shell window that takes its ShellViewModel from the container as its data context.
 */
using System.Windows;
using TallyInsightPro.Presentation.ViewModels.Shell;

namespace TallyInsightPro.Presentation.Views.Shell;

public partial class MainWindow
{
    public MainWindow(ShellViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
