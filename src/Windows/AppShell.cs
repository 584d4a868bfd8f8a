/*
 * A picker control that paints a filterable, scrollable list of QuickListItem rows itself and
 * raises ItemChosen when a row is picked by Enter, a left click or a screen reader's default
 * action. The constructor copies the items into the working row list, sizes the control to at most
 * visibleRows rows and scrolls the focused row to the middle. Typed characters rebuild that list
 * through Refilter. Focus, hover, the keyboard flag and the scroll offset are shared state that
 * painting and hit-testing read, and _keyboard decides whether the highlight follows the focused
 * row or the pointer. Fonts are created lazily, cached and disposed with the control.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Whisper.net.Ggml;

namespace GaldaVio.Windows;

/// <summary>
/// Immutable value stored behind a quick list row. <see cref="DividerAfter"/>
/// draws a rule below the row; <see cref="Weight"/> weights the row's label; a
/// <see cref="PreviewFamily"/> renders the row in that face.
/// </summary>
internal sealed record QuickListItem(
    string Label,
    object Value,
    bool DividerAfter = false,
    UiFontWeight Weight = UiFontWeight.Medium,
    string? PreviewFamily = null);

/// <summary>
/// A scrolling list painted on the control's own surface, with an optional
/// search box above it. Type to filter (on a searchable list); Up/Down,
/// Page Up/Down, Home/End and the wheel move; Enter or a click chooses.
/// </summary>
internal sealed class QuickListView : Control
{
    /// <summary>
    /// Row height, side and bottom inset, and search band height in device-independent pixels,
    /// multiplied by _scale wherever pixels are needed; at 144 dpi a row is 45 pixels.
    /// </summary>
    private const float RowDip = 30;
    private const float InsetDip = 6;
    private const float SearchDip = 38;

    private readonly EditorThemePalette _theme;
    private readonly float _scale;
    private readonly IReadOnlyList<QuickListItem> _items;
    /// <summary>
    /// The current value, matched by reference when drawing the check mark and reporting the
    /// Selected state.
    /// </summary>
    private readonly QuickListItem? _selectedItem;
    private readonly string? _searchHint;
    /// <summary>
    /// Maps a trimmed query to an extra row shown first, or null for none.
    /// </summary>
    private readonly Func<string, QuickListItem?>? _custom;

    /// <summary>
    /// The filtered rows that _focus, _hover, painting and accessibility all index into; _items
    /// stays as given. _scroll is the pixel offset of the list top, kept within range by
    /// ClampScroll, and _hover is -1 when the pointer is over no row.
    /// </summary>
    private List<QuickListItem> _rows;
    private string _query = string.Empty;
    private float _scroll;
    private int _focus;
    private int _hover = -1;
    private bool _keyboard;

    /// <summary>
    /// Raised with the chosen item; the control itself changes neither the check mark nor its
    /// visibility.
    /// </summary>
    public event Action<QuickListItem>? ItemChosen;

    public QuickListView(
        EditorThemePalette theme,
        int dpi,
        IReadOnlyList<QuickListItem> items,
        int selectedIndex,
        float widthDip,
        int visibleRows,
        string name,
        string? searchHint = null,
        Func<string, QuickListItem?>? custom = null,
        int nearest = -1)
    {
        // Selectable lets the control take keyboard focus, and UserPaint with double buffering
        // leaves all drawing to OnPaint.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        _theme = theme;
        // Never below 1, so at 72 dpi the list keeps its 96-dpi size.
        _scale = Math.Max(1, dpi / 96f);
        _items = items;
        // An out-of-range index, including -1, leaves no row checked.
        _selectedItem = selectedIndex >= 0 && selectedIndex < items.Count ? items[selectedIndex] : null;
        _searchHint = searchHint;
        _custom = custom;
        // A copy, so Refilter can replace and insert rows without touching the caller's list.
        _rows = [.. items];
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        AccessibleName = name;
        AccessibleRole = AccessibleRole.List;

        // visibleRows must be at least 1, as Math.Clamp throws when its maximum is below its
        // minimum. With 12 items, 8 visible rows and a search box at scale 1, the height is (6 +
        // 38) + 8 × 30 + 6 = 290 pixels.
        var rows = Math.Clamp(items.Count, 1, visibleRows);
        Size = new Size(
            (int)Math.Ceiling(widthDip * _scale),
            (int)Math.Ceiling((ListTopDip + rows * RowDip + InsetDip) * _scale));
        // Without a selection, focus starts at nearest, or at row 0 when nearest is negative.
        _focus = selectedIndex >= 0 ? selectedIndex : Math.Max(0, nearest);
        // The highlight asks for a row's pixel bounds grown by one pixel each way, or an empty
        // rectangle for indexes outside the current rows; it reads the live scroll offset.
        _hot = new HoverHighlight(this, 20f, row =>
        {
            return row < 0 || row >= _rows.Count
                ? Rectangle.Empty
                : Rectangle.Inflate(Rectangle.Ceiling(RowBounds(row)), 1, 1);
        });
        // Centres the focused row: focus 10, 30-pixel rows and a 240-pixel viewport give 315 − 120
        // = 195, which 12 rows (360 pixels) clamp to 120.
        _scroll = ClampScroll((_focus + 0.5f) * Row - ViewportHeight / 2);
    }

    /// <summary>
    /// Whether a search box sits above the list.
    /// </summary>
    private bool Searchable => _searchHint is not null;

    private float ListTopDip => InsetDip + (Searchable ? SearchDip : 0);
    private float Row => RowDip * _scale;
    private float ListTop => ListTopDip * _scale;
    /// <summary>
    /// At least one row tall even when the control is shorter.
    /// </summary>
    private float ViewportHeight => Math.Max(Row, Height - ListTop - InsetDip * _scale);
    private float ContentHeight => _rows.Count * Row;

    /// <summary>
    /// The upper bound is floored at 0, so a list that fits pins the scroll at 0.
    /// </summary>
    private float ClampScroll(float value) => Math.Clamp(value, 0, Math.Max(0, ContentHeight - ViewportHeight));

    /// <summary>
    /// Client coordinates shifted up by the scroll, so the result can lie outside the viewport.
    /// </summary>
    private RectangleF RowBounds(int index) =>
        new(InsetDip * _scale, ListTop + index * Row - _scroll, Width - InsetDip * _scale * 2, Row);

    /// <summary>
    /// Returns -1 for the search band, the bottom inset and space below the last row. For Y 100,
    /// list top 44, scroll 30 and 30-pixel rows: (56 + 30) / 30 = row 2.
    /// </summary>
    private int RowAt(Point point)
    {
        if (point.Y < ListTop || point.Y >= ListTop + ViewportHeight) return -1;
        var index = (int)((point.Y - ListTop + _scroll) / Row);
        return index >= 0 && index < _rows.Count ? index : -1;
    }
    private readonly Dictionary<UiFontWeight, Font> _fonts = [];

    // Preview faces are cached for the picker's lifetime per family name
    // rather than per row.
    private readonly Dictionary<string, Font?> _previewFonts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Glides a row's highlight rather than cutting it on the move.</summary>
    private readonly HoverHighlight _hot;

    private Font UiFont(UiFontWeight weight)
    {
        // Each weight's font is created once and reused.
        if (_fonts.TryGetValue(weight, out var font)) return font!;
        font = AppTypography.Create(9.75f, weight, GraphicsUnit.Point, UiFontRole.Body);
        _fonts[weight] = font;
        return font;
    }

    private Font? PreviewFont(string family)
    {
        // A family whose preview fails is cached as null too, so it is not retried.
        if (!_previewFonts.TryGetValue(family, out var font))
        {
            font = QuickFontPreview.Create(family, 11);
            _previewFonts[family] = font;
        }

        return font;
    }

    private void Choose(int index)
    {
        // Indexes of -1 or out of range, such as a click on empty space, are ignored.
        if (index >= 0 && index < _rows.Count) ItemChosen?.Invoke(_rows[index]);
    }

    /// <summary>
    /// Narrow the list: the rows whose label starts with the characters, then
    /// every row that holds them, the focus on the first because Enter picks it.
    /// </summary>
    private void Refilter()
    {
        // Trimming makes a whitespace-only query show the whole list, while _query keeps the
        // spaces.
        var query = _query.Trim();
        if (query.Length == 0)
        {
            _rows = [.. _items];
            // IndexOf compares records by value, so focus returns to the first row equal to the
            // selected item.
            _focus = _selectedItem is null ? 0 : Math.Max(0, _rows.IndexOf(_selectedItem));
        }
        else
        {
            // Prefix matches come first and substring-only matches after, each in their original
            // order and none repeated; for "ar", "Arial" precedes "Candara".
            _rows = [.. _items.Where(item => item.Label.StartsWith(query, StringComparison.OrdinalIgnoreCase)),
                .. _items.Where(item => !item.Label.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                    && item.Label.Contains(query, StringComparison.OrdinalIgnoreCase))];
            // A custom row offered for the query goes on top.
            var custom = _custom?.Invoke(query);
            if (custom is not null) _rows.Insert(0, custom);
            _focus = 0;
        }

        // With a query the highlight follows focus so the row Enter will pick shows; clearing
        // hands it back to the pointer.
        _keyboard = query.Length > 0;
        _hover = -1;
        // Resetting before EnsureVisible brings the focused row in from the top.
        _scroll = 0;
        EnsureVisible(_focus);
        SyncHot(false);
        Invalidate();
        // Notifying needs a window handle, so it is skipped before one exists.
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.Reorder, -1);
    }

    /// <summary>
    /// Scrolls the least amount needed: a row above aligns to the top, a row below to the bottom.
    /// With 30-pixel rows, a 240-pixel viewport and scroll 0, row 8 sets the scroll to 30.
    /// </summary>
    private void EnsureVisible(int index)
    {
        if (index < 0 || index >= _rows.Count) return;
        var top = index * Row;
        if (top < _scroll) _scroll = top;
        else if (top + Row > _scroll + ViewportHeight) _scroll = top + Row - ViewportHeight;
        _scroll = ClampScroll(_scroll);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Claiming these keys sends them to OnKeyDown rather than to the parent's focus movement
        // or default button.
        return (keyData & Keys.KeyCode) switch
        {
            Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End or Keys.Enter or Keys.Back => true,
            _ => base.IsInputKey(keyData)
        };
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        // One page is the whole rows visible minus one, at least one; a 240-pixel viewport of
        // 30-pixel rows pages by 7.
        var page = Math.Max(1, (int)(ViewportHeight / Row) - 1);
        var target = eventArgs.KeyCode switch
        {
            Keys.Up => _focus - 1,
            Keys.Down => _focus + 1,
            Keys.PageUp => _focus - page,
            Keys.PageDown => _focus + page,
            Keys.Home when !Searchable || _query.Length == 0 => 0,
            Keys.End when !Searchable || _query.Length == 0 => _rows.Count - 1,
            _ => (int?)null
        };

        // Ignored on an empty list, where the clamp range would be invalid.
        if (target is { } index && _rows.Count > 0)
        {
            // Clamped rather than wrapped, so Up on row 0 stays put.
            _focus = Math.Clamp(index, 0, _rows.Count - 1);
            _keyboard = true;
            EnsureVisible(_focus);
            SyncHot(false);
            Invalidate();
            eventArgs.Handled = true;
        }
        else if (eventArgs.KeyCode == Keys.Enter)
        {
            // The pointer also moves focus, so Enter picks whichever row shows the highlight.
            Choose(_focus);
            eventArgs.Handled = true;
        }
        else if (eventArgs.KeyCode == Keys.Back && _query.Length > 0)
        {
            // Backspace on an empty query is left unhandled.
            _query = _query[..^1];
            Refilter();
            eventArgs.Handled = true;
        }
    }

    protected override void OnKeyPress(KeyPressEventArgs eventArgs)
    {
        base.OnKeyPress(eventArgs);
        // Control characters such as Enter, Backspace and Escape never enter the query, which
        // stops at 48 characters.
        if (!Searchable || char.IsControl(eventArgs.KeyChar) || _query.Length >= 48) return;
        _query += eventArgs.KeyChar;
        Refilter();
        eventArgs.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);

        // A move within the same row changes nothing unless the keyboard
        // holds the highlight.
        var row = RowAt(eventArgs.Location);
        // After keyboard movement, any pointer move takes the highlight back, even within the same
        // row.
        if (row == _hover && !_keyboard) return;
        _hover = row;
        _keyboard = false;
        // Hovering a row also moves focus to it; moving off the rows leaves focus where it was.
        if (row >= 0) _focus = row;
        Cursor = row >= 0 ? Cursors.Hand : Cursors.Default;
        SyncHot(true);
    }

    private void SyncHot(bool fade)
    {
        // Glides when fading, otherwise jumps straight to the row.
        var row = _keyboard ? _focus : _hover;
        if (fade) _hot.Set(row);
        else _hot.Jump(row);
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        base.OnMouseLeave(eventArgs);
        // Only a pointer highlight is cleared; keyboard focus is left as it is.
        if (_hover < 0) return;
        _hover = -1;
        SyncHot(true);
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        base.OnMouseUp(eventArgs);
        // The release position decides, so pressing elsewhere and releasing over a row chooses it.
        if (eventArgs.Button == MouseButtons.Left) Choose(RowAt(eventArgs.Location));
    }

    protected override void OnMouseWheel(MouseEventArgs eventArgs)
    {
        base.OnMouseWheel(eventArgs);
        // One 120-unit notch moves three rows; a Delta of -120 with 30-pixel rows scrolls down 90
        // pixels.
        var scroll = ClampScroll(_scroll - eventArgs.Delta / 120f * 3 * Row);
        // Marked handled so the parent does not scroll as well.
        if (eventArgs is HandledMouseEventArgs handled) handled.Handled = true;
        // At either end the scroll cannot change, so nothing is redrawn.
        if (Math.Abs(scroll - _scroll) < 0.5f) return;
        _scroll = scroll;
        _hover = RowAt(eventArgs.Location);
        if (_hover >= 0) _focus = _hover;

        // The rows move under the pointer, so the highlight jumps rather than glides.
        SyncHot(fade: false);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hot.Dispose();

            foreach (var font in _fonts.Values) font.Dispose();
            // Failed preview families are cached as null and skipped.
            foreach (var font in _previewFonts.Values) font?.Dispose();
            _fonts.Clear();
            _previewFonts.Clear();
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        var graphics = eventArgs.Graphics;
        graphics.Clear(BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        if (Searchable) PaintSearch(graphics);

        var state = graphics.Save();
        // Clipping stops partly scrolled rows from drawing over the search box or the bottom
        // inset.
        graphics.SetClip(new RectangleF(0, ListTop, Width, ViewportHeight));
        var first = Math.Max(0, (int)(_scroll / Row));
        // On an empty list last is -1, so no rows are painted.
        var last = Math.Min(_rows.Count - 1, (int)((_scroll + ViewportHeight) / Row));
        for (var index = first; index <= last; index++) PaintRow(graphics, index);
        graphics.Restore(state);

        if (_rows.Count == 0)
        {
            const string empty = "No matches";
            AppTypography.DrawText(graphics, empty, UiFont(UiFontWeight.Regular), Rectangle.Round(
                new RectangleF(0, ListTop, Width, Math.Min(ViewportHeight, Row * 2))),
                _theme.MutedText, StringAlignment.Center, StringAlignment.Center, false);
        }

        PaintThumb(graphics);
    }

    private void PaintSearch(Graphics graphics)
    {
        // The search box is one row tall, at the same insets as the list.
        var cell = new RectangleF(InsetDip * _scale, InsetDip * _scale, Width - InsetDip * _scale * 2, RowDip * _scale);
        using (var path = GaldaVioSurfacePanel.CreateRoundedPath(cell, 7 * _scale))
        {
            using var brush = new SolidBrush(_theme.Input);
            graphics.FillPath(brush, path);
            // The outline shows the focus ring only while the control has focus.
            using var pen = new Pen(Focused ? _theme.FocusRing : _theme.InputOutline, Math.Max(1, _scale));
            graphics.DrawPath(pen, path);
        }

        // A small spyglass leading the box, and what is typed into it after it.
        var glass = new PointF(cell.Left + 13 * _scale, cell.Top + cell.Height / 2 - .5f * _scale);
        using (var pen = new Pen(_theme.MutedText, 1.4f * _scale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            var radius = 4 * _scale;
            graphics.DrawEllipse(pen, glass.X - radius, glass.Y - radius, radius * 2, radius * 2);
            graphics.DrawLine(pen, glass.X + radius * .72f, glass.Y + radius * .72f,
                glass.X + radius * 1.55f, glass.Y + radius * 1.55f);
        }

        var textArea = new RectangleF(cell.Left + 26 * _scale, cell.Top, cell.Width - 32 * _scale, cell.Height);
        var font = UiFont(UiFontWeight.Regular);
        if (_query.Length == 0)
        {
            // The hint appears only while nothing is typed.
            AppTypography.DrawText(graphics, _searchHint, font, Rectangle.Round(textArea),
                _theme.MutedText, StringAlignment.Near, StringAlignment.Center, false);
            return;
        }

        AppTypography.DrawText(graphics, _query, font, Rectangle.Round(textArea),
            _theme.Text, StringAlignment.Near, StringAlignment.Center, false);

        // Measuring with generic-typographic metrics leaves the bar sitting just
        // past the last character, kept inside the text area.
        var width = Math.Min(textArea.Width - 2 * _scale,
            graphics.MeasureString(_query, font, PointF.Empty, StringFormat.GenericTypographic).Width);
        using var caret = new Pen(_theme.Accent, Math.Max(1, 1.2f * _scale));
        var at = textArea.Left + width + 1.5f * _scale;
        graphics.DrawLine(caret, at, textArea.Top + textArea.Height * 0.28f,
            at, textArea.Bottom - textArea.Height * 0.28f);
    }

    private void PaintRow(Graphics graphics, int index)
    {
        var cell = RowBounds(index);
        var item = _rows[index];
        // Only the exact instance passed as selected gets the tint and check mark.
        var selected = ReferenceEquals(item, _selectedItem);
        var level = _hot.Level(index);

        if (level > 0 || selected)
        {
            var fill = cell;
            fill.Inflate(0, -1 * _scale);
            // Unselected rows fade from transparent hover colour to full hover by level; the
            // selected row starts halfway toward hover, so it keeps a tint at level 0.
            var color = UiMotion.Blend(
                selected ? UiMotion.Blend(BackColor, _theme.ButtonHover, 0.55f)
                    : Color.FromArgb(0, _theme.ButtonHover),
                _theme.ButtonHover,
                level);
            using var path = GaldaVioSurfacePanel.CreateRoundedPath(fill, 6 * _scale);
            using var brush = new SolidBrush(color);
            graphics.FillPath(brush, path);
        }

        // A row with a preview family renders in that face, falling back to the
        // UI font when the face cannot be created.
        var rendered = item.PreviewFamily is { } family ? PreviewFont(family) ?? UiFont(item.Weight) : UiFont(item.Weight);
        // The label's width leaves room at the right for the check mark.
        var label = new RectangleF(cell.Left + 10 * _scale, cell.Top, cell.Width - SearchDip * _scale, cell.Height);
        AppTypography.DrawText(graphics, item.Label, rendered, Rectangle.Round(label),
            _theme.Text, StringAlignment.Near, StringAlignment.Center, false);

        if (selected)
        {
            // A three-point check drawn in the accent colour 15 scaled pixels from the row's right
            // edge.
            var mark = new PointF(cell.Right - 15 * _scale, cell.Top + cell.Height / 2);
            using var pen = new Pen(_theme.Accent, 1.7f * _scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            graphics.DrawLines(pen,
            [
                new PointF(mark.X - 4.2f * _scale, mark.Y + .2f * _scale),
                new PointF(mark.X - 1.2f * _scale, mark.Y + 3.2f * _scale),
                new PointF(mark.X + 4.4f * _scale, mark.Y - 3.4f * _scale)
            ]);
        }

        // The divider is hidden while a query filters the list.
        if (item.DividerAfter && _query.Length == 0 && index < _rows.Count - 1)
        {
            using var pen = new Pen(_theme.Divider, Math.Max(1, _scale));
            var y = cell.Bottom - .5f * _scale;
            graphics.DrawLine(pen, cell.Left + 8 * _scale, y, cell.Right - 8 * _scale, y);
        }
    }

    private void PaintThumb(Graphics graphics)
    {
        var content = ContentHeight;
        var viewport = ViewportHeight;
        // No thumb while the content fits within half a pixel.
        if (content <= viewport + .5f) return;

        // The thumb is proportional with a 24-pixel minimum; a 240-pixel viewport over 480 pixels
        // gives 120, and scrolling 120 of the 240 possible puts it 60 pixels below the list top.
        var length = Math.Max(24 * _scale, viewport * viewport / content);
        var top = ListTop + (viewport - length) * (_scroll / (content - viewport));
        using var path = GaldaVioSurfacePanel.CreateRoundedPath(new RectangleF(Width - 4.5f * _scale, top, 3 * _scale, length), 1.5f * _scale);
        using var brush = new SolidBrush(UiMotion.Blend(BackColor, _theme.Text, 0.28f));
        graphics.FillPath(brush, path);
    }

    // Exposed as a list so a screen reader can walk the rows.
    #region Accessibility

    protected override AccessibleObject CreateAccessibilityInstance() => new ListAccessibleObject(this);

    /// <summary>
    /// Children come from the current rows each time they are asked for.
    /// </summary>
    private sealed class ListAccessibleObject(QuickListView owner) : ControlAccessibleObject(owner)
    {
        public override int GetChildCount() => owner._rows.Count;

        public override AccessibleObject? GetChild(int index) =>
            index < 0 || index >= owner._rows.Count ? null : new RowAccessibleObject(owner, index);
    }

    /// <summary>
    /// Holds a row index, not an item, and reads the current rows at that index on every query.
    /// </summary>
    private sealed class RowAccessibleObject(QuickListView owner, int index) : AccessibleObject
    {
        public override string Name => owner._rows[index].Label;
        public override AccessibleRole Role => AccessibleRole.ListItem;
        public override AccessibleObject? Parent => owner.AccessibilityObject;

        /// <summary>
        /// Screen coordinates including the scroll, so a scrolled-out row reports bounds outside
        /// the list.
        /// </summary>
        public override Rectangle Bounds => owner.RectangleToScreen(Rectangle.Round(owner.RowBounds(index)));

        public override AccessibleStates State =>
            AccessibleStates.Selectable | (ReferenceEquals(owner._rows[index], owner._selectedItem) ? AccessibleStates.Selected : AccessibleStates.None);

        public override string DefaultAction => "Choose";

        /// <summary>
        /// Acts like Enter or a click on that row.
        /// </summary>
        public override void DoDefaultAction() => owner.Choose(index);
    }

    #endregion
}
