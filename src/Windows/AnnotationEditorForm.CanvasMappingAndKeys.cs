/*
 * Converts between canvas client pixels and source-image coordinates for the annotation editor,
 * draws previews of drags in progress, zooms around an anchor point, and routes key presses to
 * editor commands. On the flat path, GetImageDisplayRect places the whole presented output on
 * screen. GetCanvasPresentationGeometry sizes that output from the oriented crop plus inset and
 * aspect padding. SourceToOrientedLocal and OrientedLocalToSource then apply or undo rotation and
 * flips relative to the expanded crop. Tilt 3D and device-screen modes use their own mappings
 * first. EditorKeyDown tries its handlers in a fixed order, and the first one that claims the key
 * ends the dispatch.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using GaldaVio.Core;
using GaldaVio.Imaging;
using WinFormsPoint = System.Drawing.Point;
using WinFormsSize = System.Drawing.Size;
using CoreImageAnnotation = GaldaVio.Core.ImageLayerAnnotation;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Paints the outline of the shape being dragged. It draws nothing until both gesture points
    /// exist and the image rect is non-empty. Strokes scale with DPI, so linePx is 1 at 96 DPI and
    /// 1.5 at 144 DPI, and never below 1.
    /// </summary>
    void DrawGestureOverlay(Graphics graphics, Rectangle imageRect)
    {
        if (_gestureStart is not { } start || _gestureCurrent is not { } current || imageRect.IsEmpty) return;
        var linePx = MathF.Max(1f, _canvas.DeviceDpi / 96f);
        // A marquee drag gets its own overlay whatever tool is active.
        if (_gestureKind == GestureKind.Marquee)
        {
            DrawMarqueeOverlay(graphics, imageRect, start, current, linePx);
            return;
        }

        var pen = _editorPaint.Pen(_editorTheme.Accent, 1.5f * linePx);
        if (_editorState.Tool is EditorTool.Crop or EditorTool.Rectangle or EditorTool.FilledRectangle or EditorTool.Ellipse or EditorTool.Privacy or EditorTool.HighlightText or EditorTool.Spotlight or EditorTool.Loupe or EditorTool.RedactArea)
        {
            // Crop resolves its rect through ResolveCropGestureRect, while the other box tools use
            // the raw two corners.
            var sourceRect = _editorState.Tool == EditorTool.Crop
                ? ResolveCropGestureRect(start, current)
                : RectFromPoints(start, current);
            var actual = SourceRectToClient(sourceRect, imageRect);
            // When TryDeviceScreenEllipse fills the ring buffer it is given, that polygon is drawn
            // instead of an axis-aligned ellipse.
            if (_editorState.Tool == EditorTool.Ellipse
                && TryDeviceScreenEllipse(sourceRect, _deviceChromeRing))
                graphics.DrawPolygon(pen, _deviceChromeRing);
            else if (_editorState.Tool == EditorTool.Ellipse)
                graphics.DrawEllipse(pen, actual);
            else if (_editorState.Tool == EditorTool.Loupe)
            {
                // The loupe previews the lens shape DragLoupeLens derives from the drag, not the
                // drag rectangle itself.
                var lensPreview = DragLoupeLens(start, current, _editorState.DefaultLoupeShape);
                var lensClient = SourceRectToClient(lensPreview, imageRect);
                using var lensOutline = new GraphicsPath();
                GlassDropletLens.AddShapeOutline(lensOutline, _editorState.DefaultLoupeShape, lensClient);
                graphics.DrawPath(pen, lensOutline);
            }
            else if (TryDeviceScreenQuad(sourceRect, _deviceChromeQuad))
                graphics.DrawPolygon(pen, _deviceChromeQuad);
            else
                graphics.DrawRectangle(pen, actual);
        }
        else if (_editorState.Tool == EditorTool.Arrow && _arrowPreviewAnnotation is { } arrowPreview)
        {
            // Arrows show handles only once a preview annotation exists; before that, nothing is
            // drawn.
            DrawArrowHandles(graphics, imageRect, arrowPreview, linePx);
        }
        else if (_editorState.Tool is EditorTool.Line or EditorTool.Ruler)
        {
            graphics.DrawLine(pen, SourceToClient(start, imageRect), SourceToClient(current, imageRect));
        }
    }

    void ZoomCanvasIn()
    {
        // A 1.25 factor in and its reciprocal out, so one step in followed by one step out returns
        // to the same zoom unless a limit clamped it.
        ZoomCanvasStep(1.25d);
    }

    void ZoomCanvasOut()
    {
        ZoomCanvasStep(1 / 1.25d);
    }

    /// <summary>
    /// Zooms while keeping the image pixel under the anchor fixed on screen, by correcting the pan
    /// offset after the rect is rescaled.
    /// </summary>
    void ChangeCanvasZoom(double multiplier, WinFormsPoint anchor)
    {
        if (_previewBitmap is null) return;
        var oldImageRect = GetImageDisplayRect();
        if (oldImageRect.IsEmpty) return;
        var oldZoom = _canvasZoom;
        _canvasZoom = Math.Clamp(_canvasZoom * multiplier, ViewZoomMin, ViewZoomMax);
        // If clamping left the zoom unchanged (already at a limit), the method returns before any
        // view state or pan is touched.
        if (Math.Abs(_canvasZoom - oldZoom) < 0.0001d) return;

        // Actual-size view must be dropped, because GetImageDisplayRect ignores _canvasZoom while
        // it is active.
        _pendingActualSizeView = false;
        _actualSizeViewActive = false;
        // The anchor's fraction across the old rect must be taken before the zoom changes.
        // Example: left 100, width 400 and anchor X 200 give 0.25. If the new rect has left 50 and
        // width 500, that fraction sits at 175, so the pan moves 25 to the right.
        var relativeX = (anchor.X - oldImageRect.Left) / (double)Math.Max(1, oldImageRect.Width);
        var relativeY = (anchor.Y - oldImageRect.Top) / (double)Math.Max(1, oldImageRect.Height);
        // The new rect uses the new zoom but the old pan, and the next statement adds the
        // correction.
        var newImageRect = GetImageDisplayRect();
        _canvasPanOffset = new PointF(
            _canvasPanOffset.X + (float)(anchor.X - (newImageRect.Left + relativeX * newImageRect.Width)),
            _canvasPanOffset.Y + (float)(anchor.Y - (newImageRect.Top + relativeY * newImageRect.Height)));

        QueueDisplayPreviewCacheRefresh();
        // Repaints the union of the old and new image areas, grown by 48 DIPs and clipped to the
        // canvas, instead of invalidating the whole control.
        var dirty = Rectangle.Union(oldImageRect, GetImageDisplayRect());
        dirty.Inflate(ScaleCanvasDip(48), ScaleCanvasDip(48));
        dirty.Intersect(_canvas.ClientRectangle);
        if (!dirty.IsEmpty) _canvas.Invalidate(dirty);
    }

    /// <summary>
    /// ViewZoomMax scaled by DPI and used as a pixel margin, so it doubles at 192 DPI.
    /// </summary>
    int CanvasFitMargin => (int)Math.Round(ViewZoomMax * _canvas.DeviceDpi / 96d);

    /// <summary>
    /// Client rect of the whole presented output, padding included, centered and then shifted by
    /// the pan. Returns empty when the canvas has no area. In actual-size view it uses the bitmap's
    /// pixel size and ignores zoom.
    /// </summary>
    Rectangle GetImageDisplayRect()
    {
        if (_canvas.ClientSize.Width <= 0 || _canvas.ClientSize.Height <= 0) return Rectangle.Empty;
        if (_actualSizeViewActive && _previewBitmap is not null)
        {
            return new Rectangle(
                (int)Math.Round((_canvas.ClientSize.Width - _previewBitmap.Width) / 2d + _canvasPanOffset.X),
                (int)Math.Round((_canvas.ClientSize.Height - _previewBitmap.Height) / 2d + _canvasPanOffset.Y),
                _previewBitmap.Width,
                _previewBitmap.Height);
        }

        var presentation = GetCanvasPresentationGeometry();
        var imageWidth = Math.Max(1, (int)Math.Ceiling(presentation.OutputWidth));
        var imageHeight = Math.Max(1, (int)Math.Ceiling(presentation.OutputHeight));
        var margin = CanvasFitMargin;
        // Fit factor for the output inside the client area less the margin. Example: client
        // 1000x800, margin 32 and output 2000x1000 give min(0.484, 0.768) = 0.484, so at zoom 1
        // the rect is 968x484.
        var fit = Math.Min((_canvas.ClientSize.Width - margin) / (double)imageWidth, (_canvas.ClientSize.Height - margin) / (double)imageHeight);
        // Capped at 1 so a small image is not enlarged beyond its size at zoom 1, and floored at
        // 0.01.
        fit = Math.Max(0.01d, Math.Min(fit, 1d));
        var scale = fit * _canvasZoom;
        var width = Math.Max(1, (int)Math.Round(imageWidth * scale));
        var height = Math.Max(1, (int)Math.Round(imageHeight * scale));
        return new Rectangle(
            (int)Math.Round((_canvas.ClientSize.Width - width) / 2d + _canvasPanOffset.X),
            (int)Math.Round((_canvas.ClientSize.Height - height) / 2d + _canvasPanOffset.Y),
            width,
            height);
    }

    /// <summary>
    /// Dragging an image layer uses an unclamped mapping that also accepts points outside the
    /// image, so layers can be pushed past the canvas edges. Every other gesture goes through
    /// TryClientToSource with clamping on.
    /// </summary>
    bool TryGestureClientToSource(WinFormsPoint client, out AnnotationPoint point)
    {
        if (!IsImageLayerMoveGesture())
            return TryClientToSource(client, out point, true);

        if (Tilt3DEditActive)
        {
            return TryTilt3DClientToSource(
                client,
                Tilt3DMappingDepth(),
                false,
                false,
                false,
                out point);
        }

        if (DeviceScreenMapping)
        {
            return TryDeviceScreenToSource(client, false, false, out point);
        }

        // Flat case: the same arithmetic as TryFlatClientToPresentedCanvas, but without the
        // containment test.
        var image = GetImageDisplayRect();
        var presentation = GetCanvasPresentationGeometry();
        if (image.IsEmpty || presentation.OutputWidth <= 0 || presentation.OutputHeight <= 0)
        {
            point = default;
            return false;
        }

        var localX = (client.X - image.Left) * presentation.OutputWidth / Math.Max(1d, image.Width) - presentation.ContentLeft;
        var localY = (client.Y - image.Top) * presentation.OutputHeight / Math.Max(1d, image.Height) - presentation.ContentTop;
        point = OrientedLocalToSource(new AnnotationPoint(localX, localY), false);
        return true;
    }

    /// <summary>
    /// True only for a select-tool move while at least one selected object is an image layer.
    /// </summary>
    bool IsImageLayerMoveGesture()
    {
        if (_editorState.Tool != EditorTool.Select || _gestureKind != GestureKind.Move)
            return false;
        foreach (var selected in _document.Objects)
        {
            if (selected is ImageLayerAnnotation && _editorState.IsSelected(selected.Id))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Paste maintains a guaranteed minimum border around the crop without
    /// shrinking or moving the content. Returns true when any side changed.
    /// </summary>
    bool SyncPasteExpansion()
    {
        // Zeroes the paste expansion to get the base canvas, then unions the visual bounds of
        // every image layer with it. Each side's expansion is how far that union sticks out,
        // rounded up and never negative. Example: base left 0 and a layer at left -12.3 give
        // PasteExpandLeft 13. The values come from the current layer bounds, not from the previous
        // expansion.
        var style = GetCanvasStyle();
        var baseStyle = style with
        {
            PasteExpandLeft = 0,
            PasteExpandTop = 0,
            PasteExpandRight = 0,
            PasteExpandBottom = 0
        };
        var baseCanvas = baseStyle.ExpandCanvas(_document.CropBounds);
        double unionLeft = baseCanvas.Left;
        double unionTop = baseCanvas.Top;
        double unionRight = baseCanvas.Right;
        double unionBottom = baseCanvas.Bottom;
        foreach (var annotation in _document.Objects)
        {
            if (annotation is not ImageLayerAnnotation) continue;
            var bounds = annotation.VisualBounds;
            unionLeft = Math.Min(unionLeft, bounds.Left);
            unionTop = Math.Min(unionTop, bounds.Top);
            unionRight = Math.Max(unionRight, bounds.Right);
            unionBottom = Math.Max(unionBottom, bounds.Bottom);
        }
        var expanded = style with
        {
            PasteExpandLeft = Math.Max(0, (int)Math.Ceiling(baseCanvas.Left - unionLeft)),
            PasteExpandTop = Math.Max(0, (int)Math.Ceiling(baseCanvas.Top - unionTop)),
            PasteExpandRight = Math.Max(0, (int)Math.Ceiling(unionRight - baseCanvas.Right)),
            PasteExpandBottom = Math.Max(0, (int)Math.Ceiling(unionBottom - baseCanvas.Bottom))
        };
        // Normalizing before the comparison means an unchanged result returns false and leaves the
        // document record as it is.
        expanded = expanded.Normalize();
        if (expanded == style) return false;
        // Only the document record is replaced here; rendering and undo are left to the caller.
        _document = _document with { CanvasStyle = expanded };
        return true;
    }

    bool TryClientToSource(WinFormsPoint client, out AnnotationPoint point, bool clampToContentBounds = false)
    {
        // Some tools map against the content area alone and others against the whole presented
        // canvas, including padding.
        if (InteractionUsesSourceContentBounds()) return TryClientToSourceContent(client, out point, clampToContentBounds);
        return TryClientToPresentedCanvas(client, out point, clampToContentBounds);
    }

    /// <summary>
    /// Crop, privacy and redact tools, and select-tool create or resize on privacy, spotlight or
    /// loupe objects, use source content bounds, so their points cannot land in inset or aspect
    /// padding.
    /// </summary>
    bool InteractionUsesSourceContentBounds() =>
        _editorState.Tool == EditorTool.Crop
        || _editorState.Tool == EditorTool.Privacy
        || _editorState.Tool is EditorTool.RedactArea or EditorTool.Privacy
        || (_editorState.Tool == EditorTool.Select
            && _gestureKind is GestureKind.Create or GestureKind.Resize
            && GetSelected() is PrivacyAnnotation or SpotlightAnnotation or LoupeAnnotation);

    /// <summary>
    /// Without clamping, a click outside the content rect is rejected. With clamping, it is pinned
    /// to the rect's edge, and OrientedLocalToSource also keeps the result inside the expanded
    /// crop.
    /// </summary>
    bool TryClientToSourceContent(WinFormsPoint client, out AnnotationPoint point, bool clampToContentBounds)
    {
        if (Tilt3DEditActive)
        {
            return TryTilt3DClientToSource(
                client,
                Tilt3DMappingDepth(),
                false,
                clampToContentBounds,
                !clampToContentBounds,
                out point);
        }

        if (DeviceEditActive)
            return TryDeviceScreenToSource(client, clampToContentBounds, !clampToContentBounds, out point);

        var image = GetContentDisplayRect(GetImageDisplayRect());
        if (image.IsEmpty || (!clampToContentBounds && !image.Contains(client)))
        {
            point = default;
            return false;
        }

        // Uses the oriented size because the content on screen is already rotated.
        var crop = GetOrientedCropSize();
        var clampedX = clampToContentBounds ? Math.Clamp(client.X, image.Left, image.Right) : client.X;
        var clampedY = clampToContentBounds ? Math.Clamp(client.Y, image.Top, image.Bottom) : client.Y;
        var localX = (clampedX - image.Left) * crop.Width / Math.Max(1d, image.Width);
        var localY = (clampedY - image.Top) * crop.Height / Math.Max(1d, image.Height);
        point = OrientedLocalToSource(new AnnotationPoint(localX, localY));
        return true;
    }

    /// <summary>
    /// Maps against the whole presented output. Tilt 3D comes first, then device-screen mapping,
    /// then the flat path.
    /// </summary>
    bool TryClientToPresentedCanvas(WinFormsPoint client, out AnnotationPoint point, bool clampToCanvasBounds)
    {
        if (Tilt3DEditActive)
        {
            return TryTilt3DClientToSource(
                client,
                Tilt3DMappingDepth(),
                clampToCanvasBounds,
                false,
                !clampToCanvasBounds,
                out point);
        }

        if (DeviceScreenMapping)
            return TryDeviceScreenToSource(client, clampToCanvasBounds, !clampToCanvasBounds, out point);

        return TryFlatClientToPresentedCanvas(client, out point, clampToCanvasBounds);
    }

    bool TryFlatClientToPresentedCanvas(WinFormsPoint client, out AnnotationPoint point, bool clampToCanvasBounds)
    {
        var image = GetImageDisplayRect();
        var presentation = GetCanvasPresentationGeometry();
        // Outside the image the point is rejected unless clamping is requested.
        if (image.IsEmpty || presentation.OutputWidth <= 0 || presentation.OutputHeight <= 0 || (!clampToCanvasBounds && !image.Contains(client)))
        {
            point = default;
            return false;
        }
        var clampedX = clampToCanvasBounds ? Math.Clamp(client.X, image.Left, image.Right) : client.X;
        var clampedY = clampToCanvasBounds ? Math.Clamp(client.Y, image.Top, image.Bottom) : client.Y;
        // Subtracting the content offset can give negative local values in the padding. Example:
        // output width 1200, ContentLeft 100 and on-screen width 600 map image.Left to -100. With
        // clamping off in OrientedLocalToSource, such points land outside the crop.
        var localX = (clampedX - image.Left) * presentation.OutputWidth / Math.Max(1d, image.Width) - presentation.ContentLeft;
        var localY = (clampedY - image.Top) * presentation.OutputHeight / Math.Max(1d, image.Height) - presentation.ContentTop;
        point = OrientedLocalToSource(new AnnotationPoint(localX, localY), false);
        return true;
    }

    /// <summary>
    /// Inverse of the flat mapping: orient, add the content offset, then scale into imageRect. A
    /// failed device mapping yields Point.Empty.
    /// </summary>
    Point SourceToClient(AnnotationPoint point, Rectangle imageRect)
    {
        if (Tilt3DEditActive)
            return Tilt3DSourceToClientPoint(point);

        if (DeviceScreenMapping)
        {
            if (!TryDeviceSourceToClient(point, out var devicePoint))
                return Point.Empty;
            return new Point(
                (int)Math.Round(devicePoint.X),
                (int)Math.Round(devicePoint.Y));
        }

        var presentation = GetCanvasPresentationGeometry();
        var local = SourceToOrientedLocal(point);
        var x = imageRect.Left + (presentation.ContentLeft + local.X) * imageRect.Width / Math.Max(1d, presentation.OutputWidth);
        var y = imageRect.Top + (presentation.ContentTop + local.Y) * imageRect.Height / Math.Max(1d, presentation.OutputHeight);
        return new Point((int)Math.Round(x), (int)Math.Round(y));
    }

    /// <summary>
    /// Scales the content's place within the output onto outerRect. Example: outer width 600,
    /// output 1200, ContentLeft 100 and ContentWidth 1000 give left 50 and right 550.
    /// </summary>
    Rectangle GetContentDisplayRect(Rectangle outerRect)
    {
        if (outerRect.IsEmpty) return Rectangle.Empty;
        var presentation = GetCanvasPresentationGeometry();
        // Degenerate geometry returns outerRect unchanged instead of dividing by zero.
        if (presentation.OutputWidth <= 0 || presentation.OutputHeight <= 0) return outerRect;
        var left = (int)Math.Round(outerRect.Width * presentation.ContentLeft / presentation.OutputWidth);
        var top = (int)Math.Round(outerRect.Height * presentation.ContentTop / presentation.OutputHeight);
        var right = (int)Math.Round(outerRect.Width * (presentation.ContentLeft + presentation.ContentWidth) / presentation.OutputWidth);
        var bottom = (int)Math.Round(outerRect.Height * (presentation.ContentTop + presentation.ContentHeight) / presentation.OutputHeight);
        return Rectangle.FromLTRB(outerRect.Left + left, outerRect.Top + top, outerRect.Left + right, outerRect.Top + bottom);
    }

    (double Width, double Height) GetOrientedCropSize()
    {
        // Odd quarter turns swap the sides, so an 800x600 crop turned once is 600x800.
        var crop = GetExpandedCanvasCrop(_document);
        var turns = GetCanvasStyle().RotationQuarterTurns;
        return (turns is 1 or 3
            ? (Width: crop.Height, Height: crop.Width)
            : (Width: crop.Width, Height: crop.Height));
    }

    /// <summary>
    /// Output is the oriented crop plus the inset on both sides, then widened or heightened to the
    /// aspect ratio, with the content centered. Example: crop 1000x500 with inset 20 gives
    /// 1040x540. Aspect 1 raises the height to 1040, with ContentLeft 20 and ContentTop 270.
    /// </summary>
    CanvasPresentationGeometry GetCanvasPresentationGeometry()
    {
        var style = GetCanvasStyle();
        var crop = GetOrientedCropSize();
        double insetPixels = Math.Max(0, style.InsetPixels);
        double outputWidth = crop.Width + insetPixels * 2;
        double outputHeight = crop.Height + insetPixels * 2;
        if (style.AspectRatio > 0)
        {
            // Math.Max keeps the ratio finite when the height is zero.
            double currentRatio = outputWidth / Math.Max(1d, outputHeight);
            if (currentRatio < style.AspectRatio)
                outputWidth = outputHeight * style.AspectRatio;
            else if (currentRatio > style.AspectRatio)
                outputHeight = outputWidth / style.AspectRatio;
        }

        return new(
            outputWidth,
            outputHeight,
            crop.Width,
            crop.Height,
            (outputWidth - crop.Width) / 2d,
            (outputHeight - crop.Height) / 2d);
    }

    /// <summary>
    /// Rotates crop-relative coordinates clockwise by quarter turns, so in one turn the top-left
    /// corner goes to top-right at (crop.Height, 0). Flips then apply in the rotated frame.
    /// </summary>
    AnnotationPoint SourceToOrientedLocal(AnnotationPoint point)
    {
        var crop = GetExpandedCanvasCrop(_document);
        var style = GetCanvasStyle();
        var relativeX = point.X - crop.Left;
        var relativeY = point.Y - crop.Top;
        var (x, y, orientedWidth, orientedHeight) = style.RotationQuarterTurns switch
        {
            1 => (crop.Height - relativeY, relativeX, crop.Height, crop.Width),
            2 => (crop.Width - relativeX, crop.Height - relativeY, crop.Width, crop.Height),
            3 => (relativeY, crop.Width - relativeX, crop.Height, crop.Width),
            _ => (relativeX, relativeY, crop.Width, crop.Height)
        };
        if (style.FlipHorizontal) x = orientedWidth - x;
        if (style.FlipVertical) y = orientedHeight - y;
        return new(x, y);
    }

    /// <summary>
    /// Exact inverse of SourceToOrientedLocal, so the steps run in reverse: undo the flips first,
    /// then undo the rotation. With clamping, the point is held inside the oriented size and the
    /// result inside the crop.
    /// </summary>
    AnnotationPoint OrientedLocalToSource(AnnotationPoint point, bool clampToCanvasBounds = true)
    {
        var crop = GetExpandedCanvasCrop(_document);
        var style = GetCanvasStyle();
        var oriented = GetOrientedCropSize();
        var localX = clampToCanvasBounds ? Math.Clamp(point.X, 0, oriented.Width) : point.X;
        var localY = clampToCanvasBounds ? Math.Clamp(point.Y, 0, oriented.Height) : point.Y;
        if (style.FlipHorizontal) localX = oriented.Width - localX;
        if (style.FlipVertical) localY = oriented.Height - localY;
        var (x, y) = style.RotationQuarterTurns switch
        {
            1 => (localY, crop.Height - localX),
            2 => (crop.Width - localX, crop.Height - localY),
            3 => (crop.Width - localY, localX),
            _ => (localX, localY)
        };
        if (!clampToCanvasBounds) return new(crop.Left + x, crop.Top + y);
        return new(
            Math.Clamp(crop.Left + x, crop.Left, crop.Right),
            Math.Clamp(crop.Top + y, crop.Top, crop.Bottom));
    }


    /// <summary>
    /// A null CanvasStyle falls back to the default style, so the crop is expanded either way.
    /// </summary>
    static ImagePixelRect GetExpandedCanvasCrop(EditableProjectDocument document) =>
        (document.CanvasStyle ?? CanvasVisualStyle.Default).ExpandCanvas(document.CropBounds);

    /// <summary>
    /// Screen bounds of a source rect. Uses the device quad's bounds when one exists; otherwise it
    /// maps two corners and re-sorts them, since rotation or flips can swap which corner is
    /// top-left.
    /// </summary>
    Rectangle SourceRectToClient(AnnotationRect rect, Rectangle imageRect)
    {
        if (TryDeviceScreenQuad(rect, _deviceBoundsQuad))
            return QuadBounds(_deviceBoundsQuad);

        var normalized = rect.Normalize();
        var a = SourceToClient(new AnnotationPoint(normalized.Left, normalized.Top), imageRect);
        var b = SourceToClient(new AnnotationPoint(normalized.Right, normalized.Bottom), imageRect);
        return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    }

    void EditorKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        // Global shortcuts run before the text-focus check, so they work even while typing;
        // everything after that is skipped when a text box has focus.
        if (TryHandleGlobalShortcut(eventArgs))
            return;

        if (EditorTextEntryContainsFocus())
            return;

        if (TryHandleZoomShortcut(eventArgs))
        {
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            return;
        }

        // Ctrl+Shift+Z redoes and Ctrl+Z undoes; Ctrl+Y below is a second redo binding.
        if (eventArgs.Control && eventArgs.KeyCode == Keys.Z)
        {
            if (eventArgs.Shift) Redo();
            else Undo();
            eventArgs.Handled = true;
            return;
        }

        if (eventArgs.Control && eventArgs.KeyCode == Keys.Y)
        {
            Redo();
            eventArgs.Handled = true;
            return;
        }

        if (eventArgs.Control && eventArgs.KeyCode == Keys.C)
        {
            CopyObject();
            eventArgs.Handled = true;
            return;
        }

        if (eventArgs.Control && eventArgs.KeyCode == Keys.V)
        {
            PasteObject();
            eventArgs.Handled = true;
            return;
        }

        // Delete acts only when the canvas or the layers list has focus.
        if (eventArgs.KeyCode == Keys.Delete && EditorDeleteScopeContainsFocus())
        {
            DeleteSelected();
            eventArgs.Handled = true;
            return;
        }

        // Adjacent-object selection is tried before nudging, so any arrow key it claims never
        // moves objects.
        if (TrySelectAdjacentCanvasObject(eventArgs))
        {
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            return;
        }

        if (TryNudgeSelection(eventArgs))
        {
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            return;
        }

        if (TryHandleToolShortcut(eventArgs))
        {
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            return;
        }

        // Escape first leaves presentation mode if that is active. Otherwise it cancels the
        // gesture, selects the base image and returns to selection mode.
        if (eventArgs.KeyCode == Keys.Escape)
        {
            if (ExitPresentationMode())
            {
                eventArgs.Handled = true;
                eventArgs.SuppressKeyPress = true;
                return;
            }

            CancelActiveGesture();
            _editorState.SelectedId = null;
            _editorState.BaseImageSelected = true;
            EnterSelectionMode();
            SyncInspector();
            RefreshLayerSelectionStyles();
            _canvas.Invalidate();
        }
    }

    /// <summary>
    /// Ignored when Ctrl or Alt is held, during a drag, without canvas focus, or with nothing
    /// selected. Shift makes the step 10 instead of 1, and non-arrow keys fall through with false.
    /// </summary>
    bool TryNudgeSelection(KeyEventArgs eventArgs)
    {
        if (eventArgs.Control || eventArgs.Alt || _gestureStart is not null || !_canvas.ContainsFocus || _editorState.SelectedId is null)
            return false;

        var step = eventArgs.Shift ? 10d : 1d;
        var (dx, dy) = eventArgs.KeyCode switch
        {
            Keys.Left => (-step, 0),
            Keys.Right => (step, 0),
            Keys.Up => (0, -step),
            Keys.Down => (0, step),
            _ => (0d, 0d)
        };
        if (dx == 0 && dy == 0) return false;

        // Moves every selected object, not only SelectedId.
        var replacements = _document.Objects
            .Where(annotation => _editorState.IsSelected(annotation.Id))
            .ToDictionary(annotation => annotation.Id, annotation => MoveAnnotation(annotation, dx, dy));
        // If no object matches the selection, the key is not consumed.
        if (replacements.Count == 0) return false;

        var now = Environment.TickCount64;
        // Only the first nudge of a burst records undo. A burst ends when the selection version
        // changes or 600 ms pass. Example: presses 200 ms apart share one undo step, and a press
        // 700 ms later starts another.
        if (_lastNudgeSelectionVersion != _editorState.SelectionVersion || now - _lastNudgeTicks >= 600)
        {
            // New nudge sequence: one undo step for the whole burst.
            RecordUndo(Snapshot(), pasteExpansionSynchronized: false);
        }
        _lastNudgeTicks = now;
        _lastNudgeSelectionVersion = _editorState.SelectionVersion;

        ReplaceObjects(replacements);
        SyncInspector();
        // Requests a non-commit preview render after the objects move.
        QueuePreviewRender(commit: false);
        _canvas.Invalidate();
        return true;
    }

    bool TryHandleToolShortcut(KeyEventArgs eventArgs)
    {
        // Ctrl+] moves the selected layer one step with true, and Ctrl+[ with false.
        if (eventArgs.Control && !eventArgs.Alt && !eventArgs.Shift
            && eventArgs.KeyCode is Keys.OemOpenBrackets or Keys.OemCloseBrackets)
        {
            MoveSelectedLayerStep(eventArgs.KeyCode == Keys.OemCloseBrackets);
            return true;
        }

        // Single-letter tool keys need no modifiers and are refused during a drag, so Ctrl+C and
        // Ctrl+V never reach this switch.
        if (eventArgs.Control || eventArgs.Alt || eventArgs.Shift || _gestureStart is not null)
            return false;

        EditorTool? tool = eventArgs.KeyCode switch
        {
            Keys.V => EditorTool.Select,
            Keys.C => EditorTool.Crop,
            Keys.R => EditorTool.Rectangle,
            Keys.O => EditorTool.Ellipse,
            Keys.L => EditorTool.Line,
            Keys.A => EditorTool.Arrow,
            Keys.T => EditorTool.Text,
            Keys.B => EditorTool.Privacy,
            Keys.H => EditorTool.Highlight,
            Keys.N => EditorTool.Counter,
            Keys.M => EditorTool.Cursor,
            Keys.P => EditorTool.Draw,
            Keys.S => EditorTool.Spotlight,
            _ => null
        };
        if (tool is not { } selected)
            return false;

        SelectTool(selected);
        return true;
    }

    bool EditorTextEntryContainsFocus()
    {
        if (_fileNameEditor?.ContainsFocus == true)
            return true;
        // Any TextBoxBase anywhere in the form counts, not only the file name editor.
        return EnumerateControls(this).Any(control => control is TextBoxBase && control.ContainsFocus);
    }

    bool EditorDeleteScopeContainsFocus() =>
        _canvas.ContainsFocus || _modernLayersList?.ContainsFocus == true;
}
