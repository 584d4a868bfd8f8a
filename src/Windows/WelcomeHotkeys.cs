using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// The shortcut rows of the welcome tray page: what each shortcut does and its keys drawn as
/// keycaps, with a check that appears when the user has tried it. <see cref="StartDemonstration"/>
/// lights the rows one after another once, to show where to look.
/// </summary>
internal sealed class WelcomeHotkeys : Control, IThemedControl
{
    /// <summary>
    /// Every row length is in DIPs and is multiplied by DeviceDpi / 96 when painting. At 144 DPI a
    /// row is 60 px tall.
    /// </summary>
    private const int RowHeightDip = 40;
    private const int PaddingDip = 8;
    private const int DemonstrationStepMs = 520;

    /// <summary>
    /// The steps already marked done. A step is added once, so a repeated MarkDone is ignored.
    /// </summary>
    private readonly HashSet<string> _done = new(StringComparer.Ordinal);
    /// <summary>
    /// Check progress per step: 0 is an empty ring and 1 is a full check. The spring can push it
    /// past 1 while it plays.
    /// </summary>
    private readonly Dictionary<string, float> _checks = new(StringComparer.Ordinal);
    private IReadOnlyList<(string What, string Keys, string StepId)> _rows = [];
    private EditorThemePalette _theme = EditorThemePalette.Dark;
    /// <summary>
    /// The sweep's position in rows, or -1 when no sweep is running.
    /// </summary>
    private float _demonstration = -1f;
    private UiAnimation? _demonstrationAnimation;

