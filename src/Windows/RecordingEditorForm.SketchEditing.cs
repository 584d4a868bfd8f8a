/*
 * Handles sketch annotations in the recording editor: editing sketch style from the side panel,
 * creating a sketch from a drag, hit-testing sketches in the preview, dragging them to move or
 * resize, and drawing the selection outline. A drag runs in three steps. TryBeginStudioSketchDrag
 * hits a sketch, opens a history gesture and snapshots the effect. UpdateStudioSketchDrag rebuilds
 * the effect from that snapshot on each mouse move. EndStudioSketchDrag applies the final point
 * and commits the gesture. Positions and sizes are fractions of the source frame, so the full
 * frame spans 0 to 1, and _sketchDefaults carries the style that the next new sketch inherits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    // With a sketch selected the panel edits that sketch, recorded as an undoable change;
    // with nothing selected it edits the style the next drawn sketch inherits.
    private void UpdateSketch(Func<SketchStyle, SketchStyle> update)
    {
        // Returns early while the panel is being filled in code (SyncSketchRows sets
        // _updatingStudioEditors), while history is being restored, or while editing is off, so
        // control changes made by code never count as user edits.
        if (_updatingStudioEditors || _restoringRecordingHistory || !_recordingEditingEnabled)
        {
            return;
        }
        var selected = SelectedSketchEffect();
        if (selected is not null)
        {
            // The new style is normalized before the comparison, so a change that normalizes back
            // to the current style is a no-op and records no history.
            var next = update(selected.Sketch).Normalize();
            if (next == selected.Sketch)
            {
                return;
            }
            // The edited style also becomes the default, so the next sketch drawn inherits it.
            _sketchDefaults = next;
            // The mutation is recorded before _state is replaced, in the same order as in
            // UpdateStudioSketchDrag.
            RecordRecordingEditMutation();
            // Rebuilds the effect list and swaps in the new style only for the effect with the
            // matching Id; every other effect is kept as it is.
            _state = _state.WithRegionEffects(_state.RegionEffects.Select(item =>
                item.Id == selected.Id ? item with { Sketch = next } : item).ToArray());
            UpdateStudioTimelineFromState();
            QueueStudioPreview();
        }
        else
        {
            // With no selection only the defaults change: no history entry, no timeline refresh
            // and no preview.
            _sketchDefaults = update(_sketchDefaults).Normalize();
        }
        // The panel is resynced in both branches so the controls show the normalized values rather
        // than the raw edit.
        SyncSketchRows();
    }

    /// <summary>
    /// In Draw mode the shape applies only to the next sketch, even if a sketch is selected;
    /// outside Draw mode it edits the selection or the defaults through UpdateSketch.
    /// </summary>
    private void ChooseSketchShape(SketchShape shape)
    {
        if (_studioToolMode == RecordingEditorToolMode.Draw)
        {
            _sketchDefaults = _sketchDefaults with { Shape = shape };
            SyncSketchRows();
            _status.Text = $"Draw: drag on the video to add a {shape.ToString().ToLowerInvariant()} that draws itself on at the playhead.";
            return;
        }
        UpdateSketch(sketch => sketch with { Shape = shape });
    }

    private void ChooseSketchColor()
    {
        // The picker starts from the selected sketch's color, or from the default color when
        // nothing is selected.
        var sketch = SelectedSketchEffect()?.Sketch ?? _sketchDefaults;
        using var dialog = new EditorColorPickerDialog(DrawingColorFromBgra(sketch.ColorBgra), _theme, "Choose sketch color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // Alpha is fixed at 255, so sketch colors are always opaque whatever the picker returns.
        var bgra = BgraFromDrawingColor(dialog.SelectedColor, 255);
        // CommitRecordingEditHistoryGesture runs before UpdateSketch records its mutation.
        CommitRecordingEditHistoryGesture();
        UpdateSketch(sketch => sketch with { ColorBgra = bgra });
    }

    private void SyncSketchRows()
    {
        // Returns until the panel is built; card is the panel that holds the color button, and its
        // width drives the layout.
        if (_regionRowLayout is null || _sketchShape is null || _sketchColor?.Parent is not Panel card)
        {
            return;
        }
        var selected = SelectedSketchEffect();
        // The sketch rows show when a sketch is selected or when Draw mode is on.
        var visible = selected is not null || _studioToolMode == RecordingEditorToolMode.Draw;
        var sketch = selected?.Sketch ?? _sketchDefaults;
        // In Draw mode the shape box shows the shape the next drag will draw, even with a
        // selection, which matches ChooseSketchShape.
        var shape = _studioToolMode == RecordingEditorToolMode.Draw ? _sketchDefaults.Shape : sketch.Shape;

        // The previous flag value is saved and restored rather than cleared, so a call made while
        // the guard is already set leaves it set. While the flag is on, any UpdateSketch reached
        // from a control change returns early.
        var wasUpdating = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            // Array.IndexOf returns -1 for a value that is not in SketchShapes, which leaves the
            // box with no selection.
            _sketchShape.SelectedIndex = Array.IndexOf(SketchShapes, shape);
            if (_sketchPen is not null)
            {
                _sketchPen.SelectedIndex = Array.IndexOf(SketchPens, sketch.Pen);
            }
            if (_sketchExit is not null)
            {
                _sketchExit.SelectedIndex = Array.IndexOf(SketchExits, sketch.Exit);
            }
            if (_sketchBoil is not null)
            {
                _sketchBoil.Checked = sketch.Boil;
            }
            if (_sketchWavy is not null)
            {
                _sketchWavy.Checked = sketch.Wavy;
            }
            if (_sketchDouble is not null)
            {
                _sketchDouble.Checked = sketch.DoublePass;
            }
            _sketchColor.Text = "Color";
            foreach (var row in _sketchRows)
            {
                if (row.Number is not null)
                {
                    // The value is rounded to the row's decimals and then clamped, because a
                    // NumericUpDown throws when Value falls outside its Minimum to Maximum range.
                    row.Number.Value = Math.Clamp((decimal)Math.Round(row.Read(sketch), row.Decimals), row.Minimum, row.Maximum);
                }
                if (row.Slider is { } slider && row.Number is { } number)
                {
                    // The slider step is (value − minimum) / increment. With minimum 0.5,
                    // increment 0.5 and value 3, the slider goes to 5, clamped to the slider's own
                    // range.
                    slider.Value = Math.Clamp((int)Math.Round((number.Value - row.Minimum) / row.Increment), slider.Minimum, slider.Maximum);
                }
                if (row.Host is not null && row.Label.StartsWith("Exit", StringComparison.Ordinal))
                {
                    // Rows whose label starts with "Exit" are disabled when the exit mode is
                    // Forever.
                    row.Host.Enabled = sketch.Exit != SketchExit.Forever;
                }
            }
        }
        finally
        {
            _updatingStudioEditors = wasUpdating;
        }

        // Variation switches only make sense for lines.
        ApplySketchRowVisibility(card, visible, shape, selected is null && _studioToolMode == RecordingEditorToolMode.Draw);
    }

    /// <summary>
    /// drawingOnly means Draw mode with nothing selected. In that case the timed-start and delete
    /// buttons are hidden and the heading reads "Draw".
    /// </summary>
    private void ApplySketchRowVisibility(Panel card, bool visible, SketchShape nextShape, bool drawingOnly)
    {
        if (_regionRowLayout is null)
        {
            return;
        }
        foreach (var control in _sketchRowControls)
        {
            _regionRowLayout.SetHidden(control, !visible);
        }
        if (_sketchRedraw is not null)
        {
            _regionRowLayout.SetHidden(_sketchRedraw, !visible);
        }
        if (_timedSelectionStart is not null)
        {
            _regionRowLayout.SetHidden(_timedSelectionStart, drawingOnly);
        }
        if (_deleteRegion is not null)
        {
            _regionRowLayout.SetHidden(_deleteRegion, drawingOnly);
        }
        if (drawingOnly && _regionCardHeading is not null)
        {
            _regionCardHeading.Text = "Draw";
        }
        // The wavy and double-pass switches show only for the Line shape.
        var line = visible && nextShape == SketchShape.Line;
        if (_sketchWavy is not null)
        {
            _regionRowLayout.SetHidden(_sketchWavy, !line);
        }
        if (_sketchDouble is not null)
        {
            _regionRowLayout.SetHidden(_sketchDouble, !line);
        }
        // The layout is re-run at the card width so the hidden rows stop taking space.
        _regionRowLayout.Apply(card.Width);
    }

    /// <summary>
    /// Builds a new annotation effect from a drag given in frame fractions. start and end are the
    /// timeline range the effect covers.
    /// </summary>
    private RecordingRegionEffect CreateSketchEffect(double startX, double startY, double endX, double endY, long start, long end)
    {
        var shape = _sketchDefaults.Shape;
        // Turns the drag into a top-left corner plus a size, whichever direction the drag went.
        var x = Math.Min(startX, endX);
        var y = Math.Min(startY, endY);
        var w = Math.Abs(endX - startX);
        var h = Math.Abs(endY - startY);
        var (minWidth, minHeight) = MinimumSketchExtent();
        // A flat line is centered on the drag and given the minimum height, then clamped to stay
        // in frame. With minHeight 0.01 and y 0.5, y becomes 0.495 and h becomes 0.01.
        if (shape == SketchShape.Line && h < minHeight)
        {
            y = Math.Clamp(y - minHeight / 2d, 0d, 1d - minHeight);
            h = minHeight;
        }
        // A dimension drag flatter than twice the minimum height gets three times the minimum
        // height, centered the same way.
        if (shape == SketchShape.Dimension && h < minHeight * 2d)
        {
            var height = minHeight * 3d;
            y = Math.Clamp(y - height / 2d, 0d, 1d - height);
            h = height;
        }
        // Arrows keep their exact drag size, even zero, because their ends sit on the corners of
        // the box. Every other shape is raised to the minimum size.
        if (shape != SketchShape.Arrow)
        {
            w = Math.Max(w, minWidth);
            h = Math.Max(h, minHeight);
        }
        // The anchor records the drag direction. A drag from bottom-right to top-left gives
        // (false, false), so BottomRight, and SketchArrowEnds then puts the arrow tail where the
        // drag started.
        var anchor = (endX >= startX, endY >= startY) switch
        {
            (true, true) => SketchAnchor.TopLeft,
            (false, true) => SketchAnchor.TopRight,
            (true, false) => SketchAnchor.BottomLeft,
            _ => SketchAnchor.BottomRight
        };
        // Each sketch gets a fresh random seed. The new style is stored as the default, so later
        // sketches keep its anchor and settings until the next creation replaces the seed again.
        var sketch = _sketchDefaults with { Anchor = anchor, Seed = Random.Shared.Next() };
        _sketchDefaults = sketch;
        // The last clamps keep the box inside the frame. With x 0.98 and w 0.05, the width becomes
        // 0.02.
        return new RecordingRegionEffect(Guid.NewGuid(), start, end, x, Math.Min(y, 1d - h), Math.Min(w, 1d - x), h, RecordingRegionEffectKind.Annotation)
        {
            Sketch = sketch
        };
    }

    // Smallest sketch size: twice the stroke thickness scaled to the source height, at least 8 pixels.
    private (double Width, double Height) MinimumSketchExtent()
    {
        // With thickness 6 on a 1080-pixel-high source this gives 12 px; on a 720-pixel source it
        // gives 8 px, which is also the floor. The Max(1, …) terms keep a zero-sized source from
        // dividing by zero.
        var pixels = Math.Max(8d, _sketchDefaults.Thickness * 2d * Math.Max(1, _source.Height) / 1080d);
        return (pixels / Math.Max(1, _source.Width), pixels / Math.Max(1, _source.Height));
    }

    /// <summary>
    /// On the 3D stage the whole rectangle is mapped in one call. Otherwise two opposite corners
    /// are mapped and the rectangle is built from them, and the method fails if either corner
    /// cannot be mapped.
    /// </summary>
    private bool TryGetStudioSketchPreviewBounds(RecordingRegionEffect effect, out RectangleF bounds)
    {
        if (_state.Uses3DStage)
        {
            return TryMapSourceNormalizedRectToPreview(effect.X, effect.Y, effect.Width, effect.Height, out bounds);
        }
        bounds = RectangleF.Empty;
        if (!TryMapSourceNormalizedPointToPreview(effect.X, effect.Y, out var first)
            || !TryMapSourceNormalizedPointToPreview(effect.X + effect.Width, effect.Y + effect.Height, out var second))
        {
            return false;
        }
        bounds = RectangleF.FromLTRB(first.X, first.Y, second.X, second.Y);
        return true;
    }

    /// <summary>
    /// The anchor names the corner that holds the tail, and the tip sits at the opposite corner.
    /// TopLeft and any other value put the tail at the top-left.
    /// </summary>
    private static (PointF Tail, PointF Tip) SketchArrowEnds(RectangleF bounds, SketchAnchor anchor) => anchor switch
    {
        SketchAnchor.TopRight => (new PointF(bounds.Right, bounds.Top), new PointF(bounds.Left, bounds.Bottom)),
        SketchAnchor.BottomLeft => (new PointF(bounds.Left, bounds.Bottom), new PointF(bounds.Right, bounds.Top)),
        SketchAnchor.BottomRight => (new PointF(bounds.Right, bounds.Bottom), new PointF(bounds.Left, bounds.Top)),
        _ => (new PointF(bounds.Left, bounds.Top), new PointF(bounds.Right, bounds.Bottom))
    };

    /// <summary>
    /// Arrows get two end handles on their diagonal and every other effect gets four corner
    /// handles. None of them is a Move handle: moving comes from a hit on the ink.
    /// </summary>
    private static IEnumerable<(StudioSketchHandle Handle, PointF Point)> SketchHandles(
        RecordingRegionEffect effect, RectangleF bounds)
    {
        var sketch = effect.Sketch;
        if (sketch?.Shape == SketchShape.Arrow)
        {
            var (tail, tip) = SketchArrowEnds(bounds, sketch.Anchor);
            yield return (StudioSketchHandle.ArrowTail, tail);
            yield return (StudioSketchHandle.ArrowTip, tip);
            yield break;
        }
        yield return (StudioSketchHandle.TopLeft, new PointF(bounds.Left, bounds.Top));
        yield return (StudioSketchHandle.TopRight, new PointF(bounds.Right, bounds.Top));
        yield return (StudioSketchHandle.BottomLeft, new PointF(bounds.Left, bounds.Bottom));
        yield return (StudioSketchHandle.BottomRight, new PointF(bounds.Right, bounds.Bottom));
    }

    /// <summary>
    /// Works in two passes. First come the handles of the selected effect, each with an 8 px square
    /// tolerance, so a handle wins over any sketch that overlaps it. Then every visible effect is
    /// tried from last to first in the list: sketches must be hit on their ink, other effects
    /// anywhere inside their bounds, and a hit there means Move.
    /// </summary>
    private bool TryHitStudioSketchAtPreviewPoint(Point point, out RecordingRegionEffect effect, out StudioSketchHandle handle)
    {
        // The out values are only meaningful when the method returns true.
        effect = null!;
        handle = StudioSketchHandle.None;
        if (!TryCurrentStudioSourceTimestamp(out var sourceTime))
        {
            return false;
        }
        var selected = SelectedPreviewRegionEffect();
        if (selected is not null && selected.IsVisibleAt(sourceTime) && TryGetStudioSketchPreviewBounds(selected, out var selectedBounds))
        {
            foreach (var (candidate, center) in SketchHandles(selected, selectedBounds))
            {
                if (Math.Abs(point.X - center.X) <= 8f && Math.Abs(point.Y - center.Y) <= 8f)
                {
                    effect = selected;
                    handle = candidate;
                    return true;
                }
            }
        }
        foreach (var candidate in _state.RegionEffects.Reverse())
        {
            if (!candidate.IsVisibleAt(sourceTime) || !TryGetStudioSketchPreviewBounds(candidate, out var bounds))
            {
                continue;
            }
            var sketch = candidate.Sketch;
            if (sketch is null ? !bounds.Contains(point) : !SketchInkHit(sketch, bounds, point))
            {
                continue;
            }
            effect = candidate;
            handle = StudioSketchHandle.Move;
            return true;
        }
        return false;
    }

    // Arrow ink is its line; rectangles, ellipses and freeform scribbles hit only near
    // their stroke, so an enclosed empty space falls through to whatever sketch sits
    // beneath instead of swallowing the drag.
    private static bool SketchInkHit(SketchStyle sketch, RectangleF bounds, PointF point)
    {
        // Every shape uses the same 12 px tolerance in preview pixels.
        switch (sketch.Shape)
        {
            case SketchShape.Arrow:
                var (tail, tip) = SketchArrowEnds(bounds, sketch.Anchor);
                return DistanceToSegment(point, tail, tip) <= 12f;
            case SketchShape.Line:
            case SketchShape.Line3D:
            case SketchShape.Omnipresence:
            case SketchShape.Dimension:
                // For line-like shapes the bounds are grown by 12 px on each side, so a nearly
                // flat box still gives a band that can be grabbed.
                var strip = RectangleF.Inflate(bounds, 12f, 12f);
                return strip.Contains(point);
            case SketchShape.Draw:
                // Path is a flat array of x,y pairs given as fractions of the bounds. With path
                // [0,0, 1,1] and bounds 100×50 at (10,20), the one segment runs from (10,20) to
                // (110,70). A path with fewer than two points falls back to the grown bounds.
                var path = sketch.Path;
                if (path is null || sketch.PathPointCount < 2)
                {
                    var loose = RectangleF.Inflate(bounds, 12f, 12f);
                    return loose.Contains(point);
                }
                for (var index = 1; index < sketch.PathPointCount; index++)
                {
                    var segmentStart = new PointF(
                        (float)(bounds.Left + path[(index - 1) * 2] * bounds.Width),
                        (float)(bounds.Top + path[(index - 1) * 2 + 1] * bounds.Height));
                    var segmentEnd = new PointF(
                        (float)(bounds.Left + path[index * 2] * bounds.Width),
                        (float)(bounds.Top + path[index * 2 + 1] * bounds.Height));
                    if (DistanceToSegment(point, segmentStart, segmentEnd) <= 12f)
                    {
                        return true;
                    }
                }
                return false;
            case SketchShape.Rectangle:
                var outer = RectangleF.Inflate(bounds, 12f, 12f);
                if (!outer.Contains(point))
                {
                    return false;
                }
                // Rectangles hit only in a ring: inside the grown rectangle but outside the shrunk
                // one.
                var inner = RectangleF.Inflate(bounds, -12f, -12f);
                return !inner.Contains(point);
            // Ellipses and any other shape compare the point's distance from the center with the
            // ellipse radius in the same direction, r = rx·ry / √((ry·ux)² + (rx·uy)²). With rx
            // 100 and ry 50, a point 95 px straight right gives r = 100, and |95 − 100| = 5 is a
            // hit.
            default:
                var rx = Math.Max(1f, bounds.Width / 2f);
                var ry = Math.Max(1f, bounds.Height / 2f);
                var dx = point.X - (bounds.Left + rx);
                var dy = point.Y - (bounds.Top + ry);
                var length = MathF.Sqrt(dx * dx + dy * dy);
                // At the center the direction is undefined, so the point counts as a hit only when
                // the ellipse is thin enough (a radius of 12 px or less) that its stroke reaches
                // the center.
                if (length < 1e-3f)
                {
                    return rx <= 12f || ry <= 12f;
                }
                var unitX = dx / length;
                var unitY = dy / length;
                var ellipseRadius = rx * ry / MathF.Sqrt(ry * unitX * ry * unitX + rx * unitY * rx * unitY);
                return Math.Abs(length - ellipseRadius) <= 12f;
        }
    }

    /// <summary>
    /// Projects p onto the segment and clamps the result t to [0, 1], so the nearest point is never
    /// past an end. A zero-length segment measures to a. For a(0,0), b(10,0) and p(15,3), t = 1.5
    /// is clamped to 1, giving √(25 + 9) ≈ 5.83.
    /// </summary>
    private static float DistanceToSegment(PointF p, PointF a, PointF b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        var t = lengthSquared <= 0f ? 0f : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0f, 1f);
        var ex = a.X + dx * t - p.X;
        var ey = a.Y + dy * t - p.Y;
        return MathF.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Starting a drag needs both a hit and a mappable point. It selects the effect, clears the
    /// zoom-keyframe and clip selections, and opens a history gesture. Mouse capture keeps move
    /// events coming when the pointer leaves the preview.
    /// </summary>
    private bool TryBeginStudioSketchDrag(Point location)
    {
        if (!TryHitStudioSketchAtPreviewPoint(location, out var effect, out var handle)
            || !TryMapPreviewPointToSourceNormalized(location, clampToContent: true, out var x, out var y))
        {
            return false;
        }
        _selectedRegionEffectId = effect.Id;
        _selectedZoomKeyframeId = null;
        _selectedVideoClipId = null;
        if (_studioTimeline is not null)
        {
            _studioTimeline.Selection = _studioSelection;
        }
        RefreshStudioRegionSummary();
        ShowStudioSelectionInspector();
        BeginRecordingEditHistoryGesture();
        _draggingSketchId = effect.Id;
        _sketchDragHandle = handle;
        // The origin and start point stay fixed for the whole drag; each move rebuilds from the
        // origin plus the total offset, so error does not build up over many moves.
        _sketchDragOrigin = effect;
        _sketchDragStartNormalized = new PointF((float)x, (float)y);
        _preview.Capture = true;
        _preview.Cursor = SketchCursor(handle);
        _preview.Invalidate();
        return true;
    }

    private Cursor SketchCursor(StudioSketchHandle handle) => handle switch
    {
        StudioSketchHandle.TopLeft or StudioSketchHandle.BottomRight => Cursors.SizeNWSE,
        StudioSketchHandle.TopRight or StudioSketchHandle.BottomLeft => Cursors.SizeNESW,
        StudioSketchHandle.ArrowTail or StudioSketchHandle.ArrowTip => CrosshairCursor.For(_preview),
        _ => Cursors.SizeAll
    };

    /// <summary>
    /// The cursor is left alone during a drag. In Select mode, with no hit, the current cursor is
    /// kept.
    /// </summary>
    private void UpdateStudioSketchPreviewCursor(Point location)
    {
        if (_draggingSketchId is not null)
        {
            return;
        }
        if (TryHitStudioSketchAtPreviewPoint(location, out _, out var handle))
        {
            _preview.Cursor = SketchCursor(handle);
        }
        else if (_studioToolMode != RecordingEditorToolMode.Select)
        {
            _preview.Cursor = CrosshairCursor.For(_preview);
        }
    }

    /// <summary>
    /// Move clamps the box into the frame and keeps its size. Corner handles set their corner
    /// directly and may cross the opposite edge; the Min/Abs step below flips that back. With left
    /// at 0.7 and right at 0.6, the result is X 0.6 and width 0.1.
    /// </summary>
    private void UpdateStudioSketchDrag(Point location)
    {
        if (_draggingSketchId is not { } draggedId
            || _sketchDragOrigin is not { } origin
            || !TryMapPreviewPointToSourceNormalized(location, clampToContent: true, out var x, out var y))
        {
            return;
        }
        var dx = x - _sketchDragStartNormalized.X;
        var dy = y - _sketchDragStartNormalized.Y;
        var left = origin.X;
        var top = origin.Y;
        var right = origin.X + origin.Width;
        var bottom = origin.Y + origin.Height;
        var sketch = origin.Sketch;
        switch (_sketchDragHandle)
        {
            case StudioSketchHandle.Move:
                left = Math.Clamp(origin.X + dx, 0d, 1d - origin.Width);
                top = Math.Clamp(origin.Y + dy, 0d, 1d - origin.Height);
                right = left + origin.Width;
                bottom = top + origin.Height;
                break;
            case StudioSketchHandle.TopLeft:
                left = x;
                top = y;
                break;
            case StudioSketchHandle.TopRight:
                right = x;
                top = y;
                break;
            case StudioSketchHandle.BottomLeft:
                left = x;
                bottom = y;
                break;
            case StudioSketchHandle.BottomRight:
                right = x;
                bottom = y;
                break;
            // Arrow ends are rebuilt from the origin's anchor, the dragged end is replaced, the
            // box is taken from the two ends, and the anchor is derived again with the same table
            // as CreateSketchEffect, so the tail stays the tail.
            case StudioSketchHandle.ArrowTail:
            case StudioSketchHandle.ArrowTip:
                var (tail, tip) = SketchArrowEnds(
                    new RectangleF((float)origin.X, (float)origin.Y, (float)origin.Width, (float)origin.Height),
                    sketch.Anchor);
                if (_sketchDragHandle == StudioSketchHandle.ArrowTail)
                {
                    tail = new PointF((float)x, (float)y);
                }
                else
                {
                    tip = new PointF((float)x, (float)y);
                }
                left = Math.Min(tail.X, tip.X);
                right = Math.Max(tail.X, tip.X);
                top = Math.Min(tail.Y, tip.Y);
                bottom = Math.Max(tail.Y, tip.Y);
                sketch = sketch with
                {
                    Anchor = (tip.X >= tail.X, tip.Y >= tail.Y) switch
                    {
                        (true, true) => SketchAnchor.TopLeft,
                        (false, true) => SketchAnchor.TopRight,
                        (true, false) => SketchAnchor.BottomLeft,
                        _ => SketchAnchor.BottomRight
                    }
                };
                break;
        }
        var normalizedX = Math.Min(left, right);
        var normalizedY = Math.Min(top, bottom);
        var width = Math.Abs(right - left);
        var height = Math.Abs(bottom - top);
        // Arrows may shrink to zero, while other effects keep the minimum size.
        if (sketch?.Shape != SketchShape.Arrow)
        {
            var (minWidth, minHeight) = MinimumSketchExtent();
            width = Math.Max(width, minWidth);
            height = Math.Max(height, minHeight);
        }
        // The live effect is looked up by Id; if it is no longer present, the move changes
        // nothing.
        var current = _state.RegionEffects.FirstOrDefault(item => item.Id == draggedId);
        if (current is null)
        {
            return;
        }
        // Normalizes against the source duration, with a floor of 1 for a zero-length source. An
        // unchanged result returns before any mutation, so a mouse move that changes nothing adds
        // no history.
        var next = (current with
        {
            X = normalizedX,
            Y = normalizedY,
            Width = width,
            Height = height,
            Sketch = sketch
        }).Normalize(Math.Max(1L, _source.Duration100Nanoseconds));
        if (next == current)
        {
            return;
        }
        RecordRecordingEditMutation();
        _state = _state.WithRegionEffects(_state.RegionEffects.Select(item => item.Id == draggedId ? next : item).ToArray());
        QueueStudioPreview();
        _preview.Invalidate();
    }

    /// <summary>
    /// Only a left-button release ends the drag. It applies the release point, clears the drag
    /// state and capture, commits the gesture, and reports the final box in the status bar in
    /// percent format with no decimals.
    /// </summary>
    private bool EndStudioSketchDrag(MouseEventArgs eventArgs)
    {
        if (eventArgs.Button != MouseButtons.Left || _draggingSketchId is not { } draggedId)
        {
            return false;
        }
        UpdateStudioSketchDrag(eventArgs.Location);
        _draggingSketchId = null;
        _sketchDragOrigin = null;
        _preview.Capture = false;
        CommitRecordingEditHistoryGesture();
        UpdateStudioTimelineFromState();
        _preview.Invalidate();
        var dragged = _state.RegionEffects.FirstOrDefault(item => item.Id == draggedId);
        if (dragged?.Sketch is { } moved)
        {
            _status.Text = $"{moved.Shape} • X {dragged.X:P0} • Y {dragged.Y:P0} • {dragged.Width:P0} × {dragged.Height:P0}.";
        }
        else if (_state.RegionEffects.FirstOrDefault(item => item.Id == draggedId) is { } picture)
        {
            _status.Text = $"{picture.Kind} • X {picture.X:P0} • Y {picture.Y:P0} • {picture.Width:P0} × {picture.Height:P0}.";
        }
        // The cursor is evaluated again now that the drag flag is clear.
        UpdateStudioSketchPreviewCursor(eventArgs.Location);
        return true;
    }

    /// <summary>
    /// Draws a dashed accent outline, or a single line for arrows, plus a 10 px accent dot at each
    /// handle, all from the same points that hit-testing uses.
    /// </summary>
    private void DrawSelectedStudioSketchInteraction(Graphics graphics)
    {
        var selected = SelectedPreviewRegionEffect();
        if (selected is null || !TryCurrentStudioSourceTimestamp(out var sourceTime)
            || !selected.IsVisibleAt(sourceTime) || !TryGetStudioSketchPreviewBounds(selected, out var bounds))
        {
            return;
        }
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var accent = new Pen(Color.FromArgb(170, _theme.Accent), 1f)
        {
            DashStyle = DashStyle.Dash
        };
        if (selected.Sketch is { Shape: SketchShape.Arrow } arrow)
        {
            var (tail, tip) = SketchArrowEnds(bounds, arrow.Anchor);
            graphics.DrawLine(accent, tail, tip);
        }
        else
        {
            graphics.DrawRectangle(accent, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }
        using var handleFill = new SolidBrush(_theme.Accent);
        using var handleRim = new Pen(Color.White, 1f);
        foreach (var (_, center) in SketchHandles(selected, bounds))
        {
            var rect = new RectangleF(center.X - 5f, center.Y - 5f, 10f, 10f);
            graphics.FillEllipse(handleFill, rect);
            graphics.DrawEllipse(handleRim, rect);
        }
    }
}
