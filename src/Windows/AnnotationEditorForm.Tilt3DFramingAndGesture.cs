using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>Tilt 3D free framing: drag pans the source while the frame stays fixed.</summary>
[ExcludeFromCodeCoverage]
internal sealed partial class AnnotationEditorForm
{
    /// <summary>Draws the points as one round-joined polyline at the given Tilt 3D depth; points that don't project are skipped.</summary>
    private void DrawTilt3DPolyline(Graphics? graphics, Pen pen, List<AnnotationPoint> points, double depth)
    {
        // The buffer grows at least to double its size and is never shrunk, so repeated calls on
        // similar point counts don't reallocate.
        if (_t3Poly.Length < points.Count)
        {
            _t3Poly = new PointF[Math.Max(points.Count, _t3Poly.Length * 2)];
        }

        int vertexCount = 0;
        for (int i = 0; i < points.Count; i++)
        {
            if (T3Point(points[i], depth, out PointF p))
            {
                _t3Poly[vertexCount++] = p;
            }
        }

        // A single projected point cannot form a line, and a null graphics only refreshes the
        // buffer.
        if (vertexCount > 1 && graphics is not null)
        {
            using Pen joined = new(pen.Color, pen.Width) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            // DrawLines takes the whole array, so the full buffer is passed only when every slot
            // is filled; otherwise a trimmed copy keeps stale points from earlier calls out of the
            // line.
            graphics.DrawLines(joined, vertexCount == _t3Poly.Length ? _t3Poly : _t3Poly.AsSpan(0, vertexCount).ToArray());
        }
    }

    /// <summary>True when the free-framing drag is reframing something visible in the current state (tool, project and base image present).</summary>
    private bool Tilt3DFramingActive =>
        _t3Framing && !_presentationMode && _editorState.Tool == EditorTool.Select && _editorState.BaseImageSelected
        && GetCanvasStyle().Tilt3D is { Enabled: true, FreeFraming: true }
        && Tilt3DEditActive;

    /// <summary>
    /// One 120-unit notch applies WheelNotchZoom once; high-resolution wheels send smaller deltas
    /// that give fractional powers, so 60 gives its square root.
    /// </summary>
    private static double WheelZoomFactor(int delta) => Math.Pow(WheelNotchZoom, delta / 120d);

    /// <summary>Enters free framing, or leaves it when already framing.</summary>
    private void ToggleTilt3DFraming()
    {
        if (_t3Framing)
        {
            EndTilt3DFraming();
        }
        else
        {
            BeginTilt3DFraming();
        }
    }

    private void BeginTilt3DFraming()
    {
        if (!GetCanvasStyle().Tilt3D.FreeFraming || !Tilt3DEditActive)
        {
            return;
        }

        _t3Framing = true;
        // Mouse drags don't move keyboard focus, so the keyboard panning gate would see a focused annotation textbox and refuse to pan.
        _canvas.Focus();
        ShowTilt3DFramingStatus();
        SyncInspector();
    }

    private void EndTilt3DFraming()
    {
        if (!_t3Framing)
        {
            return;
        }

        _t3Framing = false;
        // The drag is finished first, because it commits through its own path and releases mouse
        // capture; then any zoom animation is stopped so it cannot apply an update after the final
        // commit.
        FinishTilt3DFramingDrag();
        _t3ZoomFollower?.Cancel();
        CommitTilt3DFraming();
        UpdateToolStatus(null, true);
        SyncInspector();
        _canvas.Invalidate();
    }

    private void ShowTilt3DFramingStatus() => UpdateToolStatus(
        FormattableString.Invariant($"Framing {GetCanvasStyle().Tilt3D.Zoom * 100d:0}%: drag to move the image in the frame · scroll or pinch to zoom · double-click to fit · Enter when done"), false);

