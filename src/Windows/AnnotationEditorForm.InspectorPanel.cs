/*
 * Builds the editor's right-hand inspector: a fixed-width docked panel holding one scrolling,
 * top-down column of controls for crop, color, stroke, arrows, cursor, redaction, text, image,
 * canvas layout, orientation, background, saved presets and lighting. Each control is created,
 * given its starting value, wired to an Apply*, Choose* or action handler that pushes edits back
 * into the editor, and then appended, so the order of the Controls.Add calls is the on-screen
 * order. Helper builders such as BuildInspectorRotationRow and BuildLoupeInspector append their
 * own controls at the point where they are called. Most handlers are attached only after the
 * starting value is set, so building the panel does not itself trigger an edit.
 */
#pragma warning disable WFO5001
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using SkiaSharp;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Diagnostics;
using GaldaVio.Core.Services;
using GaldaVio.Windows;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    private void BuildInspectorPanel()
    {
        // Docked to the right edge at a fixed width, so the canvas area gets whatever width
        // remains; the theme's bottom panel color is reused as the inspector background.
        _inspectorPanel = new Panel
        {
            Dock = DockStyle.Right,
            Width = 276,
            Padding = new Padding(LiveManipulationFrameIntervalMs),
            BackColor = _editorTheme.PanelBottom,
        };

        // TopDown with WrapContents off gives a single column, and AutoScroll adds a vertical
        // scrollbar once the stacked controls are taller than the panel; the back color is copied
        // from the panel so the two surfaces blend.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = _inspectorPanel.BackColor,
        };
        // The flow is also kept in a field so later code can reach the column after this method
        // returns.
        _inspectorPanel.Controls.Add(flow);
        _inspectorFlow = flow;
        // Layout is suspended while dozens of controls are appended, so the flow does not re-run
        // its layout pass after every single Add.
        flow.SuspendLayout();

        // The title label starts as "Visuals"; AutoEllipsis truncates longer text with an ellipsis
        // instead of overflowing the 236-pixel width.
        _inspectorTitle = new ModernTextLabel
        {
            Text = "Visuals",
            ForeColor = Color.White,
            Font = AppTypography.CreateDisplay(12f, UiFontWeight.SemiBold),
            Width = 236,
            Height = InspectorFieldHeightDip,
            AutoEllipsis = true,
        };
        flow.Controls.Add(_inspectorTitle);

        // Section headers and labels are created by helpers that add them to the flow and return
        // them, and each return value is kept in a field.
        _inspectorCropSection = AddInspectorSectionHeader(flow, "Crop");
        _inspectorCropAspectLabel = AddInspectorLabel(flow, "Aspect preset");
        _inspectorCropAspect = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Crop aspect preset",
        };
        // The item order must match the mapping in CropAspectPresetToIndex, because the index it
        // returns picks one of these six entries; for example, an index of 4 shows "16:9".
        _inspectorCropAspect.Items.AddRange([
            "Free", "1:1", "4:3", "3:2",
            "16:9", "9:16",
        ]);
        // The saved preset is selected before SelectedIndexChanged is subscribed on the next line,
        // so restoring it cannot trigger ApplyInspectorCropDefaults during construction.
        _inspectorCropAspect.SelectedIndex = CropAspectPresetToIndex(_settings.EditorCropAspectPreset);
        _inspectorCropAspect.SelectedIndexChanged += (_, _) => ApplyInspectorCropDefaults();
        flow.Controls.Add(_inspectorCropAspect);
        // The toggle's Checked state comes from settings inside the initializer, before
        // CheckedChanged is hooked, so the restored value is not written back as an edit.
        _inspectorCropSnap = new ModernToggle
        {
            Text = "Snap to image edges",
            Width = 236,
            Height = InspectorFieldHeightDip,
            Checked = _settings.EditorCropSnapToEdges,
        };
        // The preset choice and the snap toggle both funnel into ApplyInspectorCropDefaults, so
        // either change reapplies the two crop defaults together.
        _inspectorCropSnap.CheckedChanged += (_, _) => ApplyInspectorCropDefaults();
        flow.Controls.Add(_inspectorCropSnap);

        // A plain Panel is used for this row instead of a flow, so the swatch and button have no
        // automatic positioning; LayoutInspectorColorRow places them by hand.
        _inspectorColorRow = new Panel
        {
            Width = 236,
            Height = InspectorFieldHeightDip + 8,
            Margin = new Padding(3, 8, 3, 0),
            Padding = Padding.Empty,
            BackColor = _inspectorPanel.BackColor,
        };
        _inspectorColorSwatch = new InspectorColorSwatch
        {
            Width = 43,
            Height = InspectorFieldHeightDip + 8,
            TabStop = false,
            Cursor = Cursors.Hand,
            AccessibleName = "Current color and opacity",
            AccessibleDescription = "Shows the active annotation color over transparency. Click to choose a color.",
            AccessibleRole = AccessibleRole.PushButton,
        };
        // The swatch paints itself through DrawInspectorColorSwatch over its full client
        // rectangle; the field is read when the paint happens, after it has been assigned, which
        // is why the null-forgiving operator is used.
        _inspectorColorSwatch.Paint += (_, eventArgs) => DrawInspectorColorSwatch(
            eventArgs.Graphics,
            _inspectorColorSwatch!.ClientRectangle);
        // Clicking the swatch behaves exactly like the "Color…" button: pick a color, then
        // SyncInspector refreshes the panel so the swatch and related controls show the new value.
        _inspectorColorSwatch.Click += (_, _) =>
        {
            ChooseVisualColor();
            SyncInspector();
        };
        _inspectorColor = CreateInspectorActionButton("Color…");
        // The margin is cleared so the button's position comes only from LayoutInspectorColorRow
        // and not from leftover default spacing.
        _inspectorColor.Margin = Padding.Empty;
        _inspectorColor.Click += (_, _) =>
        {
            ChooseVisualColor();
            SyncInspector();
        };
        _inspectorColorRow.Controls.Add(_inspectorColorSwatch);
        _inspectorColorRow.Controls.Add(_inspectorColor);
        // The row is re-laid out on every resize, and it is also laid out once right away so the
        // children have positions before the first resize event arrives.
        _inspectorColorRow.Resize += (_, _) => LayoutInspectorColorRow();
        flow.Controls.Add(_inspectorColorRow);
        LayoutInspectorColorRow();

        _inspectorOpacityLabel = AddInspectorLabel(flow, "Opacity");
        // The slider starts at 100 in its initializer, before ValueChanged is attached, so that
        // starting value does not reach ApplyInspectorOpacity.
        _inspectorOpacity = new ModernSlider
        {
            Minimum = 0,
            Maximum = 100,
            Value = 100,
            Width = 236,
            Height = InspectorFieldHeightDip,
            AccessibleName = "Opacity",
        };
        _inspectorOpacity.ValueChanged += (_, _) => ApplyInspectorOpacity();
        // Every numeric control in this panel passes through WireInspectorContinuousEdit in
        // addition to its ValueChanged handler, while the choices and toggles do not; drag-style
        // input is therefore set up only where a value can sweep through many intermediate steps.
        WireInspectorContinuousEdit(_inspectorOpacity);
        flow.Controls.Add(_inspectorOpacity);

        _inspectorSizeLabel = AddInspectorLabel(flow, "Size");
        // The thickness field is shown under the visible label "Size", and its accessible name
        // matches that wording.
        _inspectorThickness = CreateInspectorNumber(1, 24, 3, 0.5M, 1);
        _inspectorThickness.AccessibleName = "Size";
        _inspectorThickness.ValueChanged += (_, _) => ApplyInspectorThickness();
        WireInspectorContinuousEdit(_inspectorThickness);
        flow.Controls.Add(_inspectorThickness);

        _inspectorFeatherLabel = AddInspectorLabel(flow, "Feather (px)");
        _inspectorFeather = CreateInspectorNumber(0, 64, 0, 1, 1);
        _inspectorFeather.AccessibleName = "Feather";
        _inspectorFeather.ValueChanged += (_, _) => ApplyInspectorFeather();
        WireInspectorContinuousEdit(_inspectorFeather);
        flow.Controls.Add(_inspectorFeather);

        // This "Rounded corners (px)" field applies to the selected object; a second field with
        // the same label appears later for the canvas, and the two are told apart only by their
        // accessible names and handlers.
        _inspectorCornerRadiusLabel = AddInspectorLabel(flow, "Rounded corners (px)");
        _inspectorCornerRadius = CreateInspectorNumber(
            0,
            128,
            0,
            1,
            1);
        _inspectorCornerRadius.AccessibleName = "Rounded corners";
        _inspectorCornerRadius.ValueChanged += (_, _) => ApplyInspectorCornerRadius();
        WireInspectorContinuousEdit(_inspectorCornerRadius);
        flow.Controls.Add(_inspectorCornerRadius);

        // The rotation row is built by its own helper and lands here, between corner radius and
        // arrow style.
        BuildInspectorRotationRow(flow);

        _inspectorArrowStyleLabel = AddInspectorLabel(flow, "Arrow style");
        _inspectorArrowStyle = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Arrow style",
        };
        // Index 0, "Open", is selected before the handler is attached, so the default arrow style
        // is not applied as an edit during construction.
        _inspectorArrowStyle.Items.AddRange([
            "Open",
            "Filled",
            "Double open",
            "Double filled",
        ]);
        _inspectorArrowStyle.SelectedIndex = 0;
        _inspectorArrowStyle.SelectedIndexChanged += (_, _) => ApplyInspectorArrowStyle();
        flow.Controls.Add(_inspectorArrowStyle);
        _inspectorCursorShapeLabel = AddInspectorLabel(flow, "Cursor");
        _inspectorCursorShape = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Cursor shape",
        };
        // Seven cursor shapes are listed, and index 0 ("Arrow") is preselected before
        // ApplyInspectorCursorShape is subscribed.
        _inspectorCursorShape.Items.AddRange([
            "Arrow",
            "Hand",
            "Text",
            "Crosshair",
            "Move",
            "Help",
            "Not allowed",
        ]);
        _inspectorCursorShape.SelectedIndex = 0;
        _inspectorCursorShape.SelectedIndexChanged += (_, _) => ApplyInspectorCursorShape();
        flow.Controls.Add(_inspectorCursorShape);
        _inspectorLineStyleLabel = AddInspectorLabel(flow, "Line style");
        _inspectorLineStyle = new ModernChoice { Width = 236, AccessibleName = "Line style" };
        // There are two line styles, and the first ("Clean") is the default selection.
        _inspectorLineStyle.Items.AddRange([
            "Clean", "Hand-drawn"]);
        _inspectorLineStyle.SelectedIndex = 0;
        _inspectorLineStyle.SelectedIndexChanged += (_, _) => ApplyInspectorLineStyle();
        flow.Controls.Add(_inspectorLineStyle);
        _inspectorLoupeZoomLabel = AddInspectorLabel(flow, "Bubble zoom");
        // Bubble zoom is the only number field here built with fractional bounds; it also goes
        // through the continuous-edit wiring.
        _inspectorLoupeZoom = CreateInspectorNumber(1.25M, 6, 2, 0.25M, 2);
        _inspectorLoupeZoom.AccessibleName = "Aero Bubble zoom";
        _inspectorLoupeZoom.ValueChanged += (_, _) => ApplyInspectorLoupeZoom();
        WireInspectorContinuousEdit(_inspectorLoupeZoom);
        flow.Controls.Add(_inspectorLoupeZoom);
        // Controls specific to the loupe follow directly after the zoom field, added by
        // BuildLoupeInspector.
        BuildLoupeInspector(flow);

        _inspectorPrivacyModeLabel = AddInspectorLabel(flow, "Redaction fill");
        _inspectorPrivacyMode = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Redaction fill",
        };
        // The labels and the index lookup both come from RedactionFillChoices, so the displayed
        // list and the preselected default stay in step as long as that type defines both.
        _inspectorPrivacyMode.Items.AddRange(RedactionFillChoices.Labels);
        _inspectorPrivacyMode.SelectedIndex = RedactionFillChoices.IndexOf(_editorState.DefaultPrivacyMode);
        // The handler is an async lambda, so the UI thread is not blocked while
        // ApplyInspectorPrivacyModeAsync awaits.
        _inspectorPrivacyMode.SelectedIndexChanged += async (_, _) => await ApplyInspectorPrivacyModeAsync();
        flow.Controls.Add(_inspectorPrivacyMode);
        // Extra redaction controls from BuildRedactionInspector sit between the fill choice and
        // the strength field.
        BuildRedactionInspector(flow);
        _inspectorPrivacyStrengthLabel = AddInspectorLabel(flow, "Blur / censor strength");
        _inspectorPrivacyStrength = CreateInspectorNumber(4, 48, LiveManipulationFrameIntervalMs, 1, 0);
        _inspectorPrivacyStrength.AccessibleName = "Blur or censor strength";
        _inspectorPrivacyStrength.ValueChanged += (_, _) => ApplyInspectorPrivacyStrength();
        WireInspectorContinuousEdit(_inspectorPrivacyStrength);
        flow.Controls.Add(_inspectorPrivacyStrength);

        _inspectorTextSection = AddInspectorSectionHeader(flow, "Text");
        _inspectorTextContentLabel = AddInspectorLabel(flow, "Content");
        // Return is accepted so multi-line annotation text can be typed; scrollbars are off, and
        // the box is sized by the chrome it is wrapped in.
        _inspectorTextContent = new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.None,
            Font = AppTypography.Create(9f, UiFontWeight.Regular, role: UiFontRole.Body),
        };
        // The three handlers cover one focus session: Enter starts the edit, TextChanged applies
        // each keystroke live, and Leave commits. Reordering or dropping one of them would change
        // how typing is grouped into edits.
        _inspectorTextContent.Enter += (_, _) => BeginInspectorTextContentEdit();
        _inspectorTextContent.TextChanged += (_, _) => ApplyInspectorTextContentLive();
        _inspectorTextContent.Leave += (_, _) => CommitInspectorTextContentEdit();
        // The text box is wrapped in themed chrome at 236 by 68 pixels, and the chrome, not the
        // text box itself, is what gets added to the flow.
        GlassPanel textChrome = EditorDialogChrome.CreateTextField(
            _inspectorTextContent,
            new Rectangle(0, 0, 236, 68),
            _editorTheme,
            multiline: true);
        textChrome.Margin = new Padding(3, 0, 3, 6);
        flow.Controls.Add(textChrome);
        _inspectorTextFont = CreateInspectorActionButton("Font…");
        _inspectorTextFont.Click += (_, _) => ChooseInspectorTextFont();
        flow.Controls.Add(_inspectorTextFont);
        _inspectorTextWeightLabel = AddInspectorLabel(flow, "Weight");
        _inspectorTextWeight = new ModernChoice { Width = 236, AccessibleName = "Text weight" };
        // The nine weight entries run from 100 to 900 in steps of 100, so an entry's index maps to
        // weight (index + 1) × 100; for example, index 3 is Regular at 400.
        _inspectorTextWeight.Items.AddRange([
            "Thin — 100", "Extra Light — 200",
            "Light — 300", "Regular — 400",
            "Medium — 500", "Semibold — 600",
            "Bold — 700", "Extra Bold — 800",
            "Black — 900",
        ]);
        // Unlike most choices here, the weight, alignment and presentation lists get no
        // SelectedIndex while being built.
        _inspectorTextWeight.SelectedIndexChanged += (_, _) => ApplyInspectorTextStyle();
        flow.Controls.Add(_inspectorTextWeight);
        _inspectorTextItalic = new ModernToggle
        {
            Text = "Italic",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        _inspectorTextItalic.CheckedChanged += (_, _) => ApplyInspectorTextStyle();
        flow.Controls.Add(_inspectorTextItalic);
        _inspectorTextAlignmentLabel = AddInspectorLabel(flow, "Alignment");
        _inspectorTextAlignment = new ModernChoice { Width = 236, AccessibleName = "Text alignment" };
        _inspectorTextAlignment.Items.AddRange([
            "Left", "Center", "Right"]);
        // Weight, italic, alignment and presentation all route to ApplyInspectorTextStyle, so a
        // change to any one of them reapplies the full text style.
        _inspectorTextAlignment.SelectedIndexChanged += (_, _) => ApplyInspectorTextStyle();
        flow.Controls.Add(_inspectorTextAlignment);
        _inspectorTextPresentationLabel = AddInspectorLabel(flow, "Presentation style");
        _inspectorTextPresentation = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Text presentation style",
        };
        _inspectorTextPresentation.Items.AddRange([
            "Plain", "Label", "Caption",
            "Heading", "Outline", "Shadow",
            "Callout",
        ]);
        _inspectorTextPresentation.SelectedIndexChanged += (_, _) => ApplyInspectorTextStyle();
        flow.Controls.Add(_inspectorTextPresentation);
        // The effect gallery and its parameter controls are added right after the presentation
        // style, in that order.
        BuildTextEffectGallery(flow);
        BuildTextEffectParameters(flow);
        _inspectorTextBackgroundEnabled = new ModernToggle
        {
            Text = "Custom text background",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        // The toggle and the color button are separate: the toggle runs
        // ApplyInspectorTextBackgroundEnabled, while the button opens a picker through
        // ChooseInspectorTextBackground.
        _inspectorTextBackgroundEnabled.CheckedChanged += (_, _) => ApplyInspectorTextBackgroundEnabled();
        flow.Controls.Add(_inspectorTextBackgroundEnabled);
        _inspectorTextBackgroundColor = CreateInspectorActionButton("Background color…");
        _inspectorTextBackgroundColor.Click += (_, _) => ChooseInspectorTextBackground();
        flow.Controls.Add(_inspectorTextBackgroundColor);
        // The image border and image shadow are independent toggles, each with its own handler.
        _inspectorImageBorder = new ModernToggle
        {
            Text = "Image border",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        _inspectorImageBorder.CheckedChanged += (_, _) => ApplyInspectorImageBorder();
        flow.Controls.Add(_inspectorImageBorder);
        _inspectorImageShadow = new ModernToggle
        {
            Text = "Image shadow",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        _inspectorImageShadow.CheckedChanged += (_, _) => ApplyInspectorImageShadow();
        flow.Controls.Add(_inspectorImageShadow);
        // Depth, arrange and brand-kit controls come from helpers and sit between the image
        // toggles and the canvas Layout section.
        BuildTilt3DObjectDepthRow(flow);
        BuildInspectorArrangeSection(flow);
        BuildBrandKitInspector(flow);
        // Everything from here down edits the canvas as a whole rather than the selected object.
        _inspectorCanvasLayoutSection = AddInspectorSectionHeader(flow, "Layout");
        _inspectorCanvasInsetLabel = AddInspectorLabel(flow, "Padding / inset (px)");
        _inspectorCanvasInset = CreateInspectorNumber(0, 1024, 0, 2, 1);
        _inspectorCanvasInset.AccessibleName = "Canvas padding or inset";
        _inspectorCanvasInset.ValueChanged += (_, _) => ApplyInspectorCanvasInset();
        WireInspectorContinuousEdit(_inspectorCanvasInset);
        flow.Controls.Add(_inspectorCanvasInset);
        // This is the canvas counterpart of the earlier object corner-radius field; only its
        // accessible name and handler differ.
        _inspectorCanvasCornerRadiusLabel = AddInspectorLabel(flow, "Rounded corners (px)");
        _inspectorCanvasCornerRadius = CreateInspectorNumber(
            0,
            128,
            0,
            1,
            1);
        _inspectorCanvasCornerRadius.AccessibleName = "Canvas rounded corners";
        _inspectorCanvasCornerRadius.ValueChanged += (_, _) => ApplyInspectorCanvasCornerRadius();
        WireInspectorContinuousEdit(_inspectorCanvasCornerRadius);
        flow.Controls.Add(_inspectorCanvasCornerRadius);
        // This is the canvas counterpart of the object feather field; it shares the label text but
        // has its own accessible name and handler.
        _inspectorCanvasFeatherLabel = AddInspectorLabel(flow, "Feather (px)");
        _inspectorCanvasFeather = CreateInspectorNumber(0, 64, 0, 1, 1);
        _inspectorCanvasFeather.AccessibleName = "Canvas feather";
        _inspectorCanvasFeather.ValueChanged += (_, _) => ApplyInspectorCanvasFeather();
        WireInspectorContinuousEdit(_inspectorCanvasFeather);
        flow.Controls.Add(_inspectorCanvasFeather);
        _inspectorCanvasExpansionLabel = AddInspectorLabel(flow, "Canvas expansion (px)");
        _inspectorCanvasExpansion = CreateInspectorNumber(0, 4096, 0, 8, 0);
        _inspectorCanvasExpansion.AccessibleName = "Canvas expansion";
        _inspectorCanvasExpansion.ValueChanged += (_, _) => ApplyInspectorCanvasExpansion();
        WireInspectorContinuousEdit(_inspectorCanvasExpansion);
        flow.Controls.Add(_inspectorCanvasExpansion);
        _inspectorCanvasAspectLabel = AddInspectorLabel(flow, "Aspect ratio");
        _inspectorCanvasAspect = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Canvas aspect ratio",
        };
        // These are the same six ratios as the crop preset, but the canvas choice always starts at
        // "Free" instead of reading a saved setting.
        _inspectorCanvasAspect.Items.AddRange([
            "Free",
            "1:1",
            "4:3",
            "3:2",
            "16:9",
            "9:16",
        ]);
        _inspectorCanvasAspect.SelectedIndex = 0;
        _inspectorCanvasAspect.SelectedIndexChanged += (_, _) => ApplyInspectorCanvasAspect();
        flow.Controls.Add(_inspectorCanvasAspect);

        _inspectorCanvasOrientationSection = AddInspectorSectionHeader(flow, "Rotate and flip");
        // Rotation is a one-shot action on each click, while the two flips below are stateful
        // toggles.
        _inspectorCanvasRotate = CreateInspectorActionButton("Rotate 90° clockwise");
        _inspectorCanvasRotate.Click += (_, _) => RotateInspectorCanvasClockwise();
        flow.Controls.Add(_inspectorCanvasRotate);
        _inspectorCanvasFlipHorizontal = new ModernToggle
        {
            Text = "Flip horizontal",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        // Both flip toggles share ApplyInspectorCanvasOrientation, so either change reapplies
        // horizontal and vertical flip together.
        _inspectorCanvasFlipHorizontal.CheckedChanged += (_, _) => ApplyInspectorCanvasOrientation();
        flow.Controls.Add(_inspectorCanvasFlipHorizontal);
        _inspectorCanvasFlipVertical = new ModernToggle
        {
            Text = "Flip vertical",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        _inspectorCanvasFlipVertical.CheckedChanged += (_, _) => ApplyInspectorCanvasOrientation();
        flow.Controls.Add(_inspectorCanvasFlipVertical);

        _inspectorCanvasBackgroundSection = AddInspectorSectionHeader(flow, "Background");
        _inspectorCanvasBackgroundPresetLabel = AddInspectorLabel(flow, "Built-in background");
        _inspectorCanvasBackgroundPreset = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Canvas built-in background",
        };
        // "Custom" takes index 0, and each entry of BuiltInCanvasBackgrounds follows in its own
        // order, so selection index i (for i ≥ 1) refers to built-in entry i − 1; for example,
        // index 1 is the first built-in background.
        _inspectorCanvasBackgroundPreset.Items.Add("Custom");
        foreach (var (name, _) in BuiltInCanvasBackgrounds)
        {
            _inspectorCanvasBackgroundPreset.Items.Add(name);
        }

        // "Custom" is selected before the handler is attached, so no built-in background is
        // applied while the panel is built.
        _inspectorCanvasBackgroundPreset.SelectedIndex = 0;
        _inspectorCanvasBackgroundPreset.SelectedIndexChanged += (_, _) => ApplyBuiltInCanvasBackground();
        flow.Controls.Add(_inspectorCanvasBackgroundPreset);
        // The picture grid for built-in backgrounds is placed directly under the preset list.
        BuildCanvasBuiltInPictureGrid(flow);
        _inspectorCanvasAutoBalance = CreateInspectorActionButton("Auto Balance");
        _inspectorCanvasAutoBalance.Click += (_, _) => ApplyCanvasAutoBalance();
        flow.Controls.Add(_inspectorCanvasAutoBalance);
        _inspectorCanvasBackground = CreateInspectorActionButton("Background…");
        _inspectorCanvasBackground.Click += (_, _) => ChooseInspectorCanvasBackground();
        flow.Controls.Add(_inspectorCanvasBackground);
        _inspectorCanvasBackgroundImage = CreateInspectorActionButton("Background image…");
        _inspectorCanvasBackgroundImage.Click += (_, _) => ChooseInspectorCanvasBackgroundImage();
        flow.Controls.Add(_inspectorCanvasBackgroundImage);
        _inspectorCanvasBackgroundFromLogo = CreateInspectorActionButton("Generate from logo…");
        _inspectorCanvasBackgroundFromLogo.Click += (_, _) => GenerateInspectorCanvasBackgroundFromLogo();
        flow.Controls.Add(_inspectorCanvasBackgroundFromLogo);
        _inspectorCanvasBackgroundImageRemove = CreateInspectorActionButton("Remove background image");
        _inspectorCanvasBackgroundImageRemove.Click += (_, _) => RemoveInspectorCanvasBackgroundImage();
        flow.Controls.Add(_inspectorCanvasBackgroundImageRemove);
        _inspectorCanvasBackgroundImageScaleLabel = AddInspectorLabel(flow, "Background image scale");
        _inspectorCanvasBackgroundImageScale = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Canvas background image scale",
        };
        // The scale list starts at "Fill", and the alignment list further down starts at "Center".
        _inspectorCanvasBackgroundImageScale.Items.AddRange([
            "Fill",
            "Fit",
            "Stretch",
            "Tile",
        ]);
        _inspectorCanvasBackgroundImageScale.SelectedIndex = 0;
        // Scale and alignment share ApplyInspectorCanvasBackgroundImageLayout, so changing either
        // one reapplies the complete image layout.
        _inspectorCanvasBackgroundImageScale.SelectedIndexChanged +=
            (_, _) => ApplyInspectorCanvasBackgroundImageLayout();
        flow.Controls.Add(_inspectorCanvasBackgroundImageScale);
        _inspectorCanvasBackgroundImageAlignmentLabel = AddInspectorLabel(
            flow,
            "Background image alignment");
        _inspectorCanvasBackgroundImageAlignment = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Canvas background image alignment",
        };
        _inspectorCanvasBackgroundImageAlignment.Items.AddRange([
            "Center",
            "Top left",
            "Top",
            "Top right",
            "Left",
            "Right",
            "Bottom left",
            "Bottom",
            "Bottom right",
        ]);
        _inspectorCanvasBackgroundImageAlignment.SelectedIndex = 0;
        _inspectorCanvasBackgroundImageAlignment.SelectedIndexChanged +=
            (_, _) => ApplyInspectorCanvasBackgroundImageLayout();
        flow.Controls.Add(_inspectorCanvasBackgroundImageAlignment);
        _inspectorCanvasTransparentBackground = new ModernToggle
        {
            Text = "Transparent background",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        _inspectorCanvasTransparentBackground.CheckedChanged += (_, _) => ApplyInspectorCanvasTransparency();
        flow.Controls.Add(_inspectorCanvasTransparentBackground);
        _inspectorCanvasSavedPresetLabel = AddInspectorLabel(flow, "Saved presentation preset");
        // The preset list gets no items here; RefreshCanvasPresetChoices fills it once the save
        // and delete buttons exist.
        _inspectorCanvasSavedPreset = new ModernChoice
        {
            Width = 236,
            AccessibleName = "Saved presentation preset",
        };
        // The handler is already attached when RefreshCanvasPresetChoices runs, so any selection
        // change that call makes reaches ApplySavedCanvasPreset.
        _inspectorCanvasSavedPreset.SelectedIndexChanged += (_, _) => ApplySavedCanvasPreset();
        flow.Controls.Add(_inspectorCanvasSavedPreset);
        _inspectorCanvasSavePreset = CreateInspectorActionButton("Save current as preset…");
        _inspectorCanvasSavePreset.Click += (_, _) => SaveCurrentCanvasPreset();
        flow.Controls.Add(_inspectorCanvasSavePreset);
        _inspectorCanvasDeletePreset = CreateInspectorActionButton("Delete selected preset");
        _inspectorCanvasDeletePreset.Click += (_, _) => DeleteSelectedCanvasPreset();
        flow.Controls.Add(_inspectorCanvasDeletePreset);
        RefreshCanvasPresetChoices();
        _inspectorCanvasShadowSection = AddInspectorSectionHeader(flow, "Light");
        // The lighting controls come first in the Light section, ahead of the classic shadow
        // toggle and its detail fields.
        BuildLightingInspector(flow);
        _inspectorCanvasShadow = new ModernToggle
        {
            Text = "Classic shadow",
            Width = 236,
            Height = InspectorFieldHeightDip,
        };
        _inspectorCanvasShadow.CheckedChanged += (_, _) => ApplyInspectorCanvasShadow();
        flow.Controls.Add(_inspectorCanvasShadow);
        _inspectorCanvasShadowOpacityLabel = AddInspectorLabel(flow, "Shadow opacity (%)");
        _inspectorCanvasShadowOpacity = CreateInspectorNumber(
            0,
            100,
            RailTileDip,
            1,
            0);
        _inspectorCanvasShadowOpacity.AccessibleName = "Shadow opacity";
        // Opacity, blur and both offsets all route to ApplyInspectorCanvasShadowDetails, so
        // adjusting any one of them reapplies all four shadow details.
        _inspectorCanvasShadowOpacity.ValueChanged += (_, _) => ApplyInspectorCanvasShadowDetails();
        WireInspectorContinuousEdit(_inspectorCanvasShadowOpacity);
        flow.Controls.Add(_inspectorCanvasShadowOpacity);
        _inspectorCanvasShadowBlurLabel = AddInspectorLabel(flow, "Shadow blur (px)");
        _inspectorCanvasShadowBlur = CreateInspectorNumber(
            0,
            256,
            24,
            1,
            1);
        _inspectorCanvasShadowBlur.AccessibleName = "Shadow blur";
        _inspectorCanvasShadowBlur.ValueChanged += (_, _) => ApplyInspectorCanvasShadowDetails();
        WireInspectorContinuousEdit(_inspectorCanvasShadowBlur);
        flow.Controls.Add(_inspectorCanvasShadowBlur);
        _inspectorCanvasShadowOffsetXLabel = AddInspectorLabel(flow, "Shadow offset X (px)");
        _inspectorCanvasShadowOffsetX = CreateInspectorNumber(
            -512,
            512,
            0,
            1,
            1);
        _inspectorCanvasShadowOffsetX.AccessibleName = "Shadow horizontal offset";
        _inspectorCanvasShadowOffsetX.ValueChanged += (_, _) => ApplyInspectorCanvasShadowDetails();
        WireInspectorContinuousEdit(_inspectorCanvasShadowOffsetX);
        flow.Controls.Add(_inspectorCanvasShadowOffsetX);
        _inspectorCanvasShadowOffsetYLabel = AddInspectorLabel(flow, "Shadow offset Y (px)");
        _inspectorCanvasShadowOffsetY = CreateInspectorNumber(
            -512,
            512,
            10,
            1,
            1);
        _inspectorCanvasShadowOffsetY.AccessibleName = "Shadow vertical offset";
        _inspectorCanvasShadowOffsetY.ValueChanged += (_, _) => ApplyInspectorCanvasShadowDetails();
        WireInspectorContinuousEdit(_inspectorCanvasShadowOffsetY);
        flow.Controls.Add(_inspectorCanvasShadowOffsetY);
        // The tilt section is the last builder call, so its controls come after the shadow fields
        // and before the help text.
        BuildTilt3DInspectorSection(flow);

        // The help text is added last so it sits at the bottom of the scrolling column; its height
        // is fixed at 72 pixels to fit the wrapped sentence at the 236-pixel width.
        _inspectorHelp = new ModernTextLabel
        {
            Text = "Create an object and it stays selected. Click an object later to edit it again; click empty image space to style the finished image.",
            ForeColor = Color.Silver,
            Font = AppTypography.Create(8f, UiFontWeight.Regular, role: UiFontRole.Body),
            Width = 236,
            Height = 72,
        };
        flow.Controls.Add(_inspectorHelp);
    }
}
