/*
 * Handles left-button gestures on the annotation canvas. A press decides what the gesture is: a
 * text edit, a pan, placing or moving a counter or cursor, creating a shape, or a selection
 * gesture whose kind comes from BeginSelectionGesture. A move updates the current point, applies
 * Shift constraints and refreshes live previews or dirty areas. A release commits through a
 * tool-specific Commit method and records undo. The handlers share gesture fields (_gestureStart,
 * _gestureCurrent, the _gestureBefore snapshot, _gestureKind, freehand points, arrow preview): the
 * press sets them, moves read and update them, and the release consumes and clears them. Moving
 * objects snaps to the device frame and to other objects, and only the snap guides that change are
 * redrawn.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Text editing and panning get the press first. The plane overrides are then reset, and
    /// prepared again only for a left press in tilt-3D or device edit mode. This happens before the
    /// press location is mapped to source coordinates.
    /// </summary>
    private void CanvasMouseDown(object? sender, MouseEventArgs eventArgs)
    {
        if (TryTextEditMouseDown(eventArgs))
            return;

        _canvas.Focus();
        if (TryBeginCanvasPan(eventArgs))
            return;

        _tilt3DPlaneOverride = null;
        _devicePlaneOverride = null;
        if (eventArgs.Button == MouseButtons.Left && Tilt3DEditActive)
            PrepareTilt3DPointerPlane(eventArgs.Location);
        else if (eventArgs.Button == MouseButtons.Left && DeviceEditActive)
            PrepareDevicePointerPlane(eventArgs.Location);
        // A non-left press, or one that does not map into the image, stops here after focus and
        // the plane reset have already been applied.
        if (eventArgs.Button != MouseButtons.Left ||
            !TryPressClientToSource(eventArgs.Location, out var point)) return;

        _canvas.Focus();
        if (_editorState.Tool == EditorTool.Text)
        {
            // The click count is passed to the existing-object check. A new text box starts at the
            // point only when that check declines the press.
            if (!TryTextToolObjectPress(point, eventArgs.Clicks))
                StartTextToolAt(point);
            return;
        }

        // A double-click in Select mode that TrySelectDoubleClick declines falls through to an
        // ordinary selection gesture.
        if (eventArgs.Clicks == 2 && _editorState.Tool == EditorTool.Select &&
            TrySelectDoubleClick(point)) return;

        var tool = _editorState.Tool;
        if (tool is EditorTool.Counter or EditorTool.Cursor)
        {
            // The hit object must match the active tool. For example, a counter hit while the
            // Cursor tool is active fails the check, so a new cursor is placed instead of moving
            // the counter.
            if (HitTestPointer(point) is { } hitAnnotation and (CounterAnnotation or CursorAnnotation) &&
                ToolForAnnotation(hitAnnotation) == tool)
            {
                _editorState.SelectedId = hitAnnotation.Id;
                _editorState.BaseImageSelected = false;
                RefreshLayerSelectionStyles();
                _gestureStart = point;
                _gestureCurrent = point;
                // MouseUp compares this pre-move snapshot with the current one to decide whether
                // the move changed anything. It is also the state recorded for undo.
                _gestureBefore = Snapshot();
                _gestureKind = GestureKind.Move;
                _arrowHandle = ArrowHandle.None;
                // Capture keeps moves and the release going to the canvas even after the pointer
                // leaves it.
                _canvas.Capture = true;
                SyncInspector();
                BeginLivePreviewGesture();
                BeginTilt3DGesture();
                _canvas.Invalidate();
                return;
            }

            // Placing a new counter or cursor finishes within the press. No gesture start is set,
            // so the matching release just clears state.
            if (_editorState.Tool == EditorTool.Cursor)
            {
                AddCursor(point);
                RecordEditorToolUsage(EditorTool.Cursor);
            }
            else
            {
                AddCounter(point);
                RecordEditorToolUsage(EditorTool.Counter);
            }

            return;
        }

        _gestureStart = point;
        _gestureCurrent = point;
        _gestureBefore = Snapshot();
        if (_editorState.Tool is EditorTool.Highlight or EditorTool.Draw)
        {
            // The freehand stroke starts with the press point. It gets a fresh id so every live
            // preview of this stroke shares one identity.
            _freehandPoints = [point];
            _freehandGestureId = Guid.NewGuid();
            _freehandPreviewAnnotation = null;
        }

        _arrowPreviewAnnotation = null;
        // The listed tools always create. Every other tool gets its gesture kind from
        // BeginSelectionGesture, and MouseUp also tests that kind for Marquee.
        _gestureKind = _editorState.Tool switch
        {
            EditorTool.Crop or EditorTool.Rectangle or EditorTool.FilledRectangle or EditorTool.Ellipse or
            EditorTool.Line or EditorTool.Arrow or EditorTool.Privacy or EditorTool.RedactArea or
            EditorTool.Highlight or EditorTool.Draw or EditorTool.HighlightText or EditorTool.Spotlight or
            EditorTool.Loupe or EditorTool.Ruler => GestureKind.Create,
            _ => BeginSelectionGesture(point)
        };

        // Mouse capture and live preview are set up only for move, resize, arrow and freehand
        // gestures. The 3D tilt gesture starts only for move and resize.
        if (_gestureKind is GestureKind.Move or GestureKind.Resize ||
            _editorState.Tool is EditorTool.Arrow or EditorTool.Highlight or EditorTool.Draw)
        {
            _canvas.Capture = true;
            BeginLivePreviewGesture();
            if (_gestureKind is GestureKind.Move or GestureKind.Resize)
                BeginTilt3DGesture();
        }

        _canvas.Invalidate();
    }

    private AnnotationPoint ConstrainCreationPoint(AnnotationPoint point)
    {
        // Constraints apply only while a Create gesture is active and Shift is held.
        if (_gestureKind != GestureKind.Create ||
            _gestureStart is not { } start ||
            (Control.ModifierKeys & Keys.Shift) == 0)
            return point;

        double dx = point.X - start.X, dy = point.Y - start.Y;
        switch (_editorState.Tool)
        {
            // Keeps the drag length but rounds the direction to the nearest multiple of π/12
            // (15°). For example, start (0,0) and point (10,3) give about 16.7°, which rounds to
            // 15°; the length of about 10.44 then gives roughly (10.08, 2.70). Drags shorter than
            // 1 unit have too unstable a direction and are returned unchanged.
            case EditorTool.Line or EditorTool.Arrow or EditorTool.Ruler:
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length < 1) return point;
                double angle = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 12)) * (Math.PI / 12);
                return new AnnotationPoint(start.X + Math.Cos(angle) * length,
                    start.Y + Math.Sin(angle) * length);
            // Makes a square whose side is the larger of |dx| and |dy|, keeping each axis's sign,
            // with a zero delta counted as positive. For example, start (0,0) and point (-8,3)
            // give (-8,8).
            case EditorTool.Rectangle or EditorTool.FilledRectangle or EditorTool.Ellipse or
                EditorTool.Privacy or EditorTool.Spotlight or EditorTool.Loupe:
                double side = Math.Max(Math.Abs(dx), Math.Abs(dy));
                return new AnnotationPoint(start.X + Math.Sign(dx == 0 ? 1 : dx) * side,
                    start.Y + Math.Sign(dy == 0 ? 1 : dy) * side);
            default:
                return point;
        }
    }

    // Shift-constrains a resize: boxes stay square, line and arrow endpoints snap to the
    // 15° grid, anchored at the opposite end.
    private static AnnotationPoint ConstrainResizePoint(
        AnnotationObject annotation, AnnotationPoint end, ArrowHandle handle)
    {
        if ((Control.ModifierKeys & Keys.Shift) == 0)
            return end;

        switch (annotation)
        {
            case RectangleAnnotation or EllipseAnnotation or HighlightAnnotation or PrivacyAnnotation or
                SpotlightAnnotation:
                var bounds = annotation.Bounds;
                // The square is measured from the bounds' top-left corner to the dragged point.
                // For example, left 10, top 20 and end (50,35) give side 40, so the result is
                // (50,60).
                double side = Math.Max(end.X - bounds.Left, end.Y - bounds.Top);
                return new AnnotationPoint(bounds.Left + side, bounds.Top + side);
            case LineAnnotation line: return SnapToAngleStep(line.Start, end);
            case RulerAnnotation ruler: return SnapToAngleStep(ruler.Start, end);
            // A dragged arrow start pivots around the end. Any other handle pivots around the
            // start. Lines and rulers always pivot around Start, whatever the handle.
            case ArrowAnnotation arrow when handle == ArrowHandle.Start:
                return SnapToAngleStep(arrow.End, end);
            case ArrowAnnotation arrow when handle is ArrowHandle.None or ArrowHandle.End:
                return SnapToAngleStep(arrow.Start, end);
            default:
                return end;
        }
    }

    /// <summary>
    /// Uses the same 15° rounding as creation constraints, but around an explicit anchor.
    /// </summary>
    private static AnnotationPoint SnapToAngleStep(AnnotationPoint anchor, AnnotationPoint point)
    {
        double dx = point.X - anchor.X, dy = point.Y - anchor.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1) return point;
        double angle = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 12)) * (Math.PI / 12);
        return new AnnotationPoint(anchor.X + Math.Cos(angle) * length,
            anchor.Y + Math.Sin(angle) * length);
    }

    private void CanvasMouseMove(object? sender, MouseEventArgs eventArgs)
    {
        if (TryTextEditMouseMove(eventArgs))
            return;
        if (ContinueCanvasPan(eventArgs))
            return;

        // While hovering with no button and no gesture, the code only prewarms tilt rendering and
        // updates the cursor.
        if (_gestureStart is null && eventArgs.Button == MouseButtons.None)
        {
            RequestTilt3DPrewarmForHover(eventArgs.Location);
            UpdateCanvasHoverCursor(eventArgs.Location);
        }

        if (_gestureStart is null ||
            eventArgs.Button != MouseButtons.Left ||
            !TryGestureClientToSource(eventArgs.Location, out var point))
            return;

        // The constraint is applied before storing the point. previous is the last stored point
        // (or this point on the first move), so the old rubber band can be invalidated.
        point = ConstrainCreationPoint(point);
        var previous = _gestureCurrent ?? point;
        _gestureCurrent = point;
        bool tilt3DEdit = Tilt3DEditActive;
        if (tilt3DEdit)
        {
            _tilt3DPointerClient = eventArgs.Location;
            _canvas.Invalidate();
        }

        // Freehand points are added only when they lie at least 1.5 units from the last point.
        // Outside tilt-3D editing, a live preview is built at most once every 12 ms, with zero
        // ticks meaning no preview yet. On the first preview, the old and new previews passed to
        // the renderer are the same object.
        if (_editorState.Tool is EditorTool.Highlight or EditorTool.Draw &&
            _freehandPoints is { Count: > 0 } points)
        {
            if (tilt3DEdit)
            {
                if (Distance(points[^1], point) >= 1.5)
                    points.Add(point);
            }
            else if (Distance(points[^1], point) >= 1.5)
            {
                points.Add(point);
                long now = Environment.TickCount64;
                if (_lastLiveManipulationTicks == 0 || now - _lastLiveManipulationTicks >= 12)
                {
                    _lastLiveManipulationTicks = now;
                    var gestureId = _freehandGestureId ??= Guid.NewGuid();
                    var preview = CreateFreehandAnnotation(points,
                        highlighter: _editorState.Tool == EditorTool.Highlight,
                        gestureId,
                        finish: false);
                    var before = _freehandPreviewAnnotation ?? preview;
                    _freehandPreviewAnnotation = preview;
                    QueueFreehandPreviewRender(before, preview);
                }
            }

            return;
        }

        // Select, Text, Counter and Cursor move or resize their targets live on each mouse move.
        if (_editorState.Tool is EditorTool.Select or EditorTool.Text or EditorTool.Counter or
            EditorTool.Cursor &&
            _gestureKind is GestureKind.Move or GestureKind.Resize)
        {
            ApplyLiveSelectionGesture(point);
            return;
        }

        if (_editorState.Tool == EditorTool.Arrow && _gestureStart is { } arrowStart)
        {
            UpdateArrowCreationPreview(arrowStart, point);
            return;
        }

        // Other creation tools only invalidate the area between the old and new rubber-band
        // rectangles.
        InvalidateGestureTransition(previous, point);
    }

    private void InvalidateGestureTransition(
        AnnotationPoint previous, AnnotationPoint current)
    {
        if (_gestureStart is not { } start) return;
        // Crop rectangles go through ResolveCropGestureRect, and other tools use the plain
        // rectangle between the two points. The union of the old and new client rectangles is
        // padded by the DPI-scaled corner radius and clipped to the canvas. An empty result skips
        // invalidation.
        var imageRect = GetImageDisplayRect();
        var before = _editorState.Tool == EditorTool.Crop ?
            ResolveCropGestureRect(start, previous) : RectFromPoints(start, previous);
        var after = _editorState.Tool == EditorTool.Crop ?
            ResolveCropGestureRect(start, current) : RectFromPoints(start, current);
        // The arrow head extends past its end line, so the dirty area needs slack for the drawn head.
        var dirty = Rectangle.Union(SourceRectToClient(before, imageRect), SourceRectToClient(after, imageRect));
        dirty.Inflate(ScaleCanvasDip(EditorCornerRadius), ScaleCanvasDip(EditorCornerRadius));
        dirty.Intersect(_canvas.ClientRectangle);
        if (!dirty.IsEmpty)
            _canvas.Invalidate(dirty);
    }

    private void UpdateArrowCreationPreview(
        AnnotationPoint start,
        AnnotationPoint end)
    {
        var before = _arrowPreviewAnnotation;
        // No arrow preview is shown until the drag reaches 6 units. A shorter drag removes any
        // existing preview and repaints its area.
        if (Distance(start, end) < 6)
        {
            if (before is not null)
            {
                _arrowPreviewAnnotation = null;
                InvalidateAnnotationTransition(before, before);
            }

            return;
        }

        // The id is reused from the previous preview, so MouseUp commits the arrow under the same
        // id the previews used.
        var after = BuildArrow(before?.Id ?? Guid.NewGuid(), start, end);
        _arrowPreviewAnnotation = after;
        QueueCreationPreviewRender(before ?? after, after);
        InvalidateAnnotationTransition(before ?? after, after);
    }

    private void CanvasMouseUp(object? sender, MouseEventArgs eventArgs)
    {
        if (EndCanvasPan(eventArgs))
            return;

        // A non-left release, or a release with no active gesture, drops any live preview and
        // clears the gesture.
        if (eventArgs.Button != MouseButtons.Left ||
            _gestureStart is not { } startMaybe ||
            _gestureCurrent is not { } currentMaybe)
        {
            CancelLivePreviewGesture();
            ClearGesture();
            return;
        }

        var start = startMaybe;
        var end = currentMaybe;
        // The release position is mapped and constrained again, so the committed end matches where
        // the button came up. If mapping fails, the last move point is used.
        if (TryGestureClientToSource(eventArgs.Location, out var raw))
        {
            raw = ConstrainCreationPoint(raw);
            _gestureCurrent = raw;
            end = raw;
        }

        if (_gestureKind == GestureKind.Marquee)
        {
            CommitMarqueeSelection(start, end);
            ClearGesture();
            _canvas.Invalidate();
            return;
        }

        var before = _gestureBefore;
        var tool = _editorState.Tool;
        // The smart-redact stroke becomes a pixel rectangle sized against the original image. The
        // gesture is cleared before the asynchronous redaction starts, so no undo is recorded
        // here.
        if (tool == EditorTool.RedactArea)
        {
            var strokeRect = RectFromPoints(start, end);
            ImagePixelRect strokeArea = strokeRect.ToPixelRect(
                _document.Original.Width,
                _document.Original.Height);
            ClearGesture();
            _canvas.Invalidate();
            RunSmartRedactAsync(strokeArea);
            return;
        }

        bool movingSelection = _editorState.Tool is EditorTool.Select or EditorTool.Text or EditorTool.Counter or
            EditorTool.Cursor &&
            _gestureKind is GestureKind.Move or GestureKind.Resize;
        // force makes one last live update at the exact release point.
        if (movingSelection)
            ApplyLiveSelectionGesture(end, force: true);

        bool selectionGesture = _editorState.Tool == EditorTool.Select &&
            _gestureKind is GestureKind.Move or GestureKind.Resize;
        // SyncPasteExpansion is only called for Select moves and resizes, because the &&
        // short-circuits for every other gesture.
        bool pasteExpanded = selectionGesture && SyncPasteExpansion();

        // Creation tools report whether their Commit added something. Select, Text, Counter and
        // Cursor count as changed only when the snapshot differs from the pre-gesture one.
        bool changed = _editorState.Tool switch
        {
            EditorTool.Crop => CommitCrop(start, end),
            EditorTool.Rectangle => CommitRectangle(start, end, filled: false),
            EditorTool.FilledRectangle => CommitRectangle(start, end, filled: true),
            EditorTool.Ellipse => CommitEllipse(start, end),
            EditorTool.Line => CommitLine(start, end),
            EditorTool.Arrow => CommitArrow(_arrowPreviewAnnotation?.Id ?? Guid.NewGuid(), start, end),
            EditorTool.Privacy => CommitPrivacy(start, end),
            EditorTool.Highlight => CommitFreehand(highlighter: true),
            EditorTool.Draw => CommitFreehand(highlighter: false),
            EditorTool.HighlightText => CommitTextHighlight(start, end),
            EditorTool.Spotlight => CommitSpotlight(start, end),
            EditorTool.Loupe => CommitLoupe(start, end),
            EditorTool.Ruler => CommitRuler(start, end),
            EditorTool.Select => before is { } selectBefore && !SnapshotsEqual(selectBefore, Snapshot()),
            EditorTool.Text or EditorTool.Counter or EditorTool.Cursor => before is { } annotationBefore &&
                !SnapshotsEqual(annotationBefore, Snapshot()),
            _ => false
        };

        // Tool usage is recorded only for creation tools that actually changed the document.
        if (changed && tool is not
            (EditorTool.Select or EditorTool.Text or EditorTool.Counter or EditorTool.Cursor))
            RecordEditorToolUsage(tool);

        // The live preview is kept as the result only when something changed, no paste expansion
        // happened, and the tool is one that used live preview. Otherwise EndLivePreviewGesture
        // gets false.
        EndLivePreviewGesture(changed && !pasteExpanded &&
            (tool is EditorTool.Arrow or EditorTool.Highlight or EditorTool.Draw ||
             _editorState.Tool is EditorTool.Select or EditorTool.Text or EditorTool.Counter or EditorTool.Cursor));
        ClearGestureForCommit(
            changed && before.HasValue,
            tool);
        // Undo stores the pre-gesture snapshot. Selection-type tools defer inspector sync until
        // after the next paint, while creation tools sync at once.
        if (changed && before is { } recorded)
        {
            RecordUndo(recorded, selectionGesture);
            QueuePreviewRender(true);
            ShowTilt3DNewObjectSprite(tool);
            if (tool is EditorTool.Select or EditorTool.Text or EditorTool.Counter or
                EditorTool.Cursor)
                QueueInspectorSyncAfterPaint();
            else
                SyncInspector();
        }
        else
        {
            _canvas.Invalidate();
        }
    }
    private (double DeltaX, double DeltaY) SnapMove(
        AnnotationObject original, double dx, double dy) =>
        SnapMove(original.VisualBounds, id => id == original.Id, dx, dy);

    private (double DeltaX, double DeltaY) SnapMove(
        AnnotationRect movingBounds, Func<Guid, bool> excluded, double dx, double dy)
    {
        // The previous guides are kept so that only guides that appeared or disappeared get
        // repainted, which is why there are two calls with swapped arguments. With Alt held,
        // snapping is skipped, but old guides are still invalidated because the new list is empty.
        _previousSnapGuides.Clear();
        _previousSnapGuides.AddRange(_snapGuides);
        _snapGuides.Clear();
        if ((Control.ModifierKeys & Keys.Alt) != 0)
        {
            InvalidateChangedSnapGuides(_previousSnapGuides, _snapGuides);
            InvalidateChangedSnapGuides(_snapGuides, _previousSnapGuides);
            return (dx, dy);
        }

        var moving = movingBounds.Normalize();
        double tolerance = GetSourceHitTolerance(6);
        var frame = DeviceSnapFrame();
        // In device edit mode, only objects on the same side as the current mapping (on or off the
        // device scene) become targets.
        bool onScene = DeviceEditActive;
        bool mappingOnScene = DeviceMappingOnScene;
        var xTargets = _snapTargetsX;
        var yTargets = _snapTargetsY;
        xTargets.Clear();
        yTargets.Clear();
        // The targets are the device frame's edges and centre plus each other object's left,
        // centre and right on x and its top, middle and bottom on y. The target lists are fields
        // that are cleared and refilled on every call.
        AddSnapTargets(xTargets, frame.Left, frame.Right);
        AddSnapTargets(yTargets, frame.Top, frame.Bottom);
        foreach (var annotation in _document.Objects)
        {
            if (excluded(annotation.Id) ||
                (onScene && AnnotationCompositor.IsDeviceSceneObject(annotation) != mappingOnScene))
                continue;
            var bounds = annotation.VisualBounds;
            xTargets.Add(bounds.Left);
            xTargets.Add(bounds.Left + bounds.Width / 2);
            xTargets.Add(bounds.Right);
            yTargets.Add(bounds.Top);
            yTargets.Add(bounds.Top + bounds.Height / 2);
            yTargets.Add(bounds.Bottom);
        }

        // The moving box's edges and centre are tested after the proposed delta. Each axis snaps
        // independently and adds at most one guide.
        ReadOnlySpan<double> xEdges = stackalloc double[] { moving.Left + dx, moving.Left + moving.Width / 2 + dx, moving.Right + dx };
        ReadOnlySpan<double> yEdges = stackalloc double[] { moving.Top + dy, moving.Top + moving.Height / 2 + dy, moving.Bottom + dy };
        var xSnap = FindSnap(xEdges, xTargets, tolerance);
        var ySnap = FindSnap(yEdges, yTargets, tolerance);
        if (xSnap is { } aligningX)
        {
            dx += aligningX.Adjustment;
            _snapGuides.Add((true, aligningX.Target));
        }
        if (ySnap is { } aligningY)
        {
            dy += aligningY.Adjustment;
            _snapGuides.Add((false, aligningY.Target));
        }

        InvalidateChangedSnapGuides(_previousSnapGuides, _snapGuides);
        InvalidateChangedSnapGuides(_snapGuides, _previousSnapGuides);
        return (dx, dy);
    }

    private static void AddSnapTargets(List<double> targets, double start, double end)
    {
        targets.Add(start);
        targets.Add((start + end) / 2);
        targets.Add(end);
    }

    private void InvalidateChangedSnapGuides(
        List<(bool Vertical, double Target)> guides, List<(bool Vertical, double Target)> unchanged)
    {
        foreach (var guide in guides)
            if (!unchanged.Contains(guide)) InvalidateSnapGuide(guide);
    }

    private void InvalidateSnapGuide((bool Vertical, double Target) guide)
    {
        var imageRect = GetImageDisplayRect();
        if (imageRect.IsEmpty) return;
        var (start, end) = SnapGuideEnds(guide, imageRect);
        // The margin is the DPI scale rounded up plus 2 pixels, enough to cover the halo width.
        // For example, at 144 DPI the scale is 1.5, so the margin is 4.
        int margin = (int)Math.Ceiling(Math.Max(1f, _canvas.DeviceDpi / 96f)) + 2;
        var dirty = Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
            Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
        dirty.Inflate(margin, margin);
        _canvas.Invalidate(dirty);
    }

    private static (double Adjustment, double Target)? FindSnap(
        ReadOnlySpan<double> edges, List<double> targets, double tolerance)
    {
        (double Adjustment, double Target)? best = null;
        // Keeps the smallest correction within tolerance across all edge and target pairs, and
        // ties keep the first pair found. For example, with edges 100, 150 and 200, targets 103
        // and 198 and tolerance 6, the corrections are +3 and −2, so −2 wins with target 198.
        foreach (double edge in edges)
            foreach (double target in targets)
            {
                double adjustment = target - edge;
                if (Math.Abs(adjustment) <= tolerance &&
                    (best is null || Math.Abs(adjustment) < Math.Abs(best.Value.Adjustment)))
                    best = (adjustment, target);
            }
        return best;
    }

    /// <summary>
    /// High-contrast mode uses the system window colour. Otherwise the handle ink is a nearly
    /// opaque dark grey.
    /// </summary>
    private static Color CanvasHandleInk =>
        SystemInformation.HighContrast
            ? SystemColors.Window
            : Color.FromArgb(230, 40, 40, 45);

    private static Color CanvasGuideHalo =>
        SystemInformation.HighContrast
            ? SystemColors.Window
            : Color.FromArgb(150, 0, 0, 0);

    private void DrawSnapGuides(Graphics graphics, Rectangle imageRect)
    {
        // Each guide is drawn twice: first a 3× wide halo, then a thin dashed accent line on top.
        // Both widths are scaled by DPI and never drop below 1.
        if (_snapGuides.Count == 0 || imageRect.IsEmpty) return;
        float scale = Math.Max(1f, _canvas.DeviceDpi / 96f);
        using var halo = new Pen(CanvasGuideHalo, 3f * scale);
        using var pen = new Pen(_editorTheme.Accent, scale) { DashStyle = DashStyle.Dash };
        foreach (var guide in _snapGuides)
        {
            var (start, end) = SnapGuideEnds(guide, imageRect);
            graphics.DrawLine(halo, start, end);
            graphics.DrawLine(pen, start, end);
        }
    }

    private (Point Start, Point End) SnapGuideEnds(
        (bool Vertical, double Target) guide, Rectangle imageRect)
    {
        // Guides span the device snap frame rather than the whole canvas. A vertical guide runs at
        // x = Target from the frame's top to its bottom.
        var frame = DeviceSnapFrame();
        return guide.Vertical
            ? (SourceToClient(new AnnotationPoint(guide.Target, frame.Top), imageRect),
               SourceToClient(new AnnotationPoint(guide.Target, frame.Bottom), imageRect))
            : (SourceToClient(new AnnotationPoint(frame.Left, guide.Target), imageRect),
               SourceToClient(new AnnotationPoint(frame.Right, guide.Target), imageRect));
    }
}
