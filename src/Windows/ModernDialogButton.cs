/*
 * Draws a rounded, owner-painted button whose hover, press, selection and focus visuals are each
 * weighted by a UiTween. Input and focus handlers only change tween targets (and usually
 * invalidate), while OnPaint reads the tweens' current Value to compose fill, border, halo seam,
 * selection outline with check, focus ring and content. When AeroGlass reports the button as
 * rendered, the fill becomes a frost fill and the border stroke is skipped. The pane spec
 * registered in the constructor uses the same inset rounded rectangle as OnPaint. In high-contrast
 * mode, disabled and focus colors switch to system colors.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed class ModernDialogButton : Button
{
    private bool _selected;
    private readonly UiTween _hover;
    private readonly UiTween _press;
    private readonly UiTween _selection;
    private readonly UiTween _focus;
    public GaldaVioIcon? Icon { get; set; }
    public bool Selected
    {
        get => _selected;
        set
        {
            // Returning early on an unchanged value avoids retargeting the tween and raising a
            // redundant accessibility state change.
            if (_selected == value) return;
            _selected = value;
            _selection.SetTarget(value ? 1f : 0f);
            AccessibleDescription = value ? "Selected" : null;
            // The notification is sent only once the window handle exists; setting Selected before
            // that still updates state and the description.
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            Invalidate();
        }
    }

    public Color BorderColor { get; set; } = Color.FromArgb(217, 220, 229);
    public Color HoverBackColor { get; set; } = Color.FromArgb(232, 235, 243);
    public Color PressedBackColor { get; set; } = Color.FromArgb(222, 226, 237);

    public Color FocusRingColor { get; set; } = Color.FromArgb(85, 86, 217);

    /// <summary>
    /// Color.Empty means no halo, and the two uses are linked: a non-empty halo enables the hover
    /// seam in OnPaint and makes the glass pane callback return null.
    /// </summary>
    public Color HaloColor { get; set; } = Color.Empty;
    public int Radius { get; set; } = 8;
    /// <summary>Color of the <see cref="Selected"/> outline + check; defaults to white so the
    /// mark reads on the accent-filled tab.</summary>
    public Color SelectedMarkColor { get; set; } = Color.White;
    private readonly UiPaintCache _paint = new();

    public ModernDialogButton()
    {
        _hover = new UiTween(this, 0, 20f);
        _press = new UiTween(this, 0, 28f);
        _selection = new UiTween(this, 0, 18f);
        _focus = new UiTween(this, 0, 22f);
        // Paths, brushes and pens come from this cache during painting, so the cache is released
        // together with the control.
        Disposed += (_, _) => _paint.Dispose();
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
        // All drawing goes through the overrides below, and ResizeRedraw repaints on resize
        // because the rounded path depends on Width and Height.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

        AeroGlass.RegisterPane(this, () =>
        {
            // A null spec keeps haloed buttons out of the glass pane.
            if (HaloColor != Color.Empty) return null;
            // At 144 DPI, s is 1.5, so inset is 1.125 px and the default Radius of 8 becomes a 12
            // px corner.
            var s = DeviceDpi / 96f;
            float inset = 0.75f * s;    // the stroke center sits on the button's own edge
            return new GlassPaneSpec(
                new RectangleF(inset, inset, Math.Max(1, Width - inset * 2), Math.Max(1, Height - inset * 2)),
                Radius * s, GlassPaneKind.Control,
                AeroGlass.FrostFill(BackColor, 1f));
        });
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Three fallbacks are tried in order: the glass layer, then glass painted behind, and
        // otherwise the parent's backdrop.
        if (!AeroGlass.PaintLayerBehind(this, e.Graphics) && !AeroGlass.PaintBehind(this, e.Graphics)) ParentBackdrop.PaintParent(this, e.Graphics);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        OnPaintBackground(e);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var s = DeviceDpi / 96f;
        float inset = 0.75f * s;    // stroke center on the button's own edge
        // Math.Max(1, …) keeps the rectangle at least 1 px wide and high on very small buttons.
        var rect = new RectangleF(inset, inset, Math.Max(1, Width - inset * 2), Math.Max(1, Height - inset * 2));
        var path = _paint.RoundedPath(rect, Radius * s);
        var fill = UiMotion.Blend(BackColor, HoverBackColor, _hover.Value);
        // Press is blended onto the hover result, so as the press value rises it dominates over
        // hover.
        fill = UiMotion.Blend(fill, PressedBackColor, _press.Value);
        // A disabled button ignores the hover and press blend: it uses the Window system color in
        // high contrast, else BackColor at alpha 135.
        if (!Enabled) fill = SystemInformation.HighContrast ? SystemColors.Window : Color.FromArgb(135, BackColor);
        bool backdrop = AeroGlass.IsRendered(this);
        // Under glass, the frost strength is the larger of the hover and press values, so either
        // interaction makes the pane more visible.
        if (backdrop) fill = AeroGlass.FrostFill(UiMotion.Blend(HoverBackColor, PressedBackColor, _press.Value),
            Math.Max(_hover.Value, _press.Value));
        g.FillPath(_paint.Brush(fill), path);
        var border = !Enabled && SystemInformation.HighContrast ? SystemColors.GrayText : BorderColor;
        if (!backdrop)
        {
            using var stroke = new Pen(border, 1.2f * s) { LineJoin = LineJoin.Round };
            g.DrawPath(stroke, path);
        }
        var halo = HaloColor;
        if (!halo.IsEmpty && Enabled && _hover.Value > 0 && !SystemInformation.HighContrast)
        {
            // Pressing halves the halo: with hover 1 and press 1, a is 0.5, giving glow alpha
            // round(46 × 0.5) = 23 and seam alpha 40.
            float a = _hover.Value * (1 - 0.5f * _press.Value);
            // The seam sits 1.5 scaled px inside the edge, with the radius reduced to match and
            // never below 3 × s.
            var seamPath = _paint.RoundedPath(RectangleF.Inflate(rect, -1.5f * s, -1.5f * s),
                Math.Max(3 * s, (Radius - 1.5f) * s));
            var seamGlow = _paint.Pen(Color.FromArgb((int)Math.Round(46 * a), HaloColor), 3.5f * s);
            seamGlow.LineJoin = LineJoin.Round;
            g.DrawPath(seamGlow, seamPath);
            var seam = _paint.Pen(Color.FromArgb((int)Math.Round(80 * a), HaloColor), 1f * s);
            seam.LineJoin = LineJoin.Round;
            g.DrawPath(seam, seamPath);
        }
        if (_selection.Value > 0)
        {
            var selectedRect = RectangleF.Inflate(rect, -2.5f * s, -2.5f * s);
            var selectedPath = _paint.RoundedPath(selectedRect,
                Math.Max(3 * s, (Radius - 2.5f) * s));
            // The outline and the check share one alpha that tracks the selection tween; at 0.5
            // this is Math.Round(127.5) = 128. The check is centred and sized to half the shorter
            // side.
            var mark = Color.FromArgb((int)Math.Round(255 * _selection.Value), SelectedMarkColor);
            var selectedInk = _paint.Pen(mark, 2f * s);
            selectedInk.LineJoin = LineJoin.Round;
            g.DrawPath(selectedInk, selectedPath);
            float size = Math.Min(rect.Width, rect.Height) * 0.5f;
            GaldaVioIcons.Draw(g, GaldaVioIcon.Check, new RectangleF(
                rect.X + (rect.Width - size) / 2f, rect.Y + (rect.Height - size) / 2f, size, size), mark);
        }
        // The ring is drawn only while keyboard focus cues are shown and the button is enabled.
        if (_focus.Value > 0 && ShowFocusCues && Enabled)
        {
            var focusRect = RectangleF.Inflate(rect, -2.25f * s, -2.25f * s);
            var focusPath = _paint.RoundedPath(focusRect, Math.Max(3 * s, (Radius - 2) * s));
            var focusColor = SystemInformation.HighContrast ? SystemColors.Highlight : FocusRingColor;
            var focus = _paint.Pen(Color.FromArgb((int)Math.Round(255 * _focus.Value), focusColor),
                1.5f * s);
            focus.LineJoin = LineJoin.Round;
            g.DrawPath(focus, focusPath);
        }
        // The icon is drawn only when Text is empty, at a fixed 16 logical px; any text makes Icon
        // ignored.
        if (Icon is { } icon && string.IsNullOrEmpty(Text))
        {
            float size = 16 * s;
            GaldaVioIcons.Draw(g, icon, new RectangleF(
                rect.X + (rect.Width - size) / 2f, rect.Y + (rect.Height - size) / 2f, size, size),
                Enabled ? ForeColor : SystemInformation.HighContrast ? SystemColors.GrayText : Color.FromArgb(145, ForeColor));
        }
        else AppTypography.DrawText(g, Text, Font, Rectangle.Round(rect),
            Enabled ? ForeColor : SystemInformation.HighContrast ? SystemColors.GrayText : Color.FromArgb(145, ForeColor), StringAlignment.Center, StringAlignment.Center, false, true);
    }

    protected override void OnMouseEnter(EventArgs eventArgs)
    {
        _hover.SetTarget(1);
        Invalidate();
        base.OnMouseEnter(eventArgs);
        // The tooltip appears when the text is wider than Width minus 12 logical px. For example,
        // at 96 DPI an 80 px button shows it for text wider than 68 px.
        if (string.IsNullOrEmpty(Text)) return;
        using var graphics = CreateGraphics();
        if (AppTypography.MeasureSingleLine(graphics, Text, Font).Width > Width - (int)Math.Ceiling(12 * DeviceDpi / 96f))
            ModernFitTip.Show(this, Text);
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        // Press is reset along with hover because the mouse-up may happen outside the button.
        ModernFitTip.Hide(this);
        _hover.SetTarget(0);
        _press.SetTarget(0);
        Invalidate();
        base.OnMouseLeave(eventArgs);
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        // Only the left button drives the pressed look, although base handling still runs for
        // every button.
        if (eventArgs.Button == MouseButtons.Left)
        {
            _press.SetTarget(1);
            Invalidate();
        }
        base.OnMouseDown(eventArgs);
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        _press.SetTarget(0);
        Invalidate();
        base.OnMouseUp(eventArgs);
    }

    protected override void OnGotFocus(EventArgs eventArgs)
    {
        base.OnGotFocus(eventArgs);
        _focus.SetTarget(1);
    }

    protected override void OnLostFocus(EventArgs eventArgs)
    {
        // Losing focus mid-press, for example while Space is held, clears the pressed look.
        _press.SetTarget(0);
        base.OnLostFocus(eventArgs);
        _focus.SetTarget(0);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space shows the pressed look; OnKeyUp clears it on the release of any key.
        if (e.KeyCode == Keys.Space) _press.SetTarget(1);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        _press.SetTarget(0);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // If capture ends without a matching mouse-up inside the button, the press visual is still
        // cleared.
        if (!Capture) _press.SetTarget(0);
    }
}
