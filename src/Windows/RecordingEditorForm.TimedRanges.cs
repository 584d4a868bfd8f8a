/*
 * Applies timeline drags (move, start trim, end trim) and inspector edits to Studio timed items:
 * captions, region effects, video clips and zoom segments built from camera keyframes. Each path
 * looks the item up in _state by id, snaps requested times to frames, and clamps them against the
 * source duration, a one-frame minimum length and, for clips and zooms, the neighbouring items. A
 * missing item ends the call. Apart from clip trims, an unchanged result only refreshes an
 * inspector. Otherwise RecordRecordingEditMutation is called while _state still holds the old
 * values, _state is replaced with a copied item, and selection, timeline, inspectors, preview and
 * status are refreshed in that order. Zoom focus editing keeps two flags, _editingZoomFocus and
 * _previewZoomDuringFocusEdit, which are written only inside the _previewSync lock.
 */
using System;
using System.Linq;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Forwards the drag event's target kind, id, edge and requested range to ApplyStudioTimedRange
    /// without changing them.
    /// </summary>
    private void ResizeStudioTimedRangeFromTimeline(RecordingTimelineTimedRangeChangedEventArgs eventArgs)
    {
        ApplyStudioTimedRange(eventArgs.TargetKind,
            eventArgs.TargetId,
            eventArgs.Edge,
            eventArgs.Start100Nanoseconds,
            eventArgs.End100Nanoseconds);
    }

    /// <summary>
    /// Dispatches by target kind: shortcuts get the raw, unsnapped range; captions, region effects
    /// and video clips get snapped values. Any other kind falls through to the video clip check and
    /// is ignored.
    /// </summary>
    private void ApplyStudioTimedRange(RecordingTimelineCutTargetKind targetKind,
        Guid targetId,
        RecordingTimelineRangeEdge edge,
        long requestedStart100Nanoseconds,
        long requestedEnd100Nanoseconds)
    {
        if ( targetKind == RecordingTimelineCutTargetKind.Shortcut )
        {
            ApplyStudioShortcutRange(targetId,
                edge,
                requestedStart100Nanoseconds,
                requestedEnd100Nanoseconds);
            return;
        }

        // The duration is floored at 1 so a zero-length source still gives a usable clamp range.
        // The minimum length is one Studio frame, but never more than the whole duration.
        var duration = Math.Max(1L, _source.Duration100Nanoseconds);
        var minimum = Math.Min(StudioFrameDuration100Nanoseconds(), duration);
        // A move clamps the raw start without snapping it, so the item keeps its offset from frame
        // boundaries. A trim snaps the start to a frame. requestedEnd is only read by End trims.
        var requestedStart = edge == RecordingTimelineRangeEdge.Move
            ? Math.Clamp(requestedStart100Nanoseconds, 0L, duration)
            : SnapStudioTimestampToFrame(requestedStart100Nanoseconds);
        var requestedEnd = SnapStudioTimestampToFrame(requestedEnd100Nanoseconds);

        if ( targetKind == RecordingTimelineCutTargetKind.Caption )
        {
            ApplyStudioCaptionTimedRange(targetId,
                edge,
                requestedStart,
                requestedEnd,
                duration,
                minimum);
            return;
        }

        if ( targetKind == RecordingTimelineCutTargetKind.RegionEffect )
        {
            var effect = _state.RegionEffects.FirstOrDefault(item => item.Id == targetId);
            if ( effect is null )
                return;

            // Only the edge being dragged changes; the other bound keeps the effect's stored
            // value.
            var effectStart = effect.Start100Nanoseconds;
            var effectEnd = effect.End100NanosecondsExclusive;
            if ( edge == RecordingTimelineRangeEdge.Move )
            {
                // A move keeps the length and clamps the start so the effect fits inside the
                // source. For example, with a 2s–5s effect in a 10s source and a requested start
                // of 9s, the start clamps to 7s and the end becomes 10s.
                var length = Math.Max(1L, effectEnd - effectStart);
                effectStart = Math.Clamp(requestedStart, 0L, Math.Max(0L, duration - length));
                effectEnd = Math.Min(duration, effectStart + length);
            }
            else if ( edge == RecordingTimelineRangeEdge.Start )
            {
                // A start trim keeps the start at least one minimum length before the unchanged
                // end. If the end is already within one minimum of zero, the upper bound falls to
                // 0.
                effectStart = Math.Clamp(requestedStart, 0L,
                    Math.Max(0L, effect.End100NanosecondsExclusive - minimum));
            }
            else if ( edge == RecordingTimelineRangeEdge.End )
            {
                // An end trim keeps the end at least one minimum length after the stored start,
                // and never past the duration.
                effectEnd = Math.Clamp(requestedEnd,
                    Math.Min(duration, effect.Start100Nanoseconds + minimum), duration);
            }

            // When nothing changed, no mutation is recorded and _state is left as it is; only the
            // region summary is refreshed.
            if ( effectStart == effect.Start100Nanoseconds && effectEnd == effect.End100NanosecondsExclusive )
            {
                RefreshStudioRegionSummary();
                return;
            }

            RecordRecordingEditMutation();
            // Only the matching effect is replaced, through a record copy that keeps its other
            // properties; list order is preserved.
            _state = _state.WithRegionEffects(_state.RegionEffects.Select(item => item.Id !=
                    targetId
                    ? item
                    : item with {
                        Start100Nanoseconds = effectStart, End100NanosecondsExclusive = effectEnd
                    }
                )
                .ToArray());
            // Selecting the effect and clearing the clip and zoom selections makes the inspector
            // shown next describe this effect.
            _selectedRegionEffectId = targetId;
            _selectedVideoClipId = null;
            _selectedZoomKeyframeId = null;
            UpdateStudioTimelineFromState();
            RefreshStudioRegionSummary();
            ShowStudioSelectionInspector();
            QueueStudioPreview();
            _status.Text =
                $"{effect.Kind} timing updated • {FormatTime(effectStart)} → {FormatTime(effectEnd)}.";
            return;
        }

        // Video clips can only be trimmed from either edge; a Move on a clip, and any unhandled
        // target kind, is ignored.
        if ( targetKind != RecordingTimelineCutTargetKind.VideoClip || edge == RecordingTimelineRangeEdge.Move )
            return;

        // Sorting by start, then end, makes the clips at index ±1 the neighbours. A trimmed start
        // can't go before the previous clip's end, and a trimmed end can't go past the next clip's
        // start.
        var orderedClips = _state.VideoClips.OrderBy(item => item.Start100Nanoseconds)
            .ThenBy(item => item.End100NanosecondsExclusive)
            .ToArray();
        var index = Array.FindIndex(orderedClips, item => item.Id == targetId);
        if ( index < 0 )
            return;

        var minimumStart = index > 0 ? orderedClips[index - 1].End100NanosecondsExclusive : 0L;
        var maximumEnd = index < orderedClips.Length - 1 ? orderedClips[index + 1].Start100Nanoseconds : duration;
        // If the neighbours leave no room between them, nothing is changed.
        if ( maximumEnd <= minimumStart )
            return;

        var clip = orderedClips[index];
        // The minimum length shrinks to the gap when the gap is shorter than a frame. For example,
        // with a 333,333-tick frame and a 200,000-tick gap, the clip may be as short as 200,000
        // ticks.
        var minimumLength = Math.Min(minimum, maximumEnd - minimumStart);
        // For example, with the previous clip ending at 2s, this clip at 3s–6s and a requested
        // start of 1s, the start clamps up to 2s.
        var start = edge == RecordingTimelineRangeEdge.Start
            ? Math.Clamp(requestedStart, minimumStart,
                Math.Max(minimumStart, clip.End100NanosecondsExclusive - minimumLength))
            : clip.Start100Nanoseconds;
        var end = edge == RecordingTimelineRangeEdge.End
            ? Math.Clamp(requestedEnd, Math.Min(maximumEnd, clip.Start100Nanoseconds + minimumLength), maximumEnd)
            : clip.End100NanosecondsExclusive;
        // Unlike the other paths, clip trims are recorded even when the clamped range equals the
        // old one.
        RecordRecordingEditMutation();
        // Clips are written back in sorted order, so after a trim VideoClips is stored ordered by
        // start, then end.
        _state = _state.WithVideoClips(orderedClips.Select(item => item.Id != targetId
                ? item
                : item with { Start100Nanoseconds = start, End100NanosecondsExclusive = end }
            )
            .ToArray());
        _selectedVideoClipId = targetId;
        _selectedRegionEffectId = null;
        _selectedZoomKeyframeId = null;
        UpdateStudioTimelineFromState();
        RefreshStudioRegionSummary();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        _status.Text = $"Video clip timing updated • {FormatTime(start)} → {FormatTime(end)}.";
    }

    /// <summary>
    /// Moves or trims one Studio caption by its stable identifier, keeping its other settings.
    /// </summary>
    private void ApplyStudioCaptionTimedRange(Guid targetId,
        RecordingTimelineRangeEdge edge,
        long requestedStart,
        long requestedEnd,
        long duration,
        long frameDuration)
    {
        // Captions follow the same move and trim rules as region effects, with the passed frame
        // duration as the minimum length.
        var caption = _state.Captions.FirstOrDefault(item => item.Id == targetId);
        if ( caption is null )
            return;

        var start = caption.Start100Nanoseconds;
        var end = caption.End100NanosecondsExclusive;
        if ( edge == RecordingTimelineRangeEdge.Move )
        {
            var length = Math.Max(1L, end - start);
            start = Math.Clamp(requestedStart, 0L, Math.Max(0L, duration - length));
            end = Math.Min(duration, start + length);
        }
        else if ( edge == RecordingTimelineRangeEdge.Start )
        {
            start = Math.Clamp(requestedStart, 0L, Math.Max(0L, caption.End100NanosecondsExclusive - frameDuration));
        }
        else if ( edge == RecordingTimelineRangeEdge.End )
        {
            end = Math.Clamp(requestedEnd, Math.Min(duration, caption.Start100Nanoseconds + frameDuration), duration);
        }

        // An unchanged range only refreshes the caption inspector, and no mutation is recorded.
        if ( start == caption.Start100Nanoseconds && end == caption.End100NanosecondsExclusive )
        {
            RefreshStudioCaptionInspector();
            return;
        }

        RecordRecordingEditMutation();
        _state = _state.WithCaptions(_state.Captions.Select(item => item.Id != targetId
                ? item
                : item with { Start100Nanoseconds = start, End100NanosecondsExclusive = end }
            )
            .ToArray());
        // Selection goes through SelectStudioCaption rather than the selection fields set by the
        // other paths.
        SelectStudioCaption(targetId);
        UpdateStudioTimelineFromState();
        RefreshStudioCaptionInspector();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        _status.Text = $"Caption timing updated • {FormatTime(start)} → {FormatTime(end)}.";
    }

    /// <summary>
    /// Returns while _updatingStudioEditors is set, or when the selected segment or either time
    /// editor is missing. It then sends the start or end editor value, chosen by edge, to
    /// ApplyStudioZoomRange.
    /// </summary>
    private void UpdateSelectedStudioZoomTimingFromEditors(RecordingTimelineRangeEdge edge)
    {
        var segment = GetSelectedStudioZoomSegment();
        if ( _updatingStudioEditors || segment is null || _zoomStart is null || _zoomEnd is null )
            return;

        ApplyStudioZoomRange(segment.PrimaryKeyframeId,
            edge,
            edge == RecordingTimelineRangeEdge.Start
                ? StudioSecondsToTimestamp(_zoomStart.Value)
                : StudioSecondsToTimestamp(_zoomEnd.Value));
    }

    /// <summary>
    /// Zoom segments are derived from the camera keyframes on each call, so the edit is written as
    /// new keyframe times, not as segment bounds. Any edge other than Start is treated as an end
    /// trim.
    /// </summary>
    private void ApplyStudioZoomRange(Guid primaryKeyframeId,
        RecordingTimelineRangeEdge edge,
        long requestedTimestamp100Nanoseconds)
    {
        var duration = Math.Max(1L, _source.Duration100Nanoseconds);
        var frameDuration = Math.Min(StudioFrameDuration100Nanoseconds(), duration);
        var segments = _state.CameraTrack.BuildSegments(duration)
            .OrderBy(item => item.Start100Nanoseconds)
            .ThenBy(item => item.End100Nanoseconds)
            .ToArray();
        var segment = segments.FirstOrDefault(item => item.PrimaryKeyframeId == primaryKeyframeId);
        if ( segment is null )
        {
            RefreshStudioZoomInspector();
            return;
        }

        var requestedTimestamp = SnapStudioTimestampToFrame(requestedTimestamp100Nanoseconds);
        // previousEnd is the latest end of other segments that finish at or before this segment
        // starts, or 0 if there are none. nextStart is the earliest start of other segments that
        // begin at or after this segment ends, or the duration if there are none.
        var previousEnd = segments.Where(item =>
                item.PrimaryKeyframeId != primaryKeyframeId && item.End100Nanoseconds <= segment.Start100Nanoseconds)
            .Select(item => item.End100Nanoseconds)
            .DefaultIfEmpty(0L)
            .Max();
        var nextStart = segments.Where(item =>
                item.PrimaryKeyframeId != primaryKeyframeId && item.Start100Nanoseconds >= segment.End100Nanoseconds)
            .Select(item => item.Start100Nanoseconds)
            .DefaultIfEmpty(duration)
            .Min();
        // The neighbour bounds are snapped inward: the previous end is rounded up and the next
        // start is rounded down. A trimmed edge then lands on a frame without entering a
        // neighbour.
        var availableEnd = SnapStudioTimestampToFrameCeiling(previousEnd);
        var availableStart = SnapStudioTimestampToFrameFloor(nextStart);
        var start = segment.Start100Nanoseconds;
        var end = segment.End100Nanoseconds;
        if ( edge == RecordingTimelineRangeEdge.Start )
        {
            var maximumStart = Math.Max(0L, end - frameDuration);
            // Capping the lower bound at maximumStart keeps Math.Clamp's min ≤ max even when the
            // previous segment ends within a frame of this one's end.
            var minimumStart = Math.Min(availableEnd, maximumStart);
            start = Math.Clamp(requestedTimestamp, minimumStart, maximumStart);
        }
        else
        {
            var minimumEnd = Math.Min(duration, start + frameDuration);
            // Raising maximumEnd to at least minimumEnd keeps Math.Clamp valid when the next
            // segment starts within a frame of this one's start.
            var maximumEnd = Math.Max(minimumEnd, availableStart);
            end = Math.Clamp(requestedTimestamp, minimumEnd, maximumEnd);
        }

        var keyframes = _state.CameraTrack.Keyframes.ToList();
        var primaryIndex = keyframes.FindIndex(item => item.Id == segment.PrimaryKeyframeId);
        if ( primaryIndex < 0 )
        {
            RefreshStudioZoomInspector();
            return;
        }

        // The primary keyframe moves to the new start, and its transition is clamped into
        // 1..segment length so zooming in can't outlast the segment.
        var mediaDuration = Math.Max(1L, end - start);
        var primary = keyframes[primaryIndex];
        keyframes[primaryIndex] = primary with {
            MediaTime100Nanoseconds = start,
            TransitionDuration100Nanoseconds = Math.Clamp(primary.TransitionDuration100Nanoseconds,
                1L, mediaDuration)
        };

        // An existing reset keyframe is moved so its transition finishes exactly at the new end,
        // while staying at least one tick after the start. For example, with start 10,000,000, end
        // 30,000,000 and a 5,000,000-tick reset, the reset sits at 25,000,000.
        var resetIndex = segment.ResetKeyframeId is { } resetId
            ? keyframes.FindIndex(item => item.Id == resetId)
            : -1;
        if ( resetIndex >= 0 )
        {
            var reset = keyframes[resetIndex];
            var maximumResetDuration = Math.Max(1L, mediaDuration - 1L);
            var resetDuration = Math.Clamp(reset.TransitionDuration100Nanoseconds, 1L,
                maximumResetDuration);
            keyframes[resetIndex] = reset with {
                MediaTime100Nanoseconds = Math.Max(start + 1L, end - resetDuration),
                TransitionDuration100Nanoseconds = resetDuration
            };
        }
        else if ( end < duration )
        {
            var profile = RecordingCameraMotionProfiles.ResolveFromIdentity(
                primary.Speed,
                primary.FocusX,
                primary.FocusY,
                primary.Scale);
            var returnDuration = Math.Min(profile.ZoomOutDuration100Nanoseconds, Math.Max(1L, mediaDuration - 1L));
            keyframes.Add(new RecordingCameraKeyframe(Guid.NewGuid(),
                Math.Max(start + 1L, end - returnDuration), returnDuration, primary.FocusX,
                primary.FocusY, 1d, primary.Origin, profile.ZoomOutEasing) {
                Speed = primary.Speed,
                MotionSemantics = primary.MotionSemantics
            });
        }

        RecordRecordingEditMutation();
        _selectedZoomKeyframeId = segment.PrimaryKeyframeId;
        _state = _state.WithCameraKeyframes(keyframes);
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        ShowStudioSelectionInspector();
        QueueStudioPreview();
        _status.Text = $"Zoom timing updated • {FormatTime(start)} → {FormatTime(end)}.";
    }

    /// <summary>
    /// Rounds down to a frame boundary; timestamps at or past the duration return the duration
    /// unsnapped. For example, with a 333,333-tick frame, 1,000,000 becomes 999,999.
    /// </summary>
    private long SnapStudioTimestampToFrameFloor(long timestamp100Nanoseconds)
    {
        var duration = Math.Max(1L, _source.Duration100Nanoseconds);
        if ( timestamp100Nanoseconds >= duration )
            return duration;

        var frameDuration = StudioFrameDuration100Nanoseconds();
        var clamped = Math.Clamp(timestamp100Nanoseconds, 0L, duration);
        return Math.Clamp((clamped / frameDuration) * frameDuration, 0L, duration);
    }

    /// <summary>
    /// Rounds up to a frame boundary; values at or below 0 return 0, and values at or past the
    /// duration return the duration. For example, with a 333,333-tick frame, 1,000,000 becomes
    /// 1,333,332.
    /// </summary>
    private long SnapStudioTimestampToFrameCeiling(long timestamp100Nanoseconds)
    {
        var duration = Math.Max(1L, _source.Duration100Nanoseconds);
        if ( timestamp100Nanoseconds <= 0L )
            return 0L;

        if ( timestamp100Nanoseconds >= duration )
            return duration;

        var frameDuration = StudioFrameDuration100Nanoseconds();
        var clamped = Math.Clamp(timestamp100Nanoseconds, 0L, duration);
        return Math.Clamp(((clamped + frameDuration - 1L) / frameDuration) * frameDuration, 0L, duration);
    }

    /// <summary>
    /// The selected keyframe index is checked against the keyframe count before use, because the
    /// selection and _state are read separately.
    /// </summary>
    private void UpdateSelectedStudioZoomAmountFromEditor()
    {
        var index = GetSelectedStudioZoomIndex();
        var segment = GetSelectedStudioZoomSegment();
        if ( _updatingStudioEditors || _zoomAmount is null || index < 0 ||
             index >= _state.CameraTrack.Keyframes.Count || segment is null )
            return;

        var keyframes = _state.CameraTrack.Keyframes.ToArray();
        var existing = keyframes[index];
        // The amount is clamped to this keyframe's allowed range. The focus is then recomputed for
        // the new scale, and the motion profile is reapplied to the segment's keyframes before
        // _state is replaced.
        var amount = Math.Clamp((double)_zoomAmount.Value, StudioZoomAreaMinimumScale,
            StudioZoomAreaMaximum(existing));
        var normalizedFocus = ResolveNormalizedZoomCenter(existing.FocusX, existing.FocusY, amount);
        keyframes[index] = existing with {
            Scale = amount,
            FocusX = normalizedFocus.X,
            FocusY = normalizedFocus.Y
        };
        var motionTuning = ApplyStudioZoomMotionProfile(keyframes, segment, existing.Speed, true);

        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(keyframes);
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        QueueStudioPreview();
        _status.Text =
            $"Zoom amount {amount:0.##}× • {motionTuning.IncomingDuration100Nanoseconds / 10000d:0} ms in" +
            (motionTuning.WasClamped ? " (clamped)." : ".");
    }

    /// <summary>
    /// Acts as a toggle: a second call ends focus editing, clears both flags under _previewSync,
    /// and returns to the Select tool.
    /// </summary>
    private void EditSelectedStudioZoomFocus(bool openSettings = true)
    {
        if ( _editingZoomFocus )
        {
            lock ( _previewSync )
            {
                _editingZoomFocus = false;
                _previewZoomDuringFocusEdit = false;
            }

            SetStudioToolMode(RecordingEditorToolMode.Select);
            RefreshStudioZoomInspector();
            QueueStudioPreview();
            _preview.Invalidate();
            _status.Text = "Zoom area set.";
            return;
        }

        var segment = GetSelectedStudioZoomSegment();
        if ( segment is null )
            return;

        // Automatic segments are converted first: every keyframe in the segment is marked Manual,
        // as its own recorded mutation, before focus editing starts.
        if ( !segment.IsManual )
        {
            var segmentIds = segment.KeyframeIds.ToHashSet();
            var changed = _state.CameraTrack.Keyframes.Select(keyframe => segmentIds.Contains(keyframe.Id)
                    ? keyframe with { Origin = RecordingCameraKeyframeOrigin.Manual }
                    : keyframe
                )
                .ToArray();
            RecordRecordingEditMutation();
            _state = _state.WithCameraKeyframes(changed);
            SynchronizeStudioZoomToggleFromState();
            UpdateStudioTimelineFromState();
            RefreshStudioZoomInspector();
        }

        FrameSelectedStudioZoomOnDevice();
        // Editing starts with the zoom preview off, so the area itself is shown.
        lock ( _previewSync )
        {
            _editingZoomFocus = true;
            _previewZoomDuringFocusEdit = false;
        }

        SetStudioToolMode(RecordingEditorToolMode.Zoom);
        if ( openSettings )
            ShowStudioSelectionInspector();
        RefreshStudioZoomInspector();
        QueueStudioPreview();
        _preview.Focus();
        _status.Text = _state.Device.Enabled
            ? "Drag to move the view, scroll to zoom, then Done."
            : "Drag the area to move it, or a corner to resize it, then Done.";
    }

    /// <summary>
    /// Works only during focus editing on a manual segment. It flips whether the preview shows the
    /// zoomed result or the editable area.
    /// </summary>
    private void ToggleSelectedStudioZoomPreview()
    {
        if ( !_editingZoomFocus || GetSelectedStudioZoomSegment() is not { IsManual: true } )
            return;

        lock ( _previewSync )
        {
            _previewZoomDuringFocusEdit = !_previewZoomDuringFocusEdit;
        }

        RefreshStudioZoomInspector();
        QueueStudioPreview();
        _preview.Invalidate();
        _status.Text = _previewZoomDuringFocusEdit
            ? "Previewing the zoom. Choose Edit area to go back."
            : "Drag the area to move it, or a corner to resize it, then Done.";
    }

    /// <summary>
    /// Index 0 maps to Slow, 2 to Fast and any other index to Medium. MotionSpeedIndex is its
    /// inverse, so an unknown index round-trips to 1.
    /// </summary>
    private static RecordingMotionSpeed MotionSpeedFromIndex(int selectedIndex) => selectedIndex switch
    {
        0 => RecordingMotionSpeed.Slow, 2 => RecordingMotionSpeed.Fast, _ => RecordingMotionSpeed.Medium
    };

    private static int MotionSpeedIndex(RecordingMotionSpeed speed) => speed switch
    {
        RecordingMotionSpeed.Slow => 0, RecordingMotionSpeed.Fast => 2, _ => 1
    };

    /// <summary>
    /// Resolves the Studio motion profile from the target zoom and the chosen speed.
    /// </summary>
    private static RecordingCameraMotionProfile ResolveStudioZoomMotionProfile(
        RecordingCameraKeyframe primary,
        RecordingMotionSpeed speed) =>
        RecordingCameraMotionProfiles.ResolveFromIdentity(speed, primary.FocusX, primary.FocusY, primary.Scale);
}
