/*
 * Checks whether the Visual C++ x64 runtime is present, and if not, lets the launcher either
 * download and run its installer or open the download address in the browser. IsX64Installed is
 * the probe to call before offering either action; the two offer methods are independent and share
 * only OfficialX64Url.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Ralnodor.Launcher.Services;

/// <summary>
/// Detects the Visual C++ 2015-2022 x64 redistributable:
/// VCRUNTIME140.dll / MSVCP140.dll under System32, or the runtime's registry entry.
/// </summary>
public static class VcRedistHelper
{
    public const string OfficialX64Url = "https://aka.ms/vs/17/release/vc_redist.x64.exe";

    public static bool IsX64Installed()
    {
        try
        {
            var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var vcruntime = Path.Combine(sys, "vcruntime140.dll");
            var msvcp = Path.Combine(sys, "msvcp140.dll");
            // Both DLLs must exist; if only one does, the registry is checked next.
            if (File.Exists(vcruntime) && File.Exists(msvcp))
                return true;
        }
        catch
        {
        }

        // Errors from either probe are swallowed, so a probe that fails simply leads to false.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64");
            var installed = key?.GetValue("Installed");
            // The Installed value may come back as a DWORD or a QWORD; only the value 1 counts.
            if (installed is int i && i == 1)
                return true;
            if (installed is long l && l == 1)
                return true;
        }
        catch
        {
        }

        return false;
    }

    /// <summary>Downloads Microsoft's redistributable to Temp and launches setup.</summary>
    public static async Task OfferInstallAsync(CancellationToken ct = default)
    {
        // The file name in Temp is fixed, so a rerun overwrites the earlier download.
        var dest = Path.Combine(Path.GetTempPath(), "Ralnodor-vc_redist.x64.exe");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Ralnodor-Launcher");
        await using (var fs = File.Create(dest))
        await using (var stream = await http.GetStreamAsync(OfficialX64Url, ct))
        {
            // Both streams are disposed before setup starts, so the installer finds a complete,
            // unlocked file. A cancellation or network error throws before anything is launched.
            await stream.CopyToAsync(fs, ct);
        }

        // Shell execution starts the installer as a double-click would; the method returns once it
        // starts and does not wait for setup to finish.
        Process.Start(new ProcessStartInfo
        {
            FileName = dest,
            UseShellExecute = true,
        });
    }

    public static void OpenOfficialPage()
    {
        // With shell execution, the URL opens in the default browser.
        Process.Start(new ProcessStartInfo
        {
            FileName = OfficialX64Url,
            UseShellExecute = true,
        });
    }
}
