/*
 * Turns a captured window frame into a presented BGRA image. It finds the window's rectangle
 * inside the frame, grows the canvas by padding plus an optional shadow margin, and paints layers
 * in a fixed order. The zero-filled buffer is first optionally filled with a solid colour, then
 * the shadow is blended in, then window pixels are blended over both, optionally clipped by a
 * rounded-corner mask. Every layer goes through one straight-alpha source-over blend, so
 * reordering the steps changes what ends up on top.
 */
namespace GaldaVio.Imaging;

using System;
using System.IO;
using GaldaVio.Core;

internal static class WindowImagePipeline
{
    /// <summary>
    /// ShadowExtent is the extra margin added on each side when the shadow is on. The shadow is
    /// shifted ShadowOffset pixels down and right and fades out over ShadowRadius pixels.
    /// </summary>
    private const int ShadowExtent = 18;
    private const int ShadowRadius = 16;
    private const int ShadowOffset = 6;

    public static AcquiredFrame Compose(AcquiredFrame frame, WindowDescriptor window, WindowCaptureOptions options)
    {
        CropRegion crop = ResolveCrop(frame, window, options);
        // The margin is the same on all four sides: padding 10 with a shadow gives 28, so an
        // 800x600 crop becomes 856x656.
        int margin = checked(options.Padding + (options.IncludeShadow ? ShadowExtent : 0));
        int width = checked(crop.Width + margin * 2);
        int height = checked(crop.Height + margin * 2);
        ValidateDimensions(width, height);
        // A new array is zero-filled, and that transparent black is the background whenever the
        // mode is not Solid. The 16,384 cap keeps width*height*4 at most 1,073,741,824, which fits
        // in an int.
        byte[] output = new byte[checked(width * height * 4)];
        if (options.BackgroundMode == WindowBackgroundMode.Solid) FillBackground(output, options.BackgroundColorBgra);
        if (options.IncludeShadow) DrawShadow(output, width, height, margin, crop.Width, crop.Height);
        CopyWindowPixels(output, width, frame.BgraPixels.Span, frame.Width, crop, margin, window, options);
        // Transparent output is labelled straight alpha, and every other mode opaque.
        return new AcquiredFrame(output, width, height, frame.Source, frame.PixelFormat,
            frame.ColorSpace, options.BackgroundMode == WindowBackgroundMode.Transparent ? "straight" : "opaque",
            frame.CursorIncluded, frame.DurationMilliseconds, frame.CaptureScaleMetadata,
            CaptureSourceKind.Window, window, frame.CapturedBounds, options, frame.CaptureAdapter);
    }

    private static CropRegion ResolveCrop(AcquiredFrame frame, WindowDescriptor window, WindowCaptureOptions options)
    {
        if (options.Padding is < 0 or > 256) throw new InvalidDataException("Window padding is outside the supported physical-pixel range.");
        DesktopPhysicalRect target = options.BoundsMode == WindowBoundsMode.ExtendedFrame ? window.ExtendedFrameBounds : window.ContentBounds;
        DesktopPhysicalRect desktop = frame.CapturedBounds;
        // Converts the desktop-space target into frame pixel coordinates: a window Left of 100
        // with captured bounds Left of -1920 gives column 2020.
        int left = target.Left - desktop.Left;
        int top = target.Top - desktop.Top;
        if (left >= 0 && top >= 0 && target.Width > 0 && target.Height > 0 && left + target.Width <= frame.Width && top + target.Height <= frame.Height)
            return new CropRegion(left, top, target.Width, target.Height);
        // When the acquired frame still covers the selected window bounds
        // we must not apply the virtual-desktop origin.
        if (target.Width == frame.Width && target.Height == frame.Height) return new CropRegion(0, 0, frame.Width, frame.Height);
        if (options.BoundsMode == WindowBoundsMode.ExtendedFrame
            && frame.CapturedBounds.Width == window.WindowBounds.Width
            && frame.CapturedBounds.Height == window.WindowBounds.Height
            && frame.Width == frame.CapturedBounds.Width
            && frame.Height == frame.CapturedBounds.Height)
        {
            // The acquired frame matches the window surface size; ExtendedFrame
            // mode should not require the polled frame rectangle to match.
            return new CropRegion(0, 0, frame.Width, frame.Height);
        }
        throw new InvalidDataException("The window changed bounds while Windows Graphics Capture was acquiring it; no safe crop was produced.");
    }

    private static void ValidateDimensions(int width, int height)
    {
        if (width <= 0 || height <= 0 || width > 16_384 || height > 16_384)
            throw new InvalidDataException("The window presentation exceeds the supported physical dimension limit.");
    }

    private static void FillBackground(byte[] output, uint colorBgra)
    {
        // Only the low three bytes are read, blue lowest, and alpha is forced to 255, so
        // 0x00FF8040 gives blue 64, green 128 and red 255.
        byte blue = (byte)(colorBgra & 255), green = (byte)((colorBgra >> 8) & 255), red = (byte)((colorBgra >> 16) & 255);
        for (int offset = 0; offset < output.Length; offset += 4)
        {
            output[offset] = blue; output[offset + 1] = green; output[offset + 2] = red; output[offset + 3] = 255;
        }
    }

