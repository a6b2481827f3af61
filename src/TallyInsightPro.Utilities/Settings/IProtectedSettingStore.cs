namespace TallyInsightPro.Utilities.Settings;

/// <summary>
/// Encrypts secrets (TOTP secrets, remembered passwords, SMTP and WhatsApp credentials) before they
/// are stored, and decrypts them when read back.
/// </summary>
public interface IProtectedSettingStore
{
    string Protect(string plainText);
    /// <summary>Throws when the value was not protected by this store's keys.</summary>
    string Unprotect(string protectedText);
}
