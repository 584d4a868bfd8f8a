/*
 * Performs CPU-side pixel work on 32-bit BGRA byte buffers for annotation rendering, plus the
 * Direct2D path for annotations drawn into presentation padding. Image-layer annotations are
 * composited in one of three ways: a straight row copy, nearest-neighbour sampling for upright
 * layers, or inverse rotation of each output pixel with bilinear sampling. Any drop shadow is
 * blended underneath first. Canvas presentation runs in stages: GetCanvasPresentationLayout sizes
 * the padded output, PreparePresentationBackdrop builds or copies a cached background and card
 * shadow, and ApplyCanvasPresentation writes the content into that backdrop buffer row by row in
 * parallel. The backdrop cache lives in the resources object's PresentationBackdrop slot.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using GaldaVio.Core;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Vortice.WIC;

namespace GaldaVio.Imaging;

// Image-, device- and Direct2D/WIC-coupled annotation rendering.
internal static partial class AnnotationCompositor
{
    /// <summary>
    /// Box-blurs one vertical strip of columns (bytes start to start+length of every row) with a
    /// running sum per byte, so each output costs the same whatever the radius. Bytes are summed
    /// independently, so each colour channel blurs on its own. Near the top and bottom the window
    /// is cut short and the divisor shrinks with it rather than repeating edge rows. With height 5
    /// and radius 1, row 0 averages rows 0–1 (extent 2) and row 1 averages rows 0–2 (extent 3).
    /// </summary>
    private static void BlurVerticalColumns(byte[] source, byte[] output, int rowBytes, int height, int radius, int start, int length)
    {
        // The pooled array may be longer than requested and holds leftover data, so only the first
        // length entries are used, and they are cleared before summing.
        long[] arrayPoolSums = ArrayPool<long>.Shared.Rent(length);
        try
        {
            Span<long> sums = arrayPoolSums.AsSpan(0, length);
            sums.Clear();
            // Primes the window for y = 0, which covers rows 0 through radius, capped at the last
            // row for images shorter than the radius.
            int first = Math.Min(height - 1, radius);
            for (int y = 0; y <= first; y++)
            {
                AccumulateBlurRow(sums, source.AsSpan(y * rowBytes + start, length), 1);
            }

            for (int y = 0; y < height; y++)
            {
                int y0 = Math.Max(0, y - radius);
                int y1 = Math.Min(height - 1, y + radius);
                // extent counts the rows actually inside the clipped window, which matches how
                // many rows are currently added into sums.
                int extent = y1 - y0 + 1;
                Span<byte> destination = output.AsSpan(y * rowBytes + start, length);
                for (int i = 0; i < length; i++)
                {
                    // Integer division truncates: a sum of 10 over 3 rows gives 3.
                    destination[i] = (byte)(sums[i] / extent);
                }

                // Slides the window for the next row: drop the row leaving at the top, then add
                // the row entering at the bottom, skipping either when it lies outside the image.
                int remove = y - radius;
                if (remove >= 0)
                {
                    AccumulateBlurRow(sums, source.AsSpan(remove * rowBytes + start, length), -1);
                }

                int add = y + radius + 1;
                if (add < height)
                {
                    AccumulateBlurRow(sums, source.AsSpan(add * rowBytes + start, length), 1);
                }
            }
        }
        finally
        {
            ArrayPool<long>.Shared.Return(arrayPoolSums);
        }
    }

    /// <summary>
    /// Adds (direction 1) or subtracts (direction -1) one row's bytes into the running sums; sums
    /// must be at least as long as row.
    /// </summary>
    private static void AccumulateBlurRow(Span<long> sums, ReadOnlySpan<byte> row, int direction)
    {
        for (int i = 0; i < row.Length; i++)
        {
            sums[i] += row[i] * direction;
        }
    }

    /// <summary>
    /// Replaces every pixel in region with opaque dark gray rather than blending, so none of the
    /// original colour survives. The noise comes from a Random seeded with the Guid's hash code, so
    /// one seed repeats the same pattern within a process. region must lie inside a buffer that is
    /// width pixels wide; offsets use checked arithmetic and throw on overflow.
    /// </summary>
    private static void SecureRedactRegion(byte[] pixels, int width, ImagePixelRect region, Guid seed)
    {
        Random random = new(seed.GetHashCode());
        for (int y = region.Top; y < region.Bottom; y++)
        {
            for (int x = region.Left; x < region.Right; x++)
            {
                int offset = checked((y * width + x) * 4);
                // Next(-5, 6) yields -5 through 5, so gray ranges from 33 to 43 and the clamp
                // never changes the value.
                int value = random.Next(-5, 6);
                byte gray = (byte)Math.Clamp(38 + value, 0, 255);
                pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = gray;
                pixels[offset + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Draws a PNG-backed image layer into the output pixels. Rotated layers go to
    /// CompositeTurnedImageLayer. Upright ones are clipped to the output rect and get their shadow
    /// first, so the image covers it. They are then either row-copied or sampled nearest-neighbour,
    /// with rounded-corner, feather and opacity coverage folded into the blend alpha.
    /// </summary>
    private static void CompositeImageLayer(
        byte[] pixels,
        int width,
        int height,
        ImagePixelRect crop,
        ImageLayerAnnotation annotation,
        int scale,
        AnnotationDecodedImageCache? decodedImages)
    {
        if (annotation.EncodedPng.Length == 0)
        {
            return;
        }

        if (annotation.EffectiveRotationDegrees != 0)
        {
            CompositeTurnedImageLayer(pixels, width, height, crop, annotation, scale, decodedImages);
            return;
        }

        ImagePixelRect target = ToOutputPixelRect(annotation.Rect, crop, width, height, scale);
        if (target.IsEmpty)
        {
            return;
        }

        if (annotation.Shadow)
        {
            DrawSoftRectangleShadow(pixels, width, height, target, annotation, scale);
        }

        // Uses the shared decode cache when one is supplied; with no cache, or when the cache
        // yields null, it decodes directly. A null result ends the method with nothing more drawn.
        DecodedAnnotationImage? decoded = decodedImages?.GetOrDecode(annotation.EncodedPng)
            ?? AnnotationDecodedImageCache.Decode(annotation.EncodedPng);
        if (decoded is null)
        {
            return;
        }

        byte[] image = decoded.BgraPixels;
        // bounds keeps the fractional, unclipped output rectangle that sampling and distance math
        // need, while target is the clipped integer pixel range actually visited.
        AnnotationRect bounds = ToOutputBounds(annotation.Rect, crop, scale);
        if (CanCopyImageLayerRows(annotation, decoded, bounds))
        {
            // Exact 1:1-versus-scale geometry with no opacity/shape effects:
            // a straight row copy instead of nearest-neighbour sampling plus a
            // per-pixel rounded-rect distance and premultiply-out/back blend.
            CopyImageLayerRows(pixels, width, decoded, target, bounds);
            return;
        }

        double feather = Math.Max(0, annotation.EffectiveFeatherRadius * scale);
        double radius = ClampCornerRadius(annotation.EffectiveCornerRadius * scale, bounds.Width, bounds.Height);
        for (int y = target.Top; y < target.Bottom; y++)
        {
            // Maps the output pixel centre back into the decoded image. Example: bounds top 10,
            // height 200, image height 100: y = 10 and 11 give source row 0 and y = 12 gives row
            // 1, so each source row fills two output rows. The clamp guards the edges.
            int sourceY = Math.Clamp((int)((y + 0.5 - bounds.Top) * decoded.Height / bounds.Height), 0, decoded.Height - 1);
            for (int x = target.Left; x < target.Right; x++)
            {
                int sourceX = Math.Clamp((int)((x + 0.5 - bounds.Left) * decoded.Width / bounds.Width), 0, decoded.Width - 1);
                double distance = SignedDistanceRoundedRect(x + 0.5, y + 0.5, bounds.Left, bounds.Top, bounds.Width, bounds.Height, radius);
                // Coverage comes from the signed distance to the rounded rectangle and the feather
                // width; pixels with no coverage are skipped before any source read.
                double coverage = RoundedRectCoverage(distance, feather);
                if (coverage <= 0)
                {
                    continue;
                }

                // The layer opacity scaled by coverage becomes the extra alpha BlendPixel applies
                // on top of the source pixel's own alpha.
                byte alpha = (byte)Math.Clamp((int)Math.Round(annotation.EffectiveOpacityAlpha * coverage), 0, 255);
                int sourceOffset = checked((sourceY * decoded.Width + sourceX) * 4);
                int destinationOffset = checked((y * width + x) * 4);
                BlendPixel(pixels, destinationOffset, image[sourceOffset], image[sourceOffset + 1], image[sourceOffset + 2], image[sourceOffset + 3], alpha);
            }
        }
    }

    /// <summary>
    /// Composites a rotated image layer by mapping each output pixel back into the layer's
    /// unrotated frame around its centre and testing it against the rounded rectangle there. Both
    /// the shadow and image passes scan the VisualBounds box, widened by a pixel; the shadow box
    /// also grows by its offset and blur. Both run rows in parallel, and each row writes only its
    /// own pixels.
    /// </summary>
    private static void CompositeTurnedImageLayer(
        byte[] pixels,
        int width,
        int height,
        ImagePixelRect crop,
        ImageLayerAnnotation annotation,
        int scale,
        AnnotationDecodedImageCache? decodedImages)
    {
        AnnotationRect bounds = ToOutputBounds(annotation.Rect, crop, scale);
        // A zero-size layer would make the source-to-output scale factors below divide by zero, so
        // it is dropped.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // target is the rotated layer's visual extent and only limits the scanned pixels; bounds
        // stays the unrotated rectangle that the distance tests use.
        AnnotationRect target = ToOutputBounds(annotation.VisualBounds, crop, scale);
        double centerX = bounds.Left + bounds.Width / 2;
        double centerY = bounds.Top + bounds.Height / 2;
        (double sin, double cos) = Math.SinCos(annotation.EffectiveRotationDegrees * Math.PI / 180);
        double cornerRadius = ClampCornerRadius(annotation.EffectiveCornerRadius * scale, bounds.Width, bounds.Height);
        // The shadow is the rotated rectangle displaced by the scaled offset, fading linearly with
        // outside distance up to blur pixels. It is blended as black before the image, so the
        // image lands on top.
        if (annotation.Shadow)
        {
            int blur = Math.Max(1, (int)Math.Round(annotation.ShadowBlur * scale));
            double shadowX = Math.Round(annotation.ShadowOffsetX * scale);
            double shadowY = Math.Round(annotation.ShadowOffsetY * scale);
            int shadowLeft = Math.Clamp((int)Math.Floor(target.Left + shadowX) - blur - 1, 0, width);
            int shadowRight = Math.Clamp((int)Math.Ceiling(target.Right + shadowX) + blur + 1, 0, width);
            int shadowTop = Math.Clamp((int)Math.Floor(target.Top + shadowY) - blur - 1, 0, height);
            int shadowBottom = Math.Clamp((int)Math.Ceiling(target.Bottom + shadowY) + blur + 1, 0, height);
            Parallel.For(shadowTop, shadowBottom, y =>
            {
                for (int x = shadowLeft; x < shadowRight; x++)
                {
                    // Removing the shadow offset first, then rotating by the inverse angle, turns
                    // this pixel into the layer's local coordinates.
                    double dx = x + 0.5 - shadowX - centerX;
                    double dy = y + 0.5 - shadowY - centerY;
                    double localX = centerX + dx * cos + dy * sin;
                    double localY = centerY - dx * sin + dy * cos;
                    double distance = Math.Max(0, SignedDistanceRoundedRect(localX, localY, bounds.Left, bounds.Top, bounds.Width, bounds.Height, cornerRadius));
                    if (distance > blur)
                    {
                        continue;
                    }

                    // Example: blur 4 and a pixel 2 pixels outside the edge give falloff 1 - 2/5 =
                    // 0.6; inside the shape the distance is clamped to 0, giving full ShadowAlpha.
                    double falloff = 1 - distance / (blur + 1);
                    byte alpha = (byte)Math.Clamp((int)Math.Round(annotation.ShadowAlpha * falloff), 0, 255);
                    if (alpha == 0)
                    {
                        continue;
                    }

                    BlendPixel(pixels, (y * width + x) * 4, 0, 0, 0, alpha, 255);
                }
            });
        }

        DecodedAnnotationImage? decoded = decodedImages?.GetOrDecode(annotation.EncodedPng)
            ?? AnnotationDecodedImageCache.Decode(annotation.EncodedPng);
        if (decoded is null)
        {
            return;
        }

        byte[] image = decoded.BgraPixels;
        int sourceWidth = decoded.Width;
        int sourceHeight = decoded.Height;
        double feather = Math.Max(0, annotation.EffectiveFeatherRadius * scale);
        byte opacity = annotation.EffectiveOpacityAlpha;
        double scaleX = sourceWidth / bounds.Width;
        double scaleY = sourceHeight / bounds.Height;
        int left = Math.Clamp((int)Math.Floor(target.Left) - 1, 0, width);
        int right = Math.Clamp((int)Math.Ceiling(target.Right) + 1, 0, width);
        int top = Math.Clamp((int)Math.Floor(target.Top) - 1, 0, height);
        int bottom = Math.Clamp((int)Math.Ceiling(target.Bottom) + 1, 0, height);

        Parallel.For(top, bottom, y =>
        {
            for (int x = left; x < right; x++)
            {
                double dx = x + 0.5 - centerX;
                double dy = y + 0.5 - centerY;
                // Inverse rotation turns the offset from the centre by the negative angle, so the
                // fixed, upright bounds can be tested instead of a rotated shape.
                double localX = centerX + dx * cos + dy * sin;
                double localY = centerY - dx * sin + dy * cos;
                double distance = SignedDistanceRoundedRect(localX, localY, bounds.Left, bounds.Top, bounds.Width, bounds.Height, cornerRadius);
                double coverage = RoundedRectCoverage(distance, feather);
                if (coverage <= 0)
                {
                    continue;
                }

                // The 0.5 shift aligns pixel centres: local coordinate bounds.Left + 0.5/scaleX
                // lands exactly on source column 0, and points between centres blend neighbours.
                SampleBilinear(
                    image,
                    sourceWidth,
                    sourceHeight,
                    (localX - bounds.Left) * scaleX - 0.5,
                    (localY - bounds.Top) * scaleY - 0.5,
                    out byte blue,
                    out byte green,
                    out byte red,
                    out byte alpha);
                if (alpha == 0)
                {
                    continue;
                }

                // Opacity times coverage is the layer alpha; the sampled pixel's own alpha is
                // passed separately.
                BlendPixel(pixels, (y * width + x) * 4, blue, green, red, alpha, (byte)Math.Clamp((int)Math.Round(opacity * coverage), 0, 255));
            }
        });
    }

    /// <summary>
    /// Bilinearly samples a BGRA image at continuous coordinates (u, v), where integer values are
    /// pixel centres. Colours are weighted by each neighbour's alpha and then divided by the total,
    /// so transparent neighbours add no colour. Example: an opaque red pixel and a transparent
    /// black one at equal weight give red 255 with alpha 128 (127.5 rounded to even), not a
    /// darkened red.
    /// </summary>
    private static void SampleBilinear(
        byte[] source,
        int width,
        int height,
        double u,
        double v,
        out byte blue,
        out byte green,
        out byte red,
        out byte alpha)
    {
        int x0 = (int)Math.Floor(u);
        int y0 = (int)Math.Floor(v);
        double xWeight = u - x0;
        double yWeight = v - y0;
        // Clamping the neighbour indices repeats edge pixels, so coordinates outside the image
        // sample its border instead of reading out of range; top and bottom already hold row
        // offsets.
        int left = Math.Clamp(x0, 0, width - 1);
        int right = Math.Clamp(x0 + 1, 0, width - 1);
        int top = Math.Clamp(y0, 0, height - 1) * width;
        int bottom = Math.Clamp(y0 + 1, 0, height - 1) * width;

        double totalBlue = 0;
        double totalGreen = 0;
        double totalRed = 0;
        double totalAlpha = 0;
        ReadOnlySpan<(int Offset, double Weight)> samples =
        [
            ((top + left) * 4, (1 - xWeight) * (1 - yWeight)),
            ((top + right) * 4, xWeight * (1 - yWeight)),
            ((bottom + left) * 4, (1 - xWeight) * yWeight),
            ((bottom + right) * 4, xWeight * yWeight)
        ];
        foreach ((int offset, double weight) in samples)
        {
            double premultipliedWeight = weight * source[offset + 3];
            totalBlue += source[offset] * premultipliedWeight;
            totalGreen += source[offset + 1] * premultipliedWeight;
            totalRed += source[offset + 2] * premultipliedWeight;
            totalAlpha += premultipliedWeight;
        }

        // Below half a unit the alpha would round to zero anyway; returning transparent also
        // avoids dividing by a near-zero weight.
        if (totalAlpha < 0.5)
        {
            blue = green = red = alpha = 0;
            return;
        }

        blue = (byte)Math.Clamp((int)Math.Round(totalBlue / totalAlpha), 0, 255);
        green = (byte)Math.Clamp((int)Math.Round(totalGreen / totalAlpha), 0, 255);
        red = (byte)Math.Clamp((int)Math.Round(totalRed / totalAlpha), 0, 255);
        alpha = (byte)Math.Clamp((int)Math.Round(totalAlpha), 0, 255);
    }

    /// <summary>
    /// True only when every output pixel maps to exactly one source pixel and blending would not
    /// change it. That needs full opacity, no feather and no corners, an opaque source, a size
    /// equal to the image, and a whole-pixel left and top.
    /// </summary>
    private static bool CanCopyImageLayerRows(ImageLayerAnnotation annotation, DecodedAnnotationImage image, AnnotationRect bounds)
    {
        return annotation.EffectiveOpacityAlpha == 255
            && annotation.EffectiveFeatherRadius == 0
            && annotation.EffectiveCornerRadius == 0
            && image.IsOpaque
            && bounds.Width == image.Width
            && bounds.Height == image.Height
            && bounds.Left == Math.Floor(bounds.Left)
            && bounds.Top == Math.Floor(bounds.Top);
    }

    private static void CopyImageLayerRows(byte[] pixels, int width, DecodedAnnotationImage image, ImagePixelRect target, AnnotationRect bounds)
    {
        // When target starts right of or below bounds, as when the layer is clipped at the canvas
        // edge, the source index skips the hidden columns and rows. Example: bounds.Left -3 and
        // target.Left 0 give offsetX 3, so copying starts at source column 3.
        int offsetX = target.Left - (int)bounds.Left;
        int rowBytes = checked(target.Width * 4);
        for (int y = target.Top; y < target.Bottom; y++)
        {
            int sourceOffset = checked((((y - (int)bounds.Top) * image.Width) + offsetX) * 4);
            int destinationOffset = checked((y * width + target.Left) * 4);
            image.BgraPixels.AsSpan(sourceOffset, rowBytes).CopyTo(pixels.AsSpan(destinationOffset, rowBytes));
        }
    }

    /// <summary>
    /// Draws the axis-aligned drop shadow for an upright image layer: the target rectangle moved by
    /// the scaled offset. It is blended in black, with alpha falling linearly to zero over radius
    /// pixels outside its rounded edge. The scanned area is that rectangle grown by radius and
    /// clamped to the canvas, and the radius is at least 1.
    /// </summary>
    private static void DrawSoftRectangleShadow(byte[] pixels, int width, int height, ImagePixelRect target, ImageLayerAnnotation annotation, int scale)
    {
        int radius = Math.Max(1, (int)Math.Round(annotation.ShadowBlur * scale));
        int offsetX = (int)Math.Round(annotation.ShadowOffsetX * scale);
        int offsetY = (int)Math.Round(annotation.ShadowOffsetY * scale);
        ImagePixelRect bounds = new(
            Math.Clamp(target.Left + offsetX - radius, 0, width),
            Math.Clamp(target.Top + offsetY - radius, 0, height),
            Math.Clamp(target.Right + offsetX + radius, 0, width),
            Math.Clamp(target.Bottom + offsetY + radius, 0, height));
        // Corners are clamped against the target's pixel size, so the shadow follows the clipped
        // integer rect rather than the fractional layer bounds.
        double cornerRadius = ClampCornerRadius(annotation.EffectiveCornerRadius * scale, target.Width, target.Height);
        int shadowLeft = target.Left + offsetX;
        int shadowTop = target.Top + offsetY;

        for (int y = bounds.Top; y < bounds.Bottom; y++)
        {
            for (int x = bounds.Left; x < bounds.Right; x++)
            {
                double distance = Math.Max(0, SignedDistanceRoundedRect(x + 0.5, y + 0.5, shadowLeft, shadowTop, target.Width, target.Height, cornerRadius));
                if (distance > radius)
                {
                    continue;
                }

                double falloff = 1 - distance / (radius + 1);
                byte alpha = (byte)Math.Clamp((int)Math.Round(annotation.ShadowAlpha * falloff), 0, 255);
                if (alpha == 0)
                {
                    continue;
                }

                BlendPixel(pixels, checked((y * width + x) * 4), 0, 0, 0, alpha, 255);
            }
        }
    }

    /// <summary>
    /// Derives the card's inset margin, inner size, corner radius clamped to that inner size, and
    /// feather, all in output pixels at the given scale.
    /// </summary>
    private static PresentationCardShape GetPresentationCardShape(CanvasVisualStyle style, int scale, int width, int height)
    {
        int margin = ExpansionMargin(style, scale, width, height);
        int innerWidth = width - margin * 2;
        int innerHeight = height - margin * 2;
        return new PresentationCardShape(
            margin,
            innerWidth,
            innerHeight,
            ClampCornerRadius(style.CornerRadius * scale, innerWidth, innerHeight),
            Math.Max(0, style.FeatherRadius * scale));
    }

    /// <summary>
    /// Builds the full-size output buffer that holds everything behind the content: background
    /// colour, background image and card shadow. Returns null when the output matches the content
    /// size and there is no shape, shadow, lighting, background or aspect ratio;
    /// ApplyCanvasPresentation treats that null as a pass-through. The drawn backdrop is copied
    /// from or into the resources cache, keyed by style, scale and layout. The lighting sampler is
    /// rebuilt on every call.
    /// </summary>
    private static PresentationBackdropPass? PreparePresentationBackdrop(
        CanvasVisualStyle style,
        int scale,
        CanvasPresentationLayout layout,
        AnnotationDecodedImageCache? decodedImages,
        AnnotationNativeRenderResources? resources)
    {
        style = style.Normalize();
        int contentWidth = layout.ContentWidth;
        int contentHeight = layout.ContentHeight;
        PresentationCardShape shape = GetPresentationCardShape(style, scale, contentWidth, contentHeight);
        if (layout.OutputWidth == contentWidth && layout.OutputHeight == contentHeight
            && shape.Feather <= 0 && shape.CornerRadius <= 0 && !style.Shadow && !style.CardLit
            && !style.BackgroundBgra.HasValue && style.BackgroundImagePng.Length == 0 && style.AspectRatio <= 0)
        {
            return null;
        }

        int width = layout.OutputWidth;
        int height = layout.OutputHeight;
        // A fresh zeroed buffer on each call, so without a background colour the area outside the
        // card starts fully transparent.
        byte[] backdrop = new byte[checked(width * height * 4)];
        var key = new PresentationBackdropKey(style, scale, layout, contentWidth, contentHeight);
        if (!TryCopyCachedBackdrop(resources, key, backdrop))
        {
            if (style.BackgroundBgra is uint bgra)
            {
                FillBgra(backdrop, bgra);
            }

            if (style.BackgroundImagePng.Length != 0)
            {
                CompositeCanvasBackgroundImage(backdrop, width, height, style, decodedImages);
            }

            // The card shadow sits at the content position plus the expansion margin, the same
            // inner rectangle the card pass later fills.
            CompositeCardShadow(
                backdrop, width, height,
                layout.ContentLeft + shape.Margin,
                layout.ContentTop + shape.Margin,
                shape.InnerWidth, shape.InnerHeight,
                shape.CornerRadius, style, scale);

            StoreCachedBackdrop(resources, key, backdrop);
        }

        // CardLit adds flat scene shading sized to the card's inner area, with a per-column table
        // computed once here for all rows.
        SceneShadingSampler? shading = style.CardLit
            ? SceneShadingSampler.CreateFlat(style.Lighting, shape.InnerWidth, shape.InnerHeight)
            : null;
        return new PresentationBackdropPass(backdrop, shading, shading?.ColumnTable(shape.InnerWidth));
    }

    /// <summary>
    /// Writes the content into the backdrop buffer through CanvasCardPass, one parallel iteration
    /// per source row, and returns that buffer sized to the layout's output. The backdrop is
    /// changed in place, which is why the backdrop cache keeps its own copy.
    /// </summary>
    private static CanvasPresentationResult ApplyCanvasPresentation(
        byte[] source,
        int width,
        int height,
        CanvasVisualStyle style,
        int scale,
        CanvasPresentationLayout layout,
        PresentationBackdropPass? backdrop)
    {
        // No backdrop means nothing about the image or output geometry would
        // change: return it untouched instead of a byte-for-byte rewrite.
        if (backdrop is null)
        {
            return new CanvasPresentationResult(source, width, height);
        }

        style = style.Normalize();
        PresentationCardShape shape = GetPresentationCardShape(style, scale, width, height);
        // ownsBackdrop is set only when a background colour or image was painted into the
        // backdrop.
        CanvasCardPass cardPass = new(
            source,
            width,
            backdrop.Output,
            layout.OutputWidth,
            layout.ContentLeft,
            layout.ContentTop,
            shape.Margin,
            shape.InnerWidth,
            shape.InnerHeight,
            shape.CornerRadius,
            shape.Feather,
            ownsBackdrop: style.BackgroundBgra.HasValue || style.BackgroundImagePng.Length != 0,
            backdrop.Shading,
            backdrop.ShadingColumns);

        Parallel.For(0, height, cardPass.Row);
        return new CanvasPresentationResult(backdrop.Output, layout.OutputWidth, layout.OutputHeight);
    }

    /// <summary>
    /// Fills the BGRA buffer with one colour. On little-endian the bytes are
    /// one dword, so the memory's own bulk fill routine writes it (SIMD) rather
    /// than a scalar 4-byte stride loop over the canvas.
    /// </summary>
    private static void FillBgra(byte[] output, uint bgra)
    {
        if (BitConverter.IsLittleEndian)
        {
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(output.AsSpan()).Fill(bgra);
            return;
        }

        // The big-endian path writes the same byte order as the little-endian fill: blue from the
        // low byte first, alpha from the high byte last.
        byte blue = (byte)(bgra & 0xff);
        byte green = (byte)((bgra >> 8) & 0xff);
        byte red = (byte)((bgra >> 16) & 0xff);
        byte alpha = (byte)((bgra >> 24) & 0xff);
        for (int i = 0; i < output.Length; i += 4)
        {
            output[i] = blue;
            output[i + 1] = green;
            output[i + 2] = red;
            output[i + 3] = alpha;
        }
    }

    /// <summary>
    /// Copies the cached backdrop into output only when a cache exists, the lengths match and the
    /// stored key equals the current one; otherwise the caller renders it.
    /// </summary>
    private static bool TryCopyCachedBackdrop(
        AnnotationNativeRenderResources? resources, PresentationBackdropKey key, byte[] output)
    {
        PresentationBackdrop? cached = resources?.PresentationBackdrop;
        if (cached is null || cached.Pixels.Length != output.Length || !key.Equals(cached.Key))
        {
            return false;
        }

        System.Buffer.BlockCopy(cached.Pixels, 0, output, 0, output.Length);
        return true;
    }

    private static void StoreCachedBackdrop(
        AnnotationNativeRenderResources? resources, PresentationBackdropKey key, byte[] backdrop)
    {
        // Only expensive backdrops are worth caching; a plain background rebuild
        // is cheaper than retaining the buffer. The size cap keeps the session's
        // largest captures from being pinned on the GC heap.
        if (resources is null)
        {
            return;
        }

        CanvasVisualStyle style = key.Style;
        bool worthCaching = style.CardLit || style.Shadow || style.BackgroundImagePng.Length != 0;
        if (!worthCaching || backdrop.Length > 64 * 1024 * 1024)
        {
            // Clearing the slot drops any earlier backdrop, so one that no longer qualifies is not
            // kept alive.
            resources.PresentationBackdrop = null;
            return;
        }

        // Reuses the previous cache array when it has the same length, saving an allocation across
        // repeated renders of one size. The copy is needed because the card pass later overwrites
        // backdrop. The 64 MiB cap equals 16,777,216 BGRA pixels, such as 4096 by 4096.
        PresentationBackdrop? previous = resources.PresentationBackdrop;
        byte[] pixels = previous is not null && previous.Pixels.Length == backdrop.Length
            ? previous.Pixels
            : new byte[backdrop.Length];
        System.Buffer.BlockCopy(backdrop, 0, pixels, 0, backdrop.Length);
        resources.PresentationBackdrop = new PresentationBackdrop(key, pixels);
    }

    /// <summary>
    /// Scales the rounded ExpansionPixels (a negative value counts as 0) and caps the result at
    /// (min(width, height) - 1) / 2, so the card keeps at least one pixel. Example: 10 by 10 caps
    /// at 4, leaving a 2-pixel inner card; a width of 1 gives 0.
    /// </summary>
    private static int ExpansionMargin(CanvasVisualStyle style, int scale, int width, int height)
    {
        int requested = checked(Math.Max(0, (int)Math.Round(style.ExpansionPixels)) * scale);
        return Math.Clamp(requested, 0, Math.Max(0, (Math.Min(width, height) - 1) / 2));
    }

    /// <summary>
    /// Computes the output size and content placement. The content is padded on each side by
    /// InsetPixels times scale, then the output is widened or heightened to meet AspectRatio.
    /// Example: 1000 by 500 with no inset and ratio 1 gives 1000 by 1000, with content at top 250.
    /// Centring uses floor division, so an odd leftover pixel goes to the right or bottom.
    /// </summary>
    private static CanvasPresentationLayout GetCanvasPresentationLayout(
        int width,
        int height,
        CanvasVisualStyle style,
        int scale)
    {
        style = style.Normalize();
        int padding = Math.Max(0, (int)Math.Round(style.InsetPixels * scale));
        int outputWidth = checked(width + padding * 2);
        int outputHeight = checked(height + padding * 2);
        if (style.AspectRatio > 0)
        {
            // A padded picture wider than the target grows taller (and vice versa),
            // but never narrower than the picture itself.
            double current = outputWidth / (double)outputHeight;
            if (current < style.AspectRatio)
            {
                outputWidth = checked((int)Math.Ceiling(outputHeight * style.AspectRatio));
            }
            else if (current > style.AspectRatio)
            {
                outputHeight = checked((int)Math.Ceiling(outputWidth / style.AspectRatio));
            }
        }

        return new CanvasPresentationLayout(
            outputWidth,
            outputHeight,
            (outputWidth - width) / 2,
            (outputHeight - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// Draws vector annotations that reach past the crop into the presentation padding, and returns
    /// destination changed in place. They are rendered with Direct2D onto a WIC bitmap the size of
    /// the buffers, then CompositePresentationPaddingLayer merges the result. A feathered
    /// annotation interrupts the drawing so its blurred underlay can be composited on the CPU; the
    /// annotation itself is then drawn sharp on top.
    /// </summary>
    private static byte[] CompositePresentationPaddingAnnotations(
        byte[] destination,
        int width,
        int height,
        EditableProjectDocument document,
        ImagePixelRect workingCrop,
        CanvasVisualStyle style,
        int scale,
        CanvasPresentationLayout layout,
        AnnotationNativeRenderResources? resources)
    {
        // Without padding there is no area outside the content where these annotations could show.
        if (layout.OutputWidth == layout.ContentWidth && layout.OutputHeight == layout.ContentHeight)
        {
            return destination;
        }

        // Only these vector kinds qualify, and only when their visual bounds plus effect padding
        // leave the crop on some side.
        AnnotationObject[] paddingAnnotations = document.Objects
            .Where(IsPresentationPaddingAnnotation)
            .Where(annotation => AnnotationExtendsOutsideCrop(annotation, workingCrop))
            .ToArray();
        if (paddingAnnotations.Length == 0)
        {
            return destination;
        }

        IWICImagingFactory factory = resources.WicFactory;
        ID2D1Factory1 d2dFactory = resources.D2DFactory;
        IDWriteFactory dwriteFactory = resources.DWriteFactory;
        IDWriteFontCollection fontCollection = resources.FontCollection;

        // The zeroed underlay is written into the bitmap, so drawing starts on fully transparent
        // pixels.
        byte[] underlay = new byte[checked(width * height * 4)];
        using IWICBitmap layerBitmap = checked(factory.CreateBitmap((uint)width, (uint)height, Vortice.WIC.PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad));
        WriteBitmapPixels(layerBitmap, underlay, width, height);
        RenderTargetProperties targetProperties = new()
        {
            PixelFormat = Vortice.DCommon.PixelFormat.Premultiplied
        };
        using var layerTarget = d2dFactory.CreateWicBitmapRenderTarget(layerBitmap, targetProperties);
        // At 96 × scale DPI one device-independent unit spans scale pixels, so annotation
        // coordinates stay in image units.
        layerTarget.SetDpi(96 * scale, 96 * scale);
        layerTarget.AntialiasMode = AntialiasMode.PerPrimitive;
        layerTarget.TextAntialiasMode = TextAntialiasMode.Grayscale;
        Matrix3x2 transform = CreatePresentationAnnotationTransform(workingCrop, style, scale, layout);
        layerTarget.BeginDraw();
        layerTarget.Transform = transform;
        foreach (AnnotationObject annotation in paddingAnnotations)
        {
            // Blurring needs finished pixels, so drawing ends and the bitmap is read back. The
            // underlay is then blurred and composited, the pixels are written back, and drawing
            // resumes with the transform set again.
            if (annotation.EffectiveFeatherRadius > 0)
            {
                layerTarget.EndDraw().CheckError();
                underlay = ReadBitmapPixelsInto(layerBitmap, underlay, width, height);
                CompositePresentationFeatherUnderlay(underlay, width, height, workingCrop, annotation, scale, transform, factory, d2dFactory, dwriteFactory, fontCollection);
                WriteBitmapPixels(layerBitmap, underlay, width, height);
                layerTarget.BeginDraw();
                layerTarget.Transform = transform;
            }

            DrawAnnotation(layerTarget, dwriteFactory, fontCollection, workingCrop, annotation);
        }

        layerTarget.EndDraw().CheckError();
        // The final pixels are premultiplied, matching the PBGRA bitmap format the target draws
        // into.
        byte[] annotationPixels = ReadBitmapPixelsInto(layerBitmap, underlay, width, height);
        CompositePresentationPaddingLayer(destination, annotationPixels, width, height, layout);
        return destination;
    }

    private static bool IsPresentationPaddingAnnotation(AnnotationObject annotation) =>
        annotation is RectangleAnnotation or EllipseAnnotation or LineAnnotation or ArrowAnnotation
            or TextAnnotation or FreehandAnnotation or HighlightAnnotation or CounterAnnotation
            or CursorAnnotation or RulerAnnotation;

    /// <summary>
    /// GetPreviewEffectPadding widens the bounds on every side before the comparison with the crop
    /// edges, so effects that reach past the crop count too.
    /// </summary>
    private static bool AnnotationExtendsOutsideCrop(AnnotationObject annotation, ImagePixelRect crop)
    {
        AnnotationRect bounds = annotation.VisualBounds;
        double padding = GetPreviewEffectPadding(annotation);
        return bounds.Left - padding < crop.Left
            || bounds.Top - padding < crop.Top
            || bounds.Right + padding > crop.Right
            || bounds.Bottom + padding > crop.Bottom;
    }

    /// <summary>
    /// Builds the transform from crop coordinates to output DIPs: a quarter turn, then horizontal
    /// and vertical flips within the turned size, then a shift to the content position.
    /// System.Numerics composes row vectors, so each *= applies after the steps before it.
    /// </summary>
    private static Matrix3x2 CreatePresentationAnnotationTransform(
        ImagePixelRect crop,
        CanvasVisualStyle style,
        int scale,
        CanvasPresentationLayout layout)
    {
        style = style.Normalize();
        float cropWidth = crop.Width;
        float cropHeight = crop.Height;
        float turnedWidth = style.RotationQuarterTurns is 1 or 3 ? cropHeight : cropWidth;
        float turnedHeight = style.RotationQuarterTurns is 1 or 3 ? cropWidth : cropHeight;
        // Each turn rotates the picture and shifts it back into positive coordinates. Example for
        // one turn with a 200 by 100 crop: x' = 100 - y and y' = x, so corner (200, 0) maps to
        // (100, 200), inside the turned 100 by 200 area.
        Matrix3x2 transform = style.RotationQuarterTurns switch
        {
            1 => new Matrix3x2(0, 1, -1, 0, cropHeight, 0),
            2 => new Matrix3x2(-1, 0, 0, -1, cropWidth, cropHeight),
            3 => new Matrix3x2(0, -1, 1, 0, 0, cropWidth),
            _ => Matrix3x2.Identity
        };

        if (style.FlipHorizontal)
        {
            transform *= new Matrix3x2(-1, 0, 0, 1, turnedWidth, 0);
        }

        if (style.FlipVertical)
        {
            transform *= new Matrix3x2(1, 0, 0, -1, 0, turnedHeight);
        }

        // Content offsets are in output pixels; dividing by scale converts them to the DIPs the
        // target's DPI expects, and Math.Max guards a zero scale.
        transform *= Matrix3x2.CreateTranslation(
            (float)layout.ContentLeft / Math.Max(1, scale),
            (float)layout.ContentTop / Math.Max(1, scale));
        return transform;
    }

    /// <summary>
    /// Draws one feathered annotation alone onto a transparent bitmap, box-blurs the pixels around
    /// it and composites the blur into destination. This makes the soft underlay for the sharp copy
    /// drawn afterwards. The blur radius is the feather times scale rounded up, at least 1 pixel.
    /// </summary>
    private static void CompositePresentationFeatherUnderlay(
        byte[] destination,
        int width,
        int height,
        ImagePixelRect crop,
        AnnotationObject annotation,
        int scale,
        Matrix3x2 transform,
        IWICImagingFactory wicFactory,
        ID2D1Factory1 d2dFactory,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection)
    {
        int blurRadius = Math.Max(1, (int)Math.Ceiling(annotation.EffectiveFeatherRadius * scale));
        using IWICBitmap bitmap = checked(wicFactory.CreateBitmap((uint)width, (uint)height, Vortice.WIC.PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad));
        RenderTargetProperties targetProperties = new()
        {
            PixelFormat = Vortice.DCommon.PixelFormat.Premultiplied
        };
        using (var target = d2dFactory.CreateWicBitmapRenderTarget(bitmap, targetProperties))
        {
            target.SetDpi(96 * scale, 96 * scale);
            target.AntialiasMode = AntialiasMode.PerPrimitive;
            target.TextAntialiasMode = TextAntialiasMode.Grayscale;
            target.BeginDraw();
            target.Clear(new Color4(0, 0, 0, 0));
            target.Transform = transform;
            DrawAnnotation(target, dwriteFactory, fontCollection, crop, annotation);
            target.EndDraw().CheckError();

            byte[] underlayPixels = ReadBitmapPixels(bitmap, width, height);
            // The blurred area is the visual bounds grown by twice the feather plus a fixed
            // margin, mapped through the same transform into a clipped output pixel rect.
            double feather = annotation.EffectiveFeatherRadius * 2 + 128;
            ImagePixelRect underlayArea = GetTransformedOutputPixelRect(
                ExpandRect(annotation.VisualBounds, feather),
                crop,
                transform,
                width,
                height,
                scale);
            // If the grown area misses the output entirely, destination is left unchanged.
            if (underlayArea.IsEmpty)
            {
                return;
            }

            BoxBlurRegion(underlayPixels, width, underlayArea, blurRadius);
            CompositePremultipliedLayer(destination, underlayPixels, width, underlayArea, 150);
        }
    }
}
