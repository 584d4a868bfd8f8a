using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// A wrapping grid of square-ish swatch tiles. Each tile's art is drawn by <see cref="TilePainter"/>;
/// the grid draws the frame, the selection (a ring or an accent pill), the hover wash and the
/// optional labels, and sizes its own height to the rows it needs. Clicking a tile or moving with
/// the arrow keys changes <see cref="SelectedIndex"/> and raises <see cref="SelectedIndexChanged"/>.
/// </summary>
internal sealed class ModernSwatchGrid : Control, IThemedControl
{
    private const int GapDip = 6;
    private const int LabelHeightDip = 18;
    private const float ArtInsetDip = 4f;
    private const float CornerRadiusDip = 6f;

    private readonly List<SwatchItem> _items = [];
    private readonly ToolTip _toolTip = new();
    private EditorThemePalette _theme = EditorThemePalette.Dark;
    private int _selectedIndex = -1;
    private int _hoverIndex = -1;
    private int _minimumTileDip = 40;
    private int _maximumTileDip = 72;
    private float _tileAspect = 1f;
    private bool _showLabels;
    private bool _alignStart;

    public ModernSwatchGrid()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.List;
    }

    public event EventHandler? SelectedIndexChanged;

    public SwatchSelectionStyle SelectionStyle { get; set; }

    public SwatchTilePainter? TilePainter { get; set; }

    public bool ShowLabels
    {
        get => _showLabels;
        set { _showLabels = value; UpdateHeight(); }
    }

    /// <summary>Tiles start packed to the left instead of being spread across the width.</summary>
    public bool AlignStart
    {
        get => _alignStart;
        set { _alignStart = value; Invalidate(); }
    }

    /// <summary>The narrowest a tile may get before a column is dropped, in DIPs.</summary>
    public int MinimumTileDip
    {
        get => _minimumTileDip;
        set { _minimumTileDip = Math.Max(8, value); UpdateHeight(); }
    }

    /// <summary>The widest a tile may grow, in DIPs.</summary>
    public int MaximumTileDip
    {
        get => _maximumTileDip;
        set { _maximumTileDip = Math.Max(8, value); UpdateHeight(); }
    }

    /// <summary>Tile height as a share of its width; 0.8 makes tiles a little wider than tall.</summary>
    public float TileAspect
    {
        get => _tileAspect;
        set { _tileAspect = Math.Clamp(value, 0.2f, 4f); UpdateHeight(); }
    }

    /// <summary>The corner radius of the art rectangle in device pixels, for painters that clip to it.</summary>
    public float ArtCornerRadiusPixels => Math.Max(0, (CornerRadiusDip - ArtInsetDip / 2) * Scale);

    public IReadOnlyList<SwatchItem> Items => _items;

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

    public string? SelectedId => _selectedIndex >= 0 ? _items[_selectedIndex].Id : null;

    /// <summary>Selects the tile with the id, or clears the selection when no tile has it.</summary>
    public void SelectId(string? id) =>
        SelectedIndex = id is null ? -1 : _items.FindIndex(item => string.Equals(item.Id, id, StringComparison.Ordinal));

    /// <summary>Replaces the tiles, keeping the selected id when the new set still has it.</summary>
    public void SetItems(IEnumerable<SwatchItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        string? selected = SelectedId;
        _items.Clear();
        _items.AddRange(items);
        _hoverIndex = -1;
        int index = selected is null ? -1 : _items.FindIndex(item => item.Id == selected);
        _selectedIndex = index;
        UpdateHeight();
        Invalidate();
    }

    public void ApplyTheme(EditorThemePalette theme) => ApplyTheme(theme, theme.PanelBottom);

    public void ApplyTheme(EditorThemePalette theme, Color background)
    {
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        BackColor = background;
        ForeColor = theme.Text;
        Invalidate();
    }

    private float Scale => DeviceDpi / 96f;

    /// <summary>Columns, tile size and label height for the current width.</summary>
    private (int Columns, float TileWidth, float TileHeight, float LabelHeight, float Gap) Metrics()
    {
        float scale = Scale;
        float gap = GapDip * scale;
        float width = Math.Max(1, Width);
        int columns = Math.Max(1, (int)((width + gap) / (_minimumTileDip * scale + gap)));
        float tileWidth = Math.Min(_maximumTileDip * scale, (width - gap * (columns - 1)) / columns);
        float labelHeight = _showLabels ? LabelHeightDip * scale : 0;
        return (columns, Math.Max(1, tileWidth), Math.Max(1, tileWidth * _tileAspect), labelHeight, gap);
    }

    private RectangleF TileBounds(int index)
    {
        (int columns, float tileWidth, float tileHeight, float labelHeight, float gap) = Metrics();
        int row = index / columns;
        int column = index % columns;
        int inRow = Math.Min(columns, _items.Count - row * columns);
        float step = tileWidth + gap;
        if (!_alignStart && inRow > 1 && columns > 1)
        {
            // Spread: the free width is shared between the gaps of a full row.
            step = tileWidth + Math.Max(gap, (Width - tileWidth * columns) / (columns - 1));
        }
        return new RectangleF(column * step, row * (tileHeight + labelHeight + gap), tileWidth, tileHeight);
    }

    private int TileAt(Point point)
    {
        for (int index = 0; index < _items.Count; index++)
            if (TileBounds(index).Contains(point)) return index;
        return -1;
    }

    private void UpdateHeight()
    {
        if (_items.Count == 0) { Invalidate(); return; }
        (int columns, _, float tileHeight, float labelHeight, float gap) = Metrics();
        int rows = (_items.Count + columns - 1) / columns;
        int height = (int)MathF.Ceiling(rows * (tileHeight + labelHeight) + (rows - 1) * gap) + 2;
        if (Height != height) Height = height;
        Invalidate();
    }

    protected override void OnSizeChanged(EventArgs eventArgs)
    {
        base.OnSizeChanged(eventArgs);
        UpdateHeight();
    }

    protected override void OnDpiChangedAfterParent(EventArgs eventArgs)
    {
        base.OnDpiChangedAfterParent(eventArgs);
        UpdateHeight();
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
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        float scale = Scale;
        float radius = CornerRadiusDip * scale;
        Color accent = Enabled ? _theme.Accent : SystemColors.GrayText;
        Color foreground = Enabled ? _theme.Text : SystemColors.GrayText;
        for (int index = 0; index < _items.Count; index++)
        {
            RectangleF tile = TileBounds(index);
            if (!tile.IntersectsWith(eventArgs.ClipRectangle)) continue;
            bool selected = index == _selectedIndex;
            bool hover = index == _hoverIndex && Enabled;
            if (selected && SelectionStyle == SwatchSelectionStyle.Pill)
            {
                using var pill = GaldaVioSurfacePanel.CreateRoundedPath(tile, radius);
                using var brush = new SolidBrush(Color.FromArgb(Enabled ? 90 : 40, accent));
                graphics.FillPath(brush, pill);
            }
            else
            {
                using var frame = GaldaVioSurfacePanel.CreateRoundedPath(RectangleF.Inflate(tile, -0.5f * scale, -0.5f * scale), radius);
                using var fill = new SolidBrush(AeroGlass.Frost(hover ? _theme.ButtonHover : _theme.Input));
                graphics.FillPath(fill, frame);
                using var border = new Pen(_theme.Border, Math.Max(1, scale));
                graphics.DrawPath(border, frame);
            }
            RectangleF art = RectangleF.Inflate(tile, -ArtInsetDip * scale, -ArtInsetDip * scale);
            if (TilePainter is not null && art.Width > 0 && art.Height > 0)
            {
                GraphicsState state = graphics.Save();
                TilePainter(graphics, art, index, new SwatchTileState(Enabled, hover, foreground, accent, scale));
                graphics.Restore(state);
            }
            if (selected && SelectionStyle == SwatchSelectionStyle.Ring)
            {
                using var inner = new Pen(BackColor, 2 * scale);
                using var outer = new Pen(accent, 2 * scale);
                using var innerPath = GaldaVioSurfacePanel.CreateRoundedPath(RectangleF.Inflate(tile, -1 * scale, -1 * scale), radius);
                using var outerPath = GaldaVioSurfacePanel.CreateRoundedPath(RectangleF.Inflate(tile, 1 * scale, 1 * scale), radius + scale);
                graphics.DrawPath(inner, innerPath);
                graphics.DrawPath(outer, outerPath);
            }
            if (Focused && ShowFocusCues && index == Math.Max(0, _selectedIndex))
            {
                using var focus = new Pen(FocusRingColor.WithOpacity(_theme.FocusRing, 1), 1.5f * scale) { DashStyle = DashStyle.Dot };
                using var focusPath = GaldaVioSurfacePanel.CreateRoundedPath(RectangleF.Inflate(tile, 2.5f * scale, 2.5f * scale), radius + 2 * scale);
                graphics.DrawPath(focus, focusPath);
            }
            if (_showLabels)
            {
                string text = _items[index].Label ?? _items[index].Name;
                var labelBounds = Rectangle.Round(new RectangleF(tile.Left - 2 * scale, tile.Bottom, tile.Width + 4 * scale, LabelHeightDip * scale));
                TextRenderer.DrawText(graphics, text, Font, labelBounds, selected ? foreground : (Enabled ? _theme.MutedText : SystemColors.GrayText),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }
    }


    protected override void OnMouseMove(MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);
        int index = TileAt(eventArgs.Location);
        if (index == _hoverIndex) return;
        _hoverIndex = index;
        _toolTip.SetToolTip(this, index >= 0 ? _items[index].Name : string.Empty);
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        base.OnMouseLeave(eventArgs);
        if (_hoverIndex < 0) return;
        _hoverIndex = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        if (eventArgs.Button != MouseButtons.Left || !Enabled) return;
        int index = TileAt(eventArgs.Location);
        if (index < 0) return;
        Focus();
        SelectedIndex = index;
    }

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        if (_items.Count == 0) return;
        int columns = Metrics().Columns;
        int current = Math.Max(0, _selectedIndex);
        int next = eventArgs.KeyCode switch
        {
            Keys.Left => current - 1,
            Keys.Right => current + 1,
            Keys.Up => current - columns,
            Keys.Down => current + columns,
            Keys.Home => 0,
            Keys.End => _items.Count - 1,
            _ => int.MinValue
        };
        if (next == int.MinValue) return;
        SelectedIndex = Math.Clamp(next, 0, _items.Count - 1);
        eventArgs.Handled = true;
    }

    protected override void OnGotFocus(EventArgs eventArgs) { base.OnGotFocus(eventArgs); Invalidate(); }

    protected override void OnLostFocus(EventArgs eventArgs) { base.OnLostFocus(eventArgs); Invalidate(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _toolTip.Dispose();
        base.Dispose(disposing);
    }
}
