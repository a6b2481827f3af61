/*
 * Carries one sign-in outcome: success, optional user details, two-factor, password-change and
 * lockout flags, and an optional failure reason.
 */
namespace TallyInsightPro.Application.Interfaces;

public sealed record AuthResult(
    bool Succeeded,
    int? UserId,
    string? Username,
    string? RoleName,
    bool RequiresTwoFactor,
    bool RequiresPasswordChange,
    bool IsLockedOut,
    string? FailureReason = null);

