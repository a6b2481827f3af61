/*
 * Code-behind for the user management screen. When the view loads, it runs the view model's load
 * command. It copies each password box's text into the view model on every change and forwards a
 * role picked in a row's combo box to ChangeRoleAsync. Each handler does nothing unless the data
 * context is a UserManagementViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.UserManagement;

namespace TallyInsightPro.Presentation.Views.UserManagement;

public partial class UserManagementView
{
    public UserManagementView()
    {
        InitializeComponent();
    }

    private void UserManagementView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserManagementViewModel viewModel && viewModel.LoadCommand.CanExecute(null))
        {
            viewModel.LoadCommand.Execute(null);
        }
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so its text is pushed into the view model on
    /// every change.
    /// </summary>
    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserManagementViewModel viewModel)
        {
            viewModel.NewPassword = NewPasswordBox.Password;
        }
    }

    private void ResetPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is UserManagementViewModel viewModel)
        {
            viewModel.ResetPasswordValue = ResetPasswordBox.Password;
        }
    }

    /// <summary>
    /// The row's user comes from the combo box's Tag; a sender without a UserRowViewModel tag or
    /// without a RoleOption selection is ignored, and being async void, a ChangeRoleAsync exception
    /// surfaces on the dispatcher.
    /// </summary>
    private async void RoleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox || comboBox.Tag is not UserRowViewModel user)
        {
            return;
        }

        if (comboBox.SelectedItem is not RoleOption selectedRole)
        {
            return;
        }

        if (DataContext is not UserManagementViewModel viewModel)
        {
            return;
        }

        await viewModel.ChangeRoleAsync(user, selectedRole);
    }
}
