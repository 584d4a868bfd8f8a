/*
 * Draws a borderless, topmost pop-up list that opens just above an anchor rectangle and raises
 * Picked with the key of the row the user clicks or confirms with Enter or Space. Callers give it
 * rows through SetRows, then call ShowAbove, which creates the handle, lays the rows out and
 * scrolls the selected row into view. LayoutMenu and MeasureWidth fill _bounds and _detailWidths
 * with one entry per row, and painting, hit-testing and keyboard moves read those lists by row
 * index. Scrolling shifts every row by _scroll. The menu closes when it loses activation or when
 * Escape is pressed.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

sealed class RecordingStartAudioMenu : Form
{
    readonly Color _surface, _ink, _mutedInk, _hoverFill, _accent, _accentText;
    readonly Font _captionFont;
    readonly HoverHighlight _hoverFade;
    Rectangle _anchor;
    /// <summary>
    /// Offset in pixels between content and client coordinates, kept between 0 and MaxScroll.
    /// </summary>
    float _scroll;
    float _contentHeight;
    /// <summary>
    /// Each row's rectangle in unscrolled content coordinates, in the same order as _rows;
    /// LayoutMenu rebuilds it.
    /// </summary>
    readonly List<RectangleF> _bounds = new();
    /// <summary>
    /// One measured detail width per row, filled by MeasureWidth; 0 when the row has no detail
    /// text.
    /// </summary>
    readonly List<float> _detailWidths = new();
    IReadOnlyList<RecordingStartMenuRow> _rows = Array.Empty<RecordingStartMenuRow>();
    Func<object, bool> _isSelected = _ => false;
    /// <summary>
    /// -1 means no row is hovered.
    /// </summary>
    int _hover = -1;

    public RecordingStartAudioMenu(EditorThemePalette theme, Color surface, Color ink, Color mutedInk, Color hoverFill, string title)
    {
        _surface = surface;
        _ink = ink;
        _mutedInk = mutedInk;
        _hoverFill = hoverFill;
        _accent = theme.Accent;
        _accentText = theme.AccentText;
        _captionFont = AppTypography.Create(8.25f, UiFontWeight.SemiBold, GraphicsUnit.Point, UiFontRole.Body);
        // The callback maps a row index to its scrolled rectangle grown by 1 px, and to an empty
        // rectangle for -1 or any index outside the laid-out rows.
        _hoverFade = new HoverHighlight(this, 20f, index =>
            index >= 0 && index < _bounds.Count
                ? Rectangle.Inflate(Rectangle.Ceiling(OnScreen(_bounds[index])), 1, 1)
                : Rectangle.Empty);
        Text = title;
        AccessibleName = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = surface;
        Font = AppTypography.Create(9, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
    }

    public event Action<object?>? Picked;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000;
            cp.ExStyle |= 0x00000080;
            return cp;
        }
    }

    float DpiScale => DeviceDpi / 96f;
    /// <summary>
    /// For example, 500 px of content in a 420 px window gives 80; the value is 0 whenever the
    /// content fits.
    /// </summary>
    float MaxScroll => Math.Max(0f, _contentHeight - Height);

    /// <summary>
    /// Hover is reset because old indices may not match the new rows. Without a handle, layout
    /// waits for ShowAbove.
    /// </summary>
    public void SetRows(IReadOnlyList<RecordingStartMenuRow> rows, Func<object, bool> isSelected)
    {
        _rows = rows;
        _isSelected = isSelected;
        _hover = -1;
        _hoverFade.Jump(-1);
        if (IsHandleCreated) LayoutMenu();
    }

    public void ShowAbove(Form owner, Rectangle anchor)
    {
        Owner = owner;
        _anchor = anchor;
        // The DWM call below needs the window handle, so it is created before that call.
        CreateHandle();
        // Ask DWM for rounded window corners (DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_ROUND).
        var cornerPreference = 2;
        NativeMethods.DwmSetWindowAttribute(Handle, 33u, ref cornerPreference, 4);
        LayoutMenu();
        // Open scrolled so the checked row is in view.
        var selectedIndex = IndexOfSelected();
        // Places the selected row's bottom 12 px above the window bottom; for example, a bottom of
        // 500 in a 420 px window gives 92, then it is clamped to MaxScroll.
        if (selectedIndex >= 0) _scroll = Math.Clamp(_bounds[selectedIndex].Bottom - Height + 12f * DpiScale, 0f, MaxScroll);
        Show(owner);
    }

    /// <summary>
    /// Rows stack from y = 8 with a 2 px gap; a caption after other rows gets 6 px extra. A caption
    /// followed by two rows ends at y = 108, so the content height is 114.
    /// </summary>
    void LayoutMenu()
    {
        var s = DpiScale;
        _bounds.Clear();
        _detailWidths.Clear();
        var width = MeasureWidth(s);
        float y = 8f * s;
        foreach (var row in _rows)
        {
            if (row.Caption && _bounds.Count > 0) y += 6f * s;
            var rowHeight = (row.Caption ? 26f : 34f) * s;
            _bounds.Add(new RectangleF(8f * s, y, width - 16f * s, rowHeight));
            y += rowHeight + 2f * s;
        }
        _contentHeight = y + 6f * s;

        // The menu grows upward from 14 px above the control, kept 8 px below
        // the top of the working area, between 160 and 420 px of height.
        var clearance = (int)Math.Round(14f * s);
        var work = Screen.FromRectangle(_anchor).WorkingArea;
        // With the anchor top at 900 and the working area top at 0, this gives 878, capped to 420.
        // An anchor at 100 gives 78, raised to 160 even if the menu then reaches above the working
        // area.
        var available = Math.Max(160f * s, Math.Min(420f * s, _anchor.Top - clearance - work.Top - 8f * s));
        var height = (int)Math.Ceiling(Math.Min(_contentHeight, available));
        // The upper bound never drops below the lower one, so Math.Clamp cannot throw when the
        // menu is wider than the working area.
        var left = Math.Clamp(_anchor.Left, work.Left + 8, Math.Max(work.Left + 8, work.Right - (int)width - 8));
        Bounds = new Rectangle(left, _anchor.Top - height - clearance, (int)Math.Ceiling(width), height);
        // Re-clamped because the content or the window height may have shrunk.
        _scroll = Math.Clamp(_scroll, 0f, MaxScroll);
        Invalidate();
    }

    /// <summary>
    /// Also appends each row's detail width to _detailWidths, so LayoutMenu clears that list first.
    /// Example: label 120, detail 60 (+16 gap), icon 26, padding 44 gives 266, inside the 240–380
    /// range.
    /// </summary>
    float MeasureWidth(float s)
    {
        using var graphics = CreateGraphics();
        var widest = 0f;
        foreach (var row in _rows)
        {
            var detailWidth = row.Detail == null
                ? 0f
                : Math.Min(AppTypography.MeasureSingleLine(graphics, row.Detail, Font).Width, 150f * s);
            _detailWidths.Add(detailWidth);
            var labelWidth = AppTypography.MeasureSingleLine(graphics, row.Label, row.Caption ? _captionFont : Font).Width;
            widest = Math.Max(widest, labelWidth + (detailWidth > 0f ? detailWidth + 16f * s : 0f) +
                                      (row.Icon == null ? 0f : 26f * s));
        }
        return Math.Clamp(widest + 44f * s, 240f * s, 380f * s);
    }

    /// <summary>
    /// Converts content coordinates to client coordinates by subtracting the scroll offset.
    /// </summary>
    RectangleF OnScreen(RectangleF bounds) => new(bounds.X, bounds.Y - _scroll, bounds.Width, bounds.Height);

    /// <summary>
    /// Rows without a key are never tested.
    /// </summary>
    int IndexOfSelected()
    {
        for (var index = 0; index < _rows.Count; index++)
            if (_rows[index].Key is { } key && _isSelected(key)) return index;
        return -1;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        MotionTransitions.PrepareOpen(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        PopupMotion.PopIn(this);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Close is posted so that it runs after the deactivate handler returns.
        BeginInvoke(Close);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        var s = DpiScale;
        graphics.Clear(_surface);
        using (var border = new Pen(Color.FromArgb(36, _hoverFill), 1f))
            graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // Both counts bound the loop because SetRows can replace the rows before layout has
        // rebuilt _bounds.
        for (var index = 0; index < _rows.Count && index < _bounds.Count; index++)
        {
            var bounds = OnScreen(_bounds[index]);
            if (bounds.Bottom < 0 || bounds.Top > Height) continue;
            DrawRow(graphics, index, bounds, s);
        }
        if (MaxScroll > 0)
        {
            var track = Height - 16f * s;
            // Thumb length scales with the visible fraction; with a 420 px window and 840 px of
            // content, the track is 404 and the thumb is 202, with a floor of 24.
            var thumbH = Math.Max(24f * s, track * Height / _contentHeight);
            var thumbTop = 8f * s + (track - thumbH) * (_scroll / MaxScroll);
            using var thumbPath = GaldaVioSurfacePanel.CreateRoundedPath(new RectangleF(Width - 6f * s, thumbTop, 3f * s, thumbH), 1.5f * s);
            using var brush = new SolidBrush(Color.FromArgb(70, _hoverFill));
            graphics.FillPath(brush, thumbPath);
        }
    }

    void DrawRow(Graphics graphics, int index, RectangleF bounds, float s)
    {
        var row = _rows[index];
        if (row.Caption)
        {
            // The caption style of the editor's picker menus: small, muted.
            AppTypography.DrawText(graphics, row.Label, _captionFont,
                Rectangle.Round(new RectangleF(bounds.X + 8f * s, bounds.Y, bounds.Width - 16f * s, bounds.Height)),
                _mutedInk, StringAlignment.Near, StringAlignment.Far, false, true);
            return;
        }
        var selected = row.Key is { } key && _isSelected(key);
        // Rows without a key never show hover. The hover level scales the fill alpha up to 20.
        var hoverLevel = row.Key == null ? 0f : _hoverFade.Level(index);
        if (selected || hoverLevel > 0f)
        {
            using var path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, 8f * s);
            using var chip = new SolidBrush(selected ? _accent : Color.FromArgb((int)Math.Round(20f * hoverLevel), _hoverFill));
            graphics.FillPath(chip, path);
        }
        var x = bounds.X + 10f * s;
        if (row.Icon is { } icon)
        {
            var size = 18f * s;
            graphics.DrawImage(icon, new RectangleF(x, bounds.Y + (bounds.Height - size) / 2f, size, size));
            x += 26f * s;
        }
        var detailWidth = index < _detailWidths.Count ? _detailWidths[index] : 0f;
        // Selected rows use the accent text colour, rows without a key use muted ink, and all
        // other rows use normal ink.
        var color = selected ? _accentText : row.Key == null ? _mutedInk : _ink;
        // The label stops 12 px short of the right-aligned detail column.
        var rightEdge = bounds.Right - 10f * s - (detailWidth > 0f ? detailWidth + 12f * s : 0f);
        AppTypography.DrawText(graphics, row.Label, Font,
            Rectangle.Round(new RectangleF(x, bounds.Y, Math.Max(0f, rightEdge - x), bounds.Height)),
            color, StringAlignment.Near, StringAlignment.Center, false, true);
        if (row.Detail is { } detail && detailWidth > 0f)
            AppTypography.DrawText(graphics, detail, Font,
                Rectangle.Round(new RectangleF(bounds.Right - 10f * s - detailWidth, bounds.Y, detailWidth, bounds.Height)),
                selected ? UiMotion.Blend(_accentText, _accent, 0.3f) : _mutedInk, StringAlignment.Far, StringAlignment.Center, false, true);
    }

    /// <summary>
    /// Returns the first row with a key whose scrolled rectangle contains the point, so captions
    /// and rows without a key cannot be hovered or picked.
    /// </summary>
    int HitTest(Point point)
    {
        for (var index = 0; index < _bounds.Count; index++)
            if (_rows[index].Key != null && OnScreen(_bounds[index]).Contains(point)) return index;
        return -1;
    }

    /// <summary>
    /// Wheel and keyboard changes call Jump, and mouse movement calls Set.
    /// </summary>
    void SetHover(int index, bool jump)
    {
        if (index == _hover) return;
        _hover = index;
        Cursor = index < 0 ? Cursors.Default : Cursors.Hand;
        if (jump) _hoverFade.Jump(index);
        else _hoverFade.Set(index);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHover(HitTest(e.Location), jump: false);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(-1, jump: false);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (MaxScroll <= 0) return;
        // One notch (delta 120) moves three 36 px rows, 108 px at 96 DPI; a positive delta scrolls
        // toward the top.
        _scroll = Math.Clamp(_scroll - e.Delta / 120f * 3f * 36f * DpiScale, 0f, MaxScroll);
        // The content moved under a still cursor, so the hovered row is found again.
        SetHover(HitTest(PointToClient(Cursor.Position)), jump: true);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left)
        {
            var index = HitTest(e.Location);
            // Only raises Picked; the menu stays open unless the handler closes it.
            if (index >= 0) Picked?.Invoke(_rows[index].Key);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
        {
            Close();
            return;
        }
        if (e.KeyCode is Keys.Up or Keys.Down)
        {
            MoveHover(e.KeyCode == Keys.Down ? 1 : -1);
            e.Handled = true;
            return;
        }
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            // Enter and Space do nothing until a row is hovered.
            if (_hover >= 0)
            {
                Picked?.Invoke(_rows[_hover].Key);
                e.Handled = true;
            }
        }
    }

    void MoveHover(int step)
    {
        var start = IndexOfSelected();
        // Starts from the hovered row, else the selected row, else just outside the list, so Down
        // reaches the first row and Up reaches the last.
        var index = _hover >= 0 ? _hover : start >= 0 ? start : step > 0 ? -1 : _rows.Count;
        // Steps over rows without a key; at either end it stops without wrapping.
        do index += step;
        while (index >= 0 && index < _rows.Count && _rows[index].Key == null);
        if (index < 0 || index >= _rows.Count) return;
        var bounds = _bounds[index];
        var pad = 8f * DpiScale;
        // Scrolls just enough to keep the row 8 px inside the top or bottom edge.
        if (bounds.Top - _scroll < pad) _scroll = Math.Max(0f, bounds.Top - pad);
        else if (bounds.Bottom - _scroll > Height - pad) _scroll = Math.Min(MaxScroll, bounds.Bottom - Height + pad);
        SetHover(index, jump: true);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hoverFade.Dispose();
            _captionFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
