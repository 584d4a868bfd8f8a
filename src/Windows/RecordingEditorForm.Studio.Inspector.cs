/*
 * The zoom inspector of the recording editor lays out the zoom card's footer and keeps its number
 * boxes, choices, sliders and chip rows in step. It turns the Aero Bubble, 3D look, device target
 * and cut transition controls into new camera keyframes. Refresh methods copy the selected zoom's
 * primary keyframe into the controls. Update methods return early while `_updatingStudioEditors`
 * is set, then build a new keyframe array, record a mutation, swap `_state` and refresh the
 * timeline, preview and status line. Slider drags hold a history gesture open through the flags
 * `_zoomAmountGestureOpen` and `_zoomBubbleSizeGestureOpen` until the commit call closes it.
 */
using GaldaVio.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Builds the footer row and puts the existing `_editZoomFocus` control between More and a new
    /// Delete icon button. It returns the footer and the More button so the caller can attach them
    /// to the card.
    /// </summary>
    private (Panel Footer, ModernActionButton More) BuildStudioZoomFooter(Panel card)
    {
        var footer = new Panel { Height = 41, BackColor = _theme.Card, Margin = Padding.Empty, Padding = Padding.Empty, AccessibleName = "Zoom actions", AccessibleRole = AccessibleRole.Grouping };
        RecordingThemeRoles.SetThemeRole(footer, RecordingThemeRole.Card);
        var more = new ModernActionButton(_theme) { Text = "More", Quiet = true, TrailingChevron = true, TrailingIcon = GaldaVioIcon.ChevronRight, Margin = Padding.Empty, AccessibleName = "More zoom settings: timing, easing and the 3D look" };
        var delete = _zoomDeleteIcon = CreateStudioIconButton(GaldaVioIcon.Delete, "Delete zoom", "Delete the selected zoom");
        delete.Click += (_, _) => DeleteSelectedStudioZoom();
        EnsureStudioToolTip().SetToolTip(delete, "Delete zoom");
        var edit = _editZoomFocus;
        footer.Controls.Add(edit); footer.Controls.Add(more); footer.Controls.Add(delete);

        // The fitted widths are computed once and captured by `LayoutFooter`, so a resize only
        // moves and clips the controls and does not measure the text again.
        var editWidthDip = ModernFitTip.ButtonWidth("Edit area", 88, 28);
        var moreWidthDip = ModernFitTip.ButtonWidth("More", 64, StudioTimelineBarHeightDip);
        void LayoutFooter()
        {
            const int Gap = 14, IconW = 28;
            // More sits 9 px from the left edge and Delete 9 px from the right, and both are
            // centred vertically in the 41 px footer.
            more.Bounds = new Rectangle(9, (footer.Height - StudioTimelineBarHeightDip) / 2, moreWidthDip, StudioTimelineBarHeightDip);
            delete.Bounds = new Rectangle(footer.Width - 9 - IconW, (footer.Height - IconW) / 2, IconW, IconW);
            // Edit area gets its fitted width unless the gap between More and Delete is smaller.
            // For example, with a 300 px footer and a 64 px More, Delete starts at 263 and Edit
            // starts at 87. That leaves 263 − 12 − 87 = 164, so Edit keeps an 88 px width.
            edit.Bounds = new Rectangle(more.Right + Gap, (footer.Height - StudioTimelineBarHeightDip) / 2, Math.Min(editWidthDip, delete.Left - 12 - (more.Right + Gap)), StudioTimelineBarHeightDip);
        }
        // Layout runs on every footer resize and is also handed to `StudioMetrics`.
        footer.Resize += (_, _) => LayoutFooter();
        StudioMetrics(LayoutFooter);
        PaintStudioPanel(footer, g =>
        {
            // More's stroke draws at the control's own edge (x=0 …): natural line weight, no forced pen.
            PaintEditFieldUnderlineAccent(g, more.Left, more.Top, more.Right, more.Bottom, more.Focused, AccentStart, AccentEnd, scale => more.CornerRadiusDip * scale, true);
        });
        card.Controls.Add(footer);
        return (footer, more);
    }

    /// <summary>
    /// Ties each main-page editor to its visual twin: the amount box to the slider, the mode and
    /// speed choices to their chip rows, and the Delete text to the Delete icon. If any of these
    /// controls is missing, nothing is wired.
    /// </summary>
    private void WireStudioZoomMainPage()
    {
        if (_zoomAmount is not { } amount || _zoomMode is not { } modeChoice || _zoomSpeed is not { } speedChoice || _zoomAmountSlider is not { } slider || _zoomModeChips is not { } mode || _zoomSpeedChips is not { } speed || _deleteZoom is not { } deleteText || _zoomDeleteIcon is not { } deleteIcon) return;
        amount.ValueChanged += (_, _) =>
        {
            // While the pointer is dragging, the slider is left alone so the box does not fight
            // the drag. Otherwise the slider takes the amount times `RecordingHistoryLimit`,
            // rounded and clamped to its range.
            if (!slider.IsDragging) slider.Value = Math.Clamp((int)Math.Round(amount.Value * RecordingHistoryLimit), slider.Minimum, slider.Maximum);
            if (_zoomAmountValue is not null) _zoomAmountValue.Text = FormatStudioZoomAmount(amount.Value);
        };
        // EnabledChanged mirrors, not hide/show: a disabled control keeps its place, so
        // nothing jumps and no form round-trip is needed on select/deselect.
        amount.EnabledChanged += (_, _) => slider.Enabled = amount.Enabled;
        modeChoice.SelectedIndexChanged += (_, _) => mode.SelectedIndex = modeChoice.SelectedIndex;
        modeChoice.EnabledChanged += (_, _) => mode.Enabled = modeChoice.Enabled;
        // The index check stops a loop. The choice sets the chips, the chips raise their own
        // change event, and that event finds the indices equal and writes nothing back. An index
        // of −1 (no chip) is never pushed to the choice.
        mode.SelectedIndexChanged += (_, _) => { if (mode.SelectedIndex >= 0 && modeChoice.SelectedIndex != mode.SelectedIndex) modeChoice.SelectedIndex = mode.SelectedIndex; };
        speedChoice.SelectedIndexChanged += (_, _) => speed.SelectedIndex = speedChoice.SelectedIndex;
        speedChoice.EnabledChanged += (_, _) => speed.Enabled = speedChoice.Enabled;
        // Same two-way guard as the mode chips, for speed.
        speed.SelectedIndexChanged += (_, _) => { if (speed.SelectedIndex >= 0 && speedChoice.SelectedIndex != speed.SelectedIndex) speedChoice.SelectedIndex = speed.SelectedIndex; };
        deleteText.EnabledChanged += (_, _) => deleteIcon.Enabled = deleteText.Enabled;
        // `EnabledChanged` only reports later changes, so the current enabled states are copied
        // once here.
        slider.Enabled = amount.Enabled;
        mode.Enabled = modeChoice.Enabled;
        speed.Enabled = speedChoice.Enabled;
        deleteIcon.Enabled = deleteText.Enabled;
    }

    /// <summary>
    /// Two decimals and a times sign, so 1.5 shows as "1.50×".
    /// </summary>
    private static string FormatStudioZoomAmount(decimal amount)
        => $"{amount:0.00}×";

    // The Zoom amount slider: a dragged slider is one history step however far it travels.
    private void OnStudioZoomAmountSliderChanged(bool commit)
    {
        // A non-commit move opens a gesture once, and the commit call closes it. A commit with no
        // open gesture, such as a single click, only sets the value.
        if (_updatingStudioEditors || _zoomAmountSlider is not { } slider || _zoomAmount is not { } amount) return;
        if (!commit && !_zoomAmountGestureOpen) { BeginRecordingEditHistoryGesture(); _zoomAmountGestureOpen = true; }
        // Maps the slider back by dividing by `RecordingHistoryLimit`, then clamps to the number
        // box's own range.
        var value = Math.Clamp((decimal)slider.Value / RecordingHistoryLimit, amount.Minimum, amount.Maximum);
        if (_zoomAmountValue is not null) _zoomAmountValue.Text = FormatStudioZoomAmount(value);
        // The box is assigned only when the value differs, so an unchanged value raises no extra
        // `ValueChanged`.
        if (amount.Value != value) amount.Value = value;
        if (commit && _zoomAmountGestureOpen) { _zoomAmountGestureOpen = false; CommitRecordingEditHistoryGesture(); }
    }

    // Zoom shows its main page or — separately — timing, easing and 3D look.
    private void ShowStudioZoomSection(string section, Control? focus)
    {
        // Asking for the section already shown does nothing: no relayout, no scroll and no focus
        // move.
        if (_zoomRowLayout is not { } layout || _zoomCard is not { } card || _studioZoomSection == section) return;
        _studioZoomSection = section;
        // Only the More sheet remembers the primary keyframe it was opened for. The main page
        // stores null.
        _studioZoomMoreFor = section == StudioZoomSectionMore ? GetSelectedStudioZoomSegment()?.PrimaryKeyframeId : null;
        layout.ShowOnlySection(section);
        layout.Apply(card.Width);
        // A newly shown section starts scrolled to the top of the popover.
        _studioPopoverViewport?.ScrollTo(0);
        focus?.Focus();
    }

    // The More sheet belongs to the zoom it was opened for: when the selection moves on,
    // the main page comes back.
    private void RefreshStudioZoomHeader(RecordingCameraSegment? segment, RecordingCameraKeyframe? primary)
    {
        // A primary keyframe that carries an Aero Bubble renames the heading.
        if (_zoomHeading is not null) _zoomHeading.Text = primary?.AeroBubble is null ? "Zoom" : "Aero Bubble";
        // Shows the zoom's span in seconds, for example "1.20 – 3.45 s", or nothing when no zoom
        // is selected.
        if (_zoomRange is not null) _zoomRange.Text = segment is null ? string.Empty : $"{TimestampToStudioSeconds(segment.Start100Nanoseconds):0.00} – {TimestampToStudioSeconds(segment.End100Nanoseconds):0.00} s";
        // Compares the selected zoom's primary keyframe id with the one the More sheet was opened
        // for. With no selection and a null stored id, the sheet stays open.
        if (_studioZoomSection != StudioZoomSectionMain && segment?.PrimaryKeyframeId != _studioZoomMoreFor) ShowStudioZoomSection(StudioZoomSectionMain, null);
    }

    private void SetStudioZoomPreviewShown(bool shown)
    {
        // The state is compared first, so repeated calls with the same value do not relayout the
        // card.
        if (_previewZoomFocus is not { } preview || _zoomRowLayout is not { } layout || _zoomCard is not { } card || _zoomPreviewShown == shown) return;
        _zoomPreviewShown = shown;
        layout.SetHidden(preview, !shown);
        layout.Apply(card.Width);
    }

    /// <summary>
    /// Creates a chip row at the export card's minimum width with its first item selected. Whenever
    /// the row changes size, the zoom card layout is applied again at the card's width.
    /// </summary>
    private ModernChipRow CreateZoomChips(string accessibleName, params string[] items)
    {
        var chips = new ModernChipRow { Width = StudioExportCardMinWidthDip, AccessibleName = accessibleName };
        chips.SetItems(items);
        chips.SelectedIndex = 0;
        RecordingThemeRoles.SetThemeRole(chips, RecordingThemeRole.Card);
        chips.ApplyTheme(_theme, _theme.Card);
        chips.SizeChanged += (_, _) =>
        {
            if (_zoomCard is { } card) _zoomRowLayout?.Apply(card.Width);
        };
        return chips;
    }

    /// <summary>
    /// Missing controls are dropped by `OfType`, so callers can loop over only the rows that exist.
    /// </summary>
    private IEnumerable<Control> AeroBubbleRows() => new Control?[] { _zoomBubbleFollow, _zoomBubbleSize, _zoomBubbleSizeReset }.OfType<Control>();

    private void RefreshStudioZoomAeroBubble(RecordingCameraKeyframe? primary)
    {
        if (_zoomStyle is null || _zoomBubbleFollow is null || _zoomBubbleSize is null) return;
        var bubble = primary?.AeroBubble;
        // Style index 0 means a plain zoom and 1 means Aero Bubble. The style is disabled when no
        // zoom is selected.
        _zoomStyle.SelectedIndex = bubble is null ? 0 : 1;
        _zoomStyle.Enabled = primary is not null;
        // A plain zoom still fills Follow and Size from the normalized default settings, so the
        // hidden rows never hold stale values.
        var shown = (bubble ?? RecordingAeroBubbleSettings.Default).Normalize();
        _zoomBubbleFollow.SelectedIndex = shown.FollowCursor ? 0 : 1;
        // The diameter is a fraction, so 0.35 becomes 35. The slider clamps that value, but the
        // label shows it unclamped.
        var percent = (int)Math.Round(shown.ResolvedDiameter * 100);
        if (!_zoomBubbleSize.IsDragging) _zoomBubbleSize.Value = Math.Clamp(percent, _zoomBubbleSize.Minimum, _zoomBubbleSize.Maximum);
        if (_zoomBubbleSizeValue is not null) _zoomBubbleSizeValue.Text = $"{percent}%";
        if (_zoomHelp is not null) _zoomHelp.Text = bubble is null ? ZoomHelpText : AeroBubbleHelpText;
        // Follow and Size only mean something about a bubble: hidden, not disabled, for
        // every other kind of zoom — so the sheet is exactly as long as its meaning.
        if (_zoomRowLayout is not { } layout || _zoomCard is not { } card) return;
        var isBubble = bubble is not null;
        foreach (var row in AeroBubbleRows()) layout.SetHidden(row, !isBubble);
        layout.Apply(card.Width);
    }

    private void UpdateSelectedStudioZoomStyle()
    {
        // Nothing changes unless a zoom is selected and the editors are not being filled by a
        // refresh.
        if (_updatingStudioEditors || _zoomStyle is null || GetSelectedStudioZoomSegment() is not { } seg) return;
        var wantBubble = _zoomStyle.SelectedIndex == 1;
        var primaryNow = _state.CameraTrack.Keyframes.FirstOrDefault(item => item.Id == seg.PrimaryKeyframeId);
        // If the primary keyframe is gone, or the zoom is already the requested kind, no history
        // step is written.
        if (primaryNow is null || (primaryNow.AeroBubble is not null) == wantBubble) return;
        // A new bubble follows the cursor when the recording has cursor samples.
        var settings = wantBubble ? RecordingAeroBubbleSettings.Default with { FollowCursor = _state.CursorSamples.Count > 0 } : null;
        // Uses the default `endGesture`, so a style switch is always its own history step.
        CommitStudioAeroBubble(seg, settings, wantBubble
            ? "This zoom now plays as an Aero Bubble: the video stays put and the glass magnifies the spot."
            : "This Aero Bubble is a plain camera zoom again.");
    }

    // One commit path for every Aero Bubble control: applies the change to the selected
    // bubble, history-gestured by default; a live pointer change only updates the preview.
    private void UpdateSelectedStudioAeroBubble(Func<RecordingAeroBubbleSettings, RecordingAeroBubbleSettings> change, bool endGesture = true, bool live = false)
    {
        // Works only on a zoom that already has a bubble. A plain zoom returns at the null check.
        if (_updatingStudioEditors || GetSelectedStudioZoomSegment() is not { } seg) return;
        var current = _state.CameraTrack.Keyframes.FirstOrDefault(item => item.Id == seg.PrimaryKeyframeId)?.AeroBubble;
        if (current is null) return;
        // Normalizing before the comparison means a change that normalizes to the current settings
        // writes nothing and queues no preview.
        var next = change(current).Normalize();
        if (next == current) return;
        CommitStudioAeroBubble(seg, next, next.FollowCursor != current.FollowCursor
            ? (next.FollowCursor ? "The Aero Bubble glides after the cursor." : "The Aero Bubble holds still. Drag it on the video to place it.")
            : "Aero Bubble updated.", endGesture, live);
    }

    /// <summary>
    /// The Size slider gets the same gesture handling as the amount slider, plus a live preview
    /// while dragging.
    /// </summary>
    private void OnStudioAeroBubbleSizeChanged(bool commit)
    {
        if (_updatingStudioEditors || _zoomBubbleSize is not { } slider) return;
        if (!commit && !_zoomBubbleSizeGestureOpen) { BeginRecordingEditHistoryGesture(); _zoomBubbleSizeGestureOpen = true; }
        var percent = slider.Value;
        if (_zoomBubbleSizeValue is not null) _zoomBubbleSizeValue.Text = $"{percent}%";
        // For example, 40 becomes a diameter of 0.40. While the drag's gesture is open,
        // `endGesture` is false so every step joins it. On the commit call the flag is still set,
        // so the final value is applied with a full preview before the next line closes the
        // gesture.
        UpdateSelectedStudioAeroBubble(bubble => bubble with { Diameter = percent / 100.0 }, endGesture: !_zoomBubbleSizeGestureOpen, live: !commit);
        if (commit && _zoomBubbleSizeGestureOpen) { _zoomBubbleSizeGestureOpen = false; CommitRecordingEditHistoryGesture(); }
    }

    /// <summary>
    /// Every bubble change runs through this order: optionally close the gesture, apply the change
    /// to the keyframes, then refresh the timeline, the inspector and the status text.
    /// </summary>
    private void CommitStudioAeroBubble(RecordingCameraSegment segment, RecordingAeroBubbleSettings? settings, string status, bool endGesture = true, bool live = false)
    {
        if (endGesture) CommitRecordingEditHistoryGesture();
        ApplyStudioAeroBubble(segment.PrimaryKeyframeId, settings, live);
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        _status.Text = status;
    }

    // Sets the bubble (or clears it back to a plain camera zoom) on every key of the
    // zoom. Zoom-out / reset keys stay plain.
    private void ApplyStudioAeroBubble(Guid primaryKeyframeId, RecordingAeroBubbleSettings? settings, bool live = false)
    {
        // Segments are rebuilt from the track and the source duration, and the zoom is found by
        // its primary keyframe. A zoom that no longer exists is ignored.
        var zoom = _state.CameraTrack.BuildSegments(_source.Duration100Nanoseconds).FirstOrDefault(item => item.PrimaryKeyframeId == primaryKeyframeId);
        if (zoom is null) return;
        var inside = zoom.KeyframeIds.ToHashSet();
        // The 1.000001 bound is a tolerance for floating-point scale values, so a key stored as
        // 1.0 or a hair above it counts as not zoomed in.
        var updated = _state.CameraTrack.Keyframes.Select(item => !inside.Contains(item.Id) || item.Scale <= 1.000001 ? item : item with { AeroBubble = settings }).ToArray();
        // The mutation is recorded before `_state` is replaced.
        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(updated);
        // Only the pointer-live stream is preview-only.
        if (live) QueueStudioLivePreview(); else QueueStudioPreview();
    }

    // The 3D look a zoom asks for while it is zoomed in.
    private void RefreshStudioZoomTilt3DLook(RecordingCameraKeyframe? keyframe)
    {
        if (_zoomTilt3DLook is null) return;
        // A missing keyframe or a missing preset both read as Custom, and a look not found in
        // `ZoomTilt3DLooks` falls back to the first option.
        var look = keyframe?.Tilt3DPreset ?? Tilt3DPresetId.Custom;
        _zoomTilt3DLook.SelectedIndex = Math.Max(0, Array.FindIndex(ZoomTilt3DLooks, option => option.Id == look));
        // The look is editable only when a zoom is selected and 3D is turned on.
        _zoomTilt3DLook.Enabled = keyframe is not null && _state.Tilt3D.Enabled;
        _zoomTilt3DLook.AccessibleDescription = _state.Tilt3D.Enabled
            ? "Tilt the 3D camera into this look while the zoom is in. Cut a zoom (C) to give each half its own look."
            : "Turn on 3D to give zooms their own 3D look.";
    }

    private void UpdateSelectedStudioZoomTilt3DLook()
    {
        if (_updatingStudioEditors || _zoomTilt3DLook is null || GetSelectedStudioZoomSegment() is not { } seg || _zoomTilt3DLook.SelectedIndex < 0) return;
        var look = ZoomTilt3DLooks[_zoomTilt3DLook.SelectedIndex].Id;
        // Custom is stored as null, which the status line describes as following the video's 3D
        // preset.
        Tilt3DPresetId? storedLook = look == Tilt3DPresetId.Custom ? null : look; var inside = seg.KeyframeIds.ToHashSet();
        // Only the zoomed-in keys of the selected zoom take the look, so zoom-out keys keep
        // theirs.
        var updated = _state.CameraTrack.Keyframes.Select(item => inside.Contains(item.Id) && item.Scale > 1.000001 ? item with { Tilt3DPreset = storedLook } : item).ToArray();
        // Any open gesture is closed first, so this change gets its own history step.
        CommitRecordingEditHistoryGesture();
        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(updated);
        UpdateStudioTimelineFromState();
        QueueStudioPreview();
        _status.Text = storedLook is null ? "This zoom follows the video's 3D preset." : $"This zoom tilts into {ZoomTilt3DLooks[_zoomTilt3DLook.SelectedIndex].Name} while zoomed in.";
    }

    private void RefreshStudioZoomDeviceTarget(RecordingCameraKeyframe? keyframe, bool manual)
    {
        if (_zoomDeviceTarget is null) return;
        var hasDevice = _state.Device.Enabled;
        // Index 0 is the device and 1 is the screen. With the device off, or no selection, the
        // screen is shown.
        _zoomDeviceTarget.SelectedIndex = hasDevice && keyframe is not null && keyframe.OnDevice ? 0 : 1;
        // The target can be changed only for a manual zoom while a device is enabled.
        _zoomDeviceTarget.Enabled = hasDevice && manual && keyframe is not null;
        _zoomDeviceTarget.AccessibleDescription = !hasDevice
                ? "Put the video on a device to zoom on the device itself."
                : manual
                    ? "The device: the camera moves over the whole picture. The screen: the zoom plays as the device's Zoom segments setting says."
                    : "Automatic zooms follow the recording on the screen. Make the zoom manual to frame the device.";
    }

    // Moves the zoom's keys, its reset key too, between the device and the screen; on the
    // device the zoom level is capped and the spot is kept inside the picture.
    private void UpdateSelectedStudioZoomDeviceTarget()
    {
        if (_updatingStudioEditors || _zoomDeviceTarget is null || GetSelectedStudioZoomSegment() is not { } seg || !_state.Device.Enabled || _zoomDeviceTarget.SelectedIndex < 0) return;
        var onDevice = _zoomDeviceTarget.SelectedIndex == 0;
        var ids = seg.KeyframeIds.ToHashSet();
        // The reset key moves with the zoom so that its zoom-out plays on the same surface.
        if (seg.ResetKeyframeId is { } frameResetId) ids.Add(frameResetId);
        var updated = _state.CameraTrack.Keyframes.Select(item =>
        {
            // Keys that are already on the chosen surface come back unchanged.
            if (!ids.Contains(item.Id) || item.OnDevice == onDevice) return item;
            // On the device, zoomed-in keys are capped at 4×, so 6× becomes 4×. Moving back to the
            // screen keeps the 4×.
            var zoom = item.Scale > 1.000001 && onDevice ? Math.Min(item.Scale, 4d) : item.Scale;
            // A scale below 1 is treated as 1 when resolving the centre.
            var (focusX, focusY) = ResolveNormalizedZoomCenter(item.FocusX, item.FocusY, Math.Max(1, zoom));
            // `KeepOnScreen` is always set to the opposite of `OnDevice`.
            return item with { OnDevice = onDevice, KeepOnScreen = !onDevice, Scale = zoom, FocusX = focusX, FocusY = focusY };
        }).ToArray();
        CommitRecordingEditHistoryGesture();
        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(updated);
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        QueueStudioPreview();
        _preview.Invalidate();
        _status.Text = onDevice ? "This zoom frames the device. Choose Edit area to place it." : "This zoom frames the recording on the screen. Choose Edit area to place it.";
    }

    private void RefreshStudioZoomCutTransition(RecordingCameraKeyframe? keyframe)
    {
        if (_zoomCutTransition is null) return;
        // The transition is editable only for a zoom that was cut from the one before it.
        var cut = keyframe is not null && keyframe.IsZoomCut;
        _zoomCutTransition.SelectedIndex = keyframe is not null && keyframe.IsInstantZoomCut ? 1 : 0;
        _zoomCutTransition.Enabled = cut;
        _zoomCutTransition.AccessibleDescription = cut
            ? "Smooth eases the camera from the previous zoom into this one over its In time; Instant jumps at the cut."
            : "Only for a zoom that was cut from the one before it (C).";
    }

    private void UpdateSelectedStudioZoomCutTransition()
    {
        if (_updatingStudioEditors || _zoomCutTransition is null || GetSelectedStudioZoomSegment() is not { } seg) return;
        // Index 1 means Instant and any other index means Smooth.
        SetStudioZoomCutInstant(seg.PrimaryKeyframeId, _zoomCutTransition.SelectedIndex == 1);
    }

    // The timeline lane's instant-cut flip: flips the cut zoom under the click.
    private void ToggleStudioZoomCutFromTimeline(Guid primaryKeyframeId)
    {
        var primary = _state.CameraTrack.Keyframes.FirstOrDefault(item => item.Id == primaryKeyframeId);
        // A click on a zoom that is not a cut, or on a missing keyframe, does nothing.
        if (primary is not null && primary.IsZoomCut) SetStudioZoomCutInstant(primaryKeyframeId, !primary.IsInstantZoomCut);
    }

    private void SetStudioZoomCutInstant(Guid primaryKeyframeId, bool instant)
    {
        RecordingCameraKeyframe[] updated = _state.CameraTrack.Keyframes.ToArray();
        var index = Array.FindIndex(updated, item => item.Id == primaryKeyframeId);
        // A missing keyframe, a zoom that is not a cut, or no change all return before any history
        // step is written.
        if (index < 0 || !updated[index].IsZoomCut || updated[index].IsInstantZoomCut == instant) return;
        // Instant switches to discontinuous continuity and Smooth to a linked handoff. For
        // example, a stored transition of 0 with an effective 3,000,000 ticks (0.3 s) eases in
        // over 3,000,000.
        RecordingCameraKeyframe primary = updated[index];
        // Easing in keeps at least the In time the cut already plays.
        updated[index] = primary with
        {
            Continuity = instant ? RecordingCameraContinuity.Discontinuous : RecordingCameraContinuity.LinkedHandoff,
            TransitionDuration100Nanoseconds = instant ? primary.TransitionDuration100Nanoseconds : Math.Max(primary.TransitionDuration100Nanoseconds, primary.EffectiveTransitionDuration100Nanoseconds)
        };
        // The gesture is closed, the mutation recorded and `_state` swapped, in that order, as in
        // the other updates.
        CommitRecordingEditHistoryGesture();
        RecordRecordingEditMutation();
        _state = _state.WithCameraKeyframes(updated);
        UpdateStudioTimelineFromState();
        RefreshStudioZoomInspector();
        QueueStudioPreview();
        _status.Text = instant ? "This zoom now jumps in at the cut." : "This zoom now eases in from the previous zoom.";
    }

    // Every numeric field that can ride a history gesture.
    private IEnumerable<ModernNumberBox> GetZoomHistoryNumberBoxes()
        => [_zoomStart!, _zoomEnd!, _zoomAmount!, _zoomInDuration!, _zoomHoldDuration!, _zoomOutDuration!];

    // The selected zoom's Aero Bubble, or null.
    private RecordingAeroBubbleSettings? SelectedStudioZoomAeroBubble()
    {
        // Returns null when no zoom is selected or its primary keyframe is gone.
        return GetSelectedStudioZoomSegment() is not { } segment ? null
            : _state.CameraTrack.Keyframes.FirstOrDefault(item => item.Id == segment.PrimaryKeyframeId)?.AeroBubble;
    }
}
