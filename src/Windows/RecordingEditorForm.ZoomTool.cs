/*
 * Builds the webcam-lane and zoom-track context menus and handles adding, framing and
 * wheel-adjusting zoom keyframes from the preview. A zoom-tool press pauses playback and needs a
 * source timestamp under the playhead. It then either reopens the zoom already there, or maps the
 * click into source-normalized or device-frame space and adds a zoom-in/reset keyframe pair inside
 * one edit-history gesture. Menu items apply their changes to _state as soon as they are clicked.
 * Zoom editing shares _selectedZoomKeyframeId and _editingZoomFocus across these methods, and
 * ending an edit clears the focus-edit flags under _previewSync.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Rebuilds the shared menu on every request. Show/hide items apply changes to the layer
    /// captured here, while the pin, shape, corner, size and mirror items read _state.Webcam when
    /// clicked.
    /// </summary>
    private void ShowStudioWebcamTrackMenu(RecordingTimelineLaneMenuRequestedEventArgs request)
    {
        if (!_recordingEditingEnabled || _webcamInspectorCard is null)
        {
            return;
        }

        var menu = _studioWebcamTrackMenu;
        ClearStudioMenu(menu);

        var layer = _state.Webcam;
        // Each target tuple becomes a hidden range with the same two bounds. The array is empty
        // when the request carries no ranges.
        var targets = request.TargetRanges.Select(range => new RecordingWebcamHiddenRange(range.Item1, range.Item2)).ToArray();

        if (!layer.Visible)
        {
            AddStudioLaneMenuItem(menu.Items, "Show everywhere", GaldaVioIcon.Camera,
                () => ApplyStudioWebcamFromLane(layer with { Visible = true }, "Webcam shown."));
        }
        else
        {
            // HiddenCoverage is skipped for empty targets. Both flags are then false, which leaves
            // out "Show it here".
            var (coveredAnywhere, coveredEverywhere) = targets.Length == 0 ? (false, false) : layer.HiddenCoverage(targets);
            var place = request.ForSelection ? "this part" : "this clip";

            // "Hide here" is offered only while some part of the targets is not already hidden.
            if (targets.Length != 0 && !coveredEverywhere)
            {
                AddStudioLaneMenuItem(menu.Items, "Hide the webcam here", GaldaVioIcon.MutedCamera,
                    () => ApplyStudioWebcamFromLane(layer.Hide(targets), $"Webcam hidden in {place}."));
            }

            if (coveredAnywhere)
            {
                AddStudioLaneMenuItem(menu.Items, "Show it here", GaldaVioIcon.Camera,
                    () => ApplyStudioWebcamFromLane(layer.Show(targets), $"Webcam shown in {place}."));
            }

            AddStudioLaneMenuItem(menu.Items, "Hide everywhere", GaldaVioIcon.MutedCamera,
                () => ApplyStudioWebcamFromLane(layer with { Visible = false }, "Webcam hidden."));

            // Pinning lives here rather than in the corner picker because it is a per-part
            // override, while that picker sets the one default.
            if (layer.AutoCorner && StudioWebcamCornerIndex() <= 3 && targets.Length != 0)
            {
                // Holds the corner index pinned for these targets. Each corner item is checked
                // against it, and -1 is treated below as "not pinned", which leaves out the Unpin
                // item.
                var pinned = layer.PinnedCorner(targets);
                var pin = AddStudioLaneMenuItem(menu.Items,
                    request.ForSelection ? "Pin this part to a corner" : "Pin this clip to a corner",
                    GaldaVioIcon.Pin);
                for (var i = 0; i < StudioWebcamCornerNames.Length; i++)
                {
                    // A for-loop variable is one variable shared by all iterations, so each
                    // closure needs its own copy of the index and the name.
                    var corner = i;
                    var name = StudioWebcamCornerNames[i].ToLowerInvariant();
                    AddStudioLaneMenuItem(pin.DropDownItems, StudioWebcamCornerNames[i], null,
                            () => ApplyStudioWebcamFromLane(_state.Webcam.PinCorner(targets, corner), $"Webcam pinned {name} in {place}."))
                        .Checked = pinned == corner;
                }

                if (pinned != -1)
                {
                    pin.DropDownItems.Add(new ToolStripSeparator());
                    AddStudioLaneMenuItem(pin.DropDownItems, "Unpin (Auto picks the corner)", null,
                        () => ApplyStudioWebcamFromLane(_state.Webcam.Unpin(targets), $"Webcam unpinned in {place}."));
                }
            }
        }

        menu.Items.Add(new ToolStripSeparator());

        var shape = AddStudioLaneMenuItem(menu.Items, "Shape", null);
        for (var i = 0; i < StudioWebcamShapeNames.Length; i++)
        {
            var value = (RecordingWebcamShape)i;
            AddStudioLaneMenuItem(shape.DropDownItems, StudioWebcamShapeNames[i], null,
                    () => ApplyStudioWebcamFromLane(_state.Webcam with { Shape = value }, null))
                .Checked = layer.Shape == value;
        }

        var corner_ = AddStudioLaneMenuItem(menu.Items, "Corner", null);
        var currentCorner = StudioWebcamCornerIndex();
        // Passes true when Auto is off or the current corner index is above 3, so picking Auto
        // switches it on. Otherwise it passes false. currentCorner is the value read when the menu
        // was built.
        AddStudioLaneMenuItem(corner_.DropDownItems, "Auto (out of the action's way)", null,
                () => ApplyStudioWebcamFromLane(WithStudioWebcamAutoCorner(_state.Webcam, !_state.Webcam.AutoCorner || currentCorner > 3), null))
            .Checked = layer.AutoCorner && currentCorner <= 3;
        corner_.DropDownItems.Add(new ToolStripSeparator());
        for (var i = 0; i < StudioWebcamCornerNames.Length; i++)
        {
            // For indices 0 to 3 this gives 0 bottom-right, 1 bottom-left, 2 top-right and 3
            // top-left.
            var right = i is 0 or 2;
            var bottom = i is <= 1;
            AddStudioLaneMenuItem(corner_.DropDownItems, StudioWebcamCornerNames[i], null,
                    () =>
                    {
                        // The frame size is read at click time, so the corner is placed against
                        // the current frame dimensions.
                        var size = StudioWebcamFrameSize();
                        ApplyStudioWebcamFromLane(_state.Webcam.AtCorner(right, bottom, size.Width, size.Height), null);
                    })
                .Checked = currentCorner == i;
        }

        var size2 = AddStudioLaneMenuItem(menu.Items, "Size", null);
        foreach (var (name, scale) in StudioWebcamSizes)
        {
            // A size counts as matching within 0.005. For example, a layer size of 0.252 checks an
            // entry of 0.25.
            AddStudioLaneMenuItem(size2.DropDownItems, name, null,
                    () => ApplyStudioWebcamFromLane(_state.Webcam with { Size = scale }, null))
                .Checked = Math.Abs(layer.Size - scale) < 0.005;
        }

        // Toggles from _state at click time rather than from the captured layer.
        AddStudioLaneMenuItem(menu.Items, "Mirror", null,
                () => ApplyStudioWebcamFromLane(_state.Webcam with { Mirror = !_state.Webcam.Mirror }, null))
            .Checked = layer.Mirror;

        menu.Items.Add(new ToolStripSeparator());
        AddStudioLaneMenuItem(menu.Items, "Webcam settings…", GaldaVioIcon.Settings,
            () => OpenStudioTrackPopover(RecordingTimelineTrackAction.Webcam));

        GaldaVioMenuStyle.Apply(menu, _theme, _studioMenuChoiceFont);
        menu.Show(request.ScreenPoint);
    }

    /// <summary>
    /// Items created without an action get no click handler and act as submenu parents (Shape,
    /// Corner, Size, pin). The item is returned so callers can fill DropDownItems or set Checked.
    /// </summary>
    private static ToolStripMenuItem AddStudioLaneMenuItem(ToolStripItemCollection items, string text, GaldaVioIcon? icon, Action? action = null)
    {
        var item = new ToolStripMenuItem(text);
        if (action is not null)
        {
            item.Click += (_, _) => action();
        }

        if (icon is { } resolved)
        {
            GaldaVioMenuStyle.SetIcon(item, resolved);
        }

        items.Add(item);
        return item;
    }

    // Every lane edit applies straight away.
    private void ApplyStudioWebcamFromLane(RecordingWebcamLayer layer, string? status)
    {
        // Commits any pending history gesture before the webcam change is set.
        CommitRecordingEditHistoryGesture();
        SetStudioWebcam(layer);
        _studioTimeline?.ClearLaneSelection();
        // The status text changes only when a message is given; shape, corner, size and mirror
        // edits leave it as it is.
        if (status is not null)
        {
            _status.Text = status;
            return;
        }
    }

    /// <summary>
    /// While a focus edit is open, a press only starts an area drag. Otherwise the order below
    /// matters: pause, resolve the timestamp, reuse an existing zoom, map the click, then add.
    /// </summary>
    private void PressStudioZoomTool(Point location)
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }

        _studioPreviewHost?.Focus();

        if (_editingZoomFocus)
        {
            BeginStudioZoomAreaDrag(location);
            return;
        }

        PauseStudioPlaybackForZoomEdit();

        // "On the video itself" means the visible area, so a click over the device frame cannot
        // add a zoom to nothing: devices map through the frame, the desktop through the source.
        var onDevice = _state.Device.Enabled;

        // The timestamp is resolved before the click is mapped because an existing zoom at that
        // time takes priority over where the click landed.
        if (!TryCurrentStudioSourceTimestamp(out var sourceTimestamp))
        {
            _status.Text = "Move the playhead onto the video to add a zoom.";
            return;
        }

        // Clicking one that is already there opens its area instead of stacking a second zoom
        // underneath the first.
        if (FindStudioZoomAt(sourceTimestamp) is { } existing)
        {
            OpenStudioZoomArea(existing.PrimaryKeyframeId);
            return;
        }

        // clamp is false so that a click outside the mapped area fails instead of snapping to an
        // edge.
        if (!TryMapPreviewPointToStudioZoomSpace(location, onDevice, false, out var x, out var y))
        {
            _status.Text = "Click on the video itself to add a zoom there.";
            return;
        }

        // The keyframe pair and any drag that follows form one history step. The gesture is
        // cancelled if the add is refused.
        BeginRecordingEditHistoryGesture();
        if (!TryAddStudioZoom(sourceTimestamp, x, y, onDevice))
        {
            CancelRecordingEditHistoryGesture();
            return;
        }

        BeginStudioZoomAreaDrag(location);
        // With no drag under way the gesture is committed now; otherwise it stays open while the
        // drag runs.
        if (_zoomAreaDrag == StudioZoomAreaPart.None)
        {
            CommitRecordingEditHistoryGesture();
        }
    }

    private bool TryAddStudioZoom(long sourceTimestamp, double focusX, double focusY, bool onDevice = false)
    {
        var presetScale = onDevice ? StudioDeviceZoomPresetScale : StudioZoomPresetScale;
        // Duration is at least 1 so the clamp range [0, duration - 1] is never inverted.
        var duration = Math.Max(1, _source.Duration100Nanoseconds);
        var start = Math.Clamp(sourceTimestamp, 0, duration - 1);

        if (FindStudioZoomAt(start) is not null)
        {
            _status.Text = "A zoom already plays here. Click it on the Zoom track to change it.";
            return false;
        }

        // Takes the earliest segment start after start, or the clip duration when no later segment
        // exists.
        var nextStart = _state.CameraTrack.BuildSegments(duration)
            .Where(segment => segment.Start100Nanoseconds > start)
            .Select(segment => segment.Start100Nanoseconds).DefaultIfEmpty(duration).Min();
        var room = nextStart - start;
        if (room < StudioZoomMinimumRoom100Nanoseconds)
        {
            _status.Text = "No room for a zoom before the next one. Move the playhead to an empty part of the Zoom track.";
            return false;
        }

        var center = ResolveNormalizedZoomCenter(focusX, focusY, presetScale);
        var motion = RecordingCameraMotionProfiles.ResolveFromIdentity(
            RecordingMotionSpeed.Medium, center.X, center.Y, presetScale);

        // Keep the easing's own profile when the source has room for it, and only condense it
        // when it would not fit, so a short clip still gets a real (if quick) zoom. The zoom in
        // rides up through the early part of the hold.
        var holdSpan = (double)DefaultZoomHold100Nanoseconds + motion.ZoomOutDuration100Nanoseconds;
        // Worked example: hold 20,000,000 ticks, zoom-in and zoom-out 10,000,000 each, room
        // 15,000,000. Then holdSpan is 30,000,000 and condensation 0.5, giving inDuration
        // 5,000,000, outStart start + 10,000,000 and outDuration 5,000,000, ending exactly at
        // nextStart.
        var condensation = Math.Min(1, room / holdSpan);
        var inDuration = Math.Max(1L, (long)(Math.Min(motion.ZoomInDuration100Nanoseconds, DefaultZoomHold100Nanoseconds) * condensation));
        // The reset starts at least one tick after the zoom-in ends, so the two never overlap.
        var outStart = start + Math.Max(inDuration + 1, (long)(DefaultZoomHold100Nanoseconds * condensation));
        // Capped so the reset ends by nextStart, with a floor of one tick.
        var outDuration = Math.Max(1, Math.Min((long)(motion.ZoomOutDuration100Nanoseconds * condensation), nextStart - outStart));

        var keyframe = new RecordingCameraKeyframe(Guid.NewGuid(), start, inDuration, center.X, center.Y, presetScale, RecordingCameraKeyframeOrigin.Manual, motion.ZoomInEasing)
        {
            Speed = RecordingMotionSpeed.Medium,
            MotionSemantics = RecordingCameraMotionSemantics.Cinematic,
            OnDevice = onDevice
        };
        // Returns to scale 1 at the same center, so only the scale eases back out.
        var reset = new RecordingCameraKeyframe(Guid.NewGuid(), outStart, outDuration, center.X, center.Y, 1, RecordingCameraKeyframeOrigin.Manual, motion.ZoomOutEasing)
        {
            Speed = RecordingMotionSpeed.Medium,
            MotionSemantics = RecordingCameraMotionSemantics.Cinematic,
            OnDevice = onDevice
        };

        // The mutation is recorded before _state is replaced.
        RecordRecordingEditMutation();
        // Appends both keyframes and turns the camera track on, so the new zoom plays even when
        // the track was off.
        _state = _state.WithCameraKeyframes([.. _state.CameraTrack.Keyframes, keyframe, reset])
            .WithCameraTrackEnabled(true);
        OpenStudioZoomArea(keyframe.Id);
        _status.Text = onDevice
            ? $"Zoom added • {presetScale:0.0}×. Drag to move the view, scroll to zoom, then Done."
            : $"Zoom added • {presetScale:0.0}×. Drag the area to move it, or a corner to resize it, then Done.";
        return true;
    }

    /// <summary>
    /// Segment ranges are half-open: a timestamp equal to a segment's end belongs to the next
    /// segment. The first match is returned.
    /// </summary>
    private RecordingCameraSegment? FindStudioZoomAt(long sourceTimestamp)
    {
        return _state.CameraTrack.BuildSegments(_source.Duration100Nanoseconds)
            .FirstOrDefault(segment => segment.Start100Nanoseconds <= sourceTimestamp && sourceTimestamp < segment.End100Nanoseconds);
    }

    private void OpenStudioZoomArea(Guid primaryKeyframeId)
    {
        _selectedZoomKeyframeId = primaryKeyframeId;
        SynchronizeStudioZoomToggleFromState();
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        // Only a popover opened for a selection is closed, and focus is not restored to it.
        if (StudioPopoverOpen && _studioPopoverForSelection)
        {
            CloseStudioPopover(restoreFocus: false);
        }

        if (_editingZoomFocus)
        {
            // Already editing: restarting it would drop the focus the user just set.
            QueueStudioPreview();
            _preview.Invalidate();
            return;
        }

        EditSelectedStudioZoomFocus(openSettings: false);
    }

    /// <summary>
    /// TogglePlayback is called only while playback is active or being prepared, so here it always
    /// acts as a pause.
    /// </summary>
    private void PauseStudioPlaybackForZoomEdit()
    {
        if (_playbackActive || _preparingPlayback)
        {
            TogglePlayback();
        }
    }

    private void EndStudioZoomFocusEdit()
    {
        if (!_editingZoomFocus)
        {
            return;
        }

        CancelStudioZoomAreaDrag();
        // Both flags change together under _previewSync, so readers holding that lock never see
        // one cleared without the other.
        lock (_previewSync)
        {
            _editingZoomFocus = false;
            _previewZoomDuringFocusEdit = false;
        }
        RefreshStudioZoomInspector();
        QueueStudioPreview();
        _preview.Invalidate();
        return;
    }

    /// <summary>
    /// Over a zoom, the menu offers Adjust or Done plus Delete. Over empty track it offers Add,
    /// plus Done when a focus edit is open.
    /// </summary>
    private void ShowStudioZoomTrackMenu(RecordingTimelineZoomMenuRequestedEventArgs request)
    {
        if (!_recordingEditingEnabled)
        {
            return;
        }

        var menu = _studioZoomTrackMenu;
        ClearStudioMenu(menu);
        if (request.PrimaryKeyframeId is { } zoomId)
        {
            if (_editingZoomFocus)
            {
                GaldaVioMenuStyle.SetIcon(menu.Items.Add("Done adjusting", null, (_, _) => EndStudioZoomFocusEdit()), GaldaVioIcon.Zoom);
            }
            else
            {
                GaldaVioMenuStyle.SetIcon(menu.Items.Add("Adjust zoom", null, (_, _) =>
                {
                    PauseStudioPlaybackForZoomEdit();
                    OpenStudioZoomArea(zoomId);
                }), GaldaVioIcon.Zoom);
            }

            GaldaVioMenuStyle.SetIcon(menu.Items.Add("Delete zoom", null, (_, _) =>
            {
                // Delete acts on the selection, so the clicked zoom is selected first.
                _selectedZoomKeyframeId = zoomId;
                DeleteSelectedStudioZoom();
            }), GaldaVioIcon.Delete);
        }
        else
        {
            if (_editingZoomFocus)
            {
                GaldaVioMenuStyle.SetIcon(menu.Items.Add("Done adjusting", null, (_, _) => EndStudioZoomFocusEdit()), GaldaVioIcon.Zoom);
            }

            GaldaVioMenuStyle.SetIcon(menu.Items.Add("Add zoom", null, (_, _) => AddStudioZoomFromTrack(request.ProjectTimestamp100Nanoseconds)), GaldaVioIcon.Zoom);
        }

        GaldaVioMenuStyle.Apply(menu, _theme, _studioMenuChoiceFont);
        menu.Show(request.ScreenPoint);
    }

    private void AddStudioZoomFromTrack(long projectTimestamp100Nanoseconds)
    {
        PauseStudioPlaybackForZoomEdit();
        // The clicked project time must map to a source time, or there is no video to zoom.
        if (!TryProjectToSourceTimestamp(projectTimestamp100Nanoseconds, out var sourceTimestamp))
        {
            _status.Text = "There is no video at this point of the timeline to zoom into.";
            return;
        }

        // Moves the playhead to the click, then takes the focus from the cursor position recorded
        // at that source time.
        SeekStudioTimeline(projectTimestamp100Nanoseconds);
        var focus = ResolveStudioPointerFocus(sourceTimestamp);
        var focusX = focus.X;
        var focusY = focus.Y;
        var onDevice = _state.Device.Enabled;
        if (onDevice)
        {
            // The zoom space is the device frame, so the same desktop point has a completely
            // different normalized position there - recover it by round-tripping the same
            // fraction through both. When the fraction lands outside the frame, fall back to
            // the middle instead of inventing a distant center.
            if (!TryMapSourceNormalizedPointToPreview(focusX, focusY, out var previewPoint)
                || !TryMapPreviewPointToStudioZoomSpace(Point.Round(previewPoint), true, true, out focusX, out focusY))
            {
                focusX = focusY = 0.5;
            }
        }

        // The result is ignored because TryAddStudioZoom sets its own status when it refuses.
        TryAddStudioZoom(sourceTimestamp, focusX, focusY, onDevice);
    }

    /// <summary>
    /// A keyframe counts as on-device only while the device frame is also enabled.
    /// </summary>
    private bool StudioZoomIsOnDevice(RecordingCameraKeyframe keyframe)
    {
        return keyframe.OnDevice && _state.Device.Enabled;
    }

    private double StudioZoomAreaMaximum(RecordingCameraKeyframe keyframe)
    {
        if (!StudioZoomIsOnDevice(keyframe))
        {
            return 4;
        }

        return 4;
    }

    private bool TryMapPreviewPointToStudioZoomSpace(Point point, bool onDevice, bool clamp, out double x, out double y)
    {
        return onDevice
            ? TryMapPreviewPointToFrameNormalized(point, clamp, out x, out y, true)
            : TryMapPreviewPointToSourceNormalized(point, clamp, out x, out y);
    }

    /// <summary>
    /// Converts the selected zoom's desktop keyframes into device-frame keyframes. Keyframes
    /// already on the device or marked KeepOnScreen are left as they are.
    /// </summary>
    private void FrameSelectedStudioZoomOnDevice()
    {
        var segment = GetSelectedStudioZoomSegment();
        if (!_state.Device.Enabled || segment is null)
        {
            return;
        }

        // The reset keyframe is included so it moves into device space together with the zoom.
        var ids = segment.KeyframeIds.ToHashSet();
        if (segment.ResetKeyframeId is { } resetId)
        {
            ids.Add(resetId);
        }

        // Returns unless at least one zoomed keyframe needs converting. The 1.000001 threshold
        // treats scale 1 plus float noise as no zoom.
        if (!_state.CameraTrack.Keyframes.Any(item => ids.Contains(item.Id) && item.Scale > 1.000001 && !item.OnDevice && !item.KeepOnScreen))
        {
            return;
        }

        // A scene exists only when the tilt surface has a positive size. Without one, focus points
        // are kept as they are.
        var (width, height) = _previewTilt3D is { } tilt ? (tilt.Width, tilt.Height) : (0, 0);
        var scene = width > 0 && height > 0 ? RecordingDeviceScene.Resolve(_state, width, height, false) : null;
        var keyframes = _state.CameraTrack.Keyframes.Select(item =>
        {
            if (!ids.Contains(item.Id) || item.OnDevice || item.KeepOnScreen)
            {
                return item;
            }

            var focusX = item.FocusX;
            var focusY = item.FocusY;
            if (scene is not null)
            {
                var pictureToFrame = scene.PictureToFrame;
                // Projects the focus in pixels through PictureToFrame. The result is used only
                // when the depth is positive and both coordinates are finite.
                var (frameX, frameY, depth) = DeviceFlyInSolver.Project(in pictureToFrame, focusX * scene.Width, focusY * scene.Height);
                if (depth > 0 && double.IsFinite(frameX) && double.IsFinite(frameY))
                {
                    focusX = frameX / scene.Width;
                    focusY = frameY / scene.Height;
                }
            }

            // Zoomed scales are capped at 4; reset keyframes keep scale 1. The center is resolved
            // with a scale of at least 1.
            var scale = item.Scale > 1.000001 ? Math.Min(item.Scale, 4) : item.Scale;
            var center = ResolveNormalizedZoomCenter(Math.Clamp(focusX, 0, 1), Math.Clamp(focusY, 0, 1), Math.Max(1, scale));
            return item with { OnDevice = true, Scale = scale, FocusX = center.X, FocusY = center.Y };
        }).ToArray();

        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(keyframes);
        UpdateStudioTimelineFromState();
    }

    private RecordingEditState WithStudioDeviceZoomFraming(RecordingEditState state)
    {
        var selectedId = _selectedZoomKeyframeId;
        if (!state.Device.Enabled || selectedId is null)
        {
            return state;
        }

        // If several keyframes share the selected id, the last one wins.
        RecordingCameraKeyframe? selected = null;
        foreach (var keyframe in state.CameraTrack.Keyframes)
        {
            if (keyframe.Id == selectedId && keyframe.Scale > 1.000001)
            {
                selected = keyframe;
            }
        }

        if (selected is not null)
        {
            // The final flag is true when the selected keyframe is still in desktop space.
            return state with { DeviceZoomFraming = new RecordingDeviceZoomFraming(selected.Scale, selected.FocusX, selected.FocusY, !selected.OnDevice) };
        }

        return state;
    }

    /// <summary>
    /// Returns false when these conditions fail, leaving the wheel event for other handling.
    /// </summary>
    private bool TryWheelStudioDeviceZoom(MouseEventArgs eventArgs)
    {
        if (!_editingZoomFocus || _previewZoomDuringFocusEdit || !_state.Device.Enabled
            || !TryGetStudioZoomAreaKeyframe(out var keyframe) || !TryGetStudioPreviewFrameBounds(out var bounds)
            || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        BeginPreviewWheelGesture();
        // Each 120-unit wheel notch multiplies the scale by 1.1, rounded to two decimals. For
        // example, 2 becomes 2.2, and -240 turns 2 into about 1.65.
        var scale = Math.Round(Math.Clamp(keyframe.Scale * Math.Pow(1.1, eventArgs.Delta / 120d), StudioZoomAreaMinimumScale, StudioZoomAreaMaximum(keyframe)), 2);

        // Keep the point under the pointer where it is while the scale changes.
        var offsetX = Math.Clamp((eventArgs.X - bounds.Left) / (double)bounds.Width, 0, 1) - 0.5;
        var offsetY = Math.Clamp((eventArgs.Y - bounds.Top) / (double)bounds.Height, 0, 1) - 0.5;
        // Example: a pointer at 75% of the width gives offset 0.25. Going from 2 to 2.2 shifts
        // focusX by 0.25/2 - 0.25/2.2, about 0.0114.
        var focusX = keyframe.FocusX + offsetX / keyframe.Scale - offsetX / scale;
        var focusY = keyframe.FocusY + offsetY / keyframe.Scale - offsetY / scale;
        if (ApplyStudioZoomArea(keyframe.Id, focusX, focusY, scale))
        {
            UpdateStudioTimelineFromState();
            RefreshStudioZoomInspector();
            QueueStudioPreview();
        }

        // The status is updated even when the area change was not applied.
        _status.Text = $"Zoom {scale:0.00}×. Drag to move the view, scroll to zoom, then Done.";
        return true;
    }

    private bool TryMapStudioZoomSpacePointToPreview(double x, double y, bool onDevice, out PointF point)
    {
        return onDevice
            ? TryMapFrameNormalizedPointToPreview(x, y, out point, true)
            : TryMapSourceNormalizedPointToPreview(x, y, out point);
    }

    /// <summary>
    /// Returns the frame center when there are no cursor samples or the source bounds are invalid.
    /// </summary>
    private (double X, double Y) ResolveStudioPointerFocus(long sourceTimestamp)
    {
        var samples = _timelineAnalysis.CursorSamples;
        if (samples.Count == 0 || _timelineAnalysis.SourceBounds is not { IsValid: true } bounds)
        {
            return (0.5, 0.5);
        }

        // Last cursor sample at or before the timestamp.
        var low = 0;
        var high = samples.Count - 1;
        while (low < high)
        {
            // Rounds the midpoint up so that low = middle always makes progress. If every sample
            // is later than the timestamp, the first sample is used.
            var middle = (low + high + 1) / 2;
            if (samples[middle].ActiveTime100Nanoseconds <= sourceTimestamp)
            {
                low = middle;
            }
            else
            {
                high = middle - 1;
            }
        }

        var sample = samples[low];
        // Converts the desktop position to a fraction of the source bounds, clamped to 0..1.
        return (Math.Clamp((double)(sample.DesktopX - bounds.Left) / bounds.Width, 0, 1),
            Math.Clamp((double)(sample.DesktopY - bounds.Top) / bounds.Height, 0, 1));
    }

    /// <summary>
    /// Succeeds only for a selected index in range, a manual segment, and a keyframe scale above 1.
    /// </summary>
    private bool TryGetStudioZoomAreaKeyframe([NotNullWhen(true)] out RecordingCameraKeyframe? keyframe)
    {
        keyframe = null;
        var index = GetSelectedStudioZoomIndex();
        if (index < 0 || index >= _state.CameraTrack.Keyframes.Count
            || GetSelectedStudioZoomSegment() is not { IsManual: true }
            || _state.CameraTrack.Keyframes[index].Scale <= 1.000001)
        {
            return false;
        }

        keyframe = _state.CameraTrack.Keyframes[index];
        return true;
    }
}
