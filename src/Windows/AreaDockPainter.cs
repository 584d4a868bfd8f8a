/*
 * Paints a horizontal toolbar (the dock) and its pop-up option menu into panel sprites, and
 * returns hit-test geometry for each. RenderDock first lays out a flat list of parts in Plan,
 * which also yields the total width. It then opens a panel of that width, turns each part's
 * relative x into a rectangle centred vertically in the panel body, records every part that
 * carries an item, and draws the parts in list order. RenderMenu sizes a panel from the widest
 * name and draws one row per name, with a hover fill and a check mark on the selected row. Each
 * icon is drawn from coordinates on a 24-unit grid, scaled to the box it is given.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal static class AreaDockPainter
{
    /// <summary>
    /// When BeginPanel hands back no Graphics, the returned geometry holds only the body and no
    /// item rectangles.
    /// </summary>
    public static AreaDockGeometry RenderDock(
        AreaPickerChrome chrome, AreaPickerSprite sprite, AreaDock dock)
    {
        // Layout has to run before the panel is opened, because the panel width is the end of the
        // last part plus a margin.
        var parts = Plan(chrome, dock, out var width);
        var height = chrome.Dip(52f);
        var radius = chrome.Dip(14f);
        using var graphics = chrome.BeginPanel(
            sprite, width, height, radius, chrome.PanelShadow, out var body);
        var geometry = new AreaDockGeometry(body);
        if (graphics is null)
        {
            return geometry;
        }
        // Parts are drawn in list order, and AddGroup puts each group's fill ahead of its
        // segments, so the segments paint on top of it.
        foreach (var part in parts)
        {
            var bounds = PartBounds(chrome, part, body);
            // Groups and separators carry None, so they get no hit area.
            if (part.Item != AreaDockItem.None)
            {
                geometry.Add(part.Item, bounds);
            }
            DrawPart(chrome, graphics, dock, part, bounds);
        }
        return geometry;
    }

    /// <summary>
    /// selected and hover are row indexes, so a value outside 0 to Count-1, such as -1, matches no
    /// row. names must not be empty, because Max throws on an empty sequence.
    /// </summary>
    public static AreaDockMenuGeometry RenderMenu(
        AreaPickerChrome chrome,
        AreaPickerSprite sprite,
        IReadOnlyList<string> names,
        int selected,
        int hover,
        int minimumWidth)
    {
        var pad = chrome.Dip(6f);
        var rowHeight = chrome.Dip(32f);
        var check = chrome.Dip(14f);
        // Every name is measured in the strong font, which is the one the selected row uses. The
        // result is also passed as each row's text width.
        var textWidth = names.Max(name => chrome.Measure(name, chrome.StrongFont));
        // For example, if Dip(n) returned n and the widest text were 100, the sum would be
        // 6+12+100+16+14+10+6 = 164, so a minimumWidth of 200 would win.
        var width = Math.Max(
            minimumWidth,
            pad + chrome.Dip(12f) + textWidth + chrome.Dip(16f) + check + chrome.Dip(10f) + pad);
        // For example, three names at a 32 row height with a pad of 6 give 12 + 96 = 108.
        var height = pad * 2 + rowHeight * names.Count;
        using var graphics = chrome.BeginPanel(
            sprite, width, height, chrome.Dip(10f), chrome.PanelShadow, out var body);
        var geometry = new AreaDockMenuGeometry(body, pad, rowHeight, names.Count);
        if (graphics is null)
        {
            return geometry;
        }
        for (var index = 0; index < names.Count; index++)
        {
            var row = geometry.Row(index);
            if (index == hover)
            {
                chrome.FillRounded(graphics, row, chrome.Dip(6f), chrome.ControlHover);
            }
            var active = index == selected;
            AreaPickerChrome.DrawLine(
                graphics,
                names[index],
                active ? chrome.StrongFont : chrome.BodyFont,
                chrome.Text,
                row.Left + chrome.Dip(12f),
                row,
                textWidth);
            if (active)
            {
                // The check box sits 10 units in from the row's right edge and is centred
                // vertically, which matches the trailing space reserved in the width.
                DrawCheck(
                    graphics,
                    new RectangleF(
                        row.Right - chrome.Dip(10f) - check,
                        row.Top + (row.Height - check) / 2f,
                        check,
                        check),
                    chrome.Accent);
            }
        }
        return geometry;
    }

    /// <summary>
    /// X and Width are measured from the panel body's left edge. Item is None for groups and
    /// separators.
    /// </summary>
    private readonly record struct Part(PartKind Kind, AreaDockItem Item, int X, int Width);

    private enum PartKind
    {
        Group,
        Segment,
        Separator,
        Dropdown,
        Primary,
        Close,
    }

    /// <summary>
    /// Each Add helper returns the x just past what it added, so the calls chain left to right. The
    /// Photo/Video group and the Timer dropdown appear only when ShowsPurpose is set.
    /// </summary>
    private static List<Part> Plan(AreaPickerChrome chrome, AreaDock dock, out int width)
    {
        var parts = new List<Part>();
        var gap = chrome.Dip(10f);
        var x = chrome.Dip(8f);

        if (dock.ShowsPurpose)
        {
            // The gap is added after both the group and the separator, so the separator sits 10
            // units from its neighbours on each side.
            x = AddGroup(chrome, parts, x, AreaDockItem.Photo, AreaDockItem.Video) + gap;
            x = AddSeparator(parts, x) + gap;
        }
        x = AddGroup(
            chrome,
            parts,
            x,
            AreaDockItem.Area,
            AreaDockItem.Window,
            AreaDockItem.Screen) + gap;
        x = AddSeparator(parts, x) + gap;
        x = AddDropdown(chrome, parts, x, AreaDockItem.Aspect, "Aspect", AreaDock.AspectNames);
        // Timer follows Aspect with only a 2-unit space between them and no separator.
        if (dock.ShowsPurpose)
        {
            x = AddDropdown(
                chrome, parts, x + chrome.Dip(2f), AreaDockItem.Timer, "Timer", dock.TimerNames);
        }
        // The gap is added here both before and after the separator, because AddDropdown returns
        // its right edge without any trailing space.
        x = AddSeparator(parts, x + gap) + gap;

        // With a purpose the button takes the wider of the two words plus 32, so its width does
        // not depend on which word is shown.
        var label = dock.ShowsPurpose
            ? Math.Max(
                  chrome.Measure("Capture", chrome.StrongFont),
                  chrome.Measure("Record", chrome.StrongFont))
              + chrome.Dip(32f)
            : chrome.Measure("Select", chrome.StrongFont) + chrome.Dip(32f);
        parts.Add(new Part(PartKind.Primary, AreaDockItem.Primary, x, label));
        x += label + chrome.Dip(4f);
        parts.Add(new Part(PartKind.Close, AreaDockItem.Close, x, chrome.Dip(36f)));
        // The total adds the close button's 36 and a right margin of 8, which mirrors the starting
        // x of 8.
        width = x + chrome.Dip(36f) + chrome.Dip(8f);
        return parts;
    }

    /// <summary>
    /// A default placeholder is reserved at groupIndex before the segments are added, and it is
    /// replaced once the end is known, so the group stays ahead of its segments in draw order. For
    /// example, with an inset of 3, a gap of 2, x = 8 and segments 60 and 70 wide: the segments
    /// land at 11 and 73, the loop ends at 145, end = 145 - 2 + 3 = 146, and the group width is
    /// 138.
    /// </summary>
    private static int AddGroup(
        AreaPickerChrome chrome, List<Part> parts, int x, params AreaDockItem[] items)
    {
        var inset = chrome.Dip(3f);
        var gap = chrome.Dip(2f);
        var groupIndex = parts.Count;
        parts.Add(default);
        var segmentX = x + inset;
        foreach (var item in items)
        {
            var width = SegmentWidth(chrome, item);
            parts.Add(new Part(PartKind.Segment, item, segmentX, width));
            segmentX += width + gap;
        }
        var end = segmentX - gap + inset;
        parts[groupIndex] = new Part(PartKind.Group, AreaDockItem.None, x, end - x);
        return end;
    }

    /// <summary>
    /// The label is always measured in the strong font, so the segment keeps one width whether
    /// DrawSegment uses the body or the strong font. Photo and Video also reserve 16 for the icon
    /// and 6 for the gap.
    /// </summary>
    private static int SegmentWidth(AreaPickerChrome chrome, AreaDockItem item)
    {
        var label = chrome.Measure(SegmentLabel(item), chrome.StrongFont);
        var icon = HasIcon(item) ? chrome.Dip(16f) + chrome.Dip(6f) : 0;
        return chrome.Dip(12f) + icon + label + chrome.Dip(12f);
    }

    /// <summary>
    /// A separator is 1 unit wide, and the returned x is just past it.
    /// </summary>
    private static int AddSeparator(List<Part> parts, int x)
    {
        parts.Add(new Part(PartKind.Separator, AreaDockItem.None, x, 1));
        return x + 1;
    }

    /// <summary>
    /// The width uses the widest of all values, so the dropdown does not resize when the selection
    /// changes. The terms are a 10 lead, the title, a 6 gap, the value, 6 more, a 12 chevron and a
    /// 10 trail. values must not be empty.
    /// </summary>
    private static int AddDropdown(
        AreaPickerChrome chrome,
        List<Part> parts,
        int x,
        AreaDockItem item,
        string label,
        IReadOnlyList<string> values)
    {
        var value = values.Max(value => chrome.Measure(value, chrome.BodyFont));
        var width = chrome.Dip(10f)
            + chrome.Measure(label, chrome.BodyFont)
            + chrome.Dip(6f)
            + value
            + chrome.Dip(6f)
            + chrome.Dip(12f)
            + chrome.Dip(10f);
        parts.Add(new Part(PartKind.Dropdown, item, x, width));
        return x + width;
    }

    private static Rectangle PartBounds(
        AreaPickerChrome chrome, Part part, Rectangle body)
    {
        // Segments are 30 tall, separators 24, and groups, dropdowns, the primary button and close
        // are 36.
        var heights = part.Kind switch
        {
            PartKind.Segment => chrome.Dip(30f),
            PartKind.Separator => chrome.Dip(24f),
            _ => chrome.Dip(36f),
        };
        // Integer division centres the part vertically. For example, a body 40 tall and a segment
        // 30 tall put the top 5 below body.Top.
        return new Rectangle(
            body.Left + part.X, body.Top + (body.Height - heights) / 2, part.Width, heights);
    }

    private static void DrawPart(
        AreaPickerChrome chrome,
        Graphics graphics,
        AreaDock dock,
        Part part,
        Rectangle bounds)
    {
        switch (part.Kind)
        {
            case PartKind.Group:
                chrome.FillRounded(graphics, bounds, chrome.Dip(9f), chrome.Control);
                break;
            case PartKind.Separator:
                graphics.FillRectangle(chrome.Brush(chrome.Border), bounds);
                break;
            case PartKind.Segment:
                DrawSegment(chrome, graphics, dock, part.Item, bounds);
                break;
            case PartKind.Dropdown:
                DrawDropdown(chrome, graphics, dock, part.Item, bounds);
                break;
            case PartKind.Primary:
                DrawPrimary(chrome, graphics, dock, bounds);
                break;
            case PartKind.Close:
                DrawClose(
                    chrome,
                    graphics,
                    dock.Hover.Item == AreaDockItem.Close,
                    bounds);
                break;
        }
    }

    /// <summary>
    /// An active Photo or Video segment gets the accent fill. An active mode segment gets a raised
    /// fill plus a 1-unit border stroked on a rectangle inset by half a unit, so the line falls
    /// inside the bounds.
    /// </summary>
    private static void DrawSegment(
        AreaPickerChrome chrome,
        Graphics graphics,
        AreaDock dock,
        AreaDockItem item,
        Rectangle bounds)
    {
        var active = IsActive(dock, item);
        var hover = dock.Hover.Item == item;
        var purpose = item is AreaDockItem.Photo or AreaDockItem.Video;
        var radius = chrome.Dip(7f);
        // Muted text is the default, hover brightens it, and the active branch below overrides
        // both.
        var foreground = hover ? chrome.Text : chrome.Muted;
        if (active)
        {
            chrome.FillRounded(
                graphics,
                bounds,
                radius,
                purpose ? chrome.Accent : Raised(chrome));
            if (!purpose)
            {
                chrome.StrokeRounded(
                    graphics,
                    new RectangleF(
                        bounds.Left + 0.5f, bounds.Top + 0.5f, bounds.Width - 1f, bounds.Height - 1f),
                    radius - 0.5f,
                    chrome.Border,
                    1f);
            }
            foreground = purpose ? chrome.AccentText : chrome.Text;
        }
        else if (hover)
        {
            chrome.FillRounded(graphics, bounds, radius, chrome.ControlHover);
        }

        var font = active ? chrome.StrongFont : chrome.BodyFont;
        var text = SegmentLabel(item);
        var textWidth = chrome.Measure(text, font);
        var icon = HasIcon(item) ? chrome.Dip(16f) : 0;
        var gap = icon > 0 ? chrome.Dip(6f) : 0;
        // The icon, gap and text are centred together as one block, with integer division rounding
        // the left edge down.
        var left = bounds.Left + (bounds.Width - (icon + gap + textWidth)) / 2;
        if (icon > 0)
        {
            var box = new RectangleF(
                left, bounds.Top + (bounds.Height - icon) / 2f, icon, icon);
            // HasIcon holds only for Photo and Video, so the else branch draws Video's icon.
            if (item == AreaDockItem.Photo)
            {
                DrawCamera(graphics, box, foreground);
            }
            else
            {
                DrawRecord(chrome, graphics, box, foreground);
            }
        }
        AreaPickerChrome.DrawLine(
            graphics, text, font, foreground, left + icon + gap, bounds, textWidth);
    }

    /// <summary>
    /// The hover fill also stays on while this dropdown's menu is open. The title is muted, the
    /// current value follows 6 units after it, and the chevron flips upward while the menu is open.
    /// </summary>
    private static void DrawDropdown(
        AreaPickerChrome chrome,
        Graphics graphics,
        AreaDock dock,
        AreaDockItem item,
        Rectangle bounds)
    {
        var timer = item == AreaDockItem.Timer;
        var open = dock.Menu == (timer ? AreaDockMenu.Timer : AreaDockMenu.Aspect);
        if (open || dock.Hover.Item == item)
        {
            chrome.FillRounded(graphics, bounds, chrome.Dip(8f), chrome.ControlHover);
        }
        var title = timer ? "Timer" : "Aspect";
        var value = timer ? dock.TimerName : dock.AspectName;
        var titleWidth = chrome.Measure(title, chrome.BodyFont);
        var x = bounds.Left + chrome.Dip(10f);
        AreaPickerChrome.DrawLine(
            graphics, title, chrome.BodyFont, chrome.Muted, x, bounds, titleWidth);
        x += titleWidth + chrome.Dip(6f);
        AreaPickerChrome.DrawLine(
            graphics, value, chrome.BodyFont, chrome.Text, x, bounds, chrome.Measure(value, chrome.BodyFont));
        var chevron = chrome.Dip(12f);
        DrawChevron(
            graphics,
            new RectangleF(
                bounds.Right - chrome.Dip(10f) - chevron,
                bounds.Top + (bounds.Height - chevron) / 2f,
                chevron,
                chevron),
            chrome.Muted,
            open);
    }

    private static void DrawPrimary(
        AreaPickerChrome chrome,
        Graphics graphics,
        AreaDock dock,
        Rectangle bounds)
    {
        // A disabled button ignores hover and uses colours blended from the panel colour with the
        // accent and the accent text.
        var fill = !dock.PrimaryEnabled
            ? UiMotion.Blend(chrome.Panel, chrome.Accent, 0.38f)
            : dock.Hover.Item == AreaDockItem.Primary
                ? chrome.AccentHover
                : chrome.Accent;
        var foreground = dock.PrimaryEnabled
            ? chrome.AccentText
            : UiMotion.Blend(chrome.Panel, chrome.AccentText, 0.8f);
        chrome.FillRounded(graphics, bounds, chrome.Dip(9f), fill);
        AreaPickerChrome.DrawCentered(
            graphics, dock.PrimaryText, chrome.StrongFont, foreground, bounds);
    }

    /// <summary>
    /// The cross is two diagonals from (6,6) to (18,18) on the 24 grid, drawn into a 16-unit box
    /// centred in the bounds. With scale = 16/24, each diagonal spans 8 units.
    /// </summary>
    private static void DrawClose(
        AreaPickerChrome chrome, Graphics graphics, bool hover, Rectangle bounds)
    {
        if (hover)
        {
            chrome.FillRounded(graphics, bounds, chrome.Dip(8f), chrome.ControlHover);
        }
        var box = chrome.Dip(16f);
        var body = new RectangleF(
            bounds.Left + (bounds.Width - box) / 2f,
            bounds.Top + (bounds.Height - box) / 2f,
            box,
            box);
        var scale = body.Width / 24f;
        using var pen = new Pen(
            hover ? chrome.Text : chrome.Muted, 2.2f * scale)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        graphics.DrawLine(
            pen,
            body.X + 6f * scale,
            body.Y + 6f * scale,
            body.X + 18f * scale,
            body.Y + 18f * scale);
        graphics.DrawLine(
            pen,
            body.X + 18f * scale,
            body.Y + 6f * scale,
            body.X + 6f * scale,
            body.Y + 18f * scale);
    }

    /// <summary>
    /// Photo and Video are compared with the purpose, and Area, Window and Screen with the mode.
    /// Any other item is never active.
    /// </summary>
    private static bool IsActive(AreaDock dock, AreaDockItem item)
    {
        return item switch
        {
            AreaDockItem.Photo => dock.Purpose == GaldaVio.Core.AreaPickerPurpose.Photo,
            AreaDockItem.Video => dock.Purpose == GaldaVio.Core.AreaPickerPurpose.Video,
            AreaDockItem.Area => dock.Mode == AreaDockMode.Area,
            AreaDockItem.Window => dock.Mode == AreaDockMode.Window,
            AreaDockItem.Screen => dock.Mode == AreaDockMode.Screen,
            _ => false,
        };
    }

    private static bool HasIcon(AreaDockItem item)
    {
        return item is AreaDockItem.Photo or AreaDockItem.Video;
    }

    /// <summary>
    /// Every item not listed, not only Screen, falls through to "Screen".
    /// </summary>
    private static string SegmentLabel(AreaDockItem item)
    {
        return item switch
        {
            AreaDockItem.Photo => "Photo",
            AreaDockItem.Video => "Video",
            AreaDockItem.Area => "Area",
            AreaDockItem.Window => "Window",
            _ => "Screen",
        };
    }

    /// <summary>
    /// GetBrightness returns HSL lightness from 0 to 1. A light panel (above 0.5) is blended toward
    /// white, and a dark one reuses ControlHover.
    /// </summary>
    private static Color Raised(AreaPickerChrome chrome)
    {
        return chrome.Panel.GetBrightness() > 0.5f
            ? UiMotion.Blend(chrome.Panel, Color.White, 0.7f)
            : chrome.ControlHover;
    }

    /// <summary>
    /// The polygon traces the camera body with a raised top between x 9 and 15. The lens is a
    /// circle of diameter 7 centred at (12, 13).
    /// </summary>
    private static void DrawCamera(Graphics graphics, RectangleF box, Color color)
    {
        var scale = box.Width / 24f;
        PointF At(float x, float y) => new(box.X + x * scale, box.Y + y * scale);
        using var pen = new Pen(color, 2f * scale) { LineJoin = LineJoin.Round };
        graphics.DrawPolygon(
            pen,
            [
                At(4f, 8f), At(7f, 8f), At(9f, 5f), At(15f, 5f), At(17f, 8f), At(20f, 8f),
                At(20f, 19f), At(4f, 19f),
            ]);
        graphics.DrawEllipse(
            pen, box.X + 8.5f * scale, box.Y + 9.5f * scale, 7f * scale, 7f * scale);
    }

    /// <summary>
    /// A ring of diameter 16 centred at (12, 12) surrounds a filled dot of diameter 7 at the same
    /// centre.
    /// </summary>
    private static void DrawRecord(
        AreaPickerChrome chrome, Graphics graphics, RectangleF box, Color color)
    {
        var scale = box.Width / 24f;
        using var pen = new Pen(color, 2f * scale);
        graphics.DrawEllipse(
            pen, box.X + 4f * scale, box.Y + 4f * scale, 16f * scale, 16f * scale);
        graphics.FillEllipse(
            chrome.Brush(color),
            box.X + 8.5f * scale,
            box.Y + 8.5f * scale,
            7f * scale,
            7f * scale);
    }

    private static void DrawChevron(
        Graphics graphics, RectangleF box, Color color, bool up)
    {
        var scale = box.Width / 24f;
        // When up is true, y is mirrored as 24 - y, so the points (6,9), (12,15), (18,9) become
        // (6,15), (12,9), (18,15) and the V points upward.
        PointF At(float x, float y) => new(
            box.X + x * scale, box.Y + (up ? 24f - y : y) * scale);
        using var pen = new Pen(color, 2.4f * scale)
        {
            LineJoin = LineJoin.Round,
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        graphics.DrawLines(pen, [At(6f, 9f), At(12f, 15f), At(18f, 9f)]);
    }

    private static void DrawCheck(Graphics graphics, RectangleF box, Color color)
    {
        var scale = box.Width / 24f;
        PointF At(float x, float y) => new(box.X + x * scale, box.Y + y * scale);
        using var pen = new Pen(color, 2.6f * scale)
        {
            LineJoin = LineJoin.Round,
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        // The short stroke runs down-right to (10, 17.5), then the long stroke rises to (19, 7).
        graphics.DrawLines(pen, [At(5f, 12.5f), At(10f, 17.5f), At(19f, 7f)]);
    }
}
