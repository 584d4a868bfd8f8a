/*
 * Holds a color in Oklab and converts it from sRGB bytes or linear RGB and back again. Chroma and
 * Hue give the polar view that FromLch, RotateHue and WithLightness use to build colors by
 * lightness, saturation and angle. Mapping back to RGB has two gamut strategies: ToColor cuts
 * chroma in 10% steps and falls back to gray, while ToLinearInGamut bisects a chroma scale and
 * returns clamped linear channels.
 */
using System.Numerics;
using SkiaSharp;

namespace GaldaVio.Core;

internal readonly record struct Oklab(float L, float A, float B)
{
    public float Chroma => MathF.Sqrt(A * A + B * B);
    /// <summary>
    /// Returns degrees in 0..360: Atan2 gives -180..180, so 360 is added before the modulo, and an
    /// angle of -90° yields 270.
    /// </summary>
    public float Hue => (MathF.Atan2(B, A) * 180 / MathF.PI + 360) % 360;

    /// <summary>
    /// Squared Euclidean distance; callers compare it with squared thresholds, such as 0.0004 for a
    /// distance of 0.02.
    /// </summary>
    public float DistanceSquared(Oklab other)
    {
        float l = L - other.L, a = A - other.A, b = B - other.B;
        return l * l + a * a + b * b;
    }

    /// <summary>
    /// Alpha is ignored. Each channel is decoded from sRGB to linear before the Oklab transform.
    /// </summary>
    public static Oklab From(SKColor color) => FromLinear(
        ToLinear(color.Red / 255f), ToLinear(color.Green / 255f), ToLinear(color.Blue / 255f));

    /// <summary>
    /// The standard forward transform: linear RGB to LMS, then a cube root, then to L, A and B.
    /// </summary>
    public static Oklab FromLinear(float r, float g, float b)
    {
        float l = MathF.Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b);
        float m = MathF.Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b);
        float s = MathF.Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b);
        return new Oklab(0.2104542553f * l + 0.7936177850f * m - 0.0040720468f * s,
            1.9779984951f * l - 2.4285922050f * m + 0.4505937099f * s,
            0.0259040371f * l + 0.7827717662f * m - 0.8086757660f * s);
    }

    /// <summary>
    /// Lightness is clamped to 0..1 and negative chroma to 0. The hue needs no wrapping because
    /// cosine and sine are periodic.
    /// </summary>
    public static Oklab FromLch(float lightness, float chroma, float hueDegrees)
    {
        float hue = hueDegrees * MathF.PI / 180;
        return new Oklab(Math.Clamp(lightness, 0, 1), MathF.Cos(hue) * Math.Max(0, chroma), MathF.Sin(hue) * Math.Max(0, chroma));
    }

    /// <summary>
    /// amount is not clamped, so values outside 0..1 extrapolate past either end.
    /// </summary>
    public static Oklab Mix(Oklab from, Oklab to, float amount) =>
        new(from.L + (to.L - from.L) * amount, from.A + (to.A - from.A) * amount, from.B + (to.B - from.B) * amount);

    /// <summary>
    /// Chroma is floored at 0.02 before scaling, so a near-gray still yields a tint: chroma 0.01
    /// with a share of 0.85 gives 0.017.
    /// </summary>
    public Oklab WithLightness(float lightness, float chromaShare) =>
        FromLch(lightness, Math.Max(Chroma, 0.02f) * chromaShare, Hue);

    public Oklab Lighten(float amount) => this with { L = Math.Clamp(L + amount, 0, 1) };

    public Oklab RotateHue(float degrees) => FromLch(L, Chroma, Hue + degrees);

    public SKColor ToColor()
    {
        // Reduce chroma when a saturated Oklab color is outside sRGB's gamut.
        float chroma = Chroma;
        float hue = Hue * MathF.PI / 180;
        // Twenty-four 10% cuts leave about 8% of the starting chroma (0.9^24 ≈ 0.08). If it still
        // doesn't fit, the gray of the same lightness is returned.
        for (int iteration = 0; iteration < 24; iteration++)
        {
            var rgb = ToLinearRgb(L, MathF.Cos(hue) * chroma, MathF.Sin(hue) * chroma);
            // A tolerance of 0.0015 absorbs rounding, and ToByte clamps the small overshoot.
            if (rgb.r is >= -0.0015f and <= 1.0015f && rgb.g is >= -0.0015f and <= 1.0015f && rgb.b is >= -0.0015f and <= 1.0015f)
                return new SKColor(ToByte(rgb.r), ToByte(rgb.g), ToByte(rgb.b));
            chroma *= 0.9f;
        }
        var gray = ToLinearRgb(L, 0, 0);
        return new SKColor(ToByte(gray.r), ToByte(gray.g), ToByte(gray.b));
    }

    public (float R, float G, float B) ToLinearInGamut()
    {
        bool Fits(float r, float g, float b) => r >= -0.002f && r <= 1.002f && g >= -0.002f && g <= 1.002f && b >= -0.002f && b <= 1.002f;
        var linear = ToLinearRgb(L, A, B);
        if (!Fits(linear.r, linear.g, linear.b))
        {
            float low = 0, high = 1;
            // Seven halvings narrow the largest fitting chroma scale to within 1/128. Since low
            // starts at 0, a color that never fits ends up gray before the final clamp.
            for (int iteration = 0; iteration < 7; iteration++)
            {
                float scale = (low + high) / 2;
                var candidate = ToLinearRgb(L, A * scale, B * scale);
                if (Fits(candidate.r, candidate.g, candidate.b)) low = scale; else high = scale;
            }
            linear = ToLinearRgb(L, A * low, B * low);
        }
        return (Math.Clamp(linear.r, 0, 1), Math.Clamp(linear.g, 0, 1), Math.Clamp(linear.b, 0, 1));
    }

    /// <summary>
    /// The inverse transform: L, A and B to LMS, cubed, then to linear sRGB, which may fall outside
    /// 0..1.
    /// </summary>
    private static (float r, float g, float b) ToLinearRgb(float lightness, float a, float b)
    {
        float l = lightness + 0.3963377774f * a + 0.2158037573f * b;
        float m = lightness - 0.1055613458f * a - 0.0638541728f * b;
        float s = lightness - 0.0894841775f * a - 1.2914855480f * b;
        l = l * l * l; m = m * m * m; s = s * s * s;
        return (4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s,
            -1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s,
            -0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s);
    }

    /// <summary>
    /// Standard sRGB decoding of a channel in 0..1.
    /// </summary>
    internal static float ToLinear(float channel) =>
        channel <= 0.04045f ? channel / 12.92f : MathF.Pow((channel + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// Clamps, encodes with the sRGB curve, and rounds to 0..255.
    /// </summary>
    internal static byte ToByte(float linear)
    {
        float clamped = Math.Clamp(linear, 0, 1);
        float srgb = clamped <= 0.0031308f ? clamped * 12.92f : 1.055f * MathF.Pow(clamped, 1 / 2.4f) - 0.055f;
        return (byte)Math.Clamp((int)MathF.Round(srgb * 255), 0, 255);
    }
}
