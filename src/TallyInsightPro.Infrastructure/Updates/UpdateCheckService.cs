using System.Net.Http.Json;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Infrastructure.Updates;

/// <summary>
/// Reads the update manifest, a JSON document such as
/// <c>{ "version": "1.2.0", "downloadUrl": "https://…", "releaseNotes": "…" }</c>, and reports an
/// update when its version is newer than the running one.
/// </summary>
public sealed class UpdateCheckService : IUpdateCheckService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private sealed record Manifest(string? Version, string? DownloadUrl, string? ReleaseNotes);

    public async Task<UpdateCheckResult> CheckForUpdateAsync(string manifestUrl, string currentVersion, CancellationToken ct = default)
    {
        var manifest = await Http.GetFromJsonAsync<Manifest>(manifestUrl, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web), ct)
            ?? throw new InvalidOperationException("The update manifest is empty.");
        var newer = Version.TryParse(manifest.Version, out var latest)
            && Version.TryParse(currentVersion, out var current)
            && latest > current;
        return new UpdateCheckResult(newer, manifest.Version, manifest.DownloadUrl, manifest.ReleaseNotes);
    }
}
