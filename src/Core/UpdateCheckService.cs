using System.Text.Json;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Core;

/// <summary>
/// Reads the version manifest at AppSettings.UpdateManifestUrl
/// ({"version","notes","notesUrl","downloadUrl"}) and reports a newer version. The Store channel
/// (packaged build) and the Site channel keep their own notified and skipped versions.
/// </summary>
public static class UpdateCheckService
{
    public sealed class UpdateInfo
    {
        public string LatestVersion { get; set; } = "";
        public string Notes { get; set; } = "";
        public string NotesUrl { get; set; } = "";
        public string OpenUrl { get; set; } = "";
    }

    /// <summary>The automatic check asks at most once in this interval.</summary>
    private static readonly TimeSpan AutoInterval = TimeSpan.FromHours(24);

    public static Version CurrentVersion =>
        typeof(UpdateCheckService).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    private static bool IsStore => PackageIdentityDetector.HasPackageIdentity;

    /// <summary>
    /// Null when there is nothing to report. The automatic check also returns null when disabled,
    /// checked within the interval, or when the version was skipped or already notified. Network
    /// and manifest errors are thrown to the caller.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(AppSettings settings, bool manual)
    {
        if (!manual)
        {
            if (!settings.UpdateCheckEnabled) return null;
            if (settings.LastUpdateCheckUtc is DateTime last && DateTime.UtcNow - last < AutoInterval) return null;
        }

        string json;
        using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            json = await http.GetStringAsync(settings.UpdateManifestUrl).ConfigureAwait(false);
        settings.LastUpdateCheckUtc = DateTime.UtcNow;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string Get(string name) =>
            root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var info = new UpdateInfo
        {
            LatestVersion = Get("version"),
            Notes = Get("notes"),
            NotesUrl = Get("notesUrl"),
            OpenUrl = Get("downloadUrl"),
        };

        if (!Version.TryParse(info.LatestVersion, out var latest) || Normalize(latest) <= Normalize(CurrentVersion))
            return null;

        bool store = IsStore;
        if (!manual)
        {
            string skipped = store ? settings.SkippedVersionStore : settings.SkippedVersionSite;
            string notified = store ? settings.LastNotifiedVersionStore : settings.LastNotifiedVersionSite;
            if (info.LatestVersion == skipped || info.LatestVersion == notified) return null;
        }

        if (store) settings.LastNotifiedVersionStore = info.LatestVersion;
        else settings.LastNotifiedVersionSite = info.LatestVersion;
        return info;
    }

    public static void MarkSkipped(AppSettings settings, UpdateInfo info)
    {
        if (IsStore) settings.SkippedVersionStore = info.LatestVersion;
        else settings.SkippedVersionSite = info.LatestVersion;
    }

    // "1.2" and "1.2.0.0" compare equal.
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
