using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Application.Services;

/// <summary>
/// Implements the effective-permission algorithm (role grants + per-user
/// grant/deny overrides).
/// </summary>
public sealed class PermissionResolver : IPermissionResolver
{
    private readonly IUnitOfWork _unitOfWork;

    public PermissionResolver(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Resolves effective permission codes for a user.
    /// Step 1: role grants (all rows in RolePermissions for the user's role).
    /// Step 2: overrides — a Grant adds the code, a Deny removes it, regardless of role.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetEffectivePermissionsAsync(int userId, CancellationToken ct = default)
    {
        // Projects only the role's codes and the override rows, so no entity graph is loaded;
        // Query(true) is passed as the other reads in this layer do.
        var user = await _unitOfWork.Repository<User>()
            .Query(true)
            .Where(u => u.UserId == userId)
            .Select(u => new {
                RolePermissionCodes = u.Role.RolePermissions.Select(rp => rp.Permission.Code),
                Overrides = u.PermissionOverrides.Select(o => new { Code = o.Permission.Code, o.IsGranted })
            })
            .FirstOrDefaultAsync(ct);

        // An unknown user id yields an empty set rather than an error, so every permission check
        // for it is false.
        if (user is null) return new HashSet<string>();

        // Duplicate role codes collapse here; the set compares codes case-sensitively with the
        // default comparer.
        var result = new HashSet<string>(user.RolePermissionCodes);
        // Overrides are applied after role grants, so a Deny removes a role grant and a Grant adds
        // a code the role lacks.
        foreach (var ov in user.Overrides)
        {
            if (ov.IsGranted) result.Add(ov.Code);
            else result.Remove(ov.Code);
        }
        return result;
    }

    /// <summary>
    /// Resolves the whole set on every call; callers checking several codes should call
    /// GetEffectivePermissionsAsync once.
    /// </summary>
    public async Task<bool> HasPermissionAsync(int userId, string permissionCode, CancellationToken ct = default)
    {
        var perms = await GetEffectivePermissionsAsync(userId, ct);
        return perms.Contains(permissionCode);
    }
}
