/*
 * Shows one topmost popup window per display that holds a frozen capture of that display and lets
 * the user pick a window, the whole screen or a dragged area. The constructor turns the captured
 * frame into pinned 32-bit pixel buffers and registers a uniquely named window class, and Show
 * then places the window and starts its fade. InvalidateOverlay rebuilds an OverlayLayout of every
 * on-screen rectangle from the shared AreaPickerSession, compares it with the previous layout and
 * invalidates only the regions that differ. The window procedure passes pointer and key input back
 * to the session. WM_PAINT draws through buffered paint, clipped to the update region, and Dispose
 * releases the sprites, the GDI regions, the window and the pinned buffers.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Per-monitor frozen overlay used to pick a capture area.
/// </summary>
internal sealed partial class NativeAreaPickerWindow : IDisposable
{
    /// <summary>
    /// Key and action pairs drawn once into the key-strip sprite by ComputeKeys, in this order.
    /// </summary>
    private static readonly (string Key, string Action)[] MagneticKeys =
    [
        ("Click", "window"),
        ("Drag", "area"),
        ("Space", "whole screen"),
        ("Esc", "cancel")
    ];

    /// <summary>
    /// Size of the loupe's sample grid on each side. The loupe diameter is rounded to a multiple of
    /// this, so every cell is the same whole number of pixels. LoupeSamples / 2 = 7 is the index of
    /// the centre cell that PaintLoupe outlines.
    /// </summary>
    private const int LoupeSamples = 15;
    /// <summary>
    /// Nominal length of the selection-border fade-in. It is passed through UiMotion.Duration
    /// before use.
    /// </summary>
    private const int SelectionRampMs = 100;

    /// <summary>
    /// Process-wide counter, incremented atomically in the constructor, so each overlay gets its
    /// own window class name.
    /// </summary>
    private static int _windowClassId;

    /// <summary>
    /// Shared picker state. This window reads the pointer, hover target, selection, dock and toast
    /// from it, and sends mouse and key input back to it.
    /// </summary>
    private readonly AreaPickerSession _session;
    private readonly AcquiredFrame _frame;
    private readonly DisplayDescriptor _display;
    /// <summary>
    /// Each sprite caches one pre-rendered piece of chrome. Its Content string records what it was
    /// rendered from, so the Compute methods re-render only when that changes. Its Version is
    /// copied into the layout so InvalidateOverlay can detect a redraw even when the sprite has not
    /// moved.
    /// </summary>
    private readonly AreaPickerSprite _chip = new();
    private readonly AreaPickerSprite _keys = new();
    private readonly AreaPickerSprite _pill = new();
    private readonly AreaPickerSprite _readout = new();
    private readonly AreaPickerSprite _toast = new();
    private readonly AreaPickerSprite _loupeShadow = new();
    private readonly AreaPickerSprite _dockSprite = new();
    private readonly AreaPickerSprite _menuSprite = new();
    /// <summary>
    /// Crosshair cursor sized for this display's DPI. It is used as the class cursor and whenever
    /// the session asks for the cross cursor.
    /// </summary>
    private readonly nint _crosshair;
    /// <summary>
    /// Holding the delegate in a field keeps it reachable while the window class holds its function
    /// pointer. A delegate kept only in a local could be collected while native code still calls
    /// it.
    /// </summary>
    private readonly NativeMethods.WindowProc _windowProcedure;
    private readonly string _className;
    /// <summary>
    /// Frozen frame as 4 bytes per pixel in blue, green, red order, rows top-down, width × height
    /// pixels. The colour readout, the loupe and the undimmed target area all read from this
    /// buffer.
    /// </summary>
    private readonly byte[] _originalPixels;
    /// <summary>
    /// Darkened copy of the frame, built by CreateDimPixels from the original bytes.
    /// </summary>
    private readonly byte[] _dimPixels;
    /// <summary>
    /// Pinned so AddrOfPinnedObject stays valid for SetDIBitsToDevice. Both handles are freed in
    /// Dispose, or in the constructor's catch if window setup fails.
    /// </summary>
    private readonly GCHandle _originalHandle;
    private readonly GCHandle _dimHandle;
    private readonly AreaPickerChrome _chrome;
    /// <summary>
    /// Geometry returned when the dock sprite is rendered. It gives the hit areas and the menu
    /// anchor, and stays null until the dock has been rendered once.
    /// </summary>
    private AreaDockGeometry? _dockGeometry;
    private AreaDockMenuGeometry? _menuGeometry;
    /// <summary>
    /// Not readonly because it is passed by ref to SetDIBitsToDevice.
    /// </summary>
    private NativeMethods.BitmapInfo _bitmapInfo;
    private Bitmap? _loupeImage;
    /// <summary>
    /// The hover target object and action text the chip was last rendered for. A change in either
    /// forces a re-render.
    /// </summary>
    private AreaTarget? _chipTarget;
    private string? _chipAction;
    private nint _windowHandle;
    /// <summary>
    /// Shift state tracked from key-down and key-up messages and passed to the session with every
    /// other key.
    /// </summary>
    private bool _shiftDown;
    private bool _disposed;
    private OverlayFade? _fade;
    /// <summary>
    /// Progress of the selection-border fade, from 0 to 1. _rampStart holds the tick of the first
    /// step, and 0 means the fade has not started.
    /// </summary>
    private float _ramp;
    private long _rampStart;
    /// <summary>
    /// Session StateStamp at which _layout was last computed. The value -1 never matches a stamp,
    /// so it marks the layout as not yet computed.
    /// </summary>
    private int _layoutStamp = -1;
    /// <summary>
    /// Most recent layout. Its default value has Valid false, which makes the first
    /// InvalidateOverlay repaint the whole window.
    /// </summary>
    private OverlayLayout _layout;
    /// <summary>
    /// Four GDI regions created once and rewritten in place. The dirty region collects areas to
    /// invalidate, the scratch region holds one rectangle at a time, the xor region holds the
    /// difference between old and new targets, and the update region receives the window's update
    /// area in Paint.
    /// </summary>
    private nint _dirtyRegion;
    private nint _scratchRegion;
    private nint _xorRegion;
    private nint _updateRegion;
    private bool _dirtyAny;
    /// <summary>
    /// PAINTSTRUCT shared by the BeginPaint and EndPaint calls of a single Paint.
    /// </summary>
    private AreaPickerGdi.PaintStruct _paintStruct;

    /// <summary>
    /// The pixel buffers are pinned and the bitmap header is built before the window exists,
    /// because painting reads them. If class registration or window creation throws, the catch
    /// frees the chrome and both pins and then rethrows.
    /// </summary>
    public NativeAreaPickerWindow(AreaPickerSession session, AcquiredFrame frame, int index)
    {
        _session = session;
        _frame = frame;
        _display = frame.Source;
        _crosshair = CrosshairCursor.Handle(_display.DpiX);
        _windowProcedure = WindowProcedure;
        // Combines the process id, the counter and the display index, for example
        // "GaldaVio.Pro.Area.<pid>.3.0". A class registered by an earlier overlay in the same
        // process therefore never clashes with a new one.
        _className = $"GaldaVio.Pro.Area.{Environment.ProcessId}.{Interlocked.Increment(ref _windowClassId)}.{index}";
        _originalPixels = AreaPickerGdi.FramePixels(frame);
        _dimPixels = AreaPickerGdi.CreateDimPixels(_originalPixels);
        _originalHandle = GCHandle.Alloc(_originalPixels, GCHandleType.Pinned);
        _dimHandle = GCHandle.Alloc(_dimPixels, GCHandleType.Pinned);
        // Describes the frame to GDI as a top-down 32-bit bitmap of the frame's size.
        _bitmapInfo = CreateBitmapInfo(frame.Width, frame.Height);
        _chrome = new AreaPickerChrome(session.Palette, _display.DpiX);
        try
        {
            RegisterWindowClass();
            _windowHandle = CreateWindow();
            // The regions start empty. Later updates reshape them with SetRectRgn and CombineRgn
            // rather than creating new regions each time.
            _dirtyRegion = AreaPickerGdi.CreateRectRgn(0, 0, 0, 0);
            _scratchRegion = AreaPickerGdi.CreateRectRgn(0, 0, 0, 0);
            _xorRegion = AreaPickerGdi.CreateRectRgn(0, 0, 0, 0);
            _updateRegion = AreaPickerGdi.CreateRectRgn(0, 0, 0, 0);
        }
        catch
        {
            _chrome.Dispose();
            _dimHandle.Free();
            _originalHandle.Free();
            throw;
        }
    }

    public nint WindowHandle => _windowHandle;

    /// <summary>
    /// With motion turned off, the ramp reads as 1, so the selection border is fully opaque from
    /// the start.
    /// </summary>
    private float CurrentRamp => UiMotion.Enabled ? _ramp : 1;

    /// <summary>
    /// Paints any pending invalidation immediately.
    /// </summary>
    public void PaintNow()
    {
        // UpdateWindow sends WM_PAINT straight away if any area is invalid, and does nothing
        // otherwise.
        if (_windowHandle != 0) NativeMethods.UpdateWindow(_windowHandle);
    }

    /// <summary>
    /// Advances the window fade and the selection ramp by one animation tick. It returns only
    /// whether the fade changed, because the ramp invalidates its own areas.
    /// </summary>
    public bool StepFade(long now)
    {
        bool changed = _fade?.Step(now) ?? false;
        StepSelectionRamp(now);
        return changed;
    }

    /// <summary>
    /// The 100 ms selection-border entrance ramp. Invalidates the
    /// selection rectangle with its border, plus the pill.
    /// </summary>
    private void StepSelectionRamp(long now)
    {
        // Stops once the ramp is complete, when there is no window, or when motion is disabled.
        // CurrentRamp then reports 1.
        if (_ramp >= 1 || _windowHandle == 0 || !UiMotion.Enabled) return;
        if (_session.GetSelectionForDisplay(_display) is not { } rect) return;
        // The first tick on which a selection exists on this display sets the start time, so the
        // ramp runs from that point.
        if (_rampStart == 0) _rampStart = now;
        // Elapsed time divided by the scaled duration, clamped to [0, 1]. For example, 40 elapsed
        // out of a 100 duration gives 0.4. Math.Max(1, ...) avoids dividing by zero when Duration
        // returns 0.
        _ramp = Math.Clamp((float)(now - _rampStart) / Math.Max(1, UiMotion.Duration(SelectionRampMs)), 0, 1);
        // The selection is in desktop coordinates, so the display origin is subtracted to get
        // window coordinates. The 4 dp pad covers the shadow and border rings drawn outside the
        // rectangle.
        int pad = _chrome.Dip(4);
        int left = rect.Left - _display.PhysicalBounds.Left;
        int top = rect.Top - _display.PhysicalBounds.Top;
        InvalidateClamped(left - pad, top - pad, left + rect.Width + pad, top + rect.Height + pad);
        // The pill is repainted as well. EnsureLayout supplies its current rectangle.
        var rectangle = EnsureLayout().Pill;
        InvalidateClamped(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
    }

    /// <summary>
    /// Clamps the rectangle to the frame and skips it if nothing is left. For example, (-5, -5, 10,
    /// 10) becomes (0, 0, 10, 10). The false argument leaves the background unerased.
    /// </summary>
    private void InvalidateClamped(int left, int top, int right, int bottom)
    {
        var rectangle = new NativeMethods.PhysicalRectNative
        {
            Left = Math.Max(0, left),
            Top = Math.Max(0, top),
            Right = Math.Min(_frame.Width, right),
            Bottom = Math.Min(_frame.Height, bottom)
        };
        if (rectangle.Right > rectangle.Left && rectangle.Bottom > rectangle.Top)
        {
            NativeMethods.InvalidateRect(_windowHandle, ref rectangle, false);
        }
    }

    public void Show()
    {
        var bounds = _display.PhysicalBounds;
        // The fade is created and prepared before the window is shown.
        _fade = new OverlayFade(_windowHandle, 120);
        _fade.Prepare();
        // In the debug no-activate mode, the window is positioned and shown without taking focus.
        uint extraFlags = AreaPickerSession.DebugNoActivate ? NativeMethods.SwpNoActivate : 0;
        // 0x0040: SWP_SHOWWINDOW.
        if (!NativeMethods.SetWindowPos(
                _windowHandle, new nint(-1), bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                0x0040u | extraFlags))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "GaldaVio Pro could not position the area-selection overlay.");
        }
        NativeMethods.ShowWindow(_windowHandle, AreaPickerSession.DebugNoActivate ? NativeMethods.SwShowNoActivate : NativeMethods.SwShow);
        // Forces the first paint synchronously, so the frozen frame is on screen as soon as Show
        // returns.
        NativeMethods.UpdateWindow(_windowHandle);
    }

    /// <summary>
    /// Recomputes the layout and invalidates only what changed between the old and new layout.
    /// </summary>
    public void InvalidateOverlay()
    {
        if (_windowHandle == 0) return;
        OverlayLayout previous = _layout;
        OverlayLayout next = ComputeLayout();
        _layout = next;
        // The stamp is recorded even when nothing changed, so EnsureLayout can tell the layout is
        // current.
        _layoutStamp = _session.StateStamp;
        if (previous.SameAs(next)) return;
        // With no previous layout, or if any working region is missing, the whole window is
        // invalidated instead of diffing.
        if (!previous.Valid || _dirtyRegion == 0 || _scratchRegion == 0 || _xorRegion == 0)
        {
            NativeMethods.InvalidateRect(_windowHandle, 0, false);
            return;
        }
        // Resets the dirty region to empty, then each Add method unions its rectangles into it.
        AreaPickerGdi.SetRectRgn(_dirtyRegion, 0, 0, 0, 0);
        _dirtyAny = false;
        AddTargetDirty(previous, next);
        AddGuideDirty(previous, next);
        // The loupe's pixels depend on the pointer, so a pointer move counts as a content change
        // even when the loupe is clamped and stays in place.
        AddSlotDirty(previous.Loupe, next.Loupe, previous.PointerX != next.PointerX || previous.PointerY != next.PointerY);
        AddSlotDirty(previous.Readout, next.Readout, previous.ReadoutVersion != next.ReadoutVersion);
        AddSlotDirty(previous.Chip, next.Chip, previous.ChipVersion != next.ChipVersion);
        AddSlotDirty(previous.Keys, next.Keys, previous.KeysVersion != next.KeysVersion);
        AddSlotDirty(previous.Pill, next.Pill, previous.PillVersion != next.PillVersion);
        // The toast also repaints when its animation frame changes, not only its text or version.
        AddSlotDirty(previous.Toast, next.Toast, previous.ToastVersion != next.ToastVersion || previous.ToastFrame != next.ToastFrame);
        AddSlotDirty(previous.Dock, next.Dock, previous.DockVersion != next.DockVersion);
        AddSlotDirty(previous.Menu, next.Menu, previous.MenuVersion != next.MenuVersion);
        // If every part matched, nothing is invalidated.
        if (!_dirtyAny) return;
        AreaPickerGdi.InvalidateRgn(_windowHandle, _dirtyRegion, false);
    }

    /// <summary>
    /// The loupe and raw pixel readout sample the frozen capture directly,
    /// so the colour shown in the loupe is exactly the one a picker reports.
    /// </summary>
    public bool TryReadFrozenColor(DesktopPhysicalPoint point, out byte red, out byte green, out byte blue)
    {
        // All three outputs are zero whenever the method returns false.
        red = green = blue = 0;
        if (!_display.PhysicalBounds.Contains(point)) return false;
        // Converts to frame coordinates. The clamp keeps the index inside the buffer whatever edge
        // points Contains accepts.
        int left = Math.Clamp(point.X - _display.PhysicalBounds.Left, 0, _frame.Width - 1);
        int top = Math.Clamp(point.Y - _display.PhysicalBounds.Top, 0, _frame.Height - 1);
        // Four bytes per pixel, row by row. For example, on a 1920-wide frame, point (10, 2) gives
        // (2 × 1920 + 10) × 4 = 15400. Checked arithmetic throws instead of wrapping.
        int index = checked((top * _frame.Width + left) * 4);
        // The buffer is in blue, green, red order, so the bytes are read in reverse of RGB.
        blue = _originalPixels[index + 0];
        green = _originalPixels[index + 1];
        red = _originalPixels[index + 2];
        return true;
    }

    /// <summary>
    /// Marks the areas affected by a change in target kind, rectangle, corner radius or handle
    /// count.
    /// </summary>
    private void AddTargetDirty(in OverlayLayout previous, in OverlayLayout next)
    {
        if (previous.TargetKind == next.TargetKind && RectEquals(previous.Target, next.Target)
            && previous.TargetRadius == next.TargetRadius && previous.Handles == next.Handles) return;
        // A 28 dp pad covers the outline, handles and shadow drawn around the target edge. Bands
        // of that width along both the old and new edges are invalidated.
        int pad = _chrome.Dip(28);
        AddBorderRing(previous, pad);
        AddBorderRing(next, pad);
        // When both layouts have a target, only the XOR of the two rectangles is added inside
        // them, which is the area that switches between dimmed and original pixels. For example,
        // widening a target from 100 to 120 px adds a 20 px strip.
        if (previous.TargetKind != AreaLayoutTarget.None && next.TargetKind != AreaLayoutTarget.None)
        {
            var previousRect = previous.Target;
            var nextRect = next.Target;
            AreaPickerGdi.SetRectRgn(_scratchRegion, previousRect.Left, previousRect.Top, previousRect.Right, previousRect.Bottom);
            AreaPickerGdi.SetRectRgn(_xorRegion, nextRect.Left, nextRect.Top, nextRect.Right, nextRect.Bottom);
            AreaPickerGdi.CombineRgn(_xorRegion, _scratchRegion, _xorRegion, AreaPickerGdi.RgnXor);
            AreaPickerGdi.CombineRgn(_dirtyRegion, _dirtyRegion, _xorRegion, AreaPickerGdi.RgnOr);
            _dirtyAny = true;
            return;
        }
        // When one side has no target, that side's rectangle is default (empty) and AddDirty skips
        // it. The other side's whole target, grown by the pad, is invalidated.
        AddDirty(previous.TargetKind == AreaLayoutTarget.None ? default : previous.Target, pad);
        AddDirty(next.TargetKind == AreaLayoutTarget.None ? default : next.Target, pad);
    }

    /// <summary>
    /// Guides are positioned from the target, so a moved target also redraws them even if the guide
    /// coordinates are unchanged.
    /// </summary>
    private void AddGuideDirty(in OverlayLayout previous, in OverlayLayout next)
    {
        if (previous.GuideX == next.GuideX && previous.GuideY == next.GuideY && RectEquals(previous.Target, next.Target)) return;
        AddDirty(GuideRectX(previous), 1);
        AddDirty(GuideRectY(previous), 1);
        AddDirty(GuideRectX(next), 1);
        AddDirty(GuideRectY(next), 1);
    }

    /// <summary>
    /// Invalidates both the old and new slot, so a moved or resized sprite clears its old place and
    /// draws in its new one.
    /// </summary>
    private void AddSlotDirty(NativeMethods.PhysicalRectNative before, NativeMethods.PhysicalRectNative after, bool contentChanged)
    {
        if (!contentChanged && RectEquals(before, after)) return;
        AddDirty(before, 1);
        AddDirty(after, 1);
    }

    /// <summary>
    /// Four bands of width 2 × pad centred on the target's edges. The top and bottom bands span the
    /// full width plus the pad, and the side bands fill the gap between them, so the interior is
    /// never included.
    /// </summary>
    private void AddBorderRing(in OverlayLayout layout, int pad)
    {
        if (layout.TargetKind == AreaLayoutTarget.None) return;
        var target = layout.Target;
        AddDirty(target.Left - pad, target.Top - pad, target.Right + pad, target.Top + pad);
        AddDirty(target.Left - pad, target.Bottom - pad, target.Right + pad, target.Bottom + pad);
        AddDirty(target.Left - pad, target.Top + pad, target.Left + pad, target.Bottom - pad);
        AddDirty(target.Right - pad, target.Top + pad, target.Right + pad, target.Bottom - pad);
    }

    /// <summary>
    /// Empty or inverted rectangles, including default ones, are ignored before growing. Otherwise
    /// each side grows by inflate pixels.
    /// </summary>
    private void AddDirty(NativeMethods.PhysicalRectNative rectangle, int inflate)
    {
        if (rectangle.Right <= rectangle.Left || rectangle.Bottom <= rectangle.Top) return;
        AddDirty(rectangle.Left - inflate, rectangle.Top - inflate, rectangle.Right + inflate, rectangle.Bottom + inflate);
    }

    /// <summary>
    /// Clamps to the frame so off-screen parts of the target never enter the region. Anything that
    /// becomes empty is dropped.
    /// </summary>
    private void AddDirty(int left, int top, int right, int bottom)
    {
        left = Math.Clamp(left, 0, _frame.Width);
        right = Math.Clamp(right, 0, _frame.Width);
        top = Math.Clamp(top, 0, _frame.Height);
        bottom = Math.Clamp(bottom, 0, _frame.Height);
        if (right <= left || bottom <= top) return;
        AreaPickerGdi.SetRectRgn(_scratchRegion, left, top, right, bottom);
        AreaPickerGdi.CombineRgn(_dirtyRegion, _dirtyRegion, _scratchRegion, AreaPickerGdi.RgnOr);
        _dirtyAny = true;
    }

    private static bool RectEquals(NativeMethods.PhysicalRectNative a, NativeMethods.PhysicalRectNative b) =>
        a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;

    private static NativeMethods.PhysicalRectNative Rect(int left, int top, int right, int bottom) =>
        new() { Left = left, Top = top, Right = right, Bottom = bottom };

    /// <summary>
    /// Treats edges as half-open: rectangles that only touch do not intersect.
    /// </summary>
    private static bool Intersects(NativeMethods.PhysicalRectNative a, NativeMethods.PhysicalRectNative b) =>
        a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    /// <summary>
    /// Builds the layout in dependency order. Target comes before guides, chip and pill, which read
    /// TargetKind. Dock comes before menu, chip and toast, which place themselves around it. Keys
    /// come before toast, which lifts above the strip. GuideX and GuideY start at int.MinValue,
    /// meaning no guide.
    /// </summary>
    private OverlayLayout ComputeLayout()
    {
        OverlayLayout layout = new() { Valid = true, GuideX = int.MinValue, GuideY = int.MinValue, ToastFrame = _session.ToastFrame };
        // Pointer coordinates are set only when the pointer is on this display. HasPointer gates
        // the pointer-driven parts.
        if (_session.Pointer is DesktopPhysicalPoint pointer && _display.PhysicalBounds.Contains(pointer))
        {
            layout.HasPointer = true;
            layout.PointerX = pointer.X - _display.PhysicalBounds.Left;
            layout.PointerY = pointer.Y - _display.PhysicalBounds.Top;
        }
        ComputeTarget(ref layout);
        ComputeGuides(ref layout);
        ComputeDock(ref layout);
        ComputeMenu(ref layout);
        ComputeChip(ref layout);
        ComputeKeys(ref layout);
        ComputePill(ref layout);
        ComputeLoupe(ref layout);
        ComputeToast(ref layout);
        return layout;
    }

    /// <summary>
    /// Picks the rectangle shown undimmed: the committed selection if there is one, otherwise the
    /// hover target. Both are stored unclipped, in window coordinates, so they may extend past the
    /// window.
    /// </summary>
    private void ComputeTarget(ref OverlayLayout layout)
    {
        var displayBounds = _display.PhysicalBounds;
        // A committed drag outranks every other rectangle.
        if (_session.CurrentBounds is { } committedBounds)
        {
            // A selection that does not reach this display leaves no target here. The return below
            // still stops the hover target from being used.
            if (_session.GetSelectionForDisplay(_display) is { } clipped)
            {
                layout.TargetKind = AreaLayoutTarget.Selection;
                layout.Target = Rect(committedBounds.Left - displayBounds.Left, committedBounds.Top - displayBounds.Top,
                    committedBounds.Right - displayBounds.Left, committedBounds.Bottom - displayBounds.Top);
                // No handles when hidden, 4 (corners only) when the aspect ratio is locked, 8
                // otherwise.
                layout.Handles = !_session.ShowHandles ? 0 : _session.AspectLocked ? 4 : 8;
            }
            return;
        }
        var hover = _session.HoverTarget;
        if (hover is null) return;
        // The hover target is shown only if it overlaps this display. The intersection is used
        // only for that test.
        var clippedTarget = hover.Bounds.Intersect(displayBounds);
        if (clippedTarget.Width <= 0 || clippedTarget.Height <= 0) return;
        layout.TargetKind = hover.Kind == AreaTargetKind.Display ? AreaLayoutTarget.Display : AreaLayoutTarget.Window;
        layout.Target = Rect(hover.Bounds.Left - displayBounds.Left, hover.Bounds.Top - displayBounds.Top,
            hover.Bounds.Right - displayBounds.Left, hover.Bounds.Bottom - displayBounds.Top);
        layout.TargetRadius = hover.CornerRadius;
    }

    /// <summary>
    /// Guides appear only while dragging a selection with the pointer on this display and snapped
    /// on that axis.
    /// </summary>
    private void ComputeGuides(ref OverlayLayout layout)
    {
        if (!_session.IsDragging || !layout.HasPointer || layout.TargetKind != AreaLayoutTarget.Selection) return;
        int extend = _chrome.Dip(1);
        var target = layout.Target;
        if (_session.PointerSnappedX)
        {
            // The pointer must sit exactly on the snapped edge. A guide on the left edge is moved
            // one dp left so the line lies outside the selection, like the right one. Any other
            // pointer position leaves no guide.
            layout.GuideX = layout.PointerX == target.Right ? target.Right
                : layout.PointerX == target.Left ? target.Left - extend : int.MinValue;
        }
        if (_session.PointerSnappedY)
        {
            layout.GuideY = layout.PointerY == target.Bottom ? target.Bottom
                : layout.PointerY == target.Top ? target.Top - extend : int.MinValue;
        }
    }

    /// <summary>
    /// A vertical line one dp wide, extending 24 dp beyond the target's top and bottom. It is
    /// default (empty) when there is no guide.
    /// </summary>
    private NativeMethods.PhysicalRectNative GuideRectX(in OverlayLayout layout)
    {
        if (layout.GuideX == int.MinValue) return default;
        int extend = _chrome.Dip(24);
        return Rect(layout.GuideX, layout.Target.Top - extend, layout.GuideX + _chrome.Dip(1), layout.Target.Bottom + extend);
    }

    private NativeMethods.PhysicalRectNative GuideRectY(in OverlayLayout layout)
    {
        if (layout.GuideY == int.MinValue) return default;
        int extend = _chrome.Dip(24);
        return Rect(layout.Target.Left - extend, layout.GuideY, layout.Target.Right + extend, layout.GuideY + _chrome.Dip(1));
    }

    /// <summary>
    /// The chip appears only for a hovered window or display with the pointer on this display.
    /// </summary>
    private void ComputeChip(ref OverlayLayout layout)
    {
        if (!layout.HasPointer || layout.TargetKind is not (AreaLayoutTarget.Window or AreaLayoutTarget.Display)) return;
        if (_session.HoverTarget is not { } hover) return;
        bool wholeScreen = hover.Kind == AreaTargetKind.Display;
        string action = _session.ActionText;
        // Re-renders when the hover object, the action text or the rendered state changes. For a
        // window, a blank title falls back to the process name.
        if (!ReferenceEquals(_chipTarget, hover) || _chip.Content is null
            || !string.Equals(_chipAction, action, StringComparison.Ordinal))
        {
            var window = hover.Window;
            var title = wholeScreen || window is null ? "Whole screen"
                : string.IsNullOrWhiteSpace(window.Title) ? window.ProcessName : window.Title;
            string metrics = $"{hover.Bounds.Width} × {hover.Bounds.Height} px";
            var icon = window is null ? null : _session.GetIcon(window.Handle);
            _chrome.RenderChip(_chip, icon, wholeScreen, title, metrics, action);
            _chip.Content = title;
            _chipTarget = hover;
            _chipAction = action;
        }
        // Sprite sizes include a shadow margin on every side. Width and height here are the
        // visible body.
        int margin = _chrome.Margin;
        int width = _chip.Width - margin * 2;
        int height = _chip.Height - margin * 2;
        int gap = _chrome.Dip(8);
        int left;
        int top;
        // The whole-screen chip is centred 24 dp from the top. If a dock sits in the upper half,
        // it goes 12 dp below the dock's visible bottom instead.
        if (wholeScreen)
        {
            // Centred 24 dp from the top, or just below a dock that
            // sits in the upper half.
            left = (_frame.Width - width) / 2;
            top = layout.Dock.Bottom > layout.Dock.Top && layout.Dock.Top < _frame.Height / 2
                ? layout.Dock.Bottom - margin + _chrome.Dip(12)
                : _chrome.Dip(24);
        }
        else
        {
            var window = layout.Target;
            int targetLeft = Math.Max(0, window.Left);
            int targetTop = Math.Max(0, window.Top);
            left = targetLeft;
            top = targetTop - gap - height;
            // With no room above the target, the chip moves inside the target, 12 dp from its
            // top-left corner.
            if (top < gap)
            {
                left = targetLeft + _chrome.Dip(12);
                top = targetTop + _chrome.Dip(12);
            }
        }
        // Keeps the body at least gap from every edge. The Max keeps the range valid when the body
        // is wider than the frame. For example, a 400 px body on a 1920 px frame with an 8 px gap
        // gives a range of [8, 1512].
        left = Math.Clamp(left, gap, Math.Max(gap, _frame.Width - width - gap));
        top = Math.Clamp(top, gap, Math.Max(gap, _frame.Height - height - gap));
        // The stored slot includes the margin, so invalidation and blitting cover the shadow too.
        layout.Chip = Rect(left - margin, top - margin, left - margin + _chip.Width, top - margin + _chip.Height);
        layout.ChipVersion = _chip.Version;
    }

    private void ComputeKeys(ref OverlayLayout layout)
    {
        if (!layout.HasPointer || !_session.ShowKeyStrip) return;
        // The strip's text never changes, so it is rendered once and marked with a fixed Content.
        if (_keys.Content is null)
        {
            _chrome.RenderKeyStrip(_keys, MagneticKeys);
            _keys.Content = "magnetic";
        }
        int margin = _chrome.Margin;
        int width = _keys.Width - margin * 2;
        int height = _keys.Height - margin * 2;
        int left = (_frame.Width - width) / 2;
        // 64 dp from the bottom edge.
        const int bottomMargin = 64;
        int top = _frame.Height - _chrome.Dip(bottomMargin) - height;
        // Flip to the top edge when the pointer is too close.
        int exclusion = _chrome.Dip(24);
        // If the pointer is within 24 dp of the strip's body, the strip moves to 24 dp from the
        // top.
        if (layout.PointerX >= left - exclusion && layout.PointerX < left + width + exclusion
            && layout.PointerY >= top - exclusion && layout.PointerY < top + height + exclusion)
        {
            top = _chrome.Dip(24);
        }
        layout.Keys = Rect(left - margin, top - margin, left - margin + _keys.Width, top - margin + _keys.Height);
        layout.KeysVersion = _keys.Version;
    }

    /// <summary>
    /// The pill shows the selection size and scale. It appears only for a selection, and only when
    /// the session says this display should draw it.
    /// </summary>
    private void ComputePill(ref OverlayLayout layout)
    {
        if (layout.TargetKind != AreaLayoutTarget.Selection) return;
        if (_session.CurrentBounds is not { } bounds || !_session.ShouldDrawScaleLabel(_display)) return;
        string primary = $"{bounds.Width} × {bounds.Height}";
        string secondary = "px · " + _session.CurrentScaleText;
        // Both strings are joined into one cache key, so a change in size or scale re-renders the
        // pill.
        string content = primary + secondary;
        if (_pill.Content != content)
        {
            _chrome.RenderPill(_pill, primary, secondary);
            _pill.Content = content;
        }
        int margin = _chrome.Margin;
        int width = _pill.Width - margin * 2;
        int height = _pill.Height - margin * 2;
        int gap = _chrome.Dip(8);
        int offset = _chrome.Dip(12);
        var target = layout.Target;
        int left = target.Left;
        // Placed 12 dp below the target. If that runs off the bottom, it goes above the target. If
        // there is no room above either, it goes inside the bottom-left corner.
        int top = target.Bottom + offset;
        if (top + height > _frame.Height - gap)
        {
            top = target.Top - offset - height;
            if (top < gap)
            {
                top = target.Bottom - offset - height;
                left = target.Left + offset;
            }
        }
        left = Math.Clamp(left, gap, Math.Max(gap, _frame.Width - width - gap));
        top = Math.Clamp(top, gap, Math.Max(gap, _frame.Height - height - gap));
        layout.Pill = Rect(left - margin, top - margin, left - margin + _pill.Width, top - margin + _pill.Height);
        layout.PillVersion = _pill.Version;
    }

    private void ComputeLoupe(ref OverlayLayout layout)
    {
        if (!_session.ShowLoupe || !layout.HasPointer) return;
        // Rounds 120 dp down to a multiple of 15, with a minimum cell of 4 px (diameter 60). For
        // example, Dip(120) = 130 gives 8 × 15 = 120. The shadow sprite is re-rendered whenever
        // the diameter changes.
        int displayDiameter = Math.Max(4, _chrome.Dip(120) / LoupeSamples) * LoupeSamples;
        if (_loupeShadow.Width != displayDiameter + _chrome.Margin * 2) _chrome.RenderLoupeShadow(_loupeShadow, displayDiameter);
        int offset = _chrome.Dip(28);
        int readoutGap = _chrome.Dip(44);
        // Placed 28 dp below and right of the pointer. Near the right or bottom edge it flips to
        // the other side of the pointer, leaving 44 dp for the readout on the vertical flip.
        int x = layout.PointerX + offset;
        int y = layout.PointerY + offset;
        if (x + displayDiameter > _frame.Width) x = layout.PointerX - offset - displayDiameter;
        if (y + displayDiameter + readoutGap > _frame.Height) y = layout.PointerY - offset - displayDiameter - readoutGap;
        x = Math.Clamp(x, 0, Math.Max(0, _frame.Width - displayDiameter));
        y = Math.Clamp(y, 0, Math.Max(0, _frame.Height - displayDiameter));
        int margin = _chrome.Margin;
        layout.Loupe = Rect(x - margin, y - margin, x + displayDiameter + margin, y + displayDiameter + margin);
        ComputeReadout(ref layout, x, y, displayDiameter);
    }

    /// <summary>
    /// Shows the hex colour and desktop coordinates of the pointer's pixel, read from the same
    /// frozen buffer that the loupe samples.
    /// </summary>
    private void ComputeReadout(ref OverlayLayout layout, int loupeX, int loupeY, int diameter)
    {
        var point = new DesktopPhysicalPoint(layout.PointerX + _display.PhysicalBounds.Left, layout.PointerY + _display.PhysicalBounds.Top);
        if (!TryReadFrozenColor(point, out byte red, out byte green, out byte blue)) return;
        string hex = $"#{red:X2}{green:X2}{blue:X2}";
        string coordinates = $"· {point.X}, {point.Y}";
        string content = hex + coordinates;
        if (_readout.Content != content)
        {
            _chrome.RenderReadout(_readout, Color.FromArgb(red, green, blue), hex, coordinates);
            _readout.Content = content;
        }
        int margin = _chrome.Margin;
        int width = _readout.Width - margin * 2;
        int height = _readout.Height - margin * 2;
        // Centred under the loupe and clamped horizontally. It moves above the loupe when there is
        // no room below.
        int left = Math.Clamp(loupeX + (diameter - width) / 2, 0, Math.Max(0, _frame.Width - width));
        int top = loupeY + diameter + _chrome.Dip(10);
        if (top + height > _frame.Height) top = loupeY - _chrome.Dip(10) - height;
        layout.Readout = Rect(left - margin, top - margin, left - margin + _readout.Width, top - margin + _readout.Height);
        layout.ReadoutVersion = _readout.Version;
    }

    /// <summary>
    /// The toast body is centred 64 dp above the bottom edge, lifted a further 52 dp when the key
    /// strip is shown.
    /// </summary>
    private void ComputeToast(ref OverlayLayout layout)
    {
        if (!layout.HasPointer || _session.ToastText is not { } toast) return;
        if (_toast.Content != toast)
        {
            _chrome.RenderToast(_toast, toast);
            _toast.Content = toast;
        }
        int margin = _chrome.Margin;
        int width = _toast.Width - margin * 2;
        int height = _toast.Height - margin * 2;
        // 64 dp from the bottom edge when no key strip is visible;
        // lift another 52 dp when it is.
        int bottomMargin = 64;
        int liftAboveStrip = layout.Keys.Bottom > layout.Keys.Top ? _chrome.Dip(52) : 0;
        int left = Math.Max(0, (_frame.Width - width) / 2);
        int top = Math.Max(0, _frame.Height - _chrome.Dip(bottomMargin) - liftAboveStrip - height);
        // Stay above a dock that sits in the lower half.
        if (layout.Dock.Bottom > layout.Dock.Top && layout.Dock.Top >= _frame.Height / 2)
        {
            top = Math.Max(0, Math.Min(top, layout.Dock.Top + margin - _chrome.Dip(12) - height));
        }
        // Entrance rise of up to 4 dp.
        top += (int)MathF.Round(_session.ToastRise * _chrome.Dip(4));
        layout.Toast = Rect(left - margin, top - margin, left - margin + _toast.Width, top - margin + _toast.Height);
        layout.ToastVersion = _toast.Version;
    }

    /// <summary>
    /// The dock belongs to one display, matched by exact device name.
    /// </summary>
    private bool IsDockHost(AreaDock dock) =>
        dock.Display is { } display && string.Equals(display.DeviceName, _display.DeviceName, StringComparison.Ordinal);

    private void ComputeDock(ref OverlayLayout layout)
    {
        var dock = _session.Dock;
        if (dock is null || !IsDockHost(dock)) return;
        string content = dock.Key;
        // The dock is re-rendered when its key changes, or before geometry has been captured.
        // Rendering also returns fresh hit geometry.
        if (_dockSprite.Content != content || _dockGeometry is null)
        {
            _dockGeometry = AreaDockPainter.RenderDock(_chrome, _dockSprite, dock);
            _dockSprite.Content = content;
        }
        int margin = _chrome.Margin;
        int width = _dockSprite.Width - margin * 2;
        int height = _dockSprite.Height - margin * 2;
        int left = Math.Max(0, (_frame.Width - width) / 2);
        // 20 dp from the top edge; moved to the bottom when it would
        // overlap the committed selection.
        int top = _chrome.Dip(20);
        int clearance = _chrome.Dip(16);
        // The dock sits 20 dp from the top. If that position, with 16 dp of clearance, would touch
        // the committed selection, it moves to 28 dp above the bottom.
        if (layout.TargetKind == AreaLayoutTarget.Selection
            && Intersects(Rect(left - clearance, top - clearance, left + width + clearance, top + height + clearance), layout.Target))
        {
            top = _frame.Height - _chrome.Dip(28) - height;
        }
        layout.Dock = Rect(left - margin, top - margin, left - margin + _dockSprite.Width, top - margin + _dockSprite.Height);
        layout.DockVersion = _dockSprite.Version;
    }

    private void ComputeMenu(ref OverlayLayout layout)
    {
        var dock = _session.Dock;
        // The menu needs an open menu, dock geometry, and a dock placed on this display in this
        // layout.
        if (dock is null || dock.Menu == AreaDockMenu.None || _dockGeometry is null || layout.Dock.Right <= layout.Dock.Left) return;
        // The menu hangs under the timer item or the aspect item, depending on which menu is open.
        var anchor = _dockGeometry.Bounds(dock.Menu == AreaDockMenu.Timer ? AreaDockItem.Timer : AreaDockItem.Aspect);
        string key = dock.MenuKey;
        if (_menuSprite.Content != key || _menuGeometry is null)
        {
            // The hovered option is included in rendering only when the hover is over an option.
            // The menu key is expected to change when it does, forcing a re-render.
            int hoveredOption = dock.Hover.Item == AreaDockItem.Option ? dock.Hover.Option : -1;
            _menuGeometry = AreaDockPainter.RenderMenu(_chrome, _menuSprite, dock.MenuNames, dock.MenuSelected, hoveredOption, anchor.Width);
            _menuSprite.Content = key;
        }
        int margin = _chrome.Margin;
        int width = _menuSprite.Width - margin * 2;
        int height = _menuSprite.Height - margin * 2;
        int gap = _chrome.Dip(6);
        int left = Math.Clamp(layout.Dock.Left + anchor.Left, 0, Math.Max(0, _frame.Width - width));
        // The menu opens upward, 6 dp above the dock, when the dock is in the lower half, and
        // downward 6 dp below it otherwise.
        int top = layout.Dock.Top >= _frame.Height / 2
            ? layout.Dock.Top + margin - gap - height
            : layout.Dock.Bottom - margin + gap;
        layout.Menu = Rect(left - margin, top - margin, left - margin + _menuSprite.Width, top - margin + _menuSprite.Height);
        layout.MenuVersion = _menuSprite.Version;
    }

    /// <summary>
    /// Hit-tests a physical point against the dock and its open menu.
    /// </summary>
    public AreaDockHit HitDock(DesktopPhysicalPoint point)
    {
        // Uses the last stored layout. Before the first layout, or for points on other displays,
        // it returns the default hit.
        if (!_layout.Valid || !_display.PhysicalBounds.Contains(point)) return default;
        int x = point.X - _display.PhysicalBounds.Left;
        int y = point.Y - _display.PhysicalBounds.Top;
        // The menu is tested first so it takes precedence where it covers the dock. A menu result
        // of -2 is a miss and falls through to the dock. Other negative values count as the menu
        // panel, and non-negative values are option indices.
        if (_menuGeometry is not null && _layout.Menu.Right > _layout.Menu.Left)
        {
            // Hit coordinates are relative to the sprite slot's origin, which includes the shadow
            // margin.
            int option = _menuGeometry.Hit(new Point(x - _layout.Menu.Left, y - _layout.Menu.Top));
            if (option != -2)
            {
                return new AreaDockHit(option >= 0 ? AreaDockItem.Option : AreaDockItem.Panel, option);
            }
        }
        if (_dockGeometry is not null && _layout.Dock.Right > _layout.Dock.Left)
        {
            var item = _dockGeometry.Hit(new Point(x - _layout.Dock.Left, y - _layout.Dock.Top));
            return new AreaDockHit(item, -1);
        }
        return default;
    }

    /// <summary>
    /// Invalidates just the committed selection border so its
    /// animation can advance.
    /// </summary>
    public void PaintAnimatedSelectorFrame(long animationTick)
    {
        // Runs only for the glow style and only when a selection reaches this display.
        if (_session.AnimatedSelectorGlow && _windowHandle != 0
            && _session.GetSelectionForDisplay(_display) is { } rect)
        {
            SelectorGlowRenderer.InvalidateAnimatedBorder(_windowHandle, _display, rect, _frame.Width, _frame.Height);
        }
    }

    private void RegisterWindowClass()
    {
        // Size must hold the structure's byte size. The class cursor is the DPI-sized crosshair.
        var windowClass = new NativeMethods.WndClassEx
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.WndClassEx>(),
            WindowProcedure = _windowProcedure,
            Instance = NativeMethods.GetModuleHandle(null),
            Cursor = _crosshair,
            ClassName = _className
        };
        if (NativeMethods.RegisterClassEx(ref windowClass) == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "GaldaVio Pro could not register the area-selection overlay.");
        }
    }

    private nint CreateWindow()
    {
        // Tool window keeps the overlay off the taskbar, topmost keeps it above other windows, and
        // popup gives it no frame. It is created covering the display's physical bounds.
        uint extraExStyle = AreaPickerSession.DebugNoActivate ? NativeMethods.WsExNoActivate : 0;
        nint window = NativeMethods.CreateWindowEx(
            NativeMethods.WsExToolWindow | NativeMethods.WsExTopMost | extraExStyle,
            _className,
            "GaldaVio Pro area selection",
            NativeMethods.WsPopup,
            _display.PhysicalBounds.Left, _display.PhysicalBounds.Top,
            _display.PhysicalBounds.Width, _display.PhysicalBounds.Height,
            0, 0, NativeMethods.GetModuleHandle(null), 0);
        if (window == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "GaldaVio Pro could not create the area-selection overlay.");
        }
        // The overlay reads a frozen full-desktop capture itself; it
        // must never appear in desktop captures or screen shares that
        // begin while it is on screen.
        if (!AreaPickerSession.DebugNoActivate)
        {
            ScreenCaptureExclusion.TryApply(window);
        }
        return window;
    }

    /// <summary>
    /// Everything not handled here goes to DefWindowProc.
    /// </summary>
    private nint WindowProcedure(nint window, uint message, nint wParam, nint lParam)
    {
        switch (message)
        {
            // WM_ERASEBKGND: never erase the background.
            case 0x0014: return 1;
            // Paint validates the area through BeginPaint and EndPaint, so no further WM_PAINT
            // follows for it.
            case NativeMethods.WmPaint:
                Paint();
                return 0;
            case NativeMethods.WmMouseActivate:
                return AreaPickerSession.DebugNoActivate ? NativeMethods.MaNoActivate : NativeMethods.MaActivate;
            case NativeMethods.WmSetCursor:
                // Returning 1 stops default cursor handling. Cursor ids other than the cross are
                // loaded as system cursors by resource id.
                int cursorId = _session.CursorId();
                // 32515: IDC_CROSS.
                NativeMethods.SetCursor(cursorId == 32515
                    ? _crosshair
                    : NativeMethods.LoadCursor(0, new nint(cursorId)));
                return 1;
            case NativeMethods.WmLeftButtonDown:
                _session.PressLeft(AreaPickerSession.ToDesktopPoint(_display, lParam), window);
                return 0;
            case NativeMethods.WmMouseMove:
                _session.QueuePointer(AreaPickerSession.ToDesktopPoint(_display, lParam));
                return 0;
            case NativeMethods.WmLeftButtonUp:
                _session.ReleaseLeft(AreaPickerSession.ToDesktopPoint(_display, lParam));
                return 0;
            // 0x0010: WM_CLOSE.
            case 0x0010:
            case NativeMethods.WmRightButtonDown:
                _session.Cancel();
                return 0;
            case NativeMethods.WmKeyDown:
                HandleKeyDown((uint)wParam, lParam);
                return 0;
            case NativeMethods.WmKeyUp:
                // Only Shift is tracked on key-up. Other releases are ignored.
                if ((uint)wParam == NativeMethods.VkShift) _shiftDown = false;
                return 0;
            default:
                return NativeMethods.DefWindowProc(window, message, wParam, lParam);
        }
    }

    private void HandleKeyDown(uint key, nint lParam)
    {
        // Bit 30 of the lParam is set when the key was already down, so auto-repeated C presses
        // are dropped and only the first press is handled.
        if (key == 'C' && (lParam.ToInt64() & 0x40000000) != 0) return;
        if (key == NativeMethods.VkShift)
        {
            _shiftDown = true;
            return;
        }
        _session.HandleKey(key, _shiftDown);
    }

    /// <summary>
    /// Paints through a double buffer when one can be made, otherwise straight to the window's DC.
    /// </summary>
    private void Paint()
    {
        // Above 1 (NULLREGION): the update region is a real region.
        bool hasLimitedUpdate = _updateRegion != 0
            && AreaPickerGdi.GetUpdateRgn(_windowHandle, _updateRegion, false) > 1;
        nint deviceContext = AreaPickerGdi.BeginPaint(_windowHandle, ref _paintStruct);
        if (deviceContext == 0) return;
        try
        {
            var clip = _paintStruct.PaintRectangle;
            // Draws into an off-screen buffer covering the paint rectangle. EndBufferedPaint with
            // true copies it to the screen.
            nint bufferedPaint = NativeMethods.BeginBufferedPaint(deviceContext, ref clip, 0, 0, out nint buffered);
            if (bufferedPaint != 0 && buffered != 0)
            {
                try
                {
                    if (hasLimitedUpdate) ClipToUpdateRegion(buffered);
                    PaintContents(buffered);
                    // The return still runs both finally blocks, so the buffer is flushed before
                    // EndPaint.
                    return;
                }
                finally
                {
                    // A negative HRESULT means the buffer was not copied to the screen, so the
                    // contents are painted directly instead.
                    if (NativeMethods.EndBufferedPaint(bufferedPaint, true) < 0)
                    {
                        PaintContents(deviceContext);
                    }
                }
            }
            PaintContents(deviceContext);
        }
        finally
        {
            AreaPickerGdi.EndPaint(_windowHandle, ref _paintStruct);
        }
    }

    /// <summary>
    /// The update region is in client coordinates, while the buffer DC maps them to its own device
    /// space. Converting the logical origin gives that shift. The region is moved in place, which
    /// is harmless because GetUpdateRgn refills it on each Paint.
    /// </summary>
    private void ClipToUpdateRegion(nint bufferDeviceContext)
    {
        var origin = new AreaPickerGdi.Point();
        if (!AreaPickerGdi.LPtoDP(bufferDeviceContext, ref origin, 1)) return;
        AreaPickerGdi.OffsetRgn(_updateRegion, origin.X, origin.Y);
        AreaPickerGdi.SelectClipRgn(bufferDeviceContext, _updateRegion);
    }

    private static void BlitSprite(nint deviceContext, AreaPickerSprite sprite,
        NativeMethods.PhysicalRectNative at, NativeMethods.PhysicalRectNative clip, float opacity)
    {
        // Empty slots and slots outside the paint rectangle are skipped.
        if (at.Right <= at.Left || !Intersects(at, clip)) return;
        sprite.Blit(deviceContext, at.Left, at.Top, opacity);
    }

    private void BlitFrame(nint deviceContext, GCHandle pixels)
    {
        // Always copies the full frame. The caller's clip region limits which pixels actually
        // change.
        NativeMethods.SetDIBitsToDevice(deviceContext, 0, 0, (uint)_frame.Width, (uint)_frame.Height, 0, 0, 0,
            (uint)_frame.Height, pixels.AddrOfPinnedObject(), ref _bitmapInfo, 0);
    }

    /// <summary>
    /// Shows the target's frozen original pixels and draws its border.
    /// </summary>
    private void PaintTarget(nint deviceContext, in OverlayLayout layout, NativeMethods.PhysicalRectNative clip)
    {
        var target = layout.Target;
        int margin = _chrome.Dip(28);
        // Skips the work when the target and its 28 dp ring are outside the paint rectangle.
        if (!Intersects(Rect(target.Left - margin, target.Top - margin, target.Right + margin, target.Bottom + margin), clip)) return;
        // SaveDC and RestoreDC undo the target clip afterwards, so the borders and later drawing
        // are not limited to the target. The original pixels are drawn only inside the target
        // rectangle.
        int saved = NativeMethods.SaveDC(deviceContext);
        if (saved > 0)
        {
            try
            {
                if (NativeMethods.IntersectClipRect(deviceContext, target.Left, target.Top, target.Right, target.Bottom) != 0)
                {
                    BlitFrame(deviceContext, _originalHandle);
                }
            }
            finally
            {
                NativeMethods.RestoreDC(deviceContext, saved);
            }
        }
        if (layout.TargetKind == AreaLayoutTarget.Selection)
        {
            DrawSelectionBorder(deviceContext, target);
        }
        else
        {
            DrawTargetOutline(deviceContext, layout);
        }
    }

    /// <summary>
    /// A black shadow and white selection border, drawn as two crisp
    /// rectangles. The entrance ramp is quantized to 15 alpha steps.
    /// </summary>
    private void DrawSelectionBorder(nint deviceContext, NativeMethods.PhysicalRectNative target)
    {
        int width = target.Right - target.Left;
        int height = target.Bottom - target.Top;
        // The glow style replaces the two-rectangle border with an animated one timed from the
        // current tick.
        if (_session.AnimatedSelectorGlow)
        {
            SelectorGlowRenderer.DrawBreathingBorder(deviceContext, target.Left, target.Top, width, height,
                _display.DpiX, Environment.TickCount64);
            return;
        }
        // With Reduce motion enabled the border appears at full
        // opacity for its whole lifetime; there is nothing to step.
        float ramp = (int)(CurrentRamp * 15f) / 15f;
        using var graphics = Graphics.FromHdc(deviceContext);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
        // A shadow ring two pixels outside the target and a white ring one pixel outside it, both
        // just beyond the [Left, Right) range.
        graphics.DrawRectangle(_chrome.Pen(Color.FromArgb((int)(90 * ramp), 0, 0, 0), 1), target.Left - 2, target.Top - 2, width + 3, height + 3);
        graphics.DrawRectangle(_chrome.Pen(Color.FromArgb((int)(255 * ramp), 255, 255, 255), 1), target.Left - 1, target.Top - 1, width + 1, height + 1);
    }

    /// <summary>
    /// Draws an accent ring 2 dp wide around a hovered window or display. Rounded targets also get
    /// dark wedges outside their corners.
    /// </summary>
    private void DrawTargetOutline(nint deviceContext, in OverlayLayout layout)
    {
        var target = layout.Target;
        int radius = layout.TargetRadius;
        using var graphics = Graphics.FromHdc(deviceContext);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // Darken the corners outside a rounded target.
        if (radius > 0) FillCornerWedges(graphics, target, radius);
        // Focus stroke: a 2 dp ring around the target. Sides that meet
        // the display edge are pulled inside so the ring stays visible.
        int pen = _chrome.Dip(2);
        float offset = pen / 2f;
        // A side within pen width of the frame edge is moved inside. For example, with a 2 px pen
        // and Left = 0, left becomes 1, so the stroke covers pixels 0 to 2.
        float left = Math.Abs(target.Left) <= pen ? offset : target.Left - offset;
        float top = Math.Abs(target.Top) <= pen ? offset : target.Top - offset;
        float right = Math.Abs(target.Right - _frame.Width) <= pen ? _frame.Width - offset : target.Right + offset;
        float bottom = Math.Abs(target.Bottom - _frame.Height) <= pen ? _frame.Height - offset : target.Bottom + offset;
        // Too small to show a ring inside, so nothing is drawn.
        if (right - left <= pen || bottom - top <= pen) return;
        var rectangle = new RectangleF(left, top, right - left, bottom - top);
        var strokePen = _chrome.Pen(_chrome.Accent, pen);
        if (radius > 0)
        {
            _chrome.StrokeRounded(graphics, rectangle, radius + offset, _chrome.Accent, pen);
            return;
        }
        graphics.DrawRectangle(strokePen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    }

    /// <summary>
    /// Eight positions, clockwise from the top-left corner. In 4-handle mode the odd indices (edge
    /// midpoints) are skipped, leaving the corners.
    /// </summary>
    private void DrawHandles(nint deviceContext, in OverlayLayout layout)
    {
        var target = layout.Target;
        float left = target.Left - 0.5f;
        float top = target.Top - 0.5f;
        float right = target.Right + 0.5f;
        float bottom = target.Bottom + 0.5f;
        float midX = (left + right) / 2;
        float midY = (top + bottom) / 2;
        ReadOnlySpan<float> xs = [left, midX, right, right, right, midX, left, left];
        ReadOnlySpan<float> ys = [top, top, top, midY, bottom, bottom, bottom, midY];
        float size = _chrome.Dip(10);
        int stroke = _chrome.Dip(2);
        using var graphics = Graphics.FromHdc(deviceContext);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        for (int i = 0; i < 8; i++)
        {
            if (layout.Handles == 4 && i % 2 == 1) continue;
            var marker = new RectangleF(xs[i] - size / 2f, ys[i] - size / 2f, size, size);
            // Soft shadow: the marker grown by 1 px and moved 1 px down, then white fill, then an
            // accent ring inset by half the stroke.
            graphics.FillEllipse(_chrome.Brush(Color.FromArgb(64, 0, 0, 0)), RectangleF.Inflate(marker with { Y = marker.Y + 1 }, 1, 1));
            graphics.FillEllipse(_chrome.Brush(Color.White), marker);
            graphics.DrawEllipse(_chrome.Pen(_chrome.Accent, stroke), RectangleF.Inflate(marker, -stroke / 2f, -stroke / 2f));
        }
    }

    /// <summary>
    /// Four black wedges beyond the rounded border.
    /// </summary>
    private void FillCornerWedges(Graphics graphics, NativeMethods.PhysicalRectNative target, int radius)
    {
        // The corner radius is capped at half the shorter side, so opposite arcs never cross.
        float limit = Math.Min(radius, Math.Min(target.Right - target.Left, target.Bottom - target.Top) / 2);
        if (limit <= 0) return;
        float viewLeft = target.Left;
        float viewTop = target.Top;
        float viewRight = target.Right;
        float viewBottom = target.Bottom;
        float diameter = limit * 2;
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // Each figure runs along two sides of a square corner and back along the arc, which
        // encloses the wedge between the square and the rounded corner. Angles are in degrees,
        // clockwise from the positive x-axis.
        path.StartFigure();
        path.AddLine(viewLeft, viewTop + limit, viewLeft, viewTop);
        path.AddLine(viewLeft, viewTop, viewLeft + limit, viewTop);
        path.AddArc(viewLeft, viewTop, diameter, diameter, 270, -90);
        path.CloseFigure();
        path.StartFigure();
        path.AddLine(viewRight - limit, viewTop, viewRight, viewTop);
        path.AddLine(viewRight, viewTop, viewRight, viewTop + limit);
        path.AddArc(viewRight - diameter, viewTop, diameter, diameter, 0, -90);
        path.CloseFigure();
        path.StartFigure();
        path.AddLine(viewRight, viewBottom - limit, viewRight, viewBottom);
        path.AddLine(viewRight, viewBottom, viewRight - limit, viewBottom);
        path.AddArc(viewRight - diameter, viewBottom - diameter, diameter, diameter, 90, -90);
        path.CloseFigure();
        path.StartFigure();
        path.AddLine(viewLeft + limit, viewBottom, viewLeft, viewBottom);
        path.AddLine(viewLeft, viewBottom, viewLeft, viewBottom - limit);
        path.AddArc(viewLeft, viewBottom - diameter, diameter, diameter, 180, -90);
        path.CloseFigure();
        graphics.FillPath(_chrome.Brush(Color.FromArgb(133, 0, 0, 0)), path);
    }

    private void PaintGuides(nint deviceContext, in OverlayLayout layout)
    {
        var vertical = GuideRectX(layout);
        var horizontal = GuideRectY(layout);
        if (vertical.Right <= vertical.Left && horizontal.Right <= horizontal.Left) return;
        // Uses the stock DC brush, whose colour is set per DC, and restores the previous colour
        // afterwards. COLORREF packs red in the low byte and blue in the third byte.
        nint fill = AreaPickerGdi.GetStockObject(AreaPickerGdi.DcBrush);
        var color = _chrome.Accent;
        uint previous = AreaPickerGdi.SetDCBrushColor(deviceContext, color.R | ((uint)color.G << 8) | ((uint)color.B << 16));
        if (vertical.Right > vertical.Left) NativeMethods.FillRect(deviceContext, ref vertical, fill);
        if (horizontal.Right > horizontal.Left) NativeMethods.FillRect(deviceContext, ref horizontal, fill);
        AreaPickerGdi.SetDCBrushColor(deviceContext, previous);
    }

    private void PaintLoupe(nint deviceContext, in OverlayLayout layout)
    {
        int margin = _chrome.Margin;
        int left = layout.Loupe.Left + margin;
        int top = layout.Loupe.Top + margin;
        int diameter = layout.Loupe.Right - layout.Loupe.Left - margin * 2;
        // The diameter is a multiple of LoupeSamples, so this division is exact.
        int cell = diameter / LoupeSamples;
        _loupeShadow.Blit(deviceContext, layout.Loupe.Left, layout.Loupe.Top, 1);
        // The sampled bitmap is aligned to the circle by translating the brush, then painted into
        // the circle with nearest-neighbour sampling.
        var image = UpdateLoupeImage(layout.PointerX, layout.PointerY, cell, diameter);
        using var graphics = Graphics.FromHdc(deviceContext);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        using (var brush = new TextureBrush(image, System.Drawing.Drawing2D.WrapMode.Clamp))
        {
            brush.TranslateTransform(left, top);
            graphics.FillEllipse(brush, left, top, diameter, diameter);
        }
        // The centre cell starts 7 cells in. A dark square just outside it and a white square just
        // inside it mark the pixel the readout reports.
        int outline = 7 * cell;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
        graphics.DrawRectangle(_chrome.Pen(Color.FromArgb(150, 0, 0, 0), 1), left + outline - 1, top + outline - 1, cell + 1, cell + 1);
        graphics.DrawRectangle(_chrome.Pen(Color.White, 1), left + outline, top + outline, cell - 1, cell - 1);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        int border = _chrome.Dip(2);
        graphics.DrawEllipse(_chrome.Pen(Color.White, border), left + border / 2f, top + border / 2f, diameter - border, diameter - border);
        graphics.DrawEllipse(_chrome.Pen(Color.FromArgb(90, 0, 0, 0), 1), left - 0.5f, top - 0.5f, diameter + 1, diameter + 1);
    }

    /// <summary>
    /// Composes the sample grid from the frozen 32-bit pixels: each sample
    /// becomes one solid square cell, with a 1 px grid line between cells
    /// (darkened on light cells, lightened on dark ones). The backing bitmap
    /// is reused across frames and recreated only when the loupe diameter
    /// changes.
    /// </summary>
    private unsafe Bitmap UpdateLoupeImage(int centerX, int centerY, int cell, int diameter)
    {
        // Each cell covers cell × cell output pixels. For example, with a cell of 12, rows 0 to 11
        // sample the source row centerY − 7. Coordinates past the frame edge are clamped, which
        // repeats the edge pixels.
        if (_loupeImage is null || _loupeImage.Width != diameter)
        {
            _loupeImage?.Dispose();
            _loupeImage = new Bitmap(diameter, diameter, PixelFormat.Format32bppPArgb);
        }
        var data = _loupeImage.LockBits(new Rectangle(0, 0, diameter, diameter), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            int radius = LoupeSamples / 2;
            for (int row = 0; row < diameter; row++)
            {
                int sourceY = Math.Clamp(centerY - radius + row / cell, 0, _frame.Height - 1);
                // Rows are addressed through Stride, because a bitmap row may be padded beyond 4 ×
                // diameter bytes.
                uint* output = (uint*)((byte*)data.Scan0 + row * data.Stride);
                // The first row and column of each cell become grid lines.
                bool horizontalLine = row % cell == 0;
                for (int column = 0; column < diameter; column++)
                {
                    int sourceX = Math.Clamp(centerX - radius + column / cell, 0, _frame.Width - 1);
                    int source = (sourceY * _frame.Width + sourceX) * 4;
                    uint blue = _originalPixels[source + 0];
                    uint green = _originalPixels[source + 1];
                    uint red = _originalPixels[source + 2];
                    output[column] = LoupePixel(red, green, blue, horizontalLine || column % cell == 0);
                }
            }
        }
        finally
        {
            _loupeImage.UnlockBits(data);
        }
        return _loupeImage;
    }

    private static uint LoupePixel(uint red, uint green, uint blue, bool grid)
    {
        if (grid)
        {
            // Grid line: about 20 % darker on light cells, about 20 %
            // lighter on dark ones.
            bool light = (red * 54 + green * 183 + blue * 19) >> 8 > 128;
            red = light ? red * 205 >> 8 : red + ((255 - red) * 51 >> 8);
            green = light ? green * 205 >> 8 : green + ((255 - green) * 51 >> 8);
            blue = light ? blue * 205 >> 8 : blue + ((255 - blue) * 51 >> 8);
        }
        // Alpha is fully opaque, so the premultiplied format stores the colour unchanged.
        return 0xFF000000u | (red << 16) | (green << 8) | blue;
    }

    /// <summary>
    /// Negative height marks the bitmap top-down, matching the buffer's row order. Compression 0 is
    /// uncompressed RGB. The image size is computed with checked arithmetic.
    /// </summary>
    private static NativeMethods.BitmapInfo CreateBitmapInfo(int width, int height) => new()
    {
        Header = new NativeMethods.BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32,
            Compression = 0,
            ImageSize = (uint)checked(width * height * 4)
        }
    };

    /// <summary>
    /// The handle is zeroed after deletion, so a second call does nothing.
    /// </summary>
    private static void DeleteRegion(ref nint region)
    {
        if (region != 0)
        {
            NativeMethods.DeleteObject(region);
            region = 0;
        }
    }

    /// <summary>
    /// The flag makes repeated calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _chip.Dispose();
        _keys.Dispose();
        _pill.Dispose();
        _readout.Dispose();
        _toast.Dispose();
        _loupeShadow.Dispose();
        _dockSprite.Dispose();
        _menuSprite.Dispose();
        _loupeImage?.Dispose();
        _chrome.Dispose();
        DeleteRegion(ref _dirtyRegion);
        DeleteRegion(ref _scratchRegion);
        DeleteRegion(ref _xorRegion);
        DeleteRegion(ref _updateRegion);
        // The window is destroyed before the pixel buffers are unpinned, so no paint can reach
        // them afterwards.
        if (_windowHandle != 0)
        {
            NativeMethods.DestroyWindow(_windowHandle);
            _windowHandle = 0;
        }
        if (_dimHandle.IsAllocated) _dimHandle.Free();
        if (_originalHandle.IsAllocated) _originalHandle.Free();
    }
}
