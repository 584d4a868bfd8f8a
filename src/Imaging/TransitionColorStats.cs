using System.Numerics;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Colour summaries for cross-clip transitions, taken from a grid of samples over BGRA frames.
/// </summary>
internal static class TransitionColorStats
{
    /// <summary>
    /// Fallback colour when there is nothing to weigh. It is also the warm white that the harmony
    /// palette tints toward the accent.
    /// </summary>
    private static readonly SKColorF Cream = new(0.98f, 0.94f, 0.86f, 1f);

    /// <summary>Mean colour and per-channel spread (population sigma) over the non-transparent sample cells.</summary>
    public static (SKColorF Mean, SKColorF Spread) MeanAndSpread(byte[] bgra, int width, int height, int stride, int columns, int rows)
    {
        // The running sums for red are the unsuffixed pair. Sums and sums of squares give mean and
        // variance in one pass.
        double sum = 0, sumSquares = 0, sumG = 0, sumGSquares = 0, sumB = 0, sumBSquares = 0;
        int count = 0;
        // Only opaque-enough grid cells arrive here. If every cell is skipped, count stays 0 and
        // the grey fallback below applies.
        foreach (var (red, green, blue) in Samples(bgra, width, height, stride, columns, rows))
        {
            sum += red; sumSquares += red * red;
            sumG += green; sumGSquares += green * green;
            sumB += blue; sumBSquares += blue * blue;
            count++;
        }

        // A mid grey mean with a moderate spread stands in when no cell was sampled, for example
        // when columns or rows is 0 or the frame is fully transparent.
        if (count == 0)
            return (new SKColorF(0.5f, 0.5f, 0.5f), new SKColorF(0.2f, 0.2f, 0.2f));

        // Population variance is E[x²] − E[x]². Rounding can push it slightly below zero, hence
        // the Max. Example: samples 0.2 and 0.6 give mean 0.4 and mean square 0.2, so variance is
        // 0.04 and spread is 0.2.
        static float Spread(double sum, double squares, int n)
            => (float)Math.Sqrt(Math.Max(0, squares / n - sum / n * (sum / n)));

        return (
            new SKColorF((float)(sum / count), (float)(sumG / count), (float)(sumB / count)),
            new SKColorF(Spread(sum, sumSquares, count), Spread(sumG, sumGSquares, count), Spread(sumB, sumBSquares, count)));
    }

    /// <summary>
    /// Three chrome colours for a seam clip: the outgoing shot's dominant colour, the midpoint, and the incoming shot's —
    /// each saturation-weighted and set to a chrome-visible lightness, so an achromatic pair still reads as light/dark.
    /// </summary>
    public static SKColorF[] ClipPalette(byte[] outgoing, byte[] incoming, int width, int height, int stride, int columns, int rows)
    {
        var from = Dominant(outgoing, width, height, stride, columns, rows);
        var to = Dominant(incoming, width, height, stride, columns, rows);
        // The midpoint is a plain RGB average of the two dominants, taken before the vividness
        // pass.
        var mid = new SKColorF((from.Red + to.Red) / 2f, (from.Green + to.Green) / 2f, (from.Blue + to.Blue) / 2f);
        // The lightnesses differ on purpose: the outgoing colour is darker (0.62) and the incoming
        // one lighter (0.72). The three chrome colours therefore stay distinct even when both
        // shots are grey.
        return [Vivid(from, 0.62f), Vivid(mid, 0.5f), Vivid(to, 0.72f)];
    }

    /// <summary>
    /// This is a saturation-weighted average, not a histogram peak. Vivid cells pull hardest.
    /// </summary>
    private static SKColorF Dominant(byte[] bgra, int width, int height, int stride, int columns, int rows)
    {
        double r = 0, g = 0, b = 0, weight = 0;
        foreach (var (red, green, blue) in Samples(bgra, width, height, stride, columns, rows))
        {
            var max = Math.Max(red, Math.Max(green, blue));
            var chroma = max - Math.Min(red, Math.Min(green, blue));
            // The weight is chroma squared plus a small floor, so an all-grey frame still averages
            // instead of dividing by zero. Example: a cell with chroma 0.5 weighs 0.252, about 126
            // times a grey cell's 0.002.
            var w = 0.002 + chroma * chroma;
            r += red * w; g += green * w; b += blue * w; weight += w;
        }

        // The weight is 0 only when no cell was sampled.
        return weight <= 0 ? Cream : new SKColorF((float)(r / weight), (float)(g / weight), (float)(b / weight));
    }

