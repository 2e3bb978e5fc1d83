// Runs the server-facing services against the stand-in server (stubs/server.py) that tests/run.sh
// starts over the folder named by RALNODOR_STUB_ROOT; each test lays out that folder anew.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralnodor.Launcher.Config;
using Ralnodor.Launcher.Services;
using Xunit;

namespace Ralnodor.Launcher.Tests;

/// <summary>
/// Classes in the same xUnit collection run one after another, which matters because each
/// constructor here wipes the shared Root folder.
/// </summary>
[Collection("stand-in server")]
public class ServerTests : IDisposable
{
    /// <summary>
    /// This is read in the static initializer, so an unset variable makes every test in the class
    /// fail with a TypeInitializationException carrying this message.
    /// </summary>
    private static readonly string Root = Environment.GetEnvironmentVariable("RALNODOR_STUB_ROOT")
        ?? throw new InvalidOperationException("RALNODOR_STUB_ROOT is not set: run tests/run.sh");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own client folder, released
    /// in Dispose.
    /// </summary>
    private readonly TempDir _client = new();

    public ServerTests()
    {
        // Empties Root but keeps the folder itself, so files served by an earlier test cannot
        // answer this one.
        foreach (var entry in new DirectoryInfo(Root).EnumerateFileSystemInfos())
        {
            if (entry is DirectoryInfo dir) dir.Delete(recursive: true);
            else entry.Delete();
        }
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Writes text under Root and creates its folders; for example files/bin/game.dll.bin lands at
    /// Root/files/bin/game.dll.bin.
    /// </summary>
    private static void Serve(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Convert.ToHexString gives upper-case hex while HashUtil gives lower case. The assertions
    /// ignore case, and the self-update compares with OrdinalIgnoreCase, so it accepts these
    /// values.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private string Local(string name) => Path.Combine(_client.Path, name);

    [Fact]
    public async Task The_patch_list_arrives_without_the_launchers_own_files()
    {
        // No files.json is served here, so the expected list comes from the files under files/,
        // with the .bin suffix dropped and the launcher's own exe left out.
        Serve("files/pack/root.selrelia", "root");
        Serve("files/bin/game.dll.bin", "dll");
        Serve("files/Autopatcher-Ralnodor.exe", "launcher");

        var entries = await new PatchSyncService().LoadManifestAsync();

        Assert.Equal(new[] { "bin/game.dll", "pack/root.selrelia" }, entries.Select(e => e.FileName).Order());
        var root = entries.Single(e => e.FileName == "pack/root.selrelia");
        // Size is the UTF-8 byte length of the served text: root is 4 bytes.
        Assert.Equal(4, root.Size);
        Assert.Equal(Sha("root"), root.Hash, ignoreCase: true);
    }

    [Fact]
    public async Task A_patch_list_drops_nameless_entries_and_null_is_refused()
    {
        // An empty name and a launcher leftover in a subfolder are both expected to be dropped,
        // leaving only a.txt.
        Serve("files.json", """[{"fileName": "", "size": 1, "hash": "x"}, {"fileName": "data/Autopatcher-Ralnodor.exe.old"}, {"fileName": "a.txt", "size": 1, "hash": "x"}]""");
        var entries = await new PatchSyncService().LoadManifestAsync();
        Assert.Equal("a.txt", Assert.Single(entries).FileName);

        // A JSON null yields no list, and the expected message is the one UserFacingError maps to
        // err_patch_list.
        Serve("files.json", "null");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new PatchSyncService().LoadManifestAsync());
        Assert.Equal("Invalid files.json", ex.Message);
    }

    [Fact]
    public async Task Sync_downloads_missing_and_changed_files_and_leaves_matching_ones()
    {
        Serve("files/a.txt", "new a");
        Serve("files/b.txt", "same b");
        Serve("files/c.txt", "new c");
        Serve("files/lib/x.dll.bin", "dll bytes");
        File.WriteAllText(Local("b.txt"), "same b");
        File.WriteAllText(Local("c.txt"), "old c");
        // Rewriting b.txt, even with the same bytes, would give it the current write time, so this
        // old timestamp later proves it was left alone.
        var untouched = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Local("b.txt"), untouched);
        var reports = new List<PatchProgress>();

        var service = new PatchSyncService();
        var entries = await service.LoadManifestAsync();
        // SyncProgress records each report before Report returns, so reports[^1] is already the
        // final one when the await ends.
        await service.SyncAsync(_client.Path, entries, new SyncProgress(reports));

        Assert.Equal("new a", File.ReadAllText(Local("a.txt")));
        Assert.Equal("same b", File.ReadAllText(Local("b.txt")));
        Assert.Equal(untouched, File.GetLastWriteTimeUtc(Local("b.txt")));
        Assert.Equal("new c", File.ReadAllText(Local("c.txt")));
        // The served .bin suffix is gone from the local name.
        Assert.Equal("dll bytes", File.ReadAllText(Local("lib/x.dll")));
        Assert.Equal(100, reports[^1].OverallPercent);
        // No .part file may remain anywhere in the client folder after a successful sync.
        Assert.Empty(Directory.GetFiles(_client.Path, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Sync_keeps_the_old_file_on_a_bad_download_and_refuses_escaping_names()
    {
        Serve("files/a.txt", "corrupt");
        File.WriteAllText(Local("a.txt"), "old a");
        var service = new PatchSyncService();

        // The download succeeds but its hash belongs to other text. The old file must survive and
        // no a.txt.part may remain, so a bad download never replaces a good file.
        var wrongHash = new PatchFileEntry { FileName = "a.txt", Size = 7, Hash = Sha("expected") };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SyncAsync(_client.Path, new[] { wrongHash }, null));
        Assert.StartsWith("Hash mismatch", ex.Message);
        Assert.Equal("old a", File.ReadAllText(Local("a.txt")));
        Assert.False(File.Exists(Local("a.txt.part")));

        // gone.txt is not served, so the server's 404 must appear in the message.
        var missing = new PatchFileEntry { FileName = "gone.txt", Size = 1, Hash = "x" };
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SyncAsync(_client.Path, new[] { missing }, null));
        Assert.StartsWith("Download failed 404", ex.Message);

        // ../ resolves outside the client folder, so the entry is refused and nothing appears
        // beside that folder.
        var escaping = new PatchFileEntry { FileName = "../escaped.txt", Size = 1, Hash = "x" };
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SyncAsync(_client.Path, new[] { escaping }, null));
        Assert.StartsWith("Rejected patch path", ex.Message);
        Assert.False(File.Exists(Path.Combine(_client.Path, "..", "escaped.txt")));
    }

