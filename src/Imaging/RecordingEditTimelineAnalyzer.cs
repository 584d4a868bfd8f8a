/*
 * Reads a recording's timeline spool in one pass, sorting each event kind into its own list. It
 * then maps the recorded times onto the media clock built from the first clock anchor, drops
 * events at or past the source duration and sorts the rest. The sorted clicks, cursor samples,
 * typing times, scrolls, foreground windows and discontinuities go to RecordingAutoZoomPlanner for
 * zoom suggestions, and all of them are returned in one RecordingEditTimelineAnalysis. A timeline
 * with no anchor still yields counts, bounds and presentation data, but no suggestions. A missing
 * file yields the empty analysis, and the listed I/O and data errors become a warning rather than
 * an exception.
 */
namespace GaldaVio.Imaging;

using System.IO;
using GaldaVio.Core;

internal static class RecordingEditTimelineAnalyzer
{
    /// <summary>
    /// Only compared and cited in the final warning here; the full sorted click array is still
    /// passed to the planner and stored in the result.
    /// </summary>
    internal const int MaximumClicksToPlan = 16_384;

    public static RecordingEditTimelineAnalysis Analyze(
        RecordingEditSourceInfo source,
        RecordingAutoZoomSensitivity sensitivity = RecordingAutoZoomSensitivity.Balanced)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A blank or nonexistent path is not an error: it returns the shared empty analysis before
        // anything is opened.
        if (string.IsNullOrWhiteSpace(source.TimelinePath) || !File.Exists(source.TimelinePath)) return RecordingEditTimelineAnalysis.Empty;
        try
        {
            // The using declaration disposes the spool on every path out of the try block,
            // including the early return and a caught exception.
            using var spool = RecordingTimelineSpool.OpenRead(source.TimelinePath);
            spool.BeginRead();
            // Starting capacities are capped by the spool's event count, so a large count does not
            // preallocate huge lists; the lists still grow as needed.
            var clicks = new List<RecordingTimelineMouseButtonEvent>(Math.Min(spool.EventCount, 1_024));
            var cursors = new List<RecordingTimelineCursorSample>(Math.Min(spool.EventCount, 4_096));
            var commandKeys = new List<RecordingTimelineKeystrokeEvent>(Math.Min(spool.EventCount, 1_024));
            var discontinuities = new List<long>(Math.Min(spool.EventCount, 64));
            var typingMediaTimes = new List<long>();
            var scrolls = new List<RecordingTimelineScrollEvent>();
            var foregroundWindows = new List<RecordingTimelineForegroundWindowEvent>();
            RecordingTimelineClockMap? clockMap = null;
            RecordingTimelineBakedPresentation? bakedPresentation = null;
            var presentationIntent = RecordingTimelinePresentationIntentFlags.None;
            int totalClicks = 0, commandKeyCount = 0;
            while (spool.TryReadNext(out var timelineEvent))
            {
                // Cases are tried in order and the first match wins, so a keystroke flagged as
                // typing activity goes only to the typing times, never to the command keys,
                // whatever its state. Mouse button releases and any event that matches no case are
                // skipped.
                switch (timelineEvent)
                {
                    // Only the first media-clock anchor builds the clock map; later anchors match
                    // no case.
                    case RecordingTimelineMediaClockAnchor anchor when clockMap is null:
                        clockMap = RecordingTimelineClockMap.From(anchor);
                        break;
                    case RecordingTimelineMouseButtonEvent { State: RecordingTimelineButtonState.Down } click:
                        // Counts raw presses, including ones later dropped for lying at or past
                        // the duration.
                        totalClicks++;
                        clicks.Add(click);
                        break;
                    case RecordingTimelineCursorSample cursor:
                        cursors.Add(cursor);
                        break;
                    case RecordingTimelineKeystrokeEvent key when key.IsTypingActivity:
                        typingMediaTimes.Add(key.ActiveTime100Nanoseconds);
                        break;
                    case RecordingTimelineKeystrokeEvent { State: RecordingTimelineKeyState.Down } key:
                        commandKeyCount++;
                        commandKeys.Add(key);
                        break;
                    case RecordingTimelineKeystrokeEvent { State: RecordingTimelineKeyState.Up } key:
                        commandKeys.Add(key);
                        break;
                    case RecordingTimelineScrollEvent scroll:
                        scrolls.Add(scroll);
                        break;
                    case RecordingTimelineForegroundWindowEvent window:
                        foregroundWindows.Add(window);
                        break;
                    // Every segment boundary except the one for recording start counts as a
                    // discontinuity, kept in timeline time until the clock map is known.
                    case RecordingTimelineSegmentBoundary { Reason: not RecordingTimelineSegmentReason.RecordingStart } boundary:
                        discontinuities.Add(boundary.ActiveTime100Nanoseconds);
                        break;
                    // The first master presentation state wins, whereas for presentation intent
                    // below the last one read wins.
                    case RecordingTimelineMasterPresentationState state when bakedPresentation is null:
                        bakedPresentation = state.BakedPresentation;
                        break;
                    case RecordingTimelinePresentationIntent intent:
                        presentationIntent = intent.Presentation;
                        break;
                }
            }

            string? warning = null;
            // Without a clock map the list is empty. Otherwise times are mapped, trimmed,
            // de-duplicated and sorted: boundaries that map to 50_000_000, 50_000_000 and
            // 120_000_000 with a 100_000_000 duration yield [50_000_000].
            long[] mediaDiscontinuities = clockMap is { } analysisClockMap
                ? [.. discontinuities.Select(analysisClockMap.ToMediaTime).Where(mediaTime => mediaTime < source.Duration100Nanoseconds).Distinct().Order()]
                : [];
            // With no anchor no event time can be converted, so the result carries no suggestions
            // or event lists, only counts, source bounds and presentation data.
            if (clockMap is not { } programClockMap)
                return new RecordingEditTimelineAnalysis([], totalClicks, commandKeyCount, spool.Descriptor.SourceBounds, "Interaction presentation is unavailable because the recording timeline has no media-clock anchor.")
                {
                    DiscontinuityMediaTimes100Nanoseconds = mediaDiscontinuities,
                    BakedPresentation = bakedPresentation,
                    PresentationIntent = presentationIntent
                };
            // Each record is copied with its time rewritten to media time, so all returned events
            // share one clock, and equal times are ordered by Sequence. Only times at or past the
            // duration are dropped, unlike the typing times, which must also be non-negative.
            var ordered = clicks
                .Select(mouse => mouse with { ActiveTime100Nanoseconds = programClockMap.ToMediaTime(mouse.ActiveTime100Nanoseconds) })
                .Where(mouse => mouse.ActiveTime100Nanoseconds < source.Duration100Nanoseconds)
                .OrderBy(mouse => mouse.ActiveTime100Nanoseconds).ThenBy(mouse => mouse.Sequence)
                .ToArray();
            // Cursor samples have no Sequence tiebreak; OrderBy is stable, so samples with equal
            // times stay in read order.
            var orderedCursors = cursors
                .Select(cursor => cursor with { ActiveTime100Nanoseconds = programClockMap.ToMediaTime(cursor.ActiveTime100Nanoseconds) })
                .Where(cursor => cursor.ActiveTime100Nanoseconds < source.Duration100Nanoseconds)
                .OrderBy(cursor => cursor.ActiveTime100Nanoseconds)
                .ToArray();
            var orderedCommandKeys = commandKeys
                .Select(key => key with { ActiveTime100Nanoseconds = programClockMap.ToMediaTime(key.ActiveTime100Nanoseconds) })
                .Where(key => key.ActiveTime100Nanoseconds < source.Duration100Nanoseconds)
                .OrderBy(key => key.ActiveTime100Nanoseconds).ThenBy(key => key.Sequence)
                .ToArray();
            var orderedTyping = typingMediaTimes
                .Select(programClockMap.ToMediaTime)
                .Where(time => time is >= 0 && time < source.Duration100Nanoseconds)
                .Order()
                .ToArray();
            var orderedScrolls = scrolls
                .Select(scroll => scroll with { ActiveTime100Nanoseconds = programClockMap.ToMediaTime(scroll.ActiveTime100Nanoseconds) })
                .Where(scroll => scroll.ActiveTime100Nanoseconds < source.Duration100Nanoseconds)
                .OrderBy(scroll => scroll.ActiveTime100Nanoseconds).ThenBy(scroll => scroll.Sequence)
                .ToArray();
            var orderedForegroundWindows = foregroundWindows
                .Select(window => window with { ActiveTime100Nanoseconds = programClockMap.ToMediaTime(window.ActiveTime100Nanoseconds) })
                .Where(window => window.ActiveTime100Nanoseconds < source.Duration100Nanoseconds)
                .OrderBy(window => window.ActiveTime100Nanoseconds).ThenBy(window => window.Sequence)
                .ToArray();
            IReadOnlyList<RecordingTimelineZoomKeyframe> suggestions = RecordingAutoZoomPlanner.GenerateInteractionSuggestions(
                spool.Descriptor,
                ordered,
                orderedCursors,
                source.Duration100Nanoseconds,
                mediaDiscontinuities,
                orderedTyping,
                sensitivity,
                orderedScrolls,
                orderedForegroundWindows);
            // The two warnings cannot both apply, since the second needs a non-zero number of
            // clicks.
            if (ordered.Length == 0 && orderedCursors.Length > 0)
                warning = "No click events were retained; automatic zooms use recorded pointer positions.";
            if (ordered.Length > MaximumClicksToPlan)
                warning = $"Automatic zoom planning used the first {MaximumClicksToPlan:N0} retained clicks; cursor and click presentation still use the complete semantic timeline.";
            return new RecordingEditTimelineAnalysis(suggestions, totalClicks, commandKeyCount, spool.Descriptor.SourceBounds, warning)
            {
                DiscontinuityMediaTimes100Nanoseconds = mediaDiscontinuities,
                CursorSamples = orderedCursors,
                MouseClickEvents = ordered,
                CommandKeyEvents = orderedCommandKeys,
                TypingActivityTimes = orderedTyping,
                ScrollEvents = orderedScrolls,
                ForegroundWindows = orderedForegroundWindows,
                BakedPresentation = bakedPresentation,
                PresentationIntent = presentationIntent
            };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or OverflowException)
        {
            // Only the listed exception types become this warning result, with zero counts and no
            // bounds; any other exception propagates.
            return new RecordingEditTimelineAnalysis([], 0, 0, null, "Recording edit metadata could not be loaded: " + error.Message);
        }
    }
}
