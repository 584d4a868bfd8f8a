/*
 * Fits the studio preview to the source aspect ratio and places its overlay indicators, scales and
 * scrolls the timeline inside its scrolling viewport, builds and lays out the inspector card
 * stack, reacts to timeline selection and hover, and generates or clears automatic zooms. Timeline
 * zoom runs from StepStudioTimelineScale through SetStudioTimelineScale into
 * ApplyStudioTimelineScale, all sharing _studioTimelineScalePercent and the viewport scroll
 * offset. Inspector layout is cached on _studioInspectorLayoutWidth, which
 * RelayoutStudioInspectorCards resets to force a pass. Zoom generation and its preview count
 * follow the same rule: generated keyframes whose segments overlap a manual segment are dropped,
 * and manual keyframes are always kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Letterboxes the preview inside the host's padded client area. Example: source 1920x1080 in
    /// an 800x400 area gives height round(800/1.778)=450, which is over 400, so height becomes 400
    /// and width round(400*1.778)=711, centred with a left offset of (800-711)/2=44.
    /// </summary>
    private void LayoutStudioPreviewFrame(Control previewHost)
    {
        // Max(1, ...) keeps a zero-sized source from dividing by zero or producing an infinite
        // aspect.
        double sourceAspect = Math.Max(1, _source.Width) / (double)Math.Max(1, _source.Height);
        int availableWidth = Math.Max(1, previewHost.ClientSize.Width - previewHost.Padding.Horizontal);
        int availableHeight = Math.Max(1, previewHost.ClientSize.Height - previewHost.Padding.Vertical);
        int width = availableWidth;
        int height = (int)Math.Round(width / sourceAspect, MidpointRounding.AwayFromZero);
        if (height > availableHeight)
        {
            height = availableHeight;
            width = (int)Math.Round(height * sourceAspect, MidpointRounding.AwayFromZero);
        }

        // Rounding in the width/height swap can overshoot the available space by a pixel, so both
        // are clamped back into range and kept at least 1.
        width = Math.Clamp(width, 1, availableWidth);
        height = Math.Clamp(height, 1, availableHeight);
        _preview.SetBounds(
            previewHost.Padding.Left + (availableWidth - width) / 2,
            previewHost.Padding.Top + (availableHeight - height) / 2,
            width,
            height);
        // The zoom focus indicator is pinned 12 px inside the preview's top-right corner, and its
        // width is capped so that at least 24 px of the frame stays beside it.
        if (_zoomFocusStageIndicator is not null)
        {
            int indicatorWidth = Math.Min(
                StudioPx(_zoomFocusIndicatorWidth),
                Math.Max(1, width - StudioPx(24)));
            _zoomFocusStageIndicator.SetBounds(
                _preview.Right - indicatorWidth - StudioPx(12),
                _preview.Top + StudioPx(12),
                indicatorWidth,
                StudioPx(30));
            _zoomFocusStageIndicator.BringToFront();
        }

        // The mode indicator is centred horizontally at the same top inset and is only raised
        // above the preview while it is visible.
        ModernActionButton modeIndicator = _studioModeIndicator;
        if (modeIndicator is not null)
        {
            int modeWidth = Math.Min(
                StudioPx(_studioModeIndicatorWidthDip),
                Math.Max(1, width - StudioPx(24)));
            modeIndicator.SetBounds(
                _preview.Left + (width - modeWidth) / 2,
                _preview.Top + StudioPx(12),
                modeWidth,
                StudioPx(30));
            if (modeIndicator.Visible)
            {
                modeIndicator.BringToFront();
            }
        }
    }

    /// <summary>
    /// Scales the timeline by 125% per step. Ceiling on the way up and floor on the way down make
    /// each step move by at least one percent unless the clamp in SetStudioTimelineScale stops it
    /// (1 becomes 2, 2 becomes 1). With anchorX, the anchor point stays at the same place in the
    /// viewport: width 1000 to 1250, anchor 400, scroll 200 gives offset 200, new anchor 500, new
    /// scroll 300.
    /// </summary>
    private void StepStudioTimelineScale(int direction, int? anchorX = null)
    {
        // A zero direction or a timeline that is not yet built leaves everything unchanged.
        if (_studioTimeline is null || _studioTimelineViewport is null || direction == 0)
        {
            return;
        }

        int previousWidth = Math.Max(1, _studioTimeline.Width);
        // Reading AutoScrollPosition yields negative coordinates in WinForms, so it is negated to
        // get a positive offset.
        int previousScroll = -_studioTimelineViewport.AutoScrollPosition.X;
        int factor = 125;
        int requested = direction > 0
            ? (int)Math.Ceiling(_studioTimelineScalePercent * (factor / 100d))
            : (int)Math.Floor(_studioTimelineScalePercent / (factor / 100d));
        SetStudioTimelineScale(requested);

        int newWidth = Math.Max(1, _studioTimeline.Width);
        // anchorX is in timeline coordinates, so subtracting the old scroll gives its position
        // within the visible viewport.
        if (anchorX.HasValue)
        {
            int anchor = anchorX.Value;
            int offsetInViewport = anchor - previousScroll;
            int anchorInTimeline = (int)Math.Round(anchor * (newWidth / (double)previousWidth));
            _studioTimelineViewport.AutoScrollPosition = new Point(
                Math.Max(0, anchorInTimeline - offsetInViewport),
                0);
        }
        else
        {
            // With no anchor, such as a keyboard or button step, the view recentres on the
            // playhead.
            CenterStudioTimelineOnPlayhead();
        }
    }

    /// <summary>
    /// Each wheel event moves the view by one eighth of the viewport width, and the sign of the
    /// delta picks the direction; a positive delta scrolls toward the start, and the offset is
    /// floored at 0.
    /// </summary>
    private void ScrollStudioTimelineHorizontally(int wheelDelta)
    {
        if (_studioTimelineViewport is null)
        {
            return;
        }

        int current = -_studioTimelineViewport.AutoScrollPosition.X;
        int step = Math.Max(1, _studioTimelineViewport.ClientSize.Width / 8);
        _studioTimelineViewport.AutoScrollPosition = new Point(
            Math.Max(0, current - Math.Sign(wheelDelta) * step), 0);
    }

    /// <summary>
    /// The scale is clamped to the range from RecordingHistoryLimit to
    /// StudioTimelineMaximumScalePercent before it is stored, mirrored into the scale control and
    /// applied.
    /// </summary>
    private void SetStudioTimelineScale(int percent)
    {
        int clamped = Math.Clamp(
            percent,
            RecordingHistoryLimit,
            StudioTimelineMaximumScalePercent);
        _studioTimelineScalePercent = clamped;
        // The control is written only when its value differs, so setting it to the value it
        // already shows is avoided.
        if (_studioTimelineScale is not null && _studioTimelineScale.Value != clamped)
        {
            _studioTimelineScale.Value = clamped;
        }

        // At the minimum scale the timeline is no wider than the viewport, so the scroll offset is
        // reset to the origin.
        if (clamped == RecordingHistoryLimit && _studioTimelineViewport is not null)
        {
            _studioTimelineViewport.AutoScrollPosition = Point.Empty;
        }

        ApplyStudioTimelineScale();
    }

    /// <summary>
    /// Resizes the timeline to the viewport width times the scale percentage, never narrower than
    /// the viewport (viewport 800 at 150% gives 1200), and then restores the previous scroll offset
    /// as far as the new width allows.
    /// </summary>
    private void ApplyStudioTimelineScale()
    {
        if (_studioTimeline is null || _studioTimelineViewport is null)
        {
            return;
        }

        Panel viewport = _studioTimelineViewport;
        int viewportWidth = Math.Max(1, viewport.Width);
        int width = Math.Max(
            viewportWidth,
            (int)Math.Round(
                viewportWidth * (_studioTimelineScalePercent / 100d),
                MidpointRounding.AwayFromZero));
        // When the timeline will be wider than the viewport, a horizontal scrollbar is expected,
        // so its DPI-aware height is taken off the timeline height to keep it from also needing
        // vertical scrolling.
        int horizontalScrollbarThickness =
            SystemInformation.GetHorizontalScrollBarHeightForDpi(viewport.DeviceDpi);
        bool horizontalScrollbarPossible = width > viewportWidth;
        int viewportHeight = Math.Max(
            1,
            viewport.Height - (horizontalScrollbarPossible ? horizontalScrollbarThickness : 0));
        // The offset is captured before the scroll is reset, because resizing the content while
        // scrolled would shift it.
        int preservedScroll = -viewport.AutoScrollPosition.X;

        viewport.SuspendLayout();
        viewport.AutoScrollPosition = Point.Empty;
        // A stray vertical bar, or a horizontal bar that the new width no longer needs, is cleared
        // by switching AutoScroll off and back on around the resize.
        if (viewport.VerticalScroll.Visible ||
            (viewport.HorizontalScroll.Visible && !horizontalScrollbarPossible))
        {
            viewport.AutoScroll = false;
        }

        _studioTimeline.SetBounds(0, 0, width, viewportHeight);
        viewport.AutoScrollMinSize = new Size(width, 0);
        viewport.AutoScroll = true;
        viewport.ResumeLayout(performLayout: true);

        // The restored offset is clamped to the new scroll range: a preserved 600 with width 1200
        // and viewport 800 becomes 400. A zero target is skipped because the scroll is already at
        // the origin.
        int target = Math.Clamp(preservedScroll, 0, Math.Max(0, width - viewportWidth));
        if (target > 0)
        {
            _studioTimelineViewport.AutoScrollPosition = new Point(target, 0);
        }

        QueueStudioTimelineCellHeight();
    }

    /// <summary>
    /// Scrolls so the playhead sits mid-viewport. Example: width 2000 with the playhead at half the
    /// duration gives x 1000; a viewport 800 wide gives target 600, within the maximum of 1200.
    /// </summary>
    private void CenterStudioTimelineOnPlayhead()
    {
        if (_studioTimeline is null || _studioTimelineViewport is null)
        {
            return;
        }

        // Max(1L, ...) guards an empty project, and the clamp keeps a position past the end from
        // scrolling beyond the timeline.
        long duration = Math.Max(1L, ProjectDuration100Nanoseconds());
        double fraction = Math.Clamp(
            _studioTimeline.CurrentPosition100Nanoseconds / (double)duration, 0d, 1d);
        int playheadX = (int)Math.Round(_studioTimeline.Width * fraction, MidpointRounding.AwayFromZero);
        int maximum = Math.Max(
            0, _studioTimeline.Width - _studioTimelineViewport.ClientSize.Width);
        int target = Math.Clamp(
            playheadX - _studioTimelineViewport.ClientSize.Width / 2,
            0,
            maximum);
        _studioTimelineViewport.AutoScrollPosition = new Point(target, 0);
    }

    /// <summary>
    /// Builds every inspector card and stacks the non-null ones, hidden, in a top-down panel that
    /// does not wrap. The order of the cards array, not the order they are built in, decides their
    /// on-screen order (output before filter).
    /// </summary>
    private void BuildStudioInspector()
    {
        _canvasInspectorCard = BuildCanvasInspectorCard();
        _zoomTrackInspectorCard = BuildZoomTrackInspectorCard();
        _zoomInspectorCard = BuildZoomInspectorCard();
        _regionInspectorCard = BuildRegionInspectorCard();
        _trimInspectorCard = BuildTrimInspectorCard();
        _motionInspectorCard = BuildMotionInspectorCard();
        _tilt3DInspectorCard = BuildTilt3DInspectorCard();
        _audioInspectorCard = BuildAudioInspectorCard();
        _filterInspectorCard = BuildFilterInspectorCard();
        _outputInspectorCard = BuildOutputInspectorCard();
        _styleInspectorCard = BuildVideoStyleInspectorCard();
        _cursorInspectorCard = BuildCursorInspectorCard();
        _shortcutInspectorCard = BuildShortcutInspectorCard();
        _redactionInspectorCard = BuildRedactionInspectorCard();
        _introInspectorCard = BuildIntroInspectorCard();
        _captionInspectorCard = BuildCaptionInspectorCard();
        _transitionInspectorCard = BuildTransitionInspectorCard();
        _webcamInspectorCard = BuildWebcamInspectorCard();
        var body = new MouseStableFlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = false,
            BackColor = _theme.Card,
            Padding = StudioPad(8, 6, 8, 0),
            Margin = Padding.Empty,
            AccessibleName = "Video editor settings",
        };
        RecordingThemeRoles.SetThemeRole(body, RecordingThemeRole.Card);
        Panel[] cards =
        [
            _canvasInspectorCard,
            _zoomTrackInspectorCard,
            _zoomInspectorCard,
            _regionInspectorCard,
            _trimInspectorCard,
            _motionInspectorCard,
            _tilt3DInspectorCard,
            _audioInspectorCard,
            _outputInspectorCard,
            _filterInspectorCard,
            _styleInspectorCard,
            _cursorInspectorCard,
            _shortcutInspectorCard,
            _redactionInspectorCard,
            _introInspectorCard,
            _captionInspectorCard,
            _transitionInspectorCard,
            _webcamInspectorCard,
        ];
        foreach (Panel card in cards)
        {
            if (card is null)
            {
                continue;
            }

            // Cards start hidden; ShowStudioInspectorCard decides which one appears.
            card.Visible = false;
            body.Controls.Add(card);
        }

        _studioInspectorBody = body;
        // Only visible cards are re-laid out on resize, so hidden cards pay no layout cost until
        // shown.
        body.SizeChanged += (_, _) =>
        {
            foreach (Control control in body.Controls)
            {
                if (control is Panel card && control.Visible)
                {
                    ApplyStudioCardLayout(card);
                }
            }
        };
        // The same padding as the initializer is also wrapped in an action handed to
        // StudioMetrics, so the StudioPad values can be recomputed by that call.
        StudioMetrics(new Action(() => body.Padding = StudioPad(8, 6, 8, 0)));
        BuildStudioPopover(body);
    }

    /// <summary>
    /// Creates the shared studio tooltip on first use and caches it. The theme is passed as a
    /// function, so the tooltip reads whatever theme is current when it needs it.
    /// </summary>
    private ToolTip EnsureStudioToolTip()
    {
        if (_studioToolTip is not null)
        {
            return _studioToolTip;
        }

        ToolTip toolTip = GaldaVioToolTip.Create(
            () => _theme,
            350,
            6500);
        _studioToolTip = toolTip;
        return toolTip;
    }

    /// <summary>
    /// Matches the card by reference against each inspector field and returns that card's row
    /// layout. A panel that is none of them returns null.
    /// </summary>
    private InspectorRowLayout? GetStudioInspectorRowLayout(Panel card)
    {
        if (card == _styleInspectorCard)
        {
            return _styleRowLayout;
        }

        if (card == _cursorInspectorCard)
        {
            return _cursorRowLayout;
        }

        if (card == _audioInspectorCard)
        {
            return _audioRowLayout;
        }

        if (card == _outputInspectorCard)
        {
            return _outputRowLayout;
        }

        if (card == _trimInspectorCard)
        {
            return _trimRowLayout;
        }

        if (card == _motionInspectorCard)
        {
            return _motionRowLayout;
        }

        if (card == _tilt3DInspectorCard)
        {
            return _tilt3DRowLayout;
        }

        if (card == _canvasInspectorCard)
        {
            return _canvasRowLayout;
        }

        if (card == _shortcutInspectorCard)
        {
            return _shortcutRowLayout;
        }

        if (card == _redactionInspectorCard)
        {
            return _redactionRowLayout;
        }

        if (card == _transitionInspectorCard)
        {
            return _transitionRowLayout;
        }

        if (card == _captionInspectorCard)
        {
            return _captionRowLayout;
        }

        if (card == _introInspectorCard)
        {
            return _introRowLayout;
        }

        if (card == _zoomTrackInspectorCard)
        {
            return _zoomTrackRowLayout;
        }

        if (card == _zoomInspectorCard)
        {
            return _zoomRowLayout;
        }

        if (card == _regionInspectorCard)
        {
            return _regionRowLayout;
        }

        if (card == _filterInspectorCard)
        {
            return _filterRowLayout;
        }

        return card == _webcamInspectorCard ? _webcamRowLayout : null;
    }

    /// <summary>
    /// Gives every card's row layout the same content width, skipping the pass when the client
    /// width has not changed since the last one. Example: client 300 with horizontal padding 16
    /// gives 282, unless StudioPx(180) is larger.
    /// </summary>
    private void LayoutStudioInspectorCards(FlowLayoutPanel body)
    {
        if (_studioInspectorLayoutWidth == body.ClientSize.Width)
        {
            return;
        }

        _studioInspectorLayoutWidth = body.ClientSize.Width;
        int width = Math.Max(
            StudioPx(180),
            body.ClientSize.Width - body.Padding.Horizontal - 2);
        Panel?[] cards =
        [
            _canvasInspectorCard,
            _styleInspectorCard,
            _zoomTrackInspectorCard,
            _zoomInspectorCard,
            _regionInspectorCard,
            _trimInspectorCard,
            _motionInspectorCard,
            _tilt3DInspectorCard,
            _audioInspectorCard,
            _outputInspectorCard,
            _filterInspectorCard,
            _cursorInspectorCard,
            _shortcutInspectorCard,
            _redactionInspectorCard,
            _introInspectorCard,
            _captionInspectorCard,
            _transitionInspectorCard,
            _webcamInspectorCard,
        ];
        foreach (Panel? card in cards)
        {
            // Cards whose builder returned null are skipped, as are cards with no row layout.
            if (card is null)
            {
                continue;
            }

            InspectorRowLayout? layout = GetStudioInspectorRowLayout(card);
            layout?.Apply(width);
        }
    }

    /// <summary>
    /// Resetting the cached width to -1 can never equal a real client width, so the next layout
    /// always runs.
    /// </summary>
    private void RelayoutStudioInspectorCards()
    {
        if (_studioInspectorBody is null)
        {
            return;
        }

        _studioInspectorLayoutWidth = -1;
        LayoutStudioInspectorCards(_studioInspectorBody);
    }

    /// <summary>
    /// Pushes a new timeline selection into every inspector, then picks which card and tool mode to
    /// show. The synchronizing flag stops a selection set from code from feeding back into this
    /// handler.
    /// </summary>
    private void OnStudioTimelineSelectionChanged()
    {
        if (_studioTimeline is null || _synchronizingStudioTimelineSelection)
        {
            return;
        }

        // Any pending caption recomposition is flushed first so the inspectors refresh against
        // up-to-date captions.
        FlushPendingStudioCaptionRecomposition();
        RecordingEditorSelection? selection = _studioTimeline.Selection;
        // A transition draft belongs to the old selection, so moving away stops its audition and
        // discards the draft before _studioSelection changes.
        if (_transitionTargetBoundary.HasValue && _studioSelection != selection)
        {
            StopStudioTransitionAudition(queueSavedPreview: false);
            ClearStudioTransitionDraftState();
        }
        _studioSelection = selection;
        RefreshStudioZoomInspector();
        RefreshStudioRegionSummary();
        RefreshStudioShortcutInspector();
        RefreshStudioRedactionInspector();
        RefreshStudioIntroInspector();
        RefreshStudioCaptionInspector();
        RefreshStudioTransitionInspector();

        // With nothing selected, the canvas card is the default inspector.
        if (!_studioSelection.HasValue)
        {
            ShowStudioInspectorCard(_canvasInspectorCard);
            return;
        }

        RecordingEditorSelection selected = _studioSelection.Value;
        if (selected.Kind == RecordingEditorSelectionKind.Transition)
        {
            SetStudioToolMode(RecordingEditorToolMode.Transition);
        }
        ShowStudioSelectionInspector();
        // Only manual zooms switch to the zoom tool. The status text differs for an Aero Bubble
        // that follows the cursor, a fixed bubble, and a plain manual zoom.
        if (selected.Kind == RecordingEditorSelectionKind.Zoom)
        {
            RecordingCameraSegment? zoom = GetSelectedStudioZoomSegment();
            if (zoom?.IsManual == true)
            {
                SetStudioToolMode(RecordingEditorToolMode.Zoom);
                _status.Text = SelectedStudioZoomAeroBubble() is { } bubble
                    ? bubble.FollowCursor
                        ? "Aero Bubble selected. It follows the cursor; drag its edge on the video to resize it."
                        : "Aero Bubble selected. Drag the bubble on the video to move it, its edge to resize it."
                    : "Manual zoom selected. Click on the video to set its area; drag its edges on the timeline to retime it.";
            }
        }
    }

    /// <summary>
    /// Hover details are suppressed while the cut tool is active or the timeline holds mouse
    /// capture during a drag, and the tooltip is rewritten only when the text changes by ordinal
    /// comparison.
    /// </summary>
    private void UpdateStudioTimelineHoverDetails(Point location)
    {
        if (_studioTimeline is null)
        {
            return;
        }

        string? details = _studioCutToolActive || _studioTimeline.Capture
            ? null
            : _studioTimeline.GetDetailsAt(location);
        if (string.Equals(_studioTimelineHoverDetails, details, StringComparison.Ordinal))
        {
            return;
        }

        _studioTimelineHoverDetails = details;
        GaldaVioToolTip.SetDynamicText(EnsureStudioToolTip(), _studioTimeline, details);
    }

    /// <summary>
    /// Does nothing when no details are showing, so repeated mouse-leave events do not touch the
    /// tooltip.
    /// </summary>
    private void ClearStudioTimelineHoverDetails()
    {
        if (_studioTimeline is null || _studioTimelineHoverDetails is null)
        {
            return;
        }

        _studioTimelineHoverDetails = null;
        GaldaVioToolTip.SetDynamicText(EnsureStudioToolTip(), _studioTimeline, null);
    }

    /// <summary>
    /// Sets the generate button's enabled state, text and accessible name, and the help text, from
    /// three counts: existing automatic segments, current suggestions, and the automatic segments a
    /// generation would keep.
    /// </summary>
    private void RefreshStudioZoomTrackInspector()
    {
        if (_generateZooms is null || _zoomTrackHelp is null)
        {
            return;
        }

        int existingAutomaticCount = _state.CameraTrack.BuildSegments(_source.Duration100Nanoseconds)
            .Count(segment => !segment.IsManual);
        IReadOnlyList<RecordingTimelineZoomKeyframe> suggestions =
            BuildCurrentAutomaticStudioZoomSuggestions();
        int candidateCount = suggestions.Count;
        // The simulated merge runs only when there are no automatic segments yet; otherwise the
        // existing count is shown directly.
        int prospectiveCount = existingAutomaticCount > 0
            ? existingAutomaticCount
            : CountProspectiveAutomaticStudioZooms(suggestions);
        int countForWording = existingAutomaticCount > 0 ? existingAutomaticCount : prospectiveCount;
        // A count of exactly one uses StudioZoomSectionMain as the noun, and any other count uses
        // "zooms".
        string word = countForWording == 1 ? StudioZoomSectionMain : "zooms";
        // The button stays usable with no suggestions as long as there are automatic zooms to
        // clear.
        _generateZooms.Enabled = _recordingEditingEnabled && (candidateCount > 0
            || existingAutomaticCount > 0);
        // The precedence is: Clear when automatic zooms exist but no suggestions remain, then
        // Regenerate N, then Generate N, then a generic label.
        _generateZooms.Text = existingAutomaticCount > 0 && candidateCount == 0
            ? "Clear automatic zooms"
            : existingAutomaticCount > 0
                ? $"Regenerate {existingAutomaticCount} {word}"
                : prospectiveCount > 0 ? $"Generate {prospectiveCount} {word}" : "Generate zooms";
        _generateZooms.AccessibleName = existingAutomaticCount > 0 && candidateCount == 0
            ? "Clear automatic zooms outside the current retained video clips"
            : candidateCount == 0
                ? "Automatic zoom generation unavailable"
                : existingAutomaticCount > 0
                    ? $"Regenerate {existingAutomaticCount} automatic {word} from retained interaction data"
                    : prospectiveCount > 0 ? $"Generate {prospectiveCount} automatic {word} from retained interaction data" : "Generate automatic zooms while preserving manual intervals";
        // The help text separates having no suggestions because pointer data falls outside the
        // kept clips from having no data at all, and notes pointer-only analysis when no clicks
        // were recorded.
        _zoomTrackHelp.Text = existingAutomaticCount > 0 && candidateCount == 0
            ? "No retained interaction remains in the current VIDEO clips. Clear stale automatic zooms; manual intervals stay unchanged."
            : candidateCount == 0
                ? _timelineAnalysis.CursorSamples.Count > 0
                    ? "Recorded pointer data is available; keep a pointer position inside the current VIDEO clips to generate zooms."
                    : "Automatic zooms unavailable: this recording has no retained interaction data to analyze."
                : _timelineAnalysis.MouseClickEvents.Count == 0
                    && _timelineAnalysis.CursorSamples.Count > 0
                    ? "Automatic zooms use recorded pointer positions. Manual intervals stay unchanged."
                    : existingAutomaticCount > 0
                        ? $"Regenerates {existingAutomaticCount} automatic {word}. Manual intervals stay unchanged."
                        : prospectiveCount > 0
                            ? $"Creates {prospectiveCount} automatic {word}. Manual intervals stay unchanged."
                            : "Automatic suggestions overlap manual intervals. Regenerating keeps the manual intervals unchanged.";
    }

    /// <summary>
    /// Simulates GenerateAutomaticStudioZooms without touching _state and returns how many
    /// automatic segments would remain. Suggestions are built unless passed in, so a caller that
    /// already has them avoids building them twice.
    /// </summary>
    private int CountProspectiveAutomaticStudioZooms(
        IReadOnlyList<RecordingTimelineZoomKeyframe>? suggestions = null)
    {
        suggestions ??= BuildCurrentAutomaticStudioZoomSuggestions();
        if (suggestions.Count == 0)
        {
            return 0;
        }
        long duration = _source.Duration100Nanoseconds;
        IReadOnlyList<RecordingCameraSegment> currentSegments =
            _state.CameraTrack.BuildSegments(duration);
        RecordingCameraSegment[] manualSegments = currentSegments.Where(segment => segment.IsManual).ToArray();
        IEnumerable<RecordingCameraKeyframe> manual = _state.CameraTrack.Keyframes
            .Where(keyframe => keyframe.Origin == RecordingCameraKeyframeOrigin.Manual);
        RecordingCameraTrack preview = RecordingCameraTrack.FromTimelineSuggestions(
            suggestions, _timelineAnalysis.SourceBounds, duration, true);
        // Overlap is strict: a manual zoom from 2s to 4s blocks a generated one from 3s to 5s but
        // not one from 4s to 6s, because 4s < 4s is false. Every keyframe of a blocked segment is
        // dropped.
        HashSet<Guid> blockedGeneratedIds = preview.BuildSegments(duration)
            .Where(generated => manualSegments.Any(manual =>
                generated.Start100Nanoseconds < manual.End100Nanoseconds
                && generated.End100Nanoseconds > manual.Start100Nanoseconds))
            .SelectMany(segment => segment.KeyframeIds)
            .ToHashSet();
        IEnumerable<RecordingCameraKeyframe> generated = preview.Keyframes
            .Where(keyframe => !blockedGeneratedIds.Contains(keyframe.Id));
        // Normalizing the merged track lets adjacent or reordered keyframes combine as they would
        // after a real generation, so the count matches.
        RecordingCameraTrack merged = new RecordingCameraTrack(
            Enabled: true,
            manual.Concat(generated).ToArray()).Normalize(duration);
        return merged.BuildSegments(duration).Count(segment => !segment.IsManual);
    }

    /// <summary>
    /// Replaces all automatic zooms with fresh ones built from the current suggestions, keeping
    /// manual keyframes. With no suggestions it either only reports that nothing can be generated
    /// or clears the stale automatic zooms.
    /// </summary>
    private void GenerateAutomaticStudioZooms()
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }

        IReadOnlyList<RecordingTimelineZoomKeyframe> suggestions =
            BuildCurrentAutomaticStudioZoomSuggestions();
        long duration = _source.Duration100Nanoseconds;
        IReadOnlyList<RecordingCameraSegment> currentSegments =
            _state.CameraTrack.BuildSegments(duration);
        RecordingCameraSegment[] manualSegments = currentSegments
            .Where(segment => segment.IsManual)
            .ToArray();
        RecordingCameraKeyframe[] manualKeyframes = _state.CameraTrack.Keyframes
            .Where(keyframe => keyframe.Origin == RecordingCameraKeyframeOrigin.Manual)
            .ToArray();
        int removedAutomaticCount = currentSegments.Count(segment => !segment.IsManual);
        if (suggestions.Count == 0)
        {
            if (removedAutomaticCount == 0)
            {
                _status.Text = "Automatic zooms are unavailable because no retained interaction remains inside the current video clips.";
                return;
            }

            // RecordRecordingEditMutation is called before _state is replaced in both changing
            // paths.
            RecordRecordingEditMutation();
            // After clearing, the camera track stays enabled only if it was enabled and at least
            // one manual keyframe is left.
            _state = _state
                .WithCameraKeyframes(manualKeyframes)
                .WithCameraTrackEnabled(_state.CameraTrack.Enabled && manualKeyframes.Length > 0);
            _selectedZoomKeyframeId = null;
            SynchronizeStudioZoomToggleFromState();
            UpdateStudioTimelineFromState();
            RefreshStudioZoomInspector();
            RefreshStudioZoomTrackInspector();
            ShowStudioInspectorCard(_zoomTrackInspectorCard);
            QueueStudioPreview();
            _status.Text = manualSegments.Length == 0
                ? "Automatic zooms cleared: no retained interaction is left inside the current clips."
                : $"Stale automatic zooms cleared; {manualSegments.Length} manual zoom(s) kept.";
            return;
        }

        RecordingCameraTrack automatic = RecordingCameraTrack.FromTimelineSuggestions(
            suggestions, _timelineAnalysis.SourceBounds, duration, true);
        // Uses the same strict overlap rule as CountProspectiveAutomaticStudioZooms, so the
        // button's predicted count and the actual result agree.
        HashSet<Guid> blockedGeneratedIds = automatic.BuildSegments(duration)
            .Where(generated => manualSegments.Any(manual =>
                generated.Start100Nanoseconds < manual.End100Nanoseconds
                && generated.End100Nanoseconds > manual.Start100Nanoseconds))
            .SelectMany(segment => segment.KeyframeIds)
            .ToHashSet();
        IEnumerable<RecordingCameraKeyframe> generated = automatic.Keyframes
            .Where(keyframe => !blockedGeneratedIds.Contains(keyframe.Id));
        RecordRecordingEditMutation();
        // Manual keyframes come first and generation always turns the camera track on, even if it
        // was disabled before.
        _state = _state
            .WithCameraKeyframes([.. manualKeyframes, .. generated])
            .WithCameraTrackEnabled(true);
        _selectedZoomKeyframeId = null;
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        ShowStudioInspectorCard(_zoomTrackInspectorCard);
        QueueStudioPreview();
        _status.Text = manualSegments.Length == 0
            ? $"{suggestions.Count} automatic zoom(s) generated."
            : $"Automatic zooms regenerated; {manualSegments.Length} manual zoom(s) kept.";
    }
}
