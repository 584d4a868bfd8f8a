/*
 * Builds screen-reader text and time labels for selected timeline items. It also runs the drag
 * that resizes the intro block, animates timeline blocks when the model changes, and installs and
 * paints the webcam and audio part lanes. Layout motion works in two passes. BeginLayoutMotion
 * compares the item map from before an edit with CollectTimelineItems afterwards and records start
 * bounds, newcomers and ghosts. Each paint then routes bounds through PlaceItem, which eases them
 * and stores what was painted, and FinishLayoutMotionPaint ends a settle that moved nothing. The
 * intro resize runs TryBeginIntroResize, then TryUpdateIntroResize on each move, then
 * TryEndIntroResize, and shares its flags with painting through ResolveIntroBlockEnd.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    private string BuildSelectedVideoClipAccessibleText(Guid clipId)
    {
        // A linear search by id; an id absent from the clip list yields an empty string, so
        // callers can append the result unconditionally.
        RecordingVideoClip? clip = _videoClips.FirstOrDefault(item => item.Id == clipId);
        if (clip is null)
        {
            return string.Empty;
        }

        // Start and end are mapped to project time, but the duration is the raw source difference,
        // so it is the clip's own length. The text starts with a space so it reads as a
        // continuation.
        return $" Selected video clip from {FormatExactTimecode(SourceToProjectTimestamp(clip.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(clip.End100NanosecondsExclusive))}, duration {FormatExactTimecode(clip.End100NanosecondsExclusive - clip.Start100Nanoseconds)}.";
    }

    private string BuildSelectedCaptionAccessibleText(Guid captionId)
    {
        // Same pattern as the clip text: an unknown id gives an empty string.
        RecordingCaptionEdit? caption = _captions.FirstOrDefault(item => item.Id == captionId);
        if (caption is null)
        {
            return string.Empty;
        }

        return $" Selected caption {FormatFullCaptionText(caption.Text)} from {FormatExactTimecode(SourceToProjectTimestamp(caption.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(caption.End100NanosecondsExclusive))}, duration {FormatExactTimecode(caption.End100NanosecondsExclusive - caption.Start100Nanoseconds)}. Drag either edge to retime it.";
    }

    private string BuildSelectedShortcutAccessibleText(Guid shortcutId)
    {
        RecordingShortcutBadgeEdit? shortcut = _shortcutBadges.FirstOrDefault(item => item.Id == shortcutId);
        if (shortcut is null)
        {
            return string.Empty;
        }

        // Adds the badge's hidden or shown state to the same start, end and duration layout used
        // for clips and captions.
        return $" Selected shortcut {FormatShortcutBadgeLabel(shortcut)} from {FormatExactTimecode(SourceToProjectTimestamp(shortcut.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(shortcut.End100NanosecondsExclusive))}, duration {FormatExactTimecode(shortcut.End100NanosecondsExclusive - shortcut.Start100Nanoseconds)}, {(shortcut.Hidden ? "hidden" : "shown")}. Drag either edge to retime it.";
    }

    private static string FormatTime(long timestamp100Nanoseconds)
    {
        return RecordingTimecode.Format(timestamp100Nanoseconds);
    }

    private static string FormatExactTimecode(long timestamp100Nanoseconds)
    {
        return RecordingTimecode.Format(timestamp100Nanoseconds);
    }

    private static string FormatTimelineRangeDetails(string name, long start100Nanoseconds, long end100Nanoseconds)
    {
        // Negative starts clamp to 0, and an end before the start collapses to the start, so the
        // duration is never negative. For example, start -5 and end 30 give start 0, end 30 and
        // duration 30.
        long start = Math.Max(0, start100Nanoseconds);
        long end = Math.Max(start, end100Nanoseconds);
        long duration = end - start;
        return $"{name}\nStart {FormatExactTimecode(start)} · End {FormatExactTimecode(end)} · Duration {FormatExactTimecode(duration)}";
    }

    // A clip label: one decimal under 10 s, whole seconds under a minute,
    // then minutes.
    private static string FormatClipDuration(long duration100Nanoseconds)
    {
        // Durations are in 100 ns units, which match TimeSpan ticks. Zero or negative input is
        // raised to 1 tick, which prints as "0 s". For example, 45,000,000 gives "4.5 s",
        // 150,000,000 gives "15 s" and 900,000,000 gives "1:30".
        TimeSpan duration = TimeSpan.FromTicks(Math.Max(1, duration100Nanoseconds));
        if (duration.TotalMinutes >= 1)
        {
            return $"{(int)duration.TotalMinutes}:{duration.Seconds:00}";
        }

        return duration.TotalSeconds < 10 ? $"{duration.TotalSeconds:0.#} s" : $"{duration.TotalSeconds:0} s";
    }

    public event EventHandler<RecordingTimelineIntroDurationChangedEventArgs>? IntroDurationChanged;

    private bool TryHitIntroResizeHandle(TimelineLayout layout, Point point)
    {
        // There is no handle without an intro scene and a positive intro duration, and the pointer
        // must be inside the intro area.
        if (_introScene is null || _projectTimeline.IntroDuration <= 0 || !layout.IntroBounds.Contains(point))
        {
            return false;
        }

        RectangleF block = ResolveIntroBounds(layout);
        // The grip is hit when the pointer is within S(6) horizontally of the drawn block's right
        // edge. During a drag that edge follows the proposed duration.
        return Math.Abs(point.X - block.Right) <= S(6);
    }

    private bool TryBeginIntroResize(TimelineLayout layout, Point point)
    {
        if (!TryHitIntroResizeHandle(layout, point))
        {
            return false;
        }

        // TryHitIntroResizeHandle has already returned false when _introScene is null, so the
        // null-forgiving access holds here.
        RecordingIntroScene scene = _introScene!;
        Selection = new RecordingEditorSelection(RecordingEditorSelectionKind.Intro, scene.Id);
        _introResizeActive = true;
        // The drag starts from the committed duration. Capturing the mouse keeps move and up
        // events arriving even when the pointer leaves the control.
        _introResizeDuration100Nanoseconds = _projectTimeline.IntroDuration;
        Capture = true;
        Cursor = Cursors.SizeWE;
        Invalidate();
        return true;
    }

    private bool TryUpdateIntroResize(TimelineLayout layout, MouseEventArgs eventArgs)
    {
        if (_introResizeActive)
        {
            // The pointer position becomes a timestamp, rounded to the nearest multiple of the
            // snap step and clamped to the allowed range. With a snap of N, a pointer at 2.4 N
            // rounds to 2 N. The control repaints only when the snapped value changes.
            long proposed = Math.Clamp(
                (long)Math.Round(PositionToTimestamp(eventArgs.X, layout.IntroBounds) / (double)IntroResizeSnap100Nanoseconds) * IntroResizeSnap100Nanoseconds,
                IntroMinimumDuration100Nanoseconds,
                IntroMaximumDuration100Nanoseconds);
            if (proposed != _introResizeDuration100Nanoseconds)
            {
                _introResizeDuration100Nanoseconds = proposed;
                Invalidate();
            }

            return true;
        }

        // Without an active drag, only a button-free move can hover the grip. Invalidation happens
        // only when the hover state flips, so repeated moves cost nothing.
        bool hover = eventArgs.Button == MouseButtons.None && TryHitIntroResizeHandle(layout, eventArgs.Location);
        if (hover != _introResizeHover)
        {
            _introResizeHover = hover;
            Invalidate();
        }

        if (hover)
        {
            Cursor = Cursors.SizeWE;
        }

        // Returning true while hovering tells the caller the move was handled here.
        return hover;
    }

    private bool TryEndIntroResize(MouseEventArgs eventArgs)
    {
        if (!_introResizeActive)
        {
            return false;
        }

        long duration = _introResizeDuration100Nanoseconds;
        // The intro id and the changed flag are read before the state is reset, because the event
        // below depends on them.
        bool changed = duration != _projectTimeline.IntroDuration;
        Guid? introId = _introScene?.Id;
        _introResizeActive = false;
        Capture = false;
        Cursor = Cursors.Hand;
        Invalidate();
        // The change is reported only on a left-button release that actually altered the duration.
        // Any other release just ends the drag and leaves the committed duration as it was.
        if (eventArgs.Button == MouseButtons.Left && changed && introId.HasValue)
        {
            IntroDurationChanged?.Invoke(this, new RecordingTimelineIntroDurationChangedEventArgs(introId.Value, duration));
        }

        return true;
    }

    private void CancelIntroResizeOnCaptureLoss()
    {
        // Does nothing while the control still holds capture. Only a drag that lost capture is
        // abandoned, and it raises no duration event.
        if (!_introResizeActive || Capture)
        {
            return;
        }

        _introResizeActive = false;
        Cursor = Cursors.Hand;
        Invalidate();
    }

    private void ClearIntroResizeHover()
    {
        // Hover is not cleared mid-drag, so the grip stays drawn while resizing.
        if (!_introResizeHover || _introResizeActive)
        {
            return;
        }

        _introResizeHover = false;
        Invalidate();
    }

    private long ResolveIntroBlockEnd()
    {
        // Painting reads the intro end from here, so the block follows the pointer during a drag
        // before anything is committed.
        return _introResizeActive ? _introResizeDuration100Nanoseconds : _projectTimeline.IntroDuration;
    }

    private void DrawIntroResizeAffordance(Graphics graphics, RectangleF block, bool selected, TimelinePaintColors colors)
    {
        // The grip is drawn only when the intro is selected, hovered or being resized.
        if (!selected && !_introResizeHover && !_introResizeActive)
        {
            return;
        }

        // The grip is at most S(14) tall and shrinks with short blocks, keeping S(6) clear of the
        // block's height. It sits centered just inside the right edge.
        float grip = Math.Min(block.Height - S(6), S(14));
        using (GraphicsPath path = CreateRoundedPath(new RectangleF(block.Right - S(5), block.Top + ((block.Height - grip) / 2), S(3), grip), S(1.5f)))
        using (SolidBrush brush = new(selected || _introResizeActive ? colors.SelectedText : colors.ShortcutText))
        {
            graphics.FillPath(brush, path);
        }

        if (!_introResizeActive)
        {
            return;
        }

        // Converts 100 ns units to seconds. For example, 25,000,000 shows as "2.50 s" in an
        // accent-colored pill placed just right of the block.
        string label = $"{_introResizeDuration100Nanoseconds / 10_000_000.0:0.00} s";
        float pill = S(52);
        float pillHeight = Math.Min(block.Height - S(2), S(18));
        RectangleF pillBounds = new(block.Right + S(4), block.Top + ((block.Height - pillHeight) / 2), pill, pillHeight);
        using (GraphicsPath path = CreateRoundedPath(pillBounds, pillHeight / 2))
        using (SolidBrush brush = new(colors.Accent))
        {
            graphics.FillPath(brush, path);
        }

        AppTypography.DrawText(graphics, label, Font, Rectangle.Round(pillBounds), colors.SelectedText, StringAlignment.Center, StringAlignment.Center, false, false);
    }

    private Dictionary<Guid, LayoutItem> CollectTimelineItems()
    {
        // Every lane shares one map keyed by id, so a repeated id keeps the last lane written.
        // Video clips and region effects are always recorded as unselected.
        Dictionary<Guid, LayoutItem> items = new();
        Guid? selectedZoomId = GetSelectedId(RecordingEditorSelectionKind.Zoom);
        foreach (RecordingVideoClip clip in _videoClips)
        {
            items[clip.Id] = new LayoutItem(LayoutLane.Video, clip.Start100Nanoseconds, clip.End100NanosecondsExclusive, false);
        }

        foreach (RecordingCaptionEdit caption in _captions)
        {
            items[caption.Id] = new LayoutItem(LayoutLane.Caption, caption.Start100Nanoseconds, caption.End100NanosecondsExclusive, caption.Id == SelectedCaptionId);
        }

        foreach (RecordingShortcutBadgeEdit shortcut in _shortcutBadges)
        {
            items[shortcut.Id] = new LayoutItem(LayoutLane.Shortcut, shortcut.Start100Nanoseconds, shortcut.End100NanosecondsExclusive, shortcut.Id == SelectedShortcutBadgeId);
        }

        foreach (RecordingRegionEffect effect in _regionEffects)
        {
            items[effect.Id] = new LayoutItem(LayoutLane.Effect, effect.Start100Nanoseconds, effect.End100NanosecondsExclusive, false);
        }

        foreach (ZoomSegment segment in BuildZoomSegments())
        {
            // A zoom segment is keyed by its primary keyframe id, so matching across edits follows
            // that keyframe.
            items[segment.PrimaryKeyframeId] = new LayoutItem(LayoutLane.Zoom, segment.Start100Nanoseconds, segment.End100Nanoseconds, segment.PrimaryKeyframeId == selectedZoomId);
        }

        return items;
    }

    // Snapshots every survivor's geometry before an update and, after the update
    // has been laid out, records where that geometry came from so the paint pass
    // can tween each item into its place. Nothing here asks why an item changed,
    // so a drag, a keyboard edit, a selection and an effect-side mutation all
    // ease by the same rule.
    private void BeginLayoutMotion(Dictionary<Guid, LayoutItem> previous)
    {
        // A live-playback re-seek is not a model edit: a snapshot that follows a
        // repaint within the streaming interval is laid out fresh instead of
        // animated.
        long now = Environment.TickCount64;
        // A snapshot counts as a playback re-seek only if a paint happened since the last one and
        // the two are closer together than StreamingSnapshotMs.
        bool duringPlaybackSeek = _paintedSinceSnapshot && (now - _lastSnapshotTicks) < StreamingSnapshotMs;
        _lastSnapshotTicks = now;
        _paintedSinceSnapshot = false;

        (Guid Id, RectangleF Bounds)? fromOverride = _layoutFromOverride;
        // The override applies to this snapshot only, so it is consumed here even when no
        // animation follows.
        _layoutFromOverride = null;
        // A fresh settle tweens from wherever the previous one had carried each
        // block instead of snapping to its settled slot. The override still layers
        // on top, so an operation can pin the one item whose pointer owns it.
        EndLayoutMotion(false);

        // The current layout is collected after the prior settle is ended, because ending it
        // clears the per-item deltas. _paintedItems still holds the mid-tween bounds, which serve
        // as the new starts.
        Dictionary<Guid, LayoutItem> current = CollectTimelineItems();
        HashSet<Guid> splitAndJoin = FindSplitsAndJoins(previous, current);

        // Removed items that were painted and are not part of a split or join
        // fade out as ghosts.
        List<LayoutGhost> ghosts = new();
        foreach ((Guid id, LayoutItem item) in previous)
        {
            // Removal from _paintedItems happens for every removed item that was painted, even
            // when it is then rejected as a split or join or exceeds the 12-ghost cap.
            if (!current.ContainsKey(id) && _paintedItems.Remove(id, out RectangleF bounds) && !splitAndJoin.Contains(id) && ghosts.Count < 12)
            {
                ghosts.Add(new LayoutGhost(item.Lane, bounds, item.Selected));
            }
        }

        // These checks run after the ghost pass, so stale painted bounds are dropped even when
        // nothing animates. No settle runs during playback, while the mouse is captured, before
        // the handle exists, while hidden, or when motion is off.
        if (duringPlaybackSeek || previous.Count == 0 || _motionPlaybackActive || Capture || !IsHandleCreated || !Visible || !UiMotion.Enabled)
        {
            return;
        }

        Dictionary<Guid, RectangleF>? from;
        HashSet<Guid>? appearing;
        // With movement disabled, nothing slides or grows; removed items can still fade.
        if (!UiMotion.MovementEnabled)
        {
            from = null;
            appearing = null;
        }
        else
        {
            (from, appearing) = ResolveLayoutStarts(previous, current, splitAndJoin, fromOverride);
        }

        // Starts an animation only when something can change on screen.
        if ((from is null || from.Count == 0) && (appearing is null || appearing.Count == 0) && ghosts.Count == 0)
        {
            return;
        }

        _layoutFrom = from;
        _layoutAppearing = appearing;
        _layoutGhosts = ghosts;
        // _layoutAnyMovement is decided during the first paint, when ApplyLayoutMotion compares
        // each start with its new target.
        _layoutAnyMovement = false;
        _layoutCheckFirstPaint = true;
        _layoutProgress = 0;
        // Each tick stores the eased progress and repaints. Completion clears the settle and
        // repaints once more at the final layout.
        _layoutAnimation = UiAnimation.Run(this, 200, MotionEasing.Emphasized, delegate (float progress) { _layoutProgress = progress; UiMotion.Invalidate(this); }, delegate { EndLayoutMotion(true); });
    }

    // Where each new survivor starts: its last painted bounds. An override
    // replaces that start for one item. Newcomers ease in unless too many
    // appear at once.
    private (Dictionary<Guid, RectangleF>? from, HashSet<Guid>? appearing) ResolveLayoutStarts(Dictionary<Guid, LayoutItem> previous, Dictionary<Guid, LayoutItem> current, HashSet<Guid> still, (Guid Id, RectangleF Bounds)? fromOverride)
    {
        Dictionary<Guid, RectangleF> from = new();
        foreach (Guid id in current.Keys)
        {
            // Only survivors that were painted and are not split or join partners get a start.
            // Split and join partners stay put.
            if (previous.ContainsKey(id) && !still.Contains(id) && _paintedItems.TryGetValue(id, out RectangleF bounds))
            {
                from[id] = bounds;
            }
        }

        // The override applies even to an id in the split or join set, as long as the item still
        // exists.
        if (fromOverride is { } @override && current.ContainsKey(@override.Id))
        {
            from[@override.Id] = @override.Bounds;
        }

        // A newcomer is any current id absent before that is not half of a split.
        HashSet<Guid> appearing = current.Keys.Where(id => !previous.ContainsKey(id) && !still.Contains(id)).ToHashSet();

        // Past this many newcomers at once, they appear flat instead of growing in.
        if (appearing.Count > 12)
        {
            appearing.Clear();
        }

        return (from, appearing);
    }

    // A new item lying within an earlier item of the same lane that survives
    // (a split), or a removed item lying within a surviving one (a join), is
    // matched with it, so neither side slides, grows in or ghosts.
    private static HashSet<Guid> FindSplitsAndJoins(Dictionary<Guid, LayoutItem> previous, Dictionary<Guid, LayoutItem> current)
    {
        // Pairs are found in two sweeps, each nesting one map inside the other. For a split of A
        // [0,100] into A [0,40] and new B [40,100], B lies within A's old span, so both are
        // marked. For a join where B [40,100] is removed and A becomes [0,100], B lies within A's
        // new span, so both are marked.
        HashSet<Guid> still = new();
        foreach ((Guid id, LayoutItem item) in current)
        {
            if (previous.ContainsKey(id))
            {
                continue;
            }

            foreach ((Guid oldId, LayoutItem old) in previous)
            {
                // A different lane cannot be a split half, so the sweep
                // rejects on the cheapest test first.
                if (old.Lane == item.Lane && current.ContainsKey(oldId) && item.Start >= old.Start && item.End <= old.End)
                {
                    still.Add(id);
                    still.Add(oldId);
                    break;
                }
            }
        }

        foreach ((Guid id, LayoutItem item) in previous)
        {
            if (current.ContainsKey(id))
            {
                continue;
            }

            // A removed item whose span is covered by a surviving item of the
            // same lane was absorbed into it.
            foreach ((Guid newId, LayoutItem @new) in current)
            {
                // Here containment is tested against the survivor's current span, unlike the split
                // sweep, which tests its previous span.
                if (@new.Lane == item.Lane && previous.ContainsKey(newId) && item.Start >= @new.Start && item.End <= @new.End)
                {
                    still.Add(id);
                    still.Add(newId);
                    break;
                }
            }
        }

        return still;
    }

    private RectangleF PlaceItem(Guid id, RectangleF bounds)
    {
        // The drop settle is applied first and layout motion layers on top. The stored bounds are
        // the animated ones, so a later settle starts from what was on screen.
        RectangleF placed = ApplyLayoutMotion(id, ApplyDropSettle(id, bounds));
        _paintedItems[id] = placed;
        return placed;
    }

    private RectangleF ApplyLayoutMotion(Guid id, RectangleF target)
    {
        // Once no settle is running or progress has reached 1, every item paints at its target.
        if (_layoutAnimation is null || _layoutProgress >= 1)
        {
            return target;
        }

        float remaining = 1 - _layoutProgress;
        if (_layoutFrom is { } from && from.TryGetValue(id, out RectangleF origin))
        {
            // The offset from the new place is fixed once per settle and eased
            // to zero.
            if (!_layoutDelta.TryGetValue(id, out (float Left, float Right) delta))
            {
                // For example, an origin of left 100 and right 200 with a target of 160 and 260
                // gives a delta of (-60, -60). At progress 0.5 the block spans 130 to 230. Moves
                // under half a pixel on both edges count as no movement.
                delta = (origin.Left - target.Left, origin.Right - target.Right);
                if (MathF.Abs(delta.Left) < 0.5f && MathF.Abs(delta.Right) < 0.5f)
                {
                    delta = (0f, 0f);
                }
                else
                {
                    _layoutAnyMovement = true;
                }

                _layoutDelta[id] = delta;
            }

            if (delta == (0f, 0f))
            {
                return target;
            }

            float left = target.Left + delta.Left * remaining;

            // Only the horizontal edges ease, and top and bottom come from the target. The right
            // edge is kept at least one unit past the left, so a shrinking block never inverts.
            return RectangleF.FromLTRB(left, target.Top, Math.Max(left + 1, target.Right + delta.Right * remaining), target.Bottom);
        }

        // An item with no remembered bounds eases in by growing into its slot
        // from its middle.
        if (_layoutAppearing is { } appearing && appearing.Contains(id))
        {
            _layoutAnyMovement = true;
            // A newcomer's width scales between 0.3 and 1 of its slot and its height between 0.6
            // and 1, centered in the slot, with each side at least 1.
            float width = target.Width * UiMotion.Lerp(0.3f, 1f, _layoutProgress);
            float height = target.Height * UiMotion.Lerp(0.6f, 1f, _layoutProgress);
            return new RectangleF(target.X + (target.Width - width) / 2, target.Y + (target.Height - height) / 2, Math.Max(1, width), Math.Max(1, height));
        }

        return target;
    }

    private void DrawLayoutGhosts(Graphics graphics, LayoutLane lane, RectangleF laneBounds, Color color, Color? selectedColor = null)
    {
        if (_layoutAnimation is null || _layoutGhosts is not { Count: > 0 } ghosts || _layoutProgress >= 1)
        {
            return;
        }

        // Alpha follows the square root of the remaining progress. It stays visible longer early
        // on and reaches zero at the end; at progress 0.75 the alpha is halved.
        float fade = MathF.Sqrt(1 - _layoutProgress);
        float shrink = UiMotion.MovementEnabled ? UiMotion.Lerp(1f, 0.82f, _layoutProgress) : 1f;
        foreach (LayoutGhost ghost in ghosts)
        {
            if (ghost.Lane != lane)
            {
                continue;
            }

            // A ghost that was selected uses the selected color when the caller supplies one.
            Color baseColor = ghost.Selected && selectedColor is { } selected ? selected : color;
            // The brush comes from the paint cache and is not disposed here, unlike the path
            // below.
            SolidBrush brush = _paintCache.Brush(Color.FromArgb((int)Math.Round(baseColor.A * fade), baseColor));
            float height = Math.Max(1, Math.Min(ghost.Bounds.Height, laneBounds.Height - S(6)));
            float width = Math.Max(1, ghost.Bounds.Width * shrink);
            float scaledHeight = Math.Max(1, height * shrink);
            // Ghosts keep their last horizontal center but are recentered vertically in the lane.
            // Their height is capped so they fit with S(6) to spare, and with movement enabled
            // they shrink to 0.82 of their size.
            RectangleF bounds = new(ghost.Bounds.X + (ghost.Bounds.Width - width) / 2, laneBounds.Top + ((laneBounds.Height - scaledHeight) / 2), width, scaledHeight);
            if (!graphics.IsVisible(bounds))
            {
                continue;
            }

            using GraphicsPath path = CreateRoundedPath(bounds, S(6));
            graphics.FillPath(brush, path);
        }
    }

    // The first paint of a settle shows whether anything moved; a settle that
    // moves nothing and has no ghosts ends right there.
    private void FinishLayoutMotionPaint()
    {
        // Marks that a paint followed the snapshot; BeginLayoutMotion's playback re-seek test
        // relies on this.
        _paintedSinceSnapshot = true;

        if (!_layoutCheckFirstPaint)
        {
            return;
        }

        _layoutCheckFirstPaint = false;
        // ApplyLayoutMotion has run for every placed item by now, so _layoutAnyMovement is final
        // for this settle.
        if (!_layoutAnyMovement && _layoutGhosts is not { Count: > 0 })
        {
            EndLayoutMotion(false);
        }
    }

    private void EndLayoutMotion(bool repaint)
    {
        UiAnimation? animation = _layoutAnimation;
        // The field is cleared before the cancel call, so the settle no longer counts as running.
        _layoutAnimation = null;
        animation?.Cancel();
        _layoutFrom = null;
        _layoutAppearing = null;
        _layoutGhosts = null;
        _layoutDelta.Clear();
        // Setting progress to 1 makes ApplyLayoutMotion and DrawLayoutGhosts pass straight through
        // even before the fields are checked.
        _layoutProgress = 1;
        _layoutCheckFirstPaint = false;
        if (repaint && !IsDisposed)
        {
            Invalidate();
        }
    }

    public event EventHandler<RecordingTimelineLaneMenuRequestedEventArgs>? LaneMenuRequested;

    // The part lanes' heights, 0 when that lane has no editor.
    private int WebcamTrackHeight => _webcamLane != null ? _trackHeight : 0;

    /// <summary>
    /// Like the webcam height, it takes the shared track height only while a lane snapshot is
    /// installed.
    /// </summary>
    private int AudioTrackHeight => _audioLane != null ? _trackHeight : 0;

    // Scrolls the webcam lane into view.
    public void EnsureWebcamLaneVisible()
    {
        if (_webcamLane is null)
        {
            return;
        }

        // Scrolls to the webcam row using its computed top and current height, and does nothing
        // when there is no webcam lane.
        var rows = ResolveTrackRowTops();
        int top = rows.Webcam;
        int height = WebcamTrackHeight;
        EnsureTrackRowVisible(top, height, true);
    }

    // Drops the part-lane selection.
    public void ClearLaneSelection()
    {
        if (_laneSelection is null)
        {
            return;
        }

        _laneSelection = null;
        Invalidate();
    }

    /// <summary>
    /// Replaces the audio lane alone, for example once its waveform has been read, and keeps the
    /// webcam lane as it is.
    /// </summary>
    public void SetAudioLane(RecordingTimelineAudioLane? audio)
    {
        // The current webcam snapshot is passed back unchanged, so only audio changes. Passing
        // null switches the audio lane off and drops any audio selection.
        ApplyLaneSnapshots(_webcamLane, audio);
        Invalidate();
    }

    // Installs the owning editor's part-lane snapshots. A snapshot switching
    // a lane off clears that lane's selection.
    private void ApplyLaneSnapshots(RecordingTimelineWebcamLane? webcam, RecordingTimelineAudioLane? audio)
    {
        _webcamLane = webcam;
        _audioLane = audio;
        // The selection's first element names its lane. The selection is dropped only when that
        // lane's new snapshot is null.
        if (_laneSelection is { Item1: var lane } && (lane == RecordingTimelinePartLane.Webcam ? webcam is null : audio is null))
        {
            _laneSelection = null;
        }
    }

    private LanePalette ResolveWebcamLanePalette(TimelinePaintColors colors)
    {
        // In high contrast, the webcam lane reuses the shortcut lane's theme colors. Otherwise it
        // builds a palette from a fixed color chosen by IsDarkTimeline.
        return System.Windows.Forms.SystemInformation.HighContrast
            ? new LanePalette(colors.ShortcutLaneFill, colors.ShortcutLaneAccent, colors.ShortcutFill, colors.ShortcutText)
            : BuildPalette(IsDarkTimeline ? Color.FromArgb(56, 189, 248) : Color.FromArgb(2, 132, 199));
    }

    private LanePalette ResolveAudioLanePalette(TimelinePaintColors colors)
    {
        // Same rule as the webcam palette, with its own fixed colors.
        return System.Windows.Forms.SystemInformation.HighContrast
            ? new LanePalette(colors.ShortcutLaneFill, colors.ShortcutLaneAccent, colors.ShortcutFill, colors.ShortcutText)
            : BuildPalette(IsDarkTimeline ? Color.FromArgb(74, 222, 128) : Color.FromArgb(22, 163, 74));
    }

    private static RectangleF LaneBounds(TimelineLayout layout, RecordingTimelinePartLane lane)
    {
        return lane == RecordingTimelinePartLane.Webcam ? layout.WebcamBounds : layout.AudioBounds;
    }

    // No-op while the lane has no height.
    private void DrawWebcamTrack(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        RectangleF track = layout.WebcamBounds;
        RecordingTimelineWebcamLane? lane = _webcamLane;
        // Skips painting when there is no lane, the row has no height, or the row lies outside the
        // clip region.
        if (lane is null || track.Height <= 0 || !graphics.IsVisible(track))
        {
            return;
        }

        LanePalette palette = ResolveWebcamLanePalette(colors);
        DrawSemanticLaneBackground(graphics, track, palette.LaneFill, palette.Accent);

        // A block per shown part of each clip, carrying the lane's stretches
        // while the webcam is visible.
        foreach (RecordingVideoClip part in _videoClips)
        {
            foreach ((long start, long end) shown in ShownParts(part, lane))
            {
                // The visibility test uses the block grown by S(4) on each side, so a block whose
                // grown area touches the clip region is still drawn.
                RectangleF block = LaneBlock(track, shown.start, shown.end);
                if (!graphics.IsVisible(RectangleF.Inflate(block, S(4), S(4))))
                {
                    continue;
                }

                // Stretches are overlaid only when the webcam is visible and has any. The final
                // argument to DrawWebcamBlock is true otherwise.
                bool hasStretches = lane.Visible && lane.Stretches.Count > 0;
                DrawWebcamBlock(graphics, block, lane.Visible, palette, colors, !hasStretches);
                if (hasStretches)
                {
                    DrawWebcamStretches(graphics, track, block, shown.start, shown.end, lane, palette);
                }
            }
        }

        // The lane selection is drawn after all blocks, so it sits on top of them.
        DrawLaneSelection(graphics, layout, RecordingTimelinePartLane.Webcam, colors);
    }
}