    private static void DrawShadow(byte[] output, int outputWidth, int outputHeight, int windowMargin, int windowWidth, int windowHeight)
    {
        int left = windowMargin + ShadowOffset, top = windowMargin + ShadowOffset;
        // Every output pixel is tested, including those under the window, which get full shadow
        // before window pixels are blended over them.
        for (int y = 0; y < outputHeight; y++)
        {
            for (int x = 0; x < outputWidth; x++)
            {
                double distance = DistanceToRectangle(x, y, left, top, windowWidth, windowHeight);
                if (distance > ShadowRadius) continue;
                // Alpha falls linearly from 72 at the rectangle to 0 at ShadowRadius: distance 8
                // gives 36, and distance 16 gives 0, which BlendPixel skips.
                byte alpha = (byte)Math.Clamp((int)Math.Round(72.0 * (1.0 - distance / ShadowRadius), MidpointRounding.AwayFromZero), 0, 72);
                BlendPixel(output, checked((y * outputWidth + x) * 4), 0, 0, 0, alpha);
            }
        }
    }

    private static double DistanceToRectangle(int x, int y, int left, int top, int width, int height)
    {
        // Right and bottom are inclusive pixel edges, so pixels inside get distance 0; a point 3
        // left of and 4 above the top-left corner gives 5.
        int right = left + width - 1, bottom = top + height - 1;
        int dx = x < left ? left - x : x > right ? x - right : 0;
        int dy = y < top ? top - y : y > bottom ? y - bottom : 0;
        return Math.Sqrt((double)dx * dx + (double)dy * dy);
    }

    private static void CopyWindowPixels(byte[] output, int outputWidth, ReadOnlySpan<byte> source, int frameWidth,
        CropRegion crop, int destinationMargin, WindowDescriptor window, WindowCaptureOptions options)
    {
        // Source rows are addressed with a stride of frameWidth*4 bytes, so the source must be
        // tightly packed BGRA with no row padding.
        int rowBytes = checked(crop.SourceWidth * 4);
        for (int y = 0; y < crop.SourceHeight; y++)
        {
            ReadOnlySpan<byte> row = source.Slice(checked((crop.SourceTop + y) * frameWidth * 4 + crop.SourceLeft * 4), rowBytes);
            for (int x = 0; x < crop.SourceWidth; x++)
            {
                int sourceOffset = x * 4;
                int destination = checked(((destinationMargin + y) * outputWidth + destinationMargin + x) * 4);
                byte mask = options.RoundCorners ? RoundedMask(x, y, crop.SourceWidth, crop.SourceHeight, window) : (byte)255;
                if (mask == 0) continue;
                // Integer division truncates: source alpha 200 with mask 128 gives 100.
                byte alpha = (byte)(row[sourceOffset + 3] * mask / 255);
                // The captured alpha is scaled by the rounded-corner mask and the
                // pixel is blended over the background without altering its colour.
                BlendPixel(output, destination, row[sourceOffset], row[sourceOffset + 1], row[sourceOffset + 2],
                    alpha);
            }
        }
    }

    private static byte RoundedMask(int x, int y, int width, int height, WindowDescriptor window)
    {
        if (!window.HasRoundedCorners || window.CornerRadiusPixels <= 0) return 255;
        // The radius is capped at half the shorter side so opposite corners cannot overlap; a
        // radius of 1 or less is treated as a square corner.
        int radius = Math.Min(window.CornerRadiusPixels, Math.Min(width, height) / 2);
        if (radius <= 1) return 255;
        double px = x + .5, py = y + .5;
        // A pixel centre gets a corner-circle centre only when it lies in both a horizontal and a
        // vertical corner band; any other pixel is outside every corner and stays opaque.
        double cx = px < radius ? radius : px > width - radius ? width - radius : double.NaN;
        double cy = py < radius ? radius : py > height - radius ? height - radius : double.NaN;
        if (double.IsNaN(cx) || double.IsNaN(cy)) return 255;
        double distance = Math.Sqrt(Math.Pow(px - cx, 2) + Math.Pow(py - cy, 2)) - radius;
        // Coverage spans one pixel around the arc and is then smoothstepped: signed distance 0
        // gives 0.5 and a mask of 128, -0.5 or less gives 255, and 0.5 or more gives 0.
        double coverage = Math.Clamp(0.5 - distance, 0, 1);
        coverage = coverage * coverage * (3 - 2 * coverage);
        return (byte)Math.Clamp((int)Math.Round(coverage * 255, MidpointRounding.AwayFromZero), 0, 255);
    }

    private static void BlendPixel(byte[] output, int destinationOffset, byte blue, byte green, byte red, byte alpha)
    {
        // Skipping zero alpha also keeps weight positive below, since weight is at least 255
        // whenever alpha is nonzero.
        if (alpha == 0) return;
        int inverse = 255 - alpha;
        int destinationAlpha = output[destinationOffset + 3];
        // Colour is the alpha-weighted average of source and destination. Over a transparent pixel
        // the result is exactly the source colour. For alpha 128 over an opaque pixel, weight is
        // 255*255, blue becomes (b*128 + d*127)/255, and the alpha becomes 255.
        int weight = alpha * 255 + destinationAlpha * inverse;
        output[destinationOffset] = (byte)((blue * alpha * 255 + output[destinationOffset] * destinationAlpha * inverse) / weight);
        output[destinationOffset + 1] = (byte)((green * alpha * 255 + output[destinationOffset + 1] * destinationAlpha * inverse) / weight);
        output[destinationOffset + 2] = (byte)((red * alpha * 255 + output[destinationOffset + 2] * destinationAlpha * inverse) / weight);
        output[destinationOffset + 3] = (byte)(alpha + (output[destinationOffset + 3] * inverse) / 255);
    }


    /// <summary>
    /// Width and Height alias the source size because the crop is copied unscaled.
    /// </summary>
    private readonly record struct CropRegion(int SourceLeft, int SourceTop, int SourceWidth, int SourceHeight)
    {
        public int Width => SourceWidth;
        public int Height => SourceHeight;
    }
}