    /// <summary>The inspector's Framing dropdown is the permanent entry point: picking Free enters the drag mode (the saved offsets/zoom are kept), picking Fixed leaves it.</summary>
    private void OnTilt3DFramingChanged()
    {
        // _syncingInspector is set while the inspector is filled in by code, so programmatic
        // selection changes don't re-enter framing.
        if (_syncingInspector || !_editorState.BaseImageSelected || _tilt3DFraming.SelectedIndex < 0)
        {
            return;
        }

        bool wantFree = _tilt3DFraming.SelectedIndex == 1;
        if (wantFree == GetCanvasStyle().Tilt3D.FreeFraming)
        {
            return;
        }

        if (wantFree)
        {
            // FreeFraming is stored before BeginTilt3DFraming because that method returns early
            // unless the setting is already on.
            ApplyTilt3D(settings => settings with { FreeFraming = true }, live: false);
            BeginTilt3DFraming();
        }
        else
        {
            EndTilt3DFraming();
            // The pose on screen is captured before the settings reset, so the animation starts
            // from what the user sees and not from the new fitted values.
            Tilt3DSettings displayed = _tilt3DDisplayPose;
            ApplyTilt3D(settings => settings with { FreeFraming = false, Zoom = 1, OffsetX = 0, OffsetY = 0 }, live: false);
            AnimateTilt3DFramingFrom(displayed);
        }

        SyncInspector();
    }

    /// <summary>Framing animates from the pose being displayed to the fitted pose.</summary>
    private void AnimateTilt3DFramingFrom(Tilt3DSettings start)
    {
        if (Tilt3DGpuPreviewAvailable && _tilt3DFrame is not null)
        {
            AnimateTilt3DPose(start, ResolveTilt3DTargetPose());
        }
    }

    /// <summary>Keeps the visible region covered by the framed content.</summary>
    private Tilt3DSettings KeepTilt3DFramingInView(Tilt3DSettings settings)
    {
        Tilt3DLayeredFrame? frame = _tilt3DFrame;
        if (frame is null || !settings.FreeFraming)
        {
            return settings;
        }

        // If the content bounds can't be computed, the drag position is kept as it is rather than
        // failing the input event.
        try
        {
            return Tilt3DMath.KeepFramingInView(
                settings, frame.ContentFor(settings), frame.OutputWidth, frame.OutputHeight, frame.CreateLayers());
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentOutOfRangeException)
        {
            return settings; // keep the framing as dragged
        }
    }

    /// <summary>Live framing update; the project's framing is committed after a short quiet period.</summary>
    private void ApplyTilt3DFramingLive(Func<Tilt3DSettings, Tilt3DSettings> update)
    {
        _t3FramingDirty = true;
        ApplyTilt3D(current => KeepTilt3DFramingInView(update(current)), live: true);
        if (_t3FramingCommitTimer is null)
        {
            _t3FramingCommitTimer = new System.Windows.Forms.Timer { Interval = 350 };
            _t3FramingCommitTimer.Tick += (_, _) =>
            {
                // While a drag or zoom animation is running, the tick is skipped and nothing
                // resets the timer; the commit then comes from FinishTilt3DFramingDrag,
                // EndTilt3DFraming or ResetTilt3DFraming, or from the timer restart on the next
                // live update.
                if (_t3FramingDrag || (_t3ZoomFollower?.Running ?? false)) // still interacting: the last live update already carries the latest framing
                {
                    return;
                }
                CommitTilt3DFraming();
            };
            // The timer is created lazily on the first live update, so disposal is hooked to
            // FormClosed at that point, and only once because creation happens once.
            FormClosed += (_, _) =>
            {
                _t3FramingCommitTimer?.Dispose();
                _t3FramingCommitTimer = null;
            };
        }
        // Stop then Start restarts the 350 ms interval, so the commit fires only after 350 ms
        // without a live update.
        _t3FramingCommitTimer.Stop();
        _t3FramingCommitTimer.Start();
    }

    private void CommitTilt3DFraming()
    {
        _t3FramingCommitTimer?.Stop();
        // When nothing changed since the last commit this returns without work; during close, the
        // state is not persisted.
        if (!_t3FramingDirty || _closing)
        {
            return;
        }

        _t3FramingDirty = false;
        // This identity update is the persisting call; live updates use notify: true, and this
        // call with notify: false stores the framing as the committed value.
        ApplyTilt3D(settings => settings, live: false); // persists the committed framing
        if (Tilt3DFramingActive)
        {
            ShowTilt3DFramingStatus();
        }
    }

