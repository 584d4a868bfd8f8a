/*
 * Pixel-level helpers for compositing annotations and canvas effects into 4-byte-per-pixel buffers
 * ordered blue, green, red, alpha, plus copying those buffers to and from WIC bitmaps. Alpha
 * blending is straight (non-premultiplied) source-over through BlendPixel, which the padding
 * layer, canvas shadow and scene shadows all feed. Rounded canvas shapes share one signed-distance
 * function, which drives shadow falloff, coverage masks and feathering. Scene shadows start from
 * the light built by CreateAnnotationLight. CompositeAnnotationShadows groups the shadow casters,
 * sizes a region for each group, and reuses or renders and blurs an alpha mask. It then stores the
 * masks used by this call back on the render resources for the next call.
 */
using System.Buffers;
using System.Numerics;
using SkiaSharp;
using System.Runtime.InteropServices;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.WIC;
using GaldaVio.Core;
using Color4 = Vortice.Mathematics.Color4;
using DataRectangle = Vortice.DataRectangle;
using Matrix3x2 = System.Numerics.Matrix3x2;
using Rect = Vortice.Mathematics.Rect;
using Factory1 = Vortice.Direct2D1.ID2D1Factory1;
using SizeU = System.Drawing.Size;
using TextAntialiasMode = Vortice.Direct2D1.TextAntialiasMode;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>
    /// Maps annotation bounds into output pixels: the bounds are shifted to the crop origin,
    /// transformed and scaled, and the axis-aligned box around the result is clamped to the output
    /// size, so a rect fully outside collapses to zero width or height.
    /// </summary>
    private static ImagePixelRect GetTransformedOutputPixelRect(
        AnnotationRect bounds,
        ImagePixelRect crop,
        Matrix3x2 transform,
        int width,
        int height,
        int scale)
    {
        AnnotationRect normalized = bounds.Normalize();
        // All four corners are needed because a rotating or skewing transform can move the extreme
        // X or Y to any corner.
        Vector2[] corners =
        [
            Vector2.Transform(new Vector2((float)(normalized.Left - crop.Left), (float)(normalized.Top - crop.Top)), transform),
            Vector2.Transform(new Vector2((float)(normalized.Right - crop.Left), (float)(normalized.Top - crop.Top)), transform),
            Vector2.Transform(new Vector2((float)(normalized.Left - crop.Left), (float)(normalized.Bottom - crop.Top)), transform),
            Vector2.Transform(new Vector2((float)(normalized.Right - crop.Left), (float)(normalized.Bottom - crop.Top)), transform)
        ];
        // Floor on the minimum and ceiling on the maximum round outward to cover partial pixels;
        // with scale 2 and corner X from 10.2 to 20.7, left is 20 and right is 42.
        int left = Math.Clamp((int)Math.Floor(corners.Min(point => point.X) * scale), 0, width);
        int top = Math.Clamp((int)Math.Floor(corners.Min(point => point.Y) * scale), 0, height);
        int right = Math.Clamp((int)Math.Ceiling(corners.Max(point => point.X) * scale), 0, width);
        int bottom = Math.Clamp((int)Math.Ceiling(corners.Max(point => point.Y) * scale), 0, height);
        return new ImagePixelRect(left, top, right, bottom);
    }

    /// <summary>
    /// Blends a premultiplied layer of the same size onto the destination only in the padding band
    /// outside the content rectangle, at full opacity. The content rectangle is half-open:
    /// ContentLeft and ContentTop are inside, while contentRight and contentBottom are outside.
    /// </summary>
    private static void CompositePresentationPaddingLayer(
        byte[] destination,
        byte[] layer,
        int width,
        int height,
        CanvasPresentationLayout layout)
    {
        int contentRight = layout.ContentLeft + layout.ContentWidth;
        int contentBottom = layout.ContentTop + layout.ContentHeight;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                bool insideContent = x >= layout.ContentLeft && x < contentRight &&
                                     y >= layout.ContentTop && y < contentBottom;
                if (insideContent)
                {
                    continue;
                }
                // Checked arithmetic makes an oversized buffer index throw instead of wrapping to
                // a wrong offset.
                int offset = checked(((y * width) + x) * 4);
                byte sourceAlphaValue = layer[offset + 3];
                // Transparent layer pixels change nothing, and skipping them also keeps a zero
                // alpha from reaching Unpremultiply.
                if (sourceAlphaValue == 0)
                {
                    continue;
                }
                // The layer holds premultiplied color, but BlendPixel expects straight color, so
                // each channel is unpremultiplied by its alpha first.
                BlendPixel(
                    destination,
                    offset,
                    Unpremultiply(layer[offset], sourceAlphaValue),
                    Unpremultiply(layer[offset + 1], sourceAlphaValue),
                    Unpremultiply(layer[offset + 2], sourceAlphaValue),
                    sourceAlphaValue,
                    255);
            }
        }
    }

    /// <summary>
    /// Places a background image in output coordinates. Stretch fills the output exactly. Fit uses
    /// the smaller ratio so the whole image shows, and any other mode uses the larger ratio so the
    /// output is covered. For a 400x200 image in 800x800, Fit gives 800x400 centered at top 200,
    /// while the other mode gives 1600x800 centered at left -400.
    /// </summary>
    internal static SKRect ResolveCanvasBackgroundImageRect(
        int imageWidth,
        int imageHeight,
        int outputWidth,
        int outputHeight,
        CanvasBackgroundImageScaleMode scaleMode,
        CanvasBackgroundImageAlignment alignment)
    {
        if (scaleMode == CanvasBackgroundImageScaleMode.Stretch)
        {
            return new SKRect(0, 0, outputWidth, outputHeight);
        }

        double widthRatio = (double)outputWidth / imageWidth;
        double heightRatio = (double)outputHeight / imageHeight;
        double ratio = scaleMode == CanvasBackgroundImageScaleMode.Fit
            ? Math.Min(widthRatio, heightRatio)
            : Math.Max(widthRatio, heightRatio);
        // The size never drops below one pixel, and a negative slack means the image overflows the
        // output and is offset to negative coordinates.
        float sourceWidth = Math.Max(1f, (float)(imageWidth * ratio));
        float sourceHeight = Math.Max(1f, (float)(imageHeight * ratio));
        float horizontalSlack = outputWidth - sourceWidth;
        float verticalSlack = outputHeight - sourceHeight;
        // Left-column alignments pin to 0 and right-column ones to the full slack; Top, Bottom and
        // every other value center horizontally, and the vertical switch works the same way.
        float left = alignment switch
        {
            CanvasBackgroundImageAlignment.TopLeft or
            CanvasBackgroundImageAlignment.Left or
            CanvasBackgroundImageAlignment.BottomLeft => 0,
            CanvasBackgroundImageAlignment.TopRight or
            CanvasBackgroundImageAlignment.Right or
            CanvasBackgroundImageAlignment.BottomRight => horizontalSlack,
            _ => horizontalSlack / 2
        };
        float top = alignment switch
        {
            CanvasBackgroundImageAlignment.TopLeft or
            CanvasBackgroundImageAlignment.Top or
            CanvasBackgroundImageAlignment.TopRight => 0,
            CanvasBackgroundImageAlignment.BottomLeft or
            CanvasBackgroundImageAlignment.Bottom or
            CanvasBackgroundImageAlignment.BottomRight => verticalSlack,
            _ => verticalSlack / 2
        };
        return new SKRect(left, top, left + sourceWidth, top + sourceHeight);
    }

    /// <summary>
    /// Draws a black drop shadow shaped like the content rounded rectangle and shifted by the
    /// scaled offset. Every output pixel center is measured against it: pixels inside get
    /// ShadowAlpha, pixels within blur distance fade out, and pixels farther away are skipped. The
    /// cost grows with the whole output area.
    /// </summary>
    private static void CompositeCanvasShadow(
        byte[] output,
        int outputWidth,
        int outputHeight,
        int contentLeft,
        int contentTop,
        int contentWidth,
        int contentHeight,
        double cornerRadius,
        CanvasVisualStyle style,
        int scale)
    {
        // Blur is kept at one pixel or more so the falloff division below never divides by zero.
        double blur = Math.Max(1, style.ShadowBlur * scale);
        double offsetX = style.ShadowOffsetX * scale;
        double offsetY = style.ShadowOffsetY * scale;
        // These hold the shifted top-left corner, which is passed as the left and top of the
        // shape.
        double centerX = contentLeft + offsetX;
        double centerY = contentTop + offsetY;
        for (int y = 0; y < outputHeight; y++)
        {
            for (int x = 0; x < outputWidth; x++)
            {
                double distance = SignedDistanceRoundedRect(
                    x + 0.5,
                    y + 0.5,
                    centerX,
                    centerY,
                    contentWidth,
                    contentHeight,
                    cornerRadius);
                if (distance > blur)
                {
                    continue;
                }
                // With blur 10 and distance 5, the ratio 0.5 smoothsteps to 0.5, so the alpha is
                // half of ShadowAlpha.
                double falloff = distance <= 0
                    ? 1
                    : 1 - SmoothStep(Math.Clamp(distance / blur, 0, 1));
                byte alpha = (byte)Math.Clamp((int)Math.Round(style.ShadowAlpha * falloff), 0, 255);
                if (alpha > 0)
                {
                    BlendPixel(output, checked(((y * outputWidth) + x) * 4), 0, 0, 0, alpha, 255);
                }
            }
        }
    }

    /// <summary>
    /// Smooths a stroke into a Catmull-Rom polyline of at most 8192 points. Each segment gets
    /// ceil(length/2) samples clamped to 3..16, so lengths 1, 10 and 100 give 3, 5 and 16. When the
    /// total fits, every sample is emitted and each segment ends exactly on its control point.
    /// Otherwise 8191 samples are picked evenly by ordinal after the first point, and the last pick
    /// is forced onto the final point. End segments reuse the end point as the missing neighbour.
    /// </summary>
    private static IReadOnlyList<AnnotationPoint> BuildCatmullRomPolyline(IReadOnlyList<AnnotationPoint> points)
    {
        // Two or fewer points have nothing to curve, so a copy is returned as is.
        if (points.Count <= 2)
        {
            return points.ToArray();
        }
        long totalSegmentSamples = 0;
        for (int index = 0; index < points.Count - 1; index++)
        {
            totalSegmentSamples += GetSegmentSampleCount(points[index], points[index + 1]);
        }
        const int sampleBudget = 8192;
        var polyline = new List<AnnotationPoint>((int)Math.Min(totalSegmentSamples + 1, sampleBudget));
        polyline.Add(points[0]);
        if (totalSegmentSamples <= sampleBudget - 1)
        {
            for (int index = 0; index < points.Count - 1; index++)
            {
                AnnotationPoint p0 = points[Math.Max(0, index - 1)];
                AnnotationPoint p1 = points[index];
                AnnotationPoint p2 = points[index + 1];
                AnnotationPoint p3 = points[Math.Min(points.Count - 1, index + 2)];
                int sampleCount = GetSegmentSampleCount(p1, p2);
                for (int sampleIndex = 1; sampleIndex <= sampleCount; sampleIndex++)
                {
                    double amount = sampleIndex / (double)sampleCount;
                    polyline.Add(sampleIndex == sampleCount
                        ? p2
                        : CatmullRom(p0, p1, p2, p3, amount));
                }
            }
            return polyline;
        }
        // The resampling path starts at 1 because the first point is already in the list, and
        // ordinal counts samples across all segments.
        int selected = 1;
        long ordinal = 0;
        long nextOrdinal = GetResampledOrdinal(selected, totalSegmentSamples, sampleBudget - 1);
        for (int index = 0; index < points.Count - 1; index++)
        {
            AnnotationPoint p0 = points[Math.Max(0, index - 1)];
            AnnotationPoint p1 = points[index];
            AnnotationPoint p2 = points[index + 1];
            AnnotationPoint p3 = points[Math.Min(points.Count - 1, index + 2)];
            int sampleCount = GetSegmentSampleCount(p1, p2);
            for (int sampleIndex = 1; sampleIndex <= sampleCount; sampleIndex++)
            {
                ordinal++;
                if (ordinal != nextOrdinal)
                {
                    continue;
                }
                double amount = sampleIndex / (double)sampleCount;
                // The 8191st pick completes the budget, so it is replaced by the last input point
                // to keep the stroke's true end.
                polyline.Add(selected == sampleBudget - 1
                    ? points[^1]
                    : CatmullRom(p0, p1, p2, p3, amount));
                selected++;
                if (selected == sampleBudget)
                {
                    return polyline;
                }
                nextOrdinal = GetResampledOrdinal(selected, totalSegmentSamples, sampleBudget - 1);
            }
        }
        // Makes the polyline end on the last input point even if the loop finishes without filling
        // the budget.
        polyline[^1] = points[^1];
        return polyline;

        static int GetSegmentSampleCount(AnnotationPoint first, AnnotationPoint second) =>
            Math.Clamp((int)Math.Ceiling(Distance(first, second) / 2), 3, 16);
    }

    /// <summary>
    /// Rounds selected*source/budget to the nearest sample ordinal; with 16382 samples and a budget
    /// of 8191, pick 1 maps to ordinal 2, so every second sample is kept. The multiply is done in
    /// long.
    /// </summary>
    private static long GetResampledOrdinal(int selectedSampleIndex, long sourceSampleCount, int sampleBudget) =>
        (selectedSampleIndex * sourceSampleCount + sampleBudget / 2) / sampleBudget;

    /// <summary>
    /// Uniform Catmull-Rom interpolation between p1 and p2 using p0 and p3 as tangent neighbours;
    /// t=0 yields p1 and t=1 yields p2 exactly.
    /// </summary>
    private static AnnotationPoint CatmullRom(
        AnnotationPoint p0,
        AnnotationPoint p1,
        AnnotationPoint p2,
        AnnotationPoint p3,
        double t)
    {
        double t2 = t * t;
        double t3 = t2 * t;
        return new AnnotationPoint(
            0.5 * (
                (2 * p1.X) +
                (-p0.X + p2.X) * t +
                (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2 +
                (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3),
            0.5 * (
                (2 * p1.Y) +
                (-p0.Y + p2.Y) * t +
                (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2 +
                (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3));
    }

    private static double Distance(AnnotationPoint first, AnnotationPoint second) => Math.Sqrt(DistanceSquared(first, second));

    /// <summary>
    /// Straight-alpha source-over for one pixel. The effective source alpha is
    /// sourceAlpha*opacityAlpha/255². For source alpha 128 over an opaque pixel, sourceA is about
    /// 0.502, output alpha stays 1, and each channel is about half source and half destination.
    /// </summary>
    private static void BlendPixel(
        byte[] destination,
        int offset,
        byte sourceBlue,
        byte sourceGreen,
        byte sourceRed,
        byte sourceAlpha,
        byte opacityAlpha)
    {
        double sourceA = sourceAlpha / 255.0 * opacityAlpha / 255.0;
        // A zero effective alpha leaves the destination untouched.
        if (sourceA <= 0)
        {
            return;
        }
        double destinationA = destination[offset + 3] / 255.0;
        double outputA = sourceA + destinationA * (1 - sourceA);
        if (outputA <= 0)
        {
            destination[offset] = destination[offset + 1] = destination[offset + 2] = destination[offset + 3] = 0;
            return;
        }
        destination[offset] = BlendChannel(sourceBlue, destination[offset], sourceA, destinationA, outputA);
        destination[offset + 1] = BlendChannel(sourceGreen, destination[offset + 1], sourceA, destinationA, outputA);
        destination[offset + 2] = BlendChannel(sourceRed, destination[offset + 2], sourceA, destinationA, outputA);
        destination[offset + 3] = (byte)Math.Clamp((int)Math.Round(outputA * 255), 0, 255);
    }

    /// <summary>
    /// The destination is weighted by its own alpha and the remaining coverage, and dividing by
    /// outputA turns the premultiplied sum back into straight color.
    /// </summary>
    private static byte BlendChannel(byte source, byte destination, double sourceA, double destinationA, double outputA) =>
        (byte)Math.Clamp((int)Math.Round((source * sourceA + destination * destinationA * (1 - sourceA)) / outputA), 0, 255);

    /// <summary>
    /// Keeps the radius between 0 and half the shorter side, so a 100x40 rect with radius 30 uses
    /// 20, and negative sizes force 0.
    /// </summary>
    private static double ClampCornerRadius(double radius, double width, double height) =>
        Math.Clamp(radius, 0, Math.Max(0, Math.Min(width, height) / 2));

    /// <summary>
    /// Uses the same clamp as the CPU distance function so Direct2D shapes line up with the
    /// software masks.
    /// </summary>
    private static RoundedRectangle CreateRoundedRectangle(Rect rect, double cornerRadius)
    {
        float radius = (float)ClampCornerRadius(cornerRadius, rect.Width, rect.Height);
        return new RoundedRectangle(new System.Drawing.RectangleF(rect.X, rect.Y, rect.Width, rect.Height), radius, radius);
    }

    /// <summary>
    /// Returns the 0..1 coverage of a point against the canvas rounded rectangle, feathered by
    /// FeatherRadius, in the same units as the canvas rect.
    /// </summary>
    internal static double CanvasContentCoverage(ImagePixelRect canvas, CanvasVisualStyle style, double x, double y)
    {
        double distance = SignedDistanceRoundedRect(
            x,
            y,
            canvas.Left,
            canvas.Top,
            canvas.Width,
            canvas.Height,
            style.CornerRadius);
        return RoundedRectCoverage(distance, style.FeatherRadius);
    }

    /// <summary>
    /// Scales the alpha of a crop-sized preview buffer by canvas coverage at each pixel center;
    /// color channels are left as they are. Nothing is done without rounding or feather.
    /// </summary>
    private static void ApplyPreviewCanvasMask(
        byte[] pixels,
        ImagePixelRect crop,
        ImagePixelRect canvas,
        CanvasVisualStyle style)
    {
        if (style.FeatherRadius <= 0 && style.CornerRadius <= 0)
        {
            return;
        }
        // If the crop lies at least edgeWidth inside the canvas on every side, every pixel center
        // sits deep enough that coverage is already 1, so the loop is skipped.
        double edgeWidth = Math.Max(style.FeatherRadius + 1, style.CornerRadius + 1);
        if (crop.Left >= canvas.Left + edgeWidth &&
            crop.Right <= canvas.Right - edgeWidth &&
            crop.Top >= canvas.Top + edgeWidth &&
            crop.Bottom <= canvas.Bottom - edgeWidth)
        {
            return;
        }
        for (int y = 0; y < crop.Height; y++)
        {
            for (int x = 0; x < crop.Width; x++)
            {
                double coverage = CanvasContentCoverage(
                    canvas,
                    style,
                    crop.Left + x + 0.5,
                    crop.Top + y + 0.5);
                // The buffer is laid out row-major at crop width, relative to the crop origin.
                int offset = ((y * crop.Width) + x) * 4;
                pixels[offset + 3] = (byte)Math.Round(pixels[offset + 3] * coverage);
            }
        }
    }

    /// <summary>
    /// Signed distance to a rounded rectangle: negative inside, zero on the edge, positive outside.
    /// For a 100x50 rect at the origin with radius 0, point (110,25) gives 10 and the center
    /// (50,25) gives -25, the distance to the nearest edge.
    /// </summary>
    private static double SignedDistanceRoundedRect(
        double x,
        double y,
        double left,
        double top,
        double width,
        double height,
        double cornerRadius)
    {
        double radius = ClampCornerRadius(cornerRadius, width, height);
        double halfWidth = Math.Max(0, width / 2);
        double halfHeight = Math.Max(0, height / 2);
        double rectLeft = left + halfWidth;
        double rectTop = top + halfHeight;
        double deltaX = Math.Abs(x - rectLeft) - halfWidth + radius;
        double deltaY = Math.Abs(y - rectTop) - halfHeight + radius;
        double outsideX = Math.Max(deltaX, 0);
        double outsideY = Math.Max(deltaY, 0);
        double outside = Math.Sqrt(outsideX * outsideX + outsideY * outsideY);
        double inside = Math.Min(Math.Max(deltaX, deltaY), 0);
        return outside + inside - radius;
    }

    /// <summary>
    /// Cubic ease 3a²-2a³ with flat ends; 0, 0.5 and 1 map to themselves.
    /// </summary>
    private static double SmoothStep(double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        return amount * amount * (3 - 2 * amount);
    }

    /// <summary>
    /// Without feather this is a one-pixel linear edge: distance 0 gives 0.5, -0.5 or less gives 1,
    /// and 0.5 or more gives 0. With feather F, the ramp spans F+1 pixels, so F=3 at distance -1.5
    /// gives smoothstep(0.5)=0.5.
    /// </summary>
    private static double RoundedRectCoverage(double signedDistance, double featherPixels)
    {
        if (featherPixels <= 0)
        {
            return Math.Clamp(0.5 - signedDistance, 0, 1);
        }
        double falloffDistance = featherPixels + 1;
        return SmoothStep(Math.Clamp((0.5 - signedDistance) / falloffDistance, 0, 1));
    }

    /// <summary>
    /// The amount is clamped before interpolating, so going from 0 to 200 at 0.25 gives 50 and
    /// out-of-range amounts stick to the ends.
    /// </summary>
    private static byte LerpByte(byte start, byte end, double amount) =>
        (byte)Math.Clamp((int)Math.Round(start + (end - start) * Math.Clamp(amount, 0, 1)), 0, 255);

    /// <summary>
    /// Each weight rounds down to its hundred, so 650 becomes SemiBold and anything below 200
    /// becomes Thin.
    /// </summary>
    private static FontWeight ToFontWeight(int weight) => weight switch
    {
        >= 900 => FontWeight.Black,
        >= 800 => FontWeight.ExtraBold,
        >= 700 => FontWeight.Bold,
        >= 600 => FontWeight.SemiBold,
        >= 500 => FontWeight.Medium,
        >= 400 => FontWeight.Regular,
        >= 300 => FontWeight.Light,
        >= 200 => FontWeight.ExtraLight,
        _ => FontWeight.Thin
    };

    /// <summary>
    /// Only shifts to the crop origin; no scale is applied here.
    /// </summary>
    private static Vector2 ToCanvasPoint(AnnotationPoint point, ImagePixelRect crop) =>
        new((float)(point.X - crop.Left), (float)(point.Y - crop.Top));

    private static double DistanceSquared(AnnotationPoint first, AnnotationPoint second)
    {
        double deltaX = first.X - second.X;
        double deltaY = first.Y - second.Y;
        return deltaX * deltaX + deltaY * deltaY;
    }

    /// <summary>
    /// The packed value holds blue in the low byte and alpha in the high byte, and the alpha is
    /// multiplied by opacity, so 128 with opacity 128 gives about 0.25.
    /// </summary>
    private static Color4 ToColor4(uint bgra, byte opacityAlpha)
    {
        byte blue = (byte)(bgra & 0xFF);
        byte green = (byte)((bgra >> 8) & 0xFF);
        byte red = (byte)((bgra >> 16) & 0xFF);
        byte alpha = (byte)((bgra >> 24) & 0xFF);
        return new Color4(
            red / 255.0f,
            green / 255.0f,
            blue / 255.0f,
            alpha / 255.0f * opacityAlpha / 255.0f);
    }

    /// <summary>
    /// Copies tightly packed rows of width*4 bytes into the locked bitmap one row at a time,
    /// because the bitmap stride can be wider than a row. The lock is released when the method
    /// returns.
    /// </summary>
    private static void WriteBitmapPixels(IWICBitmap bitmap, byte[] pixels, int width, int height)
    {
        using var bitmapLock = bitmap.Lock(BitmapLockFlags.Write);
        DataRectangle rectangle = bitmapLock.Data;
        int stride = checked((int)bitmapLock.Stride);
        int rowBytes = checked(width * 4);
        for (int y = 0; y < height; y++)
        {
            Marshal.Copy(pixels, checked(y * rowBytes), IntPtr.Add(rectangle.DataPointer, checked(y * stride)), rowBytes);
        }
    }

    private static byte[] ReadBitmapPixels(IWICBitmap bitmap, int width, int height) =>
        ReadBitmapPixelsInto(bitmap, new byte[checked(width * height * 4)], width, height);

    /// <summary>
    /// A wrongly sized output is replaced by a new array, so callers must use the returned buffer
    /// rather than the one passed in.
    /// </summary>
    private static byte[] ReadBitmapPixelsInto(IWICBitmap bitmap, byte[] output, int width, int height)
    {
        if (output.Length != checked(width * height * 4))
        {
            output = new byte[checked(width * height * 4)];
        }
        using var bitmapLock = bitmap.Lock(BitmapLockFlags.Read);
        DataRectangle rectangle = bitmapLock.Data;
        int stride = checked((int)bitmapLock.Stride);
        int rowBytes = checked(width * 4);
        for (int y = 0; y < height; y++)
        {
            Marshal.Copy(IntPtr.Add(rectangle.DataPointer, checked(y * stride)), output, checked(y * rowBytes), rowBytes);
        }
        return output;
    }

    /// <summary>
    /// Casts a scene shadow only when 3D shadow mode is on and the item is none of the excluded
    /// effect kinds, is not a highlighter stroke, and is not an image layer with its own Shadow
    /// flag set.
    /// </summary>
    internal static bool CastsSceneShadow(AnnotationObject item) =>
        (item.Shadow3DMode != Tilt3DObjectShadowMode.Off) &&
        item is not PrivacyAnnotation and not SpotlightAnnotation and not LoupeAnnotation and not HighlightAnnotation &&
        item is not FreehandAnnotation { Highlighter: true } &&
        item is not ImageLayerAnnotation { Shadow: true };

    /// <summary>
    /// A positive EffectiveDepth overrides the scene-wide lift.
    /// </summary>
    private static double SceneLift(AnnotationObject item, SceneLighting lighting) =>
        item.EffectiveDepth > 0 ? item.EffectiveDepth : lighting.AnnotationLift;

    /// <summary>
    /// Builds the scene light, or returns null when lighting is off, strength is zero, nothing
    /// casts a shadow, or the area left after removing expansion is empty. Light distances scale
    /// with the annotation diagonal, so a 300x400 area gives 500.
    /// </summary>
    internal static AnnotationSceneLight? CreateAnnotationLight(EditableProjectDocument document)
    {
        CanvasVisualStyle style = (document.CanvasStyle ?? CanvasVisualStyle.Default).Normalize();
        SceneLighting lighting = style.Lighting;
        if (!lighting.Enabled || lighting.Strength <= 0 || !document.Objects.Any(CastsSceneShadow))
        {
            return null;
        }
        ImagePixelRect outputCrop = GetExpandedCanvasCrop(document.CropBounds, style);
        int expansion = Math.Max(0, (int)Math.Round(style.ExpansionPixels));
        double annotationWidth = outputCrop.Width - expansion * 2;
        double annotationHeight = outputCrop.Height - expansion * 2;
        if (annotationWidth <= 0 || annotationHeight <= 0)
        {
            return null;
        }
        double diagonal = Math.Sqrt(annotationWidth * annotationWidth + annotationHeight * annotationHeight);
        Vector2 centerLight = SceneLightingMath.LightGround(lighting, diagonal);
        // The ground offset is multiplied by the linear part of this matrix with M11/M12 feeding X
        // and M21/M22 feeding Y, the transposed order from Vector2.Transform.
        Matrix3x2 inverseOrientation = GetTilt3DOrientation(style, 1, 1);
        float sourceRelativeX = centerLight.X * inverseOrientation.M11 + centerLight.Y * inverseOrientation.M12;
        float sourceRelativeY = centerLight.X * inverseOrientation.M21 + centerLight.Y * inverseOrientation.M22;
        return new AnnotationSceneLight(
            lighting,
            outputCrop.Left + expansion + annotationWidth / 2 + sourceRelativeX,
            outputCrop.Top + expansion + annotationHeight / 2 + sourceRelativeY,
            (lighting.Height - lighting.Lift) * diagonal,
            diagonal);
    }

    /// <summary>
    /// Objects sharing lift, opacity and softness form one group and get one mask, one blur and one
    /// composite. The mask cache on resources is replaced by the masks used in this call, or
    /// cleared when their total size exceeds MaximumShadowMaskBytes.
    /// </summary>
    private static void CompositeAnnotationShadows(
        byte[] pixels,
        int width,
        int height,
        EditableProjectDocument document,
        int scale,
        AnnotationNativeRenderResources resources,
        AnnotationSceneLight light)
    {
        SceneLighting lighting = light.Lighting;
        var reusableMasks = new List<AnnotationShadowMask>();
        foreach (var group in document.Objects.Where(CastsSceneShadow).GroupBy(item => (SceneLift(item, lighting), ShadowStrength: item.Shadow3DOpacity, ShadowSoftness: item.Shadow3DSoftness)))
        {
            // Lift is capped at 80% of the light height so the projection factor stays finite, at
            // most 5.
            double lift = Math.Min(group.Key.Item1, light.LightHeight * 0.8);
            if (lift <= 0)
            {
                continue;
            }
            // Projection factor around the ground point: with light height 1000 and lift 200,
            // shadows scale by 1.25.
            double k = light.LightHeight / (light.LightHeight - lift);
            // Softness 0.5 maps to a scale of 1, while 0 gives about 0.18 and 1 about 1.82.
            double softnessScale = group.Key.ShadowSoftness is double softness ? (0.004 + 0.036 * softness) / 0.022 : 1;
            double sigma = Math.Max(0.5, SceneLightingMath.PenumbraSigma(lighting, light.Diagonal, lift, light.LightHeight - lift) * softnessScale * scale);
            double strength = Math.Clamp(group.Key.ShadowStrength ?? lighting.Strength, 0, 1);
            if (strength <= 0)
            {
                continue;
            }
            AnnotationObject[] objects = group.ToArray();
            ImagePixelRect region = AnnotationShadowRegion(objects, document.CropBounds, scale, width, height, light, k, sigma);
            if (region.IsEmpty)
            {
                continue;
            }
            // The lookup key carries an empty Alpha because matching ignores the mask bytes.
            var key = new AnnotationShadowMask(objects, document.CropBounds, scale, light.GroundX, light.GroundY, k, sigma, region, Array.Empty<byte>());
            byte[]? alpha = FindShadowMask(resources.AnnotationShadowMasks, key);
            if (alpha is null)
            {
                alpha = RenderAnnotationSilhouettes(objects, document.CropBounds, scale, resources, light, k, region);
                BlurAlpha(alpha, region.Width, region.Height, sigma);
            }
            reusableMasks.Add(key with { Alpha = alpha });
            CompositeAnnotationShadowLayer(pixels, width, region, alpha, strength, lighting);
        }
        long retainedBytes = reusableMasks.Sum(static mask => (long)mask.Alpha.Length);
        resources.AnnotationShadowMasks = retainedBytes <= MaximumShadowMaskBytes ? reusableMasks.ToArray() : [];
    }

    /// <summary>
    /// Linear search matching crop, scale, region, ground point, k and sigma by exact equality, and
    /// the object list by reference in the same order.
    /// </summary>
    private static byte[]? FindShadowMask(AnnotationShadowMask[] masks, AnnotationShadowMask key)
    {
        foreach (AnnotationShadowMask mask in masks)
        {
            if (mask.Crop != key.Crop || mask.Scale != key.Scale || mask.Region != key.Region ||
                !mask.GroundX.Equals(key.GroundX) || !mask.GroundY.Equals(key.GroundY) ||
                !mask.K.Equals(key.K) || !mask.Sigma.Equals(key.Sigma) || mask.Objects.Length != key.Objects.Length)
            {
                continue;
            }
            bool sameObjects = true;
            for (int index = 0; index < mask.Objects.Length && sameObjects; index++)
            {
                sameObjects = ReferenceEquals(mask.Objects[index], key.Objects[index]);
            }
            if (sameObjects)
            {
                return mask.Alpha;
            }
        }
        return null;
    }

    /// <summary>
    /// Only two corners are projected because scaling about a point by a positive k keeps boxes
    /// axis-aligned. The result is converted to output pixels, padded by 3.2 sigma plus 2 for the
    /// blur tail, clamped, and returned as an empty default when nothing is left.
    /// </summary>
    private static ImagePixelRect AnnotationShadowRegion(
        AnnotationObject[] objects, ImagePixelRect crop, int scale, int width, int height,
        AnnotationSceneLight light, double k, double sigma)
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (AnnotationObject item in objects)
        {
            AnnotationRect box = ExpandRect(item.VisualBounds, DepthObjectPadding(item));
            foreach ((double px, double py) in new[] { (box.Left, box.Top), (box.Right, box.Bottom) })
            {
                double x = light.GroundX + (px - light.GroundX) * k;
                double y = light.GroundY + (py - light.GroundY) * k;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }
        double pad = sigma * 3.2 + 2;
        int left = Math.Max(0, (int)Math.Floor((minX - crop.Left) * scale - pad));
        int top = Math.Max(0, (int)Math.Floor((minY - crop.Top) * scale - pad));
        int right = Math.Min(width, (int)Math.Ceiling((maxX - crop.Left) * scale + pad));
        int bottom = Math.Min(height, (int)Math.Ceiling((maxY - crop.Top) * scale + pad));
        return right > left && bottom > top ? new ImagePixelRect(left, top, right, bottom) : default;
    }
}
