namespace TallyInsightPro.Application.Interfaces;

/// <summary>
/// Resolves a user's effective permissions: the union of their role's
/// role_permissions grants, adjusted by per-user grant/deny overrides
/// (a Deny override always wins over a role grant).
/// </summary>
public interface IPermissionResolver
{
    /// <summary>
    /// An unknown user resolves to an empty set, not an error.
    /// </summary>
    Task<IReadOnlySet<string>> GetEffectivePermissionsAsync(int userId, CancellationToken ct = default);
    /// <summary>
    /// Returns false for an unknown user or a code removed by a Deny override, even when the role
    /// grants it.
    /// </summary>
    Task<bool> HasPermissionAsync(int userId, string permissionCode, CancellationToken ct = default);
}
