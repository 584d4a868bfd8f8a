/*
 * Pushes the editor's current selection, active tool and canvas style into the inspector controls,
 * and shows or hides the 3D tilt, depth and shadow fields to match that state. SyncInspectorCommon
 * fans out to the color, size, soft-style, rotation and tilt helpers. SyncTilt3DInspector writes
 * the tilt values and caches the tilt flag in _tilt3DEnabledInUi, which
 * SetTilt3DInspectorVisibility reads, so the sync should run before the visibility pass.
 * PrepareTilt3DPreview builds or reuses a layered frame under _previewRenderSync and posts the
 * result to the UI thread with BeginInvoke. GroupCanvasInspectorPages moves runs of canvas
 * controls into InspectorPage containers.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Numerics;
using System.Text.Json;
using Windows.Storage;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Globalization;
using Windows.Media.Core;
using Windows.Media.Playback;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using System.Windows.Forms;
using Whisper.net;
using Whisper.net.Ggml;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Returns early while the preset chip control is null; the other tilt controls below are used
    /// without their own null checks, so this one guard covers them.
    /// </summary>
    private void SyncTilt3DInspector(AnnotationObject? selected, CanvasVisualStyle style)
    {
        if (_tilt3DPresetChips is null)
        {
            return;
        }

        SyncDeviceInspector(style);
        Tilt3DSettings settings = style.Tilt3D;
        // Cached for SetTilt3DInspectorVisibility, which decides visibility from this flag rather
        // than re-reading style.Tilt3D.Enabled.
        _tilt3DEnabledInUi = settings.Enabled;
        bool baseSelected = _editorState.BaseImageSelected;
        _tilt3DPresetChips.Enabled = baseSelected;
        // A disabled tilt maps to chip 0; otherwise the chip whose preset id matches
        // settings.Preset is selected.
        _tilt3DPresetChips.SelectedIndex = settings.Enabled
            ? Array.FindIndex(Tilt3DChipPresets, preset => preset.Item1 == settings.Preset)
            : 0;
        foreach (Tilt3DRow row in _tilt3DRows)
        {
            row.Number.Enabled = baseSelected;
            // Clamping bounds only what the control shows, not the setting. For example, a stored
            // 120 against a Maximum of 90 displays 90 and leaves settings untouched.
            row.Number.Value = Math.Clamp((decimal)row.Read(settings), row.Number.Minimum, row.Number.Maximum);
        }

        _tilt3DShadowToggle.Enabled = baseSelected;
        _tilt3DShadowToggle.Checked = settings.Shadow;
        _tilt3DFraming.Enabled = baseSelected;
        _tilt3DFraming.SelectedIndex = settings.FreeFraming ? 1 : 0;
        // Drops the on-canvas framing mode once framing is no longer active, so the button below
        // stops offering "Done framing".
        if (_t3Framing && !Tilt3DFramingActive)
        {
            _t3Framing = false;
        }

        _tilt3DFramingButton.Enabled = baseSelected;
        _tilt3DFramingButton.Text = _t3Framing ? "Done framing" : "Adjust framing on canvas";
        _tilt3DScope.Enabled = baseSelected;
        _tilt3DScope.SelectedIndex = settings.Scope == Tilt3DScope.Objects ? 1 : 0;
        _tilt3DTabletop.Enabled = baseSelected;
        _tilt3DTabletop.Checked = style.Lighting.Tabletop;
        // Editing flat is allowed only when the GPU preview is available.
        _tilt3DEditFlat.Enabled = baseSelected && Tilt3DGpuPreviewAvailable;
        // The note appears only when tilt is on and the GPU preview is unavailable.
        _tilt3DNote.Visible = baseSelected && settings.Enabled && !Tilt3DGpuPreviewAvailable;

        List<AnnotationObject> targets = GetTilt3DObjectTargets();
        // When several objects are targeted, the depth and shadow fields reflect only the first
        // one.
        AnnotationObject? depthItem = targets.Count > 0 ? targets[0] : null;
        _inspectorDepth.Enabled = depthItem is not null;
        _inspectorDepth.Value = Math.Clamp(depthItem is null ? 0m : (decimal)depthItem.Depth, _inspectorDepth.Minimum, _inspectorDepth.Maximum);
        _inspectorShadowMode.Enabled = depthItem is not null;
        _inspectorShadowMode.SelectedIndex = depthItem is null ? 0 : Array.IndexOf(ObjectShadowModes, depthItem.Shadow3DMode);
        foreach (ObjectShadowRow row in _inspectorShadowRows)
        {
            row.Number.Enabled = depthItem is not null;
            // Each shadow value is rounded to a whole number before clamping, e.g. 12.6 shows as
            // 13; with no depth target the rows show 0.
            row.Number.Value = depthItem is null
                ? 0
                : Math.Clamp((decimal)Math.Round(row.Read(depthItem, settings), 0), row.Number.Minimum, row.Number.Maximum);
        }
    }

    /// <summary>
    /// Needs SyncTilt3DInspector to have run first, because "active" relies on the
    /// _tilt3DEnabledInUi flag it sets.
    /// </summary>
    private void SetTilt3DInspectorVisibility(bool canvasTarget, AnnotationObject? selected)
    {
        if (_tilt3DPresetChips is null)
        {
            return;
        }

        bool active = canvasTarget && _tilt3DEnabledInUi;
        CanvasVisualStyle style = GetCanvasStyle();
        bool lightingOn = style.Lighting.Enabled;
        bool freeFraming = style.Tilt3D.FreeFraming;
        _inspectorTilt3DSection.Visible = canvasTarget;
        SetDeviceInspectorVisibility(canvasTarget);
        // The preset chips are hidden while the device frame is enabled, even when the canvas is
        // the target.
        _tilt3DPresetChips.Visible = canvasTarget && !style.Device.Enabled;
        SetInspectorFieldVisible(_tilt3DFramingLabel, _tilt3DFraming, active);
        foreach (Tilt3DRow row in _tilt3DRows)
        {
            // A shadow row needs lighting off and the shadow toggle checked. Fit rows need fit
            // framing, and free rows need free framing. So with lighting on, every shadow row is
            // hidden whatever the toggle says.
            bool rowVisible = active &&
                (!row.ShadowRow || (!lightingOn && _tilt3DShadowToggle.Checked)) &&
                (!row.FitRow || !freeFraming) &&
                (!row.FreeRow || freeFraming);
            SetInspectorFieldVisible(row.Label, row.Number, rowVisible);
        }

        _tilt3DFramingButton.Visible = active && freeFraming && Tilt3DGpuPreviewAvailable;
        // Matches the shadow-row rule above: the toggle is offered only while scene lighting is
        // off.
        _tilt3DShadowToggle.Visible = active && !lightingOn;
        SetInspectorFieldVisible(_tilt3DScopeLabel, _tilt3DScope, active);
        // Tabletop applies only with lighting on and the tilt scope set to the whole canvas.
        _tilt3DTabletop.Visible = active && lightingOn && style.Tilt3D.Scope == Tilt3DScope.Canvas;
        _tilt3DEditFlat.Visible = active;
        _tilt3DNote.Visible = active && !Tilt3DGpuPreviewAvailable;

        // With the canvas as target, the list is empty, so every depth and shadow field below is
        // hidden.
        List<AnnotationObject> targets = canvasTarget ? [] : GetTilt3DObjectTargets();
        bool depthVisible = (_tilt3DEnabledInUi || lightingOn) && targets.Count > 0;
        SetInspectorFieldVisible(_inspectorDepthLabel, _inspectorDepth, depthVisible);
        // Indexing targets[0] cannot fail, because depthVisible is false for an empty list and &&
        // stops evaluation first.
        bool showShadow = depthVisible && targets[0].Shadow3DMode != Tilt3DObjectShadowMode.Inherit;
        _inspectorShadowMode.Visible = depthVisible;
        foreach (ObjectShadowRow row in _inspectorShadowRows)
        {
            SetInspectorFieldVisible(row.Label, row.Number, showShadow);
        }

        // Because depthVisible already implies a non-empty list, All here checks real items. The
        // note shows only when lighting is off and every target sits at depth 0 or below.
        _inspectorShadowNote.Visible = depthVisible && !lightingOn &&
            targets.All(item => item.EffectiveDepth <= 0d);
        _inspectorShadowReset.Visible = depthVisible;
    }

    /// <summary>
    /// Runs the preview preparation and hands the frame, cache key, generation and any CPU-rendered
    /// bitmap to ApplyTilt3DPreparedFrame on the UI thread; it does nothing when tilt is off.
    /// </summary>
    private void PrepareTilt3DPreview(EditableProjectDocument document, ExportRecipe recipe, int generation)
    {
        CanvasVisualStyle style = document.CanvasStyle ?? CanvasVisualStyle.Default;
        if (!style.Tilt3D.Enabled)
        {
            return;
        }

        // Scene shadows matter only when lighting is enabled and at least one flat object
        // (effective depth ≤ 0) casts a scene shadow.
        bool sceneShadows = style.Lighting.Enabled &&
            document.Objects.Any(item => item.EffectiveDepth <= 0d && AnnotationCompositor.CastsSceneShadow(item));
        // The key strips the tilt settings, and strips lighting when no scene shadows are needed.
        // Changing only tilt angles or unrelated lighting therefore yields an equal key and reuses
        // the cached layered frame.
        Tilt3DCacheKey key = new(document.Original, document.Objects, document.CropBounds,
            style with { Tilt3D = Tilt3DSettings.Off, Lighting = sceneShadows ? style.Lighting : SceneLighting.Off },
            recipe);
        Tilt3DLayeredFrame? frame;
        // The cached key and frame are read together under _previewRenderSync so the pair is
        // checked consistently.
        lock (_previewRenderSync)
        {
            frame = _tilt3DCacheKey == key && _tilt3DFrame is not null ? _tilt3DFrame : null;
        }

        if (frame is null)
        {
            // The layered render runs outside the lock; only the short read of the previous frame
            // takes it.
            frame = _renderSession.RenderLayered(document, recipe);
            Tilt3DLayeredFrame? previous;
            lock (_previewRenderSync)
            {
                previous = _tilt3DFrame;
            }

            // Passes the previous cached frame to ReuseUnchangedSurfaces along with the new one,
            // so surfaces it finds unchanged can come from the old frame.
            frame = ReuseUnchangedSurfaces(frame, previous);
        }

        // The layered frame may come from another setting's cache entry, so align the lighting
        // materials with this style.
        if (frame.Lighting != style.Lighting)
        {
            frame = frame with { Lighting = style.Lighting };
        }

        Bitmap? rendered = null;
        try
        {
            // A CPU bitmap is rendered only when there is no available GPU canvas; otherwise
            // rendered stays null and only the layered frame is posted.
            if (_gpuCanvas is not { IsAvailable: true })
            {
                BgraFrame transformed = Tilt3DOffscreenRenderer.Render(
                    frame,
                    style.Tilt3D,
                    Tilt3DSurfaceQuality.Export);
                rendered = ToBitmap(new RenderedFrame(
                    transformed.BgraPixels.ToArray(),
                    transformed.Width,
                    transformed.Height,
                    EnhancedRenderGraph.CreateOriginalOnly(document.Original),
                    recipe,
                    "sRGB",
                    "tilt3d-preview"));
            }

            // BeginInvoke needs a window handle, so a closing form or missing handle ends here,
            // and the finally block disposes any bitmap.
            if (_closing || !IsHandleCreated)
            {
                return;
            }

            // Ownership of the bitmap passes to the posted callback; clearing rendered afterwards
            // keeps finally from disposing what the UI thread will use.
            Bitmap? posted = rendered;
            // If the handle is destroyed after the check above, BeginInvoke throws
            // InvalidOperationException. The line clearing rendered is then skipped, so the catch
            // swallows the error and finally disposes the bitmap.
            BeginInvoke(() => ApplyTilt3DPreparedFrame(frame, key, generation, posted));
            rendered = null;
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            // Disposes the bitmap only when it was not handed off, i.e. on early return or a
            // swallowed exception.
            rendered?.Dispose();
        }
    }

    /// <summary>
    /// Treats the inspector as editing tool defaults when nothing is selected, the base image is
    /// not selected and the tool is not Select.
    /// </summary>
    private void SyncInspectorCommon(AnnotationObject? selected, CanvasVisualStyle style)
    {
        bool objectTarget = selected is not null;
        // Example: with the Arrow tool active and an empty selection, defaultsTarget is true and
        // the fields below show the arrow tool's defaults.
        bool defaultsTarget = selected is null && !_editorState.BaseImageSelected && _editorState.Tool != EditorTool.Select;
        PrivacyAnnotation? privacy = selected as PrivacyAnnotation;

        SyncInspectorColorAndOpacity(selected, objectTarget, defaultsTarget, privacy);
        SyncInspectorUniversalSize(selected, defaultsTarget);
        SyncInspectorSoftStyle(selected, style, objectTarget, defaultsTarget, privacy);
        SyncInspectorRotation(selected);
        SyncTilt3DInspector(selected, style);
    }

    private void SyncInspectorColorAndOpacity(
        AnnotationObject? selected,
        bool objectTarget,
        bool defaultsTarget,
        PrivacyAnnotation? privacy)
    {
        bool active = objectTarget || defaultsTarget;
        bool redactionDefault = defaultsTarget && _editorState.Tool == EditorTool.Privacy;
        // Privacy annotations and cursors never get an editable color. The Privacy tool's defaults
        // don't either, even though the tool is a defaults target.
        bool enabled = (objectTarget && privacy is null && selected is not CursorAnnotation) ||
            (defaultsTarget && ToolSupportsColorOpacity(_editorState.Tool) && !redactionDefault);
        // The BGRA value keeps red in bits 16–23, green in 8–15 and blue in 0–7, so 0xFF3366CC is
        // shown as #3366CC.
        uint bgra = selected is null ? _editorState.DefaultColorBgra : GetPrimaryColor(selected);
        byte alpha = selected?.EffectiveOpacityAlpha ?? _editorState.DefaultOpacityAlpha;
        // The 0–255 alpha becomes a percentage, e.g. 128 → 128·100/255 ≈ 50.2 → 50%.
        int opacity = Math.Clamp((int)Math.Round(alpha * 100.0 / 255.0), 0, 100);
        _inspectorColor.Text = active
            ? $"#{(bgra >> 16) & 0xFF:X2}{(bgra >> 8) & 0xFF:X2}{bgra & 0xFF:X2}  ·  {opacity}%"
            : "Choose color…";
        _inspectorColor.Enabled = enabled;
        _inspectorColor.AccessibleName = "Choose annotation color";
        _inspectorColor.AccessibleDescription = active
            ? $"Current color #{(bgra >> 16) & 0xFF:X2}{(bgra >> 8) & 0xFF:X2}{bgra & 0xFF:X2} at {opacity} percent opacity."
            : "Choose the annotation color.";
        // These fields are stored for the swatch's drawing; the Invalidate below requests a
        // repaint so the new color and alpha appear.
        _inspectorColorSwatchColor = ToDrawingColor(bgra);
        _inspectorColorSwatchAlpha = alpha;
        _inspectorColorSwatch.AccessibleName = active
            ? $"Current color #{(bgra >> 16) & 0xFF:X2}{(bgra >> 8) & 0xFF:X2}{bgra & 0xFF:X2}, {opacity} percent opacity"
            : "Current color and opacity";
        _inspectorColorSwatch.Invalidate();
        _inspectorOpacity.Enabled = enabled;
        _inspectorOpacity.Value = opacity;
    }

    private void SyncInspectorUniversalSize(AnnotationObject? selected, bool defaultsTarget)
    {
        // The size comes from the selected object first, then the tool's default if the tool
        // supports sizing. Otherwise it is null, which disables the control and shows
        // DefaultStrokeWidth.
        double? size = selected is not null
            ? GetUniversalObjectSize(selected)
            : defaultsTarget && ToolSupportsUniversalSize(_editorState.Tool)
                ? GetToolDefaultSize(_editorState.Tool, GetToolSizeFallback(_editorState.Tool))
                : null;
        _inspectorThickness.Enabled = !_editorState.BaseImageSelected && size.HasValue;
        if (size.HasValue)
        {
            EditorTool? semanticTool = selected is null ? _editorState.Tool : ToolForAnnotation(selected);
            // Runs before the clamp below, so the clamp uses whatever range this leaves on the
            // control.
            ConfigureInspectorSizeControl(semanticTool, selected);
        }

        _inspectorThickness.Value = Math.Clamp((decimal)(size ?? _editorState.DefaultStrokeWidth), _inspectorThickness.Minimum, _inspectorThickness.Maximum);
    }

    private void SyncInspectorSoftStyle(
        AnnotationObject? selected,
        CanvasVisualStyle style,
        bool objectTarget,
        bool defaultsTarget,
        PrivacyAnnotation? privacy)
    {
        // An opaque privacy cover disables feathering even though it is a selected object.
        bool opaqueCover = privacy?.IsOpaqueCover == true;
        bool supportsFeather = (objectTarget && selected is not CursorAnnotation) ||
            (defaultsTarget && ToolSupportsFeather(_editorState.Tool));
        // With the base image selected, feather edits the canvas style, so it is enabled
        // regardless of the selection checks.
        _inspectorFeather.Enabled = _editorState.BaseImageSelected || (supportsFeather && !opaqueCover);
        _inspectorFeather.Value = Math.Clamp(
            (decimal)(_editorState.BaseImageSelected ? style.FeatherRadius : selected?.EffectiveFeatherRadius ?? _editorState.DefaultFeatherRadius),
            _inspectorFeather.Minimum,
            _inspectorFeather.Maximum);
        _inspectorCornerRadius.Enabled = _editorState.BaseImageSelected ||
            (selected is not null && SupportsCornerRadius(selected)) ||
            (defaultsTarget && ToolSupportsCornerRadius(_editorState.Tool));
        _inspectorCornerRadius.Value = Math.Clamp(
            (decimal)(_editorState.BaseImageSelected ? style.CornerRadius : selected?.EffectiveCornerRadius ?? _editorState.DefaultCornerRadius),
            _inspectorCornerRadius.Minimum,
            _inspectorCornerRadius.Maximum);
    }

    private void SyncInspectorTypeSpecific(AnnotationObject? selected)
    {
        ArrowAnnotation? arrow = selected as ArrowAnnotation;
        bool arrowDefaults = selected is null && !_editorState.BaseImageSelected && _editorState.Tool == EditorTool.Arrow;
        _inspectorArrowStyle.Enabled = arrow is not null || arrowDefaults;
        // The enum value is used directly as the combo index, so the combo's item order must
        // follow the enum's order.
        _inspectorArrowStyle.SelectedIndex = (int)(arrow?.PresentationStyle ?? _editorState.DefaultArrowStyle);
        SyncInspectorCursorShape(selected);
        SyncInspectorLineStyle(selected);
        LoupeAnnotation? loupe = selected as LoupeAnnotation;
        bool loupeDefaults = selected is null && !_editorState.BaseImageSelected && _editorState.Tool == EditorTool.Loupe;
        _inspectorLoupeZoom.Enabled = loupe is not null || loupeDefaults;
        _inspectorLoupeZoom.Value = Math.Clamp((decimal)(loupe?.ZoomFactor ?? _editorState.DefaultLoupeZoom), _inspectorLoupeZoom.Minimum, _inspectorLoupeZoom.Maximum);
        SyncInspectorLoupe(loupe, loupeDefaults || loupe is not null);
        PrivacyAnnotation? privacy = selected as PrivacyAnnotation;
        bool defaultPrivacy = selected is null && !_editorState.BaseImageSelected
            && (_editorState.Tool is EditorTool.Privacy or EditorTool.RedactArea);
        _inspectorPrivacyMode.Enabled = privacy is not null || defaultPrivacy;
        // Strength applies to non-opaque privacy items or blur mode, or to tool defaults.
        _inspectorPrivacyStrength.Enabled = privacy is { IsOpaqueCover: false } or { Mode: PrivacyMode.Blur } || defaultPrivacy;
        // RedactArea defaults use the redaction fill mode, while the Privacy tool uses the privacy
        // mode default.
        _inspectorPrivacyMode.SelectedIndex = RedactionFillChoices.IndexOf(
            privacy?.Mode ?? (_editorState.Tool == EditorTool.RedactArea ? _editorState.DefaultRedactionFillMode : _editorState.DefaultPrivacyMode));
        SyncRedactionInspector(privacy, defaultPrivacy);
        _inspectorPrivacyStrength.Value = Math.Clamp(
            privacy?.Strength ?? _editorState.DefaultPrivacyStrength,
            decimal.ToInt32(_inspectorPrivacyStrength.Minimum),
            decimal.ToInt32(_inspectorPrivacyStrength.Maximum));
        ImageLayerAnnotation? image = selected as ImageLayerAnnotation;
        _inspectorImageBorder.Enabled = image is not null;
        _inspectorImageShadow.Enabled = image is not null;
        // The border box shows as checked only when the image has a positive border width.
        _inspectorImageBorder.Checked = image is not null && image.BorderWidth > 0;
        _inspectorImageShadow.Checked = image?.Shadow ?? false;
        SyncInspectorText(selected as TextAnnotation);
    }

    private void SyncInspectorCropDefaults()
    {
        _inspectorCropAspect.SelectedIndex = CropAspectPresetToIndex(_settings.EditorCropAspectPreset);
        _inspectorCropSnap.Checked = _settings.EditorCropSnapToEdges;
    }

    private void SyncInspectorCanvas(CanvasVisualStyle style)
    {
        bool canEditOrientation = CanEditCanvasOrientation();
        _inspectorCanvasRotate.Enabled = canEditOrientation;
        _inspectorCanvasFlipHorizontal.Enabled = canEditOrientation;
        _inspectorCanvasFlipVertical.Enabled = canEditOrientation;
        // Example: two quarter turns label the button "Rotation: 180°  •  Rotate +90°".
        _inspectorCanvasRotate.Text = style.RotationQuarterTurns == 0
            ? "Rotate 90° clockwise"
            : $"Rotation: {style.RotationQuarterTurns * 90}°  •  Rotate +90°";
        _inspectorCanvasFlipHorizontal.Checked = style.FlipHorizontal;
        _inspectorCanvasFlipVertical.Checked = style.FlipVertical;
        // Once canvas pages exist, the canvas fields are refreshed only while the base image is
        // selected.
        if (_editorState.BaseImageSelected || _inspectorCanvasPages.Length == 0)
        {
            SyncInspectorCanvasFields(style);
        }
    }

    /// <summary>
    /// Every field here is enabled only while the base image is selected.
    /// </summary>
    private void SyncInspectorCanvasFields(CanvasVisualStyle style)
    {
        _inspectorCanvasInset.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasExpansion.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasCornerRadius.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasFeather.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasBackgroundPreset.Enabled = _editorState.BaseImageSelected;
        SyncCanvasBuiltInPictureGrid(style);
        _inspectorCanvasAutoBalance.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasBackground.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasBackgroundImage.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasBackgroundFromLogo.Enabled = _editorState.BaseImageSelected;
        // Remove, scale and alignment also require an embedded background PNG to be present.
        _inspectorCanvasBackgroundImageRemove.Enabled = _editorState.BaseImageSelected && style.BackgroundImagePng.Length > 0;
        _inspectorCanvasBackgroundImageScale.Enabled = _editorState.BaseImageSelected && style.BackgroundImagePng.Length > 0;
        _inspectorCanvasBackgroundImageAlignment.Enabled = _editorState.BaseImageSelected && style.BackgroundImagePng.Length > 0;
        _inspectorCanvasTransparentBackground.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasSavedPreset.Enabled = _editorState.BaseImageSelected && _settings.EditorCanvasPresets.Count > 0;
        _inspectorCanvasSavePreset.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasAspect.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasShadow.Enabled = _editorState.BaseImageSelected;
        _inspectorCanvasInset.Value = Math.Clamp((decimal)style.InsetPixels, _inspectorCanvasInset.Minimum, _inspectorCanvasInset.Maximum);
        _inspectorCanvasExpansion.Value = Math.Clamp((decimal)style.ExpansionPixels, _inspectorCanvasExpansion.Minimum, _inspectorCanvasExpansion.Maximum);
        _inspectorCanvasCornerRadius.Value = Math.Clamp((decimal)style.CornerRadius, _inspectorCanvasCornerRadius.Minimum, _inspectorCanvasCornerRadius.Maximum);
        _inspectorCanvasFeather.Value = Math.Clamp((decimal)style.FeatherRadius, _inspectorCanvasFeather.Minimum, _inspectorCanvasFeather.Maximum);
        _inspectorCanvasBackground.Text = style.BackgroundBgra is { } bgra
            ? $"Background…  #{((bgra >> 16) & 0xFF):X2}{((bgra >> 8) & 0xFF):X2}{(bgra & 0xFF):X2}"
            : "Background…";
        // The label falls back from the built-in background name, to the file name of the source
        // path, to "embedded"; Path.GetFileName returns null for a null path, which lets the chain
        // continue.
        _inspectorCanvasBackgroundImage.Text = style.BackgroundImagePng.Length == 0
            ? "Background image…"
            : "Background image…  " +
                (BuiltInBackgrounds.Find(style.BackgroundBuiltInId)?.Name
                 ?? Path.GetFileName(_canvasBackgroundImageSourcePath)
                 ?? "embedded");
        _inspectorCanvasBackgroundImageScale.SelectedIndex = (int)style.BackgroundImageScaleMode;
        _inspectorCanvasBackgroundImageAlignment.SelectedIndex = (int)style.BackgroundImageAlignment;
        _inspectorCanvasBackgroundPreset.SelectedIndex = FindBuiltInCanvasBackgroundIndex(style.BackgroundBgra);
        // A null background color means transparent.
        _inspectorCanvasTransparentBackground.Checked = style.BackgroundBgra is null;
        int savedPresetIndex = FindSavedCanvasPresetIndex(style);
        _inspectorCanvasSavedPreset.SelectedIndex = savedPresetIndex;
        // Index 0 is never treated as a deletable saved preset.
        _inspectorCanvasDeletePreset.Enabled = _editorState.BaseImageSelected && savedPresetIndex > 0;
        SyncBrandKitInspectorEnabled();
        _inspectorCanvasAspect.SelectedIndex = CanvasAspectToIndex(style.AspectRatio);
        _inspectorCanvasShadow.Checked = style.Shadow;
        SyncLightingInspector(style);
        // Shadow alpha is shown as a percentage, e.g. 64 → 25.1 → 25.
        _inspectorCanvasShadowOpacity.Value = Math.Clamp((decimal)Math.Round(style.ShadowAlpha * 100.0 / 255.0), _inspectorCanvasShadowOpacity.Minimum, _inspectorCanvasShadowOpacity.Maximum);
        _inspectorCanvasShadowBlur.Value = Math.Clamp((decimal)style.ShadowBlur, _inspectorCanvasShadowBlur.Minimum, _inspectorCanvasShadowBlur.Maximum);
        _inspectorCanvasShadowOffsetX.Value = Math.Clamp((decimal)style.ShadowOffsetX, _inspectorCanvasShadowOffsetX.Minimum, _inspectorCanvasShadowOffsetX.Maximum);
        _inspectorCanvasShadowOffsetY.Value = Math.Clamp((decimal)style.ShadowOffsetY, _inspectorCanvasShadowOffsetY.Minimum, _inspectorCanvasShadowOffsetY.Maximum);
    }

    private void SyncInspectorArrangeVisibility()
    {
        int selection = _editorState.SelectionCount;
        // The arrange controls need at least two selected objects and no base-image selection.
        bool beside = selection >= 2 && !_editorState.BaseImageSelected;
        _inspectorArrangeSection.Visible = beside;
        _inspectorArrangeRow.Visible = beside;
        for (int index = 0; index < _inspectorArrangeButtons.Length; index++)
        {
            // The first six buttons work with two objects; the rest are enabled only for three or
            // more.
            _inspectorArrangeButtons[index].Enabled = index < 6 || selection >= 3;
        }
    }

    /// <summary>
    /// Moves the flow children from the one holding first through the one holding last into a new
    /// InspectorPage, placed where the run began. It returns null when first is not in the flow or
    /// last comes before it.
    /// </summary>
    private InspectorPage? GroupInspectorPage(Control first, Control last)
    {
        FlowLayoutPanel flow = _inspectorFlow;
        // GetChildIndex with throwException false yields -1 for a control that is not a direct
        // child, which the check below rejects.
        int firstIndex = flow.Controls.GetChildIndex(InspectorFlowChild(flow, first) ?? first, false);
        int lastIndex = flow.Controls.GetChildIndex(InspectorFlowChild(flow, last) ?? last, false);
        if (firstIndex < 0 || lastIndex < firstIndex)
        {
            return null;
        }

        InspectorPage page = new() { BackColor = flow.BackColor };
        // The run is copied out first, because adding a control to the page removes it from the
        // flow and would shift the remaining indices.
        Control[] toMove = new Control[lastIndex - firstIndex + 1];
        for (int index = firstIndex; index <= lastIndex; index++)
        {
            toMove[index - firstIndex] = flow.Controls[index];
        }

        // Layout is suspended on both containers so moving each control does not trigger a
        // relayout.
        flow.SuspendLayout();
        page.SuspendLayout();
        foreach (Control control in toMove)
        {
            page.Controls.Add(control);
        }

        flow.Controls.Add(page);
        // Add appends at the end, so the page is moved back to the run's original position.
        flow.Controls.SetChildIndex(page, firstIndex);
        page.ResumeLayout(true);
        flow.ResumeLayout(true);
        return page;
    }

    /// <summary>
    /// Walks up the parent chain to find the ancestor that is a direct child of flow; returns null
    /// if the control is not inside flow.
    /// </summary>
    private static Control? InspectorFlowChild(Control flow, Control control)
    {
        for (Control? current = control; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current.Parent, flow))
            {
                return current;
            }
        }

        return null;
    }

    private void GroupCanvasInspectorPages()
    {
        // A non-empty page array means grouping already ran, so repeated calls leave the layout
        // unchanged.
        if (_inspectorCanvasPages.Length > 0)
        {
            return;
        }

        // Up to two pages are built, general and stage; a range that cannot be found is simply
        // skipped.
        List<InspectorPage> pages = new(2);
        if (GroupInspectorPage(_brandKitSection, _inspectorCanvasAspect) is { } general)
        {
            pages.Add(general);
        }

        if (GroupInspectorPage(_inspectorCanvasBackgroundSection, _inspectorCanvasShadowOffsetY) is { } stage)
        {
            pages.Add(stage);
        }

        // After this, SyncInspectorCanvas refreshes the canvas fields only while the base image is
        // selected.
        _inspectorCanvasPages = pages.ToArray();
    }
}
