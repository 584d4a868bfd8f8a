/*
 * Builds an exported frame from an editable project document. The base image is rendered, cut to
 * the style-expanded canvas, and areas grown past the capture are filled with each edge's dominant
 * color. Annotations are then drawn, corners that match a rounded mask baked into the capture are
 * rounded, and the canvas orientation is applied before the card is presented over a backdrop.
 * Device and tilt styles go to their own renderers, and an untouched sRGB capture is wrapped
 * directly. The backdrop can be prepared on a worker task while the card renders, and paste-fill
 * measurements are cached per base frame.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    private const long ExactInteractionBlurPixels = 600_000;
    private const int ParallelBlurMinimumPixels = 20_000;
    private const int MaximumCachedBackdropBytes = 64 * 1024 * 1024;
    private const long MaximumShadowMaskBytes = 64L * 1024 * 1024;
    private const int BlurColumnBand = 64;
    private const int MaximumHeldCardBytes = 64 * 1024 * 1024;
    private static AnnotationNativeRenderResources? s_textEditResources;

    /// <summary>
    /// Each call builds its own renderer for the requested crop and disposes it as soon as Render
    /// returns.
    /// </summary>
    public static RenderedPreviewRegion RenderPreviewRegion(
        EditableProjectDocument document,
        ImagePixelRect requestedCrop)
    {
        // The preview renderer is given no decoded-image cache.
        using var renderer = new PreviewRegionRenderer(null);
        return renderer.Render(document, requestedCrop);
    }

    /// <summary>
    /// Public entry point that creates native render resources just for this call and disposes them
    /// on return. The base image comes from ImageTransformPipeline, and no decoded-image cache is
    /// supplied.
    /// </summary>
    public static RenderedFrame Render(
        EditableProjectDocument document,
        ExportRecipe requestedRecipe)
    {
        // The using declaration keeps the resources alive across the whole overload call,
        // including any parallel backdrop work it waits on.
        using var resources = new AnnotationNativeRenderResources();
        return Render(
            document,
            requestedRecipe,
            static (original, recipe) => ImageTransformPipeline.Render(original, recipe),
            resources,
            null);
    }

    /// <summary>
    /// The routing order matters: device style, then tilt, then the untouched-capture shortcut, and
    /// only then the flat card path. Each earlier route that produces a frame ends the call.
    /// </summary>
    internal static RenderedFrame Render(
        EditableProjectDocument document,
        ExportRecipe requestedRecipe,
        Func<AcquiredFrame, ExportRecipe, RenderedFrame> renderTransformedBase,
        AnnotationNativeRenderResources resources,
        AnnotationDecodedImageCache? decodedImages)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(renderTransformedBase);
        ArgumentNullException.ThrowIfNull(resources);

        // Both inputs are normalized up front, so every style and scale check below sees canonical
        // values.
        document = document.Normalize();
        var recipe = requestedRecipe.Normalize();
        // A flat tilt preview suppresses both the device and the tilt renderers and forces the
        // flat path.
        if ((document.CanvasStyle?.Device.Enabled ?? false) && !recipe.FlatTilt3DPreview)
        {
            var deviceFrame = RenderDevice(document, recipe, renderTransformedBase, resources, decodedImages, true);
            // A null device frame is not an error; control falls through to the tilt and flat
            // paths.
            if (deviceFrame != null)
            {
                return deviceFrame;
            }
        }
        if ((document.CanvasStyle?.Tilt3D.Enabled ?? false) && !recipe.FlatTilt3DPreview)
        {
            return RenderTilt3D(
                document,
                recipe,
                renderTransformedBase,
                resources,
                decodedImages);
        }
        // Only a document with no edits, no canvas styling, 1x sRGB output and an exactly sized
        // pixel array takes this shortcut.
        if (TryRenderNoOpFreshCapture(document, recipe, out var noOpFrame))
        {
            return noOpFrame;
        }

        var scale = recipe.ScaleFactor;
        var canvasStyle = document.CanvasStyle ?? CanvasVisualStyle.Default;
        var workingCrop = GetExpandedCanvasCrop(document.CropBounds, canvasStyle);
        // With annotation shadows held, backdrop preparation gets no native resources.
        var annotationBackdropResources = recipe.HoldAnnotationShadows ? null : resources;
        // A card held from an earlier call for this document and recipe skips the whole base and
        // annotation render. Otherwise its size is predicted from the crop so the layout can be
        // computed before the card exists.
        var held = TryReuseHeldCard(resources, document, recipe);
        int heldWidth;
        int heldHeight;
        if (held != null)
        {
            (heldWidth, heldHeight) = (held.Width, held.Height);
        }
        else
        {
            (heldWidth, heldHeight) = OrientedCardSize(workingCrop, canvasStyle, scale);
        }
        var presentationLayout = GetCanvasPresentationLayout(
            heldWidth,
            heldHeight,
            canvasStyle,
            scale);
        // The backdrop is prepared in parallel only when no card was reused and the style has no
        // background image bytes; every other case prepares it synchronously below.
        var backdropTask = (held == null && canvasStyle.BackgroundImagePng.Length == 0)
            ? Task.Run(() => PreparePresentationBackdrop(
                canvasStyle,
                scale,
                presentationLayout,
                decodedImages,
                annotationBackdropResources))
            : null;
        AnnotatedCard annotated;
        try
        {
            annotated = held ?? RenderAnnotatedCard(document, recipe, renderTransformedBase, resources, decodedImages);
        }
        catch
        {
            // If card rendering fails, the backdrop task is still awaited so it does not run on
            // unobserved. Its own failure is discarded, and the bare throw rethrows the card error
            // with its stack intact.
            try
            {
                backdropTask?.Wait();
            }
            catch (AggregateException)
            {
            }

            throw;
        }

        // The card is held whether it was reused or freshly rendered, so the next matching call
        // can skip rendering.
        HoldCard(resources, document, recipe, annotated);
        var baseFrame = annotated.BaseFrame;
        var composed = annotated.Pixels;
        var width = annotated.Width;
        var height = annotated.Height;
        // GetResult blocks until the parallel backdrop is ready and surfaces its exception
        // directly rather than wrapped in an AggregateException.
        var backdrop = backdropTask?.GetAwaiter().GetResult();
        // The parallel backdrop is kept only when the predicted card size matches the real one.
        // For example, a prediction of 1200x1600 against an actual 1600x1200 card rebuilds both
        // the layout and the backdrop.
        if (backdropTask == null || presentationLayout.ContentWidth != width || presentationLayout.ContentHeight != height)
        {
            presentationLayout = GetCanvasPresentationLayout(
                width,
                height,
                canvasStyle,
                scale);
            backdrop = PreparePresentationBackdrop(
                canvasStyle,
                scale,
                presentationLayout,
                decodedImages,
                annotationBackdropResources);
        }

        // From here on, width and height describe the presented canvas, which includes padding,
        // rather than the card.
        var presented = ApplyCanvasPresentation(
            composed,
            width,
            height,
            canvasStyle,
            scale,
            presentationLayout,
            backdrop);
        composed = presented.Pixels;
        width = presented.Width;
        height = presented.Height;
        // Annotations lying in the presentation padding are composited after presentation, using
        // the unscaled expanded crop to place them.
        var withAnnotations = CompositePresentationPaddingAnnotations(
            composed,
            width,
            height,
            document,
            workingCrop,
            canvasStyle,
            scale,
            presentationLayout,
            resources);

        // The label records the document's own crop, not the expanded one, together with the
        // canvas settings.
        var transformLabel = BuildAnnotationTransformLabel(baseFrame, document);
        return new RenderedFrame(
            withAnnotations,
            width,
            height,
            baseFrame.RenderGraph,
            recipe,
            baseFrame.ColorSpace,
            transformLabel);
    }

    // The oriented dimensions of the expanded crop at the given scale.
    private static (int Width, int Height) OrientedCardSize(
        ImagePixelRect workingCrop,
        CanvasVisualStyle style,
        int scale)
    {
        // Checked multiplication throws OverflowException instead of wrapping when a large crop is
        // scaled.
        var cardWidth = checked(workingCrop.Width * scale);
        var cardHeight = checked(workingCrop.Height * scale);
        var cardQuarterTurns = style.Normalize().RotationQuarterTurns;
        // Odd quarter turns swap the axes. For example, an 800x600 crop at scale 2 becomes
        // 1600x1200, and with one turn the result is 1200x1600.
        return cardQuarterTurns is 1 or 3 ? (cardHeight, cardWidth) : (cardWidth, cardHeight);
    }

    // Renders the base frame at the requested scale, crops it to the
    // expanded canvas, draws annotations and paste rounding, and applies
    // the canvas orientation — the annotated card alone, before the canvas
    // presentation composites it over the backdrop.
    private static AnnotatedCard RenderAnnotatedCard(
        EditableProjectDocument document,
        ExportRecipe recipe,
        Func<AcquiredFrame, ExportRecipe, RenderedFrame> renderTransformedBase,
        AnnotationNativeRenderResources resources,
        AnnotationDecodedImageCache? decodedImages)
    {
        // The base is always rendered as the Original variant, whatever variant the recipe
        // requests.
        var baseFrame = renderTransformedBase(
            document.Original,
            recipe with { RenderVariant = RenderVariant.Original });
        var scale = recipe.ScaleFactor;
        var originalCrop = document.CropBounds;
        var canvasStyle = document.CanvasStyle ?? CanvasVisualStyle.Default;
        var workingCrop = GetExpandedCanvasCrop(originalCrop, canvasStyle);
        var width = checked(workingCrop.Width * scale);
        var height = checked(workingCrop.Height * scale);
        // An empty canvas is rejected before any pixel buffer is allocated.
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException("The annotation canvas crop is empty.");
        }
        // The scaled canvas may have negative coordinates or run past the base frame where
        // expansion grows it beyond the capture; CropPixelsAllowOutside handles those areas.
        var scaledCrop = checked(new ImagePixelRect(
            workingCrop.Left * scale,
            workingCrop.Top * scale,
            workingCrop.Right * scale,
            workingCrop.Bottom * scale));
        // The base frame object serves as the paste-fill cache key, so the edge measurement done
        // here is reused by the corner rounding below.
        var pixels = CropPixelsAllowOutside(
            baseFrame.BgraPixels.Span,
            baseFrame.Width,
            baseFrame.Height,
            scaledCrop,
            canvasStyle,
            baseFrame,
            scaledCrop,
            scale);
        if (document.Objects.Count > 0)
        {
            // Annotations are drawn against the expanded crop so their coordinates land inside the
            // padded card. Lighting is still derived from the unmodified document.
            var paddedDocument = document with { CropBounds = workingCrop };
            pixels = DrawAnnotations(pixels, width, height, paddedDocument, scale, resources, RenderQuality.Final, decodedImages, CreateAnnotationLight(document));
        }
        // Rounding runs after annotations, so annotation pixels drawn in a rounded corner have
        // their alpha scaled along with the capture.
        RoundPasteCanvasCorners(
            pixels,
            scaledCrop,
            scaledCrop,
            baseFrame.BgraPixels.Span,
            baseFrame.Width,
            baseFrame.Height,
            canvasStyle,
            baseFrame,
            scale);
        // Orientation is applied last, which lets annotations and rounding work in unrotated
        // capture coordinates.
        var presented = ApplyCanvasOrientation(pixels, width, height, canvasStyle);
        return new AnnotatedCard(baseFrame, presented.Pixels, presented.Width, presented.Height);
    }

    private static string BuildAnnotationTransformLabel(RenderedFrame baseFrame, EditableProjectDocument document)
    {
        var crop = document.CropBounds;
        // Every number is formatted with the invariant culture so the label does not vary with
        // locale. Fractional inset and expansion keep up to three decimals; for example, 2.5
        // prints as "2.5" and 3 prints as "3".
        return string.Concat(
            baseFrame.TransformLabel,
            ";crop:",
            crop.Left.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ",",
            crop.Top.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ",",
            crop.Width.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "x",
            crop.Height.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ";annotations:",
            document.Objects.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ";canvas-inset:",
            (document.CanvasStyle?.InsetPixels ?? 0).ToString(
                "0.###",
                System.Globalization.CultureInfo.InvariantCulture),
            ";canvas-expansion:",
            (document.CanvasStyle?.ExpansionPixels ?? 0).ToString(
                "0.###",
                System.Globalization.CultureInfo.InvariantCulture),
            ";rotation-quarter-turns:",
            (document.CanvasStyle?.RotationQuarterTurns ?? 0).ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            ";flip-horizontal:",
            (document.CanvasStyle?.FlipHorizontal ?? false) ? "1" : "0",
            ";flip-vertical:",
            (document.CanvasStyle?.FlipVertical ?? false) ? "1" : "0");
    }

    private static bool TryRenderNoOpFreshCapture(
        EditableProjectDocument document,
        ExportRecipe recipe,
        out RenderedFrame frame)
    {
        // On every false return the out value is left as a null placeholder that callers must not
        // read.
        frame = null!;
        var original = document.Original;
        if (document.Objects.Count != 0
            || document.CropBounds != ImagePixelRect.WholeFrame(original)
            || !IsNoOpCanvasStyle(document.CanvasStyle ?? CanvasVisualStyle.Default)
            || recipe.Scale != ExportScale.OneX
            || recipe.ColorMode != ExportColorMode.SdrSrgb
            || recipe.TextFringeCleanup
            || recipe.RenderVariant != RenderVariant.Original
            || original.HasHighPrecisionPixels
            || !string.Equals(original.ColorSpace, "sRGB", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A tightly packed BGRA buffer of width times height times 4 bytes is the only shape
        // accepted.
        var byteCount = checked(original.Width * original.Height * 4);
        // The memory must be backed by an array starting at offset 0 whose length equals the image
        // size exactly, so that array itself can be passed to the frame without copying here.
        if (original.BgraPixels.Length != byteCount
            || !System.Runtime.InteropServices.MemoryMarshal.TryGetArray(
                original.BgraPixels,
                out var segment)
            || segment.Array is null
            || segment.Offset != 0
            || segment.Count != byteCount
            || segment.Array.Length != byteCount)
        {
            return false;
        }

        var crop = document.CropBounds;
        var renderGraph = EnhancedRenderGraph.CreateOriginalOnly(original);
        // The label has the same field layout as BuildAnnotationTransformLabel, with every canvas
        // field at zero.
        var label = "sRGB;crop:" +
            crop.Left.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
            crop.Top.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
            crop.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" +
            crop.Height.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ";annotations:0;canvas-inset:0;canvas-expansion:0;rotation-quarter-turns:0;flip-horizontal:0;flip-vertical:0";
        frame = new RenderedFrame(
            segment.Array,
            original.Width,
            original.Height,
            renderGraph,
            recipe,
            "sRGB",
            label);
        return true;
    }

    /// <summary>
    /// Every setting must be off or at its default, including shadow parameters that would have no
    /// effect while shadows are disabled.
    /// </summary>
    private static bool IsNoOpCanvasStyle(CanvasVisualStyle style)
    {
        style = style.Normalize();
        return !style.Tilt3D.Enabled
            && !style.Device.Enabled
            && style.FeatherRadius == 0
            && style.CornerRadius == 0
            && style.InsetPixels == 0
            && style.ExpansionPixels == 0
            && !style.HasPasteExpansion
            && style.BackgroundBgra is null
            && string.IsNullOrEmpty(style.BackgroundImageAssetEntryName)
            && style.BackgroundImagePng.Length == 0
            && style.BackgroundImageScaleMode == CanvasBackgroundImageScaleMode.Fill
            && style.BackgroundImageAlignment == CanvasBackgroundImageAlignment.Center
            && style.AspectRatio == 0
            && !style.Shadow
            && !style.Lighting.Enabled
            && style.ShadowAlpha == CanvasVisualStyle.Default.ShadowAlpha
            && style.ShadowBlur == CanvasVisualStyle.Default.ShadowBlur
            && style.ShadowOffsetX == CanvasVisualStyle.Default.ShadowOffsetX
            && style.ShadowOffsetY == CanvasVisualStyle.Default.ShadowOffsetY
            && style.RotationQuarterTurns == 0
            && !style.FlipHorizontal
            && !style.FlipVertical;
    }

    // Authored orientation applies after the expanded crop and the
    // annotation render: the quarter-turn first, then flips of the rotated
    // card, with dimensions per pixel order.
    private static CanvasPresentationResult ApplyCanvasOrientation(
        byte[] source,
        int width,
        int height,
        CanvasVisualStyle style)
    {
        // After normalization, turns 1 to 3 select a rotation, and any other value falls to the
        // identity branch.
        style = style.Normalize();
        var turns = style.RotationQuarterTurns;
        if (turns == 0 && !style.FlipHorizontal && !style.FlipVertical)
        {
            return new CanvasPresentationResult(source, width, height);
        }

        // The output buffer takes the rotated dimensions, while the loop walks the source in its
        // own width and height.
        var outputWidth = turns is 1 or 3 ? height : width;
        var outputHeight = turns is 1 or 3 ? width : height;
        var output = new byte[checked(outputWidth * outputHeight * 4)];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Destination of this source pixel under the quarter-turn.
                int rotatedX;
                int rotatedY;
                switch (turns)
                {
                    // One turn sends the source top-left to the output top-right. For a 3x2
                    // source, pixel (0,0) lands at (1,0) in the 2x3 output.
                    case 1:
                        rotatedX = height - 1 - y;
                        rotatedY = x;
                        break;
                    case 2:
                        rotatedX = width - 1 - x;
                        rotatedY = height - 1 - y;
                        break;
                    case 3:
                        rotatedX = y;
                        rotatedY = width - 1 - x;
                        break;
                    default:
                        rotatedX = x;
                        rotatedY = y;
                        break;
                }

                // Flips mirror the rotated card about its own center.
                if (style.FlipHorizontal)
                {
                    rotatedX = outputWidth - 1 - rotatedX;
                }

                if (style.FlipVertical)
                {
                    rotatedY = outputHeight - 1 - rotatedY;
                }

                // Each pixel is four bytes, so the offsets are pixel indices times 4.
                var sourceOffset = checked((y * width + x) * 4);
                var outputOffset = checked((rotatedY * outputWidth + rotatedX) * 4);
                source.AsSpan(sourceOffset, 4).CopyTo(output.AsSpan(outputOffset, 4));
            }
        }

        return new CanvasPresentationResult(output, outputWidth, outputHeight);
    }

    /// <summary>
    /// The crop must lie fully inside the source, because Slice throws for rows outside it.
    /// </summary>
    private static byte[] CropPixels(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int left,
        int top,
        int width,
        int height)
    {
        var rowBytes = checked(width * 4);
        var destination = new byte[checked(rowBytes * height)];
        for (var y = 0; y < height; y++)
        {
            var sourceOffset = checked(((top + y) * sourceWidth + left) * 4);
            source.Slice(sourceOffset, rowBytes).CopyTo(destination.AsSpan(checked(y * rowBytes), rowBytes));
        }

        return destination;
    }

    /// <summary>
    /// Areas of the crop outside the source stay zero, meaning transparent, unless paste-expansion
    /// fill covers them.
    /// </summary>
    private static byte[] CropPixelsAllowOutside(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int sourceHeight,
        ImagePixelRect crop,
        CanvasVisualStyle? style = null,
        object? frameKey = null,
        ImagePixelRect? canvas = null,
        int scale = 1)
    {
        // An empty crop yields an empty array rather than a zero-length row loop.
        if (crop.IsEmpty)
        {
            return [];
        }

        var destination = new byte[checked(crop.Width * crop.Height * 4)];
        PasteFillInfo? fill = null;
        // The order is fixed: fill the grown bands first, copy the captured pixels over the part
        // that overlaps the source, then patch the baked corner notches.
        if (style is not null && style.HasPasteExpansion && sourceWidth > 0 && sourceHeight > 0)
        {
            // Areas grown past the capture by paste expansion take the
            // dominant flat color of the capture edge they lie beyond.
            style = style.Normalize();
            fill = GetPasteFillInfo(source, sourceWidth, sourceHeight, frameKey, scale);
            FillPasteExpansion(destination, sourceWidth, sourceHeight, crop, style, fill);
        }

        var sourceFrame = new ImagePixelRect(0, 0, sourceWidth, sourceHeight);
        // Intersect takes the larger left and top edges and the smaller right and bottom edges;
        // IsEmpty is checked before any row is copied.
        var intersection = Intersect(crop, sourceFrame);
        if (intersection.IsEmpty)
        {
            return destination;
        }

        var rowBytes = checked(intersection.Width * 4);
        // These give where the first copied source pixel sits within the crop buffer. For example,
        // a crop starting at x = -10 places source column 0 at destination column 10.
        var destinationLeft = checked(intersection.Left - crop.Left);
        var destinationTop = checked(intersection.Top - crop.Top);
        for (var y = 0; y < intersection.Height; y++)
        {
            var sourceOffset = checked(((intersection.Top + y) * sourceWidth + intersection.Left) * 4);
            var destinationOffset = checked(((destinationTop + y) * crop.Width + destinationLeft) * 4);
            source.Slice(sourceOffset, rowBytes).CopyTo(destination.AsSpan(destinationOffset, rowBytes));
        }
        // A fill exists only when a style was given, which is why style can be dereferenced here.
        if (fill is not null)
        {
            FillBakedCornerNotches(
                destination,
                crop,
                canvas ?? crop,
                sourceWidth,
                sourceHeight,
                style!,
                fill);
        }

        return destination;
    }

    /// <summary>
    /// Results are cached by the frame object alone. CropPixelsAllowOutside and
    /// RoundPasteCanvasCorners both call this for one base frame, so the edges are measured once.
    /// </summary>
    private static PasteFillInfo GetPasteFillInfo(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int sourceHeight,
        object? frameKey,
        int scale)
    {
        if (frameKey is not null && PasteFillCache.TryGetValue(frameKey, out var cached))
        {
            return cached;
        }

        // Edges are ordered left, right, top, bottom; corners are ordered top-left, top-right,
        // bottom-left, bottom-right.
        var info = new PasteFillInfo(
            [
                DominantEdgeColor(source, sourceWidth, sourceHeight, 0, scale),
                DominantEdgeColor(source, sourceWidth, sourceHeight, 1, scale),
                DominantEdgeColor(source, sourceWidth, sourceHeight, 2, scale),
                DominantEdgeColor(source, sourceWidth, sourceHeight, 3, scale),
            ],
            [
                DetectBakedCorner(source, sourceWidth, sourceHeight, 0),
                DetectBakedCorner(source, sourceWidth, sourceHeight, 1),
                DetectBakedCorner(source, sourceWidth, sourceHeight, 2),
                DetectBakedCorner(source, sourceWidth, sourceHeight, 3),
            ]);
        if (frameKey is not null)
        {
            PasteFillCache.AddOrUpdate(frameKey, info);
        }

        return info;
    }

    // Which capture edges the canvas grows past under paste expansion.
    private static (bool Left, bool Right, bool Top, bool Bottom) PasteGrownSides(
        CanvasVisualStyle style,
        ImagePixelRect canvas,
        int sourceWidth,
        int sourceHeight)
    {
        // A side counts as grown only when paste expansion is set for it and the canvas actually
        // extends beyond that capture edge.
        return (
            style.PasteExpandLeft > 0 && canvas.Left < 0,
            style.PasteExpandRight > 0 && canvas.Right > sourceWidth,
            style.PasteExpandTop > 0 && canvas.Top < 0,
            style.PasteExpandBottom > 0 && canvas.Bottom > sourceHeight);
    }

    private static void FillPasteExpansion(
        byte[] output,
        int sourceWidth,
        int sourceHeight,
        ImagePixelRect crop,
        CanvasVisualStyle style,
        PasteFillInfo fill)
    {
        // Each band takes the dominant color of the capture edge it lies
        // beyond; in the corners the top and bottom bands take precedence.
        var edges = fill.Edges;
        // A band value of 0 means no fill. An edge whose measured color is 0 therefore stays
        // transparent as well.
        var leftBand = style.PasteExpandLeft > 0 && crop.Left < 0 ? edges[0] : 0;
        var rightBand = style.PasteExpandRight > 0 && crop.Right > sourceWidth ? edges[1] : 0;
        var topBand = style.PasteExpandTop > 0 && crop.Top < 0 ? edges[2] : 0;
        var bottomBand = style.PasteExpandBottom > 0 && crop.Bottom > sourceHeight ? edges[3] : 0;
        for (var y = 0; y < crop.Height; y++)
        {
            var sourceY = crop.Top + y;
            var insideVertically = sourceY >= 0 && sourceY < sourceHeight;
            // Rows above or below the capture take the top or bottom band for their whole width,
            // corners included.
            var verticalBand = sourceY < 0 ? topBand : sourceY >= sourceHeight ? bottomBand : 0U;
            for (var x = 0; x < crop.Width; x++)
            {
                var sourceX = crop.Left + x;
                var band = verticalBand;
                if (band == 0)
                {
                    // This falls back to the left or right band only when no vertical band applies
                    // to the row.
                    if (insideVertically && sourceX >= 0 && sourceX < sourceWidth)
                    {
                        // Inside the capture nothing is filled — skip past
                        // the rest of this visible run.
                        x = Math.Min(crop.Width, sourceWidth - crop.Left) - 1;
                        continue;
                    }

                    band = sourceX < 0 ? leftBand : sourceX >= sourceWidth ? rightBand : 0;
                }

                if (band == 0)
                {
                    continue;
                }

                var destinationOffset = (y * crop.Width + x) * 4;
                // The packed color is written low byte first, matching the byte order
                // DominantStripColor packs.
                output[destinationOffset] = (byte)(band & 0xFF);
                output[destinationOffset + 1] = (byte)((band >> 8) & 0xFF);
                output[destinationOffset + 2] = (byte)((band >> 16) & 0xFF);
                output[destinationOffset + 3] = (byte)((band >> 24) & 0xFF);
            }
        }
    }

    // Rounds the corners the grown canvas reveals past a baked capture mask;
    // corners the canvas still hard-crops away are already square.
    private static void RoundPasteCanvasCorners(
        byte[] pixels,
        ImagePixelRect crop,
        ImagePixelRect canvas,
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int sourceHeight,
        CanvasVisualStyle style,
        object? frameKey,
        int scale)
    {
        // Without paste expansion or without source pixels nothing is measured or changed.
        if (style is null || !style.HasPasteExpansion || sourceWidth <= 0 || sourceHeight <= 0)
        {
            return;
        }

        style = style.Normalize();
        var fill = GetPasteFillInfo(source, sourceWidth, sourceHeight, frameKey, scale);
        var grown = PasteGrownSides(style, canvas, sourceWidth, sourceHeight);
        for (var corner = 0; corner < 4; corner++)
        {
            // A null entry means the capture has no rounded corner there.
            var baked = fill.Corners[corner];
            if (baked is null)
            {
                continue;
            }

            var atRight = corner is 1 or 3;
            var atBottom = corner >= 2;
            // A corner is considered only when one of the sides meeting at it has grown.
            var expandHorizontal = atBottom ? grown.Bottom : grown.Top;
            var expandVertical = atRight ? grown.Right : grown.Left;
            if (!expandHorizontal && !expandVertical)
            {
                continue;
            }

            // A corner the canvas still crops inside the capture on either
            // axis keeps its captured pixels.
            var pastX = atRight ? canvas.Right < sourceWidth : canvas.Left > 0;
            var pastY = atBottom ? canvas.Bottom < sourceHeight : canvas.Top > 0;
            if (pastX || pastY)
            {
                continue;
            }

            // The mask is capped at half the smaller canvas side. For example, a 40-pixel baked
            // corner on a 60x50 canvas uses 25.
            var size = Math.Min(baked.Size, Math.Min(canvas.Width, canvas.Height) / 2);
            for (var row = 0; row < size; row++)
            {
                // Rows and columns count inward from the canvas corner and are then shifted into
                // crop coordinates. Positions outside the crop are skipped.
                var y = (atBottom ? canvas.Bottom - 1 - row : canvas.Top + row) - crop.Top;
                if (y < 0 || y >= crop.Height)
                {
                    continue;
                }
                for (var column = 0; column < size; column++)
                {
                    var x = (atRight ? canvas.Right - 1 - column : canvas.Left + column) - crop.Left;
                    if (x < 0 || x >= crop.Width)
                    {
                        continue;
                    }

                    // The mask was measured inward from the same corner, so its entry at (row,
                    // column) corresponds to this canvas pixel.
                    var covered = baked.Alpha[row * baked.Size + column];
                    if (covered == 255)
                    {
                        continue;
                    }

                    var offset = (y * crop.Width + x) * 4 + 3;
                    // Only alpha is scaled, leaving color bytes as they are. For example, coverage
                    // 128 on an opaque pixel gives alpha 128.
                    pixels[offset] = (byte)(pixels[offset] * covered / 255);
                }
            }
        }
    }

    // Measures the native capture's own rounded corner at this corner: the
    // run of non-opaque pixels from the corner along both edges, together
    // with the alpha mask of that square.
    private static BakedCorner? DetectBakedCorner(ReadOnlySpan<byte> source, int width, int height, int corner)
    {
        // Probing stops at 512 pixels or half the smaller side, and images under 4 pixels on a
        // side are never measured.
        var probeSize = Math.Min(512, Math.Min(width, height) / 2);
        if (probeSize < 2)
        {
            return null;
        }

        var atRight = corner is 1 or 3;
        var atBottom = corner >= 2;
        // Offset of the pixel at (dx, dy) from the corner, going inward.
        int Offset(int dx, int dy) => ((atBottom ? height - 1 - dy : dy) * width + (atRight ? width - 1 - dx : dx)) * 4;
        // The outermost corner pixel must be fully transparent for a baked corner to exist.
        if (source[Offset(0, 0) + 3] != 0)
        {
            return null;
        }

        // Each run counts pixels from the corner until the first fully opaque one, one along the
        // horizontal edge and one along the vertical edge.
        var topRun = 1;
        while (topRun < probeSize && source[Offset(topRun, 0) + 3] != 255)
        {
            topRun++;
        }

        var leftRun = 1;
        while (leftRun < probeSize && source[Offset(0, leftRun) + 3] != 255)
        {
            leftRun++;
        }

        var transparent = Math.Max(topRun, leftRun);
        // The corner is rejected when no opaque pixel appears within the probe, when the two runs
        // differ by more than 2, or when the diagonal midpoint is not opaque. For example, runs of
        // 12 and 11 give 12, and pixel (6,6) must be opaque.
        if (transparent >= probeSize || Math.Abs(topRun - leftRun) > 2 || source[Offset(transparent / 2, transparent / 2) + 3] != 255)
        {
            return null;
        }

        var padded = transparent;
        var alpha = new byte[padded * padded];
        var clean = true;
        for (var row = 0; row < padded; row++)
        {
            for (var column = 0; column < padded; column++)
            {
                var offset = Offset(column, row);
                var value = source[offset + 3];
                alpha[row * padded + column] = value;
                // The clean flag stays true only while no partly transparent pixel has a color
                // byte above its alpha plus one.
                if (value is > 0 and < 255
                    && Math.Max(source[offset], Math.Max(source[offset + 1], source[offset + 2])) > value + 1)
                {
                    clean = false;
                }
            }
        }

        return new BakedCorner(padded, alpha, clean);
    }

    // The image's flat backing color sits at the crop edges; the most
    // common flat color along an edge wins.
    private static uint DominantEdgeColor(ReadOnlySpan<byte> source, int width, int height, int edge, int scale)
    {
        const int PairsPerAxis = 4;
        // This length runs across the edge and bounds the strip depth; DominantStripColor walks
        // the other axis along the edge.
        var axisLength = edge < 2 ? width : height;
        // The strip starts a few pixels in and spans a scale-dependent depth. The clamp keeps
        // inset plus depth within the image; for example, scale 2 on a 1000-pixel width samples
        // columns 4 to 11.
        var margin = Math.Min(2 * Math.Max(1, scale), axisLength / 4);
        var stride = Math.Clamp(4 * Math.Max(1, scale), 1, Math.Max(1, axisLength - margin));

        // Only opaque pixels count first, quantized at 4 bits per channel so
        // small noise within one flat color does not split its vote. If no
        // opaque pixel remains, the unrestricted vote is the fallback.
        var bgra = DominantStripColor(source, width, height, edge, margin, stride, solidOnly: true);
        // A packed result is 0 only when nothing voted, because the alpha byte is at least 1.
        return bgra != 0 ? bgra : DominantStripColor(source, width, height, edge, 0, Math.Min(PairsPerAxis / 2, axisLength), solidOnly: false);
    }

    /// <summary>
    /// Pass 0 builds a histogram of the samples. Pass 1 picks the most-voted bucket, with ties
    /// going to the lowest index, and averages the full-precision bytes of the samples in it.
    /// </summary>
    private static uint DominantStripColor(ReadOnlySpan<byte> source, int width, int height, int edge, int inset, int depth, bool solidOnly)
    {
        const int Buckets = 1 << 12; // 4 bits per channel
        var axisLength = edge < 2 ? height : width;
        Span<int> histogram = stackalloc int[Buckets];
        // Clearing guarantees the stack buffer's counts start at zero.
        histogram.Clear();
        for (var pass = 0; pass < 2; pass++)
        {
            var winner = 0;
            if (pass == 1)
            {
                for (var index = 1; index < Buckets; index++)
                {
                    if (histogram[index] > histogram[winner])
                    {
                        winner = index;
                    }
                }
            }

            long red = 0, green = 0, blue = 0, alpha = 0, votes = 0;
            for (var step = 0; step < axisLength; step++)
            {
                for (var parallel = inset; parallel < inset + depth; parallel++)
                {
                    var x = edge switch
                    {
                        0 => parallel,
                        1 => width - 1 - parallel,
                        _ => step,
                    };
                    var y = edge switch
                    {
                        2 => parallel,
                        3 => height - 1 - parallel,
                        _ => step,
                    };
                    var offset = (y * width + x) * 4;
                    if (solidOnly && source[offset + 3] != 255)
                    {
                        continue;
                    }

                    // The bucket packs the high nibble of each of the first three bytes. For
                    // example, bytes 0xA7, 0x35 and 0xF0 give bucket 0xF3A.
                    var bucket = (source[offset] >> 4) | ((source[offset + 1] >> 4) << 4) | ((source[offset + 2] >> 4) << 8);
                    if (pass == 0)
                    {
                        histogram[bucket]++;
                    }
                    else if (bucket == winner)
                    {
                        red += source[offset];
                        green += source[offset + 1];
                        blue += source[offset + 2];
                        alpha += source[offset + 3];
                        votes++;
                    }
                }
            }

            if (pass == 1 && votes > 0)
            {
                // Channel means of the winning bucket.
                return (uint)(red / votes) | (uint)(green / votes) << 8 | (uint)(blue / votes) << 16 | (uint)Math.Max(1, alpha / votes) << 24;
            }
        }

        return 0;
    }

    private static ImagePixelRect GetExpandedCanvasCrop(
        ImagePixelRect crop,
        CanvasVisualStyle style)
    {
        return style.ExpandCanvas(crop);
    }

    private static ImagePixelRect Intersect(
        ImagePixelRect left,
        ImagePixelRect right) =>
        new(
            Math.Max(left.Left, right.Left),
            Math.Max(left.Top, right.Top),
            Math.Min(left.Right, right.Right),
            Math.Min(left.Bottom, right.Bottom));

    /// <summary>
    /// The test is inclusive, so bounds that merely touch the crop after padding still count.
    /// </summary>
    private static bool IsRelevantToPreviewCrop(
        AnnotationObject annotation,
        ImagePixelRect crop)
    {
        // Spotlight annotations are always treated as relevant, whatever their bounds.
        if (annotation is SpotlightAnnotation)
        {
            return true;
        }

        var bounds = annotation.VisualBounds;
        var effectPadding = GetPreviewEffectPadding(annotation);

        // Bounds are widened by the effect padding on every side. For example, a right edge of 90
        // with padding 12 reaches 102, which overlaps a crop starting at 100.
        return bounds.Right + effectPadding >= crop.Left &&
            bounds.Left - effectPadding <= crop.Right &&
            bounds.Bottom + effectPadding >= crop.Top &&
            bounds.Top - effectPadding <= crop.Bottom;
    }
}
