/*
 * Handles hit-testing and drag updates on the recording timeline for several kinds of item: the
 * selected transition's duration handle, moving a transition to another boundary, the selected
 * zoom segment's edges, and the bodies and edges of captions, shortcut badges, region effects and
 * video clips. Each Try* hit test takes the current TimelineLayout and a pointer point, and
 * returns false when nothing is hit. UpdateTimelinePointerCursor runs several of these hit tests
 * in turn to pick the cursor. TryUpdateTransitionDurationDrag reads _draggingTransition* fields
 * that hold the same four values the duration-handle hit test returns: anchor, maximum, start side
 * and lane. ResolveEdgeDragTimestamp turns a pointer X into a frame-aligned source timestamp and
 * can pull it onto a nearby snap candidate.
 */
using System;
using System.Linq;
using GaldaVio.Core;
using Sd = System.Drawing;
using SysWin = System.Windows.Forms;

namespace GaldaVio.Windows;
internal sealed partial class RecordingEditorTimelineControl : SysWin.Control, IThemedControl
{
    /// <summary>
    /// Looks for the selected transition's duration handle, trying the video lane first and then
    /// the transition lane. On a hit it returns the transition and the anchor timestamp the
    /// duration is measured from. It also returns a maximum duration of at least 1, whether
    /// dragging moves the start edge, and whether the video lane's source-time scale applies rather
    /// than project time.
    /// </summary>
    private bool TryHitSelectedTransitionDurationHandle(TimelineLayout layout, Sd.Point point, out GaldaVio.Core.RecordingTransitionEdit? transition, out long anchor100Nanoseconds, out long maximumDuration100Nanoseconds, out bool resizesFromStart, out bool usesVideoLane)
    {
        // Every out value is reset first, so each early false return leaves null or zero in all of
        // them.
        transition = null;
        anchor100Nanoseconds = 0L;
        maximumDuration100Nanoseconds = 0L;
        resizesFromStart = false;
        usesVideoLane = false;
        // Points left of the rows viewport are in the row header column and never hit a handle.
        if (point.X < layout.RowsViewport.Left)
        {
            return false;
        }
        System.Nullable<System.Guid> selectedTransitionId = this.SelectedTransitionId;
        if (!selectedTransitionId.HasValue)
        {
            return false;
        }
        System.Guid transitionId = selectedTransitionId.GetValueOrDefault();
        GaldaVio.Core.RecordingTransitionEdit? transitionEdit = System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingTransitionEdit>(this._transitions, (GaldaVio.Core.RecordingTransitionEdit item) => item.Id == transitionId);
        if (transitionEdit == null || !this.TryResolveTransitionBoundary(transitionEdit, out GaldaVio.Core.RecordingResolvedTransitionBoundary boundary))
        {
            return false;
        }
        // The handle is the edge away from the boundary. When the transition ends at the boundary,
        // the handle sits at videoStart, so dragging it changes how far before the boundary the
        // transition begins. Otherwise it sits at videoEnd.
        if (layout.VideoBounds.Contains((Sd.PointF)point) && this.TryResolveTransitionVideoRange(transitionEdit, out long videoStart, out long videoEnd, out _))
        {
            Sd.RectangleF bandBounds = this.ResolveTransitionVideoBandBounds(transitionEdit, layout.VideoBounds);
            long handleTimestamp = boundary.TransitionEndsAtBoundary ? videoStart : videoEnd;
            float handleX = this.SourceTimestampToPosition(handleTimestamp, layout.VideoBounds);
            // The hit tolerance is SegmentEdgeHitWidth on either side horizontally, and 2 scaled
            // units beyond the band's top and bottom vertically.
            if (Math.Abs(point.X - handleX) <= this.SegmentEdgeHitWidth && point.Y >= bandBounds.Top - S(2f) && point.Y <= bandBounds.Bottom + S(2f))
            {
                transition = transitionEdit;
                // The video lane works in source time, so the anchor is the boundary's source
                // timestamp.
                anchor100Nanoseconds = boundary.SourceTimestamp100Nanoseconds;
                // Flooring at 1 keeps the later clamp range of 1..maximum valid even when the
                // boundary reports zero or a negative maximum.
                maximumDuration100Nanoseconds = Math.Max(1L, boundary.MaximumDuration100Nanoseconds);
                resizesFromStart = boundary.TransitionEndsAtBoundary;
                usesVideoLane = true;
                return true;
            }
        }
        // The transition-lane handle is only offered for PrimaryVideoEntrance boundaries; for
        // every other kind, a miss in the video lane ends the search.
        if (boundary.BoundaryKind != RecordingTransitionBoundaryKind.PrimaryVideoEntrance || !layout.TransitionBounds.Contains((Sd.PointF)point) || !this.TryResolveTransitionProjectRange(transitionEdit, out long projectStart, out long projectEnd))
        {
            return false;
        }
        Sd.RectangleF transitionBounds = this.ResolveTransitionBounds(transitionEdit, layout.TransitionBounds);
        long projectHandleTimestamp = boundary.TransitionEndsAtBoundary ? projectStart : projectEnd;
        // This lane is positioned in project time, so TimestampToPosition is used here instead of
        // the source-time conversion used in the video lane.
        float projectHandleX = this.TimestampToPosition(projectHandleTimestamp, layout.TransitionBounds);
        if (Math.Abs(point.X - projectHandleX) > this.SegmentEdgeHitWidth || point.Y < transitionBounds.Top - S(2f) || point.Y > transitionBounds.Bottom + S(2f))
        {
            return false;
        }
        transition = transitionEdit;
        // For the entrance boundary, the anchor is the project timeline's IntroDuration, a
        // project-time value that matches this lane's time base.
        anchor100Nanoseconds = boundary.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance ? this._projectTimeline.IntroDuration : this.SourceToProjectTimestamp(boundary.SourceTimestamp100Nanoseconds);
        maximumDuration100Nanoseconds = Math.Max(1L, boundary.MaximumDuration100Nanoseconds);
        resizesFromStart = boundary.TransitionEndsAtBoundary;
        usesVideoLane = false;
        return true;
    }

