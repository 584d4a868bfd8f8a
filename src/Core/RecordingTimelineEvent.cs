/*
 * Defines the timeline event records, each fixing its Kind and passing a start time and a duration
 * to the RecordingTimelineEvent base; segment boundaries, master presentation states and
 * presentation intents pass zero duration. RecordingTimelineClockMap converts between active time
 * and media time by shifting by the difference between its two anchors. The file also declares an
 * IOException subtype that carries only a message.
 */
namespace GaldaVio.Core;

/// <summary>
/// The transition duration is what this record passes to the base as its event duration.
/// </summary>
internal sealed record RecordingTimelineZoomKeyframe(
    long ActiveTime100Nanoseconds,
    long TransitionDuration100Nanoseconds,
    int DesktopCenterX,
    int DesktopCenterY,
    double Scale,
    RecordingTimelineZoomReason Reason,
    RecordingTimelineEasing Easing) : RecordingTimelineEvent(ActiveTime100Nanoseconds, TransitionDuration100Nanoseconds)
{
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.ZoomKeyframe;
}

internal sealed record RecordingTimelineCaptionCue(
    long ActiveTime100Nanoseconds,
    long CueDuration100Nanoseconds,
    string Text,
    double Confidence) : RecordingTimelineEvent(ActiveTime100Nanoseconds, CueDuration100Nanoseconds)
{
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.CaptionCue;
}

internal sealed record RecordingTimelineSegmentBoundary(
    long ActiveTime100Nanoseconds,
    int SegmentIndex,
    RecordingTimelineSegmentReason Reason) : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.SegmentBoundary;
}

internal sealed record RecordingTimelineMasterPresentationState(
    long ActiveTime100Nanoseconds,
    RecordingTimelineBakedPresentation BakedPresentation) : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.MasterPresentationState;
}

internal sealed record RecordingTimelinePresentationIntent(
    long ActiveTime100Nanoseconds,
    RecordingTimelinePresentationIntentFlags Presentation) : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.PresentationIntent;
}

internal readonly record struct RecordingTimelineClockMap(long ActiveAnchor100Nanoseconds, long MediaAnchor100Nanoseconds)
{
    public static RecordingTimelineClockMap From(RecordingTimelineMediaClockAnchor anchor)
    {
        // A null anchor throws ArgumentNullException instead of producing a map.
        ArgumentNullException.ThrowIfNull(anchor);
        return new(anchor.ActiveTime100Nanoseconds, anchor.MediaTime100Nanoseconds);
    }

    public long ToMediaTime(long activeTime100Nanoseconds)
    {
        // For example, with an active anchor of 1000 and a media anchor of 400, active time 1500
        // maps to 1500 - 1000 + 400 = 900. Overflow throws OverflowException instead of wrapping.
        var mediaTime = checked(activeTime100Nanoseconds - ActiveAnchor100Nanoseconds + MediaAnchor100Nanoseconds);
        // Times before the anchor clamp to 0, so active 200 gives -200, then 0. The two
        // conversions are therefore not exact inverses near zero.
        return Math.Max(0, mediaTime);
    }

    public long ToActiveTime(long mediaTime100Nanoseconds)
    {
        var activeTime = checked(mediaTime100Nanoseconds - MediaAnchor100Nanoseconds + ActiveAnchor100Nanoseconds);
        // The same clamp applies here: any media time that maps before active zero returns 0.
        return Math.Max(0, activeTime);
    }
}

internal sealed class RecordingTimelineSpoolLimitException : System.IO.IOException
{
    public RecordingTimelineSpoolLimitException(string message) : base(message)
    {
    }
}
