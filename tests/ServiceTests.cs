/*
 * Covers the services that need no server: ClientBootstrap's locale file and config start, and
 * GameProcessLauncher starting, counting and closing processes. It also covers SafePath's root
 * check, UrlAllowlist's host rules and UserFacingError's mapping of exceptions to localized
 * sentences. The process tests start real programs in temporary folders, and the sleep-based one
 * needs a Unix sleep binary.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ralnodor.Launcher.Config;
using Ralnodor.Launcher.Services;
using Xunit;

namespace Ralnodor.Launcher.Tests;

public class ClientBootstrapTests
{
    [Fact]
    public void EnsureLocalFiles_writes_the_default_locale_only_when_missing_or_blank()
    {
        using var tmp = new TempDir();
        var cfg = Path.Combine(tmp.Path, "locale.cfg");

        // The first call writes ro and a newline; Trim drops the newline.
        ClientBootstrap.EnsureLocalFiles(tmp.Path);
        Assert.Equal("ro", File.ReadAllText(cfg).Trim());

        // Whitespace alone counts as blank and is replaced, while a real value such as de is then
        // kept unchanged.
        File.WriteAllText(cfg, "  \n");
        ClientBootstrap.EnsureLocalFiles(tmp.Path);
        Assert.Equal("ro", File.ReadAllText(cfg).Trim());

        File.WriteAllText(cfg, "de");
        ClientBootstrap.EnsureLocalFiles(tmp.Path);
        Assert.Equal("de", File.ReadAllText(cfg));
    }

    [Fact]
    public void LaunchConfig_starts_the_config_tool_in_the_client_folder()
    {
        using var tmp = new TempDir();
        // Without the config binary, the FileNotFoundException from StartGame passes straight
        // through.
        Assert.Throws<FileNotFoundException>(() => ClientBootstrap.LaunchConfig(tmp.Path));

        TempDir.WriteCwdScript(tmp.Path, AppConfig.ConfigBinaryName);
        ClientBootstrap.LaunchConfig(tmp.Path);
        // The expected text is the client folder, which is the working directory StartGame gives
        // the process.
        Assert.Equal(tmp.Path, TempDir.WaitForText(Path.Combine(tmp.Path, "started-in.txt")));
    }
}

public class GameProcessLauncherTests
{
    [Fact]
    public void StartGame_runs_the_binary_in_the_client_folder()
    {
        using var tmp = new TempDir();
        Assert.Throws<FileNotFoundException>(() => GameProcessLauncher.StartGame(tmp.Path, AppConfig.GameBinaryName));

        TempDir.WriteCwdScript(tmp.Path, AppConfig.GameBinaryName);
        GameProcessLauncher.StartGame(tmp.Path, AppConfig.GameBinaryName);
        Assert.Equal(tmp.Path, TempDir.WaitForText(Path.Combine(tmp.Path, "started-in.txt")));
    }

    [Fact]
    public void Counts_and_closes_only_the_clients_inside_the_client_folder()
    {
        using var tmp = new TempDir();
        var game = tmp.Sub("game");
        // game2 shares game's name as a prefix but is another folder.
        var inside = StartSleep(game);
        // FromClientDir ends its root with a separator, so a client under game2 never counts for
        // game.
        var outside = StartSleep(tmp.Sub("game2"));
        try
        {
            Assert.Equal(1, GameProcessLauncher.CountFromClientDir(game));
            // sleep has no window to close, so it ends through the kill after the 300 ms wait; 1
            // is the number of processes that ended.
            Assert.Equal(1, GameProcessLauncher.CloseAllFromClientDir(game, 300));
            Assert.True(inside.HasExited);
            Assert.Equal(0, GameProcessLauncher.CountFromClientDir(game));
            // With nothing left inside game, closing finds no process and returns 0, while the
            // process under game2 keeps running.
            Assert.Equal(0, GameProcessLauncher.CloseAllFromClientDir(game, 300));
            Assert.False(outside.HasExited);
        }
        finally
        {
            inside.Kill();
            outside.Kill();
        }
    }

    private static Process StartSleep(string dir)
    {
        // Copying sleep into dir gives the process an executable path inside that folder, which is
        // what FromClientDir matches on.
        var exe = Path.Combine(dir, "client");
        File.Copy(File.Exists("/bin/sleep") ? "/bin/sleep" : "/usr/bin/sleep", exe);
        // 60 seconds outlasts the test; the finally kills both processes.
        return Process.Start(exe, "60");
    }
}

public class SafePathTests
{
    [Fact]
    public void Resolves_patch_names_under_the_client_folder()
    {
        using var tmp = new TempDir();
        // Backslash separators in patch names resolve to this platform's separator under the root.
        Assert.True(SafePath.TryResolveUnderRoot(tmp.Path, "pack\\root.selrelia", out var full, out _));
        Assert.Equal(Path.Combine(tmp.Path, "pack", "root.selrelia"), full);
    }

    /// <summary>
    /// The cases are blank, absolute, drive-relative, and a climb two levels up from one folder;
    /// each must fail with no path and a non-empty error.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("/etc/passwd")]
    [InlineData("C:x.dll")]
    [InlineData("pack\\..\\..\\x.dll")]
    public void Rejects_names_that_could_leave_the_client_folder(string name)
    {
        Assert.False(SafePath.TryResolveUnderRoot("/tmp/client", name, out var full, out var error));
        Assert.Null(full);
        Assert.NotEmpty(error);
    }
}

public class UrlAllowlistTests
{
    /// <summary>
    /// The columns are url, patchHostOnly and the expected answer. Plain http, a lookalike host, a
    /// host that only begins with the site's name and a missing scheme are all refused, and
    /// patchHostOnly admits only the patch host.
    /// </summary>
    [Theory]
    [InlineData("https://ralnodor.example/ro/", false, true)]
    [InlineData("https://itemshop.ralnodor.example/", false, true)]
    [InlineData("http://ralnodor.example/", false, false)]
    [InlineData("https://notralnodor.example/", false, false)]
    [InlineData("https://ralnodor.example.evil.test/", false, false)]
    [InlineData("ralnodor.example/ro/", false, false)]
    [InlineData("https://patch.ralnodor.example/x.exe", true, true)]
    [InlineData("https://ralnodor.example/x.exe", true, false)]
    public void Allows_only_https_links_to_the_sites_hosts(string url, bool patchHostOnly, bool allowed)
    {
        Assert.Equal(allowed, UrlAllowlist.IsAllowed(url, patchHostOnly));
    }

    [Fact]
    public void The_launchers_own_links_pass_in_every_language()
    {
        var loc = new LocalizationService();
        foreach (var code in LocalizationService.LanguageOrder)
        {
            loc.SetLanguage(code);
            Assert.True(UrlAllowlist.IsAllowed(loc.HomeUrl()), loc.HomeUrl());
            Assert.True(UrlAllowlist.IsAllowed(loc.RegisterUrl()), loc.RegisterUrl());
            Assert.True(UrlAllowlist.IsAllowed(loc.DownloadUrl()), loc.DownloadUrl());
        }

        Assert.True(UrlAllowlist.IsAllowed(AppConfig.ForumUrl));
        Assert.True(UrlAllowlist.IsAllowed(AppConfig.ItemshopUrl));
        Assert.True(UrlAllowlist.IsAllowed(AppConfig.LauncherManifestUrl, patchHostOnly: true));
    }
}

public class UserFacingErrorTests
{
    private readonly LocalizationService _loc = new();

    /// <summary>
    /// xUnit makes a new instance per test, and English is set each time because a chosen language
    /// outlives its instance.
    /// </summary>
    public UserFacingErrorTests() => _loc.SetLanguage("en");

    /// <summary>
    /// Compares with the key's own English text, then checks that the key itself is absent, so a
    /// key missing from the resources, which T returns unchanged, fails.
    /// </summary>
    private void Reads(string key, Exception ex, CancellationToken? token = null, params object[] args)
    {
        var sentence = UserFacingError.Format(ex, _loc, token);
        Assert.Equal(_loc.T(key, args), sentence);
        Assert.DoesNotContain(key, sentence);
    }

    [Fact]
    public void Cancellation_and_timeouts()
    {
        // Cancellation is reported as such only with a cancelled token; a TaskCanceledException
        // without one, as HttpClient raises on timeout, reads as a timeout.
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        Reads("err_cancelled", new OperationCanceledException(), cts.Token);
        Reads("err_net_timeout", new TaskCanceledException());
        Reads("err_net_timeout", new TimeoutException("files.json timeout"));
    }

    [Fact]
    public void Network_failures_from_the_exception_chain()
    {
        Reads("err_net_http", new HttpRequestException("x", null, HttpStatusCode.NotFound), null, 404);
        // The socket error inside the exception chain picks the key, even when it sits under an
        // AggregateException and an IOException.
        Reads("err_net_dns", new HttpRequestException("x", new SocketException((int)SocketError.HostNotFound)));
        Reads("err_net_refused",
            new AggregateException(new IOException("x", new SocketException((int)SocketError.ConnectionRefused))));
        // With no socket error, the message text decides: SSL wording gives err_net_ssl, and a
        // refused connection named only in the text reads as unreachable.
        Reads("err_net_ssl", new HttpRequestException("The SSL connection could not be established."));
        Reads("err_net_unreachable", new IOException("Unable to read data: Connection refused"));
    }

    [Fact]
    public void The_launchers_own_messages()
    {
        // The launcher's own messages are matched by their opening words, and the status after
        // Download failed or HTTP becomes the argument.
        Reads("err_hash_mismatch", new InvalidOperationException("Hash mismatch: pack/root.selrelia"));
        Reads("err_download_failed", new InvalidOperationException("Download failed 503: a.dll"), null, "503");
        Reads("err_net_http", new InvalidOperationException("Launch token HTTP 401"), null, "401");
        Reads("err_launch_token", new InvalidOperationException("Launch token missing"));
        Reads("err_patch_list", new InvalidOperationException("Invalid files.json"));
        Reads("err_net_generic", new Exception("An error occurred while sending the request."));
        Reads("err_net_generic", new Exception(""));

        // A rejected patch path is expected back word for word rather than mapped to a key.
        var own = new InvalidOperationException("Rejected patch path: unsafe path: ../x");
        Assert.Equal(own.Message, UserFacingError.Format(own, _loc));
    }
}
