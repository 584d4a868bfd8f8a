/*
 * Runs a window chooser on a thread-pool thread over frozen frames of the displays, returning the
 * chosen window and capture options, or a cancelled result. PickAsync hands off to Pick, which
 * rejects empty inputs and then drives a WindowPickerSession. The session creates one overlay
 * window per frozen frame, shows them, focuses the first, and pumps a Win32 message loop until a
 * commit, Escape, WM_QUIT or token cancellation ends it. It passes itself to each overlay and
 * exposes pointer, key, commit and label entry points that update a WindowSelectionState and
 * repaint all overlays. The result is read from that state after the loop, and the overlays are
 * disposed in a finally block.
 */
namespace GaldaVio.Windows;

using GaldaVio.Core;

internal static class NativeWindowPicker
{
    /// <summary>
    /// 33 ms between animated selector frames gives roughly 30 frames per second.
    /// </summary>
    private const int SelectorAnimationIntervalMilliseconds = 33;

    /// <summary>
    /// Same as the overload below with the animated selector glow turned off.
    /// </summary>
    public static Task<WindowPickResult> PickAsync(
        IReadOnlyList<AcquiredFrame> frozenFrames,
        IReadOnlyList<WindowDescriptor> windows,
        WindowCaptureOptions options,
        CancellationToken cancellation)
        => PickAsync(frozenFrames, windows, options, animatedSelectorGlow: false, cancellation);

    /// <summary>
    /// If the token is already cancelled when Task.Run schedules the work, the returned task is
    /// cancelled and Pick never runs.
    /// </summary>
    public static Task<WindowPickResult> PickAsync(
        IReadOnlyList<AcquiredFrame> frozenFrames,
        IReadOnlyList<WindowDescriptor> windows,
        WindowCaptureOptions options,
        bool animatedSelectorGlow,
        CancellationToken cancellation)
        => Task.Run(() => Pick(frozenFrames, windows, options, animatedSelectorGlow, cancellation), cancellation);

    private static WindowPickResult Pick(
        IReadOnlyList<AcquiredFrame> frozenFrames,
        IReadOnlyList<WindowDescriptor> windows,
        WindowCaptureOptions options,
        bool animatedSelectorGlow,
        CancellationToken cancellation)
    {
        // The session indexes the first overlay window when it shows them, so at least one frozen
        // frame is needed before a session is built.
        if (frozenFrames.Count == 0)
        {
            return WindowPickResult.Cancelled("Windows did not provide a frozen display frame for window selection.");
        }

        if (windows.Count == 0)
        {
            return WindowPickResult.Cancelled("Windows did not report an eligible visible window to capture.");
        }

        // The using declaration disposes the session even if Run throws.
        using var session = new WindowPickerSession(
            frozenFrames,
            windows,
            options,
            animatedSelectorGlow,
            cancellation);
        return session.Run();
    }

    internal static int AnimationIntervalMilliseconds => SelectorAnimationIntervalMilliseconds;
}

internal sealed record WindowPickResult(
    SelectionPickResultKind Kind,
    WindowDescriptor? Window,
    WindowCaptureOptions Options,
    string Message)
{
    /// <summary>
    /// A cancelled result always carries ContentTransparent options and no window, whatever options
    /// the user had chosen.
    /// </summary>
    public static WindowPickResult Cancelled(string message)
        => new(SelectionPickResultKind.Cancelled, Window: null, WindowCaptureOptions.ContentTransparent, message);
}

internal sealed class WindowPickerSession : IDisposable
{
    private readonly IReadOnlyList<AcquiredFrame> _frozenFrames;
    private readonly IReadOnlyList<DisplayDescriptor> _displays;
    private readonly CancellationToken _cancellation;
    private readonly WindowSelectionState _state;
    private readonly bool _animatedSelectorGlow;
    private readonly List<NativeWindowPickerWindow> _overlayWindows = [];
    private bool _finished;
    private bool _disposed;

