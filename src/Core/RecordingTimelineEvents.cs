/*
 * Defines the data for a recording timeline: a source rectangle, a descriptor that checks it
 * against a fixed 100 ns time base, and a family of timestamped events. Each event stores its
 * active time and duration in 100 ns ticks and exposes both as TimeSpan. The concrete events here
 * (clock anchor, cursor sample, mouse button) all have zero duration.
 */
using GaldaVio.Core;

namespace GaldaVio.Core;

internal readonly record struct RecordingTimelineBounds(
    int Left,
    int Top,
    int Right,
    int Bottom)
{
    /// <summary>
    /// Checked arithmetic throws OverflowException instead of wrapping, e.g. Right = int.MaxValue
    /// and Left = -1, so IsValid throws there rather than returning false.
    /// </summary>
    public int Width => checked(Right - Left);

    public int Height => checked(Bottom - Top);

    /// <summary>
    /// Empty or inverted rectangles fail, e.g. Left 10 and Right 10 gives Width 0.
    /// </summary>
    public bool IsValid => Width > 0 && Height > 0;
}

internal sealed record RecordingTimelineDescriptor(
    RecordingTimelineBounds SourceBounds,
    int TimeUnitsPerSecond = 10_000_000)
{
    /// <summary>
    /// Only validates, returning this same instance unchanged or throwing.
    /// </summary>
    public RecordingTimelineDescriptor Normalize()
    {
        if (!SourceBounds.IsValid) {
            throw new ArgumentOutOfRangeException(nameof(SourceBounds), "Recording timeline source bounds must have positive physical dimensions.");
        }

        if (TimeUnitsPerSecond != 10_000_000) {
            throw new ArgumentOutOfRangeException(nameof(TimeUnitsPerSecond), "Recording timeline timestamps use 100 ns units.");
        }

        return this;
    }
}

internal abstract record RecordingTimelineEvent(
    long ActiveTime100Nanoseconds,
    long Duration100Nanoseconds)
{
    public abstract RecordingTimelineEventKind Kind { get; }

    public long Sequence { get; internal init; } = -1L;

    /// <summary>
    /// TimeSpan ticks are also 100 ns, so 15_000_000 maps to 1.5 seconds with no scaling.
    /// </summary>
    public TimeSpan ActiveElapsed => TimeSpan.FromTicks(ActiveTime100Nanoseconds);

    public TimeSpan Duration => TimeSpan.FromTicks(Duration100Nanoseconds);
}

internal sealed record RecordingTimelineMediaClockAnchor(
    long ActiveTime100Nanoseconds,
    long MediaTime100Nanoseconds)
    : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.MediaClockAnchor;
}

internal sealed record RecordingTimelineCursorSample(
    long ActiveTime100Nanoseconds,
    int DesktopX,
    int DesktopY,
    RecordingTimelineCursorShape Shape,
    bool IsVisible)
    : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.CursorSample;
}

internal sealed record RecordingTimelineMouseButtonEvent(
    long ActiveTime100Nanoseconds,
    int DesktopX,
    int DesktopY,
    RecordingOverlayMouseButton Button,
    RecordingTimelineButtonState State)
    : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.MouseButton;
}
