/*
 * Paints the editor canvas's transient layers: the inset live preview, the clean-and-overlay pair
 * shown while a rectangle is moved, selection and marquee chrome, and the handles and labels
 * around selected objects. Captured regions are given in source-image coordinates; they are mapped
 * to oriented local coordinates, scaled into the content display rect, and finally snapped to
 * whole device pixels before drawing. The fast-move drawing reads the shared _fastMove bitmaps,
 * crop and bounds and does nothing until both bitmaps exist. Selection drawing resets and then
 * records _lastSelectionLabelBounds and fills the shared _deviceChromeQuad buffer through the Try
 * quad helpers. CommitMarqueeSelection turns a finished rubber band into editor selection state.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Has three outcomes: stretch the whole preview over imageRect when no source crop can be
    /// built, draw nothing when the content area is empty, or copy a centered crop into the content
    /// display rect.
    /// </summary>
    private void DrawCanvasInsetLivePreview(Graphics graphics, Rectangle imageRect, Bitmap preview)
    {
        // A false result only comes from a preview with zero width or height, so the fallback
        // draws it unscaled into the full image rect.
        if (!TryGetCanvasInsetLivePreviewRects(imageRect, preview.Size, out var source, out var destination))
        {
            graphics.DrawImage(preview, imageRect);
            return;
        }

        if (!destination.IsEmpty)
        {
            graphics.DrawImage(preview, destination, source, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// Returns true with an empty destination to mean draw nothing, and false to mean fall back to
    /// the whole preview.
    /// </summary>
    private bool TryGetCanvasInsetLivePreviewRects(
        Rectangle imageRect,
        Size preview,
        out Rectangle source,
        out Rectangle destination)
    {
        source = Rectangle.Empty;
        destination = GetContentDisplayRect(imageRect);
        var (orientedWidth, orientedHeight) = GetOrientedCropSize();
        // A collapsed content area or crop size has nothing to show, so this reports success with
        // an empty destination and the caller skips drawing.
        if (destination.IsEmpty || orientedWidth <= 0 || orientedHeight <= 0)
        {
            destination = Rectangle.Empty;
            return true;
        }

        // The crop size is rounded, raised to at least 1 and capped at the preview size. For
        // example, a 800x600 crop from a 1000x700 preview gives 800x600, and a 500-pixel-wide
        // preview caps the width at 500. The values drop to 0 only when the preview side is 0.
        var sourceWidth = Math.Min(Math.Max(1, (int)Math.Round(orientedWidth)), preview.Width);
        var sourceHeight = Math.Min(Math.Max(1, (int)Math.Round(orientedHeight)), preview.Height);
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            return false;
        }

        // Centers the crop in the preview. With the 1000x700 example the source starts at (100,
        // 50); when the crop fills a side, that offset is 0.
        source = new Rectangle(
            Math.Max(0, (preview.Width - sourceWidth) / 2),
            Math.Max(0, (preview.Height - sourceHeight) / 2),
            sourceWidth,
            sourceHeight);
        return true;
    }

    /// <summary>Draws the hidden clean source visible through the removed area during rectangle relocation.</summary>
    private void DrawFastMovePreview(Graphics graphics, Rectangle imageRect)
    {
        // Both bitmaps are needed; until the fast-move capture has filled them, the normal canvas
        // paint is left as it is.
        if (_fastMoveCleanBitmap is not null && _fastMoveOverlayBitmap is not null)
        {
            // Paint the revealed clean region, then the moved content on top.
            var graphicsState = graphics.Save();
            graphics.SetClip(imageRect);
            // The clean bitmap goes back where the selection started, so it covers the area the
            // moved content left behind.
            var cleanDestination = GetPreviewRegionDestination(
                imageRect,
                _fastMoveOriginalCrop.Left,
                _fastMoveOriginalCrop.Top,
                _fastMoveOriginalCrop.Width,
                _fastMoveOriginalCrop.Height);
            // Passing imageRect as the seam bounds pulls the edges of the clean patch that lie
            // inside the image in by three pixels.
            DrawRegionSnapped(graphics, _fastMoveCleanBitmap, cleanDestination, imageRect);
            DrawFastMoveOverlay(graphics, imageRect);
            graphics.Restore(graphicsState);
        }
    }

    /// <summary>Draws the moved selection's overlay at its current offset.</summary>
    private void DrawFastMoveOverlay(Graphics graphics, Rectangle imageRect)
    {
        // No selected annotation means there is no offset to apply.
        if (_fastMoveOverlayBitmap is null || GetSelected() is not { } annotation)
        {
            return;
        }

        var bounds = annotation.Bounds.Normalize();
        // The offset is the distance the selection has moved since capture. For example, bounds
        // moving from left 100 to 130 give deltaX 30, so a crop that started at 90 is now drawn at
        // 120.
        var deltaX = bounds.Left - _fastMoveOriginalBounds.Left;
        var deltaY = bounds.Top - _fastMoveOriginalBounds.Top;
        var overlay = _fastMoveOverlayBitmap;
        var overlayLeft = _fastMoveOriginalCrop.Left + deltaX;
        var overlayTop = _fastMoveOriginalCrop.Top + deltaY;
        var overlayDestination = GetPreviewRegionDestination(
            imageRect,
            overlayLeft,
            overlayTop,
            _fastMoveOriginalCrop.Width,
            _fastMoveOriginalCrop.Height);

        // Clip to the image and, where needed, to the rounded canvas corners.
        var graphicsState = graphics.Save();
        // The overlay area is widened by one pixel so the corner test also covers the pixel that
        // snapping may add. The lambda uses the local overlay so it draws the bitmap that passed
        // the null check.
        try
        {
            graphics.SetClip(imageRect);
            DrawClippedToCanvasCorners(
                graphics,
                imageRect,
                RectangleF.Inflate(overlayDestination, 1, 1),
                clipped => DrawPreviewRegion(
                    clipped,
                    imageRect,
                    overlay,
                    overlayLeft,
                    overlayTop,
                    _fastMoveOriginalCrop.Width,
                    _fastMoveOriginalCrop.Height));
        }
        finally
        {
            graphics.Restore(graphicsState);
        }
    }

    /// <summary>Runs paint with a corner-rounding clip only when the rounding overlaps the given overlay area.</summary>
    private void DrawClippedToCanvasCorners(
        Graphics graphics,
        Rectangle outerRect,
        RectangleF overlayArea,
        Action<Graphics> paint)
    {
        // Without a visible rounded corner the paint runs straight on the graphics with only the
        // image clip applied.
        if (TryGetCanvasContentCorner(outerRect, out var contentRect, out var radius))
        {
            SmoothGraphics.ClipRounded(graphics, contentRect, radius, paint, overlayArea);
        }
        else
        {
            paint(graphics);
        }
    }

    /// <summary>Reports the content rect and corner radius (device pixels) when the rounding is visible outside the overlays.</summary>
    private bool TryGetCanvasContentCorner(Rectangle outerRect, out RectangleF contentRect, out float radius)
    {
        contentRect = RectangleF.Empty;
        radius = 0f;
        var style = GetCanvasStyle();
        // Feathered edges wash the content out, so the inset rounding is hidden by design.
        if (style.CornerRadius <= 0 || style.FeatherRadius > 0 || outerRect.IsEmpty)
        {
            return false;
        }

        // Skip the rounding clip when the selected item can reach the padding.
        if (RunsOverCanvasPadding(style, GetSelected()))
        {
            return false;
        }

        var contentDisplay = GetContentDisplayRect(outerRect);
        var (orientedWidth, orientedHeight) = GetOrientedCropSize();
        if (contentDisplay.Width <= 0 || contentDisplay.Height <= 0 || orientedWidth <= 0 || orientedHeight <= 0)
        {
            return false;
        }

        // The content uses the same fit scale in both directions. For example, a 400x300 display
        // for an 800x600 crop gives scale 0.5, so a style radius of 20 becomes 10 device pixels.
        var scale = Math.Min(contentDisplay.Width / orientedWidth, contentDisplay.Height / orientedHeight);
        // The radius is capped at half the shorter display side, which is the largest a rounded
        // rectangle can take; for 400x300 that cap is 150.
        radius = (float)Math.Clamp(style.CornerRadius * scale, 0, Math.Min(contentDisplay.Width, contentDisplay.Height) / 2d);
        contentRect = contentDisplay;
        return radius > 0;
    }

    /// <summary>
    /// A null annotation fails the type pattern, so no selection never counts as running over the
    /// padding.
    /// </summary>
    private static bool RunsOverCanvasPadding(CanvasVisualStyle style, AnnotationObject? annotation)
    {
        // Only padding lets content sit outside the rounded content rect; without it nothing runs over.
        return (style.InsetPixels > 0 || style.AspectRatio > 0)
            && annotation is RectangleAnnotation or EllipseAnnotation or LineAnnotation or ArrowAnnotation or TextAnnotation or FreehandAnnotation;
    }

    /// <summary>
    /// Forwards an ImagePixelRect as its four edges.
    /// </summary>
    private void DrawPreviewRegion(
        Graphics graphics,
        Rectangle imageRect,
        Bitmap region,
        ImagePixelRect sourceCrop)
    {
        DrawPreviewRegion(
            graphics,
            imageRect,
            region,
            sourceCrop.Left,
            sourceCrop.Top,
            sourceCrop.Width,
            sourceCrop.Height);
    }

    /// <summary>Draws a rectangular region captured from the image by mapping it into the transformed display.</summary>
    private void DrawPreviewRegion(
        Graphics graphics,
        Rectangle imageRect,
        Bitmap region,
        double sourceLeft,
        double sourceTop,
        double sourceWidth,
        double sourceHeight)
    {
        // Draws without seam bounds, so all four edges keep their full samples.
        var destination = GetPreviewRegionDestination(imageRect, sourceLeft, sourceTop, sourceWidth, sourceHeight);
        DrawRegionSnapped(graphics, region, destination);
    }

    /// <summary>Paints a preview region seamlessly aligned to its neighbor with identical edge pixels.</summary>
    private static void DrawRegionSnapped(
        Graphics graphics,
        Bitmap region,
        RectangleF destination,
        Rectangle? seamBounds = default)
    {
        // Align neighbors to exactly integer device-pixel boundaries: floor the top-left and ceil the bottom-right so
        // edge-adjacent destinations share an identical edge line, then sample the full source.
        var boundary = Rectangle.FromLTRB(
            (int)Math.Floor(destination.Left),
            (int)Math.Floor(destination.Top),
            (int)Math.Ceiling(destination.Right),
            (int)Math.Ceiling(destination.Bottom));
        // Snapping works on whole pixels. For example, a destination from (10.4, 20.6) to (50.2,
        // 60.1) becomes 10,20 to 51,61, so neighbours that share an edge at 50.2 meet on the same
        // column. A result with zero width or height draws nothing.
        if (boundary.Width <= 0 || boundary.Height <= 0)
        {
            return;
        }

        // TileFlipXY makes GDI+ mirror the bitmap when it samples past an edge, so scaled edges do
        // not blend toward transparency.
        using var attributes = new ImageAttributes();
        attributes.SetWrapMode(WrapMode.TileFlipXY);
        var graphicsState = graphics.Save();
        try
        {
            if (seamBounds is { } bounds)
            {
                // Trim three pixels off edges lying more than three pixels inside the seam bounds, hiding the wrapped
                // edge sample there; edges at the bounds keep it.
                var seam = Rectangle.FromLTRB(
                    boundary.Left - bounds.Left > 3 ? boundary.Left + 3 : boundary.Left,
                    boundary.Top - bounds.Top > 3 ? boundary.Top + 3 : boundary.Top,
                    bounds.Right - boundary.Right > 3 ? boundary.Right - 3 : boundary.Right,
                    bounds.Bottom - boundary.Bottom > 3 ? boundary.Bottom - 3 : boundary.Bottom);
                // For example, with bounds 0..500 a left edge at 100 moves in to 103, while a
                // right edge at 498 lies only 2 pixels inside and stays. A patch thinner than the
                // trimmed margins leaves nothing to draw, and the finally block still restores the
                // state.
                if (seam.Width <= 0 || seam.Height <= 0)
                {
                    return;
                }

                // Intersect so the wrap can never extend past whatever was already clipped on this pass.
                graphics.SetClip(seam, CombineMode.Intersect);
            }

            // Half offset places pixel centers on half coordinates, so an integer destination
            // lines up one to one with device pixels instead of shifting by half a pixel.
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(
                region,
                boundary,
                0,
                0,
                region.Width,
                region.Height,
                GraphicsUnit.Pixel,
                attributes);
        }
        finally
        {
            // Restoring the saved state drops the seam clip and the pixel offset mode so later
            // drawing is not affected.
            graphics.Restore(graphicsState);
        }
    }

    /// <summary>
    /// Maps a source-image rectangle to float device coordinates inside the content display rect.
    /// </summary>
    private RectangleF GetPreviewRegionDestination(
        Rectangle imageRect,
        double sourceLeft,
        double sourceTop,
        double sourceWidth,
        double sourceHeight)
    {
        var contentRect = GetContentDisplayRect(imageRect);
        var (orientedWidth, orientedHeight) = GetOrientedCropSize();
        var orientedLocal = SourceRectToOrientedLocalRect(sourceLeft, sourceTop, sourceWidth, sourceHeight);
        // Each edge is scaled linearly. For example, with an 800-wide crop shown 400 wide from
        // left 50, a local left of 200 maps to 50 + 200*400/800 = 150. Math.Max(1, ...) avoids
        // dividing by zero on a degenerate crop.
        return RectangleF.FromLTRB(
            (float)(contentRect.Left + (orientedLocal.Left * contentRect.Width / Math.Max(1, orientedWidth))),
            (float)(contentRect.Top + (orientedLocal.Top * contentRect.Height / Math.Max(1, orientedHeight))),
            (float)(contentRect.Left + (orientedLocal.Right * contentRect.Width / Math.Max(1, orientedWidth))),
            (float)(contentRect.Top + (orientedLocal.Bottom * contentRect.Height / Math.Max(1, orientedHeight))));
    }

    /// <summary>
    /// All four corners are transformed because rotation or flipping can move any source corner to
    /// the top-left.
    /// </summary>
    private AnnotationRect SourceRectToOrientedLocalRect(
        double sourceLeft,
        double sourceTop,
        double sourceWidth,
        double sourceHeight)
    {
        var points = new[]
        {
            SourceToOrientedLocal(new AnnotationPoint(sourceLeft, sourceTop)),
            SourceToOrientedLocal(new AnnotationPoint(sourceLeft + sourceWidth, sourceTop)),
            SourceToOrientedLocal(new AnnotationPoint(sourceLeft, sourceTop + sourceHeight)),
            SourceToOrientedLocal(new AnnotationPoint(sourceLeft + sourceWidth, sourceTop + sourceHeight))
        };
        // Taking the min and max over the corners yields an axis-aligned box with non-negative
        // width and height whatever the orientation.
        var left = points.Min(point => point.X);
        var top = points.Min(point => point.Y);
        var right = points.Max(point => point.X);
        var bottom = points.Max(point => point.Y);
        return new AnnotationRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// The caller owns the returned bitmap; if orienting throws, the new bitmap is disposed before
    /// the exception goes on.
    /// </summary>
    private static Bitmap CreateOrientedPreviewRegion(
        RenderedPreviewRegion rendered,
        CanvasVisualStyle style,
        bool premultipliedAlpha = false)
    {
        var oriented = ToBitmap(rendered.BgraPixels, rendered.Width, rendered.Height, premultipliedAlpha);
        try
        {
            OrientPreviewRegion(oriented, style);
            return oriented;
        }
        catch
        {
            oriented.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Rotation is applied before the flips, and that order decides where content ends up. A
    /// quarter or three-quarter turn also swaps the bitmap's width and height.
    /// </summary>
    private static void OrientPreviewRegion(Bitmap oriented, CanvasVisualStyle style)
    {
        // Only 1, 2 or 3 rotate; 0 and any value outside that range leave the pixels unrotated.
        // GDI+ Rotate90 turns clockwise.
        if (style.RotationQuarterTurns is >= 1 and <= 3)
        {
            oriented.RotateFlip(style.RotationQuarterTurns switch
            {
                1 => RotateFlipType.Rotate90FlipNone,
                2 => RotateFlipType.Rotate180FlipNone,
                _ => RotateFlipType.Rotate270FlipNone
            });
        }

        // Flips mirror the already rotated bitmap, horizontal first and then vertical.
        if (style.FlipHorizontal)
        {
            oriented.RotateFlip(RotateFlipType.RotateNoneFlipX);
        }

        if (style.FlipVertical)
        {
            oriented.RotateFlip(RotateFlipType.RotateNoneFlipY);
        }
    }

    /// <summary>
    /// Chooses one overlay in order: nothing for an empty image rect, the group overlay, nothing
    /// for no selection, the inline text editor, arrow dots, and otherwise an outline with label
    /// and handles.
    /// </summary>
    private void DrawSelectionOverlay(Graphics graphics, Rectangle imageRect)
    {
        // Clearing the label rect first means no stale label area is left behind by any of the
        // early returns.
        _lastSelectionLabelBounds = Rectangle.Empty;
        var selected = GetSelected();
        if (imageRect.IsEmpty)
        {
            return;
        }

        if (IsMultiSelection)
        {
            DrawGroupSelectionOverlay(graphics, imageRect);
            return;
        }

        if (selected is null)
        {
            return;
        }

        // Chrome scales with DPI and never shrinks below its 96-DPI size; for example, 144 DPI
        // gives 1.5.
        var scale = Math.Max(1f, _canvas.DeviceDpi / 96f);
        // Only the text object being edited inline gets the edit overlay; other text objects get
        // the normal outline.
        if (selected is TextAnnotation inlineText && inlineText.Id == _textEditId)
        {
            DrawTextEditOverlay(graphics, imageRect, inlineText, scale);
            return;
        }

        if (selected is ArrowAnnotation arrowHandles)
        {
            DrawArrowHandles(graphics, imageRect, arrowHandles, scale);
            return;
        }

        var selectionPen = _editorPaint.Pen(_editorTheme.Accent, 1.5f * scale);
        var rect = SourceRectToClient(selected.Bounds, imageRect);
        // The || below skips the screen-quad call when the turned quad succeeds, so
        // _deviceChromeQuad keeps the turned corners for the rest of the method.
        var deviceQuad = selected.EffectiveRotationDegrees != 0 && TryTurnedClientQuad(selected, _deviceChromeQuad);
        // rotated is true when either helper filled the quad, and it decides both the outline
        // shape and where the scale handle goes.
        var rotated = deviceQuad || TryDeviceScreenQuad(selected.Bounds, _deviceChromeQuad);
        if (deviceQuad)
        {
            // A rotated object gets an anti-aliased outline along its turned quad.
            rect = QuadBounds(_deviceChromeQuad);
            var previousSmoothing = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.DrawPolygon(selectionPen, _deviceChromeQuad);
            graphics.SmoothingMode = previousSmoothing;
        }
        else if (rotated)
        {
            graphics.DrawPolygon(selectionPen, _deviceChromeQuad);
        }
        else
        {
            graphics.DrawRectangle(selectionPen, rect);
        }
        DrawSelectionLabel(graphics, rect, GetInspectorTitle(selected), scale);

        // A detached loupe also shows its dotted source area with a round handle at its center.
        if (selected is LoupeAnnotation loupe && !IsLoupeAttached(loupe))
        {
            var sourceRect = SourceRectToClient(loupe.SourceRect, imageRect);
            using var sourcePen = new Pen(_editorTheme.Accent, Math.Max(1, scale))
            {
                DashStyle = DashStyle.Dot
            };
            graphics.DrawRectangle(sourcePen, sourceRect);
            var sourceCenter = new Point(sourceRect.Left + (sourceRect.Width / 2), sourceRect.Top + (sourceRect.Height / 2));
            var sourceCenterBrush = _editorPaint.Brush(CanvasHandleInk);
            DrawCircleHandle(graphics, sourceCenter, sourceCenterBrush, scale);
        }

        // On a quad the scale handle sits on the quad's third corner; a plain box uses its bottom-right.
        var scaleHandle = selected switch
        {
            LineAnnotation line => SourceToClient(line.End, imageRect),
            RulerAnnotation ruler => SourceToClient(ruler.End, imageRect),
            _ => rotated ? Point.Round(_deviceChromeQuad[2]) : new Point(rect.Right, rect.Bottom)
        };
        // The scale handle is a 9-dip white square with an accent border, the same look
        // DrawSquareHandle gives.
        var handleRect = CenteredHandleRectangle(scaleHandle, 9f, scale);
        var handleBrush = _editorPaint.Brush(Color.White);
        graphics.FillRectangle(handleBrush, handleRect);
        var borderPen = _editorPaint.Pen(_editorTheme.Accent, 1.5f * scale);
        graphics.DrawRectangle(borderPen, handleRect);

        // The rotate handle is drawn last so it sits above the outline and scale handle.
        if (selected.SupportsRotation)
        {
            DrawRotateHandle(graphics, selected, scale);
        }
    }

    /// <summary>
    /// Draws the translucent rubber band between the drag start and the current pointer in source
    /// coordinates.
    /// </summary>
    private void DrawMarqueeOverlay(
        Graphics graphics,
        Rectangle imageRect,
        AnnotationPoint start,
        AnnotationPoint current,
        float scale)
    {
        // RectFromPoints accepts either drag direction. The client rect is only used when no
        // device quad is available.
        var selection = SourceRectToClient(RectFromPoints(start, current), imageRect);
        using var fill = new SolidBrush(Color.FromArgb(40, _editorTheme.Accent));
        using var border = new Pen(_editorTheme.Accent, Math.Max(1, scale))
        {
            DashStyle = DashStyle.Dash
        };

        // The rubber band rotates with the canvas content rather than staying axis-aligned to the window.
        if (TryDeviceScreenQuad(RectFromPoints(start, current), _deviceChromeQuad))
        {
            graphics.FillPolygon(fill, _deviceChromeQuad);
            graphics.DrawPolygon(border, _deviceChromeQuad);
            return;
        }

        graphics.FillRectangle(fill, selection);
        graphics.DrawRectangle(border, selection);
    }

    /// <summary>
    /// Each selected object gets its own dashed box of its visual bounds, and the union of those
    /// boxes anchors a single label.
    /// </summary>
    private void DrawGroupSelectionOverlay(Graphics graphics, Rectangle imageRect)
    {
        var scale = Math.Max(1f, _canvas.DeviceDpi / 96f);
        using var pen = new Pen(_editorTheme.Accent, 1.5f * scale)
        {
            DashStyle = DashStyle.Dash
        };

        Rectangle bounds = Rectangle.Empty;
        // The union starts from the first box instead of Rectangle.Empty, which would otherwise
        // pull the union toward the origin.
        foreach (var annotation in GetSelectedObjects())
        {
            var rect = SourceRectToClient(annotation.VisualBounds, imageRect);
            graphics.DrawRectangle(pen, rect);
            bounds = bounds.IsEmpty ? rect : Rectangle.Union(bounds, rect);
        }

        if (!bounds.IsEmpty)
        {
            // The count comes from the editor state rather than from the number of boxes drawn.
            DrawSelectionLabel(graphics, bounds, $"{_editorState.SelectionCount} objects", scale);
        }
    }

    /// <summary>
    /// Keeps the document's object order, not the order in which objects were selected.
    /// </summary>
    private List<AnnotationObject> GetSelectedObjects()
    {
        return _document.Objects
            .Where(annotation => _editorState.IsSelected(annotation.Id))
            .ToList();
    }

    /// <summary>
    /// A single selection still uses the single-object overlay.
    /// </summary>
    private bool IsMultiSelection => _editorState.SelectionCount > 1;

    /// <summary>
    /// Turns a finished drag into a selection, or treats a drag that is too small as a click on the
    /// base image.
    /// </summary>
    private void CommitMarqueeSelection(AnnotationPoint start, AnnotationPoint end)
    {
        var rect = RectFromPoints(start, end);
        // A drag counts as a click only when both sides are under the 3-unit hit tolerance; a long
        // thin drag still selects. The click path sets the base image flag and leaves the selected
        // ids untouched here.
        if (rect.Width < GetSourceHitTolerance(3) && rect.Height < GetSourceHitTolerance(3))
        {
            _editorState.BaseImageSelected = true;
            QueueInspectorSyncAfterPaint();
            RefreshLayerSelectionStyles();
            return;
        }

        // A marquee picks only what the active element scope may touch.
        var deviceEdit = DeviceEditActive;
        var onScene = DeviceMappingOnScene;
        // Hits use inclusive visual-bounds overlap. While device editing is on, only objects on
        // the same side of the device scene as the current mapping are kept.
        var hits = _document.Objects
            .Where(annotation => RectsIntersect(annotation.VisualBounds, rect))
            .Where(annotation => !deviceEdit || AnnotationCompositor.IsDeviceSceneObject(annotation) == onScene)
            .Select(annotation => annotation.Id)
            .ToList();
        var extendSelection = (Control.ModifierKeys & Keys.Shift) != 0;
        if (extendSelection)
        {
            // With Shift the earlier ids are appended after the new hits, so hits[^1] and the
            // primary selection become the last earlier id. Ids that were hit and already selected
            // appear twice in the list.
            hits.AddRange(_editorState.SelectedIds);
        }

        // With no hits and no Shift the selection is cleared and the base image becomes selected.
        _editorState.SetSelection(hits, hits.Count > 0 ? hits[^1] : null);
        _editorState.BaseImageSelected = hits.Count == 0;
        QueueInspectorSyncAfterPaint();
        RefreshLayerSelectionStyles();
    }

    /// <summary>
    /// Comparisons are inclusive, so rectangles that only touch count; for example, a right edge at
    /// 10 meets a left edge at 10.
    /// </summary>
    private static bool RectsIntersect(AnnotationRect first, AnnotationRect second)
    {
        return first.Left <= second.Right
            && first.Right >= second.Left
            && first.Top <= second.Bottom
            && first.Bottom >= second.Top;
    }

    /// <summary>
    /// Lays out the accent label above the bounds when it fits, otherwise just inside their top
    /// edge, and records its rect.
    /// </summary>
    private void DrawSelectionLabel(Graphics graphics, Rectangle bounds, string text, float scale)
    {
        // The font is created on first use and kept for later paints.
        _selectionOverlayFont ??= AppTypography.Create(8f, UiFontWeight.SemiBold, GraphicsUnit.Point);
        var horizontalPadding = Math.Max(4, (int)Math.Round(6 * scale));
        var verticalPadding = Math.Max(2, (int)Math.Round(3 * scale));
        var gap = Math.Max(2, (int)Math.Round(4 * scale));
        var textSize = AppTypography.MeasureSingleLine(graphics, text, _selectionOverlayFont);
        var width = Math.Max(1, textSize.Width + (horizontalPadding * 2));
        var height = Math.Max(1, textSize.Height + (verticalPadding * 2));
        width = Math.Min(width, Math.Max(1, _canvas.ClientSize.Width));
        height = Math.Min(height, Math.Max(1, _canvas.ClientSize.Height));
        // The label is narrowed to the canvas width, and its left edge is clamped so the whole
        // label stays on the canvas.
        var x = Math.Clamp(bounds.Left, 0, Math.Max(0, _canvas.ClientSize.Width - width));
        var aboveTop = bounds.Top - height - gap;
        // At scale 1 the padding is 6 and 3 and the gap 4, so 60x14 text gives a 72x20 label. With
        // bounds.Top at 10, aboveTop is -14, so the label goes to y 14, inside the bounds.
        var y = aboveTop >= 0
            ? aboveTop
            : Math.Clamp(
                bounds.Top + gap,
                0,
                Math.Max(0, _canvas.ClientSize.Height - height));
        var labelRect = new Rectangle(x, y, width, height);
        _lastSelectionLabelBounds = labelRect;

        // Corner radius scales with DPI but is at least 3 pixels.
        using var path = RoundedPath(labelRect, Math.Max(3, (int)Math.Round(6 * scale)));
        var background = _editorPaint.Brush(_editorTheme.Accent);
        graphics.FillPath(background, path);
        AppTypography.DrawText(
            graphics,
            text,
            _selectionOverlayFont,
            new Rectangle(labelRect.Left + horizontalPadding, labelRect.Top, Math.Max(1, labelRect.Width - (horizontalPadding * 2)), labelRect.Height),
            _editorTheme.AccentText,
            StringAlignment.Near,
            StringAlignment.Center,
            false,
            true);
    }

    /// <summary>
    /// Gives an arrow three round handles: accent dots at both ends and a differently colored dot
    /// at the bend point.
    /// </summary>
    private void DrawArrowHandles(Graphics graphics, Rectangle imageRect, ArrowAnnotation arrow, float scale)
    {
        var start = SourceToClient(arrow.Start, imageRect);
        var end = SourceToClient(arrow.End, imageRect);
        var bend = SourceToClient(ArrowBendPoint(arrow), imageRect);
        // Anti-aliasing is turned on only for the dots, and the saved state then restores the
        // caller's modes.
        var graphicsState = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        DrawArrowDot(graphics, start, _editorTheme.Accent, scale);
        DrawArrowDot(graphics, end, _editorTheme.Accent, scale);
        DrawArrowDot(graphics, bend, ArrowBendDotColor, scale);
        graphics.Restore(graphicsState);
    }

    /// <summary>Draws one arrow endpoint/bend handle: a white disc around a center filled with the given color.</summary>
    private void DrawArrowDot(Graphics graphics, PointF point, Color fill, float scale)
    {
        // At scale 1 the white disc has radius 6.5 and the colored center 4.5, leaving a 2-pixel
        // white ring.
        var radius = 6.5f * scale;
        // A soft dark backing keeps the white disc legible against both the snapshot and dark canvas backgrounds.
        using (var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
        {
            // The shadow is half a scale unit wider in radius on every side and its center sits
            // one scale unit lower, so it shows mostly below the disc.
            graphics.FillEllipse(
                shadow,
                point.X - radius - (0.5f * scale),
                point.Y - radius + (0.5f * scale),
                (2 * radius) + scale,
                (2 * radius) + scale);
        }

        graphics.FillEllipse(
            _editorPaint.Brush(Color.White),
            point.X - radius,
            point.Y - radius,
            2 * radius,
            2 * radius);
        // The colored center is two scale units smaller in radius than the white disc.
        var inner = radius - (2f * scale);
        graphics.FillEllipse(_editorPaint.Brush(fill), point.X - inner, point.Y - inner, 2 * inner, 2 * inner);
    }

    /// <summary>
    /// Draws a 9-dip filled square with an accent border centered on the point.
    /// </summary>
    private void DrawSquareHandle(Graphics graphics, Point point, Brush brush, float scale)
    {
        var handleRect = CenteredHandleRectangle(point, 9f, scale);
        graphics.FillRectangle(brush, handleRect);
        var resizePen = _editorPaint.Pen(_editorTheme.Accent, 1.5f * scale);
        graphics.DrawRectangle(resizePen, handleRect);
    }

    /// <summary>
    /// Draws an 11-dip filled circle with an accent border, slightly larger than the square handle.
    /// </summary>
    private void DrawCircleHandle(Graphics graphics, Point point, Brush brush, float scale)
    {
        var handleRect = CenteredHandleRectangle(point, 11f, scale);
        graphics.FillEllipse(brush, handleRect);
        var resizePen = _editorPaint.Pen(_editorTheme.Accent, 1.5f * scale);
        graphics.DrawEllipse(resizePen, handleRect);
    }

    /// <summary>
    /// Size is at least 3 pixels. Math.Round rounds halves to even, so 9 dips at scale 1.5 gives 14
    /// and the rect starts 7 pixels left of the point; at scale 1 a 9-pixel square starts 4 left,
    /// centering the point.
    /// </summary>
    private static Rectangle CenteredHandleRectangle(Point point, float sizeDips, float scale)
    {
        var size = Math.Max(3, (int)Math.Round(sizeDips * scale));
        return new Rectangle(
            point.X - (size / 2),
            point.Y - (size / 2),
            size,
            size);
    }

    /// <summary>
    /// Converts dips to device pixels with the same floor of 1x as the overlays, and never returns
    /// below 1; for example, 4 dips at 120 DPI gives 5.
    /// </summary>
    private int ScaleCanvasDip(int dips)
    {
        return Math.Max(1, (int)Math.Round(dips * Math.Max(1d, _canvas.DeviceDpi / 96d)));
    }
}
