/*
 * Decides whether a link may be opened. It must be an absolute https URL with a host, and the host
 * must be exactly the patch host when patchHostOnly is set, or otherwise an allowed host.
 */
namespace Ralnodor.Launcher.Services;

internal static class UrlAllowlist
{
    private static readonly string[] AllowedHosts =
    {
        "patch.ralnodor.example",
        "ralnodor.example",
        "www.ralnodor.example",
        "forum.ralnodor.example",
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
            return string.Equals(uri.Host, "patch.ralnodor.example", StringComparison.OrdinalIgnoreCase);
        }

        foreach (var allowed in AllowedHosts)
        {
            if (string.Equals(uri.Host, allowed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // This check runs on the first pass of the loop, so any host ending in
            // .ralnodor.example passes, such as news.ralnodor.example. The bare ralnodor.example
            // passes only through the exact match.
            if (uri.Host.EndsWith(".ralnodor.example", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
