/*
 * Doubles a four-channel, 8-bit image in both directions with a separable Lanczos filter of radius
 * 2. A horizontal pass widens each source row into an intermediate buffer, and a vertical pass
 * then reads that buffer to fill twice as many rows. BuildKernel precomputes, for each output
 * position, four clamped source indices with weights normalized to sum to one, plus the two
 * nearest source samples. Every filtered value is rounded and then clamped between those two
 * samples.
 */
namespace GaldaVio.Imaging;

internal static class BoundedLanczosResampler
{
    private const int Radius = 2;
    private const int Channels = 4;

    public static byte[] Scale2X(byte[] source, int sourceWidth, int sourceHeight)
    {
        // The checked products throw OverflowException instead of wrapping. source must hold
        // sourceWidth * sourceHeight * 4 bytes in row-major order.
        int targetWidth = checked(sourceWidth * 2);
        int targetHeight = checked(sourceHeight * 2);
        var horizontal = new byte[checked(targetWidth * sourceHeight * Channels)];
        ResampleKernel horizontalKernel = BuildKernel(sourceWidth, targetWidth);

        // Each iteration writes only its own row of horizontal, so rows can run concurrently
        // without locks. Parallel.For returns only after every row is finished, and the vertical
        // pass depends on that.
        Parallel.For(0, sourceHeight, y =>
        {
            int sourceRow = y * sourceWidth * Channels;
            int targetRow = y * targetWidth * Channels;
            for (int x = 0; x < targetWidth; x++)
            {
                // This is where this column's taps start in the kernel arrays, because x * 2 *
                // Radius equals x * tapCount.
                int taps = (x * 2) * Radius;
                int destination = targetRow + x * Channels;
                for (int channel = 0; channel < Channels; channel++)
                {
                    double value = 0;
                    for (int tap = 0; tap < Radius * 2; tap++)
                    {
                        int sourceIndex = horizontalKernel.Indices[taps + tap];
                        value += source[sourceRow + sourceIndex * Channels + channel] * horizontalKernel.Weights[taps + tap];
                    }
                    // The negative Lanczos lobes can push a value past both neighbours at a hard
                    // edge, such as 0 next to 255. Clamping to the two nearest source samples
                    // removes that overshoot.
                    byte lowerBound = source[sourceRow + horizontalKernel.LowerBoundIndices[x] * Channels + channel];
                    byte upperBound = source[sourceRow + horizontalKernel.UpperBoundIndices[x] * Channels + channel];
                    horizontal[destination + channel] = ClampByteToLocalRange(value, lowerBound, upperBound);
                }
            }
        });

        var output = new byte[checked(targetWidth * targetHeight * Channels)];
        ResampleKernel verticalKernel = BuildKernel(sourceHeight, targetHeight);

        Parallel.For(0, targetHeight, y =>
        {
            int taps = (y * 2) * Radius;
            int targetRow = y * targetWidth * Channels;
            for (int x = 0; x < targetWidth; x++)
            {
                int destination = targetRow + x * Channels;
                for (int channel = 0; channel < Channels; channel++)
                {
                    double value = 0;
                    for (int tap = 0; tap < Radius * 2; tap++)
                    {
                        int sourceRow = verticalKernel.Indices[taps + tap];
                        value += horizontal[(sourceRow * targetWidth + x) * Channels + channel]
                            * verticalKernel.Weights[taps + tap];
                    }
                    byte lowerBound = horizontal[(verticalKernel.LowerBoundIndices[y] * targetWidth + x) * Channels + channel];
                    byte upperBound = horizontal[(verticalKernel.UpperBoundIndices[y] * targetWidth + x) * Channels + channel];
                    output[destination + channel] = ClampByteToLocalRange(value, lowerBound, upperBound);
                }
            }
        });

        return output;
    }

    private static ResampleKernel BuildKernel(int sourceLength, int targetLength)
    {
        int tapCount = Radius * 2;
        var indices = new int[checked(targetLength * tapCount)];
        var weights = new double[indices.Length];
        var lowerBounds = new int[targetLength];
        var upperBounds = new int[targetLength];

        for (int target = 0; target < targetLength; target++)
        {
            // Maps the target pixel centre back into source coordinates. With sourceLength 4 and
            // targetLength 8, target 0 gives -0.25: lower is -1, both bounds clamp to 0, and raw
            // taps -2..1 clamp to indices 0,0,0,1. Target 1 gives 0.25, bounds 0 and 1, and raw
            // taps -1..2.
            double exact = (target + 0.5) * sourceLength / targetLength - 0.5;
            int lower = (int)Math.Floor(exact);
            lowerBounds[target] = Math.Clamp(lower, 0, sourceLength - 1);
            upperBounds[target] = Math.Clamp(lower + 1, 0, sourceLength - 1);
            // The taps run from floor(exact)-1 to floor(exact)+2, which covers the whole radius-2
            // support. A tap past the edge repeats the edge sample but keeps its own weight.
            int firstTap = (int)Math.Floor(exact) - Radius + 1;
            double sum = 0;
            for (int tap = 0; tap < tapCount; tap++)
            {
                int rawIndex = firstTap + tap;
                double weight = Lanczos(exact - rawIndex);
                int destination = target * tapCount + tap;
                indices[destination] = Math.Clamp(rawIndex, 0, sourceLength - 1);
                weights[destination] = weight;
                sum += weight;
            }

            // Normalizing keeps flat regions flat. A near-zero sum is not divided by, so those
            // weights stay as computed.
            if (Math.Abs(sum) >= 1e-12)
            {
                for (int tap = 0; tap < tapCount; tap++)
                {
                    weights[target * tapCount + tap] /= sum;
                }
            }
        }

        return new ResampleKernel(indices, weights, lowerBounds, upperBounds);
    }

    private static double Lanczos(double x)
    {
        x = Math.Abs(x);
        // Returns the limit 1 at the centre, where the formula below would be 0/0.
        if (x < 1e-12)
        {
            return 1;
        }
        if (x >= Radius)
        {
            return 0;
        }
        double pix = Math.PI * x;
        return Radius * Math.Sin(pix) * Math.Sin(pix / Radius) / (pix * pix);
    }

    private static byte ClampByteToLocalRange(double value, byte firstBound, byte secondBound)
    {
        // The bounds can arrive in either order, since the signal may rise or fall. Rounding goes
        // away from zero, so 127.5 becomes 128, and the byte bounds keep the cast in range.
        byte lower = Math.Min(firstBound, secondBound);
        byte upper = Math.Max(firstBound, secondBound);
        return (byte)Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), lower, upper);
    }

    private sealed record ResampleKernel(int[] Indices, double[] Weights, int[] LowerBoundIndices, int[] UpperBoundIndices);
}
