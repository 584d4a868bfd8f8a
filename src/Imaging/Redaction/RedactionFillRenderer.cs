/*
 * Paints a solid or linear-gradient fill into a BGRA buffer in place, clipped to a rounded
 * rectangle with a one-pixel antialiased edge. Render works out gradient colors once per column
 * for horizontal gradients, or once per row for vertical ones. It then passes each row to
 * RenderRow. RenderRow asks Coverage how much of each pixel centre lies inside the shape, then
 * overwrites or blends that pixel.
 */
using System.Buffers;
using System.Buffers.Binary;
using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction;

/// <summary>Renders a rounded-corner gradient fill directly over edited BGRA pixels.</summary>
internal static class RedactionFillRenderer
{
    public static void Render(Span<byte> pixels, int width, int height, int stride,
        AnnotationRect bounds, double cornerRadius, RedactionFill fill)
    {
        RedactionFillColor.ValidateBuffer(pixels.Length, width, height, stride);
        bounds = bounds.Normalize();
        var imageRect = bounds.ToPixelRect(width, height);
        // Capping the radius at half the shorter side keeps Left+radius no greater than
        // Right-radius in Coverage, which Math.Clamp needs so it does not throw.
        var radius = Math.Clamp(cornerRadius, 0,
            Math.Min(bounds.Width, bounds.Height) / 2d);
        var gradient = fill.Mode is PrivacyMode.AutoGradient or PrivacyMode.CustomGradient;
        var origin = fill.Vertical ? bounds.Top : bounds.Left;
        // The ratio runs from 0 at the first pixel to 1 at the last. For example, Left 10 and
        // Width 11 give span 10, so column 15 gets 0.5. The floor of 1 avoids dividing by zero for
        // one-pixel boxes.
        var span = Math.Max(1d, (fill.Vertical ? bounds.Height : bounds.Width) - 1d);
        var rowColors = ArrayPool<uint>.Shared.Rent(Math.Max(1, imageRect.Width));
        try
        {
            // Column colors are computed once and reused by every row; for vertical or solid fills
            // they all hold StartBgra and only rowColor is used.
            var pixelColors = rowColors.AsSpan(0, imageRect.Width);
            for (var i = 0; i < pixelColors.Length; i++)
            {
                var ratio = Math.Clamp((imageRect.Left + i - origin) / span, 0, 1);
                pixelColors[i] = gradient && !fill.Vertical
                    ? RedactionFillColor.Lerp(fill.StartBgra, fill.EndBgra, ratio)
                    : fill.StartBgra;
            }
            for (var py = imageRect.Top; py < imageRect.Bottom; py++)
            {
                var ratio = Math.Clamp((py - origin) / span, 0, 1);
                var rowColor = gradient && fill.Vertical
                    ? RedactionFillColor.Lerp(fill.StartBgra, fill.EndBgra, ratio)
                    : fill.StartBgra;
                RenderRow(pixels.Slice(py * stride + imageRect.Left * 4, imageRect.Width * 4),
                    imageRect.Left, py, bounds, radius, pixelColors, rowColor,
                    gradient && !fill.Vertical);
            }
        }
        finally { ArrayPool<uint>.Shared.Return(rowColors); }
    }

    private static void RenderRow(Span<byte> row, int left, int y, AnnotationRect bounds,
        double radius, ReadOnlySpan<uint> colors, uint rowColor, bool horizontal)
    {
        for (var x = 0; x < colors.Length; x++)
        {
            var coverage = Coverage(left + x + 0.5, y + 0.5, bounds, radius);
            if (coverage <= 0) continue;
            // The fill alpha is forced to 0xFF, so covered pixels become opaque and edge pixels
            // move toward opaque.
            var top = (horizontal ? colors[x] : rowColor) | 0xFF00_0000u;
            var pixel = row.Slice(x * 4, 4);
            // Writing little-endian puts blue in byte 0 and alpha in byte 3, matching the BGRA
            // layout.
            if (coverage >= 1) { BinaryPrimitives.WriteUInt32LittleEndian(pixel, top); continue; }
            // Partial coverage blends all four channels toward the fill; a channel at 100 with
            // fill 200 and coverage 0.25 becomes 125.
            for (var channel = 0; channel < 4; channel++)
            {
                var source = (byte)(top >> channel * 8);
                pixel[channel] = (byte)Math.Round(pixel[channel]
                    + (source - pixel[channel]) * coverage);
            }
        }
    }

    private static double Coverage(double x, double y, AnnotationRect bounds, double radius)
    {
        // With no radius, every pixel in the clipped rect counts as fully covered, so the edges
        // stay hard.
        if (radius <= 0) return 1;
        // Clamping into the rect shrunk by radius finds the nearest point of that inner rect;
        // along straight edges dx or dy is zero.
        var cx = Math.Clamp(x, bounds.Left + radius, bounds.Right - radius);
        var cy = Math.Clamp(y, bounds.Top + radius, bounds.Bottom - radius);
        var dx = x - cx;
        var dy = y - cy;
        var distance = dx * dx + dy * dy;
        // Inside the radius coverage is full, and beyond it coverage drops linearly to zero over
        // one pixel; radius 4 at distance 4.5 gives 0.5.
        return distance <= radius * radius
            ? 1 : Math.Clamp(radius + 1 - Math.Sqrt(distance), 0, 1);
    }
}
