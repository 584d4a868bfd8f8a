/*
 * Paints captured UI primitives (separators and rounded borders) into a BGRA pixel buffer whose
 * dimensions are the source coordinates times an output scale of 1 or 2. Composite keeps only the
 * primitive render nodes, copies the buffer and handles each node in list order, so a later node
 * overwrites an earlier one where they overlap. At scale 1 it fills only each primitive's own
 * rectangle and skips rounded borders. At scale 2 it also repaints the background bands around a
 * primitive, and it draws rounded borders as an anti-aliased stroke traced by a signed-distance
 * function. All writes go through SetPixel, BlendPixel or FillSourceRect, which share the same
 * row-major 4-byte pixel layout.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static class CapturedUiPrimitiveCompositor
{
    /// <summary>
    /// Returns the caller's own array when no primitive nodes are present, and a modified clone
    /// otherwise, so callers must not assume they always get a copy.
    /// </summary>
    public static byte[] Composite(
        byte[] basePixels,
        int width,
        int height,
        IReadOnlyList<EnhancedRenderNode> nodes,
        int outputScaleFactor)
    {
        ArgumentNullException.ThrowIfNull(basePixels);
        ArgumentNullException.ThrowIfNull(nodes);
        // Only 1 and 2 are accepted; every later path branches on exactly these two values.
        if (outputScaleFactor is not (1 or 2))
        {
            throw new ArgumentOutOfRangeException(nameof(outputScaleFactor));
        }

        CapturedUiPrimitiveRenderNode[] primitives = nodes.OfType<CapturedUiPrimitiveRenderNode>().ToArray();
        if (primitives.Length == 0)
        {
            // The byte-count check below runs only after this return, so with no primitives a
            // buffer of any length passes through unchanged.
            return basePixels;
        }

        // The checked multiply throws OverflowException instead of wrapping when width × height ×
        // bytes-per-pixel exceeds int range.
        int expectedLength = checked(width * height * CapturedUiPrimitiveFrameSet.BytesPerPixel);
        if (basePixels.Length != expectedLength)
        {
            throw new InvalidDataException(
                "The UI primitive compositor input byte count does not match its output dimensions.");
        }

        // Drawing works on the clone so the input buffer is left as it was.
        byte[] pixels = (byte[])basePixels.Clone();
        foreach (CapturedUiPrimitiveRenderNode primitive in primitives)
        {
            // A rounded border is drawn only at scale 2; at scale 1 it is skipped entirely, and
            // its bounds are never filled.
            if (primitive.Kind == CapturedUiPrimitiveKind.RoundedBorder)
            {
                if (outputScaleFactor == 2)
                {
                    DrawRoundedBorder(pixels, width, height, primitive, outputScaleFactor);
                }

                continue;
            }

            // At scale 1 only the primitive's own rectangle is filled, and no background bands are
            // restored.
            if (outputScaleFactor == 1)
            {
                FillSourceRect(
                    pixels,
                    width,
                    height,
                    primitive.PrimitiveBounds,
                    scale: 1,
                    primitive.PrimitiveBgra);
                continue;
            }

            // A horizontal separator restores the bands above and below it; other kinds restore the
            // bands left and right of it.
            if (primitive.Kind == CapturedUiPrimitiveKind.HorizontalSeparator)
            {
                // The leading band spans the full restoration width from its top down to the
                // primitive's top, and the trailing band runs from the primitive's bottom down to
                // the restoration bottom; for restoration (0,0,100,10) and primitive (0,4,100,5)
                // they cover rows 0–4 and 5–10.
                ImagePixelRect leading = new(
                    primitive.RestorationBounds.Left,
                    primitive.RestorationBounds.Top,
                    primitive.RestorationBounds.Right,
                    primitive.PrimitiveBounds.Top);
                ImagePixelRect trailing = new(
                    primitive.RestorationBounds.Left,
                    primitive.PrimitiveBounds.Bottom,
                    primitive.RestorationBounds.Right,
                    primitive.RestorationBounds.Bottom);
                FillSourceRect(
                    pixels,
                    width,
                    height,
                    leading,
                    outputScaleFactor,
                    primitive.LeadingBackgroundBgra);
                FillSourceRect(
                    pixels,
                    width,
                    height,
                    primitive.PrimitiveBounds,
                    outputScaleFactor,
                    primitive.PrimitiveBgra);
                FillSourceRect(
                    pixels,
                    width,
                    height,
                    trailing,
                    outputScaleFactor,
                    primitive.TrailingBackgroundBgra);
                continue;
            }

            // For the other kinds the bands are the columns left and right of the primitive across
            // the full restoration height; a band that comes out empty or inverted is dropped by
            // FillSourceRect.
            ImagePixelRect verticalLeading = new(
                primitive.RestorationBounds.Left,
                primitive.RestorationBounds.Top,
                primitive.PrimitiveBounds.Left,
                primitive.RestorationBounds.Bottom);
            ImagePixelRect verticalTrailing = new(
                primitive.PrimitiveBounds.Right,
                primitive.RestorationBounds.Top,
                primitive.RestorationBounds.Right,
                primitive.RestorationBounds.Bottom);
            FillSourceRect(
                pixels,
                width,
                height,
                verticalLeading,
                outputScaleFactor,
                primitive.LeadingBackgroundBgra);
            FillSourceRect(
                pixels,
                width,
                height,
                primitive.PrimitiveBounds,
                outputScaleFactor,
                primitive.PrimitiveBgra);
            FillSourceRect(
                pixels,
                width,
                height,
                verticalTrailing,
                outputScaleFactor,
                primitive.TrailingBackgroundBgra);
        }

        return pixels;
    }

    /// <summary>
    /// Scales the bounds to output pixels and scans a box around them widened by the anti-alias
    /// width plus one pixel and clipped to the image. Each pixel within the anti-alias width of the
    /// outline first gets a background colour (trailing inside or on the outline, leading outside),
    /// then the stroke colour blended on top. At scale 2, alpha is clamp(1.75 − |d|): 1 for |d| ≤
    /// 0.75, 0.5 at |d| = 1.25, and 0 beyond 1.75, so pixels with 1.75 &lt; |d| ≤ 3 get background
    /// only.
    /// </summary>
    private static void DrawRoundedBorder(
        byte[] pixels,
        int width,
        int height,
        CapturedUiPrimitiveRenderNode node,
        int scale)
    {
        int left = node.PrimitiveBounds.Left * scale;
        int top = node.PrimitiveBounds.Top * scale;
        int right = node.PrimitiveBounds.Right * scale;
        int bottom = node.PrimitiveBounds.Bottom * scale;
        // The radius never drops below 2 output pixels, even when the node's corner radius is
        // zero.
        double radius = Math.Max(2.0, node.CornerRadiusPixels * scale);
        double strokeWidth = 1.0 * scale;
        double aaWidth = 1.5 * scale;
        // For left = 10 at scale 2, the scan starts at floor(20 − 3 − 1) = 16.
        int minX = Math.Max(0, (int)Math.Floor(left - aaWidth - 1.0));
        int minY = Math.Max(0, (int)Math.Floor(top - aaWidth - 1.0));
        int maxX = Math.Min(width, (int)Math.Ceiling(right + aaWidth + 1.0));
        int maxY = Math.Min(height, (int)Math.Ceiling(bottom + aaWidth + 1.0));
        for (int y = minY; y < maxY; y++)
        {
            for (int x = minX; x < maxX; x++)
            {
                double distance = RoundedRectSignedDistance(
                    x + 0.5,
                    y + 0.5,
                    left,
                    top,
                    right,
                    bottom,
                    radius);
                // Pixels farther than the anti-alias width from the outline keep their existing
                // colour.
                if (Math.Abs(distance) > aaWidth)
                {
                    continue;
                }

                // Sampling at x + 0.5, y + 0.5 measures from the pixel centre, so a pixel lying
                // half inside the outline reads as d = −0.5.
                SetPixel(pixels, width, x, y, distance <= 0.0
                    ? node.TrailingBackgroundBgra
                    : node.LeadingBackgroundBgra);
                double alpha = Math.Clamp(strokeWidth * 0.5 + 0.75 - Math.Abs(distance), 0.0, 1.0);
                if (alpha > 0.0)
                {
                    BlendPixel(pixels, width, x, y, node.PrimitiveBgra, alpha);
                }
            }
        }
    }

    /// <summary>
    /// Returns a rounded-rectangle signed distance: negative inside, zero on the outline, positive
    /// outside. For the rect 0..20 × 0..10 with radius 4, the point (10, 0.5) gives dx = −6, dy =
    /// 3.5, outside = 3.5, inside = 0, so the result is 3.5 − 4 = −0.5.
    /// </summary>
    private static double RoundedRectSignedDistance(
        double x,
        double y,
        double left,
        double top,
        double right,
        double bottom,
        double radius)
    {
        double centerX = (left + right) * 0.5;
        double centerY = (top + bottom) * 0.5;
        // Half extents are at least the radius, so a rectangle narrower than twice the radius is
        // measured as if it were that wide around the same centre.
        double halfWidth = Math.Max(radius, (right - left) * 0.5);
        double halfHeight = Math.Max(radius, (bottom - top) * 0.5);
        radius = Math.Min(radius, Math.Min(halfWidth, halfHeight));
        double dx = Math.Abs(x - centerX) - (halfWidth - radius);
        double dy = Math.Abs(y - centerY) - (halfHeight - radius);
        double outsideX = Math.Max(dx, 0.0);
        double outsideY = Math.Max(dy, 0.0);
        double outside = Math.Sqrt(outsideX * outsideX + outsideY * outsideY);
        double inside = Math.Min(Math.Max(dx, dy), 0.0);
        return outside + inside - radius;
    }

    /// <summary>
    /// Writes the packed value little-endian, low byte first, so the low byte lands as blue and the
    /// high byte as alpha; x and y must lie inside the image or array indexing throws.
    /// </summary>
    private static void SetPixel(byte[] pixels, int width, int x, int y, uint bgra)
    {
        int offset = checked((y * width + x) * CapturedUiPrimitiveFrameSet.BytesPerPixel);
        pixels[offset] = (byte)(bgra & 0xFF);
        pixels[offset + 1] = (byte)((bgra >> 8) & 0xFF);
        pixels[offset + 2] = (byte)((bgra >> 16) & 0xFF);
        pixels[offset + 3] = (byte)((bgra >> 24) & 0xFF);
    }

    /// <summary>
    /// The stroke alpha is scaled by coverage and mixed source-over into the blue, green and red
    /// channels, and the destination alpha is then forced opaque. For example, an opaque colour at
    /// coverage 0.5 with source 200 over destination 100 gives 150.
    /// </summary>
    private static void BlendPixel(
        byte[] pixels,
        int width,
        int x,
        int y,
        uint bgra,
        double coverage)
    {
        int offset = checked((y * width + x) * CapturedUiPrimitiveFrameSet.BytesPerPixel);
        double source = ((bgra >> 24) & 0xFF) / 255.0 * coverage;
        double inverseSource = 1.0 - source;
        pixels[offset] = BlendChannel(
            pixels[offset],
            (byte)(bgra & 0xFF),
            source,
            inverseSource);
        pixels[offset + 1] = BlendChannel(
            pixels[offset + 1],
            (byte)((bgra >> 8) & 0xFF),
            source,
            inverseSource);
        pixels[offset + 2] = BlendChannel(
            pixels[offset + 2],
            (byte)((bgra >> 16) & 0xFF),
            source,
            inverseSource);
        pixels[offset + 3] = 0xFF;
    }

    private static byte BlendChannel(
        byte destination,
        byte source,
        double alpha,
        double inverse)
    {
        // Rounds away from zero, so an exact .5 result moves up, and the clamp keeps the result
        // within a byte.
        return (byte)Math.Clamp(
            (int)Math.Round(source * alpha + destination * inverse, MidpointRounding.AwayFromZero),
            0,
            255);
    }

    /// <summary>
    /// Multiplies a source-space rectangle by the scale, clamps it to the image and overwrites
    /// every covered pixel with the raw colour, alpha included, without blending; the rectangle
    /// (3,4,5,6) at scale 2 fills x 6..10 and y 8..12.
    /// </summary>
    private static void FillSourceRect(
        byte[] pixels,
        int width,
        int height,
        ImagePixelRect sourceRect,
        int scale,
        uint bgra)
    {
        if (sourceRect.IsEmpty)
        {
            return;
        }

        int left = checked(sourceRect.Left * scale);
        int top = checked(sourceRect.Top * scale);
        int right = checked(sourceRect.Right * scale);
        int bottom = checked(sourceRect.Bottom * scale);
        left = Math.Clamp(left, 0, width);
        top = Math.Clamp(top, 0, height);
        right = Math.Clamp(right, 0, width);
        bottom = Math.Clamp(bottom, 0, height);
        // Catches rectangles that become empty after clamping, as well as inverted bands whose
        // right or bottom edge lies before their left or top edge.
        if (right <= left || bottom <= top)
        {
            return;
        }

        byte blue = (byte)(bgra & 0xFF);
        byte green = (byte)((bgra >> 8) & 0xFF);
        byte red = (byte)((bgra >> 16) & 0xFF);
        byte alpha = (byte)((bgra >> 24) & 0xFF);
        for (int y = top; y < bottom; y++)
        {
            // The offset is recomputed at the start of each row and then advanced one pixel at a
            // time, because a clamped row may be narrower than the image width.
            int offset = checked((y * width + left) * CapturedUiPrimitiveFrameSet.BytesPerPixel);
            for (int x = left; x < right; x++)
            {
                pixels[offset] = blue;
                pixels[offset + 1] = green;
                pixels[offset + 2] = red;
                pixels[offset + 3] = alpha;
                offset += CapturedUiPrimitiveFrameSet.BytesPerPixel;
            }
        }
    }
}
