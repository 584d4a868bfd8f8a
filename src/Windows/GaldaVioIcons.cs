/*
 * Draws the application's icons as vector glyphs on a 24-unit grid with GDI+. Draw is the entry
 * point: it first tries the active curated set, then picks a stroke weight and either renders the
 * Solid silhouette through a per-thread bitmap cache or scales the Graphics and runs the icon's
 * Artwork delegate on an IconCanvas. Solid rendering runs the same delegate several times under
 * different CanvasPass values. Collect gathers closed outlines into a SolidPlan, Resolve decides
 * which are outer silhouettes, and the Ink and Knock passes paint two bitmaps that are combined
 * per pixel. Because the Ink and Knock passes match outlines to the plan by a running index, each
 * delegate must issue its shape calls in the same order on every run. Style and the duotone
 * colours are static and are read at draw time.
 */
using System.Runtime.InteropServices;

using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using Forms = System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Static drawing helpers; the only shared mutable state is the three static properties and the
/// thread-static solid cache.
/// </summary>
internal static class GaldaVioIcons
{
    /// <summary>
    /// Transparent margin, in device pixels, on each side of a cached solid bitmap, so antialiased
    /// edges and strokes reaching past the 24-unit grid are not cut off. DrawSolid shifts the
    /// bitmap back by the same amount, converted to logical units.
    /// </summary>
    private const int SolidPadding = 2;

    /// <summary>
    /// One cache per thread, so no locking is needed. The key holds the device pixel size, the ARGB
    /// colour and the pen width in hundredths, so a change in any of them produces a new bitmap.
    /// The cache owns its bitmaps and disposes them when it is flushed.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<(GaldaVioIcon Icon, int Pixels, int ColorArgb, int PenDeci), Drawing.Bitmap>? t_solidCache;

    /// <summary>
    /// Read on every draw and by CreatePen and IconCanvas, so a change applies from the next draw
    /// onward.
    /// </summary>
    public static GaldaVioIconStyle Style { get; set; }

    /// <summary>
    /// Secondary tone used when the stroke colour is dark (brightness below 0.5), that is, when the
    /// icon sits on a light background; an empty colour falls back to the stroke colour.
    /// </summary>
    public static Drawing.Color DuotoneOnLight { get; set; }

    /// <summary>
    /// Secondary tone used when the stroke colour is light (brightness 0.5 or more); an empty
    /// colour falls back to the stroke colour.
    /// </summary>
    public static Drawing.Color DuotoneOnDark { get; set; }

