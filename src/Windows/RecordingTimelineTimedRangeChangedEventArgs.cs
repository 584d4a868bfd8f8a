/*
 * Reports a new range for a timed item, named by target kind and Guid, together with the edge that
 * changed. The constructor clamps start to zero or more and pushes end past start.
 */
namespace GaldaVio.Windows;

internal sealed class RecordingTimelineTimedRangeChangedEventArgs(
    RecordingTimelineCutTargetKind targetKind,
    Guid targetId,
    RecordingTimelineRangeEdge edge,
    long start100Nanoseconds,
    long end100Nanoseconds
) : EventArgs
{

    public RecordingTimelineCutTargetKind TargetKind { get; } = targetKind;

    public Guid TargetId { get; } = targetId;

    public RecordingTimelineRangeEdge Edge { get; } = edge;

    public long Start100Nanoseconds { get; } = Math.Max(0L, start100Nanoseconds);

    /// <summary>
    /// End is compared with the clamped start plus one: start -5 with end 0 gives start 0 and end
    /// 1.
    /// </summary>
    public long End100Nanoseconds { get; } = Math.Max(Math.Max(0L, start100Nanoseconds) + 1L, end100Nanoseconds);
}
