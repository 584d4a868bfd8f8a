/*
 * Turns frame rates into the strings shown in recording review, keeping the source rate apart from
 * the output rate.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// One user-facing vocabulary for the three rates that meet in recording review:
/// source screen motion, recommended capture cadence, and the encoded playback
/// stream. In particular, 60 output FPS never implies 60 source FPS.
/// </summary>
internal static class RecordingFrameRatePresentation
{
    public static string Format(double frameRate)
    {
        if (!double.IsFinite(frameRate) || frameRate <= 0) return "unknown FPS";
        // Rates within 0.005 of a whole number print as integers: 59.996 gives "60 FPS", 29.97
        // gives "29.97 FPS", and NaN, zero or negative values give "unknown FPS".
        double nearest = Math.Round(frameRate);
        return Math.Abs(frameRate - nearest) < 0.005
            ? $"{nearest:0} FPS"
            : $"{frameRate:0.##} FPS";
    }

    public static string Describe(
        double sourceFrameRate,
        int outputFrameRate,
        RecordingQualityPreset quality)
    {
        // Output is clamped to 10..120, so 240 is described as 120. Any quality preset not listed
        // falls through to "High".
        int output = Math.Clamp(outputFrameRate, 10, 120);
        string tier = quality switch
        {
            RecordingQualityPreset.Balanced => "Balanced",
            RecordingQualityPreset.Ultra => "Ultra",
            _ => "High",
        };
        string prefix = $"{tier} quality · {output} FPS output.";
        if (!double.IsFinite(sourceFrameRate) || sourceFrameRate <= 0)
            return prefix + " Source motion frame rate is unavailable.";

        string source = Format(sourceFrameRate);
        // The longer wording applies only when output exceeds source by more than 0.01. For
        // example, source 30 with output 60 gives "... Source motion remains 30 FPS; authored
        // camera, text, and effects render at 60 FPS."
        return output > sourceFrameRate + 0.01
            ? $"{prefix} Source motion remains {source}; authored camera, text, and effects render at {output} FPS."
            : prefix + " Source motion is " + source + ".";
    }

    public static string DescribeCompact(double sourceFrameRate, int outputFrameRate)
    {
        // Uses the same clamp and the same 0.01 threshold as Describe, so the two strings always
        // agree about which case applies.
        int output = Math.Clamp(outputFrameRate, 10, 120);
        if (!double.IsFinite(sourceFrameRate) || sourceFrameRate <= 0)
            return $"{output} FPS authored output · source rate unavailable";
        string source = Format(sourceFrameRate);
        return output > sourceFrameRate + 0.01
            ? $"{source} source detail · authored motion {output} FPS"
            : $"{source} source · {output} FPS output";
    }
}
