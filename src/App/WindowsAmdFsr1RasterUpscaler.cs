using GaldaVio.Imaging;

namespace GaldaVio.App;

/// <summary>
/// A 2x upscale in the manner of AMD FidelityFX Super Resolution 1: a Lanczos-2 upsample (the
/// kernel FSR 1's edge-adaptive pass is built on) followed by FSR 1's robust contrast-adaptive
/// sharpening (RCAS), which sharpens each pixel by as much as its four neighbours allow without
/// ringing. Runs on the processor; alpha is upsampled and left unsharpened.
/// </summary>
internal sealed class WindowsAmdFsr1RasterUpscaler : IRasterUpscaler, IRasterUpscalerMetadata
{
    /// <summary>RCAS's limit on the negative lobe: 0.25 - 1/16, as FSR 1 sets it.</summary>
    private const float RcasLimit = 0.25f - 1f / 16f;

    /// <summary>Sharpness as FSR 1 states it, in stops below full: 0.2 stops is its default.</summary>
    private const float SharpnessStops = 0.2f;

    private const int MaximumOutputPixels = 67_108_864;

    public string ProviderId => "amd-fsr1-rcas";

    public string TransformLabel => "amd-fsr1-lanczos2-rcas-upscale-2x";

    public bool TryScale2X(byte[] sourceBgra, int sourceWidth, int sourceHeight, out byte[] scaledBgra, out string failureReason)
    {
        scaledBgra = null!;
        failureReason = null!;
        if (sourceWidth <= 0 || sourceHeight <= 0 || sourceBgra.Length < (long)sourceWidth * sourceHeight * 4)
        {
            failureReason = "fsr1-invalid-source-size";
            return false;
        }

        if ((long)sourceWidth * sourceHeight * 4 > MaximumOutputPixels)
        {
            failureReason = "fsr1-source-too-large";
            return false;
        }

        var upsampled = BoundedLanczosResampler.Scale2X(sourceBgra, sourceWidth, sourceHeight);
        scaledBgra = Rcas(upsampled, sourceWidth * 2, sourceHeight * 2, MathF.Pow(2f, -SharpnessStops));
        return true;
    }

    /// <summary>
    /// RCAS over BGRA bytes: for each pixel e and its neighbours b (above), d (left), f (right)
    /// and h (below), the lobe is the largest negative weight that keeps e + lobe * (b + d + f + h)
    /// inside the neighbours' range, per channel, capped by the limit and scaled by sharpness.
    /// </summary>
    internal static byte[] Rcas(byte[] pixels, int width, int height, float sharpness)
    {
        var output = new byte[pixels.Length];
        Parallel.For(0, height, y =>
        {
            var up = Math.Max(0, y - 1) * width;
            var row = y * width;
            var down = Math.Min(height - 1, y + 1) * width;
            for (var x = 0; x < width; x++)
            {
                var left = Math.Max(0, x - 1);
                var right = Math.Min(width - 1, x + 1);
                var e = (row + x) * 4;
                var b = (up + x) * 4;
                var d = (row + left) * 4;
                var f = (row + right) * 4;
                var h = (down + x) * 4;
                var lobe = float.MinValue;
                for (var channel = 0; channel < 3; channel++)
                {
                    float cb = pixels[b + channel] / 255f, cd = pixels[d + channel] / 255f, ce = pixels[e + channel] / 255f;
                    float cf = pixels[f + channel] / 255f, ch = pixels[h + channel] / 255f;
                    var min4 = MathF.Min(MathF.Min(cb, cd), MathF.Min(cf, ch));
                    var max4 = MathF.Max(MathF.Max(cb, cd), MathF.Max(cf, ch));
                    var hitMin = MathF.Min(min4, ce) / (4f * max4 + 1e-6f);
                    var hitMax = (1f - MathF.Max(max4, ce)) / (4f * min4 - 4f - 1e-6f);
                    lobe = MathF.Max(lobe, MathF.Max(-hitMin, hitMax));
                }

                lobe = MathF.Max(-RcasLimit, MathF.Min(lobe, 0f)) * sharpness;
                var reciprocal = 1f / (4f * lobe + 1f);
                for (var channel = 0; channel < 3; channel++)
                {
                    var sum = pixels[b + channel] + pixels[d + channel] + pixels[f + channel] + pixels[h + channel];
                    var value = (lobe * sum + pixels[e + channel]) * reciprocal;
                    output[e + channel] = (byte)Math.Clamp(MathF.Round(value), 0f, 255f);
                }

                output[e + 3] = pixels[e + 3];
            }
        });
        return output;
    }
}