    /// <summary>
    /// Turns the pointer X of an active transition-duration drag into a new duration and snaps it
    /// to a frame. It then stores drag feedback, raises TransitionDurationChanged and repaints. It
    /// returns false when no transition drag is in progress.
    /// </summary>
    private bool TryUpdateTransitionDurationDrag(TimelineLayout layout, int pointerX)
    {
        System.Nullable<System.Guid> draggingTransitionId = _draggingTransitionId;
        if (!draggingTransitionId.HasValue)
        {
            return false;
        }
        System.Guid transitionId = draggingTransitionId.GetValueOrDefault();
        // The floor of 1 keeps Math.Clamp below from receiving a maximum smaller than its minimum,
        // which would throw.
        long maximumDuration = Math.Max(1L, this._draggingTransitionMaximumDuration100Nanoseconds);
        // The pointer must be converted with the same lane and time base as the anchor, or the
        // subtraction below would mix source and project time.
        long pointerTimestamp = this._draggingTransitionUsesVideoLane ? this.PositionToSourceTimestamp(pointerX, layout.VideoBounds) : PositionToTimestamp(pointerX, layout.TransitionBounds);
        // Example: when resizing from the start with anchor 5,000,000 and the pointer at
        // 4,200,000, the request is 800,000. A pointer past the anchor gives a negative value,
        // which is clamped to 1. When resizing from the end, the subtraction is reversed.
        long requestedDuration = Math.Clamp(this._draggingTransitionResizesFromStart ? this._draggingTransitionAnchor100Nanoseconds - pointerTimestamp : pointerTimestamp - this._draggingTransitionAnchor100Nanoseconds, 1L, maximumDuration);
        long duration = this.SnapTransitionDurationToFrame(requestedDuration, maximumDuration);
        // The feedback timestamp is the dragged edge. It is the anchor minus the duration, floored
        // at 0, or the anchor plus the duration using a saturating add so it cannot overflow.
        // Example: anchor 5,000,000 and duration 800,000 from the start gives 4,200,000.
        long feedbackTimestamp = this._draggingTransitionResizesFromStart ? Math.Max(0L, this._draggingTransitionAnchor100Nanoseconds - duration) : SaturatingAddTimestamp(this._draggingTransitionAnchor100Nanoseconds, duration);
        // Feedback is always stored in project time, so a video-lane position is converted from
        // source time first.
        this._dragFeedbackTimestamp100Nanoseconds = new System.Nullable<long>(this._draggingTransitionUsesVideoLane ? this.SourceToProjectTimestamp(feedbackTimestamp) : feedbackTimestamp);
        this._dragFeedbackDuration100Nanoseconds = duration;
        // Duration drags never report a magnetic snap, so the feedback never shows a snap
        // indicator here.
        this._dragFeedbackMagneticSnap = false;
        // The event fires on every pointer update during the drag, not only when the drag ends.
        this.TransitionDurationChanged?.Invoke(this, new RecordingTimelineTransitionDurationChangedEventArgs(transitionId, duration));
        this.Invalidate();
        return true;
    }

