using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Diagnostics;

namespace GaldaVio.Windows;

/// <summary>
/// Low-level mouse and keyboard hooks for a running recording, on a thread of their own with its
/// own message loop. Clicks, scrolls and command keystrokes are stamped with the recording's
/// active time and queued for the overlay compositor; with a retained timeline they also go to
/// the event observer, and mouse moves feed the cursor observer. Under the command-keys-only
/// privacy mode plain typing is reported only as typing activity, never as keys.
/// </summary>
internal sealed class WindowsRecordingInputHookSession : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const int WmQuit = 0x0012;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmRButtonDown = 0x0204;
    private const int WmMButtonDown = 0x0207;
    private const int WmMouseWheel = 0x020A;
    private const int WmMouseHWheel = 0x020E;
    /// <summary>Cursor samples from mouse moves are kept at most every 8 ms.</summary>
    private static readonly long CursorSampleInterval = Stopwatch.Frequency / 125;

    private readonly RecordingOverlayOptions _options;
    private readonly Func<RecordingOverlayClockSnapshot> _clock;
    private readonly Func<bool> _mouseClicksEnabled;
    private readonly Func<bool> _keystrokesEnabled;
    private readonly Func<DesktopPhysicalPoint, DesktopPhysicalPoint?>? _mouseCoordinateMapper;
    private readonly Action<RecordingOverlayEvent>? _eventObserver;
    private readonly Action<long, WindowsRecordingCursorSampler.RecordingCursorSnapshot>? _cursorObserver;
    private readonly DiagnosticsJournal? _diagnostics;
    private readonly bool _retainTimeline;
    private readonly IntPtr _recordedWindow;
    /// <summary>
    /// Publish caps this queue at four times MaximumQueuedEvents. Entries past the cap are dropped
    /// oldest first and counted in _dropped.
    /// </summary>
    private readonly ConcurrentQueue<RecordingOverlayEvent> _queue = new();
    private readonly HookProc _mouseProc;
    private readonly HookProc _keyboardProc;
    private readonly ManualResetEventSlim _started = new();
    private readonly Thread _thread;
    private readonly object _clockSync = new();
    /// <summary>
    /// This field and the timestamp below are written by RefreshClock and read by hook callbacks,
    /// always under _clockSync.
    /// </summary>
    private RecordingOverlayClockSnapshot _clockSnapshot;
    private long _clockSnapshotTimestamp;
    /// <summary>
    /// Only the hook thread reads or writes this, because low-level hook callbacks run on the
    /// thread that installed them.
    /// </summary>
    private long _lastCursorSample;
    /// <summary>
    /// Stays zero until Run starts. While it is zero, Dispose cannot post a quit message.
    /// </summary>
    private int _threadId;
    private int _mouseDisabled;
    private int _keystrokesDisabled;
    /// <summary>
    /// Both Publish (on the hook thread) and DrainEventsThrough (on the caller's thread) add to
    /// this, so it is only changed through Interlocked.
    /// </summary>
    private int _dropped;
    private bool _disposed;

    private WindowsRecordingInputHookSession(
        RecordingOverlayOptions options,
        Func<RecordingOverlayClockSnapshot> clock,
        Func<bool> mouseClicksEnabled,
        Func<bool> keystrokesEnabled,
        Func<DesktopPhysicalPoint, DesktopPhysicalPoint?>? mouseCoordinateMapper,
        Action<RecordingOverlayEvent>? eventObserver,
        Action<long, WindowsRecordingCursorSampler.RecordingCursorSnapshot>? cursorObserver,
        DiagnosticsJournal? diagnostics,
        bool retainTimeline,
        IntPtr recordedWindow)
    {
        _options = options.Normalize();
        _clock = clock;
        _mouseClicksEnabled = mouseClicksEnabled;
        _keystrokesEnabled = keystrokesEnabled;
        _mouseCoordinateMapper = mouseCoordinateMapper;
        _eventObserver = eventObserver;
        _cursorObserver = cursorObserver;
        _diagnostics = diagnostics;
        _retainTimeline = retainTimeline;
        _recordedWindow = recordedWindow;
        // The delegates are fields so the collector never frees them while Windows holds them.
        _mouseProc = MouseHook;
        _keyboardProc = KeyboardHook;
        // Taking a reading here gives callbacks a snapshot before the hook thread can deliver any
        // input.
        RefreshClock();
        _thread = new Thread(Run) { IsBackground = true, Name = "GaldaVio recording input hooks" };
    }

    public static WindowsRecordingInputHookSession Start(
        RecordingOverlayOptions options,
        Func<RecordingOverlayClockSnapshot> clock,
        Func<bool> mouseClicksEnabled,
        Func<bool> keystrokesEnabled,
        Func<DesktopPhysicalPoint, DesktopPhysicalPoint?>? mouseCoordinateMapper,
        Action<RecordingOverlayEvent>? eventObserver,
        Action<long, WindowsRecordingCursorSampler.RecordingCursorSnapshot>? cursorObserver,
        DiagnosticsJournal? diagnostics,
        bool retainTimeline,
        IntPtr recordedWindow)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(mouseClicksEnabled);
        ArgumentNullException.ThrowIfNull(keystrokesEnabled);
        var session = new WindowsRecordingInputHookSession(
            options, clock, mouseClicksEnabled, keystrokesEnabled, mouseCoordinateMapper,
            eventObserver, cursorObserver, diagnostics, retainTimeline, recordedWindow);
        session._thread.Start();
        // The hooks are in place (or have failed) before recording starts.
        session._started.Wait(TimeSpan.FromSeconds(5));
        return session;
    }

    /// <summary>
    /// Nothing here clears the flag, so clicks stay off for the rest of the session.
    /// </summary>
    public void DisableMouseClicks() => Interlocked.Exchange(ref _mouseDisabled, 1);

    public void DisableKeystrokes() => Interlocked.Exchange(ref _keystrokesDisabled, 1);

    /// <summary>
    /// Takes a fresh reading of the recording clock (after start, pause or resume); hook callbacks
    /// extrapolate from it instead of locking the recording control on every input.
    /// </summary>
    public void RefreshClock()
    {
        // The clock is read outside the lock, so a slow clock never holds up hook callbacks
        // waiting on _clockSync.
        var snapshot = _clock();
        lock (_clockSync)
        {
            _clockSnapshot = snapshot;
            _clockSnapshotTimestamp = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Moves every queued event up to <paramref name="activeElapsed"/> into
    /// <paramref name="events"/>, oldest first; beyond the queue limit the oldest are dropped.
    /// </summary>
    public void DrainEventsThrough(TimeSpan activeElapsed, List<RecordingOverlayEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        // The queue is ordered by stamp time. Draining stops at the first event later than
        // activeElapsed, and that event stays queued for a later frame.
        while (_queue.TryPeek(out var next) && next.ActiveElapsed <= activeElapsed)
        {
            if (!_queue.TryDequeue(out next)) break;
            events.Add(next);
        }

        // This counts events already in the caller's list as well. With a limit of 64 and 70
        // entries, the first 6 are removed.
        var excess = events.Count - _options.MaximumQueuedEvents;
        if (excess > 0)
        {
            events.RemoveRange(0, excess);
            Interlocked.Add(ref _dropped, excess);
        }
    }

    /// <summary>
    /// Returns false while the snapshot is not capturing, so input during a pause gets no stamp.
    /// Example: a reading of 10 s taken 250 ms ago gives 10.25 s.
    /// </summary>
    private bool TryNow(out TimeSpan activeElapsed)
    {
        lock (_clockSync)
        {
            activeElapsed = _clockSnapshot.ActiveElapsed;
            if (!_clockSnapshot.IsCapturing) return false;
            activeElapsed += Stopwatch.GetElapsedTime(_clockSnapshotTimestamp);
            return true;
        }
    }

    private void Run()
    {
        _threadId = GetCurrentThreadId();
        // A null name gives the handle of the process's own executable, which SetWindowsHookExW
        // takes for these global hooks.
        var module = GetModuleHandleW(null);
        IntPtr mouseHook = IntPtr.Zero, keyboardHook = IntPtr.Zero;
        try
        {
            // The mouse hook is installed when a cursor observer is present, even if clicks are
            // not shown, because mouse moves feed that observer.
            if (_options.ShowMouseClicks || _cursorObserver is not null)
            {
                mouseHook = SetWindowsHookExW(WhMouseLl, _mouseProc, module, 0);
                if (mouseHook == IntPtr.Zero) _diagnostics?.RecordRecordingInput("recording-input-mouse-hook-failed", nativeError: Marshal.GetLastWin32Error());
            }

            if (_options.ShowKeystrokes)
            {
                keyboardHook = SetWindowsHookExW(WhKeyboardLl, _keyboardProc, module, 0);
                if (keyboardHook == IntPtr.Zero) _diagnostics?.RecordRecordingInput("recording-input-keyboard-hook-failed", nativeError: Marshal.GetLastWin32Error());
            }

            _started.Set();
            // GetMessageW returns 0 on WM_QUIT and -1 on error, and the loop ends on both. Hook
            // callbacks are only delivered while this thread keeps pumping messages.
            while (GetMessageW(out var message, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessageW(ref message);
            }
        }
        finally
        {
            if (mouseHook != IntPtr.Zero) UnhookWindowsHookEx(mouseHook);
            if (keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(keyboardHook);
            // This is set again in case an exception escaped before the first Set, so Start does
            // not sit out its full five seconds.
            _started.Set();
        }
    }

    private IntPtr MouseHook(int code, IntPtr message, IntPtr data)
    {
        // A negative code must be passed straight to the next hook without being processed.
        if (code >= 0)
        {
            try
            {
                OnMouse((int)message, Marshal.PtrToStructure<MouseHookData>(data));
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                // A faulty observer never takes the system's input down with it.
            }
        }

        // Input is always passed on and never swallowed, so other hooks and the target window
        // still receive it.
        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private void OnMouse(int message, MouseHookData data)
    {
        // Moves are dropped too while the clock is not capturing.
        if (!TryNow(out var now)) return;
        var point = new DesktopPhysicalPoint(data.X, data.Y);
        if (message == WmMouseMove)
        {
            if (_cursorObserver is null) return;
            var timestamp = Stopwatch.GetTimestamp();
            // This throttles samples to one per 8 ms. Example: moves at 0, 3, 9 and 12 ms keep
            // only the 0 and 9 ms samples.
            if (timestamp - _lastCursorSample < CursorSampleInterval) return;
            _lastCursorSample = timestamp;
            _cursorObserver(now.Ticks, WindowsRecordingCursorSampler.SampleAt(data.X, data.Y));
            return;
        }

        // The disable flags apply only to clicks and scrolls. Cursor samples were already handled
        // above.
        if (Volatile.Read(ref _mouseDisabled) != 0 || !_mouseClicksEnabled()) return;
        if (_recordedWindow != IntPtr.Zero && !IsOverRecordedWindow(point)) return;
        var mapped = _mouseCoordinateMapper is null ? point : _mouseCoordinateMapper(point);
        // A mapper that returns null drops the click, for example a point it cannot map into the
        // recording.
        if (mapped is not { } target) return;
        RecordingOverlayEvent? item = message switch
        {
            WmLButtonDown => RecordingOverlayEvent.MouseClick(now, target.X, target.Y, RecordingOverlayMouseButton.Primary),
            WmRButtonDown => RecordingOverlayEvent.MouseClick(now, target.X, target.Y, RecordingOverlayMouseButton.Secondary),
            WmMButtonDown => RecordingOverlayEvent.MouseClick(now, target.X, target.Y, RecordingOverlayMouseButton.Middle),
            // Scrolls matter only to the retained timeline; the wheel delta is the high word.
            WmMouseWheel or WmMouseHWheel when _retainTimeline =>
                RecordingOverlayEvent.Scroll(now, target.X, target.Y, (short)(data.MouseData >> 16), message == WmMouseHWheel),
            _ => null,
        };
        if (item is { } overlayEvent) Publish(overlayEvent);
    }

    private bool IsOverRecordedWindow(DesktopPhysicalPoint point)
    {
        var window = WindowFromPhysicalPoint(new NativePoint { X = point.X, Y = point.Y });
        // Flag 2 asks for the root window, so a click on any child window of the recorded window
        // still counts.
        return window != IntPtr.Zero && GetAncestor(window, 2) == _recordedWindow;
    }

    private IntPtr KeyboardHook(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            try
            {
                OnKey((int)message, Marshal.PtrToStructure<KeyboardHookData>(data));
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
            }
        }

        return CallNextHookEx(IntPtr.Zero, code, message, data);
    }

    private void OnKey(int message, KeyboardHookData data)
    {
        if (Volatile.Read(ref _keystrokesDisabled) != 0 || !_keystrokesEnabled()) return;
        if ((data.Flags & 0x10) != 0) return; // injected input (automation) is not the user typing
        // Alt combinations and F10 arrive as the SYS variants, so both pairs are accepted.
        var down = message is WmKeyDown or WmSysKeyDown;
        var up = message is WmKeyUp or WmSysKeyUp;
        if (!down && !up) return;
        var key = (int)data.VirtualKey;
        // Modifier keys are never reported on their own; they only show up in CurrentModifiers on
        // the key they accompany.
        if (IsModifierKey(key)) return;
        if (!TryNow(out var now)) return;
        // The state is read when the callback runs. A negative value means the high bit is set,
        // that is, the key is held.
        var modifiers = CurrentModifiers();
        if (IsCommandKey(key, modifiers))
        {
            // Only command keys report a key code and a release. Other keys produce a single
            // TypingActivity on key down, with no key code.
            Publish(down
                ? RecordingOverlayEvent.Keystroke(now, key, modifiers)
                : RecordingOverlayEvent.KeyRelease(now, key, modifiers));
        }
        else if (down)
        {
            Publish(RecordingOverlayEvent.TypingActivity(now));
        }
    }

    /// <summary>
    /// Shortcuts only: a key with Control, Alt or Windows held, or a function key. Shift alone
    /// is typing (it makes capitals), so it never makes a key a command.
    /// </summary>
    internal static bool IsCommandKey(int virtualKey, RecordingOverlayKeyModifiers modifiers) =>
        (modifiers & (RecordingOverlayKeyModifiers.Control | RecordingOverlayKeyModifiers.Alt | RecordingOverlayKeyModifiers.Windows)) != 0
        || virtualKey is >= 0x70 and <= 0x87;

    private static bool IsModifierKey(int key) =>
        key is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or >= 0xA0 and <= 0xA5;

    private static RecordingOverlayKeyModifiers CurrentModifiers()
    {
        var modifiers = RecordingOverlayKeyModifiers.None;
        if (GetAsyncKeyState(0x11) < 0) modifiers |= RecordingOverlayKeyModifiers.Control;
        if (GetAsyncKeyState(0x10) < 0) modifiers |= RecordingOverlayKeyModifiers.Shift;
        if (GetAsyncKeyState(0x12) < 0) modifiers |= RecordingOverlayKeyModifiers.Alt;
        if (GetAsyncKeyState(0x5B) < 0 || GetAsyncKeyState(0x5C) < 0) modifiers |= RecordingOverlayKeyModifiers.Windows;
        return modifiers;
    }

    private void Publish(RecordingOverlayEvent item)
    {
        _queue.Enqueue(item);
        // The queue is bounded too, so a recording whose frames stall cannot grow it without end.
        while (_queue.Count > _options.MaximumQueuedEvents * 4 && _queue.TryDequeue(out _))
        {
            Interlocked.Increment(ref _dropped);
        }

        // The observer runs on the hook thread and inside the hook callback, so slow work here
        // delays system input.
        if (_retainTimeline) _eventObserver?.Invoke(item);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // If the thread has not yet recorded its id, no quit message is posted, and Join simply
        // waits out its two seconds.
        if (_threadId != 0) PostThreadMessageW(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        _thread.Join(TimeSpan.FromSeconds(2));
        var dropped = Volatile.Read(ref _dropped);
        if (dropped > 0) _diagnostics?.RecordRecordingInput("recording-input-events-dropped", dropped);
        _started.Dispose();
    }

    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Mirrors MSLLHOOKSTRUCT. Field order and sizes must match it for PtrToStructure to read the
    /// data correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    /// <summary>
    /// Mirrors KBDLLHOOKSTRUCT. Flags bit 0x10 is the injected flag tested in OnKey.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMessage
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public NativePoint Point;
    }

    /// <summary>
    /// SetLastError lets Run read the failure code with GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookExW(int hook, HookProc proc, IntPtr module, int threadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out NativeMessage message, IntPtr window, uint min, uint max);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TranslateMessage(ref NativeMessage message);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessageW(ref NativeMessage message);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostThreadMessageW(int threadId, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// The hook point is treated as a DesktopPhysicalPoint, so the physical-point lookup is used.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPhysicalPoint(NativePoint point);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr window, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandleW(string? name);

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentThreadId();
}
