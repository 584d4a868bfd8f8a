/*
 * A custom-painted, focusable dropdown button that shows a leading icon or background swatch, a
 * label, an optional value and a chevron. Density 0 shows label and value, 1 shows the label only,
 * and 2 shows just the leading element and chevron. MeasureWidth repeats the paint geometry so a
 * layout can choose the richest density that fits. Hover and press tweens drive the fill blend,
 * while Open switches to accent colors and raises an accessibility state change. High-contrast
 * mode replaces theme colors with system colors and adds an outline.
 */
using GaldaVio.Core;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Compact, high-information entry point for the three high-impact Studio Look controls:
/// auto-zoom, brand kit, and appearance. One left-aligned row exposes the current state;
/// whole chips remain individually focusable buttons for pointer and keyboard users.
/// </summary>
internal sealed class StudioLookChip : Control, IThemedControl
{
    /// <summary>
    /// Caches paths, brushes and pens reused on every paint; it is disposed with the chip.
    /// </summary>
    private readonly UiPaintCache _paint = new();
    private readonly UiTween _hover;
    private readonly UiTween _press;
    private readonly Font _labelFont = AppTypography.CreateCommand(9f);
    private readonly Font _valueFont = AppTypography.Create(9.75f, UiFontWeight.Regular, GraphicsUnit.Point);
    private EditorThemePalette _theme;
    private string _label;
    private string _value = string.Empty;
    private bool _open;
    /// <summary>
    /// Always 0, 1 or 2, enforced by the Density setter.
    /// </summary>
    private int _density;
    /// <summary>
    /// The chip owns this bitmap: it disposes it when it is replaced and on Dispose.
    /// </summary>
    private Bitmap? _swatch;

    public StudioLookChip(EditorThemePalette theme, StudioLookChipKind kind, string label, GaldaVioIcon? icon)
    {
        _theme = theme;
        Kind = kind;
        _label = label;
        Icon = icon;
        // UserPaint, AllPaintingInWmPaint and double buffering send all drawing through OnPaint
        // without flicker. Selectable together with TabStop lets the chip take keyboard focus.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
            | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.ButtonDropDown;
        _hover = new UiTween(this, 0f, 20f);
        _press = new UiTween(this, 0f, 28f);
        UpdateAccessibleName();
        AeroGlass.RegisterLayer(this, OnPaint, null);
    }

    public StudioLookChipKind Kind { get; }
    public GaldaVioIcon? Icon { get; }

    public string Value
    {
        get => _value;
        set
        {
            // Null is stored as empty, so painting and MeasureWidth can rely on Length. An
            // unchanged value skips both the accessible-name update and the repaint.
            value ??= string.Empty;
            if (_value == value) return;
            _value = value;
            UpdateAccessibleName();
            Invalidate();
        }
    }

    public Bitmap? Swatch
    {
        get => _swatch;
        set
        {
            // Assigning the same instance is a no-op, so it is not disposed. Any other assignment
            // disposes the old bitmap, so callers must not reuse a bitmap after replacing it.
            if (ReferenceEquals(_swatch, value)) return;
            _swatch?.Dispose();
            _swatch = value;
            Invalidate();
        }
    }

    public bool Open
    {
        get => _open;
        set
        {
            if (_open == value) return;
            _open = value;
            // The -1 child ID reports the state change for the chip itself to accessibility
            // clients.
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            Invalidate();
        }
    }

    public int Density
    {
        get => _density;
        set
        {
            // Out-of-range input is clamped, so 5 becomes 2 and -1 becomes 0.
            value = Math.Clamp(value, 0, 2);
            if (_density == value) return;
            _density = value;
            Invalidate();
        }
    }

    private void UpdateAccessibleName()
    {
        // A label "Brand kit" with value "Studio" gives the name "Brand kit: Studio"; an empty
        // value leaves just the label.
        AccessibleName = string.IsNullOrEmpty(_value) ? _label : $"{_label}: {_value}";
        AccessibleDescription = $"Change the {_label.ToLowerInvariant()} of the video.";
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme;
        Invalidate();
    }

    /// <summary>
    /// 144 DPI gives a scale of 1.5.
    /// </summary>
    private float DpiScale => DeviceDpi / 96f;

