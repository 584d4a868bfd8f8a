/*
 * Draws and handles two kinds of timeline affordance: a small add button at the right of each
 * track header strip, and a diamond badge on each clip cut where a transition can go.
 * `ResolveTrackActions` is the single source of button rectangles, so hit-testing, hover, click
 * and painting always agree. Cut hover uses two tweens: one raises the badge under the pointer,
 * the other fades out the cut the pointer just left. `SetHoveredCut` moves a cut from the first
 * tween to the second. Pointer handlers raise `TrackActionRequested` or
 * `TransitionCutMenuRequested` with screen coordinates.
 */
using System.Drawing.Drawing2D;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    /// <summary>
    /// Candidate tick intervals in seconds, in ascending order.
    /// </summary>
    private static readonly double[] RulerStepSeconds =
    [0.1, 0.25, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600];
    /// <summary>
    /// Display names for the four webcam corners, in a fixed order.
    /// </summary>
    private static readonly string[] WebcamCornerNames = ["Bottom right", "Bottom left", "Top right", "Top left"];
    private readonly record struct ZoomSuggestionLayout(
        RectangleF[] Ghosts, RectangleF AddAll, RectangleF Dismiss, string AddAllText);
    private readonly partial record struct TrackRowTops(
        int Audio, int Webcam, int Zoom, int Caption, int Intro, int Shortcut, int Effects, int ContentHeight);
    /// <summary>
    /// Yields nothing while no handler is subscribed, so no button is drawn or hit. The audio
    /// button moves to the video header when there is no audio lane. At 100% scale, a strip with
    /// Right 200, Top 40 and Height 36 gives a 28px button at (166, 44).
    /// </summary>
    private IEnumerable<(RecordingTimelineTrackAction Action, RectangleF Bounds)> ResolveTrackActions(TimelineLayout layout)
    {
        if (TrackActionRequested is null) yield break;
        var addButtonSize = S(28);
        foreach (var item in new[]
        {
            (RecordingTimelineTrackAction.Audio, _audioLane is null ? layout.VideoHeaderBounds : layout.AudioHeaderBounds),
            (RecordingTimelineTrackAction.Webcam, layout.WebcamHeaderBounds),
            (RecordingTimelineTrackAction.ZoomSettings, layout.ZoomHeaderBounds),
            (RecordingTimelineTrackAction.Captions, layout.CaptionHeaderBounds),
            (RecordingTimelineTrackAction.Shortcuts, layout.ShortcutHeaderBounds)
        })
        {
            var (action, strip) = item;
            // Skips strips that are empty, scrolled entirely under the fixed header, or below the
            // bottom of the control.
            if (strip.Height <= 0 || strip.Bottom <= HeaderHeight || strip.Top >= Height) continue;
            yield return (action, new RectangleF(
                strip.Right - S(6) - addButtonSize, strip.Top + (strip.Height - addButtonSize) / 2f,
                addButtonSize, addButtonSize));
        }
    }
    private bool TryHitTrackAction(TimelineLayout layout, Point point,
        out RecordingTimelineTrackAction action, out RectangleF bounds)
    {
        // The first matching button wins. Points above the rows viewport are rejected, so a button
        // partly scrolled under the header cannot be clicked through it.
        foreach (var (candidate, candidateBounds) in ResolveTrackActions(layout))
            if (candidateBounds.Contains(point) && point.Y >= layout.RowsViewport.Top)
            {
                (action, bounds) = (candidate, candidateBounds);
                return true;
            }
        // Out parameters must be assigned even on a miss; callers here ignore them when false is
        // returned.
        action = RecordingTimelineTrackAction.Audio;
        bounds = RectangleF.Empty;
        return false;
    }
    private bool TryHandleTrackActionPointer(TimelineLayout layout, Point point)
    {
        if (!TryHitTrackAction(layout, point, out var action, out var bounds)) return false;
        // The button rectangle is passed in screen coordinates rather than client coordinates.
        TrackActionRequested?.Invoke(this, new RecordingTimelineTrackActionRequestedEventArgs(
            action, RectangleToScreen(Rectangle.Round(bounds))));
        return true;
    }
    private bool UpdateTrackActionHover(TimelineLayout layout, Point point)
    {
        // The hovered action becomes null whenever the point is over no button.
        var next = TryHitTrackAction(layout, point, out var action, out _) ? action : (RecordingTimelineTrackAction?)null;
        if (next != _hoveredTrackAction)
        {
            _hoveredTrackAction = next;
            // Repaints only the header column, stretched to the full control height, rather than
            // the whole control.
            var column = layout.HeaderColumnBounds;
            column.Y = 0f;
            column.Height = Height;
            Invalidate(Rectangle.Ceiling(column));
        }
        // Returns true only when it has set the hand cursor, so the caller can leave the cursor
        // alone.
        if (next is not null) { Cursor = Cursors.Hand; return true; }
        return false;
    }
    private void ClearTrackActionHover()
    {
        if (_hoveredTrackAction is null) return;
        _hoveredTrackAction = null;
        // The whole control is invalidated because no layout is at hand here.
        Invalidate();
    }
    private void DrawTrackActions(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        const int radius = 6, iconPoints = 16;
        foreach (var (action, bounds) in ResolveTrackActions(layout))
        {
            // Buttons outside the current clip region are not painted.
            if (!graphics.IsVisible(bounds)) continue;
            var hot = _hoveredTrackAction == action;
            // High contrast mode swaps the theme hover colour for the system control colour.
            if (hot) using (var path = CreateRoundedPath(bounds, S(radius)))
                    graphics.FillPath(_paintCache.Brush(
                        SystemInformation.HighContrast ? SystemColors.Control : _theme.ButtonHover), path);
            var size = S(iconPoints);
            GaldaVioIcons.Draw(graphics, TrackActionIcon(action), new RectangleF(
                bounds.Left + (bounds.Width - size) / 2f, bounds.Top + (bounds.Height - size) / 2f, size, size),
                hot ? colors.Text : colors.MutedText);
        }
    }

    /// <summary>
    /// Created lazily on first use. The damage callback reads `_hoveredCut` each time it runs, so
    /// it tracks whichever cut is hovered at that moment.
    /// </summary>
    private UiTween CutHoverTween
    {
        get => _cutHoverTween ??= new UiTween(this, 0f, 20f)
        {
            Damage = () => CutBadgeDamage(_hoveredCut)
        };
    }

    /// <summary>
    /// Same pattern as the hover tween, but its damage follows `_fadingCut`.
    /// </summary>
    private UiTween CutFadeTween
    {
        get => _cutFadeTween ??= new UiTween(this, 0f, 20f)
        {
            Damage = () => CutBadgeDamage(_fadingCut)
        };
    }

    /// <summary>
    /// Takes the larger of the hover and fade levels that apply to this boundary. Before a tween
    /// exists, a hovered cut counts as fully shown (1) and a fading cut as gone (0).
    /// </summary>
    private float CutHoverLevel(RecordingResolvedTransitionBoundary boundary)
    {
        var level = 0f;
        if (_hoveredCut is { } hovered && HasSameResolvedTransitionBoundary(hovered, boundary))
            level = _cutHoverTween?.Value ?? 1f;
        if (_fadingCut is { } fading && HasSameResolvedTransitionBoundary(fading, boundary))
            level = Math.Max(level, _cutFadeTween?.Value ?? 0f);
        return level;
    }

    /// <summary>
    /// Order matters. The old fading cut is read first, then the currently hovered cut becomes the
    /// fading one. Its fade starts from the hover level it had reached and heads to 0. If nothing
    /// was hovered, the fade is cleared.
    /// </summary>
    private void SetHoveredCut(RecordingResolvedTransitionBoundary? next)
    {
        var previous = _fadingCut;
        if (_hoveredCut is not null)
        {
            _fadingCut = _hoveredCut;
            CutFadeTween.Snap(_cutHoverTween?.Value ?? 1f);
            CutFadeTween.SetTarget(0f);
        }
        else
        {
            _fadingCut = null;
            _cutFadeTween?.Snap(0f);
        }
        // A fading cut that has just been replaced is repainted so its half-faded badge is erased.
        if (previous is not null && _fadingCut != previous) Invalidate(CutBadgeDamage(previous));

        // The new hover starts from the fade tween's value only when the new cut matches the cut
        // that was fading. Otherwise it starts from 0.
        var level = next is { } nextBoundary && previous is { } previousBoundary
            && HasSameResolvedTransitionBoundary(nextBoundary, previousBoundary)
                ? _cutFadeTween?.Value ?? 0f : 0f;
        _hoveredCut = next;
        CutHoverTween.Snap(level);
        if (next is not null) CutHoverTween.SetTarget(1f);
    }

    /// <summary>
    /// Widens the badge by 3 scaled pixels on each side and spans the whole video row plus a
    /// 2-pixel margin, which covers the stem line drawn below the badge.
    /// </summary>
    private Rectangle CutBadgeDamage(RecordingResolvedTransitionBoundary? cut)
    {
        if (cut is not { } boundary) return Rectangle.Empty;
        var layout = ResolveLayout();
        var badge = ResolveCutBadgeBounds(layout, boundary);
        return Rectangle.Ceiling(new RectangleF(
            badge.Left - S(3), layout.VideoBounds.Top - S(2),
            badge.Width + S(6), layout.VideoBounds.Height + S(4)));
    }

    public event EventHandler<RecordingTimelineTransitionCutMenuEventArgs>? TransitionCutMenuRequested;

    /// <summary>
    /// X comes from the cut's source timestamp. Y sits the badge just inside the top of the video
    /// row: at 100% scale with radius 5 and row top 100, the centre is 106 and the box runs from
    /// 101 to 111.
    /// </summary>
    private RectangleF ResolveCutBadgeBounds(TimelineLayout layout, RecordingResolvedTransitionBoundary cut)
    {
        var radius = S(CutBadgeRadiusDip);
        var center = SourceTimestampToPosition(cut.SourceTimestamp100Nanoseconds, layout.VideoBounds);
        var centerY = layout.VideoBounds.Top + radius + S(1);
        return new RectangleF(center - radius, centerY - radius, radius * 2f, radius * 2f);
    }
    /// <summary>
    /// Cut affordances are off while the control is disabled, the cut tool is active, the mouse is
    /// captured, a transition drop preview is showing, or nobody listens for the menu.
    /// </summary>
    private bool CutAffordanceAllowed => Enabled && !_cutToolActive && !Capture && !_transitionDropPreviewActive
        && TransitionCutMenuRequested is not null;
    private void UpdateTransitionCutHover(TimelineLayout layout, Point point)
    {
        RecordingResolvedTransitionBoundary? hovered = null;
        // Points left of the rows viewport, in the header column, never hover a cut.
        if (CutAffordanceAllowed && point.X >= layout.RowsViewport.Left &&
            TryResolveTransitionBoundaryTarget(layout, point, out var boundary)) hovered = boundary;
        if (hovered == _hoveredCut) return;
        SetHoveredCut(hovered);
    }
    private void ClearTransitionCutHover()
    {
        if (_hoveredCut is null) return;
        RecordingResolvedTransitionBoundary? none = null;
        SetHoveredCut(none);
    }
    private void DrawTransitionCutAffordance(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        // Idle badges are drawn first, so the hovered and fading badges paint over them. The idle
        // pass checks the allow flag itself.
        DrawIdleCutBadges(graphics, layout, colors);
        if (!CutAffordanceAllowed) return;
        // The fading badge is drawn before the hovered one, so the hovered one is on top where
        // they overlap.
        if (_fadingCut is { } fading && _cutFadeTween is { Value: > 0f } fade)
            DrawHoveredCutBadge(graphics, layout, colors, fading, fade.Value);
        if (_hoveredCut is { } hovered)
            DrawHoveredCutBadge(graphics, layout, colors, hovered, _cutHoverTween?.Value ?? 1f);
    }
    /// <summary>
    /// At rest every cut that has no transition yet shows a small hollow diamond, so the places a
    /// transition can go are visible before the pointer finds them. The hovered or fading cut is
    /// left to its full badge, and nothing is drawn while cut affordances are off.
    /// </summary>
    private void DrawIdleCutBadges(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors)
    {
        if (!CutAffordanceAllowed) return;
        // The idle outline uses the muted text colour at alpha 120.
        var pen = _paintCache.Pen(Color.FromArgb(120, colors.MutedText), Math.Max(1f, S(1f)));
        foreach (var boundary in _timelineIndex.Boundaries)
        {
            if (_hoveredCut is { } hovered && HasSameResolvedTransitionBoundary(hovered, boundary)) continue;
            if (_fadingCut is { } fading && HasSameResolvedTransitionBoundary(fading, boundary)) continue;
            if (HasTransitionAt(boundary)) continue;
            var badge = ResolveCutBadgeBounds(layout, boundary);
            var centerX = badge.Left + badge.Width / 2f;
            var centerY = badge.Top + badge.Height / 2f;
            // The idle diamond is 45% of the full badge radius.
            var radius = badge.Width / 2f * 0.45f;
            // `_cutBadgeDiamond` is one shared four-point buffer, refilled before every polygon
            // call here and in the hovered badge.
            _cutBadgeDiamond[0] = new PointF(centerX, centerY - radius);
            _cutBadgeDiamond[1] = new PointF(centerX + radius, centerY);
            _cutBadgeDiamond[2] = new PointF(centerX, centerY + radius);
            _cutBadgeDiamond[3] = new PointF(centerX - radius, centerY);
            graphics.DrawPolygon(pen, _cutBadgeDiamond);
        }
    }
    private void DrawHoveredCutBadge(Graphics graphics, TimelineLayout layout, TimelinePaintColors colors,
        RecordingResolvedTransitionBoundary cut, float level)
    {
        // A zero level draws nothing.
        if (level <= 0f) return;
        var hasCut = false;
        // The cut may no longer be among the current boundaries. In that case nothing is drawn.
        foreach (var boundary in _timelineIndex.Boundaries)
            if (HasSameResolvedTransitionBoundary(boundary, cut)) { hasCut = true; break; }
        if (!hasCut) return;
        var badge = ResolveCutBadgeBounds(layout, cut);
        var centerX = badge.Left + badge.Width / 2f;
        var centerY = badge.Top + badge.Height / 2f;
        // A stem line runs from the badge bottom to 3 scaled pixels above the bottom of the video
        // row.
        graphics.DrawLine(_paintCache.Pen(Fade(Color.FromArgb(150, colors.Accent), level), Math.Max(1f, S(1.5f))),
            centerX, badge.Bottom, centerX, layout.VideoBounds.Bottom - S(3));
        var radius = badge.Width / 2f;
        _cutBadgeDiamond[0] = new PointF(centerX, centerY - radius);
        _cutBadgeDiamond[1] = new PointF(centerX + radius, centerY);
        _cutBadgeDiamond[2] = new PointF(centerX, centerY + radius);
        _cutBadgeDiamond[3] = new PointF(centerX - radius, centerY);
        // A full-size accent diamond, outlined in the background colour at alpha 200, with a plus
        // glyph drawn at 45% of the radius.
        graphics.FillPolygon(_paintCache.Brush(Fade(colors.Accent, level)), _cutBadgeDiamond);
        graphics.DrawPolygon(_paintCache.Pen(Fade(Color.FromArgb(200, BackColor), level), Math.Max(1f, S(1f))),
            _cutBadgeDiamond);
        var glyph = radius * 0.45f;
        var glyphPen = _paintCache.Pen(Fade(colors.SelectedText, level), Math.Max(1.2f, S(1.6f)));
        graphics.DrawLine(glyphPen, centerX - glyph, centerY, centerX + glyph, centerY);
        graphics.DrawLine(glyphPen, centerX, centerY - glyph, centerX, centerY + glyph);
    }
    /// <summary>
    /// Quantises the level to sixteenths, so each base colour yields at most 17 alpha values. For
    /// example, level 0.5 and alpha 150 give step 8, so 150 × 8 / 16 = 75.
    /// </summary>
    private static Color Fade(Color color, float level)
    {
        var alpha = (int)MathF.Round(Math.Clamp(level, 0f, 1f) * 16f);
        return Color.FromArgb(color.A * alpha / 16, color);
    }
    private bool HasTransitionAt(RecordingResolvedTransitionBoundary boundary)
    {
        // Transitions whose boundary cannot be resolved are ignored.
        foreach (var transition in _transitions)
            if (TryResolveTransitionBoundary(transition, out var existing)
                && HasSameResolvedTransitionBoundary(existing, boundary))
                return true;
        return false;
    }
    private bool TryHandleTransitionCutPointer(MouseEventArgs eventArgs)
    {
        if (!Enabled || TransitionCutMenuRequested is null) return false;
        var layout = ResolveLayout();
        // A left click counts only on the currently hovered badge, inflated by 2 scaled pixels. It
        // opens the menu in quick-add mode at the target's bottom-left corner.
        if (eventArgs.Button == MouseButtons.Left)
        {
            if (_cutToolActive || _hoveredCut is not { } hovered) return false;
            var badge = ResolveCutBadgeBounds(layout, hovered);
            var target = RectangleF.Inflate(badge, S(2), S(2));
            if (!target.Contains(eventArgs.Location)) return false;
            Focus();
            RaiseTransitionCutMenu(hovered, new Point((int)target.Left, (int)target.Bottom), quickAdd: true);
            return true;
        }
        if (eventArgs.Button != MouseButtons.Right) return false;
        RecordingResolvedTransitionBoundary cut;
        // A right click on an existing transition uses that transition's boundary first. Otherwise
        // it falls back to any cut under the pointer, and the menu opens at the click point.
        if (TryHitTransition(layout, eventArgs.Location, out var transitionId)
            && _transitions.FirstOrDefault(item => item.Id == transitionId) is { } transition
            && TryResolveTransitionBoundary(transition, out var existingBoundary))
            cut = existingBoundary;
        else if (!TryResolveTransitionBoundaryTarget(layout, eventArgs.Location, out cut)) return false;
        Focus();
        RaiseTransitionCutMenu(cut, eventArgs.Location, quickAdd: false);
        return true;
    }
    /// <summary>
    /// Starts from the transition band and shrinks it so the label avoids an overlapping transition
    /// at the clip's other end, and the clip's own caption.
    /// </summary>
    private RectangleF ResolveTransitionBandLabelBounds(Graphics graphics, RecordingVideoClip clip,
        RecordingTransitionEdit transition, RecordingResolvedTransitionBoundary boundary, RectangleF band, RectangleF paintLane)
    {
        var bounds = band;
        foreach (var neighbor in _transitions)
        {
            // A neighbour only counts if it is another transition, is resolvable, is not a primary
            // video entrance, sits on the opposite side of its boundary, and touches this clip
            // (its incoming clip when it starts at the boundary, its outgoing clip when it ends
            // there).
            if (neighbor.Id == transition.Id
                || !TryResolveTransitionBoundary(neighbor, out var neighborBoundary)
                || neighborBoundary.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance
                || neighborBoundary.TransitionEndsAtBoundary == boundary.TransitionEndsAtBoundary
                || (!neighborBoundary.TransitionEndsAtBoundary
                ? neighborBoundary.IncomingClipId
                : neighborBoundary.OutgoingClipId) != clip.Id)
            {
                continue;
            }

            var neighborBand = ResolveTransitionVideoBandBounds(neighbor, paintLane);
            if (neighborBand.IsEmpty || !neighborBand.IntersectsWith(band)) continue;
            // With band 100..200 and neighbour 80..150, a band that ends at the boundary keeps
            // 150..200. Otherwise, with neighbour 170..250, it keeps 100..170.
            bounds = boundary.TransitionEndsAtBoundary
                ? RectangleF.FromLTRB(Math.Min(band.Right, neighborBand.Right), band.Top,
                    band.Right, band.Bottom)
                : RectangleF.FromLTRB(band.Left, band.Top,
                    Math.Max(band.Left, neighborBand.Left), band.Bottom);
            break;
        }

        var startX = SourceTimestampToPosition(clip.Start100Nanoseconds, paintLane);
        var endX = SourceEndTimestampToPosition(clip.End100NanosecondsExclusive, paintLane);
        // Only clips at least 72px wide reserve room for their caption. The label's left edge is
        // pushed past the caption text plus a 29px offset and 4 scaled pixels, but never beyond
        // its right edge. For example, clip start 100 and text width 80 at 100% scale give 213.
        if (endX - startX >= 72f && bounds.Left < endX)
        {
            // Clamped so the formatted duration is at least one tick.
            var duration = FormatClipDuration(Math.Max(1, clip.End100NanosecondsExclusive - clip.Start100Nanoseconds));
            var content = $"Clip · {duration} · 1×";
            var requiredLeft = startX + 29f + AppTypography.MeasureSingleLine(graphics, content, Font).Width + S(4);
            if (bounds.Left < requiredLeft)
                bounds = RectangleF.FromLTRB(Math.Min(bounds.Right, requiredLeft), bounds.Top, bounds.Right, bounds.Bottom);
        }
        return bounds;
    }
    private void RaiseTransitionCutMenu(RecordingResolvedTransitionBoundary boundary, Point clientPoint, bool quickAdd)
    {
        // Hover state and its tweens are reset before the subscriber runs, and the point is sent
        // in screen coordinates.
        ClearTransitionCutHover();
        TransitionCutMenuRequested?.Invoke(this, new RecordingTimelineTransitionCutMenuEventArgs(
            boundary, PointToScreen(clientPoint), quickAdd));
    }
}
