using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    /// <summary>
    /// Fills the transparent notches of the capture's own rounded corners where paste expansion
    /// grows the canvas past that corner: the captured corner is laid over the colour of the band
    /// beside it (the top or bottom band first, as in <see cref="FillPasteExpansion"/>), so the
    /// grown canvas has no holes at the old corners. Corners beside no grown side keep their
    /// captured pixels.
    /// </summary>
    private static void FillBakedCornerNotches(
        byte[] destination,
        ImagePixelRect crop,
        ImagePixelRect canvas,
        int sourceWidth,
        int sourceHeight,
        CanvasVisualStyle style,
        PasteFillInfo fill)
    {
        var grown = PasteGrownSides(style, canvas, sourceWidth, sourceHeight);
        for (var corner = 0; corner < 4; corner++)
        {
            if (fill.Corners[corner] is not { } baked) continue;
            var atRight = corner is 1 or 3;
            var atBottom = corner >= 2;
            var vertical = atBottom ? grown.Bottom : grown.Top;
            var horizontal = atRight ? grown.Right : grown.Left;
            var band = vertical ? fill.Edges[atBottom ? 3 : 2] : horizontal ? fill.Edges[atRight ? 1 : 0] : 0u;
            if (band == 0) continue;

            for (var row = 0; row < baked.Size; row++)
            {
                var y = (atBottom ? sourceHeight - 1 - row : row) - crop.Top;
                if (y < 0 || y >= crop.Height) continue;
                for (var column = 0; column < baked.Size; column++)
                {
                    var x = (atRight ? sourceWidth - 1 - column : column) - crop.Left;
                    if (x < 0 || x >= crop.Width) continue;
                    var covered = baked.Alpha[row * baked.Size + column];
                    if (covered == 255) continue;

                    var offset = (y * crop.Width + x) * 4;
                    byte blue = destination[offset], green = destination[offset + 1], red = destination[offset + 2];
                    if (baked.Premultiplied && covered > 0)
                    {
                        blue = Unpremultiply(blue, covered);
                        green = Unpremultiply(green, covered);
                        red = Unpremultiply(red, covered);
                    }

                    destination[offset] = (byte)band;
                    destination[offset + 1] = (byte)(band >> 8);
                    destination[offset + 2] = (byte)(band >> 16);
                    destination[offset + 3] = (byte)(band >> 24);
                    if (covered > 0) BlendPixel(destination, offset, blue, green, red, covered, 255);
                }
            }
        }
    }
}
