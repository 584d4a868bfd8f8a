/*
 * Draws a camera frame into a region of a BGRA output frame, with optional mirroring and a
 * rectangle, circle or rounded-rectangle mask. CompositeFrame validates both buffers, places the
 * region through ResolveDestination, picks a centered source crop with the region's aspect ratio,
 * and samples each masked pixel bilinearly. Written pixels become opaque, and pixels outside the
 * mask are left untouched. The options, normalized at construction, are the only state. The placed
 * rectangle is returned so callers know which area was covered.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// Bilinear CPU compositor that paints one camera BGRA image over a BGRA output frame.
/// </summary>
internal sealed class RecordingCameraCompositor
{
    private readonly RecordingCameraOptions _options;

    public RecordingCameraCompositor(RecordingCameraOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options.Normalize();
    }

    public RecordingCameraPixelRect CompositeFrame(
        byte[] destination,
        int destinationWidth,
        int destinationHeight,
        int destinationStride,
        byte[] camera,
        int cameraWidth,
        int cameraHeight,
        int cameraStride)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(camera);
        // Only rejects null arrays, then forwards to the span overload.
        return CompositeFrame(destination.AsSpan(), destinationWidth, destinationHeight, destinationStride,
            camera.AsSpan(), cameraWidth, cameraHeight, cameraStride);
    }

    public RecordingCameraPixelRect CompositeFrame(
        Span<byte> destination,
        int destinationWidth,
        int destinationHeight,
        int destinationStride,
        ReadOnlySpan<byte> camera,
        int cameraWidth,
        int cameraHeight,
        int cameraStride)
    {
        ValidateFrame(destination, destinationWidth, destinationHeight, destinationStride, nameof(destination));
        ValidateFrame(camera, cameraWidth, cameraHeight, cameraStride, nameof(camera));
        // When disabled, both frames are still validated before the empty rectangle comes back.
        if (!_options.Enabled)
        {
            return default;
        }

        var dest = ResolveDestination(destinationWidth, destinationHeight, cameraWidth, cameraHeight);
        if (dest.Width <= 0 || dest.Height <= 0)
        {
            return default;
        }

        // Example: a 1280x720 camera into a 270x270 square keeps the full height and takes a
        // 720-wide slice starting at x=280.
        var crop = ResolveCenterCrop(cameraWidth, cameraHeight, dest.Width, dest.Height);
        // The corner radius is a fraction of the shorter side, at least one pixel, and is used
        // only for rounded rectangles.
        var cornerRadius = _options.Shape == RecordingCameraShape.RoundedRectangle
            ? Math.Max(1, Math.Min(dest.Width, dest.Height) * _options.RoundedCornerFraction)
            : 0;
        for (var y = 0; y < dest.Height; y++)
        {
            for (var x = 0; x < dest.Width; x++)
            {
                if (!ContainsShape(x, y, dest.Width, dest.Height, cornerRadius))
                {
                    continue;
                }

                // Pixel centers map to 0..1 across the region and then into the crop; subtracting
                // 0.5 returns to source pixel-index space. Example: x=0 of 270 over that 720-wide
                // crop samples at 280 + 1.33 - 0.5 = 280.83.
                var normalizedX = (x + 0.5d) / dest.Width;
                if (_options.MirrorHorizontal)
                {
                    // Mirroring flips only where the sample is taken, not where it is written.
                    normalizedX = 1d - normalizedX;
                }
                var normalizedY = (y + 0.5d) / dest.Height;
                var sampleX = crop.Left + normalizedX * crop.Width - 0.5d;
                var sampleY = crop.Top + normalizedY * crop.Height - 0.5d;
                SampleBilinear(camera, cameraWidth, cameraHeight, cameraStride, sampleX, sampleY,
                    out var blue, out var green, out var red);

                // ClampRect keeps the region inside the frame, so these offsets stay within the
                // validated storage.
                var offset = checked((dest.Top + y) * destinationStride + (dest.Left + x) * 4);
                destination[offset] = blue;
                destination[offset + 1] = green;
                destination[offset + 2] = red;
                // Camera alpha is never read; covered pixels are written fully opaque.
                destination[offset + 3] = 255;
            }
        }

        return dest;
    }

    public RecordingCameraPixelRect ResolveDestination(
        int destinationWidth, int destinationHeight, int cameraWidth, int cameraHeight)
    {
        if (destinationWidth <= 0 || destinationHeight <= 0 || cameraWidth <= 0 || cameraHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(destinationWidth));
        }

        if (_options.PositionPreset == RecordingCameraPositionPreset.Fullscreen)
        {
            return new RecordingCameraPixelRect(0, 0, destinationWidth, destinationHeight);
        }
        if (_options.PositionPreset == RecordingCameraPositionPreset.Custom)
        {
            // Custom bounds are fractions of the frame. Width and height are clamped to at least
            // one and to what remains right of and below the origin.
            var bounds = _options.CustomBounds.Normalize();
            var customLeft = (int)Math.Round(bounds.X * destinationWidth);
            var customTop = (int)Math.Round(bounds.Y * destinationHeight);
            var customWidth = Math.Clamp((int)Math.Round(bounds.Width * destinationWidth), 1,
                destinationWidth - Math.Min(customLeft, destinationWidth - 1));
            var customHeight = Math.Clamp((int)Math.Round(bounds.Height * destinationHeight), 1,
                destinationHeight - Math.Min(customTop, destinationHeight - 1));
            var custom = ClampRect(new RecordingCameraPixelRect(customLeft, customTop, customWidth, customHeight),
                destinationWidth, destinationHeight);
            // A circle needs a square region, centered within the custom box.
            return _options.Shape == RecordingCameraShape.Circle ? MakeSquare(custom) : custom;
        }

        // Example: 1920x1080 with a margin fraction of 0.02 gives a margin of round(21.6) = 22. A
        // size fraction of 0.25 gives width 480, and a 1280x720 camera then gives height 270.
        // BottomRight places the region at (1418, 788).
        var margin = Math.Max(0, (int)Math.Round(
            Math.Min(destinationWidth, destinationHeight) * _options.MarginFraction));
        var availableWidth = Math.Max(1, destinationWidth - margin * 2);
        var availableHeight = Math.Max(1, destinationHeight - margin * 2);

        // Preserve the camera's aspect ratio within the available area.
        var width = Math.Clamp((int)Math.Round(destinationWidth * _options.SizeFraction), 1, availableWidth);
        var height = Math.Max(1, (int)Math.Round(width * cameraHeight / (double)cameraWidth));
        // A region too tall for the area has its height capped and its width recomputed from the
        // camera's aspect ratio.
        if (height > availableHeight)
        {
            height = availableHeight;
            width = Math.Max(1, Math.Min(availableWidth, (int)Math.Round(height * cameraWidth / (double)cameraHeight)));
        }
        if (_options.Shape == RecordingCameraShape.Circle)
        {
            // Square-mask a center-cropped source.
            height = width = Math.Min(width, height);
        }

        // Presets not on the right or bottom anchor to the left or top margin.
        var rightAligned = _options.PositionPreset is RecordingCameraPositionPreset.TopRight
            or RecordingCameraPositionPreset.BottomRight;
        var bottomAligned = _options.PositionPreset is RecordingCameraPositionPreset.BottomLeft
            or RecordingCameraPositionPreset.BottomRight;
        var left = rightAligned ? destinationWidth - margin - width : margin;
        var top = bottomAligned ? destinationHeight - margin - height : margin;
        return ClampRect(new RecordingCameraPixelRect(left, top, width, height), destinationWidth, destinationHeight);
    }

    /// <summary>
    /// Tests the center of pixel (x, y), in region coordinates, against the mask.
    /// </summary>
    private bool ContainsShape(int x, int y, int width, int height, double roundedRadius)
    {
        if (_options.Shape == RecordingCameraShape.Rectangle)
        {
            return true;
        }

        if (_options.Shape == RecordingCameraShape.Circle)
        {
            var radius = Math.Min(width, height) / 2d;
            var dx = x + 0.5d - width / 2d;
            var dy = y + 0.5d - height / 2d;
            return dx * dx + dy * dy <= radius * radius;
        }

        // Capping the radius at half the shorter side keeps opposite corner arcs from overlapping.
        var radius2 = Math.Min(roundedRadius, Math.Min(width, height) / 2d);
        if (radius2 <= 0)
        {
            return true;
        }
        // A pixel inside the horizontal or vertical center band is inside the shape, so only the
        // four corner squares need the arc test.
        if ((x + 0.5d >= radius2 && x + 0.5d <= width - radius2)
            || (y + 0.5d >= radius2 && y + 0.5d <= height - radius2))
        {
            return true;
        }

        // Picks the center of the nearest corner circle.
        var centerX = x + 0.5d < radius2 ? radius2 : width - radius2;
        var centerY = y + 0.5d < radius2 ? radius2 : height - radius2;
        var deltaX = x + 0.5d - centerX;
        var deltaY = y + 0.5d - centerY;
        return deltaX * deltaX + deltaY * deltaY <= radius2 * radius2;
    }

    private static RecordingCameraPixelRect ResolveCenterCrop(
        int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        var sourceAspect = (double)sourceWidth / sourceHeight;
        var targetAspect = (double)targetWidth / targetHeight;
        // A wider source keeps its full height and crops its width to height times target aspect,
        // centered horizontally. Otherwise the full width is kept and the height is cropped,
        // centered vertically.
        if (sourceAspect > targetAspect)
        {
            var width = Math.Max(1, (int)Math.Round(sourceHeight * targetAspect));
            return new RecordingCameraPixelRect((sourceWidth - width) / 2, 0, width, sourceHeight);
        }

        var height = Math.Max(1, (int)Math.Round(sourceWidth / targetAspect));
        return new RecordingCameraPixelRect(0, (sourceHeight - height) / 2, sourceWidth, height);
    }

    private static void SampleBilinear(
        ReadOnlySpan<byte> pixels, int width, int height, int stride, double x, double y,
        out byte blue, out byte green, out byte red)
    {
        // Clamping repeats edge pixels instead of reading outside the image. At the right and
        // bottom edges, the neighbor collapses onto the same pixel.
        x = Math.Clamp(x, 0d, width - 1d);
        y = Math.Clamp(y, 0d, height - 1d);
        var left = (int)Math.Floor(x);
        var top = (int)Math.Floor(y);
        var right = Math.Min(width - 1, left + 1);
        var bottom = Math.Min(height - 1, top + 1);
        var fractionX = x - left;
        var fractionY = y - top;
        blue = SampleChannel(pixels, stride, left, top, right, bottom, fractionX, fractionY, 0);
        green = SampleChannel(pixels, stride, left, top, right, bottom, fractionX, fractionY, 1);
        red = SampleChannel(pixels, stride, left, top, right, bottom, fractionX, fractionY, 2);
    }

    private static byte SampleChannel(
        ReadOnlySpan<byte> pixels, int stride, int x0, int y0, int x1, int y1, double fx, double fy, int channel)
    {
        var topLeft = pixels[checked(y0 * stride + x0 * 4 + channel)];
        var topRight = pixels[checked(y0 * stride + x1 * 4 + channel)];
        var bottomLeft = pixels[checked(y1 * stride + x0 * 4 + channel)];
        var bottomRight = pixels[checked(y1 * stride + x1 * 4 + channel)];
        // Interpolates in double across x and then y, then rounds and clamps back into a byte.
        var upper = topLeft + (topRight - topLeft) * fx;
        var lower = bottomLeft + (bottomRight - bottomLeft) * fx;
        return (byte)Math.Clamp((int)Math.Round(upper + (lower - upper) * fy), 0, 255);
    }

    /// <summary>
    /// Shrinks the longer side to match the shorter one and centers the square.
    /// </summary>
    private static RecordingCameraPixelRect MakeSquare(RecordingCameraPixelRect rectangle)
    {
        var size = Math.Min(rectangle.Width, rectangle.Height);
        return new RecordingCameraPixelRect(
            rectangle.Left + (rectangle.Width - size) / 2,
            rectangle.Top + (rectangle.Height - size) / 2,
            size,
            size);
    }

    private static RecordingCameraPixelRect ClampRect(
        RecordingCameraPixelRect rectangle, int width, int height)
    {
        // Guarantees at least one pixel on each axis and an end no further than the frame's right
        // and bottom edges.
        var left = Math.Clamp(rectangle.Left, 0, width - 1);
        var top = Math.Clamp(rectangle.Top, 0, height - 1);
        var right = Math.Clamp(rectangle.Right, left + 1, width);
        var bottom = Math.Clamp(rectangle.Bottom, top + 1, height);
        return new RecordingCameraPixelRect(left, top, right - left, bottom - top);
    }

    private static void ValidateFrame(
        ReadOnlySpan<byte> pixels, int width, int height, int stride, string parameterName)
    {
        // The stride may exceed width*4 for padded rows, but the storage must still hold
        // stride*height bytes, including the padding after the last row.
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            throw new ArgumentOutOfRangeException(parameterName, "BGRA frame dimensions or stride are invalid.");
        }

        var required = checked(stride * height);
        if (pixels.Length < required)
        {
            throw new ArgumentException("BGRA frame storage is smaller than the declared dimensions.", parameterName);
        }
    }
}
