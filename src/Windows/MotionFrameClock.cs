using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>
/// Calls a callback once per display frame on the given synchronization context while at least
/// one user has asked for frames. The frame wait is DwmFlush, which returns at the next desktop
/// composition; without composition a 60 Hz sleep stands in. A frame is never queued while the
/// previous one is still waiting to run, so a busy UI thread sees one tick, not a backlog.
/// </summary>
internal sealed class MotionFrameClock : IDisposable
{
    private const int FallbackFrameMilliseconds = 16;

    private readonly SynchronizationContext _context;
    private readonly Action<TimeSpan> _tick;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly ManualResetEventSlim _wake = new(false);
    private readonly Thread _thread;
    private int _activeCount;
    private int _framePending;
    private volatile bool _disposed;

    public MotionFrameClock(SynchronizationContext context, Action<TimeSpan> tick)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(tick);
        _context = context;
        _tick = tick;
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "GaldaVio motion frame clock",
        };
        _thread.Start();
    }

    public bool Active => Volatile.Read(ref _activeCount) > 0;

    /// <summary>
    /// Sets how many users want frames; zero stops the ticks until a later call asks again.
    /// </summary>
    public void SetActiveCount(int count)
    {
        if (_disposed) return;
        Volatile.Write(ref _activeCount, Math.Max(0, count));
        if (count > 0) _wake.Set();
        else _wake.Reset();
    }

    private void Run()
    {
        while (!_disposed)
        {
            _wake.Wait();
            if (_disposed) break;
            WaitForFrame();
            if (_disposed || !Active) continue;
            if (Interlocked.Exchange(ref _framePending, 1) != 0) continue;
            TimeSpan now = _clock.Elapsed;
            _context.Post(_ =>
            {
                Volatile.Write(ref _framePending, 0);
                if (_disposed || !Active) return;
                _tick(now);
            }, null);
        }
    }

    /// <summary>
    /// A DwmFlush that returns at once (no composition, or a host that does not wait) is topped
    /// up with a sleep, so the loop never spins faster than about 60 frames a second.
    /// </summary>
    private void WaitForFrame()
    {
        long start = _clock.ElapsedMilliseconds;
        try
        {
            DwmFlush();
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        long waited = _clock.ElapsedMilliseconds - start;
        if (waited < FallbackFrameMilliseconds / 2)
        {
            Thread.Sleep((int)(FallbackFrameMilliseconds - waited));
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Volatile.Write(ref _activeCount, 0);
        _wake.Set();
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();
}
