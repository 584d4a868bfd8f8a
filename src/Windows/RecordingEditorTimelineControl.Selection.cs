/*
 * Keeps the timeline's single selection consistent with the items it can point at, and converts
 * between source time, project time and pixel positions for drawing and hit testing. A requested
 * selection is first normalized: an empty id or a missing item becomes null, and a zoom keyframe
 * is replaced by its segment's primary keyframe. Only a real change is then stored, and that
 * change triggers the highlight tween, row scrolling, repainting, accessibility updates, the
 * general SelectionChanged event and the per-kind change events. Source-to-project mapping goes
 * through _projectTimeline, which RefreshProjectTimeline must rebuild whenever the intro scene or
 * transitions change. Theme colors and the screen-reader description are also built here from the
 * same selection state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;

using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    /// <summary>
    /// Comparing the normalized value with the stored one stops repeated assignments of the same
    /// item from replaying the tween or raising duplicate events. The new value is stored before
    /// anything else runs, so every handler that reads the selection sees the new one.
    /// </summary>
    private void SetSelection(RecordingEditorSelection? value)
    {
        var normalized = NormalizeSelectionValue(value);
        var previous = _selection;
        if (previous == normalized)
        {
            return;
        }

        _selection = normalized;
        EnsureSelectionVisible(normalized);
        // The tween is created only when first needed and starts fully shown (1), so a selection
        // set before any animation has run is drawn without a fade.
        _selectionTween ??= new UiTween(this, initialValue: 1, response: 18);
        // A new selection restarts the highlight from 0 and animates it to 1. Clearing the
        // selection, or selecting during motion playback, snaps the highlight to fully shown so no
        // animation competes with playback.
        if (normalized is not null && !_motionPlaybackActive)
        {
            _selectionTween.Snap(0);
            _selectionTween.SetTarget(1);
        }
        else
        {
            _selectionTween.Snap(1);
        }

        Invalidate();
        UpdateAccessibleDescription();
        AccessibilityNotifyClients(AccessibleEvents.Selection, -1);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        // The per-kind events are raised last and compare against the value captured before the
        // store, so each kind reports only its own transitions.
        RaiseCompatibilitySelectionEvents(previous, normalized);
    }

    /// <summary>
    /// Re-checks the current selection after the underlying items change. If the selected item was
    /// removed, this clears the selection and raises the usual change events. If it still exists,
    /// the equality check makes this a no-op.
    /// </summary>
    private void NormalizeSelection()
        => SetSelection(_selection);

    /// <summary>
    /// Returns null for a missing value, an empty id, an unknown kind, or an id that is not among
    /// the control's current items. A kind that no switch arm names falls to false and is dropped.
    /// </summary>
    private RecordingEditorSelection? NormalizeSelectionValue(RecordingEditorSelection? value)
    {
        if (value is null || value.Value.Id == Guid.Empty)
        {
            return null;
        }

        var selection = value.Value;
        if (selection.Kind == RecordingEditorSelectionKind.Zoom)
        {
            // Zoom ids are not simply looked up. They are redirected to the segment's editable
            // keyframe, so clicking any waypoint inside a zoom movement selects the whole
            // movement.
            return NormalizeZoomSelection(selection.Id);
        }

        var exists = selection.Kind switch
        {
            RecordingEditorSelectionKind.Transition => _timelineIndex.ContainsTransition(selection.Id),
            RecordingEditorSelectionKind.VideoClip => _timelineIndex.ContainsClip(selection.Id),
            RecordingEditorSelectionKind.Intro => _introScene?.Id == selection.Id,
            RecordingEditorSelectionKind.Caption => _captions.Any(item => item.Id == selection.Id),
            RecordingEditorSelectionKind.ShortcutBadge => _shortcutBadges.Any(item => item.Id == selection.Id),
            RecordingEditorSelectionKind.RegionEffect => _regionEffects.Any(item => item.Id == selection.Id),
            _ => false
        };
        return exists ? selection : null;
    }

    /// <summary>
    /// FindIndex returns -1 for an unknown id, which IsSelectableZoomKeyframe rejects. If no
    /// segment contains the keyframe, FirstOrDefault yields the default segment, whose empty
    /// PrimaryKeyframeId makes the keyframe's own id the one selected.
    /// </summary>
    private RecordingEditorSelection? NormalizeZoomSelection(Guid keyframeId)
    {
        var index = ResolveZoomKeyframeIndex(keyframeId);
        if (!IsSelectableZoomKeyframe(index))
        {
            return null;
        }

        var segment = BuildZoomSegments().FirstOrDefault(candidate =>
            candidate.Keyframes.Any(item => item.Keyframe.Id == keyframeId));
        var editableId = segment.PrimaryKeyframeId != Guid.Empty ? segment.PrimaryKeyframeId : keyframeId;
        return new RecordingEditorSelection(RecordingEditorSelectionKind.Zoom, editableId);
    }

    /// <summary>
    /// Used by the per-kind selection setters. A valid id replaces the whole selection. A null or
    /// stale id clears the selection only when the current selection is of the same kind, so
    /// clearing the caption selection leaves a selected clip untouched.
    /// </summary>
    private void SetCompatibilitySelection(
        RecordingEditorSelectionKind kind,
        Guid? id)
    {
        var selection = NormalizeSelectionValue(id is { } selectedId
            ? new RecordingEditorSelection(kind, selectedId)
            : null);
        if (selection is not null)
        {
            Selection = selection;
        }
        else if (_selection?.Kind == kind)
        {
            Selection = null;
        }
    }

    /// <summary>
    /// Gives null when nothing is selected or when the selection belongs to a different kind, so
    /// each per-kind getter sees at most one id.
    /// </summary>
    private Guid? GetSelectedId(RecordingEditorSelectionKind kind)
        => _selection is { Kind: var selectedKind } selection && selectedKind == kind
            ? selection.Id
            : null;

    /// <summary>
    /// Returns -1 when the selection is not a zoom selection or when its keyframe is no longer in
    /// _zoomKeyframes.
    /// </summary>
    private int ResolveSelectedZoomKeyframeIndex()
        => _selection is { Kind: RecordingEditorSelectionKind.Zoom } selection
            ? ResolveZoomKeyframeIndex(selection.Id)
            : -1;

    private int ResolveZoomKeyframeIndex(Guid keyframeId)
        => Array.FindIndex(_zoomKeyframes, item => item.Id == keyframeId);

    /// <summary>
    /// Scrolls vertically so the selected item's track row is in view. The refresh flag is passed
    /// through unchanged to the scroll helpers.
    /// </summary>
    private void EnsureSelectionVisible(RecordingEditorSelection? selection, bool refresh = true)
    {
        if (selection is not { } value)
        {
            return;
        }

        switch (value.Kind)
        {
            // Transitions are drawn inside the video row, so they scroll to the same
            // top-of-content row as clips.
            case RecordingEditorSelectionKind.Transition:
                EnsureTrackRowVisible(0, VideoTrackHeight, refresh);
                break;
            case RecordingEditorSelectionKind.VideoClip:
                EnsureTrackRowVisible(0, VideoTrackHeight, refresh);
                break;
            case RecordingEditorSelectionKind.Intro:
                EnsureTrackRowVisible(ResolveTrackRowTops().Intro, IntroTrackHeight, refresh);
                break;
            case RecordingEditorSelectionKind.Caption:
                EnsureTrackRowVisible(ResolveTrackRowTops().Caption, CaptionTrackHeight, refresh);
                break;
            case RecordingEditorSelectionKind.Zoom:
                EnsureTrackRowVisible(ResolveTrackRowTops().Zoom, ZoomTrackHeight, refresh);
                break;
            case RecordingEditorSelectionKind.ShortcutBadge:
                EnsureTrackRowVisible(ResolveTrackRowTops().Shortcut, ShortcutTrackHeight, refresh);
                break;
            // Region effects each have their own row, so the effect id is needed to find which row
            // to show.
            case RecordingEditorSelectionKind.RegionEffect:
                EnsureRegionEffectVisible(value.Id, refresh);
                break;
        }
    }

    /// <summary>
    /// Compares the old and new selection one kind at a time, in a fixed order: zoom, transition,
    /// intro, region effect, clip, shortcut, caption. Switching from a caption to a clip raises
    /// both the caption and the clip events, because each kind's id goes from a value to null or
    /// the reverse.
    /// </summary>
    private void RaiseCompatibilitySelectionEvents(
        RecordingEditorSelection? previous,
        RecordingEditorSelection? current)
    {
        var previousZoom = GetSelectionId(previous, RecordingEditorSelectionKind.Zoom);
        var currentZoom = GetSelectionId(current, RecordingEditorSelectionKind.Zoom);
        if (previousZoom != currentZoom)
        {
            SelectedZoomKeyframeIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        var previousTransition = GetSelectionId(previous, RecordingEditorSelectionKind.Transition);
        var currentTransition = GetSelectionId(current, RecordingEditorSelectionKind.Transition);
        if (previousTransition != currentTransition)
        {
            SelectedTransitionIdChanged?.Invoke(this, EventArgs.Empty);
        }

        var previousIntro = GetSelectionId(previous, RecordingEditorSelectionKind.Intro);
        var currentIntro = GetSelectionId(current, RecordingEditorSelectionKind.Intro);
        if (previousIntro != currentIntro)
        {
            SelectedIntroIdChanged?.Invoke(this, EventArgs.Empty);
        }

        var previousRegionEffect = GetSelectionId(previous, RecordingEditorSelectionKind.RegionEffect);
        var currentRegionEffect = GetSelectionId(current, RecordingEditorSelectionKind.RegionEffect);
        if (previousRegionEffect != currentRegionEffect)
        {
            SelectedRegionEffectIdChanged?.Invoke(this, EventArgs.Empty);
        }

        var previousClip = GetSelectionId(previous, RecordingEditorSelectionKind.VideoClip);
        var currentClip = GetSelectionId(current, RecordingEditorSelectionKind.VideoClip);
        if (previousClip != currentClip)
        {
            SelectedVideoClipIdChanged?.Invoke(this, EventArgs.Empty);
        }

        var previousShortcut = GetSelectionId(previous, RecordingEditorSelectionKind.ShortcutBadge);
        var currentShortcut = GetSelectionId(current, RecordingEditorSelectionKind.ShortcutBadge);
        if (previousShortcut != currentShortcut)
        {
            SelectedShortcutBadgeIdChanged?.Invoke(this, EventArgs.Empty);
        }

        var previousCaption = GetSelectionId(previous, RecordingEditorSelectionKind.Caption);
        var currentCaption = GetSelectionId(current, RecordingEditorSelectionKind.Caption);
        if (previousCaption != currentCaption)
        {
            SelectedCaptionIdChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static Guid? GetSelectionId(
        RecordingEditorSelection? selection,
        RecordingEditorSelectionKind kind)
        => selection is { Kind: var selectedKind } value && selectedKind == kind
            ? value.Id
            : null;

    /// <summary>
    /// When _zoomKeyframes shrinks, a stored hover index may point past the end, so it is reset to
    /// -1 (no hover).
    /// </summary>
    private void NormalizeHover()
    {
        if (!IsSelectableZoomKeyframe(_hoveredZoomKeyframeIndex))
        {
            _hoveredZoomKeyframeIndex = -1;
        }
    }

    private bool IsSelectableZoomKeyframe(int index)
        => index >= 0 && index < _zoomKeyframes.Length;

    /// <summary>
    /// The inner Math.Max keeps the upper bound at or above the lower bound, since Math.Clamp
    /// throws when max is below min. A negative duration therefore clamps every timestamp to 0.
    /// </summary>
    private long ClampTimestamp(long timestamp100Nanoseconds)
        => Math.Clamp(timestamp100Nanoseconds, 0, Math.Max(0, _duration100Nanoseconds));

    /// <summary>
    /// Must run after the intro scene or transitions change, because the project timeline and the
    /// source offset are derived only from them.
    /// </summary>
    private void RefreshProjectTimeline()
    {
        var introDuration = Math.Max(0, _introScene?.Duration100Nanoseconds ?? 0);
        // Uses the longest PrimaryVideoEntrance transition, with negative durations counted as 0.
        // DefaultIfEmpty(0) keeps Max from throwing when there is no such transition.
        var outroDuration = _transitions
            .Where(item => item.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance)
            .Select(item => Math.Max(0, item.Duration100Nanoseconds))
            .DefaultIfEmpty(0)
            .Max();
        _projectTimeline = new RecordingProjectTimeline(introDuration, outroDuration);
        _sourceOffset100Nanoseconds = _projectTimeline.PreRollDuration;
    }

    /// <summary>
    /// An explicit source duration wins when it is positive. Otherwise it is derived from the
    /// project length minus the pre-roll offset: 1,200,000,000 minus 20,000,000 gives
    /// 1,180,000,000, and any negative result becomes 0.
    /// </summary>
    private long SourceDuration100Nanoseconds
        => _sourceDuration100Nanoseconds > 0
            ? _sourceDuration100Nanoseconds
            : Math.Max(0, _duration100Nanoseconds - _sourceOffset100Nanoseconds);

    private RecordingTrimRange CurrentSourceRange
    {
        get
        {
            // The duration is kept at least 1 so that neither the full-range fallback nor
            // Normalize receives a zero length. A missing provider, or one that returns null,
            // falls back to the whole source.
            var duration = Math.Max(1, SourceDuration100Nanoseconds);
            var range = _sourceRangeProvider?.Invoke() ??
                RecordingTrimRange.Full(duration);
            return range.Normalize(duration);
        }
    }

    /// <summary>
    /// The source time is clamped into the current trim range first, including its exclusive end.
    /// The mapping into project time therefore only sees times the range can hold.
    /// </summary>
    private long SourceToProjectTimestamp(long sourceTimestamp100Nanoseconds)
    {
        var range = CurrentSourceRange;
        var clampedSource = Math.Clamp(
            sourceTimestamp100Nanoseconds,
            range.Start100Nanoseconds,
            range.End100NanosecondsExclusive);
        return _projectTimeline.SourceToProject(clampedSource, range.Start100Nanoseconds);
    }

    /// <summary>
    /// Same clamping as SourceToProjectTimestamp, but maps through SourceEndToProject, which is
    /// meant for the end edges of spans rather than instants.
    /// </summary>
    private long SourceEndToProjectTimestamp(long sourceEnd100Nanoseconds)
    {
        var range = CurrentSourceRange;
        var clampedSource = Math.Clamp(
            sourceEnd100Nanoseconds,
            range.Start100Nanoseconds,
            range.End100NanosecondsExclusive);
        return _projectTimeline.SourceEndToProject(clampedSource, range.Start100Nanoseconds);
    }

    private float SourceEndTimestampToPosition(long sourceEnd100Nanoseconds, RectangleF bounds)
        => TimestampToPosition(SourceEndToProjectTimestamp(sourceEnd100Nanoseconds), bounds);

    /// <summary>
    /// If the project timeline cannot map the time, the fallback removes the pre-roll offset and
    /// clamps the result to the range's length. For example, with an offset of 20,000,000, a
    /// project time of 50,000,000 gives range start plus 30,000,000, and any time inside the
    /// pre-roll gives range start.
    /// </summary>
    private long ProjectToSourceTimestamp(long projectTimestamp100Nanoseconds)
    {
        var range = CurrentSourceRange;
        if (_projectTimeline.TryProjectToSource(
            projectTimestamp100Nanoseconds,
            range.Start100Nanoseconds,
            range.End100NanosecondsExclusive,
            out var sourceTimestamp))
        {
            return sourceTimestamp;
        }

        var sourceOffset = projectTimestamp100Nanoseconds <= _sourceOffset100Nanoseconds
            ? 0
            : projectTimestamp100Nanoseconds - _sourceOffset100Nanoseconds;
        return range.Start100Nanoseconds + Math.Clamp(sourceOffset, 0, range.Duration100Nanoseconds);
    }

    private float SourceTimestampToPosition(long sourceTimestamp100Nanoseconds, RectangleF bounds)
        => TimestampToPosition(SourceToProjectTimestamp(sourceTimestamp100Nanoseconds), bounds);

    private long PositionToSourceTimestamp(int x, RectangleF bounds)
        => ProjectToSourceTimestamp(PositionToTimestamp(x, bounds));

    /// <summary>
    /// Maps linearly across the control's total duration. For example, with a duration of 100 s, a
    /// time of 25 s and bounds from 10 with width 400, the result is 10 + 400 × 0.25 = 110. A zero
    /// or negative duration returns the left edge, which avoids dividing by zero.
    /// </summary>
    private float TimestampToPosition(long timestamp100Nanoseconds, RectangleF bounds)
    {
        if (_duration100Nanoseconds <= 0)
        {
            return bounds.Left;
        }

        var clampedTimestamp = Math.Clamp(timestamp100Nanoseconds, 0, _duration100Nanoseconds);
        return bounds.Left + (bounds.Width * (float)((double)clampedTimestamp / _duration100Nanoseconds));
    }

    /// <summary>
    /// The inverse of TimestampToPosition. With the same numbers, x = 110 gives 0.25 and so 25 s.
    /// Pixels outside the bounds clamp to 0 or the full duration, and the checked cast throws
    /// instead of wrapping if the product overflows a long.
    /// </summary>
    private long PositionToTimestamp(int x, RectangleF bounds)
    {
        if (_duration100Nanoseconds <= 0 || bounds.Width <= 0)
        {
            return 0;
        }

        var normalized = Math.Clamp((x - bounds.Left) / bounds.Width, 0, 1);
        var timestamp = checked((long)Math.Round((double)_duration100Nanoseconds * normalized, MidpointRounding.AwayFromZero));
        return timestamp;
    }

    /// <summary>
    /// The caller owns the returned GraphicsPath and must dispose it. Empty bounds give an empty
    /// path.
    /// </summary>
    private static GraphicsPath CreateRoundedPath(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return path;
        }

        // The radius is capped at half the shorter side so opposite corner arcs cannot overlap.
        // For example, bounds of 40×10 with radius 8 use radius 5, and a near-zero radius falls
        // back to a plain rectangle.
        radius = Math.Max(0, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2f));
        if (radius <= 0.01f)
        {
            path.AddRectangle(bounds);
            return path;
        }

        var diameter = radius * 2f;
        var arc = new RectangleF(bounds.Left, bounds.Top, diameter, diameter);
        // The corners are added clockwise from top-left at 180°, top-right at 270°, bottom-right
        // at 0° and bottom-left at 90°. AddArc joins each arc to the previous one with a straight
        // edge, and CloseFigure adds the final left edge.
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }

    private TimelinePaintColors ResolvePaintColors()
    {
        // High contrast mode uses system colors only. Both constructor calls pass 27 positional
        // arguments, so the order of each list must match TimelinePaintColors exactly.
        if (SystemInformation.HighContrast)
        {
            return new TimelinePaintColors(
                SystemColors.WindowText, SystemColors.GrayText, SystemColors.Window, SystemColors.Control,
                SystemColors.Highlight, SystemColors.HighlightText, SystemColors.Window,
                SystemColors.ControlLight, SystemColors.Control, SystemColors.Highlight,
                SystemColors.Highlight, SystemColors.Highlight, SystemColors.Highlight, SystemColors.Highlight,
                SystemColors.HighlightText, SystemColors.Highlight, SystemColors.Highlight, SystemColors.Highlight,
                SystemColors.Highlight, SystemColors.HighlightText,
                SystemColors.WindowText, SystemColors.Highlight, SystemColors.Window,
                SystemColors.Highlight, SystemColors.WindowText, SystemColors.Window, SystemColors.WindowText);
        }

        var videoLane = LaneFill(BlendLaneColor(_theme.PanelBottom, _theme.TrackVideoLane, CalmLaneTint));
        var videoSwatch = _theme.TrackVideoClip;
        var zoomLane = LaneFill(BlendLaneColor(_theme.PanelBottom, _theme.TrackZoomLane, CalmLaneTint));
        var effectLane = LaneFill(BlendLaneColor(_theme.PanelBottom, _theme.TrackEffectLane, CalmLaneTint));
        var shortcutLane = LaneFill(BlendLaneColor(_theme.PanelBottom, _theme.TrackShortcutLane, CalmLaneTint));
        var zoomLabel = _theme.TrackZoom;
        var shortcutLabel = _theme.TrackShortcutText;
        var clipVideo = _theme.TrackVideo;
        var clipZoom = _theme.TrackZoom;
        var clipEffect = _theme.TrackEffect;
        var effectAccent = _theme.TrackZoom;
        var zoomInspectorTint = BlendLaneColor(_theme.PanelBottom, _theme.TrackZoom, 0.22);
        var zoomInspectorPanel = BlendLaneColor(zoomInspectorTint, _theme.PanelBottom, 0.6);
        var zoomStatusText = _theme.TrackZoom;
        // Mixes the zoom status text toward the theme text color in 2% steps until its contrast
        // against the inspector panel reaches 4.5. For example, step 10 mixes 20%. After 50 steps
        // the color is the full text color, whether or not the target was reached.
        for (var step = 1; step <= 50
            && GaldaVioThemeTokens.Contrast(zoomStatusText, zoomInspectorPanel) < 4.5; step++)
        {
            zoomStatusText = GaldaVioThemeTokens.Mix(_theme.TrackZoom, _theme.Text, step * 0.02);
        }
        return new TimelinePaintColors(
            _theme.Text, _theme.MutedText, _theme.Border, videoLane, videoSwatch, _theme.Text, zoomLane,
            effectLane, shortcutLane, clipVideo, clipZoom, clipEffect,
            effectAccent, zoomLabel, shortcutLabel,
            _theme.ButtonActive, _theme.ButtonHover, _theme.Accent, _theme.AccentHover, _theme.AccentText,
            _theme.Accent, _theme.MutedText,
            zoomInspectorTint,
            BlendLaneColor(_theme.PanelBottom, _theme.TrackZoom, 0.3),
            _theme.AccentIndicator,
            Color.FromArgb(153, _theme.PanelBottom),
            zoomStatusText);
    }

    /// <summary>
    /// Lane colors pass through AeroGlass.PanelFrost only when painting on glass. Otherwise the
    /// solid color is returned unchanged.
    /// </summary>
    private Color LaneFill(Color solid)
    {
        if (!_paintOnGlass)
        {
            return solid;
        }

        return AeroGlass.PanelFrost(solid);
    }

    /// <summary>
    /// Interpolates each channel linearly, with the amount clamped to [0, 1], and always returns an
    /// opaque color whatever the alpha of either input. For example, background R 20 and tint R 220
    /// at 0.3 give 20 + 200 × 0.3 = 80.
    /// </summary>
    private static Color BlendLaneColor(Color background, Color tint, double tintAmount)
    {
        var amount = Math.Clamp(tintAmount, 0, 1);
        return Color.FromArgb(
            255,
            (int)Math.Round(background.R + ((tint.R - background.R) * amount), MidpointRounding.AwayFromZero),
            (int)Math.Round(background.G + ((tint.G - background.G) * amount), MidpointRounding.AwayFromZero),
            (int)Math.Round(background.B + ((tint.B - background.B) * amount), MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// The description is rebuilt before clients are notified, so a screen reader that reads in
    /// response to the event gets the new text.
    /// </summary>
    private void NotifyAccessibleValueChanged()
    {
        UpdateAccessibleDescription();
        AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
    }

    private void UpdateAccessibleDescription()
    {
        var segments = BuildZoomSegments();
        var selectedIndex = SelectedZoomKeyframeIndex;
        // The unsigned cast turns -1 into a huge value, so one comparison rejects both "no
        // selection" and an out-of-range index.
        var selectedKeyframe = (uint)selectedIndex < (uint)_zoomKeyframes.Length
            ? _zoomKeyframes[selectedIndex]
            : null;
        // The description names the full movement, not just the selected waypoint.
        var selectedSegment = selectedKeyframe is null
            ? default(ZoomSegment)
            : segments.FirstOrDefault(segment => segment.PrimaryKeyframeId == selectedKeyframe.Id);
        // Zoom is described first when it is selected. Otherwise the other kinds are checked in a
        // fixed order, and each appended fragment begins with a space so it joins the base
        // sentence. A zoom keyframe that is not a segment's primary keyframe is described alone,
        // with its time and scale.
        var selectionDescription = selectedKeyframe is null
            ? SelectedTransitionId is { } selectedTransitionId
                ? BuildSelectedTransitionAccessibleText(selectedTransitionId)
                : SelectedIntroId is { } selectedIntroId
                    ? BuildSelectedIntroAccessibleText(selectedIntroId)
                    : SelectedRegionEffectId is { } selectedRegionEffectId
                        ? BuildSelectedEffectAccessibleText(selectedRegionEffectId)
                        : SelectedVideoClipId is { } selectedClipId
                            ? BuildSelectedVideoClipAccessibleText(selectedClipId)
                            : SelectedCaptionId is { } selectedCaptionId
                                ? BuildSelectedCaptionAccessibleText(selectedCaptionId)
                                : SelectedShortcutBadgeId is { } selectedShortcutId
                                    ? BuildSelectedShortcutAccessibleText(selectedShortcutId)
            : string.Empty
            : selectedSegment.PrimaryKeyframeId == Guid.Empty
                ? $" Selected {(selectedKeyframe.Origin == RecordingCameraKeyframeOrigin.Manual ? "manual" : "automatic")} zoom keyframe at {FormatTime(SourceToProjectTimestamp(selectedKeyframe.MediaTime100Nanoseconds))}, {selectedKeyframe.Scale:0.##}×."
                : $" Selected {(selectedSegment.IsManual ? "manual" : "automatic")} zoom from {FormatExactTimecode(SourceToProjectTimestamp(selectedSegment.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(selectedSegment.End100Nanoseconds))}, duration {FormatExactTimecode(selectedSegment.End100Nanoseconds - selectedSegment.Start100Nanoseconds)}. Drag either edge to retime it.";

        // The scroll hint is added only when the rows are taller than the area below the header.
        // The viewport height is kept at least 1.
        var verticalScrollInstruction = CalculateMaximumVerticalScroll(Math.Max(1, Height - HeaderHeight)) > 0
            ? " Use the mouse wheel over the timeline to scroll full-height track rows."
            : string.Empty;
        var cutToolInstruction = _cutToolActive
            ? " Cut tool active; click inside a video, zoom, or effect block to split it at that point."
            : string.Empty;
        var snappingInstruction = _magneticSnappingEnabled
            ? " Magnetic snapping is on; hold Shift while dragging to bypass nearby timeline edges. Frame alignment is always preserved."
            : " Magnetic snapping is off; drag edits still align to frame boundaries.";
        AccessibleDescription = $"Video timeline at {FormatTime(_currentPosition100Nanoseconds)} of {FormatTime(_duration100Nanoseconds)}. {_transitions.Length} transition(s), {(_introScene is null ? 0 : 1)} intro scene(s), {_videoClips.Length} video clip(s), {_captions.Length} caption(s), {segments.Count} zoom segment(s), {_shortcutBadges.Length} shortcut badge(s), and {_regionEffects.Length} timed effect(s). VIDEO gaps show the canvas background and silence source audio while preserving later timeline timing. Clip transitions are selectable as shaded bands inside VIDEO clips, with the TRANSITIONS track retained for the project entrance and secondary access. A selected transition exposes its inward duration handle; use Control+Up or Control+Down to move a selected clip transition to the previous or next clip boundary. Captions and shortcut badges can be selected and retimed by dragging either visible edge; hidden shortcut badges remain selectable. Each timed effect has its own track row. Use Up and Down to move between editable timeline items. Click or use Left, Right, Page Up, Page Down, Home, and End to seek.{snappingInstruction}{verticalScrollInstruction}{selectionDescription}{cutToolInstruction}";
    }

    /// <summary>
    /// Returns an empty string when the transition is gone or its range or boundary cannot be
    /// resolved, so the description simply leaves it out. The range here is already in project
    /// time, so no source conversion is applied.
    /// </summary>
    private string BuildSelectedTransitionAccessibleText(Guid transitionId)
    {
        var selected = _transitions.FirstOrDefault(item => item.Id == transitionId);
        if (selected is null ||
            !TryResolveTransitionProjectRange(selected, out var start, out var end) ||
            !TryResolveTransitionBoundary(selected, out var boundary))
        {
            return string.Empty;
        }

        // The draggable edge is the one facing away from the boundary: the left edge when the
        // transition ends at the boundary, the right edge otherwise.
        var inwardEdge = boundary.TransitionEndsAtBoundary ? "left" : "right";
        // The project entrance transition gets no move hint, because only clip-boundary
        // transitions can be moved with Control+Up or Control+Down.
        var movementInstruction = selected.BoundaryKind == RecordingTransitionBoundaryKind.PrimaryVideoEntrance
            ? string.Empty
            : " Use Control+Up or Control+Down to move it to the previous or next clip boundary.";
        return $" Selected transition {FormatTransitionLabel(selected)}, {FormatTransitionBoundaryLabel(selected)}, from {FormatExactTimecode(start)} to {FormatExactTimecode(end)}, duration {FormatExactTimecode(end - start)}. Drag the {inwardEdge} inward edge to change its duration.{movementInstruction}";
    }

    /// <summary>
    /// Produces text only when the intro scene exists, matches the selected id and HasTitleCard
    /// holds. TitleCardIsOutro chooses whether the title card is called an intro or an outro.
    /// </summary>
    private string BuildSelectedIntroAccessibleText(Guid introId)
    {
        if (_introScene is not { } introScene || introScene.Id != introId || !HasTitleCard)
        {
            return string.Empty;
        }

        var (start, end) = TitleCardRange();
        var role = TitleCardIsOutro ? "outro" : "intro";
        return $" Selected {FormatIntroPresetLabel(introScene.StyleId)} {role} from {FormatExactTimecode(start)} to {FormatExactTimecode(end)}, duration {FormatExactTimecode(end - start)}.";
    }

    /// <summary>
    /// Effect times are stored in source time, so start and end are mapped to project time for
    /// display. The duration is taken straight from the source difference.
    /// </summary>
    private string BuildSelectedEffectAccessibleText(Guid effectId)
    {
        var effect = _regionEffects.FirstOrDefault(item => item.Id == effectId);
        return effect is null
            ? string.Empty
            : $" Selected {effect.Kind.ToString().ToLowerInvariant()} effect from {FormatExactTimecode(SourceToProjectTimestamp(effect.Start100Nanoseconds))} to {FormatExactTimecode(SourceToProjectTimestamp(effect.End100NanosecondsExclusive))}, duration {FormatExactTimecode(effect.End100NanosecondsExclusive - effect.Start100Nanoseconds)}.";
    }
}
