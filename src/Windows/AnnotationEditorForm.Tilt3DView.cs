/*
 * Maps points between the editor's client area and annotation source coordinates while the canvas
 * is shown under a tilted 3D pose, and draws the selection, snap-guide and gesture chrome over
 * that tilted view. BeginTilt3DView solves and caches a projection per frame, pose and output
 * scale, then refreshes the client-per-render scale factors; most entry points call it first, and
 * the lower-level mappers rely on the cached _t3Proj. Picking and handle tests unproject the
 * pointer onto each object's own depth plane, and a press records the chosen plane in
 * _tilt3DPlaneOverride and _tilt3DPressOnObject. DrawTilt3DChrome runs twice per overlay paint:
 * with null graphics it only measures projected points into _t3Measured, then with a Graphics it
 * draws into the padded region. Gesture renders are coalesced so at most one frame-only preview
 * render is queued behind the one in flight.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using Clipboard = System.Windows.Forms.Clipboard;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using SystemIcons = System.Drawing.SystemIcons;
using TextRenderer = System.Windows.Forms.TextRenderer;

namespace GaldaVio.Windows;

[SupportedOSPlatform("windows")]
internal sealed partial class AnnotationEditorForm
{
    #region 3D tilt overlay

    /// <summary>
    /// Returns false when there is no tilt frame, the pose is disabled, the image display rect is
    /// empty or the solve throws. The projection is re-solved only when the frame reference, the
    /// pose or the integer output scale changes. The client scale factors are recomputed on every
    /// call because the display rect and the preview surface can change without those three
    /// changing.
    /// </summary>
    private bool BeginTilt3DView()
    {
        var layered = _tilt3DFrame;
        if (layered == null)
        {
            return false;
        }
        var pose = _tilt3DDisplayPose;
        if (!pose.Enabled)
        {
            return false;
        }
        _t3Image = GetImageDisplayRect();
        if (_t3Image.Width <= 0 || _t3Image.Height <= 0)
        {
            return false;
        }
        // The output scale is truncated to an integer and floored at 1, so 0.5 becomes 1 and 2.7
        // becomes 2.
        var scale = Math.Max(1, (int)_editorState.OutputScale);
        if (_t3Proj == null || !ReferenceEquals(layered, _t3Frame)
            || !pose.Equals(_t3Pose) || scale != _t3Scale)
        {
            // Each sprite becomes one layer carrying its plate rect and depth pixels, so the solve
            // sees the same layer count and order as the frame.
            var layers = new Tilt3DLayer[layered.Sprites.Count];
            for (var index = 0; index < layers.Length; index++)
            {
                layers[index] = new Tilt3DLayer(
                    layered.Sprites[index].PlateRect,
                    layered.Sprites[index].DepthPixels,
                    default);
            }
            // On these two exception types the cached projection is cleared, so the next call
            // retries the solve. Any other exception propagates to the caller.
            try
            {
                _t3Proj = Tilt3DMath.SolveWithShadowBaseline(
                    pose,
                    layered.ContentFor(pose),
                    layered.OutputWidth,
                    layered.OutputHeight,
                    layers,
                    layered.ShadowOpacityScale,
                    layered.ShadowSoftnessScale,
                    1d);
            }
            catch (Exception exception) when (
                exception is InvalidOperationException or ArgumentOutOfRangeException)
            {
                _t3Proj = null;
                return false;
            }
            // The cache keys are stored only after a successful solve, so a failed solve never
            // pairs a stale projection with new keys.
            _t3Frame = layered;
            _t3Pose = pose;
            _t3Scale = scale;
            var size = GetOrientedCropSize();
            // The content origin comes from the frame when the scope is not ImageOnly and the
            // frame supplies one. Otherwise the scaled crop is centred in the output, for example
            // (1000 - 400 * 2) / 2 + 2 = 102 for a 1000-wide output and a 400-wide crop at scale
            // 2.
            if (pose.Scope != Tilt3DScope.ImageOnly
                && layered.BaseContentOrigin is { } origin)
            {
                _t3ContentLeft = origin.X;
                _t3ContentTop = origin.Y;
            }
            else
            {
                _t3ContentLeft = (layered.OutputWidth - (size.Width * scale)) / 2d + 2d;
                _t3ContentTop = (layered.OutputHeight - (size.Height * scale)) / 2d + 2d;
            }
        }
        // The render size is the live preview, else the last preview bitmap, else the frame's
        // output size. An image rect 500 DIP wide over a 1000-pixel surface gives _t3Sx = 0.5. The
        // Max(1, ...) guards against division by zero.
        var surface = _livePreviewBitmap ?? _previewBitmap;
        var renderWidth = surface?.Width ?? layered.OutputWidth;
        var renderHeight = surface?.Height ?? layered.OutputHeight;
        _t3Sx = (float)_t3Image.Width / Math.Max(1, renderWidth);
        _t3Sy = (float)_t3Image.Height / Math.Max(1, renderHeight);
        return true;
    }

    /// <summary>
    /// Negative depths are clamped to 0, and the depth is multiplied by the output scale so a
    /// source-unit depth lands in output-pixel units, matching the scaled content offsets.
    /// </summary>
    private Matrix4x4 Tilt3DPlane(double depthSource) =>
        Tilt3DMath.LayerToOutput(
            _t3Proj,
            Math.Max(0, depthSource) * _t3Scale);

    // A client (DIP) point back into the local point its 3D plane came from. False
    // when it cannot be unprojected.
    private bool Tilt3DClientToLocal(System.Drawing.PointF client, double depth, out AnnotationPoint local)
    {
        local = default;
        if (_t3Proj == null)
        {
            return false;
        }
        // Moves the client point into render pixels by removing the image rect origin and dividing
        // by the client-per-render factors.
        var source = new Vector2(
            (client.X - _t3Image.Left) / _t3Sx,
            (client.Y - _t3Image.Top) / _t3Sy);
        var image = default(Vector2);
        var plane = Tilt3DPlane(depth);
        if (!Tilt3DMath.TryUnproject(in plane, source, out image))
        {
            return false;
        }
        // Removes the content offset and divides by the output scale, undoing the forward step in
        // Tilt3DSourceToClient.
        local = new AnnotationPoint((image.X - _t3ContentLeft) / _t3Scale, (image.Y - _t3ContentTop) / _t3Scale);
        return true;
    }

    // The inverse of Tilt3DClientToLocal: a source point into the client point it
    // projects onto on its own plane.
    private bool Tilt3DSourceToClient(AnnotationPoint source, double depth, out System.Drawing.PointF client)
    {
        client = default;
        if (_t3Proj == null)
        {
            return false;
        }
        // Forward path: the source point is taken into oriented local space, scaled and offset
        // into output pixels, transformed by the plane matrix, then perspective-divided and scaled
        // into the client rect.
        var p = SourceToOrientedLocal(source);
        var projected = Vector4.Transform(
            new Vector4(
                (float)(p.X * _t3Scale + _t3ContentLeft),
                (float)(p.Y * _t3Scale + _t3ContentTop), 0, 1),
            Tilt3DPlane(depth));
        // A W at or below 0.001 means the point sits at or behind the eye. The negated comparison
        // also rejects NaN.
        if (!(projected.W > 0.001f))
        {
            return false;
        }
        client = new System.Drawing.PointF(_t3Image.Left + (projected.X / projected.W) * _t3Sx,
            _t3Image.Top + (projected.Y / projected.W) * _t3Sy);
        // The client value is already assigned when this returns false for NaN or infinite
        // coordinates, so callers must check the result.
        return float.IsFinite(client.X) && float.IsFinite(client.Y);
    }

    // Follows a client point onto the object's own plane.
    private bool TryTilt3DClientToSource(System.Drawing.Point client, double depth, bool clampToImage,
        bool clampToContent, bool requireInside, out AnnotationPoint point)
    {
        point = default;
        if (!BeginTilt3DView())
        {
            return false;
        }
        // Clamping to the image takes precedence: when clampToImage is set, requireInside is not
        // checked against the rect, and the pinned point is unprojected instead.
        if (clampToImage)
        {
            client = new System.Drawing.Point(
                Math.Clamp(client.X, _t3Image.Left, _t3Image.Right),
                Math.Clamp(client.Y, _t3Image.Top, _t3Image.Bottom));
        }
        else if (requireInside && !_t3Image.Contains(client))
        {
            return false;
        }
        if (!Tilt3DClientToLocal(client, depth, out var local))
        {
            return false;
        }
        if (clampToContent)
        {
            // A drag dying off the canvas stays a drag along the canvas,
            // pinned at the nearest edge.
            point = OrientedLocalToSource(local, clampToCanvasBounds: true);
            return true;
        }
        // Outside the oriented crop size in local units, the point is rejected rather than
        // clamped.
        if (requireInside)
        {
            var size = GetOrientedCropSize();
            if (local.X < 0 || local.Y < 0 || local.X > size.Width || local.Y > size.Height)
            {
                return false;
            }
        }
        point = OrientedLocalToSource(local, clampToCanvasBounds: false);
        return true;
    }

    /// <summary>
    /// Raw unprojection onto the given plane, with no clamping and no inside test.
    /// </summary>
    private bool TryTilt3DClientToSourceOnPlane(System.Drawing.Point client, double depth, out AnnotationPoint point)
    {
        return TryTilt3DClientToSource(client, depth, false, false, false, out point);
    }

    private System.Drawing.Point Tilt3DSourceToClientPoint(AnnotationPoint source)
    {
        // Point.Empty is returned on failure, which cannot be told apart from a real mapping to
        // the client origin.
        return BeginTilt3DView() && Tilt3DSourceToClient(source, Tilt3DMappingDepth(), out var point)
            ? new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y))
            : System.Drawing.Point.Empty;
    }

    // How far a one-DIP pointer move walks the source, at this depth.
    private double Tilt3DSourcePerClientPixel()
    {
        if (!BeginTilt3DView())
        {
            return 1;
        }
        // Measures around the pointer when it is over the image, otherwise around the image
        // centre, because under perspective the ratio changes across the view.
        var anchor = _t3Image.Contains(_tilt3DPointerClient)
            ? new System.Drawing.PointF(_tilt3DPointerClient.X, _tilt3DPointerClient.Y)
            : new System.Drawing.PointF(_t3Image.Left + (_t3Image.Width / 2f), _t3Image.Top + (_t3Image.Height / 2f));
        var depth = Tilt3DMappingDepth();
        if (!Tilt3DClientToLocal(anchor, depth, out var start)
            || !Tilt3DClientToLocal(new System.Drawing.PointF(anchor.X + 1, anchor.Y), depth, out var right)
            || !Tilt3DClientToLocal(new System.Drawing.PointF(anchor.X, anchor.Y + 1), depth, out var down))
        {
            return 1;
        }
        // These are the source-space lengths of one-pixel steps right and down, and the larger one
        // is used. A right step of (2, 0) and a down step of (0, 3) give 3.
        var across = Math.Sqrt(((right.X - start.X) * (right.X - start.X)) + ((right.Y - start.Y) * (right.Y - start.Y)));
        var below = Math.Sqrt(((down.X - start.X) * (down.X - start.X)) + ((down.Y - start.Y) * (down.Y - start.Y)));
        var depthPerPixel = Math.Max(across, below);
        // Falls back to 1 for a non-finite or near-zero result, so callers never divide by zero.
        return double.IsFinite(depthPerPixel) && depthPerPixel > 0.000001d ? depthPerPixel : 1;
    }

    // Front to back: the raised objects first (topmost first), then the flat
    // objects from the top down.
    private GaldaVio.Core.AnnotationObject PickTilt3DObject(System.Drawing.Point client, out double depth)
    {
        depth = 0;
        if (!BeginTilt3DView())
        {
            return null;
        }
        // Raised objects are walked from the end of the compositor's order. The second loop only
        // takes objects with depth 0 or below, so a raised object is never picked on the flat
        // plane, and flat picks leave depth at 0.
        IReadOnlyList<GaldaVio.Core.AnnotationObject> objects = _document.Objects;
        var raised = AnnotationCompositor.OrderTilt3DRaisedObjects(objects);
        for (var index = raised.Length - 1; index >= 0; index--)
        {
            if (TryPickTilt3DObject(raised[index], client))
            {
                depth = raised[index].EffectiveDepth;
                return raised[index];
            }
        }
        for (var index = objects.Count - 1; index >= 0; index--)
        {
            if (objects[index].EffectiveDepth <= 0d && TryPickTilt3DObject(objects[index], client))
            {
                return objects[index];
            }
        }
        return null;
    }

    // Hit-tests an object on its own plane.
    private bool TryPickTilt3DObject(GaldaVio.Core.AnnotationObject item, System.Drawing.Point client)
    {
        // The pointer is unprojected on the item's own depth before hit-testing, so a raised
        // object is hit where it is drawn.
        return TryTilt3DClientToSourceOnPlane(client, item.EffectiveDepth, out var source) && HitTilt3DAnnotation(item, source);
    }

    // Whether the pointer is on one of the selected object's handles, read on
    // that object's own plane.
    private bool Tilt3DHandleHit(System.Drawing.Point client, GaldaVio.Core.AnnotationObject selected)
    {
        if (!TryTilt3DClientToSourceOnPlane(client, selected.EffectiveDepth, out var source))
        {
            return false;
        }
        // Arrows only test their own handles. A loupe checks its source handle before falling
        // through to the rotate and resize handles.
        if (selected is ArrowAnnotation arrow)
        {
            return TryHitArrowHandle(arrow, source, out _);
        }
        if (selected is LoupeAnnotation loupe && TryHitLoupeSourceHandle(loupe, source))
        {
            return true;
        }
        return IsRotateHandleHit(selected, source) || IsResizeHandleHit(selected, source);
    }

    /// <summary>
    /// Resets the per-press plane state on every press. Tools outside this list keep plane 0 and no
    /// object press.
    /// </summary>
    private void PrepareTilt3DPointerPlane(System.Drawing.Point client)
    {
        _tilt3DPointerClient = client;
        _tilt3DPlaneOverride = 0;
        _tilt3DPressOnObject = false;
        if (_editorState.Tool is not (EditorTool.Select or EditorTool.Text
            or EditorTool.Counter or EditorTool.Cursor))
        {
            return;
        }
        var selected = GetSelected();
        // A press on a handle of the selection keeps the selection's own plane.
        if (_editorState.Tool == EditorTool.Select
            || _editorState.Tool == EditorTool.Text && selected is TextAnnotation)
        {
            if (selected != null && !IsMultiSelection && Tilt3DHandleHit(client, selected))
            {
                _tilt3DPlaneOverride = selected.EffectiveDepth;
                _tilt3DPressOnObject = true;
                return;
            }
        }
        // Without a handle hit, the topmost object under the pointer decides the plane. When
        // nothing is hit, the override stays 0.
        if (PickTilt3DObject(client, out var pickDepth) != null)
        {
            _tilt3DPlaneOverride = pickDepth;
            _tilt3DPressOnObject = true;
        }
    }

    private bool TryPressClientToSource(System.Drawing.Point client, out AnnotationPoint point)
    {
        // Once the press landed on an object, the gesture stays on that object's plane.
        return Tilt3DEditActive && _tilt3DPressOnObject
            ? TryTilt3DClientToSourceOnPlane(client, Tilt3DMappingDepth(), out point)
            : TryClientToSource(client, out point, clampToContentBounds: false);
    }

    private GaldaVio.Core.AnnotationObject HitTestPointer(AnnotationPoint point)
    {
        // In tilt and device modes the passed point is ignored and the last recorded pointer
        // client position is picked instead.
        if (Tilt3DEditActive)
        {
            return PickTilt3DObject(_tilt3DPointerClient, out _);
        }
        return DeviceEditActive ? PickDeviceObject(_tilt3DPointerClient, out _) : HitTest(point);
    }

    private void QueueTilt3DGestureRender()
    {
        // _previewRenderRunning is read here without the render lock, so PostTilt3DFrameOnlyDone
        // picks up the flag once the running frame finishes.
        if (_previewRenderRunning)
        {
            // A frame is in flight: hold one coalesced follow-up.
            _tilt3DGestureRenderDirty = true;
            return;
        }
        QueueTilt3DFrameOnlyRender();
    }

    private void QueueTilt3DFrameOnlyRender()
    {
        // The generation is bumped before taking the lock. The pending fields are overwritten, so
        // only the newest recipe is rendered.
        var generation = Interlocked.Increment(ref _renderGeneration);
        var recipe = CreateEditorPreviewRecipe();
        lock (_previewRenderSync)
        {
            // The request is frame-only only when nothing is pending or the pending request was
            // already frame-only. A pending full render is not downgraded.
            _pendingPreviewFrameOnly = _pendingPreviewDocument == null || _pendingPreviewFrameOnly;
            _pendingPreviewDocument = _document;
            _pendingPreviewRecipe = recipe;
            _pendingPreviewGeneration = generation;
            // A running worker picks up the pending fields itself. Otherwise the flag is set under
            // the lock before the worker starts, so two callers cannot both start one.
            if (_previewRenderRunning)
            {
                return;
            }
            _previewRenderRunning = true;
        }
        _previewWorker = StartEditorWorker(RenderPreviewLoop, "preview");
    }

    /// <summary>
    /// Runs from the render side once a frame-only render is done, and marshals the follow-up onto
    /// the UI thread.
    /// </summary>
    private void PostTilt3DFrameOnlyDone()
    {
        if (_closing || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(() =>
            {
                // The dirty flag is honoured only while a gesture is still in progress. It is
                // cleared before re-queueing, so one follow-up is queued per dirty mark.
                if (_tilt3DGestureRenderDirty && _gestureStart != null && !_closing)
                {
                    _tilt3DGestureRenderDirty = false;
                    QueueTilt3DFrameOnlyRender();
                }
            });
        }
        catch (InvalidOperationException)
        {
        }
    }

    private bool PaintTilt3DOverlay(EditorGpuCanvasHost host, D3D11EditorRenderBackend backend)
    {
        // The overlay is hidden in presentation mode, outside tilt editing, when there is no
        // selection, gesture, snap guide or light gizmo to show, or when the view cannot be
        // prepared.
        if (_presentationMode
            || !Tilt3DEditActive
            || GetSelected() == null && (_gestureStart == null || _gestureCurrent == null) && _snapGuides.Count == 0 && !LightGizmoVisible || !BeginTilt3DView())
        {
            _lastSelectionLabelBounds = System.Drawing.Rectangle.Empty;
            _t3ChromeBounds = System.Drawing.Rectangle.Empty;
            host.HideOverlay(backend);
            return false;
        }
        // Measuring pass: DrawTilt3DChrome with null graphics only records projected points
        // through T3Point and T3Track. If nothing projects, the overlay is hidden.
        _t3Measuring = true;
        _t3MeasuredAny = false;
        DrawTilt3DChrome(null);
        _t3Measuring = false;
        if (!_t3MeasuredAny)
        {
            _lastSelectionLabelBounds = System.Drawing.Rectangle.Empty;
            _t3ChromeBounds = System.Drawing.Rectangle.Empty;
            host.HideOverlay(backend);
            return false;
        }
        // The painted region is the measured box padded by 14 DIP, joined with the previous box so
        // the area the old chrome covered is repainted too. Only the new box is kept for the next
        // paint.
        var pad = ScaleCanvasDip(14);
        var box = System.Drawing.Rectangle.Inflate(_t3Measured, pad, pad);
        var union = _t3ChromeBounds.IsEmpty ? box : System.Drawing.Rectangle.Union(_t3ChromeBounds, box);
        _t3ChromeBounds = box;
        host.PaintOverlay(backend, union, graphics => DrawTilt3DChrome(graphics));
        return true;
    }

    /// <summary>
    /// Grows _t3Measured to cover the floored point as a 1x1 cell. A first point of (10.7, 5.2)
    /// gives (10, 5, 1, 1), and a second of (3.1, 8.9) gives left 3, top 5, right 11, bottom 9.
    /// </summary>
    private void T3Track(System.Drawing.PointF point)
    {
        var left = (int)Math.Floor(point.X);
        var top = (int)Math.Floor(point.Y);
        if (!_t3MeasuredAny)
        {
            _t3Measured = new System.Drawing.Rectangle(left, top, 1, 1);
            _t3MeasuredAny = true;
            return;
        }
        var right = Math.Max(_t3Measured.Right, left + 1);
        var bottom = Math.Max(_t3Measured.Bottom, top + 1);
        var newLeft = Math.Min(_t3Measured.Left, left);
        var newTop = Math.Min(_t3Measured.Top, top);
        _t3Measured = System.Drawing.Rectangle.FromLTRB(newLeft, newTop, right, bottom);
    }

    /// <summary>
    /// Projects a point and, only during the measuring pass, adds it to the measured bounds.
    /// </summary>
    private bool T3Point(AnnotationPoint source, double depth, out System.Drawing.PointF client)
    {
        if (!Tilt3DSourceToClient(source, depth, out client))
        {
            return false;
        }
        if (_t3Measuring)
        {
            T3Track(client);
        }
        return true;
    }

    private bool T3LayerQuad(GaldaVio.Core.AnnotationObject item, out System.Drawing.Rectangle box)
    {
        return T3Quad(item.Bounds, item.EffectiveDepth, out box, item);
    }

    /// <summary>
    /// Fills the shared _t3Quad buffer in the order top-left, top-right, bottom-right, bottom-left,
    /// with corners passed through the object's ToVisual when one is given, so rotation is kept.
    /// Callers draw _t3Quad straight after, before the next call overwrites it.
    /// </summary>
    private bool T3Quad(AnnotationRect rect, double depth, out System.Drawing.Rectangle box, GaldaVio.Core.AnnotationObject? turned = null)
    {
        rect = rect.Normalize();
        AnnotationPoint Corner(double x, double y) => turned?.ToVisual(new AnnotationPoint(x, y)) ?? new AnnotationPoint(x, y);
        box = default;
        var quad = _t3Quad;
        // The non-short-circuit & projects and tracks every corner even when an earlier one fails.
        if (!(T3Point(Corner(rect.Left, rect.Top), depth, out quad[0])
            & T3Point(Corner(rect.Right, rect.Top), depth, out quad[1])
            & T3Point(Corner(rect.Right, rect.Bottom), depth, out quad[2])
            & T3Point(Corner(rect.Left, rect.Bottom), depth, out quad[3])))
        {
            return false;
        }
        var minX = Math.Min(Math.Min(quad[0].X, quad[1].X), Math.Min(quad[2].X, quad[3].X));
        var minY = Math.Min(Math.Min(quad[0].Y, quad[1].Y), Math.Min(quad[2].Y, quad[3].Y));
        var maxX = Math.Max(Math.Max(quad[0].X, quad[1].X), Math.Max(quad[2].X, quad[3].X));
        var maxY = Math.Max(Math.Max(quad[0].Y, quad[1].Y), Math.Max(quad[2].Y, quad[3].Y));
        // The box is the integer hull of the quad, flooring the minimums and ceiling the maximums
        // so no corner falls outside it.
        box = System.Drawing.Rectangle.FromLTRB((int)Math.Floor(minX), (int)Math.Floor(minY),
            (int)Math.Ceiling(maxX), (int)Math.Ceiling(maxY));
        return true;
    }

    /// <summary>
    /// Draws the selection label above the box, or in the measuring pass only reserves its area so
    /// the padded region includes the label.
    /// </summary>
    private void T3Label(System.Drawing.Graphics graphics, System.Drawing.Rectangle box, string text, float scale)
    {
        if (graphics == null)
        {
            // Measuring: reserve the room the label takes above the box.
            T3Track(new System.Drawing.PointF(box.Left, box.Top - ScaleCanvasDip(RedactionRevealMaxStaggerMs)));
            T3Track(new System.Drawing.PointF(box.Left + ScaleCanvasDip(260), box.Top));
            return;
        }
        DrawSelectionLabel(graphics, box, text, scale);
    }

    private void DrawTilt3DChrome(System.Drawing.Graphics graphics)
    {
        if (!BeginTilt3DView())
        {
            return;
        }
        // The DPI scale is floored at 1, so handle and pen sizes never shrink below their 96-DPI
        // values.
        var scale = Math.Max(1f, _canvas.DeviceDpi / 96f);
        if (graphics != null)
        {
            // Float positions with antialiasing keep every handle a disc
            // and every line even.
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        }
        // The drawing pass clears the label bounds before labels are drawn again. The measuring
        // pass leaves them as they were.
        _lastSelectionLabelBounds = graphics == null ? _lastSelectionLabelBounds : System.Drawing.Rectangle.Empty;
        DrawTilt3DSnapGuides(graphics, scale);
        DrawTilt3DSelection(graphics, scale);
        DrawTilt3DGesture(graphics, scale);
        DrawLightGizmo(graphics);
    }

    /// <summary>
    /// Each guide spans the crop bounds on the mapping-depth plane. With null graphics the
    /// endpoints are still tracked, which sizes the overlay.
    /// </summary>
    private void DrawTilt3DSnapGuides(System.Drawing.Graphics graphics, float scale)
    {
        if (_snapGuides.Count == 0)
        {
            return;
        }
        var depth = Tilt3DMappingDepth();
        var crop = _document.CropBounds;
        using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(0xDC, 0xFF, 0x40, 0xA0), Math.Max(1, scale)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        foreach (var (vertical, value) in _snapGuides)
        {
            var start = vertical ? new AnnotationPoint(value, crop.Top) : new AnnotationPoint(crop.Left, value);
            var end = vertical ? new AnnotationPoint(value, crop.Bottom) : new AnnotationPoint(crop.Right, value);
            if (T3Point(start, depth, out var a) & T3Point(end, depth, out var b))
            {
                graphics?.DrawLine(pen, a, b);
            }
        }
    }

    private void DrawTilt3DSelection(System.Drawing.Graphics graphics, float scale)
    {
        var item = GetSelected();
        if (item == null)
        {
            return;
        }
        // Each selected object's quad is drawn as soon as it is computed, because the next
        // T3LayerQuad overwrites _t3Quad. The label sits over the union of the boxes that
        // projected.
        if (IsMultiSelection)
        {
            using var outline = new System.Drawing.Pen(_editorTheme.Accent, 1.5f * scale) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            var aggregate = System.Drawing.Rectangle.Empty;
            foreach (var selected in GetSelectedObjects())
            {
                if (T3LayerQuad(selected, out var box))
                {
                    graphics?.DrawPolygon(outline, _t3Quad);
                    aggregate = aggregate.IsEmpty ? box : System.Drawing.Rectangle.Union(aggregate, box);
                }
            }
            if (!aggregate.IsEmpty)
            {
                T3Label(graphics, aggregate, $"{_editorState.SelectionCount} objects", scale);
            }
            return;
        }
        var depth = item.EffectiveDepth;
        // Arrows get dot handles only, with no outline quad or label.
        if (item is ArrowAnnotation arrow)
        {
            DrawTilt3DArrowHandles(graphics, arrow, depth, scale);
            return;
        }
        if (!T3LayerQuad(item, out var boundingBox))
        {
            return;
        }
        var pen = _editorPaint.Pen(_editorTheme.Accent, 1.5f * scale);
        graphics?.DrawPolygon(pen, _t3Quad);
        T3Label(graphics, boundingBox, GetInspectorTitle(item), scale);
        // A detached loupe shows its source marquee on the plane it stands on.
        if (item is LoupeAnnotation loupe && !IsLoupeAttached(loupe)
            && T3Quad(loupe.SourceRect, depth, out var sourceBox))
        {
            if (graphics != null)
            {
                using var sourcePen = new System.Drawing.Pen(_editorTheme.Accent, Math.Max(1, scale))
                {
                    DashStyle = System.Drawing.Drawing2D.DashStyle.Dot
                };
                graphics.DrawPolygon(sourcePen, _t3Quad);
            }
            var sourceRect = loupe.SourceRect.Normalize();
            if (T3Point(
                new AnnotationPoint(
                    sourceRect.Left + (sourceRect.Width / 2d),
                    sourceRect.Top + (sourceRect.Height / 2d)),
                depth,
                out var sourceCenter) && graphics != null)
            {
                DrawCircleHandle(graphics, Round(sourceCenter), _editorPaint.Brush(System.Drawing.Color.FromArgb(0xE6, RedactionRevealMaxStaggerMs, RedactionRevealMaxStaggerMs, 0x2D)), scale);
            }
        }
        // The end handle sits on the stored end for lines and rulers, otherwise on the visual
        // bottom-right corner.
        var gestureEnd = item is LineAnnotation line ? line.End
            : item is RulerAnnotation ruler ? ruler.End
            : item.ToVisual(new AnnotationPoint(item.Bounds.Right, item.Bounds.Bottom));
        if (T3Point(gestureEnd, depth, out var handle) && graphics != null)
        {
            DrawSquareHandle(graphics, Round(handle), _editorPaint.Brush(System.Drawing.Color.White), scale);
        }
        if (item.SupportsRotation)
        {
            var topCenter = item.ToVisual(new AnnotationPoint(item.Bounds.Left + (item.Bounds.Width / 2), item.Bounds.Top));
            // The non-short-circuit & tracks both points while measuring. The line and handle are
            // drawn only when both project.
            if (T3Point(topCenter, depth, out var from) & T3Point(RotateHandlePoint(item), depth, out var handleCenter) && graphics != null)
            {
                graphics.DrawLine(pen, from, handleCenter);
                DrawCircleHandle(graphics, Round(handleCenter), _editorPaint.Brush(System.Drawing.Color.White), scale);
            }
        }
    }

    private static System.Drawing.Point Round(System.Drawing.PointF point) =>
        new((int)Math.Round(point.X), (int)Math.Round(point.Y));

    private void DrawTilt3DArrowHandles(System.Drawing.Graphics graphics, ArrowAnnotation arrow, double depth, float scale)
    {
        // All three points are projected and tracked before the null-graphics return, so measuring
        // still covers the arrow's dots.
        if (!(T3Point(arrow.Start, depth, out var a) & T3Point(ArrowBendPoint(arrow), depth, out var b) & T3Point(arrow.End, depth, out var c)))
        {
            return;
        }
        if (graphics == null)
        {
            return;
        }
        // Save and Restore limit the smoothing change to these dots.
        var state = graphics.Save();
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        DrawArrowDot(graphics, a, _editorTheme.Accent, scale);
        DrawArrowDot(graphics, c, _editorTheme.Accent, scale);
        DrawArrowDot(graphics, b, ArrowBendDotColor, scale);
        graphics.Restore(state);
    }

    /// <summary>
    /// Previews the gesture on the mapping-depth plane: a filled dashed marquee, a freehand
    /// polyline, a rect or oval for box tools, arrow dots, or a line segment.
    /// </summary>
    private void DrawTilt3DGesture(System.Drawing.Graphics graphics, float scale)
    {
        if (_gestureStart is not { } start || _gestureCurrent is not { } current)
        {
            return;
        }
        var depth = Tilt3DMappingDepth();
        if (_gestureKind == GestureKind.Marquee)
        {
            if (!T3Quad(RectFromPoints(start, current), depth, out var rect, null) || graphics == null)
            {
                return;
            }
            using var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(RedactionRevealMaxStaggerMs, _editorTheme.Accent));
            using var stroke = new System.Drawing.Pen(_editorTheme.Accent, Math.Max(1, scale)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            graphics.FillPolygon(fill, _t3Quad);
            graphics.DrawPolygon(stroke, _t3Quad);
            return;
        }
        var pen = _editorPaint.Pen(_editorTheme.Accent, 1.5f * scale);
        if (_editorState.Tool is EditorTool.Highlight or EditorTool.Draw
            && _freehandPoints is { Count: > 1 } freehandPoints)
        {
            DrawTilt3DPolyline(graphics, pen, freehandPoints, depth);
            return;
        }
        if (_editorState.Tool is EditorTool.Crop or EditorTool.Rectangle or EditorTool.FilledRectangle
            or EditorTool.Ellipse or EditorTool.Privacy or EditorTool.HighlightText or EditorTool.Spotlight
            or EditorTool.Loupe or EditorTool.RedactArea)
        {
            // A crop previews the rect the gesture will create rather than the raw corners.
            var rect = _editorState.Tool == EditorTool.Crop ? ResolveCropGestureRect(start, current) : RectFromPoints(start, current);
            if (_editorState.Tool == EditorTool.Ellipse)
            {
                DrawTilt3DEllipse(graphics, pen, rect, depth);
            }
            else if (T3Quad(rect, depth, out var box, null) && graphics != null)
            {
                graphics.DrawPolygon(pen, _t3Quad);
            }
        }
        else if (_editorState.Tool == EditorTool.Arrow && _arrowPreviewAnnotation is { } arrowPreview)
        {
            DrawTilt3DArrowHandles(graphics, arrowPreview, depth, scale);
        }
        else if (_editorState.Tool is EditorTool.Line or EditorTool.Ruler
            && T3Point(start, depth, out var a) & T3Point(current, depth, out var b))
        {
            graphics?.DrawLine(pen, a, b);
        }
    }

    // The oval traced through the pose.
    private void DrawTilt3DEllipse(System.Drawing.Graphics graphics, System.Drawing.Pen pen, AnnotationRect rect, double depth)
    {
        // The angle runs from 0 to 2π inclusive over the ring's N points, with a step of 2π / (N -
        // 1), so the last point repeats the first and closes the loop. Any point that fails to
        // project stops the draw.
        rect = rect.Normalize();
        var points = _t3Ring;
        for (var index = 0; index < points.Length; index++)
        {
            var angle = (index * Math.PI * 2d) / (points.Length - 1);
            if (!T3Point(
                new AnnotationPoint(
                    rect.Left + ((rect.Width / 2d) * (1d + Math.Cos(angle))),
                    rect.Top + ((rect.Height / 2d) * (1d + Math.Sin(angle)))),
                depth,
                out points[index]))
            {
                return;
            }
        }
        graphics?.DrawLines(pen, points);
    }
    #endregion
}
