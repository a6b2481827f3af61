using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Application.Interfaces;

// ============================================================
// Repositories & persistence
// ============================================================

public interface IRepository<TEntity> where TEntity : class
{
    /// <summary>
    /// Defaults to no-tracking, so entities read from this query are not saved by SaveChangesAsync
    /// unless passed to Update; pass false to edit them in place.
    /// </summary>
    IQueryable<TEntity> Query(bool asNoTracking = true);
    Task<TEntity?> GetByIdAsync(object id, CancellationToken ct = default);
    Task<TEntity?> FirstOrDefaultAsync(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate, CancellationToken ct = default);
    /// <summary>
    /// Add, Update and Remove only stage changes; nothing is written until
    /// IUnitOfWork.SaveChangesAsync runs.
    /// </summary>
    Task AddAsync(TEntity entity, CancellationToken ct = default);
    Task AddRangeAsync(IEnumerable<TEntity> entities, CancellationToken ct = default);
    void Update(TEntity entity);
    void Remove(TEntity entity);
}

public interface IUnitOfWork
{
    /// <summary>
    /// Repositories handed out here share this unit of work, so one SaveChangesAsync commits staged
    /// changes from all of them together.
    /// </summary>
    IRepository<TEntity> Repository<TEntity>() where TEntity : class;
    /// <summary>
    /// Returns the number of rows written, which is zero when nothing was staged.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken ct = default);
    /// <summary>
    /// Disposing the returned handle ends the transaction scope; call SaveChangesAsync before
    /// disposing so the work it covers is included.
    /// </summary>
    Task<IDisposable> BeginTransactionAsync(CancellationToken ct = default);
}

public interface IDbConnectionFactory
{
    /// <summary>
    /// The connection comes back already open, so the caller owns it and must dispose it.
    /// </summary>
    System.Data.IDbConnection CreateOpenConnection();
}

// ============================================================
// Security & auth
// ============================================================

public interface IPasswordHasher
{
    (string hash, string salt) HashPassword(string plainTextPassword);
    /// <summary>
    /// Takes the salt stored with the hash; HashPassword returns both, and both must be kept to
    /// verify later.
    /// </summary>
    bool Verify(string plainTextPassword, string hash, string salt);
}

public interface IAuthService
{
    /// <summary>
    /// For an account with two-factor turned on, login finishes through CompleteTwoFactorLoginAsync
    /// with an authenticator code.
    /// </summary>
    Task<AuthResult> LoginAsync(string username, string password, CancellationToken ct = default);
    Task LogoutAsync(int userId, CancellationToken ct = default);
    Task ChangePasswordAsync(int userId, string currentPassword, string newPassword, CancellationToken ct = default);

    /// <summary>
    /// Changes the password using the current password, then completes the login
    /// and returns the same result shape as <see cref="LoginAsync"/>.
    /// </summary>
    Task<AuthResult> ChangePasswordAndCompleteLoginAsync(string username, string currentPassword, string newPassword, CancellationToken ct = default);

    /// <summary>
    /// Second leg of a two-step login for an account with TOTP turned on: the caller
    /// supplies a code from their authenticator app to complete the login, or, when the password
    /// must be changed, to reach the change step first (RequiresPasswordChange).
    /// </summary>
    Task<AuthResult> CompleteTwoFactorLoginAsync(string username, string totpCode, CancellationToken ct = default);

    /// <summary>
    /// Starts TOTP enrolment for a signed-in user and returns the secret plus its
    /// otpauth:// URI so the caller can draw a QR code.
    /// </summary>
    Task<TwoFactorSetup> BeginEnableTwoFactorAsync(int userId, CancellationToken ct = default);

    /// <summary>
    /// Completes enrolment by checking <paramref name="code"/> against the enrolled secret.
    /// </summary>
    Task<bool> ConfirmEnableTwoFactorAsync(int userId, string code, CancellationToken ct = default);

    /// <summary>
    /// Turns two-factor off for the user.
    /// </summary>
    Task DisableTwoFactorAsync(int userId, CancellationToken ct = default);
}

