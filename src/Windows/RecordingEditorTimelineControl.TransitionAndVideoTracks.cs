/*
 * Paints the timeline's ruler labels, transition lane, video lane and intro lane, and works out
 * where each transition sits in project time and in source time. Timestamps are 100-nanosecond
 * ticks. Project-time positions go through TimestampToPosition, and source-time positions in the
 * video lane go through SourceTimestampToPosition or SourceEndTimestampToPosition. Every
 * transition is first resolved to a boundary through _timelineIndex. A primary video entrance is
 * then drawn in the transition lane over the span from intro to pre-roll, and any other kind is
 * drawn as a band on the clip it attaches to. The drawing reads shared state: _transitions,
 * _videoClips, the selected ids, the drop-preview fields and the settle fields.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : System.Windows.Forms.Control, IThemedControl
{
    /// <summary>
    /// Returns the right edge of the label it drew, or previousLabelRight unchanged when it skipped
    /// the label. Callers feed that value into the next call, so ticks must be drawn left to right
    /// for overlap suppression to work.
    /// </summary>
    private float DrawRulerTick(System.Drawing.Graphics graphics, System.Drawing.RectangleF bounds,
        TimelinePaintColors colors, System.Drawing.Pen tickPen, long timestamp, long step, bool isEnd,
        float previousLabelRight)
    {
        float x = TimestampToPosition(timestamp, bounds);
        // The tick mark is always drawn, even when its label is skipped further down.
        graphics.DrawLine(tickPen, x, bounds.Bottom - S(6f), x, bounds.Bottom);
        string label = FormatRulerTime(timestamp, step);
        float labelWidth = AppTypography.MeasureSingleLine(graphics, label, Font).Width + S(4f);
        // The end label is right-aligned to the lane, a label at zero is left-aligned, and every
        // other label is centred on its tick.
        float labelLeft = isEnd ? bounds.Right - labelWidth : timestamp == 0 ? bounds.Left : x - labelWidth / 2f;
        // Keeps the label inside the lane. The Math.Max stops the upper bound from falling below
        // the lower bound when the label is wider than the lane, and in that case the label is
        // pinned to the left edge.
        labelLeft = Math.Clamp(labelLeft, bounds.Left, Math.Max(bounds.Left, bounds.Right - labelWidth));
        // Drops a label that would start within a minimum gap of the previous label's right edge,
        // so crowded labels never overlap.
        if (labelLeft < previousLabelRight + S(8f))
        {
            return previousLabelRight;
        }
        AppTypography.DrawText(graphics, label, Font, Rectangle.Round(new System.Drawing.RectangleF(
            labelLeft,
            bounds.Top + S(1f),
            labelWidth,
            bounds.Height - S(7f))), colors.MutedText, System.Drawing.StringAlignment.Center,
            System.Drawing.StringAlignment.Center, false, true);
        return labelLeft + labelWidth;
    }
    /// <summary>
    /// Picks a tick spacing of roughly one tick per 88 pixels. Example: a 60 s duration over 440 px
    /// gives floor(440/88) = 5 ticks, so the minimum step is 12 s, and the first RulerStepSeconds
    /// entry of at least 12 s is used.
    /// </summary>
    private static long ResolveRulerStep(long duration100Nanoseconds, float width)
    {
        // The 0.001 s floor keeps a zero or negative duration from producing a zero step.
        double durationSeconds = Math.Max(0.001d, duration100Nanoseconds / 10_000_000d);
        // A lane narrower than 88 px still gets one target tick, which avoids dividing by zero.
        double targetTickCount = Math.Max(1d, Math.Floor(width / 88d));
        double minimumStepSeconds = durationSeconds / targetTickCount;
        // FirstOrDefault returns 0 for a double when no entry is large enough, and the check below
        // relies on that.
        double stepSeconds = RulerStepSeconds.FirstOrDefault(value => value >= minimumStepSeconds);
        if (stepSeconds <= 0)
        {
            // When the step is longer than every listed entry, it rounds up to whole 10-minute
            // multiples. Example: a 1000 s minimum becomes ceil(1000/600)*600 = 1200 s.
            stepSeconds = Math.Ceiling(minimumStepSeconds / 600d) * 600d;
        }
        // Converts seconds back to ticks. The result is never below 1, so loops stepping by it
        // always advance.
        return Math.Max(1L, (long)Math.Round(stepSeconds * 10_000_000d));
    }
    /// <summary>
    /// Chooses the label precision from the step size. From one hour on, the format is always
    /// h:mm:ss. Below that: a step that is not a whole tenth of a second shows hundredths (a 0.25 s
    /// step at 75.25 s gives "1:15.25"); a step of whole tenths under one second shows tenths (a
    /// 0.5 s step gives "1:15.2"); anything else shows m:ss.
    /// </summary>
    private static string FormatRulerTime(long timestamp100Nanoseconds, long step100Nanoseconds)
    {
        // Negative timestamps are clamped to zero, so no label ever shows a minus sign.
        var time = TimeSpan.FromTicks(Math.Max(0L, timestamp100Nanoseconds));
        if (time.TotalHours >= 1d)
        {
            return $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}";
        }
        if (step100Nanoseconds % 1_000_000L != 0)
        {
            return $"{(int)time.TotalMinutes}:{time.Seconds:00}.{time.Milliseconds / 10:00}";
        }
        if (step100Nanoseconds < 10_000_000L)
        {
            return $"{(int)time.TotalMinutes}:{time.Seconds:00}.{time.Milliseconds / 100}";
        }
        return $"{(int)time.TotalMinutes}:{time.Seconds:00}";
    }
    /// <summary>
    /// Draws only the primary-video-entrance transitions in this lane. Clip entrances and exits are
    /// drawn as bands inside the video lane instead.
    /// </summary>
    private void DrawTransitionTrack(
        System.Drawing.Graphics graphics,
        TimelineLayout layout,
        TimelinePaintColors colors)
    {
        // Skips all work when the lane is outside the clip region being repainted.
        if (!graphics.IsVisible(layout.TransitionBounds))
        {
            return;
        }
        // Transitions whose project range cannot be resolved, or is empty, are left out.
        foreach (RecordingTransitionEdit transition in _transitions
            .Where(item => item.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance &&
                TryResolveTransitionProjectRange(item, out _, out _))
            .OrderBy(item => item.Id == SelectedTransitionId ? 1 : 0))
        {
            System.Drawing.RectangleF bounds = ResolveTransitionBounds(transition, layout.TransitionBounds);
            bool selected = transition.Id == SelectedTransitionId;
            using var path = CreateRoundedPath(bounds, S(5f));
            using var brush = new System.Drawing.SolidBrush(
                selected ? colors.SelectedZoomFill : colors.ZoomFill);
            using var pen = new System.Drawing.Pen(selected ? colors.Accent : colors.ZoomLaneAccent, selected ? 1.8f : 1f);
            graphics.FillPath(brush, path);
            graphics.DrawPath(pen, path);
            if (selected &&
                TryResolveTransitionProjectRange(transition, out long transitionStart, out long transitionEnd) &&
                TryResolveTransitionBoundary(transition, out RecordingResolvedTransitionBoundary boundary))
            {
                // The handle goes on the edge away from the boundary, which is the edge whose
                // position changes with duration: the start when the transition ends at the
                // boundary, otherwise the end.
                long pointerTimestamp = boundary.TransitionEndsAtBoundary
                    ? transitionStart
                    : transitionEnd;
                float boundaryX = TimestampToPosition(pointerTimestamp, layout.TransitionBounds);
                DrawTransitionDurationHandle(graphics, boundaryX, bounds,
                    boundary.TransitionEndsAtBoundary, colors);
            }
            // The label needs at least 44 px of block width, so narrow blocks show no text.
            if (bounds.Width >= 44f)
            {
                AppTypography.DrawText(
                    graphics,
                    FormatTransitionLabel(transition),
                    Font,
                    Rectangle.Round(System.Drawing.RectangleF.Inflate(bounds, -S(6f), 0f)),
                    selected ? colors.SelectedText : colors.Text,
                    System.Drawing.StringAlignment.Near,
                    System.Drawing.StringAlignment.Center, false, true);
            }
        }
    }

    /// <summary>
    /// Converts a transition into a project-time span. Returns false when the boundary does not
    /// resolve. For a primary entrance it also returns false when the span is empty; every other
    /// kind returns true once its boundary resolves.
    /// </summary>
    private bool TryResolveTransitionProjectRange(
        RecordingTransitionEdit transition,
        out long start100Nanoseconds,
        out long end100Nanoseconds)
    {
        if (!TryResolveTransitionBoundary(transition, out RecordingResolvedTransitionBoundary boundary))
        {
            start100Nanoseconds = 0L;
            end100Nanoseconds = 0L;
            return false;
        }
        // A primary entrance ignores its own duration and spans from the intro end to the pre-roll
        // end. Example: a 2 s intro and 3 s pre-roll give 2 s to 3 s. A pre-roll no longer than
        // the intro clamps end up to start and fails the check below.
        if (boundary.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
        {
            start100Nanoseconds = Math.Clamp(
                _projectTimeline.IntroDuration,
                0L,
                Math.Max(0L, _duration100Nanoseconds));
            end100Nanoseconds = Math.Clamp(
                _projectTimeline.PreRollDuration,
                start100Nanoseconds,
                Math.Max(0L, _duration100Nanoseconds));
            return end100Nanoseconds > start100Nanoseconds;
        }
        // Maps the boundary's source timestamp into project time and keeps it within the project.
        long pointerTimestamp = Math.Clamp(
            SourceToProjectTimestamp(boundary.SourceTimestamp100Nanoseconds),
            0L,
            Math.Max(0L, _duration100Nanoseconds));
        // Duration is clamped to at least one tick and to the boundary's maximum. Example: a 2 s
        // request against a 1.5 s maximum yields 1.5 s, and a 0 request yields 1 tick.
        long actualDuration = Math.Min(
            Math.Max(1L, transition.Duration100Nanoseconds),
            Math.Max(1L, boundary.MaximumDuration100Nanoseconds));
        if (boundary.TransitionEndsAtBoundary)
        {
            end100Nanoseconds = pointerTimestamp;
            // A transition that ends at the boundary extends backwards from it and is cut off at
            // project start.
            start100Nanoseconds = Math.Max(0L, end100Nanoseconds - actualDuration);
        }
        else
        {
            start100Nanoseconds = pointerTimestamp;
            // A transition that starts at the boundary extends forward and is capped at the
            // project duration. The saturating add prevents overflow when the duration is huge.
            end100Nanoseconds = Math.Min(
                Math.Max(0L, _duration100Nanoseconds),
                SaturatingAddTimestamp(start100Nanoseconds, actualDuration));
        }
        return true;
    }

    private bool TryResolveTransitionBoundary(
        RecordingTransitionEdit transition,
        out RecordingResolvedTransitionBoundary boundary) =>
        _timelineIndex.TryResolveBoundary(transition, out boundary);

    /// <summary>
    /// Two boundaries match when their kind and target clip agree; timestamps are not compared. The
    /// drop-target highlight uses this to find the hovered boundary in the index list.
    /// </summary>
    private static bool HasSameResolvedTransitionBoundary(
        RecordingResolvedTransitionBoundary left,
        RecordingResolvedTransitionBoundary right) =>
        left.BoundaryKind == right.BoundaryKind &&
        left.TargetClipId == right.TargetClipId;

    /// <summary>
    /// Does the same as the project-range resolution, but in source time and bounded by
    /// CurrentSourceRange. It also hands back the resolved boundary so callers can read its kind
    /// and direction without resolving again.
    /// </summary>
    private bool TryResolveTransitionVideoRange(
        RecordingTransitionEdit transition,
        out long start100Nanoseconds,
        out long end100Nanoseconds,
        out RecordingResolvedTransitionBoundary boundary)
    {
        if (!TryResolveTransitionBoundary(transition, out boundary))
        {
            start100Nanoseconds = 0L;
            end100Nanoseconds = 0L;
            return false;
        }
        RecordingTrimRange sourceRange = CurrentSourceRange;
        long pointer = Math.Clamp(
            boundary.SourceTimestamp100Nanoseconds,
            sourceRange.Start100Nanoseconds,
            sourceRange.End100NanosecondsExclusive);
        long duration = Math.Min(
            Math.Max(1L, transition.Duration100Nanoseconds),
            Math.Max(1L, boundary.MaximumDuration100Nanoseconds));
        if (boundary.TransitionEndsAtBoundary)
        {
            end100Nanoseconds = pointer;
            start100Nanoseconds = Math.Max(sourceRange.Start100Nanoseconds, pointer - duration);
        }
        else
        {
            start100Nanoseconds = pointer;
            end100Nanoseconds = Math.Min(
                sourceRange.End100NanosecondsExclusive,
                SaturatingAddTimestamp(pointer, duration));
        }
        // Unlike the project version, this fails whenever clamping to the source range leaves an
        // empty span, whatever the boundary kind.
        return end100Nanoseconds > start100Nanoseconds;
    }

    private long ResolveTransitionProjectStart(RecordingTransitionEdit transition) =>
        TryResolveTransitionProjectRange(transition, out long start, out _) ? start : long.MaxValue;
    private System.Drawing.RectangleF ResolveTransitionBounds(
        RecordingTransitionEdit transition, System.Drawing.RectangleF laneBounds)
    {
        // An unresolved transition gets an empty rectangle rather than an exception.
        if (!TryResolveTransitionProjectRange(transition, out long start, out long end))
        {
            return System.Drawing.RectangleF.Empty;
        }
        float left = TimestampToPosition(start, laneBounds);
        float right = TimestampToPosition(end, laneBounds);
        // Inset vertically inside the lane. Width and height are at least 1 px, so a zero-length
        // span still draws a visible sliver.
        return new System.Drawing.RectangleF(
            left,
            laneBounds.Top + S(3f),
            Math.Max(1f, right - left),
            Math.Max(1f, laneBounds.Height - S(6f)));
    }

    private System.Drawing.RectangleF ResolveTransitionVideoBandBounds(
        RecordingTransitionEdit transition, System.Drawing.RectangleF laneBounds)
    {
        // Primary entrances are excluded here because DrawTransitionTrack draws them in their own
        // lane.
        if (!TryResolveTransitionVideoRange(transition, out long start, out long end, out RecordingResolvedTransitionBoundary boundary) ||
            boundary.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
        {
            return System.Drawing.RectangleF.Empty;
        }
        float left = SourceTimestampToPosition(start, laneBounds);
        // The end uses the end-timestamp mapping, the same one used for clip right edges, so bands
        // line up with clip boundaries.
        float right = SourceEndTimestampToPosition(end, laneBounds);
        return new System.Drawing.RectangleF(
            left,
            laneBounds.Top + S(5f),
            Math.Max(1f, right - left),
            Math.Max(1f, laneBounds.Height - S(10f)));
    }

    /// <summary>
    /// Draws a vertical bar with a 5 px stub pointing right when inwardRight is set and left
    /// otherwise. Callers pass TransitionEndsAtBoundary, so the stub always points into the band
    /// from the edge where the handle sits.
    /// </summary>
    private void DrawTransitionDurationHandle(
        System.Drawing.Graphics graphics, float x, System.Drawing.RectangleF bounds, bool inwardRight,
        TimelinePaintColors colors)
    {
        using var stroke = new System.Drawing.Pen(colors.SelectedText, 2.2f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };
        float top = bounds.Top + S(4f);
        float bottom = bounds.Bottom - S(4f);
        graphics.DrawLine(stroke, x, top, x, bottom);
        float midY = (top + bottom) / 2f;
        float inner = x + (inwardRight ? 5f : -5f);
        graphics.DrawLine(stroke, x, midY, inner, midY);
    }

    /// <summary>
    /// Negative inputs count as zero, and a sum past long.MaxValue saturates. Example:
    /// (long.MaxValue - 5) + 10 returns long.MaxValue.
    /// </summary>
    private static long SaturatingAddTimestamp(long left, long right)
    {
        long safeLeft = Math.Max(0L, left);
        long safeRight = Math.Max(0L, right);
        if (safeLeft <= long.MaxValue - safeRight)
        {
            return safeLeft + safeRight;
        }
        return long.MaxValue;
    }

    private static string FormatTransitionLabel(RecordingTransitionEdit transition)
    {
        // A recipe's name is used only if the recipe's kind still matches the transition's kind.
        // Otherwise a generic label is built from the kind and, for wipes and pushes, the
        // direction.
        RecordingTransitionRecipe recipe = RecordingTransitionRecipes.FindById(transition.RecipeId);
        if (recipe != null && recipe.Kind == transition.Kind)
        {
            return recipe.Name;
        }
        return transition.Kind switch
        {
            RecordingTransitionKind.FeatheredWipe =>
                "Feathered wipe · " + FormatWipeDirection(transition.Direction),
            RecordingTransitionKind.Push =>
                "Push · " + FormatWipeDirection(transition.Direction),
            RecordingTransitionKind.Crossfade => "Crossfade",
            _ => transition.Kind.ToString()
        };
    }
    private static string FormatIntroPresetLabel(string styleId)
        => IntroStyleLibrary.Resolve(styleId).Name;

    private static string FormatTransitionBoundaryLabel(RecordingTransitionEdit transition) =>
        transition.BoundaryKind switch
        {
            RecordingTransitionBoundaryKind.PrimaryVideoEntrance => "primary video entrance",
            RecordingTransitionBoundaryKind.VideoClipEntrance => "video clip entrance",
            RecordingTransitionBoundaryKind.VideoClipExit => "video clip exit",
            _ => transition.BoundaryKind.ToString()
        };
    private static string FormatWipeDirection(RecordingWipeDirection direction)
    {
        return direction switch
        {
            RecordingWipeDirection.LeftToRight => "L→R",
            RecordingWipeDirection.RightToLeft => "R→L",
            RecordingWipeDirection.TopToBottom => "T→B",
            RecordingWipeDirection.BottomToTop => "B→T",
            _ => direction.ToString()
        };
    }
    /// <summary>
    /// Layers the lane in this order, with later layers on top: background, layout ghosts, gaps,
    /// title card, clips with their transition bands, drop targets, then the clip-reorder overlay.
    /// </summary>
    private void DrawVideoTrack(
        System.Drawing.Graphics graphics,
        TimelineLayout layout,
        TimelinePaintColors colors)
    {
        if (!graphics.IsVisible(layout.VideoBounds))
        {
            return;
        }
        // Unlike the transition lane, this background path and its brush and pen are created and
        // disposed on every paint.
        using var path = CreateRoundedPath(layout.VideoBounds, S(7f));
        using (var brush = new System.Drawing.SolidBrush(colors.VideoFill))
        {
            graphics.FillPath(brush, path);
        }
        using (var pen = new System.Drawing.Pen(colors.Border))
        {
            graphics.DrawPath(pen, path);
        }
        DrawLayoutGhosts(graphics, LayoutLane.Video, layout.VideoBounds,
            colors.VideoClipFill, null);

        DrawVideoGaps(graphics, layout.VideoBounds, colors);
        DrawVideoTitleCard(graphics, layout, colors);

        foreach (RecordingVideoClip clip in _videoClips)
        {
            float rawLeft = SourceTimestampToPosition(
                clip.Start100Nanoseconds, layout.VideoBounds);
            float rawRight = SourceEndTimestampToPosition(
                clip.End100NanosecondsExclusive, layout.VideoBounds);
            System.Drawing.RectangleF rawBounds = new(
                rawLeft,
                layout.VideoBounds.Top + S(3f),
                Math.Max(1f, rawRight - rawLeft),
                Math.Max(1f, layout.VideoBounds.Height - S(6f)));
            // PlaceItem can move the clip away from its timestamp position. Culling, fill, handles
            // and label all use the placed rectangle.
            System.Drawing.RectangleF drawBounds = PlaceItem(clip.Id, rawBounds);
            // The visibility test is inflated so that range handles and borders reaching past the
            // clip still repaint.
            if (!graphics.IsVisible(System.Drawing.RectangleF.Inflate(drawBounds, S(8f), S(8f))))
            {
                continue;
            }
            bool selected = clip.Id == SelectedVideoClipId;
            using System.Drawing.Drawing2D.GraphicsPath clipPath = CreateRoundedPath(drawBounds, S(6f));
            // These brushes and pens come from _paintCache and are not disposed here, unlike the
            // per-call objects used elsewhere in this file.
            System.Drawing.SolidBrush fill = _paintCache.Brush(colors.VideoClipFill);
            graphics.FillPath(fill, clipPath);
            System.Drawing.Pen border = _paintCache.Pen(
                selected ? colors.Accent : colors.VideoLaneAccent, selected ? 2f : 1.5f);
            graphics.DrawPath(border, clipPath);
            if (selected)
            {
                DrawRangeHandles(graphics, drawBounds, colors, 0f);
            }
            // Bands are drawn after the clip border and handles but before the icon and label, so
            // text stays readable over them.
            DrawVideoTransitionBandsForClip(graphics, layout, clip, colors);
            // The icon follows the clip height minus padding, kept between two scaled limits.
            float iconSize = Math.Min(S(16f), Math.Max(S(10f), drawBounds.Height - S(16f)));
            if (drawBounds.Width >= 30f)
            {
                GaldaVioIcons.Draw(graphics, GaldaVioIcon.Play, new System.Drawing.RectangleF(
                    drawBounds.Left + 7f,
                    drawBounds.Top + (drawBounds.Height - iconSize) / 2f,
                    iconSize,
                    iconSize), colors.VideoClipText);
            }
            if (drawBounds.Width >= 72f)
            {
                // A zero-length or inverted clip still reports a duration of at least one tick.
                // The "1×" suffix is fixed text.
                long duration = Math.Max(1L, clip.End100NanosecondsExclusive - clip.Start100Nanoseconds);
                string label = "Clip · " + FormatClipDuration(duration) + " · 1×";
                AppTypography.DrawText(
                    graphics,
                    label,
                    Font,
                    Rectangle.Round(new System.Drawing.RectangleF(
                        drawBounds.Left + 29f, drawBounds.Top, Math.Max(1f, drawBounds.Width - S(36f)), drawBounds.Height)),
                    colors.VideoClipText,
                    System.Drawing.StringAlignment.Near,
                    System.Drawing.StringAlignment.Center, false, true);
            }
        }
        // Boundary markers appear only while a transition drag is being previewed.
        if (_transitionDropPreviewActive)
        {
            DrawTransitionBoundaryTargets(graphics, layout, colors);
        }
        DrawClipReorder(graphics, layout, colors);
    }

    private void DrawVideoGaps(System.Drawing.Graphics graphics, System.Drawing.RectangleF laneBounds,
        TimelinePaintColors colors)
    {
        // Shades each stretch of source time that no clip covers, with a translucent fill and a
        // dotted outline.
        foreach (TimelineGap gap in EnumerateVideoGaps())
        {
            float left = SourceTimestampToPosition(gap.Start100Nanoseconds, laneBounds);
            float right = SourceEndTimestampToPosition(gap.End100Nanoseconds, laneBounds);
            System.Drawing.RectangleF bounds = new(
                left,
                laneBounds.Top + S(4f),
                Math.Max(1f, right - left),
                Math.Max(1f, laneBounds.Height - S(8f)));
            using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(30, colors.MutedText)))
            {
                graphics.FillRectangle(brush, bounds);
            }
            using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(130, colors.MutedText))
            {
                DashStyle = System.Drawing.Drawing2D.DashStyle.Dot
            };
            graphics.DrawRectangle(pen, Rectangle.Round(bounds));
            // The "Gap" text needs at least 40 px.
            if (bounds.Width >= 40f)
            {
                AppTypography.DrawText(graphics, "Gap", Font, Rectangle.Round(System.Drawing.RectangleF.Inflate(bounds, -S(6f), 0f)),
                    colors.MutedText, System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false, true);
            }
        }
    }
    /// <summary>
    /// Yields nothing when the source range is empty or when the project timeline has Segments.
    /// Otherwise it walks clips with a cursor, which assumes SortedClips is ordered by start.
    /// Example: range 0–10 s with clips 2–4, 3–6 and 8–12 gives gaps 0–2 and 6–8. The last clip is
    /// clamped to end at 10, which moves the cursor to the range end and stops the walk with no
    /// trailing gap.
    /// </summary>
    private IEnumerable<TimelineGap> EnumerateVideoGaps()
    {
        RecordingTrimRange sourceRange = CurrentSourceRange;
        if (sourceRange.Duration100Nanoseconds <= 0)
        {
            yield break;
        }
        if (_projectTimeline.Segments != null)
        {
            yield break;
        }
        long cursor = sourceRange.Start100Nanoseconds;
        foreach (RecordingVideoClip clip in _timelineIndex.SortedClips)
        {
            // Clips lying fully outside the source range are skipped.
            if (clip.End100NanosecondsExclusive <= sourceRange.Start100Nanoseconds ||
                clip.Start100Nanoseconds >= sourceRange.End100NanosecondsExclusive)
            {
                continue;
            }
            long start = Math.Clamp(clip.Start100Nanoseconds,
                sourceRange.Start100Nanoseconds, sourceRange.End100NanosecondsExclusive);
            long end = Math.Clamp(clip.End100NanosecondsExclusive,
                start, sourceRange.End100NanosecondsExclusive);
            if (start > cursor)
            {
                yield return new TimelineGap(cursor, start);
            }
            // Math.Max keeps the cursor from moving backwards when a clip lies inside an earlier,
            // longer one.
            cursor = Math.Max(cursor, end);
            if (cursor >= sourceRange.End100NanosecondsExclusive)
            {
                yield break;
            }
        }
        if (cursor < sourceRange.End100NanosecondsExclusive)
        {
            yield return new TimelineGap(cursor, sourceRange.End100NanosecondsExclusive);
        }
    }
    /// <summary>
    /// While this item is the one recorded in _settleItemId and _settleOffset is nonzero, returns a
    /// shifted and scaled copy of the lane. Timestamps mapped into that copy then land inside the
    /// settled clip rectangle. Example: lane 0–1000, raw clip 200–400, settled clip 250–450 (scale
    /// 1) gives a lane of 50–1050, so the clip start maps to 250.
    /// </summary>
    private System.Drawing.RectangleF ApplyDecorationSettle(Guid id, System.Drawing.RectangleF lane, long start, long end)
    {
        if (_settleItemId != id || _settleOffset == 0f) return lane;
        var a = SourceTimestampToPosition(start, lane);
        var b = SourceTimestampToPosition(end, lane);
        var raw = new System.Drawing.RectangleF(a, lane.Top, Math.Max(1f, b - a), lane.Height);
        var placed = ApplyDropSettle(id, raw);
        // raw.Width is never zero because of the 1 px floor above, so this division is always
        // defined.
        var scale = placed.Width / raw.Width;
        return new System.Drawing.RectangleF(placed.Left + (lane.Left - raw.Left) * scale,
            lane.Top, lane.Width * scale, lane.Height);
    }

    private void DrawVideoTransitionBandsForClip(
        System.Drawing.Graphics graphics,
        TimelineLayout layout,
        RecordingVideoClip clip,
        TimelinePaintColors colors)
    {
        // Bands are positioned against the adjusted lane, so they move with their clip instead of
        // staying at the clip's timestamp position.
        var videoLane = ApplyDecorationSettle(clip.Id, layout.VideoBounds,
            clip.Start100Nanoseconds, clip.End100NanosecondsExclusive);
        foreach (RecordingTransitionEdit transition in _transitions)
        {
            if (!TryResolveTransitionBoundary(transition, out RecordingResolvedTransitionBoundary boundary) ||
                boundary.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
            {
                continue;
            }
            // A band belongs to the outgoing clip when the transition ends at the boundary, and to
            // the incoming clip otherwise. Each transition is therefore drawn on one clip only.
            Guid? associatedClipId = boundary.TransitionEndsAtBoundary
                ? boundary.OutgoingClipId
                : boundary.IncomingClipId;
            if (associatedClipId != clip.Id)
            {
                continue;
            }
            System.Drawing.RectangleF band =
                ResolveTransitionVideoBandBounds(transition, videoLane);
            if (band.IsEmpty)
            {
                continue;
            }
            bool selected = transition.Id == SelectedTransitionId;
            // The selected band uses a more opaque accent fill, alpha 112 against 72.
            var fill = System.Drawing.Color.FromArgb(selected ? 112 : 72,
                selected ? colors.Accent : colors.ZoomLaneAccent);
            using (var path = CreateRoundedPath(band, S(4f)))
            using (var brush = new System.Drawing.SolidBrush(fill))
            using (var pen = new System.Drawing.Pen(
                selected ? colors.Accent : System.Drawing.Color.FromArgb(180, colors.ZoomLaneAccent), selected ? 2f : 1.2f))
            {
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
            }
            if (selected &&
                TryResolveTransitionVideoRange(transition,
                    out long transitionStart,
                    out long transitionEnd,
                    out RecordingResolvedTransitionBoundary bandBoundary))
            {
                // Uses the range and boundary from the video-range resolution, in source time.
                // This keeps the handle on the edge that moves with duration, as in the transition
                // lane.
                long pointerTimestamp = bandBoundary.TransitionEndsAtBoundary
                    ? transitionStart
                    : transitionEnd;
                float boundaryX = SourceTimestampToPosition(pointerTimestamp, videoLane);
                DrawTransitionDurationHandle(graphics, boundaryX, band,
                    boundary.TransitionEndsAtBoundary, colors);
            }
            System.Drawing.RectangleF labelBounds = ResolveTransitionBandLabelBounds(graphics, clip, transition,
                boundary, band, videoLane);
            // The label area comes from ResolveTransitionBandLabelBounds, and text is drawn only
            // when that area is at least 54 px wide.
            if (labelBounds.Width >= 54f)
            {
                AppTypography.DrawText(graphics, FormatTransitionLabel(transition), Font,
                    Rectangle.Round(System.Drawing.RectangleF.Inflate(labelBounds, -S(6f), 0f)),
                    selected ? colors.SelectedText : colors.VideoClipText,
                    System.Drawing.StringAlignment.Near,
                    System.Drawing.StringAlignment.Center, false, true);
            }
        }
    }

    /// <summary>
    /// Marks every clip boundary that can accept a dropped transition. The boundary matching
    /// _transitionDropTarget is drawn wider and almost opaque; the others are thin and translucent.
    /// </summary>
    private void DrawTransitionBoundaryTargets(
        System.Drawing.Graphics graphics,
        TimelineLayout layout,
        TimelinePaintColors colors)
    {
        foreach (RecordingResolvedTransitionBoundary boundary in _timelineIndex.Boundaries)
        {
            if (boundary.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
            {
                continue;
            }
            // Boundary markers use source time, matching the clip positions in the same lane.
            float boundaryX = SourceTimestampToPosition(
                boundary.SourceTimestamp100Nanoseconds, layout.VideoBounds);
            bool active = _transitionDropTarget.HasValue &&
                HasSameResolvedTransitionBoundary(_transitionDropTarget.Value, boundary);
            float width = active ? S(6f) : S(3f);
            var target = new System.Drawing.RectangleF(
                boundaryX - width / 2f,
                layout.VideoBounds.Top + S(2f),
                width,
                Math.Max(1f, layout.VideoBounds.Height - S(4f)));
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(
                active ? 235 : 120, active ? colors.Accent : colors.VideoLaneAccent));
            graphics.FillRectangle(brush, target);
        }
    }

    /// <summary>
    /// Draws nothing when the intro lane has no height, there is no intro scene, there is no title
    /// card, or the lane is outside the repaint region.
    /// </summary>
    private void DrawIntroTrack(
        System.Drawing.Graphics graphics,
        TimelineLayout layout,
        TimelinePaintColors colors)
    {
        var shortcutLane = layout.IntroBounds;
        if (shortcutLane.Height <= 0 || _introScene == null || !HasTitleCard || !graphics.IsVisible(layout.IntroBounds))
        {
            return;
        }
        DrawSemanticLaneBackground(graphics, layout.IntroBounds, colors.ShortcutLaneFill, colors.ShortcutLaneAccent);
        System.Drawing.RectangleF bounds = ResolveIntroBounds(layout);
        bool selected = SelectedIntroId == _introScene.Id;
        using var path = CreateRoundedPath(bounds, S(5f));
        using var brush = new System.Drawing.SolidBrush(selected ? colors.SelectedZoomFill : colors.ShortcutFill);
        using var pen = new System.Drawing.Pen(selected ? colors.Accent : colors.ShortcutLaneAccent, selected ? 1.8f : 1f);
        graphics.FillPath(brush, path);
        graphics.DrawPath(pen, path);
        // The label is the intro style's name followed by "outro" or "intro", depending on
        // TitleCardIsOutro.
        AppTypography.DrawText(
            graphics,
            FormatIntroPresetLabel(_introScene.StyleId) + " " + (TitleCardIsOutro ? "outro" : "intro"),
            Font,
            Rectangle.Round(System.Drawing.RectangleF.Inflate(bounds, -S(7f), 0f)),
            selected ? colors.SelectedText : colors.ShortcutText,
            System.Drawing.StringAlignment.Near,
            System.Drawing.StringAlignment.Center, false, true);
        // The resize affordance is drawn last so it sits above the block's fill and text.
        DrawIntroResizeAffordance(graphics, bounds, selected, colors);
    }

    /// <summary>
    /// Maps the title card's project-time range into the intro lane, inset vertically, with a 1 px
    /// minimum width and height.
    /// </summary>
    private System.Drawing.RectangleF ResolveIntroBounds(TimelineLayout layout)
    {
        (long start, long end) = TitleCardRange();
        float left = TimestampToPosition(start, layout.IntroBounds);
        float right = TimestampToPosition(end, layout.IntroBounds);
        return new System.Drawing.RectangleF(left, layout.IntroBounds.Top + S(3f),
            Math.Max(1f, right - left), Math.Max(1f, layout.IntroBounds.Height - S(6f)));
    }
}