    public WindowPickerSession(
        IReadOnlyList<AcquiredFrame> frozenFrames,
        IReadOnlyList<WindowDescriptor> windows,
        WindowCaptureOptions options,
        bool animatedSelectorGlow,
        CancellationToken cancellation)
    {
        _frozenFrames = frozenFrames;
        _displays = [.. frozenFrames.Select(static frame => frame.Source)];
        _cancellation = cancellation;
        _state = new WindowSelectionState(windows, options);
        // The glow is animated only when the caller asks for it and UiMotion.Enabled is also true.
        _animatedSelectorGlow = animatedSelectorGlow && UiMotion.Enabled;
    }

    public DesktopPhysicalPoint? Pointer => _state.Pointer;

    public WindowDescriptor? HoveredWindow => _state.HoveredWindow;

    public WindowCaptureOptions CurrentOptions => _state.Options;

    public bool AnimatedSelectorGlow => _animatedSelectorGlow;

    public WindowPickResult Run()
    {
        // BufferedPaintInit returns an HRESULT, so any non-negative value counts as success, and
        // only a successful init is paired with BufferedPaintUnInit below.
        var bufferedPaintInitialized = NativeMethods.BufferedPaintInit() >= 0;
        try
        {
            CreateWindows();
            ShowWindows();
            RunMessageLoop();

            // A loop that ended through a commit leaves SelectedWindow set by TryCommit; token
            // cancellation takes precedence even if a window was committed first.
            return _cancellation.IsCancellationRequested || _state.IsCancelled
                ? WindowPickResult.Cancelled("Window capture cancelled.")
                : new WindowPickResult(
                    SelectionPickResultKind.Selected,
                    _state.SelectedWindow,
                    _state.Options,
                    "Window selected.");
        }
        finally
        {
            DisposeWindows();
            if (bufferedPaintInitialized)
            {
                NativeMethods.BufferedPaintUnInit();
            }
        }
    }

    public void UpdatePointer(DesktopPhysicalPoint point)
    {
        _state.UpdatePointer(point);
        InvalidateWindows();
    }

    /// <summary>
    /// Shift and Control are read from the current key state at the moment the key is handled, not
    /// from the message.
    /// </summary>
    public void HandleKey(uint key)
    {
        var shift = IsKeyDown(NativeMethods.VK_SHIFT);
        var control = IsKeyDown(NativeMethods.VK_CONTROL);

        switch (key)
        {
            case NativeMethods.VK_ESCAPE:
                Cancel();
                break;

            // Enter first applies the modifier-chosen presentation and then commits; with no
            // hovered window TryCommit returns false, so the loop keeps running with the changed
            // options.
            case NativeMethods.VK_RETURN:
                _state.SelectPresentation(shift, control);
                _finished = _state.TryCommit();
                break;

            case NativeMethods.VK_LEFT:
            case NativeMethods.VK_UP:
                _state.SelectAdjacent(-1);
                break;

            case NativeMethods.VK_RIGHT:
            case NativeMethods.VK_DOWN:
                _state.SelectAdjacent(1);
                break;

            default:
                if (IsPlus(key))
                {
                    // Plus and minus change padding by 8 per key press, applied through
                    // WithPadding on the current options.
                    _state.AdjustPadding(8);
                }
                else if (IsMinus(key))
                {
                    _state.AdjustPadding(-8);
                }
                break;
        }

        // Every key, even one with no handler, repaints all overlays.
        InvalidateWindows();
    }

    public void Commit()
    {
        // With nothing hovered this leaves _finished false, so a click on empty desktop does not
        // end the session.
        _finished = _state.TryCommit();
        InvalidateWindows();
    }

    public void Cancel()
    {
        _state.Cancel();
        // Setting _finished is what makes RunMessageLoop exit; no repaint is requested because the
        // overlays are about to be disposed.
        _finished = true;
    }

    public void InvalidateWindows()
    {
        foreach (var window in _overlayWindows)
        {
            window.InvalidateOverlay();
        }
    }

    public bool ShouldDrawLabel(DisplayDescriptor display)
    {
        // During keyboard cycling the pointer is cleared, so the label goes on the display whose
        // device name matches the hovered window's display, compared ordinally.
        if (_state.KeyboardNavigationActive && _state.HoveredWindow is { } hoveredWindow)
        {
            return string.Equals(hoveredWindow.Display.DeviceName, display.DeviceName, StringComparison.Ordinal);
        }

        return Pointer is { } point && display.PhysicalBounds.Contains(point);
    }

