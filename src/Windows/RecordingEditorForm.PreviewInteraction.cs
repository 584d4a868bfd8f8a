/*
 * Handles pointer movement, release and painting on the editor's preview surface. Active gestures
 * take priority in a fixed order: caption, sketch, webcam, device, bubble or zoom area, then
 * freehand. If none is active and no rectangle drag is pending, only the cursor is updated.
 * Caption moves and resizes turn preview pixels into frame-normalized values, clamp them, record a
 * mutation and swap the caption into new state. Preview-to-frame mapping first fits the frame into
 * the control, then applies or reverses the 3D tilt unless captions are drawn in front. Releasing
 * a placement drag turns the rectangle into a timed region effect or sketch at the playhead.
 */
using System.Windows.Forms;
using GaldaVio.Core;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private void PreviewStudioMouseMove(object? sender, MouseEventArgs eventArgs)
    {
        // A caption drag outranks every other gesture and consumes the move.
        if (_draggingCaptionId is not null)
        {
            UpdateStudioCaptionPreviewInteraction(eventArgs.Location);
            return;
        }

        // Each Update*Drag call returns true when it owns the current gesture, so at most one
        // gesture reacts to a single move event.
        if (_draggingSketchId is not null) { UpdateStudioSketchDrag(eventArgs.Location); return; }
        if (_draggingWebcam) { UpdateStudioWebcamDrag(eventArgs.Location); return; }
        if (UpdateStudioDeviceDrag(eventArgs.Location)) return;
        if (UpdateStudioAeroBubbleDrag(eventArgs.Location) || UpdateStudioZoomAreaDrag(eventArgs.Location)) return;

        if (_freehandPoints is not null)
        {
            UpdateStudioFreehand(eventArgs.Location);
            return;
        }
        // With no pending rectangle drag only cursor feedback changes. Later calls in the Select
        // branch can overwrite the cursor set by earlier ones, and some checks only run while the
        // cursor is still Default.
        if (!_interactionStart.HasValue)
        {
            if (_studioToolMode == RecordingEditorToolMode.Select)
            {
                UpdateStudioCaptionPreviewCursor(eventArgs.Location);
                // The bubble cursor is consulted only when no caption claimed the pointer.
                if (_preview.Cursor == Cursors.Default)
                    UpdateStudioAeroBubbleCursor(eventArgs.Location);
                if (TryHitStudioWebcam(eventArgs.Location))
                    _preview.Cursor = Cursors.SizeAll;
                UpdateStudioSketchPreviewCursor(eventArgs.Location);
                UpdateStudioSubtitlePreviewDrag(eventArgs.Location);
                // The device backdrop is the last fallback and changes the cursor only if nothing
                // above it did.
                if (_preview.Cursor == Cursors.Default && IsOverStudioDeviceBackdrop(eventArgs.Location))
                    _preview.Cursor = Cursors.SizeAll;
            }
            else if (IsStudioPlacementTool(_studioToolMode))
                UpdateStudioSketchPreviewCursor(eventArgs.Location);
            else if (_studioToolMode == RecordingEditorToolMode.Zoom)
            {
                // In Zoom mode a bubble cursor wins; otherwise the zoom tool picks its own cursor.
                if (!UpdateStudioAeroBubbleCursor(eventArgs.Location))
                    _preview.Cursor = ResolveStudioZoomToolCursor(eventArgs.Location);
            }
            return;
        }

        // Repainting the union of the old and new overlay bounds erases the previous rubber band
        // and draws the new one without invalidating the whole preview for region tools.
        var previousBounds = ResolveStudioInteractionOverlayBounds(_interactionCurrent);
        _interactionCurrent = eventArgs.Location;
        var currentBounds = ResolveStudioInteractionOverlayBounds(_interactionCurrent);
        _preview.Invalidate(Rectangle.Union(previousBounds, currentBounds));
    }

    private Rectangle ResolveStudioInteractionOverlayBounds(Point current)
    {
        // Without a start point the whole client area is treated as dirty. Region tools get the
        // dragged box grown by 4 pixels on every side to cover the 2-pixel pen and anti-aliasing,
        // so a 40×20 box becomes 48×28 and starts 4 pixels further up and left.
        if (_interactionStart is not { } start) return _preview.ClientRectangle;
        var bounds = _studioToolMode switch
        {
            RecordingEditorToolMode.Blur or
            RecordingEditorToolMode.Highlight or
            RecordingEditorToolMode.Draw => NormalizeRectangle(start, current),
            _ => _preview.ClientRectangle
        };
        return Rectangle.Inflate(bounds, 4, 4);
    }

    private void PreviewStudioMouseUp(object? sender, MouseEventArgs eventArgs)
    {
        // Ending a caption drag applies the final pointer position before the drag id and mode are
        // cleared, so the last movement is not lost.
        if (eventArgs.Button == MouseButtons.Left && _draggingCaptionId is { } captionId)
        {
            UpdateStudioCaptionPreviewInteraction(eventArgs.Location);
            _draggingCaptionId = null;
            _captionInteractionMode = StudioCaptionInteractionMode.None;
            _preview.Capture = false;
            // Called once per drag, after the per-move mutations recorded in
            // UpdateStudioCaptionPreviewInteraction.
            CommitRecordingEditHistoryGesture();
            UpdateStudioTimelineFromState();
            RefreshStudioCaptionInspector();
            _preview.Invalidate();
            // P0 shows normalized values as whole percentages, so a width of 0.25 appears as 25
            // percent.
            if (_state.Captions.FirstOrDefault(item => item.Id == captionId) is { } editedCaption)
                _status.Text = $"Caption positioned • X {editedCaption.X:P0} • Y {editedCaption.Y:P0} • {editedCaption.Width:P0} × {editedCaption.Height:P0}.";
            UpdateStudioCaptionPreviewCursor(eventArgs.Location);
            return;
        }

        // Each End* call returns true only when it finished its own gesture, which stops later
        // handlers from also acting on this release.
        if (EndStudioSubtitlePreviewDrag(eventArgs)) return;
        if (EndStudioDeviceDrag(eventArgs)) return;
        if (EndStudioWebcamDrag(eventArgs)) return;
        if (EndStudioAeroBubbleDrag(eventArgs) || EndStudioZoomAreaDrag(eventArgs)) return;
        if (EndStudioSketchDrag(eventArgs)) return;

        if (EndStudioFreehand(eventArgs)) return;

        // Only a left-button release with a pending start point commits a region.
        if (eventArgs.Button != MouseButtons.Left || _interactionStart is not { } start) return;
        _interactionCurrent = eventArgs.Location;
        // The start point is cleared before the commit and repaint so paint no longer draws the
        // rubber band.
        _interactionStart = null;
        _preview.Capture = false;

        if (IsStudioPlacementTool(_studioToolMode))
            CommitStudioRegion(start, eventArgs.Location, _studioToolMode);
        _preview.Invalidate();
    }

    /// <summary>
    /// Drawing order: aspect guide first, then selection outlines and handles, then any in-progress
    /// rubber band, then zoom overlays on top.
    /// </summary>
    private void PreviewStudioPaint(object? sender, PaintEventArgs eventArgs)
    {
        DrawStudioAspectGuide(eventArgs.Graphics);
        if (_studioToolMode == RecordingEditorToolMode.Select)
        {
            DrawStudioAeroBubbleHandles(eventArgs.Graphics);
            DrawSelectedStudioCaptionInteraction(eventArgs.Graphics);
            DrawSelectedStudioSketchInteraction(eventArgs.Graphics);
            DrawStudioSubtitlePreviewGuides(eventArgs.Graphics);
        }
        else if (IsStudioPlacementTool(_studioToolMode) &&
                 _interactionStart is null && _freehandPreviewPoints is null)
        {
            DrawSelectedStudioCaptionInteraction(eventArgs.Graphics);
            DrawSelectedStudioSketchInteraction(eventArgs.Graphics);
        }
        if (_freehandPreviewPoints is not null)
        {
            DrawStudioFreehandRubberBand(eventArgs.Graphics);
        }
        else if (_interactionStart is { } start && _studioToolMode == RecordingEditorToolMode.Draw)
        {
            DrawStudioSketchRubberBand(eventArgs.Graphics, start, _interactionCurrent);
        }
        else if (_interactionStart is { } regionStart &&
             _studioToolMode is RecordingEditorToolMode.Blur or RecordingEditorToolMode.Highlight)
        {
            var rectangle = NormalizeRectangle(regionStart, _interactionCurrent);
            // Rectangles of one pixel or less in either direction are not drawn. Blur uses a
            // translucent near-white dash and Highlight uses the theme accent.
            if (rectangle.Width > 1 && rectangle.Height > 1)
            {
                using var pen = new Pen(_studioToolMode == RecordingEditorToolMode.Blur
                    ? Color.FromArgb(220, 235, 235, 245) : _theme.Accent, 2) { DashStyle = DashStyle.Dash };
                eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                eventArgs.Graphics.DrawRectangle(pen, rectangle);
            }
        }
        if (_studioToolMode == RecordingEditorToolMode.Zoom)
        {
            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // While the zoom focus is being edited the area editor is drawn, unless the zoom is
            // being previewed, in which case no zoom overlay is drawn at all.
            if (_editingZoomFocus && !_previewZoomDuringFocusEdit)
                DrawStudioZoomAreaEditor(eventArgs.Graphics);
            else if (!_editingZoomFocus)
            {
                DrawSelectedManualZoomArea(eventArgs.Graphics);
                DrawStudioAeroBubbleHandles(eventArgs.Graphics);
            }
        }
    }

    private void UpdateStudioCaptionPreviewInteraction(Point point)
    {
        // The mapping is called with clamping on, so dragging past the frame pins the caption at
        // the edge instead of aborting.
        if (_draggingCaptionId is not { } captionId ||
            _captionInteractionMode == StudioCaptionInteractionMode.None ||
            !TryMapPreviewPointToFrameNormalized(point, true, out var normalizedX, out var normalizedY, front: true))
            return;
        var existing = _state.Captions.FirstOrDefault(item => item.Id == captionId);
        if (existing is null) return;
        RecordingCaptionEdit updated;
        // Resizing keeps the top-left corner fixed. Width stays between min(0.03, 1 − X) and 1 −
        // X, so the lower bound never exceeds the upper one and Math.Clamp cannot throw. With X =
        // 0.8 and the pointer at 0.81, width becomes 0.03; with the pointer at 0.95, width becomes
        // 0.15.
        if (_captionInteractionMode == StudioCaptionInteractionMode.ResizeBottomRight)
        {
            var maximumWidth = Math.Max(0, 1 - existing.X);
            var maximumHeight = Math.Max(0, 1 - existing.Y);
            var minimumWidth = Math.Min(0.03, maximumWidth);
            var minimumHeight = Math.Min(0.03, maximumHeight);
            updated = existing with
            {
                Width = Math.Clamp(normalizedX - existing.X, minimumWidth, maximumWidth),
                Height = Math.Clamp(normalizedY - existing.Y, minimumHeight, maximumHeight)
            };
        }
        else
            updated = existing with
            {
                X = Math.Clamp(normalizedX - _captionDragOffsetNormalized.X, 0, Math.Max(0, 1 - existing.Width)),
                Y = Math.Clamp(normalizedY - _captionDragOffsetNormalized.Y, 0, Math.Max(0, 1 - existing.Height))
            };
        updated = updated.Normalize(_source.Duration100Nanoseconds);
        // When the normalized result matches the existing caption, no mutation is recorded and
        // nothing is refreshed.
        if (updated == existing) return;
        RecordRecordingEditMutation();
        // The caption is replaced in place, so list order is kept; hit-testing depends on that
        // order.
        _state = _state.WithCaptions(_state.Captions.Select(item => item.Id == captionId ? updated : item).ToArray());
        _selectedCaptionId = captionId;
        RefreshStudioCaptionInspector();
        QueueStudioPreview();
        _preview.Invalidate();
    }

    /// <summary>
    /// Shows the diagonal resize cursor on the grip, the move cursor on a caption body, and the
    /// default cursor elsewhere.
    /// </summary>
    private void UpdateStudioCaptionPreviewCursor(Point point)
    {
        if (_studioToolMode != RecordingEditorToolMode.Select) return;
        _preview.Cursor = TryHitStudioCaptionAtPreviewPoint(point, out _, out var resize) ? resize
            ? Cursors.SizeNWSE
            : Cursors.SizeAll
            : Cursors.Default;
    }

    private bool TryHitStudioCaptionAtPreviewPoint(
        Point point,
        out RecordingCaptionEdit? caption,
        out bool resizeCaption)
    {
        caption = null;
        resizeCaption = false;
        // Without a playhead timestamp on the source, nothing can be hit because caption
        // visibility is time-based.
        if (!TryCurrentStudioSourceTimestamp(out var sourceTimestamp)) return false;
        // The resize grip belongs to the selected caption even when another caption overlaps it.
        if (_selectedCaptionId is { } selectedCaptionId &&
            _state.Captions.FirstOrDefault(item => item.Id == selectedCaptionId) is { } selectedCaption &&
            selectedCaption.IsVisibleAt(sourceTimestamp) &&
            TryGetStudioCaptionPreviewBounds(selectedCaption, out var selectedBounds) &&
            ResolveStudioCaptionResizeHandle(selectedBounds).Contains(point))
        {
            caption = selectedCaption;
            resizeCaption = true;
            return true;
        }
        // This lookup does not clamp, so points outside the frame hit nothing.
        if (!TryMapPreviewPointToFrameNormalized(point, false, out var normalizedX, out var normalizedY, front: true))
            return false;
        // The list is searched from its end, so the last matching visible caption wins where
        // captions overlap. Edges count as inside.
        var hit = _state.Captions.Reverse().FirstOrDefault(item => item.IsVisibleAt(sourceTimestamp) &&
            normalizedX >= item.X && normalizedX <= item.X + item.Width &&
            normalizedY >= item.Y && normalizedY <= item.Y + item.Height);
        if (hit is null) return false;
        caption = hit;
        return true;
    }

    /// <summary>
    /// Draws an accent outline around the selected caption and a filled grip with a white border,
    /// but only while that caption is visible at the playhead.
    /// </summary>
    private void DrawSelectedStudioCaptionInteraction(Graphics graphics)
    {
        if (_selectedCaptionId is not { } id ||
            !TryCurrentStudioSourceTimestamp(out var sourceTimestamp) ||
            _state.Captions.FirstOrDefault(item => item.Id == id) is not { } caption ||
            !caption.IsVisibleAt(sourceTimestamp) ||
            !TryGetStudioCaptionPreviewBounds(caption, out var bounds))
            return;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(_theme.Accent, 2);
        graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        var handle = ResolveStudioCaptionResizeHandle(bounds);
        using var handleBrush = new SolidBrush(_theme.Accent);
        using var handlePen = new Pen(Color.White, 1);
        graphics.FillRectangle(handleBrush, handle);
        graphics.DrawRectangle(handlePen, handle);
    }

    private bool TryGetStudioCaptionPreviewBounds(RecordingCaptionEdit caption, out RectangleF bounds)
    {
        // A caption mapped to zero width or height counts as having no bounds.
        return TryMapFrameNormalizedRectToPreview(caption.X, caption.Y, caption.Width, caption.Height, out bounds, front: true) &&
               bounds.Width > 0 && bounds.Height > 0;
    }

    /// <summary>
    /// The grip is a 10-pixel square centred on the bottom-right corner. Bounds ending at (200,
    /// 100) give a grip at {195, 95, 10, 10}.
    /// </summary>
    private static Rectangle ResolveStudioCaptionResizeHandle(RectangleF bounds)
    {
        const float size = 10f;
        return Rectangle.Round(new RectangleF(
            bounds.Right - size * 0.5f,
            bounds.Bottom - size * 0.5f,
            size,
            size));
    }

    /// <summary>
    /// Converts a control pixel into 0–1 frame coordinates. With the frame at {100, 50, 800, 450},
    /// the point (500, 275) maps to (0.5, 0.5).
    /// </summary>
    private bool TryMapPreviewPointToFrameNormalized(
        Point point,
        bool clampToFrame,
        out double normalizedX,
        out double normalizedY,
        bool front = false)
    {
        normalizedX = 0;
        normalizedY = 0;
        if (!TryGetStudioPreviewFrameBounds(out var frame)) return false;
        // Without clamping, a point outside the fitted frame fails before any tilt math runs.
        if (!clampToFrame && !frame.Contains(point)) return false;
        var x = (double)(point.X - frame.Left) / frame.Width;
        var y = (double)(point.Y - frame.Top) / frame.Height;
        // Because && binds tighter than ||, untilting is skipped for front captions when captions
        // are drawn in front. Results are clamped to 0–1 even when clamping allowed a point
        // outside the frame.
        if ((front && _state.CaptionsInFront || TryUntiltPreviewNormalized(ref x, ref y)) &&
            (clampToFrame || (x is >= 0 and <= 1 && y is >= 0 and <= 1)))
        {
            normalizedX = Math.Clamp(x, 0, 1);
            normalizedY = Math.Clamp(y, 0, 1);
            return true;
        }
        return false;
    }

    /// <summary>
    /// This is the inverse of the preview-to-frame mapping. Inputs are clamped first, and a failed
    /// tilt projection fails the whole mapping.
    /// </summary>
    private bool TryMapFrameNormalizedPointToPreview(
        double normalizedX,
        double normalizedY,
        out PointF point,
        bool front = false)
    {
        point = default;
        if (!TryGetStudioPreviewFrameBounds(out var frame)) return false;
        var x = Math.Clamp(normalizedX, 0, 1);
        var y = Math.Clamp(normalizedY, 0, 1);
        if (!(front && _state.CaptionsInFront) && !TryTiltPreviewNormalized(ref x, ref y)) return false;
        point = new PointF(
            frame.Left + (float)x * frame.Width,
            frame.Top + (float)y * frame.Height);
        return true;
    }

    /// <summary>
    /// The lambda adapts the frame mapper to the corner-mapping delegate while carrying the front
    /// flag through.
    /// </summary>
    private bool TryMapFrameNormalizedRectToPreview(
        double x,
        double y,
        double width,
        double height,
        out RectangleF bounds,
        bool front = false) =>
        TryMapCornersToPreview(
            x, y, width, height,
            (double pointX, double pointY, out PointF point) =>
                TryMapFrameNormalizedPointToPreview(pointX, pointY, out point, front),
            out bounds);

    private bool TryMapSourceNormalizedRectToPreview(
        double x,
        double y,
        double width,
        double height,
        out RectangleF bounds) =>
        TryMapCornersToPreview(x, y, width, height, TryMapSourceNormalizedPointToPreview, out bounds);

    private static bool TryMapCornersToPreview(
        double x,
        double y,
        double width,
        double height,
        StudioPreviewPointMapper map,
        out RectangleF bounds)
    {
        bounds = RectangleF.Empty;
        // If any one corner fails to map, the whole rectangle fails and bounds stays Empty.
        if (!map(x, y, out var topLeft) ||
            !map(x + width, y, out var topRight) ||
            !map(x, y + height, out var bottomLeft) ||
            !map(x + width, y + height, out var bottomRight)) return false;
        // Tilt can make opposite scene edges cross on screen; use a true preview-space AABB for round-trips.
        bounds = RectangleF.FromLTRB(
            Math.Min(Math.Min(topLeft.X, topRight.X), Math.Min(bottomLeft.X, bottomRight.X)),
            Math.Min(Math.Min(topLeft.Y, topRight.Y), Math.Min(bottomLeft.Y, bottomRight.Y)),
            Math.Max(Math.Max(topLeft.X, topRight.X), Math.Max(bottomLeft.X, bottomRight.X)),
            Math.Max(Math.Max(topLeft.Y, topRight.Y), Math.Max(bottomLeft.Y, bottomRight.Y)));
        return true;
    }

    private bool TryUntiltPreviewNormalized(ref double x, ref double y)
    {
        // Without a 3D stage the values pass through unchanged. The 2-pixel plate offset
        // subtracted here matches the one added in TryTiltPreviewNormalized; keeping both offsets
        // equal keeps mapping in both directions consistent.
        if (!_state.Uses3DStage || _previewTilt3D is not { } stage) return true;
        var point = new System.Numerics.Vector2((float)(x * stage.Width), (float)(y * stage.Height));
        var matrix = stage.PlateToOutput;
        if (!Tilt3DMath.TryUnproject(ref matrix, point, out point)) return false;
        x = (point.X - 2) / stage.Width;
        y = (point.Y - 2) / stage.Height;
        return double.IsFinite(x) && double.IsFinite(y);
    }

    private bool TryTiltPreviewNormalized(ref double x, ref double y)
    {
        if (!_state.Uses3DStage || _previewTilt3D is not { } stage) return true;
        var point = System.Numerics.Vector4.Transform(
            new System.Numerics.Vector4((float)(x * stage.Width + 2), (float)(y * stage.Height + 2), 0, 1),
            stage.PlateToOutput);
        // A W at or below 0.001 means the point is at or behind the projection plane. Writing the
        // test as a negated greater-than also rejects NaN.
        if (!(point.W > 0.001f)) return false;
        // Perspective divide by W, then scaling by the stage size back to 0–1.
        x = point.X / point.W / stage.Width;
        y = point.Y / point.W / stage.Height;
        return double.IsFinite(x) && double.IsFinite(y);
    }

    private bool TryGetStudioPreviewFrameBounds(out RectangleF bounds)
    {
        bounds = RectangleF.Empty;
        // A collapsed control has no frame area, so every mapping fails.
        if (_preview.ClientSize.Width <= 0 || _preview.ClientSize.Height <= 0) return false;
        var frameSize = _preview.FrameSize;
        // Falls back to the source size when the preview has no frame size yet. The Math.Max
        // guards against dividing by zero.
        var width = Math.Max(1, frameSize?.Width ?? _source.Width);
        var height = Math.Max(1, frameSize?.Height ?? _source.Height);
        // The frame is fitted inside the control and centred. A 1920×1080 frame in a 1000×600
        // control gives a scale of about 0.5208, a size of 1000×562.5 and a top margin of 18.75.
        var scale = Math.Min(
            (double)_preview.ClientSize.Width / width,
            (double)_preview.ClientSize.Height / height);
        if (!double.IsFinite(scale) || scale <= 0) return false;
        var previewWidth = (float)(width * scale);
        var previewHeight = (float)(height * scale);
        var left = (_preview.ClientSize.Width - previewWidth) * 0.5f;
        var top = (_preview.ClientSize.Height - previewHeight) * 0.5f;
        bounds = new RectangleF(left, top, previewWidth, previewHeight);
        return bounds.Width > 0 && bounds.Height > 0;
    }

    private void DrawSelectedManualZoomArea(Graphics graphics)
    {
        // Only a manual segment whose index is valid for the keyframe list is drawn.
        var selectedIndex = GetSelectedStudioZoomIndex();
        var segment = GetSelectedStudioZoomSegment();
        if (selectedIndex < 0 || segment is null || !segment.IsManual ||
            selectedIndex >= _state.CameraTrack.Keyframes.Count) return;
        var keyframe = _state.CameraTrack.Keyframes[selectedIndex];
        // The visible crop extends 1/(2·scale) on each side of the focus, so a scale of 2 gives a
        // box half the source wide. Scale is clamped to 1–4.
        var scale = Math.Clamp(keyframe.Scale, 1.0, 4.0);
        var halfWidth = 1.0 / (2.0 * scale);
        var halfHeight = 1.0 / (2.0 * scale);
        if (!TryMapSourceNormalizedPointToPreview(
                keyframe.FocusX - halfWidth,
                keyframe.FocusY - halfHeight,
                out var first) ||
            !TryMapSourceNormalizedPointToPreview(
                keyframe.FocusX + halfWidth,
                keyframe.FocusY + halfHeight,
                out var second))
            return;
        // Corners are reordered with min and max so the box stays valid if the mapping flips an
        // axis.
        var bounds = RectangleF.FromLTRB(
            Math.Min(first.X, second.X),
            Math.Min(first.Y, second.Y),
            Math.Max(first.X, second.X),
            Math.Max(first.Y, second.Y));
        using var fill = new SolidBrush(Color.FromArgb(28, _theme.Accent));
        using var pen = new Pen(_theme.Accent, 2) { DashStyle = DashStyle.Dash };
        graphics.FillRectangle(fill, bounds);
        graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Keeps the crop inside the source. A scale of 2 gives halfCrop 0.25, so an x of 0.1 becomes
    /// 0.25; a scale of 1 always yields 0.5.
    /// </summary>
    private static (double X, double Y) ResolveNormalizedZoomCenter(double normalizedX, double normalizedY, double scale)
    {
        scale = Math.Clamp(scale, 1.0, 4.0);
        var halfCrop = 1.0 / (2.0 * scale);
        return (
            Math.Clamp(normalizedX, halfCrop, 1 - halfCrop),
            Math.Clamp(normalizedY, halfCrop, 1 - halfCrop));
    }

    private void CommitStudioRegion(Point start, Point end, RecordingEditorToolMode mode)
    {
        // The start point is mapped without the true flag that the end point gets. Failure of
        // either shows the status hint and adds nothing.
        if (!TryMapPreviewPointToSourceNormalized(start, out var startX, out var startY) ||
            !TryMapPreviewPointToSourceNormalized(end, true, out var endX, out var endY))
        {
            _status.Text = "Drag the effect inside the visible video content.";
            return;
        }

        var left = Math.Min(startX, endX);
        var top = Math.Min(startY, endY);
        var width = Math.Abs(endX - startX);
        var height = Math.Abs(endY - startY);
        var isSketch = mode == RecordingEditorToolMode.Draw;
        // Sketches are rejected only when both sides are tiny, since thin shapes are allowed.
        // Regions are rejected when either side is under 0.005.
        if (isSketch ? width < 0.005 && height < 0.005 : width < 0.005 || height < 0.005)
        {
            _status.Text = isSketch
                ? "Drag further to draw a shape."
                : "Drag a larger region to add the timed effect.";
            return;
        }

        // The duration is at least 1, so the start stays within 0 and duration − 1.
        var recordingDuration = Math.Max(1, _source.Duration100Nanoseconds);
        if (!TryCurrentStudioSourceTimestamp(out var timestamp))
        {
            _status.Text = "Move the playhead onto the source video before adding a timed effect.";
            return;
        }
        var start100Nanoseconds = Math.Clamp(timestamp, 0, recordingDuration - 1);
        var regionDuration = isSketch
            ? GaldaVio.Core.SketchStyle.DefaultDuration100Nanoseconds
            : DefaultRegionDuration100Nanoseconds;
        // The stop is capped at the recording end; checked throws instead of wrapping on overflow.
        // Duration 100,000,000, start 95,000,000 and a length of 50,000,000 give a stop of
        // 100,000,000.
        var stop100Nanoseconds = Math.Min(
            recordingDuration,
            checked(start100Nanoseconds + regionDuration));
        // When the length is zero or negative, the effect still gets a one-tick span.
        if (stop100Nanoseconds <= start100Nanoseconds)
            stop100Nanoseconds = Math.Min(recordingDuration, start100Nanoseconds + 1);
        var effectKind = mode switch
        {
            RecordingEditorToolMode.Highlight => RecordingRegionEffectKind.Highlight,
            RecordingEditorToolMode.Blur => RecordingRegionEffectKind.Blur,
            _ => RecordingRegionEffectKind.Annotation
        };
        // Sketches receive the raw start and end points, which keep the drag direction; regions
        // use the normalized left, top, width and height.
        var effect = isSketch
            ? CreateSketchEffect(startX, startY, endX, endY, start100Nanoseconds, stop100Nanoseconds)
            : new RecordingRegionEffect(
                Guid.NewGuid(),
                start100Nanoseconds,
                stop100Nanoseconds,
                left,
                top,
                width,
                height,
                effectKind);
        // The mutation is recorded before the state changes. The new effect is appended and
        // selected, and zoom and clip selections are cleared.
        RecordRecordingEditMutation();
        _state = _state.WithRegionEffects([.. _state.RegionEffects, effect]);
        _selectedRegionEffectId = effect.Id;
        _selectedZoomKeyframeId = null;
        _selectedVideoClipId = null;
        UpdateStudioTimelineFromState();
        RefreshStudioRegionSummary();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        // Draw-in time is stored in 100-nanosecond ticks and divided by 10,000,000 for seconds, so
        // 5,000,000 ticks prints as 0.5 s.
        _status.Text = effect.Sketch is { } sketch
            ? $"{sketch.Shape} drawn at {FormatTime(start100Nanoseconds)}; it draws on over {sketch.DrawIn100Nanoseconds / 10_000_000d:0.0#} s and leaves at {FormatTime(stop100Nanoseconds)}."
            : $"{effectKind} effect added for {FormatTime(start100Nanoseconds)} → {FormatTime(stop100Nanoseconds)}. The source recording remains unchanged.";
    }

}
