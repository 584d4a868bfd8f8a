/*
 * Builds downsampled halation and bloom glow fields from a BGRA frame. Resolve sizes four reusable
 * fields to a short edge of 180 texels, with the long edge capped at 512. Extract box-averages the
 * frame and keeps only light above a soft threshold. A 2D exponential convolution then makes
 * halation, and a separable Gaussian blur makes bloom. The returned fields are this instance's own
 * buffers and the next Resolve overwrites them, so a caller must finish with them first.
 * Cancellation stops the parallel loops by throwing.
 */
using System.Numerics;
using System.Threading.Tasks;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal sealed class RecordingHighlightGlow
{
    private RecordingFilterField? _highlights;
    private RecordingFilterField? _halation;
    private RecordingFilterField? _bloom;
    private RecordingFilterField? _bloomHorizontal;

    public (RecordingFilterField? Halation, RecordingFilterField? Bloom) Resolve(
        byte[] source, int width, int height, int stride,
        RecordingPostProcessingSettings settings, CancellationToken cancellation)
    {
        var fieldSize = RecordingFilterField.Dimensions(width, height, 180, 512);
        if (_highlights is null || _highlights.Width != fieldSize.Width || _highlights.Height != fieldSize.Height)
        {
            _highlights = new(fieldSize.Width, fieldSize.Height);
            _halation = new(fieldSize.Width, fieldSize.Height);
            _bloom = new(fieldSize.Width, fieldSize.Height);
            _bloomHorizontal = new(fieldSize.Width, fieldSize.Height);
        }

        Extract(source, width, height, stride, settings.HighlightThreshold / 100f, _highlights!, cancellation);
        // Radii are given in 1080-line units; a 320x180 field gives scale 1/6, so radius 30
        // becomes 5 texels, floored at 0.5.
        var radiusScale = Math.Min(fieldSize.Width, fieldSize.Height) / 1080f;
        if (settings.HalationAmount > 0)
        {
            ConvolveHalation(_highlights!, _halation!, Math.Max(.5f, settings.HalationRadius * radiusScale), cancellation);
        }

        if (settings.BloomAmount > 0)
        {
            BlurBloom(_highlights!, _bloomHorizontal!, _bloom!, Math.Max(.5f, settings.BloomRadius * radiusScale), cancellation);
        }

        return (settings.HalationAmount > 0 ? _halation : null, settings.BloomAmount > 0 ? _bloom : null);
    }

    private static void Extract(byte[] source, int width, int height, int stride, float threshold,
        RecordingFilterField field, CancellationToken cancellation)
    {
        Parallel.For(0, field.Height, new() { CancellationToken = cancellation }, y =>
        {
            // Maps the field row to a source row span of at least one row; 1080 rows into 180
            // gives six rows per texel.
            var y0 = y * height / field.Height; var y1 = Math.Max(y0 + 1, (y + 1) * height / field.Height);
            for (var x = 0; x < field.Width; x++)
            {
                var x0 = x * width / field.Width; var x1 = Math.Max(x0 + 1, (x + 1) * width / field.Width);
                var areaSum = Vector3.Zero;
                for (var sampleY = y0; sampleY < y1; sampleY++)
                {
                    var row = sampleY * stride;
                    for (var sampleX = x0; sampleX < x1; sampleX++)
                    {
                        var color = RecordingFilterColor.Read(source, row + sampleX * 4);
                        var encodedLuminance = RecordingFilterColor.Luminance(color);
                        // Soft knee: excess² / (excess + 0.05) gives 0.025 at excess 0.05 and
                        // about 0.95 at excess 1, easing light in just above the threshold.
                        var excess = Math.Max(0f, encodedLuminance - threshold);
                        var soft = excess * excess / (excess + 0.05f);
                        // Rescales the color so its luminance equals the soft excess while keeping
                        // its channel ratios; the floor avoids dividing by zero for black.
                        areaSum += color * (soft / Math.Max(encodedLuminance, 1e-5f));
                    }
                }
                // Divides by the count of sampled pixels, so each texel is the mean of its span.
                field.Pixels[y * field.Width + x] = areaSum / ((x1 - x0) * (y1 - y0));
            }
        });
    }

    private static void ConvolveHalation(RecordingFilterField input, RecordingFilterField output, float radius, CancellationToken cancellation)
    {
        // Direct 2D sum over every tap; at radius 5 the kernel has 41 by 41 taps per texel.
        var kernel = RecordingHighlightKernel.Halation(radius);
        Parallel.For(0, input.Height, new() { CancellationToken = cancellation }, y =>
        {
            for (var x = 0; x < input.Width; x++)
            {
                var sum = Vector3.Zero;
                foreach (var tap in kernel)
                {
                    // Taps past the border reuse the edge texel.
                    var sourceX = Math.Clamp(x + (int)tap.X, 0, input.Width - 1);
                    var sourceY = Math.Clamp(y + (int)tap.Y, 0, input.Height - 1);
                    sum += input.Pixels[sourceY * input.Width + sourceX] * tap.Z;
                }
                output.Pixels[y * input.Width + x] = sum;
            }
        });
    }

    private static void BlurBloom(RecordingFilterField input, RecordingFilterField horizontal, RecordingFilterField output, float radius, CancellationToken cancellation)
    {
        // Gaussian with sigma equal to radius, cut off at three sigma and normalized to sum 1;
        // radius 0.5 gives support 2 and five weights.
        var support = (int)MathF.Ceiling(radius * 3);
        var weights = Enumerable.Range(-support, 2 * support + 1)
            .Select(offset => MathF.Exp(-(offset * offset) / (2 * radius * radius))).ToArray();
        var total = weights.Sum();
        for (var index = 0; index < weights.Length; index++) weights[index] /= total;
        // A horizontal pass into the scratch field, then a vertical pass into output, equals the
        // 2D Gaussian at lower cost.
        BlurAxis(input, horizontal, weights, true, cancellation);
        BlurAxis(horizontal, output, weights, false, cancellation);
    }

    private static void BlurAxis(RecordingFilterField input, RecordingFilterField output, float[] weights, bool horizontalAxis, CancellationToken cancellation)
    {
        // Weights have odd length 2·support+1, so halving recovers the support.
        var support = weights.Length / 2;
        Parallel.For(0, input.Height, new() { CancellationToken = cancellation }, y =>
        {
            for (var x = 0; x < input.Width; x++)
            {
                var sum = Vector3.Zero;
                for (var index = 0; index < weights.Length; index++)
                {
                    var sourceX = horizontalAxis ? Math.Clamp(x + index - support, 0, input.Width - 1) : x;
                    var sourceY = horizontalAxis ? y : Math.Clamp(y + index - support, 0, input.Height - 1);
                    sum += input.Pixels[sourceY * input.Width + sourceX] * weights[index];
                }
                output.Pixels[y * input.Width + x] = sum;
            }
        });
    }
}
