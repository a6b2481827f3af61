/*
 * Copies the SMTP password and WhatsApp token typed into PasswordBox controls into the settings
 * view model, runs its load command on Loaded, and empties both boxes whenever the current view
 * model raises Saved.
 */
using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.Settings;

namespace TallyInsightPro.Presentation.Views.Settings;

/// <summary>
/// Clears the PasswordBox controls after a save completes, and pushes
/// their values to the view model whenever they change.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        // Subscribing in the constructor lets the Saved handler follow every DataContext swap, not
        // just the first one.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the replaced view model stops it clearing this view's boxes later.
        if (e.OldValue is SettingsViewModel oldViewModel)
        {
            oldViewModel.Saved -= ClearPasswordBoxes;
        }

        if (e.NewValue is SettingsViewModel newViewModel)
        {
            newViewModel.Saved += ClearPasswordBoxes;
        }
    }

    private void SettingsView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel viewModel
            && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }

    private void ClearPasswordBoxes()
    {
        SmtpPasswordBox.Clear();
        WhatsAppTokenBox.Clear();
    }

    private void SmtpPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel viewModel)
        {
            // PasswordBox.Password cannot be bound, so each change is pushed across by hand; the
            // token box works the same way.
            viewModel.SmtpPassword = SmtpPasswordBox.Password;
        }
    }

    private void WhatsAppTokenBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel viewModel)
        {
            viewModel.WhatsAppAccessToken = WhatsAppTokenBox.Password;
        }
    }
}
