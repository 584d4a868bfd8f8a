/*
 * Models a recording's camera zoom as an enabled flag plus an immutable keyframe list, and groups
 * those keyframes into zoom segments. Timeline suggestions are turned into cinematic keyframes
 * with alternating tilt presets, then normalized: each keyframe is normalized against the source
 * duration, duplicate ids are replaced and keyframes are stably sorted by media time.
 * BuildSegments walks the sorted keyframes and groups each zoomed keyframe with the keyframes that
 * follow it. SplitDeviceZooms and IsZoomHandoff only classify keyframes and never change a track.
 */
using GaldaVio.Core;

namespace GaldaVio.Core;

/// <summary>
/// Times are in 100 ns ticks; KeyframeIds lists the primary keyframe first, then every keyframe
/// absorbed after it, ending with the reset keyframe when there is one.
/// </summary>
internal sealed record RecordingCameraSegment(
    Guid PrimaryKeyframeId,
    long Start100Nanoseconds,
    long End100Nanoseconds,
    double Scale,
    bool IsManual,
    Guid? ResetKeyframeId,
    IReadOnlyList<Guid> KeyframeIds);

internal sealed record RecordingDeviceZoomFraming(
    double Scale,
    double X,
    double Y,
    bool Flat = false)
{
    /// <summary>
    /// No zoom: scale 1, centred, drawn on the device.
    /// </summary>
    public static RecordingDeviceZoomFraming Default { get; } = new(1.0, 0.5, 0.5);
}

