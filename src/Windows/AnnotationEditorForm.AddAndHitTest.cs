/*
 * Handles placing new annotations on the editor canvas and finding which annotation or handle sits
 * under the pointer. The add methods build an annotation from the editor's current defaults,
 * append it to the immutable document's object list, select it and refresh the layers panel,
 * inspector and preview, with undo recorded around the change. Hit testing walks the objects from
 * the end of the list backwards and turns fixed client-space tolerances into source-image units
 * through GetSourceHitTolerance, so targets keep the same on-screen size at any zoom. Static
 * helpers move and resize annotations and convert between an arrow's visible bend point and its
 * cubic Bézier controls.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Two passes of Chaikin corner cutting: each pass keeps the first and last points and replaces
    /// each segment with points at 1/4 and 3/4 along it. Three points become 6 after the first pass
    /// and 12 after the second. Output stops growing at about 4096 points.
    /// </summary>
    private static AnnotationPoint[] SmoothFreehandPoints(IReadOnlyList<AnnotationPoint> points)
    {
        // Two points or fewer have no corner to cut, so a copy is returned unchanged.
        if (points.Count < 3)
        {
            return points.ToArray();
        }

        AnnotationPoint[] smoothed = points.ToArray();
        for (int pass = 0; pass < 2; pass++)
        {
            var next = new List<AnnotationPoint>(Math.Min(smoothed.Length * 2, 4096)) { smoothed[0] };
            for (int i = 0; i < smoothed.Length - 1 && next.Count < 4095; i++)
            {
                AnnotationPoint a = smoothed[i];
                AnnotationPoint b = smoothed[i + 1];
                next.Add(new AnnotationPoint(a.X * 0.75 + b.X * 0.25, a.Y * 0.75 + b.Y * 0.25));
                next.Add(new AnnotationPoint(a.X * 0.25 + b.X * 0.75, a.Y * 0.25 + b.Y * 0.75));
            }
            next.Add(smoothed[^1]);
            smoothed = next.ToArray();
        }
        return smoothed;
    }

    /// <summary>
    /// A configured annotation colour in the settings makes highlights use the editor's default
    /// colour; without one, a fixed built-in colour is used.
    /// </summary>
    private uint GetHighlightColor() => _settings.EditorAnnotationColorBgra is not null ? _editorState.DefaultColorBgra : 0xFFFFE45C;

    /// <summary>
    /// A fully opaque default (0xFF) would hide what is under a highlight, so alpha 96 is used in
    /// that case.
    /// </summary>
    private byte GetHighlightAlpha() => _editorState.DefaultOpacityAlpha != 0xFF ? _editorState.DefaultOpacityAlpha : (byte)96;

    private void AddCursor(AnnotationPoint point)
    {
        // Snapshot is taken before the document changes so RecordUndo can restore the state from
        // before the cursor existed.
        EditorSnapshot before = Snapshot();
        var cursor = new CursorAnnotation(Guid.NewGuid(), point,
            ClampToolSize(EditorTool.Cursor, GetToolDefaultSize(EditorTool.Cursor, DefaultCursorSize)), _editorState.DefaultCursorShape);
        _document = _document with { Objects = _document.Objects.Append(OnPressedDevicePlane(cursor)).ToArray() };
        _editorState.SelectedId = cursor.Id;
        _editorState.BaseImageSelected = false;
        RecordUndo(before);
        RefreshLayersPanel();
        QueuePreviewRender();
        SyncInspector();
        _canvas.Invalidate();
    }

    private void AddCounter(AnnotationPoint point)
    {
        EditorSnapshot before = Snapshot();
        // The next counter number is one more than the highest existing number, and
        // DefaultIfEmpty(0) makes the first counter 1. Gaps are not filled, so counters 1 and 5
        // give 6.
        int next = _document.Objects.OfType<CounterAnnotation>().Select(counter => counter.Number).DefaultIfEmpty(0).Max() + 1;
        // The default size grows with stroke width and is clamped to 24–512. Stroke width 4 gives
        // max(36, 40) = 40.
        double size = Math.Clamp(GetToolDefaultSize(EditorTool.Counter, Math.Max(36d, _editorState.DefaultStrokeWidth * 10d)), 24d, 512d);
        var counter = new CounterAnnotation(Guid.NewGuid(), point, next, size, _editorState.DefaultColorBgra, GetContrastTextBgra(_editorState.DefaultColorBgra), Math.Max(1d, _editorState.DefaultStrokeWidth * 0.65))
        {
            OpacityAlpha = _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius,
        };
        _document = _document with { Objects = _document.Objects.Append(OnPressedDevicePlane(counter)).ToArray() };
        _editorState.SelectedId = counter.Id;
        _editorState.BaseImageSelected = false;
        RecordUndo(before);
        RefreshLayersPanel();
        QueuePreviewRender();
        SyncInspector();
        _canvas.Invalidate();
    }

    /// <summary>
    /// The preview callback captures the unedited source frame and the click point, so the dialog
    /// can render live previews before anything is added.
    /// </summary>
    private bool AddText(AnnotationPoint point)
    {
        AcquiredFrame source = _document.Original;
        using var dialog = new AnnotationTextDialog(
            GetToolDefaultSize(EditorTool.Text, 28d),
            _editorTheme,
            (choice, stage, cancellation) => RenderAddTextPreview(source, point, choice, stage, cancellation));
        // Cancelling or entering only whitespace returns false before any snapshot, so no undo
        // entry is created.
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.AnnotationText))
        {
            return false;
        }
        EditorSnapshot before = Snapshot();
        var choice = dialog.Choice;
        AddObject(CreateTextAnnotation(point, choice));
        RecordUndo(before);
        QueuePreviewRender();
        // The chosen font size becomes the text tool's default for the next placement.
        SetToolDefaultSize(EditorTool.Text, choice.FontSizePixels);
        return true;
    }

    private TextAnnotation CreateTextAnnotation(AnnotationPoint point, AnnotationTextChoice choice)
    {
        // Trailing '\r' is trimmed so CRLF text does not count an extra character per line.
        int widestLine = choice.Text.Split('\n').Max(line => line.TrimEnd('\r').Length);
        int lineCount = Math.Max(1, choice.Text.Split('\n').Length);
        // The box is estimated from character counts. Width is 0.62 em per character of the widest
        // line, clamped to 180–720. Height is font size × (1.2 + line count), at least 56. "Hello"
        // at 28 px gives width max(180, 86.8) = 180 and height 61.6.
        var textRect = new AnnotationRect(point.X, point.Y, Math.Min(720d, Math.Max(180d, widestLine * choice.FontSizePixels * 0.62d)), Math.Max(56d, choice.FontSizePixels * (1.2d + lineCount)));
        return new TextAnnotation(
            Guid.NewGuid(),
            textRect,
            choice.Text,
            choice.FontFamily,
            choice.FontSizePixels,
            choice.FontWeight,
            _editorState.DefaultColorBgra,
            null)
        {
            FontStyle = choice.Italic ? TextFontStyle.Italic : TextFontStyle.Normal,
            Alignment = choice.Alignment,
            PresentationStyle = choice.PresentationStyle,
            EffectPresetId = choice.EffectPresetId,
            OpacityAlpha = _editorState.DefaultOpacityAlpha,
            FeatherRadius = _editorState.DefaultFeatherRadius,
            CornerRadius = _editorState.DefaultCornerRadius,
        };
    }

    private Bitmap? RenderAddTextPreview(
        AcquiredFrame source,
        AnnotationPoint point,
        AnnotationTextChoice choice,
        Size stage,
        System.Threading.CancellationToken cancellation)
    {
        // An empty stage or source frame cannot be cropped, so no preview bitmap is produced.
        if (stage.Width <= 0 || stage.Height <= 0 || source.Width <= 0 || source.Height <= 0)
        {
            return null;
        }
        TextAnnotation annotation = CreateTextAnnotation(point, choice);
        AnnotationRect bounds = annotation.Rect.Normalize();
        // The margin leaves room for effect overflow outside the text box: at least 0.4 em plus 12
        // px on every side.
        double effectMargin = annotation.FontSizePixels * Math.Max(0.4, TextEffectPresets.OverflowEm(annotation)) + 12d;
        double width = Math.Max(bounds.Width + effectMargin * 2d, stage.Width / 3d);
        double height = Math.Max(bounds.Height + effectMargin * 2d, stage.Height / 3d);
        double stageAspect = (double)stage.Width / stage.Height;
        // The crop is widened or heightened to match the stage aspect ratio. With stage 600×400
        // (1.5), a 300×300 crop becomes 450×300.
        if (width / height < stageAspect)
        {
            width = height * stageAspect;
        }
        else
        {
            height = width / stageAspect;
        }
        width = Math.Min(source.Width, width);
        height = Math.Min(source.Height, height);
        // The crop is centred on the text and then clamped so it stays fully inside the source
        // image.
        int x = (int)Math.Clamp(Math.Round(bounds.X + bounds.Width / 2d - width / 2d), 0, source.Width - (int)width);
        int y = (int)Math.Clamp(Math.Round(bounds.Y + bounds.Height / 2d - height / 2d), 0, source.Height - (int)height);
        // Cancellation is checked between the costly steps and throws, so a stale preview stops
        // early instead of returning a bitmap.
        cancellation.ThrowIfCancellationRequested();
        var region = new byte[(int)width * (int)height * 4];
        var sourcePixels = source.BgraPixels.Span;
        for (int row = 0; row < (int)height; row++)
        {
            // Each row is copied as a contiguous BGRA span of width × 4 bytes, starting at the
            // crop's x offset in that source row.
            sourcePixels.Slice(((y + row) * source.Width + x) * 4, (int)width * 4).CopyTo(region.AsSpan(row * (int)width * 4, (int)width * 4));
        }
        var cropped = new AcquiredFrame(region, (int)width, (int)height, source.Source,
            source.PixelFormat, source.ColorSpace, source.AlphaMode, source.CursorIncluded, source.DurationMilliseconds,
            source.CaptureScaleMetadata, source.SourceKind, source.Window, source.CapturedBounds, source.Presentation,
            source.CaptureAdapter);
        var document = EditableProjectDocument.Create(cropped) with
        {
            Objects = new[] { annotation with { Rect = new AnnotationRect(bounds.X - x, bounds.Y - y, bounds.Width, bounds.Height) } },
        };
        cancellation.ThrowIfCancellationRequested();
        double fit = Math.Min(stage.Width / width, stage.Height / height);
        // If the crop is upscaled by 1.4× or more to fill the stage, it is rendered at 2× so the
        // preview stays sharp.
        var recipe = ExportRecipe.Default with { Scale = fit >= 1.4 ? ExportScale.TwoX : ExportScale.OneX };
        RenderedFrame rendered = AnnotationCompositor.Render(document, recipe);
        cancellation.ThrowIfCancellationRequested();
        return ToBitmap(rendered);
    }

    /// <summary>
    /// Unlike AddCursor and AddCounter, this method records no undo. AddText takes the snapshot and
    /// records undo around the call.
    /// </summary>
    private void AddObject(AnnotationObject annotation)
    {
        annotation = OnPressedDevicePlane(annotation);
        _document = _document with { Objects = _document.Objects.Append(annotation).ToArray() };
        _editorState.SelectedId = annotation.Id;
        _editorState.BaseImageSelected = false;
        // A placed annotation is immediately usable: switch to Select so the
        // newly created editable object owns the next interaction.
        EnterSelectionMode();
        SyncInspector();
        RefreshLayersPanel();
    }

    private void AddObjects(IReadOnlyList<AnnotationObject> source)
    {
        // Each copy is offset by 12 source units and given a fresh id, so pasted objects sit
        // visibly beside the originals and stay distinct.
        AnnotationObject[] clones = source.Select(annotation => WithNewId(MoveAnnotation(annotation, 12d, 12d))).ToArray();
        // Empty input leaves the document and the selection untouched.
        if (clones.Length == 0)
        {
            return;
        }
        _document = _document with { Objects = _document.Objects.Concat(clones).ToArray() };
        // All copies become selected, and the last copy's id is passed as the second argument.
        _editorState.SetSelection(clones.Select(annotation => annotation.Id), clones[^1].Id);
        _editorState.BaseImageSelected = false;
        EnterSelectionMode();
        SyncInspector();
        RefreshLayersPanel();
    }

    /// <summary>
    /// Only the first object with the matching id is replaced. With no match, the document gets an
    /// equal copy of its list. Passing syncInspector false skips the inspector update.
    /// </summary>
    private void ReplaceObject(AnnotationObject replacement, bool syncInspector = true)
    {
        AnnotationObject[] objects = _document.Objects.ToArray();
        for (int i = 0; i < objects.Length; i++)
        {
            if (objects[i].Id == replacement.Id)
            {
                objects[i] = replacement;
                break;
            }
        }
        _document = _document with { Objects = objects };
        if (syncInspector)
        {
            SyncInspector();
        }
    }

    private AnnotationObject? HitTest(AnnotationPoint point)
    {
        double hitTolerance = GetSourceHitTolerance(5);
        double lineHitTolerance = GetSourceHitTolerance(6);
        double rulerHitTolerance = GetSourceHitTolerance(8);
        // Objects appended later are tested first, so the newest overlapping object wins.
        foreach (AnnotationObject annotation in _document.Objects.Reverse())
        {
            // Line-like objects are tested by distance to their drawn path. The tolerance is the
            // larger of the screen tolerance and twice the stroke width, so thick strokes are hit
            // anywhere on their ink.
            if (annotation is ArrowAnnotation arrow && DistanceToBezier(point, arrow) <= Math.Max(lineHitTolerance, arrow.StrokeWidth * 2d))
            {
                return arrow;
            }
            if (annotation is LineAnnotation line && DistanceToSegment(point, line.Start, line.End) <= Math.Max(lineHitTolerance, line.StrokeWidth * 2d))
            {
                return line;
            }
            if (annotation is RulerAnnotation ruler && DistanceToSegment(point, ruler.Start, ruler.End) <= Math.Max(rulerHitTolerance, ruler.StrokeWidth * 2d))
            {
                return ruler;
            }
            // The padding is font size × max(0.15, overflow em − 0.8). At 40 px with 1.2 em
            // overflow, that is 16 source units.
            if (annotation is TextAnnotation effectText
                && effectText.EffectPresetId is not null
                && annotation.Bounds.Contains(annotation.ToLocal(point), Math.Max(
                    hitTolerance,
                    // Styled text can draw outside its text rectangle. Visible
                    // effect overflow is a first-class pointer target, but
                    // ordinary text keeps the deliberately tight pre-existing
                    // boundary.
                    effectText.FontSizePixels * Math.Max(0.15, TextEffectPresets.OverflowEm(effectText) - 0.8d))))
            {
                return annotation;
            }
            // The point is moved into the object's local space before the bounds test, and the
            // same local-space test is used for any other type.
            if (annotation.Bounds.Contains(annotation.ToLocal(point), hitTolerance))
            {
                return annotation;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null both when nothing is selected and when the selected id is no longer in the
    /// document.
    /// </summary>
    private AnnotationObject? GetSelected() => _editorState.SelectedId is { } id ? _document.Objects.FirstOrDefault(annotation => annotation.Id == id) : null;

    private bool IsResizeHandleHit(AnnotationObject annotation, AnnotationPoint point)
    {
        // Lines and rulers resize from their end point. Other objects use the bottom-right corner
        // of their bounds, mapped back through ToVisual.
        AnnotationPoint handle = annotation switch
        {
            LineAnnotation line => line.End,
            RulerAnnotation ruler => ruler.End,
            _ => annotation.ToVisual(new AnnotationPoint(annotation.Bounds.Right, annotation.Bounds.Bottom)),
        };
        return Distance(handle, point) <= GetSourceHitTolerance(12);
    }

    private bool TryHitArrowHandle(ArrowAnnotation arrow, AnnotationPoint point, out ArrowHandle handle)
    {
        double tolerance = GetSourceHitTolerance(12d);
        (ArrowHandle Handle, AnnotationPoint Point)[] candidates =
        {
            (ArrowHandle.End, arrow.End),
            (ArrowHandle.Start, arrow.Start),
            (ArrowHandle.Bend, ArrowBendPoint(arrow)),
        };
        ArrowHandle nearest = ArrowHandle.None;
        double nearestDistance = tolerance;
        // Because the comparison uses <=, a later candidate at equal distance wins, so on a tie
        // Bend beats Start and Start beats End. If nothing is within tolerance, None is returned
        // with false.
        foreach ((ArrowHandle candidate, AnnotationPoint candidatePoint) in candidates)
        {
            double distance = Distance(candidatePoint, point);
            if (distance <= nearestDistance)
            {
                nearest = candidate;
                nearestDistance = distance;
            }
        }
        handle = nearest;
        return handle != ArrowHandle.None;
    }

    /// <summary>
    /// Evaluates the cubic Bézier at t = 0.5, which is (P0 + 3·C1 + 3·C2 + P3) / 8.
    /// </summary>
    private static AnnotationPoint ArrowBendPoint(ArrowAnnotation arrow)
    {
        AnnotationPoint c1 = arrow.ResolveControl1();
        AnnotationPoint c2 = arrow.ResolveControl2();
        return new AnnotationPoint(
            (arrow.Start.X + 3d * c1.X + 3d * c2.X + arrow.End.X) / 8d,
            (arrow.Start.Y + 3d * c1.Y + 3d * c2.Y + arrow.End.Y) / 8d);
    }

    /// <summary>
    /// Inverse of ArrowBendPoint. It finds the quadratic control Q whose curve midpoint is the
    /// bend, Q = 2·bend − (start + end)/2, then degree-elevates to cubic controls at 2/3 of the way
    /// towards Q. Start (0,0), end (100,0), bend (50,20) give Q = (50,40), C1 ≈ (33.3,26.7), C2 ≈
    /// (66.7,26.7), and the midpoint is back at y = 20.
    /// </summary>
    private static ArrowAnnotation WithArrowBend(ArrowAnnotation arrow, AnnotationPoint bend)
    {
        double curveX = 2d * bend.X - (arrow.Start.X + arrow.End.X) / 2d;
        double curveY = 2d * bend.Y - (arrow.Start.Y + arrow.End.Y) / 2d;
        return arrow with
        {
            Control1 = new AnnotationPoint(
                arrow.Start.X + (curveX - arrow.Start.X) * 2d / 3d,
                arrow.Start.Y + (curveY - arrow.Start.Y) * 2d / 3d),
            Control2 = new AnnotationPoint(
                arrow.End.X + (curveX - arrow.End.X) * 2d / 3d,
                arrow.End.Y + (curveY - arrow.End.Y) * 2d / 3d),
        };
    }

    /// <summary>
    /// A curved arrow keeps its old bend point fixed in the image while its ends move. A straight
    /// arrow stays straight.
    /// </summary>
    private static ArrowAnnotation MoveArrowEnds(ArrowAnnotation arrow, AnnotationPoint start, AnnotationPoint end)
        => arrow.Control1 is not null || arrow.Control2 is not null
            ? WithArrowBend(arrow with { Start = start, End = end }, ArrowBendPoint(arrow))
            : arrow with { Start = start, End = end };

    private bool TryHitLoupeSourceHandle(LoupeAnnotation loupe, AnnotationPoint point)
    {
        // An attached loupe has no separate source handle to grab.
        if (IsLoupeAttached(loupe))
        {
            return false;
        }
        AnnotationRect source = loupe.SourceRect.Normalize();
        return Distance(new AnnotationPoint(source.Left + source.Width / 2d, source.Top + source.Height / 2d), point) <= GetSourceHitTolerance(9d);
    }

    /// <summary>
    /// Turns a tolerance in client DIPs into source-image units. It scales by max(1, DPI/96) and by
    /// source pixels per client pixel, with a floor of 0.5.
    /// </summary>
    private double GetSourceHitTolerance(double clientDips)
    {
        if (Tilt3DEditActive)
        {
            const double defaultScreenToleranceDips = 0.5;
            return Math.Max(defaultScreenToleranceDips, clientDips * Math.Max(1d, _canvas.DeviceDpi / 96d)
                * Tilt3DSourcePerClientPixel());
        }

        if (DeviceScreenMapping)
        {
            const double defaultScreenToleranceDips = 0.5;
            return Math.Max(
                defaultScreenToleranceDips,
                clientDips * Math.Max(1d, _canvas.DeviceDpi / 96d) * DeviceSourcePerClientPixel());
        }

        Rectangle destination = GetContentDisplayRect(GetImageDisplayRect());
        if (destination.Width <= 0 || destination.Height <= 0)
        {
            // Before the image has a displayed size, the DIP value itself is used, but no less
            // than 1.
            return Math.Max(1d, clientDips);
        }
        (double SizeX, double SizeY) = GetOrientedCropSize();
        double pixelDensity = Math.Max(1d, _canvas.DeviceDpi / 96d);
        // The larger axis ratio is used so the tolerance never shrinks on the more compressed
        // axis. A 2000-wide crop shown 500 px wide at 144 DPI makes 8 DIPs into 8 × 1.5 × 4 = 48
        // source units.
        double sourcePerClientPixel = Math.Max(
            SizeX / Math.Max(1d, destination.Width),
            SizeY / Math.Max(1d, destination.Height));
        return Math.Max(0.5, clientDips * pixelDensity * sourcePerClientPixel);
    }

    /// <summary>
    /// Translates each annotation type's own geometry, and returns unrecognised types unchanged.
    /// Arrow control points move only when present, so null stays null.
    /// </summary>
    private static AnnotationObject MoveAnnotation(AnnotationObject annotation, double dx, double dy)
        => annotation switch
        {
            RectangleAnnotation rectangle => rectangle with { Rect = rectangle.Rect.Offset(dx, dy) },
            EllipseAnnotation ellipse => ellipse with { Rect = ellipse.Rect.Offset(dx, dy) },
            TextAnnotation text => text with { Rect = text.Rect.Offset(dx, dy) },
            LineAnnotation line => line with { Start = line.Start.Offset(dx, dy), End = line.End.Offset(dx, dy) },
            ArrowAnnotation arrow => arrow with
            {
                Start = arrow.Start.Offset(dx, dy),
                End = arrow.End.Offset(dx, dy),
                Control1 = arrow.Control1?.Offset(dx, dy),
                Control2 = arrow.Control2?.Offset(dx, dy)
            },
            FreehandAnnotation freehand => freehand with { Points = freehand.Points.Select(point => point.Offset(dx, dy)).ToArray() },
            HighlightAnnotation highlight => highlight with { Rect = highlight.Rect.Offset(dx, dy) },
            CounterAnnotation counter => counter with { Center = counter.Center.Offset(dx, dy) },
            CursorAnnotation cursor => cursor with { Hotspot = cursor.Hotspot.Offset(dx, dy) },
            PrivacyAnnotation privacy => privacy with { Rect = privacy.Rect.Offset(dx, dy) },
            SpotlightAnnotation spotlight => spotlight with { Rect = spotlight.Rect.Offset(dx, dy) },
            LoupeAnnotation loupe => IsLoupeAttached(loupe)
                ? loupe with { LensRect = loupe.LensRect.Offset(dx, dy) }
                : loupe with { LensRect = loupe.LensRect.Offset(dx, dy), SourceRect = loupe.SourceRect.Offset(dx, dy) },
            RulerAnnotation ruler => ruler with { Start = ruler.Start.Offset(dx, dy), End = ruler.End.Offset(dx, dy) },
            ImageLayerAnnotation layer => layer with { Rect = layer.Rect.Offset(dx, dy) },
            _ => annotation
        };

    private static ImageLayerAnnotation ResizeImageLayer(
        ImageLayerAnnotation original,
        AnnotationPoint start,
        AnnotationPoint current,
        bool freeResize)
    {
        // The layer is resized from its bottom-right corner.
        AnnotationRect current0 = original.Bounds.Normalize();
        // The offset between the grab point and the corner is kept, so the corner does not jump to
        // the pointer when the drag starts.
        double desiredRight = current.X - (start.X - current0.Right);
        double desiredBottom = current.Y - (start.Y - current0.Bottom);
        double width = Math.Max(24d, desiredRight - current0.Left);
        double height = Math.Max(24d, desiredBottom - current0.Top);
        // Without free resize, one uniform factor, the larger of the two axis ratios, keeps the
        // aspect ratio. It is raised so that neither side drops below 24. Dragging 200×100 towards
        // 300×120 gives factor 1.5 and a result of 300×150.
        if (!freeResize && current0.Width > 0d && current0.Height > 0d)
        {
            double uniform = Math.Max(
                width / current0.Width,
                height / current0.Height);
            uniform = Math.Max(uniform, Math.Max(24d / current0.Width, 24d / current0.Height));
            width = current0.Width * uniform;
            height = current0.Height * uniform;
        }
        return original with { Rect = new AnnotationRect(current0.Left, current0.Top, width, height) };
    }
}
