/*
 * Defines the payloads the recording timeline control sends with its events, plus two records that
 * describe its webcam and audio lanes. Each EventArgs class exposes get-only properties set once
 * in its constructor, with times in 100-nanosecond ticks and, for menus or popups, a screen point
 * or bounds. Two constructors normalize their input: cut timestamps are clamped to zero or later,
 * and intro durations to at least one tick. All other values are stored exactly as passed.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// A proposed zoom span given as a start and end pair of ticks; the zoom-suggestion event args
/// below carry only a start.
/// </summary>
internal readonly record struct RecordingTimelineZoomSuggestion(long Start100Nanoseconds, long End100Nanoseconds);

internal sealed class RecordingTimelineZoomSuggestionRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Only the start tick travels with the action; no end of the span is carried.
    /// </summary>
    public RecordingTimelineZoomSuggestionRequestedEventArgs(RecordingTimelineZoomSuggestionAction action, long start100Nanoseconds)
    {
        Action = action;
        Start100Nanoseconds = start100Nanoseconds;
    }

    public RecordingTimelineZoomSuggestionAction Action { get; }
    public long Start100Nanoseconds { get; }
}

internal sealed class RecordingTimelineGapCloseRequestedEventArgs : EventArgs
{
    public RecordingTimelineGapCloseRequestedEventArgs(long start100Nanoseconds, long end100Nanoseconds)
    {
        Start100Nanoseconds = start100Nanoseconds;
        End100Nanoseconds = end100Nanoseconds;
    }

    public long Start100Nanoseconds { get; }
    public long End100Nanoseconds { get; }
}

internal sealed class RecordingTimelineCutRequestedEventArgs : EventArgs
{
    public RecordingTimelineCutRequestedEventArgs(RecordingTimelineCutTargetKind targetKind, Guid targetId,
        long timestamp100Nanoseconds)
    {
        TargetKind = targetKind;
        TargetId = targetId;
        // Negative timestamps become 0, so a value of -2,000 ticks is reported as 0, and handlers
        // never receive a cut before the project start.
        Timestamp100Nanoseconds = Math.Max(0, timestamp100Nanoseconds);
    }

    public RecordingTimelineCutTargetKind TargetKind { get; }
    public Guid TargetId { get; }
    public long Timestamp100Nanoseconds { get; }
}

internal sealed class RecordingTimelineZoomCutToggleRequestedEventArgs : EventArgs
{
    public RecordingTimelineZoomCutToggleRequestedEventArgs(Guid primaryKeyframeId)
    {
        PrimaryKeyframeId = primaryKeyframeId;
    }

    public Guid PrimaryKeyframeId { get; }
}

internal sealed class RecordingTimelineZoomMenuRequestedEventArgs : EventArgs
{
    /// <summary>
    /// The keyframe id may be null, and the timestamp and point are stored without any range check.
    /// </summary>
    public RecordingTimelineZoomMenuRequestedEventArgs(long projectTimestamp100Nanoseconds, Guid? primaryKeyframeId, Point screenPoint)
    {
        ProjectTimestamp100Nanoseconds = projectTimestamp100Nanoseconds;
        PrimaryKeyframeId = primaryKeyframeId;
        ScreenPoint = screenPoint;
    }

    public long ProjectTimestamp100Nanoseconds { get; }
    public Guid? PrimaryKeyframeId { get; }
    public Point ScreenPoint { get; }
}

internal sealed class RecordingTimelineIntroDurationChangedEventArgs : EventArgs
{
    public RecordingTimelineIntroDurationChangedEventArgs(Guid introId, long duration100Nanoseconds)
    {
        IntroId = introId;
        // Floors the duration at one tick, so 0 or -5 becomes 1, and handlers never see a
        // zero-length or negative intro.
        Duration100Nanoseconds = Math.Max(1, duration100Nanoseconds);
    }

    public Guid IntroId { get; }
    public long Duration100Nanoseconds { get; }
}

internal sealed record RecordingTimelineWebcamLane(bool Visible,
    IReadOnlyList<RecordingWebcamHiddenRange> HiddenRanges)
{
    /// <summary>
    /// Not part of the positional constructor; it is set through an initializer and otherwise
    /// defaults to the shared empty array. Record equality compares this list and HiddenRanges by
    /// reference, so two lanes with identical contents in different list instances are unequal.
    /// </summary>
    public IReadOnlyList<(long Start100Nanoseconds, long End100Nanoseconds, int CanonicalSourceNumerator, bool IntegerDisplayScaling)> Stretches { get; init; } =
        Array.Empty<(long Start100Nanoseconds, long End100Nanoseconds, int CanonicalSourceNumerator, bool IntegerDisplayScaling)>();
}
internal sealed record RecordingTimelineAudioLane(RecordingAudioWaveform Waveform, RecordingAudioEditSettings Audio);

internal sealed class RecordingTimelineLaneMenuRequestedEventArgs : EventArgs
{
    /// <summary>
    /// The target ranges list is kept as passed, without copying, so later changes to that list
    /// show through.
    /// </summary>
    public RecordingTimelineLaneMenuRequestedEventArgs(RecordingTimelinePartLane lane,
        IReadOnlyList<(long Start100Nanoseconds, long End100Nanoseconds)> targetRanges, bool forSelection, Point screenPoint)
    {
        Lane = lane;
        TargetRanges = targetRanges;
        ForSelection = forSelection;
        ScreenPoint = screenPoint;
    }

    public RecordingTimelinePartLane Lane { get; }
    public IReadOnlyList<(long Start100Nanoseconds, long End100Nanoseconds)> TargetRanges { get; }
    public bool ForSelection { get; }
    public Point ScreenPoint { get; }
}

internal sealed class RecordingTimelineSubtitleCueEventArgs : EventArgs
{
    /// <summary>
    /// The end parameter is stored as an exclusive end. With the defaults, an event built from only
    /// a cue id reports the range 0 to 0 and the default point.
    /// </summary>
    public RecordingTimelineSubtitleCueEventArgs(Guid? cueId, long start100Nanoseconds = 0, long end100Nanoseconds = 0, Point screenPoint = default)
    {
        CueId = cueId;
        Start100Nanoseconds = start100Nanoseconds;
        End100NanosecondsExclusive = end100Nanoseconds;
        ScreenPoint = screenPoint;
    }

    public Guid? CueId { get; }
    public long Start100Nanoseconds { get; }
    public long End100NanosecondsExclusive { get; }
    public Point ScreenPoint { get; }
}

internal sealed class RecordingTimelineTitleCardPlacementRequestedEventArgs : EventArgs
{
    public RecordingTimelineTitleCardPlacementRequestedEventArgs(Guid introId, bool isOutro)
    {
        IntroId = introId;
        IsOutro = isOutro;
    }

    public Guid IntroId { get; }
    public bool IsOutro { get; }
}

internal sealed class RecordingTimelineTrackActionRequestedEventArgs : EventArgs
{
    public RecordingTimelineTrackActionRequestedEventArgs(RecordingTimelineTrackAction action, Rectangle screenBounds)
    {
        Action = action;
        ScreenBounds = screenBounds;
    }

    public RecordingTimelineTrackAction Action { get; }
    public Rectangle ScreenBounds { get; }
}

internal sealed class RecordingTimelineTransitionCutMenuEventArgs : EventArgs
{
    /// <summary>
    /// Boundary, point and quick-add flag are stored unchanged, and nothing ties the point to the
    /// boundary's position.
    /// </summary>
    public RecordingTimelineTransitionCutMenuEventArgs(RecordingResolvedTransitionBoundary boundary, Point screenPoint, bool quickAdd)
    {
        Boundary = boundary;
        ScreenPoint = screenPoint;
        QuickAdd = quickAdd;
    }

    public RecordingResolvedTransitionBoundary Boundary { get; }
    public Point ScreenPoint { get; }
    public bool QuickAdd { get; }
}
