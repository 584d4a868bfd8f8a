/*
 * Manages click and keystroke overlays for one recording. The constructor decides whether to keep
 * an event list and a compositor, `Start` wires up a `RecordingControl` and opens an input hook
 * session, and `CompositeFrame` moves hook events up to the frame's elapsed time into the shared
 * list and draws them into BGRA pixels. `_stateSync` guards the hooks, the control, the list and
 * the compositor. The two enabled flags are ints read with `Volatile` and cleared with
 * `Interlocked`; after construction they only ever change from enabled to disabled. `StopAndFlush`
 * releases only the hooks, while `Dispose` also unsubscribes from the control and clears the
 * queued events and compositor state.
 */
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed class RecordingOverlayRuntime : IDisposable
{
    /// <summary>
    /// Held by every method that touches `_inputHooks`, `_control`, `_events` or the compositor.
    /// `CompositeFrame` takes it and then re-enters it through `SynchronizeLiveState`, which works
    /// because C# `lock` is reentrant.
    /// </summary>
    private readonly object _stateSync = new();
    private readonly RecordingOverlayOptions _options;
    private readonly DiagnosticsJournal? _diagnostics;
    /// <summary>
    /// Passed to the hook session only when the mouse interaction timeline is retained.
    /// </summary>
    private readonly Action<long, WindowsRecordingCursorSampler.RecordingCursorSnapshot>? _cursorObserver;
    private readonly DesktopPhysicalRect _desktopBounds;
    private readonly IntPtr _recordedWindow;
    /// <summary>
    /// Null when neither input hooks nor a mouse timeline are needed. `CompositeFrame` then returns
    /// without touching the frame.
    /// </summary>
    private readonly List<RecordingOverlayEvent>? _events;
    private readonly RecordingOverlayCompositor? _compositor;
    private readonly Action<RecordingOverlayEvent>? _eventObserver;
    private readonly Func<DesktopPhysicalPoint, DesktopPhysicalPoint?>? _mouseCoordinateMapper;
    /// <summary>
    /// When a timeline is retained, its overlay is not drawn into frames; the events go to the
    /// observer instead.
    /// </summary>
    private readonly bool _retainMouseInteractionTimeline;
    private readonly bool _retainCommandKeyTimeline;
    private WindowsRecordingInputHookSession? _inputHooks;
    private RecordingControl? _control;
    /// <summary>
    /// Stored as ints rather than bools so they can be used with `Interlocked.Exchange` and
    /// `Volatile.Read`.
    /// </summary>
    private int _mouseClicksEnabled;
    private int _keystrokesEnabled;

    private RecordingOverlayRuntime(
        RecordingOverlayOptions options,
        DesktopPhysicalRect desktopBounds,
        IntPtr recordedWindow,
        Action<RecordingOverlayEvent>? eventObserver,
        Func<DesktopPhysicalPoint, DesktopPhysicalPoint?>? mouseCoordinateMapper,
        bool retainMouseInteractionTimeline,
        bool retainCommandKeyTimeline,
        Action<long, WindowsRecordingCursorSampler.RecordingCursorSnapshot>? cursorObserver,
        DiagnosticsJournal? diagnostics)
    {
        _options = options.Normalize();
        _diagnostics = diagnostics;
        _cursorObserver = cursorObserver;
        _desktopBounds = desktopBounds;
        _recordedWindow = recordedWindow;
        _eventObserver = eventObserver;
        _mouseCoordinateMapper = mouseCoordinateMapper;
        // A retained timeline needs an observer to deliver its events. Without one, both retain
        // flags are false and the overlays are composited into frames instead.
        _retainMouseInteractionTimeline = retainMouseInteractionTimeline && eventObserver is not null;
        _retainCommandKeyTimeline = retainCommandKeyTimeline && eventObserver is not null;
        _mouseClicksEnabled = _options.ShowMouseClicks ? 1 : 0;
        _keystrokesEnabled = _options.ShowKeystrokes ? 1 : 0;

        if (_options.RequiresInputHooks || _retainMouseInteractionTimeline)
        {
            // This sets only the starting capacity. For example, a `MaximumQueuedEvents` of 1000
            // gives an initial capacity of 256, and the list can still grow.
            _events = new List<RecordingOverlayEvent>(
                Math.Min(_options.MaximumQueuedEvents, 256));
        }

        // Example: with `ShowMouseClicks` on, the mouse timeline retained and `ShowKeystrokes`
        // off, both flags are false. No compositor is created and `CompositesFrames` reports
        // false.
        bool compositeMouse = _options.ShowMouseClicks && !_retainMouseInteractionTimeline;
        bool compositeKeystrokes = _options.ShowKeystrokes && !_retainCommandKeyTimeline;
        if (compositeMouse || compositeKeystrokes)
        {
            _compositor = new RecordingOverlayCompositor(_options);
        }
    }

    public bool CompositesFrames => _compositor is not null;
    public bool MouseClicksEnabled => Volatile.Read(ref _mouseClicksEnabled) != 0;
    public bool KeystrokesEnabled => Volatile.Read(ref _keystrokesEnabled) != 0;

    public static RecordingResult? ValidateSource(
        RecordingSource source,
        int captureWidth,
        int captureHeight,
        RecordingOptions recordingOptions)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(recordingOptions);

        // For a window source whose physical size differs from the capture size, click positions
        // cannot be mapped onto the frame, so the combination is refused. A null return means the
        // source passes.
        if (recordingOptions.OverlayOptions.Normalize().ShowMouseClicks &&
            source.IsWindow &&
            (source.PhysicalBounds.Width != captureWidth ||
             source.PhysicalBounds.Height != captureHeight))
        {
            return RecordingResult.Failure(
                CaptureResultKind.PolicyBlocked,
                "Mouse click overlays cannot be mapped safely to this window. " +
                    "Turn off click overlays or record a display/area instead.",
                "recording-click-overlay-window-coordinate-mismatch");
        }

        return null;
    }

    public static RecordingOverlayRuntime? Create(
        RecordingSource source,
        RecordingOptions recordingOptions,
        Action<RecordingOverlayEvent>? eventObserver = null,
        Func<DesktopPhysicalPoint, DesktopPhysicalPoint?>? mouseCoordinateMapper = null,
        bool retainCommandKeyTimeline = false,
        Action<long, WindowsRecordingCursorSampler.RecordingCursorSnapshot>? cursorObserver = null,
        DiagnosticsJournal? diagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(recordingOptions);

        return new RecordingOverlayRuntime(
            recordingOptions.OverlayOptions,
            source.PhysicalBounds,
            source.IsWindow ? source.Window?.Handle ?? IntPtr.Zero : IntPtr.Zero,
            eventObserver,
            mouseCoordinateMapper,
            recordingOptions.RetainMouseInteractionTimeline,
            retainCommandKeyTimeline,
            cursorObserver,
            diagnostics);
    }

    public void Start(RecordingControl control)
    {
        ArgumentNullException.ThrowIfNull(control);
        // With no overlay needing hooks and no timeline, nothing subscribes to the control, and
        // `Dispose` finds `_control` null.
        if (!_options.RequiresInputHooks && !_retainMouseInteractionTimeline)
        {
            return;
        }

        lock (_stateSync)
        {
            // A second `Start` is ignored while a hook session exists.
            if (_inputHooks is not null)
            {
                return;
            }

            _control = control;
            control.InputClockChanged += RefreshInputClock;
            control.MouseClicksDisabled += DisableMouseClicks;
            control.KeystrokesDisabled += DisableKeystrokes;

            // Each overlay stays on only if both this runtime and the control still allow it. A
            // retained mouse timeline keeps click capture on regardless of either flag.
            var effectiveOptions = _options with
            {
                ShowMouseClicks = _retainMouseInteractionTimeline ||
                    (MouseClicksEnabled && control.MouseClicksEnabled),
                ShowKeystrokes = KeystrokesEnabled && control.KeystrokesEnabled
            };
            if (!effectiveOptions.RequiresInputHooks)
            {
                return;
            }
            // The two lambdas re-read the control's flags each time, so the session can follow
            // later changes without being restarted.
            _inputHooks = WindowsRecordingInputHookSession.Start(
                effectiveOptions,
                control.GetInputClockSnapshot,
                () => _retainMouseInteractionTimeline || control.MouseClicksEnabled,
                () => control.KeystrokesEnabled,
                _mouseCoordinateMapper,
                _eventObserver,
                _retainMouseInteractionTimeline ? _cursorObserver : null,
                _diagnostics,
                _retainMouseInteractionTimeline,
                _recordedWindow);
        }
    }

    public void DisableMouseClicks()
    {
        lock (_stateSync)
        {
            // The exchange makes the call idempotent: only the first caller that sees 1 goes on,
            // and any later call returns here.
            if (Interlocked.Exchange(ref _mouseClicksEnabled, 0) == 0)
            {
                return;
            }

            // With the mouse timeline retained, hooks keep recording clicks and queued click
            // events are kept; only the drawn click overlay is cleared.
            if (!_retainMouseInteractionTimeline)
            {
                // After a stop request, the hook session and queued events are left as they are.
                if (_control?.StopRequested != true)
                {
                    _inputHooks?.DisableMouseClicks();
                    _events?.RemoveAll(
                        item => item.Kind == RecordingOverlayEventKind.MouseClick);
                }
            }
            _compositor?.ClearMouseClicks();
        }
    }

    public void DisableKeystrokes()
    {
        lock (_stateSync)
        {
            if (Interlocked.Exchange(ref _keystrokesEnabled, 0) == 0)
            {
                return;
            }

            // Unlike the mouse path, queued keystroke events are removed even after a stop
            // request; only the hook call is skipped.
            if (_control?.StopRequested != true)
            {
                _inputHooks?.DisableKeystrokes();
            }
            _events?.RemoveAll(
                item => item.Kind == RecordingOverlayEventKind.Keystroke);
            _compositor?.ClearKeystrokes();
        }
    }

    public void CompositeFrame(
        byte[] bgraPixels,
        int width,
        int height,
        int stride,
        TimeSpan activeElapsed)
    {
        ArgumentNullException.ThrowIfNull(bgraPixels);
        // A null list means no hooks and no timeline, so there is nothing to draw.
        if (_events is null)
        {
            return;
        }

        lock (_stateSync)
        {
            // Applies any flags the control has switched off since the last frame before deciding
            // what to draw.
            SynchronizeLiveState();
            bool effectiveMouseClicks = MouseClicksEnabled && !_retainMouseInteractionTimeline;
            bool effectiveKeystrokes = KeystrokesEnabled && !_retainCommandKeyTimeline;
            // Draining happens before the compositor checks, so hook events move into `_events` on
            // every frame even when nothing is drawn.
            _inputHooks?.DrainEventsThrough(activeElapsed, _events);
            if (_compositor is null)
            {
                return;
            }
            // With both overlays off, `Reset` clears compositor state and the frame is left
            // unchanged.
            if (!effectiveMouseClicks && !effectiveKeystrokes)
            {
                _compositor.Reset();
                return;
            }
            _compositor.CompositeFrame(
                bgraPixels,
                width,
                height,
                stride,
                _desktopBounds,
                activeElapsed,
                _events,
                effectiveMouseClicks,
                effectiveKeystrokes);
        }
    }

    private void SynchronizeLiveState()
    {
        RecordingControl? control = _control;
        if (control is null)
        {
            return;
        }
        // Calls the public disable methods, which re-take `_stateSync` and apply the same one-way
        // clearing as an external call.
        if (!control.MouseClicksEnabled)
        {
            DisableMouseClicks();
        }
        if (!control.KeystrokesEnabled)
        {
            DisableKeystrokes();
        }
    }

    /// <summary>
    /// Does nothing before `Start` or after the hooks have been released.
    /// </summary>
    public void RefreshInputClock() => _inputHooks?.RefreshClock();

    /// <summary>
    /// Releases only the hook session. Control subscriptions, queued events and compositor state
    /// stay until `Dispose`.
    /// </summary>
    public void StopAndFlush()
    {
        lock (_stateSync)
        {
            _inputHooks?.Dispose();
            _inputHooks = null;
        }
    }

    public void Dispose()
    {
        lock (_stateSync)
        {
            // Unsubscribes so the control no longer calls into this runtime once it is disposed.
            RecordingControl? control = _control;
            if (control is not null)
            {
                control.InputClockChanged -= RefreshInputClock;
                control.MouseClicksDisabled -= DisableMouseClicks;
                control.KeystrokesDisabled -= DisableKeystrokes;
            }
            _inputHooks?.Dispose();
            _inputHooks = null;
            _control = null;
            _events?.Clear();
            _compositor?.Reset();
        }
    }
}
