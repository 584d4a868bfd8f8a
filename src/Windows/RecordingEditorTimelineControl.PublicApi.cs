/*
 * Public surface of a custom-painted, multi-lane timeline control. It takes recorder data either
 * as one snapshot or through per-lane properties, keeps its own array copies, and repaints on
 * change. ApplySnapshot replaces every lane together. It captures the old selection, the old zoom
 * index and the old block layout first, so that afterwards it can raise change events and animate
 * blocks from their old places. The individual setters follow a shorter order: store, invalidate,
 * refresh the accessible description, then normalize the selection against the new data. Painting,
 * hit-testing and tooltip details all read the same private fields and resolve a fresh layout on
 * each call.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Custom-painted multi-lane recording timeline.
/// </summary>
internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    /// <summary>
    /// Applies a recorder-generated snapshot as one consistent Timeline projection.
    /// Timeline's vertical scroll is a pure layout viewport and is deliberately preserved.
    /// </summary>
    public void ApplySnapshot(RecordingEditorTimelineSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // These three values are captured before any field changes, because the selection
        // comparison, the zoom-index comparison and the layout motion below all need the state
        // from before the update.
        RecordingEditorSelection? previousSelection = _selection;
        int previousZoomIndex = ResolveSelectedZoomKeyframeIndex();
        var previousItems = CollectTimelineItems();

        // A zero or negative frame duration becomes one tick (for example, 0 becomes 1), and a
        // negative duration becomes 0, so later frame maths never divides by zero or spans a
        // negative range.
        _frameDuration100Nanoseconds = Math.Max(1L, snapshot.FrameDuration100Nanoseconds);
        _duration100Nanoseconds = Math.Max(0L, snapshot.Duration100Nanoseconds);
        _projectTimeline = snapshot.ProjectTimeline;
        // The field is set directly rather than through SourceOffset100Nanoseconds, so no repaint
        // happens at this step; the single Invalidate at the end covers it.
        _sourceOffset100Nanoseconds = _projectTimeline.PreRollDuration;
        _introScene = snapshot.IntroScene;
        // ToArray builds a new array, so the control does not hold the snapshot's own collection
        // instance.
        _captions = snapshot.Captions.ToArray();
        ApplySubtitleSnapshot(snapshot.SubtitleCues);
        _transitions = snapshot.Transitions.ToArray();
        _timelineIndex = snapshot.TimelineIndex;
        _zoomKeyframes = snapshot.ZoomKeyframes.ToArray();
        _shortcutBadges = snapshot.ShortcutBadges.ToArray();
        _regionEffects = snapshot.RegionEffects.ToArray();
        _videoClips = snapshot.VideoClips.ToArray();
        ApplyLaneSnapshots(snapshot.Webcam, snapshot.Audio);
        _zoomSuggestions = snapshot.ZoomSuggestions.ToArray();
        // A hover target is reset to -1 only when it is above Length + 1; with 3 suggestions, a
        // target of 5 is reset while 4 is kept.
        if (_hoveredSuggestionTarget > _zoomSuggestions.Length + 1) _hoveredSuggestionTarget = -1;
        // The playhead is re-clamped after the duration is replaced, because a shorter recording
        // could leave it past the new end.
        _currentPosition100Nanoseconds = ClampTimestamp(_currentPosition100Nanoseconds);
        NormalizeHover();
        ClampVerticalScroll();
        // A pending transition drop target survives only if the rebuilt index still has a boundary
        // that resolves to the same cut.
        if (_transitionDropTarget is { } dropTarget && !_timelineIndex.Boundaries.Any(item => HasSameResolvedTransitionBoundary(item, dropTarget)))
            _transitionDropTarget = null;

        // The incoming selection is normalized only after every lane array is replaced, so it is
        // checked against the new data rather than the old.
        RecordingEditorSelection? normalizedSelection = NormalizeSelectionValue(snapshot.Selection);
        _selection = normalizedSelection;

        // Selection events fire only when the normalized selection differs from the captured one.
        // Visibility is ensured without refresh because Invalidate runs once below.
        if (previousSelection != normalizedSelection)
        {
            EnsureSelectionVisible(normalizedSelection, refresh: false);
            AccessibilityNotifyClients(AccessibleEvents.Selection, -1);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            RaiseCompatibilitySelectionEvents(previousSelection, normalizedSelection);
        }
        else if (normalizedSelection?.Kind == RecordingEditorSelectionKind.Zoom
                 && previousZoomIndex != ResolveSelectedZoomKeyframeIndex())
        {
            SelectedZoomKeyframeIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        // Eases every block from where it was to where it now is (built before mutation above).
        BeginLayoutMotion(previousItems);

        // Final notifications run after all state and the layout motion are in place, so that
        // listeners read the finished projection.
        UpdateAccessibleDescription();
        Invalidate();
        AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
        RaisePreferredHeightChangedIfNeeded();
    }

    /// <summary>
    /// Duration of one frame on the timeline; never less than one tick.
    /// </summary>
    public long FrameDuration100Nanoseconds
    {
        get => _frameDuration100Nanoseconds;
        // Assigning 0 or a negative value stores 1.
        set => _frameDuration100Nanoseconds = Math.Max(1L, value);
    }

    /// <summary>
    /// Master switch for drag-snapping to frame boundaries and neighbour edges.
    /// </summary>
    public bool MagneticSnappingEnabled
    {
        get => _magneticSnappingEnabled;
        set
        {
            // Assigning the current value returns early, with no repaint and no accessibility
            // update.
            if (_magneticSnappingEnabled == value) return;
            _magneticSnappingEnabled = value;
            // Turning snapping off also clears the live drag feedback flag, so the overlay stops
            // showing a magnetic snap straight away.
            if (!value) _dragFeedbackMagneticSnap = false;
            UpdateAccessibleDescription();
            Invalidate();
        }
    }

    /// <summary>Updates the Windows Forms drag-and-drop preview target to the nearest visible cut.</summary>
    public bool UpdateTransitionDropPreview(Point clientPoint, out RecordingResolvedTransitionBoundary target)
    {
        // The preview is marked active even when no cut resolves, so a later
        // ClearTransitionDropPreview still clears the flag and repaints.
        _transitionDropPreviewActive = true;
        bool resolved = TryResolveTransitionBoundaryTarget(ResolveLayout(), clientPoint, out target);
        // A failed resolve nulls the target, so painting never shows a stale cut from an earlier
        // drag position.
        _transitionDropTarget = resolved ? target : null;
        Invalidate();
        return resolved;
    }

    /// <summary>Clears the transition drop preview.</summary>
    public void ClearTransitionDropPreview()
    {
        // Nothing is active, so there is nothing to clear and no repaint is needed.
        if (!_transitionDropPreviewActive && _transitionDropTarget is null) return;
        _transitionDropPreviewActive = false;
        _transitionDropTarget = null;
        Invalidate();
    }

    /// <summary>Returns help-sized details for the block currently under a client point.</summary>
	    public string? GetDetailsAt(Point clientPoint)
	    {
        // A point outside the control returns null before any layout is built.
        if (!ClientRectangle.Contains(clientPoint)) return null;
        TimelineLayout layout = ResolveLayout();
        // Hit tests run in a fixed order: transition, intro, caption, zoom, shortcut, region
        // effect, video clip, then gap. The first match that also finds its item returns;
        // otherwise the next test is tried.
        if (TryHitTransition(layout, clientPoint, out Guid transitionId)
            && _transitions.FirstOrDefault(item => item.Id == transitionId) is { } transition
            && TryResolveTransitionProjectRange(transition, out long transitionStart, out long transitionEnd))
            return FormatTimelineRangeDetails(
                FormatTransitionLabel(transition) + " · " + FormatTransitionBoundaryLabel(transition),
                transitionStart, transitionEnd);
        // The intro range is already in project time, running from 0 to IntroDuration, so it is
        // not converted from source time like the other lanes.
        if (TryHitIntro(layout, clientPoint, out Guid introId)
            && _introScene is { } intro && intro.Id == introId)
            return FormatTimelineRangeDetails(
                FormatIntroPresetLabel(intro.StyleId) + " intro",
                0, _projectTimeline.IntroDuration);
        if (TryHitCaption(layout, clientPoint, out Guid captionId)
            && _captions.FirstOrDefault(item => item.Id == captionId) is { } caption)
            return FormatTimelineRangeDetails(
                "Caption · " + FormatFullCaptionText(caption.Text),
                SourceToProjectTimestamp(caption.Start100Nanoseconds),
                SourceToProjectTimestamp(caption.End100NanosecondsExclusive));
        // The index is bounds-checked before the array read, so a stale hit index cannot throw.
        if (TryHitZoom(layout, clientPoint, out int keyframeIndex)
            && keyframeIndex >= 0 && keyframeIndex < _zoomKeyframes.Length)
        {
            var keyframe = _zoomKeyframes[keyframeIndex];
            // The keyframe's zoom segment is found by matching keyframe ids, so the tooltip can
            // show the whole segment's range and scale.
            var segment = BuildZoomSegments().FirstOrDefault(candidate =>
                candidate.Keyframes.Any(item => item.Keyframe.Id == keyframe.Id));
            if (segment.PrimaryKeyframeId != Guid.Empty)
                return FormatTimelineRangeDetails(
                    $"{(segment.IsManual ? "Manual" : "Automatic")} {(segment.IsAeroBubble ? "Aero Bubble" : "zoom")} · {segment.Scale:0.##}×",
                    SourceToProjectTimestamp(segment.Start100Nanoseconds),
                    SourceToProjectTimestamp(segment.End100Nanoseconds));
            // When no segment is found, the single keyframe is described with its origin, scale
            // and exact timecode.
            return $"{(keyframe.Origin == RecordingCameraKeyframeOrigin.Manual ? "Manual" : "Automatic")} zoom keyframe · {keyframe.Scale:0.##}×\n"
                + $"At {FormatExactTimecode(SourceToProjectTimestamp(keyframe.MediaTime100Nanoseconds))}";
        }
        if (TryHitShortcut(layout, clientPoint, out Guid shortcutId)
            && _shortcutBadges.FirstOrDefault(item => item.Id == shortcutId) is { } shortcut)
            return FormatTimelineRangeDetails(
                "Shortcut · " + FormatShortcutBadgeLabel(shortcut) + (shortcut.Hidden ? " · hidden" : string.Empty),
                SourceToProjectTimestamp(shortcut.Start100Nanoseconds),
                SourceToProjectTimestamp(shortcut.End100NanosecondsExclusive));
        if (TryHitRegionEffect(layout, clientPoint, out Guid effectId)
            && _regionEffects.FirstOrDefault(item => item.Id == effectId) is { } effect)
            return FormatTimelineRangeDetails(
                $"{effect.Kind} effect",
                SourceToProjectTimestamp(effect.Start100Nanoseconds),
                SourceToProjectTimestamp(effect.End100NanosecondsExclusive));
        if (TryHitVideoClip(layout, clientPoint, out Guid clipId)
            && _videoClips.FirstOrDefault(item => item.Id == clipId) is { } videoClip)
            return FormatTimelineRangeDetails(
                "Video clip",
                SourceToProjectTimestamp(videoClip.Start100Nanoseconds),
                SourceEndToProjectTimestamp(videoClip.End100NanosecondsExclusive));
        if (TryHitVideoGap(layout, clientPoint, out TimelineGap gap))
            return FormatTimelineRangeDetails(
                "Gap — canvas background, silent audio · double-click to close it",
                SourceToProjectTimestamp(gap.Start100Nanoseconds),
                SourceToProjectTimestamp(gap.End100Nanoseconds));
        // Null means no block lies under the point.
        return null;
	    }

    /// <summary>Timeline displayed length before the intro block.</summary>
    public long SourceOffset100Nanoseconds
    {
        get => _sourceOffset100Nanoseconds;
        set
        {
            // Negative offsets clamp to 0, and an unchanged value skips both the repaint and the
            // accessibility update.
            long nextOffset = Math.Max(0L, value);
            if (_sourceOffset100Nanoseconds == nextOffset) return;
            _sourceOffset100Nanoseconds = nextOffset;
            Invalidate();
            UpdateAccessibleDescription();
        }
    }

    /// <summary>Full ordered project model used by lanes and playback time conversion.</summary>
    public RecordingProjectTimeline ProjectTimeline
    {
        get => _projectTimeline;
        set
        {
            _projectTimeline = value;
            // The pre-roll is routed through the offset property, so a repaint happens only when
            // the offset actually changes.
            SourceOffset100Nanoseconds = value.PreRollDuration;
        }
    }

    /// <summary>
    /// True while the cut tool is active.
    /// </summary>
    public bool CutToolActive
    {
        get => _cutToolActive;
        set
        {
            if (_cutToolActive == value) return;
            _cutToolActive = value;
            // The crosshair cursor shows while cutting, and the hand cursor shows otherwise.
            Cursor = value ? CrosshairCursor.For(this) : Cursors.Hand;
            Invalidate();
            UpdateAccessibleDescription();
        }
    }

    /// <summary>Source content duration represented by the timeline.</summary>
    public long Duration100Nanoseconds
    {
        get => _duration100Nanoseconds;
        set
        {
            var nextDuration = Math.Max(0L, value);
            if (_duration100Nanoseconds == nextDuration) return;
            _duration100Nanoseconds = nextDuration;
            // Shrinking the duration re-clamps the playhead into the new range.
            _currentPosition100Nanoseconds = ClampTimestamp(_currentPosition100Nanoseconds);
            Invalidate();
            NotifyAccessibleValueChanged();
        }
    }

    /// <summary>Current playback playhead position.</summary>
    public long CurrentPosition100Nanoseconds
    {
        get => _currentPosition100Nanoseconds;
        set
        {
            // The requested position is clamped first, so an out-of-range value that clamps to the
            // current position causes no repaint.
            var nextPosition = ClampTimestamp(value);
            if (_currentPosition100Nanoseconds == nextPosition) return;
            long previous = _currentPosition100Nanoseconds;
            _currentPosition100Nanoseconds = nextPosition;
            // Only the old and new playhead areas are invalidated, not the whole control.
            InvalidatePlayhead(previous);
            InvalidatePlayhead(nextPosition);
            NotifyAccessibleValueChanged();
        }
    }

    /// <summary>Gets or sets zoom keyframes ordered by source timestamp.</summary>
    public IReadOnlyList<RecordingCameraKeyframe> ZoomKeyframes
    {
        get => _zoomKeyframes;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            var previousSelection = _selection;
            // The previous selection and index are captured before the array is replaced, as in
            // ApplySnapshot.
            int previousZoomIndex = ResolveSelectedZoomKeyframeIndex();
            _zoomKeyframes = value.ToArray();
            NormalizeHover();
            Invalidate();
            UpdateAccessibleDescription();
            NormalizeSelection();
            // The index event fires only when the selection itself is unchanged, still a zoom, and
            // its resolved index moved.
            if (previousSelection == _selection
                && _selection is { Kind: RecordingEditorSelectionKind.Zoom }
                && previousZoomIndex != ResolveSelectedZoomKeyframeIndex())
                SelectedZoomKeyframeIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Gets or sets Blur and Highlight region effects.</summary>
    public IReadOnlyList<RecordingRegionEffect> RegionEffects
    {
        get => _regionEffects;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _regionEffects = value.ToArray();
            // The vertical scroll is re-clamped against the new content before the repaint.
            ClampVerticalScroll();
            Invalidate();
            UpdateAccessibleDescription();
            NormalizeSelection();
            // If a region effect is still selected after normalization, it is scrolled into view.
            if (SelectedRegionEffectId is { } effectId)
                EnsureRegionEffectVisible(effectId, refresh: true);
        }
    }

    public RecordingIntroScene? IntroScene
    {
        get => _introScene;
        set
        {
            _introScene = value;
            // The project timeline is rebuilt from the new intro before painting and before the
            // selection is normalized.
            RefreshProjectTimeline();
            Invalidate();
            UpdateAccessibleDescription();
            NormalizeSelection();
        }
    }

    /// <summary>Gets or sets captions ordered by source timestamp.</summary>
	    public IReadOnlyList<RecordingCaptionEdit> Captions
	    {
	        get => _captions;
	        set
	        {
	            ArgumentNullException.ThrowIfNull(value);
	            // Sorting by start, then end, then id gives a stable, deterministic order even
	            // when captions share the same times.
	            _captions = value
	                .OrderBy(item => item.Start100Nanoseconds)
	                .ThenBy(item => item.End100NanosecondsExclusive)
	                .ThenBy(item => item.Id)
	                .ToArray();
            ClampVerticalScroll();
            Invalidate();
	        UpdateAccessibleDescription();
            NormalizeSelection();
        }
    }

    /// <summary>Gets or sets cross-fade transitions ordered by project position.</summary>
    public IReadOnlyList<RecordingTransitionEdit> Transitions
    {
        get => _transitions;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _transitions = value.ToArray();
            // The timeline index takes the new transitions before the project timeline is
            // refreshed from it.
            _timelineIndex = _timelineIndex.WithTransitions(_transitions);
            RefreshProjectTimeline();
            ClampVerticalScroll();
            Invalidate();
            UpdateAccessibleDescription();
            NormalizeSelection();
        }
    }

    /// <summary>Gets or sets keyboard shortcut badges ordered by source timestamp.</summary>
    public IReadOnlyList<RecordingShortcutBadgeEdit> ShortcutBadges
    {
        get => _shortcutBadges;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The same start, end and id ordering as captions keeps badge order deterministic.
            _shortcutBadges = value
                .OrderBy(item => item.Start100Nanoseconds)
                .ThenBy(item => item.End100NanosecondsExclusive)
                .ThenBy(item => item.Id)
                .ToArray();
            ClampVerticalScroll();
            Invalidate();
            UpdateAccessibleDescription();
            NormalizeSelection();
        }
    }

    /// <summary>Gets or sets contiguous video clips ordered by source timestamp.</summary>
    public IReadOnlyList<RecordingVideoClip> VideoClips
    {
        get => _videoClips;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _videoClips = value.ToArray();
            // Only when the project timeline has segments are the current sequenced clip ids kept,
            // so that the rebuilt index reuses them; otherwise null is passed.
            Guid[]? materializedSegments = _projectTimeline.Segments is null ? null : [.. _timelineIndex.SequencedClips.Select(item => item.Id)];
            // The index is rebuilt from the source duration and the new clips, and then the
            // existing transitions are applied again.
            _timelineIndex = RecordingTimelineIndex.Create(
                SourceDuration100Nanoseconds,
                _videoClips,
                materializedSegments).WithTransitions(_transitions);
            Invalidate();
            UpdateAccessibleDescription();
            NormalizeSelection();
        }
    }

    /// <summary>Gets or sets the single selected block across every modern lane.</summary>
    public RecordingEditorSelection? Selection
    {
        get => _selection;
        set => SetSelection(value);
    }

    /// <summary>Compatibility selected Zoom keyframe index. Assigning switches Selection to Zoom.</summary>
    public int SelectedZoomKeyframeIndex
    {
        // The index is resolved from the current selection on each read, not stored separately.
        get => ResolveSelectedZoomKeyframeIndex();
        set => SetSelectedZoomKeyframeIndex(value);
    }

    /// <summary>Compatibility selected transition id. Assigning switches Selection to Transition.</summary>
    public Guid? SelectedTransitionId
    {
        // GetSelectedId yields the id only while the single selection is of the given kind.
        get => GetSelectedId(RecordingEditorSelectionKind.Transition);
        set => SetCompatibilitySelection(RecordingEditorSelectionKind.Transition, value);
    }

    /// <summary>Compatibility selected intro id. Assigning switches Selection to Intro.</summary>
    public Guid? SelectedIntroId
    {
        get => GetSelectedId(RecordingEditorSelectionKind.Intro);
        set => SetCompatibilitySelection(RecordingEditorSelectionKind.Intro, value);
    }

    public Guid? SelectedRegionEffectId
    {
        get => GetSelectedId(RecordingEditorSelectionKind.RegionEffect);
        set => SetCompatibilitySelection(RecordingEditorSelectionKind.RegionEffect, value);
    }

    public Guid? SelectedVideoClipId
    {
        get => GetSelectedId(RecordingEditorSelectionKind.VideoClip);
        set => SetCompatibilitySelection(RecordingEditorSelectionKind.VideoClip, value);
    }

    public Guid? SelectedCaptionId
    {
        get => GetSelectedId(RecordingEditorSelectionKind.Caption);
        set => SetCompatibilitySelection(RecordingEditorSelectionKind.Caption, value);
    }

    public Guid? SelectedShortcutBadgeId
    {
        get => GetSelectedId(RecordingEditorSelectionKind.ShortcutBadge);
        set => SetCompatibilitySelection(RecordingEditorSelectionKind.ShortcutBadge, value);
    }

    /// <summary>Supplies current color tokens; preview surfaces keep a dark recording aesthetic.</summary>
    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        // The control's own colors follow the palette, and the next paint uses the stored theme.
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        Invalidate();
    }

    protected override void OnVisibleChanged(EventArgs eventArgs)
    {
        base.OnVisibleChanged(eventArgs);
        // When hidden, the settle animation is completed, not cancelled, and motion ends without a
        // repaint, so nothing resumes from a stale frame.
        if (!Visible)
        {
            _settleAnimation?.Complete();
            EndSettleSprite();
            EndLayoutMotion(repaint: false);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // On disposal the animation is cancelled and dropped. The fonts and the paint cache
            // are released afterwards, because teardown may still touch them.
            _settleAnimation?.Cancel();
            _settleAnimation = null;
            EndSettleSprite();
            EndLayoutMotion(repaint: false);
            _trackHeaderFont.Dispose();
            _trackHeaderDrawFont?.Dispose();
            _blockLabelFont.Dispose();
            _blockTagFont.Dispose();
            _paintCache.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        base.OnPaint(eventArgs);

        Graphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // The background is filled only when glass painting did not happen.
        _paintOnGlass = AeroGlass.PaintFrostBehind(this, graphics, _theme.PanelBottom);
        if (!_paintOnGlass)
            graphics.FillRectangle(_paintCache.Brush(_theme.PanelBottom), eventArgs.ClipRectangle);
        TimelinePaintColors colors = ResolvePaintColors();
        TimelineLayout layout = ResolveLayout();
        DrawHeader(graphics, layout, colors);
        // Lanes are clipped to the rows viewport, so scrolled rows cannot draw over the header.
        // Track headers and overlays are drawn after the restore, so they sit on top.
        GraphicsState rowsState = graphics.Save();
        graphics.SetClip(layout.RowsViewport, CombineMode.Intersect);
        // While the selection tween is below 1, the selected zoom fill is blended from the normal
        // fill; in high-contrast mode the plain colors are used.
        TimelinePaintColors trackColors = _selectionTween is { Value: < 1F } tween && !SystemInformation.HighContrast
            ? colors with { SelectedZoomFill = UiMotion.Blend(colors.ZoomFill, colors.SelectedZoomFill, tween.Value) }
            : colors;
        DrawVideoTrack(graphics, layout, trackColors);
        DrawAudioTrack(graphics, layout, trackColors);
        DrawWebcamTrack(graphics, layout, trackColors);
        DrawTransitionTrack(graphics, layout, trackColors);
        DrawTransitionCutAffordance(graphics, layout, trackColors);
        DrawSubtitleTrack(graphics, layout, trackColors);
        DrawIntroTrack(graphics, layout, trackColors);
        DrawCaptionTrack(graphics, layout, trackColors);
        DrawZoomTrack(graphics, layout, trackColors);
        DrawShortcutTrack(graphics, layout, trackColors);
        DrawEffectTracks(graphics, layout, trackColors);
        // The playhead uses the unblended colors, so the tween never tints it.
        DrawPlayhead(graphics, layout, colors);
        graphics.Restore(rowsState);
        DrawTrackHeaders(graphics, layout, colors);
        DrawVerticalScrollIndicator(graphics, layout, colors);
        DrawEdgeDragFeedback(graphics, layout, colors);

        // The focus rectangle is inset 2 pixels inside the client area.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -2, -2));
        // Layout motion finishes after every lane is drawn, so it sees this frame's final paint.
        FinishLayoutMotionPaint();
    }

    /// <summary>Lane action buttons precede shared timeline commands.</summary>
    private bool TryHandleTimelinePress(TimelineLayout layout, MouseEventArgs eventArgs)
    {
        // Lane action buttons take the press first; if one handles it, no gap close or cut
        // happens.
        if (TryHandleTrackActionPointer(layout, eventArgs.Location)) return true;
        // Double click on a gap closes it.
        if (eventArgs.Clicks >= 2 && GapCloseRequested is not null
            && TryHitVideoGap(layout, eventArgs.Location, out var gap))
        {
            GapCloseRequested(this, new RecordingTimelineGapCloseRequestedEventArgs(
                gap.Start100Nanoseconds, gap.End100Nanoseconds));
            return true;
        }
        // Without the cut tool the press is left to other handling; with it, any remaining press
        // requests a cut and is consumed.
        if (!_cutToolActive) return false;
        RequestTimelineCut(layout, eventArgs.Location);
        return true;
    }
}
