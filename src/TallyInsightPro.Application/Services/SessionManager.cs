/*
 * Holds the signed-in user's identity, role and chosen company in memory, with a UTC timestamp of
 * last activity that SetUser and SetSelectedCompany refresh through Touch.
 */
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Application.Services;

/// <summary>
/// In-memory holder for the currently logged-in user's identity and context.
/// </summary>
public sealed class SessionManager : ICurrentUserContext
{
    public int? UserId { get; private set; }
    public string? Username { get; private set; }
    public string? RoleName { get; private set; }
    public int? SelectedCompanyId { get; private set; }

    /// <summary>
    /// Set when the object is constructed, so it has a value before any user is set.
    /// </summary>
    public DateTime LastActivityUtc { get; private set; } = DateTime.UtcNow;

    public void SetUser(int userId, string username, string roleName)
    {
        UserId = userId;
        Username = username;
        RoleName = roleName;
        Touch();
    }

    public void SetSelectedCompany(int companyId)
    {
        SelectedCompanyId = companyId;
        Touch();
    }

    public void Touch() => LastActivityUtc = DateTime.UtcNow;

    /// <summary>
    /// Nulls the identity and company but leaves LastActivityUtc unchanged.
    /// </summary>
    public void Clear()
    {
        UserId = null;
        Username = null;
        RoleName = null;
        SelectedCompanyId = null;
    }
}
