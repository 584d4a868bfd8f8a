/*
 * Groups typing times into bursts split by gaps over 1.5 s or a boundary, keeping bursts of three
 * or more events that have an anchor. Each kept burst becomes Typing inputs every 0.7 s, and its
 * span is recorded for the follow pass. ResolveTypingAnchor picks a window area, the latest click
 * or the last visible cursor. After planning, AddCursorFollow walks the keyframes and, for each
 * zoomed-in one, FollowPointer adds pan keyframes while the pointer leaves the view. It may also
 * return an earlier reset that replaces the next keyframe.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

// Typing bursts: their detection, the anchor each one zooms to, and the
// composition that follows a moved cursor across a hold.
internal static partial class RecordingAutoZoomPlanner
{
    private static List<FocusInput> BuildTypingFocusInputs(RecordingTimelineBounds bounds,
        IReadOnlyList<RecordingTimelineMouseButtonEvent> clicks, IReadOnlyList<RecordingTimelineCursorSample> cursorSamples,
        IReadOnlyList<long>? typingTimes, long[] boundaries, List<(long Start, long End)> bursts,
        IReadOnlyList<WindowSwitch> switches)
    {
        List<FocusInput> result = [];
        // Fewer than three typing times can never form a burst.
        if (typingTimes is null || typingTimes.Count < TypingBurstMinimumEvents) return result;
        // Times are sorted and duplicates are kept, so repeated times still count toward the
        // three-event minimum.
        long[] times = typingTimes.Order().ToArray();
        int burstStart = 0;
        for (int index = 1; index <= times.Length; index++)
        {
            bool ends = index >= times.Length || times[index] - times[index - 1] > TypingBurstGap100Nanoseconds
                || CrossesBoundary(boundaries, times[index - 1], times[index]);
            if (!ends) continue;
            int count = index - burstStart;
            // A burst that is too short or has no anchor is dropped completely and is not recorded
            // in bursts, so IsTyping ignores it.
            if (count >= TypingBurstMinimumEvents
                && ResolveTypingAnchor(bounds, clicks, cursorSamples, boundaries, times[burstStart], switches) is var (anchorX, anchorY, anchorArea))
            {
                bursts.Add((times[burstStart], times[index - 1]));
                // Unlike scroll bursts, the last time is not forced. Example: a burst from 0 to
                // 1.6 s gives inputs at 0, 0.7 s and 1.4 s, and only the first counts as an
                // action.
                for (long time = times[burstStart]; time <= times[index - 1]; time += TypingHoldStep100Nanoseconds)
                {
                    result.Add(new FocusInput(time, anchorX, anchorY, FocusKind.Typing)
                    {
                        Area = anchorArea,
                        CountsAsAction = time == times[burstStart]
                    });
                    if (result.Count >= 1024) return result;
                }
            }

            burstStart = index;
        }

        return result;
    }

    private static (int X, int Y, RecordingTimelineBounds? Area)? ResolveTypingAnchor(
        RecordingTimelineBounds bounds, IReadOnlyList<RecordingTimelineMouseButtonEvent> clicks,
        IReadOnlyList<RecordingTimelineCursorSample> cursorSamples, long[] boundaries, long burstStart,
        IReadOnlyList<WindowSwitch> switches)
    {
        // Clicking into a field switches to its application before the
        // burst is seen: the app raise was remembered at that moment, so an
        // anchor older than it no longer names where the typing happened.
        RecordingTimelineMouseButtonEvent? anchor = null;
        // clicks is ascending, so the first click at or before the burst is the latest one. If
        // that click is more than 30 s older or a boundary lies between, no click anchors the
        // burst, and older clicks are not tried.
        for (int index = clicks.Count - 1; index >= 0; index--)
        {
            RecordingTimelineMouseButtonEvent click = clicks[index];
            if (click.ActiveTime100Nanoseconds > burstStart) continue;
            if (burstStart - click.ActiveTime100Nanoseconds > TypingAnchorWindow100Nanoseconds
                || CrossesBoundary(boundaries, click.ActiveTime100Nanoseconds, burstStart)) break;
            anchor = click;
            break;
        }

        // A click selects an area only after the app it raised is focused;
        // an area that was focused before one clicked stays this one.
        WindowSwitch? focus = FocusAt(switches, burstStart);
        // The window in force at the burst wins when there is no click or focus moved after the
        // click.
        if (focus is not null && (anchor is null || FocusMovedAfter(switches, focus, anchor)))
        {
            // A focused window with no visible area leaves the burst without an anchor, so it is
            // dropped.
            if (focus.Area is not { } area) return null;
            // A window that zooms to at least 1.15 anchors the burst at its centre and passes its
            // area along.
            if (FitScale(bounds, area) >= MinimumUsefulScale)
                return ((area.Left + area.Right) / 2, (area.Top + area.Bottom) / 2, area);
            // An initial window too large to frame leaves the burst to the cursor.
            if (!focus.Initial) return null;
            // The click is discarded as well, so only the cursor can anchor the burst.
            anchor = null;
        }

        if (anchor is not null) return (anchor.DesktopX, anchor.DesktopY, null);

        // Takes the last cursor sample at or before the burst start; the samples arrive sorted by
        // time.
        RecordingTimelineCursorSample? cursor = null;
        foreach (RecordingTimelineCursorSample sample in cursorSamples)
        {
            if (sample.ActiveTime100Nanoseconds > burstStart) break;
            cursor = sample;
        }

        // That sample must be visible, inside the bounds and not separated from the burst by a
        // boundary.
        return cursor is { IsVisible: true } && Contains(bounds, cursor.DesktopX, cursor.DesktopY)
            && !CrossesBoundary(boundaries, cursor.ActiveTime100Nanoseconds, burstStart)
            ? (cursor.DesktopX, cursor.DesktopY, null)
            : null;
    }

    /// <summary>
    /// The interval is half-open: a boundary equal to from does not count, one equal to to does.
    /// </summary>
    private static bool CrossesBoundary(long[] boundaries, long from, long to) =>
        boundaries.Any(boundary => boundary > from && boundary <= to);

    // A pointer that moves beyond the held shot gets a bounded following
    // pan, provided its next destination returns to neutral before the
    // composition's own termination.
    private static List<RecordingTimelineZoomKeyframe> AddCursorFollow(RecordingTimelineBounds bounds,
        IReadOnlyList<RecordingTimelineZoomKeyframe> keyframes, IReadOnlyList<RecordingTimelineCursorSample> cursorSamples,
        long[] boundaries, long duration, RecordingAutoZoomProfile profile, IReadOnlyList<(long Start, long End)> typingBursts,
        HashSet<long> areaShots)
    {
        // replacement carries a reset that FollowPointer moved earlier; it is used in place of the
        // next keyframe.
        List<RecordingTimelineZoomKeyframe> result = new(keyframes.Count);
        int sampleIndex = 0;
        RecordingTimelineZoomKeyframe? replacement = null;
        for (int index = 0; index < keyframes.Count; index++)
        {
            RecordingTimelineZoomKeyframe zoom = replacement ?? keyframes[index];
            replacement = null;
            result.Add(zoom);
            // Neutral keyframes (scale about 1) get no follow pass.
            if (zoom.Scale <= 1.000001) continue;
            RecordingTimelineZoomKeyframe? next = index + 1 < keyframes.Count ? keyframes[index + 1] : null;
            long boundary = boundaries.FirstOrDefault(value => value > zoom.ActiveTime100Nanoseconds, long.MaxValue);
            // A hold lasts until the next keyframe or duration, whichever is earlier together with
            // the next boundary. Reset is set only when that next keyframe is neutral.
            FollowHold hold = new(zoom, Math.Min(next?.ActiveTime100Nanoseconds ?? duration, boundary),
                next is { Scale: <= 1.000001 } ? next : null, boundary);
            while (sampleIndex < cursorSamples.Count && cursorSamples[sampleIndex].ActiveTime100Nanoseconds < zoom.ActiveTime100Nanoseconds) sampleIndex++;
            // sampleIndex only moves forward, so each scan starts at the first sample at or after
            // this keyframe. Shots that framed an area follow only once the pointer has moved.
            replacement = FollowPointer(bounds, hold, cursorSamples, sampleIndex,
                profile, typingBursts, result, areaShots.Contains(zoom.ActiveTime100Nanoseconds));
        }

        return result;
    }

    private static RecordingTimelineZoomKeyframe? FollowPointer(RecordingTimelineBounds bounds, FollowHold hold,
        IReadOnlyList<RecordingTimelineCursorSample> cursorSamples, int firstSample, RecordingAutoZoomProfile profile,
        IReadOnlyList<(long Start, long End)> typingBursts, List<RecordingTimelineZoomKeyframe> result,
        bool followOnceMoved)
    {
        RecordingTimelineZoomKeyframe zoom = hold.Zoom;
        int currentX = zoom.DesktopCenterX;
        int currentY = zoom.DesktopCenterY;
        // Half the visible width and height in desktop pixels; 1920 wide at scale 1.6 gives 600.
        double halfWidth = bounds.Width / (2 * zoom.Scale), halfHeight = bounds.Height / (2 * zoom.Scale);
        // No pan may start before the keyframe's own move ends, and later before the previous pan
        // ends plus FollowSettle (0.25 s).
        long settled = zoom.ActiveTime100Nanoseconds + zoom.TransitionDuration100Nanoseconds, suppressedFrom = settled;
        // Time the pointer first went past the dead zone in the current run, or -1 when it has
        // not.
        long beyond = -1;
        (int X, int Y)? anchor = null;
        for (int index = firstSample; index < cursorSamples.Count; index++)
        {
            RecordingTimelineCursorSample sample = cursorSamples[index];
            long time = sample.ActiveTime100Nanoseconds;
            if (time >= hold.End) break;
            if (followOnceMoved)
            {
                // A pointer that never left its starting place is a
                // pointer at rest: following it would be a camera
                // drifting after nothing.
                anchor ??= (sample.DesktopX, sample.DesktopY);
                if (Distance(bounds, anchor.Value.X, anchor.Value.Y, sample.DesktopX, sample.DesktopY) <= PointerRestRadius) continue;
                followOnceMoved = false;
            }
            // Offsets are in half-view units, so 1 is the edge of the current view and 0.8 is the
            // dead zone.
            double deadZoneX = Math.Abs(sample.DesktopX - currentX) / halfWidth;
            double deadZoneY = Math.Abs(sample.DesktopY - currentY) / halfHeight;
            // Hidden or out-of-bounds pointers, pointers within the dead zone and typing time all
            // reset the run.
            if (!sample.IsVisible || !Contains(bounds, sample.DesktopX, sample.DesktopY) || Math.Max(deadZoneX, deadZoneY) <= 0.8 || IsTyping(typingBursts, time))
            {
                beyond = -1;
                continue;
            }

            beyond = beyond < 0 ? time : beyond;
            // The pointer must stay outside for the profile's FollowDelay before a pan.
            if (time < suppressedFrom || time - beyond < profile.FollowDelay) continue;
            // Only an axis past the dead zone moves, and the pointer lands 45% of a half-view from
            // the centre. Example: centre 960, half-width 600, pointer at 1500 gives 0.9 and a new
            // centre of 1500 - 270 = 1230.
            double targetX = deadZoneX > 0.8 ? sample.DesktopX - Math.Sign(sample.DesktopX - currentX) * halfWidth * 0.45 : currentX;
            double targetY = deadZoneY > 0.8 ? sample.DesktopY - Math.Sign(sample.DesktopY - currentY) * halfHeight * 0.45 : currentY;
            (int centerX, int centerY) = ClampCenter(bounds, (int)Math.Round(targetX), (int)Math.Round(targetY), zoom.Scale);
            // Pans under 8 px on both axes are skipped.
            if (Math.Abs(centerX - currentX) < 8 && Math.Abs(centerY - currentY) < 8) continue;
            long transition = Math.Max(1, RecordingCameraMotionProfiles.Resolve(RecordingMotionSpeed.Medium,
                Focus(currentX, bounds.Left, bounds.Width), Focus(currentY, bounds.Top, bounds.Height), zoom.Scale,
                Focus(centerX, bounds.Left, bounds.Width), Focus(centerY, bounds.Top, bounds.Height), zoom.Scale).ZoomInDuration100Nanoseconds);
            // A pan that would not finish 0.15 s before the hold ends is not added, and following
            // stops.
            if (time + transition > hold.End - 1_500_000)
            {
                bool settlingChange = Math.Max(deadZoneX, deadZoneY) > 1;
                // A pointer beyond the view edge, at least 0.8 s after the zoom settled, pulls the
                // next neutral reset forward to now. Its duration is capped at the next boundary.
                if (hold.Reset is { } reset && settlingChange && reset.ActiveTime100Nanoseconds > time && time >= settled + 8_000_000)
                    return reset with
                    {
                        ActiveTime100Nanoseconds = time,
                        TransitionDuration100Nanoseconds = Math.Max(1, Math.Min(hold.NextBoundary - time,
                            RecordingCameraMotionProfiles.Resolve(RecordingMotionSpeed.Medium,
                                Focus(currentX, bounds.Left, bounds.Width), Focus(currentY, bounds.Top, bounds.Height), zoom.Scale,
                                0.5, 0.5, 1).ZoomOutDuration100Nanoseconds))
                    };
                return null;
            }

            // The pan keeps the zoom's scale, reason and easing and changes only time, duration
            // and centre.
            result.Add(zoom with { ActiveTime100Nanoseconds = time, TransitionDuration100Nanoseconds = transition, DesktopCenterX = centerX, DesktopCenterY = centerY });
            (currentX, currentY) = (centerX, centerY);
            suppressedFrom = time + transition + FollowSettle100Nanoseconds;
            beyond = -1;
        }

        return null;
    }

    private static bool IsTyping(IReadOnlyList<(long Start, long End)> bursts, long time)
    {
        foreach ((long start, long end) in bursts)
        {
            // Typing covers its burst plus a 0.6 s tail, both ends inclusive.
            if (time >= start && time <= end + TypingFollowQuiet100Nanoseconds) return true;
        }

        return false;
    }
}
