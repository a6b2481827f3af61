/*
 * Signs users in against the User and Role tables and maintains passwords and authenticator (TOTP)
 * secrets. Sign-in always starts with LoginAsync. A two-factor account then goes through
 * CompleteTwoFactorLoginAsync, and an account flagged MustChangePassword finishes through
 * ChangePasswordAndCompleteLoginAsync; two instance fields record which account passed the
 * previous step, so a later step is refused out of order. Only the last step of each path sets the
 * current-user context and writes a Login audit row. Bad passwords and bad codes add to one
 * FailedLoginAttempts counter per user, which locks the account when it reaches MaxFailedAttempts.
 * Enabling two-factor takes two calls: BeginEnableTwoFactorAsync, then
 * ConfirmEnableTwoFactorAsync.
 */
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;
using TallyInsightPro.Utilities.Settings;

namespace TallyInsightPro.Application.Services;

/// <summary>
/// Authentication + password maintenance against the User/Role
/// tables. Failed-login lockout: after 5 consecutive bad passwords or
/// authenticator codes the
/// account locks for 15 minutes; the 5-attempt tally resets on any
/// successful login.
/// </summary>
public sealed class AuthService : IAuthService
{
    private const int MaxFailedAttempts = 5;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    private readonly IUnitOfWork _unitOfWork;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IAuditLogService _auditLogService;
    private readonly ICurrentUserContext _currentUser;
    private readonly ITotpService _totpService;
    private readonly IProtectedSettingStore _protectedSettingStore;

    // The account whose password step passed and whose authenticator code is awaited, and the
    // two-factor account whose code passed and whose forced password change is awaited: each later
    // step goes on only for the account that passed the step before it.
    private int? _awaitingCodeUserId;
    private int? _awaitingChangeUserId;

    public AuthService(
        IUnitOfWork unitOfWork,
        IPasswordHasher passwordHasher,
        IAuditLogService auditLogService,
        ICurrentUserContext currentUser,
        ITotpService totpService,
        IProtectedSettingStore protectedSettingStore)
    {
        _unitOfWork = unitOfWork;
        _passwordHasher = passwordHasher;
        _auditLogService = auditLogService;
        _currentUser = currentUser;
        _totpService = totpService;
        _protectedSettingStore = protectedSettingStore;
    }

    /// <summary>
    /// Succeeded is true in three shapes: fully signed in, RequiresTwoFactor, or
    /// RequiresPasswordChange. Only the first sets the current user, so callers must check both
    /// flags before treating Succeeded as a session.
    /// </summary>
    public async Task<AuthResult> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        // Every sign-in starts over: a step passed in an earlier one counts no more.
        _awaitingCodeUserId = _awaitingChangeUserId = null;

