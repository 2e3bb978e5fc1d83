/*
 * Starts the game and finds the running game clients. A client is any process whose executable
 * lies inside the client folder; processes whose executable can't be read (other users, elevated
 * or already exited) are skipped. Closing asks every client to close its main window first, then
 * waits for all of them together and kills those still running when the time is up.
 */
using System.Diagnostics;
using System.IO;

namespace Ralnodor.Launcher.Services;

public static class GameProcessLauncher
{
    /// <summary>How many running processes have their executable inside clientDir.</summary>
    public static int CountFromClientDir(string clientDir)
    {
        var clients = FromClientDir(clientDir);
        foreach (var p in clients)
        {
            p.Dispose();
        }

        return clients.Count;
    }

    /// <summary>
    /// Starts exeName with the client folder as working directory; FileNotFoundException when it
    /// is missing.
    /// </summary>
    public static void StartGame(string clientDir, string exeName)
    {
        var exe = Path.Combine(clientDir, exeName);
        if (!File.Exists(exe))
        {
            throw new FileNotFoundException("Missing " + exeName, exe);
        }

        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = clientDir })?.Dispose();
    }

    /// <summary>
    /// Closes every client: main window first, a kill after timeoutMs. Returns how many ended.
    /// </summary>
    public static int CloseAllFromClientDir(string clientDir, int timeoutMs)
    {
        var clients = FromClientDir(clientDir);
        foreach (var p in clients)
        {
            try
            {
                p.CloseMainWindow();
            }
            catch
            {
                /* ignore */
            }
        }

        var deadline = Stopwatch.StartNew();
        var ended = 0;
        foreach (var p in clients)
        {
            using (p)
            {
                try
                {
                    var left = (int)Math.Max(0, timeoutMs - deadline.ElapsedMilliseconds);
                    if (!p.WaitForExit(left))
                    {
                        p.Kill();
                        p.WaitForExit(timeoutMs);
                    }

                    if (p.HasExited)
                    {
                        ended++;
                    }
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        return ended;
    }

    private static List<Process> FromClientDir(string clientDir)
    {
        var root = Path.GetFullPath(clientDir);
        // The trailing separator keeps C:\game from matching C:\game2, as in SafePath.
        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }

        var found = new List<Process>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                var exe = p.MainModule?.FileName;
                // Compared case-insensitively, as Windows paths are.
                if (exe is not null && exe.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(p);
                    continue;
                }
            }
            catch
            {
                /* unreadable: skipped */
            }

            p.Dispose();
        }

        return found;
    }
}
