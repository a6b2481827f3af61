namespace TallyInsightPro.Application.Interfaces;

/// <summary>
/// Minimal abstraction over the in-memory session so Application-layer services
/// can depend on it without referencing the concrete SessionManager.
/// </summary>
public interface ICurrentUserContext
{
    /// <summary>
    /// Null until SetUser runs and again after Clear; callers must treat null as signed out.
    /// </summary>
    int? UserId { get; }
    string? Username { get; }
    string? RoleName { get; }
    /// <summary>
    /// Null until a company is picked, even while a user is signed in.
    /// </summary>
    int? SelectedCompanyId { get; }
}
