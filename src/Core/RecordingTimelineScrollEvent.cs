namespace GaldaVio.Core;

/// <summary>
/// One wheel notch (or finer device step) on the timeline, with the cursor position in desktop
/// pixels. Delta keeps its sign and raw units, so a consumer counting notches must divide by 120
/// itself; a fine-resolution device can report less than one notch.
/// </summary>
internal sealed record RecordingTimelineScrollEvent(
    long ActiveTime100Nanoseconds,
    int DesktopX,
    int DesktopY,
    int Delta,
    bool Horizontal,
    RecordingTimelineBounds? Pane)
    : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    /// <summary>Cursor X in desktop pixels at the moment of the wheel notch.</summary>
    public int DesktopX { get; init; } = DesktopX;

    /// <summary>Cursor Y in desktop pixels at the moment of the wheel notch.</summary>
    public int DesktopY { get; init; } = DesktopY;

    /// <summary>Wheel delta as Windows reports it. The conventional unit
    /// is <c>WHEEL_DELTA</c> (120) per notch on modern hardware; some
    /// devices use finer units.</summary>
    public int Delta { get; init; } = Delta;

    /// <summary>True for a horizontal scroll, false for a classic
    /// vertical scroll.</summary>
    public bool Horizontal { get; init; } = Horizontal;

    /// <summary>Optional bounds of the scrolled pane at the moment
    /// of the event. Null when there is nothing to report.</summary>
    public RecordingTimelineBounds? Pane { get; init; } = Pane;

    /// <summary>
    /// Kind lets a reader dispatch on event type without type tests.
    /// </summary>
    public override RecordingTimelineEventKind Kind => RecordingTimelineEventKind.Scroll;
}
