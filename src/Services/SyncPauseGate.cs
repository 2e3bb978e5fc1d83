/*
 * A manual reset event that starts open; Pause closes it and Resume reopens it. Waiters poll every
 * 200 ms so they notice cancellation, and the async form blocks a thread-pool thread while it
 * waits.
 */
using System.Threading;

namespace Ralnodor.Launcher.Services;

/// <summary>Pause gate for the bulk file sync.</summary>
public sealed class SyncPauseGate
{
    private readonly ManualResetEventSlim _gate = new(initialState: true);

    public bool IsPaused => !_gate.IsSet;

    public void Pause() => _gate.Reset();

    public void Resume() => _gate.Set();

    public void WaitIfPaused(CancellationToken ct)
    {
        while (!_gate.IsSet)
        {
            ct.ThrowIfCancellationRequested();
            _gate.Wait(200, ct);
        }
    }

    public Task WaitIfPausedAsync(CancellationToken ct)
        => Task.Run(() => WaitIfPaused(ct), ct);
}
