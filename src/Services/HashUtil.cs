/*
 * Hashes files for the patch sync and the launcher self-update. The file is streamed, so large
 * client files are never held in memory, and the hash comes back as lower-case hex, which callers
 * compare case-insensitively with the server's value.
 */
using System.IO;
using System.Security.Cryptography;

namespace Ralnodor.Launcher.Services;

internal static class HashUtil
{
    /// <summary>SHA-256 of the file at path as lower-case hex.</summary>
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }
}
