/*
 * Decides whether a link may be opened. It must be an absolute https URL with a host, and the host
 * must be exactly the patch host when patchHostOnly is set, or otherwise an allowed host.
 */
namespace Ralnodor.Launcher.Services;

internal static class UrlAllowlist
{
    private static readonly string[] AllowedHosts =
    {
        "patch.ralnodor.eu",
        "ralnodor.eu",
        "www.ralnodor.eu",
        "forum.ralnodor.eu",
    };

    public static bool IsAllowed(string? url, bool patchHostOnly = false)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        if (patchHostOnly)
        {
            return string.Equals(uri.Host, "patch.ralnodor.eu", StringComparison.OrdinalIgnoreCase);
        }

        foreach (var allowed in AllowedHosts)
        {
            if (string.Equals(uri.Host, allowed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // This check runs on the first pass of the loop, so any host ending in .ralnodor.eu
            // passes, such as news.ralnodor.eu. The bare ralnodor.eu passes only through the exact
            // match.
            if (uri.Host.EndsWith(".ralnodor.eu", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
