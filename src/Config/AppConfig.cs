/*
 * Holds the launcher's fixed settings in one static class: server addresses for the patch list,
 * news, launch token and web pages, the names of the game and config executables, and the user
 * folders the launcher works in. The folder properties are rebuilt from the user's profile paths
 * on every read and are not created here.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ralnodor.Launcher.Config;

public static class AppConfig
{
    public const string LauncherVersion = "2.0.25";
    public const string ServerName = "Ralnodor";
    public const string PatchlistUrl = "https://patch.ralnodor.example/files.json";
    public const string PatchlistFolder = "https://patch.ralnodor.example/files/";
    public const string NewsUrl = "https://ralnodor.example/api/launcher/news.json";
    public const string ClientAppVersion = "1.1.0";
    public const string LaunchTokenUrl = "https://ralnodor.example/api/client/launch-token";
    public const string PatcherApiKey = "YOUR_PATCHER_API_KEY";
    public const string LaunchTokenFileName = "launch.token";
    public const string GameBinaryName = "_Play-Now.exe";
    public const string ConfigBinaryName = "config.exe";
    public const string WebsiteUrl = "https://ralnodor.example/ro/";
    public const string RegisterUrl = "https://ralnodor.example/ro/utilizatori/inregistrare";
    public const string ForumUrl = "https://forum.ralnodor.example/";
    public const string ItemshopUrl = "https://itemshop.ralnodor.example/";
    public const string LauncherManifestUrl = "https://patch.ralnodor.example/launcher.json";
    public static readonly string[] RemoteBinSuffixExtensions = { ".dll", ".pdb" };

    /// <summary>
    /// Compared case-insensitively, so these names match in any casing.
    /// </summary>
    public static readonly HashSet<string> SkipPatchFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Autopatcher-Ralnodor.exe",
        "Autopatcher-Ralnodor.exe.new",
        "Autopatcher-Ralnodor.exe.old",
    };

    /// <summary>
    /// Per-user, non-roaming root: the LocalApplicationData folder plus ServerName, computed again
    /// on every access.
    /// </summary>
    public static string LocalAppRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ServerName);

    /// <summary>
    /// The client folder sits inside LocalAppRoot, so both always move together.
    /// </summary>
    public static string ClientDir => Path.Combine(LocalAppRoot, "Client");

    /// <summary>
    /// The same ServerName folder under the roaming ApplicationData folder, kept apart from
    /// LocalAppRoot.
    /// </summary>
    public static string RoamingRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ServerName);
}