    /// <param name="client">Canvas-client cursor position (zoom anchors on the image point under it), or null to zoom on the view center (keyboard steps).</param>
    private void ZoomTilt3DFraming(double factor, Point? client)
    {
        if (!BeginTilt3DView() || _tilt3DFrame is not { } frame)
        {
            return;
        }

        // Map the cursor into 0..1 of the rendered output so the zoom keeps that image point
        // fixed; a cursor outside the image clamps to the nearest edge, and null uses the center
        // (0.5, 0.5).
        _t3ZoomAnchor = client is { } anchor
            ? ((double)Math.Clamp((anchor.X - _t3Image.Left) / _t3Sx / frame.OutputWidth, 0f, 1f), (double)Math.Clamp((anchor.Y - _t3Image.Top) / _t3Sy / frame.OutputHeight, 0f, 1f))
            : (0.5d, 0.5d);
        // The follower is created once and reused, so its lambda reads _t3ZoomAnchor at apply
        // time; later nudges move the anchor of an animation already in flight.
        _t3ZoomFollower ??= new ZoomFollower(
            _canvas, zoom => ApplyTilt3DFramingLive(settings => Tilt3DMath.ZoomFramingAbout(settings, zoom, _t3ZoomAnchor.U, _t3ZoomAnchor.V)));
        // Zoom is clamped to 0.25..4, so a 1.15 factor at 3.9 stops at 4 rather than reaching
        // about 4.49.
        _t3ZoomFollower.Nudge(GetCanvasStyle().Tilt3D.Zoom, factor, 0.25d, 4d);
    }

    /// <summary>Fits the image again and animates back to the configured view.</summary>
    private void ResetTilt3DFraming()
    {
        _t3ZoomFollower?.Cancel();
        CommitTilt3DFraming();
        Tilt3DSettings from = GetCanvasStyle().Tilt3D;
        if (from is not null && from.Zoom == 1 && from.OffsetX == 0 && from.OffsetY == 0)
        {
            return;
        }

        Tilt3DSettings displayed = _tilt3DDisplayPose;
        ApplyTilt3D(settings => settings with { Zoom = 1, OffsetX = 0, OffsetY = 0 }, live: false);
        AnimateTilt3DFramingFrom(displayed);
        ShowTilt3DFramingStatus();
    }

    private void BeginTilt3DFramingDrag(Point client)
    {
        _t3ZoomFollower?.Cancel();
        _t3FramingDrag = true;
        _t3FramingDragStart = client;
        _t3FramingDragFrom = GetCanvasStyle().Tilt3D;
        if (!_canvas.Focused)
        {
            _canvas.Focus();
        }
        _canvas.Capture = true; // keep tracking a drag that leaves the canvas
    }

    private void ContinueTilt3DFramingDrag(Point client)
    {
        // A move with no change in position would re-apply the same offsets, so it is ignored.
        if (client == _t3FramingDragStart || !BeginTilt3DView() || _tilt3DFrame is not { } frame)
        {
            return;
        }

        Tilt3DSettings from = _t3FramingDragFrom;
        // Offsets are fractions of the output size and are measured from the pose at drag start,
        // so rounding errors don't build up across mouse moves.
        float dx = (client.X - _t3FramingDragStart.X) / _t3Sx / frame.OutputWidth;
        float dy = (client.Y - _t3FramingDragStart.Y) / _t3Sy / frame.OutputHeight;
        ApplyTilt3DFramingLive(settings => settings with { OffsetX = from.OffsetX + dx, OffsetY = from.OffsetY + dy });
    }

    private void FinishTilt3DFramingDrag()
    {
        if (!_t3FramingDrag)
        {
            return;
        }

        _t3FramingDrag = false;
        if (_canvas.Capture)
        {
            _canvas.Capture = false;
        }
        CommitTilt3DFraming();
    }

