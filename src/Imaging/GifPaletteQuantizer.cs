/*
 * Collects color statistics from BGRA frames and turns them into a GIF palette of at most 256
 * colors, together with a content mode and a dither mode. Each AddFrame call adds its pixels to a
 * 32768-cell histogram of 5-bit-per-channel colors. It also records exact colors until more than
 * 4096 are seen and counts how often horizontal neighbors are nearly equal. BuildPalette needs at
 * least one sampled pixel. It uses the exact colors directly when they fit the target count and
 * otherwise runs median cut over the occupied cells. The statistics build up over the instance's
 * lifetime and are never reset.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal sealed class GifPaletteQuantizer
{
    private const int HistogramLevels = 32;
    private const int HistogramSize = HistogramLevels * HistogramLevels * HistogramLevels;
    /// <summary>
    /// Also serves as the occupied-cell limit when detecting flat UI content.
    /// </summary>
    private const int ExactColorTrackingLimit = 4096;

    private readonly long[] _histogram = new long[HistogramSize];
    private readonly HashSet<uint> _exactColors = [];
    /// <summary>
    /// Once set, this stays set, and exact tracking stops for all later frames.
    /// </summary>
    private bool _exactColorsOverflowed;
    private long _sampledPixels;
    /// <summary>
    /// Counts adjacent sampled pixel pairs within a row, and how many of those pairs differ by at
    /// most 12 in summed channel distance.
    /// </summary>
    private long _horizontalComparisons;
    private long _nearEqualHorizontalComparisons;
    private int _occupiedBins;

    public void AddFrame(
        ReadOnlySpan<byte> bgraPixels,
        int width,
        int height,
        int stride,
        bool skipTransparent = false)
    {
        ValidateFrame(bgraPixels, width, height, stride);

        for (var y = 0; y < height; y++)
        {
            var row = bgraPixels.Slice(checked(y * stride), checked(width * 4));
            // A value of -1 means there is no previous pixel, so a row's first pixel is never
            // compared with the one before it. After a skipped pixel, resetting red alone is
            // enough because only red is tested.
            var previousR = -1;
            var previousG = -1;
            var previousB = -1;

            for (var x = 0; x < width; x++)
            {
                var index = x * 4;
                // With skipTransparent, only pixels whose alpha is 0 are left out; otherwise alpha
                // is ignored and colors are recorded as opaque.
                if (skipTransparent && row[index + 3] == 0)
                {
                    previousR = -1;
                    continue;
                }

                var b = row[index];
                var g = row[index + 1];
                var r = row[index + 2];
                var histogramIndex = ToHistogramIndex(r, g, b);
                // The post-increment tests the old count, so a cell is counted as occupied on its
                // first hit.
                if (_histogram[histogramIndex]++ == 0)
                {
                    _occupiedBins++;
                }

                if (!_exactColorsOverflowed)
                {
                    _exactColors.Add(ToOpaqueArgb(r, g, b));
                    // The 4097th distinct color empties the set, and from then on the exact-color
                    // path in BuildPalette is never taken.
                    if (_exactColors.Count > ExactColorTrackingLimit)
                    {
                        _exactColors.Clear();
                        _exactColorsOverflowed = true;
                    }
                }

                if (previousR >= 0)
                {
                    _horizontalComparisons++;
                    // Example: (100,100,100) next to (104,96,104) sums to 12 and counts as near
                    // equal.
                    if (Math.Abs(r - previousR) + Math.Abs(g - previousG) + Math.Abs(b - previousB) <= 12)
                    {
                        _nearEqualHorizontalComparisons++;
                    }
                }

                previousR = r;
                previousG = g;
                previousB = b;
                _sampledPixels++;
            }
        }
    }

    public GifPaletteResult BuildPalette(GifRecordingOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options = options.Normalize();

        if (_sampledPixels == 0)
        {
            throw new InvalidOperationException(
                "A GIF palette cannot be built before at least one frame is sampled.");
        }

        var resolvedContentMode = ResolveContentMode(options.ContentMode);
        // Auto dithering follows the resolved content mode: none for FlatUi and error diffusion
        // otherwise.
        var resolvedDitherMode = options.DitherMode == GifDitherMode.Auto
            ? resolvedContentMode == GifContentMode.FlatUi
                ? GifDitherMode.None
                : GifDitherMode.ErrorDiffusion
            : options.DitherMode;

        var targetColors = options.TargetPaletteColorCount;
        // When every color seen fits, the palette is exactly those colors in ascending ARGB order,
        // with no quantization.
        var palette = !_exactColorsOverflowed && _exactColors.Count <= targetColors
            ? _exactColors.OrderBy(static color => color).ToArray()
            : BuildMedianCutPalette(targetColors);

        // Keeps the palette non-empty, since GifPaletteMapper's constructor throws on an empty
        // palette.
        if (palette.Length == 0)
        {
            palette = [0xFF000000];
        }

        return new GifPaletteResult(
            palette,
            resolvedContentMode,
            resolvedDitherMode,
            options.Quality,
            _sampledPixels,
            _occupiedBins);
    }

    private GifContentMode ResolveContentMode(GifContentMode requested)
    {
        if (requested != GifContentMode.Auto)
        {
            return requested;
        }

        // When there are no comparisons, for example when every row is one pixel wide, the frame
        // counts as fully similar.
        var adjacentSimilarity = _horizontalComparisons == 0
            ? 1.0
            : (double)_nearEqualHorizontalComparisons / _horizontalComparisons;

        // Example: 500 occupied cells at 0.80 similarity gives FlatUi, while 5000 cells gives
        // Photo whatever the similarity.
        return _occupiedBins <= ExactColorTrackingLimit && adjacentSimilarity >= 0.70
            ? GifContentMode.FlatUi
            : GifContentMode.Photo;
    }

    private uint[] BuildMedianCutPalette(int targetColors)
    {
        // Each occupied cell becomes one bin at the cell's expanded color, weighted by its pixel
        // count; exact colors inside a cell are not averaged.
        var bins = new List<ColorBin>(_occupiedBins);
        for (var index = 0; index < _histogram.Length; index++)
        {
            var count = _histogram[index];
            if (count == 0)
            {
                continue;
            }

            DecodeHistogramIndex(index, out var r, out var g, out var b);
            bins.Add(new ColorBin(r, g, b, count));
        }

        var boxes = new List<ColorBox>(Math.Min(targetColors, bins.Count)) { new(bins) };
        // Each round splits the highest-scoring box that has at least two bins. If no box can be
        // split, the loop stops early with fewer boxes than requested.
        while (boxes.Count < targetColors)
        {
            var splitIndex = -1;
            var bestScore = -1L;

            for (var index = 0; index < boxes.Count; index++)
            {
                if (boxes[index].Bins.Count < 2)
                {
                    continue;
                }

                var score = boxes[index].SplitScore;
                if (score > bestScore)
                {
                    bestScore = score;
                    splitIndex = index;
                }
            }

            if (splitIndex < 0)
            {
                break;
            }

            var (left, right) = boxes[splitIndex].Split();
            boxes[splitIndex] = left;
            boxes.Add(right);
        }

        // Two boxes can average to the same color, so Distinct may leave fewer than targetColors
        // entries; Take caps the result at 256.
        return boxes
            .Select(static box => box.RepresentativeColor)
            .Distinct()
            .Take(256)
            .ToArray();
    }

    private static int ToHistogramIndex(byte r, byte g, byte b)
    {
        return ((r >> 3) << 10) | ((g >> 3) << 5) | (b >> 3);
    }

    private static void DecodeHistogramIndex(int index, out byte r, out byte g, out byte b)
    {
        r = ExpandFiveBit((index >> 10) & 31);
        g = ExpandFiveBit((index >> 5) & 31);
        b = ExpandFiveBit(index & 31);
    }

    private static byte ExpandFiveBit(int value)
    {
        // Uses the same rounding as the mapper's DecodeFiveBit, so both classes agree on cell
        // colors.
        return (byte)((value * 255 + 15) / 31);
    }

    private static uint ToOpaqueArgb(byte r, byte g, byte b)
    {
        return 0xFF000000u |
               ((uint)r << 16) |
               ((uint)g << 8) |
               b;
    }

    private static void ValidateFrame(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "GIF source dimensions and stride must be positive and internally consistent.");
        }

        // As in the mapper, the last row needs only width × 4 bytes rather than a full stride.
        var requiredLength = checked((long)(height - 1) * stride + (long)width * 4);
        if (requiredLength > pixels.Length)
        {
            throw new InvalidDataException(
                "The GIF source buffer is shorter than its declared dimensions and stride.");
        }
    }

    /// <summary>
    /// One histogram cell: its expanded color and the number of sampled pixels that fell into it.
    /// </summary>
    private readonly record struct ColorBin(byte R, byte G, byte B, long Count);

    /// <summary>
    /// A median-cut box. Its channel ranges and total count are computed once in the constructor
    /// and never updated.
    /// </summary>
    private sealed class ColorBox
    {
        public ColorBox(List<ColorBin> bins)
        {
            // The list is kept rather than copied, and Split sorts it in place; the halves get
            // copies made by GetRange.
            Bins = bins;

            var minR = 255;
            var minG = 255;
            var minB = 255;
            var maxR = 0;
            var maxG = 0;
            var maxB = 0;
            long total = 0;

            foreach (var bin in bins)
            {
                minR = Math.Min(minR, bin.R);
                minG = Math.Min(minG, bin.G);
                minB = Math.Min(minB, bin.B);
                maxR = Math.Max(maxR, bin.R);
                maxG = Math.Max(maxG, bin.G);
                maxB = Math.Max(maxB, bin.B);
                total += bin.Count;
            }

            RangeR = maxR - minR;
            RangeG = maxG - minG;
            RangeB = maxB - minB;
            TotalCount = total;
        }

        public List<ColorBin> Bins { get; }
        public int RangeR { get; }
        public int RangeG { get; }
        public int RangeB { get; }
        public long TotalCount { get; }

        /// <summary>
        /// Widest channel range times pixel count, so wide, busy boxes split first; a zero count is
        /// treated as 1.
        /// </summary>
        public long SplitScore => checked(Math.Max(RangeR, Math.Max(RangeG, RangeB)) * Math.Max(1L, TotalCount));

        public uint RepresentativeColor
        {
            get
            {
                long r = 0;
                long g = 0;
                long b = 0;
                long count = 0;

                foreach (var bin in Bins)
                {
                    // Count-weighted mean rounded half up: a value of 10 with count 3 and a value
                    // of 20 with count 1 give (50 + 2) / 4 = 13.
                    r += bin.R * bin.Count;
                    g += bin.G * bin.Count;
                    b += bin.B * bin.Count;
                    count += bin.Count;
                }

                if (count <= 0)
                {
                    return 0xFF000000;
                }

                return ToOpaqueArgb(
                    (byte)Math.Clamp((r + count / 2) / count, 0, 255),
                    (byte)Math.Clamp((g + count / 2) / count, 0, 255),
                    (byte)Math.Clamp((b + count / 2) / count, 0, 255));
            }
        }

        public (ColorBox Left, ColorBox Right) Split()
        {
            // Splits across the widest channel, preferring red and then green on ties.
            var channel = RangeR >= RangeG && RangeR >= RangeB
                ? 0
                : RangeG >= RangeB ? 1 : 2;

            Bins.Sort((left, right) => Channel(left, channel).CompareTo(Channel(right, channel)));

            // Cuts after the first bin where the running count reaches half the total: counts
            // 5,1,1,1 give half 4, reached at once, so the halves are [5] and [1,1,1].
            var halfCount = Math.Max(1, TotalCount / 2);
            long coveredCount = 0;
            var splitAfter = 1;
            for (; splitAfter < Bins.Count; splitAfter++)
            {
                coveredCount += Bins[splitAfter - 1].Count;
                if (coveredCount >= halfCount)
                {
                    break;
                }
            }

            // If half is not reached before the last bin, the loop ends at Bins.Count, and
            // clamping keeps both halves non-empty: counts 1,1,10 split into [1,1] and [10].
            splitAfter = Math.Clamp(splitAfter, 1, Bins.Count - 1);
            return (new ColorBox(Bins.GetRange(0, splitAfter)), new ColorBox(Bins.GetRange(splitAfter, Bins.Count - splitAfter)));
        }

        private static byte Channel(ColorBin bin, int channel)
        {
            return channel switch
            {
                0 => bin.R,
                1 => bin.G,
                _ => bin.B,
            };
        }
    }
}
