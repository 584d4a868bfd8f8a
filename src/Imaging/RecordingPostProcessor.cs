namespace GaldaVio.Imaging;

using System.Numerics;
using System.Threading.Tasks;
using GaldaVio.Core;

/// <summary>
/// The baked film effects a recording gets at encode time: highlight glow
/// (halation and bloom), a LUT grade and grain.
/// The pipeline is linear float end to end, which is what makes the added
/// light honest; the glow fields (<see cref="RecordingHighlightGlow"/>) and
/// the per-pixel mix are both row parallel.
/// </summary>
internal sealed class RecordingPostProcessor
{
    private readonly RecordingHighlightGlow _glow = new();
    private readonly RecordingFilmGrain _grain = new();
    private readonly RecordingOrganicGrain _organicGrain = new();

    private string? _lutText;
    private RecordingCubeLut? _lut;

    /// <summary>
    /// <paramref name="source"/> and <paramref name="destination"/> are
    /// width x height BGRA frames sharing <paramref name="stride"/>; every
    /// texel of the destination is written.
    /// </summary>
    public void Render(
        byte[] source,
        byte[] destination,
        int width,
        int height,
        int stride,
        long timestamp,
        RecordingPostProcessingSettings settings,
        CancellationToken cancellation)
    {
        // The copy comes first so the identity path still fills the destination; stride * height
        // bytes assumes the buffer holds the last row's padding too.
        source.AsSpan(0, stride * height).CopyTo(destination);
        if (settings.IsIdentity)
        {
            return;
        }

        ResolveLut(settings.LutCube);
        // With both glow amounts at zero the glow fields are never built, and the null Far and
        // Wide samples below add no light.
        var glow = settings.HalationAmount <= 0 && settings.BloomAmount <= 0
            ? default
            : _glow.Resolve(source, width, height, stride, settings, cancellation);
        var grain = ResolveGrain(width, height, timestamp, settings, cancellation);
        Parallel.For(
            0,
            height,
            new ParallelOptions { CancellationToken = cancellation },
            y =>
            {
                // Sampling at pixel centres: on a 4-pixel row the u values are 0.125, 0.375, 0.625
                // and 0.875, never 0 or 1.
                var rowV = (y + 0.5f) / height;
                for (var x = 0; x < width; x++)
                {
                    // Row offsets follow the stride, so padded rows are skipped; each pixel is 4
                    // bytes of BGRA.
                    var offset = (y * stride) + (x * 4);
                    var rowU = (x + 0.5f) / width;
                    var color = RecordingFilterColor.Read(source, offset);
                    // Halation is the highlights' luminance in a red-led
                    // tint; bloom keeps the highlights' own colour.
                    var halation = RecordingFilterColor.Luminance(glow.Halation?.Sample(rowU, rowV) ?? Vector3.Zero);
                    var passWide = glow.Bloom?.Sample(rowU, rowV) ?? Vector3.Zero;
                    // Halation is scaled by HalationAmount and bloom by BloomAmount, both as
                    // percentages.
                    var highlights = (new Vector3(1f, 0.18f, 0.025f)
                            * (halation * settings.HalationAmount / 100f))
                        + (passWide * (settings.BloomAmount / 100f));
                    // The order is glow, then grade, then grain, so the grade sees the added light
                    // and the grain sits on top of the graded colour.
                    color = AddLight(color, highlights);
                    color = ApplyLut(color, settings.LutAmount);
                    color = ApplyGrain(color, grain, rowU, rowV, width, height, settings);
                    RecordingFilterColor.Write(destination, offset, color);
                }
            });
    }

    private RecordingFilterField? ResolveGrain(
        int width,
        int height,
        long timestamp,
        RecordingPostProcessingSettings settings,
        CancellationToken cancellation)
    {
        // A zero amount skips building any grain field, and ApplyGrain then returns the colour
        // unchanged.
        if (settings.GrainAmount == 0)
        {
            return null;
        }

        return settings.GrainProfile == RecordingGrainProfile.Fine16mmDensity
            ? _organicGrain.Resolve(width, height, timestamp, settings, cancellation)
            : _grain.Resolve(width, height, timestamp, settings, cancellation);
    }

    private static Vector3 ApplyGrain(
        Vector3 color,
        RecordingFilterField? field,
        float u,
        float v,
        int width,
        int height,
        RecordingPostProcessingSettings settings)
    {
        if (field is null)
        {
            return color;
        }

        // Profiles other than Fine16mmDensity share the additive midtone grain; only that one goes
        // through the density model.
        if (settings.GrainProfile != RecordingGrainProfile.Fine16mmDensity)
        {
            return AddGrain(color, field.Sample(u, v), settings.GrainAmount);
        }

        var tone = RecordingOrganicGrain.Sample(field, u, v, width, height);
        return RecordingGrainDensity.Apply(color, tone, settings.GrainAmount);
    }

    private void ResolveLut(string? text)
    {
        // The cache is keyed on reference identity, so an equal but separately built string is
        // parsed again, and a null text clears the LUT.
        if (!ReferenceEquals(_lutText, text))
        {
            _lut = text is null ? null : RecordingCubeLut.Parse(text);
            _lutText = text;
        }
    }

    private Vector3 ApplyLut(Vector3 color, int amount)
    {
        if (_lut is null || amount == 0)
        {
            return color;
        }

        // The LUT is sampled in encoded space and the blend by LutAmount happens there as well,
        // before converting back to linear.
        var encoded = RecordingFilterColor.ToEncoded(color);
        var graded = Vector3.Lerp(encoded, _lut.Sample(encoded), amount / 100f);
        return RecordingFilterColor.ToLinear(graded);
    }

    /// <summary>
    /// Illuminance superposition with a shoulder: the light is added where
    /// the source has headroom left, and an already-bright pixel only
    /// receives what the headroom above it allows. The hyperbolic term is
    /// linear near zero, so it costs nothing on quiet frames.
    /// </summary>
    private static Vector3 AddLight(Vector3 color, Vector3 scatter) =>
        new(
            Shoulder(color.X, scatter.X),
            Shoulder(color.Y, scatter.Y),
            Shoulder(color.Z, scatter.Z));

    private static float Shoulder(float original, float added)
    {
        // Headroom never goes below zero, so an over-range channel keeps its value and gains
        // nothing.
        var headroom = MathF.Max(0f, 1f - original);
        // With original 0.5 and added 0.5 the headroom is 0.5 and the gain is 0.5*0.5/1.0 = 0.25,
        // giving 0.75; the 1e-6 keeps zero over zero from producing NaN.
        return original + (added * headroom / (headroom + added + 1e-6f));
    }

    private static Vector3 AddGrain(Vector3 color, Vector3 noise, int amount)
    {
        var luma = Math.Clamp(RecordingFilterColor.Luminance(color), 0f, 1f);
        // Zero in the deep shadows and the bright clips, so particles stay
        // in the midtones where film shows them.
        var visibility = 4f * luma * (1f - luma);
        // The 0.0007 factor means that at mid grey (visibility 1) and amount 100 the noise is
        // scaled by 0.07.
        return color + (noise * (visibility * amount * 0.0007f));
    }
}