    [Fact]
    public async Task A_paused_sync_waits_for_resume()
    {
        Serve("files/a.txt", "a");
        var service = new PatchSyncService();
        var entries = await service.LoadManifestAsync();
        var gate = new SyncPauseGate();
        // Pausing before the sync starts means even the first file must wait.
        gate.Pause();

        var sync = service.SyncAsync(_client.Path, entries, null, default, gate);
        // After 700 ms the sync is still incomplete and no file is written, which shows the gate
        // holds. The 10-second WaitAsync after Resume turns a hang into a failure rather than a
        // stuck run.
        await Task.Delay(700);
        Assert.False(sync.IsCompleted);
        Assert.False(File.Exists(Local("a.txt")));

        gate.Resume();
        await sync.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("a", File.ReadAllText(Local("a.txt")));
    }

    [Fact]
    public async Task News_comes_in_the_asked_language()
    {
        Serve("api/launcher/news.json", """{"articles": [{"id": 1, "title": "Welcome"}]}""");
        // Only de has its own feed; hu has none and is expected to fall back to news.json. The de
        // feed lists no categories yet ends up with the default set.
        Serve("api/launcher/news.de.json", """{"forum_url": "https://forum.ralnodor.example/de/", "articles": [{"id": 2, "category": 1, "title": "Willkommen"}]}""");

        var de = await new NewsService().LoadFeedAsync("de");
        Assert.Equal("Willkommen", Assert.Single(de.Articles).Title);
        Assert.Equal("https://forum.ralnodor.example/de/", de.ForumUrl);
        Assert.Equal(NewsService.DefaultCategories().Count, de.Categories.Count);

        var hu = await new NewsService().LoadFeedAsync("hu");
        Assert.Equal("Welcome", Assert.Single(hu.Articles).Title);
    }

    [Fact]
    public async Task A_failing_feed_gives_the_built_in_feed_with_the_configured_links()
    {
        // A body that is not JSON is expected to give the built-in feed: one article plus the
        // links from AppConfig.
        Serve("api/launcher/news.json", "<html>maintenance</html>");

        var feed = await new NewsService().LoadFeedAsync("en");

        Assert.Equal(AppConfig.RegisterUrl, feed.RegisterUrl);
        Assert.Equal(AppConfig.WebsiteUrl, feed.HomeUrl);
        Assert.Equal(AppConfig.ForumUrl, feed.ForumUrl);
        Assert.Equal(AppConfig.WebsiteUrl, Assert.Single(feed.Articles).Url);
        Assert.Equal(NewsService.DefaultCategories().Count, feed.Categories.Count);
    }

