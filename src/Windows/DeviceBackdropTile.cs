/*
 * Draws a circular backdrop preview inside an artwork rectangle, choosing the fill by backdrop
 * kind: a flat colour, a checkerboard, a linear or radial gradient, or a twelve-wedge colour wheel
 * with a custom-colour centre. Every kind then gets the same faint grey rim. Graphics state is
 * saved before anti-aliasing is switched on and restored at the end, so the caller's settings are
 * untouched.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Paints a device backdrop swatch as a disc inset within an artwork frame.
/// </summary>
internal static class DeviceBackdropTile
{
    /// <param name="art">Artwork frame the disc is inset into.</param>
    /// <param name="sameAs">
    /// Fill colour for the automatic backdrop; when absent a checkerboard is painted.
    /// </param>
    /// <param name="customBgra">Packed colour for the centre of the spectrum disc.</param>
    public static void Paint(
        Graphics graphics,
        RectangleF art,
        DeviceBackdrop backdrop,
        Color? sameAs,
        uint customBgra)
    {
        // Both insets use the art width, so a 100-wide art rectangle gives a 14-unit inset on
        // every side and a 72-wide disc.
        var inset = art.Width * 0.14f;
        var disc = RectangleF.Inflate(art, -inset, -inset);
        var state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        switch (backdrop.Kind)
        {
            case DeviceBackdropKind.Auto:
                // Auto falls back to the same checkerboard as Transparent when no matching colour
                // is given.
                if (sameAs is { } colour)
                {
                    using var fill = new SolidBrush(colour);
                    graphics.FillEllipse(fill, disc);
                    break;
                }
                PaintChecks(graphics, disc);
                break;

            case DeviceBackdropKind.Transparent:
                PaintChecks(graphics, disc);
                break;

            case DeviceBackdropKind.Gradient:
                using (var fill = new LinearGradientBrush(
                    disc, Opaque(backdrop.From), Opaque(backdrop.To), 45f))
                {
                    graphics.FillEllipse(fill, disc);
                }
                break;

            case DeviceBackdropKind.Radial:
                using (var path = new GraphicsPath())
                {
                    path.AddEllipse(disc);
                    using (var fill = new PathGradientBrush(path)
                    {
                        CenterColor = Opaque(backdrop.From),
                        SurroundColors = [Opaque(backdrop.To)]
                    })
                    {
                        graphics.FillEllipse(fill, disc);
                    }
                }
                break;

            case DeviceBackdropKind.Spectrum:
                // Twelve wedges at 30-degree steps; GDI+ angles run clockwise from the positive x
                // axis, so starting at hue - 90 puts red at the top, and the 31-degree sweep
                // overlaps each neighbour by one degree so no gap shows between wedges.
                for (int hue = 0;
                    hue < 360;
                    hue += 30)
                {
                    using var fill = new SolidBrush(FromHue(hue));
                    graphics.FillPie(
                        fill, disc.X, disc.Y, disc.Width, disc.Height, hue - 90, 31);
                }

                // Inner disc in the custom colour
                var hole = RectangleF.Inflate(
                    disc,
                    -disc.Width * 0.22f,
                    -disc.Height * 0.22f);
                // Each side moves in by 22% of the disc size, so a 72-wide disc leaves a wheel
                // ring and a centre about 40 wide.
                using (var fill = new SolidBrush(
                    Opaque(customBgra)))
                {
                    graphics.FillEllipse(fill, hole);
                }
                break;

            default:
                using (var fill = new SolidBrush(Opaque(backdrop.From)))
                {
                    graphics.FillEllipse(fill, disc);
                }
                break;
        }

        using (var rim = new Pen(Color.FromArgb(60, 128, 128, 128), 1f))
        {
            graphics.DrawEllipse(rim, disc);
        }

        graphics.Restore(state);
    }

    /// <summary>Alpha forced opaque for fills.</summary>
    private static Color Opaque(uint bgra) => Color.FromArgb(
        255, (int)(bgra >> 16 & 0xFF), (int)(bgra >> 8 & 0xFF), (int)(bgra & 0xFF));

    private static void PaintChecks(Graphics graphics, RectangleF disc)
    {
        // A cell is a fifth of the disc width, at least 3 pixels; a 40-wide disc gives 8-pixel
        // cells in a 16x16 tile with grey top-left and bottom-right squares.
        var cell = Math.Max(3, (int)Math.Round(disc.Width / 5f));
        using var tile = new Bitmap(cell * 2, cell * 2);
        using (var g = Graphics.FromImage(tile))
        {
            g.Clear(Color.White);
            using var shade = new SolidBrush(Color.FromArgb(205, 205, 205));
            g.FillRectangle(shade, 0, 0, cell, cell);
            g.FillRectangle(shade, cell, cell, cell, cell);
        }
        using var brush = new TextureBrush(tile);
        // Shifts the tile origin to the disc corner so the pattern lines up with the disc rather
        // than with the surface origin.
        brush.TranslateTransform(disc.X, disc.Y);
        graphics.FillEllipse(brush, disc);
    }

    /// <summary>Opaque colour for a hue given in degrees.</summary>
    private static Color FromHue(int hue)
    {
        // Hue to RGB at full saturation and value: x is the 60-degree sector and y ramps the
        // middle channel. For hue 90, x = 1.5 and y = 1 - |1.5 - 1| = 0.5, so sector 1 gives (0.5,
        // 1, 0), which is RGB (127, 255, 0).
        var x = hue / 60d;
        var y = 1d - Math.Abs(x % 2d - 1d);
        var (r, g, b) = (int)x switch
        {
            0 => (1d, y, 0d),
            1 => (y, 1d, 0d),
            2 => (0d, 1d, y),
            3 => (0d, y, 1d),
            4 => (y, 0d, 1d),
            _ => (1d, 0d, y)
        };
        return Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
    }
}