    /// <summary>Duotone secondary tone: the stroke at reduced strength over whichever of the two configured
    /// tones matches its brightness; falls back to the stroke colour when that tone is not set.</summary>
    private static Drawing.Color DuotoneFill(Drawing.Color icon)
    {
        // A light stroke implies a dark background, which gets the weaker alpha factor of 0.42
        // instead of 0.50.
        var overDark = icon.GetBrightness() >= 0.5f;
        var tone = overDark ? DuotoneOnDark : DuotoneOnLight;
        // Alpha comes from the stroke, RGB from the chosen tone. For a white stroke with A 255 the
        // alpha is round(107.1) = 107; for a black stroke it is round(127.5) = 128.
        return Drawing.Color.FromArgb((int)Math.Round(icon.A * (overDark ? 0.42f : 0.50f)), tone.IsEmpty ? icon : tone);
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive; null, empty and unrecognised names all give Round.
    /// </summary>
    public static GaldaVioIconStyle ParseStyle(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "sharp" => GaldaVioIconStyle.Sharp,
        "bold" => GaldaVioIconStyle.Bold,
        "duotone" => GaldaVioIconStyle.Duotone,
        "solid" => GaldaVioIconStyle.Solid,
        _ => GaldaVioIconStyle.Round
    };

    /// <summary>
    /// Stroke pen for the active style: round caps/joins by default, square caps and clipped mitre joins for
    /// Sharp ("Tall & Sharp"), a heavier stroke for Bold and Solid; Duotone keeps the round geometry.
    /// </summary>
    public static Drawing.Pen CreatePen(Drawing.Color color, float stroke)
    {
        // Style is read once so that the width multiplier and the cap choice come from the same
        // value.
        var style = Style;
        // Multiplies the caller's width, for example 2.0 becomes 2.8 for Bold, 2.16 for Sharp and
        // 2.2 for Solid. PenWidth depends on this to make solid bitmaps match the outline weight.
        var width = style switch
        {
            GaldaVioIconStyle.Bold => stroke * 1.40f,
            GaldaVioIconStyle.Sharp => stroke * 1.08f,
            GaldaVioIconStyle.Solid => stroke * 1.10f,
            _ => stroke
        };
        // MiterClipped with limit 3 keeps corners pointed but cuts very acute joins off at three
        // half-widths instead of letting them spike.
        if (style == GaldaVioIconStyle.Sharp)
            return new Drawing.Pen(color, width)
            {
                StartCap = Drawing2D.LineCap.Square,
                EndCap = Drawing2D.LineCap.Square,
                LineJoin = Drawing2D.LineJoin.MiterClipped,
                MiterLimit = 3f
            };
        // The caller owns the returned pen and must dispose it.
        return new Drawing.Pen(color, width)
        {
            StartCap = Drawing2D.LineCap.Round,
            EndCap = Drawing2D.LineCap.Round,
            LineJoin = Drawing2D.LineJoin.Round
        };
    }

    /// <summary>
    /// Icons are square, so the glyph is centred in bounds at the smaller of width and height.
    /// strokeWidth is in 24-unit grid units, not device pixels.
    /// </summary>
    public static void Draw(
        Drawing.Graphics graphics,
        GaldaVioIcon icon,
        Drawing.RectangleF bounds,
        Drawing.Color color,
        float? strokeWidth = null)
    {
        var size = Math.Min(bounds.Width, bounds.Height);
        // Zero or negative bounds draw nothing. This also covers DrawButtonContent when a tiny
        // control gives a negative icon size.
        if (size <= 0)
        {
            return;
        }

        // A curated set takes precedence over Style, and strokeWidth is ignored on that path.
        if (TryDrawFromSet(graphics, icon, bounds, color))
        {
            return;
        }

        // Heavier strokes at small draw sizes to compensate for antialiasing coverage.
        // Explicit callers keep their exact metrics and bypass this.
        var weight = strokeWidth ?? (size < 17f ? 2.20f : size < 22f ? 2.05f : 1.90f);

        // Icons in SolidKeepsOutline fall through to the outline path even in Solid style, so they
        // stay outlines.
        if (Style == GaldaVioIconStyle.Solid && !SolidKeepsOutline.Contains(icon))
        {
            DrawSolid(graphics, icon, bounds, size, color, weight);
            return;
        }

        // Save and Restore in finally return the caller's transform and quality settings even if
        // an artwork delegate throws.
        var state = graphics.Save();
        try
        {
            graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = AeroGlass.EdgeQuality;
            graphics.CompositingMode = Drawing2D.CompositingMode.SourceOver;
            // Centres the square in bounds. For bounds 40×24 at (0,0), size is 24 and the offset
            // is (8,0).
            graphics.TranslateTransform(
                bounds.Left + (bounds.Width - size) / 2f,
                bounds.Top + (bounds.Height - size) / 2f);
            // Maps the 24-unit artwork onto size. Pen widths scale too: weight 2.2 at size 16
            // draws about 1.47 device units wide at unit page scale.
            graphics.ScaleTransform(size / 24f, size / 24f);
            // allowTint is false for SolidKeepsOutline icons, so they never get a duotone fill in
            // any style.
            using var canvas = new IconCanvas(graphics, color, weight, allowTint: !SolidKeepsOutline.Contains(icon));
            // The dictionary indexer throws KeyNotFoundException for an icon that has no Artwork
            // entry.
            Artwork[icon](canvas);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Draws the icon from the active curated icon set with the set's stroke weight.
    /// False when no set is active or the set lacks the icon.
    /// </summary>
    public static bool TryDrawFromSet(Drawing.Graphics graphics, GaldaVioIcon icon, Drawing.RectangleF bounds, Drawing.Color color)
    {
        // No active set, or a set without this icon, lets Draw fall back to the built-in artwork.
        if (GaldaVioIconSets.Active is not { } sets || !sets.TryGetValue(icon, out var layers))
        {
            return false;
        }

        var size = Math.Min(bounds.Width, bounds.Height);
        // Returns true even for empty bounds, so callers do not fall back to the built-in artwork
        // just because nothing was drawn.
        if (size > 0)
        {
            // The set receives the duotone secondary tone derived from the colour and the set's
            // own weight, not the size-based weight Draw computes.
            GaldaVioIconSets.Draw(graphics, layers, bounds, size, color, DuotoneFill(color), GaldaVioIconSets.ActiveWeight);
        }

        return true;
    }

    /// <summary>
    /// Solid glyph: rendered at the exact device pixel size into a premultiplied bitmap, cached per thread,
    /// and drawn pixel-aligned as a flat tinted silhouette.
    /// </summary>
    private static void DrawSolid(Drawing.Graphics graphics, GaldaVioIcon icon, Drawing.RectangleF bounds, float size, Drawing.Color color, float stroke)
    {
        // Disposed through using; M11 is taken as the logical-to-device scale and OffsetX/OffsetY
        // as the translation, so only translation and scale are considered.
        using var transform = graphics.Transform;
        var scale = Math.Abs(transform.Elements[0]);
        // A near-zero scale would give an absurd pixel size and divisions by almost nothing below,
        // so it falls back to 1.
        if (scale < 0.01f)
        {
            scale = 1f;
        }

        // Rendered at the exact device size with a floor of 4 pixels. Size 20 at scale 1.5 gives
        // 30 pixels.
        var pixels = Math.Max(4, (int)Math.Round(size * scale));
        // Applies the Solid multiplier from CreatePen, so weight 2.05 becomes about 2.255 and is
        // keyed as its value times 100, rounded.
        var penWidth = PenWidth(stroke);
        var key = (icon, pixels, color.ToArgb(), (int)Math.Round(penWidth * 100f));
        var cache = t_solidCache ??= new();
        // On a miss the glyph is rendered once per key and reused by later draws on this thread.
        if (!cache.TryGetValue(key, out var bitmap))
        {
            // Once 384 entries are reached, the whole cache is flushed and every bitmap disposed,
            // rather than evicting entries one at a time. No cached bitmap is in use at this
            // point, because each draw finishes with its bitmap before returning.
            if (cache.Count >= 384)
            {
                foreach (var stale in cache.Values)
                {
                    stale.Dispose();
                }

                cache.Clear();
            }

            bitmap = RenderSolid(icon, pixels, color, penWidth);
            cache.Add(key, bitmap);
        }

        // Same centring as Draw, in logical units.
        var left = bounds.Left + (bounds.Width - size) / 2f;
        var top = bounds.Top + (bounds.Height - size) / 2f;
        // Snaps the top-left to a whole device pixel. With scale 1.5, OffsetX 0 and left 10.3, the
        // device x is 15.45, which rounds to 15, so left moves by -0.45/1.5 = -0.3 to 10.0.
        var deviceLeft = transform.OffsetX + left * scale;
        var deviceTop = transform.OffsetY + top * scale;
        left += ((float)Math.Round(deviceLeft) - deviceLeft) / scale;
        top += ((float)Math.Round(deviceTop) - deviceTop) / scale;

        var state = graphics.Save();
        try
        {
            // Nearest-neighbour sampling with a half-pixel offset and an exact 1:1 size copies the
            // bitmap pixels unchanged instead of resampling and blurring them.
            graphics.InterpolationMode = Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = Drawing2D.PixelOffsetMode.Half;
            graphics.CompositingMode = Drawing2D.CompositingMode.SourceOver;
            graphics.CompositingQuality = Drawing2D.CompositingQuality.HighSpeed;
            // Converts the bitmap's pixel size back to logical units and steps back by the
            // padding, so the glyph area lands on the snapped left and top.
            graphics.DrawImage(bitmap, new Drawing.RectangleF(
                left - SolidPadding / scale,
                top - SolidPadding / scale,
                bitmap.Width / scale,
                bitmap.Height / scale));
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Builds a throwaway pen only to reuse CreatePen's style multiplier, keeping solid and outline
    /// weights consistent.
    /// </summary>
    private static float PenWidth(float stroke)
    {
        using var pen = CreatePen(Drawing.Color.Black, stroke);
        return pen.Width;
    }

    /// <summary>
    /// Result is a premultiplied bitmap of pixels plus twice the padding on each side; 30 pixels
    /// gives a 34×34 bitmap. The caller owns it.
    /// </summary>
    private static Drawing.Bitmap RenderSolid(GaldaVioIcon icon, int pixels, Drawing.Color color, float penWidth)
    {
        var side = pixels + SolidPadding * 2;
        // The plan owns cloned paths from the Collect pass and disposes them when rendering ends.
        using var plan = new SolidPlan();
        // Collect never touches the Graphics: Line and Curve skip drawing in this pass and Shape
        // only clones paths, so a null Graphics is never dereferenced.
        using (var collect = new IconCanvas(null!, Drawing.Color.White, penWidth, CanvasPass.Collect, plan))
        {
            Artwork[icon](collect);
        }

        // Must run before Ink and Knock, because IsFilled returns false for every index until
        // _filled is sized.
        plan.Resolve();

        // Only the alpha channels are used: ink holds the silhouettes and knock holds what is cut
        // out of them, both painted in white.
        using var ink = new Drawing.Bitmap(side, side, Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var knock = new Drawing.Bitmap(side, side, Drawing.Imaging.PixelFormat.Format32bppPArgb);
        PaintSolidPass(ink, icon, pixels, penWidth, CanvasPass.Ink, plan);
        // SolidKeepsDetail icons skip Knock, so nothing is cut out of their silhouettes.
        if (!SolidKeepsDetail.Contains(icon))
        {
            PaintSolidPass(knock, icon, pixels, penWidth, CanvasPass.Knock, plan);
        }

        var result = new Drawing.Bitmap(side, side, Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var area = new Drawing.Rectangle(0, 0, side, side);
        // Each bitmap is locked in the same premultiplied format. A stride can exceed side×4, so
        // rows are copied one at a time into packed buffers.
        var inkData = ink.LockBits(area, Drawing.Imaging.ImageLockMode.ReadOnly, Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var knockData = knock.LockBits(area, Drawing.Imaging.ImageLockMode.ReadOnly, Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var resultData = result.LockBits(area, Drawing.Imaging.ImageLockMode.WriteOnly, Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            // Packed buffers use side×4 bytes per row with no stride padding.
            var length = side * side * 4;
            var inkBytes = new byte[length];
            var knockBytes = new byte[length];
            var resultBytes = new byte[length];
            for (var row = 0; row < side; row++)
            {
                Marshal.Copy(inkData.Scan0 + row * inkData.Stride, inkBytes, row * side * 4, side * 4);
                Marshal.Copy(knockData.Scan0 + row * knockData.Stride, knockBytes, row * side * 4, side * 4);
            }

            for (var i = 0; i < length; i += 4)
            {
                // Coverage is ink × (1 − knock) × colour alpha, in integer steps. Ink 255 with
                // knock 0 gives 255, knock 255 gives 0, and ink 128 with knock 64 gives
                // 128×191/255 = 95.
                var alpha = inkBytes[i + 3] * (255 - knockBytes[i + 3]) / 255 * color.A / 255;
                // 32-bit ARGB pixels lie in memory as B, G, R, A. Each channel is premultiplied by
                // the coverage, so pure red at alpha 95 stores R = 95.
                resultBytes[i] = (byte)(color.B * alpha / 255);
                resultBytes[i + 1] = (byte)(color.G * alpha / 255);
                resultBytes[i + 2] = (byte)(color.R * alpha / 255);
                resultBytes[i + 3] = (byte)alpha;
            }

            for (var row = 0; row < side; row++)
            {
                Marshal.Copy(resultBytes, row * side * 4, resultData.Scan0 + row * resultData.Stride, side * 4);
            }
        }
        finally
        {
            // Unlocked in finally so the bitmaps stay usable or disposable even if a copy throws.
            ink.UnlockBits(inkData);
            knock.UnlockBits(knockData);
            result.UnlockBits(resultData);
        }

        return result;
    }

    /// <summary>
    /// Draws one Solid pass into target with the same 24-unit mapping as Draw, shifted in by the
    /// padding.
    /// </summary>
    private static void PaintSolidPass(Drawing.Bitmap target, GaldaVioIcon icon, int pixels, float penWidth, CanvasPass pass, SolidPlan plan)
    {
        using var graphics = Drawing.Graphics.FromImage(target);
        graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
        graphics.TranslateTransform(SolidPadding, SolidPadding);
        // Scales the 24-unit grid to the glyph's pixel size; the padding translation above is
        // applied first, in device pixels.
        graphics.ScaleTransform(pixels / 24f, pixels / 24f);
        // Knock is clipped to the union of the silhouettes, so cuts appear only where there is
        // ink. Open strokes outside the silhouettes stay visible from the Ink pass.
        if (pass == CanvasPass.Knock)
        {
            using var clip = plan.FilledRegion();
            graphics.Clip = clip;
        }

        // A fresh canvas per pass restarts _closedIndex at 0, so shapes line up with the plan in
        // Collect order.
        using var canvas = new IconCanvas(graphics, Drawing.Color.White, penWidth, pass, plan);
        Artwork[icon](canvas);
    }

    /// <summary>
    /// Lays out an optional icon and the control's text as one horizontally centred group. With no
    /// icon, only the centred label is drawn.
    /// </summary>
    public static void DrawButtonContent(Drawing.Graphics graphics, Forms.Control control, GaldaVioIcon? icon, Drawing.Color color, bool iconOnly = false)
    {
        if (icon is null)
        {
            AppTypography.DrawLabel(graphics, control.Text, control.Font, control.ClientRectangle, color, true);
            return;
        }

        // Layout constants are in 96-DPI units and scale with the control's DPI.
        var scale = control.DeviceDpi / 96f;
        // Icon is 20 units, capped to the smaller side minus an 8-unit margin. At 144 DPI a 120×36
        // control gives min(30, 24) = 24.
        var iconSize = Math.Min(20f * scale, Math.Min(control.Width, control.Height) - 8f * scale);
        // Text keeps its measured width but gets no more than the width left after the icon and 22
        // units. In the example above that is 120 − 24 − 33 = 63.
        var textWidth = iconOnly
            ? 0f
            : Math.Min(AppTypography.MeasureSingleLine(graphics, control.Text, control.Font).Width, Math.Max(0f, control.Width - iconSize - 22f * scale));
        // The 6-unit gap exists only when text is shown, so icon-only buttons stay exactly
        // centred.
        var gap = textWidth > 0f ? 6f * scale : 0f;
        // Centres the icon, gap and text together as one group.
        var left = (control.Width - iconSize - gap - textWidth) / 2f;
        Draw(graphics, icon.Value, new Drawing.RectangleF(left, (control.Height - iconSize) / 2f, iconSize, iconSize), color);
        if (textWidth > 0f)
        {
            // The text box starts after the icon and gap, spans the full height, gets 2 units of
            // slack and is rounded up to whole pixels.
            var textBounds = Drawing.Rectangle.Ceiling(new Drawing.RectangleF(left + iconSize + gap, 0f, textWidth + 2f, control.Height));
            AppTypography.DrawLabel(graphics, control.Text, control.Font, textBounds, color, true);
        }
    }

    /// <summary>
    /// Closed outlines of a glyph for the Solid style: Resolve marks the outermost outlines as filled and
    /// leaves the outlines nested inside them as holes.
    /// </summary>
    private sealed class SolidPlan : IDisposable
    {
        /// <summary>
        /// Closed unfilled outlines, in the order the artwork drew them; indices here match
        /// _closedIndex in the Ink and Knock passes.
        /// </summary>
        private readonly List<Drawing2D.GraphicsPath> _closed = new();
        /// <summary>
        /// Empty until Resolve runs, so IsFilled reports false for every index before then.
        /// </summary>
        private bool[] _filled = Array.Empty<bool>();

        public void Add(Drawing2D.GraphicsPath path) => _closed.Add(path);

        /// <summary>
        /// An index past the resolved count is treated as a hole rather than throwing.
        /// </summary>
        public bool IsFilled(int index) => index < _filled.Length && _filled[index];

        /// <summary>
        /// Compares every pair of outlines. An outline becomes a hole when any other outline
        /// contains its bounds, is more than 5% larger in area and contains the centre of its
        /// bounds. Depth is not alternated: anything inside any other outline is a hole.
        /// </summary>
        public void Resolve()
        {
            _filled = new bool[_closed.Count];
            for (var i = 0; i < _closed.Count; i++)
            {
                var container = false;
                var bounds = _closed[i].GetBounds();
                // The probe is the centre of the outline's bounding box, tested against the
                // candidate container's interior.
                var probe = new Drawing.PointF(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
                for (var j = 0; j < _closed.Count && !container; j++)
                    if (j != i)
                    {
                        var outer = _closed[j].GetBounds();
                        // Small tolerance so bounds that coincide up to rounding still count as
                        // contained.
                        outer.Inflate(0.05f, 0.05f);
                        // Strictly larger: coincident paths tie on area and must not contain each other.
                        container = outer.Contains(bounds) &&
                                    outer.Width * outer.Height > bounds.Width * bounds.Height * 1.05f &&
                                    _closed[j].IsVisible(probe);
                    }

                // For Frame, the outer 18×18 box (about 18.1² ≈ 328 after inflating) contains the
                // inner 9×9 box and exceeds 81×1.05, so the inner box is a hole and the outer box
                // is filled.
                _filled[i] = !container;
            }
        }

        /// <summary>
        /// Union of the filled outlines, used as the Knock clip; the caller disposes the region.
        /// </summary>
        public Drawing.Region FilledRegion()
        {
            var region = new Drawing.Region();
            // A new Region is infinite, so it must be emptied first or the union would cover
            // everything. Glyphs with no filled outline give an empty region, and Knock then draws
            // nothing.
            region.MakeEmpty();
            for (var i = 0; i < _closed.Count; i++)
                if (_filled[i])
                    region.Union(_closed[i]);
            return region;
        }

        /// <summary>
        /// Disposes the cloned paths added during Collect.
        /// </summary>
        public void Dispose()
        {
            foreach (var path in _closed)
                path.Dispose();
        }
    }

    /// <summary>
    /// Drop shape made only of open Bézier curves, so in Solid style it adds nothing to the plan
    /// and renders as strokes.
    /// </summary>
    private static void DrawBlur(IconCanvas canvas)
    {
        canvas.Curve(12f, 2.5f, 10.8f, 6.2f, 5.5f, 10.2f, 5.5f, 15f);
        canvas.Curve(5.5f, 15f, 5.5f, 18.6f, 8.4f, 21.5f, 12f, 21.5f);
        canvas.Curve(12f, 21.5f, 15.6f, 21.5f, 18.5f, 18.6f, 18.5f, 15f);
        canvas.Curve(18.5f, 15f, 18.5f, 10.2f, 13.2f, 6.2f, 12f, 2.5f);
        // Inner highlight stroke inside the drop.
        canvas.Curve(8.9f, 15.4f, 8.9f, 17.1f, 10.2f, 18.4f, 11.9f, 18.5f);
    }

    private static void DrawCanvas(IconCanvas canvas)
    {
        // Closed frame with corner crop marks; the icon is in SolidKeepsOutline, so it is never
        // turned into a silhouette.
        canvas.Box(6f, 6f, 12f, 12f, 1.5f);
        canvas.Line(2f, 6f, 3.8f, 6f);
        canvas.Line(6f, 2f, 6f, 3.8f);
        canvas.Line(20.2f, 6f, 22f, 6f);
        canvas.Line(18f, 2f, 18f, 3.8f);
        canvas.Line(2f, 18f, 3.8f, 18f);
        canvas.Line(6f, 20.2f, 6f, 22f);
        canvas.Line(20.2f, 18f, 22f, 18f);
        canvas.Line(18f, 20.2f, 18f, 22f);
    }

    private static void DrawPalette(IconCanvas canvas)
    {
        // Outline built from curves and one line, which are open strokes and not closed outlines,
        // so the Solid plan sees only the dots.
        canvas.Curve(12f, 3f, 6.5f, 3f, 3f, 7.5f, 3f, 12f);
        canvas.Curve(3f, 12f, 3f, 17f, 7f, 21f, 12f, 21f);
        canvas.Curve(12f, 21f, 14f, 21f, 14.6f, 19.4f, 14f, 18f);
        canvas.Curve(14f, 18f, 13.2f, 16.2f, 14.5f, 15f, 16.5f, 15f);
        canvas.Line(16.5f, 15f, 18f, 15f);
        canvas.Curve(18f, 15f, 20f, 15f, 21f, 13.5f, 21f, 12f);
        canvas.Curve(21f, 12f, 21f, 7f, 17f, 3f, 12f, 3f);
        // Filled dots stay filled in every style, and the empty Knock clip keeps them from being
        // cut out in Solid.
        canvas.Circle(7.8f, 10.5f, 1.3f, filled: true);
        canvas.Circle(11.5f, 7.3f, 1.3f, filled: true);
        canvas.Circle(15.8f, 8.8f, 1.3f, filled: true);
        canvas.Circle(8.3f, 15.2f, 1.3f, filled: true);
    }

    private static void DrawKeyboard(IconCanvas canvas)
    {
        // In Solid the body becomes the silhouette, and the filled keys and space bar below are
        // cut out of it by Knock.
        canvas.Box(2.5f, 6f, 19f, 12f, 2.5f);
        canvas.Circle(6.5f, 10f, 0.95f, filled: true);
        canvas.Circle(10.2f, 10f, 0.95f, filled: true);
        canvas.Circle(13.8f, 10f, 0.95f, filled: true);
        canvas.Circle(17.5f, 10f, 0.95f, filled: true);
        canvas.Line(8f, 14.2f, 16f, 14.2f);
    }

    private static void DrawClapperboard(IconCanvas canvas)
    {
        // Neither the body nor the slanted lid contains the other's bounds, so both are filled
        // silhouettes in Solid.
        canvas.Box(3f, 10f, 18f, 10f, 2f);
        canvas.Polygon(3f, 10f, 3.2f, 6.6f, 19.4f, 3f, 20.2f, 6.4f);
        // The lid stripes lie inside the lid silhouette and are cut out in Solid.
        canvas.Line(8.4f, 5.4f, 9.4f, 8.8f);
        canvas.Line(13.9f, 4.2f, 14.9f, 7.6f);
    }

    /// <summary>
    /// Shared with MutedMicrophone, which adds its slash after these calls.
    /// </summary>
    private static void DrawMicrophone(IconCanvas canvas)
    {
        // Capsule body: radius 3 on a 6-wide box makes fully round ends.
        canvas.Box(9f, 2f, 6f, 12f, 3f);
        canvas.Curve(5f, 10f, 5f, 20f, 19f, 20f, 19f, 10f);
        canvas.Line(12f, 18f, 12f, 22f);
        canvas.Line(8f, 22f, 16f, 22f);
    }

    /// <summary>
    /// Shared with MutedCamera, which adds its slash after these calls.
    /// </summary>
    private static void DrawCamera(IconCanvas canvas)
    {
        canvas.Box(2.5f, 6.5f, 13.5f, 11f, 2.5f);
        canvas.Polygon(16f, 10.5f, 21.5f, 7.5f, 21.5f, 16.5f, 16f, 13.5f);
    }

    /// <summary>
    /// Artwork for every built-in icon in 24-unit grid coordinates. Draw and RenderSolid index it
    /// directly, so an icon missing here throws. Each delegate must be deterministic and call its
    /// shapes in the same order every time.
    /// </summary>
    private static readonly IReadOnlyDictionary<GaldaVioIcon, Action<IconCanvas>> Artwork = new Dictionary<GaldaVioIcon, Action<IconCanvas>>
    {
        [GaldaVioIcon.MagicWand] = c =>
        {
            c.Line(3.5f, 20.5f, 14.5f, 9.5f);
            c.Line(12.5f, 7.5f, 16.5f, 11.5f);
            // Eight-point star drawn filled; filled polygons are also stroked, so its points get
            // the pen's joins.
            c.Polygon(true, 18f, 2f, 19.1f, 4.9f, 22f, 6f, 19.1f, 7.1f, 18f, 10f, 16.9f, 7.1f, 14f, 6f, 16.9f, 4.9f);
            c.Line(8f, 3.5f, 8f, 6.5f);
            c.Line(6.5f, 5f, 9.5f, 5f);
            c.Line(20f, 14f, 20f, 17f);
            c.Line(18.5f, 15.5f, 21.5f, 15.5f);
        },
        [GaldaVioIcon.Sparkle] = c =>
        {
            c.Polygon(11f, 3.5f, 12.6f, 8.4f, 17.5f, 10f, 12.6f, 11.6f, 11f, 16.5f, 9.4f, 11.6f, 4.5f, 10f, 9.4f, 8.4f);
            c.Polygon(18f, 15f, 18.8f, 17.2f, 21f, 18f, 18.8f, 18.8f, 18f, 21f, 17.2f, 18.8f, 15f, 18f, 17.2f, 17.2f);
        },
        [GaldaVioIcon.Magnet] = c =>
        {
            c.Line(5f, 4f, 5f, 12f);
            c.Curve(5f, 12f, 5f, 21.3f, 19f, 21.3f, 19f, 12f);
            c.Line(19f, 12f, 19f, 4f);
            // Three-point polyline: the cap edge and one inner side of the magnet.
            c.Line(5f, 4f, 9.5f, 4f, 9.5f, 12f);
            c.Curve(9.5f, 12f, 9.5f, 15.8f, 14.5f, 15.8f, 14.5f, 12f);
            c.Line(14.5f, 12f, 14.5f, 4f, 19f, 4f);
            c.Line(5f, 8f, 9.5f, 8f);
            c.Line(14.5f, 8f, 19f, 8f);
        },
        [GaldaVioIcon.Light] = c =>
        {
            // In Solid the core circle is the silhouette; the rays start outside it, so Knock does
            // not cut them.
            c.Circle(12f, 12f, 4f);
            // Eight rays 45° apart from radius 7 to 9.5. At i = 2, angle π/2 gives a ray from
            // (12,19) to (12,21.5).
            for (var i = 0; i < 8; i++)
            {
                var angle = i * MathF.PI / 4f;
                c.Line(
                    12f + 7f * MathF.Cos(angle), 12f + 7f * MathF.Sin(angle),
                    12f + 9.5f * MathF.Cos(angle), 12f + 9.5f * MathF.Sin(angle));
            }
        },
        [GaldaVioIcon.Frame] = c =>
        {
            c.Box(3f, 3f, 18f, 18f, 4f);
            // Nested inside the outer box, so Solid fills the outer square and engraves this
            // outline into it.
            c.Box(7.5f, 7.5f, 9f, 9f, 1.5f);
        },
        [GaldaVioIcon.Film] = c =>
        {
            c.Box(3f, 4f, 18f, 16f, 2.5f);
            // In Solid these dividers fall inside the filled body and are cut out as lines.
            c.Line(8f, 4f, 8f, 20f);
            c.Line(16f, 4f, 16f, 20f);
            c.Line(3f, 9f, 8f, 9f);
            c.Line(3f, 15f, 8f, 15f);
            c.Line(16f, 9f, 21f, 9f);
            c.Line(16f, 15f, 21f, 15f);
        },
        [GaldaVioIcon.TimelineScale] = c =>
        {
            c.Line(3f, 12f, 21f, 12f);
            c.Line(7f, 8f, 3f, 12f, 7f, 16f);
            c.Line(17f, 8f, 21f, 12f, 17f, 16f);
        },
        [GaldaVioIcon.Aspect] = c =>
        {
            c.Box(3f, 5.5f, 18f, 13f, 2.5f);
            c.Line(7f, 12.5f, 7f, 9.5f, 10f, 9.5f);
            c.Line(17f, 11.5f, 17f, 14.5f, 14f, 14.5f);
        },
        [GaldaVioIcon.Tilt3D] = c =>
        {
            // Closed hexagon; its inner edges below are cut into the silhouette in Solid.
            c.Polygon(12f, 3f, 20f, 7.5f, 20f, 16.5f, 12f, 21f, 4f, 16.5f, 4f, 7.5f);
            c.Line(4f, 7.5f, 12f, 12f, 20f, 7.5f);
            c.Line(12f, 12f, 12f, 21f);
        },
        [GaldaVioIcon.Filters] = c =>
        {
            c.Line(3.5f, 6f, 7f, 6f);
            c.Line(12f, 6f, 20.5f, 6f);
            c.Circle(9.5f, 6f, 2.5f);
            c.Line(3.5f, 12f, 12f, 12f);
            c.Line(17f, 12f, 20.5f, 12f);
            c.Circle(14.5f, 12f, 2.5f);
            c.Line(3.5f, 18f, 5.5f, 18f);
            c.Line(10.5f, 18f, 20.5f, 18f);
            c.Circle(8f, 18f, 2.5f);
        },
        [GaldaVioIcon.Select] = c =>
        {
            c.Polygon(4.5f, 4.5f, 20f, 10.6f, 13.4f, 13.4f, 10.6f, 20f);
        },
        [GaldaVioIcon.Crop] = c =>
        {
            c.Line(7f, 3f, 7f, 17f, 21f, 17f);
            c.Line(3f, 7f, 17f, 7f, 17f, 21f);
        },
        [GaldaVioIcon.Rectangle] = c =>
        {
            c.Box(3.5f, 5f, 17f, 14f, 2.5f);
        },
        [GaldaVioIcon.FilledRectangle] = c =>
        {
            c.Box(3.5f, 5f, 17f, 14f, 2.5f);
            c.Box(6.5f, 8f, 11f, 8f, 1f, filled: true);
        },
        [GaldaVioIcon.Ellipse] = c =>
        {
            c.Circle(12f, 12f, 8.5f);
        },
        [GaldaVioIcon.Line] = c =>
        {
            c.Line(4.5f, 19.5f, 19.5f, 4.5f);
        },
        [GaldaVioIcon.Arrow] = c =>
        {
            c.Line(5.5f, 18.5f, 18f, 6f);
            c.Line(8.5f, 6f, 18f, 6f, 18f, 15.5f);
        },
        [GaldaVioIcon.Text] = c =>
        {
            c.Line(4.5f, 7.5f, 4.5f, 4.5f, 19.5f, 4.5f, 19.5f, 7.5f);
            c.Line(12f, 4.5f, 12f, 19.5f);
            c.Line(9f, 19.5f, 15f, 19.5f);
        },
        [GaldaVioIcon.Blur] = DrawBlur,
        [GaldaVioIcon.Draw] = c =>
        {
            c.Polygon(3.5f, 20.5f, 4.6f, 16.2f, 16f, 4.8f, 19.2f, 8f, 7.8f, 19.4f);
            c.Line(13.6f, 7.2f, 16.8f, 10.4f);
        },
        [GaldaVioIcon.Highlight] = c =>
        {
            c.Polygon(8.2f, 11.2f, 15f, 4.4f, 19.6f, 9f, 12.8f, 15.8f);
            c.Line(8.2f, 11.2f, 5.6f, 16.2f, 7.8f, 18.4f, 12.8f, 15.8f);
            c.Line(3.5f, 21f, 20.5f, 21f);
        },
        [GaldaVioIcon.Counter] = c =>
        {
            c.Circle(12f, 12f, 8.5f);
            c.Line(9.8f, 9.4f, 12.4f, 7.6f, 12.4f, 16.4f);
            c.Line(9.8f, 16.4f, 14.8f, 16.4f);
        },
        [GaldaVioIcon.HighlightText] = c =>
        {
            c.Line(6f, 5f, 18f, 5f);
            c.Line(12f, 5f, 12f, 15f);
            c.Line(9f, 15f, 15f, 15f);
            c.Box(4f, 19f, 16f, 2f, 1f, filled: true);
        },
        [GaldaVioIcon.Spotlight] = c =>
        {
            c.Circle(12f, 12f, 5f);
            c.Line(12f, 2f, 12f, 4f);
            c.Line(12f, 20f, 12f, 22f);
            c.Line(2f, 12f, 4f, 12f);
            c.Line(20f, 12f, 22f, 12f);
        },
        [GaldaVioIcon.Zoom] = c =>
        {
            c.Circle(10.5f, 10.5f, 6.5f);
            c.Line(15.5f, 15.5f, 21f, 21f);
            // The plus sign lies inside the lens and is cut out in Solid; the handle stays as ink.
            c.Line(7.5f, 10.5f, 13.5f, 10.5f);
            c.Line(10.5f, 7.5f, 10.5f, 13.5f);
        },
        [GaldaVioIcon.Ruler] = c =>
        {
            c.Box(3f, 7f, 18f, 10f, 2f);
            c.Line(7f, 7f, 7f, 11f);
            c.Line(12f, 7f, 12f, 13f);
            c.Line(17f, 7f, 17f, 11f);
        },
        [GaldaVioIcon.Play] = c =>
        {
            // Filled triangle that is also stroked, which rounds its corners with the pen.
            c.Polygon(true, 7f, 4f, 20f, 12f, 7f, 20f);
        },
        [GaldaVioIcon.Pause] = c =>
        {
            // Filled boxes use the brush only, with no pen outline.
            c.Box(6f, 4f, 4f, 16f, 1f, filled: true);
            c.Box(14f, 4f, 4f, 16f, 1f, filled: true);
        },
        [GaldaVioIcon.Stop] = c =>
        {
            c.Box(5f, 5f, 14f, 14f, 2f, filled: true);
        },
        [GaldaVioIcon.Previous] = c =>
        {
            c.Line(5f, 5f, 5f, 19f);
            c.Polygon(19f, 5f, 9f, 12f, 19f, 19f);
        },
        [GaldaVioIcon.Next] = c =>
        {
            c.Line(19f, 5f, 19f, 19f);
            c.Polygon(5f, 5f, 15f, 12f, 5f, 19f);
        },
        [GaldaVioIcon.Cut] = c =>
        {
            c.Circle(6f, 6f, 3f);
            c.Circle(6f, 18f, 3f);
            c.Line(8f, 8f, 20f, 20f);
            c.Line(8f, 16f, 20f, 4f);
        },
        [GaldaVioIcon.Split] = c =>
        {
            c.Line(12f, 3f, 12f, 21f);
            c.Line(8f, 6f, 3f, 6f, 3f, 18f, 8f, 18f);
            c.Line(16f, 6f, 21f, 6f, 21f, 18f, 16f, 18f);
        },
        [GaldaVioIcon.Delete] = c =>
        {
            c.Line(3f, 6f, 21f, 6f);
            c.Line(9f, 6f, 9f, 3f, 15f, 3f, 15f, 6f);
            c.Line(5f, 6f, 6f, 21f, 18f, 21f, 19f, 6f);
            c.Line(10f, 10f, 10f, 17f);
            c.Line(14f, 10f, 14f, 17f);
        },
        [GaldaVioIcon.Visuals] = c =>
        {
            c.Line(3.5f, 6f, 7f, 6f);
            c.Line(12f, 6f, 20.5f, 6f);
            c.Circle(9.5f, 6f, 2.5f);
            c.Line(3.5f, 12f, 12f, 12f);
            c.Line(17f, 12f, 20.5f, 12f);
            c.Circle(14.5f, 12f, 2.5f);
            c.Line(3.5f, 18f, 5.5f, 18f);
            c.Line(10.5f, 18f, 20.5f, 18f);
            c.Circle(8f, 18f, 2.5f);
        },
        [GaldaVioIcon.More] = c =>
        {
            c.Circle(5f, 12f, 1.5f, filled: true);
            c.Circle(12f, 12f, 1.5f, filled: true);
            c.Circle(19f, 12f, 1.5f, filled: true);
        },
        [GaldaVioIcon.Tools] = c =>
        {
            c.Box(3.5f, 3.5f, 7f, 7f, 2f);
            c.Box(13.5f, 3.5f, 7f, 7f, 2f);
            c.Box(3.5f, 13.5f, 7f, 7f, 2f);
            c.Line(13.5f, 17f, 20.5f, 17f);
            c.Line(17f, 13.5f, 17f, 20.5f);
        },
        [GaldaVioIcon.AppMenu] = c =>
        {
            c.Line(4f, 6f, 20f, 6f);
            c.Line(4f, 12f, 20f, 12f);
            c.Line(4f, 18f, 20f, 18f);
        },
        [GaldaVioIcon.Close] = c =>
        {
            c.Line(6f, 6f, 18f, 18f);
            c.Line(18f, 6f, 6f, 18f);
        },
        [GaldaVioIcon.Minimize] = c =>
        {
            c.Line(5f, 15f, 19f, 15f);
        },
        [GaldaVioIcon.Maximize] = c =>
        {
            c.Box(5f, 5f, 14f, 14f, 1f);
        },
        [GaldaVioIcon.Restore] = c =>
        {
            c.Box(4f, 8f, 12f, 12f, 1f);
            c.Line(8f, 5f, 8f, 4f, 20f, 4f, 20f, 16f, 19f, 16f);
        },
        [GaldaVioIcon.Inspector] = c =>
        {
            c.Box(3f, 4f, 18f, 16f, 2f);
            c.Line(15f, 4f, 15f, 20f);
        },
        [GaldaVioIcon.Copy] = c =>
        {
            c.Box(8f, 8f, 13f, 13f, 2f);
            c.Line(16f, 4f, 16f, 3f, 3f, 3f, 3f, 16f, 4f, 16f);
        },
        [GaldaVioIcon.Export] = c =>
        {
            c.Line(12f, 15f, 12f, 3f);
            c.Line(7f, 8f, 12f, 3f, 17f, 8f);
            c.Line(4f, 14f, 4f, 20f, 20f, 20f, 20f, 14f);
        },
        [GaldaVioIcon.Folder] = c =>
        {
            c.Polygon(3f, 7f, 3f, 4f, 9f, 4f, 12f, 7f, 21f, 7f, 21f, 20f, 3f, 20f);
        },
        [GaldaVioIcon.Plus] = c =>
        {
            c.Line(5f, 12f, 19f, 12f);
            c.Line(12f, 5f, 12f, 19f);
        },
        [GaldaVioIcon.Minus] = c =>
        {
            c.Line(5f, 12f, 19f, 12f);
        },
        [GaldaVioIcon.ChevronDown] = c =>
        {
            c.Line(6f, 9f, 12f, 15f, 18f, 9f);
        },
        [GaldaVioIcon.ChevronUp] = c =>
        {
            c.Line(6f, 15f, 12f, 9f, 18f, 15f);
        },
        [GaldaVioIcon.ChevronRight] = c =>
        {
            c.Line(9f, 6f, 15f, 12f, 9f, 18f);
        },
        [GaldaVioIcon.ChevronLeft] = c =>
        {
            c.Line(15f, 6f, 9f, 12f, 15f, 18f);
        },
        [GaldaVioIcon.Undo] = c =>
        {
            c.Line(3f, 4f, 3f, 10f, 9f, 10f);
            // The control points reach outside the 24-unit grid to shape the return sweep.
            c.Curve(3f, 10f, 12f, -1f, 28f, 13f, 16f, 20f);
        },
        [GaldaVioIcon.Redo] = c =>
        {
            c.Line(21f, 4f, 21f, 10f, 15f, 10f);
            c.Curve(21f, 10f, 12f, -1f, -4f, 13f, 8f, 20f);
        },
        [GaldaVioIcon.Image] = c =>
        {
            c.Box(3f, 3f, 18f, 18f, 2f);
            c.Circle(8f, 8f, 2f);
            c.Line(3f, 17f, 9f, 12f, 13f, 16f, 17f, 11f, 21f, 15f);
        },
        [GaldaVioIcon.Layers] = c =>
        {
            c.Polygon(3f, 7f, 12f, 3f, 21f, 7f, 12f, 11f);
            c.Line(3f, 12f, 12f, 16f, 21f, 12f);
            c.Line(3f, 17f, 12f, 21f, 21f, 17f);
        },
        [GaldaVioIcon.Pin] = c =>
        {
            c.Line(12f, 16f, 12f, 22f);
            c.Polygon(7f, 3f, 17f, 3f, 16f, 11f, 20f, 16f, 4f, 16f, 8f, 11f);
        },
        [GaldaVioIcon.Check] = c =>
        {
            c.Line(4f, 12f, 9f, 17f, 20f, 6f);
        },
        [GaldaVioIcon.Information] = c =>
        {
            // Outer ring closed and unfilled, so Solid fills it and cuts out the dot and stem.
            c.Circle(12f, 12f, 9f);
            c.Circle(12f, 7f, 0.9f, filled: true);
            c.Line(11f, 11f, 12f, 11f, 12f, 17f);
        },
        [GaldaVioIcon.Record] = c =>
        {
            c.Circle(12f, 12f, 9f);
            // Record is in SolidKeepsDetail, so in Solid the dot is not cut out and the icon
            // becomes a solid disc.
            c.Circle(12f, 12f, 4f, filled: true);
        },
        [GaldaVioIcon.History] = c =>
        {
            // Three curves form an open arc, so History adds no closed outline to the Solid plan.
            c.Curve(4.2f, 14f, 5.4f, 18.6f, 10.6f, 21.3f, 15.2f, 19.6f);
            c.Curve(15.2f, 19.6f, 19.9f, 17.9f, 21.6f, 12.4f, 19.2f, 8.1f);
            c.Curve(19.2f, 8.1f, 16.8f, 3.8f, 10.6f, 2.4f, 6.6f, 5.6f);
            c.Line(3.5f, 4.5f, 3.5f, 9f, 8f, 9f);
            c.Line(3.5f, 9f, 6.6f, 5.6f);
            c.Line(12f, 8f, 12f, 12.5f, 15f, 14.5f);
        },
        [GaldaVioIcon.Warning] = c =>
        {
            c.Polygon(12f, 3f, 22f, 21f, 2f, 21f);
            c.Line(12f, 9f, 12f, 14f);
            c.Circle(12f, 17.5f, 0.9f, filled: true);
        },
        [GaldaVioIcon.Microphone] = DrawMicrophone,
        [GaldaVioIcon.Display] = c =>
        {
            c.Box(3f, 4f, 18f, 13f, 2f);
            c.Line(3f, 13.5f, 21f, 13.5f);
            c.Line(9f, 20.5f, 15f, 20.5f);
            c.Line(12f, 17f, 12f, 20.5f);
        },
        [GaldaVioIcon.Laptop] = c =>
        {
            c.Box(5f, 4.5f, 14f, 10.5f, 1.5f);
            c.Line(5f, 15f, 2.5f, 19f, 21.5f, 19f, 19f, 15f);
        },
        [GaldaVioIcon.Phone] = c =>
        {
            c.Box(7f, 2.5f, 10f, 19f, 2.5f);
            c.Line(10.5f, 5.5f, 13.5f, 5.5f);
        },
        [GaldaVioIcon.Window] = c =>
        {
            c.Box(3f, 4f, 18f, 16f, 2f);
            c.Line(3f, 8.5f, 21f, 8.5f);
            c.Circle(6f, 6.3f, 0.7f, filled: true);
            c.Circle(8.6f, 6.3f, 0.7f, filled: true);
        },
        [GaldaVioIcon.Area] = c =>
        {
            c.Line(3f, 7f, 3f, 3f, 7f, 3f);
            c.Line(17f, 3f, 21f, 3f, 21f, 7f);
            c.Line(21f, 17f, 21f, 21f, 17f, 21f);
            c.Line(7f, 21f, 3f, 21f, 3f, 17f);
            c.Line(10f, 3f, 14f, 3f);
            c.Line(10f, 21f, 14f, 21f);
            c.Line(3f, 10f, 3f, 14f);
            c.Line(21f, 10f, 21f, 14f);
        },
        [GaldaVioIcon.MutedAudio] = c =>
        {
            c.Polygon(3f, 9.5f, 7f, 9.5f, 12f, 5f, 12f, 19f, 7f, 14.5f, 3f, 14.5f);
            c.Line(16f, 9f, 21f, 15f);
            c.Line(21f, 9f, 16f, 15f);
        },
        [GaldaVioIcon.Settings] = c =>
        {
            c.Circle(12f, 12f, 3f);
            c.Circle(12f, 12f, 7f);
            // Eight spokes from the outer circle's rim at radius 7 out to radius 10.
            for (var i = 0; i < 8; i++)
            {
                var angle = i * MathF.PI / 4f;
                c.Line(
                    12f + 7f * MathF.Cos(angle), 12f + 7f * MathF.Sin(angle),
                    12f + 10f * MathF.Cos(angle), 12f + 10f * MathF.Sin(angle));
            }
        },
        [GaldaVioIcon.MutedMicrophone] = c =>
        {
            // Reuses the microphone and then adds the slash.
            DrawMicrophone(c);
            c.Line(3f, 3f, 21f, 21f);
        },
        [GaldaVioIcon.Camera] = DrawCamera,
        [GaldaVioIcon.MutedCamera] = c =>
        {
            DrawCamera(c);
            c.Line(3f, 3f, 21f, 21f);
        },
        [GaldaVioIcon.Pixelate] = c =>
        {
            // Nine filled boxes with no closed unfilled outline, so in Solid they stay plain
            // squares with nothing cut out.
            c.Box(4f, 4f, 5f, 5f, 0.8f, filled: true);
            c.Box(11f, 4f, 4f, 5f, 0.8f, filled: true);
            c.Box(17f, 4f, 3f, 5f, 0.8f, filled: true);
            c.Box(4f, 11f, 4f, 4f, 0.8f, filled: true);
            c.Box(10f, 11f, 6f, 4f, 0.8f, filled: true);
            c.Box(18f, 11f, 2f, 4f, 0.8f, filled: true);
            c.Box(4f, 17f, 6f, 3f, 0.8f, filled: true);
            c.Box(12f, 17f, 3f, 3f, 0.8f, filled: true);
            c.Box(17f, 17f, 3f, 3f, 0.8f, filled: true);
        },
        [GaldaVioIcon.SecureRedaction] = c =>
        {
            c.Box(3.5f, 6f, 17f, 12f, 2.5f);
            // Inner bar nested in the frame; in Solid, Knock fills it inside the clip and cuts it
            // out of the silhouette.
            c.Box(6.5f, 9.5f, 11f, 5f, 1f, filled: true);
        },
        [GaldaVioIcon.RedactText] = c =>
        {
            c.Line(3.5f, 5.5f, 20.5f, 5.5f);
            c.Box(3.5f, 10f, 17f, 4f, 1.2f, filled: true);
            c.Line(3.5f, 18.5f, 14f, 18.5f);
        },
        [GaldaVioIcon.SmartRedact] = c =>
        {
            c.Line(3.5f, 8.5f, 3.5f, 4.5f, 7.5f, 4.5f);
            c.Line(16.5f, 4.5f, 20.5f, 4.5f, 20.5f, 8.5f);
            c.Line(20.5f, 15.5f, 20.5f, 19.5f, 16.5f, 19.5f);
            c.Line(7.5f, 19.5f, 3.5f, 19.5f, 3.5f, 15.5f);
            c.Box(7f, 10f, 10f, 4f, 1.2f, filled: true);
        },
        [GaldaVioIcon.Canvas] = DrawCanvas,
        [GaldaVioIcon.Palette] = DrawPalette,
        [GaldaVioIcon.Keyboard] = DrawKeyboard,
        [GaldaVioIcon.Motion] = c =>
        {
            // Only the circle is closed; the three speed lines are open strokes outside it.
            c.Circle(15f, 12f, 5.5f);
            c.Line(3f, 8.5f, 8.5f, 8.5f);
            c.Line(2f, 12f, 7f, 12f);
            c.Line(3f, 15.5f, 8.5f, 15.5f);
        },
        [GaldaVioIcon.Intro] = DrawClapperboard,
        [GaldaVioIcon.Captions] = c =>
        {
            c.Box(3f, 5f, 18f, 14f, 2.5f);
            c.Line(6.5f, 12f, 9f, 12f);
            c.Line(11.5f, 12f, 17.5f, 12f);
            c.Line(6.5f, 15.5f, 14f, 15.5f);
            c.Line(16.5f, 15.5f, 17.5f, 15.5f);
        },
        [GaldaVioIcon.Transition] = c =>
        {
            c.Box(3f, 5f, 18f, 14f, 2.5f);
            c.Line(14.5f, 5f, 9.5f, 19f);
            c.Line(17f, 10f, 18.5f, 12f, 17f, 14f);
        },
        [GaldaVioIcon.Audio] = c =>
        {
            // Speaker body is closed and the sound waves are open curves.
            c.Polygon(3f, 9.5f, 7f, 9.5f, 12f, 5f, 12f, 19f, 7f, 14.5f, 3f, 14.5f);
            c.Curve(15.5f, 9f, 17.2f, 10.5f, 17.2f, 13.5f, 15.5f, 15f);
            c.Curve(18.5f, 6f, 22f, 9.5f, 22f, 14.5f, 18.5f, 18f);
        },
        [GaldaVioIcon.Cursor] = c =>
        {
            c.Polygon(9.5f, 9.5f, 20.5f, 14f, 15.8f, 15.8f, 14f, 20.5f);
            c.Line(7.4f, 2.8f, 8.1f, 5.4f);
            c.Line(2.8f, 7.4f, 5.4f, 8.1f);
            c.Line(13.4f, 4.4f, 11.8f, 6.2f);
            c.Line(4.4f, 13.4f, 6.2f, 11.8f);
        },
        [GaldaVioIcon.Loupe] = c =>
        {
            c.Circle(14f, 10f, 7f);
            c.Circle(5f, 19f, 2f);
            c.Line(6.5f, 17.5f, 9.1f, 14.9f);
            c.Line(11f, 10f, 17f, 10f);
            c.Line(14f, 7f, 14f, 13f);
        },
        [GaldaVioIcon.Save] = c =>
        {
            c.Polygon(4f, 3f, 17f, 3f, 21f, 7f, 21f, 21f, 3f, 21f, 3f, 4f);
            c.Line(8f, 3f, 8f, 8f, 15f, 8f, 15f, 3f);
            // Nested inside the outer polygon, so Solid engraves it as a stroke.
            c.Box(7f, 13f, 10f, 8f, 1f);
        },
        [GaldaVioIcon.Paste] = c =>
        {
            // The clip tab's bounds reach above the board's, so Solid fills both rather than
            // treating the tab as a hole.
            c.Box(5f, 4.5f, 14f, 17f, 2f);
            c.Box(9f, 2.5f, 6f, 4f, 1.2f);
            c.Line(8.5f, 12f, 15.5f, 12f);
            c.Line(8.5f, 16f, 13f, 16f);
        },
        [GaldaVioIcon.BringForward] = c =>
        {
            c.Line(12f, 17f, 12f, 4.5f);
            c.Line(7.5f, 9f, 12f, 4.5f, 16.5f, 9f);
            c.Line(5f, 20.5f, 19f, 20.5f);
        },
        [GaldaVioIcon.SendBackward] = c =>
        {
            c.Line(12f, 7f, 12f, 19.5f);
            c.Line(7.5f, 15f, 12f, 19.5f, 16.5f, 15f);
            c.Line(5f, 3.5f, 19f, 3.5f);
        }
    };

    /// <summary>
    /// Icons that keep the outline path in Solid style and never receive a duotone fill.
    /// </summary>
    private static readonly HashSet<GaldaVioIcon> SolidKeepsOutline = new()
    {
        GaldaVioIcon.Rectangle,
        GaldaVioIcon.Ellipse,
        GaldaVioIcon.Maximize,
        GaldaVioIcon.Restore,
        GaldaVioIcon.Canvas
    };

    /// <summary>
    /// Icons whose Knock pass is skipped, so their filled inner shapes merge into the silhouette
    /// instead of being cut out.
    /// </summary>
    private static readonly HashSet<GaldaVioIcon> SolidKeepsDetail = new() { GaldaVioIcon.FilledRectangle, GaldaVioIcon.Record };

    /// <summary>
    /// Direct draws the styled outline. The Solid passes first collect the closed outlines (Collect), then
    /// paint the outermost outlines as filled silhouettes (Ink), then stroke the nested outlines that are
    /// cut back out of those silhouettes (Knock).
    /// </summary>
    private enum CanvasPass
    {
        Direct,
        Collect,
        Ink,
        Knock
    }

    /// <summary>
    /// One instance per pass. It owns its pen, brush and optional tint and disposes them in
    /// Dispose; the Graphics belongs to the caller.
    /// </summary>
    private sealed class IconCanvas : IDisposable
    {
        private readonly Drawing.Graphics graphics;
        private readonly Drawing.Pen _pen;
        private readonly Drawing.SolidBrush _brush;
        private readonly bool _sharp;
        private readonly Drawing.SolidBrush? _tint;
        private readonly CanvasPass _pass;
        private readonly SolidPlan? _plan;
        /// <summary>
        /// Counts closed unfilled shapes in call order during Ink and Knock, matching the order
        /// Collect added them to the plan.
        /// </summary>
        private int _closedIndex;

        public IconCanvas(Drawing.Graphics target, Drawing.Color color, float penWidth, CanvasPass pass = CanvasPass.Direct, SolidPlan? plan = null, bool allowTint = true)
        {
            _pass = pass;
            _plan = plan;
            graphics = target;
            // Direct uses CreatePen for style caps and the width multiplier. Solid passes use a
            // round pen at penWidth as given, because PenWidth has already applied the multiplier.
            _pen = _pass == CanvasPass.Direct
                ? CreatePen(color, penWidth)
                : new Drawing.Pen(color, penWidth)
                    {
                        StartCap = Drawing2D.LineCap.Round,
                        EndCap = Drawing2D.LineCap.Round,
                        LineJoin = Drawing2D.LineJoin.Round
                    };
            _brush = new Drawing.SolidBrush(color);
            // Square corners and dots apply only when drawing directly, so Solid bitmaps keep
            // rounded geometry.
            _sharp = _pass == CanvasPass.Direct && Style == GaldaVioIconStyle.Sharp;
            // The tint brush exists only for direct Duotone drawing of icons that allow it; it
            // fills the closed unfilled shapes.
            _tint = allowTint && _pass == CanvasPass.Direct && Style == GaldaVioIconStyle.Duotone ? new Drawing.SolidBrush(DuotoneFill(color)) : null;
        }

        /// <summary>
        /// Open polyline through coordinate pairs; it is never a closed outline. In Ink it adds
        /// strokes, and in Knock, clipped to the silhouettes, it cuts those strokes out where they
        /// cross a silhouette.
        /// </summary>
        public void Line(params float[] points)
        {
            if (_pass != CanvasPass.Collect)
            {
                graphics.DrawLines(_pen, Points(points));
            }
        }

        /// <summary>
        /// Unfilled polygons are closed outlines that take part in the Solid plan.
        /// </summary>
        public void Polygon(params float[] points) => Polygon(filled: false, points);

        public void Polygon(bool filled, params float[] points)
        {
            using var path = new Drawing2D.GraphicsPath();
            // AddPolygon closes the figure, so the last point joins back to the first.
            path.AddPolygon(Points(points));
            // Filled polygons are also stroked so their edges match the stroke weight.
            Shape(path, filled, strokeFilled: true);
        }

        /// <summary>
        /// Filled circles get no pen outline, so a dot's visual radius is exactly the given radius.
        /// </summary>
        public void Circle(float x, float y, float radius, bool filled = false)
        {
            var rectangle = new Drawing.RectangleF(x - radius, y - radius, radius * 2f, radius * 2f);
            using var path = new Drawing2D.GraphicsPath();
            // Sharp dot: a square, mirroring the square line caps ("Tall & Sharp").
            if (filled && _sharp)
            {
                path.AddRectangle(rectangle);
            }
            else
            {
                path.AddEllipse(rectangle);
            }

            Shape(path, filled, strokeFilled: false);
        }

        /// <summary>
        /// Rounded rectangle made of four corner arcs, clockwise from the top-left.
        /// Box(3,3,18,18,4) places 8-unit arcs at (3,3), (13,3), (13,13) and (3,13).
        /// </summary>
        public void Box(float x, float y, float width, float height, float radius, bool filled = false)
        {
            using var path = new Drawing2D.GraphicsPath();
            // Sharp: a true right angle instead of the rounded corners.
            if (_sharp || radius <= 0.01f)
            {
                // A radius of 0.01 or less, or Sharp style, gives a plain rectangle.
                path.AddRectangle(new Drawing.RectangleF(x, y, width, height));
            }
            else
            {
                var diameter = radius * 2f;
                path.AddArc(x, y, diameter, diameter, 180, 90);
                path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
                path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
                path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
            }

            Shape(path, filled, strokeFilled: false);
        }

        /// <summary>
        /// Decides per pass what a closed shape contributes. The index only advances for unfilled
        /// shapes, matching what Collect adds.
        /// </summary>
        private void Shape(Drawing2D.GraphicsPath path, bool filled, bool strokeFilled)
        {
            switch (_pass)
            {
                case CanvasPass.Collect:
                    if (!filled)
                    {
                        // The caller disposes the path after this call, so the plan keeps a clone.
                        _plan!.Add((Drawing2D.GraphicsPath)path.Clone());
                    }

                    break;
                case CanvasPass.Ink:
                    if (filled)
                    {
                        // Filled shapes always add ink.
                        graphics.FillPath(_brush, path);
                        if (strokeFilled)
                        {
                            graphics.DrawPath(_pen, path);
                        }
                    }
                    else if (_plan!.IsFilled(_closedIndex++))
                    {
                        // Only outlines marked as outermost become filled silhouettes; holes add
                        // no ink here.
                        graphics.FillPath(_brush, path);
                        graphics.DrawPath(_pen, path);
                    }

                    break;
                case CanvasPass.Knock:
                    if (filled)
                    {
                        // Inside the Knock clip, filled shapes become holes in the silhouette.
                        graphics.FillPath(_brush, path);
                    }
                    else if (!_plan!.IsFilled(_closedIndex++))
                    {
                        // Hole outlines are stroked rather than filled, so they are engraved into
                        // the silhouette as lines.
                        graphics.DrawPath(_pen, path);
                    }

                    break;
                default:
                    if (filled)
                    {
                        graphics.FillPath(_brush, path);
                        if (strokeFilled)
                        {
                            graphics.DrawPath(_pen, path);
                        }
                    }
                    else
                    {
                        // The duotone tint is painted first so the stroke stays on top of it.
                        if (_tint is not null)
                        {
                            graphics.FillPath(_tint, path);
                        }

                        graphics.DrawPath(_pen, path);
                    }

                    break;
            }
        }

        /// <summary>
        /// Cubic Bézier; like Line, it is open and never enters the Solid plan.
        /// </summary>
        public void Curve(float x1, float y1, float cx1, float cy1, float cx2, float cy2, float x2, float y2)
        {
            if (_pass != CanvasPass.Collect)
            {
                graphics.DrawBezier(_pen, x1, y1, cx1, cy1, cx2, cy2, x2, y2);
            }
        }

        /// <summary>
        /// Releases the pen, the brush and the tint if one was created.
        /// </summary>
        public void Dispose()
        {
            _pen.Dispose();
            _brush.Dispose();
            _tint?.Dispose();
        }

        /// <summary>
        /// Converts flat x,y pairs to points; a trailing odd coordinate is dropped by the integer
        /// division.
        /// </summary>
        private static Drawing.PointF[] Points(float[] coordinates)
        {
            var points = new Drawing.PointF[coordinates.Length / 2];
            for (var i = 0; i < points.Length; i++)
            {
                points[i] = new Drawing.PointF(coordinates[i * 2], coordinates[i * 2 + 1]);
            }

            return points;
        }
    }
}
