/*
 * Doubles a BGRA image and then sharpens its line art on the CPU. TryScale2X checks the sizes,
 * takes a Lanczos 2x base and derives three single-channel planes at the output size: Rec. 601
 * luma, a line mask built from the contrast between luma and its blur (the mask is then blurred
 * itself), and a Sobel gradient limited to that mask. RefineLineArt uses these planes to nudge
 * each masked pixel toward its darkest and brightest 3x3 neighbours, and copies all other pixels
 * unchanged. Three scratch arrays are reused across the stages, so the order of the stages
 * matters.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GaldaVio.Imaging;

/// <summary>
/// Standalone CPU algorithm for icon-like artwork, based on the Anime4K
/// line-art upscale pipeline. It is not an ML model and contains no external
/// native dependency.
/// </summary>
internal sealed class Anime4KLineArtUpscaler : IRasterUpscaler, IRasterUpscalerMetadata
{
    internal const string AlgorithmId = "anime4k-classic-lineart-galdavio-v1";

    // Separable 7-tap blur weights; their sum is GaussianWeightSum.
    private static readonly float[] GaussianWeights =
    [
        0.124597f, 0.142046f, 0.155931f, 0.160854f,
        0.155931f, 0.142046f, 0.124597f
    ];

    // Calibration constants. Each colour channel of the Lanczos 2x result is
    // first pulled toward the neighbour on the opposite side of the local
    // average, then toward the neighbour on its own side, and finally clamped
    // to the local min/max colour envelope. Alpha is preserved.
    private const byte LineThreshold = 15;
    /// <summary>
    /// This is the largest share of the move toward the background neighbour (thinMix). It is
    /// reached only where the line mask is 255.
    /// </summary>
    private const float ColorPushStrength = 0.24f;
    /// <summary>
    /// This is the largest share of the move toward the ink neighbour (edgeMix). It is scaled by
    /// both the line mask and the gradient map, so it is zero wherever either of them is zero.
    /// </summary>
    private const float GradientPushStrength = 0.42f;
    /// <summary>
    /// Dividing each blur sum by this total normalises the kernel, so a flat region of value 100
    /// stays 100.
    /// </summary>
    private const float GaussianWeightSum = 1.006002f;

    // Memory guard: upper bound on output pixels, which bounds the scratch
    // planes and the 4-channel output buffer.
    private const int MaximumWorkingPixels = 16_777_216;
    /// <summary>
    /// Bytes per pixel in BGRA order: blue at offset 0, green at 1, red at 2 and alpha at 3.
    /// </summary>
    private const int Channels = 4;

    public string ProviderId => AlgorithmId;
    public string TransformLabel => "anime4k-classic-lineart-galdavio-v1-upscale-2x";

    /// <summary>
    /// The source buffer must hold exactly sourceWidth*sourceHeight*4 bytes. On success
    /// failureReason stays null. On any false return scaledBgra is null and failureReason names the
    /// check or exception that stopped the work.
    /// </summary>
    public bool TryScale2X(
        byte[] sourceBgra,
        int sourceWidth,
        int sourceHeight,
        out byte[] scaledBgra,
        out string failureReason)
    {
        scaledBgra = null;
        failureReason = null;

        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            failureReason = "anime4k-lineart-invalid-source-size";
            return false;
        }

        int sourcePixels;
        int width;
        int height;
        int pixels;
        try
        {
            // The checked context turns an overflowing product into an OverflowException, which is
            // reported below instead of silently wrapping to a wrong size.
            sourcePixels = checked(sourceWidth * sourceHeight * Channels);
            width = checked(sourceWidth * 2);
            height = checked(sourceHeight * 2);
            pixels = checked(width * height);
        }
        catch (OverflowException)
        {
            failureReason = "anime4k-lineart-size-overflow";
            return false;
        }

        if (sourceBgra.Length != sourcePixels)
        {
            failureReason = "anime4k-lineart-invalid-source-buffer";
            return false;
        }

        // The output has four times the source pixel count. A 2048x2048 source gives 4096*4096 =
        // 16,777,216 pixels, exactly the limit and still accepted, while a 2049x2048 source is
        // rejected.
        if (pixels > MaximumWorkingPixels)
        {
            failureReason = "anime4k-lineart-working-set-too-large";
            return false;
        }

        try
        {
            // Keep BoundedLanczosResampler as the deterministic geometric 2x base.
            byte[] enlarged = BoundedLanczosResampler.Scale2X(
                sourceBgra, sourceWidth, sourceHeight);

            // Allocate scratch only after the source/output memory check. The
            // three mono planes are bounded to the same safe 2x dimensions.
            var luminance = new byte[pixels];
            var blurLuminance = new byte[pixels];
            var horizontalBlur = new byte[pixels];
            ComputeLuminance(enlarged, luminance);
            // Passthrough Gaussian: luminance input → blurred luminance.
            GaussianBlur7(luminance, horizontalBlur, blurLuminance, width, height);

            // Edge-preserving line mask: |I - blur(I)| / max(epsilon, I, blur(I)).
            byte[] lineMap = horizontalBlur;
            // lineMap is the same array as horizontalBlur, whose contents are no longer needed
            // once blurLuminance is complete. DetectLines reads only luminance and blurLuminance,
            // so writing the mask here is fine. The following blur uses lineMap as both source and
            // destination and overwrites blurLuminance as its scratch.
            DetectLines(luminance, blurLuminance, lineMap);

            // Blur the detected lines.
            GaussianBlur7(lineMap, blurLuminance, lineMap, width, height);

            // High-pass + normalization.
            byte[] gradientMap = blurLuminance;
            // gradientMap reuses blurLuminance after it served as scratch for the line-mask blur.
            // ComputeGradientMap reads only luminance and lineMap, so the earlier contents of this
            // array are not needed.
            ComputeGradientMap(luminance, lineMap, gradientMap, width, height);

            // Refinement of already Lanczos-filtered color.
            scaledBgra = RefineLineArt(
                enlarged, luminance, lineMap, gradientMap, width, height);
            return true;
        }
        catch (OutOfMemoryException)
        {
            // An allocation failure for the scratch planes or the output is reported as a reason
            // code instead of propagating.
            failureReason = "anime4k-lineart-out-of-memory";
            return false;
        }
        catch (OverflowException)
        {
            failureReason = "anime4k-lineart-runtime-overflow";
            return false;
        }
    }

    /// <summary>
    /// Luma is taken from the B, G and R bytes, and alpha is ignored. For example, pure red
    /// (0,0,255) gives 0.299*255 = 76.2, stored as 76. Each iteration writes only its own index, so
    /// the parallel loop needs no locking.
    /// </summary>
    private static void ComputeLuminance(byte[] pixels, byte[] luminance)
    {
        Parallel.For(0, luminance.Length, pixel =>
        {
            int offset = pixel * Channels;
            byte blue = pixels[offset];
            byte green = pixels[offset + 1];
            byte red = pixels[offset + 2];
            luminance[pixel] = ClampByte(0.114f * blue + 0.587f * green + 0.299f * red);
        });
    }

    /// <summary>
    /// Values are normalised to 0..1. With a centre of 0.50 and a blur of 0.52, 0.02/0.52*3.5 =
    /// 0.135 stores 34. A difference of 2/7 of the larger value, or of 0.08 when both are darker
    /// than that, already saturates the mask to 255.
    /// </summary>
    private static void DetectLines(
        byte[] luminance,
        byte[] blurredLuminance,
        byte[] lineMap)
    {
        Parallel.For(0, luminance.Length, pixel =>
        {
            float center = luminance[pixel] / 255f;
            float blurred = blurredLuminance[pixel] / 255f;
            float difference = MathF.Abs(center - blurred);

            // Epsilon is a calibration constant that keeps dark strokes from
            // dividing by near-zero luminance; the 3.5 gain scales the contrast.
            float epsilon = MathF.Max(0.08f, MathF.Max(center, blurred));
            float contrast = Math.Clamp(difference / epsilon * 3.5f, 0f, 1f);
            lineMap[pixel] = ClampByte(contrast * 255f);
        });
    }

    /// <summary>
    /// Neighbour coordinates are clamped at the image border, which repeats edge pixels. Each row
    /// writes only its own outputs. Where the line mask is zero, the gradient is zero whatever the
    /// Sobel response.
    /// </summary>
    private static void ComputeGradientMap(
        byte[] luminance,
        byte[] lineMap,
        byte[] gradientMap,
        int width,
        int height)
    {
        Parallel.For(0, height, y =>
        {
            int yprev = Math.Max(0, y - 1);
            int ynext = Math.Min(height - 1, y + 1);
            for (int x = 0; x < width; x++)
            {
                int xprev = Math.Max(0, x - 1);
                int xnext = Math.Min(width - 1, x + 1);

                // Sobel kernels over the 3x3 neighbourhood.
                byte a = luminance[yprev * width + xprev];
                byte b = luminance[yprev * width + x];
                byte c = luminance[yprev * width + xnext];
                byte d = luminance[y * width + xprev];
                // The centre luma is not read, because both Sobel kernels weight it zero.
                byte f = luminance[y * width + xnext];
                byte g = luminance[ynext * width + xprev];
                byte h = luminance[ynext * width + x];
                byte i = luminance[ynext * width + xnext];

                int horizontal = -a + c - 2 * d + 2 * f - g + i;
                int vertical = -a - 2 * b - c + g + 2 * h + i;
                // 1530 is the largest value |horizontal|+|vertical| can reach with bytes: six
                // weight-one coefficients times 255. So the magnitude spans 0..1 before it is
                // multiplied by the mask.
                float magnitude = MathF.Min(
                    1f,
                    (MathF.Abs(horizontal) + MathF.Abs(vertical)) / 1530f);

                // Restrict the high-pass gradient to detected ink edges.
                int output = y * width + x;
                float line = lineMap[output] / 255f;
                gradientMap[output] = ClampByte(magnitude * line * 255f);
            }
        });
    }

    /// <summary>
    /// Each parallel iteration handles one row and writes only that row of output. The luma, mask,
    /// gradient and base arrays are only read here, so the rows are independent.
    /// </summary>
    private static byte[] RefineLineArt(
        byte[] enlarged,
        byte[] luminance,
        byte[] lineMap,
        byte[] gradientMap,
        int width,
        int height)
    {
        var output = new byte[enlarged.Length];
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                int pixel = y * width + x;
                int offset = pixel * Channels;
                byte line = lineMap[pixel];
                // Pixels away from detected lines, with a mask below 15, are copied with all four
                // bytes taken from the base.
                if (line < LineThreshold)
                {
                    enlarged.AsSpan(offset, Channels).CopyTo(output.AsSpan(offset, Channels));
                    continue;
                }

                byte center = luminance[pixel];
                int neighborhoodSum = 0;
                int neighborhoodCount = 0;
                // The extremes start at the centre and change only on a strictly smaller or larger
                // luma. Ties therefore keep the earliest index found, and in a flat neighbourhood
                // both indices stay at the centre.
                int darkestIndex = pixel;
                int brightestIndex = pixel;
                byte darkest = center;
                byte brightest = center;
                byte minimumBlue = enlarged[offset];
                byte maximumBlue = enlarged[offset];
                byte minimumGreen = enlarged[offset + 1];
                byte maximumGreen = enlarged[offset + 1];
                byte minimumRed = enlarged[offset + 2];
                byte maximumRed = enlarged[offset + 2];

                // Find extremes over the center and all eight neighbours over
                // luminance AND colour, so the refined colour stays inside the
                // local colour envelope.
                for (int dy = -1; dy <= 1; dy++)
                {
                    // Clamping repeats edge rows and columns, so the count is always 9 and border
                    // pixels weigh more in the average.
                    int sy = Math.Clamp(y + dy, 0, height - 1);
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int sx = Math.Clamp(x + dx, 0, width - 1);
                        int sample = sy * width + sx;
                        byte value = luminance[sample];
                        neighborhoodSum += value;
                        neighborhoodCount++;
                        if (value < darkest)
                        {
                            darkest = value;
                            darkestIndex = sample;
                        }

                        if (value > brightest)
                        {
                            brightest = value;
                            brightestIndex = sample;
                        }

                        int sampleOffset = sample * Channels;
                        minimumBlue = Math.Min(minimumBlue, enlarged[sampleOffset]);
                        maximumBlue = Math.Max(maximumBlue, enlarged[sampleOffset]);
                        minimumGreen = Math.Min(minimumGreen, enlarged[sampleOffset + 1]);
                        maximumGreen = Math.Max(maximumGreen, enlarged[sampleOffset + 1]);
                        minimumRed = Math.Min(minimumRed, enlarged[sampleOffset + 2]);
                        maximumRed = Math.Max(maximumRed, enlarged[sampleOffset + 2]);
                    }
                }

                float average = neighborhoodSum / (float)neighborhoodCount;
                // Ties count as darker, so a centre equal to the average takes the brightest
                // neighbour as background and the darkest as ink.
                bool centerIsDarker = center <= average;
                int backgroundIndex = centerIsDarker ? brightestIndex : darkestIndex;
                int inkIndex = centerIsDarker ? darkestIndex : brightestIndex;

                float edge = line / 255f;
                // For example, a mask of 255 and a gradient of 128 give thinMix = 0.24 and edgeMix
                // = 0.42*1*0.502 = 0.211.
                float thinMix = ColorPushStrength * edge;
                float edgeMix = GradientPushStrength *
                    edge * (gradientMap[pixel] / 255f);

                int backgroundOffset = backgroundIndex * Channels;
                int inkOffset = inkIndex * Channels;

                output[offset] = RefineChannel(
                    enlarged[offset],
                    enlarged[backgroundOffset],
                    enlarged[inkOffset],
                    thinMix,
                    edgeMix,
                    minimumBlue,
                    maximumBlue);
                output[offset + 1] = RefineChannel(
                    enlarged[offset + 1],
                    enlarged[backgroundOffset + 1],
                    enlarged[inkOffset + 1],
                    thinMix,
                    edgeMix,
                    minimumGreen,
                    maximumGreen);
                output[offset + 2] = RefineChannel(
                    enlarged[offset + 2],
                    enlarged[backgroundOffset + 2],
                    enlarged[inkOffset + 2],
                    thinMix,
                    edgeMix,
                    minimumRed,
                    maximumRed);

                // Alpha from the base scaler is copied unchanged.
                output[offset + 3] = enlarged[offset + 3];
            }
        });

        return output;
    }

    private static byte RefineChannel(
        byte center,
        byte background,
        byte ink,
        float thinMix,
        float edgeMix,
        byte localMinimum,
        byte localMaximum)
    {
        // With centre 100, background 200, ink 50, thinMix 0.24 and edgeMix 0.211: thinned = 100 +
        // 100*0.24 = 124, then sharpened = 124 + (50-124)*0.211 ≈ 108.4. This rounds to 108, which
        // is then clamped to the 3x3 range of that channel.
        float thinned = center + (background - center) * thinMix;
        float sharpened = thinned + (ink - thinned) * edgeMix;
        int rounded = (int)MathF.Round(sharpened);
        return (byte)Math.Clamp(rounded, localMinimum, localMaximum);
    }

    /// <summary>
    /// The horizontal pass writes into the horizontal array and the vertical pass reads it into
    /// destination, with coordinates clamped at the borders. The first Parallel.For finishes before
    /// the second starts, so destination may be the same array as source. The horizontal array must
    /// be a different array from both.
    /// </summary>
    private static void GaussianBlur7(
        byte[] source,
        byte[] horizontal,
        byte[] destination,
        int width,
        int height)
    {
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                float sum = 0f;
                for (int offset = -3; offset <= 3; offset++)
                {
                    int sx = Math.Clamp(x + offset, 0, width - 1);
                    sum += source[y * width + sx] * GaussianWeights[offset + 3];
                }

                horizontal[y * width + x] = ClampByte(sum / GaussianWeightSum);
            }
        });

        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                float sum = 0f;
                for (int offset = -3; offset <= 3; offset++)
                {
                    int sy = Math.Clamp(y + offset, 0, height - 1);
                    sum += horizontal[sy * width + x] * GaussianWeights[offset + 3];
                }

                destination[y * width + x] = ClampByte(sum / GaussianWeightSum);
            }
        });
    }

    /// <summary>
    /// MathF.Round uses banker's rounding here (2.5 becomes 2 and 3.5 becomes 4) before the result
    /// is clamped to 0..255.
    /// </summary>
    private static byte ClampByte(float value)
    {
        return (byte)Math.Clamp((int)MathF.Round(value), 0, 255);
    }
}