    /// <summary><c>true</c> = handled, <c>false</c> = leave to the default preview handling.</summary>
    private bool HandleTilt3DFramingMessage(ref Message m)
    {
        if (!_t3FramingDrag && !Tilt3DFramingActive)
        {
            return false;
        }

        long lp = m.LParam;
        // The coordinates are the signed low and high 16-bit words; the casts to short keep
        // negative values when a captured drag goes left of or above the window.
        Point client = new((short)lp, (short)(lp >> 16));
        switch (m.Msg)
        {
            case 0x0201: // WM_LBUTTONDOWN
                BeginTilt3DFramingDrag(client);
                m.Result = 0;
                return true;
            case 0x0200: // WM_MOUSEMOVE
                if (_t3FramingDrag)
                {
                    ContinueTilt3DFramingDrag(client);
                    m.Result = 0;
                    return true;
                }
                // Idle moves without the left button go to the default preview handling.
                return (m.WParam & 0x0010) == 0 && !_canvasPanning && DefaultPreviewMouseMessage(ref m);
            case 0x0202: // WM_LBUTTONUP
                FinishTilt3DFramingDrag();
                m.Result = 0;
                return true;
            case 0x0203: // WM_LBUTTONDBLCLK
                ResetTilt3DFraming();
                m.Result = 0;
                return true;
            // Capture can be lost without a button-up, for example on a focus switch; ending the
            // drag here keeps _t3FramingDrag from staying stuck, and false lets default processing
            // continue.
            case 0x0215: // WM_CAPTURECHANGED
                FinishTilt3DFramingDrag();
                return false;
            case 0x020A: // WM_MOUSEWHEEL
                // The wheel delta is the signed high word of WParam, and the position comes in
                // screen coordinates, so it is mapped to client coordinates before use as the zoom
                // anchor.
                ZoomTilt3DFraming(WheelZoomFactor((short)((long)m.WParam >> 16)), _canvas.PointToClient(client));
                m.Result = 0;
                return true;
            // The low word of LParam is the hit-test code, and 1 is HTCLIENT; Result 1 stops
            // Windows from resetting the cursor to the class cursor.
            case 0x0020 when (lp & 0xFFFF) == 1: // WM_SETCURSOR over the client area
                Cursor.Current = Cursors.SizeAll;
                m.Result = 1;
                return true;
        }

        return false;
    }

    /// <summary>Ctrl +/-/0 zoom steps, 1 sets 100%, Esc/Enter leaves framing; checked before key dispatch so custom shortcut bindings never fight the canvas zoom.</summary>
    private bool TryHandleZoomShortcut(KeyEventArgs eventArgs)
    {
        bool deviceFraming = DeviceFramingActive;
        bool tilt3dFraming = Tilt3DFramingActive || deviceFraming;
        // Plain Enter or Escape leaves framing; device framing takes priority because
        // tilt3dFraming also counts it.
        bool exitFraming = tilt3dFraming && !eventArgs.Control && !eventArgs.Alt && eventArgs.KeyCode is Keys.Enter or Keys.Escape;
        if (exitFraming)
        {
            if (deviceFraming)
            {
                EndDeviceFraming();
            }
            else
            {
                EndTilt3DFraming();
            }
            return true;
        }

        if (!eventArgs.Control || eventArgs.Alt)
        {
            return false;
        }

        switch (eventArgs.KeyCode)
        {
            case Keys.Add or Keys.Oemplus:
                // Each key step is two 1.15 steps, about a 32% change; minus uses the exact
                // reciprocal, so plus then minus returns to the same zoom.
                ZoomCanvasStep(1.15 * 1.15);
                return true;
            case Keys.Subtract or Keys.OemMinus:
                ZoomCanvasStep(1 / (1.15 * 1.15));
                return true;
            case Keys.D0 or Keys.NumPad0:
                if (deviceFraming)
                {
                    ResetDeviceFraming();
                }
                else if (tilt3dFraming)
                {
                    ResetTilt3DFraming();
                }
                else
                {
                    FitCanvasToWorkspace();
                }
                return true;
            case Keys.D1 or Keys.NumPad1:
                // With tilt framing or Shift, Ctrl+1 is not handled here and goes on to normal key
                // dispatch.
                if (!tilt3dFraming && !eventArgs.Shift)
                {
                    ShowCanvasAtActualSize();
                    return true;
                }
                break;
        }

        return false;
    }

    /// <summary>Multiplicative zoom step: frame scale while framing, app zoom otherwise, anchored on the canvas center.</summary>
    private void ZoomCanvasStep(double factor)
    {
        if (Tilt3DFramingActive)
        {
            ZoomTilt3DFraming(factor, null);
        }
        else if (DeviceFramingActive)
        {
            ZoomDeviceFraming(factor, null);
        }
        else
        {
            NudgeViewZoom(factor, new Point(_canvas.ClientSize.Width / 2, _canvas.ClientSize.Height / 2));
        }
    }

