/*
 * Reads pixels with enough alpha from a BGRA buffer on a coarse grid sized to fit the caller's
 * buffer, and derives colors from them. Sample fills the ring bands for the resolver and skips
 * pixels on sharp color edges. EstimateTextColor samples inside the box without that filter and
 * sorts colors into a coarse 12-bit histogram to find a common color far from the background.
 * Median and IsText let callers drop text-like samples and take a per-channel median of the rest.
 */
using System.Buffers;
using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction;

internal readonly ref struct RedactionFillSampler
{
    private const int MaxSampleAxis = 32;
    private const int AlphaOffset = 3;
    private const int MinimumEditedAlpha = 128;
    private const uint AlphaMask = 0xFF000000;

    private readonly ReadOnlySpan<byte> _pixels;
    private readonly int _width, _height, _stride;

    public RedactionFillSampler(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        _pixels = pixels;
        _width = width;
        _height = height;
        _stride = stride;
    }

    public int Sample(ImagePixelRect rect, Span<RedactionFillSample> destination)
        => Sample(rect, destination, true);

    private int Sample(ImagePixelRect rect, Span<RedactionFillSample> destination, bool rejectEdges)
    {
        rect = new ImagePixelRect(Math.Clamp(rect.Left, 0, _width),
            Math.Clamp(rect.Top, 0, _height), Math.Clamp(rect.Right, 0, _width),
            Math.Clamp(rect.Bottom, 0, _height));
        if (rect.IsEmpty || destination.IsEmpty) return 0;
        // At most 32 rows are sampled, and the destination is shared evenly across them as
        // columns, so rows times columns never exceeds destination.Length. For example, a 200x3
        // rect with 1024 slots gives stepY 1, 3 rows, up to 341 columns, stepX 1 and 600 samples.
        var vertical = Math.Min(MaxSampleAxis, destination.Length);
        var stepY = Math.Max(1, (rect.Height + vertical - 1) / vertical);
        var rows = (rect.Height + stepY - 1) / stepY;
        var horizontal = Math.Max(1, destination.Length / rows);
        var stepX = Math.Max(1, (rect.Width + horizontal - 1) / horizontal);
        var count = 0;
        for (var py = rect.Top; py < rect.Bottom; py += stepY)
        {
            for (var px = rect.Left; px < rect.Right; px += stepX)
            {
                var offset = py * _stride + px * 4;
                // Pixels with alpha below 128 are skipped.
                if (_pixels[offset + AlphaOffset] < MinimumEditedAlpha) continue;
                // Reject glyph/icon edges before they reach the destination.
                if (rejectEdges && HasLocalEdge(px, py, offset)) continue;
                // Alpha is forced to 0xFF, and byte n lands at bit 8n.
                var bgra = AlphaMask | _pixels[offset] | (uint)_pixels[offset + 1] << 8
                    | (uint)_pixels[offset + 2] << 16;
                destination[count++] = new RedactionFillSample(px, py, bgra);
            }
        }
        return count;
    }

    /// <summary>
    /// Reports an edge when any in-image pixel in the 3x3 block differs from the centre by more
    /// than 24 in blue, green or red.
    /// </summary>
    private bool HasLocalEdge(int x, int y, int offset)
    {
        for (var dy = -1; dy <= 1; dy++)
        {
            var sampleY = y + dy;
            if (sampleY < 0 || sampleY >= _height) continue;
            for (var dx = -1; dx <= 1; dx++)
            {
                var sampleX = x + dx;
                if (sampleX < 0 || sampleX >= _width) continue;
                var other = sampleY * _stride + sampleX * 4;
                for (var c = 0; c < 3; c++)
                    if (Math.Abs(_pixels[offset + c] - _pixels[other + c]) > 24) return true;
            }
        }
        return false;
    }

    public uint EstimateTextColor(ImagePixelRect box, uint background)
    {
        Span<RedactionFillSample> ring = stackalloc RedactionFillSample[1024];
        // Edge rejection is off here, so glyph pixels inside the box are counted.
        var count = Sample(box, ring, false);
        Span<int> histogram = stackalloc int[4096];
        histogram.Clear(); var clusters = histogram;
        // Each bucket is keyed by the top four bits of each of the three channels, giving 4096
        // buckets.
        foreach (var sample in ring[..count]) clusters[GetCluster(sample.Color)]++;
        // A bucket needs at least 1% of the samples, and never fewer than 2, to count.
        var minimum = Math.Max(2, count / 100);
        const int minimumSquared = 48 * 48;
        var best = 0u; var bestDistance = minimumSquared;
        // Keeps the qualifying bucket farthest from the background, and it must be beyond 48
        // squared; on a tie the lower index wins. If none qualifies, 0 is returned, which IsText
        // reads as no text. A bucket color always has alpha 0xFF, so it can never be 0.
        for (var i = 0; i < clusters.Length; i++)
        {
            if (clusters[i] < minimum) continue;
            var color = ClusterColor(i);
            var distance = RedactionFillColor.DistanceSquared(color, background);
            if (distance <= bestDistance) continue;
            best = color; bestDistance = distance;
        }
        return best;
    }

    public static uint Median(ReadOnlySpan<RedactionFillSample> samples,
        uint textColor, out int count)
    {
        // Medians are taken for each channel separately, so the result may not match any sampled
        // color. If no samples remain, the result is opaque black and count is 0.
        Span<int> histograms = stackalloc int[256 * 3];
        histograms.Clear();
        count = 0;
        foreach (var sample in samples)
        {
            if (IsText(sample.Color, textColor)) continue;
            histograms[(int)(sample.Color & 0xff)]++;
            histograms[256 + (int)(sample.Color >> 8 & 0xff)]++;
            histograms[512 + (int)(sample.Color >> 16 & 0xff)]++;
            count++;
        }
        if (count == 0) return 0xff000000;
        return 0xff000000 | MedianChannel(histograms[..256], count)
            | MedianChannel(histograms[256..512], count) << 8
            | MedianChannel(histograms[512..], count) << 16;
    }

    public static bool IsText(uint color, uint textColor)
        => textColor != 0 && RedactionFillColor.DistanceSquared(color, textColor) <= 48 * 48;

    private static uint MedianChannel(ReadOnlySpan<int> histogram, int count)
    {
        // Returns the first value whose running total passes half the count: the third smallest of
        // 5 values, or the upper middle of 4.
        var target = count / 2;
        var cumulative = 0;
        for (var i = 0; i < histogram.Length; i++)
            if ((cumulative += histogram[i]) > target) return (uint)i;
        return 0xff;
    }

    /// <summary>
    /// Packs the high four bits of blue, green and red into bits 0-3, 4-7 and 8-11.
    /// </summary>
    private static int GetCluster(uint color)
        => (int)(color >>> 4 & 0xf) | (int)(color >>> 8 & 0xf0) | (int)(color >>> 12 & 0xf00);

    /// <summary>
    /// Maps a bucket back to its centre, nibble*16+8; for example, blue 0x37 falls in bucket 3 and
    /// comes back as 0x38.
    /// </summary>
    private static uint ClusterColor(int cluster)
        => (uint)(0xff000000 | ((cluster & 0xf) * 16 + 8)
            | (((cluster >> 4 & 0xf) * 16 + 8) << 8)
            | (((cluster >> 8 & 0xf) * 16 + 8) << 16));
}