    /// <summary>
    /// The constants match PaintLeading and PaintLabels. The leading element is 18 wide, or 20 for
    /// a Background chip with a swatch. The label adds 8 + text + 2, the value adds 6 + text + 2,
    /// and the chevron region adds 6 + 14 + 8. At density 2 with an icon and 1.5 scale: (10 + 18 +
    /// 28) × 1.5 = 84 pixels.
    /// </summary>
    public int MeasureWidth(int density)
    {
        float scale = DpiScale;
        using var measureGraphics = CreateGraphics();
        // Left pad + trailing pad + chevron + gap are constant; each optional element adds a
        // deterministic width and the fitter chooses the richest variant that still fits.
        float width = 10f * scale + (Kind == StudioLookChipKind.Background && _swatch is not null ? 20f : 18f) * scale;
        if (density <= 1) width += 8f * scale + AppTypography.MeasureSingleLine(measureGraphics, _label, _labelFont).Width + 2f * scale;
        if (density == 0 && _value.Length > 0)
            width += 6f * scale + AppTypography.MeasureSingleLine(measureGraphics, _value, _valueFont).Width + 2f * scale;
        width += 6f * scale + 14f * scale + 8f * scale;
        return (int)Math.Ceiling(width);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        Color parentBackground = Parent?.BackColor ?? _theme.ShellBottom;
        // The parent's background is used as a clear color only when AeroGlass.PaintBehind returns
        // false.
        if (!AeroGlass.PaintBehind(this, graphics)) graphics.Clear(parentBackground);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        float scale = DpiScale;
        bool highContrast = SystemInformation.HighContrast;
        Color fill = ResolveFill(parentBackground, highContrast);
        float border = 0.5f * scale;
        // A half-pixel inset keeps the antialiased border inside the control, and Math.Max keeps
        // the path valid on tiny sizes.
        var bounds = new RectangleF(border, border, Math.Max(1f, Width - border * 2), Math.Max(1f, Height - border * 2));
        GraphicsPath shape = _paint.RoundedPath(bounds, 8f * scale);
        graphics.FillPath(_paint.Brush(fill), shape);
        if (highContrast) graphics.DrawPath(_paint.Pen(SystemColors.WindowText, scale), shape);

        var (text, muted) = ResolveTextColors(highContrast);
        float x = PaintLeading(graphics, scale, muted);
        PaintLabels(graphics, x, scale, text, muted);

        float chevronSize = 14f * scale;
        // The chevron sits 8 units from the right edge. Outside high contrast, its muted color is
        // mixed with the fill at 0.25 to soften it.
        GaldaVioIcons.Draw(graphics, GaldaVioIcon.ChevronDown,
            new RectangleF(Width - 8f * scale - chevronSize, (Height - chevronSize) / 2f, chevronSize, chevronSize),
            highContrast ? text : UiMotion.Blend(muted, fill, 0.25f));

        // The focus ring is drawn only when ShowFocusCues is set, inset 2 units with a smaller
        // corner radius.
        if (Focused && ShowFocusCues)
        {
            var focusRect = RectangleF.Inflate(bounds, -2f * scale, -2f * scale);
            graphics.DrawPath(_paint.Pen(_theme.FocusRing, 2f * scale),
                _paint.RoundedPath(focusRect, 6f * scale));
        }
    }

    private Color ResolveFill(Color parentBack, bool highContrast)
    {
        // High contrast ignores the tweens entirely and uses only system colors.
        if (highContrast) return _open ? SystemColors.Highlight : SystemColors.Control;
        float hover = Enabled ? UiMotion.SmoothStep(_hover.Value) : 0f;
        float press = Enabled ? UiMotion.SmoothStep(_press.Value) : 0f;
        Color resting = _open ? _theme.AccentSubtle : _theme.PanelBottom;
        Color hovered = _open
            ? UiMotion.Blend(_theme.AccentSubtle, _theme.SelectedText, 0.10f)
            : _theme.ButtonHover;
        // The hover tween eases the resting color toward the hovered color, and press then mixes
        // in up to 60% of ButtonActive. When disabled, both tweens are treated as 0.
        Color fill = UiMotion.Blend(UiMotion.Blend(resting, hovered, hover), _theme.ButtonActive, press * 0.6f);
        // A disabled chip is mixed with the parent background, so it looks recessed.
        if (!Enabled) return UiMotion.Blend(parentBack, fill, 0.45f);
        return fill;
    }

    private (Color Text, Color Muted) ResolveTextColors(bool highContrast)
    {
        // The disabled check comes first, so it overrides high contrast as well.
        if (!Enabled) return (_theme.TextDisabled, _theme.TextDisabled);
        if (highContrast)
        {
            Color text = _open ? SystemColors.HighlightText : SystemColors.ControlText;
            return (text, text);
        }
        return _open ? (_theme.SelectedText, _theme.SelectedText) : (_theme.Text, _theme.MutedText);
    }