    /// <summary>
    /// Updates a transition being moved to another boundary. Until the pointer leaves a small dead
    /// zone around the press point, the move stays passive and only shows the Hand cursor. After
    /// that, every update resolves a drop target and shows the SizeAll or No cursor.
    /// </summary>
    private bool TryUpdateTransitionBoundaryDrag(TimelineLayout layout, Sd.Point point)
    {
        if (_movingTransitionId == null)
        {
            return false;
        }
        if (!_movingTransitionActive)
        {
            Sd.Size dragSize = SysWin.SystemInformation.DragSize;
            // Each axis has a dead zone of the larger of 3 scaled hit units and half the system
            // drag size. Example: with a 4x4 drag size and ScaleHitDip(3) of 3, moving 3 or more
            // pixels on either axis starts the move.
            if (Math.Abs(point.X - _movingTransitionOrigin.X) < Math.Max(ScaleHitDip(3), dragSize.Width / 2) && Math.Abs(point.Y - _movingTransitionOrigin.Y) < Math.Max(ScaleHitDip(3), dragSize.Height / 2))
            {
                Cursor = SysWin.Cursors.Hand;
                // Returning true tells the caller the pointer move was handled, even though
                // nothing has moved yet.
                return true;
            }
            // Once active, the move stays active, and the dead zone is not checked again for this
            // drag.
            _movingTransitionActive = true;
        }
        _transitionDropPreviewActive = true;
        // A null target marks the current position as an invalid drop, and the cursor shows No.
        _transitionDropTarget = TryResolveTransitionBoundaryTarget(layout, point, out RecordingResolvedTransitionBoundary target) ? target : null;
        Cursor = _transitionDropTarget != null ? SysWin.Cursors.SizeAll : SysWin.Cursors.No;
        Invalidate();
        return true;
    }

    /// <summary>
    /// Finds the transition boundary closest to the pointer's X in the video lane, skipping
    /// PrimaryVideoEntrance boundaries. It accepts it only within a pixel threshold.
    /// </summary>
    private bool TryResolveTransitionBoundaryTarget(TimelineLayout layout, Sd.Point point, out GaldaVio.Core.RecordingResolvedTransitionBoundary target)
    {
        target = default;
        // The video lane is grown 8 scaled units above and below, so a pointer just outside the
        // lane can still pick a target. An empty boundary list always fails.
        Sd.RectangleF inflated = Sd.RectangleF.Inflate(layout.VideoBounds, 0f, S(8f));
        if (!inflated.Contains((Sd.PointF)point) || point.X < layout.RowsViewport.Left || _timelineIndex.Boundaries.Count == 0)
        {
            return false;
        }
        float nearestDistance = float.MaxValue;
        GaldaVio.Core.RecordingResolvedTransitionBoundary nearest = default;
        foreach (GaldaVio.Core.RecordingResolvedTransitionBoundary current in _timelineIndex.Boundaries)
        {
            if (current.BoundaryKind != RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
            {
                float position = SourceTimestampToPosition(current.SourceTimestamp100Nanoseconds, layout.VideoBounds);
                float distance = Math.Abs(point.X - position);
                // The comparison is strict, so when two boundaries are equally close, the one
                // earlier in the boundary list wins.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = current;
                }
            }
        }
        // The threshold is the larger of 14 scaled units and the edge hit width plus 4. This makes
        // a drop target easier to reach than an edge handle.
        int hitThreshold = Math.Max(ScaleHitDip(14), SegmentEdgeHitWidth + ScaleHitDip(4));
        if (nearestDistance > hitThreshold)
        {
            return false;
        }
        target = nearest;
        return true;
    }

    /// <summary>
    /// Shows SizeWE when the pointer is over any resize edge or movable body, and Hand otherwise.
    /// The || chain stops at the first matching hit test, and all their out values are discarded.
    /// </summary>
    private void UpdateTimelinePointerCursor(TimelineLayout layout, Sd.Point point)
    {
        Cursor = this.TryHitSelectedTransitionDurationHandle(layout, point, out _, out _, out _, out _, out _)
            || this.TryHitSelectedZoomEdge(layout, point, out _, out _)
            || this.TryHitSelectedTimedRangeEdge(layout, point, out _, out _, out _, out _, out _)
            || this.TryHitMovableZoomBody(layout, point, out _)
            || this.TryHitMovableTimedRangeBody(layout, point, out _, out _, out _, out _, out _)
            ? SysWin.Cursors.SizeWE
            : SysWin.Cursors.Hand;
    }

