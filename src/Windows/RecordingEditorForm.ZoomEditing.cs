/*
 * Edits the zoom segments of the editor's camera track: it retimes a segment's cinematic motion
 * when its speed changes, switches its mode and easing, deletes or moves it, and splits timeline
 * items with the cut tool. Segments are never stored. Each handler rebuilds them from the
 * keyframes with BuildSegments and finds the selection through the stored keyframe id. Mutating
 * handlers edit a copied keyframe array and call RecordRecordingEditMutation before replacing
 * _state through WithCameraKeyframes. They then refresh the timeline, inspector, preview and
 * status text. _updatingStudioEditors suppresses handler work while controls are being set from
 * code.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Retimes one segment in place inside the caller's list. It finds the primary keyframe and
    /// resolves its profile's zoom-in and zoom-out durations. When allowed, it may lengthen the
    /// segment, then fits the incoming move and the reset move into the space available. If the
    /// primary also continues a preceding zoom, it tries a linked handoff. When the primary id is
    /// missing it returns default, and callers treat an incoming duration of zero or less as
    /// "nothing applied".
    /// </summary>
    private StudioZoomMotionTuning ApplyStudioZoomMotionProfile(
        IList<RecordingCameraKeyframe> keyframes,
        RecordingCameraSegment segment,
        RecordingMotionSpeed speed,
        bool allowSegmentExtension)
    {
        var primaryIndex = FindStudioZoomKeyframeIndex(keyframes, segment.PrimaryKeyframeId);
        if (primaryIndex < 0) return default;

        var primary = keyframes[primaryIndex];
        var profile = ResolveStudioZoomMotionProfile(primary, speed);
        var incomingDuration = profile.ZoomInDuration100Nanoseconds;
        var outgoingDuration = profile.ZoomOutDuration100Nanoseconds;
        var resetIndex = segment.ResetKeyframeId is { } resetId
            ? FindStudioZoomKeyframeIndex(keyframes, resetId)
            : -1;
        var segmentEnd = segment.End100Nanoseconds;
        // Extension is done only for segments that have a reset keyframe. Example: if start is 0,
        // end is 8_000_000, in+out+hold totals 14_000_000 and the next segment starts at
        // 12_000_000, the end grows to 12_000_000.
        if (allowSegmentExtension && resetIndex >= 0)
        {
            const long minimumFocusedHold = MinimumCinematicZoomHold100Nanoseconds;
            var timelineEnd = Math.Max(1L, _source.Duration100Nanoseconds);
            var currentSegments = _state.CameraTrack.BuildSegments(timelineEnd);
            var nextSegmentStart = currentSegments
                .Where(item => item.Start100Nanoseconds > segment.Start100Nanoseconds)
                .Select(item => item.Start100Nanoseconds)
                .DefaultIfEmpty(timelineEnd)
                .Min();
            // This end never drops below the current end, and never reaches past the next
            // segment's start or the timeline end.
            var responsiveEnd = Math.Max(segmentEnd, Math.Min(timelineEnd, nextSegmentStart));
            var minimumVisibleEnd = Math.Min(
                timelineEnd,
                segment.Start100Nanoseconds + incomingDuration + outgoingDuration + minimumFocusedHold);
            // The end grows just enough to fit the full in, hold and out sequence, but is capped
            // by responsiveEnd so it cannot overlap the following segment.
            segmentEnd = Math.Min(
                responsiveEnd,
                Math.Max(segmentEnd, minimumVisibleEnd));
        }

        // Floored at 1 so the later subtractions and comparisons never work with a zero or
        // negative span.
        var available = Math.Max(1L, segmentEnd - segment.Start100Nanoseconds);
        var segmentIds = segment.KeyframeIds.ToHashSet();
        // Latest media time among the segment's non-reset keyframes. The reset move may use at
        // most half of the gap from that time to the segment end.
        var previousMedia = keyframes
            .Where(item => segmentIds.Contains(item.Id) &&
                (segment.ResetKeyframeId is not { } id || item.Id != id))
            .Select(item => item.MediaTime100Nanoseconds)
            .DefaultIfEmpty(segment.Start100Nanoseconds)
            .Max();
        // Example: with an end of 12_000_000, previousMedia of 4_000_000 and a zoom-out of
        // 5_000_000, the half-gap is 4_000_000, so the reset lasts 4_000_000.
        var resetDuration = resetIndex >= 0
            ? Math.Min(outgoingDuration, Math.Max(1L, (segmentEnd - previousMedia) / 2L))
            : 0L;
        // Earliest non-primary keyframe in the segment, using the reset's new start time rather
        // than its stored one. The incoming move has to finish before this point.
        var successorMedia = keyframes
            .Where(item => segmentIds.Contains(item.Id) && item.Id != segment.PrimaryKeyframeId)
            .Select(item => item.Id == segment.ResetKeyframeId
                ? segmentEnd - resetDuration
                : item.MediaTime100Nanoseconds)
            .DefaultIfEmpty(segmentEnd)
            .Min();
        var incomingAvailable = Math.Min(
            available - resetDuration,
            successorMedia - segment.Start100Nanoseconds);
        // The duration is at least 1 tick even when no room remains; that case is reported through
        // the clamped flag instead.
        var actualDuration = Math.Min(
            incomingDuration,
            Math.Max(1L, incomingAvailable));

        keyframes[primaryIndex] = primary with
        {
            TransitionDuration100Nanoseconds = actualDuration,
            Speed = speed,
            MotionSemantics = RecordingCameraMotionSemantics.Cinematic
        };
        // The reset is placed so that its transition ends exactly at segmentEnd, but never earlier
        // than one tick after the segment start.
        if (resetIndex >= 0)
            keyframes[resetIndex] = keyframes[resetIndex] with
            {
                MediaTime100Nanoseconds = Math.Max(
                    segment.Start100Nanoseconds + 1,
                    segmentEnd - resetDuration),
                TransitionDuration100Nanoseconds = resetDuration,
                Speed = speed,
                MotionSemantics = RecordingCameraMotionSemantics.Cinematic
            };
        // When the handoff applies, both of these values are replaced by the out values the call
        // assigns.
        var desiredDuration = incomingDuration;
        long maximumSupportableDuration;
        var appliedLinkedHandoff = TryApplyLinkedIncomingStudioZoomProfile(
            keyframes,
            primaryIndex,
            speed,
            out maximumSupportableDuration,
            out desiredDuration);
        var minimumFocusedInterval = resetIndex >= 0
            ? incomingDuration + outgoingDuration + MinimumCinematicZoomHold100Nanoseconds
            : incomingDuration;
        // The clamped flag is set when the incoming move is shorter than desired, when the reset
        // is shorter than the profile's zoom-out, or when the segment is too short for its full
        // motion sequence.
        return new StudioZoomMotionTuning(
            appliedLinkedHandoff ? maximumSupportableDuration : actualDuration,
            resetDuration,
            (appliedLinkedHandoff ? maximumSupportableDuration < desiredDuration : actualDuration < incomingDuration) ||
            (resetIndex >= 0 && resetDuration < outgoingDuration) ||
            available < minimumFocusedInterval);
    }

    /// <summary>
    /// When the primary keyframe directly follows another zoom in media order, the preceding
    /// keyframe is moved back to become the start of a linked incoming move. Its duration comes
    /// from a profile resolved from the camera state at that point. The call returns false and
    /// leaves both out values at 0 in these cases: an out-of-range index, a timeline break before
    /// the primary, the primary coming first, or no zoom handoff.
    /// </summary>
    private bool TryApplyLinkedIncomingStudioZoomProfile(
        IList<RecordingCameraKeyframe> keyframes,
        int primaryIndex,
        RecordingMotionSpeed speed,
        out long actualDuration100Nanoseconds,
        out long desiredDuration100Nanoseconds)
    {
        actualDuration100Nanoseconds = 0;
        desiredDuration100Nanoseconds = 0;
        if (primaryIndex < 0 || primaryIndex >= keyframes.Count)
            return false;

        var primary = keyframes[primaryIndex];
        if (primary.TimelineBreakBefore) return false;
        // Sorts by media time and uses the original index as a tie-breaker. The original index is
        // kept so the retimed keyframe can be written back to its slot in the caller's list.
        var ordered = keyframes
            .Select((keyframe, originalIndex) => (keyframe, originalIndex))
            .OrderBy(item => item.keyframe.MediaTime100Nanoseconds)
            .ThenBy(item => item.originalIndex)
            .ToArray();
        var orderedPrimaryIndex = Array.FindIndex(ordered, item => item.keyframe.Id == primary.Id);
        if (orderedPrimaryIndex <= 0) return false;

        var previous = ordered[orderedPrimaryIndex - 1].keyframe;
        if (!RecordingCameraTrack.IsZoomHandoff(ordered.Select(item => item.keyframe).ToArray(), orderedPrimaryIndex - 1))
            return false;

        // The evaluator sees the keyframes as the caller has already changed them, so the
        // transform at the previous keyframe reflects the new primary timing. Its centre is then
        // normalised to 0..1 of the source frame.
        var transformEvaluator = new RecordingZoomTransformEvaluator(
            keyframes.ToArray(),
            Math.Max(1, _source.Width),
            Math.Max(1, _source.Height));
        var previousEndTransform = transformEvaluator.Evaluate(previous.MediaTime100Nanoseconds);
        var previousCenterX = Math.Clamp(previousEndTransform.CenterX / Math.Max(1.0, _source.Width), 0.0, 1.0);
        var previousCenterY = Math.Clamp(previousEndTransform.CenterY / Math.Max(1.0, _source.Height), 0.0, 1.0);
        var profile = RecordingCameraMotionProfiles.Resolve(
            speed,
            previousCenterX,
            previousCenterY,
            previousEndTransform.Scale,
            primary.FocusX,
            primary.FocusY,
            primary.Scale);
        desiredDuration100Nanoseconds = profile.ZoomInDuration100Nanoseconds;

        // Sets the earliest time the previous keyframe may be moved back to. This is the end of
        // the transition two keyframes back plus the minimum hold, saturating at long.MaxValue
        // instead of overflowing. It is capped at one tick before the primary, so at least 1 tick
        // of movement always remains.
        long minimumHandoffMediaTime = 0;
        if (orderedPrimaryIndex >= 2)
        {
            var twoPreviousEnd = ordered[orderedPrimaryIndex - 2].keyframe;
            var priorTransition = Math.Max(1, twoPreviousEnd.TransitionDuration100Nanoseconds);
            var priorSegmentEnd = twoPreviousEnd.MediaTime100Nanoseconds > long.MaxValue - priorTransition
                ? long.MaxValue
                : twoPreviousEnd.MediaTime100Nanoseconds + priorTransition;
            if (priorSegmentEnd > long.MaxValue - MinimumCinematicZoomHold100Nanoseconds)
                priorSegmentEnd = long.MaxValue;
            else
                priorSegmentEnd += MinimumCinematicZoomHold100Nanoseconds;
            minimumHandoffMediaTime = Math.Min(
                Math.Max(0, primary.MediaTime100Nanoseconds - 1),
                Math.Max(0, priorSegmentEnd));
        }

        // Example: with the primary at 20_000_000 and a minimum handoff time of 15_000_000, at
        // most 5_000_000 is supportable. A desired 6_000_000 is then clamped to 5_000_000.
        var maximumSupportableDuration = Math.Max(1, primary.MediaTime100Nanoseconds - minimumHandoffMediaTime);
        actualDuration100Nanoseconds = Math.Min(desiredDuration100Nanoseconds, maximumSupportableDuration);
        // The previous keyframe ends up exactly actualDuration before the primary, not earlier
        // than 0, and is marked as a linked handoff.
        keyframes[ordered[orderedPrimaryIndex - 1].originalIndex] = previous with
        {
            MediaTime100Nanoseconds = Math.Max(0, primary.MediaTime100Nanoseconds - actualDuration100Nanoseconds),
            TransitionDuration100Nanoseconds = actualDuration100Nanoseconds,
            Easing = profile.ZoomInEasing,
            Speed = speed,
            MotionSemantics = RecordingCameraMotionSemantics.Cinematic,
            Continuity = RecordingCameraContinuity.LinkedHandoff
        };
        return true;
    }

    /// <summary>
    /// Linear search by id; returns -1 when no keyframe has that id.
    /// </summary>
    private static int FindStudioZoomKeyframeIndex(IList<RecordingCameraKeyframe> keyframes, Guid id)
    {
        for (var index = 0; index < keyframes.Count; index++)
            if (keyframes[index].Id == id) return index;
        return -1;
    }

    /// <summary>
    /// Applies the chosen speed to the selected segment with extension allowed. It works on a copy,
    /// and returns before recording an undo step when nothing was applied. The status divides
    /// 100-nanosecond ticks by 10_000 to show milliseconds.
    /// </summary>
    private void UpdateSelectedStudioZoomSpeedFromEditor()
    {
        var segment = GetSelectedStudioZoomSegment();
        if (_updatingStudioEditors || _zoomSpeed is null || segment is null) return;
        var speed = MotionSpeedFromIndex(_zoomSpeed.SelectedIndex);
        var keyframes = _state.CameraTrack.Keyframes.ToArray();
        var tuning = ApplyStudioZoomMotionProfile(keyframes, segment, speed, allowSegmentExtension: true);
        if (tuning.IncomingDuration100Nanoseconds <= 0) return;
        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(keyframes);
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        QueueStudioPreview();
        _status.Text = $"{GetChoiceText(_zoomSpeed)} cinematic profile • {tuning.IncomingDuration100Nanoseconds / 10_000.0:0} ms in{(segment.ResetKeyframeId is null ? string.Empty : $" • {tuning.ResetDuration100Nanoseconds / 10_000.0:0} ms out")}{(tuning.WasClamped ? " • timing clamped to the available interval." : ".")}";
    }

    /// <summary>
    /// The mode is written to every keyframe of the selected segment, while the easing goes only to
    /// the selected keyframe. Easing index 0 maps to linear, 1 to ease-out, and any other index to
    /// ease-in-out.
    /// </summary>
    private void UpdateSelectedStudioZoomFromEditors()
    {
        var index = GetSelectedStudioZoomIndex();
        var segment = GetSelectedStudioZoomSegment();
        if (_updatingStudioEditors || _zoomMode is null || _zoomEasing is null || index < 0 || segment is null) return;
        var keyframes = _state.CameraTrack.Keyframes.ToArray();
        var easing = _zoomEasing.SelectedIndex switch { 0 => RecordingCameraEasing.Linear, 1 => RecordingCameraEasing.EaseOutCubic, _ => RecordingCameraEasing.EaseInOutCubic };
        var manual = _zoomMode.SelectedIndex == 1;
        var segmentIds = segment.KeyframeIds.ToHashSet();
        for (var itemIndex = 0; itemIndex < keyframes.Length; itemIndex++)
            if (segmentIds.Contains(keyframes[itemIndex].Id))
                keyframes[itemIndex] = keyframes[itemIndex] with { Origin = manual ? RecordingCameraKeyframeOrigin.Manual : RecordingCameraKeyframeOrigin.AutomaticPointer };
        keyframes[index] = keyframes[index] with { Easing = easing };
        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(keyframes);
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        QueueStudioPreview();
        // Manual mode also switches to the zoom tool so that the next click on the video sets the
        // zoom area.
        if (manual)
        {
            SetStudioToolMode(RecordingEditorToolMode.Zoom);
            _status.Text = "Manual zoom selected. Click on the video to set its area; drag its edges on the timeline to retime it.";
        }
        else _status.Text = "Automatic zoom selected • " + GetChoiceText(_zoomEasing) + " easing. Drag its timeline edges to retime it.";
    }

    /// <summary>
    /// Looks up the selected id in the current keyframes and returns -1 when nothing is selected or
    /// the id is gone.
    /// </summary>
    private int GetSelectedStudioZoomIndex()
    {
        if (_selectedZoomKeyframeId is not { } id) return -1;
        for (var index = 0; index < _state.CameraTrack.Keyframes.Count; index++)
            if (_state.CameraTrack.Keyframes[index].Id == id) return index;
        return -1;
    }

    /// <summary>
    /// Rebuilds the segments on every call and returns the first one that contains the selected
    /// keyframe id, or null.
    /// </summary>
    private RecordingCameraSegment? GetSelectedStudioZoomSegment()
    {
        if (_selectedZoomKeyframeId is not { } id) return null;
        return _state.CameraTrack.BuildSegments(_source.Duration100Nanoseconds).FirstOrDefault(segment => segment.KeyframeIds.Contains(id));
    }

    /// <summary>
    /// Raises the guard so that setting Checked from state does not run the toggle's handler. The
    /// previous value is restored so that nested calls keep the outer guard.
    /// </summary>
    private void SynchronizeStudioZoomToggleFromState()
    {
        var previous = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            _smartZoom.Enabled = _state.CameraTrack.Keyframes.Count > 0;
            _smartZoom.Checked = _state.CameraTrack.Enabled;
        }
        finally { _updatingStudioEditors = previous; }
    }

    /// <summary>
    /// Removes every keyframe of the segment, including its reset, and clears the selection before
    /// the canvas inspector is shown.
    /// </summary>
    private void DeleteSelectedStudioZoom()
    {
        var segment = GetSelectedStudioZoomSegment();
        if (segment is null) return;
        var segmentIds = segment.KeyframeIds.ToHashSet();
        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(_state.CameraTrack.Keyframes.Where(item => !segmentIds.Contains(item.Id)).ToArray());
        _selectedZoomKeyframeId = null;
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        ShowStudioInspectorCard(_canvasInspectorCard);
        QueueStudioPreview();
        _status.Text = "Zoom deleted. The original recording remains unchanged.";
        OfferStatusUndo();
    }

    /// <summary>
    /// A move drag shifts the whole segment; an edge drag passes only the time of the dragged edge
    /// to ApplyStudioZoomRange.
    /// </summary>
    private void ResizeStudioZoomFromTimeline(RecordingTimelineZoomRangeChangedEventArgs eventArgs)
    {
        if (eventArgs.Edge == RecordingTimelineRangeEdge.Move)
        {
            MoveStudioZoomFromTimeline(eventArgs.PrimaryKeyframeId, eventArgs.Start100Nanoseconds);
            return;
        }

        ApplyStudioZoomRange(
            eventArgs.PrimaryKeyframeId,
            eventArgs.Edge,
            eventArgs.Edge == RecordingTimelineRangeEdge.Start ? eventArgs.Start100Nanoseconds : eventArgs.End100Nanoseconds);
    }

    /// <summary>
    /// The move keeps the segment's length and clamps the new start between its neighbours.
    /// Example: if the previous segment ends at 2_000_000, the next starts at 9_000_000 and the
    /// length is 3_000_000, starts from 2_000_000 to 6_000_000 are allowed, so a request of
    /// 8_000_000 becomes 6_000_000.
    /// </summary>
    private void MoveStudioZoomFromTimeline(Guid primaryKeyframeId, long requestedStart100Nanoseconds)
    {
        var duration = Math.Max(1, _source.Duration100Nanoseconds);
        var segments = _state.CameraTrack.BuildSegments(duration)
            .OrderBy(item => item.Start100Nanoseconds)
            .ThenBy(item => item.End100Nanoseconds)
            .ToArray();
        var segment = segments.FirstOrDefault(item => item.PrimaryKeyframeId == primaryKeyframeId);
        if (segment is null)
        {
            RefreshStudioZoomInspector();
            return;
        }

        var length = Math.Max(1, segment.End100Nanoseconds - segment.Start100Nanoseconds);
        var minimumStart = segments
            .Where(item => item.PrimaryKeyframeId != primaryKeyframeId && item.End100Nanoseconds <= segment.Start100Nanoseconds)
            .Select(item => item.End100Nanoseconds)
            .DefaultIfEmpty(0)
            .Max();
        var maximumStart = segments
            .Where(item => item.PrimaryKeyframeId != primaryKeyframeId && item.Start100Nanoseconds >= segment.End100Nanoseconds)
            .Select(item => item.Start100Nanoseconds)
            .DefaultIfEmpty(duration)
            .Min() - length;
        // When the neighbours leave less room than the segment's length, the range collapses to
        // the minimum start.
        maximumStart = Math.Max(minimumStart, maximumStart);
        var start = Math.Clamp(requestedStart100Nanoseconds, minimumStart, maximumStart);
        var delta = start - segment.Start100Nanoseconds;
        // An unchanged start only refreshes the inspector, so no undo step is recorded.
        if (delta == 0)
        {
            RefreshStudioZoomInspector();
            return;
        }

        var keyframeIds = segment.KeyframeIds.ToHashSet();
        // Each keyframe of the segment is shifted by the same delta and kept within 0 and the last
        // tick of the source.
        var movedKeyframes = _state.CameraTrack.Keyframes.Select(keyframe =>
            keyframeIds.Contains(keyframe.Id)
                ? keyframe with { MediaTime100Nanoseconds = Math.Clamp(keyframe.MediaTime100Nanoseconds + delta, 0, Math.Max(0, duration - 1)) }
                : keyframe)
            .ToList();
        var end = Math.Min(duration, start + length);
        // A segment without a reset would otherwise stay zoomed in after its moved span. A scale-1
        // reset keyframe is therefore added to end the zoom at the moved end, unless that end is
        // the timeline end.
        if (segment.ResetKeyframeId is null && end < duration)
        {
            var primary = movedKeyframes.FirstOrDefault(item => item.Id == primaryKeyframeId);
            if (primary is not null)
            {
                var primaryProfile = ResolveStudioZoomMotionProfile(primary, primary.Speed);
                // The reset lasts the profile's zoom-out but at most length-1 ticks, and never
                // less than 1.
                var resetDuration = Math.Min(
                    primaryProfile.ZoomOutDuration100Nanoseconds,
                    Math.Max(1, length - 1));
                movedKeyframes.Add(new RecordingCameraKeyframe(
                    Guid.NewGuid(),
                    Math.Max(start + 1, end - resetDuration),
                    resetDuration,
                    primary.FocusX,
                    primary.FocusY,
                    1,
                    primary.Origin,
                    primaryProfile.ZoomOutEasing)
                { Speed = primary.Speed, MotionSemantics = primary.MotionSemantics });
            }
        }

        RecordRecordingEditMutation();
        _selectedZoomKeyframeId = primaryKeyframeId;
        _state = _state.WithCameraKeyframes(movedKeyframes);
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        _status.Text = $"Zoom moved • {FormatTime(start)} → {FormatTime(end)}.";
    }

    /// <summary>
    /// Cut priority runs in this order: shortcut badges are refused, then the selected region is
    /// split, then the selected zoom. After that comes the selected video clip, or else the clip
    /// containing the playhead.
    /// </summary>
    private void CutStudioTimelineAtPlayhead()
    {
        if (!TryCurrentStudioSourceTimestamp(out var currentTimestamp))
        {
            _status.Text = "The playhead is in the intro. Move it onto the video to split an item.";
            return;
        }

        // The playhead time is clamped to the last source tick so that a cut never lands on or
        // past the end.
        var timestamp = Math.Clamp(currentTimestamp, 0, Math.Max(0, _source.Duration100Nanoseconds - 1));
        if (_selectedShortcutBadgeId is not null)
        {
            _status.Text = "Shortcut badges can't be split; drag their edges or edit Start and End.";
            return;
        }
        if (_selectedRegionEffectId is { } regionId && TryCutStudioRegion(regionId, timestamp)) return;
        if (_selectedZoomKeyframeId is not null && TryCutStudioZoom(timestamp)) return;
        var targetClip = _selectedVideoClipId is { } selectedId
            ? _state.VideoClips.FirstOrDefault(item => item.Id == selectedId)
            : _state.VideoClips.FirstOrDefault(item => item.Contains(timestamp));
        if (targetClip is not null && TryCutStudioVideoClip(targetClip, timestamp)) return;
        _status.Text = "Move the playhead inside a video clip, zoom, or timed effect before cutting.";
    }

    /// <summary>
    /// Keeps the toolbar button, the timeline and the tool mode in step. Turning the tool on
    /// focuses the timeline for its keys, clears hover details and switches to the select tool.
    /// </summary>
    private void SetStudioCutToolActive(bool active)
    {
        _studioCutToolActive = active;
        if (_cutTimeline is not null)
        {
            _cutTimeline.Selected = active;
            _cutTimeline.AccessibleName = active ? "Cut tool active" : "Cut tool";
        }
        if (_studioTimeline is not null)
        {
            _studioTimeline.CutToolActive = active;
            if (active) _studioTimeline.Focus();
        }
        if (active)
        {
            ClearStudioTimelineHoverDetails();
            SetStudioToolMode(RecordingEditorToolMode.Select);
            _status.Text = "Cut tool on: click inside a clip, zoom or effect to split it there. V, C or Esc to exit.";
        }
        else _status.Text = "Cut tool off. Select an item and use Split at playhead to cut at the current playhead.";
    }
}