    public static DesktopPhysicalRect? GetWindowBoundsForDisplay(
        WindowDescriptor window,
        DisplayDescriptor display)
    {
        var intersection = window.CaptureBounds.Intersect(display.PhysicalBounds);
        // Returns null when the window and display share no area of positive width and height.
        return intersection.Width <= 0 || intersection.Height <= 0 ? null : intersection;
    }

    public static DesktopPhysicalPoint ToDesktopPoint(DisplayDescriptor display, nint lParam)
    {
        // The low 16 bits of lParam hold x and the high 16 bits hold y; both are read as signed
        // shorts so negative client coordinates survive. Example: packed 0xFFFF0010 gives local
        // (16, -1), and on a display whose bounds start at (1920, 0) the desktop point is (1936,
        // -1).
        var packed = unchecked((uint)lParam.ToInt64());
        var localX = unchecked((short)(packed & 0xffff));
        var localY = unchecked((short)((packed >> 16) & 0xffff));
        return new DesktopPhysicalPoint(display.PhysicalBounds.Left + localX, display.PhysicalBounds.Top + localY);
    }

    /// <summary>
    /// GetKeyState sets the high-order bit of its short result while the key is down.
    /// </summary>
    private static bool IsKeyDown(uint key) => (NativeMethods.GetKeyState(unchecked((int)key)) & unchecked((short)0x8000)) != 0;

    private static bool IsPlus(uint key) => key is NativeMethods.VK_ADD or NativeMethods.VK_PLUS_OEM;

    private static bool IsMinus(uint key) => key is NativeMethods.VK_SUBTRACT or NativeMethods.VK_MINUS_OEM;

    private void CreateWindows()
    {
        for (var displayIndex = 0; displayIndex < _frozenFrames.Count; displayIndex++)
        {
            _overlayWindows.Add(new NativeWindowPickerWindow(this, _frozenFrames[displayIndex], displayIndex));
        }
    }

    private void ShowWindows()
    {
        foreach (var window in _overlayWindows)
        {
            window.Show();
        }

        if (NativeMethods.GetCursorPos(out var point))
        {
            UpdatePointer(new DesktopPhysicalPoint(point.X, point.Y));
        }

        // Pick guarantees at least one frozen frame, so there is at least one overlay here.
        var primaryWindow = _overlayWindows[0].WindowHandle;
        NativeMethods.SetForegroundWindow(primaryWindow);
        NativeMethods.SetFocus(primaryWindow);
    }

    private void RunMessageLoop()
    {
        var message = default(NativeMethods.Message);
        // Starting at the current tick makes the first animated frame paint on the first pass.
        var nextAnimationFrame = Environment.TickCount64;
        while (!_finished && !_cancellation.IsCancellationRequested)
        {
            while (NativeMethods.PeekMessage(ref message, nint.Zero, 0, 0, NativeMethods.PM_REMOVE))
            {
                // WM_QUIT is treated as cancellation and stops draining the queue.
                if (message.MessageId == NativeMethods.WM_QUIT)
                {
                    Cancel();
                    break;
                }

                NativeMethods.TranslateMessage(ref message);
                NativeMethods.DispatchMessage(ref message);

                // Once a key, click or cancel has finished the session, further queued messages
                // are left undispatched.
                if (_finished)
                {
                    break;
                }
            }

            var now = Environment.TickCount64;
            foreach (var window in _overlayWindows)
            {
                window.StepAnimations(now);
            }

            // Animated frames are painted only while a window is hovered, and at most once per
            // animation interval.
            if (_animatedSelectorGlow && _state.HoveredWindow is not null && now >= nextAnimationFrame)
            {
                foreach (var window in _overlayWindows)
                {
                    window.PaintAnimatedSelectorFrame(now);
                }

                nextAnimationFrame = now + NativeWindowPicker.AnimationIntervalMilliseconds;
            }

            if (!_finished && !_cancellation.IsCancellationRequested)
            {
                // Waits up to 8 ms with no handles, waking early on any input; MWMO_INPUTAVAILABLE
                // also wakes it for input already queued but not yet seen, so the loop neither
                // spins nor misses messages.
                NativeMethods.MsgWaitForMultipleObjectsEx(
                    0,
                    nint.Zero,
                    8,
                    NativeMethods.QS_ALLINPUT,
                    NativeMethods.MWMO_INPUTAVAILABLE);
            }
        }

        // Routing token cancellation through Cancel marks the state cancelled and clears any
        // selection.
        if (_cancellation.IsCancellationRequested)
        {
            Cancel();
        }
    }

