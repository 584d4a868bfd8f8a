/*
 * Adds grain to a linear color by multiplying each toe-offset channel by a power of two.
 */
using System.Numerics;

namespace GaldaVio.Imaging;

internal static class RecordingGrainDensity
{
    private const float Toe = 0.015625f;
    private const float LogTwo = 0.69314718f;

    public static Vector3 Apply(Vector3 linear, Vector3 noise, int amount)
    {
        var encodedLuminance = RecordingFilterColor.Luminance(RecordingFilterColor.ToEncoded(linear));
        var shadow = Math.Clamp(encodedLuminance / .8f, 0f, 1f);
        // Smoothstep on encoded luminance: grain keeps 12% of its strength at black and reaches
        // full strength from 0.8 up.
        var visibility = .12f + .88f * shadow * shadow * (3f - 2f * shadow);
        var strength = amount * .0012f * visibility;
        // For Gaussian noise of unit variance, this offset keeps the mean gain at 1.
        var pivot = .5f * LogTwo * strength * strength;
        return new(Channel(linear.X, noise.X * strength - pivot), Channel(linear.Y, noise.Y * strength - pivot), Channel(linear.Z, noise.Z * strength - pivot));
    }

    private static float Channel(float linear, float densityDelta) => Math.Max(0f, (linear + Toe) * MathF.Exp(densityDelta * LogTwo) - Toe);
}
