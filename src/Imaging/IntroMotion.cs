using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// The motion blur of an intro, measured in the scene at hand instead of in pixels set by hand.
/// </summary>
internal static class IntroMotion
{
    /// <summary>
    /// One sample is drawn per 1.25 px of peak travel, so 40 px of travel needs ceil(40 / 1.25) =
    /// 32 samples.
    /// </summary>
    private const double PixelsPerSample = 1.25;

    /// <summary>The standard intro budget, used when temporal motion blur is off.</summary>
    public const int StandardSamples = 32;

    /// <summary>The highest count the shutter ever prices.</summary>
    public const int BestSamples = 96;

    public const int FinalSupersample = 2;

    /// <summary>
    /// The draws an intro may pay for at once: the standard count without motion blur, the requested
    /// count clamped between the standard and the best count below the Cinematic 256 preset, and the
    /// best count from there on.
    /// </summary>
    public static int SampleCeiling(RecordingTemporalMotionBlurSettings settings)
    {
        RecordingTemporalMotionBlurSettings normalized = settings.Normalize();
        if (!normalized.Enabled)
        {
            return StandardSamples;
        }

        // A request of 16 gives 32 and 64 stays 64. Anything at or above the Cinematic 256 preset
        // gets 96.
        if (normalized.SampleCount < RecordingTemporalMotionBlurSettings.Cinematic256.SampleCount)
        {
            return Math.Clamp(normalized.SampleCount, StandardSamples, BestSamples);
        }

        return BestSamples;
    }

    /// <summary>The background layers leading a style's body.</summary>
    public static int LeadingBackgroundCount(IntroStyle style)
    {
        // Counting stops at the first non-background layer, so backgrounds further down are not
        // counted.
        int count = 0;
        while (count < style.Layers.Count && style.Layers[count].IsBackground)
        {
            count++;
        }

        return count;
    }

    public static int SampleCount(
        IntroStyle style,
        IntroPhaseClock clock,
        double time,
        double shutterSeconds,
        int width,
        int height,
        int maximumSamples)
    {
        // Without an exposure, or with a budget of one, the measurement is skipped.
        if (shutterSeconds <= 0 || maximumSamples <= 1)
        {
            return 1;
        }

        double peak = 0;
        foreach (IntroLayer layer in style.AllLayers)
        {
            // Backgrounds composite unmoved — none of it is motion.
            if (layer.IsBackground)
            {
                continue;
            }

            peak = Math.Max(peak, PeakTravel(layer, clock, time, shutterSeconds, width, height));
        }

        // Zero travel still gives one sample. For example, 50 px of peak travel gives 40 samples,
        // which the budget then caps.
        return (int)Math.Clamp(Math.Ceiling(peak / PixelsPerSample), 1, maximumSamples);
    }

    internal static double PeakTravel(IntroLayer layer, IntroPhaseClock clock, double time, double shutterSeconds, int width, int height)
    {
        // Screen layers stagger over five units, all others over thirty-one.
        int units = layer.Kind == IntroLayerKind.Screens ? 5 : 31;
        // This is the stagger offset of the last unit, clamped to the intro's length.
        double unit = Math.Clamp(layer.UnitStagger(false, clock.Entrance, units) * (units - 1), 0, clock.Duration);

        // The unit ages probed across the stagger span, at most 24 steps.
        int samples = (int)Math.Min(24, Math.Ceiling(unit / Math.Max(shutterSeconds, 0.001)));

        double peak = 0;
        foreach (string name in layer.TrackNames)
        {
            (double scale, bool logarithmic) = TrackScale(layer, name, width, height);
            // Tracks without a pixel scale, including every name PixelsPerUnit does not list, are
            // not motion.
            if (scale <= 0)
            {
                continue;
            }

            // This probes samples + 1 ages, both ends included. A zero stagger span probes age 0
            // only.
            for (int sample = 0; sample <= samples; sample++)
            {
                double age = samples == 0 ? 0 : unit * sample / samples;
                // Open, middle and close of the shutter are measured as two halves, so motion that
                // reverses within the exposure is not cancelled out.
                double early = layer.Value(name, 0, time - shutterSeconds / 2, clock, age, age);
                double middle = layer.Value(name, 0, time, clock, age, age);
                double late = layer.Value(name, 0, time + shutterSeconds / 2, clock, age, age);

                // Logarithmic tracks move on ratios, so their travel is counted in log steps.
                double travel = logarithmic
                    ? Math.Abs(Math.Log(Math.Max(1e-6, middle) / Math.Max(1e-6, early))) +
                      Math.Abs(Math.Log(Math.Max(1e-6, late) / Math.Max(1e-6, middle)))
                    : Math.Abs(middle - early) + Math.Abs(late - middle);
                // The 1e-6 floor keeps the log finite when a track reaches zero or below.
                peak = Math.Max(peak, travel * scale);
            }
        }

        return peak;
    }

    /// <summary>How many pixels one unit of a track moves at most, and whether that track's travel
    /// is measured logarithmically.</summary>
    internal static (double Scale, bool Logarithmic) TrackScale(IntroLayer layer, string name, int width, int height)
    {
        // At 1920x1080 half the diagonal is about 1101 px, so doubling the zoom (ln 2 ≈ 0.69)
        // counts as about 763 px.
        if (name.Equals("zoom", StringComparison.OrdinalIgnoreCase))
        {
            // Zoom is priced in log stops of half the viewport diagonal.
            return (diagonal(0.5), true);
        }

        // Shape widths are measured against the frame height, all other widths against its width.
        int extent = layer.Kind == IntroLayerKind.Shape ? height : width;
        if (name.Equals("w", StringComparison.OrdinalIgnoreCase))
        {
            return (extent, false);
        }

        // With default w and h the radius is 0.3 × height for every kind, for example 324 px at
        // 1080.
        double radius = 0.5 * Math.Max(layer.Number("w", 0.6 * height / Math.Max(1, extent)) * extent, layer.Number("h", 0.3) * height);
        // Angle tracks become arc length at this radius, for example 324 × π / 180 ≈ 5.7 px per
        // degree.
        return (PixelsPerUnit(name, width, height, radius), false);

        double diagonal(double over) => over * Math.Sqrt((double)width * width + (double)height * height);
    }

    /// <summary>How much motion one unit of a track paints, in pixels.</summary>
    private static double PixelsPerUnit(string name, int width, int height, double radius) => name.ToLowerInvariant() switch
    {
        "cx" or "x" => width,
        "cy" or "dx" or "dy" or "spread" or "radius" or "reveal" or "drift" or "h" or "y" => height,
        "scalex" or "scaley" or "scale" or "innerradius" => radius,
        "write" or "trimstart" or "trimend" or "trimoffset" => radius * 2 * Math.PI,
        "rotate" or "skewx" or "angle" or "rotatez" or "rotatex" or "rotatey" => radius * Math.PI / 180,
        "aim" or "z" => height * 0.5,
        "tracking" => height * 4,
        "roll" => 0.5 * Math.Sqrt((double)width * width + (double)height * height) * Math.PI / 180,
        "close" => width * 0.3,
        "underline" => width * 0.25,
        "build" => radius * 1.5,
        "weightin" => height * 0.02,
        "size" => height * 0.5,
        _ => 0,
    };
}