    public WelcomeHotkeys()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Capture shortcuts";
    }

    /// <summary>The height, in DIPs, that shows the given number of rows.</summary>
    public static int PreferredDipHeight(int rows) => rows <= 0 ? 0 : rows * RowHeightDip + PaddingDip * 2;

    public IReadOnlyList<(string What, string Keys, string StepId)> Rows
    {
        get => _rows;
        set { _rows = value ?? []; Invalidate(); }
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        BackColor = theme.PanelBottom;
        Invalidate();
    }

    /// <summary>Marks the steps already done, without animation.</summary>
    public void SetDone(IEnumerable<string> stepIds)
    {
        ArgumentNullException.ThrowIfNull(stepIds);
        _done.Clear();
        _checks.Clear();
        foreach (string id in stepIds)
        {
            _done.Add(id);
            _checks[id] = 1f;
        }
        Invalidate();
    }

    /// <summary>Marks one step done and pops its check in.</summary>
    public void MarkDone(string stepId)
    {
        // A step already done returns here, so its check never replays.
        if (!_done.Add(stepId)) return;
        // Starts from 0 so the check grows out of the empty ring.
        _checks[stepId] = 0f;
        UiAnimation.Run(this, 320, MotionEasing.Spring, amount =>
        {
            _checks[stepId] = amount;
            UiMotion.Invalidate(this);
        });
    }

    /// <summary>Sweeps a highlight down the rows once.</summary>
    public void StartDemonstration()
    {
        if (_rows.Count == 0) return;
        // Cancelled first so two sweeps never write _demonstration at once.
        _demonstrationAnimation?.Cancel();
        // Each row gets its own 520 ms step. Five rows sweep for 2600 ms.
        _demonstrationAnimation = UiAnimation.Run(this, DemonstrationStepMs * _rows.Count, MotionEasing.Linear, amount =>
        {
            // Maps progress 0..1 onto 0..Count. Row i is current while the value is between i and
            // i + 1.
            _demonstration = amount * _rows.Count;
            UiMotion.Invalidate(this);
        }, () =>
        {
            // Back to -1 on completion, so no row stays lit.
            _demonstration = -1f;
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
        float rowHeight = RowHeightDip * scale;
        float top = PaddingDip * scale;
        for (int index = 0; index < _rows.Count; index++)
        {
            (string what, string keys, string stepId) = _rows[index];
            var row = new RectangleF(0, top + index * rowHeight, Width, rowHeight);
            // The lit row is the one the sweep is in; it fades in and out within its step.
            float lit = _demonstration < 0 ? 0 : Math.Max(0, 1 - Math.Abs(_demonstration - index - 0.5f) * 2);
            // lit is 1 at the middle of the row's step (index + 0.5) and 0 at its edges. Near-zero
            // values draw nothing.
            if (lit > 0.01f)
            {
                using GraphicsPath pill = GaldaVioSurfacePanel.CreateRoundedPath(RectangleF.Inflate(row, -2 * scale, -3 * scale), 8 * scale);
                // Scales the palette's own alpha, so a translucent accent never becomes more
                // opaque than it is.
                using var glow = new SolidBrush(Color.FromArgb((int)(lit * _theme.AccentSubtle.A), _theme.AccentSubtle));
                graphics.FillPath(glow, pill);
            }
            float checkSize = 18 * scale;
            var check = new RectangleF(row.Left + 8 * scale, row.Top + (rowHeight - checkSize) / 2, checkSize, checkSize);
            // Steps with no entry read as 0 and draw an empty ring.
            PaintCheck(graphics, check, _checks.GetValueOrDefault(stepId), scale);
            float keysWidth = PaintKeys(graphics, keys, row, scale);
            // The label gets the space between the check and the keycaps. It is clamped to 0 so a
            // narrow control never gives a negative width.
            var text = Rectangle.Round(new RectangleF(check.Right + 10 * scale, row.Top, Math.Max(0, row.Width - keysWidth - check.Right - 24 * scale), rowHeight));
            TextRenderer.DrawText(graphics, what, Font, text, _done.Contains(stepId) ? _theme.MutedText : _theme.Text,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    private void PaintCheck(Graphics graphics, RectangleF bounds, float amount, float scale)
    {
        // The ring switches to the accent colour as soon as the check starts.
        using var ring = new Pen(amount > 0 ? _theme.Accent : _theme.Border, 1.5f * scale);
        if (amount <= 0)
        {
            graphics.DrawEllipse(ring, bounds);
            return;
        }
        // The disc grows from 60% to 100% of the ring. The clamp at 1.2 lets a spring overshoot
        // reach 108% but no further.
        float size = bounds.Width * (0.6f + 0.4f * Math.Clamp(amount, 0, 1.2f));
        var disc = new RectangleF(bounds.Left + (bounds.Width - size) / 2, bounds.Top + (bounds.Height - size) / 2, size, size);
        using (var fill = new SolidBrush(_theme.Accent)) graphics.FillEllipse(fill, disc);
        using var tick = new Pen(_theme.AccentText, 2 * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        graphics.DrawLines(tick, [
            new PointF(disc.Left + disc.Width * 0.28f, disc.Top + disc.Height * 0.53f),
            new PointF(disc.Left + disc.Width * 0.44f, disc.Top + disc.Height * 0.68f),
            new PointF(disc.Left + disc.Width * 0.73f, disc.Top + disc.Height * 0.36f)]);
    }

    /// <summary>Draws the keys ("Ctrl+Shift+A") as keycaps right-aligned in the row; returns their width.</summary>
    private float PaintKeys(Graphics graphics, string keys, RectangleF row, float scale)
    {
        // Spaces around '+' are trimmed and empty pieces are dropped, so an empty string draws no
        // keycaps and returns 0.
        string[] parts = keys.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        float gap = 4 * scale, height = 24 * scale, padding = 8 * scale;
        float[] widths = parts.Select(part => TextRenderer.MeasureText(graphics, part, Font).Width + padding * 2).ToArray();
        // n keycaps have n - 1 gaps between them.
        float total = widths.Sum() + gap * Math.Max(0, parts.Length - 1);
        // Right-aligned with an 8 DIP margin from the row's right edge.
        float x = row.Right - total - 8 * scale;
        float y = row.Top + (row.Height - height) / 2;
        using var cap = new SolidBrush(_theme.Input);
        // At least one pixel, so the border stays visible at 96 DPI.
        using var border = new Pen(_theme.Border, Math.Max(1, scale));
        for (int index = 0; index < parts.Length; index++)
        {
            var bounds = new RectangleF(x, y, widths[index], height);
            using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, 5 * scale);
            graphics.FillPath(cap, path);
            graphics.DrawPath(border, path);
            TextRenderer.DrawText(graphics, parts[index], Font, Rectangle.Round(bounds), _theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            x += widths[index] + gap;
        }
        return total;
    }
}
