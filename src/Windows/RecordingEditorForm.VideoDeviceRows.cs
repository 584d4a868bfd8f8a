/*
 * Builds the device-frame part of the recording editor's inspector. Each control is created,
 * themed, added to the card and given a row, in the order the rows should appear. Each change
 * handler returns early while _updatingStudioEditors is set. Otherwise it commits an edit-history
 * gesture and writes one field of the device settings through SetStudioDevice. The controls are
 * also gathered into _videoDeviceControls, and some into _videoBrowserControls or
 * _videoPlateControls. Grids and chip rows re-apply _tilt3DRowLayout when their size changes, and
 * the angle thumbnails and colour brushes are disposed when the form closes.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using GaldaVio;
using GaldaVio.App;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    // -- Devices -----------------------------------------------------------

    /// <summary>Adds the rows for the video's device frame: card or device, the device model, its angle and colour,
    /// the browser's rows, the backdrop, how zoom segments play, the opening rows, the size rows, and the fill and
    /// notch toggles.</summary>
    private void AddVideoDeviceRows(Panel card, InspectorRowLayout rows)
    {
        // An empty device catalog means there is no device to show, so the whole section is
        // skipped and none of its controls or handlers are created.
        if (DeviceCatalog.All.Count == 0)
        {
            return;
        }

        // Index 0 is the card and 1 is the device. The change goes straight to
        // OnVideoFrameChanged, with no guard in this handler.
        _videoFrameChips = NewVideoDeviceChips("Show the video as a card or on a device", ["Card", "Device"]);
        _videoFrameChips.SelectedIndexChanged += (_, _) => OnVideoFrameChanged();
        card.Controls.Add(_videoFrameChips);
        rows.AddRow(null, _videoFrameChips, 0, null, 0, 18, 28, -1, false);

        // The device picker appears only with two or more devices; with one there is nothing to
        // choose, and this method leaves _videoDeviceChoice unassigned.
        if (DeviceCatalog.All.Count > 1)
        {
            var deviceCaption = AddInspectorCaption(card, "Device");
            _videoDeviceChoice = NewVideoDeviceChips("Device", DeviceCatalog.All.Select(device => device.Name).ToArray());
            _videoDeviceChoice.SelectedIndexChanged += (_, _) =>
            {
                int index = _videoDeviceChoice.SelectedIndex;
                // The chips were built from DeviceCatalog.All in the same order, so a chip's index
                // is the device's catalog index. A negative index (no selection) or one past the
                // end is ignored.
                if (_updatingStudioEditors || index < 0 || index >= DeviceCatalog.All.Count)
                {
                    return;
                }

                // The settings keep the device's Id, while the chip shows its Name.
                string device = DeviceCatalog.All[index].Id;
                CommitRecordingEditHistoryGesture();
                SetStudioDevice(settings => settings with { DeviceId = device });
            };
            card.Controls.Add(_videoDeviceChoice);
            rows.AddRow(deviceCaption, _videoDeviceChoice, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);
            _videoDeviceControls.Add(_videoDeviceChoice);
        }

        var angleCaption = AddInspectorCaption(card, "Angle");
        // Angle tiles are pills with labels, 76 to 120 DIP wide at a 0.8 aspect, and
        // PaintVideoDeviceAngleTile draws them. This method does not set the grid's items.
        _videoDeviceAngles = new ModernSwatchGrid
        {
            AccessibleName = "Device angle",
            SelectionStyle = SwatchSelectionStyle.Pill,
            ShowLabels = true,
            MinimumTileDip = 76,
            MaximumTileDip = 120,
            TileAspect = 0.8f,
            Width = StudioExportCardMinWidthDip,
            TilePainter = PaintVideoDeviceAngleTile,
        };
        // The theme role is set before ApplyTheme, matching the order used for every control in
        // this file.
        RecordingThemeRoles.SetThemeRole(_videoDeviceAngles, RecordingThemeRole.Card);
        _videoDeviceAngles.ApplyTheme(_theme, _theme.Card);
        _videoDeviceAngles.SelectedIndexChanged += (_, _) =>
        {
            // A null SelectedId means nothing is selected, so no edit is made.
            if (_updatingStudioEditors || _videoDeviceAngles.SelectedId is not { } angle)
            {
                return;
            }

            CommitRecordingEditHistoryGesture();
            SetStudioDevice(settings => settings with { AngleId = angle });
        };
        // A change in this grid's size moves the rows below it, so the layout is re-applied at the
        // card's width. The ?. skips this while _tilt3DRowLayout is null.
        _videoDeviceAngles.SizeChanged += (_, _) => _tilt3DRowLayout?.Apply(card.Width);
        card.Controls.Add(_videoDeviceAngles);
        rows.AddRow(angleCaption, _videoDeviceAngles, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);
        _videoDeviceControls.Add(_videoDeviceAngles);

        var colourCaption = AddInspectorCaption(card, "Colour");
        // Unlike the other captions, this one is kept in a field.
        _videoDeviceColourCaption = colourCaption;
        _videoDeviceColours = new ModernSwatchGrid
        {
            AccessibleName = "Device colour",
            SelectionStyle = SwatchSelectionStyle.Ring,
            MinimumTileDip = 28,
            MaximumTileDip = 32,
            AlignStart = true,
            Width = StudioExportCardMinWidthDip,
            TilePainter = PaintVideoDeviceColourTile,
        };
        RecordingThemeRoles.SetThemeRole(_videoDeviceColours, RecordingThemeRole.Card);
        _videoDeviceColours.ApplyTheme(_theme, _theme.Card);
        _videoDeviceColours.SelectedIndexChanged += (_, _) =>
        {
            if (_updatingStudioEditors || _videoDeviceColours.SelectedId is not { } colour)
            {
                return;
            }

            CommitRecordingEditHistoryGesture();
            SetStudioDevice(settings => settings with { ColourId = colour });
        };
        _videoDeviceColours.SizeChanged += (_, _) => _tilt3DRowLayout?.Apply(card.Width);
        card.Controls.Add(_videoDeviceColours);
        rows.AddRow(colourCaption, _videoDeviceColours, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);
        _videoDeviceControls.Add(_videoDeviceColours);

        // The browser rows sit between the colour and the backdrop rows because rows appear in the
        // order these calls add them.
        AddVideoBrowserRows(card, rows);

        AddVideoDeviceBackdropRow(card, rows);

        var zoomCaption = AddInspectorCaption(card, "Zoom segments");
        _videoDeviceZooms = NewVideoDeviceChips(
            "How zoom segments play on the device: the camera flies into its screen, or the video zooms on the screen",
            ["Fly in", "On the screen"]);
        _videoDeviceZooms.SelectedIndexChanged += (_, _) =>
        {
            if (_updatingStudioEditors || _videoDeviceZooms.SelectedIndex < 0)
            {
                return;
            }

            // Chip 0 maps to FlyTo and any other index maps to ZoomInPanel.
            var style = _videoDeviceZooms.SelectedIndex == 0
                ? DeviceZoomStyle.FlyTo
                : DeviceZoomStyle.ZoomInPanel;
            // Clicking the chip that already matches the settings makes no history entry.
            if (style == _state.Device.Zooms)
            {
                return;
            }

            CommitRecordingEditHistoryGesture();
            SetStudioDevice(settings => settings with { Zooms = style });
            // _state is read again after the change, so the status line is updated only when the
            // new style actually took effect.
            if (_state.Device.Zooms == style)
            {
                _status.Text = style == DeviceZoomStyle.FlyTo
                    ? "Zoom segments now fly the camera into the device's screen."
                    : "Zoom segments now zoom the video on the device's screen.";
            }
        };
        _videoDeviceZooms.SizeChanged += (_, _) => _tilt3DRowLayout?.Apply(card.Width);
        card.Controls.Add(_videoDeviceZooms);
        rows.AddRow(zoomCaption, _videoDeviceZooms, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);
        _videoDeviceControls.Add(_videoDeviceZooms);

        AddVideoDeviceOpeningRows(card, rows);
        AddVideoDeviceSizeRows(card, rows);

        // The fill toggle is listed with the plate controls as well as the device controls.
        _videoDeviceFill = NewTilt3DToggle("Fill the screen", "Fill the device's screen, cropping the video's edges");
        _videoDeviceFill.CheckedChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }

            // The checked state is read into a local before the lambda, so the settings change
            // uses the value at the moment of the event.
            bool fill = _videoDeviceFill.Checked;
            CommitRecordingEditHistoryGesture();
            SetStudioDevice(settings => settings with { FillScreen = fill });
        };
        card.Controls.Add(_videoDeviceFill);
        rows.AddRow(null, _videoDeviceFill, 0, null, 12, 18, 28, -1, false);
        _videoDeviceControls.Add(_videoDeviceFill);
        _videoPlateControls.Add(_videoDeviceFill);

        _videoDeviceNotch = NewTilt3DToggle("Camera notch", "Cut the device's camera into the video, like the real device");
        _videoDeviceNotch.CheckedChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }

            bool notch = _videoDeviceNotch.Checked;
            CommitRecordingEditHistoryGesture();
            SetStudioDevice(settings => settings with { Notch = notch });
        };
        card.Controls.Add(_videoDeviceNotch);
        rows.AddRow(null, _videoDeviceNotch, 0, null, 2, 18, 28, -1, false);
        _videoDeviceControls.Add(_videoDeviceNotch);

        // Thumbnail entries may be null and are skipped by ?.; brushes are disposed without that
        // check.
        FormClosed += (_, _) =>
        {
            foreach (var thumbnail in _videoDeviceAngleThumbnails)
            {
                thumbnail?.Dispose();
            }

            foreach (var brush in _videoDeviceColourBrushes)
            {
                brush.Dispose();
            }
        };
    }

    /// <summary>The backdrop's swatch row. Clicking the custom swatch while it is selected opens the colour
    /// picker.</summary>
    private void AddVideoDeviceBackdropRow(Panel card, InspectorRowLayout rows)
    {
        var caption = AddInspectorCaption(card, "Backdrop");
        var backdrops = new ModernSwatchGrid
        {
            AccessibleName = "Backdrop around the device",
            SelectionStyle = SwatchSelectionStyle.Ring,
            MinimumTileDip = 28,
            MaximumTileDip = 32,
            AlignStart = true,
            Width = StudioExportCardMinWidthDip,
            TilePainter = PaintVideoDeviceBackdropTile,
        };
        RecordingThemeRoles.SetThemeRole(backdrops, RecordingThemeRole.Card);
        backdrops.ApplyTheme(_theme, _theme.Card);
        // Background and Transparent backdrops get a sentence explaining them, and every other
        // kind uses its own Name.
        backdrops.SetItems(VideoDeviceBackdrops.Select(item => new SwatchItem(item.Id, item.Kind switch
        {
            DeviceBackdropKind.Background => "Same as the video's background",
            DeviceBackdropKind.Transparent => "Transparent: nothing behind the device, for a video to lay over other things",
            _ => item.Name,
        })));
        backdrops.SelectedIndexChanged += (_, _) =>
        {
            // Re-selecting the current backdrop makes no history entry.
            if (_updatingStudioEditors || backdrops.SelectedId is not { } backdrop || backdrop == _state.Device.Backdrop)
            {
                return;
            }

            CommitRecordingEditHistoryGesture();
            SetStudioDevice(settings => settings with { Backdrop = backdrop });
        };
        // The check reads the grid's selection at click time, not which tile was clicked, so any
        // click on the grid while "custom" is selected opens the picker.
        backdrops.MouseClick += (_, _) =>
        {
            if (!_updatingStudioEditors && backdrops.SelectedId == "custom")
            {
                ChooseVideoDeviceBackdropColour();
            }
        };
        backdrops.SizeChanged += (_, _) => _tilt3DRowLayout?.Apply(card.Width);
        card.Controls.Add(backdrops);
        rows.AddRow(caption, backdrops, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);
        _videoDeviceControls.Add(backdrops);
        // The field is set only after the row is built; ChooseVideoDeviceBackdropColour reaches it
        // through ?.
        _videoDeviceBackdrops = backdrops;
    }

    /// <summary>Ask the picker for the backdrop colour, keep the pick, and choose the custom backdrop.</summary>
    private void ChooseVideoDeviceBackdropColour()
    {
        // With editing turned off, the picker is never shown.
        if (!_recordingEditingEnabled)
        {
            return;
        }

        // OR-ing with 0xFF000000 sets the top (alpha) byte of the stored BGRA value, so the picker
        // opens on an opaque colour. For example, 0x00336699 opens as 0xFF336699.
        using var dialog = new EditorColorPickerDialog(DrawingColorFromBgra(_state.Device.BackdropBgra | 0xFF000000), _theme, "Choose the backdrop colour");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Opaque: a frame around the device has no use for a see-through colour.
        uint colour = BgraFromDrawingColor(dialog.SelectedColor, 255);
        // A single settings change both selects the custom backdrop and stores its colour.
        CommitRecordingEditHistoryGesture();
        SetStudioDevice(settings => settings with { Backdrop = "custom", BackdropBgra = colour });

        // The custom tile is painted from _state.Device.BackdropBgra, so the grid is invalidated
        // to show the new colour.
        _videoDeviceBackdrops?.Invalidate();
    }

    /// <summary>Paints one backdrop tile over the canvas background colour, or over nothing when the background is
    /// transparent.</summary>
    private void PaintVideoDeviceBackdropTile(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        // Out-of-range indexes paint nothing.
        if (index < 0 || index >= VideoDeviceBackdrops.Length)
        {
            return;
        }

        // For a transparent canvas, null is passed so the tile is drawn over nothing. Otherwise
        // the tile is drawn over the resolved canvas colour.
        Color? under = _state.Background.Kind == RecordingBackgroundKind.Transparent
            ? null
            : ResolveStudioCanvasBackgroundColor(_state);
        DeviceBackdropTile.Paint(graphics, art, VideoDeviceBackdrops[index], under, _state.Device.BackdropBgra);
    }

    /// <summary>The device size rows. The rows that apply only to free framing come after the framing chips.</summary>
    private void AddVideoDeviceSizeRows(Panel card, InspectorRowLayout rows)
    {
        // Each row shows a fraction as a percent and writes the slider value divided by 100. For
        // example, Margin 15 stores 0.15, and OffsetX -100 stores -1. Zoom is written through
        // DeviceSceneRenderer.ZoomFramingAbout about the point (0.5, 0.5) rather than by setting
        // Zoom alone. Glare is marked PlateOnly, and zoom and both offsets are marked FreeOnly.
        _videoDeviceRows =
        [
            new VideoDeviceRow("Glare %", 0, 100, device => device.Glare * 100, (device, value) => device with { Glare = value / 100 })
            {
                PlateOnly = true,
            },
            new VideoDeviceRow("Margin %", 0, 30, device => device.Margin * 100, (device, value) => device with { Margin = value / 100 }),
            new VideoDeviceRow("Zoom %", 30, 300, device => device.Zoom * 100, (device, value) => DeviceSceneRenderer.ZoomFramingAbout(device, value / 100, 0.5, 0.5))
            {
                FreeOnly = true,
            },
            new VideoDeviceRow("Left–right %", -100, 100, device => device.OffsetX * 100, (device, value) => device with { OffsetX = value / 100 })
            {
                FreeOnly = true,
            },
            new VideoDeviceRow("Up–down %", -100, 100, device => device.OffsetY * 100, (device, value) => device with { OffsetY = value / 100 })
            {
                FreeOnly = true,
            },
        ];

        // Rows that are not free-only go first, then the framing chips, then the free-only rows,
        // so zoom and offsets sit under the Fit/Free choice.
        foreach (var row in _videoDeviceRows.Where(row => !row.FreeOnly))
        {
            AddVideoDeviceRow(card, rows, row);
        }
        AddVideoDeviceFramingChips(card, rows);
        foreach (var row in _videoDeviceRows.Where(row => row.FreeOnly))
        {
            AddVideoDeviceRow(card, rows, row);
        }
    }

    /// <summary>Fit centres the device and sizes it to fit; Free keeps its zoom and place.</summary>
    private void AddVideoDeviceFramingChips(Panel card, InspectorRowLayout rows)
    {
        var caption = AddInspectorCaption(card, "Framing");
        _videoDeviceFraming = NewVideoDeviceChips(
            "Framing: Fit centres the device, Free sets its zoom and place in the frame",
            ["Fit", "Free"]);
        _videoDeviceFraming.SelectedIndexChanged += (_, _) =>
        {
            if (_updatingStudioEditors || _videoDeviceFraming.SelectedIndex < 0)
            {
                return;
            }

            // Chip 1 is Free and chip 0 is Fit; choosing the mode already in use makes no history
            // entry.
            bool free = _videoDeviceFraming.SelectedIndex == 1;
            if (free == _state.Device.FreeFraming)
            {
                return;
            }

            // Switching to Free keeps the current zoom and offsets, which after a Fit are 1, 0 and
            // 0.
            CommitRecordingEditHistoryGesture();
            // Fit resets the zoom and the offsets.
            SetStudioDevice(settings => free
                ? settings with { FreeFraming = true }
                : settings with { FreeFraming = false, Zoom = 1, OffsetX = 0, OffsetY = 0 });
        };
        _videoDeviceFraming.SizeChanged += (_, _) => _tilt3DRowLayout?.Apply(card.Width);
        card.Controls.Add(_videoDeviceFraming);
        rows.AddRow(caption, _videoDeviceFraming, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);
        _videoDeviceControls.Add(_videoDeviceFraming);
    }

    /// <summary>The device's playing style: pull back at the start, fly into the screen at the end.</summary>
    private void AddVideoDeviceOpeningRows(Panel card, InspectorRowLayout rows)
    {
        // The start and end toggles write StartOnScreen and EndOnScreen, each in its own history
        // gesture.
        _videoDeviceStart = NewTilt3DToggle(
            "Pull back at the start",
            "The video starts filling the frame, then the camera pulls back to show the device");
        _videoDeviceStart.CheckedChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }

            // The checked state is read before the settings lambda, as in the other toggle
            // handlers.
            bool on = _videoDeviceStart.Checked;
            CommitRecordingEditHistoryGesture();
            SetStudioDevice(settings => settings with { StartOnScreen = on });
        };
        card.Controls.Add(_videoDeviceStart);
        rows.AddRow(null, _videoDeviceStart, 0, null, 12, 18, 28, -1, false);
        _videoDeviceControls.Add(_videoDeviceStart);

        _videoDeviceEnd = NewTilt3DToggle(
            "Fly in at the end",
            "The camera flies into the device's screen at the end, so the video finishes filling the frame");
        _videoDeviceEnd.CheckedChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }

            bool on = _videoDeviceEnd.Checked;
            CommitRecordingEditHistoryGesture();
            SetStudioDevice(settings => settings with { EndOnScreen = on });
        };
        card.Controls.Add(_videoDeviceEnd);
        // The end toggle's row uses 2 where the start toggle's row uses 12 in the same argument
        // position.
        rows.AddRow(null, _videoDeviceEnd, 0, null, 2, 18, 28, -1, false);
        _videoDeviceControls.Add(_videoDeviceEnd);
    }

    private void AddVideoBrowserRows(Panel card, InspectorRowLayout rows)
    {
        // The address is capped at 300 characters and the tab title at 120. Each field writes its
        // text into one settings property through the lambda given here.
        _videoDeviceAddress = AddVideoDeviceTextField(card, rows, "Address", "Browser address", "example.com/pricing",
            300, (device, text) => device with { Address = text });
        _videoDeviceTab = AddVideoDeviceTextField(card, rows, "Tab title", "Browser tab title", "Your product",
            120, (device, text) => device with { TabTitle = text });

        var buttonsCaption = AddInspectorCaption(card, "Window buttons");
        var buttonsChips = NewVideoDeviceChips("Window buttons", ["Left", "Right", "None"]);
        buttonsChips.SelectedIndexChanged += (_, _) =>
        {
            if (_updatingStudioEditors || buttonsChips.SelectedIndex < 0)
            {
                return;
            }

            // The cast ties the chip order Left, Right, None to the enum's values 0, 1 and 2.
            var buttons = (DeviceWindowButtons)buttonsChips.SelectedIndex;
            if (buttons == _state.Device.Buttons)
            {
                return;
            }

            CommitRecordingEditHistoryGesture();
            SetStudioDevice(settings => settings with { Buttons = buttons });
        };
        card.Controls.Add(buttonsChips);
        rows.AddRow(buttonsCaption, buttonsChips, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);
        _videoDeviceControls.Add(buttonsChips);
        _videoBrowserControls.Add(buttonsChips);
        _videoDeviceButtons = buttonsChips;
    }

    /// <summary>
    /// Creates a captioned text field and its row, and returns the field so the caller can keep it.
    /// </summary>
    private ModernTextField AddVideoDeviceTextField(Panel card, InspectorRowLayout rows,
        string label, string accessibleName, string placeholder, int maxLength, Func<DeviceFrameSettings, string, DeviceFrameSettings> write)
    {
        var caption = AddInspectorCaption(card, label);
        var field = CreateStudioTextField(0, 0, StudioExportCardMinWidthDip, accessibleName, placeholder);
        field.MaxLength = maxLength;
        // Unlike the chip and toggle rows, a text change calls SetStudioDevice without committing.
        // The gesture is begun on Enter and committed on Leave, so all the changes typed in one
        // visit fall between one begin and one commit.
        field.Enter += (_, _) => BeginRecordingEditHistoryGesture();
        field.Leave += (_, _) => CommitRecordingEditHistoryGesture();
        field.TextChanged += (_, _) =>
        {
            if (_updatingStudioEditors)
            {
                return;
            }

            // The text is copied before the lambda, so the write uses the text as it was when this
            // change fired.
            string text = field.Text;
            SetStudioDevice(settings => write(settings, text));
        };
        card.Controls.Add(field);
        rows.AddRow(caption, field, 0, null, 12, FilterCaptionHeightDip, 28, -1, false);
        _videoDeviceControls.Add(field);
        _videoBrowserControls.Add(field);
        return field;
    }

    /// <summary>
    /// Builds a themed chip row at the inspector's minimum card width. The caller adds it to the
    /// card and lays out its row.
    /// </summary>
    private ModernChipRow NewVideoDeviceChips(string accessibleName, string[] items)
    {
        var chips = new ModernChipRow
        {
            Width = StudioExportCardMinWidthDip,
            AccessibleName = accessibleName,
        };
        // The theme role and items are set before ApplyTheme, so the theme is applied to chips
        // that already have their items.
        RecordingThemeRoles.SetThemeRole(chips, RecordingThemeRole.Card);
        chips.SetItems(items);
        chips.ApplyTheme(_theme, _theme.Card);
        return chips;
    }
}
