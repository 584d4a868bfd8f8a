/*
 * Paints a Label's text itself inside its padding, with an optional top rule and gray text when
 * disabled. When the text is wider than its bounds, it shows the full text as a hover tooltip. The
 * Text setter cross-fades old and new text only when the previous change is at least FadeSettleMs
 * old. Both strings must be non-empty and the control shown, enabled and motion-capable; otherwise
 * the text swaps at once. FadeDamage limits repainting to the band the two strings occupy.
 * BeginFade animates _fade from 0 to 1 over that band, and EndFade returns it to the -1 sentinel.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>Label that tooltips its full text when the text does not fit.</summary>
internal sealed class ModernTextLabel : Label
{
    /// <summary>Setting text again after this interval is a real change, not a polling refresh.</summary>
    private const int FadeSettleMs = 400;
    /// <summary>
    /// Non-null only while a fade runs; it is cancelled by EndFade and Dispose.
    /// </summary>
    private UiAnimation? _fadeAnimation;
    /// <summary>
    /// -1 means no fade. Values from 0 to 1 are the incoming text's opacity, which OnPaint and the
    /// Text setter check with &gt;= 0.
    /// </summary>
    private float _fade = -1;
    private string _fadeFromText = string.Empty;
    /// <summary>
    /// The outgoing text keeps the ForeColor captured when the fade began.
    /// </summary>
    private Color _fadeFromColor;
    /// <summary>
    /// Invalidated on every animation frame and once more when the fade ends.
    /// </summary>
    private Rectangle _fadeDamage;
    /// <summary>
    /// Tick count of the last text change; it starts at 0, so the first change is compared against
    /// system uptime.
    /// </summary>
    private long _lastTextChange;

    /// <summary>
    /// Applies only when AutoEllipsis is off.
    /// </summary>
    public bool WrapText { get; set; }

    /// <summary>
    /// An empty color draws no rule. Otherwise the rule is a full-width band one dip high, rounded
    /// and at least 1 px, e.g. 2 px at 144 dpi.
    /// </summary>
    public Color TopRuleColor { get; set; }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        if (!AeroGlass.PaintBehind(this, eventArgs.Graphics))
            base.OnPaintBackground(eventArgs);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        OnPaintBackground(eventArgs);
        if (!TopRuleColor.IsEmpty)
        {
            var ruleHeight = Math.Max(1, (int)Math.Round(DeviceDpi / 96f));
            using var brush = new SolidBrush(TopRuleColor);
            eventArgs.Graphics.FillRectangle(brush, 0, 0, Width, ruleHeight);
        }
        var bounds = new Rectangle(
            Padding.Left,
            Padding.Top,
            Math.Max(0, ClientSize.Width - Padding.Horizontal),
            Math.Max(0, ClientSize.Height - Padding.Vertical));
        // With collapsed bounds or no text, only the background and rule are drawn.
        if (bounds.Width <= 0 || bounds.Height <= 0 || string.IsNullOrEmpty(Text))
        {
            return;
        }
        var (horizontal, vertical) = ResolveAlignment(TextAlign);
        var color = Enabled ? ForeColor : SystemColors.GrayText;
        // Opacities are complementary: at _fade .25 the old text draws at 75% and the new at 25%.
        if (_fade >= 0)
        {
            // Outgoing and incoming text share the target band during the swap fade.
            var fromColor = Enabled ? _fadeFromColor : color;
            DrawText(eventArgs.Graphics, _fadeFromText, bounds, FocusRingColor.WithOpacity(fromColor, 1 - _fade), horizontal, vertical);
            DrawText(eventArgs.Graphics, Text, bounds, FocusRingColor.WithOpacity(color, _fade), horizontal, vertical);
            return;
        }
        DrawText(eventArgs.Graphics, Text, bounds, color, horizontal, vertical);
    }

    private void DrawText(
        Graphics graphics,
        string text,
        Rectangle bounds,
        Color color,
        StringAlignment horizontal,
        StringAlignment vertical)
    {
        // Wrapping follows the same WrapText-without-AutoEllipsis rule as TextOverflows, so the
        // tooltip decision matches what is drawn.
        AppTypography.DrawText(
            graphics,
            text,
            Font,
            bounds,
            color,
            horizontal,
            vertical,
            WrapText && !AutoEllipsis,
            preserveSingleLine: true);
    }

    public override string Text
    {
        get => base.Text;
        [param: System.Diagnostics.CodeAnalysis.AllowNull]
        set
        {
            string previous = base.Text;
            // Null counts as empty. An unchanged text returns before the timestamp is touched.
            if (previous == (value ?? string.Empty))
            {
                return;
            }
            long now = Environment.TickCount64;
            // Two changes 100 ms apart are not settled, so the second swaps instantly.
            bool settled = now - _lastTextChange >= FadeSettleMs;
            _lastTextChange = now;
            // Poll refreshes (license status, camera names, tray names) must settle instantly.
            if (_fade >= 0)
            {
                // A change during a fade ends it and swaps at once. The timestamp is already
                // refreshed, so a rapid burst keeps swapping instantly.
                EndFade();
                base.Text = value;
                return;
            }
            var damage = settled
                && IsHandleCreated
                && Visible
                && Enabled
                && UiMotion.Enabled
                && !SystemInformation.HighContrast
                && !string.IsNullOrEmpty(previous)
                && !string.IsNullOrEmpty(value)
                    ? FadeDamage(previous, value!)
                    : Rectangle.Empty;
            // If setting the text resized the control, the measured damage no longer matches the
            // layout, so the whole client area fades instead.
            var size = ClientSize;
            base.Text = value;
            if (!damage.IsEmpty)
            {
                BeginFade(previous, ClientSize == size ? damage : ClientRectangle);
            }
        }
    }

    /// <summary>Union with the old text bounds: earlier characters keep their pen positions, so only the grown width needs damage.</summary>
    private Rectangle FadeDamage(string from, string to)
    {
        // Measurement is single-line, so multi-line text never fades.
        if (from.AsSpan().IndexOfAny('\r', '\n') >= 0 || to.AsSpan().IndexOfAny('\r', '\n') >= 0)
        {
            return Rectangle.Empty;
        }
        var bounds = TextBounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return Rectangle.Empty;
        }
        using var graphics = CreateGraphics();
        var previousWidth = AppTypography.MeasureSingleLine(graphics, from, Font).Width;
        int width = Math.Max(previousWidth, AppTypography.MeasureSingleLine(graphics, to, Font).Width);
        // A string wider than the bounds would be clipped or wrapped, so there is no fade.
        if (width > bounds.Width)
        {
            return Rectangle.Empty;
        }
        // The band follows horizontal alignment. Bounds at x 4 and width 200 with an 80 px string,
        // centered, start at 64.
        int x = ResolveAlignment(TextAlign).Item1 switch
        {
            StringAlignment.Center => bounds.Left + (bounds.Width - width) / 2,
            StringAlignment.Far => bounds.Right - width,
            _ => bounds.Left
        };
        var damage = new Rectangle(x, bounds.Top, width, bounds.Height);
        // Antialiasing overshoot past the character advances.
        damage.Inflate(Math.Max(2, Font.Height / 2), 2);
        return Rectangle.Intersect(damage, ClientRectangle);
    }

    private void BeginFade(string previous, Rectangle damage)
    {
        _fadeFromText = previous;
        _fadeFromColor = ForeColor;
        _fadeDamage = damage;
        _fade = 0;
        // Each 170 ms animation frame stores its progress and repaints only the damage band.
        // Completion calls EndFade.
        _fadeAnimation = UiAnimation.Run(this, 170, MotionEasing.Calm, progress =>
        {
            _fade = progress;
            Invalidate(_fadeDamage);
        }, EndFade);
    }

    private void EndFade()
    {
        // Clears every fade field, so the next paint draws only the current text over the last
        // damage band.
        _fadeAnimation?.Cancel();
        _fadeAnimation = null;
        _fade = -1;
        _fadeFromText = string.Empty;
        if (!IsDisposed)
        {
            Invalidate(_fadeDamage);
        }
    }

    protected override void OnVisibleChanged(EventArgs eventArgs)
    {
        // Hiding mid-fade finishes it, so the old text does not reappear when the label is shown
        // again.
        if (!Visible && _fade >= 0)
        {
            EndFade();
        }
        base.OnVisibleChanged(eventArgs);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancels without calling EndFade, so nothing is invalidated on a disposing control.
            _fadeAnimation?.Cancel();
            _fadeAnimation = null;
        }
        base.Dispose(disposing);
    }

    private Rectangle TextBounds => new(
        Padding.Left,
        Padding.Top,
        Math.Max(0, ClientSize.Width - Padding.Horizontal),
        Math.Max(0, ClientSize.Height - Padding.Vertical));

    private bool TextOverflows()
    {
        var bounds = TextBounds;
        if (bounds.Width <= 0 || bounds.Height <= 0 || string.IsNullOrEmpty(Text))
        {
            return false;
        }
        using var graphics = CreateGraphics();
        // Without wrapping, the string is measured as one unconstrained line with NoWrap.
        using var format = new StringFormat
        {
            FormatFlags = WrapText && !AutoEllipsis ? 0 : StringFormatFlags.NoWrap,
            Trimming = StringTrimming.None
        };
        bool wraps = WrapText && !AutoEllipsis;
        var measured = graphics.MeasureString(Text, Font, wraps ? bounds.Width : int.MaxValue, format);
        // Allows 1 px of rounding: 200.9 in a 200-wide box fits, while 201.5 overflows.
        return measured.Width > bounds.Width + 1 || measured.Height > bounds.Height + 1;
    }

    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        base.OnMouseEnter(eventArgs);
        // Overflow is checked only on entry, so a text change while hovering does not update the
        // tooltip.
        if (TextOverflows())
        {
            ModernFitTip.Show(this, Text);
        }
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        // ModernFitTip releases the tooltip only if this label still owns it.
        ModernFitTip.Hide(this);
        base.OnMouseLeave(eventArgs);
    }

    /// <summary>
    /// Maps the nine ContentAlignment values to a horizontal and vertical pair, e.g. BottomCenter
    /// gives (Center, Far). Left and Top map to Near.
    /// </summary>
    private static (StringAlignment Horizontal, StringAlignment Vertical) ResolveAlignment(ContentAlignment alignment)
    {
        StringAlignment horizontal = alignment is ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter
            ? StringAlignment.Center
            : alignment is ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight
                ? StringAlignment.Far
                : StringAlignment.Near;
        StringAlignment vertical = alignment is ContentAlignment.MiddleLeft or ContentAlignment.MiddleCenter or ContentAlignment.MiddleRight
            ? StringAlignment.Center
            : alignment is ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight
                ? StringAlignment.Far
                : StringAlignment.Near;
        return (horizontal, vertical);
    }
}
