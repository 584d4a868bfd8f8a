using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>Renders a picture's pixels in parallel by splitting the work into horizontal bands of its own surface.</summary>
internal static class RasterBands
{
    /// <remarks>A strip thinner than this spends more on claiming and releasing the device than it draws, so short pictures
    /// stay on one thread.</remarks>
    private const int MinimumBandHeight = 64;

    /// <summary>Draws <paramref name="draw"/> into every pixel of <paramref name="surface"/> inside <paramref name="area"/>,
    /// from several threads at once, each into its own strip of the surface's memory.</summary>
    /// <remarks>The surface and each strip write the same memory through their own pixel objects, as two unconnected views
    /// onto one bitmap; the surface only picks the colour type and alpha the strips are made to match.</remarks>
    public static void Draw(SKSurface surface, SKRectI area, Action<SKCanvas> draw)
    {
        if (area.IsEmpty)
        {
            return;
        }

        // One core is left free and each band keeps at least 64 rows, capped at 8; a 300-row area
        // on 16 cores gives 4 bands.
        var bands = Math.Clamp(Math.Min(Environment.ProcessorCount - 1, area.Height / MinimumBandHeight), 1, 8);
        using var pixels = surface.PeekPixels();
        // Without directly addressable pixels or with a single band, the whole area is drawn once
        // on the surface's own canvas.
        if (bands < 2 || pixels is null)
        {
            // Save and Restore keep the clip from outliving this call on the caller's canvas.
            surface.Canvas.Save();
            surface.Canvas.ClipRect(SKRect.Create(area.Left, area.Top, area.Width, area.Height));
            draw(surface.Canvas);
            surface.Canvas.Restore();
            return;
        }

        var info = pixels.Info;
        var address = pixels.GetPixels();
        var rowBytes = pixels.RowBytes;
        Parallel.For(0, bands, band =>
        {
            // Integer division splits rows so band edges meet exactly; 300 rows in 4 bands give 0,
            // 75, 150, 225, 300.
            var top = area.Top + (area.Height * band) / bands;
            var bottom = area.Top + (area.Height * (band + 1)) / bands;
            // Each strip wraps the same memory, so bands must not overlap or two threads would
            // write one pixel.
            using var strip = SKSurface.Create(info, address, rowBytes)
                ?? throw new InvalidOperationException("A band of a picture could not be drawn.");
            strip.Canvas.ClipRect(new SKRect(area.Left, top, area.Right, bottom));
            draw(strip.Canvas);
        });
    }
}
