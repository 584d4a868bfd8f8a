namespace GaldaVio.Windows;

/// <summary>
/// The recording loop's waits between frames: a high-resolution waitable timer for the time left
/// to a deadline, so frames keep their cadence without spinning, and an event the capture thread
/// sets when a frame arrives, which ends a wait early when the loop asks for prompt arrival.
/// </summary>
internal sealed class RecordingFramePacer : IDisposable
{

    private readonly AutoResetEvent _frameArrived = new(false);
    private readonly HighResolutionWaitableTimer? _timer;
    private bool _disposed;

    public RecordingFramePacer()
    {
        _timer = HighResolutionWaitableTimer.TryCreate();
    }

    /// <summary>Called from the capture thread for each delivered frame.</summary>
    public void SignalFrameArrived()
    {
        if (!_disposed) _frameArrived.Set();
    }

    /// <summary>
    /// Waits up to <paramref name="duration100Nanoseconds"/>; with
    /// <paramref name="promptFrameArrival"/> a frame arriving meanwhile ends the wait at once.
    /// </summary>
    public void Wait(long duration100Nanoseconds, bool promptFrameArrival)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (duration100Nanoseconds <= 0) return;
        if (_timer is not null && _timer.Start(-duration100Nanoseconds))
        {
            if (promptFrameArrival) WaitHandle.WaitAny([_timer, _frameArrived]);
            else _timer.WaitOne();
            return;
        }

        // Without the timer, the wait rounds up to whole milliseconds.
        var milliseconds = (int)Math.Max(1, (duration100Nanoseconds + 9_999) / 10_000);
        if (promptFrameArrival) _frameArrived.WaitOne(milliseconds);
        else Thread.Sleep(milliseconds);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer?.Dispose();
        _frameArrived.Dispose();
    }
}
