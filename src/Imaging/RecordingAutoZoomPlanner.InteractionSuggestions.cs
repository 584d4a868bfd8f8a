/*
 * Produces automatic zoom keyframes from recorded clicks, cursor samples, typing times, scrolls
 * and foreground-window events. GenerateInteractionSuggestions cleans and sorts these and converts
 * each kind into time-stamped focus inputs. It sorts the combined list, hands it to PlanMoments
 * and then to AddCursorFollow. BuildPointerRestInputs finds places where the visible cursor stayed
 * still after travelling.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class RecordingAutoZoomPlanner
{
    public static IReadOnlyList<RecordingTimelineZoomKeyframe> GenerateInteractionSuggestions(
        RecordingTimelineDescriptor descriptor,
        IReadOnlyList<RecordingTimelineMouseButtonEvent> clicks,
        IReadOnlyList<RecordingTimelineCursorSample> cursorSamples,
        long duration,
        IReadOnlyList<long>? discontinuities = null,
        IReadOnlyList<long>? typingTimes = null,
        RecordingAutoZoomSensitivity sensitivity = RecordingAutoZoomSensitivity.Balanced,
        IReadOnlyList<RecordingTimelineScrollEvent>? scrolls = null,
        IReadOnlyList<RecordingTimelineForegroundWindowEvent>? windows = null)
    {
        // Only descriptor, clicks and cursorSamples are required; every optional list may be null.
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(clicks);
        ArgumentNullException.ThrowIfNull(cursorSamples);
        RecordingTimelineBounds bounds = descriptor.Normalize().SourceBounds;
        // A duration below one tick is raised to one, so range filters and the last segment end
        // stay valid.
        duration = Math.Max(1, duration);
        // An undefined sensitivity value falls back to Balanced.
        RecordingAutoZoomProfile profile = RecordingAutoZoomProfile.For(Enum.IsDefined(sensitivity) ? sensitivity : RecordingAutoZoomSensitivity.Balanced);
        // Boundaries strictly inside (0, duration), deduplicated and ascending, as BinarySearch
        // and the segment walk need.
        long[] boundaries = (discontinuities ?? [])
            .Where(boundary => boundary > 0 && boundary < duration).Distinct().Order().ToArray();
        RecordingTimelineCursorSample[] ordered = [.. cursorSamples.OrderBy(sample => sample.ActiveTime100Nanoseconds)];
        // Only presses inside the duration and the bounds are kept. They are sorted by time and
        // Sequence before the 16,384 cap applies, so the earliest presses survive.
        RecordingTimelineMouseButtonEvent[] pressed = [.. clicks
            .Where(click => click.State == RecordingTimelineButtonState.Down
                && click.ActiveTime100Nanoseconds >= 0 && click.ActiveTime100Nanoseconds < duration
                && Contains(bounds, click.DesktopX, click.DesktopY))
            .OrderBy(click => click.ActiveTime100Nanoseconds).ThenBy(click => click.Sequence)
            .Take(MaximumClicksToPlan)];
        List<FocusInput> inputs = [];
        long previous = long.MinValue;
        foreach (RecordingTimelineMouseButtonEvent click in pressed)
        {
            // A press less than 0.14 s after the previous press is dropped, and it still becomes
            // the new reference. Presses at 0, 0.1, 0.2 and 0.3 s therefore leave only the one at
            // 0.
            if (previous != long.MinValue && click.ActiveTime100Nanoseconds - previous < MinimumClickSeparation100Nanoseconds)
            {
                previous = click.ActiveTime100Nanoseconds;
                continue;
            }

            inputs.Add(new FocusInput(click.ActiveTime100Nanoseconds, click.DesktopX, click.DesktopY, FocusKind.Click));
            previous = click.ActiveTime100Nanoseconds;
        }

        // An application that takes the foreground without input - joining
        // a call, restoring a window - is where attention goes. A switch
        // landing across a recording boundary is the restore that seams,
        // never the arrival of a window.
        List<WindowSwitch> switches = ResolveWindowSwitches(bounds, windows, pressed, boundaries, duration);
        List<(long Start, long End)> bursts = [];
        inputs.AddRange(BuildTypingFocusInputs(bounds, pressed, ordered, typingTimes, boundaries, bursts, switches));
        List<long> scrollTimes = [];
        // Scroll inputs are built before pointer rests because the rests read scrollTimes, but
        // they are added afterwards.
        List<FocusInput> scrollInputs = BuildScrollInputs(bounds, scrolls, boundaries, scrollTimes);
        // inputs holds only click and typing inputs here, so pointer rests are added when there
        // were none or when the profile allows rests alongside clicks.
        if (inputs.Count == 0 || profile.PointerRestsWithClicks) inputs.AddRange(BuildPointerRestInputs(
            bounds, ordered, boundaries, duration, profile.PointerRest, scrollTimes));
        inputs.AddRange(scrollInputs);
        inputs.AddRange(BuildWindowInputs(bounds, switches));
        if (inputs.Count == 0) return [];
        inputs.Sort((left, right) => left.Time.CompareTo(right.Time));
        // Filled by PlanMoments with the start times of shots that framed an area; AddCursorFollow
        // reads it.
        HashSet<long> showsArea = [];
        List<RecordingTimelineZoomKeyframe> generated = PlanMoments(bounds, inputs, boundaries, duration, profile, SceneCuts(switches), showsArea);
        return AddCursorFollow(bounds, generated, ordered, boundaries, duration, profile, bursts, showsArea);
    }

    /// <summary>
    /// Walks the sorted samples keeping anchor, the first sample of the current still spell, and
    /// origin, the last reported rest or the first visible sample. A spell closes when the pointer
    /// moves out of PointerRestRadius of the anchor, disappears or crosses a boundary. It is
    /// reported if it lasted restTicks, sits at least 0.08 from origin and has no scroll within
    /// restTicks of its start.
    /// </summary>
    private static List<FocusInput> BuildPointerRestInputs(RecordingTimelineBounds bounds, IReadOnlyList<RecordingTimelineCursorSample> samples,
        long[] boundaries, long duration, long restTicks, List<long> scrollTimes)
    {
        List<FocusInput> result = [];
        RecordingTimelineCursorSample? anchor = null;
        (int X, int Y)? origin = null;

        void CloseRest(long restEnd)
        {
            if (anchor is not { } value || origin is not var (originX, originY)) return;
            if (restEnd - value.ActiveTime100Nanoseconds >= restTicks
                && Distance(bounds, originX, originY, value.DesktopX, value.DesktopY) >= PointerRestMinimumTravel
                && !HasTimeWithin(scrollTimes, value.ActiveTime100Nanoseconds, value.ActiveTime100Nanoseconds + restTicks))
            {
                // Clicking and scrolling have their own areas; a pointer
                // that merely settles beside one must not shadow it.
                result.Add(new FocusInput(value.ActiveTime100Nanoseconds, value.DesktopX, value.DesktopY, FocusKind.PointerRest));
                // The reported rest becomes the new origin, so the next rest must travel away from
                // it.
                origin = (value.DesktopX, value.DesktopY);
            }
        }

        origin = null;

        int boundary = 0;
        long nextBoundary = boundaries.Length > 0 ? boundaries[0] : duration;
        foreach (RecordingTimelineCursorSample sample in samples)
        {
            // A boundary closes the spell at the boundary itself and forgets both anchor and
            // origin, so the new section starts fresh.
            if (sample.ActiveTime100Nanoseconds >= nextBoundary)
            {
                CloseRest(nextBoundary);
                anchor = null;
                origin = null;
                while (boundary < boundaries.Length && boundaries[boundary] <= sample.ActiveTime100Nanoseconds) boundary++;
                // Skips every boundary at or before this sample, in case several are passed at
                // once.
                nextBoundary = boundary < boundaries.Length ? boundaries[boundary] : duration;
            }

            if (!sample.IsVisible || !Contains(bounds, sample.DesktopX, sample.DesktopY))
            {
                // The cursor is gone (off-screen or hidden): a rest keeps
                // its own departure point when it is found again.
                CloseRest(sample.ActiveTime100Nanoseconds);
                anchor = null;
                continue;
            }

            // origin is set by the first visible sample after a reset.
            origin ??= (sample.DesktopX, sample.DesktopY);
            // Distance is measured from the spell's first sample, not the previous one, so a slow
            // drift still ends the spell.
            if (anchor is { } rested && Distance(bounds, rested.DesktopX, rested.DesktopY, sample.DesktopX, sample.DesktopY) <= PointerRestRadius)
                continue;
            CloseRest(sample.ActiveTime100Nanoseconds);
            anchor = sample;
            if (result.Count >= 1024) return result;
        }

        // The last spell is closed at the boundary after the final sample, or at duration.
        CloseRest(nextBoundary);
        return result;
    }

    /// <summary>
    /// Binary search for the first time at or after from, which must also be at or before to.
    /// Example: times [5, 12] with from 6 and to 10 land on 12, so the result is false.
    /// </summary>
    private static bool HasTimeWithin(List<long> sortedTimes, long from, long to)
    {
        int index = sortedTimes.BinarySearch(from);
        if (index < 0) index = ~index;
        return index < sortedTimes.Count && sortedTimes[index] <= to;
    }

    /// <summary>
    /// Each axis is measured as a fraction of the screen. On 1920x1080, 57.6 px sideways gives
    /// 0.03, exactly PointerRestRadius.
    /// </summary>
    private static double Distance(RecordingTimelineBounds bounds, int x1, int y1, int x2, int y2)
    {
        double dx = (x2 - x1) / (double)bounds.Width, dy = (y2 - y1) / (double)bounds.Height;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
