/*
 * Holds the strengths of the tilt motion, each a fraction from 0 to 1 except the smoothing time
 * and the maximum lean, and gives a bounded copy through Normalize.
 */
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

internal sealed record Tilt3DMotionSettings(
    bool Enabled = true,
    double Strength = 0.5,
    double CursorFollow = 0.5,
    double ZoomFollow = 0.6,
    double ZoomFlatten = 0.4,
    double ClickPunch = 0d,
    double SmoothingSeconds = 0.6,
    // Maximum lean, in degrees.
    double MaxFollowDegrees = 8d)
{
    /// <summary>
    /// Builds a new record instead of changing this one; Enabled passes through unchanged,
    /// smoothing is bounded to 0.1–2 seconds, and each fallback matches its constructor default.
    /// </summary>
    public Tilt3DMotionSettings Normalize()
        => new(
            Enabled,
            Tilt3DSettings.Clamp(Strength, 0d, 1d, fallback: 0.5),
            Tilt3DSettings.Clamp(CursorFollow, 0d, 1d, fallback: 0.5),
            Tilt3DSettings.Clamp(ZoomFollow, 0d, 1d, fallback: 0.6),
            Tilt3DSettings.Clamp(ZoomFlatten, 0d, 1d, fallback: 0.4),
            Tilt3DSettings.Clamp(ClickPunch, 0d, 1d, fallback: 0d),
            Tilt3DSettings.Clamp(SmoothingSeconds, 0.1, 2d, fallback: 0.6),
            Tilt3DSettings.Clamp(MaxFollowDegrees, 0d, 20d, fallback: 8d));
}
