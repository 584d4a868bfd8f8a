/*
 * Builds the timeline's list of accessible items for screen readers, and supports selection,
 * on-screen bounds and visibility for those items. The items cover transitions, video clips, the
 * title card, captions, zoom segments and keyframes, shortcut badges and region effects, and each
 * one carries a key, a time range and a spoken description. The lookup and selection helpers
 * rebuild this list on every call, so they follow the current arrays but pay for a full rebuild
 * each time. Pointer clicks, accessible selection and removal all write to the single Selection
 * value, which is keyed by kind and id. The file also paints the header ruler ticks and the
 * playhead marker.
 */
using GaldaVio.Core;
using System.Drawing.Drawing2D;
using static GaldaVio.Windows.EditorDialogChrome;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    private List<TimelineAccessibleItem> BuildAccessibleItems()
    {
        // The capacity is only a starting size: one slot for each transition, clip, caption, badge
        // and effect, plus the title card. Zoom reserves Math.Max(1, keyframe count) slots, so
        // zero keyframes still reserve one. The list can grow past this if segments and loose
        // keyframes add up to more.
        var items = new List<TimelineAccessibleItem>(
            _transitions.Length
            + _videoClips.Length
            + (_introScene is null ? 0 : 1)
            + _captions.Length
            + _shortcutBadges.Length
            + _regionEffects.Length
            + Math.Max(1, _zoomKeyframes.Length));

        // Transitions are ordered by their resolved project start, and ties are broken by Id so
        // the order stays the same across rebuilds.
        foreach (var transition in _transitions.OrderBy(ResolveTransitionProjectStart).ThenBy(item => item.Id))
        {
            // A transition whose project range can't be resolved gets no accessible item, and
            // ResolveAccessibleItemBounds also returns empty for it.
            if (!TryResolveTransitionProjectRange(transition, out var projectStart, out var projectEnd))
            {
                continue;
            }

            // The transition item stores its project-time range directly. The kinds below store
            // source timestamps and convert them only for the spoken start and end.
            items.Add(new TimelineAccessibleItem(
                new TimelineAccessibleItemKey(RecordingEditorSelectionKind.Transition, transition.Id),
                projectStart,
                projectEnd,
                $"Transition, {FormatTransitionLabel(transition)}, {FormatTransitionBoundaryLabel(transition)}, {FormatExactTimecode(projectStart)} to {FormatExactTimecode(projectEnd)}, duration {FormatExactTimecode(projectEnd - projectStart)}"));
        }

        // Clip start and end are spoken in project time. The duration is the source-time
        // difference, so the spoken length is the source length.
        items.AddRange(_videoClips
            .OrderBy(item => item.Start100Nanoseconds)
            .ThenBy(item => item.End100NanosecondsExclusive)
            .Select(item => new TimelineAccessibleItem(
                new TimelineAccessibleItemKey(RecordingEditorSelectionKind.VideoClip, item.Id),
                item.Start100Nanoseconds,
                item.End100NanosecondsExclusive,
                $"Video clip, {FormatExactTimecode(SourceToProjectTimestamp(item.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(item.End100NanosecondsExclusive))}, duration {FormatExactTimecode(item.End100NanosecondsExclusive - item.Start100Nanoseconds)}")));

        // The title card is listed only when an intro scene exists and HasTitleCard holds.
        // TitleCardIsOutro picks whether it is spoken as "Outro" or "Intro".
        if (_introScene is not null && HasTitleCard)
        {
            var (projectStart, projectEnd) = TitleCardRange();
            items.Add(new TimelineAccessibleItem(
                new TimelineAccessibleItemKey(RecordingEditorSelectionKind.Intro, _introScene.Id),
                projectStart,
                projectEnd,
                $"{(TitleCardIsOutro ? "Outro" : "Intro")}, {FormatIntroPresetLabel(_introScene.StyleId)}, {FormatExactTimecode(projectStart)} to {FormatExactTimecode(projectEnd)}, duration {FormatExactTimecode(projectEnd - projectStart)}"));
        }

        items.AddRange(_captions
            .OrderBy(item => item.Start100Nanoseconds)
            .ThenBy(item => item.End100NanosecondsExclusive)
            .Select(item => new TimelineAccessibleItem(
                new TimelineAccessibleItemKey(RecordingEditorSelectionKind.Caption, item.Id),
                item.Start100Nanoseconds,
                item.End100NanosecondsExclusive,
                $"Caption, {FormatFullCaptionText(item.Text)}, {FormatExactTimecode(SourceToProjectTimestamp(item.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(item.End100NanosecondsExclusive))}, duration {FormatExactTimecode(item.End100NanosecondsExclusive - item.Start100Nanoseconds)}")));

        // Collects the id of every keyframe that belongs to any zoom segment. Those keyframes are
        // then left out of the loose-keyframe list below, so no keyframe is announced twice.
        var segments = BuildZoomSegments();
        var accessibleSegmentedZoomIds = segments
            .SelectMany(segment => segment.Keyframes)
            .Select(item => item.Keyframe.Id)
            .ToHashSet();
        // Segments, keyed by their primary keyframe id, are merged with the loose keyframes and
        // sorted by start and then id, so the two interleave in time. For example, a loose
        // keyframe at 1 s comes before a segment starting at 2 s. A loose keyframe gets a
        // zero-length range at its media time.
        items.AddRange(segments
            .Select(item => (
                Start: item.Start100Nanoseconds,
                Item: new TimelineAccessibleItem(
                    new TimelineAccessibleItemKey(RecordingEditorSelectionKind.Zoom, item.PrimaryKeyframeId),
                    item.Start100Nanoseconds,
                    item.End100Nanoseconds,
                    $"{(item.IsManual ? "Manual" : "Automatic")} {(item.IsAeroBubble ? "Aero Bubble" : "zoom")} {item.Scale:0.##}×, {FormatExactTimecode(SourceToProjectTimestamp(item.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(item.End100Nanoseconds))}, duration {FormatExactTimecode(item.End100Nanoseconds - item.Start100Nanoseconds)}")))
            .Concat(_zoomKeyframes
                .Where(item => !accessibleSegmentedZoomIds.Contains(item.Id))
                .Select(item => (
                    Start: item.MediaTime100Nanoseconds,
                    Item: new TimelineAccessibleItem(
                        new TimelineAccessibleItemKey(RecordingEditorSelectionKind.Zoom, item.Id),
                        item.MediaTime100Nanoseconds,
                        item.MediaTime100Nanoseconds,
                        $"{(item.Origin == RecordingCameraKeyframeOrigin.Manual ? "Manual" : "Automatic")} zoom keyframe {item.Scale:0.##}× at {FormatExactTimecode(SourceToProjectTimestamp(item.MediaTime100Nanoseconds))}"))))
            .OrderBy(item => item.Start)
            .ThenBy(item => item.Item.Key.Id)
            .Select(item => item.Item));

        // The badge description also speaks whether the badge is hidden or shown.
        items.AddRange(_shortcutBadges
            .OrderBy(item => item.Start100Nanoseconds)
            .ThenBy(item => item.End100NanosecondsExclusive)
            .Select(item => new TimelineAccessibleItem(
                new TimelineAccessibleItemKey(RecordingEditorSelectionKind.ShortcutBadge, item.Id),
                item.Start100Nanoseconds,
                item.End100NanosecondsExclusive,
                $"Shortcut {FormatShortcutBadgeLabel(item)}, {(item.Hidden ? "hidden" : "shown")}, {FormatExactTimecode(SourceToProjectTimestamp(item.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(item.End100NanosecondsExclusive))}, duration {FormatExactTimecode(item.End100NanosecondsExclusive - item.Start100Nanoseconds)}")));

        // The effect's Kind is formatted straight into the text as its enum or ToString value.
        items.AddRange(_regionEffects
            .OrderBy(item => item.Start100Nanoseconds)
            .ThenBy(item => item.End100NanosecondsExclusive)
            .Select(item => new TimelineAccessibleItem(
                new TimelineAccessibleItemKey(RecordingEditorSelectionKind.RegionEffect, item.Id),
                item.Start100Nanoseconds,
                item.End100NanosecondsExclusive,
                $"{item.Kind} effect, {FormatExactTimecode(SourceToProjectTimestamp(item.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(item.End100NanosecondsExclusive))}, duration {FormatExactTimecode(item.End100NanosecondsExclusive - item.Start100Nanoseconds)}")));

        // Items are grouped by kind in this fixed order: transitions, clips, title card, captions,
        // zoom, badges, effects. Within each group they are sorted by time.
        return items;
    }

    /// <summary>
    /// Rebuilds the whole list and returns the first item whose key matches. When nothing matches,
    /// it returns false and a default item.
    /// </summary>
    private bool TryGetAccessibleItem(TimelineAccessibleItemKey key, out TimelineAccessibleItem item)
    {
        foreach (var candidate in BuildAccessibleItems())
        {
            if (candidate.Key != key)
            {
                continue;
            }

            item = candidate;
            return true;
        }

        item = default;
        return false;
    }

    private bool IsAccessibleItemSelected(TimelineAccessibleItem item)
    {
        // Compares the current Selection with a selection made from the item's kind and id.
        return Selection == new RecordingEditorSelection(item.Key.Kind, item.Key.Id);
    }

    /// <summary>
    /// Returns null both when nothing is selected and when the selected object has no accessible
    /// item, such as a transition whose range can't be resolved.
    /// </summary>
    private TimelineAccessibleItem? GetSelectedAccessibleItem()
    {
        foreach (var item in BuildAccessibleItems())
        {
            if (IsAccessibleItemSelected(item))
            {
                return item;
            }
        }

        return null;
    }

    private void SelectAccessibleItem(TimelineAccessibleItem item, bool takeFocus)
    {
        // Focus is taken before the selection changes, so the new selection is set while the
        // control already holds focus.
        if (takeFocus)
        {
            Focus();
        }

        Selection = new RecordingEditorSelection(item.Key.Kind, item.Key.Id);
    }

    private void UpdateSelectionFromPointer(TimelineLayout layout, Point point)
    {
        // Hit tests run in a fixed priority: transition, intro, zoom, caption, shortcut, region
        // effect, then video clip. The first hit wins, so where shapes overlap, the earlier kind
        // is selected.
        if (TryHitTransition(layout, point, out var transitionId))
        {
            Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.Transition, transitionId);
            return;
        }

        if (TryHitIntro(layout, point, out var introId))
        {
            Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.Intro, introId);
            return;
        }

        if (TryHitZoom(layout, point, out var zoomIndex))
        {
            // TryHitZoom reports an index into _zoomKeyframes rather than an id, so the id is read
            // from that array.
            Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.Zoom, _zoomKeyframes[zoomIndex].Id);
            return;
        }

        if (TryHitCaption(layout, point, out var captionId))
        {
            Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.Caption, captionId);
            return;
        }

        if (TryHitShortcut(layout, point, out var shortcutId))
        {
            Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.ShortcutBadge, shortcutId);
            return;
        }

        if (TryHitRegionEffect(layout, point, out var effectId))
        {
            Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.RegionEffect, effectId);
            return;
        }

        if (TryHitVideoClip(layout, point, out var videoClipId))
        {
            Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.VideoClip, videoClipId);
            return;
        }

        // Clicks in the track header column, left of the rows viewport, leave the selection
        // unchanged.
        if (point.X < layout.RowsViewport.Left)
        {
            return;
        }

        // A click on an empty part of any lane clears the selection. Clicks outside every lane,
        // such as on the ruler, keep it.
        if (layout.TransitionBounds.Contains(point)
            || layout.VideoBounds.Contains(point)
            || layout.IntroBounds.Contains(point)
            || layout.CaptionBounds.Contains(point)
            || layout.ZoomBounds.Contains(point)
            || layout.ShortcutBounds.Contains(point)
            || layout.EffectRows.Any(row => row.LaneBounds.Contains(point)))
        {
            ClearTimelineSelection();
        }
    }

    private void ClearTimelineSelection()
    {
        Selection = null;
    }

    private void RemoveAccessibleItemSelection(TimelineAccessibleItem item)
    {
        // Only clears the selection when this item is the selected one, so removing any other item
        // leaves the current selection in place.
        if (!IsAccessibleItemSelected(item))
        {
            return;
        }

        Selection = null;
    }

    /// <summary>
    /// Returns screen coordinates, or Rectangle.Empty when the item can no longer be found or
    /// placed.
    /// </summary>
    private Rectangle ResolveAccessibleItemBounds(TimelineAccessibleItem item)
    {
        var layout = ResolveLayout();
        RectangleF targetBounds;
        switch (item.Key.Kind)
        {
            case RecordingEditorSelectionKind.Transition:
                {
                    var transition = _transitions.FirstOrDefault(candidate => candidate.Id == item.Key.Id);
                    if (transition is null || !TryResolveTransitionProjectRange(transition, out _, out _))
                    {
                        return Rectangle.Empty;
                    }

                    // Uses the transition's band inside the video row, expanded by 18 scaled
                    // pixels. When that band is empty, it falls back to the transition lane shape,
                    // expanded by 24.
                    var actualBounds = ResolveTransitionVideoBandBounds(transition, layout.VideoBounds);
                    targetBounds = actualBounds.IsEmpty
                        ? ExpandTimelineHitBounds(
                            ResolveTransitionBounds(transition, layout.TransitionBounds),
                            layout.TransitionBounds,
                            S(24f))
                        : ExpandTimelineHitBounds(actualBounds, layout.VideoBounds, S(18f));
                    break;
                }
            case RecordingEditorSelectionKind.VideoClip:
                // The clip rectangle is inset 3 scaled pixels at top and bottom. Width and height
                // are clamped to at least 1, so a zero-length clip still gets bounds.
                targetBounds = new RectangleF(
                    SourceTimestampToPosition(item.Start100Nanoseconds, layout.VideoBounds),
                    layout.VideoBounds.Top + S(3f),
                    Math.Max(1f, SourceEndTimestampToPosition(item.End100Nanoseconds, layout.VideoBounds) - SourceTimestampToPosition(item.Start100Nanoseconds, layout.VideoBounds)),
                    Math.Max(1f, layout.VideoBounds.Height - S(6f)));
                break;
            case RecordingEditorSelectionKind.Intro:
                // Returns empty when the key points to a different intro scene or the title card
                // is currently hidden.
                if (_introScene?.Id != item.Key.Id || !HasTitleCard)
                {
                    return Rectangle.Empty;
                }

                targetBounds = ResolveIntroBounds(layout);
                break;
            case RecordingEditorSelectionKind.Caption:
                {
                    var caption = _captions.FirstOrDefault(candidate => candidate.Id == item.Key.Id);
                    if (caption is null)
                    {
                        return Rectangle.Empty;
                    }

                    targetBounds = ExpandTimelineHitBounds(
                        ResolveCaptionBounds(caption, layout.CaptionBounds),
                        layout.CaptionBounds,
                        S(8f));
                    break;
                }
            case RecordingEditorSelectionKind.Zoom:
                {
                    // When no segment has this primary keyframe id, the default segment fails the
                    // check below, and the search falls back to the individual keyframe.
                    var segment = BuildZoomSegments().FirstOrDefault(candidate => candidate.PrimaryKeyframeId == item.Key.Id);
                    if (segment.PrimaryKeyframeId != Guid.Empty)
                    {
                        targetBounds = ExpandTimelineHitBounds(
                            ResolveSegmentBounds(segment, layout.ZoomBounds),
                            layout.ZoomBounds,
                            S(10f));
                    }
                    else
                    {
                        var keyframe = _zoomKeyframes.FirstOrDefault(candidate => candidate.Id == item.Key.Id);
                        if (keyframe is null)
                        {
                            return Rectangle.Empty;
                        }

                        // A loose keyframe's bounds are a square, 2 × KeyframeHitRadius wide,
                        // centred on its time position at the lane's mid-height.
                        var x = SourceTimestampToPosition(keyframe.MediaTime100Nanoseconds, layout.ZoomBounds);
                        var centerY = layout.ZoomBounds.Top + layout.ZoomBounds.Height / 2f;
                        targetBounds = new RectangleF(
                            x - KeyframeHitRadius,
                            centerY - KeyframeHitRadius,
                            KeyframeHitRadius * 2f,
                            KeyframeHitRadius * 2f);
                    }

                    break;
                }
            case RecordingEditorSelectionKind.ShortcutBadge:
                {
                    var badge = _shortcutBadges.FirstOrDefault(candidate => candidate.Id == item.Key.Id);
                    if (badge is null)
                    {
                        return Rectangle.Empty;
                    }

                    targetBounds = ExpandTimelineHitBounds(
                        ResolveShortcutBadgeBounds(badge, layout.ShortcutBounds),
                        layout.ShortcutBounds,
                        S(8f));
                    break;
                }
            case RecordingEditorSelectionKind.RegionEffect:
                {
                    // Effect rows can have a null Effect. If no row matches, the default row also
                    // has a null Effect, so the effect is treated as not laid out.
                    var row = layout.EffectRows.FirstOrDefault(candidate => candidate.Effect?.Id == item.Key.Id);
                    if (row.Effect is null)
                    {
                        return Rectangle.Empty;
                    }

                    // The lane rectangle gets the same 3-pixel inset and 1-pixel minimums as video
                    // clips, then an 8-pixel expansion.
                    var x = SourceTimestampToPosition(item.Start100Nanoseconds, row.LaneBounds);
                    var end = SourceEndTimestampToPosition(item.End100Nanoseconds, row.LaneBounds);
                    targetBounds = ExpandTimelineHitBounds(
                        new RectangleF(
                            x,
                            row.LaneBounds.Top + S(3f),
                            Math.Max(1f, end - x),
                            Math.Max(1f, row.LaneBounds.Height - S(6f))),
                        row.LaneBounds,
                        S(8f));
                    break;
                }
            default:
                return Rectangle.Empty;
        }

        // Rounding can collapse a sub-pixel rectangle to empty. In that case Empty is returned
        // instead of converting it to screen coordinates.
        var clientBounds = Rectangle.Round(targetBounds);
        return clientBounds.IsEmpty ? Rectangle.Empty : RectangleToScreen(clientBounds);
    }

    private bool IsAccessibleItemVisible(TimelineAccessibleItem item)
    {
        // Bounds come back in screen coordinates and are converted to client coordinates. The item
        // counts as visible only if it overlaps the rows viewport clipped to the client area, so
        // items scrolled out of view report as not visible.
        var accessibleBounds = ResolveAccessibleItemBounds(item);
        if (accessibleBounds.IsEmpty)
        {
            return false;
        }

        var clientBounds = RectangleToClient(accessibleBounds);
        var layout = ResolveLayout();
        var visibleBounds = Rectangle.Intersect(Rectangle.Round(layout.RowsViewport), ClientRectangle);
        return !Rectangle.Intersect(clientBounds, visibleBounds).IsEmpty;
    }

    private void DrawHeader(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        // Ruler ticks are clipped to the viewport's horizontal span and the header height, so they
        // never paint over the track header column. Restoring the state removes the clip before
        // the divider is drawn.
        var state = graphics.Save();
        graphics.SetClip(new RectangleF(layout.RowsViewport.Left, 0f, layout.RowsViewport.Width, HeaderHeight), CombineMode.Intersect);
        DrawRulerTicks(graphics, layout.RulerBounds, colors);
        graphics.Restore(state);

        var borderPen = _paintCache.Pen(colors.Border, 1f);
        // The vertical divider sits in the middle of the gap between the header column and the
        // lanes, and runs the full control height.
        graphics.DrawLine(borderPen, layout.HeaderColumnBounds.Right + TrackHeaderGap / 2f, 0, layout.HeaderColumnBounds.Right + TrackHeaderGap / 2f, Height);
    }

    private void DrawRulerTicks(Graphics graphics, RectangleF bounds, TimelinePaintColors colors)
    {
        // A ruler 1 pixel wide or less, or a duration of zero or below, draws nothing, and that
        // includes the playhead marker.
        if (bounds.Width <= 1f || _duration100Nanoseconds <= 0)
        {
            return;
        }

        var step = ResolveRulerStep(_duration100Nanoseconds, bounds.Width);
        var tickPen = _paintCache.Pen(Color.FromArgb(150, colors.MutedText), 1f);
        long timestamp = 0;
        // The value each DrawRulerTick call returns is passed into the next call, and the closing
        // tick receives the last one.
        var lastDrawnLabelEnd = float.MinValue;
        while (timestamp < _duration100Nanoseconds)
        {
            lastDrawnLabelEnd = DrawRulerTick(graphics, bounds, colors, tickPen, timestamp, step, false, lastDrawnLabelEnd);
            // Regular ticks stop once the remaining time is one step or less. For example, with a
            // duration of 10 s and a step of 3 s, ticks land at 0, 3, 6 and 9. At 9 the remaining
            // 1 s is within one step, so the loop stops, and the closing tick at 10 follows.
            if (_duration100Nanoseconds - timestamp <= step)
            {
                break;
            }

            timestamp += step;
        }

        // The closing tick sits exactly at the duration and is flagged with true, unlike the
        // regular ticks.
        DrawRulerTick(
            graphics,
            bounds,
            colors,
            tickPen,
            _duration100Nanoseconds,
            step,
            true,
            lastDrawnLabelEnd);

        // The playhead is a 2-pixel accent line along the bottom 9 scaled pixels of the ruler. It
        // is drawn after the ticks so it stays on top of them.
        var playheadX = TimestampToPosition(_currentPosition100Nanoseconds, bounds);
        var playheadPen = _paintCache.Pen(colors.Accent, 2f);
        graphics.DrawLine(playheadPen, playheadX, bounds.Bottom - S(9f), playheadX, bounds.Bottom);
    }
}
