/*
 * Paints the editor's vector buttons in two styles and defines small helpers for the inspector.
 * The standard style (PaintStandard) layers a glass or parent backdrop, then a hover and press
 * fill, border, icon or caption, variant chevron and focus ring. The tile style (PaintToolTile)
 * has GaldaVioToolTile draw the base tile, then adds a selection overlay, pill tint, content and
 * focus. Animation values are eased by SmoothStep and blended into colours, and each fill stage
 * returns the colour used for glyphs and text. PaintTileWithSelection must run before
 * PaintListRowContent, because it writes the _selectPaint field that the row label reads.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    private sealed partial class EditorVectorButton : Button
    {
        /// <summary>
        /// Adds AccessibleStates.Selected to the base control states whenever the owning button's
        /// Selected is true, and adds nothing otherwise.
        /// </summary>
        private sealed class EditorVectorButtonAccessibleObject(EditorVectorButton owner) : ControlAccessibleObject(owner)
        {
            private EditorVectorButton _owner = owner;

            public override AccessibleStates State =>
                base.State | (_owner.Selected ? AccessibleStates.Selected : AccessibleStates.None);
        }

        /// <summary>
        /// Paints in a fixed back-to-front order: backdrop, fill, selection pill and indicator,
        /// border, icon, caption or icon content, chevron, focus ring. Later steps draw over
        /// earlier ones.
        /// </summary>
        private void PaintStandard(Graphics graphics)
        {
            // When AeroGlass.PaintBehind reports false, the parent's background is painted
            // instead, so the corners outside the rounded path show the parent.
            bool paintsBackdrop = AeroGlass.PaintBehind(this, graphics);
            if (!paintsBackdrop)
            {
                ParentBackdrop.PaintParent(this, graphics);
            }

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = AeroGlass.EdgeQuality;
            // Sizes below are written for 96 DPI and multiplied by this factor; at 144 DPI the
            // scale is 1.5, so a 22 px icon becomes 33 px.
            float scale = DeviceDpi / 96f;
            float hover = UiMotion.SmoothStep(_hoverAnimation.Value);
            float pressed = UiMotion.SmoothStep(_pressAnimation.Value);
            // Unset flat colours fall back down a chain: hover falls back to BackColor and pressed
            // falls back to hover. A button with neither set therefore never changes colour.
            Color hoverColor = FlatAppearance.MouseOverBackColor != Color.Empty
                ? FlatAppearance.MouseOverBackColor
                : BackColor;
            Color pressedColor = FlatAppearance.MouseDownBackColor != Color.Empty
                ? FlatAppearance.MouseDownBackColor
                : hoverColor;
            // Hover is blended first and pressed on top of it; with hover 1 and pressed 0.5 the
            // fill lands halfway between the hover and pressed colours.
            Color fill = UiMotion.Blend(BackColor, hoverColor, hover);
            fill = UiMotion.Blend(fill, pressedColor, pressed);
            if (paintsBackdrop && !SystemInformation.HighContrast)
            {
                fill = ResolveGlassFill(fill, hoverColor, pressedColor, hover, pressed);
            }

            // When glass is actually rendered and the mode is not Opaque, this replaces every
            // earlier fill result with a frost of the hover and press blend. Its strength is
            // whichever of hover or press is further along.
            if (paintsBackdrop &&
                GlassFill != GlassFillMode.Opaque &&
                AeroGlass.IsRendered(this))
            {
                fill = AeroGlass.FrostFill(
                    UiMotion.Blend(hoverColor, pressedColor, pressed),
                    Math.Max(hover, pressed));
            }

            // The path is inset by one scaled pixel and kept at least 1 wide and high, so very
            // small buttons still get a valid path.
            float inset = scale;
            var rectangle = new RectangleF(
                inset,
                inset,
                Math.Max(1f, Width - inset * 2f),
                Math.Max(1f, Height - inset * 2f));
            using GraphicsPath path = CreateSmoothRoundedPath(
                rectangle,
                Radius * scale);
            using (var brush = new SolidBrush(fill))
            {
                graphics.FillPath(brush, path);
            }

            // The colour returned here, rather than ForeColor, tints the tool icon, the button
            // icon and the caption drawn below.
            Color iconColor = PaintSharedSelectionPill(graphics, scale);

            PaintSelectionIndicator(graphics, scale);
            PaintStandardBorder(graphics, path, fill, paintsBackdrop, scale);

            if (ToolIcon is { } annotationTool)
            {
                // A 22 px icon is shrunk to keep 6 px clear on each side; for example, at scale 1
                // a 30 px tall button gets an 18 px icon.
                float iconSize = Math.Min(22f * scale, Math.Min(Width - 12f * scale, Height - 12f * scale));
                // Icon-only buttons centre the tool icon; otherwise it sits 13 px from the left,
                // leaving the caption room to the right.
                float iconLeft = IconOnly ? (Width - iconSize) / 2f : 13f * scale;
                var iconBounds = new RectangleF(
                    iconLeft,
                    (Height - iconSize) / 2f,
                    iconSize,
                    iconSize);
                DrawToolIcon(graphics, annotationTool, iconBounds, iconColor);
            }
            else if (WindowIcon is { } windowIcon)
            {
                // For a 20×20 button at scale 1 this gives min(16, 12) = 12; the Max keeps the
                // size at least 1 on tiny buttons.
                float iconSize = Math.Min(16f * scale, Math.Max(1f, Math.Min(Width, Height) - 8f * scale));
                var iconBounds = new RectangleF(
                    (Width - iconSize) / 2f,
                    (Height - iconSize) / 2f,
                    iconSize,
                    iconSize);
                // Any window icon value not listed falls through to the close glyph.
                GaldaVioIcons.Draw(
                    graphics,
                    windowIcon switch
                    {
                        EditorWindowIcon.Minimize => GaldaVioIcon.Minimize,
                        EditorWindowIcon.Maximize => GaldaVioIcon.Maximize,
                        EditorWindowIcon.Restore => GaldaVioIcon.Restore,
                        _ => GaldaVioIcon.Close
                    },
                    iconBounds,
                    ForeColor);
            }

            // A set Icon takes precedence over the caption; both the icon and any text are left to
            // DrawButtonContent.
            if (Icon is { } iconName)
            {
                GaldaVioIcons.DrawButtonContent(
                    graphics, this, Icon, iconColor, IconOnly);
            }
            else if (!IconOnly && !string.IsNullOrWhiteSpace(Text))
            {
                // The 42 px left inset clears a tool icon that spans 13 + 22 = 35 px at scale 1,
                // leaving a 7 px gap before the caption.
                int leftInset = Math.Max(1, (int)Math.Round(
                    (ToolIcon is null ? 8f : 42f) * scale));
                int rightInset = Math.Max(
                    1, (int)Math.Round(8f * scale));
                // Example at scale 1: a 60 px wide button is under 8 + 8 + 48 = 64. A 50 px
                // caption leaves an excess of 10, which is below 16, so both insets become 5. A
                // caption wider than the button gives a negative excess, and both insets clamp to
                // 1.
                if (ToolIcon is null &&
                    Width < leftInset + rightInset + 48f * scale)
                {
                    // Center a caption that is too wide for the usual insets.
                    int excess = Width - AppTypography.MeasureSingleLine(graphics, Text, Font).Width;
                    if (excess < leftInset + rightInset)
                    {
                        leftInset = rightInset = Math.Max(1, excess / 2);
                    }
                }

                Rectangle box = new(
                    leftInset,
                    0,
                    Math.Max(1, Width - leftInset - rightInset),
                    Height);
                // The last argument centres the caption only when there is no tool icon and the
                // alignment is not MiddleLeft.
                AppTypography.DrawLabel(
                    graphics,
                    Text,
                    Font,
                    box,
                    iconColor,
                    ToolIcon is null && TextAlign != ContentAlignment.MiddleLeft);
            }

            if (ShowVariants)
            {
                // The chevron is centred inside the variant hit area, so what is drawn matches the
                // region that responds to clicks, and it is greyed when the button is disabled.
                Rectangle v = VariantHitBounds;
                float chevron = 12f * scale;
                GaldaVioIcons.Draw(
                    graphics,
                    GaldaVioIcon.ChevronDown,
                    new RectangleF(
                        v.Left + (v.Width - chevron) / 2f,
                        v.Top + (v.Height - chevron) / 2f,
                        chevron,
                        chevron),
                    Enabled ? ForeColor : SystemColors.GrayText);
            }

            if (Focused && ShowFocusCues && Enabled)
            {
                // The ring sits 2.5 px inside the fill path. Its radius shrinks by 2 to stay
                // concentric, with a floor of 3 px so small radii keep a visible curve.
                float focusInset = 2.5f * scale;
                using GraphicsPath focusPath = CreateSmoothRoundedPath(new RectangleF(
                    rectangle.X + focusInset,
                    rectangle.Y + focusInset,
                    Math.Max(1f, rectangle.Width - focusInset * 2f),
                    Math.Max(1f, rectangle.Height - focusInset * 2f)),
                    Math.Max(3f * scale, (Radius - 2f) * scale));
                using var focusPen = new Pen(
                    ResolveFocusColor(FocusRingColor),
                    2f * scale) { LineJoin = LineJoin.Round };
                graphics.DrawPath(focusPen, focusPath);
            }
        }

        // Draws the outline, except over glass when the fill is not opaque.
        private void PaintStandardBorder(
            Graphics graphics,
            GraphicsPath path,
            Color fill,
            bool onGlass,
            float scale)
        {
            // A positive BorderThickness overrides FlatAppearance.BorderSize, and both are scaled.
            // No border is drawn when the size is zero or no border colour is set.
            float borderSize = (BorderThickness > 0f
                    ? BorderThickness
                    : FlatAppearance.BorderSize) * scale;
            if (borderSize <= 0f || FlatAppearance.BorderColor == Color.Empty)
            {
                return;
            }

            // Over glass, a frosted or quiet fill already defines the edge, so only an Opaque fill
            // gets an outline there.
            if (onGlass &&
                GlassFill != GlassFillMode.Opaque)
            {
                return;
            }

            // The pen width is kept at least 1, so a scaled border thinner than a pixel still
            // shows.
            using var border = new Pen(
                FlatAppearance.BorderColor, Math.Max(1f, borderSize))
            { LineJoin = LineJoin.Round };
            graphics.DrawPath(border, path);
        }

        /// <summary>
        /// High contrast overrides the configured ring colour with the system highlight, so the
        /// ring follows the user's contrast theme.
        /// </summary>
        private static Color ResolveFocusColor(Color configured) =>
            SystemInformation.HighContrast ? SystemColors.Highlight : configured;

        /// <summary>
        /// Explicit modes are returned unchanged. Auto picks Quiet when the button's colour matches
        /// its parent's and Frost otherwise; a button with no parent is always Frost.
        /// </summary>
        private GlassFillMode ResolveGlassFill()
        {
            if (GlassFill != GlassFillMode.Auto)
            {
                return GlassFill;
            }

            // ToArgb compares only the colour values, so a named colour and an equal unnamed ARGB
            // colour still count as matching.
            return Parent is not null &&
                Parent.BackColor.ToArgb() == BackColor.ToArgb()
                ? GlassFillMode.Quiet
                : GlassFillMode.Frost;
        }

        /// <summary>
        /// Quiet frosts only the hover and press tint, so a matching button at rest blends into its
        /// parent. Opaque keeps the blended fill. Frost frosts the blended fill at full strength.
        /// </summary>
        private Color ResolveGlassFill(
            Color fill,
            Color hoverColor,
            Color pressedColor,
            float hover,
            float press)
        {
            GlassFillMode mode = ResolveGlassFill();
            if (mode == GlassFillMode.Quiet)
            {
                return AeroGlass.FrostFill(
                    UiMotion.Blend(hoverColor, pressedColor, press),
                    Math.Max(hover, press));
            }

            if (mode == GlassFillMode.Opaque)
            {
                return fill;
            }

            return AeroGlass.FrostFill(fill, 1f);
        }

        /// <summary>
        /// Returns the colour for glyphs and text after the tile, row hover and selection overlay
        /// are painted. It also sets _selectPaint for the content painters that run afterwards.
        /// </summary>
        private Color PaintTileWithSelection(
            Graphics graphics,
            EditorThemePalette theme,
            float scale,
            bool focused)
        {
            // Animated selection is used only when the button is enabled, has no selection pill
            // and high contrast is off. Otherwise _selectPaint snaps straight to 0 or 1.
            bool animatedSelection = Enabled &&
                SelectionPill is null &&
                !SystemInformation.HighContrast;
            _selectPaint = animatedSelection
                ? UiMotion.SmoothStep(_selectAnimation.Value)
                : Selected ? 1f : 0f;
            // List rows use the shared RowHover glide. The tile's own hover is then passed as 0 so
            // hover is not drawn twice.
            HoverGlide? rowHover = ListRow && Enabled &&
                !SystemInformation.HighContrast
                ? RowHover
                : null;
            // The tile painter draws selection itself only in the non-animated case without a
            // pill. The animated overlay below handles the other case, so the two never stack.
            var state = new ToolTileState(
                Enabled,
                rowHover is null ? _hoverAnimation.Value : 0f,
                _pressAnimation.Value,
                !animatedSelection && Selected && SelectionPill is null,
                focused,
                ListRow);
            Color restColor = GaldaVioToolTile.Paint(
                graphics, this, TileBackdrop, theme, state, scale);
            if (rowHover is not null)
            {
                // On glass, the row hover fill is frosted so that it matches other glass surfaces.
                Color hoverFill = AeroGlass.IsOnGlass(this)
                    ? AeroGlass.FrostFill(theme.SurfaceHover, 1f)
                    : theme.SurfaceHover;
                float highlight = rowHover.Paint(
                    graphics, Location, ClientSize,
                    hoverFill, 8f * scale);
                // Hover only tints the glyph and caption of unselected rows.
                if (!Selected)
                {
                    restColor = UiMotion.Blend(
                        restColor, theme.TextPrimary,
                        UiMotion.SmoothStep(highlight));
                }
            }

            // No overlay is needed when selection is not animated or has fully faded out, so the
            // tile's colour is returned as is.
            if (!animatedSelection || _selectPaint <= 0f)
            {
                return restColor;
            }

            return PaintSelectionOverlay(graphics, theme, restColor, scale);
        }

        /// <summary>
        /// Fades the accent overlay in proportionally to _selectPaint. For example, an AccentSubtle
        /// alpha of 40 at paint 0.5 draws with alpha 20. The returned glyph colour moves toward
        /// AccentIndicator by the same amount.
        /// </summary>
        private Color PaintSelectionOverlay(
            Graphics graphics,
            EditorThemePalette theme,
            Color restColor,
            float scale)
        {
            float paint = _selectPaint;
            float inset = 0.5f * scale;
            var rectangle = new RectangleF(
                inset, inset,
                Math.Max(1f, Width - inset * 2f),
                Math.Max(1f, Height - inset * 2f));
            using GraphicsPath path = CreateSmoothRoundedPath(
                rectangle, 8f * scale);
            using (var fillBrush = new SolidBrush(Color.FromArgb(
                (int)MathF.Round(theme.AccentSubtle.A * paint),
                theme.AccentSubtle)))
            {
                graphics.FillPath(fillBrush, path);
            }

            // The side mark is drawn only on list rows at least 36 scaled pixels wide. Its height
            // is 16 px, clamped between 4 px and the row height minus 16; a 28 px row gets a 12 px
            // mark.
            if (ListRow && Width >= 36f * scale)
            {
                float markHeight = Math.Min(
                    16f * scale,
                    Math.Max(4f * scale, rectangle.Height - 16f * scale));
                var markBounds = new RectangleF(
                    rectangle.Left + 2f * scale,
                    rectangle.Top + (rectangle.Height - markHeight) / 2f,
                    3f * scale,
                    markHeight);
                using GraphicsPath markPath = CreateSmoothRoundedPath(
                    markBounds, markBounds.Width / 2f);
                using (var markBrush = new SolidBrush(Color.FromArgb(
                    (int)MathF.Round(theme.AccentIndicator.A * paint),
                    theme.AccentIndicator)))
                {
                    graphics.FillPath(markBrush, markPath);
                }
            }

            return UiMotion.Blend(
                restColor, theme.AccentIndicator, paint);
        }

        /// <summary>
        /// Lays out the row with an 18 px icon at x = 14 and text starting at 14 + 18 + 12 = 44 px
        /// at scale 1. The name and detail lines are centred together as one block.
        /// </summary>
        private void PaintListRowContent(
            Graphics graphics,
            EditorThemePalette theme,
            Color iconColor,
            float scale)
        {
            float iconSize = 18f * scale;
            float iconLeft = 14f * scale;
            var iconBounds = new RectangleF(
                iconLeft, (Height - iconSize) / 2f, iconSize, iconSize);
            if (ToolIcon is { } tool)
            {
                DrawToolIcon(graphics, tool, iconBounds, iconColor);
            }
            else if (Icon is { } icon)
            {
                GaldaVioIcons.Draw(graphics, icon, iconBounds, iconColor);
            }

            // Label colour follows _selectPaint, so it must already be set by
            // PaintTileWithSelection for this frame.
            Color labelColor = Enabled
                ? UiMotion.Blend(theme.TextPrimary, theme.SelectedText, _selectPaint)
                : theme.TextDisabled;
            int contentLeft = (int)Math.Round(iconLeft + iconSize + 12f * scale);
            int contentWidth = Math.Max(
                1,
                Width - contentLeft - (int)Math.Round(12f * scale));
            if (string.IsNullOrWhiteSpace(RowDetail))
            {
                AppTypography.DrawLabel(
                    graphics,
                    Text,
                    Font,
                    new Rectangle(contentLeft, 0, contentWidth, Height),
                    labelColor,
                    false);
                return;
            }

            // The detail font is created on first use and cached in the field for later paints.
            _rowDetailFont ??= AppTypography.CreateMetadata(9f);
            int nameHeight = AppTypography.MeasureSingleLine(graphics, Text, Font).Height;
            int detailHeight = AppTypography.MeasureSingleLine(
                graphics, RowDetail, _rowDetailFont).Height;
            // Example: a 48 px row with a 20 px name and a 16 px detail starts the block at 6.
            // Rows too short for both lines start at 0 rather than above the top edge.
            int block = Math.Max(0, (Height - nameHeight - detailHeight) / 2);
            AppTypography.DrawLabel(
                graphics,
                Text,
                Font,
                new Rectangle(contentLeft, block, contentWidth, nameHeight),
                labelColor,
                false);
            AppTypography.DrawLabel(
                graphics,
                RowDetail,
                _rowDetailFont,
                new Rectangle(
                    contentLeft,
                    block + nameHeight,
                    contentWidth,
                    detailHeight),
                Enabled ? theme.TextSecondary : theme.TextDisabled,
                false);
        }

        /// <summary>
        /// Paints the tile and selection first, which sets _selectPaint and the base glyph colour.
        /// The pill tint and content are then drawn over it, and the focus frame last.
        /// </summary>
        private void PaintToolTile(Graphics graphics, EditorThemePalette theme)
        {
            float scale = DeviceDpi / 96f;
            bool focused = Focused && ShowFocusCues && Enabled;
            Color iconColor = PaintTileWithSelection(
                graphics, theme, scale, focused);

            if (SelectionPill is not null)
            {
                float pillPaint = SelectionPill.Paint(graphics, this, theme, scale);
                if (Enabled)
                {
                    Color pillActive = SystemInformation.HighContrast
                        ? theme.SelectedText
                        : theme.Accent;
                    // A negative pill value snaps to the Selected state. In high contrast a
                    // selected button is forced to full tint. Any other value is used as the
                    // pill's animation progress.
                    pillPaint = pillPaint < 0f
                        ? Selected ? 1f : 0f
                        : SystemInformation.HighContrast && Selected
                            ? 1f
                            : pillPaint;
                    if (pillPaint > 0f)
                    {
                        iconColor = UiMotion.Blend(
                            iconColor, pillActive, pillPaint);
                    }
                }
            }

            graphics.CompositingQuality = AeroGlass.EdgeQuality;
            // List rows draw their own icon and label layout and skip the centred tile content
            // below.
            if (ListRow)
            {
                PaintListRowContent(graphics, theme, iconColor, scale);
                if (focused)
                {
                    GaldaVioToolTile.PaintFocus(
                        graphics, ClientSize, theme, scale);
                }
                return;
            }

            // Content priority is: stacked icon and label, then tool icon, then button icon, then
            // plain centred text. Only the first match is drawn.
            if (StackedLabel && Icon is { } stackedIcon)
            {
                GaldaVioToolTile.DrawStackedContent(
                    graphics, ClientSize, stackedIcon, Text, Font,
                    iconColor, scale);
            }
            else if (ToolIcon is { } tool)
            {
                // The 20 px tool icon shrinks to keep 6 px clear on each side, as in the standard
                // style.
                float iconSize = Math.Min(
                    20f * scale,
                    Math.Min(Width - 12f * scale, Height - 12f * scale));
                var icon = new RectangleF(
                    (Width - iconSize) / 2f,
                    (Height - iconSize) / 2f,
                    iconSize,
                    iconSize);
                DrawToolIcon(graphics, tool, icon, iconColor);
            }
            else if (Icon is { } iconName)
            {
                GaldaVioIcons.DrawButtonContent(
                    graphics, this, Icon, iconColor, IconOnly);
            }
            else if (!string.IsNullOrWhiteSpace(Text))
            {
                AppTypography.DrawLabel(
                    graphics,
                    Text,
                    Font,
                    ClientRectangle,
                    iconColor,
                    true);
            }

            // Quiet variant affordance in the bottom-right corner.
            if (ShowVariants)
            {
                // Draws a small right triangle, 4.5 px per leg, set 5 px in from the bottom-right
                // corner. It uses the glyph colour at alpha 150, or 70 when disabled.
                float size = 4.5f * scale;
                var corner = new PointF(Width - 5f * scale, Height - 5f * scale);
                using (var brush = new SolidBrush(Color.FromArgb(
                    Enabled ? 150 : 70, iconColor)))
                {
                    graphics.FillPolygon(brush, [
                        corner,
                        new PointF(corner.X - size, corner.Y),
                        new PointF(corner.X, corner.Y - size)
                    ]);
                }
            }

            if (focused)
            {
                GaldaVioToolTile.PaintFocus(
                    graphics, ClientSize, theme, scale);
            }
        }

        /// <summary>
        /// The diameter is capped by the shorter side. For example, a 100×20 rectangle with radius
        /// 16 gets a diameter of 20, giving fully round ends. A diameter of 1 or less falls back to
        /// a plain rectangle.
        /// </summary>
        private static GraphicsPath CreateSmoothRoundedPath(
            RectangleF rectangle,
            float radius)
        {
            var path = new GraphicsPath();
            float diameter = Math.Min(radius * 2f, Math.Min(
                rectangle.Width, rectangle.Height));
            if (diameter <= 1f)
            {
                path.AddRectangle(rectangle);
                path.CloseFigure();
                return path;
            }

            var arc = new RectangleF(
                rectangle.X, rectangle.Y, diameter, diameter);
            // Arcs run clockwise from the top-left corner: 180°, 270°, 0°, 90°. Each arc's start
            // joins the previous arc's end with a straight edge.
            path.AddArc(arc, 180, 90);
            arc.X = rectangle.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = rectangle.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = rectangle.X;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        public enum GlassFillMode { Auto, Quiet, Frost, Opaque }

        /// <summary>
        /// Maps the editor tool to its glyph through the outer form's ToolIcon mapping, so tile and
        /// standard buttons draw the same icon for a tool.
        /// </summary>
        private static void DrawToolIcon(
            Graphics graphics, EditorTool tool, RectangleF box, Color color) =>
            GaldaVioIcons.Draw(graphics, AnnotationEditorForm.ToolIcon(tool), box, color);

        private struct WindowPosition
        {
            public nint Window;
            public nint InsertAfter;
            public int X;
            public int Y;
            public int Width;
            public int Height;
            public uint Flags;
        }
    }

    private readonly partial struct CanvasPresentationGeometry(
        double OutputWidth,
        double OutputHeight,
        double ContentWidth,
        double ContentHeight,
        double ContentLeft,
        double ContentTop)
    {
        private readonly double _outputWidth = OutputWidth;
        private readonly double _outputHeight = OutputHeight;
        private readonly double _contentWidth = ContentWidth;
        private readonly double _contentHeight = ContentHeight;
        private readonly double _contentLeft = ContentLeft;
        private readonly double _contentTop = ContentTop;

        public double OutputWidth => _outputWidth;
        public double OutputHeight => _outputHeight;
        public double ContentWidth => _contentWidth;
        public double ContentHeight => _contentHeight;
        public double ContentLeft => _contentLeft;
        public double ContentTop => _contentTop;

        /// <summary>
        /// Produces record-style text: the type name and an opening brace, then the members written
        /// by PrintMembers with a trailing space when any were written, then the closing brace.
        /// </summary>
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder("CanvasPresentationGeometry { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            return builder.Append('}').ToString();
        }
    }

    /// <summary>
    /// Stacks children top to bottom without wrapping, and adds no margin or padding of its own so
    /// child margins alone set the spacing.
    /// </summary>
    private sealed class InspectorPage : FlowLayoutPanel
    {
        public InspectorPage()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            Margin = Padding.Empty;
            Padding = Padding.Empty;
        }

        /// <summary>
        /// Child widths are set before the base layout runs, so the flow uses the new sizes. For
        /// example, a 300 px client width with 6 px margins on each side gives children 288 px,
        /// never less than 1.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Stretch every child to the page's client width.
            int contentWidth = ClientSize.Width;
            foreach (Control control in Controls)
            {
                int wantedWidth = Math.Max(
                    1,
                    contentWidth - control.Margin.Horizontal);
                if (control.Width != wantedWidth)
                {
                    control.Width = wantedWidth;
                }
            }

            // After layout, the page height is set to the lowest visible child's bottom edge plus
            // its bottom margin; with no visible children the height becomes 0.
            base.OnLayout(levent);
            int bottom = 0;
            foreach (Control control in Controls)
            {
                // When ControlGetState is null, the control's Visible flag decides whether the
                // child counts toward the height.
                if (ControlGetState is not null
                    ? (bool)ControlGetState.Invoke(
                        control, [2])
                    : control.Visible)
                {
                    bottom = Math.Max(
                        bottom, control.Bottom + control.Margin.Bottom);
                }
            }

            // Size the page to the bottom of its visible children.
            if (Height != bottom)
            {
                Height = bottom;
            }
        }
    }

    /// <summary>
    /// A user-painted, double-buffered control that repaints on resize and supports a transparent
    /// back colour. It is not selectable, so it cannot take focus.
    /// </summary>
    private sealed class InspectorColorSwatch : Control
    {
        public InspectorColorSwatch()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor,
                true);
            SetStyle(ControlStyles.Selectable, false);
        }
    }

    /// <summary>
    /// Used as a key through the record's member-wise equality. Objects is matched with the list
    /// object's own Equals rather than by comparing items one by one.
    /// </summary>
    private sealed record DevicePreviewKey(
        AcquiredFrame Original,
        IReadOnlyList<AnnotationObject> Objects,
        ImagePixelRect Crop,
        CanvasVisualStyle Style,
        ExportRecipe Recipe);
}
