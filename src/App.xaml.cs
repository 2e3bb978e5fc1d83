/*
 * Keeps one launcher per session with a named mutex: a second start shows a localized notice and
 * shuts down, while the first clears update leftovers and holds the mutex until exit.
 */
using System.Threading;
using System.Windows;
using Ralnodor.Launcher.Services;

namespace Ralnodor.Launcher;

public partial class App : Application
{
    private static Mutex? _mutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        _mutex = new Mutex(true, @"Local\RalnodorLauncherSingleton", out bool isNew);
        if (!isNew)
        {
            // This instance never owned the mutex, so it is disposed without release and nulled,
            // which makes OnExit skip both calls.
            _mutex.Dispose();
            _mutex = null;

            var loc = new LocalizationService();
            MessageBox.Show(loc.T("already_running"), "Ralnodor",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        LauncherSelfUpdate.CleanupLeftoversOnStartup();

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Only the first instance still holds the mutex here, because it took ownership at
        // creation.
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
