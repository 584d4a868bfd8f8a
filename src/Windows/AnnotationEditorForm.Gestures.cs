/*
 * Handles pointer gestures in the annotation editor: live move, resize and rotate of the selected
 * annotations, choosing which gesture a press starts, committing a crop, and building new
 * annotations from drag endpoints. BeginSelectionGesture and TryBeginHandleGesture set
 * _arrowHandle and update the selection in _editorState, and ApplyLiveSelectionGesture later reads
 * them along with the gesture fields. Each live update starts again from the pre-gesture snapshot
 * and the original start point, so repeated pointer moves replace earlier results instead of
 * adding to them. _document is only ever replaced as a whole through a `with` copy, after which
 * the changed screen area is invalidated and, if active, a live preview render is queued.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using System.Linq;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Moves every selected object by the same pointer delta, taken from the pre-gesture snapshot.
    /// Returns false when nothing is selected or when the document already holds the result, so the
    /// caller can skip repainting.
    /// </summary>
    private bool ApplyLiveGroupMove(EditorSnapshot before, AnnotationPoint start, AnnotationPoint current, AnnotationObject primaryOriginal)
    {
        List<AnnotationObject> selected = before.Objects.Where(annotation => _editorState.IsSelected(annotation.Id)).ToList();
        if (selected.Count == 0)
        {
            return false;
        }

        // Unions the visual bounds of all selected objects; for example (0,0,10,10) and
        // (20,5,10,10) give left 0, top 0, width 30, height 15.
        AnnotationRect group = selected[0].VisualBounds;
        foreach (AnnotationObject other in selected.Skip(1))
        {
            AnnotationRect r = other.VisualBounds;
            double left = Math.Min(group.Left, r.Left);
            double top = Math.Min(group.Top, r.Top);
            group = new AnnotationRect(left, top, Math.Max(group.Right, r.Right) - left, Math.Max(group.Bottom, r.Bottom) - top);
        }

        double dx = current.X - start.X;
        double dy = current.Y - start.Y;
        (dx, dy) = SnapMove(group, _editorState.IsSelected, dx, dy);
        // Deltas under 0.01 on both axes count as no movement, so the snapshot objects are reused
        // unchanged.
        bool moving = Math.Abs(dx) >= 0.01 || Math.Abs(dy) >= 0.01;

        Dictionary<Guid, AnnotationObject> replacements = new(selected.Count);
        foreach (AnnotationObject annotation in selected)
        {
            replacements[annotation.Id] = moving ? MoveAnnotation(annotation, dx, dy) : annotation;
        }

        // primaryOriginal must be one of the selected objects, or this dictionary lookup throws.
        AnnotationObject updatedPrimary = replacements[primaryOriginal.Id];
        // Nothing is written when the current selected object equals the updated primary and no
        // document object differs (by ==) from its replacement.
        if (GetSelected() == updatedPrimary
            && !_document.Objects.Any(annotation => replacements.TryGetValue(annotation.Id, out AnnotationObject? replacement) && replacement != annotation))
        {
            return false;
        }

        ReplaceObjects(replacements);
        QueueGroupLivePreviewRender(primaryOriginal, updatedPrimary);
        if (Tilt3DEditActive)
        {
            QueueTilt3DGestureRender();
        }

        _canvas.Invalidate();
        return true;
    }

    /// <summary>
    /// Copies the object list into an array and swaps in each object whose Id has a replacement,
    /// keeping layer order; replacement ids that are not in the document are ignored.
    /// </summary>
    private void ReplaceObjects(Dictionary<Guid, AnnotationObject> replacements)
    {
        AnnotationObject[] objects = _document.Objects.ToArray();
        for (int i = 0; i < objects.Length; i++)
        {
            if (replacements.TryGetValue(objects[i].Id, out AnnotationObject? replacement))
            {
                objects[i] = replacement;
            }
        }

        _document = _document with { Objects = objects };
    }

    /// <summary>
    /// Does nothing unless a live preview gesture is active. Otherwise it publishes the latest
    /// document and selection for the render loop, always as a full presentation and not as an
    /// overlay only.
    /// </summary>
    private void QueueGroupLivePreviewRender(AnnotationObject original, AnnotationObject updated)
    {
        if (!_livePreviewGestureActive)
        {
            return;
        }

        lock (_livePreviewSync)
        {
            _pendingLivePreviewDocument = _document;
            _pendingLivePreviewOriginal = original;
            _pendingLivePreviewSelectedId = updated.Id;
            _pendingLivePreviewRecipe = CreateEditorPreviewRecipe();
            _pendingLivePreviewFullPresentation = true;
            _pendingLivePreviewOverlayOnly = false;
            _pendingLivePreviewToken = _livePreviewToken;
            // Wakes any loop waiting on the lock so it picks up the newest pending state. The
            // running flag is checked and set inside the same lock, so at most one worker is
            // started.
            Monitor.PulseAll(_livePreviewSync);
            if (_livePreviewRenderRunning)
            {
                return;
            }

            _livePreviewRenderRunning = true;
        }

        // The worker is started outside the lock, after the flag is already set.
        _livePreviewWorker = StartEditorWorker(RenderLivePreviewLoop, "live-preview");
    }

    /// <summary>
    /// Applies one pointer update of a Move or Resize gesture to the selected object. It needs a
    /// pre-gesture snapshot, a start point and a selected id, and returns true only when something
    /// was replaced and invalidated.
    /// </summary>
    private bool ApplyLiveSelectionGesture(AnnotationPoint current, bool force = false)
    {
        if (_gestureBefore is not { } before
            || _gestureStart is not { } start
            || _editorState.SelectedId is not { } selectedId
            || _gestureKind is not (GestureKind.Move or GestureKind.Resize))
        {
            return false;
        }

        long now = Environment.TickCount64;
        // Updates closer than 12 ms apart are dropped unless force is set; a stored tick of 0
        // means no earlier update, so the first one always passes.
        if (!force && _lastLiveManipulationTicks != 0 && now - _lastLiveManipulationTicks < 12)
        {
            return false;
        }

        _lastLiveManipulationTicks = now;

        // Returns false if the selected id is not in the snapshot, for example when the object was
        // created after the gesture began.
        AnnotationObject? original = before.Objects.FirstOrDefault(annotation => annotation.Id == selectedId);
        if (original is null)
        {
            return false;
        }

        // A Move with several objects selected goes through the group path so all of them shift
        // together.
        if (IsMultiSelection && _gestureKind == GestureKind.Move)
        {
            return ApplyLiveGroupMove(before, start, current, original);
        }

        AnnotationObject updated;
        if (_gestureKind == GestureKind.Resize && _arrowHandle == ArrowHandle.Rotate)
        {
            updated = RotateFromHandle(original, start, current);
        }
        else if (_gestureKind == GestureKind.Resize)
        {
            // Resize works in the object's local coordinates, so the start and current points are
            // converted before being passed to the shape-specific resizers.
            AnnotationPoint localStart = original.ToLocal(start);
            AnnotationPoint localCurrent = original.ToLocal(current);
            updated = (original is ImageLayerAnnotation imageLayer)
                ? KeepTurnAnchor(original, ResizeImageLayer(imageLayer, localStart, localCurrent, (ModifierKeys & Keys.Control) != 0))
                : original is TextAnnotation textLayer
                    ? ResizeTextFromCorner(textLayer, localStart, localCurrent)
                    : KeepTurnAnchor(original, ResizeAnnotation(original, ConstrainResizePoint(original, localCurrent, _arrowHandle), _arrowHandle));
        }
        else
        {
            double dx = current.X - start.X;
            double dy = current.Y - start.Y;
            (dx, dy) = SnapMove(original, dx, dy);
            // A snapped movement under 0.01 on both axes keeps the original instance.
            updated = Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01 ? original : MoveAnnotation(original, dx, dy);
        }

        AnnotationObject? current_before = GetSelected();
        // If the document already shows this result, nothing is replaced, queued or repainted.
        if (current_before == updated)
        {
            return false;
        }

        ReplaceObject(updated, false);
        QueueLivePreviewRender(original, updated);
        // A full tilt render is queued only when UpdateTilt3DGesture returns false.
        if (Tilt3DEditActive && !UpdateTilt3DGesture(updated))
        {
            QueueTilt3DGestureRender();
        }

        // With a previous object, only the union of its old and new areas is repainted; without
        // one, the whole canvas is.
        if (current_before is not null)
        {
            InvalidateAnnotationTransition(current_before, updated);
        }
        else
        {
            _canvas.Invalidate();
        }

        return true;
    }

    /// <summary>
    /// Repaints only the client area touched by the old and new appearance, widened by the scaled
    /// corner radius. It falls back to a full invalidate when the image display rect is empty.
    /// </summary>
    private void InvalidateAnnotationTransition(AnnotationObject before, AnnotationObject after)
    {
        Rectangle imageRect = GetImageDisplayRect();
        if (imageRect.IsEmpty)
        {
            _canvas.Invalidate();
            return;
        }

        Rectangle beforeDirty = GetAnnotationClientDirtyRect(before, imageRect);
        Rectangle afterDirty = GetAnnotationClientDirtyRect(after, imageRect);
        Rectangle dirty = Rectangle.Union(beforeDirty, afterDirty);
        int margin = ScaleCanvasDip(EditorCornerRadius);
        dirty.Inflate(margin, margin);

        // The last selection label is repainted both where it was and shifted by the same offset
        // as the annotation's dirty rect, since the label is drawn relative to the annotation.
        if (!_lastSelectionLabelBounds.IsEmpty)
        {
            Rectangle previousLabel = _lastSelectionLabelBounds;
            dirty = Rectangle.Union(dirty, Rectangle.Inflate(previousLabel, 2, 2));

            // Move the previous label estimate along with the annotation so its new position is repainted too.
            previousLabel.Offset(afterDirty.Left - beforeDirty.Left, afterDirty.Top - beforeDirty.Top);
            dirty = Rectangle.Union(dirty, Rectangle.Inflate(previousLabel, margin, margin));
        }

        // The area is clipped to the canvas, and an empty result means no invalidation at all.
        dirty.Intersect(_canvas.ClientRectangle);
        if (!dirty.IsEmpty)
        {
            _canvas.Invalidate(dirty);
        }
    }

    /// <summary>
    /// Finds the client rectangle an annotation can paint into: its visual bounds, padded for text
    /// effects, extended to the rotate handle, and, for a loupe, replaced by the lens and its
    /// source.
    /// </summary>
    private Rectangle GetAnnotationClientDirtyRect(AnnotationObject annotation, Rectangle imageRect)
    {
        Rectangle dirty = SourceRectToClient(annotation.VisualBounds, imageRect);
        if (annotation is TextAnnotation textDirty && textDirty.EffectPresetId != null)
        {
            // The padding is in em units of the font size on every side; for example font size 40
            // with an overflow of 0.25 em gives a pad of 10, so the width grows by 20.
            double pad = textDirty.FontSizePixels * TextEffectPresets.OverflowEm(textDirty);
            AnnotationRect bounds = textDirty.VisualBounds;
            dirty = SourceRectToClient(
                new AnnotationRect(bounds.X - pad, bounds.Y - pad, bounds.Width + pad * 2, bounds.Height + pad * 2), imageRect);
        }

        if (annotation.SupportsRotation)
        {
            Point handle = SourceToClient(RotateHandlePoint(annotation), imageRect);
            // The rotate handle can sit outside the bounds, so a 1x1 rectangle at its client point
            // is added to the union.
            dirty = Rectangle.Union(dirty, new Rectangle(handle.X, handle.Y, 1, 1));
        }

        // A loupe repaints its whole lens with the indicator margin, plus its source rectangle.
        if (annotation is LoupeAnnotation loupe)
        {
            AnnotationRect lens = loupe.LensRect.Normalize();
            // For a lens of 100 by 60, the inset is 100 * 0.18 + 4 = 22 on each side.
            double indicatorInset = Math.Max(lens.Width, lens.Height) * 0.18 + 4;
            dirty = SourceRectToClient(new AnnotationRect(lens.X - indicatorInset, lens.Y - indicatorInset, lens.Width + indicatorInset * 2, lens.Height + indicatorInset * 2), imageRect);
            dirty = Rectangle.Union(dirty, SourceRectToClient(loupe.SourceRect, imageRect));
        }

        return dirty;
    }

    /// <summary>
    /// With several objects selected no handles are hit-tested, so a press either changes the
    /// selection or starts a move or marquee.
    /// </summary>
    private GestureKind BeginSelectionGesture(AnnotationPoint point)
    {
        return IsMultiSelection
            ? BeginSelectionClick(point)
            : TryBeginHandleGesture(point)
                ? GestureKind.Resize
                : BeginSelectionClick(point);
    }

    /// <summary>
    /// Checks handles in a fixed order: arrow handles, loupe source, rotate, then the generic
    /// resize handle. Arrows are left out of the generic resize test. On a hit it records the
    /// handle in _arrowHandle as a side effect.
    /// </summary>
    private bool TryBeginHandleGesture(AnnotationPoint point)
    {
        AnnotationObject? selected = GetSelected();
        // Handles are off when the selected object is not at the depth that the active tilt edit
        // maps.
        if (selected is not null && Tilt3DEditActive && selected.EffectiveDepth != Tilt3DMappingDepth())
        {
            return false;
        }

        // Likewise, in device edit the object must be on the same side (device scene or not) that
        // the mapping currently targets.
        if (selected is not null && DeviceEditActive && (AnnotationCompositor.IsDeviceSceneObject(selected) != DeviceMappingOnScene))
        {
            return false;
        }

        if (selected is ArrowAnnotation arrow && TryHitArrowHandle(arrow, point, out ArrowHandle arrowHandle))
        {
            _arrowHandle = arrowHandle;
            return true;
        }

        if (selected is LoupeAnnotation loupe && TryHitLoupeSourceHandle(loupe, point))
        {
            _arrowHandle = ArrowHandle.LoupeSource;
            return true;
        }

        if (selected is not null && IsRotateHandleHit(selected, point))
        {
            _arrowHandle = ArrowHandle.Rotate;
            return true;
        }

        if (selected is not null && selected is not ArrowAnnotation && IsResizeHandleHit(selected, point))
        {
            _arrowHandle = ArrowHandle.None;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resolves a plain press into a selection change and gesture kind. Shift on an object toggles
    /// it and starts no gesture. A press on an unselected object, or any press with a single
    /// selection, selects the hit object for a move. A press on an already selected object within a
    /// multi-selection keeps the group for a move. A press on empty space starts a marquee and
    /// clears the selection unless Shift is held.
    /// </summary>
    private GestureKind BeginSelectionClick(AnnotationPoint point)
    {
        AnnotationObject? hit = HitTestPointer(point);
        bool additive = (ModifierKeys & Keys.Shift) == Keys.Shift;
        (Guid? previousId, bool previousBase, int previousCount) = (_editorState.SelectedId, _editorState.BaseImageSelected, _editorState.SelectionCount);
        _arrowHandle = ArrowHandle.None;
        GestureKind kind = GestureKind.Move;

        if (hit is not null && additive)
        {
            _editorState.ToggleSelected(hit.Id);
            _editorState.BaseImageSelected = false;
            kind = GestureKind.None;
        }
        else if (hit is null || !IsMultiSelection || !_editorState.IsSelected(hit.Id))
        {
            if (hit is not null)
            {
                _editorState.SelectedId = hit.Id;
                _editorState.BaseImageSelected = false;
            }
            else
            {
                kind = GestureKind.Marquee;
                if (!additive)
                {
                    _editorState.SelectedId = null;
                }

                _editorState.BaseImageSelected = false;
            }
        }

        // Marquee starts skip the inspector sync, since the marquee itself sets the selection
        // later; other starts sync only if the selection actually changed.
        if (kind != GestureKind.Marquee && (previousId != _editorState.SelectedId || previousBase != _editorState.BaseImageSelected || previousCount != _editorState.SelectionCount))
        {
            _inspectorSyncAfterGesture = true;
            RefreshLayerSelectionStyles();
        }

        _canvas.Invalidate();
        return kind;
    }

    /// <summary>
    /// Turns the drag into a pixel crop inside the current crop bounds. It rejects results that are
    /// empty, narrower or shorter than 8 pixels, or unchanged, and returns false for those.
    /// </summary>
    private bool CommitCrop(AnnotationPoint start, AnnotationPoint end)
    {
        AnnotationRect rect = ResolveCropGestureRect(start, end);
        ImagePixelRect crop = rect.ToPixelRect(_document.Original.Width, _document.Original.Height);
        crop = Intersect(crop, _document.CropBounds);
        if (crop.IsEmpty || crop.Width < 8 || crop.Height < 8 || crop == _document.CropBounds)
        {
            return false;
        }

        _document = _document with { CropBounds = crop };
        _editorState.SelectedId = null;
        // After a crop, no annotation stays selected and the base image becomes the selection.
        _editorState.BaseImageSelected = true;
        EnterSelectionMode();
        SyncInspector();
        return true;
    }

    /// <summary>
    /// Clamps both points to the current crop bounds, optionally snaps them to its edges, and then
    /// applies the aspect preset, anchored at the start point.
    /// </summary>
    private AnnotationRect ResolveCropGestureRect(AnnotationPoint start, AnnotationPoint end)
    {
        ImagePixelRect bounds = _document.CropBounds;
        AnnotationPoint clampedStart = ClampCropPoint(start, bounds);
        AnnotationPoint clampedEnd = ClampCropPoint(end, bounds);
        if (_settings.EditorCropSnapToEdges)
        {
            (double thresholdX, double thresholdY) = GetCropSnapThresholdSource();
            clampedStart = SnapCropPointToEdges(clampedStart, bounds, thresholdX, thresholdY);
            clampedEnd = SnapCropPointToEdges(clampedEnd, bounds, thresholdX, thresholdY);
        }

        double aspect = CropAspectPresetRatio(_settings.EditorCropAspectPreset);
        // A non-positive ratio means a free crop, so the clamped points are used as they are.
        if (aspect <= 0)
        {
            return RectFromPoints(clampedStart, clampedEnd);
        }

        double deltaX = clampedEnd.X - clampedStart.X;
        double deltaY = clampedEnd.Y - clampedStart.Y;
        double signX = deltaX < 0 ? -1 : 1;
        double signY = deltaY < 0 ? -1 : 1;
        double absX = Math.Abs(deltaX);
        double absY = Math.Abs(deltaY);
        if (absX < 0.01 && absY < 0.01)
        {
            return RectFromPoints(clampedStart, clampedEnd);
        }

        // The longer side relative to the ratio drives the size. Example: ratio 16/9 and a 200 by
        // 50 drag give 4 > 1.78, so the height becomes 200 / 1.78 = 112.5.
        if (absY < 0.01 || absX / Math.Max(0.01, absY) > aspect)
        {
            absY = absX / aspect;
        }
        else
        {
            absX = absY * aspect;
        }

        double remainingX = signX > 0 ? bounds.Right - clampedStart.X : clampedStart.X - bounds.Left;
        double remainingY = signY > 0 ? bounds.Bottom - clampedStart.Y : clampedStart.Y - bounds.Top;
        // Both sides shrink by one factor so the ratio holds while staying in bounds. Continuing
        // the example with 900 free to the right and 50 below: fit = min(1, 4.5, 0.444) = 0.444,
        // giving 88.9 by 50.
        double fit = Math.Min(1, Math.Min(absX <= 0 ? 1 : remainingX / absX, absY <= 0 ? 1 : remainingY / absY));
        absX *= Math.Max(0, fit);
        absY *= Math.Max(0, fit);
        AnnotationPoint adjustedEnd = new(clampedStart.X + absX * signX, clampedStart.Y + absY * signY);
        return RectFromPoints(clampedStart, adjustedEnd);
    }

    /// <summary>
    /// Converts an 8 screen-pixel snap distance into source units per axis, with a minimum of 2.
    /// For example, a crop 2000 wide shown 1000 pixels wide gives 16.
    /// </summary>
    private (double X, double Y) GetCropSnapThresholdSource()
    {
        if (Tilt3DEditActive)
        {
            // In tilt edit the screen-to-source scale is not used; the source hit tolerance for 8
            // pixels is used on both axes.
            double sourceThreshold = Math.Max(2d, GetSourceHitTolerance(8d));
            return (sourceThreshold, sourceThreshold);
        }

        Rectangle screenRect = GetContentDisplayRect(GetImageDisplayRect());
        ImagePixelRect bounds = _document.CropBounds;
        if (screenRect.Width <= 0 || screenRect.Height <= 0)
        {
            // Without a usable display rect, 8 source units are used on both axes.
            return (8d, 8d);
        }

        int rotationQuarterTurns = GetCanvasStyle().RotationQuarterTurns;
        // At one or three quarter turns the displayed width shows the source height, so the screen
        // sides are swapped.
        bool rotated = rotationQuarterTurns == 1 || rotationQuarterTurns == 3;
        double displayWidth = rotated ? screenRect.Height : screenRect.Width;
        double displayHeight = rotated ? screenRect.Width : screenRect.Height;
        double thresholdX = Math.Max(2, bounds.Width * 8d / Math.Max(1, displayWidth));
        double thresholdY = Math.Max(2, bounds.Height * 8d / Math.Max(1, displayHeight));
        return (thresholdX, thresholdY);
    }

    private static AnnotationPoint ClampCropPoint(AnnotationPoint point, ImagePixelRect bounds)
    {
        return new AnnotationPoint(
            Math.Clamp(point.X, bounds.Left, bounds.Right),
            Math.Clamp(point.Y, bounds.Top, bounds.Bottom));
    }

    /// <summary>
    /// The left and top edges are tested first, so when both edges of an axis are within the
    /// threshold the point snaps to left or top.
    /// </summary>
    private static AnnotationPoint SnapCropPointToEdges(AnnotationPoint point, ImagePixelRect bounds, double thresholdX, double thresholdY)
    {
        double x = Math.Abs(point.X - bounds.Left) <= thresholdX
            ? bounds.Left
            : Math.Abs(point.X - bounds.Right) <= thresholdX
                ? bounds.Right
                : point.X;
        double y = Math.Abs(point.Y - bounds.Top) <= thresholdY
            ? bounds.Top
            : Math.Abs(point.Y - bounds.Bottom) <= thresholdY
                ? bounds.Bottom
                : point.Y;
        return new AnnotationPoint(x, y);
    }

    /// <summary>
    /// Builds a rectangle from the drag using the editor defaults, passing the default color for
    /// both colour arguments; drags under 3 units on either side are rejected.
    /// </summary>
    private bool CommitRectangle(AnnotationPoint start, AnnotationPoint end, bool filled)
    {
        AnnotationRect rect = RectFromPoints(start, end);
        if (rect.Width < 3 || rect.Height < 3)
        {
            return false;
        }

        // The filled and outline variants read their default size from separate tool entries.
        AddObject(new RectangleAnnotation(Guid.NewGuid(), rect, _editorState.DefaultColorBgra, GetToolDefaultSize(filled ? EditorTool.FilledRectangle : EditorTool.Rectangle, _editorState.DefaultStrokeWidth), _editorState.DefaultColorBgra, filled)
        {
            OpacityAlpha = _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius,
            CornerRadius = _editorState.DefaultCornerRadius,
            HandDrawn = _editorState.DefaultHandDrawn
        });
        return true;
    }

    private bool CommitEllipse(AnnotationPoint start, AnnotationPoint end)
    {
        AnnotationRect rect = RectFromPoints(start, end);
        if (rect.Width < 3 || rect.Height < 3)
        {
            return false;
        }

        AddObject(new EllipseAnnotation(Guid.NewGuid(), rect, _editorState.DefaultColorBgra, GetToolDefaultSize(EditorTool.Ellipse, _editorState.DefaultStrokeWidth), _editorState.DefaultColorBgra, false)
        {
            OpacityAlpha = _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius,
            HandDrawn = _editorState.DefaultHandDrawn
        });
        return true;
    }

    private bool CommitLine(AnnotationPoint start, AnnotationPoint end)
    {
        // Lines shorter than 3 units are not created.
        if (Distance(start, end) < 3)
        {
            return false;
        }

        AddObject(new LineAnnotation(Guid.NewGuid(), start, end, _editorState.DefaultColorBgra, GetToolDefaultSize(EditorTool.Line, _editorState.DefaultStrokeWidth))
        {
            OpacityAlpha = _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius
        });
        return true;
    }

    private bool CommitArrow(Guid id, AnnotationPoint start, AnnotationPoint end)
    {
        // Arrows need at least 6 units of length; the caller supplies the id.
        if (Distance(start, end) < 6)
        {
            return false;
        }

        AddObject(BuildArrow(id, start, end));
        return true;
    }

    private ArrowAnnotation BuildArrow(Guid id, AnnotationPoint start, AnnotationPoint end)
    {
        // Both control points lie on the straight segment at one third and two thirds, so a new
        // arrow starts straight.
        return new ArrowAnnotation(id, start, end, _editorState.DefaultColorBgra, GetToolDefaultSize(EditorTool.Arrow, _editorState.DefaultStrokeWidth))
        {
            Control1 = Lerp(start, end, 1.0 / 3.0),
            Control2 = Lerp(start, end, 2.0 / 3.0),
            PresentationStyle = _editorState.DefaultArrowStyle,
            OpacityAlpha = _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius,
            HandDrawn = _editorState.DefaultHandDrawn
        };
    }

    /// <summary>
    /// Builds a privacy cover from the drag; rectangles under 4 units on either side are rejected.
    /// </summary>
    private bool CommitPrivacy(AnnotationPoint start, AnnotationPoint end)
    {
        AnnotationRect rect = RectFromPoints(start, end);
        if (rect.Width < 4 || rect.Height < 4)
        {
            return false;
        }

        // Matched modes add their cover asynchronously and return false here, because nothing has
        // been added yet.
        if (_editorState.DefaultPrivacyMode is PrivacyMode.MatchedInpaint or PrivacyMode.MatchedPixelate)
        {
            AddManualMatchedCoverAsync(rect);
            return false;
        }

        // Blur with no feather gets 18, and a corner radius of 0 or less is replaced by 18.
        AddObject(new PrivacyAnnotation(Guid.NewGuid(), rect, _editorState.DefaultPrivacyMode, _editorState.DefaultPrivacyStrength)
        {
            FillStartBgra = _redactionDefaultStart,
            FillEndBgra = _redactionDefaultEnd,
            GradientVertical = _redactionDefaultVertical,
            FeatherRadius = _editorState.DefaultPrivacyMode == PrivacyMode.Blur && _editorState.DefaultFeatherRadius <= 0 ? 18 : _editorState.DefaultFeatherRadius,
            CornerRadius = _editorState.DefaultCornerRadius <= 0 ? 18 : _editorState.DefaultCornerRadius
        });
        return true;
    }

    private bool CommitTextHighlight(AnnotationPoint start, AnnotationPoint end)
    {
        AnnotationRect rect = RectFromPoints(start, end);
        if (rect.Width < 3 || rect.Height < 3)
        {
            return false;
        }

        // Highlights use the highlight colour and alpha instead of the general defaults.
        AddObject(new HighlightAnnotation(Guid.NewGuid(), rect, GetHighlightColor(), true)
        {
            OpacityAlpha = GetHighlightAlpha(),
            FeatherRadius = _editorState.DefaultFeatherRadius,
            CornerRadius = _editorState.DefaultCornerRadius,
            HandDrawn = _editorState.DefaultHandDrawn
        });
        return true;
    }

    private bool CommitSpotlight(AnnotationPoint start, AnnotationPoint end)
    {
        AnnotationRect rect = RectFromPoints(start, end);
        if (rect.Width < 4 || rect.Height < 4)
        {
            return false;
        }

        // A spotlight is black; a default opacity of 255 becomes 145, while any other value is
        // kept.
        AddObject(new SpotlightAnnotation(Guid.NewGuid(), rect, 0xFF000000)
        {
            OpacityAlpha = _editorState.DefaultOpacityAlpha == 255 ? (byte)145 : _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius,
            CornerRadius = _editorState.DefaultCornerRadius
        });
        return true;
    }

    /// <summary>
    /// Creates a loupe and always succeeds: a drag under 8 units on both axes places a default-size
    /// lens at the start point, and a longer one sizes the lens from the drag.
    /// </summary>
    private bool CommitLoupe(AnnotationPoint start, AnnotationPoint end)
    {
        LoupeLensShape shape = _editorState.DefaultLoupeShape;
        AnnotationRect lens = Math.Max(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)) < 8
            ? FitLoupeLens(start, GetToolDefaultSize(EditorTool.Loupe, 160), shape)
            : DragLoupeLens(start, end, shape, 24);
        LoupeAnnotation placeholder = new(Guid.NewGuid(), lens, lens, _editorState.DefaultLoupeZoom, 0xFFFFFFFF, 0)
        {
            Shape = shape,
            ChromaticAberration = _editorState.DefaultLoupeChromatic,
            OpacityAlpha = _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius
        };

        // The placeholder uses the lens as its own source; WithLoupeLens rebuilds it from the lens
        // and zoom before it is added.
        AddObject(WithLoupeLens(placeholder, lens, _editorState.DefaultLoupeZoom));
        return true;
    }

    private bool CommitRuler(AnnotationPoint start, AnnotationPoint end)
    {
        // Rulers shorter than 4 units are not created.
        if (Distance(start, end) < 4)
        {
            return false;
        }

        AddObject(new RulerAnnotation(Guid.NewGuid(), start, end, _editorState.DefaultColorBgra, GetToolDefaultSize(EditorTool.Ruler, _editorState.DefaultStrokeWidth))
        {
            OpacityAlpha = _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius
        });
        return true;
    }
    /// <summary>
    /// Commits the collected freehand stroke; fewer than two points, or none, add nothing. The id
    /// from the live gesture is reused when present, or a new one is made.
    /// </summary>
    private bool CommitFreehand(bool highlighter)
    {
        if (_freehandPoints is not { Count: >= 2 })
        {
            return false;
        }

        AddObject(CreateFreehandAnnotation(_freehandPoints, highlighter, _freehandGestureId ?? Guid.NewGuid(), true));
        return true;
    }

    /// <summary>
    /// Builds a freehand annotation from the raw points. Shift collapses the stroke to a straight
    /// line; otherwise finish selects the final smoothing pass instead of the live one. For the
    /// highlighter, the size lookup gets the larger of 12 and three times the default stroke width.
    /// </summary>
    private FreehandAnnotation CreateFreehandAnnotation(IReadOnlyList<AnnotationPoint> points, bool highlighter, Guid id, bool finish = false)
    {
        double strokeWidth = highlighter
            ? GetToolDefaultSize(EditorTool.Highlight, Math.Max(12, _editorState.DefaultStrokeWidth * 3))
            : GetToolDefaultSize(EditorTool.Draw, _editorState.DefaultStrokeWidth);
        return new FreehandAnnotation(id, (ModifierKeys & Keys.Shift) == Keys.Shift
            ? FreehandStrokeSmoother.StraightLine(points)
            : finish ? FreehandStrokeSmoother.Finish(points, highlighter, strokeWidth) : SmoothFreehandPoints(points), highlighter ? GetHighlightColor() : _editorState.DefaultColorBgra, strokeWidth, highlighter)
        {
            OpacityAlpha = highlighter ? GetHighlightAlpha() : _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius,
            HandDrawn = _editorState.DefaultHandDrawn
        };
    }}
