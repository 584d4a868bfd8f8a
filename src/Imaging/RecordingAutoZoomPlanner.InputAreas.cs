/*
 * Turns scroll events and foreground-window changes into focus inputs and window visits for the
 * planner. ResolveWindowSwitches sorts the window events and drops brief or repeated ones. It
 * clips each window to the source bounds with VisiblePart and moves a switch back to a nearby
 * click inside the window. Its list then feeds BuildWindowInputs, SceneCuts, FocusAt and
 * FocusMovedAfter. BuildScrollInputs sorts the scroll events and splits them into bursts at time
 * gaps, pane changes and recording boundaries, and AddScrollBurst turns each burst into framed
 * pane samples or pointer bridge samples taken at a fixed step.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

// Window and scroll inputs: the application visits and scrolled panes the
// planner fits to, through the same grouping as clicks and typing.
internal static partial class RecordingAutoZoomPlanner
{
    /// <summary>
    /// Durations here are in 100-nanosecond ticks, so 10,000,000 is one second. This one is the
    /// least time a window visit keeps the camera after its last move before the visit's exit may
    /// reset it.
    /// </summary>
    private const long WindowSettle100Nanoseconds = 5_000_000L;
    /// <summary>
    /// A visit shorter than one second (Until minus Time) is never framed.
    /// </summary>
    private const long WindowFramingMinimum100Nanoseconds = 10_000_000L;
    /// <summary>
    /// A click at most 0.4 s before a raise, and inside the raised window, counts as its cause.
    /// </summary>
    private const long ActivatingClick100Nanoseconds = 4_000_000L;
    private const double WindowZoomScale = 1.3;
    /// <summary>
    /// At least half of the window (or of the screen, if the window is larger) must be visible for
    /// VisiblePart to keep it.
    /// </summary>
    private const double MinimumVisibleShare = 0.5;
    /// <summary>
    /// Window events held less than 0.5 s are skipped, except the very first kept switch.
    /// </summary>
    private const long SceneCutMinimumHold100Nanoseconds = 5_000_000;
    /// <summary>
    /// Scroll events more than 0.8 s apart belong to separate bursts.
    /// </summary>
    private const long ScrollBurstGap100Nanoseconds = 8_000_000L;
    /// <summary>
    /// A burst without a framed pane that spans more than 2.5 s yields no inputs at all.
    /// </summary>
    private const long ScrollBridgeMaximum100Nanoseconds = 25_000_000L;
    private const double ScrollPaneScale = 1.3;
    private const int MinimumPaneSide = 48;

    /// <summary>
    /// Builds the scroll inputs and fills scrollTimes with every kept scroll time, in ascending
    /// order, for the pointer-rest search. Events with negative time or outside the bounds are
    /// dropped, and ties in time are ordered by Sequence.
    /// </summary>
    private static List<FocusInput> BuildScrollInputs(RecordingTimelineBounds bounds,
        IReadOnlyList<RecordingTimelineScrollEvent>? scrolls, long[] boundaries, List<long> scrollTimes)
    {
        List<FocusInput> result = [];
        if (scrolls is null || scrolls.Count == 0) return result;
        RecordingTimelineScrollEvent[] times = scrolls
            .Where(scroll => scroll.ActiveTime100Nanoseconds >= 0 && Contains(bounds, scroll.DesktopX, scroll.DesktopY))
            .OrderBy(scroll => scroll.ActiveTime100Nanoseconds)
            .ThenBy(scroll => scroll.Sequence)
            .ToArray();
        // scrollTimes also holds events whose bursts are later dropped or skipped by the cap, so
        // pointer rests are still suppressed near them.
        scrollTimes.AddRange(times.Select(scroll => scroll.ActiveTime100Nanoseconds));
        int burstStart = 0;
        // The index runs one past the end so the last burst is closed by the index >= Length case;
        // with no events the loop never runs.
        for (int index = 1; index <= times.Length; index++)
        {
            // Pane is compared with the burst's first event, not the previous one. Example: times
            // 0, 0.5 s and 1.5 s in one pane give bursts [0, 0.5 s] and [1.5 s], because the gap
            // of 1.0 s exceeds 0.8 s.
            bool ends = index >= times.Length || times[index].ActiveTime100Nanoseconds - times[index - 1].ActiveTime100Nanoseconds > ScrollBurstGap100Nanoseconds
                || times[index].Pane != times[burstStart].Pane || CrossesBoundary(boundaries, times[index - 1].ActiveTime100Nanoseconds, times[index].ActiveTime100Nanoseconds);
            if (!ends) continue;
            AddScrollBurst(bounds, times.AsSpan(burstStart, index - burstStart), result);
            // The cap is checked only after a whole burst is added, so the list can pass 1024 by
            // one burst's samples.
            if (result.Count >= 1024) break;
            burstStart = index;
        }

        return result;
    }

    private static void AddScrollBurst(RecordingTimelineBounds bounds, ReadOnlySpan<RecordingTimelineScrollEvent> burst, List<FocusInput> result)
    {
        long first = burst[0].ActiveTime100Nanoseconds;
        long last = burst[^1].ActiveTime100Nanoseconds;
        // Only the first event's pane is read; the split on pane changes makes it the pane of the
        // whole burst.
        RecordingTimelineBounds? area = burst[0].Pane is { } pane ? VisiblePart(bounds, pane) : null;
        // A pane too small to be worth framing falls back to bridge inputs
        // at the pointer; a long burst without a framed pane is dropped.
        if (area is { } part && (part.Width < MinimumPaneSide || part.Height < MinimumPaneSide || FitScale(bounds, part) < ScrollPaneScale)) area = null;
        if (area is null && last - first > ScrollBridgeMaximum100Nanoseconds) return;
        // Emits one input every TypingHoldStep (0.7 s) from the first to the last event, always
        // landing exactly on the last. Example: first 0, last 1.6 s gives 0, 0.7 s, 1.4 s and 1.6
        // s.
        long time = first;
        // Before each sample, index moves to the latest event at or before that time, so bridge
        // samples track the pointer.
        for (int index = 0; ;)
        {
            while (index + 1 < burst.Length && burst[index + 1].ActiveTime100Nanoseconds <= time) index++;
            // Framed samples sit at the pane centre and may open a moment only for bursts of two
            // or more events, and only the first one counts as an action. Bridge samples never
            // open a moment or count, and GroupMoments uses them only to stretch a moment's
            // LastTime.
            result.Add(area is { } framed
                ? new FocusInput(time, (framed.Left + framed.Right) / 2, (framed.Top + framed.Bottom) / 2, FocusKind.Scroll)
                    { Area = framed, CanStart = burst.Length >= 2, CountsAsAction = time == first }
                : new FocusInput(time, burst[index].DesktopX, burst[index].DesktopY, FocusKind.Scroll)
                    { CanStart = false, CountsAsAction = false, Bridge = true });
            if (time == last) break;
            time = Math.Min(last, time + TypingHoldStep100Nanoseconds);
        }
    }

    /// <summary>
    /// Skips initial switches, switches without a visible area, visits shorter than one second and
    /// windows that cannot be zoomed to at least 1.3. Each remaining visit becomes one Window input
    /// at the window centre.
    /// </summary>
    private static IReadOnlyList<FocusInput> BuildWindowInputs(RecordingTimelineBounds bounds, IReadOnlyList<WindowSwitch> switches)
    {
        List<FocusInput> result = [];
        foreach (WindowSwitch focus in switches)
        {
            if (focus.Initial || focus.Area is not { } area || focus.Until - focus.Time < WindowFramingMinimum100Nanoseconds
                || FitScale(bounds, area) < WindowZoomScale) continue;
            // A fresh visit must outlast the raise itself, the move of the
            // window into place and the eyes arriving - the same settling
            // time every other move is budgeted against.
            result.Add(new FocusInput(focus.Time + LeadIn100Nanoseconds, (area.Left + area.Right) / 2, (area.Top + area.Bottom) / 2, FocusKind.Window)
            {
                Area = area
            });
            if (result.Count >= 1024) break;
        }
        return result;
    }

    /// <summary>
    /// Returns the last switch whose Time is at or before the given time, or null if all are later.
    /// It relies on switches being in time order, which ResolveWindowSwitches produces.
    /// </summary>
    private static WindowSwitch? FocusAt(IReadOnlyList<WindowSwitch> switches, long time)
    {
        WindowSwitch? focus = null;
        foreach (WindowSwitch value in switches)
        {
            if (value.Time > time) break;
            focus = value;
        }

        return focus;
    }

    // The focussed area names the point only once the application it
    // raised has taken the foreground; a click into an area that was
    // already focused is judged against that instead.
    private static bool FocusMovedAfter(IReadOnlyList<WindowSwitch> switches, WindowSwitch focus, RecordingTimelineMouseButtonEvent click)
    {
        // A switch at or before the click cannot have moved focus after it.
        if (focus.Time <= click.ActiveTime100Nanoseconds) return false;
        WindowSwitch? earlier = FocusAt(switches, click.ActiveTime100Nanoseconds);
        // Otherwise focus counts as moved unless the switch in force at the click is the same App
        // and the click lies inside the later switch's area.
        return earlier is null || earlier.App != focus.App || focus.Area is not { } area || !Contains(area, click.DesktopX, click.DesktopY);
    }

    private static double FitScale(RecordingTimelineBounds bounds, RecordingTimelineBounds area) =>
        Shot.FitScale(bounds, area.Left, area.Top, area.Right, area.Bottom);

    /// <summary>
    /// Resolves raw foreground events into visits. Each one carries its start, its end (the next
    /// kept visit's start, or duration), its clipped area, its App and whether it is initial.
    /// </summary>
    private static List<WindowSwitch> ResolveWindowSwitches(RecordingTimelineBounds bounds,
        IReadOnlyList<RecordingTimelineForegroundWindowEvent>? windows, IReadOnlyList<RecordingTimelineMouseButtonEvent> clicks,
        long[] boundaries, long duration)
    {
        List<WindowSwitch> switches = [];
        if (windows is null || windows.Count == 0) return switches;
        // Only events inside [0, duration) are kept, sorted by time and then Sequence.
        RecordingTimelineForegroundWindowEvent?[] ordered = windows
            .Where(window => window.ActiveTime100Nanoseconds >= 0 && window.ActiveTime100Nanoseconds < duration)
            .OrderBy(window => window.ActiveTime100Nanoseconds).ThenBy(window => window.Sequence).ToArray();
        for (int index = 0; index < ordered.Length; index++)
        {
            RecordingTimelineForegroundWindowEvent window = ordered[index]!;
            // until is the next raw event's time, even if that event is later skipped.
            long until = index + 1 < ordered.Length ? ordered[index + 1]!.ActiveTime100Nanoseconds : duration;
            if (switches.Count > 0 && until - window.ActiveTime100Nanoseconds < SceneCutMinimumHold100Nanoseconds) continue;
            RecordingTimelineBounds? area = window.Bounds is { } value ? VisiblePart(bounds, value) : null;
            // Consecutive events for the same App whose clipped areas compare equal merge into the
            // earlier visit.
            if (switches.Count > 0 && switches[^1].App == window.App && switches[^1].Area == area) continue;
            long time = window.ActiveTime100Nanoseconds;
            // The first kept switch, and any switch landing exactly on a recording boundary, is
            // initial. BinarySearch needs boundaries to be ascending.
            bool initial = switches.Count == 0 || Array.BinarySearch(boundaries, time) >= 0;
            // A switch caused by a click follows that click: the raise can
            // arrive a fraction of a second after the mouse event, and the
            // fresh visit must outlast the click's own shot however the
            // clock sees the two.
            if (!initial && area is { } whole)
                for (int cause = clicks.Count - 1; cause >= 0; cause--)
                {
                    // Clicks are scanned newest first. The scan stops at the first click more than
                    // 0.4 s older than the switch, and the first click inside the window sets the
                    // time. Example: window raised at 10.3 s after a click at 10.0 s inside it
                    // starts at 10.0 s, or one tick after the previous switch if that is later.
                    RecordingTimelineMouseButtonEvent click = clicks[cause];
                    if (click.ActiveTime100Nanoseconds > time) continue;
                    if (time - click.ActiveTime100Nanoseconds > ActivatingClick100Nanoseconds) break;
                    if (!Contains(whole, click.DesktopX, click.DesktopY)) continue;
                    time = Math.Max(click.ActiveTime100Nanoseconds, switches[^1].Time + 1);
                    break;
                }
            // The previous visit ends where this one starts, using the possibly moved time.
            if (switches.Count > 0) switches[^1] = switches[^1] with { Until = time };
            switches.Add(new WindowSwitch(time, duration, area, window.App, initial));
        }

        return switches;
    }

    /// <summary>
    /// Intersects the area with the bounds and returns the intersection, or null when it is empty
    /// or below half of the smaller of the area and the screen. Example on 1920x1080: a 1000x800
    /// window with 400 px off the right shows 600x800 = 480,000 of 800,000 px and is kept. A window
    /// larger than the screen that covers it fully also passes.
    /// </summary>
    private static RecordingTimelineBounds? VisiblePart(RecordingTimelineBounds bounds, RecordingTimelineBounds area)
    {
        int left = Math.Max(bounds.Left, area.Left), top = Math.Max(bounds.Top, area.Top);
        int right = Math.Min(bounds.Right, area.Right), bottom = Math.Min(bounds.Bottom, area.Bottom);
        if (right <= left || bottom <= top) return null;
        double visible = (double)(right - left) * (bottom - top);
        double whole = ((double)area.Right - area.Left) * ((double)area.Bottom - area.Top);
        double limit = (double)bounds.Width * bounds.Height;
        return visible >= MinimumVisibleShare * Math.Min(whole, limit) ? new(left, top, right, bottom) : null;
    }

    // A scene cut is a non-initial switch to another application that
    // shows a visible area.
    private static long[] SceneCuts(IReadOnlyList<WindowSwitch> switches)
    {
        List<long> cuts = [];
        int? previousApp = null;
        foreach (WindowSwitch focus in switches)
        {
            // Switches without an area neither cut nor change the app compared against.
            if (focus.Area is null) continue;
            // An initial switch updates the previous app without making a cut.
            if (previousApp is { } app && app != focus.App && !focus.Initial) cuts.Add(focus.Time);
            previousApp = focus.App;
        }

        return cuts.ToArray();
    }
}
