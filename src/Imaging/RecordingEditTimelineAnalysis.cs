/*
 * Holds the outcome of analysing a recording timeline as an immutable record: smart zoom
 * suggestions, event counts, optional source bounds and a warning, plus event lists set through
 * init properties. Every list property starts as an empty array rather than null.
 */
using System;
using System.Collections.Generic;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Imaging;

/// <summary>
/// The two counts are separate positional values, and nothing here ties them to the lengths of
/// MouseClickEvents or CommandKeyEvents.
/// </summary>
internal sealed record RecordingEditTimelineAnalysis(
    IReadOnlyList<RecordingTimelineZoomKeyframe> SmartZoomSuggestions,
    int MouseClickEventCount,
    int CommandKeyEventCount,
    RecordingTimelineBounds? SourceBounds = null,
    string? Warning = null)
{
    /// <summary>
    /// One shared instance. A `with` expression on it yields a new copy and leaves Empty unchanged.
    /// </summary>
    public static RecordingEditTimelineAnalysis Empty { get; } = new(
        Array.Empty<RecordingTimelineZoomKeyframe>(),
        MouseClickEventCount: 0,
        CommandKeyEventCount: 0);

    public IReadOnlyList<long> DiscontinuityMediaTimes100Nanoseconds { get; init; } = Array.Empty<long>();

    public IReadOnlyList<RecordingTimelineCursorSample> CursorSamples { get; init; } =
        Array.Empty<RecordingTimelineCursorSample>();

    public IReadOnlyList<RecordingTimelineMouseButtonEvent> MouseClickEvents { get; init; } =
        Array.Empty<RecordingTimelineMouseButtonEvent>();

    public IReadOnlyList<RecordingTimelineKeystrokeEvent> CommandKeyEvents { get; init; } =
        Array.Empty<RecordingTimelineKeystrokeEvent>();

    public IReadOnlyList<long> TypingActivityTimes { get; init; } = Array.Empty<long>();

    public IReadOnlyList<RecordingTimelineScrollEvent> ScrollEvents { get; init; } =
        Array.Empty<RecordingTimelineScrollEvent>();

    public IReadOnlyList<RecordingTimelineForegroundWindowEvent> ForegroundWindows { get; init; } =
        Array.Empty<RecordingTimelineForegroundWindowEvent>();

    public RecordingTimelineBakedPresentation? BakedPresentation { get; init; }

    /// <summary>
    /// When not set, this holds the enum's zero value.
    /// </summary>
    public RecordingTimelinePresentationIntentFlags PresentationIntent { get; init; }
}
