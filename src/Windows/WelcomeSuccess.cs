using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// The "all set" panel of the welcome and licence flows: an accent disc whose check mark draws
/// itself in when <see cref="Play"/> runs, the title and body centred below it, and a hint line
/// that cross-fades when <see cref="SetHint"/> changes it.
/// </summary>
internal sealed class WelcomeSuccess : Control, IThemedControl
{
    private const int DiscDip = 64;
    private EditorThemePalette _theme = EditorThemePalette.Dark;
    /// <summary>
    /// Starts at 1, so the check is fully drawn until Play resets it.
    /// </summary>
    private float _check = 1f;
    private float _hintFade = 1f;
    private string _hint = string.Empty;
    private string _previousHint = string.Empty;
    private UiAnimation? _checkAnimation;
    private UiAnimation? _hintAnimation;

    public WelcomeSuccess()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
    }

    public string Title { get; set; } = "You're all set!";

    public string Body { get; set; } = string.Empty;

    public string Hint
    {
        get => _hint;
        // Assigning here shows the text at once, with no cross-fade. Use SetHint for the fade.
        set { _hint = value ?? string.Empty; _previousHint = _hint; _hintFade = 1f; Invalidate(); }
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        BackColor = theme.PanelBottom;
        Invalidate();
    }

    /// <summary>Draws the check mark in from nothing; with motion off it simply shows.</summary>
    public void Play()
    {
        _checkAnimation?.Cancel();
        _check = 0f;
        _checkAnimation = UiAnimation.Run(this, 620, MotionEasing.Emphasized, amount =>
        {
            _check = amount;
            UiMotion.Invalidate(this);
        });
    }

    /// <summary>Replaces the hint, fading the old text out and the new one in.</summary>
    public void SetHint(string hint)
    {
        hint ??= string.Empty;
        // An unchanged hint keeps the current fade and does not restart it.
        if (hint == _hint) return;
        _previousHint = _hint;
        _hint = hint;
        AccessibleDescription = hint;
        // Cancelled so only one animation drives _hintFade.
        _hintAnimation?.Cancel();
        _hintFade = 0f;
        _hintAnimation = UiAnimation.Run(this, 260, MotionEasing.Standard, amount =>
        {
            _hintFade = amount;
            UiMotion.Invalidate(this);
        });
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        if (!AeroGlass.PaintBehind(this, graphics))
        {
            using var background = new SolidBrush(BackColor);
            graphics.FillRectangle(background, ClientRectangle);
        }
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = DeviceDpi / 96f;
        float disc = DiscDip * scale;
        var discBounds = new RectangleF((Width - disc) / 2, 8 * scale, disc, disc);
        // The disc grows from 85% to full size during the first half of the check animation. At
        // _check = 0.25 it is 92.5%.
        float grow = 0.85f + 0.15f * Math.Min(1, _check * 2);
        // Negative inflation shrinks the disc evenly about its centre.
        RectangleF shown = RectangleF.Inflate(discBounds, -disc * (1 - grow) / 2, -disc * (1 - grow) / 2);
        using (var fill = new SolidBrush(_theme.Accent)) graphics.FillEllipse(fill, shown);
        PaintCheck(graphics, shown, scale);

        float y = discBounds.Bottom + 14 * scale;
        using var titleFont = AppTypography.CreateHeading(15f);
        y = DrawCentred(graphics, Title, titleFont, _theme.Text, y, 1f) + 6 * scale;
        if (Body.Length > 0) y = DrawCentred(graphics, Body, Font, _theme.MutedText, y, 1f) + 10 * scale;
        // The old hint is drawn at the same y, so the two texts overlap while they cross-fade.
        if (_hintFade < 1f && _previousHint.Length > 0) DrawCentred(graphics, _previousHint, Font, _theme.Accent, y, 1 - _hintFade);
        if (_hint.Length > 0) DrawCentred(graphics, _hint, Font, _theme.Accent, y, _hintFade);
    }

    private void PaintCheck(Graphics graphics, RectangleF disc, float scale)
    {
        if (_check <= 0) return;
        PointF a = new(disc.Left + disc.Width * 0.28f, disc.Top + disc.Height * 0.52f);
        PointF b = new(disc.Left + disc.Width * 0.44f, disc.Top + disc.Height * 0.67f);
        PointF c = new(disc.Left + disc.Width * 0.73f, disc.Top + disc.Height * 0.36f);
        float first = Distance(a, b), second = Distance(b, c);
        // Progress is measured along the whole two-stroke path. The clamp stops an overshoot from
        // extending past the last point.
        float drawn = (first + second) * Math.Clamp(_check, 0, 1);
        using var pen = new Pen(_theme.AccentText, 5 * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        // The short stroke is drawn completely before the long stroke begins.
        if (drawn <= first)
        {
            graphics.DrawLine(pen, a, Along(a, b, drawn / first));
            return;
        }
        graphics.DrawLines(pen, [a, b, Along(b, c, (drawn - first) / second)]);
    }

    private static float Distance(PointF a, PointF b) => MathF.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static PointF Along(PointF a, PointF b, float amount) => new(UiMotion.Lerp(a.X, b.X, amount), UiMotion.Lerp(a.Y, b.Y, amount));

    /// <summary>Draws wrapped, centred text at y and returns the y under it.</summary>
    private float DrawCentred(Graphics graphics, string text, Font font, Color color, float y, float opacity)
    {
        // A fixed 12 px margin on each side, not DPI-scaled. It is at least 1 px wide so the
        // measurement never gets a zero width.
        int width = Math.Max(1, Width - 24);
        Size measured = TextRenderer.MeasureText(graphics, text, font, new Size(width, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        var bounds = new Rectangle(12, (int)y, width, measured.Height);
        // Example: an opacity of 0.5 gives alpha 128.
        Color shown = Color.FromArgb((int)Math.Round(255 * Math.Clamp(opacity, 0, 1)), color);
        if (shown.A > 0)
        {
            using var brush = new SolidBrush(shown);
            using var format = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.Word };
            graphics.DrawString(text, font, brush, bounds, format);
        }
        // Returns the bottom even when nothing was drawn, so the layout does not jump while text
        // fades.
        return bounds.Bottom;
    }
}
