/*
 * Paints the webcam and audio lanes of the timeline and handles mouse selection and menus on them.
 * Drawing maps timestamps to pixels through LaneBlock, clips each segment so overlays stay inside
 * it, and skips anything outside the current clip region. Lane selections are kept in project
 * time, while the menu event receives source-time spans built by ProjectSpanToSource or
 * ClipUnderProjectTime. A press runs through TryBeginPartLanePress, TryUpdatePartLaneDrag and
 * TryEndPartLanePress in that order, sharing _lanePress, _laneDragging and _laneSelection.
 * CancelPartLanePressOnCaptureLoss clears the press if mouse capture is lost in between.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl
{
    /// <summary>
    /// Paints each webcam stretch of one segment: a tinted band when following is set, a divider at
    /// its start, a small frame with a dot in the corner given by position, and, when there is
    /// room, a pin and the corner name. block is the segment's pixel rectangle and
    /// partStart..partEnd its time range, and stretches are trimmed to both.
    /// </summary>
    private void DrawWebcamStretches(
        Graphics graphics,
        RectangleF bounds,
        RectangleF block,
        long partStart,
        long partEnd,
        RecordingTimelineWebcamLane lane,
        LanePalette palette)
    {
        // Clip once to the segment, then paint only stretches overlapping the
        // current viewport.
        GraphicsState segmentState = graphics.Save();
        graphics.SetClip(block, CombineMode.Intersect);
        foreach (var (startTimestamp, endTimestamp, position, following) in lane.Stretches)
        {
            // Trims the stretch to the segment's time range; a stretch wholly outside it gives
            // upper <= lower and is skipped.
            long lower = Math.Max(startTimestamp, partStart), upper = Math.Min(endTimestamp, partEnd);
            if (upper <= lower) continue;
            RectangleF stretch = LaneBlock(bounds, lower, upper);
            // Pixel edges are clamped to the block too, so a stretch reaching past the segment
            // still gets its divider and icon inside it.
            float left = Math.Max(stretch.Left, block.Left), right = Math.Min(stretch.Right, block.Right);
            // Slivers under one pixel and stretches outside the region being repainted draw
            // nothing.
            if (right - left < 1f || !graphics.IsVisible(new RectangleF(left, block.Top, right - left, block.Height))) continue;

            if (following)
            {
                var brush = _paintCache.Brush(Color.FromArgb(60, palette.Accent));
                // The tint is clipped to the block's rounded corners so it does not spill past the
                // outline at the segment's ends.
                SmoothGraphics.ClipRounded(graphics, block, S(5f), clipped => clipped.FillRectangle(brush, left, block.Top, right - left, block.Height));
            }
            // No divider is drawn where the stretch starts at the block's own left edge, since the
            // outline already marks it.
            if (left > block.Left + 1f)
                graphics.DrawLine(_paintCache.Pen(palette.Accent, 1f), left, block.Top + S(4f), left, block.Bottom - S(4f));

            // Below S(28) there is no room for the corner icon; the tint and divider are still
            // drawn.
            if (right - left < S(28f)) continue;
            RectangleF corner = new(left + S(7f), block.Top + (block.Height - S(11f)) / 2, S(16f), S(11f));
            using (var cornerPath = CreateRoundedPath(corner, S(2.5f)))
                graphics.DrawPath(_paintCache.Pen(Color.FromArgb(200, palette.Text), 1f), cornerPath);
            float dot = S(5f), inset = S(2f);
            // Position picks the dot's corner inside the frame: 0 is bottom-right, 1 bottom-left,
            // 2 top-right and 3 top-left.
            bool rightSide = position == 0 || position == 2;
            bool bottom = position is 0 or 1;
            graphics.FillRectangle(_paintCache.Brush(palette.Text), rightSide ? corner.Right - inset - dot : corner.Left + inset,
                bottom ? corner.Bottom - inset - dot : corner.Top + inset, dot, dot);
            float labelLeft = corner.Right + S(6f);
            // The pin is drawn only for following stretches with at least S(14) left after the
            // frame, and it pushes the label to the right.
            if (following && right - labelLeft >= S(14f))
            {
                float pinSize = S(12f);
                GaldaVioIcons.Draw(graphics, GaldaVioIcon.Pin, new RectangleF(labelLeft, block.Top + (block.Height - pinSize) / 2, pinSize, pinSize), palette.Text);
                labelLeft += pinSize + S(4f);
            }
            // The corner name needs S(70) of width; the index is clamped to 0..3 so it stays
            // inside WebcamCornerNames.
            if (right - labelLeft >= S(70f))
                AppTypography.DrawText(graphics, WebcamCornerNames[Math.Clamp(position, 0, 3)], Font, Rectangle.Round(new RectangleF(
                    labelLeft, block.Top, right - labelLeft - S(6f), block.Height)), palette.Text, StringAlignment.Near, StringAlignment.Center, false, false);
        }
        // Restores the clip saved before the loop so later painting is not confined to this
        // segment.
        graphics.Restore(segmentState);
    }
    /// <summary>
    /// Draws one webcam segment: filled with an accent outline when shown, or only a dashed muted
    /// outline when hidden. The dashed pen is created and disposed on each call instead of coming
    /// from the paint cache. Passing labelled as false leaves off the icon and text.
    /// </summary>
    private void DrawWebcamBlock(
        Graphics graphics,
        RectangleF block,
        bool shown,
        LanePalette palette,
        TimelinePaintColors colors,
        bool labelled = true)
    {
        using (var path = CreateRoundedPath(block, S(5f)))
        {
            if (shown)
            {
                graphics.FillPath(_paintCache.Brush(palette.Fill), path);
                graphics.DrawPath(_paintCache.Pen(palette.Accent, 1f), path);
            }
            else
            {
                using var hiddenOutline = new Pen(colors.MutedText, 1f) { DashStyle = DashStyle.Dash };
                graphics.DrawPath(hiddenOutline, path);
            }
        }
        if (labelled)
            DrawBlockLabel(
                graphics,
                block,
                GaldaVioIcon.Camera,
                shown ? "Webcam" : "Webcam hidden",
                shown ? palette.Text : colors.MutedText);
    }



    /// <summary>
    /// Yields the parts of a clip not covered by lane.HiddenRanges by walking a cursor from the
    /// clip start. The ranges must be sorted by start, because the loop stops at the first one that
    /// begins at or past the clip end. Example: clip 0..100 with hidden 20..30 and 25..50 yields
    /// 0..20 and 50..100. When lane.Visible is false the hidden ranges are not consulted and the
    /// whole clip is yielded.
    /// </summary>
    private static IEnumerable<(long Start, long End)> ShownParts(RecordingVideoClip clip, RecordingTimelineWebcamLane lane)
    {
        long cursor = clip.Start100Nanoseconds;
        if (lane.Visible)
            foreach (var hidden in lane.HiddenRanges)
            {
                if (hidden.End100Nanoseconds <= cursor) continue;
                if (hidden.Start100Nanoseconds >= clip.End100NanosecondsExclusive) break;
                if (hidden.Start100Nanoseconds > cursor) yield return (cursor, hidden.Start100Nanoseconds);
                // Math.Max keeps the cursor from moving back when a range ends inside an earlier
                // one, which merges overlapping ranges.
                cursor = Math.Max(cursor, hidden.End100Nanoseconds);
            }
        if (cursor < clip.End100NanosecondsExclusive) yield return (cursor, clip.End100NanosecondsExclusive);
    }

    /// <summary>
    /// Paints the audio lane as one rounded block per video clip, holding its waveform or a loading
    /// label, the audio part overlays and a muted badge, and then draws the lane selection on top.
    /// </summary>
    private void DrawAudioTrack(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        RectangleF bounds = layout.AudioBounds;
        if (_audioLane is not { } lane || bounds.Height <= 0 || !graphics.IsVisible(bounds)) return;
        LanePalette palette = ResolveAudioLanePalette(colors);
        DrawSemanticLaneBackground(graphics, bounds, palette.LaneFill, palette.Accent);
        // A gain of zero is shown exactly like a mute.
        bool muted = lane.Audio.Muted || lane.Audio.GainPercent == 0;
        // Every video clip gets its own waveform; the gaps between clips stay
        // empty.
        foreach (var clip in _videoClips)
        {
            RectangleF block = LaneBlock(bounds, clip.Start100Nanoseconds, clip.End100NanosecondsExclusive);
            // The block is inflated by S(4) for this test so an outline just outside the clip
            // region is still repainted.
            if (!graphics.IsVisible(RectangleF.Inflate(block, S(4f), S(4f)))) continue;
            using (var path = CreateRoundedPath(block, S(5f)))
            {
                graphics.FillPath(_paintCache.Brush(Color.FromArgb(muted ? 40 : 90, palette.Fill)), path);
                graphics.DrawPath(_paintCache.Pen(muted ? colors.MutedText : palette.Accent, 1f), path);
            }
            // Until a waveform is available, the block shows a placeholder label instead.
            if (lane.Waveform is { } waveform)
                DrawWaveform(graphics, block, clip, waveform, lane.Audio, muted ? colors.MutedText : palette.Accent, colors);
            else DrawBlockLabel(graphics, block, GaldaVioIcon.Audio, "Reading sound…", colors.MutedText);
            // Parts are drawn after the waveform so their shading lies over it.
            DrawAudioParts(graphics, block, clip, lane.Audio, palette, colors);
            if (muted) DrawBlockLabel(graphics, block, GaldaVioIcon.MutedAudio, "Muted", colors.Text);
        }
        DrawLaneSelection(graphics, layout, RecordingTimelinePartLane.Audio, colors);
    }

    /// <summary>
    /// Draws the waveform as filled polygons over the visible part of the block, with one column
    /// every step pixels. Each column's time span comes from sourcePerPixel and its peak from
    /// waveform.PeakOver. With stems, system audio is drawn first in the muted colour and voice on
    /// top in the accent.
    /// </summary>
    private void DrawWaveform(Graphics graphics, RectangleF block, RecordingVideoClip clip, RecordingAudioWaveform waveform, RecordingAudioEditSettings audio, Color accent, TimelinePaintColors colors)
    {
        RectangleF visible = RectangleF.Intersect(block, graphics.VisibleClipBounds);
        if (visible.Width <= 0) return;
        float step = Math.Max(S(1.5f), 1f), centerY = block.Top + block.Height / 2f, halfHeight = Math.Max(1f, block.Height / 2f - S(4f));
        // The extra column lets the last one, clamped to visible.Right, reach the right edge; for
        // example, width 100 and step 1.5 give ceil(66.7) + 1 = 68 columns.
        int columns = (int)Math.Ceiling(visible.Width / step) + 1;
        // Column count is bounded by the visible width, not by the length of
        // the clip.
        if (columns < 2) return;
        // Source time per pixel across the whole block; both divisors are held at 1 or more so an
        // empty clip or a zero-width block cannot divide by zero.
        double sourcePerPixel = (double)Math.Max(1, clip.End100NanosecondsExclusive - clip.Start100Nanoseconds) / Math.Max(1f, block.Width);
        // Each polygon holds the top edge left to right in its first half and the bottom edge
        // right to left in its second, mirrored about centerY; with 3 columns the indices run 0,
        // 1, 2 on top and 5, 4, 3 below.
        var up = new PointF[columns * 2];
        var stems = waveform.HasStems ? new PointF[columns * 2] : null;
        for (int i = 0; i < columns; i++)
        {
            float columnLeft = Math.Min(visible.Right, visible.Left + i * step);
            // A column's pixel position maps back to source time measured from the block's left
            // edge, not the visible one.
            long start = clip.Start100Nanoseconds + (long)((columnLeft - block.Left) * sourcePerPixel);
            // Each column covers at least one tick of source time.
            long end = start + (long)Math.Max(1, step * sourcePerPixel);
            var (voice, system) = waveform.PeakOver(start, end);
            // Mix control can exceed unity; cap the gain so the waveform
            // cannot overflow its block.
            float gain = Math.Min(2f, audio.GainPercent / 100f * audio.PartGainAt((start + end) / 2));
            // The scaled amplitude is clamped to 1 and then square-rooted, which lifts quiet
            // peaks: a scaled peak of 0.25 fills half of halfHeight. VoiceGain applies only when
            // the waveform has separate stems.
            float top = halfHeight * MathF.Sqrt(Math.Min(1f, voice * gain * (waveform.HasStems ? audio.VoiceGain / 100f : 1f)));
            up[i] = new PointF(columnLeft, centerY - top);
            up[columns * 2 - 1 - i] = new PointF(columnLeft, centerY + top);
            if (stems is not null)
            {
                float half = halfHeight * MathF.Sqrt(Math.Min(1f, system * gain * audio.SystemGain / 100f));
                stems[i] = new PointF(columnLeft, centerY - half);
                stems[columns * 2 - 1 - i] = new PointF(columnLeft, centerY + half);
            }
        }
        if (stems is not null) graphics.FillPolygon(_paintCache.Brush(Color.FromArgb(150, colors.MutedText)), stems);
        graphics.FillPolygon(_paintCache.Brush(Color.FromArgb(220, accent)), up);
    }

    /// <summary>
    /// Overlays each audio part on the clip block as a grey band, darker for a part with zero gain,
    /// with dashed accent lines at both ends and a gain label when the band is at least S(44) wide.
    /// Parts are trimmed to the clip's time range, and drawing is clipped to the block.
    /// </summary>
    private void DrawAudioParts(
        Graphics graphics,
        RectangleF block,
        RecordingVideoClip clip,
        RecordingAudioEditSettings audio,
        LanePalette palette,
        TimelinePaintColors colors)
    {
        IReadOnlyList<RecordingAudioPart>? parts = audio.Parts;
        if (parts is null || parts.Count <= 0) return;
        GraphicsState state = graphics.Save();
        graphics.SetClip(block, CombineMode.Intersect);
        foreach (RecordingAudioPart part in parts)
        {
            long start = Math.Max(part.Start100Nanoseconds, clip.Start100Nanoseconds), end = Math.Min(part.End100Nanoseconds, clip.End100NanosecondsExclusive);
            if (end <= start) continue;
            // Inflating by S(3) vertically cancels the inset that LaneBlock applies, so the band
            // spans the block's full height.
            RectangleF bounds = LaneBlock(RectangleF.Inflate(block, 0, S(3f)), start, end);
            graphics.FillRectangle(_paintCache.Brush(Color.FromArgb(part.GainPercent == 0 ? 120 : 50, colors.MutedText)), bounds);
            using (var marker = new Pen(palette.Accent, 1f) { DashStyle = DashStyle.Dash })
            {
                graphics.DrawLine(marker, bounds.Left, bounds.Top, bounds.Left, bounds.Bottom);
                graphics.DrawLine(marker, bounds.Right, bounds.Top, bounds.Right, bounds.Bottom);
            }
            if (bounds.Width >= S(44f))
                AppTypography.DrawText(graphics, part.GainPercent == 0 ? "Muted" : $"{part.GainPercent} %",
                    Font, Rectangle.Round(new RectangleF(bounds.Left + S(4f), bounds.Top + S(1f), Math.Max(1f, bounds.Width - S(8f)), S(16f))),
                    colors.Text, StringAlignment.Near, StringAlignment.Near, false, false);
        }
        graphics.Restore(state);
    }

    /// <summary>
    /// Converts a source time range to a rectangle in the lane, inset S(3) at top and bottom. The
    /// start uses the timestamp mapping and the end uses the end-timestamp mapping, and width and
    /// height are kept at 1 pixel or more.
    /// </summary>
    private RectangleF LaneBlock(RectangleF bounds, long start, long end)
    {
        float left = SourceTimestampToPosition(start, bounds), right = SourceEndTimestampToPosition(end, bounds);
        return new RectangleF(left, bounds.Top + S(3f), Math.Max(1f, right - left), Math.Max(1f, bounds.Height - S(6f)));
    }

    /// <summary>
    /// Icon size is the block height less S(16), held between S(10) and S(16). The icon needs a
    /// block S(30) wide and the text needs S(80); the text starts at S(29), past the icon's S(7)
    /// offset and its largest size.
    /// </summary>
    private void DrawBlockLabel(Graphics graphics, RectangleF block, GaldaVioIcon icon, string text, Color color)
    {
        float size = Math.Min(S(16f), Math.Max(S(10f), block.Height - S(16f)));
        if (block.Width >= S(30f)) GaldaVioIcons.Draw(graphics, icon, new RectangleF(
            block.Left + S(7f), block.Top + (block.Height - size) / 2f, size, size), color);
        if (block.Width >= S(80f)) AppTypography.DrawText(graphics, text, Font, Rectangle.Round(new RectangleF(
            block.Left + S(29f), block.Top, Math.Max(1f, block.Width - S(36f)), block.Height)),
            color, StringAlignment.Near, StringAlignment.Center, false, false);
    }

    /// <summary>
    /// Highlights the current lane selection when it belongs to this lane. Its ends are in project
    /// time, so they go through TimestampToPosition rather than the source mappings, and a very
    /// short selection is still drawn S(2) wide.
    /// </summary>
    private void DrawLaneSelection(Graphics graphics, TimelineLayout layout, RecordingTimelinePartLane lane, TimelinePaintColors colors)
    {
        if (_laneSelection is not var (selectedLane, start, end) || selectedLane != lane) return;
        RectangleF bounds = LaneBounds(layout, lane);
        float left = TimestampToPosition(start, bounds), right = TimestampToPosition(end, bounds);
        using GraphicsPath path = CreateRoundedPath(new RectangleF(left, bounds.Top + S(1f), Math.Max(S(2f), right - left), Math.Max(1f, bounds.Height - S(2f))), S(5f));
        graphics.FillPath(_paintCache.Brush(Color.FromArgb(64, colors.Accent)), path);
        graphics.DrawPath(_paintCache.Pen(colors.Accent, S(1.5f)), path);
    }

    /// <summary>Selection and menus speak Timeline; webcam/audio removal acts on
    /// the source time of the clips the span covers.</summary>
    private List<(long Start, long End)> ProjectSpanToSource(long start, long end)
    {
        List<(long, long)> result = [];
        foreach (RecordingVideoClip clip in _videoClips)
        {
            // Each clip's source bounds are mapped into project time so they can be intersected
            // with the span.
            long sourceStart = SourceToProjectTimestamp(clip.Start100Nanoseconds), sourceEnd = SourceEndToProjectTimestamp(clip.End100NanosecondsExclusive);
            long left = Math.Max(start, sourceStart), right = Math.Min(end, sourceEnd);
            // The overlap is moved back to source time as an offset from the clip start and capped
            // at the clip end. Example: a clip at source 1000..2000 shown at project 500..1500,
            // with a span of 700..2000, gives source 1200..2000. Clips that the span misses add
            // nothing, so the list can be empty.
            if (right > left) result.Add((clip.Start100Nanoseconds + (left - sourceStart), Math.Min(clip.End100NanosecondsExclusive, clip.Start100Nanoseconds + (right - sourceStart))));
        }
        return result;
    }

    /// <summary>
    /// Returns the source range of the first clip whose project range holds time, with the start
    /// included and the end excluded, or an empty list over a gap.
    /// </summary>
    private List<(long Start, long End)> ClipUnderProjectTime(long time)
    {
        foreach (RecordingVideoClip clip in _videoClips)
        {
            long start = SourceToProjectTimestamp(clip.Start100Nanoseconds), end = SourceEndToProjectTimestamp(clip.End100NanosecondsExclusive);
            if (time >= start && time < end) return [(clip.Start100Nanoseconds, clip.End100NanosecondsExclusive)];
        }
        return [];
    }

    /// <summary>
    /// Reports which part lane holds the point. Points left of or above the rows viewport miss.
    /// Audio is tested before webcam, lanes with no data or zero height are skipped, and lane is
    /// left as Audio when nothing is hit.
    /// </summary>
    private bool TryHitPartLane(TimelineLayout layout, Point point, out RecordingTimelinePartLane lane)
    {
        lane = RecordingTimelinePartLane.Audio;
        if (point.X < layout.RowsViewport.Left || point.Y < layout.RowsViewport.Top) return false;
        if (_audioLane is not null && layout.AudioBounds.Height > 0 && layout.AudioBounds.Contains(point)) { lane = RecordingTimelinePartLane.Audio; return true; }
        if (_webcamLane is not null && layout.WebcamBounds.Height > 0 && layout.WebcamBounds.Contains(point)) { lane = RecordingTimelinePartLane.Webcam; return true; }
        return false;
    }

    /// <summary>
    /// On a right click over a part lane, raises LaneMenuRequested with the source spans to act on.
    /// A click inside that lane's selection uses the selection's spans; a click anywhere else
    /// clears the selection and uses the clip under the cursor. It returns false and does nothing
    /// when the control is disabled or no handler is attached.
    /// </summary>
    private bool TryRaiseLaneMenu(MouseEventArgs eventArgs)
    {
        if (!Enabled || eventArgs.Button != MouseButtons.Right || LaneMenuRequested is null) return false;
        TimelineLayout layout = ResolveLayout();
        if (!TryHitPartLane(layout, eventArgs.Location, out RecordingTimelinePartLane lane)) return false;
        Focus();
        long timestamp = PositionToTimestamp(eventArgs.X, LaneBounds(layout, lane));
        // The click counts as inside the selection with both ends included.
        bool hasSelection = _laneSelection is var (selectedLane, start, end) && selectedLane == lane && timestamp >= start && timestamp <= end;
        List<(long, long)> spans;
        if (hasSelection)
            spans = ProjectSpanToSource(_laneSelection!.Value.Item2, _laneSelection.Value.Item3);
        else
        {
            ClearLaneSelection();
            spans = ClipUnderProjectTime(timestamp);
        }
        LaneMenuRequested(this, new RecordingTimelineLaneMenuRequestedEventArgs(lane, spans, hasSelection, PointToScreen(eventArgs.Location)));
        return true;
    }

    /// <summary>
    /// Starts a press on a part lane: it remembers the lane and x, captures the mouse so moves and
    /// the release arrive here, and seeks to the clicked time on the track. A press outside the
    /// lanes clears the selection and returns false.
    /// </summary>
    private bool TryBeginPartLanePress(TimelineLayout layout, MouseEventArgs eventArgs)
    {
        if (!TryHitPartLane(layout, eventArgs.Location, out RecordingTimelinePartLane lane)) { ClearLaneSelection(); return false; }
        _lanePress = (lane, eventArgs.X); _laneDragging = false; Capture = true; RequestSeek(PositionToTimestamp(eventArgs.X, layout.TrackBounds)); return true;
    }

    /// <summary>
    /// While a press is active, turns horizontal motion into a selection in that lane. Motion
    /// within the system drag width is ignored until it is first exceeded; after that the selection
    /// follows the pointer, ordered so start &lt;= end whichever way it is dragged, and only the
    /// lane strip is repainted.
    /// </summary>
    private bool TryUpdatePartLaneDrag(TimelineLayout layout, MouseEventArgs eventArgs)
    {
        if (_lanePress is not var (lane, origin)) return false;
        if (!_laneDragging && Math.Abs(eventArgs.X - origin) < SystemInformation.DragSize.Width) return true;
        _laneDragging = true;
        RectangleF bounds = LaneBounds(layout, lane);
        long start = PositionToTimestamp(origin, bounds), end = PositionToTimestamp(eventArgs.X, bounds);
        _laneSelection = (lane, Math.Min(start, end), Math.Max(start, end));
        Cursor = Cursors.SizeWE;
        Invalidate(Rectangle.Ceiling(RectangleF.Inflate(bounds, 0, S(2f))));
        return true;
    }

    /// <summary>
    /// Finishes a press. After a drag the selection stays unless it is shorter than one frame. A
    /// plain click clears the selection and, for the left button, raises TrackActionRequested for
    /// the lane's track action with that action's bounds in screen coordinates.
    /// </summary>
    private bool TryEndPartLanePress(MouseEventArgs eventArgs)
    {
        if (_lanePress is not var (lane, _)) return false;
        // Press state and capture are reset before any event is raised.
        bool dragged = _laneDragging; _lanePress = null; _laneDragging = false; Capture = false; Cursor = Cursors.Hand;
        if (dragged) { if (_laneSelection is var (_, start, end) && end - start < _frameDuration100Nanoseconds) ClearLaneSelection(); return true; }
        ClearLaneSelection();
        if (eventArgs.Button == MouseButtons.Left && TrackActionRequested is not null)
        {
            RecordingTimelineTrackAction action = lane == RecordingTimelinePartLane.Webcam ? RecordingTimelineTrackAction.Webcam : RecordingTimelineTrackAction.Audio;
            foreach (var (trackAction, bounds) in ResolveTrackActions(ResolveLayout()))
                if (trackAction == action) { TrackActionRequested(this, new RecordingTimelineTrackActionRequestedEventArgs(action, RectangleToScreen(Rectangle.Round(bounds)))); break; }
        }
        return true;
    }

    /// <summary>
    /// Drops a pending press once mouse capture has been lost, so a later move or release is not
    /// treated as part of it; the selection is kept.
    /// </summary>
    private void CancelPartLanePressOnCaptureLoss()
    {
        if (Capture || _lanePress is null) return;
        _lanePress = null; _laneDragging = false; Cursor = Cursors.Hand;
    }
}
