/*
 * Turns mouse and wheel input on the timeline into gestures, previews and editing events. A left
 * press tries a fixed chain of hit tests, and the first one that claims the press wins. It stores
 * that gesture's state in shared fields and usually captures the mouse. Moves feed the active
 * drag, raise change events and then read back the applied range so the feedback shows what was
 * applied. Release commits, may start a drop settle or plain seek, then clears every drag field
 * through ResetPointerDragState, which capture loss also calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    /// <summary>
    /// The order of the checks is the priority order: the first Try method that returns true owns
    /// the press, and no later check runs.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        // These three checks run before the Enabled and left-button gate, so they also see right
        // or middle presses and presses while the control is disabled.
        if (TryRaiseZoomMenu(eventArgs) || TryRaiseLaneMenu(eventArgs) || TryHandleTransitionCutPointer(eventArgs))
        {
            return;
        }
        if (!Enabled || eventArgs.Button != MouseButtons.Left)
        {
            return;
        }

        // Focus is taken only for enabled left presses that got past the menu and cut checks.
        Focus();
        // End any settle in progress before hit-testing the new lane geometry —
        // otherwise the pointer hits a lane at its leftover offset position.
        _settleAnimation?.Complete();
        EndSettleSprite();
        // ResolveDropSettleTarget compares the release X with this value, and an unchanged X means
        // no settle.
        _dragPointerOriginX = eventArgs.X;
        // The layout is resolved after the settle is finished, so every hit test below uses final
        // lane positions.
        TimelineLayout layout = ResolveLayout();
        if (TryHandleTimelinePress(layout, eventArgs) || TryBeginPartLanePress(layout, eventArgs))
        {
            return;
        }
        if (TryBeginIntroResize(layout, eventArgs.Location) || TryBeginSubtitlePointer(layout, eventArgs))
        {
            return;
        }
        // Suggestion and cut-join hits raise a request and return without capturing the mouse or
        // starting a drag.
        if (TryHitZoomSuggestion(layout, eventArgs.Location, out int suggestionIndex))
        {
            RaiseZoomSuggestionRequest(suggestionIndex);
            return;
        }
        if (TryHitZoomCutJoin(layout, eventArgs.Location, out Guid zoomCutBoundaryId))
        {
            ZoomCutToggleRequested?.Invoke(
                this,
                new RecordingTimelineZoomCutToggleRequestedEventArgs(zoomCutBoundaryId));
            return;
        }
        // A hit on a selected transition's duration handle stores the anchor, the maximum
        // duration, the resize direction and the lane. Capture keeps move events coming while the
        // pointer leaves the control, for TryUpdateTransitionDurationDrag to read.
        if (TryHitSelectedTransitionDurationHandle(
            layout,
            eventArgs.Location,
            out RecordingTransitionEdit selectedTransition,
            out long anchor,
            out long maximum,
            out bool resizesFromStart,
            out bool usesVideoLane))
        {
            _draggingTransitionId = selectedTransition.Id;
            _draggingTransitionAnchor100Nanoseconds = anchor;
            _draggingTransitionMaximumDuration100Nanoseconds = maximum;
            _draggingTransitionResizesFromStart = resizesFromStart;
            _draggingTransitionUsesVideoLane = usesVideoLane;
            Capture = true;
            Cursor = Cursors.SizeWE;
            return;
        }
        // Only a Start or End mode comes out of this hit test. The segment's bounds at press time
        // become the working range that TryUpdateZoomRangeDrag clamps against.
        if (TryHitSelectedZoomEdge(
            layout,
            eventArgs.Location,
            out ZoomEdgeDragMode edgeDragMode,
            out ZoomSegment selectedSegment))
        {
            _zoomEdgeDragMode = edgeDragMode;
            _draggingZoomPrimaryKeyframeId = selectedSegment.PrimaryKeyframeId;
            _draggingZoomStart100Nanoseconds = selectedSegment.Start100Nanoseconds;
            _draggingZoomEnd100Nanoseconds = selectedSegment.End100Nanoseconds;
            Capture = true;
            Cursor = Cursors.SizeWE;
            return;
        }
        // This mirrors the zoom edge case for other timed ranges. The stored kind later selects
        // the lane bounds and the event payload.
        if (TryHitSelectedTimedRangeEdge(
            layout,
            eventArgs.Location,
            out RecordingTimelineCutTargetKind rangeDragKind,
            out ZoomEdgeDragMode rangeEdgeDragMode,
            out Guid rangeDragId,
            out long rangeDragStart,
            out long rangeDragEnd))
        {
            _timedRangeDragKind = rangeDragKind;
            _timedRangeEdgeDragMode = rangeEdgeDragMode;
            _draggingTimedRangeId = rangeDragId;
            _draggingTimedRangeStart100Nanoseconds = rangeDragStart;
            _draggingTimedRangeEnd100Nanoseconds = rangeDragEnd;
            Capture = true;
            Cursor = Cursors.SizeWE;
            return;
        }
        // A body hit selects the zoom and starts a Move drag. The pointer offset is where inside
        // the segment it was grabbed, clamped to [0, duration]. Example: segment
        // 10,000,000–30,000,000 with the pointer at 12,000,000 gives an offset of 2,000,000, so
        // the body keeps that grip point. A pointer left of the start gives 0.
        if (TryHitMovableZoomBody(layout, eventArgs.Location, out ZoomSegment selectedZoomSegment))
        {
            Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.Zoom, selectedZoomSegment.PrimaryKeyframeId);
            _zoomEdgeDragMode = ZoomEdgeDragMode.Move;
            _draggingZoomPrimaryKeyframeId = selectedZoomSegment.PrimaryKeyframeId;
            _draggingZoomStart100Nanoseconds = selectedZoomSegment.Start100Nanoseconds;
            _draggingZoomEnd100Nanoseconds = selectedZoomSegment.End100Nanoseconds;
            _draggingZoomPointerOffset100Nanoseconds = Math.Clamp(
                PositionToSourceTimestamp(eventArgs.X, layout.ZoomBounds) - selectedZoomSegment.Start100Nanoseconds,
                0L,
                Math.Max(0L, selectedZoomSegment.End100Nanoseconds - selectedZoomSegment.Start100Nanoseconds));
            // While this stays false, OnMouseUp treats the press as a plain click and seeks.
            _rangeBodyDragMoved = false;
            Capture = true;
            Cursor = Cursors.SizeWE;
            return;
        }
        // This is the same as the zoom body case, but the grip offset is measured against this
        // range's own lane bounds instead of ZoomBounds.
        if (TryHitMovableTimedRangeBody(
            layout,
            eventArgs.Location,
            out RecordingTimelineCutTargetKind movableRangeKind,
            out Guid movableRangeId,
            out long movableRangeStart,
            out long movableRangeEnd,
            out RectangleF movableRangeBounds))
        {
            SelectTimedRangeTarget(movableRangeKind, movableRangeId);
            _timedRangeDragKind = movableRangeKind;
            _timedRangeEdgeDragMode = ZoomEdgeDragMode.Move;
            _draggingTimedRangeId = movableRangeId;
            _draggingTimedRangeStart100Nanoseconds = movableRangeStart;
            _draggingTimedRangeEnd100Nanoseconds = movableRangeEnd;
            _draggingTimedRangePointerOffset100Nanoseconds = Math.Clamp(
                PositionToSourceTimestamp(eventArgs.X, movableRangeBounds) - movableRangeStart,
                0L,
                Math.Max(0L, movableRangeEnd - movableRangeStart));
            _rangeBodyDragMoved = false;
            Capture = true;
            Cursor = Cursors.SizeWE;
            return;
        }
        // The transition move starts inactive. OnMouseUp raises TransitionBoundaryChanged only if
        // something set _movingTransitionActive and a drop target by release.
        if (TryHitTransitionVideoBand(layout, eventArgs.Location, out Guid transitionId))
        {
            Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.Transition, transitionId);
            _movingTransitionId = transitionId;
            _movingTransitionOrigin = eventArgs.Location;
            _movingTransitionActive = false;
            Capture = true;
            return;
        }
        if (TryBeginTitleCardPointer(layout, eventArgs.Location))
        {
            return;
        }
        // Fallback: arm a clip reorder, update the selection, and seek when X lies inside both the
        // rows viewport and the track bounds. Only X is tested here, not Y.
        ArmClipReorder(layout, eventArgs.Location);
        UpdateSelectionFromPointer(layout, eventArgs.Location);
        if (eventArgs.X >= layout.RowsViewport.Left &&
            eventArgs.X <= layout.RowsViewport.Right &&
            eventArgs.X >= layout.TrackBounds.Left &&
            eventArgs.X <= layout.TrackBounds.Right)
        {
            RequestSeek(PositionToTimestamp(eventArgs.X, layout.TrackBounds));
        }
    }

    /// <summary>
    /// With the cut tool active, every move only shows the crosshair and no drag is updated.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);
        if (!Enabled)
        {
            return;
        }
        TimelineLayout layout = ResolveLayout();
        if (_cutToolActive)
        {
            Cursor = CrosshairCursor.For(this);
            return;
        }
        // The updaters run in priority order. The first one that reports an active drag ends the
        // move, and hover tracking below is skipped for it.
        if (TryUpdateClipPointerDrags(layout, eventArgs) ||
            TryUpdateIntroResize(layout, eventArgs) ||
            TryUpdateSubtitlePointer(layout, eventArgs))
        {
            return;
        }
        if (TryUpdateTransitionDurationDrag(layout, eventArgs.X))
        {
            return;
        }
        if (TryUpdateTransitionBoundaryDrag(layout, eventArgs.Location))
        {
            return;
        }
        if (TryUpdateZoomRangeDrag(layout, eventArgs.X))
        {
            return;
        }
        // The timed-range drag runs only with a mode, an id, and lane bounds that can still be
        // resolved. If the lane can't be found, the move falls through to hover handling.
        if (_timedRangeEdgeDragMode != ZoomEdgeDragMode.None &&
            _draggingTimedRangeId is Guid timedRangeId &&
            TryResolveTimedRangeLaneBounds(layout, _timedRangeDragKind, timedRangeId, out RectangleF timedRangeBounds))
        {
            bool rangeSnapsToFrame;
            long rangeHandleTimestamp;
            if (_timedRangeEdgeDragMode == ZoomEdgeDragMode.Move)
            {
                // The duration is at least 1. The end is capped at the source end, so near that
                // end the working span can come out shorter than the grabbed duration.
                long rangeDuration = Math.Max(
                    1L,
                    _draggingTimedRangeEnd100Nanoseconds - _draggingTimedRangeStart100Nanoseconds);
                long rawRangeStart = _draggingTimedRangeStart100Nanoseconds;
                _draggingTimedRangeStart100Nanoseconds = ResolveBodyDragStartTimestamp(
                    eventArgs.X,
                    timedRangeBounds,
                    _timedRangeDragKind,
                    timedRangeId,
                    _draggingTimedRangePointerOffset100Nanoseconds,
                    rangeDuration,
                    out rangeSnapsToFrame,
                    out rangeHandleTimestamp);
                _draggingTimedRangeEnd100Nanoseconds = Math.Min(
                    CurrentSourceRange.End100NanosecondsExclusive,
                    _draggingTimedRangeStart100Nanoseconds + rangeDuration);
                // When the start didn't change, only the feedback is refreshed. No
                // TimedRangeChanged is raised and _rangeBodyDragMoved stays false, so the gesture
                // can still end as a click-seek.
                if (_draggingTimedRangeStart100Nanoseconds == rawRangeStart)
                {
                    _dragFeedbackTimestamp100Nanoseconds = SourceToProjectTimestamp(rangeHandleTimestamp);
                    _dragFeedbackDuration100Nanoseconds = rangeDuration;
                    _dragFeedbackMagneticSnap = rangeSnapsToFrame;
                    Invalidate();
                    return;
                }
                _rangeBodyDragMoved = true;
            }
            else
            {
                long rangeTimestamp = ResolveEdgeDragTimestamp(
                    eventArgs.X,
                    timedRangeBounds,
                    _timedRangeDragKind,
                    timedRangeId,
                    out rangeSnapsToFrame);
                // The minimum span is one frame, or the whole source if that is shorter. Example:
                // frame 333,333 and a 10 s source give 333,333, while a 200,000 source gives
                // 200,000.
                long minimumRangeDuration = Math.Min(
                    _frameDuration100Nanoseconds,
                    Math.Max(1L, CurrentSourceRange.Duration100Nanoseconds));
                if (_timedRangeEdgeDragMode == ZoomEdgeDragMode.Start)
                {
                    RecordingTrimRange bounds = CurrentSourceRange;
                    // The Max keeps the clamp's lower bound no greater than its upper bound.
                    // Example: source 0–100,000,000, end 50,000,000 and frame 333,333 let the
                    // start reach at most 49,666,667.
                    long latest = Math.Max(
                        bounds.Start100Nanoseconds,
                        _draggingTimedRangeEnd100Nanoseconds - minimumRangeDuration);
                    _draggingTimedRangeStart100Nanoseconds = Math.Clamp(
                        rangeTimestamp,
                        bounds.Start100Nanoseconds,
                        latest);
                }
                else
                {
                    RecordingTrimRange bounds = CurrentSourceRange;
                    // The Min mirrors this for the end edge. The end stays at least one minimum
                    // span after the start, yet never passes the exclusive source end.
                    long earliest = Math.Min(
                        bounds.End100NanosecondsExclusive,
                        _draggingTimedRangeStart100Nanoseconds + minimumRangeDuration);
                    _draggingTimedRangeEnd100Nanoseconds = Math.Clamp(
                        rangeTimestamp,
                        earliest,
                        bounds.End100NanosecondsExclusive);
                }
                // For edge drags the feedback handle is the clamped edge being moved, not the raw
                // pointer timestamp.
                rangeHandleTimestamp = _timedRangeEdgeDragMode == ZoomEdgeDragMode.Start
                    ? _draggingTimedRangeStart100Nanoseconds
                    : _draggingTimedRangeEnd100Nanoseconds;
            }
            _dragFeedbackTimestamp100Nanoseconds = SourceToProjectTimestamp(rangeHandleTimestamp);
            _dragFeedbackDuration100Nanoseconds = Math.Max(
                1L,
                _draggingTimedRangeEnd100Nanoseconds - _draggingTimedRangeStart100Nanoseconds);
            _dragFeedbackMagneticSnap = rangeSnapsToFrame;
            // The event carries the requested range. Move maps to RecordingTimelineRangeEdge.Move,
            // and so does any other mode.
            TimedRangeChanged?.Invoke(
                this,
                new RecordingTimelineTimedRangeChangedEventArgs(
                    _timedRangeDragKind,
                    timedRangeId,
                    _timedRangeEdgeDragMode switch
                    {
                        ZoomEdgeDragMode.Start => RecordingTimelineRangeEdge.Start,
                        ZoomEdgeDragMode.End => RecordingTimelineRangeEdge.End,
                        _ => RecordingTimelineRangeEdge.Move
                    },
                    _draggingTimedRangeStart100Nanoseconds,
                    _draggingTimedRangeEnd100Nanoseconds));
            // A handler may apply a different range, so the applied values are read back. The snap
            // marker survives only if the applied handle still equals the snapped position, and in
            // Move either end may match. The working start and end then take the applied values,
            // so the next move starts from them.
            if (TryResolveAppliedTimedRange(
                _timedRangeDragKind,
                timedRangeId,
                out long appliedTimedRangeStart,
                out long appliedTimedRangeEnd))
            {
                if (_dragFeedbackMagneticSnap)
                {
                    bool appliedHandleMatchesSnappedValue = _timedRangeEdgeDragMode switch
                    {
                        ZoomEdgeDragMode.Start =>
                            _dragFeedbackTimestamp100Nanoseconds == SourceToProjectTimestamp(appliedTimedRangeStart),
                        ZoomEdgeDragMode.End =>
                            _dragFeedbackTimestamp100Nanoseconds == SourceToProjectTimestamp(appliedTimedRangeEnd),
                        ZoomEdgeDragMode.Move =>
                            _dragFeedbackTimestamp100Nanoseconds == SourceToProjectTimestamp(appliedTimedRangeStart) ||
                            _dragFeedbackTimestamp100Nanoseconds == SourceToProjectTimestamp(appliedTimedRangeEnd),
                        _ => false
                    };
                    if (!appliedHandleMatchesSnappedValue)
                    {
                        _dragFeedbackMagneticSnap = false;
                    }
                }
                _draggingTimedRangeStart100Nanoseconds = appliedTimedRangeStart;
                _draggingTimedRangeEnd100Nanoseconds = appliedTimedRangeEnd;
                // Start and End feedback follows the applied edge. A Move that lost its snap
                // follows the applied start, and a snapped Move keeps the matched snap position.
                _dragFeedbackTimestamp100Nanoseconds = _timedRangeEdgeDragMode switch
                {
                    ZoomEdgeDragMode.Start =>
                        SourceToProjectTimestamp(appliedTimedRangeStart),
                    ZoomEdgeDragMode.End =>
                        SourceToProjectTimestamp(appliedTimedRangeEnd),
                    ZoomEdgeDragMode.Move when !_dragFeedbackMagneticSnap =>
                        SourceToProjectTimestamp(appliedTimedRangeStart),
                    _ => _dragFeedbackTimestamp100Nanoseconds
                };
                _dragFeedbackDuration100Nanoseconds = Math.Max(
                    1L,
                    appliedTimedRangeEnd - appliedTimedRangeStart);
            }
            Invalidate();
            return;
        }
        UpdateTransitionCutHover(layout, eventArgs.Location);
        UpdateTimelinePointerCursor(layout, eventArgs.Location);
        UpdateTrackActionHover(layout, eventArgs.Location);
        UpdatePlayheadHover(layout, eventArgs.Location);
        UpdateZoomSuggestionHover(layout, eventArgs.Location);
        // A value of -1 means no keyframe is hovered. Repainting of the zoom bounds happens only
        // when the hovered index changes.
        int hovered = TryHitZoom(layout, eventArgs.Location, out int index) ? index : -1;
        if (_hoveredZoomKeyframeIndex == hovered)
        {
            return;
        }
        SetZoomHover(hovered);
        Invalidate(Rectangle.Ceiling(layout.ZoomBounds));
    }

    /// <summary>
    /// The tween is created on first use, and its repaint area is the zoom bounds inflated by S(6)
    /// on each side. Moving onto a new keyframe snaps the tween to 0 so it grows from nothing.
    /// Leaving keeps _hoverDrawIndex so that keyframe fades out.
    /// </summary>
    private void SetZoomHover(int hovered)
    {
        _hoveredZoomKeyframeIndex = hovered;
        _hoverTween ??= new UiTween(this, 0f, 20f)
        {
            Damage = () => Rectangle.Ceiling(RectangleF.Inflate(ResolveLayout().ZoomBounds, S(6f), S(6f)))
        };

        if (hovered >= 0)
        {
            if (_hoverDrawIndex != hovered)
            {
                _hoverDrawIndex = hovered;
                _hoverTween.Snap(0f);
            }
            _hoverTween.SetTarget(1f);
            return;
        }

        _hoverTween.SetTarget(0f);
    }

    /// <summary>
    /// Only the keyframe in _hoverDrawIndex gets a nonzero amount. With no tween yet, every
    /// keyframe returns 0.
    /// </summary>
    private float HoverAmount(int originalIndex)
    {
        return _hoverTween != null && originalIndex == _hoverDrawIndex
            ? _hoverTween.Value
            : 0f;
    }

    /// <summary>
    /// The grip is hovered within S(7) horizontally of the playhead and at or above S(12) below the
    /// rows top. SetTarget is called only when the target changes.
    /// </summary>
    private void UpdatePlayheadHover(TimelineLayout layout, Point point)
    {
        float x = TimestampToPosition(_currentPosition100Nanoseconds, layout.TrackBounds);
        bool hover = MathF.Abs(point.X - x) <= S(7f) &&
                     point.Y <= layout.RowsViewport.Top + S(12f);
        _playheadTween ??= new UiTween(this, 0f, 20f)
        {
            Damage = PlayheadGripDamage
        };
        float target = hover ? 1f : 0f;
        if (_playheadTween.Target != target)
        {
            _playheadTween.SetTarget(target);
        }
    }

    /// <summary>
    /// The repaint area spans ±S(10) around the playhead and from S(2) above to S(12) below the
    /// rows top, rounded outward to whole pixels. It covers the hover zone tested in
    /// UpdatePlayheadHover.
    /// </summary>
    private Rectangle PlayheadGripDamage()
    {
        TimelineLayout layout = ResolveLayout();
        float x = TimestampToPosition(_currentPosition100Nanoseconds, layout.TrackBounds);
        float y = layout.RowsViewport.Top;
        return Rectangle.Ceiling(RectangleF.FromLTRB(x - S(10f), y - S(2f), x + S(10f), y + S(12f)));
    }

    /// <summary>
    /// This applies the timed-range drag rules to zoom segments, using ZoomBounds and the zoom
    /// fields. It returns false only when no zoom drag is active, and otherwise returns true even
    /// if nothing changed.
    /// </summary>
    private bool TryUpdateZoomRangeDrag(TimelineLayout layout, int pointerX)
    {
        if (_zoomEdgeDragMode == ZoomEdgeDragMode.None || !(_draggingZoomPrimaryKeyframeId is Guid primaryId))
        {
            return false;
        }

        bool snapsToFrame;
        long handleTimestamp;
        if (_zoomEdgeDragMode == ZoomEdgeDragMode.Move)
        {
            long duration = Math.Max(1L, _draggingZoomEnd100Nanoseconds - _draggingZoomStart100Nanoseconds);
            long rawStart = _draggingZoomStart100Nanoseconds;
            _draggingZoomStart100Nanoseconds = ResolveBodyDragStartTimestamp(
                pointerX,
                layout.ZoomBounds,
                RecordingTimelineCutTargetKind.Zoom,
                primaryId,
                _draggingZoomPointerOffset100Nanoseconds,
                duration,
                out snapsToFrame,
                out handleTimestamp);
            _draggingZoomEnd100Nanoseconds = Math.Min(
                CurrentSourceRange.End100NanosecondsExclusive,
                _draggingZoomStart100Nanoseconds + duration);
            // An unchanged start refreshes only the feedback, without raising ZoomRangeChanged or
            // marking the body as moved.
            if (_draggingZoomStart100Nanoseconds == rawStart)
            {
                _dragFeedbackTimestamp100Nanoseconds = SourceToProjectTimestamp(handleTimestamp);
                _dragFeedbackDuration100Nanoseconds = duration;
                _dragFeedbackMagneticSnap = snapsToFrame;
                Invalidate();
                return true;
            }
            _rangeBodyDragMoved = true;
        }
        else
        {
            long timestamp = ResolveEdgeDragTimestamp(
                pointerX,
                layout.ZoomBounds,
                RecordingTimelineCutTargetKind.Zoom,
                primaryId,
                out snapsToFrame);
            // The minimum span is the same one-frame rule as for timed ranges. The Max and Min
            // bounds keep each clamp's lower bound at or below its upper bound.
            long minimumDuration = Math.Min(
                _frameDuration100Nanoseconds,
                Math.Max(1L, CurrentSourceRange.Duration100Nanoseconds));
            if (_zoomEdgeDragMode == ZoomEdgeDragMode.Start)
            {
                RecordingTrimRange bounds = CurrentSourceRange;
                long latest = Math.Max(
                    bounds.Start100Nanoseconds,
                    _draggingZoomEnd100Nanoseconds - minimumDuration);
                _draggingZoomStart100Nanoseconds = Math.Clamp(
                    timestamp,
                    bounds.Start100Nanoseconds,
                    latest);
            }
            else
            {
                RecordingTrimRange bounds = CurrentSourceRange;
                long earliest = Math.Min(
                    bounds.End100NanosecondsExclusive,
                    _draggingZoomStart100Nanoseconds + minimumDuration);
                _draggingZoomEnd100Nanoseconds = Math.Clamp(
                    timestamp,
                    earliest,
                    bounds.End100NanosecondsExclusive);
            }
            handleTimestamp = _zoomEdgeDragMode == ZoomEdgeDragMode.Start
                ? _draggingZoomStart100Nanoseconds
                : _draggingZoomEnd100Nanoseconds;
        }

        _dragFeedbackTimestamp100Nanoseconds = SourceToProjectTimestamp(handleTimestamp);
        _dragFeedbackDuration100Nanoseconds = Math.Max(
            1L,
            _draggingZoomEnd100Nanoseconds - _draggingZoomStart100Nanoseconds);
        _dragFeedbackMagneticSnap = snapsToFrame;
        // The event reports the requested range. The read-back below replaces it with whatever
        // segment exists afterwards.
        ZoomRangeChanged?.Invoke(
            this,
            new RecordingTimelineZoomRangeChangedEventArgs(
                primaryId,
                _zoomEdgeDragMode switch
                {
                    ZoomEdgeDragMode.Start => RecordingTimelineRangeEdge.Start,
                    ZoomEdgeDragMode.End => RecordingTimelineRangeEdge.End,
                    _ => RecordingTimelineRangeEdge.Move
                },
                _draggingZoomStart100Nanoseconds,
                _draggingZoomEnd100Nanoseconds));
        // The applied range can differ from the requested one; show what was applied.
        ZoomSegment applied = BuildZoomSegments().FirstOrDefault(item => item.PrimaryKeyframeId == primaryId);
        // A matching segment with Guid.Empty as its id counts as not found, and the requested
        // values and feedback are kept.
        if (applied.PrimaryKeyframeId != Guid.Empty)
        {
            if (_dragFeedbackMagneticSnap)
            {
                bool appliedHandleMatchesSnappedValue = _zoomEdgeDragMode switch
                {
                    ZoomEdgeDragMode.Start =>
                        _dragFeedbackTimestamp100Nanoseconds == SourceToProjectTimestamp(applied.Start100Nanoseconds),
                    ZoomEdgeDragMode.End =>
                        _dragFeedbackTimestamp100Nanoseconds == SourceToProjectTimestamp(applied.End100Nanoseconds),
                    ZoomEdgeDragMode.Move =>
                        _dragFeedbackTimestamp100Nanoseconds == SourceToProjectTimestamp(applied.Start100Nanoseconds) ||
                        _dragFeedbackTimestamp100Nanoseconds == SourceToProjectTimestamp(applied.End100Nanoseconds),
                    _ => false
                };
                if (!appliedHandleMatchesSnappedValue)
                {
                    _dragFeedbackMagneticSnap = false;
                }
            }
            _draggingZoomStart100Nanoseconds = applied.Start100Nanoseconds;
            _draggingZoomEnd100Nanoseconds = applied.End100Nanoseconds;
            // The feedback follows the same rules as in the timed-range read-back in OnMouseMove.
            _dragFeedbackTimestamp100Nanoseconds = _zoomEdgeDragMode switch
            {
                ZoomEdgeDragMode.Start => SourceToProjectTimestamp(applied.Start100Nanoseconds),
                ZoomEdgeDragMode.End => SourceToProjectTimestamp(applied.End100Nanoseconds),
                ZoomEdgeDragMode.Move when !_dragFeedbackMagneticSnap => SourceToProjectTimestamp(applied.Start100Nanoseconds),
                _ => _dragFeedbackTimestamp100Nanoseconds
            };
            _dragFeedbackDuration100Nanoseconds = Math.Max(
                1L,
                applied.End100Nanoseconds - applied.Start100Nanoseconds);
        }
        Invalidate();
        return true;
    }

    /// <summary>
    /// Ctrl routes the wheel to scaling and Shift to horizontal scrolling, each only when a handler
    /// is attached. Otherwise the view scrolls vertically.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs eventArgs)
    {
        base.OnMouseWheel(eventArgs);
        if (!Enabled || eventArgs.Delta == 0)
        {
            return;
        }

        // Only the sign is used for vertical scrolling. Example: a delta of 240 moves by one
        // EffectTrackHeight, not two, and a positive delta lowers the offset.
        int direction = Math.Sign(eventArgs.Delta);
        if ((ModifierKeys & Keys.Control) != 0 && ScaleWheelRequested != null)
        {
            ScaleWheelRequested.Invoke(this, (direction, eventArgs.X));
            return;
        }
        if ((ModifierKeys & Keys.Shift) != 0 && HorizontalWheelScrollRequested != null)
        {
            HorizontalWheelScrollRequested.Invoke(this, eventArgs.Delta);
            return;
        }

        SetVerticalScrollOffset(_verticalScrollOffset - (direction * EffectTrackHeight), true);
    }

    protected override void OnResize(EventArgs eventArgs)
    {
        base.OnResize(eventArgs);
        // A resize can change the visible height, so the offset is clamped again.
        ClampVerticalScroll();
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        base.OnMouseUp(eventArgs);
        // The other gesture enders run first, and the first one that ends a gesture claims the
        // release.
        if (TryEndPartLanePress(eventArgs) ||
            TryEndTitleCardPointer(eventArgs) ||
            TryEndClipReorder(eventArgs) ||
            TryEndIntroResize(eventArgs) ||
            TryEndSubtitlePointer(eventArgs))
        {
            return;
        }
        // Past this point only left releases that end a transition, zoom or timed-range drag do
        // anything.
        if (eventArgs.Button != MouseButtons.Left ||
            (_draggingTransitionId == null &&
             _movingTransitionId == null &&
             _zoomEdgeDragMode == ZoomEdgeDragMode.None &&
             _timedRangeEdgeDragMode == ZoomEdgeDragMode.None))
        {
            return;
        }

        // A press on a range body that never moved counts as a click and seeks to the pointer.
        bool isPlainSeek = !_rangeBodyDragMoved &&
            (_zoomEdgeDragMode == ZoomEdgeDragMode.Move ||
             _timedRangeEdgeDragMode == ZoomEdgeDragMode.Move);
        // The layout is needed only for the seek. Otherwise it stays default and is never read,
        // because the seek condition requires isPlainSeek.
        TimelineLayout layout = isPlainSeek ? ResolveLayout() : default;

        // A transition move commits only if it became active and has a resolved drop target.
        if (_movingTransitionId is Guid transitionId &&
            _movingTransitionActive &&
            _transitionDropTarget is RecordingResolvedTransitionBoundary target)
        {
            TransitionBoundaryChanged?.Invoke(
                this,
                new RecordingTimelineTransitionBoundaryChangedEventArgs(transitionId, target));
        }

        // This must run before ResetPointerDragState, which clears the drag mode, id and offset
        // fields it reads.
        var dropSettle = ResolveDropSettleTarget(eventArgs.X);
        ResetPointerDragState();
        Capture = false;
        Cursor = Cursors.Hand;
        Invalidate();
        // A settle starts only when a target came back, after the state reset and the repaint
        // request.
        if (dropSettle is ({ } zoomId, var mode, { } fromX))
        {
            StartDropSettle(zoomId, mode, fromX, eventArgs.X);
        }
        // The seek uses the layout taken before the reset, with the same horizontal bounds test as
        // a plain press.
        if (isPlainSeek &&
            eventArgs.X >= layout.RowsViewport.Left &&
            eventArgs.X <= layout.RowsViewport.Right &&
            eventArgs.X >= layout.TrackBounds.Left &&
            eventArgs.X <= layout.TrackBounds.Right)
        {
            RequestSeek(PositionToTimestamp(eventArgs.X, layout.TrackBounds));
        }
    }

    /// <summary>
    /// Each gesture gets its cancel call first. The shared reset below runs only if capture is gone
    /// while a drag is still recorded. After OnMouseUp releases capture, the state is already reset
    /// and this branch finds nothing to clear.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs eventArgs)
    {
        base.OnMouseCaptureChanged(eventArgs);
        CancelIntroResizeOnCaptureLoss();
        CancelSubtitleDragOnCaptureLoss();
        CancelClipReorderOnCaptureLoss();
        CancelTitleCardDragOnCaptureLoss();
        CancelPartLanePressOnCaptureLoss();
        if (!Capture &&
            (_draggingTransitionId != null ||
             _movingTransitionId != null ||
             _zoomEdgeDragMode != ZoomEdgeDragMode.None ||
             _timedRangeEdgeDragMode != ZoomEdgeDragMode.None))
        {
            ResetPointerDragState();
            Cursor = Cursors.Hand;
            Invalidate();
        }
    }

    /// <summary>
    /// Working start and end values and _dragPointerOriginX are not cleared here. Every press path
    /// that sets a drag mode also sets its start and end, and each left press past the enabled
    /// check sets the origin.
    /// </summary>
    private void ResetPointerDragState()
    {
        _draggingTransitionId = null;
        _draggingTransitionAnchor100Nanoseconds = 0L;
        _draggingTransitionMaximumDuration100Nanoseconds = 0L;
        _draggingTransitionResizesFromStart = false;
        _draggingTransitionUsesVideoLane = false;
        _movingTransitionId = null;
        _movingTransitionActive = false;
        _transitionDropPreviewActive = false;
        _transitionDropTarget = null;
        _zoomEdgeDragMode = ZoomEdgeDragMode.None;
        _draggingZoomPrimaryKeyframeId = null;
        _draggingZoomPointerOffset100Nanoseconds = 0L;
        _timedRangeDragKind = RecordingTimelineCutTargetKind.None;
        _timedRangeEdgeDragMode = ZoomEdgeDragMode.None;
        _draggingTimedRangeId = null;
        _draggingTimedRangePointerOffset100Nanoseconds = 0L;
        _dragFeedbackTimestamp100Nanoseconds = null;
        _dragFeedbackDuration100Nanoseconds = 0L;
        _dragFeedbackMagneticSnap = false;
        _rangeBodyDragMoved = false;
    }

    /// <summary>When set, running settle and layout motions are ended at once.</summary>
    public bool MotionPlaybackActive
    {
        // Setting true finishes any settle and ends its sprite, and ends a running layout motion
        // immediately. Setting false only stores the flag.
        get => _motionPlaybackActive;
        set
        {
            _motionPlaybackActive = value;
            if (value)
            {
                _settleAnimation?.Complete();
                EndSettleSprite();
            }
            if (value && _layoutAnimation != null)
            {
                EndLayoutMotion(true);
            }
        }
    }

    /// <summary>
    /// Resolves the released range's id, drag mode and settle start position at the release
    /// point. Returns null when the pointer did not move.
    /// </summary>
    private (Guid ZoomId, ZoomEdgeDragMode Mode, float FromX)? ResolveDropSettleTarget(int pointerX)
    {
        // An unchanged release X means no settle, even if the pointer moved and came back.
        if (pointerX == _dragPointerOriginX)
        {
            return null;
        }
        TimelineLayout layout = ResolveLayout();
        // A zoom drag whose segment still exists settles from the applied segment's bounds and the
        // grip offset. Otherwise, and for all non-zoom drags, the timed-range resolver decides.
        if (_zoomEdgeDragMode != ZoomEdgeDragMode.None
            && _draggingZoomPrimaryKeyframeId is Guid zoomId)
        {
            ZoomSegment applied = BuildZoomSegments().FirstOrDefault(item => item.PrimaryKeyframeId == zoomId);
            if (applied.PrimaryKeyframeId != Guid.Empty)
            {
                return ResolveReleaseOffset(
                    zoomId, _zoomEdgeDragMode, pointerX, layout.ZoomBounds,
                    applied.Start100Nanoseconds, applied.End100Nanoseconds,
                    _draggingZoomPointerOffset100Nanoseconds);
            }
        }
        return ResolveTimedRangeReleaseOffset(layout, pointerX);
    }
}
