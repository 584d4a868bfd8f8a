/*
 * Two hand-painted welcome-screen controls: a logo drop zone and a row of up to four brand colour
 * dots. The zone gets a path from a click, from Enter or Space, or from dropping an existing file,
 * and raises FileChosen with it. The host then reports back through ShowLoading, ShowLogo or
 * ShowError, which only set fields and repaint. The swatch row edits its own colour list through
 * the colour picker or a remove badge and raises ColorsChanged after each edit. Neither control
 * paints anything until ApplyTheme has supplied a palette, and both scale their 96-DPI geometry by
 * DeviceDpi.
 */
using System.Drawing.Drawing2D;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>The brand-logo drop zone on the welcome screen: a card holding the chosen logo (or the
/// dashed "drop here" invitation), with drag-drop and keyboard access.</summary>
internal sealed class WelcomeLogoZone : Control
{
    /// <summary>
    /// The text before the bar is the label the dialog shows. The part after it is the pattern list
    /// that actually filters.
    /// </summary>
    private const string Filter = "Logos (*.png;*.jpg;*.jpeg;*.svg;*.webp;*.gif;*.bmp;*.ico)|*.png;*.jpg;*.jpeg;*.svg;*.webp;*.gif;*.bmp;*.ico";

    /// <summary>
    /// Stays null until ApplyTheme. OnPaint returns early while it is null, which also keeps it
    /// away from the fonts that ApplyTheme creates.
    /// </summary>
    private EditorThemePalette _theme;
    /// <summary>
    /// Owned by the control: ShowLogo disposes the previous bitmap when it takes a new one, and the
    /// Disposed handler frees the current one.
    /// </summary>
    private Bitmap? _thumbnail;
    /// <summary>
    /// Null means no file yet. OnPaint then draws a dashed border, the placeholder title and a
    /// muted glyph.
    /// </summary>
    private string? _fileName;
    private string? _status;
    /// <summary>
    /// Only selects the colour of the status text. ShowError sets it, and ShowLoading and ShowLogo
    /// clear it.
    /// </summary>
    private bool _error;
    /// <summary>
    /// Its Value moves toward 1 on mouse enter and toward 0 on leave. OnPaint uses it as the blend
    /// weight for the card's fill and border.
    /// </summary>
    private readonly UiTween _hoverMotion;
    /// <summary>
    /// True only while a drag that DroppedFile accepts is over the control.
    /// </summary>
    private bool _dragOver;
    private Font _titleFont;
    private Font _bodyFont;

    /// <summary>
    /// The path from a drop has been checked with File.Exists. The path from the dialog is passed
    /// on as the dialog returns it.
    /// </summary>
    public event EventHandler<string>? FileChosen;

    public WelcomeLogoZone()
    {
        // Selectable plus TabStop lets the keyboard reach the zone. ResizeRedraw is needed because
        // every shape is laid out from Width and Height.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        TabStop = true;
        AllowDrop = true;
        Cursor = Cursors.Hand;
        _hoverMotion = new UiTween(this, 0, 20f);
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Choose your logo";
        // Null-conditional because the fonts exist only after ApplyTheme and the thumbnail only
        // after ShowLogo.
        Disposed += (_, _) => { _thumbnail?.Dispose(); _titleFont?.Dispose(); _bodyFont?.Dispose(); };
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme;
        BackColor = theme.PanelBottom;
        // The old fonts are disposed before being replaced, so repeated theme changes do not pile
        // up GDI font handles.
        _titleFont?.Dispose();
        _bodyFont?.Dispose();
        _titleFont = AppTypography.Create(10f, UiFontWeight.SemiBold, GraphicsUnit.Point, UiFontRole.Body);
        _bodyFont = AppTypography.CreateLabel(9f, GraphicsUnit.Point);
        Invalidate();
    }

    /// <summary>Shows the "still reading" state before the logo is analysed.</summary>
    public void ShowLoading(string fileName)
    {
        // The previous thumbnail is kept, so an earlier logo stays visible until ShowLogo replaces
        // it.
        _fileName = fileName;
        _status = "Reading the colours…";
        _error = false;
        Invalidate();
    }

    public void ShowError(string message)
    {
        // File name and thumbnail are left as they are. Only the status line changes, and it turns
        // to the danger colour.
        _status = message;
        _error = true;
        Invalidate();
    }

    public void ShowLogo(string fileName, Bitmap thumbnail, string status)
    {
        _thumbnail?.Dispose();
        _thumbnail = thumbnail;
        _fileName = fileName;
        _status = status;
        _error = false;
        // The accessible description is updated only here, not by ShowLoading or ShowError.
        AccessibleDescription = fileName + ". " + status;
        Invalidate();
    }

    private void Browse()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = Filter,
            Title = "Choose your logo",
            RestoreDirectory = true
        };
        // The owning form is the dialog's parent. Cancelling raises nothing.
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            FileChosen?.Invoke(this, dialog.FileName);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // Focusing first makes the card draw its focused accent border while the dialog is open.
        Focus();
        Browse();
    }

    /// <summary>
    /// Marking Enter and Space as input keys delivers them to OnKeyDown instead of letting the form
    /// treat them as dialog keys.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            e.Handled = true;
            Browse();
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hoverMotion.SetTarget(1f);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverMotion.SetTarget(0f);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnDragEnter(DragEventArgs drgevent)
    {
        base.OnDragEnter(drgevent);
        // DragOver is not overridden, so the effect chosen here holds for the whole drag. A drag
        // that is not accepted shows no highlight.
        bool accepts = DroppedFile(drgevent) is not null;
        drgevent.Effect = accepts ? DragDropEffects.Copy : DragDropEffects.None;
        _dragOver = accepts;
        Invalidate();
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        _dragOver = false;
        Invalidate();
    }

    protected override void OnDragDrop(DragEventArgs drgevent)
    {
        base.OnDragDrop(drgevent);
        // The highlight is cleared and a repaint is queued before the handler runs, so the card is
        // not left highlighted while the handler reacts to the file.
        _dragOver = false;
        Invalidate();
        if (DroppedFile(drgevent) is { } path)
        {
            FileChosen?.Invoke(this, path);
        }
    }

    /// <summary>
    /// Only the first dropped item counts, and it must be an existing file: a folder fails
    /// File.Exists and yields null. The extension filter applies only to the dialog, not to drops.
    /// </summary>
    private static string? DroppedFile(DragEventArgs e)
        => e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files
           && File.Exists(files[0]) ? files[0] : null;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var theme = _theme;
        if (theme is null)
        {
            return;
        }
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // At 144 DPI this gives 1.5, so every DIP length below grows by half.
        float scale = DeviceDpi / 96f;

        // The flat card itself: a rounded, bordered panel that lifts on hover and reads as a drop
        // target while a file is dragged over it; a dashed border stands for "empty".
        RectangleF card = new(scale, scale, Width - 2f * scale, Height - 2f * scale);
        // The card is inset by one scaled pixel on each side so the border pen is not clipped at
        // the control's edges.
        using (var path = WelcomeBrandPreview.Rounded(card, 12f * scale))
        using (var fill = new SolidBrush(_dragOver ? UiMotion.Blend(theme.Input, theme.Accent, 0.16f) : UiMotion.Blend(theme.Input, theme.ButtonHover, _hoverMotion.Value)))
        {
            g.FillPath(fill, path);
            // The border is 2 scaled pixels wide when focused or during a drag, otherwise 1.25,
            // and never thinner than 1. At 96 DPI idle it is 1.25.
            using var pen = new Pen(_dragOver || Focused ? theme.Accent : UiMotion.Blend(theme.Border, theme.InputOutline, _hoverMotion.Value), Math.Max(1f, (_dragOver || Focused ? 2f : 1.25f) * scale));
            if (_fileName is null)
            {
                // A dashed border marks the empty state. Once any file name is set, even while
                // loading, it becomes solid.
                pen.DashPattern = new float[] { 4f, 3f };
            }
            g.DrawPath(pen, path);
        }

        // The mark: the logo's own thumbnail, or an upload glyph in its colours.
        var thumb = new RectangleF(14f * scale, (Height - 64f * scale) / 2f, 64f * scale, 64f * scale);
        // The mark square is 64 scaled pixels, 14 from the left and centred vertically.
        using (var thumbPath = WelcomeBrandPreview.Rounded(thumb, 10f * scale))
        using (var thumbFill = new SolidBrush(theme.PanelBottom))
        {
            g.FillPath(thumbFill, thumbPath);
            if (_thumbnail is { } image)
            {
                // The image is drawn at its own pixel size, centred rather than stretched. A 48×48
                // thumbnail in the 64 square sits 8 px in on each side, and a larger one spills
                // past the square.
                g.DrawImage(image, thumb.X + (thumb.Width - image.Width) / 2f, thumb.Y + (thumb.Height - image.Height) / 2f, image.Width, image.Height);
            }
            else
            {
                // An upload glyph made of a vertical shaft, a chevron head and an open tray. It is
                // accented once a file name is known, for example while loading.
                using var glyph = new Pen(_fileName is null ? theme.MutedText : theme.Accent, 1.8f * scale)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round,
                    LineJoin = LineJoin.Round
                };
                float cx = thumb.X + thumb.Width / 2f, cy = thumb.Y + thumb.Height / 2f;
                g.DrawLine(glyph, cx, cy - 11f * scale, cx, cy + 5f * scale);
                g.DrawLines(glyph, new[] { new PointF(cx - 6f * scale, cy - 5f * scale), new PointF(cx, cy - 11f * scale), new PointF(cx + 6f * scale, cy - 5f * scale) });
                g.DrawLines(glyph, new[] { new PointF(cx - 11f * scale, cy + 4f * scale), new PointF(cx - 11f * scale, cy + 11f * scale), new PointF(cx + 11f * scale, cy + 11f * scale), new PointF(cx + 11f * scale, cy + 4f * scale) });
            }
        }

        // The text column runs from 14 scaled pixels right of the mark to 14 from the right edge.
        // Its width is held at 1 or more.
        float textX = thumb.Right + 14f * scale;
        float textWidth = Math.Max(1f, Width - textX - 14f * scale);
        string title = _fileName ?? "Drop your logo here";
        string status = _status ?? "or click to choose a PNG, JPG or SVG file";
        float titleHeight = _titleFont.GetHeight(g);
        // The status box is 2.2 body lines tall, leaving room for a wrapped second line.
        float lineHeight = _bodyFont.GetHeight(g) * 2.2f;
        // Centres the title, the 4-pixel gap and the status box as one block, then nudges it down
        // 2. With Height 96, title 16 and status 33 at 96 DPI, the top is (96−16−4−33)/2+2 = 25.5.
        float top = (Height - titleHeight - 4f * scale - lineHeight) / 2f + 2f * scale;
        AppTypography.DrawText(g, title, _titleFont, Rectangle.Round(new RectangleF(textX, top, textWidth, titleHeight + 2f)), theme.Text, StringAlignment.Near, StringAlignment.Near, false, true);
        AppTypography.DrawText(g, status, _bodyFont, Rectangle.Round(new RectangleF(textX, top + titleHeight + 4f * scale, textWidth, lineHeight)), _error ? theme.StatusDanger : theme.MutedText, StringAlignment.Near, StringAlignment.Near, true, false);
    }
}

