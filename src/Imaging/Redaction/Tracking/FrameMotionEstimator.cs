namespace GaldaVio.Imaging.Redaction.Tracking;

/// <summary>
/// Estimates the whole-frame translation between two RGBA or BGRA frames by matching a centred
/// 64x36 grid of luma samples against the previous frame at every whole-pixel shift within the
/// search radius.
/// </summary>
internal static class FrameMotionEstimator
{
    private const int MaximumRadius = 24;

    // Mean absolute luma difference (0-255) at which the confidence reaches zero.
    private const double NoMatchDifference = 12.0;

    public static FrameMotionEstimate Estimate(
        ReadOnlySpan<byte> previous,
        ReadOnlySpan<byte> current,
        int width,
        int height,
        int previousStride,
        int currentStride)
    {
        RedactionFillColor.ValidateBuffer(previous.Length, width, height, previousStride);
        RedactionFillColor.ValidateBuffer(current.Length, width, height, currentStride);

        // The radius leaves at least half of each axis inside the frame at every shift.
        int radiusX = Math.Min(MaximumRadius, width / 4);
        int radiusY = Math.Min(MaximumRadius, height / 4);
        int columns = Math.Min(64, width - 2 * radiusX);
        int rows = Math.Min(36, height - 2 * radiusY);
        if (columns <= 0 || rows <= 0)
        {
            return new FrameMotionEstimate(0, 0, 0);
        }

        // Sample points lie in the inner area, so every shifted read stays inside the frame.
        Span<int> xs = stackalloc int[columns];
        Span<int> ys = stackalloc int[rows];
        int innerWidth = width - 2 * radiusX;
        int innerHeight = height - 2 * radiusY;
        for (int column = 0; column < columns; column++)
        {
            xs[column] = radiusX + (int)(((2L * column + 1) * innerWidth) / (2L * columns));
        }

        for (int row = 0; row < rows; row++)
        {
            ys[row] = radiusY + (int)(((2L * row + 1) * innerHeight) / (2L * rows));
        }

        Span<byte> samples = stackalloc byte[columns * rows];
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                samples[row * columns + column] = Luma(current, ys[row] * currentStride + xs[column] * 4);
            }
        }

        long best = long.MaxValue;
        int bestDx = 0;
        int bestDy = 0;
        for (int dy = -radiusY; dy <= radiusY; dy++)
        {
            for (int dx = -radiusX; dx <= radiusX; dx++)
            {
                long total = 0;
                int row = 0;
                // A shift stops being summed once it cannot beat the best; it is then skipped.
                for (; row < rows && total <= best; row++)
                {
                    int sourceRow = (ys[row] - dy) * previousStride;
                    for (int column = 0; column < columns; column++)
                    {
                        total += Math.Abs(samples[row * columns + column] - Luma(previous, sourceRow + (xs[column] - dx) * 4));
                    }
                }

                if (row < rows) continue;
                // A tie keeps the smaller shift, so a still or flat frame reports no motion.
                if (total < best || total == best && Math.Abs(dx) + Math.Abs(dy) < Math.Abs(bestDx) + Math.Abs(bestDy))
                {
                    best = total;
                    bestDx = dx;
                    bestDy = dy;
                }
            }
        }

        double meanDifference = best / (double)(columns * rows);
        double confidence = Math.Clamp(1 - meanDifference / NoMatchDifference, 0, 1);
        return new FrameMotionEstimate(bestDx, bestDy, confidence);
    }

    // Channel order does not matter: red and blue carry the same weight.
    private static byte Luma(ReadOnlySpan<byte> pixels, int offset) =>
        (byte)((pixels[offset] + 2 * pixels[offset + 1] + pixels[offset + 2] + 2) >> 2);
}