    /// <summary>One multiplicative zoom "bump" (wheel notch or key step): compose onto the in-flight chase target and follow it with ease-out (GPU preview) or jump immediately (software preview). Callers route framing modes to their own handlers.</summary>
    private void NudgeViewZoom(double factor, Point anchor)
    {
        if (_previewBitmap is null)
        {
            return;
        }

        _viewZoomAnchor = anchor;
        if (!UsesGpuPreview)
        {
            ChangeCanvasZoom(factor, anchor);
            return;
        }

        // Compose onto the in-flight target so fast wheeling accumulates.
        _viewZoomFollower ??= new ZoomFollower(
            _canvas,
            zoom => ChangeCanvasZoom(zoom / _canvasZoom, _viewZoomAnchor));
        _viewZoomFollower.Nudge(_canvasZoom, factor, ViewZoomMin, ViewZoomMax);
    }
}
/// <summary>Tilt 3D's fast move/resize path: the rest of the project is rendered once on a worker and the moving object is pushed as a separate sprite on top of the unchanged base layers, so each input frame only changes that object's texture.</summary>
internal sealed partial class AnnotationEditorForm
{
    private static bool SupportsTilt3DGestureSprite(AnnotationObject item) =>
        item is RectangleAnnotation or EllipseAnnotation or LineAnnotation or ArrowAnnotation or TextAnnotation or FreehandAnnotation or CounterAnnotation or ImageLayerAnnotation;

