using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace GaldaVio.Windows;

/// <summary>
/// A one-shot high-resolution waitable timer as a wait handle, shared by the recording loop's
/// frame pacer and the GPU readback poll. <see cref="TryCreate"/> gives null where the system
/// cannot make one, and the callers then fall back to millisecond waits.
/// </summary>
internal sealed class HighResolutionWaitableTimer : WaitHandle
{
    private const uint CreateWaitableTimerHighResolution = 0x00000002;
    private const uint TimerAllAccess = 0x1F0003;

    private HighResolutionWaitableTimer(SafeWaitHandle handle) => SafeWaitHandle = handle;

    public static HighResolutionWaitableTimer? TryCreate()
    {
        var handle = CreateWaitableTimerExW(IntPtr.Zero, null, CreateWaitableTimerHighResolution, TimerAllAccess);
        if (!handle.IsInvalid)
        {
            return new HighResolutionWaitableTimer(handle);
        }

        handle.Dispose();
        return null;
    }

    /// <summary>Arms the timer; a negative due time is relative, in 100 ns units.</summary>
    public bool Start(long dueTime) => SetWaitableTimer(SafeWaitHandle, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, false);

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
