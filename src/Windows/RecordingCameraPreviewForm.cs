/*
 * Shows a modal preview of the recording camera overlay and lets the user choose a position
 * preset, a shape and mirroring before accepting. The constructor starts a camera session and
 * hands it to a canvas that draws it, and the footer controls push each change into the canvas
 * through AnimateOptions. The canvas reports its options back through OptionsChanged, so the
 * position dropdown follows preset changes made there. AcceptedOptions returns settings only after
 * "Use camera" was clicked, and the session is released when the form is disposed.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Modal preview for the recording camera overlay. Camera thread runs inside
/// the dialog's lifetime and is always torn down on Cancel/close (§6.5).
/// </summary>
internal sealed class RecordingCameraPreviewForm : ModernChromeForm
{
    private readonly RecordingCameraSession _session;
    private readonly CameraPreviewCanvas _canvas;
    private readonly ModernChoice _preset;
    private readonly ModernChoice _shape;
    private readonly ModernToggle _mirror;
    private readonly RecordingCameraPositionPreset[] _positionPresets;
    private readonly RecordingCameraShape[] _shapes;
    /// <summary>
    /// Set only by the "Use camera" click, so Cancel, Escape and the title-bar close all leave it
    /// false and make AcceptedOptions null.
    /// </summary>
    private bool _accepted;

    public RecordingCameraPreviewForm(RecordingCameraOptions options)
    {
        // Every control below is seeded from this normalized copy rather than from the raw options
        // passed in.
        var initial = options.Normalize();
        var theme = EditorThemePalette.Resolve(EditorThemePreference.System);
        Text = "GaldaVio Pro — Camera preview";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(720, 520);
        ClientSize = new Size(900, 620);
        KeyPreview = true;
        Font = AppTypography.Create(9f, UiFontWeight.Regular);
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        // The session must exist before the canvas, which takes it as a constructor argument; it
        // stays alive until Dispose hands it off.
        _session = RecordingCameraSession.CreateAndStart(initial, 1280, 720);
        _canvas = new CameraPreviewCanvas(_session, initial, theme)
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Font = AppTypography.Create(9f, UiFontWeight.Medium)
        };

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 104,
            Padding = new Padding(10, 12, 10, 8),
            WrapContents = true,
            AutoSize = false,
            BackColor = theme.PanelBottom,
            ForeColor = theme.Text
        };
        _positionPresets = Enum.GetValues<RecordingCameraPositionPreset>();
        // Width is the widest formatted label plus 56 pixels of room, but never below 150; for
        // example, a widest label measuring 120 gives 176.
        _preset = CreateChoice(theme, Math.Max(150, _positionPresets.Max(preset =>
            ModernFitTip.TextWidth(FormatPositionPreset(preset), () => AppTypography.CreateChoice())) + 56),
            "Camera position preset");
        _preset.Items.AddRange(_positionPresets.Select(FormatPositionPreset).Cast<object>().ToArray());
        // SelectedIndexChanged is subscribed further down, so setting the initial index here does
        // not start a canvas animation.
        _preset.SelectedIndex = Array.IndexOf(_positionPresets, initial.PositionPreset);
        _shapes = Enum.GetValues<RecordingCameraShape>();
        _shape = CreateChoice(theme, Math.Max(150, _shapes.Max(shape =>
            ModernFitTip.TextWidth(FormatShape(shape), () => AppTypography.CreateChoice())) + 56),
            "Camera shape");
        _shape.Items.AddRange(_shapes.Select(FormatShape).Cast<object>().ToArray());
        _shape.SelectedIndex = Array.IndexOf(_shapes, initial.Shape);
        // The toggle gets its label width plus 70 pixels, with a floor of 166.
        var mirrorWidth = Math.Max(166, ModernFitTip.TextWidth("Mirror horizontally", () => AppTypography.CreateChoice()) + 70);
        var cancelWidth = ModernFitTip.ButtonWidth("Cancel", 88, 32);
        var useWidth = ModernFitTip.ButtonWidth("Use camera", 102, 32);
        _mirror = new ModernToggle
        {
            Width = mirrorWidth,
            Height = 36,
            Text = "Mirror horizontally",
            Checked = initial.MirrorHorizontal,
            Font = AppTypography.Create(9f, UiFontWeight.Regular),
            ForeColor = theme.Text,
            BackColor = theme.PanelBottom,
            TrackOffColor = theme.Button,
            TrackOnColor = theme.AccentFill,
            FocusBorderColor = theme.FocusRing,
            ThumbColor = theme.AccentText,
            AccessibleName = "Mirror camera horizontally"
        };
        var cancel = new ModernActionButton(theme, false)
        {
            Text = "Cancel",
            Width = cancelWidth,
            Height = 32,
            AccessibleName = "Cancel camera preview"
        };
        var use = new ModernActionButton(theme, true)
        {
            Text = "Use camera",
            Width = useWidth,
            Height = 32,
            AccessibleName = "Use these camera overlay settings"
        };
        footer.Controls.Add(CreateFooterLabel(theme, "Position", new Padding(0, 7, 4, 0)));
        footer.Controls.Add(_preset);
        footer.Controls.Add(CreateFooterLabel(theme, "Shape", new Padding(10, 7, 4, 0)));
        footer.Controls.Add(_shape);
        footer.Controls.Add(_mirror);
        footer.Controls.Add(cancel);
        footer.Controls.Add(use);

        // The fill canvas is added before the footer so the bottom-docked footer claims its strip
        // first and the canvas fills what is left.
        Controls.Add(_canvas);
        Controls.Add(footer);
        // Enter and Escape are routed to the same buttons, so they follow the same accept and
        // cancel paths as a click.
        AcceptButton = use;
        CancelButton = cancel;
        DpiLayout.ApplyToBuiltForm(this);
        ApplyModernChrome(theme, Text, showMaximizeButton: true, showMinimizeButton: false);
        // The predicate limits glass content to the canvas alone.
        EnableGlassContent(control => ReferenceEquals(control, _canvas));
        DpiLayout.ClampToWorkingArea(this);

        _preset.SelectedIndexChanged += (_, _) =>
        {
            // The bounds check skips index -1, which a cleared selection produces, so the array is
            // never indexed out of range.
            if (_preset.SelectedIndex >= 0 && _preset.SelectedIndex < _positionPresets.Length)
            {
                var preset = _positionPresets[_preset.SelectedIndex];
                // Each edit is applied to the canvas's current options, so it keeps the other two
                // settings as they are.
                _canvas.AnimateOptions(_canvas.Options with { PositionPreset = preset });
            }
        };
        _shape.SelectedIndexChanged += (_, _) =>
        {
            if (_shape.SelectedIndex >= 0 && _shape.SelectedIndex < _shapes.Length)
            {
                var shape = _shapes[_shape.SelectedIndex];
                _canvas.AnimateOptions(_canvas.Options with { Shape = shape });
            }
        };
        _mirror.CheckedChanged += (_, _) =>
            _canvas.AnimateOptions(_canvas.Options with { MirrorHorizontal = _mirror.Checked });

        cancel.Click += (_, _) => Close();
        use.Click += (_, _) =>
        {
            _accepted = true;
            Close();
        };
        // Keeps the dropdown in step when the canvas reports new options. The inequality check
        // avoids re-setting the same index and raising SelectedIndexChanged again; a preset
        // missing from the array maps to -1 and clears the selection.
        _canvas.OptionsChanged += optionsChanged =>
        {
            var presetIndex = Array.IndexOf(_positionPresets, optionsChanged.PositionPreset);
            if (_preset.SelectedIndex != presetIndex)
                _preset.SelectedIndex = presetIndex;
        };
        // KeyPreview lets the form see Escape before the focused child. SuppressKeyPress stops the
        // key from reaching that control after the form has closed.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.SuppressKeyPress = true;
            }
        };
        // Focus moves to the canvas once the form is visible.
        Shown += (_, _) => _canvas.Focus();
    }

    private static ModernChoice CreateChoice(
        EditorThemePalette theme,
        int width,
        string accessibleName)
        => new()
        {
            Width = width,
            Height = 36,
            BackColor = theme.Input,
            ForeColor = theme.Text,
            BorderColor = theme.InputOutline,
            FocusBorderColor = theme.FocusRing,
            SelectionColor = theme.AccentSubtle,
            PopupBackColor = theme.PanelBottom,
            PopupForeColor = theme.Text,
            Font = AppTypography.CreateChoice(),
            AccessibleName = accessibleName
        };

    private static ModernTextLabel CreateFooterLabel(EditorThemePalette theme, string text, Padding padding)
        => new()
        {
            Text = text,
            AutoSize = true,
            Padding = padding,
            ForeColor = theme.MutedText,
            BackColor = theme.PanelBottom,
            Font = AppTypography.Create(9f, UiFontWeight.Regular)
        };

    /// <summary>
    /// Any value not listed, including values outside the named members, is shown as "Custom".
    /// </summary>
    private static string FormatPositionPreset(RecordingCameraPositionPreset preset) => preset switch
    {
        RecordingCameraPositionPreset.TopLeft => "Top left",
        RecordingCameraPositionPreset.TopRight => "Top right",
        RecordingCameraPositionPreset.BottomLeft => "Bottom left",
        RecordingCameraPositionPreset.BottomRight => "Bottom right",
        RecordingCameraPositionPreset.Fullscreen => "Full screen",
        _ => "Custom"
    };

    /// <summary>
    /// Only RoundedRectangle gets a custom label; every other shape shows its enum name.
    /// </summary>
    private static string FormatShape(RecordingCameraShape shape) => shape == RecordingCameraShape.RoundedRectangle
        ? "Rounded rectangle"
        : shape.ToString();

    /// <summary>
    /// The canvas options are normalized again when read, because the controls may have changed
    /// them since the initial normalize.
    /// </summary>
    public RecordingCameraOptions? AcceptedOptions => _accepted ? _canvas.Options.Normalize() : null;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            UiWorkJournal.DisposeAfterAsync(_session, _canvas.StopRenderingAsync(), "camera-preview-close");
        base.Dispose(disposing);
    }
}
