/*
 * Turns pointer positions on the editor timeline into source timestamps and works out which clip,
 * gap, zoom segment, shortcut badge, caption or region effect lies under a point. Drag starts and
 * durations are snapped to frame boundaries, and body drags can also snap magnetically to other
 * items' edges. Cut and seek requests are raised from these results. ResolveLayout rebuilds every
 * track rectangle on each call from the control size, the parent's horizontal scroll and the
 * stored vertical offset. ResolveTrackRowTops supplies the row offsets that layout, the scroll
 * limits and EnsureRegionEffectVisible all share, so the three stay consistent.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    /// <summary>
    /// Finds the start for dragging a whole item body, keeping the item's length fixed. The start
    /// is clamped so the item stays inside the source range. With magnetic snapping on, either the
    /// item's start or its end may lock onto a nearby edge. Example: range 0..1000, duration 300,
    /// so latestStart is 700. A pointer at 500 with offset 100 requests 400. A candidate edge at
    /// 800 near the item's end then yields start 500. feedbackTimestamp reports the edge that
    /// matched, which is not always the returned start.
    /// </summary>
    private long ResolveBodyDragStartTimestamp(
        int pointerX,
        RectangleF laneBounds,
        RecordingTimelineCutTargetKind targetKind,
        Guid targetId,
        long pointerOffset100Nanoseconds,
        long rangeDuration100Nanoseconds,
        out bool magneticSnap,
        out long feedbackTimestamp100Nanoseconds)
    {
        var sourceRange = CurrentSourceRange;
        // The duration is at least 1, so the next Math.Clamp never gets a maximum below its
        // minimum, which would throw.
        var sourceDuration = Math.Max(1L, sourceRange.Duration100Nanoseconds);
        var duration = Math.Clamp(rangeDuration100Nanoseconds, 1L, sourceDuration);
        // This is the last start that still fits the whole duration before the exclusive end. The
        // Max keeps it at or above the range start.
        var latestStart = Math.Max(sourceRange.Start100Nanoseconds, sourceRange.End100NanosecondsExclusive - duration);
        var pointerTimestamp = PositionToSourceTimestamp(pointerX, laneBounds);
        var requestedStart = pointerTimestamp - pointerOffset100Nanoseconds < sourceRange.Start100Nanoseconds
            ? sourceRange.Start100Nanoseconds
            : pointerTimestamp - pointerOffset100Nanoseconds;
        // Frame snapping clamps only to the range end, so the result is clamped again to
        // latestStart to keep the item's end inside the range.
        var start = Math.Clamp(SnapSourceTimestampToFrame(requestedStart), sourceRange.Start100Nanoseconds, latestStart);
        magneticSnap = false;
        feedbackTimestamp100Nanoseconds = start;
        // Holding Shift bypasses magnetic snapping for this drag, leaving only frame snapping.
        if (!_magneticSnappingEnabled || (ModifierKeys & Keys.Shift) == Keys.Shift)
        {
            return start;
        }

        var startPosition = SourceTimestampToPosition(start, laneBounds);
        var endPosition = SourceTimestampToPosition(start + duration, laneBounds);
        // One best distance is shared by start and end matches, so the nearest edge of either kind
        // wins. With strict less-than, the first candidate found wins a tie.
        var bestDistance = float.MaxValue;
        var bestStart = start;
        foreach (var candidate in EnumerateEdgeSnapCandidates(targetKind, targetId))
        {
            var snapped = SnapSourceTimestampToFrame(candidate);
            var snappedPosition = SourceTimestampToPosition(snapped, laneBounds);
            var startDistance = Math.Abs(startPosition - snappedPosition);
            // The start can lock only onto candidates that are themselves valid starts within the
            // source range.
            if (snapped >= sourceRange.Start100Nanoseconds && snapped <= latestStart
                && startDistance <= EdgeSnapThresholdPixels && startDistance < bestDistance)
            {
                bestDistance = startDistance;
                bestStart = snapped;
                feedbackTimestamp100Nanoseconds = snapped;
                magneticSnap = true;
            }

            var endDistance = Math.Abs(endPosition - snappedPosition);
            // To align the item's end with the candidate, its start moves back by the duration.
            // Example: candidate 800 and duration 300 give start 500.
            var alignedStart = snapped - duration;
            if (alignedStart >= sourceRange.Start100Nanoseconds && alignedStart <= latestStart
                && endDistance <= EdgeSnapThresholdPixels && endDistance < bestDistance)
            {
                bestDistance = endDistance;
                bestStart = alignedStart;
                feedbackTimestamp100Nanoseconds = snapped;
                magneticSnap = true;
            }
        }

        return bestStart;
    }

    /// <summary>
    /// Lazily yields candidate edge times: the playhead mapped into source time, then the start and
    /// end of every video clip, zoom segment, shortcut badge, caption and region effect. The item
    /// being dragged is left out, matched by both kind and id, so it can't snap to itself.
    /// Duplicate times can appear and are harmless to the caller's nearest-distance search. The
    /// zoom segments are rebuilt only when enumeration reaches that loop.
    /// </summary>
    private IEnumerable<long> EnumerateEdgeSnapCandidates(RecordingTimelineCutTargetKind targetKind, Guid targetId)
    {
        yield return ProjectToSourceTimestamp(_currentPosition100Nanoseconds);
        foreach (var clip in _videoClips)
        {
            if (targetKind != RecordingTimelineCutTargetKind.VideoClip || clip.Id != targetId)
            {
                yield return clip.Start100Nanoseconds;
                yield return clip.End100NanosecondsExclusive;
            }
        }
        foreach (var segment in BuildZoomSegments())
        {
            if (targetKind != RecordingTimelineCutTargetKind.Zoom || segment.PrimaryKeyframeId != targetId)
            {
                yield return segment.Start100Nanoseconds;
                yield return segment.End100Nanoseconds;
            }
        }
        foreach (var badge in _shortcutBadges)
        {
            if (targetKind != RecordingTimelineCutTargetKind.Shortcut || badge.Id != targetId)
            {
                yield return badge.Start100Nanoseconds;
                yield return badge.End100NanosecondsExclusive;
            }
        }
        foreach (var caption in _captions)
        {
            if (targetKind != RecordingTimelineCutTargetKind.Caption || caption.Id != targetId)
            {
                yield return caption.Start100Nanoseconds;
                yield return caption.End100NanosecondsExclusive;
            }
        }
        foreach (var effect in _regionEffects)
        {
            if (targetKind != RecordingTimelineCutTargetKind.RegionEffect || effect.Id != targetId)
            {
                yield return effect.Start100Nanoseconds;
                yield return effect.End100NanosecondsExclusive;
            }
        }
    }

    /// <summary>
    /// Rounds a source timestamp to the nearest multiple of the frame duration, counted from zero
    /// and not from the range start, with halves rounding away from zero. The value is clamped
    /// before and after rounding, because rounding can step past either range bound. Example: frame
    /// 333333 and timestamp 500000 give a ratio of 1.5, which rounds to 2, returning 666666. An
    /// empty or negative range returns its start.
    /// </summary>
    private long SnapSourceTimestampToFrame(long timestamp100Nanoseconds)
    {
        var sourceRange = CurrentSourceRange;
        if (sourceRange.Duration100Nanoseconds <= 0L)
        {
            return sourceRange.Start100Nanoseconds;
        }

        // A minimum frame duration of 1 prevents division by zero when no frame rate has been set.
        var frameDuration = Math.Max(1L, _frameDuration100Nanoseconds);
        var clamped = Math.Clamp(timestamp100Nanoseconds, sourceRange.Start100Nanoseconds, sourceRange.End100NanosecondsExclusive);
        // The checked multiply throws OverflowException instead of wrapping if the rounded frame
        // count times the frame duration leaves the long range.
        var snapped = checked((long)Math.Round(clamped / (double)frameDuration, MidpointRounding.AwayFromZero) * frameDuration);
        return Math.Clamp(snapped, sourceRange.Start100Nanoseconds, sourceRange.End100NanosecondsExclusive);
    }

    /// <summary>
    /// Works like SnapSourceTimestampToFrame, but over the project timeline 0..duration. A zero or
    /// negative duration returns 0.
    /// </summary>
    private long SnapTimestampToFrame(long timestamp100Nanoseconds)
    {
        var duration = Math.Max(0L, _duration100Nanoseconds);
        if (duration == 0L)
        {
            return 0L;
        }

        var frameDuration = Math.Max(1L, _frameDuration100Nanoseconds);
        var clamped = Math.Clamp(timestamp100Nanoseconds, 0L, duration);
        var snapped = checked((long)Math.Round(clamped / (double)frameDuration, MidpointRounding.AwayFromZero) * frameDuration);
        return Math.Clamp(snapped, 0L, duration);
    }

    /// <summary>
    /// Rounds a transition length to whole frames, keeping it at least one frame and at most the
    /// maximum. Example: frame 333333, maximum 1000000 and request 500000 give 1.5 frames, which
    /// rounds to 2, returning 666666.
    /// </summary>
    private long SnapTransitionDurationToFrame(long duration100Nanoseconds, long maximumDuration100Nanoseconds)
    {
        var maximum = Math.Max(1L, maximumDuration100Nanoseconds);
        var frameDuration = Math.Max(1L, _frameDuration100Nanoseconds);
        // When the maximum is one frame or less, Math.Clamp below would get a minimum above its
        // maximum, so the maximum is returned directly.
        if (maximum <= frameDuration)
        {
            return maximum;
        }

        var frames = Math.Max(1L, (long)Math.Round(Math.Clamp(duration100Nanoseconds, 1L, maximum) / (double)frameDuration, MidpointRounding.AwayFromZero));
        // If frames times frameDuration would overflow, the maximum is used instead of the
        // product.
        return Math.Clamp(frames > long.MaxValue / frameDuration ? maximum : frames * frameDuration, frameDuration, maximum);
    }

    /// <summary>
    /// Reports whether a point is on the left or right edge of a range. The point must lie
    /// vertically within S(2f) of the range and horizontally within SegmentEdgeHitWidth of an edge.
    /// The left edge is tested first, so on a range narrow enough for both tolerances to overlap,
    /// Start wins.
    /// </summary>
    private bool TryHitRangeEdge(RectangleF bounds, Point point, out ZoomEdgeDragMode edgeMode)
    {
        edgeMode = ZoomEdgeDragMode.None;
        if (point.Y < bounds.Top - S(2f) || point.Y > bounds.Bottom + S(2f))
        {
            return false;
        }
        if (Math.Abs(point.X - bounds.Left) <= SegmentEdgeHitWidth)
        {
            edgeMode = ZoomEdgeDragMode.Start;
            return true;
        }
        if (Math.Abs(point.X - bounds.Right) <= SegmentEdgeHitWidth)
        {
            edgeMode = ZoomEdgeDragMode.End;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Finds the video clip under a point. Points left of the rows viewport lie under the pinned
    /// track headers and are ignored.
    /// </summary>
    private bool TryHitVideoClip(TimelineLayout layout, Point point, out Guid clipId)
    {
        clipId = Guid.Empty;
        if (!layout.VideoBounds.Contains(point) || point.X < layout.RowsViewport.Left)
        {
            return false;
        }

        var projectTimestamp = PositionToTimestamp(point.X, layout.VideoBounds);
        // Project time before _sourceOffset100Nanoseconds has no clip to hit. With
        // TitleCardIsOutro, neither does project time at or after the first value of
        // TitleCardRange().
        if (projectTimestamp < _sourceOffset100Nanoseconds || TitleCardIsOutro && projectTimestamp >= TitleCardRange().Item1)
        {
            return false;
        }

        var timestamp = PositionToSourceTimestamp(point.X, layout.VideoBounds);
        var sourceRange = CurrentSourceRange;
        // The clip end is exclusive, so a point mapped exactly to the source range's end would
        // match nothing. The second clause lets a clip reaching that end claim it, which keeps the
        // last pixel hittable. The first match in _videoClips order is used.
        var clip = _videoClips.FirstOrDefault(item =>
            item.Contains(timestamp)
            || timestamp == sourceRange.End100NanosecondsExclusive
               && item.Start100Nanoseconds < sourceRange.End100NanosecondsExclusive
               && item.End100NanosecondsExclusive >= sourceRange.End100NanosecondsExclusive);
        if (clip is null)
        {
            return false;
        }

        clipId = clip.Id;
        return true;
    }

    /// <summary>
    /// Returns the first gap from EnumerateVideoGaps whose rectangle contains the point. Each
    /// rectangle is inset S(3f) from the lane's top and bottom and is at least 1 wide.
    /// </summary>
    private bool TryHitVideoGap(TimelineLayout layout, Point point, out TimelineGap gap)
    {
        gap = default;
        if (!layout.VideoBounds.Contains(point) || point.X < layout.RowsViewport.Left)
        {
            return false;
        }

        foreach (var candidate in EnumerateVideoGaps())
        {
            var left = SourceTimestampToPosition(candidate.Start100Nanoseconds, layout.VideoBounds);
            var right = SourceEndTimestampToPosition(candidate.End100Nanoseconds, layout.VideoBounds);
            var gapBounds = new RectangleF(
                left,
                layout.VideoBounds.Top + S(3f),
                Math.Max(1f, right - left),
                Math.Max(1f, layout.VideoBounds.Height - S(6f)));
            if (gapBounds.Contains(point))
            {
                gap = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Scans badges from last to first, so later entries in _shortcutBadges win where hit areas
    /// overlap. Each badge's hit area is widened to at least S(8f) so very short badges stay
    /// clickable.
    /// </summary>
    private bool TryHitShortcut(TimelineLayout layout, Point point, out Guid badgeId)
    {
        badgeId = Guid.Empty;
        if (!layout.ShortcutBounds.Contains(point) || point.X < layout.RowsViewport.Left)
        {
            return false;
        }

        for (var index = _shortcutBadges.Length - 1; index >= 0; index--)
        {
            var badge = _shortcutBadges[index];
            if (ExpandTimelineHitBounds(ResolveShortcutBadgeBounds(badge, layout.ShortcutBounds), layout.ShortcutBounds, S(8f)).Contains(point))
            {
                badgeId = badge.Id;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same last-to-first scan and S(8f) minimum hit width as TryHitShortcut, applied to
    /// caption bounds.
    /// </summary>
    private bool TryHitCaption(TimelineLayout layout, Point point, out Guid captionId)
    {
        captionId = Guid.Empty;
        if (!layout.CaptionBounds.Contains(point) || point.X < layout.RowsViewport.Left)
        {
            return false;
        }

        for (var index = _captions.Length - 1; index >= 0; index--)
        {
            var caption = _captions[index];
            if (ExpandTimelineHitBounds(ResolveCaptionBounds(caption, layout.CaptionBounds), layout.CaptionBounds, S(8f)).Contains(point))
            {
                captionId = caption.Id;
                return true;
            }
        }

        return false;
    }

    private void DrawRangeHandles(Graphics graphics, RectangleF bounds, TimelinePaintColors colors, float grow = 0f)
    {
        using var pen = new Pen(colors.SelectedText, 2f + grow)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        var top = bounds.Top + S(4f);
        var bottom = bounds.Bottom - S(4f);
        graphics.DrawLine(pen, bounds.Left + 3f, top, bounds.Left + 3f, bottom);
        graphics.DrawLine(pen, bounds.Right - 3f, top, bounds.Right - 3f, bottom);
    }

    /// <summary>
    /// Checks the effect rows in order and returns the first hit. A hit on a row's header selects
    /// that row's effect even though the header lies left of the rows viewport. A hit in the lane
    /// must be inside the viewport and within the effect's time span, widened to at least S(8f).
    /// Rows without an effect are skipped.
    /// </summary>
    private bool TryHitRegionEffect(TimelineLayout layout, Point point, out Guid effectId)
    {
        effectId = Guid.Empty;
        foreach (var row in layout.EffectRows)
        {
            var effect = row.Effect;
            if (effect is null)
            {
                continue;
            }

            if (row.HeaderBounds.Contains(point))
            {
                effectId = effect.Id;
                return true;
            }

            if (!row.LaneBounds.Contains(point) || point.X < layout.RowsViewport.Left)
            {
                continue;
            }

            var left = SourceTimestampToPosition(effect.Start100Nanoseconds, row.LaneBounds);
            var right = SourceEndTimestampToPosition(effect.End100NanosecondsExclusive, row.LaneBounds);
            var effectBounds = new RectangleF(
                left,
                row.LaneBounds.Top + S(2f),
                Math.Max(1f, right - left),
                Math.Max(1f, row.LaneBounds.Height - S(4f)));
            if (ExpandTimelineHitBounds(effectBounds, row.LaneBounds, S(8f)).Contains(point))
            {
                effectId = effect.Id;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Raises CutRequested for the point. It does nothing outside the horizontal rows viewport, on
    /// the intro lane, or on the video lane before the source offset. A specific target is tried
    /// first. Otherwise, any point within the track's horizontal span gives a cut with kind None
    /// and an empty id at the source timestamp under the pointer.
    /// </summary>
    private void RequestTimelineCut(TimelineLayout layout, Point point)
    {
        if (point.X < layout.RowsViewport.Left || point.X > layout.RowsViewport.Right)
        {
            return;
        }
        if (layout.IntroBounds.Contains(point))
        {
            return;
        }
        if (layout.VideoBounds.Contains(point) && PositionToTimestamp(point.X, layout.VideoBounds) < _sourceOffset100Nanoseconds)
        {
            return;
        }

        if (TryResolveCutTarget(layout, point, out var targetKind, out var targetId, out var timestamp))
        {
            CutRequested?.Invoke(this, new RecordingTimelineCutRequestedEventArgs(targetKind, targetId, timestamp));
            return;
        }

        if (point.X >= layout.TrackBounds.Left && point.X <= layout.TrackBounds.Right)
        {
            var trackTimestamp = PositionToSourceTimestamp(point.X, layout.TrackBounds);
            CutRequested?.Invoke(this, new RecordingTimelineCutRequestedEventArgs(RecordingTimelineCutTargetKind.None, Guid.Empty, trackTimestamp));
        }
    }

    /// <summary>
    /// Resolves targets in a fixed order: video clip, then zoom segment, then region effect rows.
    /// The first match wins. Every returned timestamp is the source timestamp under the pointer,
    /// measured in the matched lane.
    /// </summary>
    private bool TryResolveCutTarget(TimelineLayout layout, Point point, out RecordingTimelineCutTargetKind targetKind, out Guid targetId, out long timestamp)
    {
        targetKind = RecordingTimelineCutTargetKind.None;
        targetId = Guid.Empty;
        timestamp = 0L;
        if (layout.VideoBounds.Contains(point) && TryHitVideoClip(layout, point, out var clipId))
        {
            targetKind = RecordingTimelineCutTargetKind.VideoClip;
            targetId = clipId;
            timestamp = PositionToSourceTimestamp(point.X, layout.VideoBounds);
            return true;
        }

        // The index from TryHitZoom is checked against _zoomKeyframes before it is used to find
        // the segment that contains that keyframe.
        if (layout.ZoomBounds.Contains(point) &&
            TryHitZoom(layout, point, out var keyframeIndex) &&
            keyframeIndex >= 0 && keyframeIndex < _zoomKeyframes.Length)
        {
            var segment = BuildZoomSegments().FirstOrDefault(candidate => candidate.Keyframes.Any(item => item.OriginalIndex == keyframeIndex));
            // A segment with an empty primary keyframe id is not treated as a cut target. This
            // also rejects the default value when no segment contains the keyframe.
            if (segment.PrimaryKeyframeId != Guid.Empty)
            {
                targetKind = RecordingTimelineCutTargetKind.Zoom;
                targetId = segment.PrimaryKeyframeId;
                timestamp = PositionToSourceTimestamp(point.X, layout.ZoomBounds);
                return true;
            }
        }

        foreach (var row in layout.EffectRows)
        {
            var effect = row.Effect;
            if (effect is null || !row.LaneBounds.Contains(point))
            {
                continue;
            }

            var effectTimestamp = PositionToSourceTimestamp(point.X, row.LaneBounds);
            // An effect row gives a target only when IsVisibleAt accepts the pointer's source
            // timestamp. Lane hits outside that are not cuts on that effect.
            if (effect.IsVisibleAt(effectTimestamp))
            {
                targetKind = RecordingTimelineCutTargetKind.RegionEffect;
                targetId = effect.Id;
                timestamp = effectTimestamp;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds zoom segments over the source duration (at least 1) from a RecordingCameraTrack made
    /// from _zoomKeyframes. Each segment's keyframe ids are mapped back to their array indexes, and
    /// ids not found are dropped. Segments whose primary keyframe is missing from the array are
    /// removed. The list is rebuilt on every call, with a linear search per id.
    /// </summary>
    private List<ZoomSegment> BuildZoomSegments()
    {
        var track = new RecordingCameraTrack(_zoomKeyframes.Length != 0, _zoomKeyframes);
        return track.BuildSegments(Math.Max(1L, SourceDuration100Nanoseconds))
            .Select(segment =>
            {
                var keyframes = segment.KeyframeIds
                    .Select(id =>
                    {
                        var index = Array.FindIndex(_zoomKeyframes, item => item.Id == id);
                        return index < 0
                            ? (IndexedKeyframe?)null
                            : new IndexedKeyframe(index, _zoomKeyframes[index]);
                    })
                    .Where(item => item.HasValue)
                    .Select(item => item.Value)
                    .ToArray();
                var primaryIndex = Array.FindIndex(_zoomKeyframes, item => item.Id == segment.PrimaryKeyframeId);
                return new ZoomSegment(
                    segment.PrimaryKeyframeId,
                    primaryIndex,
                    segment.Start100Nanoseconds,
                    segment.End100Nanoseconds,
                    segment.Scale,
                    segment.IsManual,
                    keyframes);
            })
            .Where(segment => segment.PrimaryKeyframeIndex >= 0)
            .ToList();
    }

    /// <summary>
    /// Maps a segment's time span to lane pixels, inset S(4f) from the lane's top and bottom. Width
    /// is at least 1, so zero-length segments still get a rectangle.
    /// </summary>
    private RectangleF ResolveSegmentBounds(ZoomSegment segment, RectangleF laneBounds)
    {
        var left = SourceTimestampToPosition(segment.Start100Nanoseconds, laneBounds);
        var right = SourceEndTimestampToPosition(segment.End100Nanoseconds, laneBounds);
        return new RectangleF(left, laneBounds.Top + S(4f), Math.Max(1f, right - left), laneBounds.Height - S(8f));
    }

    /// <summary>
    /// Widens a rectangle narrower than minimumWidth around its own center, keeping it inside the
    /// lane horizontally. Example: lane 0..500, visual 100..102, minimum 8 gives 97..105. Visual
    /// 499..500 first gives right 500, and then left is pulled back to 492. A lane narrower than
    /// the minimum yields the lane's width. Empty rectangles come back unchanged.
    /// </summary>
    private static RectangleF ExpandTimelineHitBounds(RectangleF visualBounds, RectangleF laneBounds, float minimumWidth)
    {
        if (visualBounds.IsEmpty || visualBounds.Width >= minimumWidth)
        {
            return visualBounds;
        }

        var center = visualBounds.Left + visualBounds.Width / 2f;
        var left = Math.Max(laneBounds.Left, center - minimumWidth / 2f);
        var right = Math.Min(laneBounds.Right, left + minimumWidth);
        // Left is recomputed after right is clamped, so a rectangle at the lane's right end shifts
        // inward instead of shrinking.
        left = Math.Max(laneBounds.Left, right - minimumWidth);
        return new RectangleF(left, visualBounds.Top, Math.Max(1f, right - left), visualBounds.Height);
    }

    private TimelineLayout ResolveLayout()
    {
        // Padding is capped at a quarter of the width, so narrow controls keep room for lanes.
        var padding = Math.Min(HorizontalPadding, Math.Max(0, Width / 4));
        var right = Math.Max(padding + 1, Width - padding);
        float headerWidth = TrackHeaderWidth;
        // AutoScrollPosition.X is negative when scrolled, so it is negated to get the scrolled
        // distance. Adding it to headerLeft keeps the headers pinned while the lanes, positioned
        // from padding alone, scroll with the content.
        var scrollX = Parent is ScrollableControl scrollable ? Math.Max(0, -scrollable.AutoScrollPosition.X) : 0;
        var headerLeft = padding + scrollX;
        // The visible right edge in control coordinates is the scroll distance plus the parent's
        // client width, capped at the lanes' right end.
        var viewportRight = Parent is { } parent
            ? Math.Min(right, scrollX + Math.Max(1, parent.ClientSize.Width))
            : right;
        var cornerBounds = new RectangleF(headerLeft, 0f, headerWidth, HeaderHeight);
        // laneLeft is kept at least 1 left of right, so laneWidth stays positive.
        var laneLeft = Math.Min(right - 1f, padding + headerWidth + TrackHeaderGap);
        var laneWidth = Math.Max(1f, right - laneLeft);
        var rulerBounds = new RectangleF(laneLeft, 0f, laneWidth, HeaderHeight);
        var rowsLeft = headerLeft + headerWidth + TrackHeaderGap;
        var rowsViewport = new RectangleF(
            rowsLeft,
            HeaderHeight,
            Math.Max(1f, viewportRight - rowsLeft),
            Math.Max(1f, Height - HeaderHeight));
        var maximumVerticalScroll = CalculateMaximumVerticalScroll((int)Math.Floor(rowsViewport.Height));
        // The offset is clamped here only for this layout. The field keeps its value until
        // ClampVerticalScroll or SetVerticalScrollOffset runs.
        var verticalScroll = Math.Clamp(_verticalScrollOffset, 0, maximumVerticalScroll);
        var rowTops = ResolveTrackRowTops();
        float rowsTop = HeaderHeight - verticalScroll;

        var videoHeaderBounds = new RectangleF(headerLeft, rowsTop, headerWidth, VideoTrackHeight);
        var videoBounds = new RectangleF(laneLeft, rowsTop, laneWidth, VideoTrackHeight);
        var emptyBounds = RectangleF.Empty;
        var videoContentBounds = videoBounds;

        var audioTop = rowsTop + rowTops.Audio;
        var audioHeaderBounds = new RectangleF(headerLeft, audioTop, headerWidth, AudioTrackHeight);
        var audioBounds = new RectangleF(laneLeft, audioTop, laneWidth, AudioTrackHeight);

        var webcamTop = rowsTop + rowTops.Webcam;
        var webcamHeaderBounds = new RectangleF(headerLeft, webcamTop, headerWidth, WebcamTrackHeight);
        var webcamBounds = new RectangleF(laneLeft, webcamTop, laneWidth, WebcamTrackHeight);

        var zoomTop = rowsTop + rowTops.Zoom;
        var zoomHeaderBounds = new RectangleF(headerLeft, zoomTop, headerWidth, ZoomTrackHeight);
        var zoomBounds = new RectangleF(laneLeft, zoomTop, laneWidth, ZoomTrackHeight);

        var captionTop = rowsTop + rowTops.Caption;
        var captionHeaderBounds = new RectangleF(headerLeft, captionTop, headerWidth, CaptionTrackHeight);
        var captionBounds = new RectangleF(laneLeft, captionTop, laneWidth, CaptionTrackHeight);

        var introTop = rowsTop + rowTops.Intro;
        var introHeaderBounds = new RectangleF(headerLeft, introTop, headerWidth, IntroTrackHeight);
        var introBounds = new RectangleF(laneLeft, introTop, laneWidth, IntroTrackHeight);

        var shortcutTop = rowsTop + rowTops.Shortcut;
        var shortcutHeaderBounds = new RectangleF(headerLeft, shortcutTop, headerWidth, ShortcutTrackHeight);
        var shortcutBounds = new RectangleF(laneLeft, shortcutTop, laneWidth, ShortcutTrackHeight);

        var effectsTop = rowsTop + rowTops.Effects;
        var effectRows = new List<EffectRowLayout>(_regionEffects.Length);
        for (var index = 0; index < _regionEffects.Length; index++)
        {
            // The effect row pitch of EffectTrackHeight plus LaneGap must match
            // ResolveTrackRowTops and EnsureRegionEffectVisible, or hit tests and scrolling would
            // disagree.
            var rowTop = effectsTop + index * (EffectTrackHeight + LaneGap);
            effectRows.Add(new EffectRowLayout(
                _regionEffects[index],
                new RectangleF(headerLeft, rowTop, headerWidth, EffectTrackHeight),
                new RectangleF(laneLeft, rowTop, laneWidth, EffectTrackHeight)));
        }

        // TrackBounds covers the lane span below the ruler for the full viewport height. It is
        // used for the playhead and for fallback cuts.
        var trackBounds = new RectangleF(laneLeft, HeaderHeight, laneWidth, rowsViewport.Height);
        return new TimelineLayout(
            cornerBounds,
            rulerBounds,
            trackBounds,
            rowsViewport,
            emptyBounds,
            videoContentBounds,
            videoHeaderBounds,
            videoBounds,
            audioHeaderBounds,
            audioBounds,
            webcamHeaderBounds,
            webcamBounds,
            introHeaderBounds,
            introBounds,
            captionHeaderBounds,
            captionBounds,
            zoomHeaderBounds,
            zoomBounds,
            shortcutHeaderBounds,
            shortcutBounds,
            effectRows,
            maximumVerticalScroll);
    }

    /// <summary>
    /// Computes each row's top relative to the top of the rows area, before vertical scroll, with
    /// the video row at 0. Next adds no gap after a row of zero or negative height, so hidden
    /// tracks take no space. Example: video 40 and gap 4 put audio at 44. An audio height of 0 puts
    /// webcam at 44 too. The zoom row always takes its height plus a gap, and SubtitleLaneSpan is
    /// added as well before the caption row.
    /// </summary>
    private TrackRowTops ResolveTrackRowTops()
    {
        int Next(int top, int height) => height <= 0 ? top : top + height + LaneGap;

        var audio = VideoTrackHeight + LaneGap;
        var webcam = Next(audio, AudioTrackHeight);
        var zoom = Next(webcam, WebcamTrackHeight);
        var caption = zoom + ZoomTrackHeight + LaneGap + SubtitleLaneSpan;
        var intro = Next(caption, CaptionTrackHeight);
        var shortcut = Next(intro, IntroTrackHeight);
        var effects = Next(shortcut, ShortcutTrackHeight);
        // The content height runs to the end of the last effect row. One trailing LaneGap is
        // removed, then BottomPadding is added.
        var contentHeight = effects + _regionEffects.Length * (EffectTrackHeight + LaneGap) - LaneGap + BottomPadding;
        return new TrackRowTops(audio, webcam, zoom, caption, intro, shortcut, effects, contentHeight);
    }

    /// <summary>
    /// Example: content 500 and viewport 300 allow a scroll of up to 200. Content shorter than the
    /// viewport gives 0.
    /// </summary>
    private int CalculateMaximumVerticalScroll(int viewportHeight) =>
        Math.Max(0, ResolveTrackRowTops().ContentHeight - Math.Max(1, viewportHeight));

    /// <summary>
    /// Uses the same viewport height that ResolveLayout derives, Height minus HeaderHeight and at
    /// least 1, so the stored offset matches the layout's clamp.
    /// </summary>
    private void ClampVerticalScroll()
    {
        _verticalScrollOffset = Math.Clamp(
            _verticalScrollOffset,
            0,
            CalculateMaximumVerticalScroll(Math.Max(1, Height - HeaderHeight)));
    }

    /// <summary>
    /// Repaints only a full-height strip centered on the playhead's project position, 2 ×
    /// PlayheadInvalidationHalo + 1 wide. The strip is intersected with the rows viewport's
    /// horizontal span and the client area. An empty client area or an empty intersection triggers
    /// no repaint.
    /// </summary>
    private void InvalidatePlayhead(long timestamp100Nanoseconds)
    {
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        var layout = ResolveLayout();
        var playheadBounds = Rectangle.Ceiling(new RectangleF(
            TimestampToPosition(timestamp100Nanoseconds, layout.TrackBounds) - PlayheadInvalidationHalo,
            0f,
            PlayheadInvalidationHalo * 2f + 1f,
            Height));
        var viewportBounds = Rectangle.Ceiling(new RectangleF(layout.RowsViewport.Left, 0f, layout.RowsViewport.Width, Height));
        var invalidBounds = Rectangle.Intersect(Rectangle.Intersect(playheadBounds, viewportBounds), ClientRectangle);
        if (!invalidBounds.IsEmpty)
        {
            Invalidate(invalidBounds);
        }
    }

    /// <summary>
    /// Clamps the value to the scroll range. An unchanged offset does nothing. Passing refresh
    /// false skips the repaint and the accessible description update, leaving them to the caller.
    /// </summary>
    private void SetVerticalScrollOffset(int value, bool refresh = true)
    {
        var offset = Math.Clamp(value, 0, CalculateMaximumVerticalScroll(Math.Max(1, Height - HeaderHeight)));
        if (_verticalScrollOffset == offset)
        {
            return;
        }

        _verticalScrollOffset = offset;
        if (refresh)
        {
            Invalidate();
            UpdateAccessibleDescription();
        }
    }

    /// <summary>
    /// An unknown id does nothing. The row top uses the same pitch as ResolveLayout, in unscrolled
    /// content coordinates.
    /// </summary>
    private void EnsureRegionEffectVisible(Guid effectId, bool refresh = true)
    {
        var index = Array.FindIndex(_regionEffects, effect => effect.Id == effectId);
        if (index < 0)
        {
            return;
        }

        var rowTop = ResolveTrackRowTops().Effects + index * (EffectTrackHeight + LaneGap);
        EnsureTrackRowVisible(rowTop, EffectTrackHeight, refresh);
    }

    /// <summary>
    /// Scrolls as little as possible. A row above the viewport is aligned to the top, a row below
    /// is aligned to the bottom, and otherwise the offset is left as is. Example: viewport 200,
    /// offset 0 and a row at 300..340 give offset 140.
    /// </summary>
    private void EnsureTrackRowVisible(int rowTop, int rowHeight, bool refresh = true)
    {
        var viewportHeight = Math.Max(1, Height - HeaderHeight);
        var rowBottom = rowTop + rowHeight;
        var offset = _verticalScrollOffset;
        if (rowTop < offset)
        {
            offset = rowTop;
        }
        else if (rowBottom > offset + viewportHeight)
        {
            offset = rowBottom - viewportHeight;
        }

        SetVerticalScrollOffset(offset, refresh);
    }

    /// <summary>
    /// The clamped timestamp is stored in CurrentPosition100Nanoseconds before SeekRequested is
    /// raised, so handlers see the updated position.
    /// </summary>
    private void RequestSeek(long timestamp100Nanoseconds)
    {
        var timestamp = ClampTimestamp(timestamp100Nanoseconds);
        CurrentPosition100Nanoseconds = timestamp;
        SeekRequested?.Invoke(this, new RecordingTimelineSeekRequestedEventArgs(timestamp));
    }

    /// <summary>
    /// An index that isn't selectable clears the selection only when it is a zoom selection,
    /// leaving other selection kinds in place. A valid index is stored as the keyframe's Id.
    /// </summary>
    private void SetSelectedZoomKeyframeIndex(int value)
    {
        var index = IsSelectableZoomKeyframe(value) ? value : -1;
        if (index < 0)
        {
            if (_selection is { Kind: RecordingEditorSelectionKind.Zoom })
            {
                Selection = null;
            }
            return;
        }

        Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.Zoom, _zoomKeyframes[index].Id);
    }
}
