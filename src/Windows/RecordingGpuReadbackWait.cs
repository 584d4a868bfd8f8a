namespace GaldaVio.Windows;

/// <summary>
/// The short pause between polls of a GPU readback that is still drawing: a high-resolution
/// waitable timer of a quarter millisecond, so the poll neither spins a core nor sleeps a whole
/// scheduler tick. Where the timer cannot be made, a one-millisecond wait stands in. The wait ends
/// early on cancellation.
/// </summary>
internal sealed class RecordingGpuReadbackWait : IDisposable
{
    /// <summary>Relative due time in 100 ns units: -2500 is 250 µs from now.</summary>
    private const long PauseDueTime = -2_500;

    private readonly HighResolutionWaitableTimer? _timer;

    public RecordingGpuReadbackWait()
    {
        _timer = HighResolutionWaitableTimer.TryCreate();
    }

    public void Pause(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (_timer is not null && _timer.Start(PauseDueTime))
        {
            WaitHandle.WaitAny([_timer, cancellation.WaitHandle]);
        }
        else
        {
            cancellation.WaitHandle.WaitOne(1);
        }

        cancellation.ThrowIfCancellationRequested();
    }

    public void Dispose() => _timer?.Dispose();
}
