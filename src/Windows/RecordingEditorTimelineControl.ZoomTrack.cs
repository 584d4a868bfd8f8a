/*
 * Paints the caption and zoom lanes of the recording editor timeline and hit-tests the interactive
 * parts of the zoom lane. Both lanes fill a rounded background, draw layout ghosts, and then draw
 * their items in an order that puts the selected item last, so it paints on top. Painting, hover
 * tracking and hit testing all compute zoom suggestions through one layout method. They share an
 * int target code: 0 to n-1 is a single suggestion ghost, n is the add-all button and n+1 is
 * dismiss, where n is the suggestion count. Cut-join markers come from one enumeration that both
 * drawing and hit testing use, so markers and their hit areas stay in step.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    private void DrawCaptionTrack(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        // Skips all work when the lane has no height, there is nothing to draw, or the lane lies
        // outside the clip region.
        if (layout.CaptionBounds.Height <= 0 || _captions.Length == 0 || !graphics.IsVisible(layout.CaptionBounds)) return;
        var palette = ResolveCaptionLanePalette(colors);
        DrawSemanticLaneBackground(graphics, layout.CaptionBounds, palette.LaneFill, palette.Accent);
        DrawLayoutGhosts(graphics, LayoutLane.Caption, layout.CaptionBounds, palette.Fill, selectedColor: colors.SelectedZoomFill);
        // OrderBy is a stable sort, so unselected captions keep their order and only the selected
        // caption moves to the end, drawing over any caption it overlaps.
        foreach (var caption in _captions.OrderBy(item => item.Id == SelectedCaptionId ? 1 : 0))
        {
            var bounds = PlaceItem(caption.Id, ResolveCaptionBounds(caption, layout.CaptionBounds));
            var selected = caption.Id == SelectedCaptionId;
            using (var path = CreateRoundedPath(bounds, S(5)))
            using (var fill = new SolidBrush(selected ? colors.SelectedZoomFill : palette.Fill))
            using (var border = new Pen(selected ? colors.Accent : palette.Accent, selected ? 1.8f : 1f))
            {
                graphics.FillPath(fill, path);
                graphics.DrawPath(border, path);
            }
            if (selected)
            {
                DrawRangeHandles(graphics, bounds, colors);
            }
            // Text is inset on both sides so it clears the rounded corners and border.
            AppTypography.DrawText(
                graphics,
                FormatCaptionLabel(caption.Text),
                Font,
                Rectangle.Round(RectangleF.Inflate(bounds, -S(6), 0)),
                selected ? colors.SelectedText : palette.Text,
                StringAlignment.Near,
                StringAlignment.Center,
                false,
                true);
        }
    }

    /// <summary>
    /// Fills a rounded lane background. A border is added only in high contrast mode, where the
    /// fill alone may not separate the lane from its surroundings.
    /// </summary>
    private void DrawSemanticLaneBackground(Graphics graphics, RectangleF bounds, Color fillColor, Color accentColor)
    {
        using var path = CreateRoundedPath(bounds, S(7));
        using var fill = new SolidBrush(fillColor);
        graphics.FillPath(fill, path);
        if (!SystemInformation.HighContrast) return;
        using var border = new Pen(accentColor);
        graphics.DrawPath(border, path);
    }

    /// <summary>
    /// The horizontal extent runs from the start timestamp to the exclusive end. Vertically the
    /// lane is split into equal stacked rows with gaps. For example, with a usable height of 34, a
    /// gap of 2 and 3 rows, each block is (34 - 4) / 3 = 10 tall, and row 2 starts 2 * 12 = 24
    /// below the top inset.
    /// </summary>
    private RectangleF ResolveCaptionBounds(RecordingCaptionEdit caption, RectangleF laneBounds)
    {
        var left = SourceTimestampToPosition(caption.Start100Nanoseconds, laneBounds);
        var right = SourceEndTimestampToPosition(caption.End100NanosecondsExclusive, laneBounds);
        var (row, rowCount) = ResolveCaptionStackRow(caption.Id);
        // Height and width are clamped to at least 1, so a very short lane or caption still gives
        // a non-empty rectangle instead of a negative one.
        var usableHeight = Math.Max(1f, laneBounds.Height - S(6));
        var blockHeight = Math.Max(1f, (usableHeight - S(2) * (rowCount - 1)) / rowCount);
        return new RectangleF(
            left,
            laneBounds.Top + S(3) + row * (blockHeight + S(2)),
            Math.Max(1f, right - left),
            blockHeight);
    }

    /// <summary>
    /// Labels longer than 48 characters are cut to 45 plus an ellipsis. A 60-character caption
    /// therefore shows as 46 characters.
    /// </summary>
    private static string FormatCaptionLabel(string text)
    {
        var full = FormatFullCaptionText(text);
        return full.Length <= 48 ? full : full[..45] + "…";
    }

    private static string FormatFullCaptionText(string text)
    {
        // Splitting with a null separator splits on whitespace, and RemoveEmptyEntries drops the
        // empty pieces. So "  a\n  b " becomes "a b". Null text is treated as empty, and empty or
        // whitespace-only text falls back to "Caption".
        var normalized = string.Join(" ", (text ?? string.Empty).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length == 0 ? "Caption" : normalized;
    }

    private void DrawZoomTrack(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        // Nothing is drawn when the zoom lane is outside the clip region.
        if (!graphics.IsVisible(layout.ZoomBounds))
        {
            return;
        }

        // One path serves both the fill and the border, so the two outlines match exactly.
        using var trackPath = CreateRoundedPath(layout.ZoomBounds, S(7));
        using (var laneFill = new SolidBrush(colors.ZoomLaneFill))
        {
            graphics.FillPath(laneFill, trackPath);
        }

        using (var borderPen = new Pen(colors.Border))
        {
            graphics.DrawPath(borderPen, trackPath);
        }

        // Ghosts and suggestions are drawn before real segments, so segment blocks paint above
        // them.
        DrawLayoutGhosts(graphics, LayoutLane.Zoom, layout.ZoomBounds, colors.ZoomFill, selectedColor: colors.SelectedZoomFill);
        DrawZoomSuggestions(graphics, layout, colors);
        var segments = BuildZoomSegments();
        // With no segments there are no blocks to draw and no cut joins either.
        if (segments.Count == 0)
        {
            return;
        }

        var selectedId = GetSelectedId(RecordingEditorSelectionKind.Zoom);
        foreach (var segment in segments.OrderBy(item => item.PrimaryKeyframeId == selectedId ? 1 : 0))
        {
            var bounds = PlaceItem(segment.PrimaryKeyframeId, ResolveSegmentBounds(segment, layout.ZoomBounds));
            // Blocks wider than S(6) lose S(1) on each side, which leaves a visible seam between
            // abutting blocks. Narrower blocks keep their full width so they do not shrink away.
            if (bounds.Width > S(6))
            {
                bounds = RectangleF.Inflate(bounds, -S(1), 0);
            }

            var selected = segment.PrimaryKeyframeId == selectedId;
            // Max takes the strongest hover among the segment's keyframes, so hovering any of them
            // highlights the block. Max throws on an empty sequence, so every segment needs at
            // least one keyframe.
            var hoverAmount = segment.Keyframes.Max(item => HoverAmount(item.OriginalIndex));
            // The ring follows the selection tween while it is still below 1. Otherwise, and
            // always in high contrast mode, the ring is drawn at full strength at once.
            var ringAmount = _selectionTween is { Value: < 1f } selectionTween && !SystemInformation.HighContrast
                ? selectionTween.Value
                : 1f;
            DrawZoomBlock(graphics, bounds, segment, colors, selected, hoverAmount, ringAmount);
        }

        // Joins are drawn after every block so the markers sit on top of the block edges they
        // span.
        foreach (var (position, keyframe) in ResolveZoomCutJoins(segments, layout.ZoomBounds))
        {
            DrawZoomCutJoin(graphics, position, keyframe.IsInstantZoomCut, colors);
        }
    }

    /// <summary>
    /// Computes the ghost rectangles plus the add-all and dismiss buttons. Painting passes its own
    /// Graphics for text measurement. Hit testing passes null, and a temporary Graphics is created
    /// and disposed for the measurement.
    /// </summary>
    private ZoomSuggestionLayout? ResolveZoomSuggestionLayout(
        TimelineLayout layout,
        Graphics? measure = null)
    {
        if (_zoomSuggestions.Length == 0 || layout.ZoomBounds.Width <= 0 || layout.ZoomBounds.Height <= 0)
        {
            return null;
        }

        var lane = layout.ZoomBounds;
        // The vertical inset is half of (lane height - S(24)), clamped between S(2) and S(8). With
        // S(24)=24, a 40-tall lane gives 8, and a 30-tall lane gives 3.
        var inset = Math.Min(S(8), Math.Max(S(2), (lane.Height - S(24)) / 2));
        // Ghosts are at least S(24) wide and S(16) tall, so very short suggestions remain visible
        // and clickable.
        var ghosts = _zoomSuggestions.Select(suggestion => new RectangleF(
            SourceTimestampToPosition(suggestion.Start100Nanoseconds, lane),
            lane.Top + inset,
            Math.Max(S(24), SourceTimestampToPosition(suggestion.End100Nanoseconds, lane) - SourceTimestampToPosition(suggestion.Start100Nanoseconds, lane)),
            Math.Max(S(16), lane.Height - inset * 2))).ToArray();
        var addText = _zoomSuggestions.Length switch
        {
            1 => "Add",
            2 => "Add both",
            var count => $"Add all {count}",
        };
        var tagFont = _blockTagFont.At(DpiLayout.FontScale(this));
        float buttonTextWidth;
        if (measure is not null)
        {
            buttonTextWidth = AppTypography.MeasureSingleLine(measure, addText, tagFont).Width;
        }
        else
        {
            using var measureGraphics = CreateGraphics();
            buttonTextWidth = AppTypography.MeasureSingleLine(measureGraphics, addText, tagFont).Width;
        }
        var buttonHeight = Math.Min(S(28), lane.Height - S(4));
        var buttonWidth = buttonTextWidth + S(20);
        var dismissSize = Math.Min(S(24), lane.Height - S(4));
        var gap = S(4);
        var total = buttonWidth + gap + dismissSize;
        var top = lane.Top + (lane.Height - buttonHeight) / 2;
        // Existing segments are measured with the same minimum width and inset as ghosts, so the
        // button collision test compares like with like.
        var existingSegments = BuildZoomSegments().Select(segment => new RectangleF(
            SourceTimestampToPosition(segment.Start100Nanoseconds, lane),
            lane.Top + inset,
            Math.Max(S(24), SourceTimestampToPosition(segment.End100Nanoseconds, lane) - SourceTimestampToPosition(segment.Start100Nanoseconds, lane)),
            Math.Max(S(16), lane.Height - inset * 2))).ToArray();
        // The buttons are placed first to the right of all ghosts, then to the left of them, each
        // with a S(10) margin.
        var rightStart = ghosts.Max(ghost => ghost.Right) + S(10);
        var leftStart = ghosts.Min(ghost => ghost.Left) - S(10) - total;
        // Only horizontal overlap is tested, because both rectangles sit at y 0 with height 1.
        // Each segment is widened by S(8) on each side, so the buttons keep a margin from blocks.
        bool IsFreeAt(float start)
        {
            var custom = new RectangleF(start, 0, total, 1);
            return !existingSegments.Any(segment => custom.IntersectsWith(new RectangleF(segment.Left - S(8), 0, segment.Width + S(16), 1)));
        }
        // When neither side is free, the buttons are pinned to the lane's right edge, even if they
        // overlap segments there.
        var start = IsFreeAt(rightStart) ? rightStart : IsFreeAt(leftStart) ? leftStart : lane.Right - S(4) - total;
        var addAll = new RectangleF(start, top, buttonWidth, buttonHeight);
        // The dismiss button is centred vertically on its own size, not on the add button, since
        // the two heights can differ.
        var dismiss = new RectangleF(addAll.Right + gap, lane.Top + (lane.Height - dismissSize) / 2, dismissSize, dismissSize);
        return new ZoomSuggestionLayout(ghosts, addAll, dismiss, addText);
    }

    /// <summary>
    /// Points left of the rows viewport are ignored. The lane is grown by S(2) vertically so edge
    /// clicks still count. On a miss, target is -1.
    /// </summary>
    private bool TryHitZoomSuggestion(TimelineLayout layout, Point point, out int target)
    {
        target = -1;
        if (_zoomSuggestions.Length == 0 || point.X < layout.RowsViewport.Left ||
            !RectangleF.Inflate(layout.ZoomBounds, 0, S(2)).Contains(point))
        {
            return false;
        }
        var result = ResolveZoomSuggestionLayout(layout);
        if (result is null)
        {
            return false;
        }
        var suggestions = result.Value;
        // The dismiss and add-all buttons are checked before ghosts, so a button wins where it
        // overlaps a ghost's widened hit area.
        if (suggestions.Dismiss.Contains(point))
        {
            target = _zoomSuggestions.Length + 1;
            return true;
        }
        if (suggestions.AddAll.Contains(point))
        {
            target = _zoomSuggestions.Length;
            return true;
        }
        for (var i = 0; i < suggestions.Ghosts.Length; i++)
        {
            // Each ghost's hit area is widened by S(10) through ExpandTimelineHitBounds. When
            // widened areas overlap, the lowest index wins.
            if (ExpandTimelineHitBounds(suggestions.Ghosts[i], layout.ZoomBounds, S(10)).Contains(point))
            {
                target = i;
                return true;
            }
        }
        return false;
    }

    private void UpdateZoomSuggestionHover(TimelineLayout layout, Point point)
    {
        var next = TryHitZoomSuggestion(layout, point, out var target) ? target : -1;
        // Invalidates only when the target changes, and only the zoom lane plus a S(4) margin.
        if (next == _hoveredSuggestionTarget) return;
        _hoveredSuggestionTarget = next;
        Invalidate(Rectangle.Ceiling(RectangleF.Inflate(layout.ZoomBounds, S(4), S(4))));
    }

    private void RaiseZoomSuggestionRequest(int target)
    {
        // Codes outside 0 to n+1 are ignored.
        if (target < 0 || target > _zoomSuggestions.Length + 1) return;
        // Maps the target code to an action. Only a single-ghost add carries a timestamp, the
        // suggestion's start, and the other actions pass 0.
        var args = target == _zoomSuggestions.Length + 1
            ? new RecordingTimelineZoomSuggestionRequestedEventArgs(RecordingTimelineZoomSuggestionAction.Dismiss, 0)
            : target == _zoomSuggestions.Length
            ? new RecordingTimelineZoomSuggestionRequestedEventArgs(RecordingTimelineZoomSuggestionAction.AddAll, 0)
            : new RecordingTimelineZoomSuggestionRequestedEventArgs(RecordingTimelineZoomSuggestionAction.Add, _zoomSuggestions[target].Start100Nanoseconds);
        // Hover is cleared before handlers run, so any repaint they trigger shows no hover
        // highlight.
        _hoveredSuggestionTarget = -1;
        ZoomSuggestionRequested?.Invoke(this, args);
    }

    private void DrawZoomSuggestions(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        if (ResolveZoomSuggestionLayout(layout, graphics) is not { } suggestions)
        {
            return;
        }
        // In high contrast mode ghosts use the system text colour, with a transparent fill and
        // fully opaque dashes.
        bool highContrast = SystemInformation.HighContrast;
        var stroke = highContrast ? SystemColors.WindowText : _theme.TrackZoom;
        var fontScale = DpiLayout.FontScale(this);
        var tagFont = _blockTagFont.At(fontScale);
        for (var i = 0; i < suggestions.Ghosts.Length; i++)
        {
            var ghost = suggestions.Ghosts[i];
            // Hovering add-all highlights every ghost as well as the button, because all of them
            // will be added.
            var hovered = _hoveredSuggestionTarget == i || _hoveredSuggestionTarget == _zoomSuggestions.Length;
            var ghostRadius = Math.Min(S(8), Math.Min(ghost.Width, ghost.Height) / 2);
            using var path = CreateRoundedPath(RectangleF.Inflate(ghost, -S(0.75f), -S(0.75f)), ghostRadius);
            // Fill alpha is 36 when hovered and 16 otherwise. The dash alpha is 230 when hovered
            // and 128 otherwise.
            graphics.FillPath(_paintCache.Brush(Color.FromArgb(highContrast ? 0 : hovered ? 36 : 16, stroke)), path);
            using (var pen = new Pen(Color.FromArgb(highContrast ? 255 : hovered ? 230 : 128, stroke), S(1.5f)) { DashStyle = DashStyle.Dash })
            {
                graphics.DrawPath(pen, path);
            }
            // Only a directly hovered ghost switches to the "Add" text and plus icon. An add-all
            // hover only brightens the ghost.
            var hit = _hoveredSuggestionTarget == i;
            var text = hit ? "Add" : "Suggested";
            var icon = hit ? GaldaVioIcon.Plus : GaldaVioIcon.Cut;
            var hintColor = hit ? colors.Text : colors.MutedText;
            var iconSize = S(14);
            var content = RectangleF.Inflate(ghost, -S(10), 0);
            // Both the icon and the text are skipped if the content area is narrower than the
            // icon. Later, text that does not fit is skipped on its own, leaving the icon.
            if (content.Width < iconSize)
            {
                continue;
            }
            var iconBounds = new RectangleF(
                content.Left,
                ghost.Top + (ghost.Height - iconSize) / 2,
                iconSize,
                iconSize);
            GaldaVioIcons.Draw(graphics, icon, iconBounds, hintColor);
            var textLeft = iconBounds.Right + S(6);
            var textWidth = AppTypography.MeasureSingleLine(graphics, text, tagFont).Width;
            if (textLeft + textWidth > content.Right)
            {
                continue;
            }
            AppTypography.DrawText(
                graphics,
                text,
                tagFont,
                Rectangle.Round(new RectangleF(textLeft, ghost.Top, textWidth + S(2), ghost.Height)),
                hintColor,
                StringAlignment.Near,
                StringAlignment.Center, false, true);
        }

        var addHovered = _hoveredSuggestionTarget == _zoomSuggestions.Length;
        // When hovered, the add button fill blends 18% toward the zoom track colour.
        var addFill = highContrast ? SystemColors.Highlight : addHovered ? UiMotion.Blend(_theme.ButtonActive, _theme.TrackZoom, 0.18f) : _theme.ButtonActive;
        var addText = highContrast ? SystemColors.HighlightText : _theme.AccentIndicator;
        // Mixes the text toward the theme text colour in 2% steps until contrast reaches 4.5:1.
        // The loop stops at step 50, which is fully theme text, so it always ends.
        for (var i = 1; !highContrast && GaldaVioThemeTokens.Contrast(addText, addFill) < 4.5 && i <= 50; i++)
        {
            addText = GaldaVioThemeTokens.Mix(_theme.AccentIndicator, _theme.Text, i * 0.02);
        }
        using (var path = CreateRoundedPath(suggestions.AddAll, S(8)))
        {
            graphics.FillPath(_paintCache.Brush(addFill), path);
        }
        AppTypography.DrawText(graphics, suggestions.AddAllText, tagFont, Rectangle.Round(suggestions.AddAll), addText, StringAlignment.Center, StringAlignment.Center, false, true);
        // The dismiss button gets a background only while it is hovered. The close icon is always
        // drawn.
        if (_hoveredSuggestionTarget == _zoomSuggestions.Length + 1)
        {
            using var path = CreateRoundedPath(suggestions.Dismiss, S(6));
            graphics.FillPath(_paintCache.Brush(_theme.ButtonHover), path);
        }
        var closeIconSize = S(14);
        GaldaVioIcons.Draw(graphics, GaldaVioIcon.Close, new RectangleF(suggestions.Dismiss.Left + (suggestions.Dismiss.Width - closeIconSize) / 2, suggestions.Dismiss.Top + (suggestions.Dismiss.Height - closeIconSize) / 2, closeIconSize, closeIconSize), _hoveredSuggestionTarget == _zoomSuggestions.Length + 1 ? colors.Text : colors.MutedText);
    }

    private void DrawZoomBlock(
        Graphics graphics,
        RectangleF bounds,
        ZoomSegment segment,
        TimelinePaintColors colors,
        bool selected,
        float hoverAmount,
        float ringAmount)
    {
        var highContrast = SystemInformation.HighContrast;
        // A selected block's fill blends by the ring amount, so fill and ring animate together. A
        // hovered block blends at most 60% of the way to the selected fill.
        var blockFill = selected
            ? UiMotion.Blend(colors.ZoomBlockFill, colors.SelectedZoomBlockFill, ringAmount)
            : hoverAmount > 0
                ? UiMotion.Blend(colors.ZoomBlockFill, colors.SelectedZoomBlockFill, 0.6f * hoverAmount)
                : colors.ZoomBlockFill;
        // The radius is capped at half the smaller side so the rounded path stays valid. A block
        // 10 wide gets a radius of 5.
        var blockRadius = Math.Min(S(8), Math.Min(bounds.Width, bounds.Height) / 2);
        using (var blockPath = CreateRoundedPath(bounds, blockRadius))
        {
            graphics.FillPath(_paintCache.Brush(blockFill), blockPath);
            if (highContrast)
            {
                graphics.DrawPath(_paintCache.Pen(colors.SelectionRing), blockPath);
            }
        }

        // The ring lies S(1) outside the block. Its alpha follows the tween: a ring amount of 0.5
        // gives round(127.5) = 128.
        if (selected && ringAmount > 0)
        {
            var ring = RectangleF.Inflate(bounds, S(1), S(1));
            var ringRadius = blockRadius + S(1);
            using var ringPath = CreateRoundedPath(ring, ringRadius);
            using var ringPen = new Pen(Color.FromArgb((int)Math.Round(255f * ringAmount), colors.SelectionRing), S(2));
            graphics.DrawPath(ringPen, ringPath);
        }

        // Selected blocks in high contrast mode use the system highlight text colour on their
        // highlighted fill.
        var textColor = selected && highContrast ? SystemColors.HighlightText : colors.Text;
        if (selected) DrawZoomBlockGrips(graphics, bounds, textColor, hoverAmount);
        DrawZoomBlockContent(graphics, bounds, segment, colors, textColor, selected);
    }

    private void DrawZoomBlockGrips(Graphics graphics, RectangleF bounds, Color color, float hoverAmount)
    {
        // Grips widen by up to 25% with hover. They are skipped when there is no height, or when
        // the block cannot hold two grips and three paddings.
        var gripWidth = S(4) * (1 + 0.25f * hoverAmount);
        var gripHeight = Math.Min(S(20), bounds.Height - S(8));
        var padding = S(4);
        if (gripHeight <= 0 || bounds.Width < gripWidth * 2 + padding * 3)
        {
            return;
        }

        var gripY = bounds.Top + (bounds.Height - gripHeight) / 2;
        var brush = _paintCache.Brush(color);
        // One grip sits at each edge, inset by the padding, and marks the block's resizable ends.
        foreach (var gripX in new float[] { bounds.Left + padding, bounds.Right - padding - gripWidth })
        {
            using var gripPath = CreateRoundedPath(new RectangleF(gripX, gripY, gripWidth, gripHeight), gripWidth / 2);
            graphics.FillPath(brush, gripPath);
        }
    }

    private void DrawZoomBlockContent(
        Graphics graphics,
        RectangleF bounds,
        ZoomSegment segment,
        TimelinePaintColors colors,
        Color textColor,
        bool selected)
    {
        var iconSize = S(14);
        // Selected blocks use wider padding so the icon clears the grips drawn at the edges.
        var blockPadding = selected ? S(14) : S(12);
        var content = RectangleF.Inflate(bounds, -blockPadding, 0);
        if (content.Width < iconSize)
        {
            return;
        }

        var iconBounds = new RectangleF(
            content.Left,
            bounds.Top + (bounds.Height - iconSize) / 2,
            iconSize,
            iconSize);
        GaldaVioIcons.Draw(graphics, GaldaVioIcon.Zoom, iconBounds, textColor);
        var gap = S(8);
        var fontScale = DpiLayout.FontScale(this);
        // The format "0.##" drops trailing zeros: 2 shows as "2×", 1.5 as "1.5×", and 1.256 as
        // "1.26×".
        var label = $"{segment.Scale:0.##}×";
        var labelFont = _blockLabelFont.At(fontScale);
        var labelWidth = AppTypography.MeasureSingleLine(graphics, label, labelFont).Width;
        var labelLeft = iconBounds.Right + gap;
        // If the scale label does not fit, the method returns early, so the tag never appears
        // without the label.
        if (labelLeft + labelWidth > content.Right)
        {
            return;
        }
        AppTypography.DrawText(
            graphics,
            label,
            labelFont,
            Rectangle.Round(new RectangleF(labelLeft, bounds.Top, labelWidth + S(2), bounds.Height)),
            textColor,
            StringAlignment.Near,
            StringAlignment.Center, false, true);

        // An Aero Bubble tag takes precedence over Manual, and Manual takes precedence over Auto.
        var tag = segment.AeroBubble is not null ? "Aero Bubble" : segment.IsManual ? "Manual" : "Auto";
        var tagFont = _blockTagFont.At(fontScale);
        var tagWidth = AppTypography.MeasureSingleLine(graphics, tag, tagFont).Width;
        const int tagHeight = 18;
        var tagBounds = new RectangleF(
            labelLeft + labelWidth + gap,
            bounds.Top + (bounds.Height - S(tagHeight)) / 2,
            tagWidth + S(12),
            S(tagHeight));
        // The tag is drawn only if it fits inside the content area horizontally and inside the
        // block vertically.
        if (tagBounds.Right > content.Right || tagBounds.Height > bounds.Height)
        {
            return;
        }
        using (var tagPath = CreateRoundedPath(tagBounds, S(5)))
        {
            graphics.FillPath(_paintCache.Brush(colors.BlockTagFill), tagPath);
            if (SystemInformation.HighContrast)
            {
                graphics.DrawPath(_paintCache.Pen(colors.BlockTagText), tagPath);
            }
        }
        AppTypography.DrawText(
            graphics,
            tag,
            tagFont,
            Rectangle.Round(tagBounds),
            colors.BlockTagText,
            StringAlignment.Center,
            StringAlignment.Center, false, true);
    }

    /// <summary>
    /// Yields one join for each segment after the first whose primary keyframe is a zoom cut and
    /// which starts exactly where the previous segment ends. Segments are compared only with their
    /// list neighbour, so they must be in time order. The sequence is lazy and is rebuilt on each
    /// enumeration.
    /// </summary>
    private IEnumerable<(PointF Position, RecordingCameraKeyframe Keyframe)> ResolveZoomCutJoins(
        IReadOnlyList<ZoomSegment> segments,
        RectangleF zoomBounds)
    {
        for (var index = 1; index < segments.Count; index++)
        {
            var incoming = segments[index];
            var keyframe = _zoomKeyframes[incoming.PrimaryKeyframeIndex];
            if (!keyframe.IsZoomCut || segments[index - 1].End100Nanoseconds != incoming.Start100Nanoseconds)
            {
                continue;
            }

            yield return (new PointF(
                SourceTimestampToPosition(incoming.Start100Nanoseconds, zoomBounds),
                zoomBounds.Top + zoomBounds.Height / 2), keyframe);
        }
    }

    private void DrawZoomCutJoin(Graphics graphics, PointF center, bool instant, TimelinePaintColors colors)
    {
        var radius = S(7);
        // The filled circle uses the control's back colour, so it masks the block edges and seam
        // beneath it.
        var bounds = new RectangleF(center.X - radius, center.Y - radius, radius * 2, radius * 2);
        using (var background = new SolidBrush(BackColor))
        using (var border = new Pen(colors.Accent, Math.Max(1, S(1.25f))))
        {
            graphics.FillEllipse(background, bounds);
            graphics.DrawEllipse(border, bounds);
        }
        using var icon = new Pen(colors.Text, Math.Max(1, S(1.5f)))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        var halfHeight = radius * 0.5f;
        // An instant cut shows a straight vertical bar, while other cuts show a small S-shaped
        // curve.
        if (instant)
        {
            graphics.DrawLine(icon, center.X, center.Y - halfHeight, center.X, center.Y + halfHeight);
        }
        else
        {
            graphics.DrawBezier(icon,
                new PointF(center.X - halfHeight, center.Y + halfHeight * 0.6f),
                new PointF(center.X, center.Y + halfHeight * 0.6f),
                new PointF(center.X, center.Y - halfHeight * 0.6f),
                new PointF(center.X + halfHeight, center.Y - halfHeight * 0.6f));
        }
    }

    /// <summary>
    /// Tests a square of ±S(9) around each join centre, a little larger than the drawn radius of
    /// S(7). The first join in segment order wins, and its output is the incoming segment's primary
    /// keyframe Id.
    /// </summary>
    private bool TryHitZoomCutJoin(TimelineLayout layout, Point point, out Guid primaryKeyframeId)
    {
        primaryKeyframeId = Guid.Empty;
        if (!layout.ZoomBounds.Contains(point) || point.X < layout.RowsViewport.Left)
        {
            return false;
        }

        var joinTolerance = S(9);
        foreach (var (position, keyframe) in ResolveZoomCutJoins(BuildZoomSegments(), layout.ZoomBounds))
        {
            if ((Math.Abs(point.X - position.X) <= joinTolerance) && (Math.Abs(point.Y - position.Y) <= joinTolerance))
            {
                primaryKeyframeId = keyframe.Id;
                return true;
            }
        }

        return false;
    }
}
