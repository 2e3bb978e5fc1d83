/*
 * Brings a client directory in line with the patch server's file list. LoadManifestAsync downloads
 * and filters files.json, with retries. SyncAsync then walks the entries in order, hashing each
 * local file and downloading only files that are missing or whose hash differs. Each download goes
 * into a .part file that is verified before it replaces the original. Progress is counted in bytes
 * across the whole list, and an optional SyncPauseGate can hold the work between files and between
 * download chunks. The first failing file stops the sync with an exception; files already replaced
 * stay in place.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralnodor.Launcher.Config;

namespace Ralnodor.Launcher.Services;

/// <summary>
/// One manifest row: the path relative to the client directory, the expected byte size and the
/// expected hash, which is compared case-insensitively.
/// </summary>
public sealed class PatchFileEntry
{
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";
}

public sealed class PatchProgress
{
    public string Status { get; init; } = "";
    public string? CurrentFile { get; init; }
    public double OverallPercent { get; init; }
    public double FilePercent { get; init; }
}

public sealed class PatchSyncService
{
    private static readonly HttpClient Http = CreateClient();

    private const int ManifestMaxAttempts = 3;
    private static readonly TimeSpan ManifestAttemptTimeout = TimeSpan.FromSeconds(25);

    private static HttpClient CreateClient()
    {
        // Keep-alive across many small files; pooled connections are recycled periodically.
        var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            EnableMultipleHttp2Connections = false,
        })
        {
            // A whole file download runs as one request, so this limit caps the longest single
            // transfer. The manifest gets its shorter limit from a linked token instead.
            Timeout = TimeSpan.FromMinutes(60),
        };
        http.DefaultRequestVersion = HttpVersion.Version11;
        http.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Ralnodor-Launcher/" + AppConfig.LauncherVersion);
        // no-cache asks caches along the way to revalidate, so an updated files.json or patch file
        // is not served stale.
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        http.DefaultRequestHeaders.ConnectionClose = false;
        return http;
    }

    public async Task<IReadOnlyList<PatchFileEntry>> LoadManifestAsync(CancellationToken ct = default)
    {
        Exception? last = null;
        for (var attempt = 1; attempt <= ManifestMaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(ManifestAttemptTimeout);
            try
            {
                var json = await Http.GetStringAsync(AppConfig.PatchlistUrl, attemptCts.Token).ConfigureAwait(false);
                // Neither this exception nor a JsonException from bad JSON matches the catch
                // filters below, so either one ends the load without a retry.
                var files = JsonSerializer.Deserialize<List<PatchFileEntry>>(json)
                            ?? throw new InvalidOperationException("Invalid files.json");
                // Drops entries with no name and entries whose file name is in
                // AppConfig.SkipPatchFiles, matching the cleanup at the start of SyncAsync.
                return files
                    .Where(f => !string.IsNullOrWhiteSpace(f.FileName))
                    .Where(f => !AppConfig.SkipPatchFiles.Contains(Path.GetFileName(f.FileName)))
                    .ToList();
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                last = new TimeoutException("files.json timeout");
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException)
            {
                last = ex;
            }

            if (attempt < ManifestMaxAttempts)
            {
                // The wait grows with each attempt: 1 s after the first failure, 2 s after the
                // second, and none after the third.
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct).ConfigureAwait(false);
            }
        }

        throw last ?? new TimeoutException("files.json failed");
    }

    public async Task SyncAsync(
        string clientDir,
        IReadOnlyList<PatchFileEntry> files,
        IProgress<PatchProgress>? progress,
        CancellationToken ct = default,
        SyncPauseGate? pause = null)
    {
        Directory.CreateDirectory(clientDir);
        RemoveLegacyAutopatcherLeftovers(clientDir);

        // Negative sizes count as zero. An empty list, or one whose sizes are all zero, sets the
        // total to 1 so the percentage divisions never divide by zero.
        long totalBytes = files.Sum(f => Math.Max(0, f.Size));
        if (totalBytes <= 0)
        {
            totalBytes = 1;
        }

        long doneBytes = 0;

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            if (pause is not null)
            {
                await pause.WaitIfPausedAsync(ct).ConfigureAwait(false);
            }

            // Each path is checked before anything is written to disk; a rejected name aborts the
            // whole sync instead of skipping that entry.
            if (!SafePath.TryResolveUnderRoot(clientDir, file.FileName, out var localPath, out var pathError))
            {
                throw new InvalidOperationException($"Rejected patch path: {pathError}");
            }

            var directory = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Overall percent is done bytes over total manifest bytes; 250 of 1000 gives 25.
            progress?.Report(new PatchProgress
            {
                Status = "Verificare " + file.FileName,
                CurrentFile = file.FileName,
                OverallPercent = 100.0 * doneBytes / totalBytes,
                FilePercent = 0,
            });

            var needsDownload = true;
            if (File.Exists(localPath))
            {
                // A local file that cannot be read or hashed is treated as outdated and downloaded
                // again.
                try
                {
                    var localHash = await HashUtil.Sha256FileAsync(localPath, ct).ConfigureAwait(false);
                    if (string.Equals(localHash, file.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        needsDownload = false;
                    }
                }
                catch
                {
                    needsDownload = true;
                }
            }

            if (!needsDownload)
            {
                doneBytes += file.Size;
                progress?.Report(new PatchProgress
                {
                    Status = "OK " + file.FileName,
                    CurrentFile = file.FileName,
                    OverallPercent = 100.0 * doneBytes / totalBytes,
                    FilePercent = 100,
                });
                continue;
            }

            // The .part file sits beside the target, so the final Move stays on the same volume
            // and a half-written download never carries the real file's name.
            var url = ToRemoteUrl(file.FileName);
            var tmp = localPath + ".part";

            try
            {
                await DownloadToFileAsync(url, tmp, file.FileName, file.Size, doneBytes, totalBytes, progress, ct, pause)
                    .ConfigureAwait(false);

                var remoteHash = await HashUtil.Sha256FileAsync(tmp, ct).ConfigureAwait(false);
                // Checking the temporary copy before touching the original leaves the old file
                // intact when the download is corrupt.
                if (!string.Equals(remoteHash, file.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Hash mismatch: " + file.FileName);
                }

                // File.Move without overwrite throws if the target exists, so the old file is
                // deleted first.
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }

                File.Move(tmp, localPath);
                doneBytes += file.Size;
                progress?.Report(new PatchProgress
                {
                    Status = "Descărcat " + file.FileName,
                    CurrentFile = file.FileName,
                    OverallPercent = 100.0 * doneBytes / totalBytes,
                    FilePercent = 100,
                });
            }
            finally
            {
                // Runs on success, failure and cancellation. After a successful Move the .part
                // file no longer exists, so this clears only what a failed download left behind.
                if (File.Exists(tmp))
                {
                    try
                    {
                        File.Delete(tmp);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }
            }
        }

        progress?.Report(new PatchProgress
        {
            Status = "Actualizare completă",
            OverallPercent = 100,
            FilePercent = 100,
        });
    }

    /// <summary>
    /// Removes the launcher's own files (AppConfig.SkipPatchFiles) from the client directory.
    /// </summary>
    private static void RemoveLegacyAutopatcherLeftovers(string clientDir)
    {
        // Deleting the skipped names up front means files the manifest filter hides do not linger
        // in the client directory; each failed delete is ignored.
        foreach (var name in AppConfig.SkipPatchFiles)
        {
            try
            {
                var path = Path.Combine(clientDir, name);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                /* ignore */
            }
        }
    }

    internal static string ToRemoteUrl(string fileName)
    {
        // Backslashes become URL separators, and a name ending in one of
        // AppConfig.RemoteBinSuffixExtensions gets .bin appended. For example, data\x.ext becomes
        // data/x.ext.bin if .ext were listed.
        var name = fileName.Replace('\\', '/');
        foreach (var ext in AppConfig.RemoteBinSuffixExtensions)
        {
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                name += ".bin";
                break;
            }
        }

        return AppConfig.PatchlistFolder.TrimEnd('/') + "/" + name;
    }

    private static async Task DownloadToFileAsync(
        string url,
        string destPath,
        string displayName,
        long expectedSize,
        long doneBefore,
        long totalBytes,
        IProgress<PatchProgress>? progress,
        CancellationToken ct,
        SyncPauseGate? pause = null)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the body streams to disk
        // instead of being buffered in memory.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Download failed {(int)response.StatusCode}: {displayName}");
        }

        var remoteLen = response.Content.Headers.ContentLength ?? expectedSize;
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = File.Create(destPath);

        var buffer = new byte[256 * 1024];
        long got = 0;
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            // A pause here keeps the connection open mid-file; the chunk already read is written
            // after resuming.
            if (pause is not null)
            {
                await pause.WaitIfPausedAsync(ct).ConfigureAwait(false);
            }

            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            got += read;

            var filePercent = remoteLen > 0 ? 100.0 * got / remoteLen : 0;
            // This file's share is capped at its manifest size and the total at 99.9, so overall
            // progress stays below 100 during downloads. For example, 400 of 800 bytes with 1,000
            // of 4,000 already done gives 35.
            var overall = 100.0 * (doneBefore + Math.Min(got, expectedSize)) / totalBytes;
            progress?.Report(new PatchProgress
            {
                Status = "Descărcare " + displayName,
                CurrentFile = displayName,
                OverallPercent = Math.Min(99.9, overall),
                FilePercent = filePercent,
            });
        }
    }
}
