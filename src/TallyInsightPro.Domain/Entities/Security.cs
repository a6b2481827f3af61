/*
 * Users, roles, permission codes and audit rows behind sign-in and access checks. A user has one
 * role; permissions come through RolePermission rows and per-user UserPermissionOverride rows.
 * AppDbContext keys both of these by their pair of ids, so each pair can appear only once.
 * Password hash, salt and TOTP secret are held as strings.
 */
using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Domain.Entities;

public class User
{
    public int UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    public int RoleId { get; set; }
    /// <summary>
    /// Required link; in the database, deleting a role also deletes every user who holds it.
    /// </summary>
    public Role Role { get; set; } = null!;
    public bool IsActive { get; set; } = true;
    public int FailedLoginAttempts { get; set; }
    public DateTime? LockedOutUntil { get; set; }
    public bool TwoFactorEnabled { get; set; }
    /// <summary>Stored protected, never as plain text.</summary>
    public string? TotpSecret { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Has no navigation back to User; deleting a user cascades to these rows.
    /// </summary>
    public List<UserPermissionOverride> PermissionOverrides { get; set; } = [];
}

public class Role
{
    public int RoleId { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<RolePermission> RolePermissions { get; set; } = [];
}

public class Permission
{
    public int PermissionId { get; set; }
    public string Code { get; set; } = string.Empty;
}

public class RolePermission
{
    public int RoleId { get; set; }
    public int PermissionId { get; set; }
    public Permission Permission { get; set; } = null!;
}

/// <summary>A per-user Grant (IsGranted) or Deny of one permission, applied over the role's grants.</summary>
public class UserPermissionOverride
{
    public int UserId { get; set; }
    public int PermissionId { get; set; }
    public Permission Permission { get; set; } = null!;
    public bool IsGranted { get; set; }
}

public class AuditLog
{
    public int AuditLogId { get; set; }
    /// <summary>
    /// Has no foreign key, so an audit row keeps this id after the user row is gone.
    /// </summary>
    public int? UserId { get; set; }
    /// <summary>
    /// Stored as an int (Login 0, Create 1, Update 2).
    /// </summary>
    public AuditAction Action { get; set; }
    public string EntityName { get; set; } = string.Empty;
    public string? EntityId { get; set; }
    public string? ChangesJson { get; set; }
    public DateTime CreatedAt { get; set; }
}