    /// <summary>
    /// On a right-click inside the zoom lane and right of the row header, raises ZoomMenuRequested.
    /// The event carries the project timestamp under the pointer, the primary keyframe id of the
    /// zoom segment under the pointer if there is one, and the pointer's screen location.
    /// </summary>
    private bool TryRaiseZoomMenu(SysWin.MouseEventArgs eventArgs)
    {
        // The handler is copied to a local, so the null check and the later call use the same
        // delegate even if subscribers change in between.
        System.EventHandler<RecordingTimelineZoomMenuRequestedEventArgs>? zoomMenuRequested = ZoomMenuRequested;
        if ((!base.Enabled || eventArgs.Button != SysWin.MouseButtons.Right || zoomMenuRequested == null))
        {
            return false;
        }
        GaldaVio.Windows.RecordingEditorTimelineControl.TimelineLayout timelineLayout = ResolveLayout();
        if (!(timelineLayout.ZoomBounds.Contains((Sd.PointF)eventArgs.Location) && (eventArgs.X >= timelineLayout.RowsViewport.Left)))
        {
            return false;
        }
        // The control takes focus before the menu is requested.
        Focus();
        System.Nullable<System.Guid> zoomTargetId = TryHitMovableZoomBody(timelineLayout, eventArgs.Location, out GaldaVio.Windows.RecordingEditorTimelineControl.ZoomSegment zoomSegment)
            ? zoomSegment.PrimaryKeyframeId
            : null;
        zoomMenuRequested(this, new RecordingTimelineZoomMenuRequestedEventArgs(PositionToTimestamp(eventArgs.X, timelineLayout.ZoomBounds), zoomTargetId, PointToScreen(eventArgs.Location)));
        return true;
    }

    /// <summary>
    /// Finds the zoom keyframe under the pointer with TryHitZoom, then the first built segment
    /// containing a keyframe with that original index. It then confirms the point lies inside that
    /// segment's bounds, enlarged by 10 scaled units within the zoom lane.
    /// </summary>
    private bool TryHitMovableZoomBody(TimelineLayout layout, Sd.Point point, out GaldaVio.Windows.RecordingEditorTimelineControl.ZoomSegment segment)
    {
        segment = default(GaldaVio.Windows.RecordingEditorTimelineControl.ZoomSegment);
        if (!this.TryHitZoom(layout, point, out int keyframeIndex))
        {
            return false;
        }
        segment = (from candidate in this.BuildZoomSegments()
                   where candidate.Keyframes.Any((GaldaVio.Windows.RecordingEditorTimelineControl.IndexedKeyframe item) => item.OriginalIndex == keyframeIndex)
                   select candidate).FirstOrDefault<GaldaVio.Windows.RecordingEditorTimelineControl.ZoomSegment>();
        if (segment.PrimaryKeyframeId != System.Guid.Empty)
        {
            return ExpandTimelineHitBounds(this.ResolveSegmentBounds(segment, layout.ZoomBounds), layout.ZoomBounds, S(10f)).Contains((Sd.PointF)point);
        }
        return false;
    }

