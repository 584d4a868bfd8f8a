/*
 * Draws the shortcut badge lane, the region-effect rows, the track header column, the playhead,
 * the edge-drag readout and the vertical scroll indicator, and hit-tests zoom segments,
 * transitions and the intro card. Each drawing method takes the current TimelineLayout and
 * TimelinePaintColors and turns source timestamps into x positions inside a lane's bounds before
 * painting rounded shapes. The hit tests ignore points in the header column (left of
 * RowsViewport). Transitions are tested against the selected one first and then the rest from last
 * to first. The drag readout reads the drag state fields (zoom, timed range or transition) to
 * decide what to show.
 */
using System.Buffers;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using GaldaVio.Core;
using GaldaVio.Imaging;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;

namespace GaldaVio.Windows;

/// <summary>Timeline drawing, hit testing, and drag interpretation.</summary>
internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    /// <summary>
    /// Paints the shortcut lane background, layout ghosts, then one rounded badge per visible
    /// shortcut, with selection outline, handles and key label.
    /// </summary>
    private void DrawShortcutTrack(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        // Nothing is drawn when the lane is collapsed, there are no badges, or the lane lies
        // outside the current clip.
        if (layout.ShortcutBounds.Height <= 0 || _shortcutBadges.Length == 0 || !graphics.IsVisible(layout.ShortcutBounds))
            return;

        using var path = CreateRoundedPath(layout.ShortcutBounds, S(7));
        using (var fill = new SolidBrush(colors.ShortcutLaneFill))
            graphics.FillPath(fill, path);
        using (var border = new Pen(colors.Border))
            graphics.DrawPath(border, path);
        DrawLayoutGhosts(graphics, LayoutLane.Shortcut, layout.ShortcutBounds, colors.ShortcutFill, colors.SelectedZoomFill);

        // Sorting on a 0/1 key moves the selected badge to the end so it paints over any
        // overlapping badge; OrderBy is stable, so the others keep their array order.
        foreach (var badge in _shortcutBadges.OrderBy(item => item.Id == SelectedShortcutBadgeId ? 1 : 0))
        {
            var retainedRange = CurrentSourceRange;
            // A badge is skipped when its start is outside the retained source range (a start
            // equal to the exclusive end counts as outside) or when its end is not after its
            // start.
            if (badge.Start100Nanoseconds < retainedRange.Start100Nanoseconds || badge.Start100Nanoseconds >= retainedRange.End100NanosecondsExclusive || badge.End100NanosecondsExclusive <= badge.Start100Nanoseconds)
                continue;
            var bounds = PlaceItem(badge.Id, ResolveShortcutBadgeBounds(badge, layout.ShortcutBounds));
            var selected = SelectedShortcutBadgeId == badge.Id;
            // Hidden badges stay visible but faded: muted text at alpha 72 for the fill, muted
            // text for border and label.
            var fillColor = badge.Hidden ? Color.FromArgb(72, colors.MutedText) : colors.ShortcutFill;
            var textColor = badge.Hidden ? colors.MutedText : colors.ShortcutText;
            using (var badgePath = CreateRoundedPath(bounds, S(5)))
            {
                using (var badgeFill = new SolidBrush(fillColor))
                {
                    graphics.FillPath(badgeFill, badgePath);
                    using var badgeBorder = new Pen(badge.Hidden ? colors.MutedText : colors.ShortcutLaneAccent);
                    graphics.DrawPath(badgeBorder, badgePath);
                }
            }
            if (selected)
            {
                // The selection ring is inflated one scaled unit beyond the badge, with a slightly
                // larger corner radius, so it sits outside the badge border instead of covering
                // it.
                using var selectedPath = CreateRoundedPath(RectangleF.Inflate(bounds, S(1), S(1)), S(6));
                using var selectionPen = new Pen(colors.Accent, 2f);
                graphics.DrawPath(selectionPen, selectedPath);
                DrawRangeHandles(graphics, bounds, colors);
            }
            // The label starts 4 pixels in from the badge's left edge and keeps at least 1 pixel
            // of width, so a very short badge still gets a valid (clipped) text rectangle.
            AppTypography.DrawText(
                graphics,
                FormatShortcutBadgeLabel(badge),
                Font,
                Rectangle.Round(new RectangleF(bounds.Left + 4, bounds.Top, Math.Max(1, bounds.Width - S(8)), bounds.Height)),
                textColor,
                StringAlignment.Near,
                StringAlignment.Center, false, true);
        }
    }

    /// <summary>
    /// Clamps the badge into the retained range before mapping it to pixels. For example, with a
    /// range of 0–10 s and a badge of 8–14 s, the end is clamped to 10 s. The inner Math.Max keeps
    /// the clamp's upper bound at or above the start, so the end can never fall before the start.
    /// </summary>
    private RectangleF ResolveShortcutBadgeBounds(RecordingShortcutBadgeEdit badge, RectangleF laneBounds)
    {
        var retainedRange = CurrentSourceRange;
        var boundedStart = Math.Clamp(badge.Start100Nanoseconds, retainedRange.Start100Nanoseconds, retainedRange.End100NanosecondsExclusive);
        var boundedEnd = Math.Clamp(badge.End100NanosecondsExclusive, boundedStart, Math.Max(boundedStart, retainedRange.End100NanosecondsExclusive));
        var start = SourceTimestampToPosition(boundedStart, laneBounds);
        var end = SourceEndTimestampToPosition(boundedEnd, laneBounds);
        // The badge is inset vertically by S(3) on each side, and both width and height have a
        // floor of 1 so a zero-length badge is still drawn and hit-testable.
        return new RectangleF(start, laneBounds.Top + S(3), Math.Max(1, end - start), Math.Max(1, laneBounds.Height - S(6)));
    }

    private static string FormatShortcutBadgeLabel(RecordingShortcutBadgeEdit badge)
    {
        // Wraps the badge's key and modifiers in a synthetic key-down event at the badge start, so
        // the lane label uses the same formatter as the rendered shortcut overlay.
        return RecordingShortcutPresentationRenderer.FormatKeyLabel(new RecordingTimelineKeystrokeEvent(
            badge.Start100Nanoseconds,
            badge.VirtualKey,
            badge.Modifiers,
            RecordingTimelineKeyState.Down));
    }

    /// <summary>
    /// Every effect row gets its lane background, even when it holds no effect; only rows with an
    /// effect get the range block, optional ink profile, outline, handles and name.
    /// </summary>
    private void DrawEffectTracks(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        foreach (var row in layout.EffectRows)
        {
            if (!graphics.IsVisible(row.LaneBounds))
            {
                continue;
            }
            using (var path = CreateRoundedPath(row.LaneBounds, S(6)))
            {
                using var fill = new SolidBrush(colors.EffectLaneFill);
                graphics.FillPath(fill, path);
                using var border = new Pen(colors.Border);
                graphics.DrawPath(border, path);
            }
            var effect = row.Effect;
            if (effect is null)
            {
                continue;
            }
            var start = SourceTimestampToPosition(effect.Start100Nanoseconds, row.LaneBounds);
            var end = SourceEndTimestampToPosition(effect.End100NanosecondsExclusive, row.LaneBounds);
            var bounds = PlaceItem(effect.Id, new RectangleF(
                start,
                row.LaneBounds.Top + S(3),
                Math.Max(1, end - start),
                Math.Max(1, row.LaneBounds.Height - S(6))));
            var selected = SelectedRegionEffectId == effect.Id;
            var sketch = effect.Sketch;
            // ColorBgra packs blue in bits 0–7, green in 8–15 and red in 16–23; the top byte is
            // dropped, so the ink colour is opaque. For example, 0xFF3366CC gives R 0x33, G 0x66,
            // B 0xCC.
            var inkColor = sketch is null
                ? Color.Empty
                : Color.FromArgb((int)(sketch.ColorBgra >> 16) & 255, (int)(sketch.ColorBgra >> 8) & 255, (int)sketch.ColorBgra & 255);
            // Plain effects use the muted text colour (alpha 185) for blur and the effect accent
            // (alpha 195) otherwise. Sketch effects use the lane fill tinted 14% toward their ink
            // colour.
            var effectColor = sketch is null
                ? (effect.Kind == RecordingRegionEffectKind.Blur
                    ? Color.FromArgb(185, colors.MutedText)
                    : Color.FromArgb(195, colors.EffectLaneAccent))
                : BlendLaneColor(colors.EffectLaneFill, inkColor, 0.14);
            using (var effectPath = CreateRoundedPath(bounds, S(4)))
            {
                using (var effectFill = new SolidBrush(effectColor))
                    graphics.FillPath(effectFill, effectPath);
                // The ink profile is painted after the fill but before the outline, so the range
                // border stays visible on top of it.
                if (sketch is not null)
                    DrawSketchInkProfile(graphics, S(4), bounds, effect, sketch, BlendLaneColor(colors.EffectLaneFill, inkColor, 0.4), inkColor);
                using var rangePen = new Pen(selected ? colors.Accent : colors.Border, selected ? 1.6f : 1f);
                graphics.DrawPath(rangePen, effectPath);
            }
            if (selected)
                DrawRangeHandles(graphics, bounds, colors);
            // The name is drawn only when the block is at least 64 pixels wide.
            if (bounds.Width >= 64)
            {
                AppTypography.DrawText(graphics, sketch?.Shape.ToString() ?? effect.Kind.ToString(), Font,
                     Rectangle.Round(RectangleF.Inflate(bounds, -S(6), 0)), colors.Text, StringAlignment.Near, StringAlignment.Center, false, true);
            }
        }
    }

    /// <summary>
    /// Draws a trapezoid inside the effect block. It rises over the draw-in time, stays flat, then
    /// falls over the exit time.
    /// </summary>
    private void DrawSketchInkProfile(Graphics graphics, float radius, RectangleF bounds, RecordingRegionEffect effect, SketchStyle sketch, Color band, Color ink)
    {
        // The duration has a floor of 1 tick, which prevents division by zero for empty effects.
        var duration = Math.Max(1, effect.End100NanosecondsExclusive - effect.Start100Nanoseconds);
        // Draw-in is capped at 60% of the duration and exit at whatever remains. For example, a 10
        // s effect with an 8 s draw-in and a 5 s exit becomes 6 s and 4 s; on a 200-pixel block
        // that is a 120-pixel ramp and an 80-pixel trailer.
        var drawIn = Math.Min(sketch.DrawIn100Nanoseconds, duration * 6 / 10);
        // An instant exit has no trailer, and the fourth point then stays at the top, so the
        // profile ends in a vertical drop at the right edge.
        var exit = sketch.Exit == SketchExit.Instant ? 0 : Math.Min(sketch.Exit100Nanoseconds, duration - drawIn);
        var entry = (float)((double)bounds.Width * drawIn / duration);
        var trailer = (float)((double)bounds.Width * exit / duration);
        var profile = new[]
        {
            new PointF(bounds.Left, bounds.Bottom),
            new PointF(bounds.Left + entry, bounds.Top),
            new PointF(bounds.Right - trailer, bounds.Top),
            new PointF(bounds.Right, exit > 0 ? bounds.Bottom : bounds.Top),
            new PointF(bounds.Right, bounds.Bottom)
        };
        using var fill = new SolidBrush(band);
        using var edge = new Pen(Color.FromArgb(210, ink), Math.Max(1f, S(1.25f)));
        // Painting is clipped to the block's rounded rectangle so the polygon corners don't spill
        // past the rounded ends.
        SmoothGraphics.ClipRounded(graphics, bounds, radius, clipped =>
        {
            clipped.FillPolygon(fill, profile);
            // The outline strokes only the first four points, so the bottom closing edge of the
            // polygon is left unstroked.
            clipped.DrawLines(edge, profile[..^1]);
        });
    }

    /// <summary>
    /// Draws a 16-pixel icon at left+12, vertically centred, and the track name from left+36. When
    /// hasAction is set, 36 pixels are reserved on the right for the action button instead of 6.
    /// </summary>
    private void DrawTrackHeader(Graphics graphics, RectangleF bounds, string text, Color accent, TimelinePaintColors colors, GaldaVioIcon icon, bool hasAction = false)
    {
        // Headers that are empty, wholly above HeaderHeight or wholly below the control are
        // skipped.
        if (bounds.Height <= 0 || bounds.Bottom <= HeaderHeight || bounds.Top >= Height)
            return;
        var iconSize = S(16);
        GaldaVioIcons.Draw(graphics, icon, new RectangleF(bounds.Left + S(12), bounds.Top + (bounds.Height - iconSize) / 2, iconSize, iconSize), accent);
        var textLeft = bounds.Left + S(36);
        var textRight = bounds.Right - (hasAction ? S(36) : S(6));
        AppTypography.DrawText(graphics, text, TrackHeaderDrawFont(),
            Rectangle.Round(new RectangleF(textLeft, bounds.Top, Math.Max(1, textRight - textLeft), bounds.Height)),
            colors.Text, StringAlignment.Near, StringAlignment.Center, false, true);
    }

    private static GaldaVioIcon EffectLaneIcon(RecordingRegionEffect? effect)
    {
        // A sketch takes precedence over the effect kind; a null effect falls through to the
        // highlight icon.
        return effect?.Sketch is not null ? GaldaVioIcon.Draw
            : effect?.Kind == RecordingRegionEffectKind.Blur ? GaldaVioIcon.Blur
            : GaldaVioIcon.Highlight;
    }

    private static string EffectLaneName(RecordingRegionEffect? effect)
    {
        // A sketch shape name wins over the kind name, and a row with no effect is labelled
        // "Effects".
        return effect?.Sketch?.Shape.ToString() ?? effect?.Kind.ToString() ?? "Effects";
    }

    private void DrawTrackHeaders(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        // Clips to the header column, limited vertically to the rows viewport, so headers of
        // scrolled rows can't paint over the area above it. The saved graphics state is restored
        // at the end.
        var state = graphics.Save();
        graphics.SetClip(
            new RectangleF(layout.HeaderColumnBounds.Left, layout.RowsViewport.Top, layout.HeaderColumnBounds.Width, layout.RowsViewport.Height),
            CombineMode.Intersect);
        // Add-action space is reserved only when something is subscribed to TrackActionRequested.
        var addActionsVisible = TrackActionRequested is not null;
        // The video header reserves action space only while there is no audio lane; once the audio
        // lane exists, the audio header reserves it instead. The intro header never does.
        DrawTrackHeader(graphics, layout.VideoHeaderBounds, "Video", colors.VideoLaneAccent, colors, GaldaVioIcon.Film, addActionsVisible && _audioLane is null);
        if (_audioLane is not null)
            DrawTrackHeader(graphics, layout.AudioHeaderBounds, "Audio", ResolveAudioLanePalette(colors).Accent, colors, GaldaVioIcon.Audio, addActionsVisible);
        if (_webcamLane is not null)
            DrawTrackHeader(graphics, layout.WebcamHeaderBounds, "Webcam", ResolveWebcamLanePalette(colors).Accent, colors, GaldaVioIcon.Camera, addActionsVisible);
        DrawSubtitleTrackHeader(graphics, layout, colors);
        DrawTrackHeader(graphics, layout.IntroHeaderBounds, "Intro", colors.ShortcutLaneAccent, colors, GaldaVioIcon.Intro);
        DrawTrackHeader(graphics, layout.CaptionHeaderBounds, "Captions", ResolveCaptionLanePalette(colors).Accent, colors, GaldaVioIcon.Captions, addActionsVisible);
        DrawTrackHeader(graphics, layout.ZoomHeaderBounds, "Zoom", colors.ZoomLaneAccent, colors, GaldaVioIcon.Zoom, addActionsVisible);
        DrawTrackHeader(graphics, layout.ShortcutHeaderBounds, "Shortcuts", colors.ShortcutLaneAccent, colors, GaldaVioIcon.Keyboard, addActionsVisible);
        foreach (var row in layout.EffectRows)
        {
            if (graphics.IsVisible(row.HeaderBounds))
                DrawTrackHeader(graphics, row.HeaderBounds, EffectLaneName(row.Effect), colors.EffectLaneAccent, colors, EffectLaneIcon(row.Effect));
        }
        // Track action buttons are drawn while the header clip is still active.
        DrawTrackActions(graphics, layout, colors);
        graphics.Restore(state);
    }

    /// <summary>
    /// Draws the playhead as a vertical line spanning the rows viewport, with a triangular cap at
    /// its top.
    /// </summary>
    private void DrawPlayhead(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        var x = TimestampToPosition(_currentPosition100Nanoseconds, layout.TrackBounds);
        using var pen = new Pen(colors.Accent, S(1.6f));
        graphics.DrawLine(pen, x, layout.RowsViewport.Top, x, layout.RowsViewport.Bottom);
        using var fill = new SolidBrush(colors.Accent);
        // The tween value scales the cap: 0 gives the base 8-by-5 triangle (in S units) and 1
        // makes it 1.45 times larger.
        var scale = 1f + 0.45f * (_playheadTween?.Value ?? 0f);
        graphics.FillPolygon(fill, [
            new PointF(x - S(4) * scale, layout.RowsViewport.Top),
            new PointF(x + S(4) * scale, layout.RowsViewport.Top),
            new PointF(x, layout.RowsViewport.Top + S(5) * scale)
        ]);
    }

    private void DrawEdgeDragFeedback(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        // The readout exists only while a drag has set a feedback timestamp.
        if (_dragFeedbackTimestamp100Nanoseconds is not { } timestamp)
        {
            return;
        }

        var x = TimestampToPosition(timestamp, layout.TrackBounds);
        // A magnetic snap is shown as a thicker solid line in the selected-text colour; a free
        // drag is shown as a thinner dashed accent line.
        using var pen = new Pen(_dragFeedbackMagneticSnap ? colors.SelectedText : colors.Accent, _dragFeedbackMagneticSnap ? S(2) : S(1.25f))
        {
            DashStyle = _dragFeedbackMagneticSnap ? DashStyle.Solid : DashStyle.Dash
        };
        graphics.DrawLine(pen, x, layout.RowsViewport.Top, x, layout.RowsViewport.Bottom);
        var label = BuildEdgeDragFeedbackLabel(timestamp);
        var labelSize = AppTypography.MeasureSingleLine(graphics, label, Font);
        var labelWidth = labelSize.Width + ScaleHitDip(12);
        var labelHeight = Math.Max(ScaleHitDip(20), labelSize.Height + ScaleHitDip(6));
        // The label sits S(6) right of the line but is clamped inside the viewport. The Math.Max
        // keeps the clamp's upper bound at or above its lower bound when the label is wider than
        // the viewport, which Math.Clamp requires.
        var labelX = Math.Clamp(x + S(6), layout.RowsViewport.Left + S(2), Math.Max(layout.RowsViewport.Left + S(2), layout.RowsViewport.Right - labelWidth - S(2)));
        var labelBounds = new RectangleF(labelX, layout.RowsViewport.Top + S(4), labelWidth, labelHeight);
        using var labelFill = new SolidBrush(BackColor);
        using var labelBorder = new Pen(_dragFeedbackMagneticSnap ? colors.SelectedText : colors.Accent);
        graphics.FillRectangle(labelFill, labelBounds);
        graphics.DrawRectangle(labelBorder, Rectangle.Round(labelBounds));
        AppTypography.DrawText(graphics, label, Font, Rectangle.Round(labelBounds), colors.Text, StringAlignment.Center, StringAlignment.Center, true, true);
    }

    /// <summary>
    /// Builds the readout text for the current drag.
    /// </summary>
    private string BuildEdgeDragFeedbackLabel(long timestamp)
    {
        // A transition drag takes precedence, then the zoom edge mode, then the timed-range edge
        // mode, and finally the generic "Drag".
        string edge;
        if (_draggingTransitionId is not null)
        {
            edge = "Transition duration";
        }
        else
        {
            edge = _zoomEdgeDragMode switch
            {
                ZoomEdgeDragMode.Start => "Start",
                ZoomEdgeDragMode.End => "End",
                ZoomEdgeDragMode.Move => "Move",
                _ => _timedRangeEdgeDragMode switch
                {
                    ZoomEdgeDragMode.Start => "Start",
                    ZoomEdgeDragMode.End => "End",
                    ZoomEdgeDragMode.Move => "Move",
                    _ => "Drag"
                }
            };
        }
        // The duration has a floor of 1 tick and is converted to seconds, so 5,000,000 ticks
        // become 0.50 s.
        var durationSeconds = Math.Max(1, _dragFeedbackDuration100Nanoseconds) / (double)TimeSpan.TicksPerSecond;
        // The shown time comes from the zoom drag fields while a zoom drag is active, and from the
        // timed-range fields otherwise. "Move" reports the start, and "Drag" shows the feedback
        // timestamp as is. Source times are converted to project time for display.
        var projectTimestamp = edge switch
        {
            "Start" when _zoomEdgeDragMode != ZoomEdgeDragMode.None => SourceToProjectTimestamp(_draggingZoomStart100Nanoseconds),
            "End" when _zoomEdgeDragMode != ZoomEdgeDragMode.None => SourceToProjectTimestamp(_draggingZoomEnd100Nanoseconds),
            "Move" when _zoomEdgeDragMode != ZoomEdgeDragMode.None => SourceToProjectTimestamp(_draggingZoomStart100Nanoseconds),
            "Start" => SourceToProjectTimestamp(_draggingTimedRangeStart100Nanoseconds),
            "End" => SourceToProjectTimestamp(_draggingTimedRangeEnd100Nanoseconds),
            "Move" => SourceToProjectTimestamp(_draggingTimedRangeStart100Nanoseconds),
            _ => timestamp
        };

        // Transition drags show only the duration, for example "Transition duration · 0.50 s".
        if (_draggingTransitionId is not null)
            return $"{edge} · {durationSeconds:0.00} s";
        // Other drags show the edge, its project timecode and the duration, and append the snapped
        // timestamp when a magnetic snap is active.
        return $"{edge} {FormatExactTimecode(projectTimestamp)} · Duration {FormatExactTimecode(Math.Max(1, _dragFeedbackDuration100Nanoseconds))}" + (_dragFeedbackMagneticSnap ? " · Snap " + FormatExactTimecode(timestamp) : string.Empty);
    }

    /// <summary>
    /// Draws a rail and thumb at the right edge of the rows viewport, and only when there is
    /// something to scroll.
    /// </summary>
    private void DrawVerticalScrollIndicator(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        if (layout.MaximumVerticalScroll <= 0 || layout.RowsViewport.Height <= 0)
            return;
        // The thumb's share of the rail matches the visible share of the content. For example, a
        // viewport of 200 with a maximum scroll of 300 gives content of 500, a thumb of 80 and 120
        // of travel; an offset of 150 puts the thumb 60 below the top. The thumb height has a
        // floor of S(18).
        var contentHeight = layout.RowsViewport.Height + layout.MaximumVerticalScroll;
        var thumbHeight = Math.Max(S(18), layout.RowsViewport.Height * layout.RowsViewport.Height / contentHeight);
        var travel = Math.Max(1, layout.RowsViewport.Height - thumbHeight);
        var progress = (float)_verticalScrollOffset / layout.MaximumVerticalScroll;
        var thumbTop = layout.RowsViewport.Top + travel * Math.Clamp(progress, 0f, 1f);
        // In high-contrast mode the rail is wider and uses the system window and highlight colours
        // instead of translucent muted text.
        var highContrast = SystemInformation.HighContrast;
        var railWidth = highContrast ? S(5) : S(3);
        var inset = highContrast ? S(7) : S(5);
        using var rail = new SolidBrush(highContrast ? SystemColors.Window : Color.FromArgb(40, colors.MutedText));
        using var thumb = new SolidBrush(highContrast ? SystemColors.Highlight : Color.FromArgb(150, colors.MutedText));
        graphics.FillRectangle(rail, layout.RowsViewport.Right - inset, layout.RowsViewport.Top, railWidth, layout.RowsViewport.Height);
        graphics.FillRectangle(thumb, layout.RowsViewport.Right - inset, thumbTop, railWidth, thumbHeight);
    }

    /// <summary>
    /// Reports the primary keyframe index of the first zoom segment whose bounds, widened by S(10)
    /// within the lane, contain the point; the index stays -1 on a miss.
    /// </summary>
    private bool TryHitZoom(TimelineLayout layout, Point point, out int keyframeIndex)
    {
        keyframeIndex = -1;
        if (!layout.ZoomBounds.Contains(point) || point.X < layout.RowsViewport.Left)
            return false;
        foreach (var segment in BuildZoomSegments())
        {
            var bounds = ExpandTimelineHitBounds(ResolveSegmentBounds(segment, layout.ZoomBounds), layout.ZoomBounds, S(10));
            if (bounds.Contains(point))
            {
                keyframeIndex = segment.PrimaryKeyframeIndex;
                return true;
            }
        }
        return false;
    }

    private bool TryHitTransition(TimelineLayout layout, Point point, out Guid transitionId)
    {
        // Transition bands on the video lane are tested first; only if that misses is the
        // transition lane tested.
        if (TryHitTransitionVideoBand(layout, point, out transitionId))
            return true;
        transitionId = Guid.Empty;
        if (!layout.TransitionBounds.Contains(point) || point.X < layout.RowsViewport.Left)
            return false;

        // The selected transition is tested before the others, with a generous S(24) margin, so
        // its handles stay grabbable even where neighbouring transitions overlap it.
        var selectedId = SelectedTransitionId;
        if (selectedId is not null && _transitions.FirstOrDefault(item => item.Id == selectedId) is { } selected
            && selected.BoundaryKind != RecordingTransitionBoundaryKind.PrimaryVideoEntrance
            && TryResolveTransitionProjectRange(selected, out _, out _))
        {
            var selectedBounds = ExpandTimelineHitBounds(ResolveTransitionBounds(selected, layout.TransitionBounds), layout.TransitionBounds, S(24));
            if (selectedBounds.Contains(point))
            {
                transitionId = selected.Id;
                return true;
            }
        }

        // The others are scanned from last to first. Primary-video-entrance transitions, and any
        // whose project range can't be resolved, are never hit on this lane.
        for (var index = _transitions.Length - 1; index >= 0; index--)
        {
            var transition = _transitions[index];
            if (transition.Id == SelectedTransitionId)
                continue;
            if (transition.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance || !TryResolveTransitionProjectRange(transition, out _, out _))
                continue;
            var bounds = ExpandTimelineHitBounds(ResolveTransitionBounds(transition, layout.TransitionBounds), layout.TransitionBounds, S(24));
            if (bounds.Contains(point))
            {
                transitionId = transition.Id;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same precedence as the transition-lane test (selected first, then last to first) but on the
    /// video lane with an S(18) margin. Here no boundary kind is excluded.
    /// </summary>
    private bool TryHitTransitionVideoBand(TimelineLayout layout, Point point, out Guid transitionId)
    {
        transitionId = Guid.Empty;
        if (!layout.VideoBounds.Contains(point) || point.X < layout.RowsViewport.Left)
            return false;

        var selectedId = SelectedTransitionId;
        if (selectedId is not null && _transitions.FirstOrDefault(item => item.Id == selectedId) is { } selected)
        {
            var selectedBounds = ExpandTimelineHitBounds(ResolveTransitionVideoBandBounds(selected, layout.VideoBounds), layout.VideoBounds, S(18));
            if (selectedBounds.Contains(point))
            {
                transitionId = selected.Id;
                return true;
            }
        }

        for (var index = _transitions.Length - 1; index >= 0; index--)
        {
            var transition = _transitions[index];
            if (transition.Id == SelectedTransitionId)
                continue;
            var bounds = ExpandTimelineHitBounds(ResolveTransitionVideoBandBounds(transition, layout.VideoBounds), layout.VideoBounds, S(18));
            if (bounds.Contains(point))
            {
                transitionId = transition.Id;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Succeeds only when an intro scene exists, a title card is present, and the point lies inside
    /// the intro lane and right of the header column. After that the point must also fall inside
    /// the intro card's own bounds.
    /// </summary>
    private bool TryHitIntro(TimelineLayout layout, Point point, out Guid introId)
    {
        introId = Guid.Empty;
        if (_introScene is not { } introScene
            || !HasTitleCard
            || !layout.IntroBounds.Contains(point)
            || point.X < layout.RowsViewport.Left)
            return false;
        var bounds = ResolveIntroBounds(layout);
        if (!bounds.Contains(point))
            return false;
        introId = introScene.Id;
        return true;
    }
}