        // This is a tracked query, so the counter, lockout and LastLoginAt changes below are
        // written by SaveChangesAsync. Include loads Role for the role name.
        var user = await _unitOfWork.Repository<User>()
            .Query(asNoTracking: false)
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Username == username, ct);

        // An unknown username gets the same message as a wrong password.
        if (user is null)
        {
            return new AuthResult(false, null, null, null, false, false, false, "Invalid username or password.");
        }

        // The lock is checked before the password, so while it lasts even a correct password is
        // refused and the counter does not grow. After expiry the old LockedOutUntil is simply
        // ignored until a passing password clears it below.
        if (user.LockedOutUntil is { } lockedUntil && lockedUntil > DateTime.UtcNow)
        {
            return new AuthResult(false, null, null, null, false, false, true,
                $"Account locked until {lockedUntil:u}.");
        }

        // A disabled account is reported without verifying the password or counting an attempt.
        if (!user.IsActive)
        {
            return new AuthResult(false, null, null, null, false, false, false, "Account is disabled.");
        }

        if (!_passwordHasher.Verify(password, user.PasswordHash, user.PasswordSalt))
        {
            user.FailedLoginAttempts++;
            // Example: with the counter at 4, a fifth bad password makes it 5. LockedOutUntil
            // becomes now plus 15 minutes and the counter returns to 0, so after expiry five new
            // misses are needed to lock again.
            if (user.FailedLoginAttempts >= MaxFailedAttempts)
            {
                user.LockedOutUntil = DateTime.UtcNow.Add(LockoutDuration);
                user.FailedLoginAttempts = 0;
            }
            // This save is needed before returning, or the incremented counter and lock would be
            // lost.
            await _unitOfWork.SaveChangesAsync(ct);
            return new AuthResult(false, null, null, null, false, false, false, "Invalid username or password.");
        }

        // The reset happens as soon as the password passes, before any code check. For a
        // two-factor account, the code step therefore starts its own count from 0.
        user.FailedLoginAttempts = 0;
        user.LockedOutUntil = null;
        await _unitOfWork.SaveChangesAsync(ct);

        // "Unknown" is used when the user has no loaded Role.
        var roleName = user.Role?.Name ?? "Unknown";

        // 2FA challenge takes precedence: even if the admin has flagged a
        // mandatory password change, the user must still verify the
        // TOTP code first. The MustChangePassword flag is acted on after
        // 2FA completes.
        if (user.TwoFactorEnabled)
        {
            // This opens the code step for this account only; CompleteTwoFactorLoginAsync compares
            // against it.
            _awaitingCodeUserId = user.UserId;
            return new AuthResult(
                Succeeded: true,
                UserId: user.UserId,
                Username: user.Username,
                RoleName: roleName,
                RequiresTwoFactor: true,
                RequiresPasswordChange: false,
                IsLockedOut: false);
        }

        // Mandatory-change gate: return a distinct result so the UI can
        // route to a forced-change dialog before granting a session. We
        // deliberately do NOT call _currentUser.SetUser here — the user
        // isn't fully logged in until they finish the change flow.
        if (user.MustChangePassword)
        {
            // No step field is set here. For an account without two-factor,
            // ChangePasswordAndCompleteLoginAsync relies on checking the current password again
            // instead.
            return new AuthResult(
                Succeeded: true,
                UserId: user.UserId,
                Username: user.Username,
                RoleName: roleName,
                RequiresTwoFactor: false,
                RequiresPasswordChange: true,
                IsLockedOut: false);
        }

        // LastLoginAt is stamped only on this full sign-in path, not on the challenge returns
        // above.
        user.LastLoginAt = DateTime.UtcNow;
        await _unitOfWork.SaveChangesAsync(ct);

        _currentUser.SetUser(user.UserId, user.Username, roleName);

        // The audit row follows the save and SetUser; LogAsync commits its row with its own save.
        await _auditLogService.LogAsync(
            userId: user.UserId,
            action: AuditAction.Login,
            entityName: nameof(User),
            entityId: user.UserId.ToString(),
            ct: ct);

        return new AuthResult(true, user.UserId, user.Username, roleName, false, false, false);
    }

    /// <summary>
    /// For an account without two-factor, this call needs nothing from an earlier call, because the
    /// current password is checked here again. It does not require MustChangePassword to be set.
    /// </summary>
    public async Task<AuthResult> ChangePasswordAndCompleteLoginAsync(
        string username, string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var user = await _unitOfWork.Repository<User>()
            .Query(asNoTracking: false)
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Username == username, ct);

        if (user is null)
        {
            return new AuthResult(false, null, null, null, false, false, false, "Invalid username or password.");
        }

        // The same lockout, disabled-account and failed-attempt rules as LoginAsync, as this call
        // signs in too.
        if (user.LockedOutUntil is { } lockedUntil && lockedUntil > DateTime.UtcNow)
        {
            return new AuthResult(false, null, null, null, false, false, true,
                $"Account locked until {lockedUntil:u}.");
        }

        if (!user.IsActive)
        {
            return new AuthResult(false, null, null, null, false, false, false, "Account is disabled.");
        }

        if (!_passwordHasher.Verify(currentPassword, user.PasswordHash, user.PasswordSalt))
        {
            user.FailedLoginAttempts++;
            if (user.FailedLoginAttempts >= MaxFailedAttempts)
            {
                user.LockedOutUntil = DateTime.UtcNow.Add(LockoutDuration);
                user.FailedLoginAttempts = 0;
            }
            await _unitOfWork.SaveChangesAsync(ct);
            // This message differs from LoginAsync's, because the caller already named the user.
            return new AuthResult(false, null, null, null, false, false, false, "Current password is incorrect.");
        }

        // A two-factor account reaches the change step only through CompleteTwoFactorLoginAsync.
        if (user.TwoFactorEnabled && _awaitingChangeUserId != user.UserId)
        {
            // The password was correct but no code step was passed. The fifth argument sets
            // RequiresTwoFactor so the caller can show the code prompt; nothing is saved on this
            // path.
            return new AuthResult(false, null, null, null, true, false, false, "Enter the authenticator code first.");
        }

        // Clearing the field uses up the permission, so a second change needs a new code step.
        _awaitingChangeUserId = null;
        user.FailedLoginAttempts = 0;

        // HashPassword returns a fresh hash and salt pair. Both are replaced together, because
        // Verify needs the salt that matches the hash.
        var (hash, newSalt) = _passwordHasher.HashPassword(newPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = newSalt;
        user.MustChangePassword = false;
        user.LastLoginAt = DateTime.UtcNow;

        await _unitOfWork.SaveChangesAsync(ct);

        var roleName = user.Role?.Name ?? "Unknown";
        _currentUser.SetUser(user.UserId, user.Username, roleName);

        // Two audit rows are written: an Update for the password change, then the Login.
        await _auditLogService.LogAsync(
            userId: user.UserId,
            action: AuditAction.Update,
            entityName: nameof(User),
            entityId: user.UserId.ToString(),
            ct: ct);

        await _auditLogService.LogAsync(
            userId: user.UserId,
            action: AuditAction.Login,
            entityName: nameof(User),
            entityId: user.UserId.ToString(),
            ct: ct);

        return new AuthResult(true, user.UserId, user.Username, roleName, false, false, false);
    }

    /// <summary>
    /// This is the second step for two-factor accounts. It must follow a LoginAsync on this same
    /// instance whose password check passed for this user.
    /// </summary>
    public async Task<AuthResult> CompleteTwoFactorLoginAsync(string username, string totpCode, CancellationToken ct = default)
    {
        var user = await _unitOfWork.Repository<User>()
            .Query(asNoTracking: false)
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Username == username, ct);

        // Only the account whose password LoginAsync has just accepted may give its code.
        if (user is null || !user.TwoFactorEnabled || user.TotpSecret is null || _awaitingCodeUserId != user.UserId)
        {
            // Every rejection here gives the generic credentials message, so a caller cannot tell
            // an unknown user from one without two-factor or without a pending code step.
            return new AuthResult(false, null, null, null, false, false, false, "Invalid username or password.");
        }

        // The lock is checked again because failed codes can lock the account between calls to
        // this method.
        if (user.LockedOutUntil is { } lockedUntil && lockedUntil > DateTime.UtcNow)
        {
            return new AuthResult(false, null, null, null, false, false, true,
                $"Account locked until {lockedUntil:u}.");
        }

        if (!user.IsActive)
        {
            return new AuthResult(false, null, null, null, false, false, false, "Account is disabled.");
        }

        // The secret is stored protected and is unprotected only for this verification.
        var secret = _protectedSettingStore.Unprotect(user.TotpSecret);
        if (!_totpService.VerifyCode(secret, totpCode))
        {
            user.FailedLoginAttempts++;
            // Code failures add to the same counter as passwords. _awaitingCodeUserId stays set,
            // so the user may retry the code without entering the password again until the fifth
            // miss locks the account.
            if (user.FailedLoginAttempts >= MaxFailedAttempts)
            {
                user.LockedOutUntil = DateTime.UtcNow.Add(LockoutDuration);
                user.FailedLoginAttempts = 0;
                await _unitOfWork.SaveChangesAsync(ct);
                // On lock, IsLockedOut is returned instead of RequiresTwoFactor, so the caller
                // leaves the code prompt.
                return new AuthResult(false, null, null, null, false, false, true,
                    $"Account locked until {user.LockedOutUntil:u}.");
            }
            await _unitOfWork.SaveChangesAsync(ct);
            // RequiresTwoFactor stays true so the caller keeps the code prompt open for a retry.
            return new AuthResult(false, null, null, null, true, false, false, "Incorrect authenticator code.");
        }

        user.FailedLoginAttempts = 0;
        user.LockedOutUntil = null;
        // The passed code step is used up here; another code needs a new LoginAsync.
        _awaitingCodeUserId = null;
        var roleName = user.Role?.Name ?? "Unknown";

        // The MustChangePassword flag LoginAsync deferred: as there, no session is granted until
        // the change flow (ChangePasswordAndCompleteLoginAsync) finishes.
        if (user.MustChangePassword)
        {
            // This hands over to ChangePasswordAndCompleteLoginAsync, which accepts a two-factor
            // account only when this field matches.
            _awaitingChangeUserId = user.UserId;
            // This save persists the counter and lock reset even though sign-in is not yet
            // complete.
            await _unitOfWork.SaveChangesAsync(ct);
            return new AuthResult(true, user.UserId, user.Username, roleName, false, true, false);
        }

        user.LastLoginAt = DateTime.UtcNow;
        await _unitOfWork.SaveChangesAsync(ct);

        _currentUser.SetUser(user.UserId, user.Username, roleName);

        await _auditLogService.LogAsync(
            userId: user.UserId,
            action: AuditAction.Login,
            entityName: nameof(User),
            entityId: user.UserId.ToString(),
            ct: ct);

        return new AuthResult(true, user.UserId, user.Username, roleName, false, false, false);
    }

    /// <summary>
    /// This replaces any existing secret and sets TwoFactorEnabled to false. Running it on an
    /// enabled account therefore turns two-factor off until ConfirmEnableTwoFactorAsync succeeds
    /// with a code from the new secret. An unknown id throws.
    /// </summary>
    public async Task<TwoFactorSetup> BeginEnableTwoFactorAsync(int userId, CancellationToken ct = default)
    {
        var user = await _unitOfWork.Repository<User>()
            .Query(asNoTracking: false)
            .FirstOrDefaultAsync(u => u.UserId == userId, ct)
            ?? throw new InvalidOperationException($"User {userId} not found.");

        var secret = _totpService.GenerateSecret();
        // Only the protected form is stored; the plain secret goes back to the caller, together
        // with the provisioning URI, for the authenticator app.
        user.TotpSecret = _protectedSettingStore.Protect(secret);
        user.TwoFactorEnabled = false;
        await _unitOfWork.SaveChangesAsync(ct);

        var uri = _totpService.BuildProvisioningUri(secret, user.Username, "Tally Insight Pro");
        return new TwoFactorSetup(secret, uri);
    }

    /// <summary>
    /// Returns false for an unknown user, for no pending secret, or for a wrong code, without
    /// throwing and without counting attempts.
    /// </summary>
    public async Task<bool> ConfirmEnableTwoFactorAsync(int userId, string code, CancellationToken ct = default)
    {
        var user = await _unitOfWork.Repository<User>()
            .Query(asNoTracking: false)
            .FirstOrDefaultAsync(u => u.UserId == userId, ct);

        if (user?.TotpSecret is null)
        {
            return false;
        }

        var secret = _protectedSettingStore.Unprotect(user.TotpSecret);
        if (!_totpService.VerifyCode(secret, code))
        {
            return false;
        }

        // The secret stays as stored by BeginEnableTwoFactorAsync; only the flag changes here.
        user.TwoFactorEnabled = true;
        await _unitOfWork.SaveChangesAsync(ct);

        await _auditLogService.LogAsync(
            userId: userId,
            action: AuditAction.Update,
            entityName: nameof(User),
            entityId: userId.ToString(),
            ct: ct);

        return true;
    }

    /// <summary>
    /// An unknown id is a silent no-op. Clearing the secret means re-enabling has to start again
    /// with BeginEnableTwoFactorAsync.
    /// </summary>
    public async Task DisableTwoFactorAsync(int userId, CancellationToken ct = default)
    {
        var user = await _unitOfWork.Repository<User>()
            .Query(asNoTracking: false)
            .FirstOrDefaultAsync(u => u.UserId == userId, ct);

        if (user is null)
        {
            return;
        }

        user.TwoFactorEnabled = false;
        user.TotpSecret = null;
        await _unitOfWork.SaveChangesAsync(ct);

        await _auditLogService.LogAsync(
            userId: userId,
            action: AuditAction.Update,
            entityName: nameof(User),
            entityId: userId.ToString(),
            ct: ct);
    }

    /// <summary>
    /// This only clears the current-user context; nothing is written to the database or the audit
    /// log.
    /// </summary>
    public Task LogoutAsync(int userId, CancellationToken ct = default)
    {
        _currentUser.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws InvalidOperationException for an unknown id or a wrong current password. It leaves
    /// MustChangePassword, the failed-attempt counter and the session unchanged.
    /// </summary>
    public async Task ChangePasswordAsync(int userId, string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var user = await _unitOfWork.Repository<User>()
            .Query(asNoTracking: false)
            .FirstOrDefaultAsync(u => u.UserId == userId, ct)
            ?? throw new InvalidOperationException($"User {userId} not found.");

        if (!_passwordHasher.Verify(currentPassword, user.PasswordHash, user.PasswordSalt))
        {
            throw new InvalidOperationException("Current password is incorrect.");
        }

        var (hash, salt) = _passwordHasher.HashPassword(newPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        await _unitOfWork.SaveChangesAsync(ct);

        await _auditLogService.LogAsync(
            userId: userId,
            action: AuditAction.Update,
            entityName: nameof(User),
            entityId: userId.ToString(),
            ct: ct);
    }
}