    /// <summary>
    /// An accent and a companion recolour for the user's palette colour: its complement 165° away, forced to an
    /// opposite lightness so a pale accent meets a deep complement, plus a warm white faintly tinted by the accent.
    /// Hue, the deliberate part of the choice, is kept; everything else follows light and dark.
    /// </summary>
    public static SKColorF[] HarmonyPalette(uint argb)
    {
        // The top byte (alpha) is dropped. Only RGB feeds the palette.
        var source = new SKColor((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        // SkiaSharp reports hue in degrees 0–360, and saturation and lightness on a 0–100 scale.
        source.ToHsl(out var hue, out var saturation, out var lightness);
        var accent = ToF(source);
        // Lightness is mirrored and then clamped. Example: a pale accent at lightness 80 gives 20,
        // raised to 38. Saturation is held to 35–70 so the companion is never grey or garish.
        var companion = ToF(SKColor.FromHsl((hue + 165f) % 360f,
            Math.Clamp(saturation, 35f, 70f), Math.Clamp(100f - lightness, 38f, 62f)));
        // The third colour is Cream moved 12% of the way to the accent.
        return [accent, companion, Lerp(Cream, accent, 0.12f)];
    }

    /// <summary>Every colour pulled toward a warm amber (the middle one toward a deeper orange).</summary>
    public static SKColorF[] Warm(SKColorF[] palette)
        => palette.Select((color, index) => Lerp(color,
            index == 1 ? new SKColorF(1f, 0.55f, 0.25f, 1f) : new SKColorF(1f, 0.78f, 0.50f, 1f), 0.45f)).ToArray();

    /// <summary>HSL vividness pass: keep the hue, set the lightness, and enforce a saturation floor when there is any to keep.</summary>
    private static SKColorF Vivid(SKColorF color, float lightness)
    {
        // The float channels are scaled to bytes for the HSL conversion. The cast truncates, so
        // 0.999 becomes 254.
        var source = new SKColor((byte)(color.Red * 255), (byte)(color.Green * 255), (byte)(color.Blue * 255));
        source.ToHsl(out var hue, out var saturation, out _);
        // Near-grey input (saturation under 8) keeps its low saturation so it does not gain a
        // random hue. Anything more colourful is raised to at least 55. The lightness argument is
        // 0–1, scaled to SkiaSharp's 0–100.
        return ToF(SKColor.FromHsl(hue,
            saturation < 8f ? saturation : Math.Max(saturation, 55f),
            lightness * 100f));
    }

    /// <summary>
    /// Yields one pixel per grid cell, read at the cell centre, as red, green and blue in 0–1.
    /// Cells with alpha below 16 are skipped. The buffer is expected to hold height rows of stride
    /// bytes, with 4 bytes per pixel.
    /// </summary>
    private static IEnumerable<(double Red, double Green, double Blue)> Samples(
        byte[] bgra, int width, int height, int stride, int columns, int rows)
    {
        for (var row = 0; row < rows; row++)
        {
            // Cell centre row. Example: 3 rows over height 300 sample y = 50, 150 and 250. The Min
            // keeps rounding inside the last row.
            var y = Math.Min(height - 1, (int)((row + 0.5) * height / rows));
            for (var column = 0; column < columns; column++)
            {
                var x = Math.Min(width - 1, (int)((column + 0.5) * width / columns));
                var i = y * stride + x * 4;
                if (bgra[i + 3] < 16)
                    continue;
                // The byte order is B, G, R, A, so red sits at offset 2 and blue at offset 0.
                yield return (bgra[i + 2] / 255.0, bgra[i + 1] / 255.0, bgra[i] / 255.0);
            }
        }
    }

    private static SKColorF ToF(SKColor color) => new(color.Red / 255f, color.Green / 255f, color.Blue / 255f);

    /// <summary>
    /// Only RGB is interpolated. The result is built with the three-channel constructor.
    /// </summary>
    private static SKColorF Lerp(SKColorF from, SKColorF to, float amount) => new(
        from.Red + (to.Red - from.Red) * amount,
        from.Green + (to.Green - from.Green) * amount,
        from.Blue + (to.Blue - from.Blue) * amount);
}
