using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GaldaVio.Windows;

/// <summary>
/// The recording loop's waits between frames: a high-resolution waitable timer for the time left
/// to a deadline, so frames keep their cadence without spinning, and an event the capture thread
/// sets when a frame arrives, which ends a wait early when the loop asks for prompt arrival.
/// </summary>
internal sealed class RecordingFramePacer : IDisposable
{
    private const uint CreateWaitableTimerHighResolution = 0x00000002;
    private const uint TimerAllAccess = 0x1F0003;

    private readonly AutoResetEvent _frameArrived = new(false);
    private readonly TimerHandle? _timer;
    private bool _disposed;

    public RecordingFramePacer()
    {
        var handle = CreateWaitableTimerExW(IntPtr.Zero, null, CreateWaitableTimerHighResolution, TimerAllAccess);
        if (!handle.IsInvalid)
        {
            _timer = new TimerHandle(handle);
        }
        else
        {
            handle.Dispose();
        }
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
        var dueTime = -duration100Nanoseconds;
        if (_timer is not null && SetWaitableTimer(_timer.SafeWaitHandle, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, false))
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

    private sealed class TimerHandle : WaitHandle
    {
        public TimerHandle(SafeWaitHandle handle) => SafeWaitHandle = handle;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWaitableTimer(
        SafeWaitHandle timer,
        ref long dueTime,
        int period,
        IntPtr completionRoutine,
        IntPtr completionArgument,
        [MarshalAs(UnmanagedType.Bool)] bool resume);
}
