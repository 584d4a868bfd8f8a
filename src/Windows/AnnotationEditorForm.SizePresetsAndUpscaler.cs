/*
 * Sets up and restyles the editor's right-hand inspector: it refits the legacy controls for the
 * modern shell, replaces the Size slider with a row of five preset buttons, and adds a collapsible
 * Enhance section that compares 2× upscaler backends side by side. Size preset clicks go out
 * through the shared EditorViewModel shadow host and come back to ChooseInspectorSizePreset.
 * Upscaler previews follow a debounce-then-render pipeline: ScheduleUpscalerPreviewRefresh records
 * the document and restarts a timer, StartUpscalerPreviewRender starts a background worker, and
 * RenderUpscalerPreviews posts each result to the UI thread through PostUpscalerPreview. The
 * shared _upscalerPreviewGeneration counter is bumped whenever previews become stale, and any
 * rendered result whose captured generation no longer matches is dropped.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;
internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Casts the current view model's ShadowHost to the view-model editor type; if ShadowHost is
    /// null the cast yields null and the caller's member call throws, and a host of any other type
    /// throws InvalidCastException.
    /// </summary>
    [UnconditionalSuppressMessage("AOT", "IL3050:Avoid calling members annotated with 'RequiresDynamicCodeAttribute'", Justification = "The annotated MVVM shell is retired; MVVM-Modernization.10 removes it after legacy editor Undo/Redo is proven by tests.")]
    private static ViewModels.AnnotationEditorForm RequireShadowHost()
        => (ViewModels.AnnotationEditorForm)ViewModels.EditorViewModel.Current.ShadowHost!;

    /// <summary>
    /// Restyles every control under the inspector panel and then attaches the sliders, size presets
    /// and Enhance section. The order matters: _inspectorSizeSlider must be assigned before
    /// AttachInspectorSizePresetButtons runs, because that method hides the slider and follows its
    /// bounds.
    /// </summary>
    private void StyleLegacyInspectorForModernShell()
    {
        // The ??= assignments create each font only once, so calling this again reuses the
        // existing font objects instead of allocating new ones.
        _layerRowFont ??= AppTypography.CreateBody(9.75F);
        _layerRowSelectedFont ??= AppTypography.Create(9.75F, UiFontWeight.SemiBold, GraphicsUnit.Point);
        _inspectorTitleFont ??= AppTypography.CreateHeading(10.5F, GraphicsUnit.Point);
        _inspectorSectionHeadingFont ??= AppTypography.CreateOverline();
        _inspectorLabelFont ??= AppTypography.CreateLabel(9F, GraphicsUnit.Point);
        _inspectorActionFont ??= AppTypography.CreateCommand(9F, GraphicsUnit.Point);
        _inspectorChoiceFont ??= AppTypography.CreateChoice(9.75F, GraphicsUnit.Point);
        _inspectorPanel.Padding = new Padding(2, 6, 2, 2);
        _inspectorPanel.Dock = DockStyle.Fill;
        // Section headings get the overline font and the top-rule treatment below; every other
        // label except the help text gets the label font.
        Label[] sectionLabels = [_inspectorCropSection, _inspectorTextSection, _inspectorArrangeSection, _inspectorCanvasLayoutSection, _inspectorCanvasOrientationSection, _inspectorCanvasBackgroundSection, _inspectorCanvasShadowSection, _inspectorTilt3DSection];
        foreach (Control control in EnumerateControls(_inspectorPanel))
        {
            // Only controls that are exactly 236 wide are widened to 270; controls of any other
            // width keep their size.
            if (control.Width == 236) control.Width = 270;
            // The branches are checked in order, so the title and the section headings never fall
            // through to the generic label font, and _inspectorHelp keeps whatever font it already
            // had.
            if (control is Label label && label == _inspectorTitle) control.Font = _inspectorTitleFont;
            else if (control is Label sectionLabel && sectionLabels.Contains(sectionLabel)) control.Font = _inspectorSectionHeadingFont;
            else if (control is Label fieldLabel && fieldLabel != _inspectorHelp) control.Font = _inspectorLabelFont;
            if (control is Button button)
            {
                button.Font = _inspectorActionFont;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 1;
                // Math.Max only ever grows a button to at least 32 tall and never shrinks a taller
                // one.
                button.Height = Math.Max(button.Height, 32);
            }
            else if (control is NumericUpDown numeric)
            {
                numeric.BorderStyle = BorderStyle.FixedSingle;
                numeric.Height = 28;
            }
            else if (control is ComboBox combo) combo.FlatStyle = FlatStyle.Flat;
            else if (control is ModernChoice or ModernToggle or ModernChipRow) control.Font = _inspectorChoiceFont;
        }
        foreach (Label sectionLabel in sectionLabels)
        {
            // Each section heading gets 14 px above it and the field height, which keeps the
            // sections spaced evenly no matter how they were built.
            sectionLabel.Height = InspectorFieldHeightDip;
            sectionLabel.Margin = new Padding(sectionLabel.Margin.Left, 14, sectionLabel.Margin.Right, 2);
            if (sectionLabel is ModernTextLabel modernSectionLabel) modernSectionLabel.TopRuleColor = _editorTheme.Divider;
        }
        // The arrange buttons reuse their AccessibleName as tooltip text, so the screen-reader
        // name and the hover hint stay the same.
        foreach (Button button in _inspectorArrangeButtons)
            _editorToolTip?.SetToolTip(button, button.AccessibleName);
        // Renames labels by matching their current text, so this step only has an effect if the
        // labels still hold the legacy captions; running it a second time changes nothing.
        foreach (Label label in EnumerateControls(_inspectorPanel).OfType<Label>())
        {
            if (label.Text.Equals("Thickness", StringComparison.OrdinalIgnoreCase)) label.Text = "Size";
            else if (label.Text.StartsWith("Finished image inset", StringComparison.OrdinalIgnoreCase)) label.Text = "Canvas padding / inset (px)";
            else if (label.Text.StartsWith("Create an object", StringComparison.OrdinalIgnoreCase))
            {
                label.Text = "Click an object to edit it, or click the image for Canvas settings.";
                label.Height = 58;
            }
        }
        // Only the Size slider is kept in a field, because the preset row replaces it visually and
        // has to follow its bounds.
        _inspectorSizeSlider = AttachInspectorParameterSlider(_inspectorSizeLabel, _inspectorThickness, "Size");
        AttachInspectorParameterSlider(_inspectorFeatherLabel, _inspectorFeather, "Feather");
        AttachInspectorParameterSlider(_inspectorCornerRadiusLabel, _inspectorCornerRadius, "Rounded corners");
        AttachInspectorParameterSlider(_inspectorRotationLabel, _inspectorRotation, "Rotation");
        AttachInspectorParameterSlider(_inspectorLoupeZoomLabel, _inspectorLoupeZoom, "Aero Bubble zoom");
        AttachInspectorParameterSlider(_inspectorLoupeChromaticLabel, _inspectorLoupeChromatic, "Chromatic aberration");
        AttachInspectorParameterSlider(_inspectorPrivacyStrengthLabel, _inspectorPrivacyStrength, "Blur or censor strength");
        AttachInspectorParameterSlider(_inspectorCanvasInsetLabel, _inspectorCanvasInset, "Canvas padding or inset");
        AttachInspectorParameterSlider(_inspectorCanvasCornerRadiusLabel, _inspectorCanvasCornerRadius, "Canvas rounded corners");
        AttachInspectorParameterSlider(_inspectorCanvasFeatherLabel, _inspectorCanvasFeather, "Canvas feather");
        AttachInspectorParameterSlider(_inspectorCanvasExpansionLabel, _inspectorCanvasExpansion, "Canvas expansion");
        AttachInspectorParameterSlider(_inspectorCanvasShadowOpacityLabel, _inspectorCanvasShadowOpacity, "Shadow opacity");
        AttachInspectorParameterSlider(_inspectorCanvasShadowBlurLabel, _inspectorCanvasShadowBlur, "Shadow blur");
        AttachInspectorParameterSlider(_inspectorCanvasShadowOffsetXLabel, _inspectorCanvasShadowOffsetX, "Shadow horizontal offset");
        AttachInspectorParameterSlider(_inspectorCanvasShadowOffsetYLabel, _inspectorCanvasShadowOffsetY, "Shadow vertical offset");
        AttachTilt3DInspectorSliders();
        AttachLightingInspectorSliders();
        AttachInspectorSizePresetButtons();
        AttachInspectorUpscalerPreviewSection();
        GroupCanvasInspectorPages();
        // The color swatch tooltip is set after the sliders and sections are attached.
        _editorToolTip?.SetToolTip(_inspectorColorSwatch, "Current color and opacity — click to choose a color.");
        // Passes EditorMetrics a callback that re-applies the scaled panel padding and rescales
        // the legacy inspector.
        EditorMetrics(() =>
        {
            _inspectorPanel.Padding = EditorPad(2, 6, 2, 2);
            RescaleLegacyInspector();
        });
    }

    /// <summary>
    /// Builds the five-button Size preset row inside the panel that holds the thickness control. If
    /// the label, the thickness panel and the flow are not nested as expected, nothing is built and
    /// _inspectorSizePresetRow keeps its previous value.
    /// </summary>
    private void AttachInspectorSizePresetButtons()
    {
        if (_inspectorSizeLabel.Parent is not FlowLayoutPanel flow
            || _inspectorThickness.Parent is not Panel sizeRow
            || sizeRow.Parent != flow)
            return;

        _inspectorSizePresetRow = new FlowLayoutPanel
        {
            Width = sizeRow.Width,
            Height = InspectorFieldHeightDip,
            Margin = new Padding(sizeRow.Margin.Left, 0, sizeRow.Margin.Right, 5),
            Padding = Padding.Empty,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = _editorTheme.PanelBottom
        };
        // Exactly five presets; LayoutInspectorSizePresets and the click handler both work from
        // this array's length rather than a fixed count.
        _inspectorSizePresetButtons = new Button[5];
        // The shadow host routes preset clicks back to this window; it is re-registered whenever
        // this window becomes the active editor.
        var shadowHost = new ViewModels.AnnotationEditorForm(ChooseInspectorSizePreset);
        ViewModels.EditorViewModel.Current.ShadowHost = shadowHost;
        Activated += (_, _) => ViewModels.EditorViewModel.Current.ShadowHost = shadowHost;
        // Splits the row into five buttons with 4 px gaps. For example, a 270 px row gives (270 −
        // 16) / 5 = 50 px per button, and no button is ever narrower than 36 px.
        int buttonWidth = Math.Max(36, (sizeRow.Width - 4 * (_inspectorSizePresetButtons.Length - 1)) / _inspectorSizePresetButtons.Length);
        for (int index = 0; index < _inspectorSizePresetButtons.Length; index++)
        {
            var button = new EditorVectorButton
            {
                Width = buttonWidth,
                Height = 28,
                Margin = new Padding(index == 0 ? 0 : 4, 1, 0, 1),
                Radius = 8,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = _inspectorChoiceFont,
                BackColor = _editorTheme.Button,
                ForeColor = _editorTheme.Text,
                FocusRingColor = _editorTheme.Accent,
                ShowSelectionIndicator = false,
                AccessibleName = $"Size preset {index + 1}"
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = _editorTheme.Border;
            button.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
            button.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
            // The index is looked up with Array.IndexOf because a C# for-loop variable is shared
            // by all iterations; a lambda that captured index would see 5 by the time it runs.
            button.Click += (_, _) =>
            {
                RequireShadowHost().ChooseRelativeSize(Array.IndexOf(_inspectorSizePresetButtons, button));
            };
            _inspectorSizePresetButtons[index] = button;
            _inspectorSizePresetRow.Controls.Add(button);
        }

        // Any resize of the row, including one caused by the slider handlers below, redistributes
        // the button widths.
        _inspectorSizePresetRow.Resize += (_, _) => LayoutInspectorSizePresets();
        // When segment tracks are on, draws a rounded track behind the buttons, inset by 2 DIP
        // horizontally and 1 DIP more vertically. At 144 DPI the inset is 3 px and y is 1.5 px.
        _inspectorSizePresetRow.Paint += (_, e) =>
        {
            if (!PaintsSegmentTracks || _inspectorSizePresetButtons is not { Length: > 1 } buttons) return;
            float scale = _inspectorSizePresetRow.DeviceDpi / 96F, inset = Math.Max(1F, 2F * scale), y = 1F * scale;
            float x = inset, width = _inspectorSizePresetRow.ClientSize.Width - inset * 2;
            float height = _inspectorSizePresetRow.ClientSize.Height - inset * 2 - y * 2;
            using var path = UiSegmentedMetrics.TrackPath(new RectangleF(x, inset + y, width, height));
            using var brush = new SolidBrush(_editorTheme.PanelBottom);
            using var pen = new Pen(_editorTheme.Border);
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(pen, path);
        };
        // The margin set in the initializer is cleared before the row is placed inside sizeRow
        // next to the thickness control, so its position comes only from Left below.
        _inspectorSizePresetRow.Margin = Padding.Empty;
        sizeRow.Controls.Add(_inspectorSizePresetRow);
        // The slider is hidden, but the preset row keeps copying its Left and Width so it takes
        // the slider's place even when the slider is moved or resized.
        var sizeSlider = _inspectorSizeSlider;
        if (sizeSlider != null)
        {
            sizeSlider.Visible = false;
            sizeSlider.SizeChanged += (_, _) =>
            {
                _inspectorSizePresetRow.Width = sizeSlider.Width;
                LayoutInspectorSizePresets();
            };
            sizeSlider.LocationChanged += (_, _) =>
            {
                _inspectorSizePresetRow.Left = sizeSlider.Left;
            };
            _inspectorSizePresetRow.Left = sizeSlider.Left;
            _inspectorSizePresetRow.Width = sizeSlider.Width;
        }
        LayoutInspectorSizePresets();

        // Enabling or disabling the thickness control, and changing its value, both refresh the
        // preset buttons so they match the current size.
        _inspectorThickness.EnabledChanged += (_, _) => UpdateInspectorSizePresetState();
        _inspectorThickness.ValueChanged += (_, _) => UpdateInspectorSizePresetState();
        // The preset row shows and hides together with the Size label, so it disappears for tools
        // that have no size.
        _inspectorSizeLabel.VisibleChanged += (_, _) => _inspectorSizePresetRow.Visible = _inspectorSizeLabel.Visible;
        _inspectorSizePresetRow.Visible = _inspectorSizeLabel.Visible;
    }

    /// <summary>
    /// Applies a preset only when the index is in range, the button's Tag holds a decimal and
    /// thickness is enabled. The value is clamped, so a preset of 40 on a 1–30 control sets 30.
    /// </summary>
    private void ChooseInspectorSizePreset(int index)
    {
        if (index < 0 || index >= _inspectorSizePresetButtons.Length
            || _inspectorSizePresetButtons[index].Tag is not decimal preset || !_inspectorThickness.Enabled)
            return;

        _inspectorThickness.Value = Math.Clamp(preset, _inspectorThickness.Minimum, _inspectorThickness.Maximum);
    }

    /// <summary>
    /// Shares the row's client width among the buttons so that the leftover pixels go to the first
    /// buttons and the right edges line up.
    /// </summary>
    private void LayoutInspectorSizePresets()
    {
        if (_inspectorSizePresetRow is not { } row || _inspectorSizePresetButtons is not { Length: > 0 } buttons)
            return;

        var scale = row.DeviceDpi / 96D;
        bool segmented = PaintsSegmentTracks;
        // Segmented mode draws buttons flush inside a track inset of 2 DIP (at least 1 px) with no
        // gaps. Plain mode uses no inset and gaps of 4 DIP (at least 2 px).
        int inset = segmented ? Math.Max(1, (int)Math.Round(2 * scale)) : 0;
        var rowPadding = new Padding(inset);
        if (row.Padding != rowPadding) row.Padding = rowPadding;

        int gap = segmented ? 0 : Math.Max(2, (int)Math.Round(4 * scale));
        // Worked example at 96 DPI with a 270 px row. Segmented: inset 2, usable 266, base 53,
        // remainder 1, so the first button is 54 and the rest are 53. Plain: gap 4, usable 254,
        // base 50, remainder 4, so four buttons are 51 and the last is 50.
        int usableWidth = Math.Max(1, row.ClientSize.Width - inset * 2 - gap * (buttons.Length - 1));
        int baseWidth = Math.Max(1, usableWidth / buttons.Length);
        int widthRemainder = Math.Max(0, usableWidth - baseWidth * buttons.Length);
        int verticalInset = segmented ? 0 : 1;
        int height = Math.Max(1, row.ClientSize.Height - inset * 2 - verticalInset * 2);
        for (int index = 0; index < buttons.Length; index++)
        {
            Button button = buttons[index];
            var margin = new Padding(index == 0 ? 0 : gap, verticalInset, 0, verticalInset);
            // The margin is only assigned when it differs, so an unchanged layout does not cause
            // another layout pass.
            if (button.Margin != margin) button.Margin = margin;
            button.Size = new Size(baseWidth + (index < widthRemainder ? 1 : 0), height);
        }
    }

    /// <summary>
    /// Adds the Enhance toggle and a hidden details panel after the title's flow. The details panel
    /// holds a hint, a Compare button and three preview cards. It does nothing if the title is not
    /// in a FlowLayoutPanel or cards already exist, so it can only build the section once.
    /// </summary>
    private void AttachInspectorUpscalerPreviewSection()
    {
        if (_inspectorTitle.Parent is not FlowLayoutPanel flow || _upscalerPreviewCards.Count > 0)
        {
            return;
        }

        _enhancementToggleButton = CreateInspectorActionButton("Enhance ▸");
        _enhancementToggleButton.Font = _inspectorActionFont;
        _enhancementToggleButton.Width = 270;
        _enhancementToggleButton.AccessibleName = "Show Enhance options";
        _enhancementToggleButton.Click += (_, _) => ToggleEnhancementSection();

        _enhancementDetailsHost = new FlowLayoutPanel
        {
            Width = 270,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(3, 0, 3, 8),
            Padding = Padding.Empty,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = _editorTheme.PanelBottom,
            Visible = false
        };
        // A smaller font for the hint; its wrapped height is measured for a width of 270 with a
        // fallback value of 44.
        Font hintFont = AppTypography.Create(8.0F, UiFontWeight.Regular, GraphicsUnit.Point);
        var hint = new ModernTextLabel
        {
            Text = "Compare enhancement methods only when needed. Selecting a rendered method keeps the existing 2× copy/export behavior.",
            Width = 270,
            Height = FitWrappedHeight("Compare enhancement methods only when needed. Selecting a rendered method keeps the existing 2× copy/export behavior.", hintFont, 270, 44),
            Margin = new Padding(0, 4, 0, 6),
            ForeColor = _editorTheme.MutedText,
            Font = hintFont
        };
        _enhancementCompareButton = CreateInspectorActionButton("Compare methods…");
        _enhancementCompareButton.Font = _inspectorActionFont;
        _enhancementCompareButton.Width = 270;
        _enhancementCompareButton.AccessibleName = "Compare enhancement methods";
        _enhancementCompareButton.Click += (_, _) => ToggleEnhancementComparison();
        // The preview host has a fixed height of 252 with scrolling off, sized for three 78 px
        // cards plus their 6 px bottom margins.
        _enhancementPreviewHost = new FlowLayoutPanel
        {
            Width = 270,
            Height = 252,
            Margin = new Padding(0, 6, 0, 0),
            Padding = Padding.Empty,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = false,
            BackColor = _editorTheme.PanelBottom,
            Visible = false
        };
        // Card order here sets the on-screen order; RenderUpscalerPreviews walks the backends in
        // the same order.
        AddUpscalerPreviewCard(_enhancementPreviewHost, RasterUpscaleBackend.Fsr1, "AMD FSR 1");
        AddUpscalerPreviewCard(_enhancementPreviewHost, RasterUpscaleBackend.Anime4KLineArt, "Anime4K Line-Art");
        AddUpscalerPreviewCard(_enhancementPreviewHost, RasterUpscaleBackend.RealEsrgan, "RealESRGAN");
        _enhancementDetailsHost.Resize += (_, _) => LayoutEnhancementDetails();
        _enhancementPreviewHost.Resize += (_, _) => LayoutUpscalerPreviewCards();
        _enhancementDetailsHost.Controls.Add(hint);
        _enhancementDetailsHost.Controls.Add(_enhancementCompareButton);
        _enhancementDetailsHost.Controls.Add(_enhancementPreviewHost);

        flow.Controls.Add(_enhancementToggleButton);
        flow.Controls.Add(_enhancementDetailsHost);
        // Lays out and marks the selected card, then applies visibility, which stays hidden until
        // a base image is selected and Enhance is expanded.
        LayoutEnhancementDetails();
        RefreshUpscalerPreviewSelection();
        RefreshEnhancementSectionVisibility();
    }

    /// <summary>
    /// Creates one preview card for a backend. Only configured backends get a click handler and a
    /// hand cursor; the others are disabled and show a fixed "Unavailable" message straight away.
    /// </summary>
    private void AddUpscalerPreviewCard(FlowLayoutPanel previews, RasterUpscaleBackend backend, string title)
    {
        var card = new UpscalerPreviewCard(backend, title)
        {
            Width = 270,
            Height = 78,
            Margin = new Padding(0, 0, 0, 6),
            Font = AppTypography.Create(8.5F, UiFontWeight.Medium, GraphicsUnit.Point),
            AccessibleName = "Upscaler preview " + title,
            AccessibleDescription = "Fully rendered 2× model preview. Click to use this model for 2× copy and export."
        };
        card.ApplyTheme(_editorTheme);
        bool configured = RasterUpscaleRouter.IsProviderConfigured(backend);
        card.Enabled = configured;
        card.Cursor = configured ? Cursors.Hand : Cursors.Default;
        if (configured)
        {
            card.Click += (_, _) => SelectEditorUpscaler(backend);
        }
        else
        {
            string unavailable = backend == RasterUpscaleBackend.RealEsrgan
                ? "Unavailable · RealESRGAN ONNX model is not configured"
                : "Unavailable · backend is not configured";
            card.SetPreview(null, unavailable, true);
        }
        // Stored by backend key, so adding the same backend again replaces its dictionary entry.
        _upscalerPreviewCards[backend] = card;
        previews.Controls.Add(card);
    }

    /// <summary>
    /// Choosing a card also forces the editor's output scale to 2×, because the chosen backend only
    /// applies to 2× copy and export. It then marks the card, queues a preview render and reports
    /// the choice in the status bar.
    /// </summary>
    private void SelectEditorUpscaler(RasterUpscaleBackend backend)
    {
        _editorUpscaleBackend = backend;
        _editorState.OutputScale = ExportScale.TwoX;
        RefreshUpscalerPreviewSelection();
        QueuePreviewRender(false);
        UpdateToolStatus("2× upscaler: " + GetUpscalerDisplayName(backend), true);
    }

    private void RefreshUpscalerPreviewSelection()
    {
        // Exactly one card is marked selected, the one for _editorUpscaleBackend; if that backend
        // has no card, none is marked.
        foreach (var pair in _upscalerPreviewCards)
        {
            pair.Value.Selected = pair.Key == _editorUpscaleBackend;
        }
    }

    /// <summary>
    /// Flips the Enhance section and cross-fades from a snapshot of the old layout. No snapshot is
    /// taken when motion is off, the host is hidden or high contrast is on, and then the change is
    /// instant.
    /// </summary>
    private void ToggleEnhancementSection()
    {
        EndInspectorSectionTransition();
        Panel host = _modernPropertiesHost;
        Bitmap? before = null;
        try
        {
            // The snapshot must be taken before the state flips and the layout runs, so that it
            // shows the old layout.
            before = UiMotion.Enabled && host.Visible && !SystemInformation.HighContrast ? MotionCompositor.Snapshot(host) : null;
            _enhancementExpanded = !_enhancementExpanded;
            RefreshEnhancementSectionVisibility();
            host.PerformLayout();
            if (before is null)
                return;
            // Ownership of the bitmap moves to the field, and before is cleared so the finally
            // block does not dispose it. The field is set after
            // RefreshEnhancementSectionVisibility, which would otherwise end the transition and
            // dispose it.
            _inspectorSectionSnapshot = before;
            before = null;
            BeginInspectorSectionTransition(host, _inspectorSectionSnapshot);
        }
        finally
        {
            before?.Dispose();
        }
    }

    /// <summary>
    /// Draws the old snapshot on a composition sprite over the host and fades it to 0 over 160 ms,
    /// with EndInspectorSectionTransition as the completion callback. If no sprite can be created,
    /// it cleans up at once.
    /// </summary>
    private void BeginInspectorSectionTransition(Control host, Bitmap snapshot)
    {
        _inspectorSectionTransition = CompositionSprites.Create(host, host.ClientRectangle, graphics => graphics.DrawImageUnscaled(snapshot, Point.Empty));
        var sprite = _inspectorSectionTransition;
        if (sprite is null)
        {
            EndInspectorSectionTransition();
            return;
        }
        // When movement is allowed, the sprite also slides 4 DIP down on expand or up on collapse;
        // at 144 DPI that is 6 px.
        if (UiMotion.MovementEnabled)
            sprite.AnimateOffset(new PointF(0F, (_enhancementExpanded ? 1F : -1F) * 4F * host.DeviceDpi / 96F), 160, MotionEasing.Emphasized);
        sprite.AnimateOpacity(0F, 160, MotionEasing.Standard, EndInspectorSectionTransition);
    }

    /// <summary>
    /// Disposes the sprite and the snapshot and clears both fields, so it can be called any number
    /// of times and from any of the paths above.
    /// </summary>
    private void EndInspectorSectionTransition()
    {
        _inspectorSectionTransition?.Dispose();
        _inspectorSectionTransition = null;
        _inspectorSectionSnapshot?.Dispose();
        _inspectorSectionSnapshot = null;
    }

    private void RefreshEnhancementSectionVisibility()
    {
        EndInspectorSectionTransition();
        if (_enhancementToggleButton == null || _enhancementDetailsHost == null)
        {
            return;
        }

        // The section appears only when the base image is selected and no object is selected, that
        // is, on the Canvas view.
        bool show = _editorState.BaseImageSelected && !_editorState.SelectedId.HasValue;
        _enhancementToggleButton.Visible = show;
        _enhancementToggleButton.Text = _enhancementExpanded ? "Enhance ▾" : "Enhance ▸";
        _enhancementToggleButton.AccessibleName = _enhancementExpanded
            ? "Hide Enhance options"
            : "Show Enhance options";
        bool details = show && _enhancementExpanded;
        _enhancementDetailsHost.Visible = details;
        if (_enhancementPreviewHost != null)
        {
            _enhancementPreviewHost.Visible = details && _enhancementCompareRequested;
        }

        // When the details are hidden, pending preview work is cancelled. Bumping the generation
        // makes any render still running discard its results.
        if (!details)
        {
            _upscalerPreviewRefreshTimer.Stop();
            _pendingUpscalerPreviewDocument = null;
            Interlocked.Increment(ref _upscalerPreviewGeneration);
        }
    }

    /// <summary>
    /// Debounces preview refreshes: each call invalidates earlier work, remembers the latest
    /// document and restarts the timer, so a quick run of edits leads to one later tick.
    /// </summary>
    private void ScheduleUpscalerPreviewRefresh()
    {
        if (_closing
            || !_enhancementExpanded
            || !_enhancementCompareRequested
            || !_editorState.BaseImageSelected
            || _upscalerPreviewCards.Count == 0)
        {
            return;
        }

        Interlocked.Increment(ref _upscalerPreviewGeneration);
        _pendingUpscalerPreviewDocument = _document;
        _upscalerPreviewRefreshTimer.Stop();
        _upscalerPreviewRefreshTimer.Start();
    }

    /// <summary>
    /// Checks the same conditions again because they may have changed while the timer ran. It
    /// consumes the pending document so that each schedule starts at most one render.
    /// </summary>
    private void StartUpscalerPreviewRender()
    {
        if (_closing
            || !_enhancementExpanded
            || !_enhancementCompareRequested
            || !_editorState.BaseImageSelected
            || _pendingUpscalerPreviewDocument is not { } document)
        {
            return;
        }

        _pendingUpscalerPreviewDocument = null;
        // The generation is captured now; any later schedule or hide makes this render's results
        // stale.
        int generation = Volatile.Read(ref _upscalerPreviewGeneration);
        // Previews always render as 2× sRGB PNG of the original variant, whatever the user's
        // export settings say, so that the backends are compared on equal terms.
        ExportRecipe baseRecipe = ExportRecipe.FromSettings(_settings) with
        {
            Format = ExportImageFormat.Png,
            Scale = ExportScale.TwoX,
            ColorMode = ExportColorMode.SdrSrgb,
            RenderVariant = RenderVariant.Original
        };
        foreach (var card in _upscalerPreviewCards.Values)
        {
            if (card.Enabled)
                card.SetLoading();
        }
        _upscalerWorker = StartEditorWorker(() => RenderUpscalerPreviews(document, baseRecipe, generation), "upscaler-preview");
    }

    /// <summary>
    /// Renders the document once per configured backend on the worker thread. It checks for closing
    /// or a stale generation before each backend, so a render that has already started still
    /// finishes but the backends after it are skipped.
    /// </summary>
    private void RenderUpscalerPreviews(EditableProjectDocument document, ExportRecipe baseRecipe, int generation)
    {
        RasterUpscaleBackend[] backends =
        [
            RasterUpscaleBackend.Fsr1,
            RasterUpscaleBackend.Anime4KLineArt,
            RasterUpscaleBackend.RealEsrgan
        ];
        foreach (RasterUpscaleBackend backend in backends)
        {
            if (!RasterUpscaleRouter.IsProviderConfigured(backend))
                continue;
            if (_closing || generation != Volatile.Read(ref _upscalerPreviewGeneration))
                return;
            // The thumbnail is set to null after posting, because PostUpscalerPreview then owns
            // it; on any exception before that, finally disposes it.
            Bitmap? thumbnail = null;
            try
            {
                ExportRecipe recipe = baseRecipe with { RasterUpscaleBackend = backend };
                RenderedFrame rendered = _renderSession.Render(document, recipe);
                thumbnail = CreateUpscalerPreviewThumbnail(rendered);
                // A fallback reason in the transform label means the backend did not render
                // itself, so the card shows the reason instead of the output size.
                string? fallback = ExtractUpscalerFallbackReason(rendered.TransformLabel);
                string detail = fallback is null
                    ? $"{rendered.Width} × {rendered.Height} · rendered"
                    : "Fallback · " + FormatUpscalerFallbackReason(fallback);
                PostUpscalerPreview(generation, backend, thumbnail, detail, fallback is not null, rendered.TransformLabel);
                thumbnail = null;
            }
            catch (Exception error)
            {
                PostUpscalerPreview(generation, backend, null, "Unavailable · " + error.Message, true, error.Message);
            }
            finally
            {
                thumbnail?.Dispose();
            }
        }
    }

    /// <summary>
    /// Takes ownership of the thumbnail: it goes either into a card or is disposed, whether the
    /// form is gone, the result is stale, the card is missing or BeginInvoke fails.
    /// </summary>
    private void PostUpscalerPreview(
        int generation,
        RasterUpscaleBackend backend,
        Bitmap? thumbnail,
        string detail,
        bool fallback,
        string tooltip)
    {
        if (_closing || IsDisposed || !IsHandleCreated)
        {
            thumbnail?.Dispose();
            return;
        }

        try
        {
            BeginInvoke(new Action(() =>
            {
                // Checked again on the UI thread, because the generation may have moved on between
                // posting and running.
                if (_closing || generation != Volatile.Read(ref _upscalerPreviewGeneration)
                    || !_upscalerPreviewCards.TryGetValue(backend, out UpscalerPreviewCard? card))
                {
                    thumbnail?.Dispose();
                    return;
                }
                card.SetPreview(thumbnail, detail, fallback);
                _editorToolTip?.SetToolTip(card, tooltip);
            }));
        }
        catch (InvalidOperationException)
        {
            thumbnail?.Dispose();
        }
    }

    /// <summary>
    /// Copies a centered crop of at most 112 × 62 from the BGRA frame, treating each source row as
    /// Width × 4 bytes. For example, a 200 × 100 frame gives a crop starting at (44, 19).
    /// </summary>
    private static Bitmap CreateUpscalerPreviewThumbnail(RenderedFrame rendered)
    {
        const int MaxWidth = 112;
        const int MaxHeight = 62;
        int width = Math.Min(MaxWidth, Math.Max(1, rendered.Width));
        int height = Math.Min(MaxHeight, Math.Max(1, rendered.Height));
        int x0 = Math.Max(0, (rendered.Width - width) / 2);
        int y0 = Math.Max(0, (rendered.Height - height) / 2);
        ReadOnlySpan<byte> source = rendered.BgraPixels.Span;
        // checked arithmetic throws OverflowException instead of wrapping on very large sizes.
        byte[] pixels = new byte[checked(width * height * 4)];
        for (int y = 0; y < height; y++)
        {
            int sourceY = y0 + y;
            for (int x = 0; x < width; x++)
            {
                int sourceX = x0 + x;
                int sourceIndex = checked((sourceY * rendered.Width + sourceX) * 4);
                int target = checked((y * width + x) * 4);
                source.Slice(sourceIndex, 4).CopyTo(pixels.AsSpan(target, 4));
            }
        }
        return ToBitmap(pixels, width, height);
    }

    /// <summary>
    /// Returns the text after the last "fallback=" up to the next ';' or the end, trimmed. For
    /// example, "a;fallback=model-x; b" gives "model-x", and a label without the marker gives null.
    /// </summary>
    private static string? ExtractUpscalerFallbackReason(string transformLabel)
    {
        int index = transformLabel.LastIndexOf("fallback=", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return null;
        int start = index + "fallback=".Length;
        int end = transformLabel.IndexOf(';', start);
        return (end < 0 ? transformLabel[start..] : transformLabel[start..end]).Trim();
    }

    /// <summary>
    /// Maps the known reason codes to short phrases; any other code is shown with its hyphens
    /// turned into spaces, so "gpu-device-lost" becomes "gpu device lost".
    /// </summary>
    private static string FormatUpscalerFallbackReason(string reason)
        => reason switch
        {
            "realesrgan-model-required" => "model required",
            "fsr1-not-configured" => "FSR unavailable",
            "anime4k-lineart-not-configured" => "Anime4K unavailable",
            _ => reason.Replace('-', ' ')
        };
}
