/*
 * Shows a topmost popup over one display's frozen captured frame and lets the user hover, choose,
 * commit or cancel a window through the shared WindowPickerSession. The constructor pins the plain
 * frame pixels and a highlighted copy, registers a uniquely named window class, and creates the
 * window and four reusable GDI regions; Show then positions and reveals it. Mouse and key messages
 * are forwarded to the session, while the host calls InvalidateOverlay and StepAnimations, which
 * compare the new pointer, highlight and label with the last shown ones and invalidate only what
 * changed. WM_PAINT redraws frame, highlight, crosshair and label into a buffered DC clipped to
 * the update region, and Dispose releases fonts, regions, the window and the pins.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// A native per-display window-selection overlay. WM_PAINT draws the frozen frame
/// from a cached, pinned DIB and repaints only the regions that changed.
/// </summary>
internal sealed class NativeWindowPickerWindow : IDisposable
{
    /// <summary>
    /// Passed to DrawText so that a label line too long for its band ends in an ellipsis instead of
    /// being cut off.
    /// </summary>
    private const uint DrawTextEndEllipsis = 0x00008000;
    /// <summary>
    /// Static counter shared by every instance; it is incremented atomically so that each overlay
    /// gets its own class name within the process.
    /// </summary>
    private static int _windowClassId;

    private readonly WindowPickerSession _session;
    private readonly AcquiredFrame _frame;
    private readonly DisplayDescriptor _display;
    private readonly nint _crosshair;
    /// <summary>
    /// Kept in a field so the delegate stays reachable while the native window class holds a
    /// pointer to it; a delegate created inline could be collected while Windows still calls it.
    /// </summary>
    private readonly NativeMethods.WindowProc _windowProcedure;
    private readonly string _className;
    /// <summary>
    /// Both buffers stay pinned for the window's lifetime, so their addresses can go to
    /// SetDIBitsToDevice on every paint without copying.
    /// </summary>
    private readonly byte[] _originalPixels;
    private readonly byte[] _highlightPixels;
    private readonly GCHandle _originalHandle;
    private readonly GCHandle _highlightHandle;
    /// <summary>
    /// Not readonly because SetDIBitsToDevice takes it by ref.
    /// </summary>
    private NativeMethods.BitmapInfo _bitmapInfo;
    private nint _windowHandle;
    private nint _labelFont;
    private bool _disposed;
    private OverlayFade? _fade;
    /// <summary>
    /// Easing state for the highlight: it moves from _highlightFrom to _highlightTo, starting at
    /// tick _highlightStart.
    /// </summary>
    private DesktopPhysicalRect _highlightFrom;
    private DesktopPhysicalRect _highlightTo;
    private long _highlightStart;
    private bool _hasHighlight;
    private bool _highlightAnimating;
    /// <summary>
    /// Stays false until the first InvalidateOverlay, which therefore invalidates the whole window
    /// because it has no earlier state to diff against.
    /// </summary>
    private bool _overlayValid;
    /// <summary>
    /// The state Paint actually draws; InvalidateOverlay compares new values with these to find the
    /// areas that changed.
    /// </summary>
    private DesktopPhysicalPoint? _shownPointer;
    private DesktopPhysicalRect? _shownHighlight;
    private string? _shownLabel;
    private NativeMethods.PhysicalRectNative _shownLabelRect;
    /// <summary>
    /// Regions are allocated once and reused. The dirty region collects changed areas, scratch and
    /// xor hold temporary rectangles, and update receives GetUpdateRgn output during Paint.
    /// </summary>
    private nint _dirtyRegion;
    private nint _scratchRegion;
    private nint _xorRegion;
    private nint _updateRegion;
    /// <summary>
    /// Set whenever a non-empty area joins _dirtyRegion, so an unchanged frame makes no
    /// InvalidateRgn call.
    /// </summary>
    private bool _dirtyAny;
    /// <summary>
    /// Held in a field because BeginPaint and EndPaint must receive the same structure by ref.
    /// </summary>
    private AreaPickerGdi.PaintStruct _paintStruct;
    private readonly UiPaintCache _labelPaintCache = new();

    public NativeWindowPickerWindow(
        WindowPickerSession session,
        AcquiredFrame frame,
        int index)
    {
        _session = session;
        _frame = frame;
        _display = frame.Source;
        _crosshair = CrosshairCursor.Handle(_display.DpiX);
        _windowProcedure = WindowProcedure;
        // A duplicate name would make RegisterClassEx fail, so the process id and counter are
        // appended; the second overlay in process 4000 gets a name ending ".4000.2".
        _className =
            $"GaldaVio.Pro.WindowPicker.{Environment.ProcessId}.{Interlocked.Increment(ref _windowClassId)}";
        _originalPixels = AreaPickerGdi.FramePixels(frame);
        // The highlighted copy has the same layout as the frame, so PaintHighlight can blit it
        // with the same bitmap header.
        _highlightPixels = AreaPickerGdi.CreateHighlightPixels(_originalPixels);
        _originalHandle = GCHandle.Alloc(_originalPixels, GCHandleType.Pinned);
        _highlightHandle = GCHandle.Alloc(_highlightPixels, GCHandleType.Pinned);
        _bitmapInfo = CreateBitmapInfo(frame.Width, frame.Height);

        // If registration or creation throws, the caller never receives an instance to dispose, so
        // the pins are released here before rethrowing.
        try
        {
            RegisterWindowClass();
            _windowHandle = CreateWindow();
            // Start as empty regions; their contents are later replaced with SetRectRgn and
            // combined with CombineRgn.
            _dirtyRegion = AreaPickerGdi.CreateRectRgn(0, 0, 0, 0);
            _scratchRegion = AreaPickerGdi.CreateRectRgn(0, 0, 0, 0);
            _xorRegion = AreaPickerGdi.CreateRectRgn(0, 0, 0, 0);
            _updateRegion = AreaPickerGdi.CreateRectRgn(0, 0, 0, 0);
        }
        catch
        {
            _highlightHandle.Free();
            _originalHandle.Free();
            throw;
        }
    }

    public nint WindowHandle => _windowHandle;

    /// <summary>
    /// Returns true while the fade or the highlight easing is still running, so the host knows to
    /// keep ticking. A missing fade counts as not running.
    /// </summary>
    public bool StepAnimations(long now)
    {
        bool fadeRunning = _fade?.Step(now) == true;
        // Re-running the diff makes EaseHighlight produce the next intermediate rectangle and
        // invalidates only the strip it moved through.
        if (_highlightAnimating) InvalidateOverlay();
        return fadeRunning || _highlightAnimating;
    }

    public void InvalidateOverlay()
    {
        if (_windowHandle == nint.Zero) return;
        // A pointer on another display becomes null, so this window stops drawing the crosshair
        // and erases the old one.
        DesktopPhysicalPoint? pointer = _session.Pointer is DesktopPhysicalPoint point && _display.PhysicalBounds.Contains(point)
            ? point
            : null;
        // Goes through EaseHighlight, which updates the animation state as a side effect and
        // returns either an intermediate rectangle or the target itself.
        DesktopPhysicalRect? hoveredBounds = _session.HoveredWindow is { } window
            && WindowPickerSession.GetWindowBoundsForDisplay(window, _display) is { } rawBounds
            ? EaseHighlight(rawBounds)
            : null;
        // With nothing hovered, clearing the flag stops StepAnimations from requesting further
        // frames.
        if (hoveredBounds == null) _highlightAnimating = false;
        string? labelText = _session.ShouldDrawLabel(_display) ? LabelText() : null;
        NativeMethods.PhysicalRectNative labelRectangle = labelText is null ? default : LabelRectangle(labelText);

        // The old values are captured before the new ones are stored, because Paint reads the
        // _shown fields and the diff needs both sets.
        DesktopPhysicalPoint? oldPointer = _shownPointer;
        DesktopPhysicalRect? oldHighlight = _shownHighlight;
        string? oldLabel = _shownLabel;
        NativeMethods.PhysicalRectNative oldLabelRect = _shownLabelRect;
        bool hadPreviousFrame = _overlayValid;
        _shownPointer = pointer;
        _shownHighlight = hoveredBounds;
        _shownLabel = labelText;
        _shownLabelRect = labelRectangle;
        _overlayValid = true;

        // Without an earlier frame or the needed regions there is nothing to diff, so the whole
        // client area is repainted.
        if (!hadPreviousFrame || _dirtyRegion == nint.Zero || _scratchRegion == nint.Zero
            || _xorRegion == nint.Zero)
        {
            Invalidate();
            return;
        }

        AreaPickerGdi.SetRectRgn(_dirtyRegion, 0, 0, 0, 0);
        _dirtyAny = false;
        // Both the old and new crosshair strips are marked, so the old lines are painted over with
        // frame pixels and the new ones are drawn.
        if (!Nullable.Equals(pointer, oldPointer))
        {
            AddCrosshairDirty(oldPointer);
            AddCrosshairDirty(pointer);
        }
        // The ring around each border covers the drawn outline, and the XOR of the two interiors
        // covers the pixels that switch between plain and highlighted.
        if (!Nullable.Equals(hoveredBounds, oldHighlight))
        {
            AddBorderRing(oldHighlight);
            AddBorderRing(hoveredBounds);
            AddHighlightDirty(oldHighlight, hoveredBounds);
        }
        // Both label rectangles are padded by 2 DIP so that the outline stroke drawn on the
        // rounded background's edge is also repainted.
        if (!string.Equals(labelText, oldLabel, StringComparison.Ordinal)
            || !RectEquals(labelRectangle, oldLabelRect))
        {
            AddDirty(oldLabelRect, ScaleDip(2));
            AddDirty(labelRectangle, ScaleDip(2));
        }
        // The erase flag is false; WM_ERASEBKGND is handled as a no-op anyway because the frame
        // covers every pixel.
        if (_dirtyAny) AreaPickerGdi.InvalidateRgn(_windowHandle, _dirtyRegion, false);
    }

    /// <summary>
    /// Marks a full-width and a full-height strip 2*thickness+1 pixels across, centred on the
    /// pointer. At 96 DPI with local y = 100, rows 97 through 103 are marked, which covers the
    /// 3-DIP black pen.
    /// </summary>
    private void AddCrosshairDirty(DesktopPhysicalPoint? pointer)
    {
        if (pointer is not DesktopPhysicalPoint point) return;
        int thickness = ScaleDip(3);
        // Converts desktop coordinates to client coordinates by subtracting the display origin.
        int localX = point.X - _display.PhysicalBounds.Left;
        int localY = point.Y - _display.PhysicalBounds.Top;
        AddDirty(0, localY - thickness, _frame.Width, localY + thickness + 1);
        AddDirty(localX - thickness, 0, localX + thickness + 1, _frame.Height);
    }

    /// <summary>
    /// Marks four strips straddling the rectangle's edges, each 2*thickness wide. The glow uses 22
    /// DIP and the plain border 4 DIP, matching its wider black pen. For local bounds
    /// (100,100)-(300,200) with thickness 4, the top strip is (96,96)-(304,104); the side strips
    /// start below the top strip and end above the bottom one.
    /// </summary>
    private void AddBorderRing(DesktopPhysicalRect? bounds)
    {
        if (bounds is not DesktopPhysicalRect selected) return;
        int thickness = _session.AnimatedSelectorGlow ? ScaleDip(22) : ScaleDip(4);
        int left = selected.Left - _display.PhysicalBounds.Left;
        int top = selected.Top - _display.PhysicalBounds.Top;
        int right = left + selected.Width;
        int bottom = top + selected.Height;
        AddDirty(left - thickness, top - thickness, right + thickness, top + thickness);
        AddDirty(left - thickness, bottom - thickness, right + thickness, bottom + thickness);
        AddDirty(left - thickness, top + thickness, left + thickness, bottom - thickness);
        AddDirty(right - thickness, top + thickness, right + thickness, bottom - thickness);
    }

    /// <summary>
    /// Only pixels inside exactly one of the two rectangles change between plain and highlighted.
    /// For old (0,0)-(100,100) and new (50,0)-(150,100), the XOR is (0,0)-(50,100) plus
    /// (100,0)-(150,100), and the shared middle is not repainted. When one side is null, the whole
    /// other rectangle is marked.
    /// </summary>
    private void AddHighlightDirty(DesktopPhysicalRect? previous, DesktopPhysicalRect? next)
    {
        if (previous is not DesktopPhysicalRect old)
        {
            if (next is DesktopPhysicalRect added) AddDirty(LocalRect(added), 0);
            return;
        }
        if (next is not DesktopPhysicalRect current)
        {
            AddDirty(LocalRect(old), 0);
            return;
        }
        NativeMethods.PhysicalRectNative oldRect = LocalRect(old);
        NativeMethods.PhysicalRectNative currentRect = LocalRect(current);
        AreaPickerGdi.SetRectRgn(_scratchRegion, oldRect.Left, oldRect.Top, oldRect.Right, oldRect.Bottom);
        AreaPickerGdi.SetRectRgn(_xorRegion, currentRect.Left, currentRect.Top, currentRect.Right, currentRect.Bottom);
        // The scratch region holds the old rectangle and the xor region the new one; the result
        // overwrites the xor region and is then merged into the dirty region.
        AreaPickerGdi.CombineRgn(_xorRegion, _scratchRegion, _xorRegion, AreaPickerGdi.RgnXor);
        AreaPickerGdi.CombineRgn(_dirtyRegion, _dirtyRegion, _xorRegion, AreaPickerGdi.RgnOr);
        _dirtyAny = true;
    }

    /// <summary>
    /// Client-space rectangle whose right and bottom edges are exclusive, as GDI region and clip
    /// calls expect.
    /// </summary>
    private NativeMethods.PhysicalRectNative LocalRect(DesktopPhysicalRect bounds) => new()
    {
        Left = bounds.Left - _display.PhysicalBounds.Left,
        Top = bounds.Top - _display.PhysicalBounds.Top,
        Right = bounds.Left - _display.PhysicalBounds.Left + bounds.Width,
        Bottom = bounds.Top - _display.PhysicalBounds.Top + bounds.Height
    };

    private void AddDirty(NativeMethods.PhysicalRectNative rectangle, int inflate)
    {
        // Empty or inverted rectangles are skipped, such as the default rectangle stored when no
        // label is shown. Otherwise the rectangle grows by inflate on all four sides.
        if (rectangle.Right <= rectangle.Left || rectangle.Bottom <= rectangle.Top) return;
        AddDirty(rectangle.Left - inflate, rectangle.Top - inflate,
            rectangle.Right + inflate, rectangle.Bottom + inflate);
    }

    private void AddDirty(int left, int top, int right, int bottom)
    {
        // Clamping to the client area keeps the dirty region within the frame; anything lying
        // entirely outside is dropped.
        left = Math.Clamp(left, 0, _frame.Width);
        right = Math.Clamp(right, 0, _frame.Width);
        top = Math.Clamp(top, 0, _frame.Height);
        bottom = Math.Clamp(bottom, 0, _frame.Height);
        if (right <= left || bottom <= top) return;
        AreaPickerGdi.SetRectRgn(_scratchRegion, left, top, right, bottom);
        AreaPickerGdi.CombineRgn(_dirtyRegion, _dirtyRegion, _scratchRegion, AreaPickerGdi.RgnOr);
        _dirtyAny = true;
    }

    private static bool RectEquals(
        NativeMethods.PhysicalRectNative a,
        NativeMethods.PhysicalRectNative b) =>
        a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;

    /// <summary>
    /// Animates the highlight toward the target over UiMotion.Duration(100). It jumps straight to
    /// the target on first hover or when motion is disabled. If the target changes mid-flight, the
    /// current interpolated rectangle becomes the new start: moving from A to B at 50% and then
    /// retargeting to C continues from the halfway rectangle toward C, with the clock restarted.
    /// </summary>
    private DesktopPhysicalRect EaseHighlight(DesktopPhysicalRect target)
    {
        int duration = UiMotion.MovementEnabled ? UiMotion.Duration(100) : 0;
        long now = Environment.TickCount64;
        if (!_hasHighlight || duration <= 0)
        {
            _highlightFrom = _highlightTo = target;
            _hasHighlight = true;
            _highlightAnimating = false;
            return target;
        }

        // Elapsed fraction of the duration, clamped so that a late tick settles at exactly 1.
        double progress = Math.Clamp((now - _highlightStart) / (double)duration, 0, 1);
        DesktopPhysicalRect current = Lerp(_highlightFrom, _highlightTo,
            UiMotion.Ease(MotionEasing.Standard, (float)progress));
        if (target != _highlightTo)
        {
            _highlightFrom = current;
            _highlightTo = target;
            _highlightStart = now;
            progress = 0;
            current = _highlightFrom;
        }
        _highlightAnimating = progress < 1;
        // Once progress reaches 1, the exact target is returned instead of a rounded
        // interpolation.
        return _highlightAnimating ? current : target;
    }

    /// <summary>
    /// Interpolates each edge separately and rounds it to the nearest pixel.
    /// </summary>
    private static DesktopPhysicalRect Lerp(DesktopPhysicalRect from, DesktopPhysicalRect to, float amount) =>
        new((int)MathF.Round(UiMotion.Lerp(from.Left, to.Left, amount)),
            (int)MathF.Round(UiMotion.Lerp(from.Top, to.Top, amount)),
            (int)MathF.Round(UiMotion.Lerp(from.Right, to.Right, amount)),
            (int)MathF.Round(UiMotion.Lerp(from.Bottom, to.Bottom, amount)));

    public void Show()
    {
        DesktopPhysicalRect bounds = _display.PhysicalBounds;
        // The fade is prepared before the window becomes visible, and StepAnimations advances it
        // later.
        _fade = new OverlayFade(_windowHandle, 120);
        _fade.Prepare();
        // Places the window above non-topmost windows, covering the display's physical bounds, and
        // shows it in the same call.
        if (!NativeMethods.SetWindowPos(
                _windowHandle,
                NativeMethods.HWND_TOPMOST,
                bounds.Left,
                bounds.Top,
                bounds.Width,
                bounds.Height,
                NativeMethods.SwpShowWindow))
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "GaldaVio Pro could not position the window-selection overlay.");
        }

        NativeMethods.ShowWindow(_windowHandle, NativeMethods.SwShow);
        // UpdateWindow sends WM_PAINT right away, so the frozen frame appears before the message
        // loop gets to the paint.
        NativeMethods.UpdateWindow(_windowHandle);
    }

    public void Invalidate()
    {
        // Invalidates the whole client area with no erase; the next Paint redraws every layer.
        if (_windowHandle != nint.Zero)
            NativeMethods.InvalidateRect(_windowHandle, nint.Zero, false);
    }

    /// <summary>Invalidates only the hovered selector border for the animated glow.</summary>
    public void PaintAnimatedSelectorFrame(long animationTick)
    {
        // Does nothing unless the glow is enabled and the hovered window has bounds on this
        // display. It uses the raw bounds, not the eased ones.
        if (!_session.AnimatedSelectorGlow || _windowHandle == nint.Zero) return;
        if (_session.HoveredWindow is not { } window
            || WindowPickerSession.GetWindowBoundsForDisplay(window, _display) is not { } bounds)
        {
            return;
        }

        SelectorGlowRenderer.InvalidateAnimatedBorder(
            _windowHandle,
            _display,
            bounds,
            _frame.Width,
            _frame.Height);
    }

    private void RegisterWindowClass()
    {
        // The class carries the window procedure delegate and the DPI-matched crosshair cursor,
        // and is registered under the per-instance name.
        NativeMethods.WndClassEx windowClass = new()
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.WndClassEx>(),
            WindowProcedure = _windowProcedure,
            Instance = NativeMethods.GetModuleHandle(null),
            Cursor = _crosshair,
            ClassName = _className
        };
        if (NativeMethods.RegisterClassEx(ref windowClass) == 0)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "GaldaVio Pro could not register the window-selection overlay.");
        }
    }

    private nint CreateWindow()
    {
        // A tool window, so it gets no taskbar button, and a topmost popup covering the display.
        nint created = NativeMethods.CreateWindowEx(
            NativeMethods.WsExToolWindow | NativeMethods.WsExTopmost,
            _className,
            "GaldaVio Pro window selection",
            NativeMethods.WsPopup,
            _display.PhysicalBounds.Left,
            _display.PhysicalBounds.Top,
            _display.PhysicalBounds.Width,
            _display.PhysicalBounds.Height,
            nint.Zero,
            nint.Zero,
            NativeMethods.GetModuleHandle(null),
            nint.Zero);
        if (created == nint.Zero)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "GaldaVio Pro could not create the window-selection overlay.");
        }
        // Asks ScreenCaptureExclusion to keep the overlay out of screen captures; the result is
        // not checked.
        ScreenCaptureExclusion.TryApply(created);
        return created;
    }

    private nint WindowProcedure(nint window, uint message, nint wParam, nint lParam)
    {
        switch (message)
        {
            case NativeMethods.WmPaint:
                Paint();
                return nint.Zero;
            // Reporting the background as erased avoids a fill before Paint, which redraws the
            // full frame anyway.
            case NativeMethods.WmEraseBackground:
                return new nint(1);
            case NativeMethods.WmMouseActivate:
                return new nint(1);
            // Forces the crosshair every time the cursor is set over the window.
            case NativeMethods.WmSetCursor:
                NativeMethods.SetCursor(_crosshair);
                return new nint(1);
            case NativeMethods.WmMouseMove:
                _session.UpdatePointer(WindowPickerSession.ToDesktopPoint(_display, lParam));
                return nint.Zero;
            case NativeMethods.WmLeftButtonDown:
                // The pointer is updated before Commit, so the commit sees the location that was
                // clicked.
                _session.UpdatePointer(WindowPickerSession.ToDesktopPoint(_display, lParam));
                _session.Commit();
                return nint.Zero;
            case NativeMethods.WmRightButtonDown:
                _session.Cancel();
                return nint.Zero;
            case NativeMethods.WmKeyDown:
                _session.HandleKey((uint)wParam);
                return nint.Zero;
            // Closing cancels the session and the window itself is left alone; only Dispose
            // destroys it.
            case NativeMethods.WmClose:
                _session.Cancel();
                return nint.Zero;
            default:
                return NativeMethods.DefWindowProc(window, message, wParam, lParam);
        }
    }

    private void Paint()
    {
        // Read before BeginPaint, which validates and clears the update region. A result above 1
        // means a simple or complex region, so clipping is worthwhile; an empty region or an error
        // skips it.
        bool hasRectangle = _updateRegion != nint.Zero
            && AreaPickerGdi.GetUpdateRgn(_windowHandle, _updateRegion, false) > 1;
        nint deviceContext = AreaPickerGdi.BeginPaint(_windowHandle, ref _paintStruct);
        if (deviceContext == nint.Zero) return;
        try
        {
            NativeMethods.PhysicalRectNative dirty = _paintStruct.PaintRectangle;
            // Buffers just the paint rectangle. If buffering is unavailable, or EndBufferedPaint
            // fails to copy the buffer back, the contents are painted directly onto the window DC
            // instead.
            nint buffer = NativeMethods.BeginBufferedPaint(
                deviceContext,
                ref dirty,
                NativeMethods.BpbfDib,
                nint.Zero,
                out nint bufferDeviceContext);
            if (buffer != nint.Zero && bufferDeviceContext != nint.Zero)
            {
                try
                {
                    if (hasRectangle) ClipToUpdateRegion(bufferDeviceContext);
                    PaintContents(bufferDeviceContext);
                }
                finally
                {
                    if (NativeMethods.EndBufferedPaint(buffer, fUpdateTarget: true)
                            < NativeMethods.Success)
                    {
                        PaintContents(deviceContext);
                    }
                }
            }
            else PaintContents(deviceContext);
        }
        finally
        {
            AreaPickerGdi.EndPaint(_windowHandle, ref _paintStruct);
        }
    }

    /// <summary>
    /// The buffered DC maps client coordinates onto a buffer that starts at the paint rectangle.
    /// LPtoDP of (0,0) gives the shift, which is (-200,-100) for a paint rectangle at (200,100).
    /// The update region is moved by that shift so that it lines up as a clip. Moving it in place
    /// is harmless because GetUpdateRgn overwrites it on the next paint.
    /// </summary>
    private void ClipToUpdateRegion(nint bufferDeviceContext)
    {
        var offset = new AreaPickerGdi.Point();
        if (!AreaPickerGdi.LPtoDP(bufferDeviceContext, ref offset, 1)) return;
        AreaPickerGdi.OffsetRgn(_updateRegion, offset.X, offset.Y);
        AreaPickerGdi.SelectClipRgn(bufferDeviceContext, _updateRegion);
    }

    /// <summary>
    /// Order matters: the frame first, the highlight over it, then the crosshair, with the label on
    /// top.
    /// </summary>
    private void PaintContents(nint deviceContext)
    {
        PaintFrozenFrame(deviceContext);
        PaintHighlight(deviceContext);
        PaintCrosshair(deviceContext);
        PaintLabel(deviceContext);
    }

    private void PaintFrozenFrame(nint deviceContext)
    {
        // Blits the whole top-down frame each time; the clip region limits which pixels are
        // actually written.
        NativeMethods.SetDIBitsToDevice(
            deviceContext,
            0,
            0,
            (uint)_frame.Width,
            (uint)_frame.Height,
            0,
            0,
            0,
            (uint)_frame.Height,
            _originalHandle.AddrOfPinnedObject(),
            ref _bitmapInfo,
            NativeMethods.DibRgbColors);
    }

    /// <summary>
    /// Clips to the highlight rectangle and blits the whole highlighted copy, so only the interior
    /// shows highlighted pixels. SaveDC and RestoreDC undo that clip and keep any update-region
    /// clip. The border is drawn whether or not the save succeeded.
    /// </summary>
    private void PaintHighlight(nint deviceContext)
    {
        if (_shownHighlight is not DesktopPhysicalRect bounds) return;
        NativeMethods.PhysicalRectNative local = LocalRect(bounds);
        int savedState = NativeMethods.SaveDC(deviceContext);
        if (savedState > 0)
        {
            try
            {
                if (NativeMethods.IntersectClipRect(
                        deviceContext,
                        local.Left,
                        local.Top,
                        local.Right,
                        local.Bottom) != 0)
                {
                    NativeMethods.SetDIBitsToDevice(
                        deviceContext,
                        0,
                        0,
                        (uint)_frame.Width,
                        (uint)_frame.Height,
                        0,
                        0,
                        0,
                        (uint)_frame.Height,
                        _highlightHandle.AddrOfPinnedObject(),
                        ref _bitmapInfo,
                        NativeMethods.DibRgbColors);
                }
            }
            finally
            {
                NativeMethods.RestoreDC(deviceContext, savedState);
            }
        }

        DrawSelectorBorder(deviceContext, bounds, Environment.TickCount64);
    }

    private void DrawSelectorBorder(nint deviceContext, DesktopPhysicalRect selectedBounds, long animationTick)
    {
        int x = selectedBounds.Left - _display.PhysicalBounds.Left;
        int y = selectedBounds.Top - _display.PhysicalBounds.Top;
        if (!_session.AnimatedSelectorGlow)
        {
            // A 4-DIP black stroke followed by a 2-DIP white one on the same path leaves a white
            // line edged in black.
            DrawRectangle(deviceContext, x, y, selectedBounds.Width, selectedBounds.Height,
                0x00000000, ScaleDip(4));
            DrawRectangle(deviceContext, x, y, selectedBounds.Width, selectedBounds.Height,
                0x00FFFFFF, ScaleDip(2));
            return;
        }

        SelectorGlowRenderer.DrawBreathingBorder(
            deviceContext, x, y, selectedBounds.Width, selectedBounds.Height,
            _display.DpiX, animationTick);
    }

    /// <summary>
    /// A 3-DIP black line is drawn under a 1-DIP white one on each axis, so the crosshair stays
    /// visible over light and dark content.
    /// </summary>
    private void PaintCrosshair(nint deviceContext)
    {
        if (_shownPointer is not DesktopPhysicalPoint pointer) return;
        int x = pointer.X - _display.PhysicalBounds.Left;
        int y = pointer.Y - _display.PhysicalBounds.Top;
        DrawLine(deviceContext, 0, y, _frame.Width, y, 0x00000000, ScaleDip(3));
        DrawLine(deviceContext, x, 0, x, _frame.Height, 0x00000000, ScaleDip(3));
        DrawLine(deviceContext, 0, y, _frame.Width, y, 0x00FFFFFF, ScaleDip(1));
        DrawLine(deviceContext, x, 0, x, _frame.Height, 0x00FFFFFF, ScaleDip(1));
    }

    private void PaintLabel(nint deviceContext)
    {
        if (_shownLabel is { } text) DrawLabel(deviceContext, text, _shownLabelRect);
    }

    /// <summary>
    /// Lines are separated by '\n'; LabelRectangle counts them and DrawLabel draws each one on a
    /// single line.
    /// </summary>
    private string LabelText()
    {
        if (_session.HoveredWindow is not { } window)
        {
            return "Window Capture • hover a window or use ↑↓ • Enter captures • "
                + "Esc cancels";
        }
        return $"{window.DisplayLabel} • {window.ContentBounds.Width} × "
            + $"{window.ContentBounds.Height} px\n"
            + $"{_session.CurrentOptions.PresentationLabel} • "
            + $"{_session.CurrentOptions.Padding}px pad • +/− adjusts\n"
            + "↑↓ choose • Enter captures • Shift+Enter frame • Ctrl+Enter card";
    }

    /// <summary>
    /// At 96 DPI, three lines give a height of 24*3 + 4*2 = 80, so the rectangle is (16,16) to (16
    /// + min(920, width - 24), 96). For a frame 1920 wide that puts the right edge at 936. The
    /// bottom is capped at frame height minus the 8-DIP margin.
    /// </summary>
    private NativeMethods.PhysicalRectNative LabelRectangle(string text)
    {
        int left = ScaleDip(16);
        int top = ScaleDip(16);
        int margin = ScaleDip(8);
        int availableWidth = Math.Max(1, _frame.Width - left - margin);
        int lines = text.AsSpan().Count('\n') + 1;
        // checked turns an impossible overflow in the height into an exception instead of a
        // wrapped value.
        int height = checked(ScaleDip(24) * lines + ScaleDip(4) * 2);
        return new NativeMethods.PhysicalRectNative
        {
            Left = left,
            Top = top,
            Right = left + Math.Min(ScaleDip(920), availableWidth),
            Bottom = Math.Min(_frame.Height - margin, top + height)
        };
    }

    /// <summary>
    /// Each line gets a band lineHeight tall, starting padding below the top, with the text inset
    /// 10 DIP from the left and right edges. The font is created on first use, reused afterwards
    /// and deleted in Dispose. A negative height asks for a character height in logical units. The
    /// previous font, background mode and text colour are restored before returning.
    /// </summary>
    private void DrawLabel(nint deviceContext, string text, NativeMethods.PhysicalRectNative rectangle)
    {
        string[] lines = text.Split('\n');
        int padding = ScaleDip(4);
        int lineHeight = ScaleDip(24);
        if (rectangle.Right <= rectangle.Left || rectangle.Bottom <= rectangle.Top) return;

        FillRoundedLabelBackground(deviceContext, rectangle);
        if (_labelFont == nint.Zero)
        {
            _labelFont = NativeMethods.CreateFont(-ScaleDip(15), 0, 0, 0,
                600,
                0, 0, 0,
                NativeMethods.DefaultCharset,
                NativeMethods.OutDefaultPrecis,
                NativeMethods.ClipDefaultPrecis,
                4, 0, AppTypography.NativeSemiBoldFaceName);
        }
        if (_labelFont == nint.Zero) return;
        nint oldFont = NativeMethods.SelectObject(deviceContext, _labelFont);
        int oldMode = NativeMethods.SetBkMode(deviceContext, NativeMethods.TransparentBackgroundMode);
        uint oldColor = NativeMethods.SetTextColor(deviceContext, 0x00FFFFFF);
        rectangle.Left += ScaleDip(10);
        rectangle.Right -= ScaleDip(10);
        int drawnOffset = int.MaxValue;
        for (int index = 0; index < lines.Length; index++)
        {
            NativeMethods.PhysicalRectNative line = rectangle;
            line.Top = rectangle.Top + padding + index * lineHeight;
            // When the rectangle was capped by the frame height, later bands are cut at the bottom
            // padding.
            line.Bottom = Math.Min(rectangle.Bottom - padding, line.Top + lineHeight);
            int offset = NativeMethods.DrawText(
                deviceContext,
                lines[index],
                lines[index].Length,
                ref line,
                NativeMethods.DtLeft | NativeMethods.DtVCenter | NativeMethods.DtSingleLine
                | NativeMethods.DtNoPrefix | DrawTextEndEllipsis);
            drawnOffset = Math.Min(drawnOffset, offset);
        }
        _ = NativeMethods.SetTextColor(deviceContext, oldColor);
        _ = NativeMethods.SetBkMode(deviceContext, oldMode);
        NativeMethods.SelectObject(deviceContext, oldFont);
    }

    /// <summary>
    /// Converts DIP to physical pixels for this display. At 144 DPI, 3 becomes 4.5, which rounds
    /// away from zero to 5. A non-finite or non-positive DPI falls back to 96, and the result is
    /// never below 1.
    /// </summary>
    private int ScaleDip(int value)
    {
        double dpi = double.IsFinite(_display.DpiX) && _display.DpiX > 0
            ? _display.DpiX
            : 96d;
        return Math.Max(1, (int)Math.Round(value * dpi / 96d, MidpointRounding.AwayFromZero));
    }

    private void FillRoundedLabelBackground(
        nint deviceContext, NativeMethods.PhysicalRectNative rectangle)
    {
        using System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHdc(deviceContext);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        var bounds = new System.Drawing.RectangleF(
            rectangle.Left,
            rectangle.Top,
            rectangle.Right - rectangle.Left,
            rectangle.Bottom - rectangle.Top);
        float radius = ScaleDip(8);
        // The path is built at the origin and translated into place, so the cache can reuse it for
        // any label of the same size. The path, brush and pen belong to the cache, which Dispose
        // releases.
        graphics.TranslateTransform(bounds.X, bounds.Y);
        GraphicsPath path = _labelPaintCache.RoundedPath(bounds.Size, radius);
        System.Drawing.SolidBrush brush = _labelPaintCache.Brush(
            System.Drawing.Color.FromArgb(236, 32, 32, 32));
        System.Drawing.Pen pen = _labelPaintCache.Pen(
            System.Drawing.Color.FromArgb(112, 255, 255, 255),
            Math.Max(1, ScaleDip(1)));
        graphics.FillPath(brush, path);
        graphics.DrawPath(pen, path);
    }

    private static GraphicsPath CreateRoundedPath(System.Drawing.RectangleF rectangle, float radius)
    {
        // The corner diameter is limited by the shorter side; a rectangle 10 pixels tall with
        // radius 8 gets diameter 10. At 1 pixel or less, a plain rectangle is used.
        float diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        var path = new GraphicsPath();
        if (diameter <= 1f)
        {
            path.AddRectangle(rectangle);
            path.CloseFigure();
            return path;
        }
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static void DrawLine(
        nint deviceContext,
        int x1,
        int y1,
        int x2,
        int y2,
        uint color,
        int width)
    {
        // A pen is created for each call. The previous pen is selected back before DeleteObject,
        // so the pen being deleted is no longer selected into the DC.
        nint pen = NativeMethods.CreatePen(NativeMethods.PsSolid, width, color);
        if (pen == nint.Zero) return;
        nint oldPen = NativeMethods.SelectObject(deviceContext, pen);
        NativeMethods.MoveToEx(deviceContext, x1, y1, nint.Zero);
        NativeMethods.LineTo(deviceContext, x2, y2);
        NativeMethods.SelectObject(deviceContext, oldPen);
        NativeMethods.DeleteObject(pen);
    }

    private static void DrawRectangle(
        nint deviceContext,
        int x,
        int y,
        int width,
        int height,
        uint color,
        int penWidth)
    {
        if (width <= 0 || height <= 0) return;
        nint pen = NativeMethods.CreatePen(NativeMethods.PsSolid, penWidth, color);
        if (pen == nint.Zero) return;
        // Right and bottom are the last pixel coordinates inclusive, so x = 100 with width 200
        // strokes the right edge at column 299. The final LineTo back to the start closes the
        // outline.
        int right = x + width - 1;
        int bottom = y + height - 1;
        nint oldPen = NativeMethods.SelectObject(deviceContext, pen);
        NativeMethods.MoveToEx(deviceContext, x, y, nint.Zero);
        NativeMethods.LineTo(deviceContext, right, y);
        NativeMethods.LineTo(deviceContext, right, bottom);
        NativeMethods.LineTo(deviceContext, x, bottom);
        NativeMethods.LineTo(deviceContext, x, y);
        NativeMethods.SelectObject(deviceContext, oldPen);
        NativeMethods.DeleteObject(pen);
    }

    private static NativeMethods.BitmapInfo CreateBitmapInfo(int width, int height) => new()
    {
        Header = new NativeMethods.BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32,
            Compression = NativeMethods.BiRgb,
            ImageSize = (uint)checked(width * height * 4)
        }
    };

    public void Dispose()
    {
        // Repeated calls return early.
        if (_disposed) return;
        _disposed = true;
        _labelPaintCache.Dispose();
        if (_labelFont != nint.Zero)
        {
            NativeMethods.DeleteObject(_labelFont);
            _labelFont = nint.Zero;
        }
        // All four regions are deleted, and the fields are zeroed so nothing later uses stale
        // handles.
        nint[] regions = [_dirtyRegion, _scratchRegion, _xorRegion, _updateRegion];
        foreach (nint region in regions)
        {
            if (region != nint.Zero) NativeMethods.DeleteObject(region);
        }
        _dirtyRegion = _scratchRegion = _xorRegion = _updateRegion = nint.Zero;
        if (_windowHandle != nint.Zero)
        {
            // The window is destroyed before the pins are freed, so no further paint blits from
            // memory that is no longer pinned.
            NativeMethods.DestroyWindow(_windowHandle);
            _windowHandle = nint.Zero;
        }
        if (_highlightHandle.IsAllocated) _highlightHandle.Free();
        if (_originalHandle.IsAllocated) _originalHandle.Free();
    }
}
