/*
 * Shows a list of choices as an owner-drawn ListBox hosted inside a ToolStripDropDown, then
 * reports the picked index through a callback. The constructor sizes the list for the given DPI,
 * fills and pre-selects it, and wires its mouse and keyboard events. Pointer moves go through
 * SetHover to the HoverGlide and through UpdateFitTip for clipped text. A left click on an item or
 * Enter goes to CommitChoice, which closes the popup before invoking the callback. DrawChoice
 * paints each row using the same RowHighlight geometry as the hover band.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

// Owner-drawn custom dropdown surface used by the annotation toolbar.
// Hosting a fully owner-drawn ListBox inside a thin ToolStripDropDown gives one border,
// one theme-matched surface and deterministic keyboard/mouse selection.
internal sealed class AnnotationEditorChoicePopup : ToolStripDropDown
{
    /// <summary>
    /// Fills the strip with the given background unless AeroGlass.PaintBehind reports it painted,
    /// then strokes a rounded outline in the border colour.
    /// </summary>
    private sealed class ChoicePopupRenderer(Color background, Color border) : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs eventArgs)
        {
            // Glass windows paint their own backdrop instead of the opaque fill.
            if (AeroGlass.PaintBehind(eventArgs.ToolStrip, eventArgs.Graphics)) return;
            using var fill = new SolidBrush(background);
            eventArgs.Graphics.FillRectangle(fill, eventArgs.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs eventArgs)
        {
            // A strip one pixel wide or high would give an empty or negative outline rectangle, so
            // no border is drawn then, nor on glass windows.
            if (eventArgs.ToolStrip.Width <= 1 || eventArgs.ToolStrip.Height <= 1
                || AeroGlass.IsGlassWindow(eventArgs.ToolStrip)) return;
            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The scale never drops below 1; at 144 DPI it is 1.5, giving a 12 px corner radius
            // and a 1.5 px pen.
            float dpiScale = Math.Max(1f, eventArgs.ToolStrip.DeviceDpi / 96f);
            using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(
                new RectangleF(.5f, .5f, eventArgs.ToolStrip.Width - 1f,
                    eventArgs.ToolStrip.Height - 1f),
                8f * dpiScale);
            using var outline = new Pen(border, Math.Max(1f, dpiScale));
            eventArgs.Graphics.DrawPath(outline, path);
        }
    }

    private readonly ListBox _list;
    private readonly Action<int> _choose;
    private readonly Color _selection;
    private readonly Func<object, Font>? _fontProvider;
    private readonly UiPaintCache _paint = new();
    private readonly HoverGlide _hover;   // owns the eased hover state + pointer scheduling
    private readonly int _dpi;            // row inset / corner radius scale with this
    private int _tipIndex = -1;           // last hovered item the fit-tip probed (-1 = none)

    public AnnotationEditorChoicePopup(
        object[] items,
        int selected,
        Font font,
        Color background,
        Color foreground,
        Color selection,
        int width,
        int dpi,
        Action<int> choose,
        Func<object, Font>? fontProvider)
    {
        _choose = choose;
        _fontProvider = fontProvider;
        _selection = selection;
        // Padding is at least 4 px; at 144 DPI it is 4 * 144 / 96 = 6.
        Padding = new Padding(Math.Max(4, 4 * dpi / 96));
        BackColor = background;
        // The border colour sits 22% of the way from the background toward the foreground.
        Renderer = new ChoicePopupRenderer(background, UiMotion.Blend(background, foreground, .22f));
        AeroGlass.AttachPopup(this, () => AeroGlass.Palette(background.GetBrightness() < 0.5f));

        // Uses a 0.35 brightness cutoff for the dark flag, stricter than the 0.5 cutoff passed to
        // the glass palette above.
        Opened += (_, _) => PopupMotion.RoundDropDown(
            this, background.GetBrightness() < 0.35f, 8f);

        _list = new ListBox
        {
            BorderStyle = BorderStyle.None,
            DrawMode = DrawMode.OwnerDrawFixed,
            IntegralHeight = false,
            Font = font,
            BackColor = background,
            ForeColor = foreground,
            ItemHeight = Math.Max(24, 28 * dpi / 96),
            Width = width,
            Height = Math.Min(320 * dpi / 96,
                Math.Max(1, items.Length) * Math.Max(24, 28 * dpi / 96)),
            AccessibleName = "Choose an option",
            HorizontalScrollbar = true
        };
        _dpi = dpi;
        _hover = new HoverGlide(_list, area => UiMotion.Invalidate(_list, Rectangle.Ceiling(area), false));
        // The update bracket batches the item add and the initial selection into a single repaint.
        _list.BeginUpdate();
        _list.Items.AddRange(items);
        // Clamps the caller's index: 7 with 3 items selects 2, -1 selects 0, and an empty list
        // selects nothing.
        _list.SelectedIndex = items.Length == 0
            ? -1
            : Math.Clamp(selected, 0, items.Length - 1);
        _list.EndUpdate();
        _list.DrawItem += DrawChoice;
        _list.MouseMove += (_, args) =>
        {
            int hovered = _list.IndexFromPoint(args.Location);
            SetHover(hovered);
            UpdateFitTip(hovered);
        };
        // The hover is recomputed after the wheel message has scrolled the list, so IndexFromPoint
        // sees the new offset. The disposed check covers a popup closed before the deferred call
        // runs.
        _list.MouseWheel += (_, _) =>
        {
            _list.BeginInvoke(() =>
            {
                if (!_list.IsDisposed)
                    SetHover(_list.IndexFromPoint(_list.PointToClient(Cursor.Position)));
            });
        };
        // Clearing _tipIndex lets re-entering the same item probe its fit-tip again.
        _list.MouseLeave += (_, _) => { SetHover(-1); _tipIndex = -1; ModernFitTip.Hide(_list); };

        _list.MouseClick += (_, args) =>
        {
            // Clicks below the last item hit no index and are ignored.
            if (args.Button == MouseButtons.Left && _list.IndexFromPoint(args.Location) >= 0)
                CommitChoice();
        };
        // Enter commits and Escape closes; both suppress the key press so it goes no further.
        _list.KeyDown += (_, args) =>
        {
            if (args.KeyCode == Keys.Enter)
            {
                CommitChoice();
                args.SuppressKeyPress = true;
            }
            else if (args.KeyCode == Keys.Escape)
            {
                Close();
                args.SuppressKeyPress = true;
            }
        };

        // AutoSize is off so the host keeps exactly the list's size, and the drop-down sizes
        // around it.
        var host = new ToolStripControlHost(_list)
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            AutoSize = false,
            Size = _list.Size
        };
        Items.Add(host);
    }

    // The tooltip only surfaces when an item's text is actually clipped
    // and renders as ModernFitTip rather than the system ToolTip.
    private void UpdateFitTip(int index)
    {
        // Repeated moves within one row skip re-measuring and keep the shown tip.
        if (index == _tipIndex) return;
        _tipIndex = index;
        ModernFitTip.Hide(_list);
        if (index < 0) return;
        string text = Convert.ToString(_list.Items[index], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        using (Graphics g = _list.CreateGraphics())
        {
            var font = _fontProvider?.Invoke(_list.Items[index]) ?? _list.Font;
            // 10 px of row inset on each side, matching the item's own text inset.
            int inset = _list.ClientSize.Width - (20 * _list.DeviceDpi / 96);
            if (AppTypography.MeasureSingleLine(g, text, font).Width > inset)
                ModernFitTip.Show(_list, text);
        }
    }

    private void SetHover(int index)
    {
        // Any index outside the items, including -1 from a miss, ends the hover.
        if (index < 0 || index >= _list.Items.Count)
        {
            _hover.Leave();
            return;
        }
        // The row rectangle is passed as a lambda, so it is computed from the current scroll
        // position when needed.
        _hover.MoveTo(index, () => RowHighlight(_list.GetItemRectangle(index)), false);
    }

    // One definition of the rounded row highlight rect, shared by the eased hover
    // paint and the selection fill; it keeps a small gutter on each side.
    private RectangleF RowHighlight(Rectangle row)
    {
        // At 144 DPI the gutter is 4.5, so a 200x42 row at the top becomes (4.5, 1, 191, 40). The
        // width and height never fall below 1.
        float inset = 3f * _dpi / 96f;
        return new RectangleF(row.Left + inset, row.Top + 1f,
            Math.Max(1f, row.Width - (inset * 2f)), Math.Max(1f, row.Height - 2f));
    }

    public void FocusChoices() => _list.Focus();

    private void CommitChoice()
    {
        // Nothing happens without a selection. The index is read first, and Close runs before the
        // callback, so the popup is already closing when the caller acts.
        if (_list.SelectedIndex < 0) return;
        int index = _list.SelectedIndex;
        Close();
        _choose(index);
    }

    protected override void Dispose(bool disposing)
    {
        // Managed helpers are only released on an explicit dispose, not from the finalizer path.
        if (disposing)
        {
            _hover.Reset();
            _paint.Dispose();
        }
        base.Dispose(disposing);
    }

    private void DrawChoice(object? sender, DrawItemEventArgs args)
    {
        // An empty ListBox can raise DrawItem with index -1; there is nothing to paint then.
        if (args.Index < 0) return;
        bool selected = (args.State & DrawItemState.Selected) != 0;
        bool highContrast = SystemInformation.HighContrast;
        var foreground = highContrast
            ? (selected ? SystemColors.HighlightText : SystemColors.WindowText)
            : _list.ForeColor;
        if (highContrast)
        {
            // Windows HC has no gradient/tinted fill.  The system selection pair is both
            // the accessible cue and the shape: no rounded fill, glow or decorative rule.
            var background = selected ? SystemColors.Highlight : SystemColors.Window;
            args.Graphics.FillRectangle(_paint.Brush(background), args.Bounds);
        }
        else
        {
            // Save, clip and Restore confine the anti-aliased fill and the hover band to this row,
            // then restore the clip and smoothing mode.
            args.Graphics.FillRectangle(_paint.Brush(_list.BackColor), args.Bounds);
            float radius = 6f * _dpi / 96f;
            var state = args.Graphics.Save();
            args.Graphics.SetClip(args.Bounds, CombineMode.Intersect);
            if (selected)
            {
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(
                    RowHighlight(args.Bounds), radius);
                args.Graphics.FillPath(_paint.Brush(_selection), path);
            }
            else
            {
                // The eased hover band is painted with a tint halfway to the selection colour.
                _hover.Paint(args.Graphics, PointF.Empty, _list.ClientSize,
                    UiMotion.Blend(_list.BackColor, _selection, .50f), radius);
            }
            args.Graphics.Restore(state);
        }

        // The text sits 10 px from each row edge, and ends with an ellipsis-free single line
        // chosen by DrawText's flags.
        string text = Convert.ToString(_list.Items[args.Index], System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        AppTypography.DrawText(
            args.Graphics,
            text,
            _fontProvider?.Invoke(_list.Items[args.Index]) ?? _list.Font,
            Rectangle.Inflate(args.Bounds, -10, 0),
            foreground,
            StringAlignment.Near,
            StringAlignment.Center,
            false,
            true);

        // The focus rectangle is drawn last so it sits above both the fill and the text.
        if ((args.State & DrawItemState.Focus) != 0)
            args.DrawFocusRectangle();
    }
}
