/*
 * Computes a per-frame 3D tilt pose from a smoothed cursor position, the zoom state, camera
 * velocity and recent clicks. Evaluate falls back to the base pose when tilt or motion is off.
 * Otherwise it blends cursor and zoom focus into yaw and pitch offsets, adds a softly capped bank
 * from velocity, and normalizes the settings. It then shrinks the output size slightly for recent
 * clicks.
 */
using System;
using System.Buffers;

namespace GaldaVio.Core;

internal static partial class Tilt3DMotionSolver
{
    private const double Ticks = 10_000_000.0;
    private const double ClickDecaySeconds = 0.25;
    private const double YawPerPan = 9.0;
    private const double PitchPerPan = 7.0;
    private const double RollPerPan = 3.5;
    private const double LeanPerPush = 3.0;
    private const double MaxBankDegrees = 7.0;
    private const double MaxRollDegrees = 3.5;

    public static Tilt3DFramePose Evaluate(
        Tilt3DVideoSettings video,
        long t100ns,
        ReadOnlySpan<Tilt3DCursorSample> cursor,
        ReadOnlySpan<long> clickTimes100ns,
        Tilt3DZoomState zoom,
        double maxZoomScale = 2.5,
        Tilt3DCameraVelocity velocity = default)
    {
        Tilt3DSettings baseSettings = video.Base;
        Tilt3DMotionSettings motion = video.Motion;
        if (!baseSettings.Enabled || motion is null || !motion.Enabled)
            return new Tilt3DFramePose(baseSettings, video.Size);

        (double x, double y) = SmoothedCursor(cursor, t100ns, motion.SmoothingSeconds);
        // Maps zoom progress to 0..1 with eased ends. For example, scale 1.75 with max 2.5 gives
        // 0.75/1.5 = 0.5, and smoothstep leaves that at 0.5. Math.Max keeps the divisor positive
        // when maxZoomScale is 1 or less.
        double zoomT = Smoothstep((zoom.Scale - 1.0) / Math.Max(0.001, maxZoomScale - 1.0));
        double zoomFlatten = 1.0 - motion.ZoomFlatten * zoomT;
        double amplitude = motion.Strength * motion.MaxFollowDegrees;

        // Turns a 0..1 position into -1..1, so a centred cursor (0.5) adds no tilt.
        double normX = 2.0 * x - 1.0;
        double normY = 2.0 * y - 1.0;
        double focusX = motion.CursorFollow * normX + motion.ZoomFollow * zoomT * (2.0 * zoom.FocusX - 1.0);
        double focusY = motion.CursorFollow * normY + motion.ZoomFollow * zoomT * (2.0 * zoom.FocusY - 1.0);

        // Camera velocity adds a soft-compressed bank so fast moves saturate.
        double curve = motion.Strength / 0.5;
        double drag = SoftCap(curve * YawPerPan * velocity.FocusX, MaxBankDegrees);
        double lift = SoftCap(curve * PitchPerPan * velocity.FocusY + curve * LeanPerPush * velocity.LogScale, MaxBankDegrees);
        double roll = SoftCap(curve * RollPerPan * velocity.FocusX, MaxRollDegrees);

        var settings = (baseSettings with
        {
            RotateYDegrees = baseSettings.RotateYDegrees * zoomFlatten - amplitude * focusX - drag,
            RotateXDegrees = baseSettings.RotateXDegrees * zoomFlatten + amplitude * focusY + lift,
            RotateZDegrees = baseSettings.RotateZDegrees + roll,
        }).Normalize();

        // The result is at most 1, so clicks only ever shrink the frame.
        double punchScale = ClickScale(clickTimes100ns, t100ns, motion.ClickPunch);
        return new Tilt3DFramePose(settings, punchScale * video.Size);
    }

    public static Tilt3DFramePose BasePose(Tilt3DVideoSettings video)
    {
        return new Tilt3DFramePose(video.Base, video.Size);
    }

    private static double ClickScale(ReadOnlySpan<long> clicks, long t, double punch)
    {
        if (punch <= 0.0 || clicks.IsEmpty)
            return 1.0;
        double sum = 0.0;
        // Walks from the last click backwards and stops at the first click older than 1.5 s. This
        // assumes the times are in ascending order. Clicks later than t are skipped.
        for (int i = clicks.Length - 1; i >= 0; i--)
        {
            double age = (t - clicks[i]) / Ticks;
            if (age < 0.0)
                continue;
            if (age > 1.5)
                break;
            sum += Math.Exp(-age / ClickDecaySeconds);
        }
        // With one click at age 0 and punch 1, sum is 1 and the scale is 0.97. The clamp stops
        // stacked clicks from going below 0.94.
        return Math.Clamp(1.0 - 0.03 * punch * sum, 0.94, 1.0);
    }

    private static double SoftCap(double value, double cap)
    {
        // NaN or infinite input yields 0, so a bad velocity adds no bank.
        if (!double.IsFinite(value) || cap <= 0.0)
            return 0.0;
        // tanh keeps the magnitude below cap and is near-linear for small inputs. For example,
        // value 7 with cap 7 gives about 5.33.
        return cap * Math.Tanh(value / cap);
    }

    private static double Smoothstep(double x)
    {
        x = Math.Clamp(x, 0.0, 1.0);
        return x * x * (3.0 - 2.0 * x);
    }
}