    /// <summary>Leading identity region — swatch imagery or the chip's domain icon.</summary>
    private float PaintLeading(Graphics graphics, float scale, Color muted)
    {
        const float padX = 10f;
        float x = padX * scale;
        // The swatch is drawn only for Background chips; other kinds fall back to the icon even
        // when a swatch is set.
        if (_swatch is not null && Kind == StudioLookChipKind.Background)
        {
            var bounds = new RectangleF(x, (Height - 14f * scale) / 2f, 20f * scale, 14f * scale);
            GraphicsPath rounded = _paint.RoundedPath(bounds, 4f * scale);
            SmoothGraphics.ClipRounded(graphics, bounds, 4f * scale, clipped =>
            {
                clipped.InterpolationMode = InterpolationMode.HighQualityBilinear;
                clipped.DrawImage(_swatch, bounds);
            });
            // A faint white outline with alpha 46 separates the swatch from the fill.
            graphics.DrawPath(_paint.Pen(Color.FromArgb(46, 255, 255, 255), Math.Max(1f, scale)), rounded);
            return x + 20f * scale;
        }
        if (Icon is { } icon)
        {
            float size = 18f * scale;
            GaldaVioIcons.Draw(graphics, icon,
                new RectangleF(x, (Height - size) / 2f, size, size), muted);
            return x + size;
        }
        return x;
    }

    private void PaintLabels(Graphics graphics, float x, float scale, Color text, Color muted)
    {
        // Density 2 shows no text at all.
        if (_density > 1) return;
        const float trailPad = 8f, chevron = 14f;
        // limit is the left edge of the trailing chevron region, 8 + 14 + 6 units from the right.
        float limit = Width - trailPad * scale - chevron * scale - 6f * scale;
        x += 8f * scale;
        int labelW = AppTypography.MeasureSingleLine(graphics, _label, _labelFont).Width;
        // The label width is capped at the space left before limit, so a narrow chip clips the
        // label instead of overlapping the chevron. Math.Max stops the width from going negative
        // when x is already past limit.
        var labelBounds = new RectangleF(x, 0f, Math.Max(0f, Math.Min(labelW + 2f, limit - x)), Height);
        AppTypography.DrawLabel(graphics, _label, _labelFont, Rectangle.Ceiling(labelBounds), text);
        x += labelW + 6f * scale;
        // The value is drawn only at density 0, and only if room remains after the label.
        if (_density == 0 && _value.Length > 0 && x < limit)
            AppTypography.DrawLabel(graphics, _value, _valueFont,
                Rectangle.Ceiling(new RectangleF(x, 0f, limit - x, Height)), muted);
    }

    protected override void OnMouseEnter(System.EventArgs eventArgs)
    {
        _hover.SetTarget(1f);
        base.OnMouseEnter(eventArgs);
    }

    protected override void OnMouseLeave(System.EventArgs eventArgs)
    {
        _hover.SetTarget(0f);
        // Leaving also releases the press, so the chip cannot stay pressed when the button is
        // released outside it.
        _press.SetTarget(0f);
        base.OnMouseLeave(eventArgs);
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        if (eventArgs.Button == MouseButtons.Left) _press.SetTarget(1f);
        base.OnMouseDown(eventArgs);
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        _press.SetTarget(0f);
        base.OnMouseUp(eventArgs);
    }

    protected override void OnGotFocus(System.EventArgs eventArgs)
    {
        // Repainting on focus changes draws or removes the focus ring.
        Invalidate();
        base.OnGotFocus(eventArgs);
    }

    protected override void OnLostFocus(System.EventArgs eventArgs)
    {
        Invalidate();
        base.OnLostFocus(eventArgs);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Marking Space and Enter as input keys sends them to OnKeyDown rather than letting dialog
        // key handling consume them.
        bool activation = keyData is Keys.Space or Keys.Enter;
        return activation || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        // Only unmodified Space or Enter raises Click, like a mouse click. SuppressKeyPress stops
        // a KeyPress event from following.
        if (eventArgs.KeyCode is Keys.Space or Keys.Enter && eventArgs.Modifiers == Keys.None)
        {
            OnClick(System.EventArgs.Empty);
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            return;
        }
        base.OnKeyDown(eventArgs);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hover.Dispose();
            _press.Dispose();
            _paint.Dispose();
            _labelFont.Dispose();
            _valueFont.Dispose();
            _swatch?.Dispose();
            // Clearing the field stops the Swatch getter from returning a disposed bitmap.
            _swatch = null;
        }
        base.Dispose(disposing);
    }
}
