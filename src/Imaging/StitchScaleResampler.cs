/*
 * Resizes a tightly packed image of four bytes per pixel in two separable passes: columns are
 * resampled first into a targetWidth × sourceHeight buffer, then rows are resampled from that
 * buffer. Each pass shrinks by area averaging, where an output pixel is the coverage-weighted mean
 * of the source pixels its span overlaps. Each pass enlarges by centre-aligned linear
 * interpolation between the two nearest source pixels, repeating the edge pixels. All four
 * channels, alpha included, are treated independently and rounded by one helper, and the result is
 * a new array of targetWidth × targetHeight × 4 bytes.
 */
namespace GaldaVio.Imaging;

internal static class StitchScaleResampler
{
    /// <summary>
    /// Bytes per pixel; every offset is pixel index times this, and each channel is resampled on
    /// its own with no premultiplication by alpha.
    /// </summary>
    private const int Channels = 4;

    /// <summary>
    /// Checks the dimensions and buffer length before any work, so the index arithmetic in the
    /// passes can assume source holds exactly sourceWidth × sourceHeight pixels.
    /// </summary>
    public static byte[] Resize(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int sourceHeight,
        int targetWidth,
        int targetHeight)
    {
        if (sourceWidth <= 0 ||
            sourceHeight <= 0 ||
            targetWidth <= 0 ||
            targetHeight <= 0)
        {
            throw new InvalidDataException(
                "Stitch Session scale normalization requires positive frame dimensions.");
        }

        // checked makes an oversized frame throw OverflowException instead of wrapping to a small
        // length that could still match source.Length.
        int sourceLength = checked(sourceWidth * sourceHeight * Channels);
        if (source.Length != sourceLength)
        {
            throw new InvalidDataException(
                "Stitch Session scale normalization requires tightly packed BGRA pixels.");
        }

        // Equal sizes still return a copy, so callers receive a new array that is independent of
        // source.
        if (sourceWidth == targetWidth && sourceHeight == targetHeight)
        {
            return source.ToArray();
        }

        // Horizontal first: the intermediate has targetWidth columns but still sourceHeight rows,
        // which is why the vertical pass receives targetWidth as its width.
        byte[] horizontallyApplied = ResizeHorizontal(
            source,
            sourceWidth,
            sourceHeight,
            targetWidth);

        return ResizeVertical(
            horizontallyApplied,
            targetWidth,
            sourceHeight,
            targetHeight);
    }

    private static byte[] ResizeHorizontal(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int sourceHeight,
        int targetWidth)
    {
        // When only the height differs, the horizontal pass is a plain copy.
        if (sourceWidth == targetWidth)
        {
            return source.ToArray();
        }

        var output = new byte[checked(targetWidth * sourceHeight * Channels)];
        for (int y = 0; y < sourceHeight; y++)
        {
            int sourceRow = checked(y * sourceWidth * Channels);
            int targetRow = checked(y * targetWidth * Channels);

            // Shrinking uses area averaging so every source column contributes to the output, and
            // enlarging uses linear interpolation; the same branch is taken for every row.
            if (targetWidth < sourceWidth)
            {
                ResizeRowByArea(
                    source,
                    output.AsSpan(),
                    sourceRow,
                    targetRow,
                    sourceWidth,
                    targetWidth);
            }
            else
            {
                ResizeRowByLinear(
                    source,
                    output.AsSpan(),
                    sourceRow,
                    targetRow,
                    sourceWidth,
                    targetWidth);
            }
        }

        return output;
    }

