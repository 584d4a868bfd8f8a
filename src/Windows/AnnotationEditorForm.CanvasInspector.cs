/*
 * Drives the annotation editor's right-hand inspector for the presentation canvas. It decides
 * which inspector fields are visible for the current selection and tool, and turns inspector input
 * into new canvas styles through ApplyInspectorCanvas, usually followed by SyncInspector. It also
 * estimates a background color from the image edges, loads background images on a worker, and
 * saves, applies and deletes named presets kept in _settings. A shared _backgroundImageRequest
 * counter, together with the document's original frame, lets every asynchronous image load detect
 * that it went stale and drop its result. Most handlers return early while _syncingInspector is
 * set or when the base image is not selected.
 */
using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Visibility is derived from each control's Enabled flag, so those flags must already reflect
    /// the selection before this runs. When the base image is selected, every annotation flag is
    /// false and only canvas pages and fields can show.
    /// </summary>
    private void SyncModernInspectorVisibility(AnnotationObject? selected)
    {
        var base_selected = _editorState.BaseImageSelected;
        var has_context = !base_selected && _inspectorColor.Enabled;
        var size_applies = !base_selected && _inspectorThickness.Enabled;
        var feather_applies = !base_selected && _inspectorFeather.Enabled;
        var corner_applies = !base_selected && _inspectorCornerRadius.Enabled;
        var arrow_applies = !base_selected && _inspectorArrowStyle.Enabled;
        var cursor_shape_applies = !base_selected && _inspectorCursorShape.Enabled;
        var line_style_applies = !base_selected && _inspectorLineStyle.Enabled;
        var loupe_applies = !base_selected && _inspectorLoupeZoom.Enabled;
        // Privacy fields depend on the selection's type or the active tool, not on a control's
        // Enabled flag.
        var privacy_applies = !base_selected && (selected is PrivacyAnnotation ||
            _editorState.Tool == EditorTool.Privacy || _editorState.Tool == EditorTool.RedactArea);
        var image_applies = !base_selected && _inspectorImageBorder.Enabled;
        var text_applies = !base_selected && selected is TextAnnotation;
        // Crop and orientation controls appear only while the crop tool is active with nothing
        // selected and the base image not chosen.
        var crop_tool_active = !base_selected && selected is null && _editorState.Tool == EditorTool.Crop;
        SyncInspectorArrangeVisibility();
        _inspectorCropSection.Visible = crop_tool_active;
        SetInspectorFieldVisible(_inspectorCropAspectLabel, _inspectorCropAspect, crop_tool_active);
        _inspectorCropSnap.Visible = crop_tool_active;
        _inspectorColorRow.Visible = has_context;
        SetInspectorFieldVisible(_inspectorOpacityLabel, _inspectorOpacity, has_context);
        SetInspectorFieldVisible(_inspectorSizeLabel, _inspectorThickness, size_applies);
        if (_inspectorSizePresetRow is not null)
            _inspectorSizePresetRow.Visible = size_applies;
        SetInspectorFieldVisible(_inspectorFeatherLabel, _inspectorFeather, feather_applies);
        SetInspectorFieldVisible(_inspectorCornerRadiusLabel, _inspectorCornerRadius, corner_applies);
        SetInspectorFieldVisible(_inspectorRotationLabel, _inspectorRotation,
            !base_selected && _inspectorRotation.Enabled);
        SetInspectorFieldVisible(_inspectorArrowStyleLabel, _inspectorArrowStyle, arrow_applies);
        SetInspectorFieldVisible(_inspectorCursorShapeLabel, _inspectorCursorShape, cursor_shape_applies);
        SetInspectorFieldVisible(_inspectorLineStyleLabel, _inspectorLineStyle, line_style_applies);
        SetInspectorFieldVisible(_inspectorLoupeZoomLabel, _inspectorLoupeZoom, loupe_applies);
        SetLoupeInspectorVisible(loupe_applies);
        SetInspectorFieldVisible(_inspectorPrivacyModeLabel, _inspectorPrivacyMode, privacy_applies);
        SetInspectorFieldVisible(_inspectorPrivacyStrengthLabel, _inspectorPrivacyStrength,
            privacy_applies && _inspectorPrivacyStrength.Enabled);
        SyncRedactionVisibility(privacy_applies, selected as PrivacyAnnotation);
        _inspectorImageBorder.Visible = image_applies;
        _inspectorImageShadow.Visible = image_applies;
        _inspectorTextSection.Visible = text_applies;
        SetInspectorFieldVisible(_inspectorTextContentLabel, _inspectorTextContent, text_applies);
        _inspectorTextFont.Visible = text_applies;
        SetInspectorFieldVisible(_inspectorTextWeightLabel, _inspectorTextWeight, text_applies);
        _inspectorTextItalic.Visible = text_applies;
        SetInspectorFieldVisible(_inspectorTextAlignmentLabel, _inspectorTextAlignment, text_applies);
        SetInspectorFieldVisible(_inspectorTextPresentationLabel, _inspectorTextPresentation, text_applies);
        SetInspectorFieldVisible(_inspectorTextEffectsLabel, _inspectorTextEffects, text_applies);
        _inspectorTextBackgroundEnabled.Visible = text_applies;
        // The text background color picker shows only while its enable box is checked.
        _inspectorTextBackgroundColor.Visible = text_applies && _inspectorTextBackgroundEnabled.Checked;
        _inspectorCanvasOrientationSection.Visible = crop_tool_active;
        _inspectorCanvasRotate.Visible = crop_tool_active;
        _inspectorCanvasFlipHorizontal.Visible = crop_tool_active;
        _inspectorCanvasFlipVertical.Visible = crop_tool_active;
        // Canvas pages are shown before their fields are synced. When the base image is not
        // selected, fields are reset only if there are no pages; otherwise the pages are simply
        // hidden and their field states are left as they were.
        if (base_selected)
            SetInspectorCanvasPagesVisible(true);
        if (base_selected || _inspectorCanvasPages.Length == 0)
            SyncCanvasInspectorFieldVisibility(base_selected);
        if (!base_selected)
            SetInspectorCanvasPagesVisible(false);
        // Help text fills the inspector only when neither an annotation nor the base image is
        // selected.
        _inspectorHelp.Visible = !base_selected && selected is null;
        SetTilt3DInspectorVisibility(base_selected, selected);
    }
    private void SetInspectorCanvasPagesVisible(bool visible)
    {
        foreach (var page in _inspectorCanvasPages)
            page.Visible = visible;
    }
    /// <summary>
    /// The beautify argument decides the whole canvas section. Image-scale, image-alignment, preset
    /// and shadow fields also depend on the current style and settings.
    /// </summary>
    private void SyncCanvasInspectorFieldVisibility(bool beautify)
    {
        SetBrandKitInspectorVisible(beautify);
        _inspectorCanvasLayoutSection.Visible = beautify;
        SetInspectorFieldVisible(_inspectorCanvasInsetLabel, _inspectorCanvasInset, beautify);
        SetInspectorFieldVisible(_inspectorCanvasCornerRadiusLabel, _inspectorCanvasCornerRadius, beautify);
        SetInspectorFieldVisible(_inspectorCanvasFeatherLabel, _inspectorCanvasFeather, beautify);
        SetInspectorFieldVisible(_inspectorCanvasExpansionLabel, _inspectorCanvasExpansion, beautify);
        SetInspectorFieldVisible(_inspectorCanvasAspectLabel, _inspectorCanvasAspect, beautify);
        _inspectorCanvasBackgroundSection.Visible = beautify;
        SetInspectorFieldVisible(_inspectorCanvasBackgroundPresetLabel, _inspectorCanvasBackgroundPreset, beautify);
        SetInspectorFieldVisible(_inspectorCanvasBuiltInPicturesLabel, _inspectorCanvasBuiltInPictures, beautify);
        _inspectorCanvasAutoBalance.Visible = beautify;
        _inspectorCanvasBackground.Visible = beautify;
        _inspectorCanvasBackgroundImage.Visible = beautify;
        _inspectorCanvasBackgroundFromLogo.Visible = beautify;
        // The remove, scale and alignment controls only make sense once background image bytes
        // exist.
        var has_background_image = beautify && GetCanvasStyle().BackgroundImagePng.Length > 0;
        _inspectorCanvasBackgroundImageRemove.Visible = has_background_image;
        SetInspectorFieldVisible(_inspectorCanvasBackgroundImageScaleLabel,
            _inspectorCanvasBackgroundImageScale, has_background_image);
        SetInspectorFieldVisible(_inspectorCanvasBackgroundImageAlignmentLabel,
            _inspectorCanvasBackgroundImageAlignment, has_background_image);
        _inspectorCanvasTransparentBackground.Visible = beautify;
        // The saved-preset picker and delete button stay hidden when no presets are stored.
        var has_presets = beautify && _settings.EditorCanvasPresets.Count > 0;
        SetInspectorFieldVisible(_inspectorCanvasSavedPresetLabel, _inspectorCanvasSavedPreset, has_presets);
        _inspectorCanvasSavePreset.Visible = beautify;
        _inspectorCanvasDeletePreset.Visible = has_presets;
        _inspectorCanvasShadowSection.Visible = beautify;
        // The shadow switch is hidden when the base shadow is off or lighting
        // is on; neither value is changed.
        var style = GetCanvasStyle();
        _inspectorCanvasShadow.Visible = beautify && style.Shadow && !style.Lighting.Enabled;
        SetLightingInspectorVisible(beautify, style);
        // The shadow value fields follow the switch's own visibility and check state, so they hide
        // whenever the switch is hidden or unchecked.
        var shadow_values = _inspectorCanvasShadow.Visible && _inspectorCanvasShadow.Checked;
        SetInspectorFieldVisible(_inspectorCanvasShadowOpacityLabel, _inspectorCanvasShadowOpacity, shadow_values);
        SetInspectorFieldVisible(_inspectorCanvasShadowBlurLabel, _inspectorCanvasShadowBlur, shadow_values);
        SetInspectorFieldVisible(_inspectorCanvasShadowOffsetXLabel, _inspectorCanvasShadowOffsetX, shadow_values);
        SetInspectorFieldVisible(_inspectorCanvasShadowOffsetYLabel, _inspectorCanvasShadowOffsetY, shadow_values);
    }
    /// <summary>
    /// Hides or shows a label and value pair together. When the value sits inside an intermediate
    /// row container placed in a FlowLayoutPanel, that row is toggled too, so a hidden field leaves
    /// no empty row behind.
    /// </summary>
    private static void SetInspectorFieldVisible(Control label, Control value, bool visible)
    {
        label.Visible = visible;
        value.Visible = visible;
        if (value.Parent is { } row && row is not FlowLayoutPanel && row.Parent is FlowLayoutPanel)
            row.Visible = visible;
    }
    /// <summary>
    /// Maps a background color to its index in the preset combo box, where item 0 is a placeholder.
    /// A null color, or a color not in BuiltInCanvasBackgrounds, gives 0. A match at array index 2
    /// gives 3.
    /// </summary>
    private static int FindBuiltInCanvasBackgroundIndex(uint? background)
    {
        if (!background.HasValue)
            return 0;
        for (var index = 0; index < BuiltInCanvasBackgrounds.Length; index++)
        {
            if (BuiltInCanvasBackgrounds[index].Value == background.Value)
                return index + 1;
        }

        return 0;
    }
    private void ApplyBuiltInCanvasBackground()
    {
        // SelectedIndex 0 is the placeholder and -1 means no selection; neither applies anything.
        if (_syncingInspector || !_editorState.BaseImageSelected ||
            _inspectorCanvasBackgroundPreset.SelectedIndex <= 0) return;
        // The combo box is offset by one from BuiltInCanvasBackgrounds because of the placeholder
        // item.
        var index = _inspectorCanvasBackgroundPreset.SelectedIndex - 1;
        if (index < 0 || index >= BuiltInCanvasBackgrounds.Length) return;
        var background = BuiltInCanvasBackgrounds[index].Value;
        ApplyInspectorCanvas(style => WithCanvasBackgroundColor(style, background));
        SyncInspector();
    }
    /// <summary>
    /// Applies an edge-matched background color. Inset and corner radius are seeded only when they
    /// are not already positive, and window lighting is added only when neither lighting nor shadow
    /// is in use.
    /// </summary>
    private void ApplyCanvasAutoBalance()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        var crop = _document.CropBounds;
        var background = EstimateBalancedCanvasBackground(_document.Original, crop);
        // Scales with the shorter crop side. A 1920x1080 crop gives 1080*0.045 = 48.6 px, while a
        // 400x300 crop gives 13.5 and is clamped up to 24.
        var suggested_inset = Math.Clamp(
            Math.Min(crop.Width, crop.Height) * 0.045,
            24d,
            96d);
        // For 1080 px the radius is 19.44. For 300 px it is 5.4, clamped up to 8.
        var suggested_radius = Math.Clamp(
            Math.Min(crop.Width, crop.Height) * 0.018,
            8d,
            28d);
        ApplyInspectorCanvas(style => WithCanvasBackgroundColor(style, background) with
        {
            InsetPixels = style.InsetPixels > 0 ? style.InsetPixels : suggested_inset,
            CornerRadius = style.CornerRadius > 0 ? style.CornerRadius : suggested_radius,
            // Lighting or a shadow the user already chose is kept as it is.
            Lighting = style.Lighting.Enabled || style.Shadow
                ? style.Lighting
                : SceneLightPresets.Create(SceneLightPreset.WindowLight, null)
        });
        SyncInspector();
        UpdateToolStatus("Auto Balance matched the presentation to the image edges.", true);
    }
    /// <summary>
    /// Averages colors sampled along the four crop edges, then moves the average away from the edge
    /// color so the canvas contrasts with the image. The result is packed with alpha in the top
    /// byte, then red, green and blue.
    /// </summary>
    private static uint EstimateBalancedCanvasBackground(AcquiredFrame frame, ImagePixelRect crop)
    {
        var pixels = frame.BgraPixels.Span;
        // Samples about 128 points per edge at most. A 1080 px short side gives step 8, and
        // anything under 256 px gives step 1.
        var step = Math.Max(1, Math.Min(crop.Width, crop.Height) / 128);
        long blue = 0, green = 0, red = 0, count = 0;
        for (var x = crop.Left; x < crop.Right; x += step)
        {
            AccumulateCanvasSample(pixels, frame.Width, frame.Height, x, crop.Top, ref red, ref green, ref blue, ref count);
            // The bottom and right edges use Bottom - 1 and Right - 1 because those bounds are
            // exclusive. Corner pixels are sampled by both loops.
            AccumulateCanvasSample(pixels, frame.Width, frame.Height, x, crop.Bottom - 1, ref red, ref green, ref blue, ref count);
        }

        for (var y = crop.Top; y < crop.Bottom; y += step)
        {
            AccumulateCanvasSample(pixels, frame.Width, frame.Height, crop.Left, y, ref red, ref green, ref blue, ref count);
            AccumulateCanvasSample(pixels, frame.Width, frame.Height, crop.Right - 1, y, ref red, ref green, ref blue, ref count);
        }

        // No opaque edge sample: fall back to the first built-in background.
        if (count == 0)
            return BuiltInCanvasBackgrounds[0].Value;

        // Averages are computed in double so the later scaling keeps fractions until the final
        // rounding.
        var measured_red = (double)red / count;
        var measured_green = (double)green / count;
        var measured_blue = (double)blue / count;
        // Perceptual luma decides whether the edge color is darkened or lightened.
        var luminance = measured_red * 0.2126 + measured_green * 0.7152 +
            measured_blue * 0.0722;
        // Bright edges are darkened to 68%. An average of 200,200,200 has luma 200 and becomes 136
        // per channel.
        if (luminance >= 142)
        {
            measured_red *= .68;
            measured_green *= .68;
            measured_blue *= .68;
        }
        else
        {
            // Dark edges are blended 16% toward white. 40,40,40 becomes 40 + 215*0.16 = 74.4,
            // which rounds to 74.
            measured_red += (255 - measured_red) * .16;
            measured_green += (255 - measured_green) * .16;
            measured_blue += (255 - measured_blue) * .16;
        }

        // The clamp guards the byte cast, although both branches already stay within 0–255.
        var red_byte = (byte)Math.Clamp((int)Math.Round(measured_red), 0, 255);
        var green_byte = (byte)Math.Clamp((int)Math.Round(measured_green), 0, 255);
        var blue_byte = (byte)Math.Clamp((int)Math.Round(measured_blue), 0, 255);
        // Opaque AARRGGBB value.
        return 0xff00_0000u |
            ((uint)red_byte << 16) | ((uint)green_byte << 8) | blue_byte;
    }
    /// <summary>
    /// Adds one pixel's channels to the running totals. Pixels are four bytes in blue, green, red,
    /// alpha order, rows are frameWidth pixels wide, and coordinates outside the frame are ignored.
    /// </summary>
    private static void AccumulateCanvasSample(
        ReadOnlySpan<byte> pixels,
        int frameWidth,
        int frameHeight,
        int x,
        int y,
        ref long red,
        ref long green,
        ref long blue,
        ref long count)
    {
        if (x < 0 || y < 0 || x >= frameWidth || y >= frameHeight) return;
        // The checked block turns an index overflow on very large frames into an OverflowException
        // rather than a wrong offset.
        var offset = checked((y * frameWidth + x) * 4);
        // Nearly transparent pixels, with alpha below 16, would pull the average toward
        // meaningless color, so they are skipped.
        if (pixels[offset + 3] < 16) return;
        blue += pixels[offset];
        green += pixels[offset + 1];
        red += pixels[offset + 2];
        count++;
    }
    /// <summary>
    /// Rebuilds the preset list with the placeholder at index 0, so saved preset i appears at i +
    /// 1. Delete stays disabled until a real preset is chosen.
    /// </summary>
    private void RefreshCanvasPresetChoices()
    {
        _inspectorCanvasSavedPreset.Items.Clear();
        _inspectorCanvasSavedPreset.Items.Add("Choose a preset…");
        foreach (var preset in _settings.EditorCanvasPresets)
            _inspectorCanvasSavedPreset.Items.Add(preset);
        _inspectorCanvasSavedPreset.SelectedIndex = 0;
        _inspectorCanvasDeletePreset.Enabled = false;
    }
    /// <summary>
    /// Returns the combo index of the first saved preset whose normalized style equals the given
    /// style, or 0 when none matches.
    /// </summary>
    private int FindSavedCanvasPresetIndex(CanvasVisualStyle style)
    {
        // Equality deliberately ignores the image bytes themselves because
        // PNG post-processing should not make a newly selected saved preset
        // look like an unrelated user modification after reselect.
        var comparable = style.Normalize() with
        {
            BackgroundImagePng = Array.Empty<byte>()
        };
        for (var index = 0; index < _settings.EditorCanvasPresets.Count; index++)
        {
            var saved = _settings.EditorCanvasPresets[index].Style.Normalize() with
            {
                BackgroundImagePng = Array.Empty<byte>()
            };
            if (saved == comparable) return index + 1;
        }

        return 0;
    }
    /// <summary>
    /// Applies the selected preset, reloading its background image in one of three ways. An
    /// external path is reloaded on a worker, a built-in id is resolved from the built-in set, and
    /// a bare entry name is cleared. Load failures clear the image but still apply the rest of the
    /// preset.
    /// </summary>
    private async void ApplySavedCanvasPreset()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected ||
            _inspectorCanvasSavedPreset.SelectedIndex <= 0) return;
        var index = _inspectorCanvasSavedPreset.SelectedIndex - 1;
        if (index >= _settings.EditorCanvasPresets.Count) return;
        var preset = _settings.EditorCanvasPresets[index];
        var style = preset.Style.Normalize();
        var source_frame = _document.Original;
        // Incrementing the counter makes any older pending image load stale. This call's value is
        // checked again after the await.
        var request = ++_backgroundImageRequest;
        string? image_path = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(preset.BackgroundImagePath))
            {
                // A missing file yields null rather than an exception, and the image is then
                // dropped from the style.
                var layer = await RunEditorWorkerAsync(() => File.Exists(preset.BackgroundImagePath)
                    ? ImportedImageLoader.LoadLayer(preset.BackgroundImagePath)
                    : null);
                if (layer is not null)
                {
                    style = style with
                    {
                        BackgroundImageAssetEntryName = EditableProjectStore.GetBackgroundImageEntryName(),
                        BackgroundImagePng = layer.PngBytes,
                        BackgroundBuiltInId = null
                    };
                    // The path is kept only when the file actually loaded, so a later save does
                    // not record an unusable path.
                    image_path = preset.BackgroundImagePath;
                }
                else
                {
                    style = style with
                    {
                        BackgroundImageAssetEntryName = null,
                        BackgroundImagePng = Array.Empty<byte>()
                    };
                }
            }
            else if (style.BackgroundBuiltInId is not null)
            {
                style = GaldaVio.Core.BuiltInBackgrounds.Resolve(style);
            }
            else if (style.BackgroundImageAssetEntryName is not null)
            {
                // A preset that names an image entry without built-in metadata
                // has no external file to reload.
                style = style with
                {
                    BackgroundImageAssetEntryName = null,
                    BackgroundImagePng = Array.Empty<byte>()
                };
            }
        }
        catch (Exception exception)
        {
            ReportEditorWorkFailure("preset-image", exception);
            // The failure is always reported. The warning dialog is skipped if the form is
            // closing, a newer request has started, or the document's image has been replaced.
            if (_closing || request != _backgroundImageRequest ||
                !ReferenceEquals(source_frame, _document.Original)) return;
            EditorNoticeDialog.Show(
                this,
                exception.Message,
                "Background image unavailable",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning,
                _editorTheme);
            style = style with
            {
                BackgroundImageAssetEntryName = null,
                BackgroundImagePng = Array.Empty<byte>()
            };
        }

        // The same staleness check protects the success path: a result from an outdated request
        // must not overwrite newer canvas edits.
        if (_closing || request != _backgroundImageRequest ||
            !ReferenceEquals(source_frame, _document.Original)) return;
        // SaveCurrentCanvasPreset stores this path with the preset, so the image can be reloaded
        // from disk later.
        _canvasBackgroundImageSourcePath = image_path;
        ApplyInspectorCanvas(_ => style);
        SyncInspector();
        UpdateToolStatus($"Applied presentation preset “{preset.Name}”.", true);
    }

    /// <summary>
    /// Saves the current canvas style under a trimmed name. A name that matches an existing preset,
    /// ignoring case, replaces that preset in place; otherwise a new one is appended.
    /// </summary>
    private void SaveCurrentCanvasPreset()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        using var dialog = new CanvasPresetNameDialog(_editorTheme,
            "Save presentation preset", "Preset name");
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.PresetName)) return;
        var name = dialog.PresetName.Trim();
        var preset = new CanvasStylePreset(
            name,
            GetCanvasStyle().Normalize(),
            _canvasBackgroundImageSourcePath);
        var existing = -1;
        // The existing index is captured inside the mutation so the status message can say whether
        // a preset was updated or saved.
        GaldaVio.Core.SettingsGate.Mutate(_settings, settings =>
        {
            existing = settings.EditorCanvasPresets.FindIndex(candidate =>
                string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0)
                settings.EditorCanvasPresets[existing] = preset;
            else
                settings.EditorCanvasPresets.Add(preset);
            settings.Normalize();
        });
        QueueEditorSettingsSave();
        RefreshCanvasPresetChoices();
        // Changing SelectedIndex can raise selection handlers. While the flag is set, handlers
        // here that check it return at once and do not reapply the preset.
        _syncingInspector = true;
        try
        {
            _inspectorCanvasSavedPreset.SelectedIndex = FindSavedCanvasPresetIndex(preset.Style);
        }
        finally
        {
            _syncingInspector = false;
        }

        _inspectorCanvasDeletePreset.Enabled = true;
        UpdateToolStatus(existing >= 0
            ? $"Updated presentation preset “{name}”."
            : $"Saved presentation preset “{name}”.", true);
    }
    /// <summary>
    /// Removes the selected preset from settings, queues a save and rebuilds the picker.
    /// </summary>
    private void DeleteSelectedCanvasPreset()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected ||
            _inspectorCanvasSavedPreset.SelectedIndex <= 0) return;
        var index = _inspectorCanvasSavedPreset.SelectedIndex - 1;
        if (index < 0 || index >= _settings.EditorCanvasPresets.Count) return;
        var name = string.Empty;
        GaldaVio.Core.SettingsGate.Mutate(_settings, settings =>
        {
            // The index is checked again inside the mutation in case the list changed. In that
            // case nothing is removed and the name stays empty.
            if (index >= settings.EditorCanvasPresets.Count) return;
            name = settings.EditorCanvasPresets[index].Name;
            settings.EditorCanvasPresets.RemoveAt(index);
        });
        QueueEditorSettingsSave();
        RefreshCanvasPresetChoices();
        UpdateToolStatus($"Deleted presentation preset “{name}”.", true);
    }
    /// <summary>
    /// Opens the color picker on the current background, or on white when the background is
    /// transparent. The chosen color is stored as opaque.
    /// </summary>
    private void ChooseInspectorCanvasBackground()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        var style = GetCanvasStyle();
        using var dialog = new EditorColorPickerDialog(
            style.BackgroundBgra is { } background
                ? ToDrawingColor(background)
                : Color.White, _editorTheme, "Choose canvas background");
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        ApplyInspectorCanvas(current =>
            WithCanvasBackgroundColor(current, ToOpaqueBgra(dialog.SelectedColor)));
        SyncInspector();
    }
    /// <summary>
    /// Loads a user-chosen image on a worker and makes it the canvas background. The result is
    /// dropped when the request has gone stale.
    /// </summary>
    private async void ChooseInspectorCanvasBackgroundImage()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        using var dialog = new OpenFileDialog
        {
            AutoUpgradeEnabled = true,
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var source_frame = _document.Original;
            // The request token and source frame are captured before the await, so a newer load, a
            // removal or a document change makes this result be discarded.
            var request = ++_backgroundImageRequest;
            var path = dialog.FileName;
            var layer = await RunEditorWorkerAsync(() =>
                ImportedImageLoader.LoadLayer(path));
            if (_closing || request != _backgroundImageRequest ||
                !ReferenceEquals(source_frame, _document.Original)) return;
            _canvasBackgroundImageSourcePath = path;
            ApplyInspectorCanvas(style => style with
            {
                BackgroundImageAssetEntryName = EditableProjectStore.GetBackgroundImageEntryName(),
                BackgroundImagePng = layer.PngBytes,
                BackgroundBuiltInId = null,
                // A custom image with zero padding looks identical to the
                // source image, so seed a default padding and radius;
                // subsequent tuning is preserved.
                InsetPixels = style.InsetPixels <= 0 ? 25 : style.InsetPixels,
                CornerRadius = style.InsetPixels <= 0 && style.CornerRadius <= 0 ? 25 : style.CornerRadius
            });
            SyncInspector();
            UpdateToolStatus("Background image loaded into the presentation canvas.", true);
        }
        catch (Exception exception)
        {
            ReportEditorWorkFailure("image", exception);
            if (_closing) return;
            EditorNoticeDialog.Show(this, exception.Message,
                "Background image unavailable",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning,
                _editorTheme);
        }
    }
    /// <summary>
    /// Clears the background image and its source path.
    /// </summary>
    private void RemoveInspectorCanvasBackgroundImage()
    {
        // The counter is bumped before the guard, so a pending import is invalidated even when the
        // method then returns early.
        _backgroundImageRequest++;
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        _canvasBackgroundImageSourcePath = null;
        ApplyInspectorCanvas(style => style with
        {
            BackgroundImageAssetEntryName = null,
            BackgroundBuiltInId = null,
            BackgroundImagePng = Array.Empty<byte>()
        });
        SyncInspector();
        UpdateToolStatus("Background image removed.", true);
    }
    /// <summary>
    /// Maps the combo box indices onto the enums. The clamp keeps -1, meaning no selection, at 0
    /// and caps the values at 3 and 8.
    /// </summary>
    private void ApplyInspectorCanvasBackgroundImageLayout()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected ||
            GetCanvasStyle().BackgroundImagePng.Length == 0) return;
        ApplyInspectorCanvas(style => style with
        {
            BackgroundImageScaleMode = (CanvasBackgroundImageScaleMode)Math.Clamp(
                _inspectorCanvasBackgroundImageScale.SelectedIndex, 0, 3),
            BackgroundImageAlignment = (CanvasBackgroundImageAlignment)Math.Clamp(
                _inspectorCanvasBackgroundImageAlignment.SelectedIndex, 0, 8)
        });
    }
    private void ApplyInspectorCanvasTransparency()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        // Checking the box sets the color to null. Unchecking restores the previous color, or
        // opaque white when there was none.
        ApplyInspectorCanvas(style => WithCanvasBackgroundColor(style,
            _inspectorCanvasTransparentBackground.Checked ? null : style.BackgroundBgra ?? 0xffffffffu));
        SyncInspector();
    }
    /// <summary>
    /// Sets the background color and decides whether the image survives. With no image, only the
    /// color changes. With a Fill-mode image and a non-null color, the image is kept. In every
    /// other case the image, its entry name, its built-in id and its source path are cleared.
    /// </summary>
    private CanvasVisualStyle WithCanvasBackgroundColor(CanvasVisualStyle style, uint? color)
    {
        if (style.BackgroundImagePng.Length == 0 ||
            (color.HasValue && style.BackgroundImageScaleMode == CanvasBackgroundImageScaleMode.Fill))
            return style with { BackgroundBgra = color };
        // Image import commits the layer asynchronously. Restarting
        // the request here prevents that import from rebinding the
        // discarded library/built-in image after the user chose a
        // color or transparency.
        _backgroundImageRequest++;
        _canvasBackgroundImageSourcePath = null;
        return style with
        {
            BackgroundBgra = color,
            BackgroundBuiltInId = null,
            BackgroundImageAssetEntryName = null,
            BackgroundImagePng = Array.Empty<byte>()
        };
    }
    /// <summary>
    /// Stores the chosen canvas aspect ratio from the combo box.
    /// </summary>
    private void ApplyInspectorCanvasAspect()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected ||
            _inspectorCanvasAspect.SelectedIndex < 0) return;
        // Index 4 stores 16/9 ≈ 1.778. Index 0 and any index past 5 store 0.
        var ratio = _inspectorCanvasAspect.SelectedIndex switch
        {
            1 => 1d,
            2 => 4d / 3d,
            3 => 3d / 2d,
            4 => 16d / 9d,
            5 => 9d / 16d,
            _ => 0d
        };
        ApplyInspectorCanvas(style => style with { AspectRatio = ratio });
    }
    /// <summary>
    /// Orientation can be edited with the base image selected, or with the crop tool active and no
    /// annotation selected, which matches when the orientation controls are shown.
    /// </summary>
    private bool CanEditCanvasOrientation() =>
        _editorState.BaseImageSelected ||
        (_editorState.Tool == EditorTool.Crop && _editorState.SelectedId is null);
    private void RotateInspectorCanvasClockwise()
    {
        if (_syncingInspector || !CanEditCanvasOrientation()) return;
        ApplyInspectorCanvas(style => style with
        {
            RotationQuarterTurns = (style.RotationQuarterTurns + 1) % 4
        });
        SyncInspector();
    }
    private void ApplyInspectorCanvasOrientation()
    {
        if (_syncingInspector || !CanEditCanvasOrientation()) return;
        // Both flips are written from their check boxes together, so each call reflects the full
        // current state of both boxes.
        ApplyInspectorCanvas(style => style with
        {
            FlipHorizontal = _inspectorCanvasFlipHorizontal.Checked,
            FlipVertical = _inspectorCanvasFlipVertical.Checked
        });
        SyncInspector();
    }
}
