// Shared by the tests: temporary folders and small executables that stand in for game binaries.
using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralnodor.Launcher.Tests;

internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ralnodor-").FullName;

    public string Sub(string name) => Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);

    /// <summary>An executable shell script that records the folder it was started in.</summary>
    public static void WriteCwdScript(string dir, string name)
    {
        var path = System.IO.Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/sh\npwd > started-in.txt\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static string WaitForText(string path)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            if (File.Exists(path) && File.ReadAllText(path).Length > 0)
            {
                return File.ReadAllText(path).Trim();
            }

            Thread.Sleep(50);
        }

        throw new TimeoutException(path);
    }
}
