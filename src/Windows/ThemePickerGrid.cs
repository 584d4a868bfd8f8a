using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// The theme gallery: one card per catalog theme, showing a small preview of the theme's palette
/// (shell, panel, card and accent) over its name, laid out in as many columns as fit (at most
/// <see cref="MaxColumns"/>). Themes are grouped by <see cref="GaldaVioTheme.Group"/>, with a
/// heading per group unless <see cref="InlineGroups"/> lists them in one run. The grid sets its own
/// height and reports each change of it through <see cref="ContentHeightChanged"/>.
/// </summary>
internal sealed class ThemePickerGrid : Control, IThemedControl
{
    private const int CardMinWidthDip = 112;
    private const int CardHeightDip = 86;
    private const int GapDip = 10;
    private const int HeadingHeightDip = 26;
    private const int NameHeightDip = 22;

    private readonly List<GaldaVioTheme> _items;
    private readonly List<(RectangleF Bounds, int Index)> _cards = [];
    private readonly List<(RectangleF Bounds, string Text)> _headings = [];
    private EditorThemePalette _theme;
    private int _selectedIndex = -1;
    private int _hoverIndex = -1;
    private int _maxColumns = 4;
    private bool _inlineGroups;

    public ThemePickerGrid(IReadOnlyList<GaldaVioTheme> themes, EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(themes);
        _items = themes.ToList();
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Theme";
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
    }

    public event EventHandler? SelectedIndexChanged;

    /// <summary>Raised with the height difference, in pixels, whenever a relayout changes the height.</summary>
    public event Action<int>? ContentHeightChanged;

    public IReadOnlyList<GaldaVioTheme> Items => _items;

    public int MaxColumns
    {
        get => _maxColumns;
        set { _maxColumns = Math.Max(1, value); PerformLayout(); }
    }

    public bool InlineGroups
    {
        get => _inlineGroups;
        set { _inlineGroups = value; PerformLayout(); }
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            int index = value >= 0 && value < _items.Count ? value : -1;
            if (index == _selectedIndex) return;
            _selectedIndex = index;
            Invalidate();
            AccessibilityNotifyClients(AccessibleEvents.Selection, index);
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public GaldaVioTheme? SelectedItem => _selectedIndex >= 0 ? _items[_selectedIndex] : null;

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        Invalidate();
    }

    private float Scale => DeviceDpi / 96f;

    /// <summary>Places the cards and headings for the current width and fits the height to them.</summary>
    protected override void OnLayout(LayoutEventArgs eventArgs)
    {
        base.OnLayout(eventArgs);
        float scale = Scale;
        float gap = GapDip * scale;
        float width = Math.Max(1, Width);
        int columns = Math.Clamp((int)((width + gap) / (CardMinWidthDip * scale + gap)), 1, _maxColumns);
        float cardWidth = (width - gap * (columns - 1)) / columns;
        float cardHeight = (CardHeightDip + NameHeightDip) * scale;
        _cards.Clear();
        _headings.Clear();
        float y = 0;
        IEnumerable<IGrouping<string, int>> groups = _inlineGroups
            ? [.. Enumerable.Range(0, _items.Count).GroupBy(_ => string.Empty)]
            : Enumerable.Range(0, _items.Count).GroupBy(index => _items[index].Group);
        foreach (IGrouping<string, int> group in groups)
        {
            if (!_inlineGroups)
            {
                _headings.Add((new RectangleF(0, y, width, HeadingHeightDip * scale), group.Key));
                y += HeadingHeightDip * scale;
            }
            int column = 0;
            foreach (int index in group)
            {
                if (column == columns)
                {
                    column = 0;
                    y += cardHeight + gap;
                }
                _cards.Add((new RectangleF(column * (cardWidth + gap), y, cardWidth, cardHeight), index));
                column++;
            }
            y += cardHeight + gap;
        }
        int height = Math.Max(1, (int)MathF.Ceiling(y));
        if (height != Height)
        {
            int delta = height - Height;
            Height = height;
            ContentHeightChanged?.Invoke(delta);
        }
        Invalidate();
    }

