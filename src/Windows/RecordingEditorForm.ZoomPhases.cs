/*
 * Backs the recording editor's zoom inspector and intro editors. It turns In, Hold and Out
 * duration edits into rewritten camera keyframes, replays a selected zoom, refreshes the inspector
 * controls from state, and fills or resets the intro-scene editors. Times are held as long counts
 * of 100 ns ticks and shown as decimal seconds, converted by the helpers near the end. A phase
 * edit copies the keyframe list, changes or adds one keyframe through `with` copies, records the
 * mutation, swaps in the new state and then refreshes timeline, inspector and preview. Refreshes
 * raise _updatingStudioEditors so change handlers that check it skip writing back.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Maps the edited phase to the keyframe that owns it: In changes the incoming owner keyframe,
    /// Hold moves the reset keyframe's time or adds a reset keyframe, and Out changes the reset
    /// keyframe's transition. Each branch clamps the snapped request to the room available, sets
    /// requestedBoundaryAdjustment when clamping changed it, and sets linkedAdjacent when a linked
    /// neighbour absorbed the change.
    /// </summary>
    private void UpdateSelectedStudioZoomPhaseFromEditor(StudioZoomPhase phase)
    {
        var segment = GetSelectedStudioZoomSegment();
        // _updatingStudioEditors is true while RefreshStudioZoomInspector writes the duration
        // controls, so those programmatic sets return here instead of feeding back into an edit.
        // Automatic segments and segments whose phases cannot be resolved are never changed.
        if (_updatingStudioEditors || segment == null || !segment.IsManual || _zoomInDuration == null || _zoomHoldDuration == null || _zoomOutDuration == null || !TryResolveStudioZoomPhases(segment, out var phases))
        {
            return;
        }

        var requestedDuration = phase == StudioZoomPhase.In ? _zoomInDuration.Value : phase == StudioZoomPhase.Hold ? _zoomHoldDuration.Value : _zoomOutDuration.Value;
        // Converts seconds to ticks with AwayFromZero rounding; for example 1.25 s becomes
        // 12,500,000 ticks.
        var requested = (long)decimal.Round(requestedDuration * 10_000_000m, 0, MidpointRounding.AwayFromZero);
        // The snap flag is true for Hold and Out and false only for In.
        var duration = SnapStudioDuration(requested, phase != StudioZoomPhase.In);
        // All changes go to this copy; state is replaced only at the end, so every early return
        // leaves the track untouched.
        var keyframes = _state.CameraTrack.Keyframes.ToList();
        // Floored at one tick so a zero or negative source duration still gives a positive upper
        // bound.
        var sourceEnd = Math.Max(1L, _source.Duration100Nanoseconds);
        // One output frame, at least one tick, serves below as the smallest duration a phase may
        // keep.
        var frame = Math.Max(1L, StudioFrameDuration100Nanoseconds());
        var requestedBoundaryAdjustment = false;
        var linkedAdjacent = false;
        if (phase == StudioZoomPhase.In)
        {
            // If the owner keyframe is no longer in the track, the edit is dropped.
            var incomingIndex = keyframes.FindIndex(item => item.Id == phases.IncomingOwnerKeyframeId);
            if (incomingIndex < 0)
            {
                return;
            }

            // In a linked handoff the arrival stays fixed and the keyframe's start moves earlier
            // or later, so the In phase grows backwards into the gap after the previous keyframe.
            if (phases.LinkedIncoming)
            {
                // Keyframes are sorted by media time to find the one arriving just before this
                // owner; the first keyframe in that order uses 0 as its previous end.
                var arrivals = keyframes.OrderBy(item => item.MediaTime100Nanoseconds).ToArray();
                var order = Array.FindIndex(arrivals, item => item.Id == phases.IncomingOwnerKeyframeId);
                var previousEnd = order > 0 ? SafeStudioTransitionEnd(arrivals[order - 1]) : 0L;
                // Example: arrival 50,000,000 and previous end 40,000,000 allow 10,000,000; a
                // 15,000,000 request is clamped to 10,000,000 and the keyframe starts at
                // 40,000,000. The one-frame floor keeps In alive when the previous transition
                // already ends at or after the arrival.
                var maximumInDuration = Math.Max(frame, phases.Arrival100Nanoseconds - previousEnd);
                var effective = Math.Min(duration, maximumInDuration);
                keyframes[incomingIndex] = keyframes[incomingIndex] with
                {
                    MediaTime100Nanoseconds = Math.Max(0, phases.Arrival100Nanoseconds - effective),
                    TransitionDuration100Nanoseconds = effective,
                    MotionSemantics = RecordingCameraMotionSemantics.Cinematic,
                    Continuity = RecordingCameraContinuity.LinkedHandoff
                };
                // Reported in the status text as clamped to the available time.
                requestedBoundaryAdjustment = effective != duration;
            }
            else
            {
                // A standalone In keeps its start time and only changes its transition length,
                // which may run up to the end of Hold but no further.
                var maximumInDuration = Math.Max(frame, phases.HoldEnd100Nanoseconds - phases.InStart100Nanoseconds);
                var effective = Math.Min(duration, maximumInDuration);
                keyframes[incomingIndex] = keyframes[incomingIndex] with
                {
                    TransitionDuration100Nanoseconds = effective,
                    MotionSemantics = RecordingCameraMotionSemantics.Cinematic
                };
                requestedBoundaryAdjustment = effective != duration;
            }
        }
        else if (phase == StudioZoomPhase.Hold)
        {
            // With no reset keyframe the zoom holds until the source boundary.
            var resetIndex = phases.ResetKeyframeId is { } resetId ? keyframes.FindIndex(item => item.Id == resetId) : -1;
            if (resetIndex < 0)
            {
                // The primary keyframe supplies focus, speed and motion profile for the new reset
                // keyframe.
                var primaryIndex = keyframes.FindIndex(item => item.Id == phases.PrimaryKeyframeId);
                if (primaryIndex < 0)
                {
                    return;
                }

                // Adding hold before the source boundary creates the explicit
                // return edit; the following Out phase remains source-bounded.
                var primary = keyframes[primaryIndex];
                // Hold ends at arrival plus the requested hold, capped one tick before the source
                // end so the new Out start stays inside the source.
                var newOutStart = Math.Min(sourceEnd - 1L, phases.Arrival100Nanoseconds + duration);
                var profile = ResolveStudioZoomMotionProfile(primary, primary.Speed);
                // The Out length comes from the motion profile but is cut to the time left in the
                // source, with a one-frame floor.
                var newOutDuration = Math.Min(profile.ZoomOutDuration100Nanoseconds, Math.Max(frame, sourceEnd - newOutStart));
                // The new reset keyframe returns to scale 1 at the primary's focus, so it zooms
                // back out from the same point.
                keyframes.Add(new RecordingCameraKeyframe(
                    Guid.NewGuid(), newOutStart, newOutDuration,
                    primary.FocusX, primary.FocusY, 1d,
                    RecordingCameraKeyframeOrigin.Manual,
                    profile.ZoomOutEasing)
                {
                    Speed = primary.Speed,
                    MotionSemantics = RecordingCameraMotionSemantics.Cinematic
                });
                // Only the source-end cap can change the requested start here.
                requestedBoundaryAdjustment = newOutStart != phases.Arrival100Nanoseconds + duration;
            }
            else
            {
                var reset = keyframes[resetIndex];
                if (phases.LinkedOutgoing)
                {
                    // The outgoing phase owns the gap after Hold, so its
                    // duration is the remaining distance to the next arrival.
                    var maximumOutDuration = Math.Max(0L,
                        phases.OutEnd100Nanoseconds - phases.Arrival100Nanoseconds - frame);
                    // Example: arrival 10,000,000, OutEnd 30,000,000 and frame 400,000 allow
                    // 19,600,000; a 25,000,000 request is clamped to that, the reset keyframe
                    // moves to 29,600,000 and its transition becomes 400,000. OutEnd stays fixed,
                    // so Out shrinks as Hold grows.
                    var effective = Math.Min(duration, maximumOutDuration);
                    var newArrival = phases.Arrival100Nanoseconds + effective;
                    keyframes[resetIndex] = reset with
                    {
                        MediaTime100Nanoseconds = newArrival,
                        TransitionDuration100Nanoseconds = Math.Max(frame, phases.OutEnd100Nanoseconds - newArrival),
                        MotionSemantics = RecordingCameraMotionSemantics.Cinematic,
                        Continuity = RecordingCameraContinuity.LinkedHandoff
                    };
                    // Signals in the status text that the Out phase changed along with Hold.
                    linkedAdjacent = true;
                    requestedBoundaryAdjustment = effective != duration;
                }
                else
                {
                    // A standalone zoom intentionally keeps its following gap.
                    var nextStart = _state.CameraTrack.BuildSegments(sourceEnd)
                        .Where(item => item.PrimaryKeyframeId != segment.PrimaryKeyframeId &&
                            item.Start100Nanoseconds >= segment.End100Nanoseconds)
                        .Select(item => item.Start100Nanoseconds).DefaultIfEmpty(sourceEnd).Min();
                    // Leaves room after Hold for the reset keyframe's own transition, at least one
                    // frame, before that next start.
                    var maximumHold = Math.Max(0L, nextStart - phases.Arrival100Nanoseconds -
                        Math.Max(frame, reset.TransitionDuration100Nanoseconds));
                    var effective = Math.Min(duration, maximumHold);
                    // Only the reset time moves; its transition length is kept, so Out keeps its
                    // length and shifts with the end of Hold.
                    keyframes[resetIndex] = reset with
                    {
                        MediaTime100Nanoseconds = phases.Arrival100Nanoseconds + effective,
                        MotionSemantics = RecordingCameraMotionSemantics.Cinematic
                    };
                    requestedBoundaryAdjustment = effective != duration;
                }
            }
        }
        else
        {
            var resetId = phases.ResetKeyframeId;
            var resetIndex = resetId == null ? -1 : keyframes.FindIndex(item => item.Id == resetId);
            // With no reset keyframe there is nothing to change; the inspector refresh puts the
            // displayed values back and the status explains why.
            if (resetIndex < 0)
            {
                RefreshStudioZoomInspector();
                _status.Text = "This zoom reaches the source boundary with no separate Out phase to edit.";
                return;
            }

            var reset = keyframes[resetIndex];
            if (phases.LinkedOutgoing)
            {
                // In a linked handoff OutEnd stays fixed and the reset keyframe's start moves, so
                // Out can take up to the whole span from arrival, consuming the Hold.
                var maximumOutDuration = Math.Max(frame,
                    phases.OutEnd100Nanoseconds - phases.Arrival100Nanoseconds);
                // Example: OutEnd 30,000,000, arrival 10,000,000 and a 5,000,000 request put the
                // reset keyframe at 25,000,000 with a 5,000,000 transition. A request below one
                // frame is raised to a frame and is still reported as clamped.
                var effective = Math.Min(Math.Max(frame, duration), maximumOutDuration);
                var resetStart = phases.OutEnd100Nanoseconds - effective;
                keyframes[resetIndex] = reset with
                {
                    MediaTime100Nanoseconds = resetStart,
                    TransitionDuration100Nanoseconds = effective,
                    MotionSemantics = RecordingCameraMotionSemantics.Cinematic,
                    Continuity = RecordingCameraContinuity.LinkedHandoff
                };
                linkedAdjacent = true;
                requestedBoundaryAdjustment = effective != duration;
            }
            else
            {
                var nextStart = _state.CameraTrack.BuildSegments(sourceEnd)
                    .Where(item => item.PrimaryKeyframeId != segment.PrimaryKeyframeId &&
                        item.Start100Nanoseconds >= segment.End100Nanoseconds)
                    .Select(item => item.Start100Nanoseconds).DefaultIfEmpty(sourceEnd).Min();
                // A standalone Out keeps the reset keyframe's time and lets the transition run up
                // to the next segment's start, with a one-frame floor.
                var maximumOutDuration = Math.Max(frame, nextStart - reset.MediaTime100Nanoseconds);
                var effective = Math.Min(Math.Max(frame, duration), maximumOutDuration);
                keyframes[resetIndex] = reset with
                {
                    TransitionDuration100Nanoseconds = effective,
                    MotionSemantics = RecordingCameraMotionSemantics.Cinematic
                };
                requestedBoundaryAdjustment = effective != duration;
            }
        }

        // Runs while _state still holds the keyframes from before the edit.
        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(keyframes);
        // Selection is kept by the primary keyframe ID, not by list position, because the rebuilt
        // track can hold an added keyframe.
        _selectedZoomKeyframeId = segment.PrimaryKeyframeId;
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        QueueStudioPreview();
        // For example "Zoom Hold phase updated • clamped to the available time."; the phase enum
        // value supplies the name.
        _status.Text = $"Zoom {phase} phase updated" + (requestedBoundaryAdjustment ? " • clamped to the available time" : string.Empty) +
                       (linkedAdjacent ? " • the adjacent phase moved with it" : string.Empty) + ".";
    }

    /// <summary>
    /// Plays the selected zoom from the start of In to the end of Out, translating source times to
    /// project times, and stops there.
    /// </summary>
    private void ReplaySelectedStudioZoom()
    {
        var segment = GetSelectedStudioZoomSegment();
        if (segment == null || !TryResolveStudioZoomPhases(segment, out var phases))
        {
            return;
        }

        // Existing playback is stopped first so the toggle below starts playback rather than
        // stopping it.
        if (_playbackActive)
        {
            StopPlayback(true);
        }

        var playbackStart = SourceToProjectTimestamp(phases.InStart100Nanoseconds);
        // The end is at least one tick past the arrival, so a zoom with no Out span still plays
        // through its arrival.
        var playbackEnd = SourceToProjectTimestamp(Math.Max(phases.Arrival100Nanoseconds + 1,
            phases.OutEnd100Nanoseconds));
        // Set before seeking and toggling so the new playback stops at the end of this zoom.
        _playbackStopProjectTimestamp100Nanoseconds = playbackEnd;
        SeekStudioTimeline(playbackStart);
        TogglePlayback();
        _status.Text = $"Replaying selected zoom • In {FormatTime(phases.InDuration100Nanoseconds)} • Hold {FormatTime(phases.HoldDuration100Nanoseconds)} • Out {FormatTime(phases.OutDuration100Nanoseconds)}.";
    }

    /// <summary>
    /// Writes the selected zoom's values into every inspector control, or clears and disables them
    /// when nothing is selected. It returns at once until all controls exist.
    /// </summary>
    private void RefreshStudioZoomInspector()
    {
        if (_zoomSelection == null || _zoomStart == null || _zoomEnd == null || _zoomAmount == null ||
            _zoomMode == null || _zoomEasing == null || _zoomSpeed == null || _zoomInDuration == null ||
            _zoomHoldDuration == null || _zoomOutDuration == null || _zoomPhaseReadout == null ||
            _replayZoom == null || _editZoomFocus == null || _previewZoomFocus == null || _deleteZoom == null)
        {
            return;
        }

        var index = GetSelectedStudioZoomIndex();
        var segment = GetSelectedStudioZoomSegment();
        var hasZoom = index >= 0 && segment != null;
        // Captured before the no-selection path clears the flag, so that path can tell whether the
        // preview must be redrawn.
        var wasEditingFocus = _editingZoomFocus;
        // Raised for the whole refresh and cleared in finally, even on the early return for no
        // selection, so control change events do not write back into state.
        _updatingStudioEditors = true;
        try
        {
            if (!hasZoom)
            {
                RefreshStudioZoomInspectorWithoutSelection(wasEditingFocus);
                return;
            }

            // Scale, easing, speed and tilt come from the selected keyframe; the segment's primary
            // keyframe, which may be null, drives the header, device target, cut transition and
            // bubble.
            var keyframe = _state.CameraTrack.Keyframes[index];
            var primary = _state.CameraTrack.Keyframes.FirstOrDefault(item => item.Id == segment.PrimaryKeyframeId);
            _zoomSelection.Text = DescribeStudioZoomSelection(segment, primary, keyframe);
            _zoomStart.Value = TimestampToStudioSeconds(segment.Start100Nanoseconds);
            _zoomEnd.Value = TimestampToStudioSeconds(segment.End100Nanoseconds);
            // The scale is clamped into the control's Minimum..Maximum range before it is
            // assigned.
            _zoomAmount.Value = Math.Clamp((decimal)keyframe.Scale, _zoomAmount.Minimum, _zoomAmount.Maximum);
            // Index 1 is Manual and 0 is Automatic, matching DescribeStudioZoomSelection.
            _zoomMode.SelectedIndex = segment.IsManual ? 1 : 0;
            // Any easing other than Linear or EaseOutCubic shows as choice 2.
            _zoomEasing.SelectedIndex = keyframe.Easing switch
            {
                RecordingCameraEasing.Linear => 0,
                RecordingCameraEasing.EaseOutCubic => 1,
                _ => 2
            };
            _zoomSpeed.SelectedIndex = MotionSpeedIndex(keyframe.Speed);
            RefreshStudioZoomTilt3DLook(keyframe);
            RefreshStudioZoomDeviceTarget(primary, segment.IsManual);
            RefreshStudioZoomCutTransition(primary);
            RefreshStudioZoomAeroBubble(primary);
            RefreshStudioZoomHeader(segment, primary);
            _zoomStart.Enabled = true;
            _zoomEnd.Enabled = true;
            _zoomAmount.Enabled = true;
            _zoomMode.Enabled = true;
            _zoomEasing.Enabled = true;
            _zoomSpeed.Enabled = true;
            RefreshStudioZoomPhaseControls(segment);
            _editZoomFocus.Enabled = true;
            _editZoomFocus.Text = _editingZoomFocus ? "Done" : "Edit area";
            _editZoomFocus.AccessibleName = _editingZoomFocus ? "Finish editing the zoom area" : "Edit the zoom's area on the video";
            SetStudioZoomPreviewShown(_editingZoomFocus);
            // Previewing during area editing is offered only for manual zooms.
            _previewZoomFocus.Enabled = _editingZoomFocus && segment.IsManual;
            _previewZoomFocus.Text = _previewZoomDuringFocusEdit ? "Edit area" : "Preview zoom";
            _previewZoomFocus.AccessibleName = _previewZoomDuringFocusEdit ? "Return to editing the zoom area" : "Preview the zoom while editing its area";
            _deleteZoom.Enabled = true;
        }
        finally
        {
            _updatingStudioEditors = false;
            // Runs on every path, so the stage indicator always matches _editingZoomFocus after a
            // refresh.
            RefreshStudioZoomFocusStageIndicator();
        }
    }

    private void ConfigureStudioIntroEditorAvailability(
        StudioIntroEditors editors,
        RecordingIntroScene? intro,
        bool enabled)
    {
        // A null intro gives a null style, which disables the kicker and keyword editors even when
        // enabled is true.
        var style = intro?.ResolveStyle();
        editors.Headline.Enabled = enabled;
        editors.Subtitle.Enabled = enabled;
        // Kicker and keyword editors are enabled only when the intro's style uses those slots.
        editors.Kicker.Enabled = enabled && (style?.UsesSlot("kicker") ?? false);
        editors.KeywordSelection.Enabled = enabled && (style?.UsesSlot("keyword") ?? false);
        editors.KeywordOccurrence.Enabled = enabled && (style?.UsesSlot("keyword") ?? false);
        editors.FontFamily.Enabled = enabled;
        editors.TextSize.Enabled = enabled;
        editors.Duration.Enabled = enabled;
        editors.EntranceDuration.Enabled = enabled;
        editors.HoldDuration.Enabled = enabled;
        editors.ExitDuration.Enabled = enabled;
        editors.Animation.Enabled = enabled;
        _introBackgroundColor!.Enabled = enabled;
        _introAccentColor!.Enabled = enabled;
    }

    /// <summary>
    /// Writes the defaults shown when there is no intro, including the status and accessibility
    /// labels.
    /// </summary>
    private void ResetStudioIntroEditors(StudioIntroEditors editors)
    {
        editors.Headline.Text = "Make it clear.";
        editors.Subtitle.Text = string.Empty;
        editors.Kicker.Text = string.Empty;
        editors.KeywordSelection.Text = string.Empty;
        editors.KeywordOccurrence.Value = 1;
        SelectStudioChoiceText(editors.FontFamily, "Inter");
        editors.TextSize.Value = RecordingHistoryLimit;
        editors.FontFamily.AccessibleDescription = "Choose the intro font family.";
        _studioToolTip?.SetToolTip(editors.FontFamily, "Choose the intro font family.");
        editors.Duration.Value = 2.5m; editors.EntranceDuration.Value = 1.2m;
        editors.HoldDuration.Value = StudioPopoverBeakWidthDip / 10m; editors.ExitDuration.Value = 0.5m;
        editors.Animation.SelectedIndex = 0;
        _introBackgroundColor!.Text = "Background"; _introBackgroundColor.AccessibleName = "Choose intro background color";
        _introBackgroundColor.NotifyAccessibleNameAndStateChanged();
        _introAccentColor!.Text = "Accent · Auto"; _introAccentColor.AccessibleName = "Choose intro accent color, currently the style's own";
        _introAccentColor.NotifyAccessibleNameAndStateChanged();
        _introLogoStatus!.Text = "No logo";
        _introLogoStatus.AccessibleName = "Intro logo status: no logo";
        _introTimingStatus!.Text = "Safe-area auto-fit follows the output aspect ratio.";
        _introTimingStatus.AccessibleName = "Intro timing defaults and safe-area fit status";
        _introKeywordStatus!.Text = "Keyword: choose a word from the headline.";
        _introKeywordStatus.AccessibleName = _introKeywordStatus.Text;
    }

    /// <summary>
    /// Copies an intro scene into the editors, clamping each value into its control's range and
    /// building the font, logo, timing and keyword status lines.
    /// </summary>
    private void PopulateStudioIntroEditors(StudioIntroEditors editors, RecordingIntroScene intro)
    {
        editors.Headline.Text = intro.Headline;
        editors.Subtitle.Text = intro.Subtitle; editors.Kicker.Text = intro.Kicker;
        editors.KeywordSelection.Text = intro.KeywordSelection;
        // The stored keyword occurrence is zero-based and the control is one-based, so 0 shows as
        // 1.
        editors.KeywordOccurrence.Value = Math.Clamp((decimal)intro.KeywordOccurrenceIndex + 1, editors.KeywordOccurrence.Minimum, editors.KeywordOccurrence.Maximum);
        // The normalized name is used both to pick the font choice and to check for a fallback
        // warning.
        var storedFont = RecordingIntroScene.NormalizeFontFamilyName(intro.FontFamily);
        SelectStudioChoiceText(editors.FontFamily, storedFont);
        // Text size percent is limited to 25 through 400.
        editors.TextSize.Value = Math.Clamp(intro.TextSizePercent, 25, 400);
        var fontWarning = BuildStudioFontFallbackWarning(storedFont);
        editors.FontFamily.AccessibleDescription = fontWarning ?? "Intro font " + storedFont + ".";
        _studioToolTip?.SetToolTip(editors.FontFamily, fontWarning ?? "Intro font: " + storedFont);
        editors.Duration.Value = Math.Clamp(TimestampToStudioSeconds(intro.Duration100Nanoseconds), editors.Duration.Minimum, editors.Duration.Maximum);
        editors.EntranceDuration.Value = Math.Clamp(TimestampToStudioSeconds(intro.EntranceDuration100Nanoseconds), editors.EntranceDuration.Minimum, editors.EntranceDuration.Maximum);
        editors.HoldDuration.Value = Math.Clamp(TimestampToStudioSeconds(intro.HoldDuration100Nanoseconds), editors.HoldDuration.Minimum, editors.HoldDuration.Maximum);
        editors.ExitDuration.Value = Math.Clamp(TimestampToStudioSeconds(intro.ExitDuration100Nanoseconds), editors.ExitDuration.Minimum, editors.ExitDuration.Maximum);
        editors.Animation.SelectedIndex = IntroAnimationChoiceIndex(intro.Animation);
        _introBackgroundColor!.Text = FormatStudioColorButton("Background", intro.BackgroundColorBgra);
        _introBackgroundColor.AccessibleName = $"Choose intro background color, current {FormatStudioColorValue(intro.BackgroundColorBgra)}";
        _introBackgroundColor.NotifyAccessibleNameAndStateChanged();
        // An accent colour of 0 means the style's automatic contrast colour.
        _introAccentColor!.Text = intro.AccentColorBgra == 0 ? "Accent · Auto" : FormatStudioColorButton("Accent", intro.AccentColorBgra);
        _introAccentColor.AccessibleName = intro.AccentColorBgra == 0
            ? "Choose Intro accent color, currently automatic contrast"
            : $"Choose Intro accent color, current {FormatStudioColorValue(intro.AccentColorBgra)}";
        _introAccentColor.NotifyAccessibleNameAndStateChanged();
        var logoStatus = FormatStudioIntroLogoStatus(intro);
        // A font fallback warning is appended to the logo status so it stays visible there.
        _introLogoStatus!.Text = fontWarning == null ? logoStatus : logoStatus + " • " + fontWarning;
        _introLogoStatus.AccessibleName = "Intro status: " + _introLogoStatus.Text;
        // The aspect label reads like 1920:1080 when the source height is known, otherwise
        // "output".
        var sizingLabel = _source.Height > 0 ? $"{_source.Width}:{_source.Height}" : "output";
        // Headlines over 72 characters or subtitles over 110 switch the hint to the shrink-to-fit
        // warning.
        var fitWarning = intro.Headline.Length > 72 || intro.Subtitle.Length > 110
            ? "Long copy is protected by shrink-to-fit; check the hold frame for final type size."
            : "Safe-area auto-fit follows the " + sizingLabel + " aspect ratio.";
        // Pending clamp feedback replaces the In/Hold/Out summary when set; the fit hint follows
        // on a second line.
        _introTimingStatus!.Text = (_introTimingClampFeedback ??
                                   $"In {editors.EntranceDuration.Value:0.##} s • Hold {editors.HoldDuration.Value:0.##} s • Out {editors.ExitDuration.Value:0.##} s") +
                                   Environment.NewLine + fitWarning;
        // Line breaks become spaces so the accessible name reads as one sentence.
        _introTimingStatus.AccessibleName = "Intro timing and fit status: " + _introTimingStatus.Text.Replace(Environment.NewLine, " ", StringComparison.Ordinal);
        _introKeywordStatus!.Text = FormatStudioIntroKeywordStatus(intro);
        _introKeywordStatus.AccessibleName = _introKeywordStatus.Text;
    }

    /// <summary>
    /// Labels the selection as an Aero Bubble when the primary keyframe has one, else as a plain
    /// zoom, with the selected keyframe's scale.
    /// </summary>
    private static string DescribeStudioZoomSelection(
        RecordingCameraSegment segment,
        RecordingCameraKeyframe? primary,
        RecordingCameraKeyframe keyframe)
    {
        var mode = segment.IsManual ? "Manual" : "Automatic";
        return primary?.AeroBubble == null
            ? $"Zoom • {mode} • {keyframe.Scale:0.##}× source magnification"
            : $"Aero Bubble • {mode} • {keyframe.Scale:0.##}× zoom";
    }

    private void RefreshStudioZoomInspectorWithoutSelection(bool wasEditingFocus)
    {
        // An empty track gets instructions for creating a zoom; otherwise the user is asked to
        // select one.
        _zoomSelection!.Text = _state.CameraTrack.Keyframes.Count == 0
            ? "No zooms yet. Choose Zoom and click on the video, or right-click the Zoom track."
            : "Select a zoom in the timeline.";
        _zoomStart!.Enabled = false;
        _zoomEnd!.Enabled = false;
        _zoomAmount!.Enabled = false;
        _zoomMode!.Enabled = false;
        _zoomEasing!.Enabled = false;
        _zoomSpeed!.Enabled = false;
        RefreshStudioZoomTilt3DLook(null);
        RefreshStudioZoomDeviceTarget(null, false);
        RefreshStudioZoomCutTransition(null);
        RefreshStudioZoomAeroBubble(null);
        RefreshStudioZoomHeader(null, null);
        SetStudioZoomPhaseControlsUnavailable();
        _editZoomFocus!.Enabled = false;
        _previewZoomFocus!.Enabled = false;
        SetStudioZoomPreviewShown(false);
        // Area editing and its preview toggle are ended because there is no zoom left to edit.
        _editingZoomFocus = false;
        _previewZoomDuringFocusEdit = false;
        _editZoomFocus.Text = "Edit area";
        _deleteZoom!.Enabled = false;
        // The preview is queued only if area editing was active, so the stage redraws without the
        // editing view.
        if (wasEditingFocus)
        {
            QueueStudioPreview();
        }
    }

    /// <summary>
    /// Disables the phase editors and replay button and shows a generic phase readout; it does
    /// nothing until all of them exist.
    /// </summary>
    private void SetStudioZoomPhaseControlsUnavailable()
    {
        if (_zoomInDuration == null || _zoomHoldDuration == null || _zoomOutDuration == null ||
            _zoomPhaseReadout == null || _replayZoom == null)
        {
            return;
        }

        _zoomInDuration.Enabled = false;
        _zoomHoldDuration.Enabled = false;
        _zoomOutDuration.Enabled = false;
        _zoomPhaseReadout.Text = "In → Hold → Out";
        _replayZoom.Enabled = false;
    }

    /// <summary>
    /// The mode indicator is refreshed first; the stage indicator is then shown only while the zoom
    /// area is being edited.
    /// </summary>
    private void RefreshStudioZoomFocusStageIndicator()
    {
        RefreshStudioModeIndicator();
        if (_zoomFocusStageIndicator == null)
        {
            return;
        }

        _zoomFocusStageIndicator.Visible = _editingZoomFocus;
        // Clickable only when recording editing is allowed as well.
        _zoomFocusStageIndicator.Enabled = _recordingEditingEnabled && _editingZoomFocus;
        _zoomFocusStageIndicator.Text = "Editing zoom area · Done";
        _zoomFocusStageIndicator.AccessibleName = "Finish editing the zoom area";
        if (_editingZoomFocus)
        {
            // Keeps the indicator above the other stage controls while it is shown.
            _zoomFocusStageIndicator.BringToFront();
        }
    }

    private static decimal TimestampToStudioSeconds(long timestamp100Nanoseconds)
    {
        // Negative times become 0 and results are rounded to milliseconds; 12,345,678 ticks give
        // 1.235 s.
        return decimal.Round(Math.Max(0, timestamp100Nanoseconds) / 10_000_000m, 3, MidpointRounding.AwayFromZero);
    }

    private static string FormatStudioTimecode(decimal seconds)
    {
        return RecordingTimecode.FormatSeconds(seconds);
    }

    private static decimal? ParseStudioTimecode(string text)
    {
        return RecordingTimecode.TryParseSeconds(text);
    }

    /// <summary>
    /// Converts an editor position to ticks, clamped to 0 through the source duration (at least one
    /// tick).
    /// </summary>
    private long StudioSecondsToTimestamp(decimal seconds)
    {
        var maximum = Math.Max(1L, _source.Duration100Nanoseconds);
        var timestamp = (long)decimal.Round(Math.Max(0m, seconds) * 10_000_000m, 0, MidpointRounding.AwayFromZero);
        return Math.Clamp(timestamp, 0, maximum);
    }

    /// <summary>
    /// Like StudioSecondsToTimestamp but with no upper bound, for lengths rather than positions.
    /// </summary>
    private static long StudioSecondsToDurationTimestamp(decimal seconds)
    {
        var timestamp = decimal.Round(Math.Max(0m, seconds) * 10_000_000m, 0, MidpointRounding.AwayFromZero);
        return Math.Max(0, (long)timestamp);
    }

    private long StudioFrameDuration100Nanoseconds()
    {
        // The output frame rate is clamped between two named bounds before use.
        var frameRate = Math.Clamp(_state.OutputFrameRate, StudioCaptionResizeHandleSize, StudioPopoverOpenMs);
        // Example: 30 fps gives 333,333 ticks and 60 fps gives 166,667.
        return Math.Max(1L, (long)Math.Round(10_000_000.0 / frameRate, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Rounds to the nearest frame boundary inside the source; with 333,333-tick frames, 1,000,000
    /// snaps to frame 3 at 999,999.
    /// </summary>
    private long SnapStudioTimestampToFrame(long timestamp100Nanoseconds)
    {
        var sourceEnd = Math.Max(1L, _source.Duration100Nanoseconds);
        var frameDuration = StudioFrameDuration100Nanoseconds();
        var bounded = Math.Clamp(timestamp100Nanoseconds, 0L, sourceEnd);
        var frame = (long)Math.Round(bounded / (double)frameDuration, MidpointRounding.AwayFromZero);
        // checked throws on overflow rather than wrapping, and the clamp catches a rounded-up
        // frame past the source end.
        return Math.Clamp(checked(frame * frameDuration), 0L, sourceEnd);
    }

    /// <summary>
    /// Applies the timed start and end editors to the selected region effect, or to the selected
    /// video clip when no region effect is selected; with neither it does nothing.
    /// </summary>
    private void UpdateSelectedStudioTimedRangeFromEditors(RecordingTimelineRangeEdge edge)
    {
        if (_updatingStudioEditors || _timedSelectionStart == null || _timedSelectionEnd == null)
        {
            return;
        }

        var start = StudioSecondsToTimestamp(_timedSelectionStart.Value);
        var end = StudioSecondsToTimestamp(_timedSelectionEnd.Value);
        if (_selectedRegionEffectId is { } regionId)
        {
            ApplyStudioTimedRange(RecordingTimelineCutTargetKind.RegionEffect, regionId, edge, start, end);
        }
        else if (_selectedVideoClipId is { } clipId)
        {
            ApplyStudioTimedRange(RecordingTimelineCutTargetKind.VideoClip, clipId, edge, start, end);
        }
    }

}
