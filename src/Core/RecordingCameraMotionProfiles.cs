/*
 * Turns a camera move between two poses into zoom-in and zoom-out durations, and evaluates the
 * poses along that move. Resolve first clamps both poses, then measures a combined pan-and-zoom
 * distance and scales per-speed base durations by a bounded factor of that distance, returning
 * tick counts with cubic easing. EvaluateCinematicPose eases progress once through
 * EvaluateCinematicProgress and applies that value to both zoom and focus, keeping the zoomed view
 * inside the frame. Focus is held within 0–1 and scale within 1–4 throughout.
 */
namespace GaldaVio.Core;

internal readonly record struct RecordingCameraPixelRect(
    int Left,
    int Top,
    int Width,
    int Height
)
{
    /// <summary>
    /// Checked arithmetic makes an edge that exceeds int range throw OverflowException instead of
    /// wrapping.
    /// </summary>
    public int Right => checked(Left + Width);
    public int Bottom => checked(Top + Height);
}

internal readonly record struct RecordingCameraMotionProfile(
    long ZoomInDuration100Nanoseconds,
    long ZoomOutDuration100Nanoseconds,
    RecordingCameraEasing ZoomInEasing,
    RecordingCameraEasing ZoomOutEasing
);

internal readonly record struct RecordingCameraMotionPose(
    double FocusX,
    double FocusY,
    double Scale
)
{
    /// <summary>
    /// Centered focus at scale 1 shows the whole frame; ResolveFromIdentity measures from these
    /// same values.
    /// </summary>
    public static RecordingCameraMotionPose Identity { get; } = new(0.5, 0.5, 1);
}

internal static class RecordingCameraMotionProfiles
{
    private const double ReferencePanDistance = 0.5;
    private const double MinimumDistanceFactor = 0.8;
    private const double MaximumDistanceFactor = 1.45;
    private const double DistanceFactorSlope = 0.25;
    private const double MaximumProfileDurationMilliseconds = 1950;

    /// <summary>
    /// One unit of zoom distance is a doubling or halving of scale, since the log ratio is used.
    /// </summary>
    private static readonly double ReferenceScaleDistance = Math.Log(2);

    public static RecordingCameraMotionProfile Resolve(
        RecordingMotionSpeed speed,
        double fromFocusX,
        double fromFocusY,
        double fromScale,
        double toFocusX,
        double toFocusY,
        double toScale)
    {
        // Undefined enum values fall back to Medium, the switch's default branch.
        speed = Enum.IsDefined(speed) ? speed : RecordingMotionSpeed.Medium;
        fromFocusX = NormalizeFocus(fromFocusX);
        fromFocusY = NormalizeFocus(fromFocusY);
        toFocusX = NormalizeFocus(toFocusX);
        toFocusY = NormalizeFocus(toFocusY);
        fromScale = NormalizeScale(fromScale);
        toScale = NormalizeScale(toScale);

        var dx = toFocusX - fromFocusX;
        var dy = toFocusY - fromFocusY;
        // Pan and zoom are each normalized to reference units, then combined as a Euclidean
        // length. Example from identity to scale 2 at centre: pan 0, zoom ln2/ln2 = 1, combined 1,
        // factor 0.8 + 0.25 = 1.05, so Medium gives 756 ms in and 861 ms out.
        var panDistance = Math.Sqrt(dx * dx + dy * dy) / ReferencePanDistance;
        var zoomDistance = Math.Abs(Math.Log(toScale / fromScale)) / ReferenceScaleDistance;
        var combinedDistance = Math.Sqrt(panDistance * panDistance + zoomDistance * zoomDistance);
        // The factor tops out at 1.45 once the combined distance reaches 2.6; a zero-length move
        // still takes 0.8 of the base.
        var distanceFactor = Math.Clamp(
            MinimumDistanceFactor + combinedDistance * DistanceFactorSlope,
            MinimumDistanceFactor,
            MaximumDistanceFactor);
        var (baseInMilliseconds, baseOutMilliseconds) = speed switch
        {
            RecordingMotionSpeed.Slow => (1200d, 1400d),
            RecordingMotionSpeed.Fast => (360d, 420d),
            _ => (720d, 820d),
        };

        return new(
            ToDuration(baseInMilliseconds * distanceFactor),
            ToDuration(baseOutMilliseconds * distanceFactor),
            RecordingCameraEasing.EaseInOutCubic,
            RecordingCameraEasing.EaseInOutCubic);
    }

