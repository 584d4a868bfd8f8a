/*
 * Draws, hit-tests and drags the subtitle lane's caption cues and the video lane's title card, and
 * answers the layout queries the host uses for sizing and placing popups. A subtitle drag is one
 * sequence: TryBeginSubtitlePointer fills the _subtitleDrag* fields, TryUpdateSubtitlePointer
 * moves _subtitleDragStart and _subtitleDragEnd, and DrawSubtitleDragPill shows them.
 * TryEndSubtitlePointer or CancelSubtitleDragOnCaptureLoss then clears the drag through
 * ResetSubtitleDrag. The title card uses the same begin, update, end and cancel order with the
 * _titleCardDrag* fields. Cue and card changes are never applied here; they are reported through
 * SubtitleCueRetimed, SubtitleCueEditRequested and TitleCardPlacementRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    /// <summary>
    /// Stable, zero-based horizontal lane for captions that overlap in time. Assigns new captions to
    /// the first lane whose latest cue has ended, using at most three lanes. Results are cached and
    /// invalidated whenever the <see cref="Captions"/> list is replaced.
    /// </summary>
    private (int Row, int RowCount) ResolveCaptionStackRow(Guid captionId)
    {
        // The lane table is rebuilt only when _captions points to a different list object from the
        // one last used, so all lookups between such swaps read the cached dictionary.
        if (!ReferenceEquals(_captionStackSource, _captions))
        {
            _captionStackSource = _captions;
            _captionStackRows = [];
            var laneEnds = new List<long>();
            var rows = new List<(Guid Id, int Row)>();
            foreach (var caption in _captions.OrderBy(item => item.Start100Nanoseconds))
            {
                // Lanes are filled first-fit, and ends are exclusive, so a caption starting
                // exactly where another ends can share its lane. For [0,10), [5,15) and [10,20),
                // the first goes to lane 0, the second opens lane 1, and the third reuses lane 0
                // because 10 <= 10.
                var lane = laneEnds.FindIndex(end => end <= caption.Start100Nanoseconds);
                if (lane < 0)
                {
                    // Once three lanes are busy, an overlapping caption goes into the lane that
                    // ends earliest. IndexOf picks the first of any tied lanes, and the caption is
                    // drawn overlapping whatever is already there.
                    lane = laneEnds.Count < 3 ? laneEnds.Count : laneEnds.IndexOf(laneEnds.Min());
                    if (lane == laneEnds.Count)
                    {
                        laneEnds.Add(0);
                    }
                }
                // Math.Max keeps a lane's end from moving backwards when a caption is forced into
                // a lane that is still occupied.
                laneEnds[lane] = Math.Max(laneEnds[lane], caption.End100NanosecondsExclusive);
                rows.Add((caption.Id, lane));
            }
            // Every caption is given the same lane count, and it is at least 1 even when there are
            // no captions.
            var laneCount = Math.Max(1, laneEnds.Count);
            foreach (var (id, row) in rows)
            {
                _captionStackRows[id] = (row, laneCount);
            }
        }
        // An id that was not in the list gets (0, 1), a single full-height row.
        return _captionStackRows.TryGetValue(captionId, out var cached) ? cached : (0, 1);
    }

    private void DrawSubtitleTrackHeader(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        // A lane height of zero or less hides the whole subtitle track, header included.
        if (SubtitleLaneHeight <= 0)
        {
            return;
        }
        // The header takes its horizontal extent from the video header column and its vertical
        // extent from the subtitle lane, so the two stay aligned.
        var lane = ResolveSubtitleLaneBounds(layout);
        var header = new RectangleF(
            layout.VideoHeaderBounds.Left,
            lane.Top,
            layout.VideoHeaderBounds.Width,
            lane.Height);
        DrawTrackHeader(
            graphics,
            header,
            "Subtitles",
            ResolveSubtitleLanePalette(colors).Accent,
            colors,
            GaldaVioIcon.Captions,
            false);
    }

    private void DrawSubtitleTrack(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        if (SubtitleLaneHeight <= 0)
        {
            return;
        }
        var lane = ResolveSubtitleLaneBounds(layout);
        // When the clip region does not touch the lane, nothing is painted, not even the
        // background.
        if (!graphics.IsVisible(lane))
        {
            return;
        }
        var palette = ResolveSubtitleLanePalette(colors);
        DrawSemanticLaneBackground(graphics, lane, palette.LaneFill, palette.Accent);
        // Cues lying wholly outside the visible clip are skipped, so painting only costs the
        // on-screen cues.
        var visibleLeft = graphics.VisibleClipBounds.Left;
        var visibleRight = graphics.VisibleClipBounds.Right;
        foreach (var cue in _subtitleCues)
        {
            // Blocks are placed from ResolveSubtitleDisplayRange rather than from the cue's stored
            // times. Hit testing in TryHitSubtitleCue uses the stored times instead.
            var range = ResolveSubtitleDisplayRange(cue);
            var startTicks = range.Start;
            var endTicks = range.End;
            var block = ResolveSubtitleCueBounds(lane, startTicks, endTicks);
            if (block.Right < visibleLeft || block.Left > visibleRight)
            {
                continue;
            }
            var selected = cue.Id == _selectedSubtitleCueId;
            using (var roundedPath = CreateRoundedPath(block, S(4f)))
            {
                // Selection overrides the palette fill and uses a thicker accent border.
                graphics.FillPath(_paintCache.Brush(selected ? colors.SelectedZoomFill : palette.Fill), roundedPath);
                graphics.DrawPath(_paintCache.Pen(selected ? colors.Accent : Color.FromArgb(170, palette.Accent), selected ? 1.8f : 1f), roundedPath);
            }
            if (selected)
            {
                DrawRangeHandles(graphics, block, colors, 0);
            }
            // Text is only drawn on blocks wider than 18 scaled pixels, and newlines are flattened
            // so the cue renders on one line.
            if (block.Width > S(18f))
            {
                AppTypography.DrawText(
                    graphics,
                    cue.Text.Replace('\n', ' '),
                    Font,
                    Rectangle.Round(RectangleF.Inflate(block, -S(5f), 0)),
                    selected ? colors.SelectedText : palette.Text,
                    StringAlignment.Near,
                    StringAlignment.Center, false, true);
            }
            // The pill appears only after the pointer has passed the drag threshold in
            // TryUpdateSubtitlePointer, not on a plain press.
            if (_subtitleDragId == cue.Id && _subtitleDragMoved)
            {
                DrawSubtitleDragPill(graphics, block, colors);
            }
        }
    }

    private void DrawSubtitleDragPill(Graphics graphics, RectangleF block, TimelinePaintColors colors)
    {
        // A move shows the dragged start in project time. A start or end drag shows the duration,
        // with 10,000,000 ticks of 100 ns per second, so 25,000,000 ticks reads "2.50 s".
        var label = _subtitleDragMode == SubtitleDragMode.Move
            ? FormatTime(SourceToProjectTimestamp(_subtitleDragStart))
            : $"{(_subtitleDragEnd - _subtitleDragStart) / 10_000_000.0:0.00} s";
        var width = S(58f);
        var height = Math.Min(block.Height, S(18f));
        // The pill is centered above the block with a 2-pixel gap. It flips below the block when
        // it would start above the control's top edge.
        var pill = new RectangleF(block.Left + (block.Width - width) / 2f, block.Top - height - S(2f), width, height);
        if (pill.Top < 0) pill.Y = block.Bottom + S(2f);
        using (var path = CreateRoundedPath(pill, height / 2f))
        {
            graphics.FillPath(_paintCache.Brush(colors.Accent), path);
        }
        AppTypography.DrawText(graphics, label, Font, Rectangle.Round(pill), colors.SelectedText, StringAlignment.Center, StringAlignment.Center, false, true);
    }

    private bool TryHitSubtitleCue(TimelineLayout layout, Point point, out RecordingSubtitleCue? cue, out SubtitleDragMode mode)
    {
        cue = null;
        mode = SubtitleDragMode.None;
        // Points in the header column or above the rows viewport never hit a cue.
        if (SubtitleLaneHeight <= 0 || point.X < layout.RowsViewport.Left || point.Y < layout.RowsViewport.Top)
        {
            return false;
        }
        var lane = ResolveSubtitleLaneBounds(layout);
        if (!lane.Contains(point))
        {
            return false;
        }
        // The grab band for each edge extends 6 scaled pixels on both sides of that edge, so an
        // edge can be picked slightly outside the block.
        var handleWidth = S(6f);
        foreach (var candidate in _subtitleCues)
        {
            var block = ResolveSubtitleCueBounds(lane, candidate.Start100Nanoseconds, candidate.End100NanosecondsExclusive);
            if (point.X < block.Left - handleWidth || point.X > block.Right + handleWidth)
            {
                continue;
            }
            cue = candidate;
            // Edges can only be grabbed when the block is wider than three band widths; narrower
            // cues can only be moved. The first cue in array order that matches wins.
            if (block.Width > handleWidth * 3f && Math.Abs(point.X - block.Left) <= handleWidth)
            {
                mode = SubtitleDragMode.Start;
            }
            else if (block.Width > handleWidth * 3f && Math.Abs(point.X - block.Right) <= handleWidth)
            {
                mode = SubtitleDragMode.End;
            }
            else if (point.X >= block.Left && point.X <= block.Right)
            {
                mode = SubtitleDragMode.Move;
            }
            else
            {
                // A point in the outer band of a narrow cue matches none of its modes, so the
                // search moves on to later cues.
                continue;
            }
            return true;
        }
        return false;
    }

    private bool TryBeginSubtitlePointer(TimelineLayout layout, MouseEventArgs eventArgs)
    {
        // A miss clears any subtitle selection and reports a null id. Returning false lets the
        // caller's other pointer handlers process the press.
        if (!TryHitSubtitleCue(layout, eventArgs.Location, out var cue, out var mode))
        {
            if (_selectedSubtitleCueId is not null && SubtitleLaneHeight > 0)
            {
                _selectedSubtitleCueId = null;
                SubtitleCueSelected?.Invoke(this, new RecordingTimelineSubtitleCueEventArgs(null, 0, 0, default));
                Invalidate();
            }
            return false;
        }
        // Selecting a cue clears the general editor selection, so only one kind of item is
        // selected at a time.
        if (_selection is not null)
        {
            Selection = null;
        }
        _selectedSubtitleCueId = cue!.Id;
        SubtitleCueSelected?.Invoke(this, new RecordingTimelineSubtitleCueEventArgs(cue.Id, 0, 0, default));
        // A double-click requests editing and does not start a drag.
        if (eventArgs.Clicks >= 2)
        {
            SubtitleCueEditRequested?.Invoke(this, new RecordingTimelineSubtitleCueEventArgs(cue.Id, 0, 0, default));
            Invalidate();
            return true;
        }
        _subtitleDragMode = mode;
        _subtitleDragId = cue.Id;
        _subtitleDragStart = cue.Start100Nanoseconds;
        _subtitleDragEnd = cue.End100NanosecondsExclusive;
        _subtitleDragOriginX = eventArgs.X;
        _subtitleDragMoved = false;
        // The offset is the source-time distance from the cue start to the press point, so a move
        // keeps the grabbed spot under the pointer.
        _subtitleDragPointerOffset = PositionToSourceTimestamp(eventArgs.X, ResolveSubtitleLaneBounds(layout)) - cue.Start100Nanoseconds;
        // Capturing the mouse keeps move and up events coming while the pointer leaves the
        // control. CancelSubtitleDragOnCaptureLoss relies on this flag.
        Capture = true;
        Cursor = mode == SubtitleDragMode.Move ? Cursors.SizeAll : Cursors.SizeWE;
        Invalidate();
        return true;
    }

    private bool TryUpdateSubtitlePointer(TimelineLayout layout, MouseEventArgs eventArgs)
    {
        if (_subtitleDragMode == SubtitleDragMode.None || _subtitleDragId is not Guid id)
        {
            // Without an active drag, this only sets the hover cursor, and only while no mouse
            // button is held.
            if (eventArgs.Button == MouseButtons.None && TryHitSubtitleCue(layout, eventArgs.Location, out _, out var hoverMode))
            {
                Cursor = hoverMode == SubtitleDragMode.Move ? Cursors.Hand : Cursors.SizeWE;
                return true;
            }
            return false;
        }
        // Movement under 3 scaled pixels is ignored, so a slightly shaky click still counts as a
        // click, which TryEndSubtitlePointer turns into a seek.
        if (!_subtitleDragMoved && Math.Abs(eventArgs.X - _subtitleDragOriginX) < S(3f))
        {
            return true;
        }
        _subtitleDragMoved = true;
        // The cue is looked up again by id on every move. If it has disappeared from the array,
        // the drag stays alive but nothing changes.
        var index = Array.FindIndex(_subtitleCues, cue => cue.Id == id);
        if (index < 0)
        {
            return true;
        }
        var cue = _subtitleCues[index];
        var lane = ResolveSubtitleLaneBounds(layout);
        // The adjacent array entries are treated as the previous and next cues, so the array is
        // expected to be in start order.
        var previousEnd = index > 0 ? _subtitleCues[index - 1].End100NanosecondsExclusive : 0;
        // The last cue is bounded by the source duration, never less than 1.
        var nextStart = index + 1 < _subtitleCues.Length ? _subtitleCues[index + 1].Start100Nanoseconds : Math.Max(1, _sourceDuration100Nanoseconds);
        var candidate = PositionToSourceTimestamp(eventArgs.X, lane);
        switch (_subtitleDragMode)
        {
            case SubtitleDragMode.Move:
                var duration = cue.End100NanosecondsExclusive - cue.Start100Nanoseconds;
                var candidateStart = candidate - _subtitleDragPointerOffset;
                // The start is snapped first. If it did not snap, the end is tried and the start
                // is derived from it, so either edge can catch a snap target.
                var snappedStart = SnapSubtitleTime(candidateStart, lane, previousEnd, nextStart);
                if (snappedStart == candidateStart)
                {
                    snappedStart = SnapSubtitleTime(candidateStart + duration, lane, previousEnd, nextStart) - duration;
                }
                // The clamp keeps the whole cue between its neighbours. With previousEnd 10,
                // nextStart 30 and duration 25, the upper bound max(10, 5) gives start 10, and the
                // next line trims the end to min(30, 35) = 30, so the cue shrinks.
                snappedStart = Math.Clamp(snappedStart, previousEnd, Math.Max(previousEnd, nextStart - duration));
                _subtitleDragStart = snappedStart;
                _subtitleDragEnd = Math.Min(nextStart, snappedStart + duration);
                break;
            case SubtitleDragMode.Start:
                // A start drag keeps at least SubtitleMinimumDuration100Nanoseconds before the
                // fixed end where the previous cue leaves room, and never passes the previous cue.
                _subtitleDragStart = Math.Clamp(SnapSubtitleTime(candidate, lane, previousEnd, nextStart), previousEnd, Math.Max(previousEnd, cue.End100NanosecondsExclusive - SubtitleMinimumDuration100Nanoseconds));
                _subtitleDragEnd = cue.End100NanosecondsExclusive;
                break;
            case SubtitleDragMode.End:
                _subtitleDragStart = cue.Start100Nanoseconds;
                // An end drag keeps the minimum duration after the fixed start where the next cue
                // leaves room, and never passes the next cue.
                _subtitleDragEnd = Math.Clamp(SnapSubtitleTime(candidate, lane, previousEnd, nextStart), Math.Min(nextStart, cue.Start100Nanoseconds + SubtitleMinimumDuration100Nanoseconds), nextStart);
                break;
        }
        Invalidate();
        return true;
    }

    /// <summary>
    /// Snapping compares pixel distances, so the threshold feels the same at every zoom level.
    /// Targets are tried in this order: lower bound, upper bound, playhead. The first one within
    /// EdgeSnapThresholdPixels is returned.
    /// </summary>
    private long SnapSubtitleTime(long candidate, RectangleF lane, long lowerBound, long upperBound)
    {
        if (!_magneticSnappingEnabled)
        {
            return candidate;
        }
        var candidatePoint = SourceTimestampToPosition(candidate, lane);
        // The playhead is kept in project time and is converted to source time, because cue times
        // are source timestamps.
        var playhead = ProjectToSourceTimestamp(_currentPosition100Nanoseconds);
        foreach (var target in new[] { lowerBound, upperBound, playhead })
        {
            if (Math.Abs(SourceTimestampToPosition(target, lane) - candidatePoint) <= EdgeSnapThresholdPixels)
            {
                return target;
            }
        }
        return candidate;
    }

    private bool TryEndSubtitlePointer(MouseEventArgs eventArgs)
    {
        // With no drag in progress, a right-click on a cue selects it and asks for a context menu
        // at the screen position of the click.
        if (_subtitleDragMode == SubtitleDragMode.None)
        {
            if (eventArgs.Button == MouseButtons.Right && SubtitleLaneHeight > 0)
            {
                var layout = ResolveLayout();
                if (TryHitSubtitleCue(layout, eventArgs.Location, out var cue, out _))
                {
                    _selectedSubtitleCueId = cue!.Id;
                    SubtitleCueSelected?.Invoke(this, new RecordingTimelineSubtitleCueEventArgs(cue.Id, 0, 0, default));
                    Invalidate();
                    SubtitleCueMenuRequested?.Invoke(this, new RecordingTimelineSubtitleCueEventArgs(cue.Id, 0, 0, PointToScreen(eventArgs.Location)));
                    return true;
                }
            }
            return false;
        }
        // The drag values are copied before ResetSubtitleDrag clears the id and the moved flag.
        var id = _subtitleDragId;
        var moved = _subtitleDragMoved;
        var start = _subtitleDragStart;
        var end = _subtitleDragEnd;
        var cueSnapshot = id is Guid cueId ? Array.Find(_subtitleCues, cue => cue.Id == cueId) : null;
        ResetSubtitleDrag();
        Capture = false;
        Cursor = Cursors.Hand;
        Invalidate();
        // A retime is reported only when the drag passed the threshold and the result differs from
        // the cue's current times.
        if (moved && cueSnapshot is not null && (start != cueSnapshot.Start100Nanoseconds || end != cueSnapshot.End100NanosecondsExclusive))
            SubtitleCueRetimed?.Invoke(this, new RecordingTimelineSubtitleCueEventArgs(cueSnapshot.Id, start, end, default));
        // A press that never moved acts as a click and seeks to the project time under the
        // pointer, but only inside the track bounds.
        if (!moved && cueSnapshot is not null)
        {
            var layout = ResolveLayout();
            if (eventArgs.X >= layout.TrackBounds.Left && eventArgs.X <= layout.TrackBounds.Right)
                RequestSeek(PositionToTimestamp(eventArgs.X, layout.TrackBounds));
        }
        return true;
    }

    private void CancelSubtitleDragOnCaptureLoss()
    {
        // This acts only while a drag is active and capture has been lost. The drag is dropped
        // without raising SubtitleCueRetimed.
        if (_subtitleDragMode == SubtitleDragMode.None || Capture)
        {
            return;
        }
        ResetSubtitleDrag();
        Cursor = Cursors.Hand;
        Invalidate();
    }

    /// <summary>
    /// Start and end are left in place. Nothing reads them once the mode is None and the id is
    /// null.
    /// </summary>
    private void ResetSubtitleDrag()
    {
        _subtitleDragMode = SubtitleDragMode.None;
        _subtitleDragId = null;
        _subtitleDragMoved = false;
    }

    public event EventHandler<RecordingTimelineTitleCardPlacementRequestedEventArgs>? TitleCardPlacementRequested;

    /// <summary>
    /// A title card exists only with an intro scene and a positive intro or post-roll duration.
    /// </summary>
    private bool HasTitleCard => _introScene is not null && (_projectTimeline.IntroDuration > 0 || _projectTimeline.PostRollDuration > 0);
    /// <summary>
    /// When both durations are positive, the card counts as an intro.
    /// </summary>
    private bool TitleCardIsOutro => _projectTimeline.IntroDuration <= 0 && _projectTimeline.PostRollDuration > 0;

    /// <summary>
    /// An outro covers the last PostRollDuration of the timeline, floored at 0; a duration of 100
    /// with a post-roll of 30 gives (70, 100). An intro runs from 0 to ResolveIntroBlockEnd, capped
    /// at the duration.
    /// </summary>
    private (long Start, long End) TitleCardRange()
    {
        var duration = Math.Max(0, _duration100Nanoseconds);
        return TitleCardIsOutro
            ? (Math.Max(0, duration - _projectTimeline.PostRollDuration), duration)
            : (0, Math.Min(ResolveIntroBlockEnd(), duration));
    }

    private RectangleF ResolveVideoTitleCardBounds(TimelineLayout layout)
    {
        var (rangeStart, rangeEnd) = TitleCardRange();
        var startX = TimestampToPosition(rangeStart, layout.VideoBounds);
        var endX = TimestampToPosition(rangeEnd, layout.VideoBounds);
        // The block is inset 3 scaled pixels top and bottom, and is kept at least 1 pixel wide and
        // tall.
        return new RectangleF(startX, layout.VideoBounds.Top + S(3f), Math.Max(1f, endX - startX), Math.Max(1f, layout.VideoBounds.Height - S(6f)));
    }

    private void DrawVideoTitleCard(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        if (!HasTitleCard || _introScene is not { } intro)
        {
            return;
        }
        var bounds = ResolveVideoTitleCardBounds(layout);
        // During a drag, the real card is drawn faded at alpha 90, with a dashed ghost shifted by
        // the pointer's travel. A bar marks the edge the card would go to, chosen by the same
        // half-of-the-video test that TryEndTitleCardPointer uses.
        if (_titleCardDragActive)
        {
            DrawTitleCardBlock(graphics, bounds, intro, false, colors, 90);
            var ghostRight = _titleCardDragPointerX > layout.VideoBounds.Left + layout.VideoBounds.Width / 2f;
            var ghost = bounds;
            ghost.X = bounds.X + (_titleCardDragPointerX - _titleCardDragOriginX);
            using (var outline = CreateRoundedPath(ghost, S(6f)))
            using (var pen = new Pen(colors.Accent, 1.5f) { DashStyle = DashStyle.Dash })
            {
                graphics.DrawPath(pen, outline);
            }
            var slotX = ghostRight ? layout.VideoBounds.Right - S(2f) : layout.VideoBounds.Left + S(2f);
            using var slotPen = new Pen(colors.Accent, S(3f));
            graphics.DrawLine(slotPen, slotX, layout.VideoBounds.Top + S(1f), slotX, layout.VideoBounds.Bottom - S(1f));
            return;
        }
        DrawTitleCardBlock(graphics, bounds, intro, SelectedIntroId == intro.Id, colors, 255);
    }

    private void DrawTitleCardBlock(Graphics graphics, RectangleF bounds, RecordingIntroScene intro, bool selected, TimelinePaintColors colors, int alpha)
    {
        // The alpha applies to the fill, the border and the label alike.
        using (var roundedPath = CreateRoundedPath(bounds, S(6f)))
        using (var fill = new SolidBrush(Color.FromArgb(alpha, selected ? colors.SelectedZoomFill : colors.ShortcutFill)))
        using (var border = new Pen(Color.FromArgb(alpha, selected ? colors.Accent : colors.ShortcutLaneAccent), selected ? 2f : 1.5f))
        {
            graphics.FillPath(fill, roundedPath);
            graphics.DrawPath(border, roundedPath);
        }
        // The label is skipped on blocks narrower than 40 scaled pixels.
        if (bounds.Width < S(40f))
        {
            return;
        }
        AppTypography.DrawText(
            graphics,
            (TitleCardIsOutro ? "Outro" : "Intro") + " · " + FormatIntroPresetLabel(intro.StyleId),
            Font,
            Rectangle.Round(RectangleF.Inflate(bounds, -S(8f), 0)),
            Color.FromArgb(alpha, selected ? colors.SelectedText : colors.ShortcutText),
            StringAlignment.Near,
            StringAlignment.Center, false, true);
    }

    private bool TryBeginTitleCardPointer(TimelineLayout layout, Point point)
    {
        if (!HasTitleCard || _introScene is not { } intro || point.X < layout.RowsViewport.Left || !ResolveVideoTitleCardBounds(layout).Contains(point))
        {
            return false;
        }
        Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.Intro, intro.Id);
        // Dragging is armed only when something handles TitleCardPlacementRequested. Otherwise a
        // press just selects the card and seeks.
        _titleCardDragArmed = TitleCardPlacementRequested is not null;
        _titleCardDragActive = false;
        _titleCardDragOriginX = point.X;
        _titleCardDragPointerX = point.X;
        Capture = _titleCardDragArmed;
        // The seek goes to the card's start time.
        RequestSeek(TitleCardRange().Item1);
        return true;
    }

    /// <summary>
    /// The handlers are tried in order, and the first one that claims the move stops the rest from
    /// running.
    /// </summary>
    private bool TryUpdateClipPointerDrags(TimelineLayout layout, MouseEventArgs eventArgs)
        => TryUpdatePartLaneDrag(layout, eventArgs)
            || TryUpdateTitleCardPointer(eventArgs)
            || TryUpdateClipReorder(layout, eventArgs);

    private bool TryUpdateTitleCardPointer(MouseEventArgs eventArgs)
    {
        if (!_titleCardDragArmed)
        {
            return false;
        }
        // The card needs 6 scaled pixels of travel before it counts as dragged.
        if (!_titleCardDragActive && Math.Abs(eventArgs.X - _titleCardDragOriginX) < S(6f))
        {
            return true;
        }
        _titleCardDragActive = true;
        _titleCardDragPointerX = eventArgs.X;
        Cursor = Cursors.SizeAll;
        Invalidate();
        return true;
    }

    private bool TryEndTitleCardPointer(MouseEventArgs eventArgs)
    {
        if (!_titleCardDragArmed)
        {
            return false;
        }
        // The drag state is cleared before the button and activity checks, so releasing any button
        // ends the drag.
        var wasActive = _titleCardDragActive;
        _titleCardDragArmed = false;
        _titleCardDragActive = false;
        Capture = false;
        Cursor = Cursors.Hand;
        Invalidate();
        if (eventArgs.Button != MouseButtons.Left || !wasActive || _introScene is not { } intro)
        {
            return true;
        }
        var layout = ResolveLayout();
        // The target end is chosen by which half of the video lane the pointer is released over.
        // Placement is requested only when that differs from the card's current end.
        var placeTailCard = eventArgs.X > layout.VideoBounds.Left + layout.VideoBounds.Width / 2f;
        if (placeTailCard != TitleCardIsOutro)
        {
            TitleCardPlacementRequested?.Invoke(this, new RecordingTimelineTitleCardPlacementRequestedEventArgs(intro.Id, placeTailCard));
        }
        return true;
    }

    private void CancelTitleCardDragOnCaptureLoss()
    {
        // This acts only when a drag is armed and capture has been lost. The drag is dropped
        // without any placement request.
        if (!_titleCardDragArmed || Capture)
        {
            return;
        }
        _titleCardDragArmed = false;
        _titleCardDragActive = false;
        Cursor = Cursors.Hand;
        Invalidate();
    }

    public event EventHandler<RecordingTimelineTrackActionRequestedEventArgs>? TrackActionRequested;

    public event EventHandler? PreferredHeightChanged;

    /// <summary>Minimum control height needed by the current DPI-scaled lanes and canvas.</summary>
    public int PreferredHeight
    {
        get
        {
            // DPI metrics are refreshed first, so the lane heights summed below use the current
            // scale.
            RefreshDpiMetrics();
            var tracks = ResolveTrackRowTops();
            return HeaderHeight + tracks.ContentHeight;
        }
    }

    /// <summary>Returns the selected timeline item's visible intersection with the viewport.</summary>
    public Rectangle SelectedItemScreenBounds
    {
        get
        {
            if (GetSelectedAccessibleItem() is not { } item)
            {
                return Rectangle.Empty;
            }
            return ResolveAccessibleItemBounds(item);
        }
    }

    /// <summary>Returns the visible video, synthetic, audio, and caption lane viewport in screen pixels.</summary>
    public Rectangle VisibleLanesScreenBounds
    {
        get
        {
            var layout = ResolveLayout();
            // The rectangle starts at the track's left edge, which leaves out the header column,
            // and ends at the right edge of the rows viewport.
            var viewport = Rectangle.Round(new RectangleF(
                layout.TrackBounds.Left,
                layout.RowsViewport.Top,
                Math.Max(1f, layout.RowsViewport.Right - layout.TrackBounds.Left),
                layout.RowsViewport.Height));
            if (Parent is { } parent)
            {
                // Intersecting with the parent's client area in this control's coordinates removes
                // any part scrolled out of the parent's view.
                viewport.Intersect(RectangleToClient(parent.RectangleToScreen(parent.ClientRectangle)));
            }
            return viewport.IsEmpty ? Rectangle.Empty : RectangleToScreen(viewport);
        }
    }

    /// <summary>Returns the visible screen bounds of a track-local settings button.</summary>
    public Rectangle TrackActionScreenBounds(RecordingTimelineTrackAction action)
    {
        // Without a window handle there is no usable layout or screen mapping, so an empty
        // rectangle is returned.
        if (!IsHandleCreated)
        {
            return Rectangle.Empty;
        }
        var layout = ResolveLayout();
        foreach (var (candidate, bounds) in ResolveTrackActions(layout))
        {
            if (candidate != action)
                continue;
            var actionBounds = Rectangle.Round(bounds);
            // A button that has scrolled entirely above the rows viewport reports empty bounds.
            if (actionBounds.Bottom <= layout.RowsViewport.Top)
                return Rectangle.Empty;
            if (Parent is { } parent)
                actionBounds.Intersect(RectangleToClient(parent.RectangleToScreen(parent.ClientRectangle)));
            return actionBounds.IsEmpty ? Rectangle.Empty : RectangleToScreen(actionBounds);
        }
        return Rectangle.Empty;
    }

    private void RaisePreferredHeightChangedIfNeeded()
    {
        var height = PreferredHeight;
        // Listeners are told only when the height actually changes from the last value raised.
        if (height == _lastPreferredHeight)
        {
            return;
        }
        _lastPreferredHeight = height;
        PreferredHeightChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every action other than Audio uses the filters icon.
    /// </summary>
    private static GaldaVioIcon TrackActionIcon(RecordingTimelineTrackAction action)
        => action == RecordingTimelineTrackAction.Audio ? GaldaVioIcon.Audio : GaldaVioIcon.Filters;

    /// <summary>
    /// Actions not listed here, including any added later, are named "Shortcut settings".
    /// </summary>
    private static string TrackActionName(RecordingTimelineTrackAction action)
        => action switch
        {
            RecordingTimelineTrackAction.Audio => "Sound",
            RecordingTimelineTrackAction.Webcam => "Webcam settings",
            RecordingTimelineTrackAction.ZoomSettings => "Zoom settings",
            RecordingTimelineTrackAction.Captions => "Caption settings",
            _ => "Shortcut settings",
        };
}
