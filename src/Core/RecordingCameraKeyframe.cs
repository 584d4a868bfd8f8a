/*
 * Stores one camera keyframe on the media timeline and works out how the transition into it
 * behaves. IsZoomCut and IsInstantZoomCut classify the key from TimelineBreakBefore, Scale and
 * Continuity. EffectiveTransitionDuration100Nanoseconds uses that classification to replace a
 * near-zero duration with a short handoff. Normalize clamps times, focus and scale into range,
 * replaces undefined enum values and normalizes the nested bubble settings.
 */
using System;

namespace GaldaVio.Core;

/// <summary>Сохраняемый ключ камеры: центр и зум.</summary>
internal sealed record RecordingCameraKeyframe(
    Guid Id,
    long MediaTime100Nanoseconds,
    long TransitionDuration100Nanoseconds,
    double FocusX,
    double FocusY,
    double Scale,
    RecordingCameraKeyframeOrigin Origin,
    RecordingCameraEasing Easing)
{
    public bool TimelineBreakBefore { get; init; }

    public RecordingAeroBubbleSettings AeroBubble { get; init; }

    public RecordingMotionSpeed Speed { get; init; }

    public RecordingCameraMotionSemantics MotionSemantics { get; init; }

    public RecordingCameraContinuity Continuity { get; init; }

    /// <summary>
    /// 400 ms equals 4,000,000 ticks of 100 ns.
    /// </summary>
    public static long ZoomCutHandoffDuration100Nanoseconds { get; } =
        TimeSpan.FromMilliseconds(400).Ticks;

    public Tilt3DPresetId? Tilt3DPreset { get; init; }

    public bool OnDevice { get; init; }

    public bool KeepOnScreen { get; init; }

    /// <summary>
    /// Scale is compared with a small tolerance above 1, so a value that is 1 up to rounding does
    /// not count as zoomed in.
    /// </summary>
    public bool IsZoomCut =>
        TimelineBreakBefore && Scale > 1.000001 && Continuity != RecordingCameraContinuity.ContinuousSplit;

    public bool IsInstantZoomCut => IsZoomCut && Continuity == RecordingCameraContinuity.Discontinuous;

    /// <summary>
    /// A zoom cut that is not instant and has a transition of at most 10 ms (100,000 ticks) gets
    /// the 400 ms handoff instead. For example, a stored 5 ms yields 4,000,000 ticks, while an
    /// instant cut keeps its stored value.
    /// </summary>
    public long EffectiveTransitionDuration100Nanoseconds =>
        IsZoomCut
            && !IsInstantZoomCut
            && TransitionDuration100Nanoseconds <= TimeSpan.FromMilliseconds(10).Ticks
            ? ZoomCutHandoffDuration100Nanoseconds
            : TransitionDuration100Nanoseconds;

    public RecordingCameraKeyframe Normalize(long sourceDuration100Nanoseconds)
    {
        // Raising the duration to at least 1 keeps the clamp's upper bound, sourceDuration - 1,
        // non-negative, because Math.Clamp throws when the minimum exceeds the maximum. An empty
        // source therefore pins the key at time 0.
        var sourceDuration = Math.Max(1, sourceDuration100Nanoseconds);
        // The transition is held between 1 ms and 2 s. Non-finite focus falls back to the centre
        // 0.5, and non-finite scale falls back to 1.0 before being clamped to 1..4. An empty Guid
        // is given a fresh one, a null AeroBubble stays null, and TimelineBreakBefore,
        // Tilt3DPreset, OnDevice and KeepOnScreen are copied unchanged.
        return this with
        {
            Id = Id == Guid.Empty ? Guid.NewGuid() : Id,
            MediaTime100Nanoseconds = Math.Clamp(MediaTime100Nanoseconds, 0, sourceDuration - 1),
            TransitionDuration100Nanoseconds = Math.Clamp(
                TransitionDuration100Nanoseconds,
                TimeSpan.FromMilliseconds(1).Ticks,
                TimeSpan.FromSeconds(2).Ticks),
            FocusX = Math.Clamp(double.IsFinite(FocusX) ? FocusX : 0.5, 0, 1),
            FocusY = Math.Clamp(double.IsFinite(FocusY) ? FocusY : 0.5, 0, 1),
            Scale = Math.Clamp(double.IsFinite(Scale) ? Scale : 1.0, 1.0, 4.0),
            Origin = Enum.IsDefined(Origin) ? Origin : RecordingCameraKeyframeOrigin.Manual,
            Easing = Enum.IsDefined(Easing) ? Easing : RecordingCameraEasing.EaseInOutCubic,
            Speed = Enum.IsDefined(Speed) ? Speed : RecordingMotionSpeed.Medium,
            MotionSemantics = Enum.IsDefined(MotionSemantics)
                ? MotionSemantics
                : RecordingCameraMotionSemantics.Legacy,
            Continuity = Enum.IsDefined(Continuity) ? Continuity : RecordingCameraContinuity.Legacy,
            AeroBubble = AeroBubble?.Normalize()
        };
    }
}
