namespace GaldaVio.Windows;

/// <summary>
/// Removes low rumble and mains hum from a voice track before denoising: a 70 Hz high-pass always,
/// and narrow notches on the 50 or 60 Hz mains tone and its harmonics when Detect found them.
/// </summary>
internal static class VoiceHumFilter
{
    private const double HighPassHz = 70;
    private const double HighPassQ = 0.7071;
    private const double NotchQ = 30;
    /// <summary>The reference bins sit this far beside each harmonic.</summary>
    private const double ReferenceOffsetHz = 7;
    /// <summary>A harmonic counts when it stands this many times (about 6 dB) above its neighbours.</summary>
    private const double HarmonicRatio = 4;
    private const int MaximumHarmonics = 8;

    /// <summary>A detected mains hum: its fundamental and how many harmonics carry it.</summary>
    internal readonly record struct Hum(double FundamentalHz, int Harmonics);

    /// <summary>
    /// Looks for a 50 or 60 Hz mains tone: each harmonic's power is compared with the power a few
    /// hertz beside it. The fundamental whose first harmonics stand out more wins; null when
    /// neither the fundamental nor its second harmonic stands out.
    /// </summary>
    public static Hum? Detect(float[] voice, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(voice);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        // Under a quarter second no 7 Hz neighbour can be told apart from the tone.
        if (voice.Length < sampleRate / 4) return null;
        Hum? best = null;
        var bestScore = 0d;
        foreach (var fundamental in new[] { 50d, 60d })
        {
            var harmonics = 0;
            var score = 0d;
            for (var harmonic = 1; harmonic <= MaximumHarmonics; harmonic++)
            {
                var frequency = fundamental * harmonic;
                if (frequency + ReferenceOffsetHz >= sampleRate / 2d) break;
                var tone = Goertzel(voice, sampleRate, frequency);
                var reference = (Goertzel(voice, sampleRate, frequency - ReferenceOffsetHz)
                    + Goertzel(voice, sampleRate, frequency + ReferenceOffsetHz)) / 2 + 1e-12;
                var ratio = tone / reference;
                if (ratio < HarmonicRatio)
                {
                    // The hum must begin at the fundamental or its second harmonic; a gap after
                    // that ends the series.
                    if (harmonic <= 2 && harmonics == 0) continue;
                    break;
                }

                harmonics = harmonic;
                score += Math.Log(ratio);
            }

            if (harmonics > 0 && score > bestScore)
            {
                bestScore = score;
                best = new Hum(fundamental, harmonics);
            }
        }

        return best;
    }

    /// <summary>Filters <paramref name="samples"/> in place.</summary>
    public static void Apply(float[] samples, int sampleRate, Hum? hum)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        Biquad.HighPass(sampleRate, HighPassHz, HighPassQ).Process(samples);
        if (hum is not { } detected) return;
        for (var harmonic = 1; harmonic <= detected.Harmonics; harmonic++)
        {
            var frequency = detected.FundamentalHz * harmonic;
            if (frequency >= sampleRate / 2d) break;
            Biquad.Notch(sampleRate, frequency, NotchQ).Process(samples);
        }
    }

    /// <summary>Power of one frequency over the whole signal, normalised by its length.</summary>
    private static double Goertzel(float[] samples, int sampleRate, double frequency)
    {
        var coefficient = 2 * Math.Cos(2 * Math.PI * frequency / sampleRate);
        double previous = 0, beforePrevious = 0;
        foreach (var sample in samples)
        {
            var current = sample + coefficient * previous - beforePrevious;
            beforePrevious = previous;
            previous = current;
        }

        var power = previous * previous + beforePrevious * beforePrevious - coefficient * previous * beforePrevious;
        return power / ((double)samples.Length * samples.Length);
    }

    /// <summary>Direct-form-I biquad with the audio EQ cookbook's coefficients.</summary>
    private readonly struct Biquad(double b0, double b1, double b2, double a1, double a2)
    {
        public static Biquad HighPass(int sampleRate, double frequency, double q)
        {
            var (cos, alpha) = Prepare(sampleRate, frequency, q);
            var a0 = 1 + alpha;
            return new Biquad(
                (1 + cos) / 2 / a0, -(1 + cos) / a0, (1 + cos) / 2 / a0,
                -2 * cos / a0, (1 - alpha) / a0);
        }

        public static Biquad Notch(int sampleRate, double frequency, double q)
        {
            var (cos, alpha) = Prepare(sampleRate, frequency, q);
            var a0 = 1 + alpha;
            return new Biquad(1 / a0, -2 * cos / a0, 1 / a0, -2 * cos / a0, (1 - alpha) / a0);
        }

        public void Process(float[] samples)
        {
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (var index = 0; index < samples.Length; index++)
            {
                double x = samples[index];
                var y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                samples[index] = (float)y;
            }
        }

        private static (double Cos, double Alpha) Prepare(int sampleRate, double frequency, double q)
        {
            var omega = 2 * Math.PI * frequency / sampleRate;
            return (Math.Cos(omega), Math.Sin(omega) / (2 * q));
        }
    }
}