    /// <summary>Starts the Tilt 3D sprite path for the selected object: renders the rest of the project plus a standalone sprite of the object, or reuses a matching prewarm. Leaves the full re-render path in place when the object can't be shown as one sprite.</summary>
    private void BeginTilt3DGesture()
    {
        _t3g = null;
        // The sprite path is skipped for multi-selection, stale frames and unsupported objects,
        // and once the frame already holds 16 layers; in those cases _t3g stays null and the full
        // re-render is used.
        if (!Tilt3DEditActive || _tilt3DFrameStale || IsMultiSelection
            || GetSelected() is not { } item || !SupportsTilt3DGestureSprite(item)
            || _tilt3DFrame is not { } frame || frame.Sprites.Count >= 16)
        {
            return;
        }

        EditableProjectDocument document = _document;
        T3GestureScene scene = new()
        {
            Id = item.Id,
            Start = item,
            Original = frame,
            OriginalKey = _tilt3DCacheKey,
            LayoutDocument = document,
            Recipe = CreateEditorPreviewRecipe()
        };
        _t3g = scene;

        T3Prewarm? warm = _t3Prewarm;
        // A prewarm is reused only if it was made for the same document instance, object, frame
        // and recipe; any mismatch renders afresh.
        if (warm is not null && ReferenceEquals(warm.Document, document) && warm.Id == item.Id && ReferenceEquals(warm.Frame, frame)
            && Equals(warm.Recipe, scene.Recipe))
        {
            if ((warm.Base, warm.Sprite) is ({ } prepared, { } sprite))
            {
                OnTilt3DGestureReady(scene, prepared, sprite, warm.InsertIndex);
                return;
            }

            if (!warm.Finished)
            {
                // The prewarm worker is still running, so the scene waits and OnTilt3DPrewarmDone
                // delivers the result instead of starting a second render.
                warm.Waiter = scene; // worker finishing is handled in OnTilt3DPrewarmDone
                return;
            }
        }

        StartEditorWorker(() =>
        {
            GaldaVio.Imaging.Tilt3DLayeredFrame baseFrame = _renderSession.RenderLayeredWithout(document, item.Id, scene.Recipe);
            baseFrame = ReuseUnchangedSurfaces(baseFrame, frame);
            GaldaVio.Imaging.Tilt3DSprite? sprite = _renderSession.RenderGestureSprite(document, scene.Recipe, item);
            if (sprite is null || _closing || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            int insertIndex = Tilt3DSpriteInsertIndex(document.Objects, item, baseFrame.Sprites);
            try
            {
                // BeginInvoke throws InvalidOperationException when the handle is gone.
                BeginInvoke(() => OnTilt3DGestureReady(scene, baseFrame, sprite, insertIndex));
            }
            catch (InvalidOperationException)
            {
                // Edit ended while still rendering; the result is dropped.
            }
        }, "tilt3d-gesture");
    }

    /// <summary>The gesture's base layers and object sprite are ready: expose them (plus any already-known live move) as the interim frame.</summary>
    private void OnTilt3DGestureReady(T3GestureScene scene, GaldaVio.Imaging.Tilt3DLayeredFrame baseFrame, GaldaVio.Imaging.Tilt3DSprite sprite, int insertIndex)
    {
        // A result for a scene that is no longer current is dropped, so an older worker cannot
        // overwrite a newer gesture.
        if (_closing || !ReferenceEquals(_t3g, scene))
        {
            return;
        }

        scene.Base = baseFrame;
        scene.Sprite0 = sprite;
        scene.Sprite = sprite;
        scene.InsertIndex = insertIndex;
        scene.Shown = scene.Start;
        scene.Ready = true;
        // Mouse moves that came in before the render finished were only recorded in Latest; the
        // newest one is applied now.
        if (scene.Latest is { } latest) // mouse moved before the worker finished
        {
            ApplyTilt3DGestureState(scene, latest);
        }
        else
        {
            ShowTilt3DGestureFrame(scene);
        }
    }

    /// <summary>Speculatively pre-renders the sprite for the selected object so the first move of a gesture does no rendering work.</summary>
    private void RequestTilt3DPrewarmForSelection()
    {
        if (_editorState.Tool != EditorTool.Select || IsMultiSelection || GetSelected() is not { } item)
        {
            return;
        }

        RequestTilt3DPrewarm(item);
    }

    private void RequestTilt3DPrewarmForHover(Point client)
    {
        if (_editorState.Tool != EditorTool.Select || !Tilt3DEditActive)
        {
            return;
        }

        // Coalesce mouse moves to one pick every 60 ms.
        long now = Environment.TickCount64;
        // Environment.TickCount64 is in milliseconds and does not wrap, so the 60 ms check stays
        // valid across long sessions.
        if (now - _t3HoverPickTicks < 60)
        {
            return;
        }

        _t3HoverPickTicks = now;
        AnnotationObject? item = PickTilt3DObject(client, out _);
        if (item is not null)
        {
            RequestTilt3DPrewarm(item);
        }
    }

    private void RequestTilt3DPrewarm(AnnotationObject item)
    {
        if (_closing || _gestureStart is not null || _t3g is not null || !Tilt3DEditActive || _tilt3DFrameStale
            || !SupportsTilt3DGestureSprite(item)
            || _tilt3DFrame is not { } frame || frame.Sprites.Count >= 16)
        {
            return;
        }

        T3Prewarm? warm = _t3Prewarm;
        if (warm is not null && warm.Id == item.Id && ReferenceEquals(warm.Document, _document) && ReferenceEquals(warm.Frame, frame))
        {
            return;
        }
        // Only one prewarm runs at a time; the newest request replaces the queued id and is
        // started when the running one finishes.
        if (_t3PrewarmRunning)
        {
            _t3PrewarmNextId = item.Id;
            return;
        }

        ExportRecipe recipe = CreateEditorPreviewRecipe();
        T3Prewarm warm2 = new() { Document = _document, Id = item.Id, Frame = frame, Recipe = recipe };
        _t3Prewarm = warm2;
        _t3PrewarmRunning = true;
        EditableProjectDocument document = warm2.Document;
        StartEditorWorker(() =>
        {
            GaldaVio.Imaging.Tilt3DLayeredFrame? baseFrame = null;
            GaldaVio.Imaging.Tilt3DSprite? sprite = null;
            int insertIndex = 0;
            try
            {
                baseFrame = ReuseUnchangedSurfaces(_renderSession.RenderLayeredWithout(document, item.Id, recipe), frame);
                sprite = _renderSession.RenderGestureSprite(document, recipe, item);
                insertIndex = Tilt3DSpriteInsertIndex(document.Objects, item, baseFrame.Sprites);
            }
            catch (ObjectDisposedException) // render session torn down at shutdown
            {
                return;
            }
            finally
            {
                // The result is posted from finally even when rendering threw, so
                // _t3PrewarmRunning is always cleared; the one exception is the early return on
                // ObjectDisposedException.
                if (!_closing && !IsDisposed && IsHandleCreated)
                {
                    try
                    {
                        BeginInvoke(() => OnTilt3DPrewarmDone(warm2, baseFrame, sprite, insertIndex));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }, "tilt3d-prewarm");
    }

    private void OnTilt3DPrewarmDone(T3Prewarm warm, GaldaVio.Imaging.Tilt3DLayeredFrame? baseFrame, GaldaVio.Imaging.Tilt3DSprite? sprite, int insertIndex)
    {
        _t3PrewarmRunning = false;
        warm.Finished = true;
        if (baseFrame is not null && sprite is not null)
        {
            warm.Base = baseFrame;
            warm.Sprite = sprite;
            warm.InsertIndex = insertIndex;
        }

        if (warm.Waiter is { } waiting)
        {
            warm.Waiter = null;
            if (!_closing && ReferenceEquals(_t3g, waiting) && !waiting.Ready && warm.Base is not null && warm.Sprite is not null)
            {
                OnTilt3DGestureReady(waiting, warm.Base, warm.Sprite, insertIndex);
            }
        }

        if (_t3PrewarmNextId is { } next)
        {
            _t3PrewarmNextId = null;
            // The queued id is looked up again in the current document, because the object may
            // have been deleted meanwhile.
            foreach (AnnotationObject candidate in _document.Objects)
            {
                if (candidate.Id == next)
                {
                    RequestTilt3DPrewarm(candidate);
                    break;
                }
            }
        }
    }

    /// <summary>Mouse-move path for a live gesture: returns <c>false</c> when no sprite gesture is running for this object (caller falls back to the full path).</summary>
    private bool UpdateTilt3DGesture(AnnotationObject updated)
    {
        T3GestureScene? scene = _t3g;
        if (scene is null || scene.Id != updated.Id)
        {
            return false;
        }

        scene.Latest = updated;
        if (scene.Ready)
        {
            ApplyTilt3DGestureState(scene, updated);
        }

        return true;
    }

    private void ApplyTilt3DGestureState(T3GestureScene scene, AnnotationObject updated)
    {
        if (_gestureKind == GestureKind.Move && TryTranslateTilt3DSprite(scene, updated, out GaldaVio.Imaging.Tilt3DSprite? translated))
        {
            scene.Sprite = translated;
            scene.Shown = updated;
            ShowTilt3DGestureFrame(scene);
            return;
        }

        // RasterPending and RasterRunning are shared with the worker loop under the scene lock, so
        // at most one raster worker runs per scene.
        lock (scene)
        {
            scene.RasterPending = updated;
            if (scene.RasterRunning)
            {
                return;
            }

            scene.RasterRunning = true;
        }

        StartEditorWorker(() => RasterTilt3DGestureLoop(scene), "tilt3d-gesture-raster");
    }

    /// <summary>A move with an unchanged size keeps the baked sprite pixels and only moves its quad on the plate. Returns <c>false</c> (caller re-rasters) when the sprite touches or would cross the plate's edge margin.</summary>
    private static bool TryTranslateTilt3DSprite(T3GestureScene scene, AnnotationObject updated, out GaldaVio.Imaging.Tilt3DSprite? sprite)
    {
        sprite = null;
        if (scene.Sprite0 is not { } sprite0 || scene.Base is not { } frame)
        {
            return false;
        }

        AnnotationRect oldBounds = scene.Start.Bounds;
        AnnotationRect newBounds = updated.Bounds;
        if (Math.Abs(newBounds.Width - oldBounds.Width) > 1e-6 || Math.Abs(newBounds.Height - oldBounds.Height) > 1e-6)
        {
            return false;
        }

        System.Numerics.Vector2 delta = AnnotationCompositor.Tilt3DPlaneDelta(
            scene.LayoutDocument.CanvasStyle ?? CanvasVisualStyle.Default, Math.Max(1, scene.Recipe.ScaleFactor), newBounds.Left - oldBounds.Left, newBounds.Top - oldBounds.Top);
        Tilt3DRect rect = sprite0.PlateRect;
        Tilt3DRect moved = new(rect.Left + delta.X, rect.Top + delta.Y, rect.Width, rect.Height);
        double maxLeft = frame.Plate.Width - 2d;
        double maxTop = frame.Plate.Height - 2d;
        // The 2-pixel margin keeps edge-touching sprites on the re-render path; for example, on a
        // 100-wide plate the right edge must stay at or below 98 after the move and below 97.5
        // before it.
        if (rect.Left <= 2.5 || rect.Top <= 2.5
            || rect.Left + rect.Width >= maxLeft - 0.5 || rect.Top + rect.Height >= maxTop - 0.5
            || moved.Left < 2d || moved.Top < 2d
            || moved.Left + moved.Width > maxLeft || moved.Top + moved.Height > maxTop)
        {
            return false;
        }

        sprite = sprite0 with { PlateRect = moved };
        return true;
    }

    /// <summary>Latest-value throttle: at most one sprite render in flight, always ending with the most recent pose.</summary>
    private void RasterTilt3DGestureLoop(T3GestureScene scene)
    {
        while (true)
        {
            GaldaVio.Imaging.Tilt3DSprite? sprite;
            AnnotationObject updated;
            lock (scene)
            {
                // The running flag is cleared inside the same lock that finds the queue empty, so
                // an update queued at that moment either gets picked up or starts a new worker.
                if (scene.RasterPending is not { } pending)
                {
                    scene.RasterRunning = false;
                    break;
                }

                updated = pending;
                scene.RasterPending = null;
            }

            try
            {
                sprite = _renderSession.RenderGestureSprite(scene.LayoutDocument, scene.Recipe, updated);
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            if (_closing || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(() =>
                {
                    if (_closing || !ReferenceEquals(_t3g, scene))
                    {
                        return;
                    }

                    scene.Sprite = sprite;
                    scene.Shown = updated;
                    ShowTilt3DGestureFrame(scene);
                });
            }
            catch (InvalidOperationException)
            {
                break;
            }
        }
    }

    /// <summary>Where the moving object's sprite belongs among the base layers: after every layer whose first object is a raised object ordered below it. Objects without depth go first.</summary>
    private static int Tilt3DSpriteInsertIndex(IReadOnlyList<AnnotationObject> objects, AnnotationObject item, IReadOnlyList<GaldaVio.Imaging.Tilt3DSprite> sprites)
    {
        if (item.EffectiveDepth <= 0)
        {
            return 0;
        }

        AnnotationObject[] raised = AnnotationCompositor.OrderTilt3DRaisedObjects(objects);
        var rank = new Dictionary<Guid, int>(raised.Length);
        for (int i = 0; i < raised.Length; i++)
        {
            rank[raised[i].Id] = i;
        }

        // An object missing from the raised order ranks after all raised ones, so it sorts above
        // every raised layer.
        int own = rank.GetValueOrDefault(item.Id, raised.Length);
        // Only layers whose first object ranks below the moving object come before it; for
        // example, ranks 0, 2 and 5 with own rank 3 give index 2.
        return sprites.Count(layer => layer.ObjectIds.Count > 0 && rank.TryGetValue(layer.ObjectIds[0], out int below) && below < own);
    }

    private void ShowTilt3DGestureFrame(T3GestureScene scene)
    {
        if (scene.Base is not { } frame || _closing)
        {
            return;
        }

        List<GaldaVio.Imaging.Tilt3DSprite> layers = new(frame.Sprites.Count + 1);
        layers.AddRange(frame.Sprites);
        if (scene.Sprite is { } sprite)
        {
            // The index is capped at the layer count because the base frame may have fewer layers
            // than the index was computed for.
            layers.Insert(Math.Min(scene.InsertIndex, layers.Count), sprite);
        }

        InstallTilt3DInterimFrame(frame with { Sprites = layers });
    }

    /// <summary>Shows an interim frame; it has no cache key.</summary>
    private void InstallTilt3DInterimFrame(GaldaVio.Imaging.Tilt3DLayeredFrame frame)
    {
        lock (_previewRenderSync)
        {
            _tilt3DFrame = frame;
            // The interim frame has no cache key, so a settled render can never match it and must
            // replace it.
            _tilt3DCacheKey = null;
        }

        _tilt3DFrameStale = false;
        _canvas.Invalidate();
    }

    /// <summary>Gesture ended without committing object changes (escape/delete): drop the interim frame back to the pre-gesture state.</summary>
    private void EndTilt3DGesture()
    {
        if (_t3g is not { } scene)
        {
            return;
        }

        // During a commit, the interim frame stays on screen and the scene is only marked
        // Committed.
        if (_t3gCommit)
        {
            scene.Committed = true;
            return;
        }

        _t3g = null;
        // If the scene never became ready and the original frame is still shown, nothing needs
        // restoring.
        if (scene.Ready || !ReferenceEquals(_tilt3DFrame, scene.Original))
        {
            lock (_previewRenderSync)
            {
                _tilt3DFrame = scene.Original;
                _tilt3DCacheKey = scene.OriginalKey;
            }

            _tilt3DFrameStale = false;
            _canvas.Invalidate();
        }
    }

    /// <summary>Commit keeps the interim frame on screen until the settled render replaces it.</summary>
    private void ClearGestureForCommit(bool commit, EditorTool committedTool)
    {
        _t3gCommit = commit;
        ClearGesture();
        _t3gCommit = false;
    }
}
