/*
 * Maps a manifest file name to a full path inside the client directory and refuses anything that
 * could land outside it. The checks run cheapest first: empty names, a leading slash or any colon,
 * dot segments, and rooted forms. A final prefix test of the resolved full path against the root
 * catches whatever the text checks miss.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Ralnodor.Launcher.Services;

internal static class SafePath
{
    /// <summary>Resolve a patch-relative path under rootDir; rejects traversal and absolute paths.</summary>
    public static bool TryResolveUnderRoot(
        string rootDir,
        string relativeName,
        [NotNullWhen(true)] out string? fullPath,
        [NotNullWhen(false)] out string? error)
    {
        fullPath = null;
        error = null;

        if (string.IsNullOrWhiteSpace(relativeName))
        {
            error = "empty path";
            return false;
        }

        var normalized = relativeName.Replace('\\', '/').Trim();
        if (normalized.StartsWith("/", StringComparison.Ordinal)
            || normalized.Contains(':', StringComparison.Ordinal))
        {
            error = "unsafe path: " + relativeName;
            return false;
        }

        foreach (var segment in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment is "." or "..")
            {
                error = "unsafe path: " + relativeName;
                return false;
            }
        }

        if (Path.IsPathRooted(relativeName.Replace('/', Path.DirectorySeparatorChar)))
        {
            error = "absolute path: " + relativeName;
            return false;
        }

        var root = Path.GetFullPath(rootDir);
        // The trailing separator makes the prefix test exact; without it, the root C:\game would
        // also accept C:\game2\x.
        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }

        var combined = Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        // Compared case-insensitively, as Windows paths are.
        if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            error = "path escapes client dir: " + relativeName;
            return false;
        }

        fullPath = combined;
        return true;
    }
}