/// <summary>
/// What <see cref="IAuthService.BeginEnableTwoFactorAsync"/> hands back: the secret
/// (shown as text for manual entry) and the otpauth:// URI (for the QR code).
/// </summary>
public sealed record TwoFactorSetup(string Secret, string ProvisioningUri);

public interface ICurrentUserContext
{
    /// <summary>
    /// Null while nobody is signed in; SetUser fills it and Clear resets it.
    /// </summary>
    int? UserId { get; }
    string? Username { get; }
    string? RoleName { get; }
    int? SelectedCompanyId { get; }
    /// <summary>
    /// Touch refreshes this value, so idle time is measured from the last call to Touch.
    /// </summary>
    DateTime LastActivityUtc { get; }
    void SetUser(int userId, string username, string roleName);
    void SetSelectedCompany(int companyId);
    void Touch();
    void Clear();
}

// ============================================================
// Audit
// ============================================================

public interface IAuditLogService
{
    /// <summary>
    /// Before and after take any object so that a change can be recorded as two snapshots; both
    /// stay null for actions with no state change.
    /// </summary>
    Task LogAsync(int? userId, AuditAction action, string entityName, string? entityId = null,
        object? before = null, object? after = null, CancellationToken ct = default);
}

// ============================================================
// Tally integration
// ============================================================

public interface ISyncService
{
    /// <summary>Discovers the existing companies.</summary>
    Task<IReadOnlyList<TallyCompanyInfo>> DiscoverCompaniesAsync(CancellationToken ct = default);

    /// <summary>
    /// Full or incremental sync for a single company.
    /// Returns the count of records synced and any error message.
    /// </summary>
    Task<SyncRunResult> SyncCompanyAsync(int companyId, bool forceFull, IProgress<SyncProgress>? progress = null, CancellationToken ct = default);
}

// ============================================================
// GST & reports
// ============================================================

public interface IGstService
{
    /// <summary>
    /// Both dates are DateOnly, so the range carries no time of day or time zone.
    /// </summary>
    Task<GstSummaryResult> GetGstSummaryAsync(int companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
    Task<IReadOnlyList<GstRegisterRow>> GetGstRegisterAsync(int companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
}

// ============================================================
// Export
// ============================================================

public interface IExporter
{
    string FormatName { get; }
    string FileExtension { get; }
    Task ExportAsync(ExportData data, Stream destination, CancellationToken ct = default);
}

// ============================================================
// Backup & communication
// ============================================================

public interface IBackupService
{
    Task<string> RunBackupAsync(BackupType type, CancellationToken ct = default);
    Task RestoreAsync(string backupFilePath, CancellationToken ct = default);
    /// <summary>
    /// keepLastN is the number of most recent backups to keep; with 3, only the three newest
    /// remain.
    /// </summary>
    Task ApplyRetentionPolicyAsync(int keepLastN, CancellationToken ct = default);
}

public interface IEmailSender
{
    Task SendAsync(string toAddress, string subject, string bodyHtml, IReadOnlyList<EmailAttachment>? attachments = null, CancellationToken ct = default);
}

public interface IWhatsAppClient
{
    /// <summary>
    /// The phone number is expected in E.164 form, as the parameter name says.
    /// </summary>
    Task SendReportAsync(string toPhoneNumberE164, string templateName, byte[] fileContent, string fileName, string mimeType, CancellationToken ct = default);
}

// ============================================================
// AI & updates
// ============================================================

public interface IAiInsightService
{
    Task<IReadOnlyList<AiInsight>> GetInsightsAsync(int companyId, CancellationToken ct = default);
}

public interface IUpdateCheckService
{
    /// <summary>Fetches the manifest and returns whether a newer version is available.</summary>
    Task<UpdateCheckResult> CheckForUpdateAsync(string manifestUrl, string currentVersion, CancellationToken ct = default);
}

/// <summary>
/// LatestVersion and DownloadUrl are nullable, so callers must handle them being absent.
/// </summary>
public sealed record UpdateCheckResult(bool UpdateAvailable, string? LatestVersion, string? DownloadUrl, string? ReleaseNotes);
