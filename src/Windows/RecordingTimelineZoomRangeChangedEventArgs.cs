/*
 * Reports a changed zoom range keyed by its primary keyframe Guid and the edge that moved,
 * clamping start and end as the timed-range event does.
 */
using System;

namespace GaldaVio.Windows;

internal sealed class RecordingTimelineZoomRangeChangedEventArgs(
    Guid primaryKeyframeId,
    RecordingTimelineRangeEdge edge,
    long start100Nanoseconds,
    long end100Nanoseconds
) : EventArgs
{

    public Guid PrimaryKeyframeId { get; } = primaryKeyframeId;

    public RecordingTimelineRangeEdge Edge { get; } = edge;

    public long Start100Nanoseconds { get; } = Math.Max(0L, start100Nanoseconds);

    /// <summary>
    /// Start 10 with end 4 yields end 11, so a reversed range becomes one unit long.
    /// </summary>
    public long End100Nanoseconds { get; } = Math.Max(Math.Max(0L, start100Nanoseconds) + 1L, end100Nanoseconds);
}
