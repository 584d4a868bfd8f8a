/*
 * Builds and drives the editor's device-frame inspector, which places the base image on a device
 * screen or browser window, along with small helpers for tool icons, glyphs, names, menu check
 * marks, control walking and rounded paths. BuildDeviceInspectorSection creates the inspector
 * controls and wires their events, and AttachDeviceInspectorSliders must run afterwards because it
 * reads the labels and number boxes created there. Each control change becomes a function that
 * rewrites DeviceFrameSettings; ApplyDeviceFromInspector gates it on the base image being
 * selected, and ApplyDevice writes it into _document.CanvasStyle with undo and repaint. The
 * _syncingInspector flag stops writes while the inspector is being filled from the document.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Sets the check mark on each top-level menu item named with the "variant:" prefix. A mark is
    /// set only when the item's name equals one of the four current keys, and every other variant
    /// item is cleared. Items nested in sub-menus are not visited.
    /// </summary>
    private void MarkCurrentVariants(ContextMenuStrip menu)
    {
        // Each key is a prefix plus the current value's text, so it matches item names built the
        // same way.
        var currentKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            ShapeVariantKey + _shapeGroupTool,
            DrawVariantKey + _drawGroupTool,
            PrivacyVariantKey + _editorState.DefaultPrivacyMode,
            ToolVariantKey + _editorState.Tool
        };
        foreach (ToolStripItem item in menu.Items)
        {
            // Items without a name or without the prefix are left untouched.
            if (item is ToolStripMenuItem variant && (item.Name?.StartsWith("variant:", StringComparison.Ordinal) ?? false))
            {
                variant.Checked = currentKeys.Contains(item.Name!);
            }
        }
    }
    /// <summary>
    /// Maps each tool to its icon; any tool not listed falls back to the Select icon.
    /// </summary>
    internal static GaldaVioIcon ToolIcon(EditorTool tool) => tool switch
    {
        EditorTool.Select => GaldaVioIcon.Select,
        EditorTool.Crop => GaldaVioIcon.Crop,
        EditorTool.Rectangle => GaldaVioIcon.Rectangle,
        EditorTool.FilledRectangle => GaldaVioIcon.FilledRectangle,
        EditorTool.Ellipse => GaldaVioIcon.Ellipse,
        EditorTool.Line => GaldaVioIcon.Line,
        EditorTool.Arrow => GaldaVioIcon.Arrow,
        EditorTool.Text => GaldaVioIcon.Text,
        EditorTool.Privacy => GaldaVioIcon.Blur,
        EditorTool.RedactArea => GaldaVioIcon.RedactText,
        EditorTool.Draw => GaldaVioIcon.Draw,
        EditorTool.Highlight => GaldaVioIcon.Highlight,
        EditorTool.Counter => GaldaVioIcon.Counter,
        EditorTool.Cursor => GaldaVioIcon.Cursor,
        EditorTool.HighlightText => GaldaVioIcon.HighlightText,
        EditorTool.Spotlight => GaldaVioIcon.Spotlight,
        EditorTool.Loupe => GaldaVioIcon.Loupe,
        EditorTool.Ruler => GaldaVioIcon.Ruler,
        _ => GaldaVioIcon.Select
    };
    /// <summary>
    /// Yields every descendant of root depth-first, each parent before its children, but not root
    /// itself.
    /// </summary>
    private static IEnumerable<Control> EnumerateControls(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control descendant in EnumerateControls(child)) yield return descendant;
        }
    }
    /// <summary>
    /// Returns a new path that the caller owns and must dispose. Corner arcs run clockwise from the
    /// top-left, and the figure closes with straight edges joining them.
    /// </summary>
    private static GraphicsPath RoundedPath(Rectangle rectangle, int radius)
    {
        var path = new GraphicsPath();
        // A zero or negative radius gives a plain rectangle.
        if (radius <= 0) { path.AddRectangle(rectangle); path.CloseFigure(); return path; }
        // The arc size is capped by the shorter side so opposite arcs never overlap: a 100×40
        // rectangle with radius 30 gets a diameter of min(60, 40) = 40.
        var diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        var arc = new Rectangle(rectangle.X, rectangle.Y, diameter, diameter);
        path.AddArc(arc, 180, 90);
        arc.X = rectangle.Right - diameter; path.AddArc(arc, 270, 90);
        arc.Y = rectangle.Bottom - diameter; path.AddArc(arc, 0, 90);
        arc.X = rectangle.X; path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
    /// <summary>
    /// Returns a one-character glyph per tool, with a bullet for unlisted tools. Some tools share a
    /// glyph, so the glyph alone does not identify a tool.
    /// </summary>
    private static string GetToolGlyph(EditorTool tool)
    {
        return tool switch
        {
            EditorTool.Select => "↖",
            EditorTool.Crop => "⌗",
            EditorTool.Rectangle => "□",
            EditorTool.FilledRectangle => "▣",
            EditorTool.Ellipse => "○",
            EditorTool.Line => "╱",
            EditorTool.Arrow => "➜",
            EditorTool.Text => "T",
            EditorTool.Privacy => "▦",
            EditorTool.RedactArea => "▰",
            EditorTool.Highlight => "✎",
            EditorTool.Counter => "①",
            EditorTool.Cursor => "➚",
            EditorTool.Draw => "✎",
            EditorTool.HighlightText => "▰",
            EditorTool.Spotlight => "◉",
            EditorTool.Loupe => "⌕",
            EditorTool.Ruler => "⌇",
            _ => "•"
        };
    }
    /// <summary>
    /// Gives friendly names for a few tools; every other tool shows its enum member name as is.
    /// </summary>
    private static string GetToolDisplayName(EditorTool tool)
    {
        return tool switch
        {
            EditorTool.FilledRectangle => "Filled rectangle",
            EditorTool.Ellipse => "Circle",
            EditorTool.Privacy => "Blur / Censor",
            EditorTool.RedactArea => "Redact area",
            EditorTool.HighlightText => "Text highlight",
            EditorTool.Loupe => "Aero Bubble",
            _ => tool.ToString()
        };
    }
    /// <summary>
    /// Creates the device controls in display order and adds them to flow. Each handler builds a
    /// settings rewrite; continuous inputs pass live as true only while their slider is being
    /// dragged.
    /// </summary>
    private void BuildDeviceInspectorSection(FlowLayoutPanel flow)
    {
        _deviceFrameChips = new ModernChipRow { Width = 236, AccessibleName = "Show the image as" };
        // Index 1, "Device", turns the frame on; see OnDeviceFrameChanged.
        _deviceFrameChips.SetItems(new[] { "Card", "Device" });
        _deviceFrameChips.SelectedIndex = 0;
        _deviceFrameChips.SelectedIndexChanged += (_, _) => OnDeviceFrameChanged();
        flow.Controls.Add(_deviceFrameChips);
        _deviceChoiceLabel = AddInspectorLabel(flow, "Device");
        _deviceChoice = new ModernChoice { Width = 236, AccessibleName = "Device" };
        // Names are added in catalog order, so a selected index maps straight back to
        // DeviceCatalog.All in OnDeviceChoiceChanged.
        _deviceChoice.Items.AddRange(GaldaVio.Core.DeviceCatalog.All.Select(item => (object)item.Name).ToArray());
        _deviceChoice.SelectedIndexChanged += (_, _) => OnDeviceChoiceChanged();
        flow.Controls.Add(_deviceChoice);
        _deviceAngleLabel = AddInspectorLabel(flow, "Angle");
        _deviceAngles = new ModernSwatchGrid
        {
            AccessibleName = "Device angle",
            SelectionStyle = SwatchSelectionStyle.Pill,
            ShowLabels = true,
            MinimumTileDip = 76,
            MaximumTileDip = 120,
            TileAspect = 0.8f,
            Width = 236,
            TilePainter = PaintDeviceAngleTile
        };
        _deviceAngles.SelectedIndexChanged += (_, _) => OnDeviceAngleChanged();
        flow.Controls.Add(_deviceAngles);
        _deviceColourLabel = AddInspectorLabel(flow, "Colour");
        _deviceColours = new ModernSwatchGrid
        {
            AccessibleName = "Device colour",
            SelectionStyle = SwatchSelectionStyle.Ring,
            MinimumTileDip = 28,
            MaximumTileDip = WmSetCursor,
            AlignStart = true,
            Width = 236,
            TilePainter = PaintDeviceColourTile
        };
        _deviceColours.SelectedIndexChanged += (_, _) => OnDeviceColourChanged();
        flow.Controls.Add(_deviceColours);
        _deviceAddressLabel = AddInspectorLabel(flow, "Address");
        _deviceAddress = AddDeviceTextField(flow, "Browser address", "example.com/pricing", RedactionRevealCoverMs,
            (settings, text) => settings with { Address = text });
        _deviceTabLabel = AddInspectorLabel(flow, "Tab title");
        _deviceTab = AddDeviceTextField(flow, "Browser tab title", "Your product", 120,
            (settings, text) => settings with { TabTitle = text });
        _deviceButtonsLabel = AddInspectorLabel(flow, "Window buttons");
        _deviceButtons = new ModernChipRow { Width = 236, AccessibleName = "Window buttons" };
        _deviceButtons.SetItems(new[] { "Left", "Right", "None" });
        _deviceButtons.SelectedIndex = 0;
        _deviceButtons.SelectedIndexChanged += (_, _) =>
        {
            if (_deviceButtons.SelectedIndex < 0) return;
            // The chip index is cast directly to the enum, so chip 0 becomes enum value 0 and the
            // chip order must match the enum's values.
            var buttons = (DeviceWindowButtons)_deviceButtons.SelectedIndex;
            ApplyDeviceFromInspector(settings => settings with { Buttons = buttons }, live: false);
        };
        flow.Controls.Add(_deviceButtons);
        _deviceBackdropLabel = AddInspectorLabel(flow, "Backdrop");
        _deviceBackdrops = new ModernSwatchGrid
        {
            AccessibleName = "Backdrop around the device",
            SelectionStyle = SwatchSelectionStyle.Ring,
            MinimumTileDip = 28,
            MaximumTileDip = WmSetCursor,
            Width = 236,
            TilePainter = PaintDeviceBackdropTile
        };
        // Each backdrop's Id becomes the swatch id that OnDeviceBackdropChanged writes into the
        // settings.
        _deviceBackdrops.SetItems(GaldaVio.Core.DeviceBackdrops.All.Select(item => new SwatchItem(item.Id, item.Name, null)));
        _deviceBackdrops.SelectedIndexChanged += (_, _) => OnDeviceBackdropChanged();
        // Clicking while "custom" is selected opens the colour picker, including a click on the
        // already-selected custom swatch.
        _deviceBackdrops.MouseClick += (_, _) => { if (_deviceBackdrops.SelectedId == "custom") ChooseDeviceBackdropColour(); };
        flow.Controls.Add(_deviceBackdrops);
        _deviceCornersLabel = AddInspectorLabel(flow, "Frame corners (px)");
        _deviceCorners = CreateInspectorNumber(0, 200, 0, 1, 0);
        _deviceCorners.AccessibleName = "Frame corners";
        _deviceCorners.ValueChanged += (_, _) => ApplyDeviceFromInspector(
            settings => settings with { FrameCorners = (double)_deviceCorners.Value }, live: _deviceCornersSlider?.IsDragging ?? false);
        WireInspectorContinuousEdit(_deviceCorners);
        flow.Controls.Add(_deviceCorners);
        _deviceGlareLabel = AddInspectorLabel(flow, "Glare (%)");
        _deviceGlare = CreateInspectorNumber(0, 100, 60, 1, 0);
        _deviceGlare.AccessibleName = "Device glare";
        // The percent is stored as a fraction: 60 becomes 0.6.
        _deviceGlare.ValueChanged += (_, _) => ApplyDeviceFromInspector(
            settings => settings with { Glare = (double)_deviceGlare.Value / 100 }, live: _deviceGlareSlider?.IsDragging ?? false);
        WireInspectorContinuousEdit(_deviceGlare);
        flow.Controls.Add(_deviceGlare);
        _deviceFill = new ModernToggle { Text = "Fill the screen", Width = 236, Height = InspectorFieldHeightDip };
        _deviceFill.CheckedChanged += (_, _) => ApplyDeviceFromInspector(settings => settings with { FillScreen = _deviceFill.Checked }, live: false);
        flow.Controls.Add(_deviceFill);
        _deviceNotch = new ModernToggle { Text = "Camera notch", Width = 236, Height = InspectorFieldHeightDip };
        _deviceNotch.CheckedChanged += (_, _) => ApplyDeviceFromInspector(settings => settings with { Notch = _deviceNotch.Checked }, live: false);
        flow.Controls.Add(_deviceNotch);
        _deviceFramingLabel = AddInspectorLabel(flow, "Framing");
        _deviceFraming = new ModernChipRow { Width = 236, AccessibleName = "Device framing" };
        _deviceFraming.SetItems(new[] { "Fit", "Free" });
        _deviceFraming.SelectedIndex = 0;
        _deviceFraming.SelectedIndexChanged += (_, _) => OnDeviceFramingChanged();
        flow.Controls.Add(_deviceFraming);
        _deviceMarginLabel = AddInspectorLabel(flow, "Margin (%)");
        _deviceMargin = CreateInspectorNumber(0, InspectorFieldHeightDip, 6, 1, 0);
        _deviceMargin.AccessibleName = "Device margin";
        // The percent is stored as a fraction: 6 becomes 0.06.
        _deviceMargin.ValueChanged += (_, _) => ApplyDeviceFromInspector(
            settings => settings with { Margin = (double)_deviceMargin.Value / 100 }, live: _deviceMarginSlider?.IsDragging ?? false);
        WireInspectorContinuousEdit(_deviceMargin);
        flow.Controls.Add(_deviceMargin);
        _deviceZoomLabel = AddInspectorLabel(flow, "Zoom (%)");
        _deviceZoom = CreateInspectorNumber(30, 300, 100, 5, 0);
        _deviceZoom.AccessibleName = "Device zoom";
        // Zoom goes through its own path so the framing is rescaled about the centre, not just
        // overwritten.
        _deviceZoom.ValueChanged += (_, _) => ApplyDeviceZoomFromInspector(live: _deviceZoomSlider?.IsDragging ?? false);
        WireInspectorContinuousEdit(_deviceZoom);
        flow.Controls.Add(_deviceZoom);
        _deviceFramingButton = CreateInspectorActionButton("Adjust framing on canvas");
        _deviceFramingButton.Click += (_, _) => ToggleDeviceFraming();
        flow.Controls.Add(_deviceFramingButton);
        // Releases the cached angle thumbnails, which may contain null entries, and the colour
        // brushes when the form closes.
        FormClosed += (_, _) =>
        {
            foreach (var thumbnail in _deviceAngleThumbnails) thumbnail?.Dispose();
            foreach (var brush in _deviceColourBrushes) brush.Dispose();
        };
    }
    /// <summary>
    /// Adds a themed single-line text field bound to one settings property and returns the inner
    /// TextBox, not the wrapper placed in flow. Typing applies live, and Enter commits the pending
    /// continuous edit.
    /// </summary>
    private TextBox AddDeviceTextField(FlowLayoutPanel flow, string accessibleName, string placeholder, int maxLength,
        Func<DeviceFrameSettings, string, DeviceFrameSettings> write)
    {
        var box = new TextBox { Multiline = false, MaxLength = maxLength, PlaceholderText = placeholder, AccessibleName = accessibleName, Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body) };
        var editor = box;
        editor.TextChanged += (_, _) =>
        {
            if (_syncingInspector) return;
            // The text is read before the call, so the rewrite uses the value from this keystroke.
            var text = editor.Text;
            ApplyDeviceFromInspector(settings => write(settings, text), live: true);
        };
        WireInspectorContinuousEdit(editor);
        editor.KeyDown += (_, args) =>
        {
            if (args.KeyCode != Keys.Enter) return;
            // Suppressing the key stops Enter from reaching the single-line box after the commit.
            args.SuppressKeyPress = true;
            CommitInspectorContinuousEdit();
        };
        var field = EditorDialogChrome.CreateTextField(editor, new Rectangle(0, 0, 236, InspectorFieldHeightDip), _editorTheme, false);
        field.Margin = new Padding(3, 0, 3, 6);
        flow.Controls.Add(field);
        return editor;
    }
    /// <summary>
    /// Adds sliders beside the glare, corners, margin and zoom numbers, sets tooltips, and records
    /// the card rows. A slider may come back null, in which case its number box works alone.
    /// </summary>
    private void AttachDeviceInspectorSliders()
    {
        _deviceGlareSlider = AttachInspectorParameterSlider(_deviceGlareLabel, _deviceGlare, "Device glare");
        if (_deviceGlareSlider != null)
            _deviceGlareSlider.DragCompleted += (_, _) => ApplyDeviceFromInspector(
                settings => settings with { Glare = (double)_deviceGlare.Value / 100 }, live: false);
        _deviceCornersSlider = AttachInspectorParameterSlider(_deviceCornersLabel, _deviceCorners, "Frame corners");
        if (_deviceCornersSlider != null)
            _deviceCornersSlider.DragCompleted += (_, _) => ApplyDeviceFromInspector(
                settings => settings with { FrameCorners = (double)_deviceCorners.Value }, live: false);
        _deviceMarginSlider = AttachInspectorParameterSlider(_deviceMarginLabel, _deviceMargin, "Device margin");
        if (_deviceMarginSlider != null)
            _deviceMarginSlider.DragCompleted += (_, _) => ApplyDeviceFromInspector(
                settings => settings with { Margin = (double)_deviceMargin.Value / 100 }, live: false);
        _deviceZoomSlider = AttachInspectorParameterSlider(_deviceZoomLabel, _deviceZoom, "Device zoom");
        if (_deviceZoomSlider != null)
            _deviceZoomSlider.DragCompleted += (_, _) => ApplyDeviceZoomFromInspector(live: false);
        _editorToolTip?.SetToolTip(_deviceFraming,
            "Fit centres the device with a margin. Free lets you zoom and place it anywhere in the frame, even cropped at an edge.");
        _editorToolTip?.SetToolTip(_deviceFramingButton,
            "Drag to move the device, scroll or pinch to zoom, double-click to fit.");
        _editorToolTip?.SetToolTip(_deviceFrameChips, "Card shows the image on its own. Device puts it on the screen of a laptop or phone, or in a browser window.");
        _editorToolTip?.SetToolTip(_deviceFill, "Fill the whole screen, cropping the card's edges, instead of fitting it with its background.");
        _editorToolTip?.SetToolTip(_deviceBackdrops, "What surrounds the device. The screen shows the image with its own background, padding and shadow.");
        _editorToolTip?.SetToolTip(_deviceCorners, "Rounds the corners of the whole picture, backdrop included.");
        _editorToolTip?.SetToolTip(_deviceNotch, "Cut the camera into the image, like the real device. Off fills that area too.");
        _editorToolTip?.SetToolTip(_deviceAddress, "What the browser's address bar shows. Leave it empty for a blank bar.");
        _editorToolTip?.SetToolTip(_deviceTab, "The title on the browser's tab. Empty shows a plain placeholder.");
        _deviceCardRows = CaptureDeviceCardRows();
    }
    /// <summary>
    /// Applies update to the current device settings, normalised, and stores them in the document
    /// only if they changed. With live set, the change joins an open continuous edit; otherwise any
    /// such edit is committed at the end, even when nothing changed.
    /// </summary>
    public void ApplyDevice(Func<DeviceFrameSettings, DeviceFrameSettings> update, bool live)
    {
        if (_syncingInspector) return;
        if (live) BeginInspectorContinuousEdit();
        var style = GetCanvasStyle();
        var updated = update(style.Device).Normalize();
        if (updated != style.Device)
        {
            // A snapshot is taken only when no continuous edit already holds a before-state, so a
            // drag records its undo once, not per step.
            var before = _inspectorEditBefore.HasValue ? null : (EditorSnapshot?)Snapshot();
            // The 3D tilt turns off when a frame turns on; otherwise it passes through.
            _document = _document with
            {
                CanvasStyle = style with
                {
                    Device = updated,
                    Tilt3D = updated.Enabled ? Tilt3DSettings.Off : style.Tilt3D
                }
            };
            if (before.HasValue) RecordUndo(before.Value, false);
            // Turning the frame on or off changes what the viewport fits, so the
            // preview must be re-rendered and the view refreshed.
            if (updated.Enabled != style.Device.Enabled)
            {
                QueuePreviewRender(false);
                Tilt3DViewChanged?.Invoke();
            }
            // The layers panel is rebuilt only when the frame is toggled or the device model
            // changes.
            if (updated.Enabled != style.Device.Enabled
                || updated.DeviceId != style.Device.DeviceId)
                RefreshLayersPanel(false);
            _canvas.Invalidate();
        }
        if (!live) CommitInspectorContinuousEdit();
    }
    /// <summary>
    /// Converts the zoom percent to a factor (150 becomes 1.5), rescales the framing about the
    /// point 0.5, 0.5, then pulls the result back into view.
    /// </summary>
    private void ApplyDeviceZoomFromInspector(bool live)
    {
        ApplyDeviceFromInspector(
            settings => KeepDeviceFramingInView(DeviceSceneRenderer.ZoomFramingAbout(
                settings, (double)_deviceZoom.Value / 100, 0.5, 0.5)),
            live);
    }
    /// <summary>
    /// Drops the edit while syncing or when the base image is not selected, because the device
    /// frame belongs to the base image.
    /// </summary>
    private void ApplyDeviceFromInspector(Func<DeviceFrameSettings, DeviceFrameSettings> update, bool live)
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        ApplyDevice(update, live);
    }
    /// <summary>
    /// Uses the same guards as ApplyDeviceFromInspector, plus an empty chip selection, then
    /// refreshes the inspector so it reflects the new frame state.
    /// </summary>
    private void OnDeviceFrameChanged()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected || _deviceFrameChips.SelectedIndex < 0) return;
        var on = _deviceFrameChips.SelectedIndex == 1;
        ApplyDevice(settings => settings with { Enabled = on }, live: false);
        SyncInspector();
    }
    private void OnDeviceChoiceChanged()
    {
        // The index bounds are checked against the catalog because the list and the catalog are
        // indexed in step.
        if (_syncingInspector || _deviceChoice.SelectedIndex < 0 || _deviceChoice.SelectedIndex >= GaldaVio.Core.DeviceCatalog.All.Count) return;
        var deviceId = GaldaVio.Core.DeviceCatalog.All[_deviceChoice.SelectedIndex].Id;
        ApplyDeviceFromInspector(settings => settings with { DeviceId = deviceId }, live: false);
        SyncInspector();
    }
    /// <summary>
    /// Angle, colour and backdrop handlers ignore a cleared selection, so no empty id is written.
    /// </summary>
    private void OnDeviceAngleChanged()
    {
        var id = _deviceAngles.SelectedId;
        if (id is null) return;
        ApplyDeviceFromInspector(settings => settings with { AngleId = id }, live: false);
    }
    private void OnDeviceColourChanged()
    {
        var id = _deviceColours.SelectedId;
        if (id is null) return;
        ApplyDeviceFromInspector(settings => settings with { ColourId = id }, live: false);
    }
    private void OnDeviceBackdropChanged()
    {
        var id = _deviceBackdrops.SelectedId;
        if (id is null) return;
        ApplyDeviceFromInspector(settings => settings with { Backdrop = id }, live: false);
    }
    /// <summary>
    /// Opens a picker seeded with the current backdrop colour. On OK it stores the colour as opaque
    /// BGRA and switches the backdrop to "custom".
    /// </summary>
    private void ChooseDeviceBackdropColour()
    {
        if (_syncingInspector || !_editorState.BaseImageSelected) return;
        using var dialog = new EditorColorPickerDialog(ToDrawingColor(GetCanvasStyle().Device.BackdropBgra), _editorTheme, "Choose the backdrop colour");
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var colour = ToOpaqueBgra(dialog.SelectedColor);
        ApplyDevice(current => current with { Backdrop = "custom", BackdropBgra = colour }, live: false);
        // Repaints the swatches so the custom tile shows the new colour.
        _deviceBackdrops.Invalidate();
    }
}
