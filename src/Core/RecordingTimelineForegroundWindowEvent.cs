namespace GaldaVio.Core;

/// <summary>
/// Logged when focus moves to another window. Bounds may be null, so a consumer must tolerate a
/// change with no position; App is carried as given.
/// </summary>
internal sealed record RecordingTimelineForegroundWindowEvent(
    long ActiveTime100Nanoseconds,
    RecordingTimelineBounds? Bounds,
    int App)
    : RecordingTimelineEvent(ActiveTime100Nanoseconds, 0)
{
    /// <summary>Bounds of the foreground window at the moment of the
    /// event. Null when no bounds are available.</summary>
    public RecordingTimelineBounds? Bounds { get; init; } = Bounds;

    /// <summary>Identifier of the application owning the foreground
    /// window.</summary>
    public int App { get; init; } = App;

    /// <summary>
    /// Kind lets a reader dispatch on event type without type tests.
    /// </summary>
    public override RecordingTimelineEventKind Kind
        => RecordingTimelineEventKind.ForegroundWindow;
}
