/*
 * Carries a transition Guid and a duration that is raised to at least one 100-nanosecond unit.
 */
namespace GaldaVio.Windows;

internal sealed class RecordingTimelineTransitionDurationChangedEventArgs(
    Guid transitionId,
    long duration100Nanoseconds
) : EventArgs
{

    public Guid TransitionId { get; } = transitionId;

    public long Duration100Nanoseconds { get; } = Math.Max(1L, duration100Nanoseconds);
}
