using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GaldaVio.Windows;

/// <summary>
/// The short pause between polls of a GPU readback that is still drawing: a high-resolution
/// waitable timer of a quarter millisecond, so the poll neither spins a core nor sleeps a whole
/// scheduler tick. Where the timer cannot be made, a one-millisecond wait stands in. The wait ends
/// early on cancellation.
/// </summary>
internal sealed class RecordingGpuReadbackWait : IDisposable
{
    private const uint CreateWaitableTimerHighResolution = 0x00000002;
    private const uint TimerAllAccess = 0x1F0003;
    /// <summary>Relative due time in 100 ns units: -2500 is 250 µs from now.</summary>
    private const long PauseDueTime = -2_500;

    private readonly TimerHandle? _timer;

    public RecordingGpuReadbackWait()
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

    public void Pause(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var dueTime = PauseDueTime;
        if (_timer is not null && SetWaitableTimer(_timer.SafeWaitHandle, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, false))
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
