/*
 * Holds the tuning constants and the core of planning. PlanMoments cuts the time-sorted inputs
 * into sections between recording boundaries, drops inputs near each section's end and groups the
 * rest into moments with GroupMoments. It removes brief shots with CollapseBriefShots, and
 * EmitSegment turns each moment's shots into zoom keyframes followed by one reset. EmitSegment
 * tracks the last scheduled move through EvaluatePlannedPose so each new move starts from where
 * the camera actually is. TryAppend caps the output at MaximumSuggestions.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class RecordingAutoZoomPlanner
{
    internal const int MaximumClicksToPlan = 16384;
    internal const int MaximumSuggestions = 2048;
    /// <summary>
    /// Upper bound for any planned zoom scale.
    /// </summary>
    internal const double MaximumScale = 1.65;

    /// <summary>
    /// A shot's zoom starts 0.4 s before its first input.
    /// </summary>
    private const long LeadIn100Nanoseconds = 4_000_000L;
    /// <summary>
    /// Used only to size the join window in GroupMoments.
    /// </summary>
    private const long ApproximateZoomOut100Nanoseconds = 8_500_000L;
    /// <summary>
    /// Inputs in a section's last 0.6 s are ignored.
    /// </summary>
    private const long EndGuard100Nanoseconds = 6_000_000L;
    private const long MinimumClickSeparation100Nanoseconds = 1_400_000L;
    /// <summary>
    /// Margin added on each side of a framed box, as a fraction of the screen.
    /// </summary>
    private const double FrameMargin = 0.07;
    /// <summary>
    /// Least scale still worth zooming for; typing anchors and brief-shot merges both use it.
    /// </summary>
    private const double MinimumUsefulScale = 1.15;
    private const long TypingBurstGap100Nanoseconds = 15_000_000L;
    private const int TypingBurstMinimumEvents = 3;
    /// <summary>
    /// A click anchors typing only if it is at most 30 s before the burst.
    /// </summary>
    private const long TypingAnchorWindow100Nanoseconds = 300_000_000L;
    /// <summary>
    /// Step for both typing and scroll hold samples.
    /// </summary>
    private const long TypingHoldStep100Nanoseconds = 7_000_000L;
    private const long TypingFollowQuiet100Nanoseconds = 6_000_000L;
    private const long FollowSettle100Nanoseconds = 2_500_000L;
    private const long FollowEndMargin100Nanoseconds = 1_500_000L;
    private const double FollowDeadZoneFraction = 0.8;
    private const double FollowLandingFraction = 0.45;
    private const long MinimumHoldBeforeEarlyExit100Nanoseconds = 8_000_000L;
    private const int MinimumPanPixels = 8;
    /// <summary>
    /// Fractions of the screen as measured by Distance.
    /// </summary>
    private const double PointerRestRadius = 0.03;
    private const double PointerRestMinimumTravel = 0.08;

    /// <summary>
    /// Sections are [0, b1), [b1, b2), and so on up to [bn, duration), each planned independently.
    /// </summary>
    private static List<RecordingTimelineZoomKeyframe> PlanMoments(
        RecordingTimelineBounds bounds,
        IReadOnlyList<FocusInput> inputs,
        long[] boundaries,
        long duration,
        RecordingAutoZoomProfile profile,
        IReadOnlyList<long> sceneCuts,
        HashSet<long> areaShots)
    {
        List<RecordingTimelineZoomKeyframe> generated = [];
        long segmentStart = 0;
        int cursor = 0;
        foreach (long segmentEnd in boundaries.Append(duration))
        {
            // With distinct ascending boundaries inside (0, duration) a section is never empty;
            // this guards any other input.
            if (segmentEnd <= segmentStart) continue;
            List<FocusInput> segment = [];
            // cursor is shared across sections because inputs are sorted, so each input is read
            // once.
            while (cursor < inputs.Count && inputs[cursor].Time < segmentEnd)
            {
                FocusInput input = inputs[cursor];
                // Inputs in the last EndGuard of a section are consumed but dropped.
                if (input.Time >= segmentStart && input.Time < segmentEnd - EndGuard100Nanoseconds)
                    segment.Add(input);
                cursor++;
            }
            long[] cuts = sceneCuts.Where(cut => cut >= segmentStart && cut < segmentEnd).ToArray();
            List<Moment> moments = GroupMoments(bounds, segment, profile, cuts)
                .Where(moment => profile.LoneActionsZoom || moment.ActionCount >= 2 || moment.HasTyping)
                .ToList();
            foreach (Moment moment in moments)
                CollapseBriefShots(bounds, moment, profile);
            EmitSegment(generated, bounds, segmentStart, segmentEnd, moments, profile, areaShots);
            // Stops once the cap is reached; EmitSegment also stops there through TryAppend.
            if (generated.Count >= MaximumSuggestions) break;
            segmentStart = segmentEnd;
        }

        return generated;
    }

    private static List<Moment> GroupMoments(RecordingTimelineBounds bounds, IReadOnlyList<FocusInput> inputs,
        RecordingAutoZoomProfile profile, IReadOnlyList<long> sceneCuts)
    {
        // join covers hold, zoom-out, lead-in and the least zoomed-out time: an input closer than
        // that stays in the same moment. rejoin (hold plus lead-in) only permits a new shot in it.
        // If Hold were 2 s and MinimumZoomedOut 1 s, join would be 4.25 s and rejoin 2.4 s.
        long join = profile.Hold + ApproximateZoomOut100Nanoseconds + LeadIn100Nanoseconds + profile.MinimumZoomedOut;
        long rejoin = profile.Hold + LeadIn100Nanoseconds;
        List<Moment> moments = [];
        Moment? current = null;
        int cut = 0;
        foreach (FocusInput input in inputs)
        {
            // Each cut reached by this input that lies after the open moment's last time closes it
            // and sets ExitBy to the earliest such cut. Cuts at or before LastTime are passed
            // over.
            for (; cut < sceneCuts.Count && sceneCuts[cut] <= input.Time; cut++)
            {
                if (current is null || sceneCuts[cut] <= current.LastTime) continue;
                current.ExitBy = Math.Min(current.ExitBy, sceneCuts[cut]);
                current = null;
            }

            if (current is null)
            {
                // An input that cannot start is lost when no moment is open.
                if (input.CanStart) moments.Add(current = new Moment(input));
                continue;
            }

            long gap = input.Time - current.LastTime;
            Shot shot = current.Shots[^1];
            bool fits = Fits(bounds, shot, input, profile);
            // A bridge that does not fit or comes too late is ignored, and it never opens a shot
            // or moment.
            if (input.Bridge)
            {
                // Scroll motion keeps one area moving; small gaps are
                // normal pauses between wheel ticks, not new areas.
                if (fits && gap <= join) current.LastTime = input.Time;
            }
            else
            {
            // Fits and within join: same shot. Does not fit but within rejoin: new shot in the
            // moment. Otherwise a new moment opens if the input may start, or the input is dropped
            // and the open moment stays current.
            if (fits && gap <= join)
                shot.Add(input);
            else if (!fits && gap <= rejoin)
                current.Shots.Add(new Shot(input));
            else
            {
                if (!input.CanStart) continue;
                moments.Add(current = new Moment(input));
                continue;
            }

            current.LastTime = input.Time;
            current.LastActionTime = input.Time;
            if (input.CountsAsAction) current.ActionCount++;
            current.HasTyping |= input.Kind == FocusKind.Typing;
            current.HasUserInput |= input.Kind != FocusKind.PointerRest;
            }
        }

        // An application that never stops making events: its latest visit
        // still leaves at the next scene cut.
        if (current is not null && cut < sceneCuts.Count)
            current.ExitBy = Math.Min(current.ExitBy, sceneCuts[cut]);

        return moments;
    }

    /// <summary>
    /// The union must reach the profile's MinimumShotScale, or, for a shot already below it, must
    /// not widen it at all.
    /// </summary>
    private static bool Fits(RecordingTimelineBounds bounds, Shot shot, FocusInput input, RecordingAutoZoomProfile profile) =>
        shot.FitScaleWith(bounds, input) >= Math.Min(profile.MinimumShotScale, shot.FitScale(bounds) - 1e-9);

    /// <summary>
    /// A shot followed by another within MinimumShot is brief. It absorbs the next shot when that
    /// one has no area and the union still reaches 1.15; otherwise the brief shot is removed. The
    /// index stays put, so the result is checked again against its new neighbour, and the last shot
    /// is never brief.
    /// </summary>
    private static void CollapseBriefShots(RecordingTimelineBounds bounds, Moment moment, RecordingAutoZoomProfile profile)
    {
        List<Shot> shots = moment.Shots;
        for (int index = 0; index < shots.Count - 1;)
        {
            if (shots[index + 1].FirstTime - shots[index].FirstTime >= profile.MinimumShot)
            {
                index++;
                continue;
            }

            if (!shots[index + 1].HasArea && shots[index].FitScaleWith(bounds, shots[index + 1]) >= MinimumUsefulScale)
            {
                shots[index].Absorb(shots[index + 1]);
                shots.RemoveAt(index + 1);
                continue;
            }

            shots.RemoveAt(index);
        }
    }

    private static void EmitSegment(List<RecordingTimelineZoomKeyframe> result, RecordingTimelineBounds bounds,
        long segmentStart, long segmentEnd, IReadOnlyList<Moment> moments, RecordingAutoZoomProfile profile,
        HashSet<long> areaShots)
    {
        // Starts as null for each section, so the camera is taken as neutral at every section
        // start.
        PlannedCameraTransition? projected = null;
        foreach (Moment moment in moments)
        {
            if (moment.ExitBy != long.MaxValue)
                moment.Shots.RemoveAll(shot => moment.ExitBy - shot.FirstTime < profile.MinimumShot);
            if (moment.Shots.Count == 0) continue;
            RecordingTimelineZoomReason reason = moment.HasUserInput
                ? RecordingTimelineZoomReason.AutomaticClick
                : RecordingTimelineZoomReason.AutomaticPointer;
            bool emitted = false;
            foreach (Shot shot in moment.Shots)
            {
                // The gate advances past whatever was scheduled,
                // whether a zoom actually fit or the camera had to move
                // gradually: either way the timeline is already committed
                // through that point, so the next decision must account
                // for it rather than assuming a neutral camera.
                long start = Math.Max(segmentStart, shot.FirstTime - LeadIn100Nanoseconds);
                // Each new keyframe starts at least one tick after the previous move started.
                if (projected is { } projectedTransition) start = Math.Max(start, projectedTransition.Start100Nanoseconds + 1);
                if (start >= segmentEnd - 1) break;
                // Scale is clamped to [1, 1.65], and the centre is clamped so the view stays
                // inside the bounds.
                double scale = Math.Clamp(shot.FitScale(bounds), 1, MaximumScale);
                (int centerX, int centerY) = ClampCenter(bounds,
                    (shot.MinX + shot.MaxX) / 2, (shot.MinY + shot.MaxY) / 2, scale);
                RecordingCameraMotionPose destination = new(
                    Focus(centerX, bounds.Left, bounds.Width),
                    Focus(centerY, bounds.Top, bounds.Height),
                    scale);
                // The starting pose is sampled from the move in progress at this start time.
                RecordingCameraMotionPose from = EvaluatePlannedPose(projected, start);
                // A shot within 0.02 of scale and 8 px of where the camera is already heading adds
                // nothing.
                if (projected is { } motion && motion.To.Scale > 1.000001
                    && Math.Abs(motion.To.Scale - scale) < 0.02
                    && Math.Abs(motion.To.FocusX - destination.FocusX) * bounds.Width < 8
                    && Math.Abs(motion.To.FocusY - destination.FocusY) * bounds.Height < 8)
                    continue;
                RecordingCameraMotionProfile motionProfile = RecordingCameraMotionProfiles.Resolve(
                    RecordingMotionSpeed.Medium,
                    from.FocusX, from.FocusY, from.Scale,
                    destination.FocusX, destination.FocusY, destination.Scale);
                // Move length comes from the motion profile and is cut to fit before the section
                // end.
                long duration = Math.Min(Math.Max(1, motionProfile.ZoomInDuration100Nanoseconds), Math.Max(1, segmentEnd - start));
                // Hitting the cap ends the whole section.
                if (!TryAppend(result, new RecordingTimelineZoomKeyframe(start, duration,
                        centerX, centerY, scale, reason, RecordingTimelineEasing.Cinematic))) return;
                if (shot.HasArea) areaShots.Add(start);
                projected = new PlannedCameraTransition(from, destination, start, duration, RecordingMotionSpeed.Medium);
                emitted = true;
            }

            if (!emitted || projected is not { } last) continue;
            // The reset follows the last action by Hold. An exit pulls it earlier, but never
            // before the last move ends plus 0.5 s. Example: exit at 10 s and a last move from 9.0
            // s lasting 0.8 s give 10.3 s.
            long reset = moment.LastActionTime + profile.Hold;
            if (moment.ExitBy != long.MaxValue) reset = Math.Min(
                reset, Math.Max(moment.ExitBy, last.Start100Nanoseconds + last.Duration100Nanoseconds + WindowSettle100Nanoseconds));
            long resetTime = Math.Clamp(reset, Math.Max(segmentStart, last.Start100Nanoseconds + 1), segmentEnd - 1);
            RecordingCameraMotionPose resetFrom = EvaluatePlannedPose(projected, resetTime);
            if (!TryAppendReset(result, bounds, resetTime, segmentEnd, resetFrom, reason, out long resetDuration)) return;
            projected = new PlannedCameraTransition(resetFrom, RecordingCameraMotionPose.Identity, resetTime, resetDuration, RecordingMotionSpeed.Medium);
        }
    }

    /// <summary>
    /// A reset time outside the section adds nothing, reports a zero duration and still returns
    /// true. The centre is computed checked, so an int overflow throws OverflowException.
    /// </summary>
    private static bool TryAppendReset(List<RecordingTimelineZoomKeyframe> destination, RecordingTimelineBounds bounds,
        long timestamp, long segmentEnd100Nanoseconds, RecordingCameraMotionPose fromPose, RecordingTimelineZoomReason reason,
        out long transitionDuration)
    {
        transitionDuration = 0;

        if (timestamp < 0 || timestamp >= segmentEnd100Nanoseconds)
            return true;

        RecordingCameraMotionProfile resetProfile = RecordingCameraMotionProfiles.Resolve(
            RecordingMotionSpeed.Medium,
            fromPose.FocusX,
            fromPose.FocusY,
            fromPose.Scale,
            0.5,
            0.5,
            1);
        transitionDuration = Math.Min(
            Math.Max(1, resetProfile.ZoomOutDuration100Nanoseconds),
            Math.Max(1, segmentEnd100Nanoseconds - timestamp));
        return TryAppend(destination, new RecordingTimelineZoomKeyframe(
            timestamp,
            transitionDuration,
            checked(bounds.Left + bounds.Width / 2),
            checked(bounds.Top + bounds.Height / 2),
            1,
            reason,
            RecordingTimelineEasing.Cinematic));
    }

    private static RecordingCameraMotionPose EvaluatePlannedPose(PlannedCameraTransition? transition, long timestamp100Nanoseconds)
    {
        if (transition is not { } value)
            return RecordingCameraMotionPose.Identity;

        // Progress is the elapsed fraction clamped to [0, 1]: before the start it gives From,
        // after the end To.
        double progress = Math.Clamp(
            Math.Max(0, timestamp100Nanoseconds - value.Start100Nanoseconds)
            / (double)Math.Max(1, value.Duration100Nanoseconds),
            0,
            1);
        return RecordingCameraMotionProfiles.EvaluateCinematicPose(value.From, value.To, progress, value.Speed);
    }

    private static bool TryAppend(List<RecordingTimelineZoomKeyframe> destination, RecordingTimelineZoomKeyframe keyframe)
    {
        if (destination.Count >= MaximumSuggestions) return false;
        destination.Add(keyframe);
        return true;
    }

    /// <summary>
    /// Right and Bottom are exclusive.
    /// </summary>
    private static bool Contains(RecordingTimelineBounds bounds, int x, int y) =>
        x >= bounds.Left && x < bounds.Right && y >= bounds.Top && y < bounds.Bottom;

    /// <summary>
    /// Keeps the zoomed view inside the bounds; a scale below 1 is treated as 1. Example: width
    /// 1920 at 1.5 keeps x within Left + 640 and Right - 640.
    /// </summary>
    private static (int X, int Y) ClampCenter(RecordingTimelineBounds bounds, int x, int y, double scale)
    {
        scale = Math.Max(1, scale);
        double halfWidth = bounds.Width / (2 * scale);
        double halfHeight = bounds.Height / (2 * scale);
        double minimumX = bounds.Left + halfWidth;
        double maximumX = bounds.Right - halfWidth;
        double minimumY = bounds.Top + halfHeight;
        double maximumY = bounds.Bottom - halfHeight;
        int centerX = (int)Math.Round(Math.Clamp(x, minimumX, maximumX), MidpointRounding.AwayFromZero);
        int centerY = (int)Math.Round(Math.Clamp(y, minimumY, maximumY), MidpointRounding.AwayFromZero);
        return (centerX, centerY);
    }

    /// <summary>
    /// Maps a desktop coordinate to a fraction in [0, 1] of the extent, clamped; a zero extent is
    /// treated as one.
    /// </summary>
    private static double Focus(int desktop, int origin, int extent) =>
        Math.Clamp((desktop - origin) / (double)Math.Max(1, extent), 0, 1);
}
