/*
 * Builds the editor's "Look" toolbar: a row of chips that summarize the current edit state
 * (background, frame, light, 3D, cursor, filters, shape) and a beautify button. Clicking a chip
 * opens the matching inspector card as a popover below it. RefreshStudioLookChips turns _state
 * into short chip labels and relays the bar out only when a label changed, since chip widths
 * depend on their text. ArrangeStudioLookBar places the chips, drawing a divider before Shape and
 * trying denser chip styles until the row fits. The same partial class builds the motion-blur and
 * output inspector cards, seeds their choice editors from _state, and writes user selections back
 * into _state.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using GaldaVio.Core;
using GaldaVio.Windows;
using SkiaSharp;
using GIFEncoding = GaldaVio.Windows.WicAnimatedGifWriter;
using WindowsFormsApplication = System.Windows.Forms.Application;
using WindowsFont = System.Drawing.Font;
using WindowsPen = System.Drawing.Pen;
using WindowsPoint = System.Drawing.Point;
using WindowsSize = System.Drawing.Size;
using WindowsRectangle = System.Drawing.Rectangle;
using WindowsColor = System.Drawing.Color;
namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Creates the bar, its chips and the beautify host, then hooks painting and resizing.
    /// _studioLookBar is assigned before any chip is added, because ArrangeStudioLookBar returns
    /// early while that field is null.
    /// </summary>
    private Panel BuildStudioLookBar()
    {
        Panel bar = new()
        {
            Dock = DockStyle.Fill,
            BackColor = _theme.ShellBottom,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AccessibleName = "Look",
            AccessibleRole = AccessibleRole.ToolBar
        };
        RecordingThemeRoles.SetThemeRole(bar, RecordingThemeRole.ShellBottom);
        _studioLookBar = bar;
        AddChip(StudioLookChipKind.Background, "Background", null);
        AddChip(StudioLookChipKind.Frame, "Frame", GaldaVioIcon.Frame);
        AddChip(StudioLookChipKind.Light, "Light", GaldaVioIcon.Light);
        AddChip(StudioLookChipKind.Tilt3D, "3D", GaldaVioIcon.Tilt3D);
        AddChip(StudioLookChipKind.Cursor, "Cursor", GaldaVioIcon.Cursor);
        AddChip(StudioLookChipKind.Filters, "Filters", GaldaVioIcon.Filters);
        AddChip(StudioLookChipKind.Shape, "Shape", GaldaVioIcon.Aspect);
        Panel beautifyHost = BuildStudioBeautifyButton();
        _studioLookBeautifyHost = beautifyHost;
        bar.Controls.Add(beautifyHost);
        // The divider is painted on the bar rather than being a child control, so it follows the
        // Shape chip's position after each arrange.
        PaintStudioPanel(bar, PaintStudioLookBarDivider);
        bar.Resize += (_, _) => ArrangeStudioLookBar();
        StudioMetrics(ArrangeStudioLookBar);
        // Fills the chip labels from the current state. A changed label triggers a full arrange,
        // so the bar is laid out once here with real text.
        RefreshStudioLookChips();
        return bar;
    }
    /// <summary>
    /// Draws a 1-pixel-wide vertical rule centred in the extra space that ArrangeStudioLookBar
    /// leaves before the Shape chip.
    /// </summary>
    private void PaintStudioLookBarDivider(Graphics graphics)
    {
        // With no Shape chip, or a hidden one, there is nothing to separate, so no divider is
        // drawn.
        if (!_studioLookChips.TryGetValue(StudioLookChipKind.Shape, out StudioLookChip? shape) || !shape.Visible)
        {
            return;
        }
        // At 100% scale, gap = 6 and the line width is 1, so the rule sits 6 px left of the chip's
        // edge. Subtracting half the line width centres thicker lines at higher scales, for
        // example 1 px extra at 200%.
        int separatorX = shape.Left - StudioPx(6) - StudioPx(1) / 2;
        int height = StudioPx(20);
        // Centres the 20 px rule vertically on the chip.
        int y = shape.Top + (shape.Height - height) / 2;
        using Pen pen = new(
            SystemInformation.HighContrast ? SystemColors.WindowText : StudioPopoverBeak.LineColor(_theme),
            Math.Max(1, StudioPx(1)));
        graphics.DrawLine(pen, separatorX, y, separatorX, y + height);
    }
    /// <summary>
    /// Lays the chips out left to right in one row, with the beautify host after them. Chips are
    /// measured at density 0, then 1, then 2, and the first density whose total width fits the bar
    /// is used.
    /// </summary>
    private void ArrangeStudioLookBar()
    {
        if (_studioLookBar is null || _studioLookChips.Count == 0)
        {
            return;
        }
        int gap = StudioPx(6);
        int separatorWidth = gap * 2 + StudioPx(1);
        // Leaves 8 px of margin on each side. The floor of 1 keeps the fit test meaningful on a
        // collapsed bar.
        int bodyWidth = Math.Max(1, _studioLookBar.ClientSize.Width - StudioPx(16));
        int beautifyWidth = _studioLookBeautifyHost?.Width ?? 0;
        int density = 0;
        int[] widths = Array.Empty<int>();
        // Example: chip widths summing to 500, with 7 chips (6 gaps = 36), separator 13, beautify
        // 100 and a trailing gap of 6, give 655. A 700 px bar has a body width of 684, so density
        // 0 is kept. If nothing fits, the loop ends with density 3 and keeps the density-2 widths.
        while (density <= 2)
        {
            widths = _studioLookChips.Values.Select(chip => chip.MeasureWidth(density)).ToArray();
            if (widths.Sum() + (gap * (widths.Length - 1)) + separatorWidth + beautifyWidth + gap <= bodyWidth)
            {
                break;
            }
            density++;
        }
        // Pulls the overshoot value back to the densest style that was actually measured.
        density = Math.Min(density, 2);
        int totalWidth = widths.Sum() + (gap * (widths.Length - 1)) + separatorWidth + beautifyWidth + gap;
        // Centres the row, but never closer than 8 px to the left edge. A row that does not fit
        // therefore overflows to the right.
        int x = Math.Max(StudioPx(8), (_studioLookBar.ClientSize.Width - totalWidth) / 2);
        int chipHeight = StudioPx(32);
        int y = Math.Max(0, (_studioLookBar.ClientSize.Height - chipHeight) / 2);
        int index = 0;
        // Layout is suspended while every child's bounds are set. ResumeLayout(false) skips an
        // immediate layout pass because the positions are already explicit.
        _studioLookBar.SuspendLayout();
        try
        {
            foreach (StudioLookChip chip in _studioLookChips.Values)
            {
                if (chip.Kind == StudioLookChipKind.Shape)
                {
                    // Before Shape, the normal gap grows to the full separator width, which leaves
                    // room for the divider painted by PaintStudioLookBarDivider.
                    x += separatorWidth - gap;
                }
                // The chip is given the density its width was measured at, so it draws the same
                // layout it was sized for.
                chip.Density = density;
                chip.SetBounds(x, y, widths[index], chipHeight);
                x += widths[index] + gap;
                index++;
            }
            if (_studioLookBeautifyHost is not null)
            {
                _studioLookBeautifyHost.SetBounds(
                    x,
                    Math.Max(0, (_studioLookBar.ClientSize.Height - _studioLookBeautifyHost.Height) / 2),
                    _studioLookBeautifyHost.Width,
                    _studioLookBeautifyHost.Height);
            }
        }
        finally
        {
            _studioLookBar.ResumeLayout(false);
        }
        // Forces a repaint so the divider moves with the Shape chip.
        _studioLookBar.Invalidate();
    }
    /// <summary>
    /// Coalesces refresh requests: the flag lets at most one posted refresh wait at a time. Without
    /// a window handle BeginInvoke cannot post, so the request is dropped.
    /// </summary>
    private void QueueStudioLookChipsRefresh()
    {
        if (_studioLookRefreshQueued || !IsHandleCreated || _studioLookChips.Count == 0)
        {
            return;
        }
        _studioLookRefreshQueued = true;
        BeginInvoke(() =>
        {
            // The flag is cleared before refreshing, so a state change made during the refresh can
            // queue another pass.
            _studioLookRefreshQueued = false;
            // The form may have been disposed between posting and running.
            if (!IsDisposed)
            {
                RefreshStudioLookChips();
            }
        });
    }
    /// <summary>
    /// Snapshots the chip labels, rewrites each one from _state, and then arranges only if any
    /// label text changed. This keeps repeated refreshes cheap.
    /// </summary>
    private void RefreshStudioLookChips()
    {
        if (_studioLookChips.Count == 0)
        {
            return;
        }
        string[] before = _studioLookChips.Values.Select(chip => chip.Value).ToArray();
        SetValue(StudioLookChipKind.Background, DescribeStudioBackground(_state.Background));
        SetValue(StudioLookChipKind.Frame, $"{_state.Canvas.PaddingPixels} px");
        SetValue(StudioLookChipKind.Light, DescribeStudioLight(_state.Lighting));
        // When the device frame is enabled, its description takes the 3D chip's place and the tilt
        // setting is not shown.
        SetValue(StudioLookChipKind.Tilt3D, _state.Device.Enabled ? DescribeStudioDevice(_state.Device) : DescribeStudioTilt3D(_state.Tilt3D));
        SetValue(StudioLookChipKind.Cursor, DescribeStudioCursor(_state.Cursor));
        SetValue(StudioLookChipKind.Filters, DescribeStudioFilters(_state.PostProcessing));
        SetValue(StudioLookChipKind.Shape, DescribeStudioShape(_state.OutputAspect));
        // The background swatch is refreshed every time, whether or not any label changed.
        RefreshStudioLookSwatch();
        if (!before.SequenceEqual(_studioLookChips.Values.Select(chip => chip.Value)))
        {
            ArrangeStudioLookBar();
        }

        // Kinds without a chip are skipped silently.
        void SetValue(StudioLookChipKind kind, string value)
        {
            if (_studioLookChips.TryGetValue(kind, out StudioLookChip? chip))
            {
                chip.Value = value;
            }
        }
    }
    /// <summary>
    /// Marks each chip as open only while the current popover belongs to its kind, so only that
    /// chip shows the open state.
    /// </summary>
    private void RefreshStudioLookChipStates()
    {
        foreach (StudioLookChip chip in _studioLookChips.Values)
        {
            chip.Open = StudioPopoverOwnedBy(chip.Kind);
        }
    }

    private static WindowsColor DescribeStudioLegacyBackgroundColor(RecordingCanvasBackgroundPreset preset) => preset switch
    {
        RecordingCanvasBackgroundPreset.Graphite => WindowsColor.FromArgb(27, 29, 36),
        RecordingCanvasBackgroundPreset.WarmLight => WindowsColor.FromArgb(244, 240, 232),
        RecordingCanvasBackgroundPreset.Indigo => WindowsColor.FromArgb(59, 55, 112),
        _ => WindowsColor.Black
    };
    /// <summary>
    /// Any background kind not listed reads "Color", the same as Solid.
    /// </summary>
    private static string DescribeStudioBackground(RecordingBackground background) => background.Kind switch
    {
        RecordingBackgroundKind.Transparent => "None",
        RecordingBackgroundKind.Solid => "Color",
        RecordingBackgroundKind.Gradient => "Gradient",
        RecordingBackgroundKind.Image => "Image",
        _ => "Color"
    };
    /// <summary>
    /// Every preset not named here, including user-adjusted ones, is labelled "Custom".
    /// </summary>
    private static string DescribeStudioLight(SceneLighting lighting) => lighting.Preset switch
    {
        SceneLightPreset.Off => "Off",
        SceneLightPreset.DeskLamp => "Desk lamp",
        SceneLightPreset.WindowLight => "Window",
        SceneLightPreset.Overhead => "Overhead",
        SceneLightPreset.Spotlight => "Spotlight",
        _ => "Custom"
    };
    /// <summary>
    /// A disabled tilt reads "Off" regardless of its preset. Mirrored left and right presets share
    /// one label.
    /// </summary>
    private static string DescribeStudioTilt3D(Tilt3DVideoSettings tilt) => !tilt.Enabled ? "Off"
        : tilt.Base.Preset switch
        {
            Tilt3DPresetId.Subtle => "Subtle",
            Tilt3DPresetId.Hero => "Hero",
            Tilt3DPresetId.IsometricLeft or Tilt3DPresetId.IsometricRight => "Isometric",
            Tilt3DPresetId.TiltUp => "Tilt up",
            Tilt3DPresetId.SideLeft or Tilt3DPresetId.SideRight => "Side",
            Tilt3DPresetId.LowAngle => "Low angle",
            Tilt3DPresetId.Dramatic => "Dramatic",
            Tilt3DPresetId.Floating => "Float",
            _ => "Custom"
        };
    /// <summary>
    /// Unlisted cursor styles fall back to the generic "On".
    /// </summary>
    private static string DescribeStudioCursor(RecordingCursorEditSettings cursor) => cursor.Style switch
    {
        RecordingCursorStyle.Hidden => "Hidden",
        RecordingCursorStyle.MacOS => "Outline",
        RecordingCursorStyle.StandardPointer => "Standard",
        RecordingCursorStyle.GlassTouch => "Glass touch",
        RecordingCursorStyle.Glenbrook => "Glenbrook",
        _ => "On"
    };
    /// <summary>
    /// Identity settings read "Off" even when a LUT name is stored. Otherwise the LUT name is
    /// shown, or "On" when the name is blank.
    /// </summary>
    private static string DescribeStudioFilters(RecordingPostProcessingSettings filters) =>
        filters.IsIdentity ? "Off" : string.IsNullOrWhiteSpace(filters.LutName) ? "On" : filters.LutName!;
    /// <summary>
    /// Any aspect without an explicit ratio label reads "Original".
    /// </summary>
    private static string DescribeStudioShape(RecordingOutputAspect aspect) => aspect switch
    {
        RecordingOutputAspect.Wide16x9 => "16:9",
        RecordingOutputAspect.Square1x1 => "1:1",
        RecordingOutputAspect.Portrait4x5 => "4:5",
        RecordingOutputAspect.Vertical9x16 => "9:16",
        _ => "Original"
    };

    /// <summary>
    /// Opens the inspector for a chip as a popover anchored below it. If ToggleStudioPopoverOwnedBy
    /// returns true for this kind, nothing further is opened. Background, Frame, Light and Shape
    /// all share the canvas card and only switch its visible section first. Tilt3D and Cursor have
    /// their own cards, and every other kind, including Filters, gets the filter card.
    /// </summary>
    private void OpenStudioLookChip(StudioLookChipKind kind)
    {
        if (!_studioLookChips.TryGetValue(kind, out StudioLookChip? chip)) return;
        if (ToggleStudioPopoverOwnedBy(kind)) return;
        Panel? card;
        switch (kind)
        {
            case StudioLookChipKind.Background:
                ShowStudioCanvasSection(StudioCanvasSectionBackground);
                card = _canvasInspectorCard;
                break;
            case StudioLookChipKind.Frame:
                ShowStudioCanvasSection(StudioCanvasSectionFrame);
                card = _canvasInspectorCard;
                break;
            case StudioLookChipKind.Light:
                ShowStudioCanvasSection(StudioCanvasSectionLight);
                card = _canvasInspectorCard;
                break;
            case StudioLookChipKind.Shape:
                ShowStudioCanvasSection(StudioCanvasSectionShape);
                card = _canvasInspectorCard;
                break;
            case StudioLookChipKind.Tilt3D:
                card = _tilt3DInspectorCard;
                break;
            case StudioLookChipKind.Cursor:
                card = _cursorInspectorCard;
                break;
            default:
                card = _filterInspectorCard;
                break;
        }
        OpenStudioPopover(
            [card!],
            StudioControlAnchor(chip),
            StudioPopoverPlacement.Below,
            kind,
            chip);
        // Updated after opening, so the chip whose popover is now shown is the one marked open.
        RefreshStudioLookChipStates();
    }
    /// <summary>
    /// Narrows the shared canvas card to one section and retitles it. The method does nothing
    /// without the card or its row layout, or when that section is already showing, which avoids a
    /// needless relayout.
    /// </summary>
    private void ShowStudioCanvasSection(string section)
    {
        if (_canvasInspectorCard is not { } card || _canvasRowLayout is null) return;
        if (_studioCanvasSection == section) return;
        _studioCanvasSection = section;
        _canvasRowLayout.ShowOnlySection(section);
        // The first text label among the card's controls is treated as its heading.
        if (card.Controls.OfType<ModernTextLabel>().FirstOrDefault() is { } heading)
        {
            heading.Text = section switch
            {
                StudioCanvasSectionBrand => "Brand kit",
                StudioCanvasSectionShape => "Shape",
                StudioCanvasSectionFrame => "Frame",
                StudioCanvasSectionBackground => "Background",
                StudioCanvasSectionLight => "Light",
                _ => "Canvas"
            };
        }
        // Reflows the card after the set of visible rows changes.
        ApplyStudioCardLayout(card);
    }
    /// <summary>
    /// Fits a card's rows to the inspector body's inner width, less 2 px, with a floor of
    /// StudioPx(180). Example: a body 320 px wide with 24 px of horizontal padding gives 294. Cards
    /// without a row layout are left alone.
    /// </summary>
    private void ApplyStudioCardLayout(Panel? card)
    {
        if (_studioInspectorBody is not { } body) return;
        int width = Math.Max(StudioPx(180), body.ClientSize.Width - body.Padding.Horizontal - 2);
        GetStudioInspectorRowLayout(card)?.Apply(width);
    }

    /// <summary>
    /// Builds the motion-blur card with a Quality row and a Shutter row. Its row layout is kept in
    /// _motionRowLayout for later reflows.
    /// </summary>
    private Panel BuildMotionInspectorCard()
    {
        Panel card = CreateInspectorCard("Motion blur", 144);
        const int captionHeight = 28;
        InspectorRowLayout rows = new(card, 42, 14, 16, 14);
        _motionRowLayout = rows;
        ModernTextLabel qualityLabel = AddInspectorCaption(card, "Quality");
        ConfigureInspectorChoice(_motionBlurQuality, 0, 0, StudioExportCardMinWidthDip);
        card.Controls.Add(_motionBlurQuality);
        ModernTextLabel shutterLabel = AddInspectorCaption(card, "Shutter");
        ConfigureInspectorChoice(_motionBlurShutter, 0, 0, StudioExportCardMinWidthDip);
        card.Controls.Add(_motionBlurShutter);
        rows.AddRow(qualityLabel, _motionBlurQuality, 0, null, -1, 20, captionHeight, -1, false);
        rows.AddRow(shutterLabel, _motionBlurShutter, 0, null, 8, 16, captionHeight, -1, false);
        rows.Apply(card.Width);
        return card;
    }
    /// <summary>
    /// Creates the two motion-blur choices preselected from _state. The item order here is the
    /// index order that UpdateMotionBlurFromEditors, MotionBlurQualityIndex and ShutterIndex rely
    /// on.
    /// </summary>
    private (ModernChoice Quality, ModernChoice Shutter) CreateMotionInspectorEditors(EditorThemePalette theme)
    {
        ModernChoice quality = CreateChoice(
            theme,
            446,
            598,
            196,
            "Temporal supersampling motion blur quality");
        quality.Name = "RecordingMotionBlurQuality";
        quality.Items.AddRange(["Off", "High", "Ultra", "Cinematic", "Film"]);
        quality.SelectedIndex = MotionBlurQualityIndex(_state.MotionBlur);

        ModernChoice shutter = CreateChoice(
            theme,
            654,
            598,
            132,
            "Temporal supersampling shutter angle");
        shutter.Name = "RecordingMotionBlurShutter";
        shutter.Items.AddRange(["90° shutter", "180° shutter", "270° shutter", "360° shutter"]);
        shutter.SelectedIndex = ShutterIndex(_state.MotionBlur.ShutterAngleDegrees);
        return (quality, shutter);
    }
    private void WireMotionInspectorEditors()
    {
        _motionBlurQuality.SelectedIndexChanged += (_, _) => UpdateMotionBlurFromEditors();
        _motionBlurShutter.SelectedIndexChanged += (_, _) => UpdateMotionBlurFromEditors();
    }
    /// <summary>
    /// Rebuilds the motion-blur settings from the two choices. Changes made while editors are being
    /// synchronized, or while history is being restored, are ignored so they do not record a new
    /// edit.
    /// </summary>
    private void UpdateMotionBlurFromEditors()
    {
        if (_updatingStudioEditors || _restoringRecordingHistory)
        {
            return;
        }
        // Index 0, and -1 when nothing is selected, both map to Off.
        GaldaVio.Core.RecordingTemporalMotionBlurSettings settings =
            _motionBlurQuality.SelectedIndex switch
            {
                1 => GaldaVio.Core.RecordingTemporalMotionBlurSettings.High48,
                2 => GaldaVio.Core.RecordingTemporalMotionBlurSettings.Ultra64,
                3 => GaldaVio.Core.RecordingTemporalMotionBlurSettings.Cinematic256,
                4 => GaldaVio.Core.RecordingTemporalMotionBlurSettings.Film256,
                _ => GaldaVio.Core.RecordingTemporalMotionBlurSettings.Off
            };
        // Index 1 and any unexpected index give the 180° default.
        int shutterAngle = _motionBlurShutter.SelectedIndex switch
        {
            0 => 90,
            2 => 270,
            3 => 360,
            _ => 180
        };
        // Called before _state is replaced, so it runs against the pre-edit state.
        RecordRecordingEditMutation();
        _state = _state.WithMotionBlur(settings.WithShutterAngle(shutterAngle));
        QueueStudioPreview();
        // Film exposure is angle/360 of a 1/24 s frame, which is 1/(8640/angle) s. For example,
        // 180° gives 1/48 s and 90° gives 1/96 s.
        _status.Text = _state.MotionBlur.Film
            ? $"Film motion blur: a movie camera's {_state.MotionBlur.ShutterAngleDegrees}° shutter at 24 fps (1/{Math.Round(8640.0 / _state.MotionBlur.ShutterAngleDegrees):0} s) whatever the frame rate, with soft streak ends."
            : _state.MotionBlur.Enabled
                ? $"Rendered motion blur: {GetMotionBlurQualityName(_state.MotionBlur)} quality • {_state.MotionBlur.ShutterAngleDegrees}° shutter. Preview uses a strong responsive approximation; final export uses the full shutter renderer."
                : "Rendered motion blur is off. Original recording remains untouched.";
    }
    /// <summary>
    /// Snaps any angle to the nearest listed item. 90 or less goes to 90°, 91 to 269 goes to 180°,
    /// 270 to 359 goes to 270°, and 360 or more goes to 360°. For example, 200 selects "180°
    /// shutter". The 360 arm must come before the 270 arm.
    /// </summary>
    private static int ShutterIndex(int degrees) => degrees switch
    {
        <= 90 => 0,
        >= 360 => 3,
        >= 270 => 2,
        _ => 1
    };
    /// <summary>
    /// The Film flag wins over the sample count, because Cinematic and Film both use 256 samples.
    /// Counts below 48 select "Off".
    /// </summary>
    private static int MotionBlurQualityIndex(GaldaVio.Core.RecordingTemporalMotionBlurSettings settings) =>
        settings.Film ? 4 :
        settings.SampleCount switch
        {
            >= 256 => 3,
            >= 64 => 2,
            >= 48 => 1,
            _ => 0
        };
    /// <summary>
    /// Used in the status text only when blur is enabled, so counts below 64 are called "High".
    /// </summary>
    private static string GetMotionBlurQualityName(GaldaVio.Core.RecordingTemporalMotionBlurSettings settings) =>
        settings.Film ? "Film" : settings.SampleCount switch
        {
            >= 256 => "Cinematic",
            >= 64 => "Ultra",
            _ => "High"
        };
    /// <summary>
    /// Setting SelectedIndex raises SelectedIndexChanged, so callers need the editor guard flags
    /// set to avoid recording an edit.
    /// </summary>
    private void SynchronizeStudioMotionEditorsFromState()
    {
        _motionBlurQuality.SelectedIndex = MotionBlurQualityIndex(_state.MotionBlur);
        _motionBlurShutter.SelectedIndex = ShutterIndex(_state.MotionBlur.ShutterAngleDegrees);
    }
    private void SetStudioMotionEditorsEnabled(bool enabled)
    {
        _motionBlurQuality.Enabled = enabled;
        _motionBlurShutter.Enabled = enabled;
    }

    /// <summary>
    /// Builds the Output card with Quality, Resolution and Frame rate rows. Its layout is kept in
    /// _outputRowLayout.
    /// </summary>
    private Panel BuildOutputInspectorCard()
    {
        Panel card = CreateInspectorCard("Output", 204);
        const int captionHeight = 28;
        InspectorRowLayout rows = new(card, 42, 14, 16, 14);
        _outputRowLayout = rows;
        ModernTextLabel qualityLabel = AddInspectorCaption(card, "Quality");
        ConfigureInspectorChoice(_outputQuality, 0, 0, StudioExportCardMinWidthDip);
        card.Controls.Add(_outputQuality);
        ModernTextLabel resolutionLabel = AddInspectorCaption(card, "Resolution");
        ConfigureInspectorChoice(_outputResolution, 0, 0, StudioExportCardMinWidthDip);
        card.Controls.Add(_outputResolution);
        ModernTextLabel frameRateLabel = AddInspectorCaption(card, "Frame rate");
        ConfigureInspectorChoice(_outputFrameRate, 0, 0, StudioExportCardMinWidthDip);
        card.Controls.Add(_outputFrameRate);

        rows.AddRow(qualityLabel, _outputQuality, 0, null, -1, 20, captionHeight, -1, false);
        rows.AddRow(resolutionLabel, _outputResolution, 0, null, 10, 18, captionHeight, -1, false);
        rows.AddRow(frameRateLabel, _outputFrameRate, 0, null, 10, 18, captionHeight, -1, false);
        rows.Apply(card.Width);
        return card;
    }
    /// <summary>
    /// Appends the export Shape choice and the social safe-area toggle to a card. The choice is
    /// selected by casting _state.OutputAspect to int, so the item order must follow that enum's
    /// order.
    /// </summary>
    private void AddOutputShapeRows(Panel card, InspectorRowLayout rows)
    {
        ModernTextLabel label = AddInspectorCaption(card, "Shape");
        _outputAspect = CreateChoice(
            _theme,
            0,
            0,
            140,
            "Exported video shape");
        _outputAspect.Name = "RecordingOutputAspect";
        _outputAspect.Items.AddRange(["Original", "Wide 16:9", "Square 1:1", "Portrait 4:5", "Vertical 9:16"]);
        _outputAspect.SelectedIndex = (int)_state.OutputAspect;
        ConfigureInspectorChoice(_outputAspect, 0, 0, StudioExportCardMinWidthDip);
        card.Controls.Add(_outputAspect);
        rows.AddRow(label, _outputAspect, 0, null, 16, 18, 28, -1, false);

        _outputSafeArea = CreateToggle(
            _theme,
            "Show social safe area",
            0,
            0,
            StudioExportCardMinWidthDip);
        _outputSafeArea.AccessibleName = "Outline where TikTok, Reels and Shorts buttons cover a vertical video";
        _outputSafeArea.Checked = true;
        card.Controls.Add(_outputSafeArea);
        rows.AddRow(null, _outputSafeArea, 0, null, 8, 18, 28, -1, false);
        // The safe-area toggle is shown only for the vertical 9:16 shape.
        rows.SetHidden(_outputSafeArea, _state.OutputAspect != RecordingOutputAspect.Vertical9x16);
        _outputAspect.SelectedIndexChanged += (_, _) => UpdateOutputAspectFromEditor();
        // The safe area is only drawn over the preview, so toggling it just repaints the preview
        // and does not change _state.
        _outputSafeArea.CheckedChanged += (_, _) => _preview.Invalidate();
        _outputShapeCard = card;
        _outputShapeRowLayout = rows;
    }
    /// <summary>
    /// Creates the output choices preselected from _state. Any quality preset other than Balanced
    /// or Ultra selects "High".
    /// </summary>
    private (ModernChoice Quality, ModernChoice Resolution, ModernChoice FrameRate) CreateOutputInspectorEditors(EditorThemePalette theme)
    {
        ModernChoice quality = CreateChoice(
            theme,
            522,
            658,
            114,
            "Edited video output quality");
        quality.Name = "RecordingOutputQuality";
        quality.Items.AddRange(["Balanced", "High", "Ultra"]);
        quality.SelectedIndex = _state.OutputQuality switch
        {
            RecordingQualityPreset.Balanced => 0,
            RecordingQualityPreset.Ultra => 2,
            _ => 1
        };
        ModernChoice resolution = CreateChoice(
            theme,
            646,
            658,
            StudioCaptionTextRecompositionDelayMilliseconds,
            "Edited video output resolution");
        resolution.Name = "RecordingOutputResolution";
        // Item order comes from ResolutionChoices. The index switch below assumes index 0 is the
        // unlisted preset, followed by 2160p, 1440p, 1080p and 720p.
        foreach (RecordingResolutionPreset preset in RecordingEditFrameResizer.ResolutionChoices)
        {
            resolution.Items.Add(RecordingEditFrameResizer.ResolutionName(preset, _state.ExportsAtSceneSize));
        }
        resolution.SelectedIndex = _state.OutputResolution switch
        {
            RecordingResolutionPreset.Max2160p => 1,
            RecordingResolutionPreset.Max1440p => 2,
            RecordingResolutionPreset.Max1080p => 3,
            RecordingResolutionPreset.Max720p => 4,
            _ => 0
        };

        ModernChoice frameRate = CreateChoice(
            theme,
            796,
            658,
            108,
            "Edited video output frame rate");
        frameRate.Name = "RecordingOutputFrameRate";
        frameRate.Items.AddRange(["24 FPS (film)", "30 FPS", "60 FPS", "120 FPS"]);
        frameRate.SelectedIndex = OutputFrameRateIndex(_state.OutputFrameRate);
        return (quality, resolution, frameRate);
    }
    private void WireOutputInspectorEditors()
    {
        _outputQuality.SelectedIndexChanged += (_, _) => UpdateVideoOutputFromEditors();
        _outputResolution.SelectedIndexChanged += (_, _) => UpdateVideoOutputFromEditors();
        _outputFrameRate.SelectedIndexChanged += (_, _) => UpdateVideoOutputFromEditors();
    }

    /// <summary>
    /// Buckets any frame rate into the four items: 24 or less, 25 to 30, 31 to 119, and 120 or
    /// more. For example, 50 fps selects "60 FPS".
    /// </summary>
    internal static int OutputFrameRateIndex(int frameRate) =>
        frameRate switch
        {
            <= 24 => 0,
            <= 30 => 1,
            < 120 => 2,
            _ => 3
        };
}