    [Fact]
    public async Task The_issued_launch_token_lands_in_the_client_folder()
    {
        // The test expects Root/launch-tokens.log to hold exactly one JSON line for the issued
        // token, carrying the client_version the launcher sent. The file written must hold exactly
        // that token.
        await new LaunchTokenService().WriteLaunchTokenAsync(_client.Path, CancellationToken.None);

        var issued = JsonDocument.Parse(File.ReadAllLines(Path.Combine(Root, "launch-tokens.log")).Single()).RootElement;
        Assert.Equal(AppConfig.ClientAppVersion, issued.GetProperty("client_version").GetString());
        Assert.Equal(issued.GetProperty("token").GetString(), File.ReadAllText(Local(AppConfig.LaunchTokenFileName)));
    }

    [Fact]
    public async Task A_refused_launch_token_reads_as_the_localized_http_error()
    {
        // A different patcher-api-key on the server makes it refuse the launcher's X-Api-Key with
        // 401, as the expected message shows.
        Serve("patcher-api-key", "another key");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new LaunchTokenService().WriteLaunchTokenAsync(_client.Path, CancellationToken.None));

        Assert.Equal("Launch token HTTP 401", ex.Message);
        var loc = new LocalizationService();
        loc.SetLanguage("en");
        Assert.Equal("The server answered with error 401. Please try again later.", UserFacingError.Format(ex, loc));
        // The status check throws before the folder or file is written, so no token file exists.
        Assert.False(File.Exists(Local(AppConfig.LaunchTokenFileName)));
    }

    /// <summary>
    /// This is the same path LauncherSelfUpdate builds from AppContext.BaseDirectory, so the fake
    /// launcher sits where the swap looks for it.
    /// </summary>
    private static readonly string Launcher = Path.Combine(AppContext.BaseDirectory, "Autopatcher-Ralnodor.exe");

    /// <summary>
    /// Serves launcher.json with the given fields and runs one update; a Progress&lt;string&gt;
    /// with no handler discards the reports.
    /// </summary>
    private static async Task<bool> Update(string version, string url, string hash)
    {
        Serve("launcher.json", JsonSerializer.Serialize(new { version, url, hash }));
        var loc = new LocalizationService();
        return await LauncherSelfUpdate.TryUpdateAsync(new Progress<string>(), CancellationToken.None, loc);
    }

    [Fact]
    public async Task A_newer_verified_launcher_is_swapped_in_and_the_leftover_cleared()
    {
        File.WriteAllText(Launcher, "old launcher");
        Serve("launcher/new.exe", "new launcher");
        try
        {
            // Starting the swapped-in launcher fails on Linux, so only the files are checked.
            await Update("2.0.26", "https://patch.ralnodor.example/launcher/new.exe", Sha("new launcher"));

            // The return value is not asserted. Starting the swapped-in file throws after both
            // moves, and TryUpdateAsync's catch then returns false even though the swap happened.
            Assert.Equal("new launcher", File.ReadAllText(Launcher));
            Assert.Equal("old launcher", File.ReadAllText(Launcher + ".old"));
            Assert.False(File.Exists(Launcher + ".new"));

            // Startup cleanup deletes the .old copy left by the swap.
            LauncherSelfUpdate.CleanupLeftoversOnStartup();
            Assert.False(File.Exists(Launcher + ".old"));
        }
        finally
        {
            // Runs whether or not the swap happened, so no launcher file stays beside the test
            // binaries.
            File.Delete(Launcher);
            File.Delete(Launcher + ".old");
        }
    }

    [Fact]
    public async Task A_launcher_update_that_is_not_newer_off_host_or_unverified_changes_nothing()
    {
        File.WriteAllText(Launcher, "old launcher");
        Serve("launcher/new.exe", "new launcher");
        var url = "https://patch.ralnodor.example/launcher/new.exe";
        try
        {
            // The three cases are not newer, off the patch host, and the right file with a wrong
            // hash; each must return false. Only the third downloads, and the finally deletes its
            // .new, so no file changes.
            Assert.False(await Update(AppConfig.LauncherVersion, url, Sha("new launcher")));
            Assert.False(await Update("2.0.26", "https://ralnodor.example/launcher/new.exe", Sha("new launcher")));
            Assert.False(await Update("2.0.26", url, Sha("other launcher")));

            Assert.Equal("old launcher", File.ReadAllText(Launcher));
            Assert.False(File.Exists(Launcher + ".new"));
            Assert.False(File.Exists(Launcher + ".old"));
        }
        finally
        {
            File.Delete(Launcher);
        }
    }

    /// <summary>Collects reports synchronously, unlike Progress, which posts them later.</summary>
    private sealed class SyncProgress(List<PatchProgress> reports) : IProgress<PatchProgress>
    {
        /// <summary>
        /// The lock keeps reports from concurrent callers from corrupting the list.
        /// </summary>
        public void Report(PatchProgress value)
        {
            lock (reports) reports.Add(value);
        }
    }
}
