/*
 * Runs one full-screen area-picking session over already-captured frames, with one native window
 * per frame, and returns what the user chose: a dragged area, a window, a display, or a cancel.
 * Run creates and shows the windows, then pumps messages until a commit or cancel sets the
 * finished flag. Pointer moves are queued and applied in batches. Mouse and key handlers from the
 * windows move the shared AreaSelectionState and the hover, press and commit fields. With the Dock
 * style, presses and releases take a separate path with area, window and screen modes and dock
 * menus. Every state change ends in InvalidateWindows, which bumps StateStamp and repaints each
 * overlay.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using ecore = GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AreaPickerSession : IDisposable
{
    private const int CursorSizeNwse = 32642;
    private const int CursorSizeNesw = 32643;
    private const int CursorSizeWe = 32644;
    private const int CursorSizeNs = 32645;
    private const int CursorSizeAll = 32646;
    private const int HandleReachDip = 9;
    private const int EdgeReachDip = 5;
    /// <summary>
    /// Cursor shown while dragging; set when a resize, move or fresh drag starts, and returned by
    /// CursorId during the drag.
    /// </summary>
    private int _dragCursor = 32515;
    /// <summary>
    /// True when the current press landed on the dock or happened while a dock menu was open, so
    /// the matching release is swallowed rather than treated as a pick.
    /// </summary>
    private bool _pressOnDock;
    /// <summary>
    /// Tick time of the last click inside the selection, used by IsDoubleClick; reset to 0 after a
    /// double so a third click starts a new pair.
    /// </summary>
    private long _lastAreaClick;
    private DesktopPhysicalPoint _lastAreaClickPoint;
    private readonly IReadOnlyList<AcquiredFrame> _frozenFrames;
    private readonly IReadOnlyList<DisplayDescriptor> _displays;
    private readonly IReadOnlyList<AreaTarget> _windowTargets;
    private readonly IReadOnlyList<AreaTarget> _displayTargets;
    private readonly CancellationToken _cancellation;
    private readonly List<NativeAreaPickerWindow> _windows = [];
    private readonly AreaSelectionState _state;
    private readonly AreaPickerOptions _options;
    private readonly bool _animatedSelectorGlow;
    private readonly AreaDock? _dock;
    private readonly Dictionary<nint, Bitmap> _icons = new();
    private const int ToastDurationMilliseconds = 1400;
    private const double MaximumInputDrainMilliseconds = 4;
    private const int ClickSlopDip = 4;
    private const uint VirtualKeySpace = 32;
    private string _scaleText = string.Empty;
    private long _toastExpiresAt;
    private long _toastShownAt;
    /// <summary>
    /// Latest pointer position not yet applied; QueuePointer overwrites it, so several moves
    /// between flushes collapse into one.
    /// </summary>
    private DesktopPhysicalPoint? _pendingPointer;
    /// <summary>
    /// Point of a press that has not yet moved past the slop distance; it becomes a drag on
    /// movement or a target pick on release.
    /// </summary>
    private DesktopPhysicalPoint? _press;
    private AreaTarget? _pressTarget;
    private AreaTarget? _committedTarget;
    /// <summary>
    /// Bounds for which the scale text and scale display were last computed; RefreshScale skips
    /// work while the bounds are unchanged.
    /// </summary>
    private DesktopPhysicalRect? _scaleBounds;
    private string? _scaleDisplay;
    private bool _finished;
    private bool _disposed;

    internal static IReadOnlyList<WindowDescriptor>? DebugWindows { get; set; }
    internal static bool DebugNoActivate { get; set; }
    internal static AreaDockMode? DebugDockMode { get; set; }
    internal static AreaDockMenu DebugDockMenu { get; set; }

    public AreaPickerSession(
        IReadOnlyList<AcquiredFrame> frozenFrames,
        bool animatedSelectorGlow,
        AreaPickerOptions options,
        CancellationToken cancellation)
    {
        _frozenFrames = frozenFrames;
        _displays = frozenFrames.Select(static frame => frame.Source).ToArray();
        _cancellation = cancellation;
        // Windows are enumerated only when no debug list is set; snap edges come from every
        // enumerated window, but only windows that pass IsPickable become click targets.
        _options = options.Normalize();
        var windows = DebugWindows ?? EnumerateWindows(_displays);
        _windowTargets = windows.Where(IsPickable).Select(AreaTarget.ForWindow).ToArray();
        _displayTargets = _displays.Select(AreaTarget.ForDisplay).ToArray();
        _state = new AreaSelectionState(_displays, CreateSnapTargets(_displays, windows), _options);
        _animatedSelectorGlow = animatedSelectorGlow && UiMotion.Enabled;
        Palette = EditorThemePalette.Resolve(_options.Theme);
        _dock = _options.Style == AreaCaptureStyle.Dock ? new AreaDock(_options) : null;
        // A dock starts with its own aspect ratio, so the selection state is locked to it before
        // the first drag.
        if (_dock is not null)
        {
            _state.ChangeAspect(_dock.AspectRatio);
        }
    }

    public AreaPickerOptions Options => _options;

    public EditorThemePalette Palette { get; }
    public DesktopPhysicalRect? CurrentBounds => _state.Bounds;
    public DesktopPhysicalPoint? Pointer => _state.Pointer;
    public Selection? CurrentSelection => _state.CurrentSelection;
    public bool IsDragging => _state.IsDragging;
    /// <summary>
    /// Snap indicators are hidden while an aspect ratio is locked, even if the state reports a
    /// snap.
    /// </summary>
    public bool PointerSnappedX => _state.PointerSnappedX && !_state.AspectRatio.HasValue;
    public bool PointerSnappedY => _state.PointerSnappedY && !_state.AspectRatio.HasValue;
    public AreaTarget? HoverTarget { get; private set; }
    public bool HasDragged { get; private set; }
    public bool IsFinished => _finished;
    public bool AnimatedSelectorGlow => _animatedSelectorGlow;
    public int StateStamp { get; private set; }
    public bool ShowLoupe => _state.IsDragging && !_state.IsMoving;
    /// <summary>
    /// The key strip shows only without a dock, before any drag, and while no area exists.
    /// </summary>
    public bool ShowKeyStrip => _dock is null && !HasDragged && _state.Bounds is null;
    public AreaDock? Dock => _dock;

    public string ActionText => (_dock?.Purpose ?? _options.Purpose) switch
    {
        AreaPickerPurpose.Video => "Click to record",
        AreaPickerPurpose.Pixels => "Click to select",
        _ => "Click to capture",
    };

    public string? ToastText { get; private set; }
    public float ToastOpacity { get; private set; } = 1;
    public float ToastRise { get; private set; }
    public int ToastFrame { get; private set; }

    public SelectionPickResult Run()
    {
        // BufferedPaintUnInit in the finally block runs only when this init returned a
        // non-negative result.
        var startupInitializedCom =
            NativeMethods.BufferedPaintInit() >= 0;
        try
        {
            CreateWindows();
            ShowWindows();
            RunMessageLoop();
            // Cancellation wins over a committed target or a selection, so a token cancelled while
            // the user commits still yields a Cancelled result.
            if (_cancellation.IsCancellationRequested || _state.IsCancelled)
            {
                return new SelectionPickResult(
                    SelectionPickResultKind.Cancelled,
                    null,
                    "Area capture cancelled.");
            }

            // A window, display or dock target committed by click or key takes priority over any
            // dragged area.
            if (_committedTarget is { } committed)
            {
                return WithDock(CreateTargetResult(committed));
            }

            return WithDock(new SelectionPickResult(
                SelectionPickResultKind.Selected,
                _state.CurrentSelection,
                "Area selected."));
        }
        finally
        {
            DisposeWindows();
            if (startupInitializedCom)
            {
                NativeMethods.BufferedPaintUnInit();
            }
        }
    }

    private SelectionPickResult CreateTargetResult(AreaTarget target)
    {
        // The target is clipped to the virtual desktop first, so a window partly off screen yields
        // only its visible part; if no display holds the clipped area, the result is a Cancelled
        // one with an explanatory message.
        var bounds = target.Bounds.Intersect(ecore::SelectionMath.GetVirtualDesktopBounds(_displays));
        var selection = ecore::SelectionMath.TryCreate(bounds, _displays);
        if (selection is null)
        {
            return new SelectionPickResult(SelectionPickResultKind.Cancelled, null, "The picked window is not on a display.");
        }
        return target.Kind == AreaTargetKind.Display
            ? new SelectionPickResult(SelectionPickResultKind.Selected, selection, "Screen picked.", Display: target.Display)
            : new SelectionPickResult(SelectionPickResultKind.Selected, selection, "Window picked.", Window: target.Window);
    }

    private SelectionPickResult WithDock(SelectionPickResult result)
    {
        if (_dock is null || result.Kind != SelectionPickResultKind.Selected)
        {
            return result;
        }
        // Dock results carry the dock's purpose; the timer is included only when the dock shows a
        // purpose and is otherwise null.
        return result with
        {
            Purpose = _dock.Purpose,
            TimerSeconds = _dock.ShowsPurpose ? _dock.TimerSeconds : null,
        };
    }

    public void PressLeft(DesktopPhysicalPoint point, nint sourceWindow)
    {
        // Pending moves are applied first, so the press is judged against the current pointer and
        // hover state. Capture keeps the release coming to this window even if it happens over
        // another window.
        FlushPointer();
        if (!DebugNoActivate)
        {
            NativeMethods.SetFocus(sourceWindow);
            NativeMethods.SetCapture(sourceWindow);
        }
        if (_dock is not null)
        {
            PressLeftDock(_dock, point);
        }
        else if (_state.Bounds is null)
        {
            // With no area yet, a press only records the point and the target under it;
            // ReleaseLeft commits that target, or FlushPointer turns it into a drag once the
            // pointer moves past the slop.
            _press = point;
            _pressTarget = HoverTarget ?? ResolveTarget(point);
        }
        else
        {
            StartDrag(point);
        }
    }

    private void PlaceDock(DesktopPhysicalPoint? pointer)
    {
        if (_dock is null)
        {
            return;
        }
        // The dock goes on the display under the pointer; with no pointer or no display there, the
        // first display is used.
        _dock.Display = (pointer is { } point ? DisplayTargetAt(point)?.Display : null) ?? _displays[0];
        if (DebugDockMode is { } mode)
        {
            SetDockMode(mode);
        }
        _dock.Menu = DebugDockMenu;
    }

    private AreaDockHit HitDock(DesktopPhysicalPoint point)
    {
        // The first window reporting a dock item wins; a default hit means the point is off the
        // dock on every window.
        foreach (var window in _windows)
        {
            var hit = window.HitDock(point);
            if (hit.Item != default)
            {
                return hit;
            }
        }
        return default;
    }

    private void PressLeftDock(AreaDock dock, DesktopPhysicalPoint point)
    {
        var hit = HitDock(point);
        // Recorded before the branches so ReleaseLeftDock can ignore the release of any press that
        // touched the dock or closed a menu.
        _pressOnDock = dock.Menu != AreaDockMenu.None || hit.Item != default;
        if (dock.Menu != AreaDockMenu.None)
        {
            PressWithMenuOpen(dock, hit);
        }
        else if (hit.Item != default)
        {
            ClickDock(dock, hit.Item);
        }
        else if (dock.Mode == AreaDockMode.Area)
        {
            PressArea(point);
        }
        else
        {
            _press = point;
            _pressTarget = HoverTarget ?? DockTargetAt(dock, point);
        }
        InvalidateWindows();
    }

    private void PressWithMenuOpen(AreaDock dock, AreaDockHit hit)
    {
        // Any press closes the open menu. Picking an option applies it. Pressing the other menu's
        // button opens that menu instead. Pressing the same button leaves both closed, so the
        // button toggles its menu.
        var openMenu = dock.Menu;
        dock.Menu = AreaDockMenu.None;
        if (hit.Item == AreaDockItem.Option && hit.Option >= 0)
        {
            ChooseOption(dock, openMenu, hit.Option);
            return;
        }
        if ((hit.Item is AreaDockItem.Aspect or AreaDockItem.Timer) && MenuFor(hit.Item) != openMenu)
        {
            dock.Menu = MenuFor(hit.Item);
        }
    }

    private void ClickDock(AreaDock dock, AreaDockItem item)
    {
        switch (item)
        {
            case AreaDockItem.Photo:
                dock.Purpose = AreaPickerPurpose.Photo;
                break;
            case AreaDockItem.Video:
                dock.Purpose = AreaPickerPurpose.Video;
                break;
            case AreaDockItem.Area:
                SetDockMode(AreaDockMode.Area);
                break;
            case AreaDockItem.Window:
                SetDockMode(AreaDockMode.Window);
                break;
            case AreaDockItem.Screen:
                SetDockMode(AreaDockMode.Screen);
                break;
            case AreaDockItem.Aspect:
            case AreaDockItem.Timer:
                dock.Menu = MenuFor(item);
                break;
            case AreaDockItem.Primary:
                CommitDock(dock);
                break;
            case AreaDockItem.Close:
                Cancel();
                break;
        }
    }

    private static AreaDockMenu MenuFor(AreaDockItem item) =>
        item == AreaDockItem.Timer ? AreaDockMenu.Timer : AreaDockMenu.Aspect;

    private void ChooseOption(AreaDock dock, AreaDockMenu menu, int option)
    {
        if (menu == AreaDockMenu.Timer)
        {
            // Out-of-range option indices are clamped to the last entry, e.g. option 9 with four
            // timer names selects index 3.
            dock.Timer = Math.Clamp(option, 0, dock.TimerNames.Count - 1);
            return;
        }
        dock.Aspect = Math.Clamp(option, 0, AreaDock.AspectNames.Count - 1);
        // A new aspect choice is passed to the selection state, so its aspect lock follows the
        // dock choice.
        _state.ChangeAspect(dock.AspectRatio);
    }

    private void SetDockMode(AreaDockMode mode)
    {
        if (_dock is null)
        {
            return;
        }
        _dock.Mode = mode;
        // Switching mode discards any area and pending press. In screen mode the dock's display is
        // preselected, so the primary button is enabled before the pointer moves.
        _state.Clear();
        _press = null;
        HoverTarget = mode == AreaDockMode.Screen && _dock.Display is { } display
            ? AreaTarget.ForDisplay(display)
            : null;
    }

    private void CommitDock(AreaDock dock)
    {
        if (dock.Mode == AreaDockMode.Area)
        {
            // In area mode the dock commits only when an area exists, no drag is in progress and
            // the state accepts the commit; otherwise the session stays open.
            _finished = _state.Bounds is not null && !_state.IsDragging && _state.TryCommit();
            return;
        }
        CommitTarget(HoverTarget);
    }

    private void PressArea(DesktopPhysicalPoint point)
    {
        // Handles are checked before the interior, so a press near a corner resizes even if the
        // point is also inside the area. A press outside the area, or with no area, falls through
        // to a fresh press that can start a new drag.
        if (_state.Bounds is { } bounds && !_state.IsDragging)
        {
            var handle = HandleAt(point, bounds);
            if (handle >= 0)
            {
                _dragCursor = HandleCursor(handle);
                _state.BeginResize(handle, point);
                return;
            }
            if (bounds.Contains(point))
            {
                // A second click inside the area within the system double-click time and distance
                // commits it instead of starting a move.
                if (IsDoubleClick(point))
                {
                    _finished = _state.TryCommit();
                    return;
                }
                _dragCursor = CursorSizeAll;
                _state.BeginMove(point);
                return;
            }
        }
        _press = point;
        _pressTarget = null;
    }

    private bool IsDoubleClick(DesktopPhysicalPoint point)
    {
        var now = Environment.TickCount64;
        var size = global::System.Windows.Forms.SystemInformation.DoubleClickSize;
        // Both the time gap and the distance on each axis must be within system limits, e.g. with
        // a 4-by-4 double-click size, clicks at (100,100) then (103,98) qualify.
        var isDouble = now - _lastAreaClick <= global::System.Windows.Forms.SystemInformation.DoubleClickTime
            && Math.Abs(point.X - _lastAreaClickPoint.X) <= size.Width
            && Math.Abs(point.Y - _lastAreaClickPoint.Y) <= size.Height;
        _lastAreaClick = isDouble ? 0 : now;
        _lastAreaClickPoint = point;
        return isDouble;
    }

    private void FlushPointerDock(AreaDock dock, DesktopPhysicalPoint point)
    {
        // Dock hover is cleared while dragging, so the dock does not highlight under a drag that
        // passes over it.
        var hit = _state.IsDragging ? default : HitDock(point);
        dock.Hover = hit;
        // Only area mode turns a press into a drag; in window and screen modes the press stays a
        // pick until release.
        if (_press is { } press && !_state.IsDragging && dock.Mode == AreaDockMode.Area && MovedPastSlop(press, point))
        {
            _press = null;
            _dragCursor = 32515;
            StartDrag(press);
        }
        _state.UpdatePointer(point);
        // The hover target updates only when not dragging, off the dock and with no menu open, so
        // the highlighted window or screen stays put under dock interactions.
        if (!_state.IsDragging && dock.Mode != AreaDockMode.Area && hit.Item == default && dock.Menu == AreaDockMenu.None)
        {
            HoverTarget = DockTargetAt(dock, point);
        }
    }

    private AreaTarget? DockTargetAt(AreaDock dock, DesktopPhysicalPoint point)
    {
        if (dock.Mode == AreaDockMode.Screen)
        {
            return DisplayTargetAt(point);
        }
        foreach (var target in _windowTargets)
        {
            if (target.Bounds.Contains(point))
            {
                return target;
            }
        }
        return null;
    }

    private void ReleaseLeftDock(AreaDock dock, DesktopPhysicalPoint point)
    {
        if (_pressOnDock)
        {
            _pressOnDock = false;
            _press = null;
            return;
        }
        // A press that never became a drag commits, in window or screen mode, the target captured
        // at press time or the one under the release point. In area mode it just ends, since a
        // plain click does not select an area.
        if (_press is not null && !_state.IsDragging)
        {
            _press = null;
            if (dock.Mode != AreaDockMode.Area)
            {
                CommitTarget(_pressTarget ?? DockTargetAt(dock, point));
            }
            return;
        }
        _press = null;
        // Unlike the dockless path, ending a dock drag only finishes the adjustment; the user
        // still commits with the primary button, Enter or a double-click.
        if (_state.IsDragging)
        {
            _state.EndAdjust(point);
            InvalidateWindows();
        }
    }

    private void UpdateDockPrimary()
    {
        if (_dock is null)
        {
            return;
        }
        // The primary button is live in area mode only with a finished area, and in other modes
        // only while a target is hovered.
        _dock.PrimaryEnabled = _dock.Mode == AreaDockMode.Area
            ? _state.Bounds is not null && !_state.IsDragging
            : HoverTarget is not null;
    }

    public int CursorId()
    {
        // Without a dock the cursor never changes; with a dock, an active drag keeps the cursor
        // chosen when it started, and otherwise the live cursor position decides between dock,
        // handle, move and default cursors.
        if (_dock is null)
        {
            return 32515;
        }
        if (_state.IsDragging)
        {
            return _dragCursor;
        }
        if (!NativeMethods.GetCursorPos(out var cursor))
        {
            return 32515;
        }
        var point = new DesktopPhysicalPoint(cursor.X, cursor.Y);
        if (_dock.Menu != AreaDockMenu.None || HitDock(point).Item != default)
        {
            return 32512;
        }
        if (_dock.Mode != AreaDockMode.Area || _state.Bounds is not { } bounds)
        {
            return 32515;
        }
        var handle = HandleAt(point, bounds);
        if (handle >= 0)
        {
            return HandleCursor(handle);
        }
        return bounds.Contains(point) ? CursorSizeAll : 32515;
    }

    public void QueuePointer(DesktopPhysicalPoint point) => _pendingPointer = point;

    private bool FlushPointer()
    {
        if (_pendingPointer is not { } point)
        {
            return false;
        }
        // Cleared before processing, so a queued move is applied once even if this method is
        // called again from a handler.
        _pendingPointer = null;
        if (_dock is not null)
        {
            FlushPointerDock(_dock, point);
            InvalidateWindows();
            return true;
        }

        // A pending press becomes a drag only once the pointer has moved past the slop, and the
        // drag starts from the press point, not the current one, so no distance is lost.
        if (_press is { } press && !_state.IsDragging && MovedPastSlop(press, point))
        {
            _press = null;
            StartDrag(press);
        }
        _state.UpdatePointer(point);
        // Hover tracking stops while dragging or once an area exists, so committing by Enter picks
        // the area rather than a window.
        if (!_state.IsDragging && _state.Bounds is null)
        {
            HoverTarget = ResolveTarget(point);
        }
        InvalidateWindows();
        // True tells the message loop to paint immediately.
        return true;
    }

    private void StartDrag(DesktopPhysicalPoint point)
    {
        _state.BeginDrag(point);
        HasDragged = true;
        HoverTarget = null;
        InvalidateWindows();
    }

    public void ReleaseLeft(DesktopPhysicalPoint point)
    {
        // Any queued move is discarded; the release point is the final position.
        _pendingPointer = null;
        if (!DebugNoActivate)
        {
            NativeMethods.ReleaseCapture();
        }
        if (_dock is not null)
        {
            ReleaseLeftDock(_dock, point);
            return;
        }
        if (_press is not null && !_state.IsDragging)
        {
            _press = null;
            CommitTarget(_pressTarget ?? ResolveTarget(point));
            return;
        }
        _press = null;
        if (!_state.IsDragging)
        {
            return;
        }
        _state.EndDrag(point);
        // The session ends after a dockless drag only if the state produced a selection; a drag
        // with no selection leaves the picker open.
        _finished = _state.CurrentSelection is not null;
        InvalidateWindows();
    }

    private void CommitTarget(AreaTarget? target)
    {
        if (target is null)
        {
            return;
        }
        _committedTarget = target;
        _finished = true;
    }

    public void HandleKey(uint key, bool shift)
    {
        FlushPointer();
        // Key 27 first closes an open dock menu, and only cancels when no menu is open.
        if (key == 27 && _dock is not null && _dock.Menu != AreaDockMenu.None)
        {
            _dock.Menu = AreaDockMenu.None;
        }
        else if (key == 27)
        {
            Cancel();
        }
        else if (key == 13)
        {
            Commit();
        }
        else if (key == 0x20 && !_state.IsDragging)
        {
            // Key 0x20, the value of VirtualKeySpace, picks the display under the pointer, or the
            // first display when no pointer is known; it is ignored mid-drag.
            CommitTarget(_state.Pointer is { } pointer ? DisplayTargetAt(pointer) : _displayTargets[0]);
        }
        else if (key == 67)
        {
            CopyColorUnderPointer(shift);
        }
        else if (_dock is null or { Mode: AreaDockMode.Area })
        {
            _state.HandleArrow(key, shift);
            if (_state.Bounds is not null)
            {
                HoverTarget = null;
            }
        }
        InvalidateWindows();
    }

    private void Commit()
    {
        if (_dock is not null)
        {
            CommitDock(_dock);
        }
        else if (_state.Bounds is not null)
        {
            _finished = _state.TryCommit();
        }
        else
        {
            CommitTarget(HoverTarget);
        }
    }

    private void CopyColorUnderPointer(bool asRgbFunction)
    {
        if (_state.Pointer is not { } pointer)
        {
            return;
        }
        // The first window whose frozen frame contains the pointer supplies the colour; e.g. red
        // 255, green 128, blue 0 becomes "#FF8000", or "rgb(255, 128, 0)" with shift.
        foreach (var window in _windows)
        {
            if (window.TryReadFrozenColor(pointer, out var red, out var green, out var blue))
            {
                var text = asRgbFunction ? $"rgb({red}, {green}, {blue})" : $"#{red:X2}{green:X2}{blue:X2}";
                var result = TextClipboardPublisher.Publish(text);
                ShowToast(result.Published ? "Copied " + text : "Clipboard busy, colour not copied");
                return;
            }
        }
    }

    private void ShowToast(string text)
    {
        var now = Environment.TickCount64;
        // A new rise animation starts only when no toast is showing or the last one has expired;
        // replacing text on a visible toast keeps it in place and just extends its expiry.
        if (ToastText is null || now >= _toastExpiresAt)
        {
            _toastShownAt = now;
        }
        ToastText = text;
        _toastExpiresAt = now + ToastDurationMilliseconds;
        UpdateToastMotion(now);
    }

    private void StepToast(long now)
    {
        if (ToastText is null)
        {
            return;
        }
        // The toast stays in memory through its fade after expiry, then is cleared and the windows
        // repaint once without it.
        var fade = UiMotion.Duration(120);
        if (now >= _toastExpiresAt + fade)
        {
            ToastText = null;
            ToastFrame = 0;
            InvalidateWindows();
        }
        else if (UpdateToastMotion(now))
        {
            InvalidateWindows();
        }
    }

    private bool UpdateToastMotion(long now)
    {
        var rise = UiMotion.Duration(160);
        var fade = UiMotion.Duration(120);
        var opacity = 1f;
        var offset = 0f;
        // Fading after expiry takes precedence over the rise; during the rise opacity follows the
        // eased progress, and the upward offset applies only when movement is enabled.
        if (now >= _toastExpiresAt && fade > 0)
        {
            opacity = 1 - UiMotion.Ease(MotionEasing.Standard, (float)(now - _toastExpiresAt) / fade);
        }
        else if (rise > 0 && now - _toastShownAt < rise)
        {
            var progress = UiMotion.Ease(MotionEasing.Calm, (float)(now - _toastShownAt) / rise);
            opacity = progress;
            offset = UiMotion.MovementEnabled ? 1 - progress : 0;
        }
        ToastOpacity = Math.Clamp(opacity, 0f, 1f);
        ToastRise = offset;
        // The frame number quantizes opacity to 33 steps and offset to 17 steps; since the offset
        // part is at most 16, each pair maps to a distinct number. Example: opacity 0.5 and offset
        // 0.5 give 16*17+8 = 280. Repaints happen only when this number changes.
        var frame = ((int)MathF.Round(ToastOpacity * 32) * 17) + (int)MathF.Round(offset * 16);
        if (frame == ToastFrame)
        {
            return false;
        }
        ToastFrame = frame;
        return true;
    }

    public void Cancel()
    {
        if (!DebugNoActivate)
        {
            NativeMethods.ReleaseCapture();
        }
        _press = null;
        _state.Cancel();
        _finished = true;
    }

    public static DesktopPhysicalPoint ToDesktopPoint(DisplayDescriptor display, nint lParam)
    {
        var value = lParam.ToInt64();
        // The low and high 16 bits are read as signed values, so positions left of or above the
        // window stay negative; e.g. an lParam of 0xFFFE0010 on a display at (1920,0) gives
        // (1936,-2).
        var x = unchecked((short)(value & 0xFFFF));
        var y = unchecked((short)((value >> 16) & 0xFFFF));
        return new DesktopPhysicalPoint(display.PhysicalBounds.Left + x, display.PhysicalBounds.Top + y);
    }

    public DesktopPhysicalRect? GetSelectionForDisplay(DisplayDescriptor display)
    {
        var bounds = _state.Bounds?.Intersect(display.PhysicalBounds);
        // Displays the selection does not overlap, or only touch with zero width or height, get
        // null.
        return bounds is { Width: > 0, Height: > 0 } value ? value : null;
    }

    public bool ShouldDrawScaleLabel(DisplayDescriptor display)
    {
        RefreshScale();
        return string.Equals(_scaleDisplay, display.DeviceName, StringComparison.Ordinal);
    }

    public string CurrentScaleText
    {
        get
        {
            RefreshScale();
            return _scaleText;
        }
    }

    private void RefreshScale()
    {
        // Cached by bounds so the percentage is worked out once per change, not on every paint.
        if (_scaleBounds == _state.Bounds)
        {
            return;
        }
        _scaleBounds = _state.Bounds;
        var selection = _state.Bounds is { } bounds ? ecore::SelectionMath.TryCreate(bounds, _displays) : null;
        // The first slice's display is the one that draws the label, so exactly one display shows
        // it.
        _scaleDisplay = selection?.Slices[0].Display.DeviceName;
        // A metadata value that parses as a number shows as a percentage, e.g. "1.25" becomes
        // "125%"; any other value shows "mixed scale".
        _scaleText = selection is null ? string.Empty :
            double.TryParse(selection.CaptureScaleMetadata, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) ?
                $"{scale * 100:0}%" :
                "mixed scale";
    }

    public Bitmap? GetIcon(nint window)
    {
        // Icons are loaded once per window handle and kept, null results included, until Dispose
        // frees them.
        if (!_icons.TryGetValue(window, out var icon))
        {
            icon = AreaPickerWindowIcons.Load(window);
            _icons.Add(window, icon);
        }
        return icon;
    }

    public void InvalidateWindows()
    {
        UpdateDockPrimary();
        // Windows can compare StateStamp to see that state changed since their last paint.
        StateStamp++;
        foreach (var window in _windows)
        {
            window.InvalidateOverlay();
        }
    }

    private AreaTarget? ResolveTarget(DesktopPhysicalPoint point)
    {
        // Windows are checked before displays, and the first window in list order whose bounds
        // contain the point wins where windows overlap.
        foreach (var target in _windowTargets)
        {
            if (target.Bounds.Contains(point))
            {
                return target;
            }
        }
        return DisplayTargetAt(point);
    }

    private AreaTarget? DisplayTargetAt(DesktopPhysicalPoint point)
    {
        foreach (var target in _displayTargets)
        {
            if (target.Bounds.Contains(point))
            {
                return target;
            }
        }
        return null;
    }

    private bool MovedPastSlop(DesktopPhysicalPoint press, DesktopPhysicalPoint point)
    {
        // The slop scales with the DPI of the display under the press, with a floor of 3: at 144
        // DPI it is 4*144/96 = 6, so a move of (4,4), squared distance 32, is still a click while
        // (5,4), 41, starts a drag. Squared values avoid a square root.
        var dpi = DisplayTargetAt(press)?.Display?.DpiX ?? 96;
        var slop = Math.Max(3, 4 * (double.IsFinite(dpi) && dpi > 0 ? dpi : 96) / 96);
        var dx = point.X - press.X;
        var dy = point.Y - press.Y;
        return ((double)dx * dx) + ((double)dy * dy) >= slop * slop;
    }

    /// <summary>
    /// Windows with these class names are left out of click targets but still add snap edges.
    /// </summary>
    private static bool IsPickable(WindowDescriptor window) => window.ClassName is not ("Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd");

    private void CreateWindows()
    {
        for (var index = 0; index < _frozenFrames.Count; index++)
        {
            _windows.Add(new NativeAreaPickerWindow(this, _frozenFrames[index], index));
        }
    }

    private void ShowWindows()
    {
        foreach (var window in _windows)
        {
            window.Show();
        }
        if (!DebugNoActivate)
        {
            // The first window takes foreground and focus, so keys reach the session without a
            // click.
            var window = _windows[0].WindowHandle;
            NativeMethods.SetForegroundWindow(window);
            NativeMethods.SetFocus(window);
        }
        // The initial pointer is applied right away, so the hover highlight and dock placement
        // show on the first paint.
        var hasPointer = NativeMethods.GetCursorPos(out var point);
        PlaceDock(hasPointer ? new DesktopPhysicalPoint(point.X, point.Y) : null);
        if (hasPointer)
        {
            QueuePointer(new DesktopPhysicalPoint(point.X, point.Y));
            FlushPointer();
        }
        InvalidateWindows();
    }

    private void RunMessageLoop()
    {
        var message = default(NativeMethods.Message);
        var nextAnimationFrameAt = Environment.TickCount64;
        // Each pass drains messages, applies queued moves and paints if any, advances fades and
        // the toast, steps the selector glow at its interval, then sleeps up to 8 ms unless the
        // session has ended.
        while (!_finished && !_cancellation.IsCancellationRequested)
        {
            DrainMessages(ref message);
            if (!_finished && FlushPointer())
            {
                foreach (var window in _windows)
                {
                    window.PaintNow();
                }
            }
            var now = Environment.TickCount64;
            foreach (var window in _windows)
            {
                window.StepFade(now);
            }
            StepToast(now);
            if (_animatedSelectorGlow && _state.Bounds is not null && now >= nextAnimationFrameAt)
            {
                foreach (var window in _windows)
                {
                    window.PaintAnimatedSelectorFrame(now);
                }
                nextAnimationFrameAt = now + NativeAreaPicker.AnimationIntervalMilliseconds;
            }
            if (!_finished && !_cancellation.IsCancellationRequested)
            {
                NativeMethods.MsgWaitForMultipleObjectsEx(
                    0,
                    nint.Zero,
                    8,
                    0x4FF,
                    4);
            }
        }
        // External cancellation goes through Cancel, so the state and capture end the same way as
        // a user cancel.
        if (_cancellation.IsCancellationRequested)
        {
            Cancel();
        }
    }

    private void DrainMessages(ref NativeMethods.Message message)
    {
        var start = Stopwatch.GetTimestamp();
        // Messages are drained until the queue is empty. Once a pointer move is pending, draining
        // stops after the 4 ms budget so the move is applied and painted promptly. It also stops
        // as soon as a handler finishes the session.
        while (NativeMethods.PeekMessage(ref message, nint.Zero, 0, 0, NativeMethods.PmRemove))
        {
            // A quit message cancels the session and ends draining.
            if (message.MessageId == NativeMethods.WmQuit)
            {
                Cancel();
                break;
            }
            NativeMethods.TranslateMessage(ref message);
            NativeMethods.DispatchMessage(ref message);
            if (!_finished && (_pendingPointer is null || Stopwatch.GetElapsedTime(start).TotalMilliseconds < MaximumInputDrainMilliseconds))
            {
                continue;
            }
            break;
        }
    }

    private void DisposeWindows()
    {
        if (!DebugNoActivate)
        {
            NativeMethods.ReleaseCapture();
        }
        // Windows are disposed newest first, and the list is cleared, so later calls from Run and
        // Dispose find nothing left to dispose.
        for (var index = _windows.Count - 1; index >= 0; index--)
        {
            _windows[index].Dispose();
        }
        _windows.Clear();
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        DisposeWindows();
        foreach (var icon in _icons.Values)
        {
            icon?.Dispose();
        }
        _icons.Clear();
    }
    private static IReadOnlyList<WindowDescriptor> EnumerateWindows(IReadOnlyList<DisplayDescriptor> displays)
    {
        try
        {
            return WindowEnumerator.GetEligibleWindows(displays, (uint)Environment.ProcessId);
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException)
        {
            // Losing window targets must not take the existing screenshot flow down.
            return Array.Empty<WindowDescriptor>();
        }
    }

    private static AreaSnapTargets CreateSnapTargets(IReadOnlyList<DisplayDescriptor> displays, IReadOnlyList<WindowDescriptor> windows)
    {
        // Sets drop repeated edges, e.g. two displays sharing the x=1920 edge add it once, and the
        // sorted arrays list each edge once in ascending order.
        var horizontal = new HashSet<int>();
        var vertical = new HashSet<int>();
        foreach (var display in displays)
        {
            horizontal.Add(display.PhysicalBounds.Left);
            horizontal.Add(display.PhysicalBounds.Right);
            vertical.Add(display.PhysicalBounds.Top);
            vertical.Add(display.PhysicalBounds.Bottom);
        }
        foreach (var window in windows)
        {
            // Content bounds are used when they have positive size; otherwise the capture bounds
            // supply the edges.
            var bounds = window.ContentBounds is { Width: > 0, Height: > 0 }
                ? window.ContentBounds
                : window.CaptureBounds;
            horizontal.Add(bounds.Left);
            horizontal.Add(bounds.Right);
            vertical.Add(bounds.Top);
            vertical.Add(bounds.Bottom);
        }
        return new AreaSnapTargets(horizontal.Order().ToArray(), vertical.Order().ToArray());
    }

    private static int EdgeAt(DesktopPhysicalPoint point, DesktopPhysicalRect bounds, int reach)
    {
        // The left edge is tested first, then right, top and bottom, so near a corner the vertical
        // edges win; the returned numbers match the edge handle numbers used by HandleCursor, and
        // -1 means no edge is within reach.
        var insideY = point.Y >= bounds.Top && point.Y <= bounds.Bottom;
        var insideX = point.X >= bounds.Left && point.X <= bounds.Right;
        if (insideY && Math.Abs(point.X - bounds.Left) <= reach) return 7;
        if (insideY && Math.Abs(point.X - bounds.Right) <= reach) return 3;
        if (insideX && Math.Abs(point.Y - bounds.Top) <= reach) return 1;
        return insideX && Math.Abs(point.Y - bounds.Bottom) <= reach ? 5 : -1;
    }

    /// <summary>
    /// Handles 0 and 4 take the diagonal NWSE cursor, 2 and 6 the NESW one, 1 and 5 the vertical
    /// one, and all others, including 3 and 7, the horizontal one.
    /// </summary>
    private static int HandleCursor(int handle) => handle switch
    {
        0 or 4 => CursorSizeNwse,
        2 or 6 => CursorSizeNesw,
        1 or 5 => CursorSizeNs,
        _ => CursorSizeWe,
    };
}
