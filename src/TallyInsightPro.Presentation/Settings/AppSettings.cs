using System.IO;
using System.Text.Json;
using MySqlConnector;
using TallyInsightPro.Utilities.Settings;

namespace TallyInsightPro.Presentation.Settings;

/// <summary>
/// Everything the program keeps between runs. Secrets are held only in their protected form
/// (the *Protected properties), never as plain text.
/// </summary>
public sealed class AppSettings
{
    public string SqlConnectionString { get; set; } = "Server=localhost;Port=3306;Database=tallyinsightpro;User ID=root;Password=";
    public string TallyHost { get; set; } = "localhost";
    public int TallyPort { get; set; } = 9000;
    public bool UseTallyOdbcFallback { get; set; }
    public string? TallyOdbcDsn { get; set; }
    public int ScheduledSyncIntervalMinutes { get; set; } = 15;
    public string BackupFolderPath { get; set; } = string.Empty;
    public int BackupRetentionCount { get; set; } = 14;
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public string? SmtpUsername { get; set; }
    public string? SmtpPasswordProtected { get; set; }
    public string? WhatsAppPhoneNumberId { get; set; }
    public string? WhatsAppAccessTokenProtected { get; set; }
    public string Theme { get; set; } = "Light";
    public int IdleLockoutMinutes { get; set; } = 15;
    public string? UpdateManifestUrl { get; set; }
    public string? RememberedUsername { get; set; }
    public string? RememberedPasswordProtected { get; set; }
}

/// <summary>Reads and writes <see cref="AppSettings"/> as JSON in the user's application-data folder.</summary>
public static class AppSettingsLoader
{
    public static string FilePath => Path.Combine(DataProtectionSettingStore.SettingsFolder, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings LoadOrDefault()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(DataProtectionSettingStore.SettingsFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public static class MySqlConnectionTester
{
    /// <summary>Opens a connection with the string; a malformed string or an unreachable server gives false and the reason.</summary>
    public static async Task<(bool Success, string Message)> TestAsync(string connectionString)
    {
        try
        {
            await using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync();
            return (true, $"Connected to MySQL / MariaDB {connection.ServerVersion}.");
        }
        catch (Exception ex)
        {
            return (false, "Could not connect: " + ex.Message);
        }
    }
}
