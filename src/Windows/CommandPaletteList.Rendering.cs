/*
 * Mouse handling, highlight animation and virtualized painting for the palette list. Row positions
 * map to pixels through _top, which is the first visible item position, and _rowHeight. Hover and
 * selection both feed UpdateHighlight, which animates one highlight band toward the hovered row,
 * or toward the selected row when nothing is hovered. OnPaint draws the band, then only the rows
 * inside the clip, then a scroll thumb. Column widths are measured once and cached until Bind or
 * SetMetrics clears _columnsFont.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class CommandPaletteList {
    private void EnsureSelectedVisible() {
        int rows = VisibleRows;
        // Scrolls by the smallest amount. For example, with 5 visible rows, _top 0 and _selected
        // 7, _top becomes 3, so row 7 is the last one shown.
        if (_selected < _top) _top = _selected;
        else if (_selected >= _top + rows) _top = _selected - rows + 1;
    }

    private int RowAt(int y) {
        // Integer division truncates toward zero, so y = -10 with a 34-pixel row would still give
        // _top. The y >= 0 test rejects that case.
        int row = _top + y / _rowHeight;
        return y >= 0 && row < _items.Count ? row : -1;
    }

    private void InvalidateRow(int row) {
        // One extra row is allowed past VisibleRows because a partly visible row can sit below the
        // last full row.
        if (row < _top || row >= _top + VisibleRows + 1) return;
        Invalidate(new Rectangle(0, (row - _top) * _rowHeight, Width, _rowHeight));
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        int hover = RowAt(e.Y);
        if (hover == _hover) return;
        int previous = _hover;
        _hover = hover;
        UpdateHighlight();
        // Both rows are repainted because high-contrast row fills depend on the hover row. The
        // band itself is redrawn by the animation.
        if (previous >= 0) InvalidateRow(previous);
        if (hover >= 0) InvalidateRow(hover);
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        if (_hover < 0) return;
        int previous = _hover;
        _hover = -1;
        UpdateHighlight();
        InvalidateRow(previous);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        int row = RowAt(e.Y);
        if (row >= 0) Activated?.Invoke(_items[row]);
    }

    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        int maxTop = Math.Max(0, _items.Count - VisibleRows);
        // Only the sign of Delta counts, so each event moves three rows. The clamp keeps the last
        // page full: with 20 items and 5 visible rows, maxTop is 15.
        int next = Math.Clamp(_top - Math.Sign(e.Delta) * 3, 0, maxTop);
        if (next == _top) return;
        _top = next;
        // The row under the cursor has changed, so hover is dropped and the band jumps without
        // animating.
        _hover = -1;
        UpdateHighlight(false);
        Invalidate();
    }

    private void UpdateHighlight(bool animate = true) {
        _highlight?.Cancel();
        int target = _hover >= 0 ? _hover : _selected;
        float from = _highlightRow;
        // The previous animation is cancelled and the new one starts from the band's current
        // fractional row, so retargeting mid-flight stays continuous. When movement is disabled,
        // the band jumps to the target and fades in through alpha instead.
        _highlight = UiAnimation.Run(this, animate ? 90 : 0, MotionEasing.Standard, progress => {
            _highlightRow = UiMotion.MovementEnabled ? UiMotion.Lerp(from, target, progress) : target;
            _highlightAlpha = UiMotion.MovementEnabled ? 1f : progress;
            UiMotion.Invalidate(this);
        });
    }

    // Hover uses the surface hover color, the selection the subtle accent.
    private void DrawHighlight(Graphics graphics) {
        if (SystemInformation.HighContrast) return; // the selection rectangle itself already covers it
        Color color = _hover >= 0 ? _theme.SurfaceHover : _theme.AccentSubtle;
        // _highlightRow can be fractional, so during animation the band may straddle two rows.
        graphics.FillRectangle(_cache.Brush(Color.FromArgb((int)(255 * _highlightAlpha), color)), 0, (_highlightRow - _top) * _rowHeight, Width, _rowHeight);
    }

    protected override void OnVisibleChanged(EventArgs e) {
        base.OnVisibleChanged(e);
        // Stops the running animation while the list is hidden.
        if (!Visible) _highlight?.Cancel();
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        Rectangle clip = e.ClipRectangle;
        if (!AeroGlass.PaintBehind(this, graphics)) graphics.FillRectangle(_cache.Brush(BackColor), clip);
        if (_items.Count == 0) { DrawEmptyState(graphics); return; }
        DrawHighlight(graphics);
        // Only rows that meet the clip are drawn. For example, a clip spanning y 40 to 100 with
        // 34-pixel rows paints _top+1 through _top+2.
        int first = _top + Math.Max(0, clip.Top / _rowHeight);
        int last = Math.Min(_items.Count - 1, _top + (clip.Bottom - 1) / _rowHeight);
        for (int row = first; row <= last; ++row) DrawRow(graphics, row);
        DrawScrollThumb(graphics);
    }

    /// <summary>
    /// Converts 96-DPI units to device pixels. At 144 DPI, Scale(12) is 18.
    /// </summary>
    private int Scale(int value) => (int)Math.Round(value * _dpi / 96.0);

    private void DrawEmptyState(Graphics graphics) {
        Font font = _cache.Font(Font, 9.5f * DpiLayout.FontScale(this));
        AppTypography.DrawLabel(graphics, "No matching commands", font, new Rectangle(Scale(10), 0, Width - Scale(20), _rowHeight), _theme.TextSecondary);
    }

    private void DrawRow(Graphics graphics, int row) {
        PaletteCommand command = _commands[_items[row]];
        int top = (row - _top) * _rowHeight;
        bool highContrast = SystemInformation.HighContrast;
        bool chosen = row == _selected;
        // In high contrast DrawHighlight draws nothing, so rows paint their own system-color fill
        // here.
        if (highContrast && (chosen || row == _hover)) {
            Color fill = chosen ? SystemColors.Highlight : _theme.SurfaceHover;
            graphics.FillRectangle(_cache.Brush(fill), 0, top, Width, _rowHeight);
        }
        if (chosen && !highContrast) {
            int inset = Scale(7);
            graphics.FillRectangle(_cache.Brush(_theme.AccentIndicator), 0, top + inset, Scale(3), _rowHeight - inset * 2);
        }
        Color primary = chosen && highContrast ? SystemColors.HighlightText : _theme.TextPrimary;
        Color secondary = chosen && highContrast ? SystemColors.HighlightText : _theme.TextSecondary;
        int left = Scale(12);
        Font font = _cache.Font(Font, 9.5f * DpiLayout.FontScale(this));
        Font small = _cache.Font(Font, 8f * DpiLayout.FontScale(this));
        // Widths are measured over every bound command, not only the filtered items, so columns
        // stay fixed while filtering. Shortcut width is clamped to 84–140 scaled units and
        // category width to 62–120.
        if (!ReferenceEquals(_columnsFont, small)) {
            int shortcutMax = 0, tagMax = 0;
            foreach (PaletteCommand item in _commands) {
                shortcutMax = Math.Max(shortcutMax, item.Shortcut.Length == 0 ? 0 : AppTypography.MeasureSingleLine(graphics, item.Shortcut, small).Width);
                tagMax = Math.Max(tagMax, AppTypography.MeasureSingleLine(graphics, item.Category, small).Width);
            }
            _shortcutColumn = Math.Min(Scale(140), Math.Max(Scale(84), shortcutMax + Scale(4)));
            _tagColumn = Math.Min(Scale(120), Math.Max(Scale(62), tagMax + Scale(4)));
            _columnsFont = small;
        }
        int shortcutWidth = _shortcutColumn;
        int tagWidth = _tagColumn;
        // The row is laid out as title, then category, then a right-aligned shortcut, with the
        // same margin on the left and right.
        int tagLeft = Width - left - shortcutWidth - tagWidth;
        AppTypography.DrawLabel(graphics, command.Title, font, new Rectangle(left, top, Math.Max(1, tagLeft - left), _rowHeight), primary);
        AppTypography.DrawLabel(graphics, command.Category, small, new Rectangle(tagLeft, top, tagWidth, _rowHeight), secondary);
        if (command.Shortcut.Length > 0) AppTypography.DrawText(graphics, command.Shortcut, small, new Rectangle(Width - left - shortcutWidth, top, shortcutWidth, _rowHeight), secondary, StringAlignment.Far, StringAlignment.Center);
    }

    private void DrawScrollThumb(Graphics graphics) {
        int rows = VisibleRows;
        if (_items.Count <= rows) return;
        // The thumb is sized to the visible fraction and travel maps _top onto the free height.
        // For example, with height 170, 5 rows and 20 items, the thumb is 42 at 96 DPI and sits at
        // 128 when _top is 15.
        int thumb = Math.Max(Scale(16), Height * rows / _items.Count);
        int travel = (Height - thumb) * _top / (_items.Count - rows);
        int width = Math.Max(2, Scale(3));
        graphics.FillRectangle(_cache.Brush(Color.FromArgb(110, _theme.TextSecondary)), Width - width - 1, travel, width, thumb);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            // The animation is cancelled before the cached brushes and fonts are released.
            _highlight?.Cancel();
            _cache.Dispose();
        }
        base.Dispose(disposing);
    }
}
