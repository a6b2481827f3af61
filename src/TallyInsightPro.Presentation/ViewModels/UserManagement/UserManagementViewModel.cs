/*
 * Backs an admin screen that loads users and roles into observable collections and writes changes
 * to one user at a time through a shared unit of work. LoadAsync fills Roles once and rebuilds
 * Users on every call. Creating, activating or deactivating, changing a role and resetting a
 * password each check their input, change or add a User entity, save, and write an audit entry
 * under the acting user's id. Each then either updates the bound row or reloads the list. A
 * password reset takes two steps: BeginResetPassword picks the row, and ConfirmResetPasswordAsync
 * applies ResetPasswordValue and then closes the form.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Presentation.ViewModels.UserManagement;

/// <summary>
/// ViewModel for the Settings → User Management screen: lists users, creates new ones,
/// deactivates/reactivates them, changes their role, and resets a password (which forces a
/// change at the next login, per the existing must-change-password flow).
/// </summary>
public sealed partial class UserManagementViewModel : ObservableObject
{
    /// <summary>
    /// Shared by the new-user and reset forms and checked on raw length, so "abcdefgh" (8
    /// characters) passes and "abcdefg" does not; spaces count toward the length.
    /// </summary>
    private const int MinPasswordLength = 8;

    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IAuditLogService _auditLogService;
    /// <summary>
    /// Provides the id recorded as the actor in every audit entry, and marks which row is the
    /// signed-in account.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;

    public UserManagementViewModel(
        IUnitOfWork unitOfWork,
        IPasswordHasher passwordHasher,
        IAuditLogService auditLogService,
        ICurrentUserContext currentUser)
    {
        _unitOfWork = unitOfWork;
        _passwordHasher = passwordHasher;
        _auditLogService = auditLogService;
        _currentUser = currentUser;
    }

    public string Title => "User Management";

    public ObservableCollection<UserRowViewModel> Users { get; } = new();
    public ObservableCollection<RoleOption> Roles { get; } = new();

    /// <summary>
    /// True only while LoadAsync runs; the finally block resets it even when a query throws.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    // ── "New user" form ──────────────────────────────────────────────────────

    [ObservableProperty]
    private string _newUsername = string.Empty;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private RoleOption? _newUserRole;

    // ── Reset-password form (scoped to one row at a time) ────────────────────

    [ObservableProperty]
    private UserRowViewModel? _resetPasswordTarget;

    [ObservableProperty]
    private string _resetPasswordValue = string.Empty;

    /// <summary>
    /// Generated command that refreshes the screen; CreateUserAsync also calls it after a
    /// successful insert.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Roles are static reference data — fetch once and cache, then the users list on top.
            if (Roles.Count == 0)
            {
                var roleList = await _unitOfWork.Repository<Role>()
                    .Query(asNoTracking: true)
                    .OrderBy(r => r.RoleId)
                    .Select(r => new RoleOption(r.RoleId, r.Name))
                    .ToListAsync();
                foreach (var r in roleList)
                    Roles.Add(r);
                // Defaults the new-user form to the role with id 5 if one exists, otherwise to the
                // lowest id. If the table is empty this is null, and CreateUserAsync then refuses
                // with "Select a role.".
                NewUserRole = Roles.FirstOrDefault(r => r.RoleId == 5)
                    ?? Roles.FirstOrDefault();
            }

            // Projects only the needed columns, with the role name read through the navigation, so
            // no User entities are tracked; rows come back sorted by username.
            var users = await _unitOfWork.Repository<User>()
                .Query(asNoTracking: true)
                .OrderBy(u => u.Username)
                .Select(u => new
                {
                    u.UserId,
                    u.Username,
                    u.RoleId,
                    RoleName = u.Role.Name,
                    u.IsActive,
                    u.LastLoginAt,
                    u.TwoFactorEnabled,
                    u.MustChangePassword
                })
                .ToListAsync();

            // Only reached once the query succeeds, so a failed load leaves the previous rows on
            // screen. isCurrentUser is fixed here and later read by ToggleActiveAsync.
            Users.Clear();
            foreach (var u in users)
                Users.Add(new UserRowViewModel(u.UserId, u.Username, u.RoleId, u.RoleName, u.IsActive,
                    u.LastLoginAt, u.TwoFactorEnabled, u.MustChangePassword,
                    isCurrentUser: u.UserId == _currentUser.UserId));
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not load users: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CreateUserAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        // Checks run in the order username, password, role; the first failure sets ErrorMessage
        // and returns without touching the database.
        if (string.IsNullOrWhiteSpace(NewUsername))
        {
            ErrorMessage = "Username is required.";
            return;
        }

        if (NewPassword.Length < MinPasswordLength)
        {
            ErrorMessage = $"Password must be at least {MinPasswordLength} characters.";
            return;
        }

        if (NewUserRole is null)
        {
            ErrorMessage = "Select a role.";
            return;
        }

        // Only the username is trimmed below; the password is hashed exactly as typed.
        var (hash, salt) = _passwordHasher.HashPassword(NewPassword);
        var user = new User
        {
            Username = NewUsername.Trim(),
            PasswordHash = hash,
            PasswordSalt = salt,
            RoleId = NewUserRole.RoleId,
            IsActive = true,
            // A temporary password is assigned by an admin, so the new user must choose their
            // own at first login.
            MustChangePassword = true,
            CreatedAt = DateTime.UtcNow
        };

        try
        {
            await _unitOfWork.Repository<User>().AddAsync(user);
            await _unitOfWork.SaveChangesAsync();
            // The audit entry is written only after the save succeeds, so a refused insert leaves
            // no audit record.
            await _auditLogService.LogAsync(_currentUser.UserId, AuditAction.Create, "User", user.UserId.ToString());

            StatusMessage = $"User '{user.Username}' created.";
            NewUsername = string.Empty;
            NewPassword = string.Empty;
            // A full reload places the new user in username order and recomputes every row.
            await LoadAsync();
        }
        catch (DbUpdateException)
        {
            // The Username column is unique — tell the admin rather than surfacing a raw DB error.
            // The refused row is dropped from the unit of work, so later saves do not retry it.
            _unitOfWork.Repository<User>().Remove(user);
            // NewUsername still holds the typed value here, because the form fields are cleared
            // only on success.
            ErrorMessage = $"A user named '{NewUsername}' already exists.";
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(UserRowViewModel row)
    {
        // Relies on the flag set at load time; other accounts can be toggled freely.
        if (row.IsCurrentUser)
        {
            ErrorMessage = "You can't deactivate your own account.";
            return;
        }

        // This is a tracked query (asNoTracking: false), so changing the entity and calling
        // SaveChangesAsync persists it.
        var user = await _unitOfWork.Repository<User>().Query(asNoTracking: false)
            .FirstOrDefaultAsync(u => u.UserId == row.UserId);
        if (user is null) return;

        // Flips the stored value rather than the row's, so the result follows the database. The
        // row is updated only after the save, with StatusText "Deactivated" or null.
        user.IsActive = !user.IsActive;
        await _unitOfWork.SaveChangesAsync();
        await _auditLogService.LogAsync(_currentUser.UserId, AuditAction.Update, "User", user.UserId.ToString());

        row.IsActive = user.IsActive;
        row.StatusText = user.IsActive ? null : "Deactivated";
    }

    /// <summary>
    /// Public method rather than a generated command because it takes two arguments. An unchanged
    /// role returns early, so no save and no audit entry happen.
    /// </summary>
    public async Task ChangeRoleAsync(UserRowViewModel row, RoleOption newRole)
    {
        if (row.RoleId == newRole.RoleId) return;

        var user = await _unitOfWork.Repository<User>().Query(asNoTracking: false)
            .FirstOrDefaultAsync(u => u.UserId == row.UserId);
        if (user is null) return;

        user.RoleId = newRole.RoleId;
        await _unitOfWork.SaveChangesAsync();
        await _auditLogService.LogAsync(_currentUser.UserId, AuditAction.Update, "User", user.UserId.ToString());

        row.RoleId = newRole.RoleId;
        // The grid shows the new role only once it has been saved.
        row.RoleName = newRole.Name;
    }

    [RelayCommand]
    private void BeginResetPassword(UserRowViewModel? row)
    {
        // Only one row can be in reset mode at a time; choosing another row replaces the target
        // and discards any typed value.
        ResetPasswordTarget = row;
        ResetPasswordValue = string.Empty;
    }

    [RelayCommand]
    private void CancelResetPassword()
    {
        ResetPasswordTarget = null;
        ResetPasswordValue = string.Empty;
    }

    [RelayCommand]
    private async Task ConfirmResetPasswordAsync()
    {
        var row = ResetPasswordTarget;
        if (row is null) return;

        // On failure the form stays open with its target and value kept, so the admin can correct
        // the password.
        if (ResetPasswordValue.Length < MinPasswordLength)
        {
            ErrorMessage = $"Password must be at least {MinPasswordLength} characters.";
            return;
        }
        ErrorMessage = null;

        var user = await _unitOfWork.Repository<User>().Query(asNoTracking: false)
            .FirstOrDefaultAsync(u => u.UserId == row.UserId);
        if (user is null) return;

        var (hash, salt) = _passwordHasher.HashPassword(ResetPasswordValue);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        // Puts the user back into the forced-change flow at their next login, just as for a newly
        // created account.
        user.MustChangePassword = true;
        // Clear any lockout state — an admin resetting the password shouldn't have to also wait
        // out a stale brute-force lock.
        user.FailedLoginAttempts = 0;
        user.LockedOutUntil = null;

        await _unitOfWork.SaveChangesAsync();
        await _auditLogService.LogAsync(_currentUser.UserId, AuditAction.Update, "User", user.UserId.ToString());

        // Patches the row in place instead of reloading the list; CancelResetPassword then clears
        // the target and the typed password.
        row.MustChangePassword = true;
        row.StatusText = "Password reset";
        StatusMessage = $"Password reset for '{row.Username}'. They'll be asked to choose a new one at next login.";
        CancelResetPassword();
    }
}