    /// <summary>
    /// Hit-tests movable range bodies in order: captions, then shortcut badges, then region
    /// effects. The first match wins. The lane bounds it returns are what a drag later uses to turn
    /// pointer X into time.
    /// </summary>
    private bool TryHitMovableTimedRangeBody(TimelineLayout layout, Sd.Point point, out RecordingTimelineCutTargetKind targetKind, out System.Guid targetId, out long start100Nanoseconds, out long end100Nanoseconds, out Sd.RectangleF laneBounds)
    {
        targetKind = RecordingTimelineCutTargetKind.None;
        targetId = System.Guid.Empty;
        start100Nanoseconds = 0L;
        end100Nanoseconds = 0L;
        laneBounds = Sd.RectangleF.Empty;
        // A caption hit whose id is no longer in _captions falls through to the shortcut test
        // instead of returning a stale target.
        if (TryHitCaption(layout, point, out System.Guid captionId) && System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingCaptionEdit>(this._captions, (GaldaVio.Core.RecordingCaptionEdit item) => item.Id == captionId) is { } recordingCaptionEdit)
        {
            targetKind = RecordingTimelineCutTargetKind.Caption;
            targetId = recordingCaptionEdit.Id;
            start100Nanoseconds = recordingCaptionEdit.Start100Nanoseconds;
            end100Nanoseconds = recordingCaptionEdit.End100NanosecondsExclusive;
            laneBounds = layout.CaptionBounds;
            return true;
        }
        if (TryHitShortcut(layout, point, out System.Guid shortcutId) && System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingShortcutBadgeEdit>(this._shortcutBadges, (GaldaVio.Core.RecordingShortcutBadgeEdit item) => item.Id == shortcutId) is GaldaVio.Core.RecordingShortcutBadgeEdit recordingShortcutBadgeEdit)
        {
            targetKind = RecordingTimelineCutTargetKind.Shortcut;
            targetId = recordingShortcutBadgeEdit.Id;
            start100Nanoseconds = recordingShortcutBadgeEdit.Start100Nanoseconds;
            end100Nanoseconds = recordingShortcutBadgeEdit.End100NanosecondsExclusive;
            laneBounds = layout.ShortcutBounds;
            return true;
        }
        Sd.RectangleF rectangle;
        // Region effects sit in per-effect rows, so the point must also lie inside that effect's
        // own lane rectangle. That rectangle is returned as the lane bounds.
        if (TryHitRegionEffect(layout, point, out System.Guid effectId) && TryResolveTimedRangeLaneBounds(layout, RecordingTimelineCutTargetKind.RegionEffect, effectId, out rectangle) && rectangle.Contains((Sd.PointF)point) && System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingRegionEffect>(this._regionEffects, (GaldaVio.Core.RecordingRegionEffect item) => item.Id == effectId) is { } recordingRegionEffect)
        {
            targetKind = RecordingTimelineCutTargetKind.RegionEffect;
            targetId = recordingRegionEffect.Id;
            start100Nanoseconds = recordingRegionEffect.Start100Nanoseconds;
            end100Nanoseconds = recordingRegionEffect.End100NanosecondsExclusive;
            laneBounds = rectangle;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Maps a cut target kind to an editor selection kind and selects the target. VideoClip, None
    /// and any other kind map to null, so they leave Selection unchanged.
    /// </summary>
    private void SelectTimedRangeTarget(RecordingTimelineCutTargetKind targetKind, System.Guid targetId)
    {
        System.Nullable<RecordingEditorSelectionKind> selectionKind = targetKind switch
        {
            RecordingTimelineCutTargetKind.Caption => new RecordingEditorSelectionKind?(RecordingEditorSelectionKind.Caption),
            RecordingTimelineCutTargetKind.Shortcut => new RecordingEditorSelectionKind?(RecordingEditorSelectionKind.ShortcutBadge),
            RecordingTimelineCutTargetKind.RegionEffect => new RecordingEditorSelectionKind?(RecordingEditorSelectionKind.RegionEffect),
            _ => default,
        };
        if (selectionKind.HasValue)
        {
            var kind = selectionKind.GetValueOrDefault();
            Selection = new RecordingEditorSelection(kind, targetId);
        }
    }

    /// <summary>
    /// Hit-tests the start and end edges of the zoom segment containing the selected zoom keyframe.
    /// It fails when no zoom keyframe is selected, when the point is outside the zoom lane, or when
    /// the point is left of the rows viewport.
    /// </summary>
    private bool TryHitSelectedZoomEdge(
        TimelineLayout layout,
        Sd.Point point,
        out GaldaVio.Windows.RecordingEditorTimelineControl.ZoomEdgeDragMode edgeMode,
        out GaldaVio.Windows.RecordingEditorTimelineControl.ZoomSegment segment)
    {
        edgeMode = GaldaVio.Windows.RecordingEditorTimelineControl.ZoomEdgeDragMode.None;
        segment = default(GaldaVio.Windows.RecordingEditorTimelineControl.ZoomSegment);
        if (!layout.ZoomBounds.Contains((Sd.PointF)point) || point.X < layout.RowsViewport.Left || this.SelectedZoomKeyframeIndex < 0)
        {
            return false;
        }
        foreach (GaldaVio.Windows.RecordingEditorTimelineControl.ZoomSegment zoomSegment in this.BuildZoomSegments())
        {
            if (zoomSegment.Keyframes.Any((GaldaVio.Windows.RecordingEditorTimelineControl.IndexedKeyframe item) => item.Keyframe.Id == this.GetSelectedId(RecordingEditorSelectionKind.Zoom)))
            {
                Sd.RectangleF bounds = this.ResolveSegmentBounds(zoomSegment, layout.ZoomBounds);
                // The start edge is checked first, so on a segment narrow enough for both edges to
                // be in reach, the start edge wins.
                if (Math.Abs(point.X - bounds.Left) <= this.SegmentEdgeHitWidth && point.Y >= bounds.Top - S(2f) && point.Y <= bounds.Bottom + S(2f))
                {
                    edgeMode = GaldaVio.Windows.RecordingEditorTimelineControl.ZoomEdgeDragMode.Start;
                    segment = zoomSegment;
                    return true;
                }
                // Only the first segment containing the selected keyframe is examined; if the
                // point misses both of its edges, the loop stops.
                if (Math.Abs(point.X - bounds.Right) > this.SegmentEdgeHitWidth || point.Y < bounds.Top - S(2f) || point.Y > bounds.Bottom + S(2f))
                {
                    break;
                }
                edgeMode = GaldaVio.Windows.RecordingEditorTimelineControl.ZoomEdgeDragMode.End;
                segment = zoomSegment;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Hit-tests the edges of whichever items are selected, in order: video clip, shortcut badge,
    /// caption, region effect. The first hit wins. Unlike the body test, points right of the rows
    /// viewport are also rejected.
    /// </summary>
    private bool TryHitSelectedTimedRangeEdge(
        TimelineLayout layout,
        Sd.Point point,
        out RecordingTimelineCutTargetKind targetKind,
        out GaldaVio.Windows.RecordingEditorTimelineControl.ZoomEdgeDragMode edgeMode,
        out System.Guid targetId,
        out long start100Nanoseconds,
        out long end100Nanoseconds)
    {
        targetKind = RecordingTimelineCutTargetKind.None;
        edgeMode = GaldaVio.Windows.RecordingEditorTimelineControl.ZoomEdgeDragMode.None;
        targetId = System.Guid.Empty;
        start100Nanoseconds = 0L;
        end100Nanoseconds = 0L;
        if (point.X < layout.RowsViewport.Left || point.X > layout.RowsViewport.Right)
        {
            return false;
        }
        System.Nullable<System.Guid> selectedVideoClipId = this.SelectedVideoClipId;
        if (selectedVideoClipId.HasValue)
        {
            System.Guid clipId = selectedVideoClipId.GetValueOrDefault();
            if (System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingVideoClip>(this._videoClips, (GaldaVio.Core.RecordingVideoClip item) => item.Id == clipId) is GaldaVio.Core.RecordingVideoClip videoClip)
            {
                float left = this.SourceTimestampToPosition(videoClip.Start100Nanoseconds, layout.VideoBounds);
                float right = this.SourceEndTimestampToPosition(videoClip.End100NanosecondsExclusive, layout.VideoBounds);
                // The clip rectangle is inset 3 scaled units at the top and bottom, and its width
                // and height are at least 1, so even a zero-length clip has an edge to grab. The
                // exclusive end is placed with SourceEndTimestampToPosition.
                Sd.RectangleF rectangle = new Sd.RectangleF(left, layout.VideoBounds.Top + S(3f), Math.Max(1f, right - left), Math.Max(1f, layout.VideoBounds.Height - S(6f)));
                if (TryHitRangeEdge(rectangle, point, out edgeMode))
                {
                    targetKind = RecordingTimelineCutTargetKind.VideoClip;
                    targetId = videoClip.Id;
                    start100Nanoseconds = videoClip.Start100Nanoseconds;
                    end100Nanoseconds = videoClip.End100NanosecondsExclusive;
                    return true;
                }
            }
        }
        System.Nullable<System.Guid> selectedShortcutBadgeId = this.SelectedShortcutBadgeId;
        if (selectedShortcutBadgeId.HasValue)
        {
            System.Guid shortcutId = selectedShortcutBadgeId.GetValueOrDefault();
            if (System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingShortcutBadgeEdit>(this._shortcutBadges, (GaldaVio.Core.RecordingShortcutBadgeEdit item) => item.Id == shortcutId) is { } recordingShortcutBadgeEdit && TryHitRangeEdge(this.ResolveShortcutBadgeBounds(recordingShortcutBadgeEdit, layout.ShortcutBounds), point, out edgeMode))
            {
                targetKind = RecordingTimelineCutTargetKind.Shortcut;
                targetId = recordingShortcutBadgeEdit.Id;
                start100Nanoseconds = recordingShortcutBadgeEdit.Start100Nanoseconds;
                end100Nanoseconds = recordingShortcutBadgeEdit.End100NanosecondsExclusive;
                return true;
            }
        }
        System.Nullable<System.Guid> selectedCaptionId = this.SelectedCaptionId;
        if (selectedCaptionId.HasValue)
        {
            System.Guid captionId = selectedCaptionId.GetValueOrDefault();
            if (System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingCaptionEdit>(this._captions, (GaldaVio.Core.RecordingCaptionEdit item) => item.Id == captionId) is { } recordingCaptionEdit && TryHitRangeEdge(this.ResolveCaptionBounds(recordingCaptionEdit, layout.CaptionBounds), point, out edgeMode))
            {
                targetKind = RecordingTimelineCutTargetKind.Caption;
                targetId = recordingCaptionEdit.Id;
                start100Nanoseconds = recordingCaptionEdit.Start100Nanoseconds;
                end100Nanoseconds = recordingCaptionEdit.End100NanosecondsExclusive;
                return true;
            }
        }
        System.Nullable<System.Guid> selectedRegionEffectId = this.SelectedRegionEffectId;
        if (selectedRegionEffectId.HasValue)
        {
            System.Guid effectId = selectedRegionEffectId.GetValueOrDefault();
            // The selected effect is found by scanning the effect rows. The first row holding it
            // decides the result, and missing its edges ends the search.
            foreach (GaldaVio.Windows.RecordingEditorTimelineControl.EffectRowLayout effectRow in layout.EffectRows)
            {
                if (effectRow.Effect is not GaldaVio.Core.RecordingRegionEffect recordingRegionEffect || recordingRegionEffect.Id != effectId)
                {
                    continue;
                }
                float left = this.SourceTimestampToPosition(recordingRegionEffect.Start100Nanoseconds, effectRow.LaneBounds);
                float right = this.SourceEndTimestampToPosition(recordingRegionEffect.End100NanosecondsExclusive, effectRow.LaneBounds);
                Sd.RectangleF effectRectangle = new Sd.RectangleF(left, effectRow.LaneBounds.Top + S(3f), Math.Max(1f, right - left), Math.Max(1f, effectRow.LaneBounds.Height - S(6f)));
                if (!TryHitRangeEdge(effectRectangle, point, out edgeMode))
                {
                    break;
                }
                targetKind = RecordingTimelineCutTargetKind.RegionEffect;
                targetId = recordingRegionEffect.Id;
                start100Nanoseconds = recordingRegionEffect.Start100Nanoseconds;
                end100Nanoseconds = recordingRegionEffect.End100NanosecondsExclusive;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the lane rectangle a timed-range target is drawn in, for converting pointer X during
    /// a drag. It returns false with an empty rectangle when the id is not in the matching
    /// collection or row list.
    /// </summary>
    private bool TryResolveTimedRangeLaneBounds(TimelineLayout layout, RecordingTimelineCutTargetKind targetKind, System.Guid targetId, out Sd.RectangleF laneBounds)
    {
        if (targetKind == RecordingTimelineCutTargetKind.VideoClip && System.Linq.Enumerable.Any<GaldaVio.Core.RecordingVideoClip>(this._videoClips, (GaldaVio.Core.RecordingVideoClip item) => item.Id == targetId))
        {
            laneBounds = layout.VideoBounds;
            return true;
        }
        if (targetKind == RecordingTimelineCutTargetKind.RegionEffect)
        {
            foreach (GaldaVio.Windows.RecordingEditorTimelineControl.EffectRowLayout effectRow in layout.EffectRows)
            {
                // Rows with no effect give a null id through ?. and never match.
                if ((effectRow.Effect?.Id == targetId))
                {
                    laneBounds = effectRow.LaneBounds;
                    return true;
                }
            }
        }
        else if (targetKind == RecordingTimelineCutTargetKind.Shortcut && System.Linq.Enumerable.Any<GaldaVio.Core.RecordingShortcutBadgeEdit>(this._shortcutBadges, (GaldaVio.Core.RecordingShortcutBadgeEdit item) => item.Id == targetId))
        {
            laneBounds = layout.ShortcutBounds;
            return true;
        }
        if (targetKind == RecordingTimelineCutTargetKind.Caption && System.Linq.Enumerable.Any<GaldaVio.Core.RecordingCaptionEdit>(this._captions, (GaldaVio.Core.RecordingCaptionEdit item) => item.Id == targetId))
        {
            laneBounds = layout.CaptionBounds;
            return true;
        }
        laneBounds = Sd.RectangleF.Empty;
        return false;
    }

    /// <summary>
    /// Reads a target's start and exclusive end from the control's current collections, not from
    /// values saved when a drag began. It returns false with zeros when the target is gone.
    /// </summary>
    private bool TryResolveAppliedTimedRange(RecordingTimelineCutTargetKind targetKind, System.Guid targetId, out long start100Nanoseconds, out long end100Nanoseconds)
    {
        if (targetKind == RecordingTimelineCutTargetKind.VideoClip && System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingVideoClip>(this._videoClips, (GaldaVio.Core.RecordingVideoClip item) => item.Id == targetId) is { } recordingVideoClip)
        {
            start100Nanoseconds = recordingVideoClip.Start100Nanoseconds;
            end100Nanoseconds = recordingVideoClip.End100NanosecondsExclusive;
            return true;
        }
        if (targetKind == RecordingTimelineCutTargetKind.RegionEffect && System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingRegionEffect>(this._regionEffects, (GaldaVio.Core.RecordingRegionEffect item) => item.Id == targetId) is { } recordingRegionEffect)
        {
            start100Nanoseconds = recordingRegionEffect.Start100Nanoseconds;
            end100Nanoseconds = recordingRegionEffect.End100NanosecondsExclusive;
            return true;
        }
        if (targetKind == RecordingTimelineCutTargetKind.Shortcut && System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingShortcutBadgeEdit>(this._shortcutBadges, (GaldaVio.Core.RecordingShortcutBadgeEdit item) => item.Id == targetId) is { } recordingShortcutBadgeEdit)
        {
            start100Nanoseconds = recordingShortcutBadgeEdit.Start100Nanoseconds;
            end100Nanoseconds = recordingShortcutBadgeEdit.End100NanosecondsExclusive;
            return true;
        }
        if (targetKind == RecordingTimelineCutTargetKind.Caption && System.Linq.Enumerable.FirstOrDefault<GaldaVio.Core.RecordingCaptionEdit>(this._captions, (GaldaVio.Core.RecordingCaptionEdit item) => item.Id == targetId) is { } recordingCaptionEdit)
        {
            start100Nanoseconds = recordingCaptionEdit.Start100Nanoseconds;
            end100Nanoseconds = recordingCaptionEdit.End100NanosecondsExclusive;
            return true;
        }
        start100Nanoseconds = 0L;
        end100Nanoseconds = 0L;
        return false;
    }

    /// <summary>
    /// Converts the pointer X to a frame-snapped source timestamp. Then, if magnetic snapping is on
    /// and Alt is not held, it moves the timestamp to the nearest candidate within
    /// EdgeSnapThresholdPixels and sets magneticSnap.
    /// </summary>
    private long ResolveEdgeDragTimestamp(int pointerX, Sd.RectangleF laneBounds, RecordingTimelineCutTargetKind targetKind, System.Guid targetId, out bool magneticSnap)
    {
        long snappedTimestamp = this.SnapSourceTimestampToFrame(this.PositionToSourceTimestamp(pointerX, laneBounds));
        magneticSnap = false;
        // Holding Alt turns magnetic snapping off for this update only; frame snapping still
        // applies.
        if (!this._magneticSnappingEnabled || (SysWin.Control.ModifierKeys & SysWin.Keys.Alt) == SysWin.Keys.Alt)
        {
            return snappedTimestamp;
        }
        long result = snappedTimestamp;
        float bestDistance = float.MaxValue;
        foreach (long item in this.EnumerateEdgeSnapCandidates(targetKind, targetId))
        {
            // Candidates are frame-snapped before being compared, so a magnetic result also lies
            // on a frame boundary.
            long candidateTimestamp = this.SnapSourceTimestampToFrame(item);
            float candidatePosition = this.SourceTimestampToPosition(candidateTimestamp, laneBounds);
            float distance = Math.Abs(pointerX - candidatePosition);
            // Example: with a threshold of 6 and the pointer at x 200, candidates at 196 and 203
            // are 4 and 3 pixels away, so 203's timestamp wins. Because the comparison is strict,
            // a tie keeps the earlier candidate.
            if (distance <= this.EdgeSnapThresholdPixels && distance < bestDistance)
            {
                bestDistance = distance;
                result = candidateTimestamp;
                magneticSnap = true;
            }
        }
        return result;
    }
}
