/*
 * Builds and runs the 3D tilt inspector card. The card holds caption-plus-slider-and-number rows,
 * preset and zoom-target chip rows, toggles, a note, and links to the motion blur and canvas
 * cards. Each row is a Tilt3DVideoRow that pairs a read lambda with a with-expression write lambda
 * over Tilt3DVideoSettings. Most edits go through SetStudioTilt3D, which normalizes the new
 * settings, records an undo mutation only if they changed, replaces _state and resyncs the editors
 * and preview. The shared _updatingStudioEditors flag makes every change handler return early
 * while controls are being filled from state, so a sync never writes back into it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Windows;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Builds the card top to bottom. Each control is added to the card and then registered with
    /// the row layout in display order; the gap, caption height and row height arguments set the
    /// vertical spacing.
    /// </summary>
    private Panel BuildTilt3DInspectorCard()
    {
        var card = CreateInspectorCard("3D", 1100);
        var layout = new InspectorRowLayout(card, 42, 14, FilterCaptionHeightDip, 14);
        // The field must be set here, before any AddTilt3DVideoRow call, because that method
        // registers its rows through _tilt3DRowLayout.
        _tilt3DRowLayout = layout;
        AddVideoDeviceRows(card, layout);

        // Size is stored as a fraction and shown as a percent: 1.0 reads as 100, and typing 150
        // writes 1.5. ResetValue adds a Reset button that restores 100, which is scale 1.0.
        Tilt3DVideoRow sizeRow = new("Size % (plate scale)", 50, 200, 1, 0,
            v => v.Size * 100d, (v, x) => v with { Size = x / 100d }) { ResetValue = 100 };
        // The gap above the size row is 12 DIP when _videoFrameChips exists and 0 when it does
        // not.
        AddTilt3DVideoRow(card, sizeRow, _videoFrameChips == null ? 0 : 12);

        var presetCaption = AddInspectorCaption(card, "Preset · whole video", 0);
        _tilt3DChips = Tilt3DPresetSwatchGrid.Create(Tilt3DVideoPresets, "3D tilt preset");
        _tilt3DChips.Width = StudioExportCardMinWidthDip;
        RecordingThemeRoles.SetThemeRole(_tilt3DChips, RecordingThemeRole.Card);
        _tilt3DChips.ApplyTheme(_theme, _theme.Card);
        _tilt3DChips.SelectedIndexChanged += (_, _) => OnTilt3DVideoPresetChanged();
        // When the chip grid changes height, the layout runs again at the card width so the rows
        // below it move.
        _tilt3DChips.SizeChanged += (_, _) => _tilt3DRowLayout?.Apply(card.Width);
        card.Controls.Add(_tilt3DChips);
        layout.AddRow(presetCaption, _tilt3DChips, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);

        var zoomTargetCaption = AddInspectorCaption(card, "Zoom segments zoom", 0);
        _tilt3DZoomChips = new ModernChipRow
        {
            Width = StudioExportCardMinWidthDip,
            AccessibleName = "What zoom segments zoom: the video content or the 3D canvas"
        };
        RecordingThemeRoles.SetThemeRole(_tilt3DZoomChips, RecordingThemeRole.Card);
        _tilt3DZoomChips.SetItems(["Content", "3D canvas"]);
        _tilt3DZoomChips.ApplyTheme(_theme, _theme.Card);
        _tilt3DZoomChips.SelectedIndexChanged += (_, _) => OnTilt3DZoomTargetChanged();
        _tilt3DZoomChips.SizeChanged += (_, _) => _tilt3DRowLayout?.Apply(card.Width);
        card.Controls.Add(_tilt3DZoomChips);
        layout.AddRow(zoomTargetCaption, _tilt3DZoomChips, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);

        // Editing a BasePose row also switches the tilt on with a Custom preset, through the
        // turnOn argument of SetStudioTilt3D. ClassicShadow rows are hidden while lighting is
        // enabled, in SyncTilt3DLightRows.
        Tilt3DVideoRow[] poseRows =
        [
            new("Tilt · up/down (°)", -60, 60, 1, 0,
                v => v.Base.RotateXDegrees, (v, x) => v with { Base = v.Base with { RotateXDegrees = x } }) { BasePose = true },
            new("Axis · left/right (°)", -60, 60, 1, 0,
                v => v.Base.RotateYDegrees, (v, x) => v with { Base = v.Base with { RotateYDegrees = x } }) { BasePose = true },
            new("Roll (°)", -90, 90, 1, 0,
                v => v.Base.RotateZDegrees, (v, x) => v with { Base = v.Base with { RotateZDegrees = x } }) { BasePose = true },
            new("Perspective (0 = isometric)", 0, 90, 1, 0,
                v => v.Base.PerspectiveFovDegrees, (v, x) => v with { Base = v.Base with { PerspectiveFovDegrees = x } }) { BasePose = true },
            new("Shadow opacity %", 0, 100, 1, 0,
                v => v.Base.ShadowOpacity * 100d, (v, x) => v with { Base = v.Base with { ShadowOpacity = x / 100d } }) { ClassicShadow = true },
            new("Shadow softness %", 0, 100, 1, 0,
                v => v.Base.ShadowSoftness * 100d, (v, x) => v with { Base = v.Base with { ShadowSoftness = x / 100d } }) { ClassicShadow = true }
        ];
        foreach (var row in poseRows)
        {
            AddTilt3DVideoRow(card, row, 8);
        }

        // Collects every slider row so SyncTilt3DLightRows can find each row's host panel and hide
        // it.
        _tilt3DVideoRows = [sizeRow, .. poseRows];

        _tilt3DTabletopToggle = NewTilt3DToggle("Tabletop", "Tabletop: the background becomes the table the video rests on");
        _tilt3DTabletopToggle.CheckedChanged += (_, _) =>
        {
            // Setting Checked from SyncTilt3DLightRows raises this event, and this guard stops
            // that from writing the value back into lighting.
            if (_updatingStudioEditors)
            {
                return;
            }

            var tabletop = _tilt3DTabletopToggle.Checked;
            CommitRecordingEditHistoryGesture();
            SetVideoLighting(lighting => lighting with { Tabletop = tabletop });
        };
        card.Controls.Add(_tilt3DTabletopToggle);
        layout.AddRow(null, _tilt3DTabletopToggle, 0, null, 12, 18, 28, -1, false);

        _tilt3DMotionToggle = NewTilt3DToggle("Motion-driven tilt", "Tilt follows the cursor and zooms");
        // true routes the event to the Motion.Enabled branch of UpdateTilt3DMotionFlag.
        _tilt3DMotionToggle.CheckedChanged += (_, _) => UpdateTilt3DMotionFlag(motion: true);
        card.Controls.Add(_tilt3DMotionToggle);
        layout.AddRow(null, _tilt3DMotionToggle, 0, null, 16, 18, 28, -1, false);

        _tilt3DAllMotions = NewTilt3DToggle("Apply to all motions", "Tilt eases toward every zoom target");
        // false routes the event to the zoom follow and flatten branch instead.
        _tilt3DAllMotions.CheckedChanged += (_, _) => UpdateTilt3DMotionFlag(motion: false);
        card.Controls.Add(_tilt3DAllMotions);
        layout.AddRow(null, _tilt3DAllMotions, 0, null, 2, 18, 28, -1, false);

        Tilt3DVideoRow[] motionRows =
        [
            new("Strength %", 0, 100, 1, 0,
                v => v.Motion.Strength * 100d, (v, x) => v with { Motion = v.Motion with { Strength = x / 100d } }),
            new("Cursor follow %", 0, 100, 1, 0,
                v => v.Motion.CursorFollow * 100d, (v, x) => v with { Motion = v.Motion with { CursorFollow = x / 100d } }),
            new("Zoom follow %", 0, 100, 1, 0,
                v => v.Motion.ZoomFollow * 100d, (v, x) => v with { Motion = v.Motion with { ZoomFollow = x / 100d } }),
            new("Flatten on zoom %", 0, 100, 1, 0,
                v => v.Motion.ZoomFlatten * 100d, (v, x) => v with { Motion = v.Motion with { ZoomFlatten = x / 100d } }),
            new("Click punch %", 0, 100, 1, 0,
                v => v.Motion.ClickPunch * 100d, (v, x) => v with { Motion = v.Motion with { ClickPunch = x / 100d } }),
            new("Smoothing (s)", 0.1m, 2.0m, 0.1m, 1,
                v => v.Motion.SmoothingSeconds, (v, x) => v with { Motion = v.Motion with { SmoothingSeconds = x } }),
            new("Max follow (°)", 0, 20, 1, 0,
                v => v.Motion.MaxFollowDegrees, (v, x) => v with { Motion = v.Motion with { MaxFollowDegrees = x } })
        ];
        // The motion rows are appended after the size and pose rows; the array was assigned just
        // above, so the null-forgiving operator holds here.
        _tilt3DVideoRows = [.. _tilt3DVideoRows!, .. motionRows];
        foreach (var row in motionRows)
        {
            AddTilt3DVideoRow(card, row, 8);
        }

        var note = new ModernTextLabel
        {
            Text = "One tilt for the whole video, flat during transitions. Intro scenes tilt too. Tilt and axis ease with each zoom and follow the cursor.",
            ForeColor = _theme.MutedText,
            BackColor = _theme.Card,
            Font = CreateRecordingSecondaryFont(),
            AccessibleName = "3D tilt description"
        };
        RecordingThemeRoles.SetThemeRole(note, RecordingThemeRole.Card, RecordingThemeRole.MutedText);
        card.Controls.Add(note);
        layout.AddNote(note, 12, 56);

        // The null-forgiving operator assumes _tilt3DCardControls was created before this card is
        // built.
        _tilt3DCardControls!.AddRange([_tilt3DChips, _tilt3DZoomChips, _tilt3DMotionToggle, _tilt3DAllMotions, note]);

        _tilt3DBlurLink = new ModernActionButton(_theme) { Height = 32 };
        _tilt3DBlurLink.Text = GetTilt3DBlurLinkText();
        _tilt3DBlurLink.AccessibleName = "Open motion blur settings";
        _tilt3DBlurLink.Click += (_, _) => ShowStudioInspectorCardFromUser(_motionInspectorCard);
        card.Controls.Add(_tilt3DBlurLink);
        layout.AddRow(null, _tilt3DBlurLink, 0, null, 10, 18, 28, -1, false);
        _tilt3DCardControls.Add(_tilt3DBlurLink);

        _tilt3DBackgroundLink = new ModernActionButton(_theme) { Height = 32 };
        _tilt3DBackgroundLink.Text = GetTilt3DBackgroundLinkText();
        _tilt3DBackgroundLink.AccessibleName = "Open video background settings";
        _tilt3DBackgroundLink.Click += (_, _) => ShowStudioInspectorCardFromUser(_canvasInspectorCard);
        card.Controls.Add(_tilt3DBackgroundLink);
        layout.AddRow(null, _tilt3DBackgroundLink, 0, null, 6, 18, 28, -1, false);

        // After the first layout pass, SynchronizeTilt3DVideoEditors fills the controls, which
        // until now hold only their placeholder values.
        layout.Apply(card.Width);
        SynchronizeTilt3DVideoEditors();
        return card;
    }

    /// <summary>
    /// Sets which rows are visible from the device and lighting state. With the device on, every
    /// row that has a host and the tabletop toggle are hidden. With the device off and lighting on,
    /// only the two ClassicShadow rows are hidden and the tabletop toggle is shown. With both off,
    /// the tabletop toggle is hidden.
    /// </summary>
    private void SyncTilt3DLightRows()
    {
        // Returns quietly when the card has not been built yet.
        if (_tilt3DRowLayout == null || _tilt3DTabletopToggle == null)
        {
            return;
        }

        var enabled = _state.Lighting.Enabled;
        var deviceEnabled = _state.Device.Enabled;
        foreach (var row in _tilt3DVideoRows!)
        {
            if (row.Host is { } host)
            {
                _tilt3DRowLayout.SetHidden(host, deviceEnabled || (row.ClassicShadow && enabled));
            }
        }

        _tilt3DRowLayout.SetHidden(_tilt3DTabletopToggle, deviceEnabled || !enabled);
        SyncVideoDeviceRows(deviceEnabled);
        // The previous flag value is saved and then restored, rather than cleared, so a call made
        // during an outer sync leaves that sync's guard in place.
        var syncing = _updatingStudioEditors;
        _updatingStudioEditors = true;
        try
        {
            _tilt3DTabletopToggle.Checked = _state.Lighting.Tabletop;
        }
        finally
        {
            _updatingStudioEditors = syncing;
        }

        // Runs the layout again so hidden rows give up their space.
        if (_tilt3DInspectorCard is { } card)
        {
            _tilt3DRowLayout.Apply(card.Width);
        }
    }

    private ModernToggle NewTilt3DToggle(string text, string accessibleName)
    {
        return new ModernToggle
        {
            Height = 30,
            Text = text,
            BackColor = _theme.Card,
            ForeColor = _theme.Text,
            Font = AppTypography.CreateCommand(9f, GraphicsUnit.Point),
            TrackOffColor = _theme.Button,
            TrackOnColor = _theme.AccentFill,
            FocusBorderColor = _theme.FocusRing,
            ThumbColor = _theme.AccentText,
            AccessibleName = accessibleName
        };
    }

    /// <summary>
    /// Creates one caption row: a number box docked right, a slider filling the rest, and an
    /// optional Reset button. The number box is the only control that writes to state; moving the
    /// slider sets the number box, whose handler then calls SetStudioTilt3D.
    /// </summary>
    private void AddTilt3DVideoRow(Panel card, Tilt3DVideoRow row, int gapBeforeDip)
    {
        var caption = AddInspectorCaption(card, row.Label, 0);
        var host = new Panel { Width = StudioExportCardMinWidthDip, Height = 32, BackColor = _theme.Card };
        RecordingThemeRoles.SetThemeRole(host, RecordingThemeRole.Card);

        var number = CreateNumberBox(_theme, 186, 0, 74);
        number.Dock = DockStyle.Right;
        number.Minimum = row.Minimum;
        number.Maximum = row.Maximum;
        number.Increment = row.Increment;
        number.DecimalPlaces = row.Decimals;
        // The starting value comes from the Off settings, clamped into the row's range.
        number.Value = Math.Clamp(
            (decimal)row.Read(Tilt3DVideoSettings.Off),
            row.Minimum,
            row.Maximum);
        number.AccessibleName = row.Label;

        // The slider runs in whole steps of the row's increment. Smoothing spans 0.1 to 2.0 in
        // steps of 0.1, which gives 19 steps; Tilt spans -60 to 60 in steps of 1, which gives 120.
        // Math.Max keeps the range at one step or more.
        var range = Math.Max(1, (int)Math.Round((row.Maximum - row.Minimum) / row.Increment));
        var slider = new ModernSlider
        {
            Dock = DockStyle.Fill,
            Minimum = 0,
            Maximum = range,
            BackColor = _theme.Card,
            TrackColor = _theme.BorderControl,
            FillColor = _theme.AccentIndicator,
            ThumbColor = _theme.Text,
            FocusRingColor = _theme.FocusRing,
            AccessibleName = row.Label + " slider"
        };

        number.Enter += (_, _) => BeginRecordingEditHistoryGesture();
        number.Leave += (_, _) => CommitRecordingEditHistoryGesture();
        number.ValueChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }

            // BasePose rows pass true so the edit also turns the tilt on as Custom; other rows
            // pass null, which leaves Enabled and Preset as they are.
            SetStudioTilt3D(video => row.Write(video, (double)number.Value), row.BasePose ? true : null);
        };
        slider.MouseCaptureChanged += (_, _) =>
        {
            // Releasing the slider's mouse capture, at the end of a drag, commits the history
            // gesture.
            if (!slider.Capture)
            {
                CommitRecordingEditHistoryGesture();
            }
        };
        slider.ValueChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }

            // A history gesture is only begun while the mouse is dragging the slider; focusing the
            // number box begins one through Enter instead.
            if (slider.Capture)
            {
                BeginRecordingEditHistoryGesture();
            }

            // Maps the slider step back to a value. On the Smoothing row, step 5 gives 0.1 + 5 ×
            // 0.1 = 0.6; the clamp keeps the result inside the row's range.
            number.Value = Math.Clamp(row.Minimum + slider.Value * row.Increment, row.Minimum, row.Maximum);
        };

        host.Controls.Add(slider);
        host.Controls.Add(number);
        if (row.ResetValue is { } resetValue)
        {
            host.Controls.Add(CreateTilt3DResetButton(row, resetValue));
        }

        card.Controls.Add(host);
        _tilt3DRowLayout!.AddRow(caption, host, 0, null, gapBeforeDip, FilterCaptionHeightDip, 28, -1, false);

        // References are stored on the row so later sync and hide calls can reach these controls.
        row.Number = number;
        row.Slider = slider;
        row.Host = host;
    }

    /// <summary>
    /// Writes resetValue through the row's write lambda. No turnOn argument is passed, so the
    /// Enabled and Preset flags stay as they are.
    /// </summary>
    private ModernActionButton CreateTilt3DResetButton(Tilt3DVideoRow row, double resetValue)
    {
        var button = new ModernActionButton(_theme) { Dock = DockStyle.Right, Width = 52 };
        button.Text = "Reset";
        button.AccessibleName = row.Label + " reset";
        button.Click += (_, _) =>
        {
            CommitRecordingEditHistoryGesture();
            SetStudioTilt3D(video => row.Write(video, resetValue));
        };
        return button;
    }

    private string GetTilt3DBackgroundLinkText()
    {
        // Gradient backgrounds show their preset's label; any kind not listed here shows "Canvas
        // color".
        var backgroundName = _state.Background.Kind switch
        {
            RecordingBackgroundKind.Transparent => "Transparent",
            RecordingBackgroundKind.Solid => "Solid color",
            RecordingBackgroundKind.Gradient => BackgroundGradientPresets.Find(_state.Background.GradientId).Label,
            RecordingBackgroundKind.Image => "Image",
            _ => "Canvas color"
        };
        return "Background: " + backgroundName + " → Canvas";
    }

    private string GetTilt3DBlurLinkText()
    {
        return "Motion blur: " + (_state.MotionBlur.Enabled ? GetMotionBlurQualityName(_state.MotionBlur) : "Off") + " → Motion";
    }

    private void OnTilt3DVideoPresetChanged()
    {
        if (_updatingStudioEditors || _tilt3DChips == null || _tilt3DChips.SelectedIndex < 0)
        {
            return;
        }

        // The chip index selects an entry in Tilt3DVideoPresets, so the chips must be listed in
        // the same order as that array.
        var preset = Tilt3DVideoPresets[_tilt3DChips.SelectedIndex].Item1;
        CommitRecordingEditHistoryGesture();
        SetStudioTilt3D(
            video => video with { Base = preset == Tilt3DPresetId.Off ? Tilt3DSettings.Off : Tilt3DPresets.Create(preset, video.Base) });
    }

    private void UpdateTilt3DMotionFlag(bool motion)
    {
        if (_updatingStudioEditors)
        {
            return;
        }

        CommitRecordingEditHistoryGesture();
        if (motion)
        {
            var on = _tilt3DMotionToggle!.Checked;
            SetStudioTilt3D(video => video with { Motion = video.Motion with { Enabled = on } });
            return;
        }

        var all = _tilt3DAllMotions!.Checked;
        // Only the ZoomFollow and ZoomFlatten values of this default motion record are used.
        var defaults = new Tilt3DMotionSettings(true, 0.5, 0.5, 0.6, 0.4, 0d, 0.6, 8d);
        SetStudioTilt3D(video => video with
        {
            Motion = video.Motion with
            {
                ZoomFollow = all ? defaults.ZoomFollow : 0,
                ZoomFlatten = all ? defaults.ZoomFlatten : 0
            }
        });
    }

    /// <summary>
    /// Applies a change to the tilt settings. For example, with tilt off, dragging Tilt to 10
    /// applies turnOn true, which sets Enabled and the Custom preset. That counts as turning on, so
    /// if the user has not chosen a zoom target and it is still Content, it becomes Canvas. The
    /// settings are then normalized, and if they differ from the current state the change is
    /// recorded and applied.
    /// </summary>
    private void SetStudioTilt3D(Func<Tilt3DVideoSettings, Tilt3DVideoSettings> update, bool? turnOn = null)
    {
        // Ignores changes during an editor sync, during a history restore, or while editing is
        // disabled.
        if (_updatingStudioEditors || _restoringRecordingHistory || !_recordingEditingEnabled)
        {
            return;
        }

        var tilt = update(_state.Tilt3D);
        if (turnOn == true)
        {
            tilt = tilt with { Base = tilt.Base with { Enabled = true, Preset = Tilt3DPresetId.Custom } };
        }

        var turningOn = !_state.Tilt3D.Enabled && tilt.Enabled;
        if (turningOn && !_tilt3DZoomTargetChosen && tilt.ZoomTarget == Tilt3DZoomTarget.Content)
        {
            tilt = tilt with { ZoomTarget = Tilt3DZoomTarget.Canvas };
        }

        tilt = tilt.Normalize();
        // The comparison is made after Normalize, so an edit that changes nothing records no
        // history and does not refresh the preview.
        if (tilt == _state.Tilt3D)
        {
            return;
        }

        // The mutation is recorded before _state is replaced.
        RecordRecordingEditMutation();
        _state = _state.WithTilt3D(tilt);
        // Turning tilt on replaces a legacy background with a transparent one, then resyncs the
        // background editors and the preview transparency checker.
        if (turningOn && _state.Background.IsLegacy)
        {
            _state = _state.WithBackground(RecordingBackground.Transparent);
            SynchronizeStudioBackgroundEditors();
            RefreshPreviewTransparencyChecker();
        }

        SynchronizeTilt3DVideoEditors();
        QueueStudioPreview();
        _status.Text = _state.Tilt3D.Enabled
            ? "3D tilt applies to the whole video, including the intro. Transitions stay flat 2D."
            : "3D tilt is off.";
    }

}
