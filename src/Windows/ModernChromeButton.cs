/*
 * Draws a themed, focusable push-button for window chrome, painting its own backdrop, hover pill,
 * glyph and focus ring. Mouse, keyboard, focus and enabled events only set targets on three tweens
 * (hover, press, focus). Painting reads the tweens' current values and blends colors from them.
 * The Close glyph swaps the theme's hover and active colors for fixed reds and draws its glyph in
 * white. ApplyTheme replaces the palette and repaints.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed class ModernChromeButton : Control, IThemedControl
{
    /// <summary>
    /// Fixed for the button's lifetime; it picks the icon and whether the Close colors replace the
    /// theme's hover and active colors.
    /// </summary>
    private readonly ModernChromeGlyph _glyph;
    private EditorThemePalette _theme;
    private readonly UiTween _hoverAnimation;
    private readonly UiTween _pressAnimation;
    private readonly UiTween _focusAnimation;
    /// <summary>
    /// Owns the brushes, pens and paths reused across paints; it is released in Dispose.
    /// </summary>
    private readonly UiPaintCache _paint = new();

    public ModernChromeButton(ModernChromeGlyph glyph, EditorThemePalette theme)
    {
        _glyph = glyph;
        _theme = theme;
        Cursor = Cursors.Default;
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
        DoubleBuffered = true;
        // UserPaint makes the control draw everything itself in OnPaint.
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        _hoverAnimation = new UiTween(this, 0, 20);
        _pressAnimation = new UiTween(this, 0, 28);
        _focusAnimation = new UiTween(this, 0, 22);
        AeroGlass.RegisterLayer(this, OnPaint);
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        // A null theme throws before assignment, so the previous palette stays in effect.
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        Invalidate();
    }

    /// <summary>
    /// Glyph size in 96-dpi units, scaled by DeviceDpi / 96 at paint time, e.g. 12 at 144 dpi gives
    /// 18 px.
    /// </summary>
    public float GlyphDip { get; set; } = 12;

    /// <summary>
    /// When true, the resting glyph uses Text instead of MutedText; hover still blends toward the
    /// active color.
    /// </summary>
    public bool Prominent { get; set; }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        PaintControl(eventArgs);
    }

    private void PaintControl(PaintEventArgs eventArgs)
    {
        var graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // A disabled button ignores the tween values, so no pill is drawn and the glyph uses
        // TextDisabled.
        float hover = Enabled ? UiMotion.SmoothStep(_hoverAnimation.Value) : 0;
        float press = Enabled ? UiMotion.SmoothStep(_pressAnimation.Value) : 0;
        var hoverColor = _glyph == ModernChromeGlyph.Close
            ? Color.FromArgb(214, 70, 70)
            : _theme.ButtonHover;
        var activeColor = _glyph == ModernChromeGlyph.Close
            ? Color.FromArgb(180, 48, 58)
            : _theme.ButtonActive;

        // The glass layer paints behind first; the parent backdrop is the fallback when it reports
        // nothing painted.
        if (!AeroGlass.PaintBehind(this, graphics))
            ParentBackdrop.PaintParent(this, graphics);

        // Pill alpha is 255 times the stronger of hover and press, and its color moves from hover
        // to active as press rises. Hover 1 with press .5 gives alpha 255 and a color halfway
        // between them.
        float emphasis = Math.Max(hover, press);
        if (emphasis > .001f)
        {
            float scale = DeviceDpi / 96f;
            // Insets the pill 4 dip on every side. A 46x32 button at 96 dpi gets a 38x24 pill with
            // a 6 px corner radius.
            var pillRect = RectangleF.Inflate(new RectangleF(0, 0, Width, Height), -4 * scale, -4 * scale);
            var path = _paint.RoundedPath(pillRect, 6 * scale);
            var brush = _paint.Brush(Color.FromArgb((int)Math.Round(255 * emphasis), UiMotion.Blend(hoverColor, activeColor, press)));
            graphics.FillPath(brush, path);
        }

        var active = _glyph == ModernChromeGlyph.Close ? Color.White : _theme.Text;
        var foreColor = Enabled
            ? UiMotion.Blend(Prominent ? _theme.Text : _theme.MutedText, active, hover)
            : _theme.TextDisabled;
        var icon = _glyph switch
        {
            ModernChromeGlyph.Minimize => GaldaVioIcon.Minimize,
            ModernChromeGlyph.Maximize => FindForm()?.WindowState == FormWindowState.Maximized
                ? GaldaVioIcon.Restore
                : GaldaVioIcon.Maximize,
            _ => GaldaVioIcon.Close
        };
        float dpi = DeviceDpi / 96f;
        // The glyph is limited to the button's short side less 8 dip, with a floor of 1 px. At 96
        // dpi a 46x32 button gives min(12, 24) = 12, while a 16 px tall one gives 8.
        float glyphSize = Math.Min(GlyphDip * dpi, Math.Max(1, Math.Min(Width, Height) - 8 * dpi));
        GaldaVioIcons.Draw(
            graphics,
            icon,
            new RectangleF((Width - glyphSize) / 2, (Height - glyphSize) / 2, glyphSize, glyphSize),
            foreColor);

        // The ring uses the raw tween value without SmoothStep and is not suppressed when the
        // button is disabled.
        float ring = _focusAnimation.Value;
        if (ring > .001f)
        {
            float inset = 3 * dpi;
            var ringPen = _paint.Pen(
                FocusRingColor.WithOpacity(_theme.FocusRing, ring),
                2 * dpi);
            // One pixel comes off each size because DrawRectangle outlines width + 1 pixels; each
            // size is clamped to at least 1.
            graphics.DrawRectangle(ringPen, inset, inset, Math.Max(1, Width - inset * 2 - 1), Math.Max(1, Height - inset * 2 - 1));
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _paint.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnGotFocus(EventArgs eventArgs)
    {
        _focusAnimation.SetTarget(1);
        base.OnGotFocus(eventArgs);
    }

    protected override void OnLostFocus(EventArgs eventArgs)
    {
        _focusAnimation.SetTarget(0);
        base.OnLostFocus(eventArgs);
    }

    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        _hoverAnimation.SetTarget(1);
        Invalidate();
        base.OnMouseEnter(eventArgs);
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        _hoverAnimation.SetTarget(0);
        // Leaving also drops the press, so a press released outside the button does not leave the
        // pill in its pressed color.
        _pressAnimation.SetTarget(0);
        Invalidate();
        base.OnMouseLeave(eventArgs);
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        // Only the left button animates the press and takes focus; mouse-up clears the press for
        // any button.
        if (eventArgs.Button == MouseButtons.Left)
        {
            _pressAnimation.SetTarget(1);
            // Taking focus runs OnGotFocus, which starts the focus ring.
            Focus();
            Invalidate();
        }
        base.OnMouseDown(eventArgs);
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        _pressAnimation.SetTarget(0);
        Invalidate();
        base.OnMouseUp(eventArgs);
    }

    protected override void OnEnabledChanged(EventArgs eventArgs)
    {
        // Disabling clears hover and press. Re-enabling does not restore hover until the next
        // mouse enter.
        if (!Enabled)
        {
            _hoverAnimation.SetTarget(0);
            _pressAnimation.SetTarget(0);
        }
        Invalidate();
        base.OnEnabledChanged(eventArgs);
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        // Enter or Space raise Click directly. SuppressKeyPress keeps the key from also producing
        // a KeyPress character.
        if (Enabled && eventArgs.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
            eventArgs.SuppressKeyPress = true;
        }
        base.OnKeyDown(eventArgs);
    }
}
