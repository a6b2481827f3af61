using System.Windows;
using System.Windows.Controls;
using TallyInsightPro.Presentation.ViewModels.Login;

namespace TallyInsightPro.Presentation.Views.Login;

/// <summary>
/// Code-behind for the login view. Because <see cref="PasswordBox.Password"/>
/// is not a data-bound dependency property, changes are pushed to the view
/// model via the <see cref="LoginViewModel.Password"/> property on each
/// <see cref="PasswordBox.PasswordChanged"/> event. The two new-password
/// boxes are wired the same way.
/// </summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void LoginView_Loaded(object sender, RoutedEventArgs e)
    {
        // Seeds the box only when the view model already holds a non-empty password, so an empty
        // one never overwrites what is typed.
        if (DataContext is LoginViewModel viewModel && (viewModel.Password?.Length ?? 0) > 0)
        {
            // Setting Password raises PasswordChanged, which writes the same value back to the
            // view model.
            PasswordInput.Password = viewModel.Password;
        }
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Each box copies its text into its own view model property; with no LoginViewModel the
        // typed value stays only in the control.
        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.Password = PasswordInput.Password;
        }
    }

    private void NewPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel viewModel)
        {
            // The new and confirm values go to separate properties, so the view model does the
            // comparison.
            viewModel.NewPassword = NewPasswordInput.Password;
        }
    }

    private void ConfirmNewPasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel viewModel)
        {
            viewModel.ConfirmNewPassword = ConfirmNewPasswordInput.Password;
        }
    }
}
