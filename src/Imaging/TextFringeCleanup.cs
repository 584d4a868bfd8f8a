/*
 * Greys out coloured fringe pixels inside the words of a text analysis, working in place on a BGRA
 * buffer. Word bounds are grown by one pixel, clamped to the image interior and merged per row
 * into non-overlapping spans. Each span pixel is judged against a snapshot of the original buffer.
 * A pixel judged to be a subpixel fringe gets its three colour channels replaced by its Rec. 709
 * luma, and its alpha is kept. The result reports the count of changed pixels and of non-empty
 * word regions.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal readonly record struct TextFringeCleanupResult(int ChangedPixelCount, int TextRegionCount)
{
    public static TextFringeCleanupResult Empty { get; } = new(0, 0);
}

internal static class TextFringeCleanup
{
    private const int MinimumChromaSpread = 18;
    private const int NeutralNeighborChroma = 14;
    private const int MinimumEdgeLumaDifference = 18;
    private const int TextMaskExpansionPixels = 1;

    public static TextFringeCleanupResult ApplyInPlace(byte[] pixels, int width, int height, CapturedTextAnalysis textAnalysis)
    {
        // Below 3×3 there is no interior pixel with four neighbours, and the 1..width-1 clamp in
        // ExpandAndClamp needs width of at least 2.
        if (width < 3 || height < 3 || textAnalysis is null)
        {
            return TextFringeCleanupResult.Empty;
        }
        var rawRegions = textAnalysis.Lines
            .SelectMany(static line => line.Words)
            .Select(word => ExpandAndClamp(word.Bounds, width, height))
            .Where(static bounds => !bounds.IsEmpty)
            .ToArray();
        if (rawRegions.Length == 0)
        {
            return TextFringeCleanupResult.Empty;
        }

        // Decisions read the snapshot, so greying one pixel does not change how its neighbours are
        // judged.
        var original = (byte[])pixels.Clone();
        int changed = 0;
        var rowSpans = BuildMergedRowSpans(rawRegions, height);

        // Edge rows are skipped, and spans only cover columns 1..width-2. That keeps every
        // neighbour read in IsLikelySubpixelFringe inside the buffer.
        for (int y = 1; y < height - 1; y++)
        {
            var spans = rowSpans[y];
            if (spans is null)
            {
                continue;
            }

            foreach (var span in spans)
            {
                for (int x = span.Left; x < span.Right; x++)
                {
                    int offset = checked((y * width + x) * 4);
                    if (original[offset + 3] < 32 || !IsLikelySubpixelFringe(original, width, offset))
                    {
                        continue;
                    }

                    byte luma = ComputeLuma(original[offset + 2], original[offset + 1], original[offset]);
                    pixels[offset] = luma;
                    pixels[offset + 1] = luma;
                    pixels[offset + 2] = luma;
                    changed++;
                }
            }
        }

        // TextRegionCount counts expanded word regions before merging, so overlapping words still
        // count separately.
        return new TextFringeCleanupResult(changed, rawRegions.Length);
    }

    private static ImagePixelRect ExpandAndClamp(ImagePixelRect bounds, int width, int height)
    {
        int left = Math.Clamp(bounds.Left - TextMaskExpansionPixels, 1, width - 1);
        int top = Math.Clamp(bounds.Top - TextMaskExpansionPixels, 1, height - 1);
        int right = Math.Clamp(bounds.Right + TextMaskExpansionPixels, 1, width - 1);
        int bottom = Math.Clamp(bounds.Bottom + TextMaskExpansionPixels, 1, height - 1);
        return new ImagePixelRect(left, top, right, bottom);
    }

    private readonly record struct TextMaskSpan(int Left, int Right);

    private static List<TextMaskSpan>[] BuildMergedRowSpans(IReadOnlyList<ImagePixelRect> regions, int height)
    {
        var buckets = new List<TextMaskSpan>[height];
        foreach (var region in regions)
        {
            for (int y = region.Top; y < region.Bottom; y++)
            {
                (buckets[y] ??= []).Add(new TextMaskSpan(region.Left, region.Right));
            }
        }

        for (int y = 0; y < buckets.Length; y++)
        {
            var list = buckets[y];
            if (list is null || list.Count < 2)
            {
                continue;
            }

            // After sorting by Left, spans that overlap or touch are merged in place and the tail
            // is trimmed, so no pixel is visited twice. For example, [2,5) and [5,9) become [2,9),
            // while [2,5) and [6,8) stay apart.
            list.Sort(static (left, right) => left.Left.CompareTo(right.Left));
            int write = 0;
            for (int index = 1; index < list.Count; index++)
            {
                var current = list[write];
                var next = list[index];
                if (next.Left <= current.Right)
                {
                    list[write] = current with { Right = Math.Max(current.Right, next.Right) };
                }
                else
                {
                    write++;
                    list[write] = next;
                }
            }

            if (write + 1 < list.Count)
            {
                list.RemoveRange(write + 1, list.Count - write - 1);
            }
        }

        return buckets;
    }

    private static bool IsLikelySubpixelFringe(byte[] pixels, int width, int offset)
    {
        byte red = pixels[offset + 2];
        byte green = pixels[offset + 1];
        byte blue = pixels[offset];
        // A pixel qualifies only when all of these hold: it is coloured, at least two of its
        // opaque neighbours are near-neutral, some neighbour's luma differs from its own by 18 or
        // more, and its luma lies within 8 of the neighbours' luma range. For example, RGB
        // 200,100,50 has a spread of 150 and a luma of 118. With neighbour lumas of 40 and 220 it
        // passes, with a strongest contrast of 102.
        if (ChromaSpread(red, green, blue) < MinimumChromaSpread)
        {
            return false;
        }

        byte luma = ComputeLuma(red, green, blue);
        Span<int> neighbors =
        [
            offset - 4,
            offset + 4,
            offset - width * 4,
            offset + width * 4
        ];

        int neutralNeighbors = 0;
        int strongestContrast = 0;
        int minimumNeighborLuma = 255;
        int maximumNeighborLuma = 0;
        foreach (int neighbor in neighbors)
        {
            // Transparent neighbours are ignored. If all four are skipped, neutralNeighbors stays
            // 0 and the pixel is rejected.
            if (pixels[neighbor + 3] < 32)
            {
                continue;
            }
            byte neighborRed = pixels[neighbor + 2];
            byte neighborGreen = pixels[neighbor + 1];
            byte neighborBlue = pixels[neighbor];
            if (ChromaSpread(neighborRed, neighborGreen, neighborBlue) <= NeutralNeighborChroma)
            {
                neutralNeighbors++;
            }
            byte neighborLuma = ComputeLuma(neighborRed, neighborGreen, neighborBlue);
            minimumNeighborLuma = Math.Min(minimumNeighborLuma, neighborLuma);
            maximumNeighborLuma = Math.Max(maximumNeighborLuma, neighborLuma);
            strongestContrast = Math.Max(strongestContrast, Math.Abs(luma - neighborLuma));
        }

        return neutralNeighbors >= 2
            && strongestContrast >= MinimumEdgeLumaDifference
            && luma >= minimumNeighborLuma - 8
            && luma <= maximumNeighborLuma + 8;
    }

    private static int ChromaSpread(byte red, byte green, byte blue)
    {
        int maximum = Math.Max(red, Math.Max(green, blue));
        int minimum = Math.Min(red, Math.Min(green, blue));
        return maximum - minimum;
    }

    private static byte ComputeLuma(byte red, byte green, byte blue)
    {
        // These are the Rec. 709 luma weights, and the clamp keeps the rounded value a valid byte.
        double luma = (0.2126 * red) + (0.7152 * green) + (0.0722 * blue);
        return (byte)Math.Clamp((int)Math.Round(luma, MidpointRounding.AwayFromZero), 0, 255);
    }
}
