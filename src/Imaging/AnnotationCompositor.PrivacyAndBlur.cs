/*
 * Applies privacy, emphasis and badge annotations to a rendered frame, partly through a Direct2D
 * render target and partly by editing a BGRA byte buffer in place, where each pixel is four bytes
 * with blue first and rows are width * 4 bytes apart. Annotation rectangles arrive in image
 * coordinates and are moved into output pixels by subtracting the crop origin and multiplying by
 * the integer scale. For privacy regions, ApplyPrivacy snapshots the region when edges or opacity
 * need blending, runs the mode's pixelate, redact or blur effect, then ApplyRoundedRectMask mixes
 * the snapshot back in. The blurs copy the region into pooled scratch buffers, run separable box
 * passes (horizontal, then vertical) and copy the result back.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Numerics;
using System.Threading.Tasks;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using FontStyle = Vortice.DirectWrite.FontStyle;
using Vortice.Mathematics;
using GaldaVio.Core;
using GaldaVio.Imaging.Redaction;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>
    /// Draws a numbered circular badge: a filled circle outlined in the text colour, with the
    /// number centred in a layout box the size of the circle. The diameter is held to 16..512 and
    /// the font size is 0.48 of it, held to 8..192; for example, a diameter of 40 gives radius 20
    /// and a 19.2 font.
    /// </summary>
    private static void DrawCounter(
        ID2D1RenderTarget renderTarget,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection,
        ImagePixelRect crop,
        CounterAnnotation annotation)
    {
        double diameter = Math.Clamp(annotation.Diameter, 16.0, 512.0);
        Vector2 center = ToCanvasPoint(annotation.Center, crop);
        var ellipse = new Ellipse(center, (float)(diameter / 2.0), (float)(diameter / 2.0));
        using ID2D1SolidColorBrush fillBrush = renderTarget.CreateSolidColorBrush(
            ToColor4(annotation.FillBgra, annotation.EffectiveOpacityAlpha));
        using ID2D1SolidColorBrush textBrush = renderTarget.CreateSolidColorBrush(
            ToColor4(annotation.TextBgra, annotation.EffectiveOpacityAlpha));
        renderTarget.FillEllipse(ellipse, fillBrush);
        // The outline uses the text brush, so the ring and the digits share one colour; the stroke
        // width is held to 0.5..32.
        renderTarget.DrawEllipse(ellipse, textBrush, (float)Math.Clamp(annotation.StrokeWidth, 0.5, 32.0));

        // Invariant culture keeps the digits free of locale-specific formatting.
        string text = annotation.Number.ToString(CultureInfo.InvariantCulture);
        using IDWriteTextFormat textFormat = dwriteFactory.CreateTextFormat(
            "Inter",
            fontCollection,
            FontWeight.Bold,
            FontStyle.Normal,
            FontStretch.Normal,
            (float)Math.Clamp(diameter * 0.48, 8.0, 192.0),
            "en-US");
        // Centring on both axes, with a layout box exactly diameter by diameter, puts the number
        // in the middle of the circle.
        textFormat.TextAlignment = TextAlignment.Center;
        textFormat.ParagraphAlignment = ParagraphAlignment.Center;
        using IDWriteTextLayout textLayout = dwriteFactory.CreateTextLayout(text, textFormat, (float)diameter, (float)diameter);
        // The layout origin is the top-left of the circle's bounding square, so the layout box and
        // the circle coincide.
        renderTarget.DrawTextLayout(
            new Vector2((float)(center.X - diameter / 2.0), (float)(center.Y - diameter / 2.0)),
            textLayout,
            textBrush);
    }

    /// <summary>
    /// Dims everything outside a rounded rectangle by visiting every output pixel and measuring its
    /// signed distance from the shape at the pixel centre; the distance is negative inside. Without
    /// feather, pixels at -0.5 or deeper are left alone, and coverage = distance + 0.5 gives a
    /// one-pixel antialiased edge. With feather, coverage rises from 0 at the edge to 1 at the
    /// feather distance through SmoothStep.
    /// </summary>
    private static void ApplySpotlight(
        byte[] pixels,
        int width,
        int height,
        ImagePixelRect crop,
        SpotlightAnnotation annotation,
        int scale)
    {
        ImagePixelRect rect = ToOutputPixelRect(annotation.Rect, crop, width, height, scale);
        double feather = Math.Max(0, annotation.EffectiveFeatherRadius * scale);
        double cornerRadius = ClampCornerRadius(annotation.EffectiveCornerRadius * scale, rect.Width, rect.Height);
        // DimBgra packs blue in the low byte, then green, then red; its top byte is ignored, and
        // the strength comes from EffectiveOpacityAlpha instead.
        byte dimBlue = (byte)(annotation.DimBgra & 0xFF);
        byte dimGreen = (byte)((annotation.DimBgra >> 8) & 0xFF);
        byte dimRed = (byte)((annotation.DimBgra >> 16) & 0xFF);
        byte dimAlpha = annotation.EffectiveOpacityAlpha;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double signed = SignedDistanceRoundedRect(x + 0.5, y + 0.5, rect.Left, rect.Top, rect.Width, rect.Height, cornerRadius);
                // The skip threshold matches the coverage formula below: -0.5 without feather
                // (coverage would be 0), 0 with feather (the ramp starts at the edge).
                if (signed <= (feather <= 0 ? -0.5 : 0))
                {
                    continue;
                }

                double coverage = feather <= 0
                    ? Math.Clamp(signed + 0.5, 0, 1)
                    : SmoothStep(Math.Clamp(signed / feather, 0, 1));
                if (coverage <= 0)
                {
                    continue;
                }

                // Worked example: a dim alpha of 200 and a no-feather pixel at distance 0.2 give
                // coverage 0.7 and a blend alpha of 140.
                byte derivedAlpha = (byte)Math.Clamp((int)Math.Round(dimAlpha * coverage), 0, 255);
                // Byte offset of the pixel; checked makes an overflowing index throw instead of
                // wrapping.
                int i = checked((y * width + x) * 4);
                BlendPixel(pixels, i, dimBlue, dimGreen, dimRed, 255, derivedAlpha);
            }
        }
    }

    /// <summary>
    /// Draws a faint white 1.25-pixel outline around a privacy rectangle, positioned relative to
    /// the crop only and rounded when the clamped corner radius is positive. When the annotation is
    /// feathered, nothing is drawn.
    /// </summary>
    private static void DrawFrostedGlassDecoration(
        ID2D1RenderTarget renderTarget,
        ImagePixelRect crop,
        PrivacyAnnotation annotation)
    {
        AnnotationRect bounds = annotation.Rect.Normalize();
        var rect = new Rect((float)(bounds.Left - crop.Left), (float)(bounds.Top - crop.Top), (float)bounds.Width, (float)bounds.Height);
        double cornerRadius = ClampCornerRadius(annotation.EffectiveCornerRadius, bounds.Width, bounds.Height);
        RoundedRectangle roundedRect = CreateRoundedRectangle(rect, cornerRadius);
        bool feather = annotation.EffectiveFeatherRadius > 0;
        // Border alpha is 0.34 (0.10 when feathered) times this opacity; an alpha of 128 gives
        // about 0.5 and therefore a border alpha of about 0.17.
        float opacity = annotation.EffectiveOpacityAlpha / 255.0f;
        using ID2D1SolidColorBrush border = renderTarget.CreateSolidColorBrush(new Color4(1.0f, 1.0f, 1.0f, (feather ? 0.10f : 0.34f) * opacity));
        if (feather)
        {
            return;
        }

        if (cornerRadius > 0)
        {
            renderTarget.DrawRoundedRectangle(roundedRect, border, 1.25f);
        }
        else
        {
            renderTarget.DrawRectangle(rect, border, 1.25f);
        }
    }

    /// <summary>
    /// Draws only the border of an image layer; widths of zero or below draw nothing, and other
    /// widths are held to 0.5..128.
    /// </summary>
    private static void DrawImageLayerDecoration(
        ID2D1RenderTarget renderTarget,
        ImagePixelRect crop,
        ImageLayerAnnotation annotation)
    {
        if (annotation.BorderWidth <= 0)
        {
            return;
        }

        AnnotationRect bounds = annotation.Rect.Normalize();
        var rect = new Rect((float)(bounds.Left - crop.Left), (float)(bounds.Top - crop.Top), (float)bounds.Width, (float)bounds.Height);
        using ID2D1SolidColorBrush brush = renderTarget.CreateSolidColorBrush(ToColor4(annotation.BorderBgra, annotation.EffectiveOpacityAlpha));
        float width = (float)Math.Clamp(annotation.BorderWidth, 0.5, 128.0);
        double cornerRadius = ClampCornerRadius(annotation.EffectiveCornerRadius, bounds.Width, bounds.Height);
        // When BeginTurn returns a transform, it is restored after drawing, so later annotations
        // are not drawn under this layer's rotation.
        Matrix3x2? previousTransform = BeginTurn(renderTarget, crop, annotation);
        if (cornerRadius > 0)
        {
            renderTarget.DrawRoundedRectangle(CreateRoundedRectangle(rect, cornerRadius), brush, width);
        }
        else
        {
            renderTarget.DrawRectangle(rect, brush, width);
        }

        if (previousTransform.HasValue)
        {
            renderTarget.Transform = previousTransform.Value;
        }
    }

    /// <summary>
    /// Solid and Gradient privacy fills whose colour fields are zero get their colours sampled from
    /// the original frame under the annotation rectangle. The result is a copy made with a with
    /// expression, so the caller's annotation is unchanged, and the resolver's mode replaces the
    /// requested one. Other modes, and fills that already have colours, are returned as they are.
    /// </summary>
    private static PrivacyAnnotation ResolvePrivacyFill(PrivacyAnnotation annotation, AcquiredFrame original)
    {
        bool needsFill = annotation.Mode switch
        {
            PrivacyMode.Solid => annotation.FillStartBgra == 0,
            PrivacyMode.Gradient => annotation.FillStartBgra == 0 || annotation.FillEndBgra == 0,
            _ => false
        };
        if (!needsFill)
        {
            return annotation;
        }

        // The stride assumes tightly packed rows of four bytes per pixel.
        int stride = checked(original.Width * 4);
        RedactionFill fill = RedactionFillResolver.Resolve(original.BgraPixels.Span, original.Width, original.Height, stride, annotation.Rect, annotation.Mode);
        return annotation with
        {
            Mode = fill.Mode,
            FillStartBgra = fill.StartBgra,
            FillEndBgra = fill.EndBgra,
            GradientVertical = fill.Vertical
        };
    }

    /// <summary>
    /// Hands an opaque fill to the redaction renderer in output coordinates. The rectangle stays
    /// fractional, not snapped to pixels, and the corner radius is scaled with it.
    /// </summary>
    private static void ApplyMatchedPrivacyFill(byte[] pixels, int width, int height, ImagePixelRect crop, PrivacyAnnotation annotation, int scale)
    {
        AnnotationRect rect = annotation.Rect.Normalize();
        var outputRect = new AnnotationRect((rect.Left - crop.Left) * scale, (rect.Top - crop.Top) * scale, rect.Width * scale, rect.Height * scale);
        int stride = checked(width * 4);
        var fill = new RedactionFill(annotation.Mode, annotation.FillStartBgra, annotation.FillEndBgra, annotation.GradientVertical);
        RedactionFillRenderer.Render(pixels, width, height, stride, outputRect, annotation.EffectiveCornerRadius * scale, fill);
    }

    /// <summary>
    /// Main privacy entry point. Opaque covers other than SecureRedact are painted as a matched
    /// fill and skip every effect. All other modes act on the clamped pixel region, and a snapshot
    /// taken beforehand lets ApplyRoundedRectMask restore the original outside the rounded or
    /// feathered shape, or under partial opacity.
    /// </summary>
    private static void ApplyPrivacy(
        byte[] pixels,
        int width,
        int height,
        ImagePixelRect crop,
        PrivacyAnnotation annotation,
        int scale,
        RenderQuality quality)
    {
        if (annotation.IsOpaqueCover && annotation.Mode != PrivacyMode.SecureRedact)
        {
            ApplyMatchedPrivacyFill(pixels, width, height, crop, annotation, scale);
            return;
        }

        // Pixel region used by the effects; it is clipped to the output, so an annotation entirely
        // off-frame ends here.
        ImagePixelRect fullRegion = ToOutputPixelRect(annotation.Rect, crop, width, height, scale);
        if (fullRegion.IsEmpty)
        {
            return;
        }

        double requestedFeather = Math.Max(0, annotation.EffectiveFeatherRadius * scale);
        AnnotationRect bounds = ToOutputBounds(annotation.Rect, crop, scale);
        double cornerRadius = ClampCornerRadius(annotation.EffectiveCornerRadius * scale, bounds.Width, bounds.Height);
        // Feather is capped at a quarter of the shorter side minus one. Bounds of 40x20 give 20 /
        // 4 - 1 = 4, so a requested feather of 10 becomes 4. SecureRedact gets no feather at all.
        double effectFeather = annotation.Mode == PrivacyMode.SecureRedact
            ? 0
            : Math.Min(requestedFeather, Math.Max(0, Math.Min(bounds.Width, bounds.Height) / 4.0 - 1.0));
        // SecureRedact is forced to full opacity as well, so its pixels are never mixed back
        // toward the original through opacity or feathering.
        byte opacity = annotation.Mode == PrivacyMode.SecureRedact ? (byte)255 : annotation.EffectiveOpacityAlpha;
        // The snapshot is needed only when some blending back follows; a square, unfeathered,
        // fully opaque region keeps the raw effect output.
        byte[]? original = effectFeather > 0 || cornerRadius > 0 || opacity < 255
            ? CopyRegion(pixels, width, fullRegion)
            : null;

        switch (annotation.Mode)
        {
            case PrivacyMode.Pixelate:
                // Block size is Strength times the output scale, held to 3..256.
                int blockSize = Math.Clamp(annotation.Strength * scale, 3, 256);
                // The interactive preview samples one pixel per block, with the grid anchored to
                // the annotation's origin, instead of averaging every block.
                if (quality == RenderQuality.InteractionPreview)
                {
                    PixelateRegionFast(pixels, width, fullRegion, blockSize, annotation.Id, crop, annotation.Rect, scale);
                }
                else
                {
                    PixelateRegion(pixels, width, fullRegion, blockSize, annotation.Id);
                }

                break;
            case PrivacyMode.SecureRedact:
                SecureRedactRegion(pixels, width, fullRegion, annotation.Id);
                break;
            default:
                // Blur radius is Strength times the output scale, held to 4..96.
                int radius = Math.Clamp(annotation.Strength * scale, 4, 96);
                // Only large regions in interaction previews take the downsampled blur; smaller
                // ones, and all final renders, use the three-pass blur.
                if (quality == RenderQuality.InteractionPreview &&
                    (long)fullRegion.Width * fullRegion.Height > ExactInteractionBlurPixels)
                {
                    ApplyInteractionFrostedGlassRegion(pixels, width, fullRegion, radius, annotation.Id, crop, annotation.Rect);
                }
                else
                {
                    MultiPassGaussianLikeBlurRegion(pixels, width, fullRegion, radius);
                }
                // The frost wash runs after either blur, so both paths get the same tint and
                // grain.
                ApplyFrostWash(pixels, width, fullRegion, bounds, annotation.Id);
                break;
        }

        if (original is not null)
        {
            ApplyRoundedRectMask(pixels, width, fullRegion, original, effectFeather, cornerRadius, bounds, opacity);
        }
    }

    /// <summary>
    /// Lightens the blurred region toward white, pushes each channel slightly away from its luma,
    /// and adds small per-pixel grain. The grain is hashed from the pixel's position relative to
    /// the annotation's top-left and from the annotation id, so the same annotation gets the same
    /// pattern and the pattern moves with it.
    /// </summary>
    private static void ApplyFrostWash(
        byte[] pixels,
        int width,
        ImagePixelRect region,
        AnnotationRect annotationBounds,
        Guid seed)
    {
        // Grain coordinates are relative to this floored origin rather than to the output buffer.
        int originX = (int)Math.Floor(annotationBounds.Left);
        int originY = (int)Math.Floor(annotationBounds.Top);
        double height = Math.Max(1.0, annotationBounds.Height);
        uint seedHash = unchecked((uint)seed.GetHashCode() ^ 0x5f3759dfu);

        for (int y = region.Top; y < region.Bottom; y++)
        {
            // 1 at the annotation's top edge and 0 at its bottom, so the wash is 0.125 at the top
            // and 0.09 at the bottom; halfway down gives 0.5 and 0.1075.
            double vertical = Math.Clamp(1.0 - ((y - annotationBounds.Top) / height), 0.0, 1.0);
            double wash = 0.09 + (vertical * 0.035);
            uint rowHash = unchecked((uint)(y - originY) * 0x9e3779b1u) ^ seedHash;
            for (int x = region.Left; x < region.Right; x++)
            {
                int i = checked((y * width + x) * 4);
                byte blue = pixels[i];
                byte green = pixels[i + 1];
                byte red = pixels[i + 2];
                // Weighted sum of the three channels, used as the luma that FrostedChannel pushes
                // against.
                double luma = (red * 0.2126) + (green * 0.7152) + (blue * 0.0722);
                // Integer mixing of the position and the row hash; unchecked lets the
                // multiplications wrap by design.
                int noiseSeed = unchecked((x - originX) * unchecked((int)0x85ebca6b) ^ (int)rowHash);
                int mixed = unchecked((noiseSeed ^ (noiseSeed >>> 15)) * 0x2c1b3c6d);
                // Modulo 5 then minus 2 gives grain in -2..2.
                int noise = unchecked((int)((uint)(mixed ^ (mixed >>> 13)) % 5u)) - 2;
                pixels[i] = FrostedChannel(blue, luma, wash, noise);
                pixels[i + 1] = FrostedChannel(green, luma, wash, noise);
                pixels[i + 2] = FrostedChannel(red, luma, wash, noise);
            }
        }
    }

    /// <summary>
    /// Interaction-preview blur: the requested radius is reduced by GetInteractionBlurRadius and
    /// the downsampled box blur does the work.
    /// </summary>
    private static void ApplyInteractionFrostedGlassRegion(
        byte[] pixels,
        int width,
        ImagePixelRect region,
        int requestedRadius,
        Guid seed,
        ImagePixelRect crop,
        AnnotationRect annotationRect)
    {
        int blurRadius = GetInteractionBlurRadius(requestedRadius);
        DownsampledBoxBlurRegion(pixels, width, region, blurRadius, crop);
    }

    /// <summary>
    /// Blurs a region cheaply by point-sampling it onto a coarser grid, box-blurring that grid
    /// twice and bilinearly upsampling it back. The grid is aligned to absolute image coordinates
    /// (crop origin plus region), so sample positions stay fixed on the image content when the crop
    /// moves. The factor is 4 for regions of at least 160,000 pixels (e.g. 400x400) and 2 below
    /// that.
    /// </summary>
    private static void DownsampledBoxBlurRegion(byte[] pixels, int width, ImagePixelRect region, int radius, ImagePixelRect crop)
    {
        int regionWidth = region.Width;
        int regionHeight = region.Height;
        if (regionWidth <= 0 || regionHeight <= 0)
        {
            return;
        }

        int pixelCount = regionWidth * regionHeight;
        int factor = pixelCount >= 160_000 ? 4 : 2;
        int sourceLeft = crop.Left + region.Left;
        int sourceTop = crop.Top + region.Top;
        int sourceRight = crop.Left + region.Right;
        int sourceBottom = crop.Top + region.Bottom;
        // Floor division keeps the grid consistent for negative coordinates; the last cells come
        // from the last covered pixel (right - 1), so every covered source pixel falls in one
        // cell.
        int downLeft = FloorDiv(sourceLeft, factor);
        int downTop = FloorDiv(sourceTop, factor);
        int downRight = FloorDiv(sourceRight - 1, factor);
        int downBottom = FloorDiv(sourceBottom - 1, factor);
        int downWidth = checked(downRight - downLeft + 1);
        int downHeight = checked(downBottom - downTop + 1);
        int smallLength = checked(downWidth * downHeight * 4);
        ArrayPool<byte> pool = ArrayPool<byte>.Shared;
        // The rented array may be longer than smallLength; only the first smallLength bytes are
        // written and read, and it goes back to the pool in finally.
        byte[] small = pool.Rent(smallLength);
        try
        {
            for (int y = 0; y < downHeight; y++)
            {
                // Each small pixel copies the source pixel nearest its cell centre, clamped into
                // the region so samples never come from outside it.
                int sy = Math.Clamp(((downTop + y) * factor) + (factor / 2) - crop.Top, region.Top, region.Bottom - 1);
                int row = checked(y * downWidth * 4);
                for (int x = 0; x < downWidth; x++)
                {
                    int sx = Math.Clamp(((downLeft + x) * factor) + (factor / 2) - crop.Left, region.Left, region.Right - 1);
                    int si = checked((sy * width + sx) * 4);
                    small[row] = pixels[si];
                    small[row + 1] = pixels[si + 1];
                    small[row + 2] = pixels[si + 2];
                    small[row + 3] = pixels[si + 3];
                    row += 4;
                }
            }

            var downRegion = new ImagePixelRect(0, 0, downWidth, downHeight);
            // The radius is divided by the factor, rounded up, and is at least 1; radius 10 at
            // factor 4 gives 3. Two box passes approximate a smoother kernel.
            int downRadius = Math.Max(1, (radius + factor - 1) / factor);
            BoxBlurRegion(small, downWidth, downRegion, downRadius);
            BoxBlurRegion(small, downWidth, downRegion, downRadius);

            for (int y = 0; y < regionHeight; y++)
            {
                // Maps the output pixel centre into small-grid coordinates. With factor 2,
                // sourceTop 5 and downTop 2, row 0 gives 5.5 / 2 - 0.5 - 2 = 0.25, so y0 = 0, y1 =
                // 1 and the weight is 0.25.
                double fy = (sourceTop + y + 0.5) / factor - 0.5 - downTop;
                int y0 = Math.Clamp((int)Math.Floor(fy), 0, downHeight - 1);
                // At the last grid row, y1 equals y0 so the read stays in bounds; the x axis does
                // the same below.
                int y1 = Math.Min(y0 + 1, downHeight - 1);
                double wy = Math.Clamp(fy - y0, 0.0, 1.0);
                int row0 = checked(y0 * downWidth * 4);
                int row1 = checked(y1 * downWidth * 4);
                int output = checked(((region.Top + y) * width + region.Left) * 4);
                for (int x = 0; x < regionWidth; x++)
                {
                    double fx = (sourceLeft + x + 0.5) / factor - 0.5 - downLeft;
                    int x0 = Math.Clamp((int)Math.Floor(fx), 0, downWidth - 1);
                    int x1 = Math.Min(x0 + 1, downWidth - 1);
                    double wx = Math.Clamp(fx - x0, 0.0, 1.0);
                    // All four channels, alpha included, are interpolated in the same way.
                    for (int channel = 0; channel < 4; channel++)
                    {
                        double top = (small[row0 + (x0 * 4) + channel] * (1.0 - wx)) + (small[row0 + (x1 * 4) + channel] * wx);
                        double bottom = (small[row1 + (x0 * 4) + channel] * (1.0 - wx)) + (small[row1 + (x1 * 4) + channel] * wx);
                        pixels[output + channel] = (byte)Math.Round((top * (1.0 - wy)) + (bottom * wy));
                    }

                    output += 4;
                }
            }
        }
        finally
        {
            pool.Return(small);
        }
    }

    /// <summary>
    /// Integer division rounded toward negative infinity for a positive divisor: (-3, 2) gives
    /// quotient -1 and remainder -1, so the result is -2.
    /// </summary>
    private static int FloorDiv(int value, int divisor)
    {
        int quotient = value / divisor;
        return value % divisor >= 0 ? quotient : quotient - 1;
    }

    /// <summary>
    /// Scales the channel's distance from luma by 1.08, mixes the result toward 255 by the wash
    /// fraction, adds grain, then rounds and clamps. Channel 100, luma 120, wash 0.1 and noise 1
    /// give 98.4, then 98.4 * 0.9 + 25.5 + 1 = 115.06, so 115.
    /// </summary>
    private static byte FrostedChannel(byte channel, double luma, double wash, int noise)
    {
        double desaturated = luma + ((channel - luma) * 1.08);
        double frosted = (desaturated * (1.0 - wash)) + (255.0 * wash) + noise;
        return (byte)Math.Clamp((int)Math.Round(frosted), 0, 255);
    }

    /// <summary>
    /// Blends the effect output back toward the pre-effect snapshot by shape coverage. Coverage
    /// comes from the signed distance to the rounded rectangle and the feather, multiplied by
    /// opacity / 255. Coverage near 1 keeps the effect untouched, and lower coverage brings in more
    /// of the snapshot.
    /// </summary>
    private static void ApplyRoundedRectMask(
        byte[] pixels,
        int width,
        ImagePixelRect region,
        byte[] original,
        double featherPixels,
        double cornerRadius,
        AnnotationRect bounds,
        byte opacity)
    {
        for (int y = region.Top; y < region.Bottom; y++)
        {
            int localY = y - region.Top;
            for (int x = region.Left; x < region.Right; x++)
            {
                int localX = x - region.Left;
                // Distance is measured against the fractional output bounds, not the pixel region,
                // so edges can fall between pixels.
                double signed = SignedDistanceRoundedRect(x + 0.5, y + 0.5, bounds.Left, bounds.Top, bounds.Width, bounds.Height, cornerRadius);
                double coverage = RoundedRectCoverage(signed, featherPixels) * opacity / 255.0;
                // The small tolerance skips pixels whose coverage only misses 1 through
                // floating-point rounding.
                if (coverage >= 0.9999)
                {
                    continue;
                }

                int o = checked((y * width + x) * 4);
                // The snapshot is packed with region.Width pixels per row, matching the layout
                // CopyRegion produces.
                int n = checked((localY * region.Width + localX) * 4);
                for (int c = 0; c < 4; c++)
                {
                    pixels[o + c] = LerpByte(original[n + c], pixels[o + c], coverage);
                }
            }
        }
    }

    /// <summary>
    /// Converts the lens and source rectangles to centres and half-sizes in output pixels and
    /// passes them to the lens renderer. A lens with Left 100 and Width 50, crop left 20 and scale
    /// 2 gives a centre x of (100 + 25 - 20) * 2 = 210 and a horizontal radius of 50. A non-finite
    /// border width becomes 0, and a negative one is raised to 0.
    /// </summary>
    private static void ApplyLoupe(byte[] pixels, int width, int height, ImagePixelRect crop, LoupeAnnotation annotation, int scale)
    {
        AnnotationRect lens = annotation.LensRect.Normalize();
        AnnotationRect source = annotation.SourceRect.Normalize();
        // An empty lens or source rectangle draws nothing.
        if (lens.IsEmpty || source.IsEmpty)
        {
            return;
        }

        GlassDropletLens.RenderLoupe(
            pixels,
            width,
            height,
            (float)((lens.Left + (lens.Width / 2.0) - crop.Left) * scale),
            (float)((lens.Top + (lens.Height / 2.0) - crop.Top) * scale),
            (float)(lens.Width / 2.0 * scale),
            (float)(lens.Height / 2.0 * scale),
            (float)((source.Left + (source.Width / 2.0) - crop.Left) * scale),
            (float)((source.Top + (source.Height / 2.0) - crop.Top) * scale),
            (float)annotation.ZoomFactor,
            annotation.Shape,
            (float)annotation.EffectiveChromaticAberration,
            annotation.BorderBgra,
            annotation.EffectiveOpacityAlpha / 255.0f,
            (float)(annotation.EffectiveFeatherRadius * scale),
            double.IsFinite(annotation.BorderWidth) ? (float)(Math.Max(0.0, annotation.BorderWidth) * scale) : 0f);
    }

    /// <summary>
    /// Copies a region row by row into a tight buffer with no gaps between rows;
    /// ApplyRoundedRectMask indexes it with that layout.
    /// </summary>
    private static byte[] CopyRegion(byte[] pixels, int width, ImagePixelRect region)
    {
        var copy = new byte[checked(region.Width * region.Height * 4)];
        int rowBytes = checked(region.Width * 4);
        for (int y = 0; y < region.Height; y++)
        {
            Buffer.BlockCopy(
                pixels,
                checked(((region.Top + y) * width + region.Left) * 4),
                copy,
                checked(y * rowBytes),
                rowBytes);
        }

        return copy;
    }

    /// <summary>
    /// Fractional output-space bounds, unclamped, so they may extend past the output; used for
    /// distance measurement.
    /// </summary>
    private static AnnotationRect ToOutputBounds(AnnotationRect rect, ImagePixelRect crop, int scale)
    {
        AnnotationRect normalized = rect.Normalize();
        return new AnnotationRect(
            (normalized.Left - crop.Left) * scale,
            (normalized.Top - crop.Top) * scale,
            normalized.Width * scale,
            normalized.Height * scale);
    }

    /// <summary>
    /// Integer output region covering every pixel the rectangle touches: left and top are floored,
    /// right and bottom ceiled, then all are clamped to the output. A left edge at 10.3 with scale
    /// 2 becomes 20, and a right edge at 15.2 becomes 31.
    /// </summary>
    private static ImagePixelRect ToOutputPixelRect(
        AnnotationRect rect,
        ImagePixelRect crop,
        int outputWidth,
        int outputHeight,
        int scale)
    {
        AnnotationRect normalized = rect.Normalize();
        int left = Math.Clamp((int)Math.Floor((normalized.Left - crop.Left) * scale), 0, outputWidth);
        int top = Math.Clamp((int)Math.Floor((normalized.Top - crop.Top) * scale), 0, outputHeight);
        int right = Math.Clamp((int)Math.Ceiling((normalized.Right - crop.Left) * scale), 0, outputWidth);
        int bottom = Math.Clamp((int)Math.Ceiling((normalized.Bottom - crop.Top) * scale), 0, outputHeight);
        return new ImagePixelRect(left, top, right, bottom);
    }

    /// <summary>
    /// Averages each block of pixels and fills the block with that average, all four channels
    /// included, truncating the division. The grid is shifted by an offset drawn from a Random
    /// seeded with the annotation id, so block boundaries differ between annotations but stay
    /// stable for each one. Blocks at the region edges are clipped to partial size.
    /// </summary>
    private static void PixelateRegion(byte[] pixels, int width, ImagePixelRect region, int blockSize, Guid seed)
    {
        Random offsetRandom = new(seed.GetHashCode());
        int xOffset = offsetRandom.Next(blockSize);
        int yOffset = offsetRandom.Next(blockSize);
        // The first block row starts up to blockSize - 1 rows above the region; clipping to the
        // region keeps only the part inside it.
        for (int by = region.Top - yOffset; by < region.Bottom; by += blockSize)
        {
            int top = Math.Max(region.Top, by);
            int bottom = Math.Min(region.Bottom, by + blockSize);
            if (top >= bottom)
            {
                continue;
            }

            for (int bx = region.Left - xOffset; bx < region.Right; bx += blockSize)
            {
                int left = Math.Max(region.Left, bx);
                int right = Math.Min(region.Right, bx + blockSize);
                if (left >= right)
                {
                    continue;
                }

                long blue = 0, green = 0, red = 0, alpha = 0;
                int count = 0;
                for (int y = top; y < bottom; y++)
                {
                    for (int x = left; x < right; x++)
                    {
                        int i = checked((y * width + x) * 4);
                        blue += pixels[i];
                        green += pixels[i + 1];
                        red += pixels[i + 2];
                        alpha += pixels[i + 3];
                        count++;
                    }
                }

                if (count == 0)
                {
                    continue;
                }

                byte b = (byte)(blue / count);
                byte g = (byte)(green / count);
                byte r = (byte)(red / count);
                byte a = (byte)(alpha / count);
                for (int y = top; y < bottom; y++)
                {
                    for (int x = left; x < right; x++)
                    {
                        int i = checked((y * width + x) * 4);
                        pixels[i] = b;
                        pixels[i + 1] = g;
                        pixels[i + 2] = r;
                        pixels[i + 3] = a;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Preview pixelation that copies each block's centre pixel instead of averaging the block. The
    /// grid is anchored at the annotation's own output top-left minus the seeded offset, so blocks
    /// stay aligned with the annotation even when its region is clipped by the output edge.
    /// </summary>
    private static void PixelateRegionFast(
        byte[] pixels,
        int width,
        ImagePixelRect region,
        int blockSize,
        Guid seed,
        ImagePixelRect crop,
        AnnotationRect annotationRect,
        int scale)
    {
        Random offsetRandom = new(seed.GetHashCode());
        int xOffset = offsetRandom.Next(blockSize);
        int yOffset = offsetRandom.Next(blockSize);
        AnnotationRect normalized = annotationRect.Normalize();
        int originX = (int)Math.Floor((normalized.Left - crop.Left) * scale) - xOffset;
        int originY = (int)Math.Floor((normalized.Top - crop.Top) * scale) - yOffset;
        // Starts the block rows at or above region.Top. With origin 0, block 10 and region.Top 15,
        // the result is 10, then 0 after the remainder step; the 0..10 block is clipped away
        // below, and rows start at 10.
        int firstTop = originY + (Math.DivRem(region.Top - originY, blockSize, out int yRemainder) * blockSize);
        if (yRemainder > 0)
        {
            firstTop -= blockSize;
        }

        int firstLeft = originX + (Math.DivRem(region.Left - originX, blockSize, out int xRemainder) * blockSize);
        if (xRemainder > 0)
        {
            firstLeft -= blockSize;
        }

        for (int top = firstTop; top < region.Bottom; top += blockSize)
        {
            int blockTop = Math.Max(region.Top, top);
            int blockBottom = Math.Min(region.Bottom, top + blockSize);
            if (blockTop >= blockBottom)
            {
                continue;
            }

            for (int left = firstLeft; left < region.Right; left += blockSize)
            {
                int blockLeft = Math.Max(region.Left, left);
                int blockRight = Math.Min(region.Right, left + blockSize);
                if (blockLeft >= blockRight)
                {
                    continue;
                }

                // Middle pixel of the clipped block, rounded toward its top-left when the size is
                // even.
                int sampleX = blockLeft + ((blockRight - blockLeft - 1) / 2);
                int sampleY = blockTop + ((blockBottom - blockTop - 1) / 2);
                int source = checked((sampleY * width + sampleX) * 4);
                byte blue = pixels[source];
                byte green = pixels[source + 1];
                byte red = pixels[source + 2];
                byte alpha = pixels[source + 3];
                for (int y = blockTop; y < blockBottom; y++)
                {
                    int row = checked((y * width + blockLeft) * 4);
                    for (int x = blockLeft; x < blockRight; x++)
                    {
                        pixels[row] = blue;
                        pixels[row + 1] = green;
                        pixels[row + 2] = red;
                        pixels[row + 3] = alpha;
                        row += 4;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One horizontal and one vertical box pass over a region, using three pooled scratch buffers.
    /// The region is copied out row by row, blurred into the third buffer and copied back.
    /// </summary>
    private static void BoxBlurRegion(byte[] pixels, int width, ImagePixelRect region, int radius)
    {
        int regionWidth = region.Width;
        int regionHeight = region.Height;
        if (regionWidth <= 0 || regionHeight <= 0)
        {
            return;
        }

        int pixelBytes = checked(regionWidth * regionHeight * 4);
        ArrayPool<byte> pool = ArrayPool<byte>.Shared;
        byte[] first = pool.Rent(pixelBytes);
        byte[] second = pool.Rent(pixelBytes);
        byte[] third = pool.Rent(pixelBytes);
        try
        {
            for (int y = 0; y < regionHeight; y++)
            {
                Buffer.BlockCopy(
                    pixels,
                    checked(((region.Top + y) * width + region.Left) * 4),
                    first,
                    checked(y * regionWidth * 4),
                    regionWidth * 4);
            }

            BlurHorizontal(first, second, regionWidth, regionHeight, radius);
            BlurVertical(second, third, regionWidth, regionHeight, radius);

            for (int y = 0; y < regionHeight; y++)
            {
                Buffer.BlockCopy(
                    third,
                    checked(y * regionWidth * 4),
                    pixels,
                    checked(((region.Top + y) * width + region.Left) * 4),
                    regionWidth * 4);
            }
        }
        finally
        {
            pool.Return(third);
            pool.Return(second);
            pool.Return(first);
        }
    }

    /// <summary>
    /// Approximates a Gaussian blur with three rounds of horizontal and vertical box passes. The
    /// radius is 0.72 of the request, at least 1, so 10 becomes 7.
    /// </summary>
    private static void MultiPassGaussianLikeBlurRegion(byte[] pixels, int width, ImagePixelRect region, int requestedRadius)
    {
        int regionWidth = region.Width;
        int regionHeight = region.Height;
        if (regionWidth <= 0 || regionHeight <= 0)
        {
            return;
        }

        int pixelBytes = checked(regionWidth * regionHeight * 4);
        ArrayPool<byte> pool = ArrayPool<byte>.Shared;
        byte[] bufferA = pool.Rent(pixelBytes);
        byte[] bufferB = pool.Rent(pixelBytes);
        byte[] bufferC = pool.Rent(pixelBytes);
        try
        {
            for (int y = 0; y < regionHeight; y++)
            {
                Buffer.BlockCopy(
                    pixels,
                    checked(((region.Top + y) * width + region.Left) * 4),
                    bufferA,
                    checked(y * regionWidth * 4),
                    regionWidth * 4);
            }

            int radius = Math.Max(1, (int)Math.Round(requestedRadius * 0.72));
            // After each round the output buffer becomes the next input by swapping A and C, so
            // bufferA holds the final result; all three rented arrays are still returned exactly
            // once in finally.
            for (int pass = 0; pass < 3; pass++)
            {
                BlurHorizontal(bufferA, bufferB, regionWidth, regionHeight, radius);
                BlurVertical(bufferB, bufferC, regionWidth, regionHeight, radius);
                (bufferA, bufferC) = (bufferC, bufferA);
            }

            for (int y = 0; y < regionHeight; y++)
            {
                Buffer.BlockCopy(
                    bufferA,
                    checked(y * regionWidth * 4),
                    pixels,
                    checked(((region.Top + y) * width + region.Left) * 4),
                    regionWidth * 4);
            }
        }
        finally
        {
            pool.Return(bufferC);
            pool.Return(bufferB);
            pool.Return(bufferA);
        }
    }

    /// <summary>
    /// Rows are independent, each reading one source row and writing its own output row, so regions
    /// of 20,000 pixels or more run rows in parallel.
    /// </summary>
    private static void BlurHorizontal(byte[] source, byte[] output, int width, int height, int radius)
    {
        long pixelCount = (long)width * height;
        if (pixelCount >= 20_000)
        {
            Parallel.For(0, height, y => BlurHorizontalRow(source, output, width, y, radius));
            return;
        }

        for (int y = 0; y < height; y++)
        {
            BlurHorizontalRow(source, output, width, y, radius);
        }
    }

    /// <summary>
    /// Sliding-window mean along one row, per channel. The window is clipped at the row ends and
    /// the divisor is the actual window size, so edge pixels are not darkened. For each step, the
    /// pixel leaving on the left is subtracted only if the window really moved past it, and the new
    /// right pixel is added only if the window grew. With width 5 and radius 1, x = 0 averages
    /// pixels 0..1, and x = 1 removes nothing and adds pixel 2.
    /// </summary>
    private static void BlurHorizontalRow(byte[] source, byte[] output, int width, int y, int radius)
    {
        int rowBase = y * width * 4;
        for (int c = 0; c < 4; c++)
        {
            long sum = 0;
            // Initial sum covers exactly the clipped window for x = 0.
            for (int x = 0, end = Math.Min(width - 1, radius); x <= end; x++)
            {
                sum += source[rowBase + (x * 4) + c];
            }

            for (int x = 0; x < width; x++)
            {
                int left = Math.Max(0, x - radius);
                int right = Math.Min(width - 1, x + radius);
                if (x > 0)
                {
                    int removed = Math.Max(0, x - 1 - radius);
                    int added = Math.Min(width - 1, x - 1 + radius);
                    if (left > removed)
                    {
                        sum -= source[rowBase + (removed * 4) + c];
                    }

                    if (right > added)
                    {
                        sum += source[rowBase + (right * 4) + c];
                    }
                }

                // Integer division truncates toward zero, so averages round down.
                output[rowBase + (x * 4) + c] = (byte)(sum / (right - left + 1));
            }
        }
    }

    /// <summary>
    /// Splits each row into 256-byte strips (64 pixels, all four channels) that each run the full
    /// height, so the strips are independent and can run in parallel. A width of 100 gives 400
    /// bytes: strips 0..255 and 256..399, the second 144 bytes long. Small images, or rows that fit
    /// in one strip, run as a single pass.
    /// </summary>
    private static void BlurVertical(byte[] source, byte[] output, int width, int height, int radius)
    {
        long pixelCount = (long)width * height;
        int rowBytes = checked(width * 4);
        int blocks = (rowBytes + 255) / 256;
        if (pixelCount >= 20_000 && blocks > 1)
        {
            Parallel.For(0, blocks, block =>
            {
                int start = block * 256;
                int length = Math.Min(256, rowBytes - start);
                BlurVerticalColumns(source, output, rowBytes, height, radius, start, length);
            });
            return;
        }

        BlurVerticalColumns(source, output, rowBytes, height, radius, 0, rowBytes);
    }
}
