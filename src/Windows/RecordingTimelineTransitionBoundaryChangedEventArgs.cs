/*
 * Carries a transition's Guid and the resolved boundary given as its target, both stored
 * unchanged.
 */
using System;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed class RecordingTimelineTransitionBoundaryChangedEventArgs(
    Guid transitionId,
    RecordingResolvedTransitionBoundary target
) : EventArgs
{

    public Guid TransitionId { get; } = transitionId;

    public RecordingResolvedTransitionBoundary Target { get; } = target;
}
