/*
 * Timeline and preview editing for the recording editor: splitting clips, timed effects and zoom
 * sections at a timestamp, deleting the selected item, moving the title card, reordering clips,
 * closing gaps, and starting mouse gestures on the preview. The timeline-state edits call
 * RecordRecordingEditMutation before replacing the immutable _state with a With… copy, then
 * refresh the timeline, inspectors and preview, and write a status message. The _selected…Id
 * fields choose which item an edit acts on, and each cut selects only the new right-hand piece.
 * Preview mouse-down runs a fixed priority chain of drag hit tests before falling back to a tool
 * gesture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Windows;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Handles a cut request from the timeline, but only while the cut tool is on. Each target kind
    /// goes to its own splitter. A video clip id that no longer exists yields false instead of
    /// throwing.
    /// </summary>
    private void CutStudioTimelineTarget(RecordingTimelineCutRequestedEventArgs eventArgs)
    {
        if (!_studioCutToolActive)
        {
            return;
        }

        var changed = eventArgs.TargetKind switch
        {
            RecordingTimelineCutTargetKind.VideoClip
                => _state.VideoClips.FirstOrDefault(item => item.Id == eventArgs.TargetId) is { } selectedClip
                   && TryCutStudioVideoClip(selectedClip, eventArgs.Timestamp100Nanoseconds),
            RecordingTimelineCutTargetKind.RegionEffect
                => TryCutStudioRegion(eventArgs.TargetId, eventArgs.Timestamp100Nanoseconds),
            RecordingTimelineCutTargetKind.Zoom
                => TryCutStudioZoomTarget(eventArgs.TargetId, eventArgs.Timestamp100Nanoseconds),
            _ => false
        };
        if (changed
            && eventArgs.TargetKind == RecordingTimelineCutTargetKind.Zoom
            && _studioCutToolActive)
        {
            // The cut's status text is read before the tool is switched off and then written back
            // with a hint appended, so the status still reports the cut.
            var cutStatus = _status.Text;
            SetStudioCutToolActive(false);
            _status.Text = cutStatus + " Click either half to change its zoom or 3D look.";
        }
        else if (!changed)
        {
            // The splitters return false when the target is missing or the timestamp is not
            // strictly inside it. The second message covers the common case of a click on the
            // item's start or end.
            _status.Text = eventArgs.TargetKind == RecordingTimelineCutTargetKind.VideoClip
                ? "Cut tool: click inside a video clip, zoom interval, or timed effect."
                : "That's the item's edge. Click inside it to split it.";
        }
    }

    /// <summary>
    /// Wraps the zoom split in one history gesture so it becomes a single undo step. The keyframe
    /// id is set first because TryCutStudioZoom works on the currently selected zoom segment. On
    /// failure only _studioSelection is put back, and the gesture is still committed.
    /// </summary>
    private bool TryCutStudioZoomTarget(Guid primaryKeyframeId, long timestamp)
    {
        BeginRecordingEditHistoryGesture();
        var originalSelection = _studioSelection;
        _selectedZoomKeyframeId = primaryKeyframeId;
        var changed = TryCutStudioZoom(timestamp);
        if (!changed)
        {
            _studioSelection = originalSelection;
        }

        CommitRecordingEditHistoryGesture();
        return changed;
    }

    /// <summary>
    /// Cancels at most one in-progress preview gesture, checked in order: aero bubble drag, zoom
    /// area drag, caption drag, then the generic tool gesture. It returns true when something was
    /// canceled.
    /// </summary>
    private bool CancelStudioPreviewInteraction()
    {
        if (CancelStudioAeroBubbleDrag() || CancelStudioZoomAreaDrag())
        {
            return true;
        }

        if (_draggingCaptionId is not null)
        {
            _draggingCaptionId = null;
            _captionInteractionMode = StudioCaptionInteractionMode.None;
            _preview.Capture = false;
            _preview.Cursor = Cursors.Default;
            // Discards the history gesture that TryBeginStudioCaptionDrag opened, so a canceled
            // move leaves nothing to undo.
            CancelRecordingEditHistoryGesture();
            UpdateStudioTimelineFromState();
            RefreshStudioCaptionInspector();
            QueueStudioPreview();
            _preview.Invalidate();
            _status.Text = "Caption move canceled.";
            return true;
        }

        if (_interactionStart is not null)
        {
            _interactionStart = null;
            _preview.Capture = false;
            // Select and Transition use the plain arrow; every other tool goes back to its
            // crosshair.
            _preview.Cursor = _studioToolMode is RecordingEditorToolMode.Select or RecordingEditorToolMode.Transition
                ? Cursors.Default
                : CrosshairCursor.For(_preview);
            _preview.Invalidate();
            _status.Text = "Edit gesture canceled.";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false when nothing is selected, so a caller can tell that nothing happened.
    /// Otherwise it clears the selection, resets each inspector, and shows the canvas card.
    /// </summary>
    private bool ClearStudioSelection()
    {
        if (_studioSelection is null)
        {
            return false;
        }

        // Pending caption recomposition is flushed while the caption selection still exists.
        FlushPendingStudioCaptionRecomposition();
        _studioSelection = null;
        if (_studioTimeline is not null)
        {
            // The flag is raised around the timeline assignment so the timeline's selection
            // handling can tell that the change came from here. The finally block makes sure it is
            // lowered even if the setter throws.
            _synchronizingStudioTimelineSelection = true;
            try
            {
                _studioTimeline.Selection = null;
            }
            finally
            {
                _synchronizingStudioTimelineSelection = false;
            }
        }

        RefreshStudioZoomInspector();
        RefreshStudioRegionSummary();
        RefreshStudioShortcutInspector();
        RefreshStudioRedactionInspector();
        RefreshStudioIntroInspector();
        RefreshStudioCaptionInspector();
        RefreshStudioTransitionInspector();
        ShowStudioInspectorCard(_canvasInspectorCard);
        _preview.Invalidate();
        _status.Text = "Selection cleared.";
        return true;
    }

    /// <summary>
    /// Deletes the first kind of selected item found, in this order: caption, intro, transition,
    /// shortcut badge, region effect, zoom, video clip. Only that one item is acted on.
    /// </summary>
    private void DeleteSelectedStudioTimelineItem()
    {
        if (_selectedCaptionId.HasValue)
        {
            DeleteSelectedStudioCaption();
            return;
        }

        // The intro is removed through its toggle, and only when the selected id matches the intro
        // currently in the state.
        if (_selectedIntroId is { } introId && _state.Intro?.Id == introId)
        {
            ToggleStudioIntro();
            return;
        }

        if (_selectedTransitionId is { } deletedTransitionId)
        {
            // If the selected transition id no longer exists, execution falls through to the later
            // checks.
            var deletedTransition = _state.Transitions
                .FirstOrDefault(item => item.Id == deletedTransitionId);
            if (deletedTransition is not null)
            {
                // The playhead source time is taken before the transition list changes, so
                // RestoreStudioProjectPositionAfterPreRollChange can return to it afterwards. It
                // is null when no timestamp is available.
                var playheadTimestamp = TryCurrentStudioSourceTimestamp(out var currentTimestamp)
                    ? (long?)currentTimestamp
                    : null;
                RecordRecordingEditMutation();
                _state = _state.WithTransitions(_state.Transitions
                    .Where(item => item.Id != deletedTransitionId)
                    .ToArray());
                _selectedTransitionId = null;

                // For a transition on a clip's entrance or exit, selection moves to that clip if
                // it still exists, so the user stays on the affected clip.
                if (deletedTransition.BoundaryKind is
                        RecordingTransitionBoundaryKind.VideoClipExit or
                        RecordingTransitionBoundaryKind.VideoClipEntrance)
                {
                    var targetClipId = deletedTransition.TargetClipId;
                    if (targetClipId is { } selectedTargetClip &&
                        _state.VideoClips.Any(item => item.Id == selectedTargetClip))
                    {
                        _selectedVideoClipId = selectedTargetClip;
                    }
                }

                UpdateStudioTimelineFromState();
                RefreshStudioTransitionInspector();
                RestoreStudioProjectPositionAfterPreRollChange(playheadTimestamp);
                ShowStudioSelectionInspector();
                QueueStudioPreview();
                _status.Text = $"{FormatStudioTransitionKind(deletedTransition.Kind)} deleted from {StudioTransitionTargetLabel(deletedTransition).ToLowerInvariant()}.";
                OfferStatusUndo();
                return;
            }
        }

        // Shortcut badges are hidden rather than removed, and their entry stays in ShortcutBadges.
        // Hiding a badge that is already hidden only sets a message and records no mutation.
        if (GetSelectedStudioShortcutBadge() is { } shortcutBadge)
        {
            if (shortcutBadge.Hidden)
            {
                _status.Text = FormatStudioShortcutLabel(shortcutBadge) + " is already hidden from output.";
                return;
            }

            RecordRecordingEditMutation();
            _state = _state.WithShortcutBadges(_state.ShortcutBadges
                .Select(item => item.Id == shortcutBadge.Id ? item with { Hidden = true } : item)
                .ToArray());
            UpdateStudioTimelineFromState();
            RefreshStudioShortcutInspector();
            QueueStudioPreview();
            _status.Text = FormatStudioShortcutLabel(shortcutBadge) + " hidden from preview and export. The retained command metadata is unchanged.";
            return;
        }

        if (_selectedRegionEffectId.HasValue)
        {
            DeleteSelectedStudioRegion();
            return;
        }

        if (_selectedZoomKeyframeId.HasValue)
        {
            DeleteSelectedStudioZoom();
            return;
        }

        if (!_selectedVideoClipId.HasValue)
        {
            _status.Text = "Select an intro, video clip, transition, zoom, caption, shortcut badge, or timed effect before deleting it.";
            return;
        }

        var clipId = _selectedVideoClipId.Value;
        // This check runs before the clip lookup, so the last remaining clip can never be deleted.
        if (_state.VideoClips.Count <= 1)
        {
            _status.Text = "At least one video clip must remain. Cut the clip first, then delete the section you do not want.";
            return;
        }

        var clip = _state.VideoClips.FirstOrDefault(item => item.Id == clipId);
        // A stale selected id is cleared and the timeline refreshed, without recording a mutation.
        if (clip is null)
        {
            _selectedVideoClipId = null;
            UpdateStudioTimelineFromState();
            return;
        }

        // Without Ctrl, a ripple cut covering the removed clip's source range is added so later
        // material moves up. With Ctrl, the range is left as a gap. Example: deleting a clip from
        // 100,000,000 to 150,000,000 ticks (10 s to 15 s) adds RecordingRippleCut(100000000,
        // 150000000), and the status reports 5 s removed.
        var closeGap = (ModifierKeys & Keys.Control) == 0;
        RecordRecordingEditMutation();
        var removedState = _state.WithVideoClips(_state.VideoClips
            .Where(item => item.Id != clip.Id)
            .ToArray());
        _state = closeGap
            ? removedState.WithRippleCuts([.. _state.RippleCuts, new RecordingRippleCut(clip.Start100Nanoseconds, clip.End100NanosecondsExclusive)])
            : removedState;
        _selectedVideoClipId = null;
        UpdateStudioTimelineFromState();
        ShowStudioInspectorCard(_canvasInspectorCard);
        QueueStudioPreview();
        _status.Text = closeGap
            ? "Video section deleted and the rest moved up • " + FormatTime(clip.End100NanosecondsExclusive - clip.Start100Nanoseconds) + " removed. Ctrl+Delete leaves a gap instead."
            : $"Video section deleted • {FormatTime(clip.Start100Nanoseconds)} → {FormatTime(clip.End100NanosecondsExclusive)}. The gap keeps the timing; double-click it to close it.";
        OfferStatusUndo();
    }

    /// <summary>
    /// Moves the title card between intro and outro. It does nothing when editing is disabled, when
    /// there is no intro, or when the card is already at the requested end.
    /// </summary>
    private void PlaceStudioTitleCard(bool isOutro)
    {
        if (!_recordingEditingEnabled ||
            _state.Intro is not { } intro ||
            intro.IsOutro == isOutro)
        {
            return;
        }

        RecordRecordingEditMutation();
        var moved = intro with { IsOutro = isOutro };
        // For styles that use video, HandoffFrame is cleared and the frames are rebuilt through
        // WithRecordingFrames with retake false. Other styles are stored as moved.
        _state = _state.WithIntro(moved.ResolveStyle() is { UsesVideo: true } style
            ? WithRecordingFrames(moved with { HandoffFrame = null }, style, retake: false)
            : moved);
        UpdateStudioTimelineFromState();
        QueueStudioPreview();
        _status.Text = isOutro
            ? "Title card moved to the end • it now plays as an outro after the video."
            : "Title card moved to the start • it now plays as an intro before the video.";
        OfferStatusUndo();
    }

    /// <summary>
    /// order is the full list of clip ids in the new play order. The moved clip becomes selected,
    /// and its 1-based position goes in the status. Example: order [A, B, C] with C moved gives
    /// "position 3 of 3". An id missing from order gives position 0.
    /// </summary>
    private void ReorderStudioVideoClips(IReadOnlyList<Guid> order, Guid movedClipId)
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithVideoClipOrder(order);
        _selectedVideoClipId = movedClipId;
        UpdateStudioTimelineFromState();
        QueueStudioPreview();
        var position = order.ToList().IndexOf(movedClipId) + 1;
        _status.Text = $"Clip moved to position {position} of {order.Count} • the clips play back to back in this order.";
        OfferStatusUndo();
    }

    /// <summary>
    /// Empty and inverted ranges are ignored. Otherwise a ripple cut for [start, end) is appended.
    /// Example: start 200,000,000 and end 230,000,000 reports 3 s removed.
    /// </summary>
    private void CloseStudioTimelineGap(long start, long end)
    {
        if (!_recordingEditingEnabled || end <= start)
        {
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithRippleCuts([.. _state.RippleCuts, new RecordingRippleCut(start, end)]);
        UpdateStudioTimelineFromState();
        QueueStudioPreview();
        _status.Text = "Gap closed • the clips now play back to back (" + FormatTime(end - start) + " removed).";
        OfferStatusUndo();
    }

    /// <summary>
    /// Splits a clip only at a strictly interior timestamp. The left piece keeps its id and ends at
    /// the timestamp. A new right piece runs from the timestamp to the old end and is appended to
    /// the end of the clip list. Example: a clip from 0 s to 10 s cut at 4 s gives the same id for
    /// 0 s to 4 s and a new id for 4 s to 10 s.
    /// </summary>
    private bool TryCutStudioVideoClip(RecordingVideoClip clip, long timestamp)
    {
        if (timestamp <= clip.Start100Nanoseconds || timestamp >= clip.End100NanosecondsExclusive)
        {
            return false;
        }

        // The exit transition is resolved before the split. After the split it is retargeted to
        // the right piece, because that piece now ends where the original clip ended.
        var exitTransition = RecordingCompositionPlanner.ResolveClipExitTransition(_state, clip.Id);
        var rightClip = new RecordingVideoClip(Guid.NewGuid(), timestamp, clip.End100NanosecondsExclusive);
        var clips = _state.VideoClips
            .Select(item => item.Id == clip.Id
                ? item with { End100NanosecondsExclusive = timestamp }
                : item)
            .Append(rightClip)
            .ToArray();
        RecordRecordingEditMutation();
        var updatedState = _state.WithVideoClips(clips);
        if (exitTransition is not null)
        {
            updatedState = updatedState.WithTransitionBoundary(
                exitTransition.Id,
                RecordingTransitionBoundaryKind.VideoClipExit,
                rightClip.Id);
        }

        _state = updatedState;
        _selectedVideoClipId = rightClip.Id;
        _selectedZoomKeyframeId = null;
        _selectedRegionEffectId = null;
        UpdateStudioTimelineFromState();
        _status.Text = "Video cut at " + FormatTime(timestamp) + ". Both pieces still reference the untouched original recording.";
        return true;
    }

    /// <summary>
    /// Splits a timed region effect the same way. The right piece is a copy of the effect with a
    /// new id and a new start, so its kind and settings carry over, and it becomes the selection. A
    /// missing id, or a timestamp on or outside the edges, returns false.
    /// </summary>
    private bool TryCutStudioRegion(Guid effectId, long timestamp)
    {
        var effect = _state.RegionEffects.FirstOrDefault(item => item.Id == effectId);
        if (effect is null || timestamp <= effect.Start100Nanoseconds || timestamp >= effect.End100NanosecondsExclusive)
        {
            return false;
        }

        var right = effect with { Id = Guid.NewGuid(), Start100Nanoseconds = timestamp };
        var regions = _state.RegionEffects
            .Select(item => item.Id == effect.Id
                ? item with { End100NanosecondsExclusive = timestamp }
                : item)
            .Append(right)
            .ToArray();
        RecordRecordingEditMutation();
        _state = _state.WithRegionEffects(regions);
        _selectedRegionEffectId = right.Id;
        _selectedZoomKeyframeId = null;
        _selectedVideoClipId = null;
        UpdateStudioTimelineFromState();
        RefreshStudioRegionSummary();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        _status.Text = $"{effect.Kind} cut at {FormatTime(timestamp)} into two independently selectable timed pieces.";
        return true;
    }

    /// <summary>
    /// Splits the selected zoom segment at a strictly interior timestamp. At or after the segment's
    /// reset keyframe, where the camera returns to neutral, it inserts a hold plus a copy of the
    /// reset. Otherwise it duplicates the last zoomed keyframe at the cut.
    /// </summary>
    private bool TryCutStudioZoom(long timestamp)
    {
        if (GetSelectedStudioZoomSegment() is not { } segment ||
            timestamp <= segment.Start100Nanoseconds ||
            timestamp >= segment.End100Nanoseconds)
        {
            return false;
        }

        var keyframes = _state.CameraTrack.Keyframes.ToList();
        if (segment.ResetKeyframeId is { } resetId &&
            keyframes.FirstOrDefault(item => item.Id == resetId) is { } resetPoint &&
            timestamp >= resetPoint.MediaTime100Nanoseconds)
        {
            // A neutral return point is already the boundary between two zooms,
            // so insert a hold at the source timestamp.
            var transformEvaluator = new RecordingZoomTransformEvaluator(
                keyframes,
                Math.Max(1, _source.Width),
                Math.Max(1, _source.Height));
            // The camera transform is evaluated at the cut so the hold keeps the framing shown
            // there. Source sizes are floored at 1 to avoid division by zero.
            var boundaryTransform = transformEvaluator.Evaluate(timestamp);
            // blendEnd is where the reset's blend finishes, capped at the source duration.
            // remainingBlend is the part left after the cut, with a floor. Example: a reset at 10
            // s with a 2 s transition, cut at 11 s, gives blendEnd 12 s and a remaining blend of 1
            // s (10,000,000 ticks).
            var blendEnd = Math.Min(
                _source.Duration100Nanoseconds,
                resetPoint.MediaTime100Nanoseconds + resetPoint.TransitionDuration100Nanoseconds);
            var remainingBlend = Math.Max(
                RecordingAutosaveIdleMilliseconds,
                blendEnd - timestamp);
            // The pixel center is normalized to the 0–1 range and clamped. The scale is kept at
            // 1.0001 or above, which is over the 1.000001 threshold the other branch uses to count
            // a keyframe as zoomed.
            var hold = new RecordingCameraKeyframe(
                Guid.NewGuid(),
                timestamp,
                RecordingAutosaveIdleMilliseconds,
                Math.Clamp(
                    boundaryTransform.CenterX / Math.Max(1d, _source.Width),
                    0d,
                    1d),
                Math.Clamp(
                    boundaryTransform.CenterY / Math.Max(1d, _source.Height),
                    0d,
                    1d),
                Math.Max(1.0001, boundaryTransform.Scale),
                RecordingCameraKeyframeOrigin.Manual,
                resetPoint.Easing)
            {
                // The break starts a new timeline section at the hold, and ContinuousSplit marks
                // the split as continuous.
                TimelineBreakBefore = true,
                Speed = resetPoint.Speed,
                MotionSemantics = resetPoint.MotionSemantics,
                Continuity = RecordingCameraContinuity.ContinuousSplit
            };
            // The right point copies the reset, moved to the cut, with only the remaining blend
            // and no break, so it continues from the hold. The original reset keyframe stays in
            // the list.
            var rightPoint = resetPoint with
            {
                Id = Guid.NewGuid(),
                MediaTime100Nanoseconds = timestamp,
                TransitionDuration100Nanoseconds = remainingBlend,
                Origin = RecordingCameraKeyframeOrigin.Manual,
                TimelineBreakBefore = false
            };
            keyframes.Add(hold);
            keyframes.Add(rightPoint);
            RecordRecordingEditMutation();
            _state = _state.WithCameraKeyframes(keyframes);
            _selectedZoomKeyframeId = hold.Id;
            _selectedRegionEffectId = null;
            _selectedVideoClipId = null;
            SynchronizeStudioZoomToggleFromState();
            UpdateStudioTimelineFromState();
            RefreshStudioZoomInspector();
            ShowStudioSelectionInspector();
            QueueStudioPreview();
            _status.Text = "Zoom transition cut at " + FormatTime(timestamp) +
                ". The right-hand transition is selected and remains continuous.";
            return true;
        }

        // Picks the latest zoomed keyframe of the segment at or before the cut. If the segment has
        // none, nothing is split.
        var segmentIds = segment.KeyframeIds.ToHashSet();
        var boundary = keyframes
            .Where(item => segmentIds.Contains(item.Id) && item.Scale > 1.000001 && item.MediaTime100Nanoseconds <= timestamp)
            .OrderBy(item => item.MediaTime100Nanoseconds)
            .LastOrDefault();
        if (boundary is null)
        {
            return false;
        }

        // If the cut lands inside that keyframe's transition, the handoff is the time left in it.
        // Otherwise ZoomCutHandoffDuration100Nanoseconds is used. The result is clamped to the
        // constant floor and DefaultRegionDuration100Nanoseconds. Example: a keyframe at 5 s with
        // a 1 s transition, cut at 5.4 s, gives 6,000,000 ticks before clamping.
        var boundaryEnd = boundary.MediaTime100Nanoseconds + boundary.TransitionDuration100Nanoseconds;
        var handoffDuration = timestamp < boundaryEnd ? boundaryEnd - timestamp : RecordingCameraKeyframe.ZoomCutHandoffDuration100Nanoseconds;
        // The copy keeps the keyframe's target framing, so the zoom looks the same on both sides.
        // TimelineBreakBefore makes it a separately selectable section.
        var right = boundary with
        {
            Id = Guid.NewGuid(),
            MediaTime100Nanoseconds = timestamp,
            TransitionDuration100Nanoseconds = Math.Clamp(handoffDuration, RecordingAutosaveIdleMilliseconds, DefaultRegionDuration100Nanoseconds),
            TimelineBreakBefore = true
        };
        keyframes.Add(right);
        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(keyframes);
        _selectedZoomKeyframeId = right.Id;
        _selectedRegionEffectId = null;
        _selectedVideoClipId = null;
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        _status.Text = "Zoom cut at " + FormatTime(timestamp) + ". The new right-hand zoom section is selected.";
        return true;
    }

    /// <summary>
    /// Only the left button acts. While a zoom is being previewed during focus editing, clicks only
    /// show a hint. In Select mode, the earlier hit tests win where items overlap, and a click that
    /// hits nothing selects a region at that point.
    /// </summary>
    private void PreviewStudioMouseDown(object? sender, MouseEventArgs eventArgs)
    {
        if (eventArgs.Button != MouseButtons.Left)
        {
            return;
        }

        if (_editingZoomFocus && _previewZoomDuringFocusEdit)
        {
            _status.Text = "Previewing the zoom. Choose Edit area to change its area.";
            return;
        }

        if (_studioToolMode == RecordingEditorToolMode.Select)
        {
            _studioPreviewHost?.Focus();
            if (TryBeginStudioCaptionDrag(eventArgs.Location) ||
                TryBeginStudioWebcamDrag(eventArgs.Location) ||
                TryBeginStudioAeroBubbleDrag(eventArgs.Location))
            {
                return;
            }
            // A click that starts no caption, webcam or bubble drag drops the caption selection
            // and pushes _studioSelection back to the timeline.
            if (_selectedCaptionId is not null)
            {
                _selectedCaptionId = null;
                if (_studioTimeline is not null)
                {
                    _studioTimeline.Selection = _studioSelection;
                }

                RefreshStudioCaptionInspector();
            }
            if (TryBeginStudioSubtitlePreviewDrag(eventArgs))
            {
                return;
            }

            if (TryBeginStudioSketchDrag(eventArgs.Location))
            {
                return;
            }

            if (TryBeginStudioDeviceDrag(eventArgs))
            {
                return;
            }

            SelectStudioRegionAtPreviewPoint(eventArgs.Location);
            return;
        }

        // With a placement tool, an existing caption or sketch under the pointer is dragged
        // instead of placing a new one.
        if (IsStudioPlacementTool(_studioToolMode) && TryBeginStudioCaptionDrag(eventArgs.Location))
        {
            return;
        }
        if (IsStudioPlacementTool(_studioToolMode) && TryBeginStudioSketchDrag(eventArgs.Location))
        {
            return;
        }
        // With the Zoom tool, an aero bubble under the pointer takes priority over pressing the
        // zoom tool.
        if (_studioToolMode == RecordingEditorToolMode.Zoom)
        {
            if (!TryBeginStudioAeroBubbleDrag(eventArgs.Location))
            {
                PressStudioZoomTool(eventArgs.Location);
            }
            return;
        }

        BeginStudioToolGesture(eventArgs);
    }

    /// <summary>
    /// True only for Caption and Draw, the tools that place new items on the preview.
    /// </summary>
    private static bool IsStudioPlacementTool(RecordingEditorToolMode mode)
        => mode switch
        {
            RecordingEditorToolMode.Caption or
            RecordingEditorToolMode.Draw => true,
            _ => false
        };

    /// <summary>
    /// When the point hits a caption, that caption is selected and a drag begins. The hit test also
    /// reports whether the resize handle was hit, which chooses resize over move. The drag opens a
    /// history gesture so it undoes as one step, and CancelStudioPreviewInteraction can discard it.
    /// </summary>
    private bool TryBeginStudioCaptionDrag(Point location)
    {
        if (TryHitStudioCaptionAtPreviewPoint(location, out var caption, out var resize))
        {
            SelectStudioCaption(caption.Id);
            if (_studioTimeline is not null)
                _studioTimeline.Selection = _studioSelection;
            RefreshStudioCaptionInspector();
            ShowStudioSelectionInspector();
            BeginRecordingEditHistoryGesture();
            _draggingCaptionId = caption.Id;
            _captionInteractionMode = resize
                ? StudioCaptionInteractionMode.ResizeBottomRight
                : StudioCaptionInteractionMode.Move;
            if (TryMapPreviewPointToFrameNormalized(
                location,
                clampToFrame: true,
                out var pointerX,
                out var pointerY))
            {
                // The pointer-to-caption offset is kept in normalized frame coordinates, so the
                // caption moves with the grab point instead of jumping its origin to the pointer.
                _captionDragOffsetNormalized = new PointF(
                    (float)(pointerX - caption.X),
                    (float)(pointerY - caption.Y));
            }

            // Capture keeps mouse events coming to the preview while the pointer leaves it during
            // the drag.
            _preview.Capture = true;
            _preview.Cursor = resize ? Cursors.SizeNWSE : Cursors.SizeAll;
            _preview.Invalidate();
            _status.Text = resize
                ? "Resize the selected caption from its lower-right handle."
                : "Move the selected caption directly on the video.";
            return true;
        }

        return false;
    }

    /// <summary>
    /// The Transition tool only shows guidance, because transitions are chosen on the timeline.
    /// Draw first tries a freehand stroke. Otherwise the start and current points are recorded;
    /// CancelStudioPreviewInteraction clears them. The mouse is captured only for placement tools.
    /// </summary>
    private void BeginStudioToolGesture(MouseEventArgs eventArgs)
    {
        if (_studioToolMode == RecordingEditorToolMode.Transition)
        {
            _status.Text = "Transition: choose the project entrance or an exact VIDEO / TRANSITIONS item from the timeline.";
            return;
        }

        if (_studioToolMode == RecordingEditorToolMode.Draw &&
            TryBeginStudioFreehand(eventArgs.Location))
        {
            return;
        }

        _interactionStart = eventArgs.Location;
        _interactionCurrent = eventArgs.Location;
        if (IsStudioPlacementTool(_studioToolMode))
        {
            _preview.Capture = true;
        }
        _preview.Invalidate();
    }
}