internal sealed record RecordingCameraTrack(
    bool Enabled,
    IReadOnlyList<RecordingCameraKeyframe> Keyframes)
{
    /// <summary>
    /// A disabled track with no keyframes.
    /// </summary>
    public static RecordingCameraTrack Empty { get; } = new(false, []);
    /// <summary>
    /// 200 ms is 2,000,000 ticks, the extra pause IsZoomHandoff allows after a reset's transition
    /// window.
    /// </summary>
    public static long ZoomHandoffGap100Nanoseconds { get; } = TimeSpan.FromMilliseconds(200).Ticks;

    /// <summary>
    /// Splits the keyframes into those applied to the recording and those whose
    /// zoom was already applied on the device. Each zoomed keyframe decides, by its
    /// on-device flag, which part it and the keyframes following it belong to.
    /// Without any on-device keyframe, everything stays with the recording.
    /// </summary>
    public static void SplitDeviceZooms(
        IReadOnlyList<RecordingCameraKeyframe> keyframes,
        out IReadOnlyList<RecordingCameraKeyframe> recording,
        out IReadOnlyList<RecordingCameraKeyframe> onDevice)
    {
        ArgumentNullException.ThrowIfNull(keyframes);
        // When no keyframe is on-device, the input list itself is returned as the recording part,
        // unsorted.
        recording = keyframes;
        onDevice = [];

        var any = false;
        foreach (var keyframe in keyframes)
        {
            // All keyframes are scanned; a single on-device keyframe is enough to force the split.
            any |= keyframe.OnDevice;
        }

        if (!any)
        {
            return;
        }

        var unzoomed = new List<RecordingCameraKeyframe>(keyframes.Count);
        var zoomed = new List<RecordingCameraKeyframe>();
        var deviceHalf = false;
        // OrderBy is stable, so keyframes at equal times keep their input order.
        foreach (var keyframe in keyframes.OrderBy(static item => item.MediaTime100Nanoseconds))
        {
            // Only zoomed keyframes switch sides; unzoomed ones follow the last zoomed keyframe's
            // side, or go to the recording before any zoomed keyframe. Example: A(2, on-device),
            // B(1), C(2, not on-device), D(1) gives on-device [A, B] and recording [C, D].
            if (keyframe.Scale > 1.000001)
            {
                deviceHalf = keyframe.OnDevice;
            }

            (deviceHalf ? zoomed : unzoomed).Add(keyframe);
        }

        recording = unzoomed;
        onDevice = zoomed;
    }

    public RecordingCameraTrack Normalize(long sourceDuration100Nanoseconds)
    {
        // The first keyframe with a given normalized id keeps it; later duplicates get a fresh
        // Guid.
        var usedIds = new HashSet<Guid>();
        var normalized = Keyframes
            .Select((keyframe, index) =>
            {
                var normalizedKeyframe = keyframe.Normalize(sourceDuration100Nanoseconds);
                if (!usedIds.Add(normalizedKeyframe.Id))
                {
                    normalizedKeyframe = normalizedKeyframe with { Id = Guid.NewGuid() };
                    usedIds.Add(normalizedKeyframe.Id);
                }

                return (Keyframe: normalizedKeyframe, Index: index);
            })
            .OrderBy(item => item.Keyframe.MediaTime100Nanoseconds)
            .ThenBy(item => item.Index)
            .Select(item => item.Keyframe)
            .ToArray();
        // A track with no keyframes is always stored as disabled.
        return new RecordingCameraTrack(Enabled && normalized.Length > 0, normalized);
    }

    public RecordingCameraTrack WithEnabled(bool enabled, long sourceDuration100Nanoseconds)
    {
        // Going through Normalize means duplicate ids may be reassigned here too.
        return (this with { Enabled = enabled }).Normalize(sourceDuration100Nanoseconds);
    }

    public static bool IsZoomHandoff(IReadOnlyList<RecordingCameraKeyframe> ordered, int resetIndex)
    {
        ArgumentNullException.ThrowIfNull(ordered);
        // A handoff needs a keyframe after the reset.
        if (resetIndex < 0 || resetIndex + 1 >= ordered.Count)
        {
            return false;
        }

        var outgoing = ordered[resetIndex];
        var incoming = ordered[resetIndex + 1];
        // Only an unzoomed reset directly followed by a later zoomed keyframe qualifies, with no
        // timeline break or discontinuity on either side.
        if (IsZoomedKeyframe(outgoing) || !IsZoomedKeyframe(incoming) ||
            outgoing.TimelineBreakBefore || incoming.TimelineBreakBefore ||
            outgoing.Continuity == RecordingCameraContinuity.Discontinuous ||
            incoming.Continuity == RecordingCameraContinuity.Discontinuous ||
            incoming.MediaTime100Nanoseconds <= outgoing.MediaTime100Nanoseconds)
        {
            return false;
        }

        var gap = incoming.MediaTime100Nanoseconds - outgoing.MediaTime100Nanoseconds;
        // The window is the reset's transition duration, at least 1 tick.
        var handoffWindow = Math.Max(1, outgoing.TransitionDuration100Nanoseconds);
        // Example: a reset at 10,000,000 with a 3,000,000 transition and the next zoom at
        // 13,000,000 matches exactly. With the zoom at 13,500,000, the 500,000 excess is within
        // 2,000,000 and counts only if the keyframe before the reset is zoomed.
        if (gap == handoffWindow)
        {
            return true;
        }

        // A release shorter than the window, or followed by only a short pause,
        // still counts as a handoff when the reset follows a zoomed keyframe.
        return resetIndex > 0 && IsZoomedKeyframe(ordered[resetIndex - 1]) &&
               (gap < handoffWindow || gap - handoffWindow <= ZoomHandoffGap100Nanoseconds);
    }

    private static bool IsZoomedKeyframe(RecordingCameraKeyframe keyframe)
    {
        // NaN and infinite scales count as unzoomed.
        return double.IsFinite(keyframe.Scale) && keyframe.Scale > 1.000001;
    }

    public IReadOnlyList<RecordingCameraSegment> BuildSegments(long sourceDuration100Nanoseconds)
    {
        // The duration is at least 1 tick, so every segment end can lie one tick past its start.
        var duration = Math.Max(1, sourceDuration100Nanoseconds);
        // Value semantics: never mutate the record's keyframes or numbers.
        var normalized = Keyframes
            .Select((keyframe, originalIndex) => (Keyframe: keyframe.Normalize(duration), OriginalIndex: originalIndex))
            .OrderBy(item => item.Keyframe.MediaTime100Nanoseconds)
            .ThenBy(item => item.OriginalIndex)
            .ToArray();
        bool IsZoomed(RecordingCameraKeyframe keyframe) => double.IsFinite(keyframe.Scale) && keyframe.Scale > 1.000001;
        // The start is clamped to at least 0, the duration to at least 0, and the sum is capped at
        // long.MaxValue. Example: start long.MaxValue - 5 with duration 10 gives long.MaxValue.
        long SafeTransitionEnd(RecordingCameraKeyframe keyframe)
        {
            var start = Math.Max(0, keyframe.MediaTime100Nanoseconds);
            var duration = Math.Max(0, keyframe.TransitionDuration100Nanoseconds);
            return start + Math.Min(duration, long.MaxValue - start);
        }

        var segments = new List<RecordingCameraSegment>();
        var index = 0;
        while (index < normalized.Length)
        {
            // Unzoomed keyframes only end segments; they never start one.
            while (index < normalized.Length && !IsZoomed(normalized[index].Keyframe))
            {
                index++;
            }

            if (index >= normalized.Length)
            {
                break;
            }

            var primary = normalized[index].Keyframe;
            var keyframeIds = new List<Guid> { primary.Id };
            var start = Math.Max(0, primary.MediaTime100Nanoseconds);
            var end = SafeTransitionEnd(primary);
            Guid? resetId = null;
            var nextIndex = index + 1;
            for (; nextIndex < normalized.Length; nextIndex++)
            {
                var next = normalized[nextIndex].Keyframe;
                // A zoomed keyframe with a timeline break closes the segment at its own time, at
                // least start + 1. It is not absorbed: nextIndex stays on it, so it starts the
                // next segment.
                if (next.TimelineBreakBefore && IsZoomed(next))
                {
                    end = Math.Max(start + 1, next.MediaTime100Nanoseconds);
                    break;
                }

                keyframeIds.Add(next.Id);
                // The segment ends at the latest transition end among its keyframes. Example: Z1
                // at 0 (scale 2, transition 5), Z2 at 10 (transition 5) and reset R at 20
                // (transition 5) give start 0, end 25 and ids [Z1, Z2, R].
                end = Math.Max(end, SafeTransitionEnd(next));
                if (!IsZoomed(next))
                {
                    // The first unzoomed keyframe is the reset; it is included in the segment and
                    // then stepped past.
                    resetId = next.Id;
                    nextIndex++;
                    break;
                }
            }

            if (resetId.HasValue && nextIndex < normalized.Length &&
                normalized[nextIndex].Keyframe.TimelineBreakBefore && IsZoomed(normalized[nextIndex].Keyframe))
            {
                // When a break-marked zoom directly follows the reset, the reset's transition is
                // cut off at that zoom's time.
                end = Math.Min(end, normalized[nextIndex].Keyframe.MediaTime100Nanoseconds);
            }

            if (nextIndex >= normalized.Length && !resetId.HasValue)
            {
                // The last segment without a reset stays zoomed to the end of the source.
                end = Math.Max(end, duration);
            }

            segments.Add(new RecordingCameraSegment(
                primary.Id, start, Math.Clamp(Math.Max(start + 1, end), start + 1, duration),
                primary.Scale, primary.Origin == RecordingCameraKeyframeOrigin.Manual, resetId, keyframeIds.ToArray()));
            // Guarantees progress by at least one keyframe per pass.
            index = Math.Max(nextIndex, index + 1);
        }

        return segments;
    }

    public static RecordingCameraTrack FromTimelineSuggestions(
        IReadOnlyList<RecordingTimelineZoomKeyframe> suggestions,
        RecordingTimelineBounds? sourceBounds,
        long sourceDuration100Nanoseconds,
        bool enabled = false)
    {
        ArgumentNullException.ThrowIfNull(suggestions);
        // Null or invalid bounds fall back to a fixed default rectangle.
        var bounds = sourceBounds is { IsValid: true } value ? value : new RecordingTimelineBounds(0, 0, 1, 1);
        var zoomIndex = 0;
        var previousZoomed = false;
        Tilt3DPresetId? side = null;
        // Stateful, and relies on being called once per suggestion in input order during ToArray.
        // Each run of consecutive zoomed suggestions shares one preset, and runs alternate
        // starting with CinematicTiltSettle. Scales 2, 2, 1, 2 give Settle, Settle, null,
        // Opposite.
        Tilt3DPresetId? Tilt(double scale)
        {
            var zoomed = scale > 1.000001;
            if (zoomed && !previousZoomed)
            {
                side = zoomIndex++ % 2 == 0
                    ? Tilt3DPresetId.CinematicTiltSettle
                    : Tilt3DPresetId.CinematicTiltSettleOpposite;
            }

            previousZoomed = zoomed;
            return zoomed ? side : null;
        }

        var keyframes = suggestions.Select(item => new RecordingCameraKeyframe(
                Guid.NewGuid(),
                item.ActiveTime100Nanoseconds,
                item.TransitionDuration100Nanoseconds,
                Math.Clamp((double)(item.DesktopCenterX - bounds.Left) / bounds.Width, 0, 1),
                Math.Clamp((double)(item.DesktopCenterY - bounds.Top) / bounds.Height, 0, 1),
                item.Scale,
                item.Reason switch
                {
                    RecordingTimelineZoomReason.AutomaticPointer => RecordingCameraKeyframeOrigin.AutomaticPointer,
                    RecordingTimelineZoomReason.AutomaticClick => RecordingCameraKeyframeOrigin.AutomaticClick,
                    RecordingTimelineZoomReason.AutomaticCommand => RecordingCameraKeyframeOrigin.AutomaticCommand,
                    _ => RecordingCameraKeyframeOrigin.Manual
                },
                item.Easing switch
                {
                    RecordingTimelineEasing.Linear => RecordingCameraEasing.Linear,
                    RecordingTimelineEasing.EaseOutCubic => RecordingCameraEasing.EaseOutCubic,
                    _ => RecordingCameraEasing.EaseInOutCubic
                }) { MotionSemantics = RecordingCameraMotionSemantics.Cinematic, Tilt3DPreset = Tilt(item.Scale) })
            .ToArray();
        // Every keyframe gets a fresh Guid; Normalize then sorts them by time and disables the
        // track when there are no suggestions.
        return new RecordingCameraTrack(enabled, keyframes).Normalize(sourceDuration100Nanoseconds);
    }
}
