using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// Paints themed context menus: a flat (or glass) background with a rounded border, rounded hover
/// pills, muted separators, the item's <see cref="GaldaVioIcon"/> in the image margin, and
/// destructive items in the danger colour.
/// </summary>
internal sealed class GaldaVioMenuRenderer : ToolStripProfessionalRenderer
{
    private readonly EditorThemePalette _theme;

    public GaldaVioMenuRenderer(EditorThemePalette theme)
        : base(new EditorMenuColorTable(theme))
    {
        // A null theme still reaches EditorMenuColorTable first, because the base constructor runs
        // before this check.
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        RoundedEdges = true;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs eventArgs)
    {
        if (AeroGlass.PaintBehind(eventArgs.ToolStrip, eventArgs.Graphics))
        {
            using var frost = new SolidBrush(AeroGlass.PanelFrost(_theme.PanelBottom));
            eventArgs.Graphics.FillRectangle(frost, eventArgs.AffectedBounds);
            return;
        }
        using var brush = new SolidBrush(_theme.PanelBottom);
        eventArgs.Graphics.FillRectangle(brush, eventArgs.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = eventArgs.ToolStrip.DeviceDpi / 96f;
        // The half-pixel origin and one pixel less size put the 1 px stroke on pixel centres
        // inside the strip; a 200 px wide strip ends at 199.5.
        var bounds = new RectangleF(0.5f, 0.5f, eventArgs.ToolStrip.Width - 1, eventArgs.ToolStrip.Height - 1);
        using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, PopupMotion.CornerRadiusDip * scale);
        using var pen = new Pen(_theme.Border);
        graphics.DrawPath(pen, path);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs eventArgs)
    {
        // The margin takes the menu background; no separate gutter is drawn.
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs eventArgs)
    {
        ToolStripItem item = eventArgs.Item;
        // Base is not called, so unselected or disabled items draw no background and show the
        // strip fill beneath them.
        if (!item.Selected || !item.Enabled) return;
        Graphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // ToolStrip can be null, and the scale then falls back to 1, as at 96 DPI.
        float scale = eventArgs.ToolStrip?.DeviceDpi / 96f ?? 1f;
        // The pill is inset 2 dip at each side and 1 px at top and bottom; at scale 1.5 a 100 px
        // item gives x 3 and width 94.
        var bounds = new RectangleF(2 * scale, 1, item.Width - 4 * scale, item.Height - 2);
        using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, 5 * scale);
        Color hover = GaldaVioMenuStyle.IsDestructive(item)
            ? Color.FromArgb(48, _theme.StatusDanger)
            : _theme.ButtonHover;
        using var brush = new SolidBrush(AeroGlass.FrostFill(hover));
        graphics.FillPath(brush, path);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs eventArgs)
    {
        eventArgs.TextColor = !eventArgs.Item.Enabled
            ? _theme.DisabledTextColor.IsEmpty ? SystemColors.GrayText : _theme.DisabledTextColor
            : GaldaVioMenuStyle.IsDestructive(eventArgs.Item) ? _theme.StatusDanger : _theme.Text;
        base.OnRenderItemText(eventArgs);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs eventArgs)
    {
        eventArgs.ArrowColor = eventArgs.Item?.Enabled == false ? SystemColors.GrayText : _theme.MutedText;
        base.OnRenderArrow(eventArgs);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs eventArgs)
    {
        int y = eventArgs.Item.Height / 2;
        using var pen = new Pen(_theme.Divider);
        eventArgs.Graphics.DrawLine(pen, 4, y, eventArgs.Item.Width - 4, y);
    }

    protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs eventArgs)
    {
        if (!GaldaVioMenuStyle.TryGetIcon(eventArgs.Item, out GaldaVioIcon icon))
        {
            base.OnRenderItemImage(eventArgs);
            return;
        }
        Color color = !eventArgs.Item.Enabled ? SystemColors.GrayText
            : GaldaVioMenuStyle.IsDestructive(eventArgs.Item) ? _theme.StatusDanger : _theme.Text;
        // An empty image rectangle falls back to a 16 px square at x 6, centred vertically.
        Rectangle bounds = eventArgs.ImageRectangle.IsEmpty
            ? new Rectangle(6, (eventArgs.Item.Height - 16) / 2, 16, 16)
            : eventArgs.ImageRectangle;
        GaldaVioIcons.Draw(eventArgs.Graphics, icon, bounds, color);
    }
}