    private void DisposeWindows()
    {
        // Overlays are disposed in reverse creation order; clearing the list makes a later call
        // from Dispose a no-op.
        for (var index = _overlayWindows.Count - 1; index >= 0; index--)
        {
            _overlayWindows[index].Dispose();
        }

        _overlayWindows.Clear();
    }

    public void Dispose()
    {
        // Run already disposes the overlays in its finally block, so this guard and the cleared
        // list keep repeated disposal harmless.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DisposeWindows();
    }
}

/// <summary>
/// Holds pointer, hover, selection and option state with no Win32 calls; each input path clears
/// SelectedWindow except TryCommit.
/// </summary>
internal sealed class WindowSelectionState
{
    private readonly IReadOnlyList<WindowDescriptor> _windows;

    public WindowSelectionState(IReadOnlyList<WindowDescriptor> windows, WindowCaptureOptions options)
    {
        _windows = windows;
        Options = options;
    }

    public DesktopPhysicalPoint? Pointer { get; private set; }

    public WindowDescriptor? HoveredWindow { get; private set; }

    public WindowDescriptor? SelectedWindow { get; private set; }

    public WindowCaptureOptions Options { get; private set; }

    public bool IsCancelled { get; private set; }

    public bool KeyboardNavigationActive { get; private set; }

    public void UpdatePointer(DesktopPhysicalPoint point)
    {
        Pointer = point;
        // The first window in list order whose capture bounds contain the point wins where windows
        // overlap, and a point over no window clears the hover.
        HoveredWindow = _windows.FirstOrDefault(window => window.CaptureBounds.Contains(point));
        SelectedWindow = null;
        KeyboardNavigationActive = false;
    }

    public void SelectAdjacent(int direction)
    {
        if (_windows.Count == 0 || direction == 0)
        {
            return;
        }

        var currentIndex = -1;
        if (HoveredWindow is not null)
        {
            for (var index = 0; index < _windows.Count; index++)
            {
                if (ReferenceEquals(_windows[index], HoveredWindow))
                {
                    currentIndex = index;
                    break;
                }
            }
        }

        // With nothing hovered, forward starts at the first window and backward at the last;
        // otherwise the index wraps. Example: three windows, current 0, direction -1 gives (0 - 1
        // + 3) % 3 = 2.
        var nextIndex = currentIndex < 0
            ? direction > 0 ? 0 : _windows.Count - 1
            : (currentIndex + direction + _windows.Count) % _windows.Count;
        HoveredWindow = _windows[nextIndex];
        SelectedWindow = null;
        // Clearing the pointer hands label placement to the hovered window's display.
        Pointer = null;
        KeyboardNavigationActive = true;
    }

    public void SelectPresentation(bool shift, bool control)
    {
        // Control wins over Shift; with neither held the options are left as they are. The current
        // padding carries over into either preset.
        if (control)
        {
            Options = WindowCaptureOptions.Card.WithPadding(Options.Padding);
            return;
        }

        if (shift)
        {
            Options = WindowCaptureOptions.ExtendedFrame.WithPadding(Options.Padding);
        }
    }

    public void AdjustPadding(int delta) => Options = Options.WithPadding(Options.Padding + delta);

    public bool TryCommit()
    {
        if (HoveredWindow is null)
        {
            return false;
        }

        SelectedWindow = HoveredWindow;
        return true;
    }

    public void Cancel()
    {
        IsCancelled = true;
        SelectedWindow = null;
        KeyboardNavigationActive = false;
    }
}
