/*
 * Styles context menus with an editor theme. Apply builds one renderer and walks the menu and
 * every submenu that has items, setting colors, font, padding, glass popup attachment and margins.
 * An Opened handler rounds each drop-down once it has a size. Icons and the destructive flag are
 * stored in each item's Tag as a private record, which the query methods read back.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal static class GaldaVioMenuStyle
{
    private const int MenuPadding = 6;
    private const int HorizontalItemPadding = 10;
    private const int VerticalItemPadding = 6;

    public static void Apply(ContextMenuStrip menu, EditorThemePalette theme, Font font)
    {
        // One renderer instance is shared by the whole menu tree.
        GaldaVioMenuRenderer renderer = new(theme);
        ConfigureDropDown(menu, theme, font, renderer);
    }

    public static void SetIcon(ToolStripItem item, GaldaVioIcon icon)
    {
        // The record replaces whatever the item's Tag held before, and SetDestructive does the
        // same.
        item.Tag = new MenuIcon(icon, false);
    }

    public static void SetDestructive(ToolStripItem item, GaldaVioIcon icon)
    {
        item.Tag = new MenuIcon(icon, true);
    }

    public static bool IsDestructive(ToolStripItem item)
    {
        return item.Tag is MenuIcon { Destructive: true };
    }

    public static bool TryGetIcon(ToolStripItem item, out GaldaVioIcon icon)
    {
        if (item.Tag is MenuIcon menuIcon)
        {
            icon = menuIcon.Icon;
            return true;
        }

        // Without a stored record the method returns false, with Select as a placeholder icon.
        icon = GaldaVioIcon.Select;
        return false;
    }

    private static void ConfigureDropDown(ToolStripDropDown dropDown, EditorThemePalette theme, Font font, GaldaVioMenuRenderer renderer)
    {
        dropDown.BackColor = theme.PanelBottom;
        dropDown.ForeColor = theme.Text;
        AeroGlass.AttachPopup(dropDown, () => theme);
        dropDown.Font = font;
        dropDown.Padding = new Padding(MenuPadding);
        dropDown.RenderMode = ToolStripRenderMode.Professional;
        dropDown.Renderer = renderer;
        // The handler is removed before it is added, so calling Apply again on the same menu does
        // not attach it twice.
        dropDown.Opened -= DropDownOpened;
        dropDown.Opened += DropDownOpened;
        if (dropDown is ToolStripDropDownMenu menu)
        {
            menu.ShowImageMargin = true;
            menu.ShowCheckMargin = false;
        }

        foreach (ToolStripItem item in dropDown.Items)
        {
            item.ForeColor = theme.Text;
            if (item is ToolStripSeparator separator)
            {
                // Separators get only a margin and skip the item padding.
                separator.Margin = new Padding(6, 4, 6, 4);
                continue;
            }

            item.Padding = new Padding(
                HorizontalItemPadding,
                VerticalItemPadding,
                HorizontalItemPadding,
                VerticalItemPadding);
            // Recursion reaches only submenus that already have items when Apply runs.
            if (item is ToolStripMenuItem { HasDropDownItems: true } submenu)
            {
                ConfigureDropDown(submenu.DropDown, theme, font, renderer);
            }
        }
    }

    private static void DropDownOpened(object? sender, EventArgs eventArgs)
    {
        // Rounding is skipped when the sender is not a drop-down or has no size yet.
        if (sender is not ToolStripDropDown dropDown || dropDown.Width <= 0 || dropDown.Height <= 0)
        {
            return;
        }

        // The drop-down is treated as dark when its background brightness is below 0.35, and 8 is
        // passed as the corner radius.
        PopupMotion.RoundDropDown(dropDown, dropDown.BackColor.GetBrightness() < 0.35f, 8f);
    }

    private static GraphicsPath CreateRoundedPath(Rectangle rectangle, float radius)
    {
        GraphicsPath path = new();
        if (rectangle.Width <= 0 || rectangle.Height <= 0)
        {
            return path;
        }

        radius = Math.Clamp(radius, 0f, Math.Min(rectangle.Width, rectangle.Height) / 2f);
        if (radius <= 0f)
        {
            path.AddRectangle(rectangle);
            path.CloseFigure();
            return path;
        }

        float diameter = radius * 2f;
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180f, 90f);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270f, 90f);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    private sealed record MenuIcon(GaldaVioIcon Icon, bool Destructive);
}
