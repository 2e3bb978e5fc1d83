/*
 * Prepares the parts of the client folder that the patch list does not deliver and starts the
 * game's config tool. EnsureLocalFiles runs after every sync and before every launch, so a deleted
 * or emptied locale.cfg is written again; a non-blank one is the player's and is kept.
 */
using System.IO;
using Ralnodor.Launcher.Config;

namespace Ralnodor.Launcher.Services;

public static class ClientBootstrap
{
    /// <summary>The launcher's default locale, written into a missing or blank locale.cfg.</summary>
    private const string DefaultLocale = "ro";

    /// <summary>Creates the default locale.cfg when it is missing or blank.</summary>
    public static void EnsureLocalFiles(string clientDir)
    {
        Directory.CreateDirectory(clientDir);
        var localeCfg = Path.Combine(clientDir, "locale.cfg");
        if (!File.Exists(localeCfg) || string.IsNullOrWhiteSpace(File.ReadAllText(localeCfg)))
        {
            File.WriteAllText(localeCfg, DefaultLocale + Environment.NewLine);
        }
    }

    /// <summary>
    /// Starts the config tool from the client folder; FileNotFoundException when it is missing.
    /// </summary>
    public static void LaunchConfig(string clientDir) =>
        GameProcessLauncher.StartGame(clientDir, AppConfig.ConfigBinaryName);
}