    protected override void OnSizeChanged(EventArgs eventArgs)
    {
        base.OnSizeChanged(eventArgs);
        // A new width can change the column count, and with it the height.
        PerformLayout();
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
        float scale = Scale;
        foreach ((RectangleF bounds, string text) in _headings)
        {
            TextRenderer.DrawText(graphics, text, Font, Rectangle.Round(bounds), _theme.MutedText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
        foreach ((RectangleF bounds, int index) in _cards)
        {
            if (!bounds.IntersectsWith(eventArgs.ClipRectangle)) continue;
            PaintCard(graphics, bounds, _items[index], index == _selectedIndex, index == _hoverIndex, scale);
        }
    }

    private void PaintCard(Graphics graphics, RectangleF bounds, GaldaVioTheme item, bool selected, bool hover, float scale)
    {
        EditorThemePalette preview = _theme.IsDark ? item.Dark : item.Light;
        float radius = 8 * scale;
        var previewBounds = new RectangleF(bounds.Left, bounds.Top, bounds.Width, CardHeightDip * scale);
        using (GraphicsPath frame = GaldaVioSurfacePanel.CreateRoundedPath(previewBounds, radius))
        {
            using var shell = new LinearGradientBrush(previewBounds, preview.ShellTop, preview.ShellBottom, LinearGradientMode.Vertical);
            graphics.FillPath(shell, frame);
            GraphicsState state = graphics.Save();
            graphics.SetClip(frame);
            var panel = new RectangleF(previewBounds.Left + previewBounds.Width * 0.55f, previewBounds.Top, previewBounds.Width * 0.45f, previewBounds.Height);
            using (var panelBrush = new SolidBrush(preview.PanelBottom)) graphics.FillRectangle(panelBrush, panel);
            var card = new RectangleF(previewBounds.Left + 10 * scale, previewBounds.Top + 12 * scale, previewBounds.Width * 0.4f, previewBounds.Height - 24 * scale);
            using (var cardBrush = new SolidBrush(preview.Card)) graphics.FillRectangle(cardBrush, card);
            using (var accent = new SolidBrush(preview.Accent))
                graphics.FillEllipse(accent, panel.Left + 10 * scale, panel.Top + 12 * scale, 14 * scale, 14 * scale);
            using (var text = new SolidBrush(preview.Text))
            {
                graphics.FillRectangle(text, panel.Left + 10 * scale, panel.Top + 34 * scale, panel.Width - 20 * scale, 3 * scale);
                graphics.FillRectangle(text, panel.Left + 10 * scale, panel.Top + 42 * scale, (panel.Width - 20 * scale) * 0.6f, 3 * scale);
            }
            graphics.Restore(state);
            using var border = new Pen(selected ? _theme.Accent : hover ? _theme.Text : _theme.Border, (selected ? 2 : 1) * scale);
            graphics.DrawPath(border, frame);
        }
        if (Focused && ShowFocusCues && selected)
        {
            using GraphicsPath focusPath = GaldaVioSurfacePanel.CreateRoundedPath(RectangleF.Inflate(previewBounds, 3 * scale, 3 * scale), radius + 3 * scale);
            using var focus = new Pen(_theme.FocusRing, 1.5f * scale) { DashStyle = DashStyle.Dot };
            graphics.DrawPath(focus, focusPath);
        }
        var nameBounds = Rectangle.Round(new RectangleF(bounds.Left, previewBounds.Bottom, bounds.Width, NameHeightDip * scale));
        TextRenderer.DrawText(graphics, item.Name, Font, nameBounds, selected ? _theme.Text : _theme.MutedText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }


    private int CardAt(Point point)
    {
        foreach ((RectangleF bounds, int index) in _cards)
            if (bounds.Contains(point)) return index;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);
        int index = CardAt(eventArgs.Location);
        if (index == _hoverIndex) return;
        _hoverIndex = index;
        Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        base.OnMouseLeave(eventArgs);
        _hoverIndex = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        if (eventArgs.Button != MouseButtons.Left) return;
        int index = CardAt(eventArgs.Location);
        if (index < 0) return;
        Focus();
        SelectedIndex = index;
    }

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        if (_cards.Count == 0) return;
        int position = Math.Max(0, _cards.FindIndex(card => card.Index == _selectedIndex));
        RectangleF current = _cards[position].Bounds;
        int target = eventArgs.KeyCode switch
        {
            Keys.Left => position - 1,
            Keys.Right => position + 1,
            Keys.Up => NearestInRow(current, above: true),
            Keys.Down => NearestInRow(current, above: false),
            Keys.Home => 0,
            Keys.End => _cards.Count - 1,
            _ => int.MinValue
        };
        if (target == int.MinValue) return;
        if (target >= 0 && target < _cards.Count) SelectedIndex = _cards[target].Index;
        eventArgs.Handled = true;
    }

    /// <summary>The card in the nearest row above or below whose centre is closest to the current column.</summary>
    private int NearestInRow(RectangleF current, bool above)
    {
        int best = -1;
        float bestRow = float.MaxValue, bestColumn = float.MaxValue;
        for (int position = 0; position < _cards.Count; position++)
        {
            RectangleF bounds = _cards[position].Bounds;
            float rowDistance = above ? current.Top - bounds.Top : bounds.Top - current.Top;
            if (rowDistance <= 0.5f) continue;
            float columnDistance = Math.Abs(bounds.Left + bounds.Width / 2 - (current.Left + current.Width / 2));
            if (rowDistance < bestRow - 0.5f || (Math.Abs(rowDistance - bestRow) <= 0.5f && columnDistance < bestColumn))
            {
                best = position;
                bestRow = rowDistance;
                bestColumn = columnDistance;
            }
        }
        return best;
    }

    protected override void OnGotFocus(EventArgs eventArgs) { base.OnGotFocus(eventArgs); Invalidate(); }

    protected override void OnLostFocus(EventArgs eventArgs) { base.OnLostFocus(eventArgs); Invalidate(); }
}
