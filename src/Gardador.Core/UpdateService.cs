using System.Text.Json;

namespace Gardador.Core;

/// <summary>Ответ ленты обновлений.</summary>
public sealed class UpdateInfo
{
    public bool Available { get; init; }
    public Version CurrentVersion { get; init; } = new();
    public Version LatestVersion { get; init; } = new();
    /// <summary>Адрес установщика.</summary>
    public string? Url { get; init; }
}

/// <summary>Проверка обновлений: {API base URL}/api/app/latest → {"version", "url"}.</summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Null when the feed can't be reached or its answer doesn't parse.</summary>
    public static async Task<UpdateInfo?> CheckAsync(Version current)
    {
        try
        {
            var raw = await Http.GetStringAsync(AppConfig.ApiBaseUrl + "/api/app/latest").ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            var latest = Version.Parse(doc.RootElement.GetProperty("version").GetString()!);
            var url = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
            return new UpdateInfo
            {
                // Missing parts count as 0, so "1.0.0" equals the assembly's 1.0.0.0.
                Available = Full(latest) > Full(current),
                CurrentVersion = current,
                LatestVersion = latest,
                Url = url,
            };
        }
        catch
        {
            return null;
        }
    }

    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