    /// <summary>
    /// Uses the same two strategies along columns: pixel x of row r starts at byte (r × width + x)
    /// × Channels.
    /// </summary>
    private static byte[] ResizeVertical(
        ReadOnlySpan<byte> source,
        int width,
        int sourceHeight,
        int targetHeight)
    {
        if (sourceHeight == targetHeight)
        {
            return source.ToArray();
        }

        var output = new byte[checked(width * targetHeight * Channels)];
        // For sourceHeight 5 to targetHeight 2, output row 0 spans source rows 0 to 2.5 and output
        // row 1 spans 2.5 to 5, so source row 2 is split evenly between them.
        if (targetHeight < sourceHeight)
        {
            for (int y = 0; y < targetHeight; y++)
            {
                double top = (double)(y * sourceHeight) / targetHeight;
                double bottom = (y + 1d) * sourceHeight / targetHeight;
                int firstSource = Math.Max(0, (int)Math.Floor(top));
                int lastSource = Math.Min(
                    sourceHeight - 1,
                    (int)Math.Ceiling(bottom) - 1);
                int targetRow = checked(y * width * Channels);

                for (int x = 0; x < width; x++)
                {
                    int targetPixel = targetRow + x * Channels;
                    for (int channel = 0; channel < Channels; channel++)
                    {
                        double numerator = 0;
                        double denominator = 0;
                        for (int sourceY = firstSource; sourceY <= lastSource; sourceY++)
                        {
                            // Coverage is the overlap of source row [sourceY, sourceY + 1) with
                            // [top, bottom); in the example above output row 0 gets weights 1, 1
                            // and 0.5, which sum to a denominator of 2.5.
                            double coverage =
                                Math.Min(bottom, sourceY + 1d) -
                                Math.Max(top, sourceY);
                            if (coverage <= 0)
                            {
                                continue;
                            }

                            numerator += source[
                                (sourceY * width + x) * Channels + channel] * coverage;
                            denominator += coverage;
                        }

                        // Dividing by the summed coverage normalises the weights; the Epsilon
                        // floor avoids a zero divisor, giving 0 when no row overlapped.
                        output[targetPixel + channel] = RoundByte(
                            numerator / Math.Max(denominator, double.Epsilon));
                    }
                }
            }

            return output;
        }

        for (int y = 0; y < targetHeight; y++)
        {
            // This mapping is centre-aligned, so doubling 2 rows to 4 samples source positions
            // −0.25, 0.25, 0.75 and 1.25.
            double sample = (y + 0.5) * sourceHeight / targetHeight - 0.5;
            // Samples before the first row or after the last clamp to the edge row, and the
            // blend there uses that row alone, which repeats the edge.
            int lower = Math.Clamp((int)Math.Floor(sample), 0, sourceHeight - 1);
            int upper = Math.Clamp(lower + 1, 0, sourceHeight - 1);
            // Negative samples at the top edge take a fraction of 0, so row 0 is repeated.
            double fraction = sample < 0 ? 0 : Math.Clamp(sample - Math.Floor(sample), 0, 1);
            int targetRow = checked(y * width * Channels);

            for (int x = 0; x < width; x++)
            {
                int lowerPixel = (lower * width + x) * Channels;
                int upperPixel = (upper * width + x) * Channels;
                int targetPixel = targetRow + x * Channels;
                for (int channel = 0; channel < Channels; channel++)
                {
                    // With 2 source rows, sample 0.75 gives lower 0, upper 1 and fraction 0.75, so
                    // the output is one quarter row 0 and three quarters row 1.
                    output[targetPixel + channel] = Interpolate(
                        source[lowerPixel + channel],
                        source[upperPixel + channel],
                        fraction);
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Box-filters one row, where sourceRow and targetRow are the byte offsets of the row starts.
    /// For 5 columns to 2, pixel 0 takes columns 0, 1 and half of 2, and pixel 1 takes the other
    /// half of 2 plus columns 3 and 4.
    /// </summary>
    private static void ResizeRowByArea(
        ReadOnlySpan<byte> source,
        Span<byte> output,
        int sourceRow,
        int targetRow,
        int sourceWidth,
        int targetWidth)
    {
        for (int x = 0; x < targetWidth; x++)
        {
            double left = (double)(x * sourceWidth) / targetWidth;
            double right = (x + 1d) * sourceWidth / targetWidth;
            // Floor and Ceiling widen the loop to every column that touches the span; end columns
            // get fractional coverage, and the coverage check drops any column with no overlap.
            int firstSource = Math.Max(0, (int)Math.Floor(left));
            int lastSource = Math.Min(
                sourceWidth - 1,
                (int)Math.Ceiling(right) - 1);
            int targetPixel = targetRow + x * Channels;

            for (int channel = 0; channel < Channels; channel++)
            {
                double numerator = 0;
                double denominator = 0;
                for (int sourceX = firstSource; sourceX <= lastSource; sourceX++)
                {
                    double coverage =
                        Math.Min(right, sourceX + 1d) -
                        Math.Max(left, sourceX);
                    if (coverage <= 0)
                    {
                        continue;
                    }

                    numerator += source[
                        sourceRow + sourceX * Channels + channel] * coverage;
                    denominator += coverage;
                }

                output[targetPixel + channel] = RoundByte(
                    numerator / Math.Max(denominator, double.Epsilon));
            }
        }
    }

    /// <summary>
    /// Enlarges one row with the same centre-aligned mapping as the vertical pass; from 2 columns
    /// to 4, output 0 copies column 0, output 1 moves a quarter of the way to column 1, and output
    /// 3 repeats column 1.
    /// </summary>
    private static void ResizeRowByLinear(
        ReadOnlySpan<byte> source,
        Span<byte> output,
        int sourceRow,
        int targetRow,
        int sourceWidth,
        int targetWidth)
    {
        for (int x = 0; x < targetWidth; x++)
        {
            double sample = (x + 0.5) * sourceWidth / targetWidth - 0.5;
            int lower = Math.Clamp((int)Math.Floor(sample), 0, sourceWidth - 1);
            int upper = Math.Clamp(lower + 1, 0, sourceWidth - 1);
            // Floor(−0.25) is −1, so sample minus its floor would give a fraction of 0.75 blending
            // toward column 1; forcing 0 keeps the leftmost outputs equal to column 0.
            double fraction = sample < 0 ? 0 : Math.Clamp(sample - Math.Floor(sample), 0, 1);

            int lowerPixel = sourceRow + lower * Channels;
            int upperPixel = sourceRow + upper * Channels;
            int targetPixel = targetRow + x * Channels;
            for (int channel = 0; channel < Channels; channel++)
            {
                output[targetPixel + channel] = Interpolate(
                    source[lowerPixel + channel],
                    source[upperPixel + channel],
                    fraction);
            }
        }
    }

    /// <summary>
    /// Fraction 0 yields lower and 1 yields upper; 100 and 200 at fraction 0.25 give 125.
    /// </summary>
    private static byte Interpolate(byte lower, byte upper, double fraction)
    {
        return RoundByte(lower + (upper - lower) * fraction);
    }

    /// <summary>
    /// Halves round away from zero, so 127.5 becomes 128, and the clamp makes out-of-range values
    /// saturate at 0 or 255 instead of wrapping in the byte cast.
    /// </summary>
    private static byte RoundByte(double value)
    {
        return (byte)Math.Clamp(
            (int)Math.Round(value, MidpointRounding.AwayFromZero),
            0,
            255);
    }
}
