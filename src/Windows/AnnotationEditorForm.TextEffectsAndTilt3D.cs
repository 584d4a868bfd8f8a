/*
 * Draws the on-image text editing overlay and builds, syncs and handles the inspector controls for
 * text effects and for the 3D tilt and object shadow block. Control events flow into the Apply
 * helpers (ApplyTextEffectParameters, ApplyInspectorObject, ApplyTilt3D, ApplyObjectTilt3D), which
 * edit the selected annotation or the base image settings. SyncInspectorTextEffect writes the
 * model back into the same controls. Every handler first checks _syncingInspector so that those
 * programmatic writes are not echoed back as edits. The Build methods create the control fields
 * that the sync and handler methods read, so they must run first. Slider drags apply live and
 * commit on DragCompleted with live false, after which the inspector re-syncs unless the field
 * still has focus.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    // Draws the text editing overlay over the image: a dashed box around the edited text, the
    // selection highlight of the editing TextBox and its caret at the position it will type into.
    private void DrawTextEditOverlay(Graphics graphics, Rectangle imageRect, TextAnnotation text, float scale)
    {
        // Saves the graphics state so the rotation and anti-aliasing set here are undone by the
        // Restore at the end, and do not leak into later painting.
        GraphicsState savedTransform = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A non-zero angle means the text is turned, so the whole overlay is rotated about the
        // same centre and the box, selection and caret stay aligned with the glyphs.
        float angle = TurnedClientAngle(text, imageRect, out PointF turnCenter);
        if (angle != 0f)
        {
            graphics.TranslateTransform(turnCenter.X, turnCenter.Y);
            graphics.RotateTransform(angle);
            graphics.TranslateTransform(-turnCenter.X, -turnCenter.Y);
        }

        Rectangle box = SourceRectToClient(text.Bounds, imageRect);
        // Pads the box around the text bounds, scaled with the zoom: at scale 2 it grows by 8 px
        // left and right and 6 px top and bottom, so the dashes do not touch the glyphs.
        box.Inflate((int)Math.Round(4 * scale), (int)Math.Round(3 * scale));
        using (Pen frame = new(Color.FromArgb(170, _editorTheme.Accent), Math.Max(1, scale)) { DashStyle = DashStyle.Dash })
            graphics.DrawRectangle(frame, box);

        // With no edit box both values are 0, so no highlight is drawn and the caret sits at index
        // 0.
        int selStart = _textEditBox?.SelectionStart ?? 0;
        int selLength = _textEditBox?.SelectionLength ?? 0;
        if (selLength > 0)
        {
            using SolidBrush tint = new(Color.FromArgb(68, _editorTheme.Accent));
            // The compositor returns one rectangle per line of the selection in source
            // coordinates, and each is mapped to the client before filling.
            foreach (AnnotationRect line in AnnotationCompositor.GetTextSelection(text, selStart, selLength))
                graphics.FillRectangle(tint, SourceRectToClient(line, imageRect));
        }

        if (_textCaretOn)
        {
            // The caret sits at the selection's active end: the start while dragging
            // leftward (anchor at the end), otherwise the end.
            int caretAt = selStart + selLength;
            // Example: anchor 8, SelectionStart 3, SelectionLength 5. The anchor is past the
            // start, so the drag went leftward and the caret is drawn at 3 rather than 8.
            if (_textEditBox is not null && _textEditDragAnchor is int anchor && anchor > selStart)
                caretAt = selStart;
            TextCaretGeometry caret = AnnotationCompositor.GetTextCaret(text, caretAt);
            // Both caret ends are mapped separately, and the line between them is drawn under the
            // rotation set above.
            Point top = SourceToClient(new AnnotationPoint(caret.X, caret.Top), imageRect);
            Point bottom = SourceToClient(new AnnotationPoint(caret.X, caret.Top + caret.Height), imageRect);
            using Pen bar = new(_editorTheme.Accent, Math.Max(1.5f, 2f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            graphics.DrawLine(bar, top, bottom);
        }

        graphics.Restore(savedTransform);
    }

    // Text effects gallery in the Text inspector: the first tile is None, every other tile is
    // rendered from the preset catalog. Choosing a tile applies the preset right away.
    private void BuildTextEffectGallery(FlowLayoutPanel flow)
    {
        // The label and gallery are kept in fields so that SyncInspectorTextEffect can enable the
        // gallery and select a tile later.
        _inspectorTextEffectsLabel = AddInspectorLabel(flow, "Text effects");
        ModernSwatchGrid gallery = new()
        {
            Width = 236,
            AccessibleName = "Text effects",
            MinimumTileDip = 64, MaximumTileDip = 112, TileAspect = .62f, ShowLabels = true
        };
        // The None tile is always at index 0, so a gallery index equals the index into items, and
        // preset tiles start at 1.
        List<SwatchItem> items = new() { new SwatchItem(TextEffectNoneTileId, "None. Plain text", "None") };
        items.AddRange(TextEffectPresets.All.Select(preset => new SwatchItem(
            preset.Id, preset.Label + ". " + preset.Description, preset.Label)));
        gallery.SetItems(items);
        // Tile bitmaps are rendered on demand per index. The None tile passes a null effect id, so
        // it renders plain text with the "Aa" sample.
        SwatchBitmapTiles tiles = new(gallery, (index, width, height) =>
        {
            string id = items[index].Id;
            string? effectId = id == TextEffectNoneTileId ? null : id;
            return TextEffectRenderer.RenderTile(effectId, TextEffectTileSample(effectId), width, height, TextEffectTileBackground);
        });
        gallery.TilePainter = (graphics, art, index, _) => tiles.Paint(graphics, art, index);
        // The tile cache is tied to the gallery's lifetime and is disposed with it.
        gallery.Disposed += (_, _) => tiles.Dispose();
        // Any tile change goes through ApplyInspectorTextEffect, which ignores changes made while
        // syncing and re-picks of the current preset.
        gallery.SelectedIndexChanged += (_, _) => ApplyInspectorTextEffect();
        _inspectorTextEffects = gallery;
        flow.Controls.Add(gallery);
    }

    // Each tile shows a short sample word suited to its effect.
    internal static string TextEffectTileSample(string? presetId) => presetId switch
    {
        null => "Aa",
        "halloween" => "Spooky",
        "cloud" => "Hey",
        "neon" or "neon-pink" => "Open",
        "sticker" => "Yay!",
        "glitch" => "Err0r",
        "arc" or "wave" => "Hello",
        "picture" => "Wow",
        _ => "Wow"
    };

    // The settings of the chosen effect. These edit the selected text's EffectParameters,
    // never a copy of the preset.
    private void BuildTextEffectParameters(FlowLayoutPanel flow)
    {
        // These two buttons open the color picker for the fill or the accent side of the effect.
        // Their labels are rewritten with the current hex color during sync.
        _textEffectFillColor = CreateRedactionAction("Text color", () => ChooseTextEffectColor(accent: false));
        _textEffectAccentColor = CreateRedactionAction("Effect color", () => ChooseTextEffectColor(accent: true));
        flow.Controls.Add(_textEffectFillColor);
        flow.Controls.Add(_textEffectAccentColor);
        // Strength is a percent of the preset: 100 is the preset as designed, 250 exaggerates it.
        _textEffectStrengthLabel = AddInspectorLabel(flow, "Effect strength");
        // The update factory maps a slider value to a parameter edit, so a slider at 150 sets
        // Intensity to 1.5.
        _textEffectStrength = AddTextEffectSlider(flow, "Effect strength", 10, 250, 100,
            value => p => p with { Intensity = value / 100f });
        _textEffectDirectionLabel = AddInspectorLabel(flow, "Direction");
        // The default of 45 matches the fallback angle returned by ResolveEffectAngle.
        _textEffectDirection = AddTextEffectSlider(flow, "Effect direction in degrees", 0, 359, 45,
            value => p => p with { AngleDegrees = value });
        _textEffectWarpLabel = AddInspectorLabel(flow, "Warp");
        _textEffectWarp = new ModernChoice { Width = 236, AccessibleName = "Text warp" };
        // The item order follows TextWarpLabels, so an item index doubles as the TextWarpKind
        // value. Sync sets SelectedIndex from the enum the same way.
        _textEffectWarp.Items.AddRange(TextWarpLabels);
        _textEffectWarp.SelectedIndexChanged += (_, _) =>
        {
            if (_syncingInspector) return;
            // The clamp keeps the cast inside the label range. A SelectedIndex of -1 (nothing
            // chosen) becomes the first warp kind.
            TextWarpKind warp = (TextWarpKind)Math.Clamp(_textEffectWarp.SelectedIndex, 0, TextWarpLabels.Length - 1);
            ApplyTextEffectParameters(p => p with { Warp = warp });
        };
        flow.Controls.Add(_textEffectWarp);
        _textEffectWarpAmountLabel = AddInspectorLabel(flow, "Warp amount");
        // Warp amount runs from -100 to 100 percent, so a slider at -40 stores WarpAmount -0.4.
        _textEffectWarpAmount = AddTextEffectSlider(flow, "Warp amount", -100, 100, 50,
            value => p => p with { WarpAmount = value / 100f });
        _textEffectPictureLabel = AddInspectorLabel(flow, "Picture fill");
        _textEffectPicture = new ModernChoice { Width = 236, AccessibleName = "Picture fill" };
        _textEffectPicture.Items.Add("None");
        // "None" occupies index 0, so every background appears shifted by one.
        _textEffectPicture.Items.AddRange([.. BuiltInBackgrounds.All.Select(item => item.Name)]);
        _textEffectPicture.SelectedIndexChanged += (_, _) =>
        {
            if (_syncingInspector) return;
            int index = _textEffectPicture.SelectedIndex;
            // Example: index 3 selects BuiltInBackgrounds.All[2], while index 0 clears the texture
            // to null.
            string? textureId = index > 0 ? BuiltInBackgrounds.All[index - 1].Id : null;
            ApplyTextEffectParameters(p => p with { FillTextureId = textureId });
        };
        flow.Controls.Add(_textEffectPicture);
        // Reset replaces the whole parameter object with null. Sync then disables this button,
        // because there are no overrides left.
        _textEffectReset = CreateRedactionAction("Reset effect settings", () => ApplyTextEffectParameters(_ => null));
        flow.Controls.Add(_textEffectReset);
    }

    // A slider of the Text effect section; each change writes the selected text's EffectParameters.
    private ModernSlider AddTextEffectSlider(FlowLayoutPanel flow, string name, int minimum, int maximum,
        int value, Func<int, Func<TextEffectParameters, TextEffectParameters>> update)
    {
        ModernSlider slider = new()
        {
            Minimum = minimum, Maximum = maximum, Value = value,
            Width = 236, Height = InspectorFieldHeightDip, AccessibleName = name
        };
        // Each value change builds a fresh edit from the current slider value and passes it
        // through the same guarded apply path as the other controls.
        slider.ValueChanged += (_, _) => ApplyTextEffectParameters(update(slider.Value));
        WireInspectorContinuousEdit(slider);
        flow.Controls.Add(slider);
        return slider;
    }

    private void ApplyTextEffectParameters(Func<TextEffectParameters, TextEffectParameters> update)
    {
        // Only a selected text that already has an effect preset can take parameter edits. Edits
        // during sync are dropped so that setting control values does not write back to the model.
        if (_syncingInspector || GetSelected() is not TextAnnotation { EffectPresetId: not null } text)
            return;
        ApplyInspectorObject(text, annotation =>
        {
            TextAnnotation current = (TextAnnotation)annotation;
            // With no stored overrides the update starts from default parameters. The result is
            // therefore a full parameter object holding just the changed field.
            TextEffectParameters before = current.EffectParameters ?? new TextEffectParameters();
            TextEffectParameters after = update(before);
            // The parameters are compared by value. When the edit changes nothing, the same
            // annotation instance is returned instead of a modified copy.
            return after == current.EffectParameters ? current : current with { EffectParameters = after };
        });
    }

    private void ChooseTextEffectColor(bool accent)
    {
        // The picker needs a resolvable preset to know which colors the effect renders. An unknown
        // preset id does nothing.
        if (GetSelected() is not TextAnnotation { EffectPresetId: not null } text) return;
        TextEffectPreset? preset = TextEffectPresets.Resolve(text.EffectPresetId);
        if (preset is null) return;
        // The picker starts at the color the effect currently renders.
        TextEffectStyle effective = TextEffectPresets.Apply(preset.Style, text.EffectParameters);
        // Accent starts at the first visible accent layer's color. The text color starts at the
        // first fill's top color, or opaque white when the style has no fills.
        uint initial = accent ? ResolveAccentColor(effective) : effective.Fills.Count > 0 ? effective.Fills[0].TopBgra : 0xFFFFFFFF;
        using EditorColorPickerDialog dialog = new(ToDrawingColor(initial), _editorTheme, accent ? "Effect color" : "Text color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        uint wanted = ToOpaqueBgra(dialog.SelectedColor);
        // Only the chosen side is overwritten. Picking the text color sets both FillBgra and
        // FillEndBgra to the same value, while the accent keeps its previous override.
        ApplyTextEffectParameters(p => p with
        {
            FillBgra = accent ? p.FillBgra : wanted,
            FillEndBgra = accent ? p.FillEndBgra : wanted,
            AccentBgra = accent ? wanted : p.AccentBgra,
        });
    }

    private static uint ResolveAccentColor(TextEffectStyle style)
    {
        foreach (TextEffectLayer layer in style.Layers)
        {
            if (!layer.Accent) continue;
            // Only the listed layer types carry a color. Any other accent layer yields 0, which
            // the alpha test below skips.
            uint bgra = layer switch
            {
                TextEffectStrokeLayer s => s.Bgra,
                TextEffectGlowLayer g => g.Bgra,
                TextEffectShadowLayer sh => sh.Bgra,
                TextEffectExtrusionLayer e => e.Bgra,
                TextEffectEchoLayer echo => echo.Bgra,
                TextEffectLabelLayer l => l.Bgra,
                _ => 0u
            };
            // The top byte is alpha. A layer counts only if it is not fully transparent, and its
            // color is returned opaque: 0x80FF0000 becomes 0xFFFF0000.
            if (bgra >> 24 != 0) return bgra | 0xFF000000u;
        }
        return 0xFFFFFFFF;
    }

    private static float ResolveEffectAngle(TextEffectStyle style)
    {
        foreach (TextEffectLayer layer in style.Layers)
        {
            switch (layer)
            {
                // The first layer that carries a direction wins, so layer order in the style
                // decides which angle the Direction slider shows.
                case TextEffectExtrusionLayer e: return e.AngleDegrees;
                case TextEffectEchoLayer e: return e.AngleDegrees;
                case TextEffectSplitLayer s: return s.AngleDegrees;
                case TextEffectShadowLayer s when s.OffsetX != 0f || s.OffsetY != 0f:
                    // A shadow's angle comes from its offset. An offset of (3, 3) gives 45°, and
                    // (0, -4) gives -90°, which sync then normalises to 270.
                    return MathF.Atan2(s.OffsetY, s.OffsetX) * 180f / MathF.PI;
            }
        }
        return 45f;
    }

    private void SyncInspectorTextEffect(TextAnnotation? text)
    {
        // The gallery is disabled, not hidden, when no text is selected. The parameter block is
        // hidden unless the stored preset id resolves.
        _inspectorTextEffects.Enabled = text is not null;
        TextEffectPreset? preset = text is null ? null : TextEffectPresets.Resolve(text.EffectPresetId);
        SetTextEffectParametersVisible(preset is not null);
        if (text is null) return;
        // A text whose preset id does not resolve shows the None tile, because the resolved preset
        // is null.
        _inspectorTextEffects.SelectId(preset?.Id ?? TextEffectNoneTileId);
        if (preset is null) return;
        TextEffectParameters? p = text.EffectParameters;
        // Controls show the effective style, meaning the preset with the overrides applied, rather
        // than the raw overrides.
        TextEffectStyle style = TextEffectPresets.Apply(preset.Style, p);
        uint fill = style.Fills.Count > 0 ? style.Fills[0].TopBgra : 0xFFFFFFFF;
        // Only the RGB part is shown: a fill of 0xFF3366CC reads "Text color #3366CC".
        _textEffectFillColor.Text = style.FillTextureId is null ? $"Text color #{fill & 0xFFFFFFu:X6}" : "Text color (picture fill)";
        _textEffectAccentColor.Text = $"Effect color #{ResolveAccentColor(style) & 0xFFFFFFu:X6}";
        // Intensity defaults to 1 (100). The result is clamped to the slider range, so a stored
        // 3.0 shows as 250.
        _textEffectStrength.Value = Math.Clamp((int)MathF.Round((p?.Intensity ?? 1f) * 100f), _textEffectStrength.Minimum, _textEffectStrength.Maximum);
        int angle = (int)MathF.Round(p?.AngleDegrees ?? ResolveEffectAngle(preset.Style));
        // Normalises any angle into 0..359: -30 becomes ((-30 % 360) + 360) % 360 = 330, and 360
        // becomes 0.
        _textEffectDirection.Value = ((angle % 360) + 360) % 360;
        _textEffectWarp.SelectedIndex = (int)style.Warp;
        // WarpAmount is a fraction, so 0.5 shows as 50. Values outside ±1 are clamped to the
        // slider's ends.
        _textEffectWarpAmount.Value = Math.Clamp((int)MathF.Round(style.WarpAmount * 100f), -100, 100);
        _textEffectWarpAmount.Enabled = style.Warp != TextWarpKind.None; // a dead control reads as broken
        string? textureId = style.FillTextureId;
        // FindIndex gives -1 for no texture or an unknown id. Adding one below then selects the
        // "None" item at index 0, mirroring the shift used when the picture is chosen.
        int pictureIndex = textureId is null ? -1 : BuiltInBackgrounds.All.ToList().FindIndex(item => item.Id == textureId);
        _textEffectPicture.SelectedIndex = pictureIndex + 1;
        // Reset is only useful when overrides exist.
        _textEffectReset.Enabled = p is not null;
    }

    // A selected preset shows the settings block; None hides it.
    private void SetTextEffectParametersVisible(bool visible)
    {
        _textEffectFillColor.Visible = visible;
        _textEffectAccentColor.Visible = visible;
        SetInspectorFieldVisible(_textEffectStrengthLabel, _textEffectStrength, visible);
        SetInspectorFieldVisible(_textEffectDirectionLabel, _textEffectDirection, visible);
        SetInspectorFieldVisible(_textEffectWarpLabel, _textEffectWarp, visible);
        SetInspectorFieldVisible(_textEffectWarpAmountLabel, _textEffectWarpAmount, visible);
        SetInspectorFieldVisible(_textEffectPictureLabel, _textEffectPicture, visible);
        _textEffectReset.Visible = visible;
    }

    private void ApplyInspectorTextEffect()
    {
        // Drops changes made during sync, changes with no selected text, and changes with no
        // selected tile.
        if (_syncingInspector || GetSelected() is not TextAnnotation text || _inspectorTextEffects.SelectedId is not string id)
            return;
        // The None tile maps back to a null preset id.
        string? effect = id == TextEffectNoneTileId ? null : id;
        // Re-choosing the preset already in use returns early, so its parameter overrides are kept
        // rather than cleared by the switch below.
        if (string.Equals(TextEffectPresets.Resolve(text.EffectPresetId)?.Id, effect, StringComparison.Ordinal))
            return;
        // A preset switch resets the parameters; the old preset's settings don't mean anything to
        // the new one.
        ApplyInspectorObject(text, annotation => ((TextAnnotation)annotation) with { EffectPresetId = effect, EffectParameters = null });
    }

    // The framing choice of the 3D image block: Fit or Free.
    private void BuildTilt3DFramingChoice(FlowLayoutPanel flow)
    {
        _tilt3DFramingLabel = AddInspectorLabel(flow, "Framing");
        _tilt3DFraming = new ModernChipRow
        {
            Width = 236,
            AccessibleName = "3D framing"
        };
        _tilt3DFraming.SetItems(["Fit", "Free"]);
        // Fit is the initial framing choice.
        _tilt3DFraming.SelectedIndex = 0;
        _tilt3DFraming.SelectedIndexChanged += (_, _) => OnTilt3DFramingChanged();
        flow.Controls.Add(_tilt3DFraming);
    }

    // Attaches the sliders of the 3D and object shadow rows, commits their edits on release,
    // and sets the tooltips of the 3D block.
    private void AttachTilt3DInspectorSliders()
    {
        // The device rows are attached first, then the per-row 3D and shadow sliders.
        AttachDeviceInspectorSliders();
        foreach (Tilt3DRow row in _tilt3DRows)
        {
            // Each row's slider is stored back on the row so the change handlers can check its
            // focus. A null slider gets no commit handler.
            row.Slider = AttachInspectorParameterSlider(row.Label, row.Number, row.AccessibleName);
            if (row.Slider is not null)
            {
                Tilt3DRow captured = row;
                // Releasing the slider commits the value as a non-live edit. Without a GPU
                // preview, a preview render is also queued so the result shows up.
                row.Slider.DragCompleted += (_, _) =>
                {
                    OnTilt3DRowChanged(captured, live: false);
                    if (!Tilt3DGpuPreviewAvailable)
                        QueuePreviewRender(commit: false);
                };
            }
        }
        _inspectorDepthSlider = AttachInspectorParameterSlider(_inspectorDepthLabel, _inspectorDepth, "3D object height");
        if (_inspectorDepthSlider is not null)
            _inspectorDepthSlider.DragCompleted += (_, _) => OnTilt3DDepthChanged(live: false);

        foreach (ObjectShadowRow row in _inspectorShadowRows)
        {
            row.Slider = AttachInspectorParameterSlider(row.Label, row.Number, row.AccessibleName);
            if (row.Slider is not null)
            {
                ObjectShadowRow captured = row;
                row.Slider.DragCompleted += (_, _) => OnObjectShadowRowChanged(captured, live: false);
            }
        }
        // The tooltip component may be absent, in which case no tooltips are set.
        _editorToolTip?.SetToolTip(_inspectorShadowMode, "Auto follows the image's 3D shadow. On or Off overrides it for this object.");
        _editorToolTip?.SetToolTip(_inspectorShadowReset, "Put this object back on the image with the automatic shadow.");
        _editorToolTip?.SetToolTip(_tilt3DFraming, "Fit centres the image with a margin. Free lets you zoom and place it anywhere in the frame, even cropped at an edge.");
        _editorToolTip?.SetToolTip(_tilt3DFramingButton, "Drag to move the image in the frame, scroll or pinch to zoom, double-click to fit.");
        _editorToolTip?.SetToolTip(_tilt3DTabletop, "The background becomes the table the image rests on and tilts with it.");
        _editorToolTip?.SetToolTip(_tilt3DEditFlat, "Optional: show the flat image for pixel-precise work. Off keeps the 3D view and edits objects right on it.");
        _editorToolTip?.SetToolTip(_inspectorDepth, "Raise this object above the image in 3D. 0 sits on it; higher floats it further and moves its shadow away.");
    }

    // Depth applies to every object except privacy, spotlight and magnifier objects.
    private static bool SupportsTilt3DDepth(AnnotationObject annotation) =>
        annotation is not (PrivacyAnnotation or SpotlightAnnotation or LoupeAnnotation);

    /// <summary>
    /// Whole degrees in the invariant culture, so 12.6 shows as "13°".
    /// </summary>
    private static string DegreeText(decimal value) => value.ToString("F0", CultureInfo.InvariantCulture) + "°";

    private static decimal? ParseDegrees(string text)
    {
        // Strips the degree sign and surrounding spaces before parsing: " 12.5° " parses to 12.5
        // and "abc" to null. The invariant culture means the decimal point is always '.'.
        string trimmed = text.Replace("°", string.Empty, StringComparison.Ordinal).Trim();
        return decimal.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value) ? value : null;
    }

    private void OnTilt3DPresetChipChanged()
    {
        // Chip edits apply only to the base image, and a cleared chip selection (-1) is ignored.
        if (_syncingInspector || !_editorState.BaseImageSelected || _tilt3DPresetChips.SelectedIndex < 0)
            return;
        int index = _tilt3DPresetChips.SelectedIndex;
        // Item1 of the chip table holds the preset to apply.
        ApplyTilt3DPreset(Tilt3DChipPresets[index].Item1);
        // Re-syncs so the degree rows show the values of the preset just applied.
        SyncInspector();
    }

    // One degree row (X, Y or Z): type-in or slider drag; a fixed row switches the preset to Off.
    private void OnTilt3DRowChanged(Tilt3DRow row, bool live)
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        double value = (double)row.Number.Value;
        // Free framing rows keep their own settings and pass through the framing keeper. Every
        // other row forces 3D on and takes the preset out of play, so the typed angle is not
        // overridden.
        ApplyTilt3D(settings => row.FreeRow
            // Free framing keeps the image in view after the change.
            ? KeepTilt3DFramingInView(row.Write(settings, value))
            : row.Write(settings, value) with { Enabled = true, Preset = Tilt3DPresetId.Off }, live);
        // During a live drag without a GPU preview, a non-committing preview render keeps the view
        // following the slider.
        if (live && !Tilt3DGpuPreviewAvailable)
            QueuePreviewRender(commit: false);
        if (!live && !row.Number.ContainsFocus && row.Slider?.ContainsFocus != true)
            SyncInspector(); // snap to the clamped/step-rounded value; never under a live slider
    }

    private void OnTilt3DShadowToggled()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        bool on = _tilt3DShadowToggle.Checked;
        // Switching the shadow changes only that flag. The following sync refreshes the rest of
        // the block.
        ApplyTilt3D(settings => settings with { Shadow = on });
        SyncInspector();
    }

    // Tabletop belongs to the background lighting, so it goes through the inspector canvas path,
    // then the lighting of the current 3D frame is patched right away.
    private void OnTilt3DTabletopToggled()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        bool on = _tilt3DTabletop.Checked;
        ApplyInspectorCanvas(style => style with { Lighting = style.Lighting with { Tabletop = on } });
        PatchTilt3DFrameLighting();
    }

    private void OnTilt3DScopeChanged()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected || _tilt3DScope.SelectedIndex < 0)
            return;
        // Index 1 selects FrameOutside, and any other valid index selects Tile.
        Tilt3DScope scope = _tilt3DScope.SelectedIndex == 1 ? Tilt3DScope.FrameOutside : Tilt3DScope.Tile;
        ApplyTilt3D(settings => settings with { Scope = scope });
    }

    private void OnTilt3DDepthChanged(bool live)
    {
        // Depth applies to objects, so this returns when the base image is selected, the reverse
        // of the base image handlers above.
        if (_syncingInspector || _editorState.BaseImageSelected) return;
        ApplyObjectDepth((double)_inspectorDepth.Value, live);
        FinishObjectTilt3DEdit(live, _inspectorDepth, _inspectorDepthSlider);
    }

    private void OnObjectShadowModeChanged()
    {
        if (_syncingInspector || _editorState.BaseImageSelected || _inspectorShadowMode.SelectedIndex < 0)
            return;
        // The chip index selects from ObjectShadowModes, so the chip order must match that table.
        Tilt3DObjectShadowMode mode = ObjectShadowModes[_inspectorShadowMode.SelectedIndex];
        ApplyObjectTilt3D(item => item with { Shadow3DMode = mode });
        SyncInspector();
    }

    private void OnObjectShadowRowChanged(ObjectShadowRow row, bool live)
    {
        if (_syncingInspector || _editorState.BaseImageSelected) return;
        double value = (double)row.Number.Value;
        ApplyObjectTilt3D(item => row.Write(item, value), live);
        FinishObjectTilt3DEdit(live, row.Number, row.Slider);
    }

    private void OnObjectShadowReset()
    {
        if (_syncingInspector || _editorState.BaseImageSelected) return;
        // Returns the object to the image plane, puts the shadow mode back to Auto, and clears
        // every shadow override to null.
        ApplyObjectTilt3D(item => item with
        {
            Depth = 0,
            Shadow3DMode = Tilt3DObjectShadowMode.Auto,
            Shadow3DOpacity = null,
            Shadow3DSoftness = null,
            Shadow3DDistance = null
        });
        SyncInspector();
    }

    private void FinishObjectTilt3DEdit(bool live, ModernNumberBox number, ModernSlider? slider)
    {
        // The same snap rule as the degree rows: re-sync after a committed edit, unless the number
        // box or slider still has focus, so that a live drag is not overwritten.
        if (!live && !number.ContainsFocus && slider?.ContainsFocus != true)
            SyncInspector(); // snap to the clamped/step-rounded value; never under a live slider
    }

    /// <summary>
    /// All four conditions must hold: a 3D frame exists, the displayed pose is enabled, the GPU
    /// preview is available and the 3D view is active.
    /// </summary>
    private bool Tilt3DEditActive =>
        _tilt3DFrame is not null && _tilt3DDisplayPose.Enabled && Tilt3DGpuPreviewAvailable && Tilt3DViewActive;

    // The mapping depth for an edit now in flight: the plane override while it lasts, else the
    // selected object's depth (0 with no object).
    private double Tilt3DMappingDepth() => _tilt3DPlaneOverride ?? GetSelected()?.EffectiveDepth ?? 0d;
}
