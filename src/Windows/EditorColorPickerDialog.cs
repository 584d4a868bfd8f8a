/*
 * Shows a modal dialog for choosing an opaque RGB color in three ways: a hex text box, three 0–255
 * channel boxes, or a row of preset swatches. The result is exposed as SelectedColor. All three
 * inputs go through SetSelectedColor, which drops alpha, repaints the preview, marks the matching
 * swatch and then writes the color back into the hex and channel editors. During that write-back
 * the shared _syncing flag is raised, so the TextChanged and ValueChanged handlers it fires return
 * at once instead of re-entering.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed class EditorColorPickerDialog : Form
{
    private sealed record ColorSwatch(ModernDialogButton Button, Color Color, string Name);
    /// <summary>
    /// Order matters here: the swatch position comes from the list index, and QuickColorChoices
    /// overwrites index 4.
    /// </summary>
    private static readonly (string Name, Color Color)[] PresetColors =
    [
        ("Charcoal", Color.FromArgb(34, 38, 51)),
        ("Slate", Color.FromArgb(99, 107, 125)),
        ("White", Color.White),
        ("Black", Color.Black),
        ("Indigo", Color.FromArgb(85, 86, 217)),
        ("Blue", Color.FromArgb(80, 145, 230)),
        ("Green", Color.FromArgb(43, 170, 132)),
        ("Amber", Color.FromArgb(244, 180, 0)),
        ("Orange", Color.FromArgb(241, 117, 52)),
        ("Red", Color.FromArgb(221, 73, 89)),
        ("Purple", Color.FromArgb(186, 90, 210)),
        ("Pink", Color.FromArgb(230, 178, 184))
    ];

    /// <summary>
    /// Works on a copy, so the shared static array is never changed. The fifth entry is replaced
    /// with the theme accent, with its alpha dropped, so the swatch is opaque like the others.
    /// </summary>
    internal static (string Name, Color Color)[] QuickColorChoices(EditorThemePalette theme)
    {
        var choices = PresetColors.ToArray();
        choices[4] = ("Theme accent", Color.FromArgb(theme.Accent.R, theme.Accent.G, theme.Accent.B));
        return choices;
    }

    private readonly List<ColorSwatch> _swatches = [];
    private readonly ModernTextLabel _hexError;
    private readonly ModernTextLabel _swatchCaption;
    private readonly EditorThemePalette _theme;
    private readonly GlassPanel _preview;
    private readonly GlassPanel _hexFrame;
    private readonly TextBox _hex;
    private readonly ModernNumberBox _red;
    private readonly ModernNumberBox _green;
    private readonly ModernNumberBox _blue;
    /// <summary>
    /// True only while SetSelectedColor writes into the editors. This keeps their change handlers
    /// from feeding the same value back in.
    /// </summary>
    private bool _syncing;

    public Color SelectedColor { get; private set; }

    public EditorColorPickerDialog(Color initialColor, EditorThemePalette theme, string title = "Choose color")
    {
        _theme = theme;
        // Rebuilt from R, G and B alone, so any alpha in the caller's color is discarded and
        // SelectedColor is always fully opaque.
        SelectedColor = Color.FromArgb(initialColor.R, initialColor.G, initialColor.B);
        ClientSize = new Size(520, 286);
        EditorDialogChrome.Apply(this, theme, title);

        Controls.Add(EditorDialogChrome.CreateCaption("Preview", 24, 58, 100, theme));
        _preview = new GlassPanel
        {
            Left = 24,
            Top = 80,
            Width = 100,
            Height = 56,
            Radius = 10,
            BorderColor = theme.Border,
            TextureColor = SelectedColor,
            AccessibleName = "Color preview"
        };
        Controls.Add(_preview);
        Controls.Add(EditorDialogChrome.CreateCaption("Hex", 140, 58, 140, theme));
        // MaxLength 7 fits a leading '#' plus six digits. Upper casing keeps the typed text in the
        // same form SetSelectedColor writes.
        _hex = new TextBox
        {
            Font = AppTypography.Create(9.5f, UiFontWeight.Medium),
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 7,
            AccessibleName = "Hex color value"
        };
        _hexFrame = EditorDialogChrome.CreateTextField(_hex, new Rectangle(140, 80, 140, 34), theme);
        Controls.Add(_hexFrame);
        _hexError = new ModernTextLabel
        {
            Text = "Use six hex digits, for example #FF5038.",
            Left = 140,
            Top = 118,
            Width = 356,
            Height = 18,
            ForeColor = theme.StatusDanger,
            Font = AppTypography.Create(8.25f),
            TextAlign = ContentAlignment.MiddleLeft,
            Visible = false,
            AccessibleName = "Hex value error"
        };
        Controls.Add(_hexError);
        Controls.Add(EditorDialogChrome.CreateCaption("R", 300, 58, 64, theme));
        Controls.Add(EditorDialogChrome.CreateCaption("G", 366, 58, 64, theme));
        Controls.Add(EditorDialogChrome.CreateCaption("B", 432, 58, 64, theme));
        _red = CreateChannelBox(300, 80, "Red");
        _green = CreateChannelBox(366, 80, "Green");
        _blue = CreateChannelBox(432, 80, "Blue");
        Controls.Add(_red);
        Controls.Add(_green);
        Controls.Add(_blue);
        _swatchCaption = EditorDialogChrome.CreateCaption("Quick colors", 24, 156, 472, theme);
        Controls.Add(_swatchCaption);

        foreach (var quickColor in QuickColorChoices(theme))
        {
            var (name, preset) = quickColor;
            var swatch = EditorDialogChrome.CreateButton(string.Empty, DialogResult.None, theme);
            // Swatches sit on a 40 px pitch. With 12 presets the last starts at 24 + 11 * 40 = 464
            // and ends at 496, the same right edge as the 472-wide caption.
            swatch.SetBounds(24 + _swatches.Count * 40, 180, 32, 32);
            swatch.Radius = 8;
            swatch.BackColor = preset;
            swatch.HoverBackColor = ControlPaint.Light(preset, 0.12f);
            swatch.PressedBackColor = ControlPaint.Dark(preset, 0.08f);
            // Very bright presets get the theme border instead of a darkened copy of themselves.
            // White (brightness 1.0) falls in this case.
            swatch.BorderColor = preset.GetBrightness() > 0.82f
                ? theme.BorderControl
                : ControlPaint.Dark(preset, 0.18f);
            // The selection mark contrasts with the swatch: a dark mark when brightness is above
            // 0.6, white otherwise.
            swatch.SelectedMarkColor = preset.GetBrightness() > 0.6f
                ? Color.FromArgb(24, 26, 32)
                : Color.White;
            swatch.AccessibleName = $"{name} (#{preset.R:X2}{preset.G:X2}{preset.B:X2})";
            swatch.Click += (_, _) => SetSelectedColor(preset, true);
            _swatches.Add(new ColorSwatch(swatch, preset, name));
            Controls.Add(swatch);
        }

        EditorDialogChrome.AddFooter(this, theme, "Use color", primaryWidth: 96);
        _hex.TextChanged += (_, _) => ApplyHexValue();
        _red.ValueChanged += (_, _) => ApplyRgbValue();
        _green.ValueChanged += (_, _) => ApplyRgbValue();
        _blue.ValueChanged += (_, _) => ApplyRgbValue();
        // Fills the hex and channel editors with the initial color. The handlers are already
        // wired, but _syncing makes them ignore these writes.
        SetSelectedColor(SelectedColor, true);
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }
    private ModernNumberBox CreateChannelBox(
        int left,
        int top,
        string accessibleName)
    {
        // Each channel box is limited to 0–255, so ApplyRgbValue's int casts always give valid
        // Color components.
        var box = EditorDialogChrome.CreateNumber(
            new Rectangle(left, top, 64, 34),
            _theme,
            0,
            255,
            0,
            0);
        box.AccessibleName = accessibleName;
        return box;
    }

    /// <summary>
    /// Compares RGB only. If more than one swatch matches (possible when the theme accent equals a
    /// preset), every match is marked and the caption names the last one.
    /// </summary>
    private void UpdateSwatchSelection()
    {
        string? selectedName = null;
        foreach (var swatch in _swatches)
        {
            bool selected = swatch.Color.R == SelectedColor.R
                && swatch.Color.G == SelectedColor.G
                && swatch.Color.B == SelectedColor.B;
            swatch.Button.Selected = selected;
            if (selected) selectedName = swatch.Name;
        }

        _swatchCaption.Text = selectedName is null
            ? "Quick colors"
            : "Quick colors · " + selectedName;
    }

    /// <summary>
    /// Accepts an optional '#' and then exactly six hex digits. For example, "#FF5038" parses to
    /// 0xFF5038, which gives R 255, G 80, B 56. Any other input shows the error and leaves
    /// SelectedColor unchanged.
    /// </summary>
    private void ApplyHexValue()
    {
        if (_syncing) return;
        var value = _hex.Text.Trim();
        if (value.StartsWith('#')) value = value[1..];
        if (value.Length != 6 || !int.TryParse(
            value,
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out var hex))
        {
            _hexFrame.BorderColor = _theme.StatusDanger;
            _hexFrame.Invalidate();
            _hexError.Visible = true;
            return;
        }
        _hexError.Visible = false;
        // A valid value restores the normal border, using the accent colour while the box still
        // has focus.
        _hexFrame.BorderColor = _hex.Focused ? _theme.Accent : _theme.Border;
        _hexFrame.Invalidate();
        SetSelectedColor(Color.FromArgb((hex >> 16) & 0xFF, (hex >> 8) & 0xFF, hex & 0xFF), true);
    }

    private void ApplyRgbValue()
    {
        // Fires once per changed box, so editing one channel produces one new color made from all
        // three current values.
        if (_syncing) return;
        SetSelectedColor(Color.FromArgb(
            (int)_red.Value,
            (int)_green.Value,
            (int)_blue.Value), true);
    }

    private void SetSelectedColor(Color color, bool updateEditors)
    {
        SelectedColor = Color.FromArgb(color.R, color.G, color.B);
        _preview.SurfaceTop = SelectedColor;
        _preview.SurfaceBottom = SelectedColor;
        _preview.TextureColor = SelectedColor;
        _preview.Invalidate();
        UpdateSwatchSelection();
        // When the editors are not being updated, only the preview and the swatches reflect the
        // new color.
        if (!updateEditors) return;

        // Writing _hex.Text and the three Values raises their change events. The flag makes
        // ApplyHexValue and ApplyRgbValue return early, and finally clears it even if a write
        // throws.
        _syncing = true;
        try
        {
            _hex.Text = $"#{SelectedColor.R:X2}{SelectedColor.G:X2}{SelectedColor.B:X2}";
            _red.Value = SelectedColor.R;
            _green.Value = SelectedColor.G;
            _blue.Value = SelectedColor.B;
        }
        finally
        {
            _syncing = false;
        }
    }
}