    public static RecordingCameraMotionProfile ResolveFromIdentity(
        RecordingMotionSpeed speed,
        double focusX,
        double focusY,
        double scale)
        => Resolve(
            speed,
            0.5,
            0.5,
            1,
            focusX,
            focusY,
            scale);

    /// <summary>
    /// Evaluates a captured pose on an optical path rather than interpolating pan and zoom independently.
    /// The focus follows the same normalized progress as the zoom, so the move traces one cohesive path.
    /// </summary>
    public static RecordingCameraMotionPose EvaluateCinematicPose(
        RecordingCameraMotionPose from,
        RecordingCameraMotionPose to,
        double normalizedProgress,
        RecordingMotionSpeed speed)
    {
        // Scale is interpolated linearly in 1/scale, so zooming 1 to 4 reaches 1/(1 − 0.75·0.5) =
        // 1.6 at half progress rather than 2.5.
        var zoomProgress = EvaluateCinematicProgress(normalizedProgress, speed);
        var fromScale = NormalizeScale(from.Scale);
        var toScale = NormalizeScale(to.Scale);
        var scale = Math.Max(
            1,
            1 / (1 / fromScale + (1 / toScale - 1 / fromScale) * zoomProgress));

        var focusX = NormalizeFocus(from.FocusX) +
                     (NormalizeFocus(to.FocusX) - NormalizeFocus(from.FocusX)) * zoomProgress;
        var focusY = NormalizeFocus(from.FocusY) +
                     (NormalizeFocus(to.FocusY) - NormalizeFocus(from.FocusY)) * zoomProgress;
        // The view covers 1/scale of the frame, so its centre must stay half that from each edge:
        // scale 2 limits focus to 0.25–0.75, and scale 1 pins it at 0.5.
        var margin = 1 / (2 * scale);
        return new(
            Math.Clamp(focusX, margin, 1 - margin),
            Math.Clamp(focusY, margin, 1 - margin),
            scale);
    }

    public static double EvaluateCinematicProgress(
        double normalizedProgress,
        RecordingMotionSpeed speed)
    {
        var progress = Math.Clamp(normalizedProgress, 0, 1);
        if (speed is RecordingMotionSpeed.Slow or RecordingMotionSpeed.Medium)
        {
            // Quintic smootherstep (6t⁵ − 15t⁴ + 10t³) for Slow and Medium, with zero velocity and
            // acceleration at both ends.
            return progress * progress * progress * (progress * (progress * 6 - 15) + 10);
        }

        // Fast and any other value use cubic ease-in-out; at 0.25 this gives 4·0.25³ = 0.0625, and
        // both halves meet at 0.5.
        return progress < 0.5
            ? 4 * progress * progress * progress
            : 1 - Math.Pow(-2 * progress + 2, 3) / 2;
    }

    private static long ToDuration(double milliseconds)
    {
        // Durations are bounded to 1–1950 ms; for example Slow zoom-out at the full factor, 1400 ×
        // 1.45 = 2030 ms, becomes 1950 ms.
        var bounded = Math.Clamp(
            milliseconds,
            TimeSpan.FromMilliseconds(1).TotalMilliseconds,
            MaximumProfileDurationMilliseconds);
        // Ticks are 100-nanosecond units, matching the profile's duration fields.
        return TimeSpan.FromMilliseconds(bounded).Ticks;
    }

    /// <summary>
    /// Non-finite focus becomes the centre before clamping.
    /// </summary>
    private static double NormalizeFocus(double value)
        => Math.Clamp(double.IsFinite(value) ? value : 0.5, 0, 1);

    /// <summary>
    /// Non-finite scale becomes 1; the 1–4 range keeps the log ratio and reciprocals in the pose
    /// code finite.
    /// </summary>
    private static double NormalizeScale(double value)
        => Math.Clamp(
            double.IsFinite(value) ? value : 1,
            1,
            4);

}
