/*
 * Replaces the launcher with a newer build. The launcher manifest names the newest version, its
 * download address and its SHA-256. A newer version is downloaded only from the patch host, into
 * Autopatcher-Ralnodor.exe.new beside the running launcher, and verified; then the running file is
 * renamed to .old, the new one takes its name and is started. Any failure before the swap leaves
 * the installed launcher as it is and returns false, so the client sync still runs; only
 * cancellation throws. The next start removes the .old file and any stale .new.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralnodor.Launcher.Config;

namespace Ralnodor.Launcher.Services;

public static class LauncherSelfUpdate
{
    private const string LauncherFileName = "Autopatcher-Ralnodor.exe";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Deletes the .old and .new launcher files beside this one, ignoring failures.</summary>
    public static void CleanupLeftoversOnStartup()
    {
        foreach (var path in new[] { LauncherPath(".old"), LauncherPath(".new") })
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// True when a newer launcher was swapped in and started, so the caller shuts down.
    /// </summary>
    public static async Task<bool> TryUpdateAsync(
        IProgress<string> progress,
        CancellationToken ct,
        LocalizationService loc)
    {
        var newPath = LauncherPath(".new");
        try
        {
            progress.Report(loc.T("launcher_update_checking"));
            var json = await Http.GetStringAsync(AppConfig.LauncherManifestUrl, ct).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<LauncherManifest>(json);
            if (manifest is null
                || !Version.TryParse(manifest.Version, out var remote)
                || remote <= Version.Parse(AppConfig.LauncherVersion)
                || !UrlAllowlist.IsAllowed(manifest.Url, patchHostOnly: true))
            {
                return false;
            }

            progress.Report(loc.T("launcher_update_downloading", manifest.Version));
            await using (var output = File.Create(newPath))
            await using (var input = await Http.GetStreamAsync(manifest.Url, ct).ConfigureAwait(false))
            {
                await input.CopyToAsync(output, ct).ConfigureAwait(false);
            }

            var hash = await HashUtil.Sha256FileAsync(newPath, ct).ConfigureAwait(false);
            if (!string.Equals(hash, manifest.Hash?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            progress.Report(loc.T("launcher_update_restarting"));
            var current = LauncherPath("");
            File.Move(current, LauncherPath(".old"), overwrite: true);
            File.Move(newPath, current);
            Process.Start(new ProcessStartInfo(current) { WorkingDirectory = AppContext.BaseDirectory })?.Dispose();
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
        finally
        {
            // After a swap the .new file is gone; otherwise this clears a failed or refused download.
            if (File.Exists(newPath))
            {
                try
                {
                    File.Delete(newPath);
                }
                catch
                {
                    /* ignore */
                }
            }
        }
    }

    private static string LauncherPath(string suffix) =>
        Path.Combine(AppContext.BaseDirectory, LauncherFileName + suffix);

    private sealed class LauncherManifest
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("hash")]
        public string? Hash { get; set; }
    }
}
