/*
 * Carries a seek target time, clamped so it is never negative.
 */
namespace GaldaVio.Windows;

internal sealed class RecordingTimelineSeekRequestedEventArgs(long timestamp100Nanoseconds) : EventArgs
{

    public long Timestamp100Nanoseconds { get; } = Math.Max(0L, timestamp100Nanoseconds);
}
