/*
 * Supports the annotation editor form: deleting the selected objects, taking undo snapshots,
 * ending or cancelling a mouse gesture, setting the tool hint text, and small geometry and
 * per-type property helpers. Document edits swap in a new record through `with` copies. A snapshot
 * is taken before an edit and handed to RecordUndo afterwards. The distance helpers measure how
 * far a point lies from a segment or from an arrow's cubic curve. The property getters and setters
 * switch on the annotation subtype; a type with no matching arm gets a fallback value or comes
 * back unchanged.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Removes every object for which IsSelected is true, so it can delete more than the single
    /// SelectedId. A null SelectedId is taken to mean nothing is selected, and the method returns
    /// before any snapshot is taken.
    /// </summary>
    private void DeleteSelected()
    {
        var selectedId = _editorState.SelectedId;

        if (selectedId is null)
        {
            return;
        }

        // The snapshot is taken before filtering so that Undo restores the objects being removed.
        var before = Snapshot();

        var remaining = _document.Objects
            .Where(annotation => !_editorState.IsSelected(annotation.Id))
            .ToArray();

        // If no object matched the selection, the method leaves without pushing an undo entry or
        // announcing anything.
        if (remaining.Length == _document.Objects.Count)
        {
            return;
        }

        // For example, 5 objects with 3 remaining gives 2, which is announced as "2 objects
        // deleted"; exactly 1 gives "Object deleted".
        var removedCount = _document.Objects.Count - remaining.Length;

        _document = _document with { Objects = remaining };
        // With the deleted objects gone, selection falls back to the base image rather than
        // pointing at a removed id.
        _editorState.SelectedId = null;
        _editorState.BaseImageSelected = true;
        SyncInspector();
        // RecordUndo runs after the document is replaced, so the undo stack holds the state from
        // before the delete.
        RecordUndo(before);
        AnnounceToScreenReader(removedCount == 1
            ? "Object deleted"
            : $"{removedCount} objects deleted");
        RefreshLayersPanel(true);
        QueuePreviewRender(commit: true);
    }

    /// <summary>
    /// Stores the current crop, object list and canvas style. Edits in this file assign a new
    /// Objects array through `with` rather than altering the old one, which keeps the list held by
    /// an earlier snapshot as it was.
    /// </summary>
    private EditorSnapshot Snapshot()
    {
        return new EditorSnapshot(_document.CropBounds, _document.Objects, GetCanvasStyle());
    }

    /// <summary>
    /// Callers that have already run SyncPasteExpansion pass true to skip a second call.
    /// </summary>
    private void RecordUndo(EditorSnapshot before, bool pasteExpansionSynchronized = false)
    {
        if (!pasteExpansionSynchronized)
        {
            SyncPasteExpansion();
        }

        _editorState.Undo.Push(before);
        // A new edit starts a fresh history branch, so any redo states from before it are
        // discarded.
        _editorState.Redo.Clear();
        RefreshHeaderHistoryState();
        RefreshHeaderDocumentState();
    }

    /// <summary>
    /// Resets every piece of gesture state to idle without touching the document.
    /// CancelActiveGesture relies on this after any rollback it performs.
    /// </summary>
    private void ClearGesture()
    {
        _tilt3DPlaneOverride = null;
        _devicePlaneOverride = null;
        EndDeviceGesturePreview();
        _tilt3DGestureRenderDirty = false;
        EndTilt3DGesture();
        // Releases the mouse capture taken for the drag so the canvas stops receiving moves after
        // the gesture ends.
        _canvas.Capture = false;
        _gestureStart = null;
        _gestureCurrent = null;
        _gestureBefore = null;
        _freehandPoints = null;
        _freehandGestureId = null;
        _freehandPreviewAnnotation = null;
        _arrowPreviewAnnotation = null;
        _gestureKind = GestureKind.None;
        _arrowHandle = ArrowHandle.None;
        // Each guide's area is invalidated before the list is cleared; clearing first would lose
        // the areas that need repainting.
        foreach (var guide in _snapGuides)
        {
            InvalidateSnapGuide(guide);
        }

        _snapGuides.Clear();
        // The flag is consumed here, so the deferred inspector sync is queued at most once per
        // gesture.
        if (_inspectorSyncAfterGesture)
        {
            _inspectorSyncAfterGesture = false;
            QueueInspectorSyncAfterPaint();
        }
    }

    private void CancelActiveGesture()
    {
        // Escape during an annotation drag: put the document back exactly as it was
        // when the drag began, drop the live preview, and release the mouse,
        // so a slipped drag can be cancelled without an Undo.
        if (_editorState.Tool is EditorTool.Select or EditorTool.Text &&
            _gestureKind is GestureKind.Create or GestureKind.Move &&
            _gestureBefore is { } before)
        {
            // Restores crop, objects and canvas style together from the snapshot captured when the
            // drag began.
            _document = _document with
            {
                CropBounds = before.CropBounds,
                Objects = before.Objects,
                CanvasStyle = before.CanvasStyle
            };
            CancelLivePreviewGesture();
            _canvas.Invalidate();
            // commit is false because the document has returned to a state that was already
            // committed.
            QueuePreviewRender(commit: false);
        }
        else if (_livePreviewGestureActive)
        {
            CancelLivePreviewGesture();
        }

        // Runs on every path, including when no gesture was active, so Escape always leaves the
        // canvas idle.
        ClearGesture();
    }

    /// <summary>
    /// An explicit message overrides the tool's hint and is spoken only when announce is true. With
    /// a null message, the hint for the current tool is shown and nothing is announced.
    /// </summary>
    private void UpdateToolStatus(string? message = null, bool announce = true)
    {
        if (announce && message is not null)
        {
            AnnounceToScreenReader(message);
        }

        // The stored redaction message survives only while that same message is the one being
        // shown; any other text, including null, clears it.
        if (message != _redactionStatusMessage)
        {
            _redactionStatusMessage = null;
        }

        // A tool without an arm gets an empty hint.
        _editorState.StatusText = message ?? _editorState.Tool switch
        {
            EditorTool.Select =>
                "Select: click an object to move it; drag the handle to resize. Shift/Ctrl+click adds or removes objects; drag empty space to box-select. Delete removes the selection.",
            EditorTool.RedactArea =>
                "Redact area: drag a rectangle to cover its recognized text lines locally.",
            EditorTool.Crop =>
                "Crop: drag a new crop inside the current canvas. The original pixels remain stored in the project.",
            EditorTool.Rectangle =>
                "Rectangle: drag to create an editable vector rectangle.",
            EditorTool.FilledRectangle =>
                "Filled rectangle: drag to create an editable filled rectangle.",
            EditorTool.Ellipse =>
                "Circle: drag an ellipse. Hold dimensions equal visually if you want a perfect circle.",
            EditorTool.Line =>
                "Line: drag start → end to create an editable vector line.",
            EditorTool.Arrow =>
                "Arrow: drag start → end. Select it afterward to drag either endpoint or the two curve control points.",
            EditorTool.Text =>
                "Text: click empty space to add text. Drag a text to move it, drag its corner to resize it, double-click it to edit.",
            EditorTool.Privacy =>
                "Blur / Censor: drag a region; choose frosted-glass Pretty blur, Pixelate, or Secure in Visuals.",
            EditorTool.Highlight =>
                "Highlight: draw a freehand translucent emphasis stroke; color, opacity, and thickness come from Visuals.",
            EditorTool.Counter =>
                "Counter: click to place the next auto-incrementing numbered marker.",
            EditorTool.Cursor =>
                "Cursor: click to place a mouse pointer with its tip on the spot; pick its shape and size in Visuals.",
            EditorTool.Draw =>
                "Draw: drag to create an editable freehand stroke.",
            EditorTool.HighlightText =>
                "Highlight text: drag a rectangular highlight over text or UI content.",
            EditorTool.Spotlight =>
                "Spotlight: drag the region to keep bright; GaldaVio dims everything outside it.",
            EditorTool.Loupe =>
                "Aero Bubble: drag or click to drop a glass bubble that magnifies what is under it; pick its shape, zoom and chromatic aberration in Visuals.",
            EditorTool.Ruler =>
                "Ruler: drag between two points to show their physical image-pixel distance.",
            _ => string.Empty
        };

        // The workspace notice always mirrors the tool hint.
        if (_workspaceHint is not null)
        {
            _workspaceHint.Text = _editorState.StatusText;
        }
    }

    /// <summary>
    /// For example, 0 gives "no objects yet", 1 gives "1 object" and 3 gives "3 objects".
    /// </summary>
    private static string DescribeObjectCount(int count)
    {
        return count switch
        {
            0 => "no objects yet",
            1 => "1 object",
            _ => $"{count} objects"
        };
    }

    /// <summary>
    /// Width and height are end minus start, so they go negative when the drag runs up or left. For
    /// example, start (10,20) and end (4,5) give width -6 and height -15 before Normalize.
    /// </summary>
    private static AnnotationRect RectFromPoints(AnnotationPoint start, AnnotationPoint end)
    {
        return new AnnotationRect(
            start.X,
            start.Y,
            end.X - start.X,
            end.Y - start.Y).Normalize();
    }

    /// <summary>
    /// Takes the larger left and top and the smaller right and bottom. If the inputs do not
    /// overlap, Right ends below Left or Bottom above Top; nothing here clamps that.
    /// </summary>
    private static ImagePixelRect Intersect(ImagePixelRect first, ImagePixelRect second)
    {
        return new ImagePixelRect(
            Math.Max(first.Left, second.Left),
            Math.Max(first.Top, second.Top),
            Math.Min(first.Right, second.Right),
            Math.Min(first.Bottom, second.Bottom));
    }

    private static double Distance(AnnotationPoint first, AnnotationPoint second)
    {
        var dx = first.X - second.X;
        var dy = first.Y - second.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the projection to the segment's ends. For
    /// example, start (0,0), end (10,0) and point (15,3) give amount 150/100 = 1.5, which clamps to
    /// 1. That projects to (10,0), a distance of about 5.83.
    /// </summary>
    private static double DistanceToSegment(AnnotationPoint point, AnnotationPoint start, AnnotationPoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;

        // A segment of near-zero length would divide by about zero below, so it is treated as the
        // single point start.
        if (lengthSquared < 0.0001)
        {
            return Distance(point, start);
        }

        var amount = Math.Clamp(
            ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared,
            0,
            1);
        var projected = new AnnotationPoint(
            start.X + amount * dx,
            start.Y + amount * dy);

        return Distance(point, projected);
    }

    /// <summary>
    /// Approximates the arrow's curve with 40 straight chords and keeps the smallest distance to
    /// any of them. The result is therefore only as close to the true curve as 40 samples allow.
    /// </summary>
    private static double DistanceToBezier(AnnotationPoint point, ArrowAnnotation arrow)
    {
        var control1 = arrow.ResolveControl1();
        var control2 = arrow.ResolveControl2();
        var previous = arrow.Start;
        var nearest = double.MaxValue;

        // Starting at step 1 makes the first chord run from arrow.Start to the point at t = 1/40.
        // Step 40 ends exactly on arrow.End.
        for (var step = 1; step <= 40; step++)
        {
            var current = CubicPoint(arrow.Start, control1, control2, arrow.End, step / 40d);
            nearest = Math.Min(nearest, DistanceToSegment(point, previous, current));
            previous = current;
        }

        return nearest;
    }

    /// <summary>
    /// Evaluates the cubic Bezier in Bernstein form: amount 0 returns start and amount 1 returns
    /// end. At 0.5 the four weights are 0.125, 0.375, 0.375 and 0.125.
    /// </summary>
    private static AnnotationPoint CubicPoint(
        AnnotationPoint start,
        AnnotationPoint control1,
        AnnotationPoint control2,
        AnnotationPoint end,
        double amount)
    {
        var inverse = 1 - amount;
        var inverseSquared = inverse * inverse;
        var amountSquared = amount * amount;

        return new AnnotationPoint(
            inverseSquared * inverse * start.X +
            3 * inverseSquared * amount * control1.X +
            3 * inverse * amountSquared * control2.X +
            amountSquared * amount * end.X,
            inverseSquared * inverse * start.Y +
            3 * inverseSquared * amount * control1.Y +
            3 * inverse * amountSquared * control2.Y +
            amountSquared * amount * end.Y);
    }

    /// <summary>
    /// amount is not clamped, so values outside 0..1 extrapolate past the ends. For example, 0.25
    /// between (0,0) and (8,4) gives (2,1).
    /// </summary>
    private static AnnotationPoint Lerp(
        AnnotationPoint start,
        AnnotationPoint end,
        double amount)
    {
        return new AnnotationPoint(
            start.X + (end.X - start.X) * amount,
            start.Y + (end.Y - start.Y) * amount);
    }

    /// <summary>
    /// Picks the field treated as a type's main color. Privacy, cursor and any other unlisted type
    /// get the fixed fallback.
    /// </summary>
    private static uint GetPrimaryColor(AnnotationObject annotation)
    {
        return annotation switch
        {
            RectangleAnnotation rectangle => rectangle.StrokeBgra,
            EllipseAnnotation ellipse => ellipse.StrokeBgra,
            LineAnnotation line => line.StrokeBgra,
            ArrowAnnotation arrow => arrow.StrokeBgra,
            TextAnnotation text => text.ForegroundBgra,
            FreehandAnnotation freehand => freehand.StrokeBgra,
            HighlightAnnotation highlight => highlight.FillBgra,
            CounterAnnotation counter => counter.FillBgra,
            SpotlightAnnotation spotlight => spotlight.DimBgra,
            LoupeAnnotation loupe => loupe.BorderBgra,
            RulerAnnotation ruler => ruler.StrokeBgra,
            ImageLayerAnnotation imageLayer => imageLayer.BorderBgra,
            _ => 0xFFFF5038
        };
    }

    /// <summary>
    /// With nothing selected, the editor's default color is reported instead.
    /// </summary>
    private uint GetVisualColor()
    {
        var selected = GetSelected();
        return selected is null ? _editorState.DefaultColorBgra : GetPrimaryColor(selected);
    }

    /// <summary>
    /// Types without a stroke or border width, such as text, highlight, privacy, spotlight and
    /// cursor, return null. An image layer reports at least 1 even when its border width is
    /// smaller.
    /// </summary>
    private static double? GetStrokeWidth(AnnotationObject annotation)
    {
        return annotation switch
        {
            RectangleAnnotation rectangle => rectangle.StrokeWidth,
            EllipseAnnotation ellipse => ellipse.StrokeWidth,
            LineAnnotation line => line.StrokeWidth,
            ArrowAnnotation arrow => arrow.StrokeWidth,
            FreehandAnnotation freehand => freehand.StrokeWidth,
            CounterAnnotation counter => counter.StrokeWidth,
            LoupeAnnotation loupe => loupe.BorderWidth,
            RulerAnnotation ruler => ruler.StrokeWidth,
            ImageLayerAnnotation imageLayer => Math.Max(1, imageLayer.BorderWidth),
            _ => null
        };
    }

    /// <summary>
    /// Writes the same field GetPrimaryColor reads, so a set followed by a get round-trips. Filled
    /// rectangles and ellipses also take the color as their fill. Counters have their text color
    /// derived from the new fill so the number stays readable. Unlisted types come back unchanged.
    /// </summary>
    private static AnnotationObject SetPrimaryColor(AnnotationObject annotation, uint color)
    {
        return annotation switch
        {
            RectangleAnnotation rectangle => rectangle with
            {
                StrokeBgra = color,
                FillBgra = rectangle.Filled ? color : rectangle.FillBgra
            },
            EllipseAnnotation ellipse => ellipse with
            {
                StrokeBgra = color,
                FillBgra = ellipse.Filled ? color : ellipse.FillBgra
            },
            LineAnnotation line => line with { StrokeBgra = color },
            ArrowAnnotation arrow => arrow with { StrokeBgra = color },
            TextAnnotation text => text with { ForegroundBgra = color },
            FreehandAnnotation freehand => freehand with { StrokeBgra = color },
            HighlightAnnotation highlight => highlight with { FillBgra = color },
            CounterAnnotation counter => counter with
            {
                FillBgra = color,
                TextBgra = GetContrastTextBgra(color)
            },
            SpotlightAnnotation spotlight => spotlight with { DimBgra = color },
            LoupeAnnotation loupe => loupe with { BorderBgra = color },
            RulerAnnotation ruler => ruler with { StrokeBgra = color },
            ImageLayerAnnotation imageLayer => imageLayer with { BorderBgra = color },
            _ => annotation
        };
    }

    /// <summary>
    /// Unlike the color setters, this includes cursors. Privacy and unlisted types come back
    /// unchanged.
    /// </summary>
    private static AnnotationObject SetOpacity(AnnotationObject annotation, byte alpha)
    {
        return annotation switch
        {
            RectangleAnnotation rectangle => rectangle with { OpacityAlpha = alpha },
            EllipseAnnotation ellipse => ellipse with { OpacityAlpha = alpha },
            LineAnnotation line => line with { OpacityAlpha = alpha },
            ArrowAnnotation arrow => arrow with { OpacityAlpha = alpha },
            TextAnnotation text => text with { OpacityAlpha = alpha },
            FreehandAnnotation freehand => freehand with { OpacityAlpha = alpha },
            HighlightAnnotation highlight => highlight with { OpacityAlpha = alpha },
            CounterAnnotation counter => counter with { OpacityAlpha = alpha },
            CursorAnnotation cursor => cursor with { OpacityAlpha = alpha },
            SpotlightAnnotation spotlight => spotlight with { OpacityAlpha = alpha },
            LoupeAnnotation loupe => loupe with { OpacityAlpha = alpha },
            RulerAnnotation ruler => ruler with { OpacityAlpha = alpha },
            ImageLayerAnnotation imageLayer => imageLayer with { OpacityAlpha = alpha },
            _ => annotation
        };
    }

    private static AnnotationObject SetFeather(AnnotationObject annotation, double radius)
    {
        // For example, 300 becomes 256 and -5 becomes 0 before any type is matched.
        radius = Math.Clamp(radius, 0, 256);

        // The first matching arm wins, so the opaque-cover privacy arm must stay ahead of the
        // general privacy arm. That arm returns the cover with its feather untouched.
        return annotation switch
        {
            RectangleAnnotation rectangle => rectangle with { FeatherRadius = radius },
            EllipseAnnotation ellipse => ellipse with { FeatherRadius = radius },
            LineAnnotation line => line with { FeatherRadius = radius },
            ArrowAnnotation arrow => arrow with { FeatherRadius = radius },
            TextAnnotation text => text with { FeatherRadius = radius },
            FreehandAnnotation freehand => freehand with { FeatherRadius = radius },
            HighlightAnnotation highlight => highlight with { FeatherRadius = radius },
            CounterAnnotation counter => counter with { FeatherRadius = radius },
            PrivacyAnnotation { IsOpaqueCover: true } privacy => privacy,
            PrivacyAnnotation privacy => privacy with { FeatherRadius = radius },
            SpotlightAnnotation spotlight => spotlight with { FeatherRadius = radius },
            LoupeAnnotation loupe => loupe with { FeatherRadius = radius },
            RulerAnnotation ruler => ruler with { FeatherRadius = radius },
            ImageLayerAnnotation imageLayer => imageLayer with { FeatherRadius = radius },
            _ => annotation
        };
    }

    /// <summary>
    /// Lists the same six types that SetCornerRadius handles; adding a type to one of them needs
    /// the same change in the other.
    /// </summary>
    private static bool SupportsCornerRadius(AnnotationObject annotation)
    {
        return annotation is RectangleAnnotation or TextAnnotation or HighlightAnnotation or PrivacyAnnotation
            or SpotlightAnnotation or ImageLayerAnnotation;
    }

    private static AnnotationObject SetCornerRadius(AnnotationObject annotation, double radius)
    {
        // For example, 600 becomes 512. Types that are not listed are returned without any change.
        radius = Math.Clamp(radius, 0, 512);
        return annotation switch
        {
            RectangleAnnotation rectangle => rectangle with { CornerRadius = radius },
            TextAnnotation text => text with { CornerRadius = radius },
            HighlightAnnotation highlight => highlight with { CornerRadius = radius },
            PrivacyAnnotation privacy => privacy with { CornerRadius = radius },
            SpotlightAnnotation spotlight => spotlight with { CornerRadius = radius },
            ImageLayerAnnotation imageLayer => imageLayer with { CornerRadius = radius },
            _ => annotation
        };
    }
}
