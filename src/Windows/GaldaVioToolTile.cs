/*
 * Paints toolbar tiles and their accessories with GDI+: the rounded background fill, a
 * high-contrast outline, a selection marker, a focus ring, a sliding highlight pill and a stacked
 * icon-over-label layout. Paint resolves colors from the theme, the tile state and whether the
 * tile sits on Aero glass. It returns the content color, so callers draw their glyphs and text in
 * a color that matches the fill. A weak per-control table holds one CompositionTileMotion per
 * control, created on first use by AttachMotion, ObserveMotion or PlaySuccess. OwnsPixels only
 * reads that table and never creates an entry.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

namespace GaldaVio.Windows;

internal static class GaldaVioToolTile
{
    /// <summary>
    /// Keyed weakly by control, so an entry does not keep its control alive; GetValue runs the
    /// factory only the first time a control is seen, and later calls reuse that instance.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, CompositionTileMotion> Motion = [];
    private const float MarkerWidthDip = 3f;
    private const float MarkerHeightDip = 16f;
    private const float MarkerInsetDip = 2f;
    private const float FocusWidthDip = 2f;
    private const float StackedIconDip = 20f;
    private const float StackedGapDip = 3f;

    /// <summary>
    /// Creating the motion object is the only effect here; repeated calls for the same control
    /// leave the existing instance in place.
    /// </summary>
    public static void AttachMotion(Control anchor)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        Motion.GetValue(anchor, static control => new CompositionTileMotion(control));
    }

    /// <summary>
    /// Only ModernActionButton owners get a motion object; tweens for any other control are
    /// ignored.
    /// </summary>
    internal static void ObserveMotion(Control owner, UiTween tween)
    {
        if (owner is ModernActionButton)
        {
            AttachMotion(owner);
            Motion.GetValue(owner, static control => new CompositionTileMotion(control)).Observe(tween);
        }
    }

    /// <summary>
    /// Returns false for controls that never had motion attached, because TryGetValue does not
    /// create an entry.
    /// </summary>
    internal static bool OwnsPixels(Control owner)
        => Motion.TryGetValue(owner, out CompositionTileMotion? motion) && motion.OwnsPixels;

    public static bool PlaySuccess(Control anchor, EditorThemePalette theme)
    {
        AttachMotion(anchor);
        return Motion.GetValue(anchor, static control => new CompositionTileMotion(control)).PlaySuccess(theme);
    }

    /// <summary>
    /// Size-only overload: it never checks for glass, so it always clears to the parent color
    /// first.
    /// </summary>
    public static Color Paint(
        Graphics graphics,
        Size size,
        Color parentBackColor,
        EditorThemePalette theme,
        ToolTileState state,
        float scale)
        => Paint(graphics, size, parentBackColor, theme, state, scale, onGlass: false);

    /// <summary>
    /// Lets AeroGlass paint what lies behind the owner first; when that reports glass, the clear
    /// below is skipped so the glass stays visible.
    /// </summary>
    public static Color Paint(
        Graphics graphics,
        Control owner,
        Color parentBackColor,
        EditorThemePalette theme,
        ToolTileState state,
        float scale)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(owner);
        bool onGlass = AeroGlass.PaintBehind(owner, graphics);
        return Paint(graphics, owner.ClientSize, parentBackColor, theme, state, scale, onGlass);
    }

    private static Color Paint(
        Graphics graphics,
        Size size,
        Color parentBackColor,
        EditorThemePalette theme,
        ToolTileState state,
        float scale,
        bool onGlass)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(theme);

        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // On glass the buffer already holds the backdrop, so clearing it here would erase it.
        if (!onGlass)
        {
            // Clear the full requested buffer first, then draw the 0.5 dip button-shape inset.
            graphics.Clear(parentBackColor);
        }
        // Example: a 40x32 tile at scale 1.5 gives an inset of 0.75 and bounds of (0.75, 0.75,
        // 38.5, 30.5); the corner radius of 12 is then capped by CreateRoundedPath.
        RectangleF bounds = TileBounds(size, scale);
        using GraphicsPath shape = CreateRoundedPath(bounds, 8f * scale);
        // High contrast always uses the opaque fill path, even on glass, so system colors are
        // drawn solid.
        Color fill = onGlass && !SystemInformation.HighContrast
            ? ResolveGlassFill(theme, state)
            : ResolveFill(parentBackColor, theme, state);
        // The fill is skipped when it is fully transparent or matches the cleared parent color,
        // because painting it would change no pixels.
        if (fill.A > 0 && fill.ToArgb() != parentBackColor.ToArgb())
        {
            using var brush = new SolidBrush(fill);
            graphics.FillPath(brush, shape);
        }
        // In high contrast the tile shape has no themed fill to set it apart, so it gets an
        // outline at least one pixel wide, gray when disabled.
        if (SystemInformation.HighContrast)
        {
            Color borderColor = state.Enabled ? SystemColors.WindowText : SystemColors.GrayText;
            using var border = new Pen(borderColor, Math.Max(1f, scale));
            graphics.DrawPath(border, shape);
        }
        // The marker needs at least 36 dip of width, so narrow tiles show selection through their
        // fill alone.
        if (state.Selected && state.ShowMarker && size.Width >= 36f * scale)
        {
            PaintMarker(graphics, bounds, theme, state.Enabled, scale);
        }

        // The caller draws icons and text in this color after the background is done.
        return ResolveContent(theme, state);
    }

    public static void PaintFocus(
        Graphics graphics,
        Size size,
        EditorThemePalette theme,
        float scale,
        float opacity = 1f)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(theme);

        // Opacity is clamped to 0..1 before it scales the ring's own alpha; for example, A 255 at
        // opacity 0.5 gives 127.5, which MathF.Round turns into 128.
        int alpha = (int)MathF.Round(theme.FocusRing.A * Math.Clamp(opacity, 0f, 1f));
        if (alpha <= 0)
        {
            return;
        }

        // Moving the path in by half the pen width keeps the whole stroke inside the tile bounds.
        float inset = FocusWidthDip * scale / 2f;
        // At scale 1 the ring sits 1 unit inside the tile with a radius of 7 against the tile's 8,
        // so its curve follows the tile corner.
        RectangleF bounds = RectangleF.Inflate(TileBounds(size, scale), -inset, -inset);
        using GraphicsPath shape = CreateRoundedPath(bounds, Math.Max(2f * scale, 7f * scale));
        using var pen = new Pen(Color.FromArgb(alpha, theme.FocusRing), FocusWidthDip * scale)
        {
            LineJoin = LineJoin.Round
        };
        graphics.DrawPath(pen, shape);
    }

    public static void PaintSlidingPill(Graphics g, RectangleF bounds, EditorThemePalette theme, float scale)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(theme);

        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // The smoothing mode is saved and restored because this draws on a Graphics the caller
        // goes on using.
        SmoothingMode previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var shape = CreateRoundedPath(bounds, 8f * scale);
        using var brush = new SolidBrush(SystemInformation.HighContrast ? SystemColors.Highlight : theme.AccentSubtle);
        g.FillPath(brush, shape);
        g.SmoothingMode = previous;
    }

    public static void DrawStackedContent(
        Graphics graphics,
        Size size,
        GaldaVioIcon icon,
        string text,
        Font font,
        Color color,
        float scale)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(font);

        float iconSize = StackedIconDip * scale;
        float gap = StackedGapDip * scale;
        int labelHeight = AppTypography.MeasureSingleLine(graphics, text, font).Height;
        // Icon, gap and label are centered as one block; for example, height 56 at scale 1 with a
        // 16-pixel label gives (56 - 20 - 3 - 16) / 2 = 8.5, and the top is clamped at 0 when the
        // block is taller than the tile.
        float blockTop = Math.Max(0f, (size.Height - iconSize - gap - labelHeight) / 2f);
        GaldaVioIcons.Draw(
            graphics,
            icon,
            new RectangleF((size.Width - iconSize) / 2f, blockTop, iconSize, iconSize),
            color);

        float horizontalPadding = 2f * scale;
        // The label spans the width minus 2 dip per side, stays at least 1 wide, and gets one
        // extra scale unit of height; Ceiling rounds the box outward to whole pixels.
        Rectangle labelBounds = Rectangle.Ceiling(new RectangleF(
            horizontalPadding,
            blockTop + iconSize + gap,
            Math.Max(1f, size.Width - horizontalPadding * 2f),
            labelHeight + scale));
        AppTypography.DrawLabel(graphics, text, font, labelBounds, color);
    }

    /// <summary>
    /// Builds an opaque fill. High contrast and disabled states return early; otherwise it blends
    /// from the idle color toward the hover color by the smoothed hover amount, then from that
    /// result toward the press color by the smoothed press amount, so press wins as it grows.
    /// </summary>
    private static Color ResolveFill(Color parentBackColor, EditorThemePalette theme, ToolTileState state)
    {
        if (SystemInformation.HighContrast)
        {
            return state.Selected ? SystemColors.Highlight : parentBackColor;
        }

        if (!state.Enabled)
        {
            return state.Selected
                ? UiMotion.Blend(parentBackColor, theme.AccentSubtle, 0.5f)
                : parentBackColor;
        }

        Color clear = state.Selected ? theme.AccentSubtle : parentBackColor;
        Color hover = state.Selected
            ? UiMotion.Blend(theme.AccentSubtle, theme.AccentIndicator, 0.1f)
            : theme.SurfaceHover;
        Color press = state.Selected
            ? UiMotion.Blend(theme.AccentSubtle, theme.AccentIndicator, 0.2f)
            : UiMotion.Blend(theme.SurfaceHover, theme.TextPrimary, 0.08f);
        Color hovered = UiMotion.Blend(clear, hover, UiMotion.SmoothStep(state.Hover));
        return UiMotion.Blend(hovered, press, UiMotion.SmoothStep(state.Press));
    }

    /// <summary>Alpha-aware fill for a tile drawn over Aero glass, using the frosted wash.</summary>
    private static Color ResolveGlassFill(EditorThemePalette theme, ToolTileState state)
    {
        // A disabled, unselected tile returns Transparent, whose zero alpha makes Paint skip the
        // fill.
        if (!state.Enabled)
        {
            return state.Selected
                ? AeroGlass.FrostFill(theme.AccentSubtle, 0.5f)
                : Color.Transparent;
        }

        float hover = UiMotion.SmoothStep(state.Hover);
        float press = UiMotion.SmoothStep(state.Press);
        Color hovered;
        if (state.Selected)
        {
            Color pressTarget = UiMotion.Blend(theme.AccentSubtle, theme.AccentIndicator, 0.2f);
            Color hoverTarget = UiMotion.Blend(theme.AccentSubtle, theme.AccentIndicator, 0.1f);
            // Selected tiles blend the same accent hover and press targets as ResolveFill, then
            // are frosted at full strength.
            hovered = UiMotion.Blend(theme.AccentSubtle, hoverTarget, hover);
            hovered = UiMotion.Blend(hovered, pressTarget, press);
            return AeroGlass.FrostFill(hovered, 1f);
        }

        Color pressedIdle = UiMotion.Blend(theme.SurfaceHover, theme.TextPrimary, 0.08f);
        // Unselected tiles frost with strength max(hover, press), so an idle tile with both at 0
        // shows almost only glass.
        hovered = UiMotion.Blend(theme.SurfaceHover, pressedIdle, press);
        return AeroGlass.FrostFill(hovered, Math.Max(hover, press));
    }

    private static Color ResolveContent(EditorThemePalette theme, ToolTileState state)
    {
        if (SystemInformation.HighContrast)
        {
            if (!state.Enabled)
            {
                return SystemColors.GrayText;
            }

            return state.Selected ? SystemColors.HighlightText : SystemColors.WindowText;
        }

        if (!state.Enabled)
        {
            return theme.TextDisabled;
        }

        if (state.Selected)
        {
            return theme.AccentIndicator;
        }

        // Unselected text rests 55% of the way from secondary to primary, then moves fully to
        // primary as the larger of hover and press grows.
        Color hover = UiMotion.Blend(theme.TextSecondary, theme.TextPrimary, 0.55f);
        return UiMotion.Blend(
            hover,
            theme.TextPrimary,
            UiMotion.SmoothStep(Math.Max(state.Hover, state.Press)));
    }

    private static void PaintMarker(
        Graphics graphics,
        RectangleF bounds,
        EditorThemePalette theme,
        bool enabled,
        float scale)
    {
        // The height is 16 dip, or the tile height minus 16 dip if that is smaller, but never
        // below 4 dip. At scale 1 a 30.5-high tile gets 14.5, centered at top + 8.
        float markerHeight = Math.Min(MarkerHeightDip * scale, Math.Max(4f * scale, bounds.Height - MarkerHeightDip * scale));
        RectangleF marker = new(
            bounds.Left + MarkerInsetDip * scale,
            bounds.Top + (bounds.Height - markerHeight) / 2f,
            MarkerWidthDip * scale,
            markerHeight);

        Color color = SystemInformation.HighContrast
            ? SystemColors.HighlightText
            : enabled ? theme.AccentIndicator : theme.TextDisabled;
        using GraphicsPath markerShape = CreateRoundedPath(marker, marker.Width / 2f);
        using var markerBrush = new SolidBrush(color);
        graphics.FillPath(markerBrush, markerShape);
    }

    private static RectangleF TileBounds(Size size, float scale)
    {
        // A 0.5 dip inset on every side keeps anti-aliased edges inside the buffer; width and
        // height never drop below 1.
        float inset = 0.5f * scale;
        return new RectangleF(
            inset,
            inset,
            Math.Max(1f, size.Width - inset * 2f),
            Math.Max(1f, size.Height - inset * 2f));
    }

    private static GraphicsPath CreateRoundedPath(RectangleF rectangle, float radius)
    {
        var path = new GraphicsPath();
        // The diameter is capped by the shorter side so opposite arcs never overlap; at 1 or less
        // it falls back to a plain rectangle.
        float diameter = Math.Min(radius * 2f, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 1f)
        {
            path.AddRectangle(rectangle);
            path.CloseFigure();
            return path;
        }

        // The arcs run clockwise from the top-left corner, and GDI+ joins each one to the next
        // with a straight edge.
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180f, 90f);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270f, 90f);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }
}
