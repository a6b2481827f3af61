using Microsoft.AspNetCore.DataProtection;

namespace TallyInsightPro.Utilities.Settings;

/// <summary>
/// <see cref="IProtectedSettingStore"/> on ASP.NET Core Data Protection, with its key ring kept in
/// <see cref="KeysFolder"/>, beside the settings file, so protected values survive a restart.
/// </summary>
public sealed class DataProtectionSettingStore : IProtectedSettingStore
{
    /// <summary>The folder that holds the settings file and the key ring.</summary>
    public static string SettingsFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TallyInsightPro");

    public static string KeysFolder => Path.Combine(SettingsFolder, "keys");

    private readonly IDataProtector _protector;

    public DataProtectionSettingStore(string keysFolder)
    {
        _protector = DataProtectionProvider.Create(new DirectoryInfo(keysFolder))
            .CreateProtector("TallyInsightPro.Settings");
    }

    public string Protect(string plainText) => _protector.Protect(plainText);

    public string Unprotect(string protectedText) => _protector.Unprotect(protectedText);
}
