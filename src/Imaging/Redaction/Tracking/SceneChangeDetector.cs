/*
 * Flags a scene cut between two RGBA frames by sampling up to 64x36 cell-centre pixels in each. It
 * compares a coarse per-channel histogram and the mean absolute channel difference, ignoring
 * alpha.
 */
namespace GaldaVio.Imaging.Redaction.Tracking;

/// <summary>The cheap channel histogram distance and mean absolute difference.</summary>
internal readonly record struct SceneChangeEstimate(
    bool IsSceneChange,
    double HistogramDistance,
    double MeanDifference);

/// <summary>
/// Compares one RGBA frame with its predecessor using the same 64x36 centred
/// sample grid for both detectors. A global scene change forces every
/// active track into the uncertain mode for that frame.
/// </summary>
internal static class SceneChangeDetector
{
    public static SceneChangeEstimate Compare(
        ReadOnlySpan<byte> previous,
        ReadOnlySpan<byte> current,
        int width,
        int height,
        int previousStride,
        int currentStride)
    {
        RedactionFillColor.ValidateBuffer(previous.Length, width, height, previousStride);
        RedactionFillColor.ValidateBuffer(current.Length, width, height, currentStride);

        // Three colour channels times 16 bins, indexed by each byte's top four bits.
        Span<int> before = stackalloc int[48];
        Span<int> after = stackalloc int[48];
        before.Clear();
        after.Clear();
        int columns = Math.Min(64, width);
        int rows = Math.Min(36, height);
        long totalDifference = 0;

        for (int row = 0; row < rows; row++)
        {
            // Cell centres: for height 1080 and 36 rows, row 0 reads y = 1080/72 = 15; long math
            // avoids overflow.
            int y = (int)(((2L * row + 1) * height) / (2L * rows));
            for (int column = 0; column < columns; column++)
            {
                int x = (int)(((2L * column + 1) * width) / (2L * columns)) * 4;
                for (int channel = 0; channel < 3; channel++)
                {
                    byte oldValue = previous[y * previousStride + x + channel];
                    byte newValue = current[y * currentStride + x + channel];
                    before[channel * 16 + (oldValue >> 4)]++;
                    after[channel * 16 + (newValue >> 4)]++;
                    totalDifference += Math.Abs(oldValue - newValue);
                }
            }
        }

        int histogramDifference = 0;
        for (int index = 0; index < before.Length; index++)
        {
            histogramDifference += Math.Abs(before[index] - after[index]);
        }

        double sampleCount = columns * rows * 3.0;
        // Each sample fills one bin in each histogram, so the L1 difference is at most twice the
        // sample count and the distance stays within 0..1.
        double histogramDistance = histogramDifference / (2 * sampleCount);
        double meanDifference = totalDifference / (255 * sampleCount);
        // A cut needs a histogram shift above 0.20 together with a mean difference above 0.10, or
        // a mean difference above 0.45 on its own.
        return new SceneChangeEstimate(
            histogramDistance > 0.20 && meanDifference > 0.10
                || meanDifference > 0.45,
            histogramDistance,
            meanDifference);
    }
}