/// <summary>The four brand-colour dots under the welcome's logo drop zone: empty rings for the
/// swatches still to come, a small remove badge on a hovered dot, and a click to add or change a
/// colour through the colour picker.</summary>
internal sealed class WelcomeSwatchRow : Control
{
    /// <summary>
    /// Dot diameter and spacing in 96-DPI units.
    /// </summary>
    private const int DotDip = 32;
    private const int GapDip = 12;

    /// <summary>
    /// Never holds more than four colours: the setter takes four, and a colour is added only
    /// through the extra slot that SlotCount allows.
    /// </summary>
    private List<SKColor> _colors = new();
    private EditorThemePalette _theme;
    /// <summary>
    /// −1 means no dot is hovered. _hoverRemove tells whether the pointer is on that dot's badge.
    /// </summary>
    private int _hover = -1;
    private bool _hoverRemove;
    private readonly HoverHighlight _hoverFade;

    public event EventHandler? ColorsChanged;

    public WelcomeSwatchRow()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        // Maps a slot index to the area its highlight covers: the dot and its badge together plus
        // 3 px, or empty for −1.
        _hoverFade = new HoverHighlight(this, 20f, index => index < 0 ? Rectangle.Empty :
            Rectangle.Inflate(Rectangle.Ceiling(RectangleF.Union(Dot(index), RemoveBadge(index))), 3, 3));
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Brand colours";
    }

    public IReadOnlyList<SKColor> Colors
    {
        // Returns a copy, so callers cannot change the list behind the control.
        get => _colors.ToArray();
        set
        {
            // Setting colours updates the accessible text and repaints but does not raise
            // ColorsChanged.
            _colors = value.Take(4).ToList();
            AccessibleDescription = string.Join(", ", _colors.Select(Hex));
            Invalidate();
        }
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme;
        BackColor = theme.PanelBottom;
        Invalidate();
    }

    private float DpiScale => DeviceDpi / 96f;

    private RectangleF Dot(int index)
    {
        float d = DotDip * DpiScale;
        // Slot x = 2 + i·(32+12) scaled, centred vertically. At 96 DPI the fourth slot spans x 134
        // to 166.
        return new RectangleF(2f * DpiScale + index * (d + GapDip * DpiScale), (Height - d) / 2f, d, d);
    }

    private RectangleF RemoveBadge(int index)
    {
        RectangleF dot = Dot(index);
        float s = 14f * DpiScale;
        // A 14-pixel badge over the dot's top-right: 70% of its width overlaps the dot and 30% of
        // its height sits above it.
        return new RectangleF(dot.Right - s * 0.7f, dot.Top - s * 0.3f, s, s);
    }

    /// <summary>The filled dots plus the next colour slot, capped at the brand's four colours.</summary>
    private int SlotCount => Math.Min(4, _colors.Count + 1);

    private (int Index, bool Remove) HitTest(Point point)
    {
        // The badge is tested before the dot so clicks on the overlap mean remove. It counts only
        // for the hovered filled dot and only when more than one colour exists, so the last colour
        // cannot be removed.
        for (int i = 0; i < SlotCount; i++)
        {
            if (i < _colors.Count && _colors.Count > 1 && i == _hover && RemoveBadge(i).Contains(point))
            {
                return (i, true);
            }
            if (Dot(i).Contains(point))
            {
                return (i, false);
            }
        }
        return (-1, false);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var (index, remove) = HitTest(e.Location);
        // The remove badge peeks past its dot, so keep the hovered dot while the pointer is on
        // its badge.
        if (index < 0 && _hover >= 0 && RemoveBadge(_hover).Contains(e.Location))
        {
            return;
        }
        // Nothing changed, so no repaint.
        if (index == _hover && remove == _hoverRemove)
        {
            return;
        }
        bool slotChanged = index != _hover;
        _hover = index;
        _hoverRemove = remove;
        // A change of slot goes through the fade. A move between dot and badge only repaints to
        // recolour the badge.
        if (slotChanged)
        {
            _hoverFade.Set(index);
        }
        else
        {
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = -1;
        _hoverFade.Set(-1);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left || _theme is null)
        {
            return;
        }
        var (index, remove) = HitTest(e.Location);
        if (index < 0)
        {
            return;
        }
        if (remove)
        {
            // Hover is reset at once because every colour after the removed one shifts down an
            // index.
            _colors.RemoveAt(index);
            _hover = -1;
            _hoverFade.Jump(-1);
            Changed();
            return;
        }
        // Changing a dot starts from that dot's colour. Adding starts from the last colour, or
        // from steel blue when the list is empty.
        var start = index < _colors.Count ? _colors[index] : _colors.Count > 0 ? _colors[^1] : SKColors.SteelBlue;
        using var picker = new EditorColorPickerDialog(Color.FromArgb(start.Red, start.Green, start.Blue), _theme,
            index < _colors.Count ? "Change brand colour" : "Add a brand colour");
        // Cancelling leaves the colours untouched and raises nothing.
        if (picker.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }
        // Alpha is not carried over, so stored colours are opaque RGB.
        var chosen = new SKColor(picker.SelectedColor.R, picker.SelectedColor.G, picker.SelectedColor.B);
        if (index < _colors.Count)
        {
            _colors[index] = chosen;
        }
        else
        {
            _colors.Add(chosen);
        }
        Changed();
    }

    /// <summary>
    /// Runs only after user edits. The Colors setter updates the description itself without raising
    /// the event.
    /// </summary>
    private void Changed()
    {
        AccessibleDescription = string.Join(", ", _colors.Select(Hex));
        Invalidate();
        ColorsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// SKColor(255, 128, 0) gives "#FF8000".
    /// </summary>
    private static string Hex(SKColor color) => $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var theme = _theme;
        if (theme is null)
        {
            return;
        }
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = DpiScale;
        for (int i = 0; i < SlotCount; i++)
        {
            var d = Dot(i);
            float fade = _hoverFade.Level(i);
            if (i < _colors.Count)
            {
                var colour = _colors[i];
                using var brush = new SolidBrush(Color.FromArgb(colour.Red, colour.Green, colour.Blue));
                g.FillEllipse(brush, d);
                // As the fade goes from 0 to 1, the ring's alpha rises from 70 to 160 and its
                // width from 1 to 2. At 0.5 that is alpha 115 and width 1.5.
                using var ring = new Pen(Color.FromArgb((int)Math.Round(UiMotion.Lerp(70f, 160f, fade)), theme.Text), UiMotion.Lerp(1f, 2f, fade) * scale);
                g.DrawEllipse(ring, d);

                // The same more-than-one-colour rule as HitTest, so a badge is drawn only where it
                // can be clicked.
                if (fade > 0f && _colors.Count > 1)
                {
                    var badge = RemoveBadge(i);
                    Color fill = i == _hover && _hoverRemove ? theme.StatusDanger : theme.Text;
                    using var fillBrush = new SolidBrush(Color.FromArgb((int)Math.Round(255f * fade), fill));
                    g.FillEllipse(fillBrush, badge);
                    using var cross = new Pen(Color.FromArgb((int)Math.Round(255f * fade), theme.PanelBottom), 1.5f * scale);
                    // The cross arms are inset 32% of the badge width, which is 4.48 px for a 14
                    // px badge at 96 DPI.
                    float p = badge.Width * 0.32f;
                    g.DrawLine(cross, badge.Left + p, badge.Top + p, badge.Right - p, badge.Bottom - p);
                    g.DrawLine(cross, badge.Right - p, badge.Top + p, badge.Left + p, badge.Bottom - p);
                }
            }
            else
            {
                // The next slot to fill: a dashed ring and a plus, accented on hover.
                using var ring = new Pen(UiMotion.Blend(theme.InputOutline, theme.Accent, fade), 1.25f * scale) { DashPattern = new float[] { 3f, 2.5f } };
                g.DrawEllipse(ring, d);
                using var plus = new Pen(UiMotion.Blend(theme.MutedText, theme.Accent, fade), 1.6f * scale);
                float cx = d.X + d.Width / 2f, cy = d.Y + d.Height / 2f, arm = 6f * scale;
                g.DrawLine(plus, cx - arm, cy, cx + arm, cy);
                g.DrawLine(plus, cx, cy - arm, cx, cy + arm);
            }
        }
    }
}
