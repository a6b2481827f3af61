/*
 * Holds one user's row for the admin users grid. The ID, username and current-user flag are fixed
 * when the row is built, while role, activity, login, two-factor, password-change and status
 * values are generated observable properties that notify the grid when edited.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TallyInsightPro.Presentation.ViewModels.UserManagement;

/// <summary>Row VM for the Admin Users grid.</summary>
public sealed partial class UserRowViewModel : ObservableObject
{
    public int UserId { get; }
    public string Username { get; }
    public bool IsCurrentUser { get; }

    [ObservableProperty] private int _roleId;
    [ObservableProperty] private string _roleName;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private DateTime? _lastLoginAt;
    [ObservableProperty] private bool _twoFactorEnabled;
    [ObservableProperty] private bool _mustChangePassword;
    [ObservableProperty] private string _statusText;

    public UserRowViewModel(int userId, string username, int roleId, string roleName, bool isActive,
        DateTime? lastLoginAt, bool twoFactorEnabled, bool mustChangePassword, bool isCurrentUser)
    {
        UserId = userId;
        Username = username;
        // RoleId is set through its generated property, so it raises change notification here,
        // while the fields below are written directly and raise none.
        RoleId = roleId;
        _roleName = roleName;
        _isActive = isActive;
        _lastLoginAt = lastLoginAt;
        _twoFactorEnabled = twoFactorEnabled;
        _mustChangePassword = mustChangePassword;
        IsCurrentUser = isCurrentUser;
    }
}
