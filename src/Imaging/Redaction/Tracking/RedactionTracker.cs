/*
 * Turns per-frame motion estimates and occasional confirmed text detections into a dense list of
 * opaque covers for each frame timestamp, and into keyframe tracks for export. Each Advance call
 * first moves every active track by the frame motion and widens it by a growing error margin. It
 * then either snaps tracks to fresh detections by same-kind overlap or, when the frame is
 * uncertain, holds a full-frame guard cover. The active list, the guard and the history share
 * TrackState objects, so ended tracks keep their keyframes for ExportTracks. Calls must come in
 * strictly increasing timestamp order.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction.Tracking;

/// <summary>An opaque cover emitted for one frame timestamp.</summary>
internal readonly record struct TrackedRedactionBox(
    Guid TrackId,
    AnnotationRect Box,
    RedactionFill Fill,
    bool Uncertain);

/// <summary>One dense frame whose effective time is its upper bound.</summary>
internal sealed record RedactionTrackingFrame(
    TimeSpan Timestamp,
    IReadOnlyList<TrackedRedactionBox> Covers,
    bool RequiresDetection,
    bool FullFrameGuard);

/// <summary>
/// Converts sparse detector observations into dense, inspectable redaction
/// boxes. Additive errors and abnormal motion grow predictions only; no
/// congealing resampler can make a thin correlated cover vanish.
/// </summary>
internal sealed class RedactionTracker
{
    private readonly int _width;
    private readonly int _height;
    private readonly int _keyframeInterval;
    private readonly RedactionFill _fill;
    private readonly AnnotationRect _frame;
    /// <summary>
    /// Tracks still being propagated; a track leaves this list when a confirmation pass does not
    /// match it.
    /// </summary>
    private readonly List<TrackState> _active = [];
    /// <summary>
    /// Every track ever created, guard tracks included, in creation order, so ended tracks stay
    /// exportable.
    /// </summary>
    private readonly List<TrackState> _history = [];
    /// <summary>
    /// Full-frame cover held while tracking is uncertain; at most one exists, and the next usable
    /// confirmation ends it.
    /// </summary>
    private TrackState? _guard;
    /// <summary>
    /// MinValue lets any non-negative first timestamp pass the strictly-increasing check.
    /// </summary>
    private TimeSpan _timestamp = TimeSpan.MinValue;
    private int _framesSinceDetection;
    /// <summary>
    /// False until the first usable confirmation, so every earlier frame is uncertain and guarded.
    /// </summary>
    private bool _confirmed;

    public RedactionTracker(int width, int height, int keyframeInterval = 15, RedactionFill? fill = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(keyframeInterval);

        _width = width;
        _height = height;
        _keyframeInterval = keyframeInterval;
        _frame = new AnnotationRect(0, 0, width, height);
        // Default cover is opaque black in Secure mode; a fill whose mode lies outside the
        // Secure..Bright range is rejected below.
        _fill = fill ?? new RedactionFill(PrivacyMode.Secure, 0xFF000000, 0xFF000000, false);
        if (_fill.Mode is not (>= PrivacyMode.Secure and <= PrivacyMode.Bright))
        {
            throw new ArgumentException("Recording tracking requires an opaque cover fill.", nameof(fill));
        }
    }

    /// <summary>
    /// Detections are frame-synchronous confirmations. Match them by IoU
    /// against tracks of the same kind. Never smooth or congeal.
    /// </summary>
    public RedactionTrackingFrame Advance(
        TimeSpan timestamp,
        FrameMotionEstimate motion,
        bool sceneChanged = false,
        IReadOnlyList<SensitiveTextMatch>? confirmedDetections = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(timestamp, TimeSpan.Zero);
        if (timestamp <= _timestamp)
        {
            throw new ArgumentException("Tracking timestamps must increase.", nameof(timestamp));
        }

        _timestamp = timestamp;
        // Saturates at the interval, so it cannot overflow. With an interval of 15, the 15th frame
        // after a confirmation reaches the cap and is marked uncertain.
        _framesSinceDetection = Math.Min(_keyframeInterval, _framesSinceDetection + 1);

        // A scene cut makes the motion estimate meaningless, so tracks are not shifted and their
        // keyframes are marked uncertain.
        bool reliable = motion.IsReliable && !sceneChanged;
        bool leavesFrame = Propagate(motion, reliable);
        bool uncertain = !_confirmed || !reliable || leavesFrame || _guard is not null || _framesSinceDetection >= _keyframeInterval;

        // A usable detection list overrides every uncertainty reason for this frame. A supplied
        // but unusable list forces the guard even when motion alone was fine. A frame with no list
        // and no uncertainty shows only the tracks.
        if (confirmedDetections is not null && DetectionsAreUsable(confirmedDetections))
        {
            Confirm(confirmedDetections);
            uncertain = false;
        }
        else if (uncertain || confirmedDetections is not null)
        {
            uncertain = true;
            HoldGuard();
        }

        return Snapshot(uncertain);
    }

    private bool Propagate(FrameMotionEstimate motion, bool reliable)
    {
        bool outside = false;
        // Margin growth scales with the larger frame side: for 1920x1080, ceil(1920/192) = 10,
        // plus 2, gives 12 pixels per frame on each side.
        double addedError = Math.Max(1, Math.Ceiling(Math.Max(_width, _height) / 192.0)) + 2;

        foreach (TrackState track in _active)
        {
            AnnotationRect previousBox = track.Predicted;
            if (reliable)
            {
                // Only reliable motion shifts the prediction; otherwise the box stays put and only
                // the margin grows.
                track.Predicted = previousBox.Offset(motion.Dx, motion.Dy);
            }

            track.Error = Math.Min(Math.Max(_width, _height), track.Error + addedError);
            // Covering both the old and the new position keeps the previous area covered if the
            // motion estimate is wrong.
            AnnotationRect union = RedactionTrack.Union(previousBox, track.Predicted);
            AnnotationRect bounds = new(
                union.X - track.Error,
                union.Y - track.Error,
                union.Width + track.Error * 2,
                union.Height + track.Error * 2);
            // The flag accumulates across the loop, so once one track leaves the frame, that track
            // and every later one in this pass get uncertain keyframes.
            outside |= LeavesFrame(track.Predicted);
            AnnotationRect clipped = Clip(bounds);
            // Clipping empties a box pushed wholly off-frame, so the last keyframe box is reused.
            // Every track has a keyframe, because ConfirmBox adds one on creation.
            if (clipped.IsEmpty)
            {
                clipped = track.Keyframes[^1].Box;
                outside = true;
            }

            // ConfirmBox may later add a keyframe at the same timestamp, which replaces this
            // propagated one.
            track.Add(_timestamp, clipped, !reliable || outside);
        }

        return outside;
    }

    private bool DetectionsAreUsable(IReadOnlyList<SensitiveTextMatch> detections)
    {
        // All-or-nothing: one bad detection or box rejects the whole list. An empty list passes,
        // and confirming it ends every active track and the guard.
        foreach (SensitiveTextMatch detection in detections)
        {
            if (detection is null
                || detection.Boxes is null
                || detection.Boxes.Count == 0
                || !double.IsFinite(detection.Confidence)
                || detection.Confidence <= 0
                || detection.Confidence > 1)
            {
                return false;
            }

            foreach (ImagePixelRect source in detection.Boxes)
            {
                // ImagePixelRect is [left, top, right, bottom). A zero-width
                // boundary touch is not visible overlay evidence.
                if (source.IsEmpty || source.Right <= 0 || source.Bottom <= 0 || source.Left >= _width || source.Top >= _height)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private void Confirm(IReadOnlyList<SensitiveTextMatch> detections)
    {
        // Flags are reset so each track can be claimed by at most one box in this pass.
        foreach (TrackState track in _active)
        {
            track.Matched = false;
        }

        foreach (SensitiveTextMatch detection in detections)
        {
            foreach (ImagePixelRect source in detection.Boxes)
            {
                if (!source.IsEmpty)
                {
                    // Tracks match only within the same detection kind, compared by its string
                    // form.
                    ConfirmBox(detection.Kind.ToString(), new AnnotationRect(source.Left, source.Top, source.Width, source.Height));
                }
            }
        }

        // Iterating backwards keeps the indexes valid while removing. Unmatched tracks get an end
        // time but stay in history.
        for (int index = _active.Count - 1; index >= 0; index--)
        {
            TrackState track = _active[index];
            if (!track.Matched)
            {
                track.EndTime = _timestamp;
                _active.RemoveAt(index);
            }
        }

        if (_guard is not null)
        {
            _guard.EndTime = _timestamp;
            _guard = null;
        }

        _confirmed = true;
        _framesSinceDetection = 0;
    }

    private void ConfirmBox(string kind, AnnotationRect box)
    {
        box = Clip(box);
        if (box.IsEmpty)
        {
            throw new ArgumentException("Confirmed redaction boxes must intersect the source frame.", nameof(box));
        }

        TrackState? match = null;
        // Greedy match: best starts at 0, so a track needs positive overlap, and the first box
        // processed claims its best track even if a later box overlaps it more.
        double best = 0;
        foreach (TrackState track in _active)
        {
            if (track.Matched || track.Kind != kind)
            {
                continue;
            }

            // This is the keyframe just added by Propagate, so matching uses the inflated, clipped
            // prediction rather than the last confirmed box.
            double score = IntersectionScore(track.Keyframes[^1].Box, box);
            if (score > best)
            {
                best = score;
                match = track;
            }
        }

        // No overlapping track of this kind exists, so a new one starts in both the active list
        // and history.
        if (match is null)
        {
            match = new TrackState(kind, _fill, box);
            _active.Add(match);
            _history.Add(match);
        }

        // Snapping to the detection drops the accumulated margin, so the next frame grows from the
        // exact box.
        match.Predicted = box;
        match.Error = 0;
        match.Matched = true;
        match.Add(_timestamp, box, uncertain: false);
    }

    private void HoldGuard()
    {
        if (_guard is null)
        {
            // The guard always has no kind and its own opaque black Secure fill, whatever fill was
            // configured.
            _guard = new TrackState(null, new RedactionFill(PrivacyMode.Secure, 0xFF000000, 0xFF000000, false), _frame);
            _history.Add(_guard);
        }

        // Repeated holds add identical uncertain keyframes, and compaction folds them so a long
        // hold keeps only its first and latest keyframes.
        _guard.Add(_timestamp, _frame, uncertain: true);
    }

    private RedactionTrackingFrame Snapshot(bool requiresDetection)
    {
        // One slot per active track, plus a trailing slot for the guard when present.
        TrackedRedactionBox[] covers = new TrackedRedactionBox[_active.Count + (_guard is null ? 0 : 1)];
        for (int index = 0; index < _active.Count; index++)
        {
            TrackState track = _active[index];
            RedactionTrackKeyframe current = track.Keyframes[^1];
            covers[index] = new TrackedRedactionBox(track.Id, current.Box, track.Fill, current.Uncertain);
        }

        if (_guard is not null)
        {
            covers[^1] = new TrackedRedactionBox(_guard.Id, _frame, _guard.Fill, Uncertain: true);
        }

        return new RedactionTrackingFrame(_timestamp, covers, requiresDetection, _guard is not null);
    }

    /// <summary>
    /// Exports every track in creation order, including ended tracks and guards; EndTime stays null
    /// for tracks still active.
    /// </summary>
    public IReadOnlyList<RedactionTrack> ExportTracks()
    {
        RedactionTrack[] tracks = new RedactionTrack[_history.Count];
        for (int index = 0; index < tracks.Length; index++)
        {
            TrackState state = _history[index];
            tracks[index] = new RedactionTrack(state.Id, state.Kind, state.Fill, state.Keyframes.ToArray())
            {
                EndTime = state.EndTime
            };
        }

        return tracks;
    }

    /// <summary>
    /// Tests the unclipped prediction; touching an edge exactly counts as inside.
    /// </summary>
    private bool LeavesFrame(AnnotationRect box) =>
        box.Left < 0 || box.Top < 0 || box.Right > _width || box.Bottom > _height;

    /// <summary>
    /// Clamps each edge on its own, so a box entirely off one side collapses to zero width or
    /// height.
    /// </summary>
    private AnnotationRect Clip(AnnotationRect box)
    {
        double left = Math.Clamp(box.Left, 0, _width);
        double top = Math.Clamp(box.Top, 0, _height);
        double right = Math.Clamp(box.Right, 0, _width);
        double bottom = Math.Clamp(box.Bottom, 0, _height);
        return new AnnotationRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Intersection over union. Two 10x10 boxes offset by 5 horizontally give intersection 50 and
    /// union 150, a score of about 0.33. The union is floored at 1 so degenerate boxes never divide
    /// by zero.
    /// </summary>
    private static double IntersectionScore(AnnotationRect first, AnnotationRect last)
    {
        double width = Math.Max(0, Math.Min(first.Right, last.Right) - Math.Max(first.Left, last.Left));
        double height = Math.Max(0, Math.Min(first.Bottom, last.Bottom) - Math.Max(first.Top, last.Top));
        double intersection = width * height;
        double union = first.Width * first.Height + last.Width * last.Height - intersection;
        return intersection / Math.Max(1, union);
    }

    private sealed class TrackState
    {
        public TrackState(string? kind, RedactionFill fill, AnnotationRect box)
        {
            Id = Guid.NewGuid();
            Kind = kind;
            Fill = fill;
            Keyframes = [];
            Predicted = box;
        }

        public Guid Id { get; }
        public string? Kind { get; }
        public RedactionFill Fill { get; }
        public List<RedactionTrackKeyframe> Keyframes { get; }
        public AnnotationRect Predicted { get; set; }
        public double Error { get; set; }
        public bool Matched { get; set; }
        public TimeSpan? EndTime { get; set; }

        public void Add(TimeSpan timestamp, AnnotationRect bounds, bool uncertain)
        {
            RedactionTrackKeyframe next = new(timestamp, bounds, uncertain);
            // Keeps one keyframe per timestamp by replacing the previous one.
            if (Keyframes.Count > 0 && Keyframes[^1].Timestamp == timestamp)
            {
                Keyframes[^1] = next;
                return;
            }

            // If the previous keyframe lies on the straight line from the one before it to the new
            // one, it is redundant and gets overwritten.
            if (CanCompact(next))
            {
                Keyframes[^1] = next;
                return;
            }

            Keyframes.Add(next);
        }

        private bool CanCompact(RedactionTrackKeyframe next)
        {
            if (Keyframes.Count < 2)
            {
                return false;
            }

            RedactionTrackKeyframe first = Keyframes[^2];
            RedactionTrackKeyframe last = Keyframes[^1];
            // Compaction only spans runs with the same uncertainty flag, so certainty changes keep
            // their keyframes.
            if (first.Uncertain != last.Uncertain || last.Uncertain != next.Uncertain)
            {
                return false;
            }

            // The denominator is positive because timestamps strictly increase. Example: keyframes
            // at 0 s with x=0 and at 1 s with x=10, then a new one at 2 s with x=20, give fraction
            // 0.5 and expected x=10, so the 1 s keyframe is dropped.
            double fraction = (last.Timestamp - first.Timestamp).Ticks
                / (double)(next.Timestamp - first.Timestamp).Ticks;
            AnnotationRect expected = new(
                first.Box.X + (next.Box.X - first.Box.X) * fraction,
                first.Box.Y + (next.Box.Y - first.Box.Y) * fraction,
                first.Box.Width + (next.Box.Width - first.Box.Width) * fraction,
                first.Box.Height + (next.Box.Height - first.Box.Height) * fraction);
            // Exact equality, so any rounding drift keeps the keyframe.
            return expected == last.Box;
        }
    }
}
