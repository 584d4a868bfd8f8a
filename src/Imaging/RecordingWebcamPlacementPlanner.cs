/*
 * Plans where a webcam overlay sits over time so that it moves out of the way of on-screen action,
 * and applies that plan when the layer has AutoCorner set. PlanFor keys a small cache on the edit
 * state and layer, and calls Build on a miss. Build simulates the edited timeline at a fixed
 * output height. Sample steps through each kept clip and records, as bitmasks over four corner
 * zones, what the pointer, clicks, typing, zoom focus, captions, effects and bubble touch.
 * RawBusy, Widen and NextBusy turn those masks into per-corner next-busy times. Plan then walks
 * the samples and emits corner moves, honoring pins, glides, holds and a return home.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using GaldaVio.Core;
namespace GaldaVio.Imaging;
internal static class RecordingWebcamPlacementPlanner
{
    /// <summary>
    /// Times are 100-nanosecond ticks, so Step samples the source every 0.1 s. Lead (0.7 s) and
    /// Release (0.4 s) are how far Widen stretches a busy sample before and after it.
    /// </summary>
    private const long Step = 1000000;
    private const long Lead = 7000000;
    private const long Release = 4000000;
    /// <summary>
    /// BusyGap bridges busy intervals less than 3 s apart. PointerDwell (0.5 s) is both the
    /// shortest pointer stay that counts and the glide length of a move.
    /// </summary>
    private const long BusyGap = 30000000;
    private const long PointerDwell = 5000000;
    /// <summary>
    /// A click needs its spot from 0.2 s before it until 0.8 s after it.
    /// </summary>
    private const long ClickBefore = 2000000;
    private const long ClickAfter = 8000000;
    /// <summary>
    /// Typing within 0.6 s of a sample counts. It is placed at the last click if that click is at
    /// most 20 s older.
    /// </summary>
    private const long TypingReach = 6000000;
    private const long TypingClickReach = 200000000;
    /// <summary>
    /// Home must stay free for 6 s before the walk returns to it, and Best scores at most 15 s of
    /// freedom.
    /// </summary>
    private const long ReturnHomeFree = 60000000;
    private const long Horizon = 150000000;
    /// <summary>
    /// A camera scale of 1.2 or more counts as zoomed, and then pointer contact alone makes a zone
    /// busy.
    /// </summary>
    private const double ZoomedScale = 1.2;
    /// <summary>
    /// Plans are built at this height, with the width taken from the aspect, so every render size
    /// with the same aspect shares one plan.
    /// </summary>
    private const int PlanHeight = 1080;
    private static readonly object Sync = new();
    /// <summary>
    /// Entries stay in insertion order and a hit doesn't reorder them, so the earliest insert is
    /// the one evicted.
    /// </summary>
    private static readonly List<(Key Key, RecordingWebcamPlacementPlan Plan)> Cache = new();
    /// <summary>
    /// Returns the layer moved to the planned corner center for a source time, plus the plan's
    /// scale. When AutoCorner is off, the size is empty or no plan exists, the layer comes back
    /// unchanged with scale 1.
    /// </summary>
    public static (RecordingWebcamLayer Layer, double Scale) At(RecordingEditState state, RecordingWebcamLayer layer, long sourceTime, int width, int height)
    {
        if (layer.AutoCorner && width > 0 && height > 0 && PlanFor(state, layer, (double)width / height) is { } plan)
        {
            var (centerX, centerY, scale) = plan.PlaceAt(sourceTime);
            var placed = layer with { CenterX = centerX, CenterY = centerY };
            // A scale below 1 shrinks the layer to between 90% and 100% of its size. For example,
            // scale 0.5 gives Size × 0.95.
            return (scale >= 1.0 ? placed : placed with { Size = layer.Size * (0.9 + 0.1 * scale) }, scale);
        }
        return (layer, 1);
    }
    public static RecordingWebcamPlacementPlan? PlanFor(RecordingEditState state, RecordingWebcamLayer layer, double aspect)
    {
        // For example, aspect 16/9 gives 1920 × 1080, and a degenerate aspect still yields a width
        // of at least 2.
        var width = Math.Max(2, (int)Math.Round(PlanHeight * aspect));
        var key = new Key(
            state.CameraTrack.Keyframes, state.CameraTrack.Enabled,
            state.CursorSamples, state.MouseClickEvents, state.CommandKeyEvents,
            state.Captions, state.RegionEffects, state.VideoClips, state.VideoClipOrder,
            state.TemporalHistoryResetTimestamps100Nanoseconds, state.TimelineSourceBounds,
            state.Canvas.PaddingPixels, state.Source.Width, state.Source.Height,
            state.Source.Duration100Nanoseconds, layer.Size, layer.Shape,
            layer.CenterX, layer.CenterY, layer.CornerPins, width);
        // Lookup and Build both run inside the lock, so concurrent callers wait for one build
        // instead of building twice.
        lock (Sync)
        {
            foreach (var (otherKey, plan) in Cache)
            {
                if (otherKey == key) return plan;
            }
            // Build may return null when the layer matches no corner, and that null is cached and
            // returned like a plan.
            var built = Build(state, layer, width, PlanHeight);
            if (Cache.Count >= 6) Cache.RemoveAt(0);
            Cache.Add((key, built));
            return built;
        }
    }
    public static int CornerOf(RecordingWebcamLayer layer, int width, int height)
    {
        // Auto layers pick a corner from their center alone: bit 1 is set when CenterX < 0.5 and
        // bit 2 when CenterY < 0.5. For example, (0.2, 0.8) gives corner 1.
        if (layer.AutoCorner) return (layer.CenterX >= 0.5 ? 0 : 1) + (layer.CenterY >= 0.5 ? 0 : 2);
        // A manual layer has a corner only if its center lies within 0.002 of a corner zone's
        // center; otherwise the result is -1.
        for (var corner = 0; corner < 4; corner++)
        {
            var zone = layer.AtCorner(corner is 0 or 2, corner is 0 or 1, width, height);
            if (Math.Abs(zone.CenterX - layer.CenterX) < 0.002 && Math.Abs(zone.CenterY - layer.CenterY) < 0.002) return corner;
        }
        return -1;
    }
    private static RecordingWebcamPlacementPlan? Build(RecordingEditState state, RecordingWebcamLayer layer, int width, int height)
    {
        var home = CornerOf(layer, width, height);
        if (home < 0) return null;
        var corners = new (double X, double Y)[4];
        var zones = new SKRect[4];
        // Each zone is padded by 3% of the height (32.4 px at 1080), so action just outside the
        // overlay still counts.
        var spot = (float)(0.03 * height);
        for (var corner = 0; corner < 4; corner++)
        {
            var zone = layer.AtCorner(corner is 0 or 2, corner is 0 or 1, width, height);
            corners[corner] = (zone.CenterX, zone.CenterY);
            var bounds = zone.Bounds(width, height);
            zones[corner] = new SKRect((float)bounds.Left - spot, (float)bounds.Top - spot, (float)bounds.Right + spot, (float)bounds.Bottom + spot);
        }
        var clips = PlayClips(state);
        var samples = Sample(state, clips, zones, width, height);
        // With no samples there is nothing to avoid, so the plan stays at home with no moves.
        if (samples.Count == 0) return new RecordingWebcamPlacementPlan(corners, home, Array.Empty<RecordingWebcamPlacementPlan.Move>(), clips);
        var busy = new bool[4][];
        var busyNext = new long[4][];
        var rawNext = new long[4][];
        // rawNext uses the unwidened busy flags, which Plan needs for hold checks. busyNext uses
        // the widened ones, for choosing corners.
        for (var corner = 0; corner < 4; corner++)
        {
            busy[corner] = RawBusy(samples, corner);
            rawNext[corner] = NextBusy(samples, busy[corner]);
            busyNext[corner] = NextBusy(samples, Widen(samples, busy[corner]));
        }
        var pins = PinnedCorners(samples, layer.CornerPins);
        var (initialCorner, moves) = Plan(samples, rawNext, busyNext, pins, PreferenceOrder(corners, home, width), home);
        return new RecordingWebcamPlacementPlan(corners, initialCorner, moves, clips);
    }
    private static (long Start, long End, long Shift)[] PlayClips(RecordingEditState state)
    {
        // Each clip's Shift is the play time at which it starts. For example, clips [10 s, 20 s)
        // and [30 s, 35 s) get shifts 0 and 10 s.
        var length = Math.Max(1L, state.Source.Duration100Nanoseconds);
        // Without video clips, the whole source (at least one tick long) is one clip.
        var kept = state.VideoClips.Count > 0
            ? state.SequencedVideoClips.Select(clip => (clip.Start100Nanoseconds, clip.End100NanosecondsExclusive)).ToArray()
            : new[] { (0L, length) };
        var clips = new (long, long, long)[kept.Length];
        var shift = 0L;
        for (var index = 0; index < kept.Length; index++)
        {
            (var start, var end) = kept[index];
            clips[index] = (start, end, shift);
            shift += Math.Max(0L, end - start);
        }
        return clips;
    }
    private static List<ActionSample> Sample(RecordingEditState state, (long Start, long End, long Shift)[] clips, SKRect[] zones, int width, int height)
    {
        var cursor = state.CursorSamples;
        var sourceWidth = Math.Max(1, state.Source.Width);
        var sourceHeight = Math.Max(1, state.Source.Height);
        // Zoom is only evaluated when the camera track is enabled and has keyframes. Otherwise
        // every sample uses the identity: scale 1, centered on the source.
        var evaluator = state.CameraTrack.Enabled && state.CameraTrack.Keyframes.Count > 0
            ? new RecordingZoomTransformEvaluator(state.CameraTrack.Keyframes, sourceWidth, sourceHeight, state.VideoClips, state.TemporalHistoryResetTimestamps100Nanoseconds)
            : null;
        var keyframes = evaluator is null ? Array.Empty<RecordingCameraKeyframe>()
            : state.CameraTrack.Keyframes.OrderBy(item => item.MediaTime100Nanoseconds).ToArray();
        // Only button-down clicks count, and they are sorted so FirstAtOrAfter can binary-search
        // their times.
        var clicks = state.MouseClickEvents.Where(click => click.State == RecordingTimelineButtonState.Down).OrderBy(click => click.ActiveTime100Nanoseconds).ToArray();
        var clickTimes = clicks.Select(click => click.ActiveTime100Nanoseconds).ToArray();
        var typing = state.CommandKeyEvents.Where(key => key.IsTypingActivity).Select(key => key.ActiveTime100Nanoseconds).Order().ToArray();
        var captions = state.Captions.Where(caption => !string.IsNullOrWhiteSpace(caption.Text)).ToArray();
        var effects = state.RegionEffects.Where(effect => effect.Kind != RecordingRegionEffectKind.Blur).ToArray();
        var identity = new RecordingZoomTransform(1, sourceWidth / 2.0, sourceHeight / 2.0);
        // Pointer, click and focus spots are squares with a half-side of 2.5% of the height (27 px
        // at 1080).
        var frame = new Frame(zones, width, height, (float)(0.025 * height));
        var samples = new List<ActionSample>();
        foreach ((var start, var end, var shift) in clips)
        {
            for (var source = start; source < end; source += Step)
            {
                var zoom = evaluator?.EvaluateSmoothedCamera(source) ?? identity;
                var zoomed = zoom.Scale >= ZoomedScale;
                // Begin clears the masks from the previous sample, so every Need call after it
                // maps through this sample's zoom.
                frame.Begin(RecordingCursorPresentationRenderer.ResolveOverlayFrameMapping(width, height, state.TimelineSourceBounds, zoom, state.Canvas, sourceWidth, sourceHeight, sourceWidth, sourceHeight));
                var sample = CursorAt(cursor, source);
                var pointer = sample is { IsVisible: true } ? (SKPoint?)frame.Pointer(sample.DesktopX, sample.DesktopY, zoomed) : null;
                // A click is in reach while source − 0.8 s ≤ click ≤ source + 0.2 s.
                for (var index = FirstAtOrAfter(clickTimes, source - ClickAfter); index < clicks.Length && clickTimes[index] <= source + ClickBefore; index++)
                    frame.NeedDesktopSpot(clicks[index].DesktopX, clicks[index].DesktopY);
                var burst = FirstAtOrAfter(typing, source - TypingReach);
                if (burst < typing.Length && typing[burst] <= source + TypingReach)
                {
                    // Typing sits at the last click within reach, otherwise at the pointer.
                    var anchorClick = FirstAtOrAfter(clickTimes, source + 1) - 1;
                    // FirstAtOrAfter(source + 1) − 1 is the last click at or before source, or −1
                    // when none precedes it.
                    if (anchorClick >= 0 && source - clickTimes[anchorClick] <= TypingClickReach) frame.NeedDesktopSpot(clicks[anchorClick].DesktopX, clicks[anchorClick].DesktopY);
                    else if (pointer is { } here) frame.NeedSpot(here);
                }
                // While zoomed, the keyframe focus point is kept clear even when nothing else is
                // happening there.
                if (zoomed && FocusAt(keyframes, source) is var (focusX, focusY)) frame.NeedSpot(frame.FromSource(focusX, focusY));
                frame.NeedOverlays(captions, effects, source);
                if (RecordingAeroBubbleRenderer.IsActive(state, source) && RecordingAeroBubbleRenderer.Locate(state, source, zoom, width, height) is { } bubble)
                    frame.Need(new SKRect(bubble.Center.X - bubble.RadiusX, bubble.Center.Y - bubble.RadiusY, bubble.Center.X + bubble.RadiusX, bubble.Center.Y + bubble.RadiusY));
                // Play is the position on the edited timeline: shift + source − start. For
                // example, 32 s in the second clip above plays at 12 s.
                samples.Add(new ActionSample(shift + source - start, source, frame.Busy, frame.PointerCorners));
            }
        }
        return samples;
    }
    /// <summary>The focus of the zoom keyframe last reached at a time, otherwise of the next one.</summary>
    private static (double X, double Y)? FocusAt(RecordingCameraKeyframe[] keyframes, long time)
    {
        // Keyframes at scale 1 and bubble keyframes are not zoom focus points.
        static bool Zoom(RecordingCameraKeyframe keyframe) => keyframe is { Scale: > 1.000001, AeroBubble: null };
        var end = 0;
        var after = keyframes.Length;
        while (end < after)
        {
            // The unsigned shift gives the right midpoint even if the int sum wraps.
            var middle = (end + after) >>> 1;
            if (keyframes[middle].MediaTime100Nanoseconds <= time) end = middle + 1;
            else after = middle;
        }
        // end is the count of keyframes at or before time, so end − 1 is the last one reached.
        if (end > 0 && Zoom(keyframes[end - 1])) return (keyframes[end - 1].FocusX, keyframes[end - 1].FocusY);
        if (end < keyframes.Length && Zoom(keyframes[end])) return (keyframes[end].FocusX, keyframes[end].FocusY);
        return null;
    }
    /// <summary>
    /// Lower bound on sorted times. For [2, 5, 5, 9], time 5 gives 1 and time 10 gives 4.
    /// </summary>
    private static int FirstAtOrAfter(long[] times, long time)
    {
        var first = 0;
        var after = times.Length;
        while (first < after)
        {
            var middle = (first + after) >>> 1;
            if (times[middle] < time) first = middle + 1;
            else after = middle;
        }
        return first;
    }
    /// <summary>
    /// Expects samples sorted by time, and returns the last one at or before the time, or null
    /// before the first.
    /// </summary>
    private static RecordingTimelineCursorSample? CursorAt(IReadOnlyList<RecordingTimelineCursorSample> cursor, long time)
    {
        var first = 0;
        var after = cursor.Count;
        while (first < after)
        {
            var middle = (first + after) >>> 1;
            if (cursor[middle].ActiveTime100Nanoseconds <= time) first = middle + 1;
            else after = middle;
        }
        return first == 0 ? null : cursor[first - 1];
    }
    /// <summary>The samples at which a zone is occupied; pointer contacts count once they last a dwell.</summary>
    private static bool[] RawBusy(List<ActionSample> samples, int corner)
    {
        var bit = 1 << corner;
        var busy = new bool[samples.Count];
        var open = -1; // start of a run of pointer contacts
        // One sample past the end closes a run that reaches the last instant.
        for (var index = 0; index <= samples.Count; index++)
        {
            if (index < samples.Count)
            {
                busy[index] = (samples[index].Busy & bit) != 0;
                // A pointer sample keeps its own Busy bit and extends the run. With 0.1 s steps, 5
                // consecutive contact samples reach 0.5 s and mark the whole run busy, while 4 do
                // not.
                if ((samples[index].Pointer & bit) != 0) { if (open < 0) open = index; continue; }
            }
            // A run shorter than a dwell is the pointer passing through.
            if (open >= 0 && samples[index - 1].Play - samples[open].Play + Step >= PointerDwell)
                for (var held = open; held < index; held++) busy[held] = true;
            open = -1;
        }
        return busy;
    }
    /// <summary>Each busy sample widened by the lead before and the release after, with gaps shorter than BusyGap bridged.</summary>
    private static bool[] Widen(List<ActionSample> samples, bool[] raw)
    {
        // For example, busy samples at 10.0 s and 12.0 s give [9.3, 10.4) and [11.3, 12.4). The
        // gap of 0.9 s is under 3 s, so they merge into [9.3, 12.4).
        var intervals = new List<(long Start, long End)>();
        for (var index = 0; index < raw.Length; index++)
            if (raw[index])
            {
                var start = samples[index].Play - Lead;
                var end = samples[index].Play + Release;
                if (intervals.Count > 0 && start - intervals[^1].End < BusyGap) // short gaps join the intervals
                    intervals[^1] = (intervals[^1].Start, Math.Max(intervals[^1].End, end));
                else intervals.Add((start, end));
            }
        var busy = new bool[raw.Length];
        var current = 0;
        // Intervals and samples both ascend in play time, so one forward pass marks samples with
        // Start ≤ time < End.
        for (var index = 0; index < raw.Length && current < intervals.Count; index++)
        {
            var time = samples[index].Play;
            while (current < intervals.Count && intervals[current].End <= time) current++;
            busy[index] = current < intervals.Count && intervals[current].Start <= time;
        }
        return busy;
    }
    /// <summary>The first instant at or after each sample that the zone is busy, long.MaxValue if never.</summary>
    private static long[] NextBusy(List<ActionSample> samples, bool[] busy)
    {
        var next = new long[samples.Count];
        var found = long.MaxValue;
        // Scanning backwards carries the nearest busy play time to every earlier sample.
        for (var index = samples.Count - 1; index >= 0; index--)
        {
            if (busy[index]) found = samples[index].Play;
            next[index] = found;
        }
        return next;
    }
    /// <summary>The pinned zone of each sample, -1 where free.</summary>
    private static int[] PinnedCorners(List<ActionSample> samples, IReadOnlyList<RecordingWebcamCornerPin> pins)
    {
        var pinned = new int[samples.Count];
        for (var index = 0; index < samples.Count; index++)
        {
            pinned[index] = -1;
            var source = samples[index].Source;
            // When pins overlap, the first pin in the list wins, and a pin's end is exclusive.
            foreach (var pin in pins)
                if (source >= pin.Start100Nanoseconds && source < pin.End100Nanoseconds)
                {
                    pinned[index] = pin.Corner;
                    break;
                }
        }
        return pinned;
    }
    /// <summary>The zones in the order the walk prefers them on a tie: the home corner, then nearest, then same side.</summary>
    private static int[] PreferenceOrder((double X, double Y)[] corners, int home, int width)
    {
        var (homeX, homeY) = corners[home];
        // Distance is measured in height units, with x scaled by width/1080, and rounded so
        // near-equal distances tie. For example, with centers at 0.1 and 0.9 on 1920 × 1080, the
        // same-column corner scores 0.64, the same-row corner about 2.02 and the diagonal about
        // 2.66.
        return Enumerable.Range(0, 4).OrderBy(corner => corner == home ? 0 : 1)
            .ThenBy(corner => Math.Round(Math.Pow((corners[corner].X - homeX) * width / PlanHeight, 2) + Math.Pow(corners[corner].Y - homeY, 2), 4))
            .ThenBy(corner => Math.Abs(corners[corner].X - homeX) < 0.001 ? 0 : 1).ToArray();
    }
    /// <summary>The free zone that stays away longest, preferring the home corner and a shared edge.</summary>
    private static int Best(List<ActionSample> samples, long[][] busyNext, int[] order, int home, int index, int current)
    {
        var best = -1;
        var bestScore = 0L;
        foreach (var corner in order)
        {
            if (corner == current) continue;
            // Whole seconds, capped at 15, so a corner free for under 1 s is never chosen.
            var seconds = Math.Min(Horizon, Free(samples, busyNext, corner, index)) / 10000000;
            if (seconds <= 0) continue;
            // For example, home free for 15 s scores 62, and another corner free for 15 s that
            // shares an edge with current scores 61. Because the comparison is strict, the earlier
            // corner in order wins a tie. When no corner qualifies, the result is −1.
            var score = seconds * 4 + (corner == home ? 2 : 0) + (current >= 0 && SharesEdge(corner, current) ? 1 : 0);
            if (score > bestScore) { best = corner; bestScore = score; }
        }
        return best;
    }
    /// <summary>The time from a sample until the zone is occupied.</summary>
    private static long Free(List<ActionSample> samples, long[][] busyNext, int corner, int index)
        => Math.Max(0, busyNext[corner][index] - samples[index].Play);
    /// <summary>Whether a pinned zone comes up within ReturnHomeFree of a sample.</summary>
    private static bool PinWithin(List<ActionSample> samples, int[] pins, int index)
    {
        // Checks the samples from this one up to 6 s later.
        var until = samples[index].Play + ReturnHomeFree;
        for (var next = index; next < samples.Count && samples[next].Play < until; next++)
            if (pins[next] >= 0) return true;
        return false;
    }
    private static (int Initial, RecordingWebcamPlacementPlan.Move[] Moves) Plan(List<ActionSample> samples, long[][] rawNext, long[][] busyNext, int[] pins, int[] order, int home)
    {
        // Pins are looked ahead 7 samples (0.7 s at the sample step), so the overlay reaches a
        // pinned corner as the pin begins.
        var lead = 7;
        var moves = new List<RecordingWebcamPlacementPlan.Move>();
        // The initial corner is the sample-0 pin if there is one, else home if it is free now,
        // else the best free corner, else home anyway.
        var initial = pins[0] >= 0 ? pins[0] : Free(samples, busyNext, home, 0) > 0 ? home : Best(samples, busyNext, order, home, 0, -1);
        if (initial < 0) initial = home;
        var current = initial;
        var glideEnd = long.MinValue; // an open transition; nothing starts underneath it
        var holdUntil = long.MinValue; // the viewer's gaze needs time to find a new corner
        void MoveTo(int target, long play)
        {
            // Each move starts a 0.5 s glide, then a 2 s hold that begins when the glide ends.
            moves.Add(new RecordingWebcamPlacementPlan.Move(play, current, target));
            current = target;
            glideEnd = play + PointerDwell;
            holdUntil = glideEnd + 20000000;
        }
        for (var index = 0; index < samples.Count; index++)
        {
            var play = samples[index].Play;
            // Nothing starts while a glide is still in flight.
            if (play < glideEnd) continue;
            // Near the end, the look-ahead clamps to the last sample.
            var future = pins[Math.Min(samples.Count - 1, index + lead)];
            if (future >= 0 || pins[index] >= 0) // a promised corner is never left and never torn away from
            {
                // A sample that is pinned now but has no pin ahead keeps the current corner.
                if (future >= 0 && future != current) MoveTo(future, play);
                continue;
            }
            // During a hold the zone is kept unless it turns busy within the lead.
            if (play < holdUntil && rawNext[current][index] - play > Lead) continue;
            // The current zone is busy within its widened interval. It moves only if Best finds a
            // corner free for at least 1 s; otherwise it stays.
            if (Free(samples, busyNext, current, index) == 0)
            {
                if (Best(samples, busyNext, order, home, index, current) is var best && best >= 0) MoveTo(best, play);
                continue;
            }
            // Return home once it stays free long enough and no pin is near.
            if (current != home && play >= holdUntil && Free(samples, busyNext, home, index) >= ReturnHomeFree && !PinWithin(samples, pins, index))
                MoveTo(home, play);
        }
        return (initial, moves.ToArray());
    }
    /// <summary>Corners that share a side: the same column (0/2, 1/3) or the same row (0/1, 2/3).</summary>
    private static bool SharesEdge(int first, int second)
        => first != second && ((first is 0 or 2) == (second is 0 or 2) || ((first < 2) == (second < 2)));
    // The lists compare by reference.
    private readonly record struct Key(IReadOnlyList<RecordingCameraKeyframe> Keyframes, bool ZoomsOn,
        IReadOnlyList<RecordingTimelineCursorSample> Cursor, IReadOnlyList<RecordingTimelineMouseButtonEvent> Clicks, IReadOnlyList<RecordingTimelineKeystrokeEvent> Keys,
        IReadOnlyList<RecordingCaptionEdit> Captions, IReadOnlyList<RecordingRegionEffect> Effects, IReadOnlyList<RecordingVideoClip> Clips, IReadOnlyList<Guid> ClipOrder,
        IReadOnlyList<long> Resets, RecordingTimelineBounds? SourceBounds, int Padding, int SourceWidth, int SourceHeight,
        long Duration, double Size, RecordingWebcamShape Shape, double CenterX, double CenterY, IReadOnlyList<RecordingWebcamCornerPin> Pins, int PlanWidth);
    /// <summary>
    /// Busy and Pointer are bitmasks in which bit 1 &lt;&lt; corner marks a zone.
    /// </summary>
    private readonly record struct ActionSample(long Play, long Source, int Busy, int Pointer);
    /// <summary>The occupied zones of one simulated frame, in output pixels.</summary>
    private sealed class Frame(SKRect[] zones, int width, int height, float spot)
    {
        /// <summary>
        /// Reset by Begin for each sample; the Need and Pointer calls only add bits to the masks.
        /// </summary>
        public int Busy { get; private set; }
        public int PointerCorners { get; private set; }
        private RecordingOverlayFrameMapping _mapping;
        public void Begin(RecordingOverlayFrameMapping mapping)
        {
            _mapping = mapping;
            Busy = 0;
            PointerCorners = 0;
        }
        public SKPoint FromSource(double x, double y)
        {
            var source = _mapping.SourceBounds;
            return _mapping.MapDesktop(source.Left + x * source.Width, source.Top + y * source.Height);
        }
        public SKPoint Pointer(int desktopX, int desktopY, bool zoomed)
        {
            var point = _mapping.MapDesktop(desktopX, desktopY);
            for (var corner = 0; corner < 4; corner++)
                if (zones[corner].Contains(point)) PointerCorners |= 1 << corner;
            // Outside zoom, pointer contact is reported only in PointerCorners, and RawBusy
            // applies the dwell rule to it.
            if (zoomed) Busy |= PointerCorners;
            return point;
        }
        public void Need(SKRect area)
        {
            for (var corner = 0; corner < 4; corner++) if (zones[corner].IntersectsWith(area)) Busy |= 1 << corner;
        }
        /// <summary>
        /// The spot is a square centered on the point, twice the spot size on a side.
        /// </summary>
        public void NeedSpot(SKPoint point) => Need(new SKRect(point.X - spot, point.Y - spot, point.X + spot, point.Y + spot));
        public void NeedDesktopSpot(int desktopX, int desktopY) => NeedSpot(_mapping.MapDesktop(desktopX, desktopY));
        public void NeedOverlays(RecordingCaptionEdit[] captions, RecordingRegionEffect[] effects, long time)
        {
            // Caption boxes are fractions of the output frame. Effect boxes are fractions of the
            // source and map through the current zoom.
            foreach (var caption in captions)
                if (caption.IsVisibleAt(time)) Need(new SKRect((float)(caption.X * width), (float)(caption.Y * height), (float)((caption.X + caption.Width) * width), (float)((caption.Y + caption.Height) * height)));
            foreach (var effect in effects)
                if (effect.IsVisibleAt(time))
                {
                    var from = FromSource(effect.X, effect.Y);
                    var to = FromSource(effect.X + effect.Width, effect.Y + effect.Height);
                    // Standardized orders the edges so that IntersectsWith sees a non-negative
                    // rectangle whatever the mapping does to the corners.
                    Need(new SKRect(from.X, from.Y, to.X, to.Y).Standardized);
                }
        }
    }
}
