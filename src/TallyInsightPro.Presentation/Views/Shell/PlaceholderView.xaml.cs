/*
 * Code-behind for a view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace TallyInsightPro.Presentation.Views.Shell;

public partial class PlaceholderView
{
    public PlaceholderView()
    {
        InitializeComponent();
    }
}
