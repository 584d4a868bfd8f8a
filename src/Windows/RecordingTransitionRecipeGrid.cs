/*
 * Shows recipes as a grid whose layout is computed from the client width on every use, with no
 * cache. A left press records the tile. Moving past half the system drag size turns the press into
 * a drag that reports screen positions through `DragMoved`. A release then raises `DragCompleted`,
 * or `Activated` when there was no drag and the pointer is still over the pressed tile. Losing
 * capture or pressing Escape raises `DragCanceled`. A timer advances `_tick`, from which the
 * thumbnail cache picks an animation frame; `UpdateLoop` starts or stops that timer whenever
 * hover, selection, visibility or enablement change.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The transition styles of one category as a grid of animated thumbnails with their names. A
/// click activates a style; pressing and dragging carries it, reporting screen positions, until
/// it is released (completed) or Escape or a lost capture cancels it. The hovered or selected
/// tile plays its baked loop unless the owner reports it is busy. The control sets its own
/// height from the number of rows.
/// </summary>
internal sealed class RecordingTransitionRecipeGrid : Control, IThemedControl
{
    /// <summary>
    /// Sizes in device-independent pixels, converted and rounded by `Px`.
    /// </summary>
    private const int MinimumTileWidthDip = 92;
    private const int GapDip = 6;
    private const int CaptionHeightDip = 20;
    private const float CornerRadiusDip = 6f;
    /// <summary>
    /// Gives about 20 repaints a second while a tile loops.
    /// </summary>
    private const int LoopIntervalMilliseconds = 50;

    /// <summary>
    /// The control owns the cache and disposes it with itself.
    /// </summary>
    private readonly RecordingTransitionThumbnailCache _thumbnails = new();
    private readonly System.Windows.Forms.Timer _loop = new() { Interval = LoopIntervalMilliseconds };
    private readonly List<RecordingTransitionRecipe> _items = new();
    private EditorThemePalette _theme;
    private Font _font;
    /// <summary>
    /// Selection is held by recipe id rather than index, so it survives `SetItems` when the same id
    /// comes back.
    /// </summary>
    private string? _selectedRecipeId;
    private int _hoverIndex = -1;
    private int _pressedIndex = -1;
    /// <summary>
    /// Holds the client point of the press, used for the drag threshold.
    /// </summary>
    private Point _pressPoint;
    private bool _dragging;
    /// <summary>
    /// Counts timer ticks; `FrameForTick` maps the count to a loop frame.
    /// </summary>
    private int _tick;

    public RecordingTransitionRecipeGrid(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Transition styles";
        _theme = theme;
        _font = AppTypography.Create(8.5f);
        BackColor = theme.Card;
        _loop.Tick += (_, _) =>
        {
            _tick++;
            Invalidate();
        };
        // Bakes finish on worker threads, so the repaint is sent back to the UI thread.
        _thumbnails.Baked += (_, _) =>
        {
            // `BeginInvoke` needs a window handle, so bakes that finish before the handle exists
            // or after disposal are ignored.
            if (IsHandleCreated && !IsDisposed)
            {
                try
                {
                    BeginInvoke(Invalidate);
                }
                catch (InvalidOperationException)
                {
                    // The handle went away between the check and the call.
                }
            }
        };
    }

    public event EventHandler<RecordingTransitionGalleryPointerEventArgs>? Activated;
    public event EventHandler<RecordingTransitionGalleryPointerEventArgs>? DragMoved;
    public event EventHandler<RecordingTransitionGalleryPointerEventArgs>? DragCompleted;
    public event EventHandler? DragCanceled;

    /// <summary>When it returns true, tiles show still posters instead of their loops.</summary>
    public Func<bool>? IsBusy { get; set; }

    public IReadOnlyList<RecordingTransitionRecipe> Items => _items;

    /// <summary>
    /// Compared ordinally; a change restarts or stops the loop, since the selected tile animates.
    /// </summary>
    public string? SelectedRecipeId
    {
        get => _selectedRecipeId;
        set
        {
            if (string.Equals(_selectedRecipeId, value, StringComparison.Ordinal)) return;
            _selectedRecipeId = value;
            UpdateLoop();
            Invalidate();
        }
    }

    public void SetItems(IEnumerable<RecordingTransitionRecipe> recipes)
    {
        ArgumentNullException.ThrowIfNull(recipes);
        // Any drag in progress is canceled first, so `_pressedIndex` never points into the new
        // list.
        CancelDrag();
        _items.Clear();
        _items.AddRange(recipes);
        _hoverIndex = -1;
        _pressedIndex = -1;
        UpdateHeight();
        UpdateLoop();
        Invalidate();
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        BackColor = theme.Card;
        Invalidate();
    }

    private int Px(float dip) => (int)Math.Round(dip * DeviceDpi / 96f);

    /// <summary>
    /// n tiles need n·min + (n−1)·gap, hence (width + gap) / (min + gap); at 96 DPI a 300 px width
    /// gives 306 / 98 = 3 columns.
    /// </summary>
    private int Columns => Math.Max(1, (ClientSize.Width + Px(GapDip)) / (Px(MinimumTileWidthDip) + Px(GapDip)));

    /// <summary>
    /// For 300 px and 3 columns: (300 − 12) / 3 = 96 px per tile, with 96 × 9 / 16 = 54 px of art
    /// and 74 px in total.
    /// </summary>
    private int TileWidth => Math.Max(1, (ClientSize.Width - (Columns - 1) * Px(GapDip)) / Columns);

    private int ArtHeight => Math.Max(1, TileWidth * 9 / 16);

    private int TileHeight => ArtHeight + Px(CaptionHeightDip);

    private Rectangle TileBounds(int index)
    {
        int column = index % Columns, row = index / Columns;
        return new Rectangle(
            column * (TileWidth + Px(GapDip)),
            row * (TileHeight + Px(GapDip)),
            TileWidth,
            TileHeight);
    }

    /// <summary>
    /// Points in the gaps between tiles return -1.
    /// </summary>
    private int TileAt(Point point)
    {
        for (int index = 0; index < _items.Count; index++)
        {
            if (TileBounds(index).Contains(point)) return index;
        }
        return -1;
    }

    private void UpdateHeight()
    {
        // Rounds up, so 7 items in 3 columns give 3 rows and a height of 3 × 74 + 2 × 6 = 234 px;
        // an empty grid keeps one caption's height.
        int rows = (_items.Count + Columns - 1) / Columns;
        int height = rows == 0 ? Px(CaptionHeightDip) : rows * TileHeight + (rows - 1) * Px(GapDip);
        // Setting `Height` re-enters through `OnSizeChanged`; the equality test ends that second
        // pass.
        if (Height != height) Height = height;
    }

    /// <summary>The loop timer runs only while a tile is hovered or selected and the owner is idle.</summary>
    private void UpdateLoop()
    {
        // `IsBusy` is read only here and in paint, so a tile shows its poster as soon as the owner
        // is busy, even while the timer still runs.
        bool animate = Visible && Enabled && UiMotion.Enabled && IsBusy?.Invoke() != true
            && (_hoverIndex >= 0 || _items.Any(item => item.Id == _selectedRecipeId));
        if (animate && !_loop.Enabled) _loop.Start();
        else if (!animate && _loop.Enabled) _loop.Stop();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        bool busy = IsBusy?.Invoke() == true;
        float radius = Px(CornerRadiusDip);
        // One frame number is shared by every live tile.
        int frame = RecordingTransitionThumbnailCache.FrameForTick(_tick);
        using SolidBrush placeholder = new(_theme.Input);
        using Pen selection = new(_theme.Accent, Math.Max(2, Px(2)));
        using Pen hover = new(_theme.Border, Math.Max(1, Px(1)));
        for (int index = 0; index < _items.Count; index++)
        {
            RecordingTransitionRecipe recipe = _items[index];
            Rectangle tile = TileBounds(index);
            // Skips tiles outside the area being repainted.
            if (!tile.IntersectsWith(e.ClipRectangle)) continue;
            RectangleF art = new(tile.X, tile.Y, tile.Width, ArtHeight);
            bool selected = string.Equals(recipe.Id, _selectedRecipeId, StringComparison.Ordinal);
            bool live = !busy && (index == _hoverIndex || selected);
            // Non-live tiles pass frame -1 with looping off; a false result means nothing could be
            // drawn yet, so a placeholder fills the art.
            if (!_thumbnails.Paint(graphics, art, radius, recipe, live ? frame : -1, allowLoop: live))
            {
                graphics.FillRectangle(placeholder, art);
            }
            // The selection outline takes precedence over the hover outline.
            if (selected) graphics.DrawRectangle(selection, Rectangle.Round(art));
            else if (index == _hoverIndex && Enabled) graphics.DrawRectangle(hover, Rectangle.Round(art));
            Rectangle caption = new(tile.X, tile.Y + ArtHeight, tile.Width, tile.Height - ArtHeight);
            TextRenderer.DrawText(graphics, recipe.Name, _font, caption, Enabled ? _theme.Text : _theme.MutedText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled) return;
        Focus();
        _pressedIndex = TileAt(e.Location);
        _pressPoint = e.Location;
        _dragging = false;
        // Capture is taken only for presses on a tile, so later moves and the release come here
        // even outside the control.
        if (_pressedIndex >= 0) Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // While a pressed tile is held, hover tracking pauses.
        if (_pressedIndex >= 0 && (e.Button & MouseButtons.Left) != 0)
        {
            Size drag = SystemInformation.DragSize;
            // The drag starts past half the system drag size on either axis.
            if (!_dragging && (Math.Abs(e.X - _pressPoint.X) > drag.Width / 2 || Math.Abs(e.Y - _pressPoint.Y) > drag.Height / 2))
            {
                _dragging = true;
                Cursor = Cursors.Hand;
            }
            if (_dragging)
            {
                DragMoved?.Invoke(this, PointerArgs(_pressedIndex, e.Location));
            }
            return;
        }

        int index = TileAt(e.Location);
        if (index == _hoverIndex) return;
        _hoverIndex = index;
        UpdateLoop();
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // State is reset before `Capture = false`, because that raises `OnMouseCaptureChanged`;
        // with `_dragging` already false, it does not cancel the drag just finished.
        int pressed = _pressedIndex;
        bool dragging = _dragging;
        _pressedIndex = -1;
        _dragging = false;
        Capture = false;
        Cursor = Cursors.Default;
        // The count check guards against items replaced during the press.
        if (pressed < 0 || pressed >= _items.Count || e.Button != MouseButtons.Left) return;
        if (dragging) DragCompleted?.Invoke(this, PointerArgs(pressed, e.Location));
        else if (TileAt(e.Location) == pressed) Activated?.Invoke(this, PointerArgs(pressed, e.Location));
    }

    /// <summary>
    /// Capture lost in mid-drag, for example to another window, cancels the drag.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (!Capture && _dragging) CancelDrag();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverIndex < 0) return;
        _hoverIndex = -1;
        UpdateLoop();
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape cancels a drag even when the control is disabled or empty.
        if (e.KeyCode == Keys.Escape && _dragging)
        {
            CancelDrag();
            e.Handled = true;
            return;
        }
        if (!Enabled || _items.Count == 0) return;
        // With no selection, or an id not in the list, `current` is -1, and every arrow clamps to
        // the first tile.
        int current = _items.FindIndex(item => item.Id == _selectedRecipeId);
        // Up and Down move by a whole row and are clamped at the ends; with 7 items in 3 columns,
        // Down from index 5 gives 8, clamped to 6.
        int next = e.KeyCode switch
        {
            Keys.Left => current - 1,
            Keys.Right => current + 1,
            Keys.Up => current - Columns,
            Keys.Down => current < 0 ? 0 : current + Columns,
            _ => int.MinValue,
        };
        if (next != int.MinValue)
        {
            SelectedRecipeId = _items[Math.Clamp(next, 0, _items.Count - 1)].Id;
            e.Handled = true;
        }
        else if ((e.KeyCode is Keys.Enter or Keys.Space) && current >= 0)
        {
            Rectangle tile = TileBounds(current);
            Activated?.Invoke(this, PointerArgs(current, new Point(tile.X + tile.Width / 2, tile.Y + tile.Height / 2)));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Converts the client point to screen coordinates, so handlers can compare it with other
    /// windows.
    /// </summary>
    private RecordingTransitionGalleryPointerEventArgs PointerArgs(int index, Point client) =>
        new(_items[index], PointToScreen(client));

    private void CancelDrag()
    {
        // Raises `DragCanceled` only while a drag is in progress.
        if (!_dragging) return;
        _dragging = false;
        _pressedIndex = -1;
        Capture = false;
        Cursor = Cursors.Default;
        DragCanceled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A new width can change the column count and tile size, so the height is recomputed.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdateHeight();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        UpdateHeight();
        Invalidate();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // The loop stops while hidden and may resume when shown.
        UpdateLoop();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        UpdateLoop();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer, the cache and the font are created by this control.
            _loop.Dispose();
            _thumbnails.Dispose();
            _font.Dispose();
        }
        base.Dispose(disposing);
    }
}
