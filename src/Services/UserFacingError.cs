/*
 * Turns any exception from the launcher into one localized sentence through LocalizationService.T.
 * Format first handles cancellation and timeouts on the top-level exception. It then walks the
 * whole inner chain through Flatten and returns on the first socket code, HTTP status,
 * WebException status or network-like message it recognizes. If nothing matches, it reads the
 * top-level message: fixed launcher phrases and captured status codes, then network wording. Last,
 * it returns either the text itself or a generic network message when the text still looks like
 * raw framework output. All text matching is case-insensitive and the first hit wins, so the order
 * of checks decides the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ralnodor.Launcher.Services;

/// <summary>
/// Maps low-level .NET network failures (sockets, DNS, TLS, timeouts) into
/// friendly localized launcher messages.
///
/// .NET surfaces errors as nested exceptions with fixed English text,
/// which must not reach end users. This class inspects the
/// exception chain (SocketError, WebExceptionStatus, HttpRequestException)
/// and falls back to message heuristics.
/// </summary>
public static class UserFacingError
{
    /// <summary>Converts any exception flowing through the launcher into a safe, localized sentence.</summary>
    public static string Format(Exception ex, LocalizationService loc, CancellationToken? cancelToken = null)
    {
        // A cancellation the caller asked for is reported as such. The token is consulted only for
        // a top-level OperationCanceledException, never for one nested inside.
        if (ex is OperationCanceledException && cancelToken is { IsCancellationRequested: true })
            return loc.T("err_cancelled");

        // Any other cancellation counts as a timeout, which covers HttpClient timeouts because
        // TaskCanceledException derives from OperationCanceledException.
        if (ex is OperationCanceledException || ex is TimeoutException)
            return loc.T("err_net_timeout");

        // The exception itself is checked before its inner exceptions, so an outer match hides
        // anything deeper.
        foreach (var inner in Flatten(ex))
        {
            if (inner is SocketException socket)
            {
                var mapped = FromSocket(socket.SocketErrorCode, loc);
                // Unlisted socket codes give null, and the search goes on.
                if (mapped != null) return mapped;
            }

            if (inner is HttpRequestException httpReq)
            {
                // A known status beats every later check; for example, a 404 response gives
                // err_net_http with the number 404.
                if (httpReq.StatusCode is { } statusProp)
                    return loc.T("err_net_http", (int)statusProp);

                if (httpReq.InnerException is SocketException innerSocket)
                {
                    var mapped = FromSocket(innerSocket.SocketErrorCode, loc);
                    if (mapped != null) return mapped;
                }

                // With no status and no mapped socket code, the message text is scanned for
                // network wording.
                var fromMsg = FromNetworkMessage(httpReq.Message, loc);
                if (fromMsg != null) return fromMsg;
            }

            // Statuses not listed here fall through to the remaining checks and the next inner
            // exception.
            if (inner is WebException web)
            {
                if (web.Status == WebExceptionStatus.Timeout)
                    return loc.T("err_net_timeout");
                if (web.Status == WebExceptionStatus.NameResolutionFailure)
                    return loc.T("err_net_dns");
                if (web.Status is WebExceptionStatus.ConnectFailure
                    or WebExceptionStatus.ReceiveFailure
                    or WebExceptionStatus.SendFailure)
                    return loc.T("err_net_unreachable");
                if (web.Status == WebExceptionStatus.TrustFailure
                    || web.Status == WebExceptionStatus.SecureChannelFailure)
                    return loc.T("err_net_ssl");
            }

            // IO errors are mapped only when their text reads like a network problem.
            if (inner is IOException io)
            {
                var fromMsg = FromNetworkMessage(io.Message, loc);
                if (fromMsg != null) return fromMsg;
            }
        }

        // Past the loop only the top-level message is used, and a null message is treated as
        // empty.
        var text = ex.Message ?? "";

        if (text.Contains("Hash mismatch", StringComparison.OrdinalIgnoreCase))
            return loc.T("err_hash_mismatch");

        // For example, "Download failed 503" gives err_download_failed with "503"; exactly three
        // digits must follow a single space.
        var httpMatch = HttpCodeInMessage.Match(text);
        if (httpMatch.Success)
            return loc.T("err_download_failed", httpMatch.Groups[1].Value);

        // Unlike the status-property path, the code is passed as the captured string rather than
        // as an int.
        var tokenHttpMatch = LaunchTokenHttp.Match(text);
        if (tokenHttpMatch.Success)
            return loc.T("err_net_http", tokenHttpMatch.Groups[1].Value);

        // For patch-list and launch-token failures, network wording in the text wins over the
        // specific message. Inside this block one of the returns always fires, so later steps see
        // text with neither phrase.
        if (text.Contains("Invalid files.json", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Launch token", StringComparison.OrdinalIgnoreCase))
        {
            var fromMsg = FromNetworkMessage(text, loc);
            if (fromMsg != null) return fromMsg;
            if (text.Contains("Invalid files.json", StringComparison.OrdinalIgnoreCase))
                return loc.T("err_patch_list");
            if (text.Contains("Launch token", StringComparison.OrdinalIgnoreCase))
                return loc.T("err_launch_token");
        }

        var networkFallback = FromNetworkMessage(text, loc);
        if (networkFallback != null) return networkFallback;

        // Text the launcher wrote itself is shown as is; only blank text or text that looks like
        // framework output is replaced by the generic message.
        if (!LooksLikeRawFrameworkError(text))
            return text;

        return loc.T("err_net_generic");
    }

    /// <summary>
    /// Sorts socket codes into timeout, DNS, unreachable and refused; any other code returns null
    /// so the caller keeps looking.
    /// </summary>
    private static string? FromSocket(SocketError code, LocalizationService loc) => code switch
    {
        SocketError.TimedOut => loc.T("err_net_timeout"),
        SocketError.HostNotFound => loc.T("err_net_dns"),
        SocketError.NoData => loc.T("err_net_dns"),
        SocketError.TryAgain => loc.T("err_net_dns"),
        SocketError.NetworkUnreachable => loc.T("err_net_unreachable"),
        SocketError.HostUnreachable => loc.T("err_net_unreachable"),
        SocketError.NetworkDown => loc.T("err_net_unreachable"),
        SocketError.ConnectionRefused => loc.T("err_net_refused"),
        SocketError.ConnectionReset => loc.T("err_net_refused"),
        SocketError.Shutdown => loc.T("err_net_unreachable"),
        SocketError.NotConnected => loc.T("err_net_unreachable"),
        _ => null,
    };

    /// <summary>
    /// Keyword heuristics over one message, where group order matters. For example, "A connection
    /// attempt failed ... did not properly respond" hits the timeout group first. Returns null for
    /// blank or unrecognized text.
    /// </summary>
    private static string? FromNetworkMessage(string? text, LocalizationService loc)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (ContainsAny(text, "did not properly respond", "failed to respond", "timed out",
            "timeout", "A connection attempt failed"))
            return loc.T("err_net_timeout");

        if (ContainsAny(text, "No such host", "Name or service not known",
            "nodename nor servname", "getaddrinfo", "could not be resolved",
            "host not found"))
            return loc.T("err_net_dns");

        // Here a refused connection is reported as unreachable, while the socket path reports it
        // with err_net_refused.
        if (ContainsAny(text, "Network is unreachable", "No route to host",
            "actively refused", "Connection refused", "Unable to connect",
            "connection was closed", "forcibly closed"))
            return loc.T("err_net_unreachable");

        if (ContainsAny(text, "SSL", "TLS", "certificate", "trust relationship",
            "secure channel"))
            return loc.T("err_net_ssl");

        // A message naming the launcher's own hosts gets the generic text only when it also
        // contains a failure word.
        if (ContainsAny(text, "patch.ralnodor.example", "ralnodor.example")
            && ContainsAny(text, "connect", "respond", "failed", "error"))
            return loc.T("err_net_generic");

        return null;
    }

    private static bool LooksLikeRawFrameworkError(string? text)
    {
        // Blank text counts as raw, so the user never sees an empty message.
        if (string.IsNullOrWhiteSpace(text)) return true;
        return ContainsAny(text,
            "Exception",
            "at System.",
            "HRESULT",
            "SocketException",
            "HttpRequestException",
            "(patch.ralnodor.example",
            "(ralnodor.example",
            "A connection attempt failed",
            "An error occurred while sending");
    }

    /// <summary>
    /// Ordinal, case-insensitive substring test that returns true on the first hit and false when
    /// no needle matches.
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] needles)
    {
        foreach (var n in needles)
        {
            if (haystack.Contains(n, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Depth-first walk with an explicit stack that yields each exception before its children. An
    /// AggregateException adds all its InnerExceptions, and any other exception adds its single
    /// InnerException. Children are pushed in order, so an aggregate of [A, B] yields the
    /// aggregate, then B and B's inners, then A.
    /// </summary>
    private static IEnumerable<Exception> Flatten(Exception ex)
    {
        var stack = new Stack<Exception>();
        stack.Push(ex);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            yield return cur;
            if (cur is AggregateException agg)
            {
                foreach (var child in agg.InnerExceptions)
                    stack.Push(child);
            }
            else if (cur.InnerException != null)
            {
                stack.Push(cur.InnerException);
            }
        }
    }

    private static readonly Regex HttpCodeInMessage = new(@"Download failed (\d{3})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex LaunchTokenHttp = new(@"Launch token HTTP (\d{3})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
