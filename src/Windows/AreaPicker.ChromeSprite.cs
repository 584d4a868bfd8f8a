/*
 * Lays out and paints the picker's floating chrome into AreaPickerSprite surfaces: a title chip, a
 * key-hint strip, pills, colour readouts, toasts and a loupe shadow. Most Render methods first
 * measure their texts on a private 1×1 measuring surface. They add those widths to Dip-scaled
 * paddings to get a panel size, then call BeginPanel. BeginPanel asks the sprite for that size
 * plus Margin on every side and paints the rounded panel and its border. The caller then draws
 * each text at the x positions it measured. If the sprite cannot allocate, BeginPanel returns null
 * and the render stops without drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace GaldaVio.Windows;

internal sealed class AreaPickerChrome : IDisposable
{
    /// <summary>
    /// Ratio of the given DPI to 96, so 144 dpi gives 1.5. A non-finite or non-positive DPI falls
    /// back to 1.
    /// </summary>
    private readonly float _scale;
    private readonly Graphics _measure;
    /// <summary>
    /// Exists only to back _measure with a Graphics for text measurement. It is disposed after
    /// _measure in Dispose.
    /// </summary>
    private readonly Bitmap _measureSurface = new(1, 1);
    private readonly Font _body;
    private readonly Font _strong;
    private readonly Font _small;
    /// <summary>
    /// Brushes, pens and rounded paths used below come from this instance and are never disposed by
    /// the drawing code here. They are released when the chrome is disposed.
    /// </summary>
    private readonly UiPaintCache _paint = new();

    public AreaPickerChrome(EditorThemePalette palette, double dpi)
    {
        _scale = double.IsFinite(dpi) && dpi > 0 ? (float)(dpi / 96) : 1;

        // Chrome colours are drawn fully opaque.
        Panel = Opaque(palette.PanelTop);
        Control = Opaque(palette.Button);
        ControlHover = Opaque(palette.ButtonHover);
        Border = Opaque(palette.RawBorder);
        Text = Opaque(palette.Text);
        Muted = Opaque(palette.MutedText);
        Accent = Opaque(palette.Accent);
        AccentHover = Opaque(palette.AccentHover);
        AccentText = Opaque(palette.AccentText);
        // Derived from the already opaque Border and Text, so it must be assigned after them.
        KeyShadow = UiMotion.Blend(Border, Text, 0.18f);

        // Sizes are pixels times the scale. For example, 13 at scale 1.5 gives a 19.5 px font.
        _body = AppTypography.Create(13 * _scale, UiFontWeight.Medium, GraphicsUnit.Pixel, UiFontRole.Body);
        _strong = AppTypography.Create(13 * _scale, UiFontWeight.SemiBold, GraphicsUnit.Pixel, UiFontRole.Body);
        _small = AppTypography.Create(12 * _scale, UiFontWeight.SemiBold, GraphicsUnit.Pixel, UiFontRole.Body);

        _measure = Graphics.FromImage(_measureSurface);
        _measure.TextRenderingHint = TextRenderingHint.AntiAlias;
    }

    public Color Panel { get; }
    public Color Control { get; }
    public Color ControlHover { get; }
    public Color Border { get; }
    public Color Text { get; }
    public Color Muted { get; }
    public Color Accent { get; }
    public Color AccentHover { get; }
    public Color AccentText { get; }
    private Color KeyShadow { get; }

    public Font BodyFont => _body;
    public Font StrongFont => _strong;
    public Font SmallFont => _small;

    /// <summary>
    /// Space left around every panel body inside its sprite, where the blurred shadow can spread.
    /// At scale 1 it is 30 pixels on each side.
    /// </summary>
    public int Margin => Dip(30);

    public AreaShadow PanelShadow => new(Blur: Dip(24), OffsetY: Dip(8), Opacity: 72);
    public AreaShadow PillShadow => new(Blur: Dip(18), OffsetY: Dip(6), Opacity: 66);

    /// <summary>
    /// Rounds, then floors at 1, so no dimension collapses to zero. MathF.Round rounds halves to
    /// even, so at scale 1 Dip(4.5) is 4 and Dip(1.5) is 2.
    /// </summary>
    public int Dip(float value) => Math.Max(1, (int)MathF.Round(value * _scale));

    public int Measure(string text, Font font)
    {
        // Null or empty text measures 0, and DrawLine skips a zero width, so a missing label takes
        // no space.
        if (string.IsNullOrEmpty(text)) return 0;
        return AppTypography.MeasureSingleLine(_measure, text, font).Width;
    }

    public void RenderChip(
        AreaPickerSprite sprite,
        Bitmap icon,
        bool screen,
        string title,
        string size,
        string action)
    {
        var chip = Dip(40);
        var chipIcon = Dip(24);
        var gap = Dip(10);
        var padX = Dip(12);
        var maximumTitle = Dip(320);
        var titleWidth = Math.Min(Measure(title, _strong), maximumTitle);
        var sizeWidth = Measure(size, _body);
        var actionWidth = Measure(action, _strong);

        // The title is capped in width; size and action take their measured width.
        var width = Dip(8) + chipIcon + gap + titleWidth + gap + sizeWidth + padX + 1 + padX + actionWidth + Dip(14);

        // At scale 1, with a title 100 wide, size 60 and action 50, the body is 301 × 40 and the
        // sprite 361 × 100.
        var graphics = BeginPanel(sprite, width, chip, Dip(10), PanelShadow, out var bounds);
        if (graphics is null) return;
        // Disposes only the Graphics wrapper at the end of the method; the drawn pixels stay in
        // the sprite.
        using var _ = graphics;

        var x = bounds.Left + Dip(8);
        // Centres the icon vertically in the chip: (40 − 24) / 2 = 8 at scale 1.
        var iconBounds = new Rectangle(x, bounds.Top + ((chip - chipIcon) / 2), chipIcon, chipIcon);
        if (screen) DrawScreenGlyph(graphics, iconBounds);
        else DrawAppIcon(graphics, iconBounds, icon);
        x += chipIcon + gap;

        DrawLine(graphics, title, _strong, Text, x, bounds, titleWidth);
        x += titleWidth + gap;

        // Same frame as the title, so both texts rest on one baseline.
        DrawLine(graphics, size, _body, Muted, x, bounds, sizeWidth);
        x += sizeWidth + padX;

        // A one-pixel vertical divider.
        var rule = Dip(18);
        // Centred like the icon: (40 − 18) / 2 = 11 from the top at scale 1.
        graphics.FillRectangle(_paint.Brush(Border), x, bounds.Top + ((chip - rule) / 2), 1, rule);
        x += 1 + padX;

        DrawLine(graphics, action, _strong, Accent, x, bounds, actionWidth);
    }

    /// <summary>
    /// Width is both side pads, plus for each item its key, two cap pads, the label gap and the
    /// label, plus one gap between neighbours. With no items the body is just the two side pads.
    /// </summary>
    public void RenderKeyStrip(AreaPickerSprite sprite, IReadOnlyList<(string Key, string Action)> items)
    {
        var height = Dip(40);
        var sidePad = Dip(16);
        var capPad = Dip(7);
        var gap = Dip(18);
        var labelGap = Dip(6);

        var width = sidePad * 2;
        foreach (var (key, label) in items)
            width += Measure(key, _small) + (capPad * 2) + labelGap + Measure(label, _body);
        // Max keeps an empty list from subtracting a gap.
        width += gap * Math.Max(0, items.Count - 1);

        var graphics = BeginPanel(sprite, width, height, Dip(12), PanelShadow, out var bounds);
        if (graphics is null) return;
        using var _ = graphics;

        var x = bounds.Left + sidePad;
        foreach (var (key, label) in items)
        {
            var keyWidth = Measure(key, _small);
            var labelWidth = Measure(label, _body);
            // The cap is 22 tall plus the 2-dip lower edge DrawKeycap adds, 24 in all. Raising it
            // one pixel centres that whole shape: (40 − 22) / 2 − 1 = 8 = (40 − 24) / 2 at scale
            // 1.
            var cap = new Rectangle(
                x,
                bounds.Top + ((height - Dip(22)) / 2) - 1,
                keyWidth + (capPad * 2),
                Dip(22));
            DrawKeycap(graphics, cap, key);
            // cap.Right already includes both cap pads, matching the width summed above.
            x = cap.Right + labelGap;
            DrawLine(graphics, label, _body, Muted, x, bounds, labelWidth);
            // The gap after the last item is never drawn into, so the layout width counting only
            // gaps between items still fits.
            x += labelWidth + gap;
        }
    }

    // A small pill: strong text followed by muted text.
    public void RenderPill(AreaPickerSprite sprite, string strong, string muted)
    {
        var height = Dip(30);
        var padX = Dip(12);
        var gap = Dip(6);
        var strongWidth = Measure(strong, _strong);
        var mutedWidth = Measure(muted, _body);

        // Width is padX + strong + gap + muted + padX, the same offsets used by the two DrawLine
        // calls below.
        var graphics = BeginPanel(sprite, padX + strongWidth + gap + mutedWidth + padX, height, Dip(8), PillShadow, out var bounds);
        if (graphics is null) return;
        using var _ = graphics;

        DrawLine(graphics, strong, _strong, Text, bounds.Left + padX, bounds, strongWidth);
        DrawLine(graphics, muted, _body, Muted, bounds.Left + padX + strongWidth + gap, bounds, mutedWidth);
    }

    public void RenderReadout(AreaPickerSprite sprite, Color swatch, string strong, string muted)
    {
        var height = Dip(28);
        var padX = Dip(10);
        var swatchSize = Dip(12);
        var gap = Dip(8);
        var strongWidth = Measure(strong, _small);
        var mutedWidth = Measure(muted, _body);
        // The Dip(4) space between the strong and muted text is the same offset used when the
        // muted text is drawn.
        var width = padX + swatchSize + gap + strongWidth + Dip(4) + mutedWidth + padX;

        var graphics = BeginPanel(sprite, width, height, Dip(7), PillShadow, out var bounds);
        if (graphics is null) return;
        using var _ = graphics;

        // Float division lets an odd leftover centre on a half pixel; 28 − 12 = 16 gives 8 at
        // scale 1.
        var chip = new RectangleF(
            bounds.Left + padX,
            bounds.Top + (height - swatchSize) / 2f,
            swatchSize,
            swatchSize);
        var swatchShape = _paint.RoundedPath(chip, Dip(3));
        // The swatch is forced opaque, like the rest of the chrome, while its outline uses the
        // panel border colour.
        graphics.FillPath(_paint.Brush(Opaque(swatch)), swatchShape);
        graphics.DrawPath(_paint.Pen(Border, 1f), swatchShape);

        var x = bounds.Left + padX + swatchSize + gap;
        DrawLine(graphics, strong, _small, Text, x, bounds, strongWidth);
        DrawLine(graphics, muted, _body, Muted, x + strongWidth + Dip(4), bounds, mutedWidth);
    }

    public void RenderToast(AreaPickerSprite sprite, string text)
    {
        var height = Dip(36);
        var padX = Dip(16);
        // Measured once and used for both the panel width and the drawn label, so the text fits
        // the pads exactly.
        var width = Measure(text, _strong);

        var graphics = BeginPanel(sprite, width + (padX * 2), height, Dip(10), PanelShadow, out var bounds);
        if (graphics is null) return;
        using var _ = graphics;

        DrawLine(graphics, text, _strong, Text, bounds.Left + padX, bounds, width);
    }

    /// <summary>
    /// Produces only the shadow. Begin copies the circle's shadow into the sprite, and the returned
    /// Graphics is disposed at once with nothing painted on it. A radius of diameter / 2 turns the
    /// square body into a circle.
    /// </summary>
    public void RenderLoupeShadow(AreaPickerSprite sprite, int diameter)
    {
        var margin = Margin;
        var circle = new Rectangle(margin, margin, diameter, diameter);

        var graphics = sprite.Begin(
            diameter + (margin * 2),
            diameter + (margin * 2),
            circle,
            diameter / 2,
            new AreaShadow(Blur: Dip(26), OffsetY: Dip(10), Opacity: 100));
        graphics?.Dispose();
    }

    /// <summary>
    /// body is the panel rectangle in sprite coordinates, offset by Margin. It is assigned even
    /// when the sprite fails to allocate and null is returned, so callers must check the result.
    /// </summary>
    public Graphics BeginPanel(AreaPickerSprite sprite, int width, int height, int radius, AreaShadow shadow, out Rectangle body)
    {
        var margin = Margin;
        body = new Rectangle(margin, margin, width, height);

        var graphics = sprite.Begin(width + (margin * 2), height + (margin * 2), body, radius, shadow);
        if (graphics is null) return null;

        // The border is inset by half a pixel so its stroke stays inside the panel's footprint.
        var panel = _paint.RoundedPath(new RectangleF(body.Left, body.Top, body.Width, body.Height), radius);
        // The fill covers the full body; only the stroke is inset.
        graphics.FillPath(_paint.Brush(Panel), panel);
        var border = _paint.RoundedPath(
            new RectangleF(body.Left + 0.5f, body.Top + 0.5f, body.Width - 1f, body.Height - 1f),
            radius - 0.5f);
        graphics.DrawPath(_paint.Pen(Border, 1f), border);

        return graphics;
    }

    // Each label sits in a strip the width of its own advance plus one pixel, vertically centred in
    // the row. Every caller passes the same measure it lays out with.
    public static void DrawLine(Graphics graphics, string text, Font font, Color color, int x, Rectangle row, int width)
    {
        if (width <= 0 || string.IsNullOrEmpty(text)) return;
        AppTypography.DrawText(
            graphics,
            text,
            font,
            new Rectangle(x, row.Top, width + 1, row.Height),
            color,
            StringAlignment.Near,
            StringAlignment.Center,
            hotkeyPrefix: false,
            noClip: true);
    }

    /// <summary>
    /// Centres on both axes inside bounds; the keycap labels use it.
    /// </summary>
    public static void DrawCentered(Graphics graphics, string text, Font font, Color color, Rectangle bounds)
    {
        AppTypography.DrawText(
            graphics,
            text,
            font,
            bounds,
            color,
            StringAlignment.Center,
            StringAlignment.Center,
            hotkeyPrefix: false,
            noClip: true);
    }

    /// <summary>
    /// FillRounded and StrokeRounded take their path, brush and pen from _paint, so callers dispose
    /// nothing.
    /// </summary>
    public void FillRounded(Graphics graphics, RectangleF bounds, float radius, Color color)
    {
        var path = _paint.RoundedPath(bounds, radius);
        graphics.FillPath(_paint.Brush(color), path);
    }

    public void StrokeRounded(Graphics graphics, RectangleF bounds, float radius, Color color, float width)
    {
        var path = _paint.RoundedPath(bounds, radius);
        graphics.DrawPath(_paint.Pen(color, width), path);
    }

    public Pen Pen(Color color, float width) => _paint.Pen(color, width);
    public SolidBrush Brush(Color color) => _paint.Brush(color);

    // A physical keycap: a darker lower edge sits beneath the face and shows as a strip
    // below it.
    private void DrawKeycap(Graphics graphics, Rectangle cap, string key)
    {
        var radius = Dip(5);
        // The lower edge is filled first, 2 dip lower, so the face drawn over it leaves only a
        // bottom strip of KeyShadow showing.
        FillRounded(graphics, new RectangleF(cap.Left, cap.Top + Dip(2), cap.Width, cap.Height), radius, KeyShadow);
        FillRounded(graphics, new RectangleF(cap.Left, cap.Top, cap.Width, cap.Height), radius, Control);
        // Inset by half a pixel for the same reason as the panel border in BeginPanel.
        StrokeRounded(graphics, new RectangleF(cap.Left + 0.5f, cap.Top + 0.5f, cap.Width - 1f, cap.Height - 1f), radius - 0.5f, Border, 1f);
        DrawCentered(graphics, key, _small, Text, cap);
    }

    // A genuine application icon when available, otherwise a rounded tile with a thick
    // window-frame glyph (frame plus title bar reads as "window" at small sizes).
    private void DrawAppIcon(Graphics graphics, Rectangle bounds, Bitmap icon)
    {
        var image = Dip(20);
        var target = new Rectangle(
            bounds.Left + ((bounds.Width - image) / 2),
            bounds.Top + ((bounds.Height - image) / 2),
            image,
            image);
        if (icon is not null)
        {
            // The interpolation mode is restored after the image is drawn, so later drawing on
            // this Graphics keeps the settings SmoothGraphics.Prepare applied.
            var previous = graphics.InterpolationMode;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(icon, target);
            graphics.InterpolationMode = previous;
            return;
        }

        FillRounded(graphics, target, Dip(5), Accent);
        // At scale 1 Dip(1.5) rounds to 2.
        var stroke = Math.Max(1, Dip(1.5f));
        // At scale 1 the 20 × 20 tile shrinks by Dip(4.5) = 4 horizontally and 5 vertically on
        // each side, leaving a 12 × 10 frame.
        var glyph = RectangleF.Inflate(target, -Dip(4.5f), -Dip(5));
        graphics.DrawRectangle(Pen(AccentText, stroke), glyph.X, glyph.Y, glyph.Width, glyph.Height);
        // A solid top band Dip(2.5) tall, 2 px at scale 1, forms the title bar.
        graphics.FillRectangle(Brush(AccentText), glyph.X, glyph.Y, glyph.Width, Dip(2.5f));
    }

    private void DrawScreenGlyph(Graphics graphics, Rectangle bounds)
    {
        // Kept as a float and not rounded through Dip, so at scale 1 the stroke is 1.75.
        var stroke = Math.Max(1, 1.75f * _scale);
        // At scale 1 a 24-wide bounds gives an 18 × 12 screen outline starting 5 down. A stand and
        // a foot are drawn beneath it.
        var frame = new RectangleF(
            bounds.Left + Dip(3),
            bounds.Top + Dip(5),
            bounds.Width - Dip(6),
            Dip(12));
        StrokeRounded(graphics, frame, Dip(2.5f), Text, stroke);
        var x = bounds.Left + (bounds.Width / 2f);
        // The stand drops Dip(3) from the frame. The 8-wide foot sits Dip(3.5) below the frame,
        // which is 4 at scale 1 since halves round to even.
        graphics.DrawLine(Pen(Text, stroke), x, frame.Bottom, x, frame.Bottom + Dip(3));
        graphics.DrawLine(Pen(Text, stroke), x - Dip(4), frame.Bottom + Dip(3.5f), x + Dip(4), frame.Bottom + Dip(3.5f));
    }

    /// <summary>
    /// Keeps RGB and forces alpha to 255.
    /// </summary>
    private static Color Opaque(Color color) => Color.FromArgb(255, color.R, color.G, color.B);

    public void Dispose()
    {
        // The Graphics is disposed before the 1×1 bitmap it draws on.
        _measure.Dispose();
        _measureSurface.Dispose();
        _paint.Dispose();
        _body.Dispose();
        _strong.Dispose();
        _small.Dispose();
    }
}
