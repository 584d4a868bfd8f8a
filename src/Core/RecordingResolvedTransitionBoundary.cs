/*
 * A transition boundary resolved to its clips, source time and longest allowed duration.
 */
using System;

namespace GaldaVio.Core;

internal readonly record struct RecordingResolvedTransitionBoundary(
    RecordingTransitionBoundaryKind BoundaryKind,
    Guid? TargetClipId,
    Guid? OutgoingClipId,
    Guid? IncomingClipId,
    long SourceTimestamp100Nanoseconds,
    long MaximumDuration100Nanoseconds)
{
    /// <summary>
    /// Only a video clip exit places the transition before the boundary.
    /// </summary>
    public bool TransitionEndsAtBoundary =>
        BoundaryKind == RecordingTransitionBoundaryKind.VideoClipExit;
}
