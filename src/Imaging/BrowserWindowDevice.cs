/*
 * Draws a browser-window frame with SkiaSharp in three poses: flat, turned left and turned right.
 * ForAspect normalises a screen aspect and returns either the shared nominal model, a cached model
 * or a newly built DeviceModel. Each model's angles come from projecting the window rectangle
 * through a small perspective camera. Every drawing entry point rebuilds the same Layout from the
 * model's aspect and the angle's pose, then prefixes the plate matrix with the placement's scale
 * and offset, so the shadow, chrome, page and strokes share one projection. Thumbnail shows the
 * drawing order: DrawBody with its shadow, then the page, then DrawOver on top.
 */
using System.Numerics;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>Procedurally drawn browser window with no notch: the web page occupies the whole body beneath a title strip and a toolbar. Every angle is projected from one model, so flat, left and right share a single set of dimensions. Sizes and radii derive from the body height, hence from the aspect the export supplies.</summary>
internal static class BrowserWindowDevice
{
    /// <summary>
    /// Identifier placed in every DeviceModel built here and in the thumbnail's settings.
    /// </summary>
    public const string Id = "browser";

    // Proportions follow a 1000-wide mock-up: a 30px strip at y=0, a 38px toolbar and a rounded 10px outline.
    private const float ContentWidth = 1000f;
    private const float StripHeight = 30f;
    private const float ToolbarHeight = 38f;
    /// <summary>
    /// Upper bound only; WindowRadius lowers it when the scaled strip or the body is too short.
    /// </summary>
    private const float Radius = 10f;

    /// <summary>Used when no usable aspect is supplied; finite positive aspects are clamped between MinAspect and MaxAspect.</summary>
    private const double NominalAspect = 1.6;
    private const double MinAspect = 0.2;
    private const double MaxAspect = 6.0;
    /// <summary>
    /// Upper limit on non-nominal models kept in Fitted; the nominal Model is held separately and
    /// never counts against it.
    /// </summary>
    private const int CacheEntries = 8;

    // Guarded because the editor pipeline and export work from different threads.
    private static readonly object Gate = new();
    /// <summary>
    /// Most recently used model first, so trimming from the end evicts the least recently used
    /// aspect.
    /// </summary>
    private static readonly LinkedList<DeviceModel> Fitted = new();
    /// <summary>
    /// Yaw turns the window about its vertical axis and pitch tilts it; the flat pose is the
    /// fallback whenever an angle id matches no pose.
    /// </summary>
    private static readonly Pose[] Poses =
    [
        new("front", "Flat", 0, 0),
        new("left", "Left", -24, 7),
        new("right", "Right", 24, 7)
    ];

    /// <summary>
    /// ThemeOf only recognises "dark"; any other colour id, including unknown ones, draws with the
    /// light palette.
    /// </summary>
    private static readonly DeviceColour[] Themes = [new("light", "Light", new SKColor(244, 245, 247)), new("dark", "Dark", new SKColor(43, 44, 49))];
    /// <summary>
    /// Empty outline handed to DevicePanel, because this window has no cut-out.
    /// </summary>
    private static readonly Vector2[] NoNotch = [];
    // Declared after the poses, themes and notch it is built from: static fields start in order.
    public static DeviceModel Model { get; } = Create(NominalAspect);
    /// <summary>
    /// Positional arguments follow Palette's field order, from Strip through Skeleton, and end with
    /// the near and far shadow alphas (46 and 61 here, 64 and 85 for dark).
    /// </summary>
    private static readonly Palette Light = new(new SKColor(226, 229, 234), new SKColor(251, 251, 252), new SKColor(236, 238, 242), new SKColor(255, 255, 255), new SKColor(31, 35, 40), new SKColor(106, 113, 125), new SKColor(196, 200, 207), new SKColor(0, 0, 0, 46), new SKColor(0, 0, 0, 28), new SKColor(106, 113, 125, 69), 46, 61);
    private static readonly Palette Dark = new(new SKColor(26, 27, 30), new SKColor(43, 44, 49), new SKColor(30, 31, 35), new SKColor(21, 22, 24), new SKColor(233, 234, 236), new SKColor(156, 161, 170), new SKColor(74, 77, 85), new SKColor(255, 255, 255, 36), new SKColor(0, 0, 0, 102), new SKColor(156, 161, 170, 64), 64, 85);
    // Medium serves the tab title; Regular serves the address.
    private static readonly Lazy<SKTypeface> TitleFace = new(() => LoadFont("Inter-Medium.ttf"));
    /// <summary>
    /// Lazy&lt;T&gt; built from a factory alone loads each face once, on first use, even when
    /// several threads ask together.
    /// </summary>
    private static readonly Lazy<SKTypeface> AddressFace = new(() => LoadFont("Inter-Regular.ttf"));

    private static Palette ThemeOf(string colourId) => colourId == "dark" ? Dark : Light;

    /// <summary>Projects the three swivel poses at an arbitrary screen aspect. Named angles remain the common 16:10 options, while the exporter supplies the document aspect so full-bleed and square images do not inherit that shape.</summary>
    public static DeviceModel ForAspect(double aspect)
    {
        // Example: 16/9 is 1.7777…, which rounds to 1.7778, so nearby aspects share one cache
        // entry; NaN, infinity, zero or negative give 1.6, and 10 clamps to 6.
        aspect = double.IsFinite(aspect) && aspect > 0 ? Math.Round(Math.Clamp(aspect, MinAspect, MaxAspect), 4) : NominalAspect;
        // An aspect that normalises to the nominal value returns the shared Model without taking
        // the lock.
        if (aspect == Model.ScreenAspect) return Model;
        lock (Gate)
            for (var node = Fitted.First; node != null; node = node.Next)
                if (node.Value.ScreenAspect == aspect)
                {
                    // A hit moves to the front so it stays clear of eviction.
                    Fitted.Remove(node);
                    Fitted.AddFirst(node);
                    return node.Value;
                }
        // Built outside the lock, so the projection work does not block other callers.
        var created = Create(aspect);
        lock (Gate)
        {
            // New models go in front; the loop then drops entries from the back until at most
            // CacheEntries remain.
            Fitted.AddFirst(created);
            while (Fitted.Count > CacheEntries) Fitted.RemoveLast();
        }
        return created;
    }

    private static DeviceModel Create(double aspect)
    {
        // One DeviceAngle per pose, in Poses order; each carries its integer plate size and the
        // four plate-space corners of the page area.
        var angles = Poses.Select(pose =>
        {
            var layout = Build(aspect, pose);
            var content = layout.Content;
            return new DeviceAngle(pose.Id, pose.Name, layout.PlateWidth, layout.PlateHeight,
                content[0], content[1], content[2], content[3], SKRectI.Create(0, 0, layout.PlateWidth, layout.PlateHeight));
        }).ToArray();
        // At 1.6 the body is 625 high, ChromeScale is 1 and the radius is 10, so the panel radii
        // come to 0.01 of the width and 0.016 of the page height.
        var themeContentHeight = (float)(ContentWidth / aspect);
        var radius = WindowRadius(themeContentHeight, ChromeScale(themeContentHeight));
        var panel = new DevicePanel(0, 0, NoNotch, radius / ContentWidth, radius / themeContentHeight);
        return new DeviceModel(Id, "Browser", aspect, angles, Themes, panel, true);
    }

    /// <summary>Strip, toolbar, controls and radius shrink together once the 68-point chrome would exceed 30% of the body height.</summary>
    private static float ChromeScale(float contentHeight) => MathF.Min(1f, 0.30f * contentHeight / 68f);

    /// <summary>
    /// Capping at half the scaled strip height keeps the top corner arcs inside the strip, so the
    /// square toolbar rectangle never covers them; half the body height bounds the bottom corners.
    /// </summary>
    private static float WindowRadius(float contentHeight, float scale) =>
        MathF.Min(Radius, MathF.Min(StripHeight * scale * 0.5f, contentHeight * 0.5f));

    private static Layout Build(double aspect, Pose pose)
    {
        var contentHeight = (float)(ContentWidth / aspect);
        var scale = ChromeScale(contentHeight);
        // Full-size chrome is 68 units; at aspect 6 the body is about 166.7 high, the scale is
        // about 0.735 and the chrome shrinks to 50.
        var chrome = (StripHeight + ToolbarHeight) * scale;
        SKMatrix toPlate;
        var width = ContentWidth;
        var height = chrome + contentHeight;
        var radius = WindowRadius(contentHeight, scale);
        var yaw = pose.Yaw * Math.PI / 180.0;
        var pitch = pose.Pitch * Math.PI / 180.0;
        // The camera stands 2.2 times the longer side away, which keeps the perspective mild and
        // the same for any body size.
        var distance = 2.2 * Math.Max(width, height);
        // Works about the body's centre: pitch splits the vertical offset into screen height and
        // depth, yaw then turns the horizontal and depth parts, and depth toward the camera
        // enlarges the point. With a flat pose the factor is 1 and the point is unchanged. For a
        // right-edge midpoint in the left pose (localX 500, localY 0) the depth is about 203 and
        // the factor about 1.10; the left-edge midpoint gets about 0.915.
        Vector2 Project(float x, float y)
        {
            var localX = x - width / 2.0;
            var localY = y - height / 2.0;
            var a = localY * Math.Sin(pitch);
            var horizontal = localX * Math.Cos(yaw) + a * Math.Sin(yaw);
            var depth = localY * Math.Cos(pitch);
            var scaleZ = a * Math.Cos(yaw) - localX * Math.Sin(yaw);
            var factor = distance / (distance - scaleZ);
            return new Vector2((float)(horizontal * factor), (float)(depth * factor));
        }
        // Reads toPlate, so it can only be called after toPlate is assigned below.
        Vector2 Map(float x, float y)
        {
            var point = toPlate.MapPoint(x, y);
            return new Vector2(point.X, point.Y);
        }
        // Corner order is top-left, top-right, bottom-right, bottom-left, and the matrix below and
        // the page quad rely on it.
        Span<Vector2> rawCorners = [
            Project(0, 0),
            Project(width, 0),
            Project(width, height),
            Project(0, height)
        ];
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        foreach (var point in rawCorners)
        {
            minX = MathF.Min(minX, point.X);
            minY = MathF.Min(minY, point.Y);
            maxX = MathF.Max(maxX, point.X);
            maxY = MathF.Max(maxY, point.Y);
        }
        // Shifts the projected outline so its bounding box starts at the plate origin; the plate
        // size below is that box rounded up.
        var offset = new Vector2(-minX, -minY);
        for (var index = 0; index < rawCorners.Length; index++) rawCorners[index] += offset;
        // The renderer inverts this toward-plate map to warp a document onto the page, so it must carry the same camera as the chrome.
        toPlate = SKMatrix.Concat(
            DeviceSceneRenderer.UnitSquareToQuad(rawCorners[0], rawCorners[1], rawCorners[2], rawCorners[3]),
            SKMatrix.CreateScale(1f / width, 1f / height));
        // The page spans from the chrome line to the bottom edge; mapping through the same matrix
        // keeps it on the projected body plane.
        Vector2[] content = [
            Map(0, chrome),
            Map(width, chrome),
            Map(width, height),
            Map(0, height)
        ];
        // At 1.6 the flat plate is 1000 by 693, the 625-unit page under 68 units of chrome; the
        // Max(1, …) guards keep both sides at least one pixel.
        return new Layout(width, height, scale, chrome, radius, toPlate,
            Math.Max(1, (int)Math.Ceiling(maxX - minX)),
            Math.Max(1, (int)Math.Ceiling(maxY - minY)),
            content);
    }

    /// <summary>
    /// Each call rebuilds the layout instead of storing it, so drawing depends only on the model's
    /// aspect and the angle's id.
    /// </summary>
    private static Layout LayoutOf(DeviceModel device, DeviceAngle angle) =>
        Build(device.ScreenAspect, Poses.FirstOrDefault(pose => pose.Id == angle.Id) ?? Poses[0]);

    /// <summary>Maps layout space onto the canvas and measures how many canvas pixels one layout unit spans at the body's centre.</summary>
    private static (SKMatrix Matrix, float Unit) ToFrame(Layout layout, DeviceSceneRenderer.Placement placement)
    {
        var matrix = SKMatrix.Concat(
            SKMatrix.CreateScaleTranslation(placement.Scale, placement.Scale, placement.Left, placement.Top),
            layout.ToPlate);
        // Two points one layout unit apart at the body's centre; the distance between their canvas
        // images is the local scale. A flat pose placed at scale 0.5 gives 0.5.
        var a = matrix.MapPoint(layout.Width / 2f - 0.5f, layout.Height / 2f);
        var b = matrix.MapPoint(layout.Width / 2f + 0.5f, layout.Height / 2f);
        var unit = SKPoint.Distance(a, b);
        // Falls back to the placement scale when the measure is not finite or is close to zero.
        return (matrix, float.IsFinite(unit) && unit > 0.0001f ? unit : placement.Scale);
    }

    public static void DrawBody(SKCanvas canvas, DeviceModel device, DeviceAngle angle, DeviceFrameSettings settings, DeviceSceneRenderer.Placement placement, SceneLighting lighting = null, bool shadow = true)
    {
        // Paints in order: optional shadow, the whole rounded body in the strip colour, the
        // toolbar band, the page, then the strip and toolbar details.
        var layout = LayoutOf(device, angle);
        var (matrix, unit) = ToFrame(layout, placement);
        var theme = ThemeOf(settings.ColourId);
        var rect = SKRect.Create(layout.Width, layout.Height);
        // The editor's below-content pass draws this separately; the export keeps it attached here.
        if (shadow) DrawBodyShadow(canvas, device, angle, settings, placement, lighting);
        canvas.Save();
        canvas.Concat(ref matrix);
        // This fill covers the whole body; later fills cover everything except the strip, which is
        // left showing this colour.
        using (var strip = new SKPaint { IsAntialias = true, Color = theme.Strip })
            canvas.DrawRoundRect(rect, layout.Radius, layout.Radius, strip);
        var chromeScale = layout.ChromeScale;
        var stripHeight = StripHeight * chromeScale;
        // Square edges are enough because the rounded top corners lie entirely within the strip
        // above.
        using (var toolbar = new SKPaint { IsAntialias = true, Color = theme.Toolbar })
            canvas.DrawRect(SKRect.Create(0, stripHeight, layout.Width, ToolbarHeight * chromeScale), toolbar);
        // About 1.2 canvas pixels, capped at two layout units, so the window's edge stays visible around the page.
        var pageInset = Math.Clamp(1.2f / unit, 0f, 2f);
        // Only the bottom corners are rounded, with the radius reduced by the inset so the page
        // follows the body's outline.
        using (var page = new SKPaint { IsAntialias = true, Color = theme.Page })
        using (var body = BottomRounded(SKRect.Create(pageInset, layout.Chrome,
                   layout.Width - pageInset * 2, layout.Height - layout.Chrome - pageInset),
                   Math.Max(0, layout.Radius - pageInset)))
            canvas.DrawRoundRect(body, page);
        // Drawn last, over the strip and toolbar fills, still inside the concatenated matrix.
        DrawStrip(canvas, layout, theme, settings);
        DrawToolbar(canvas, layout, theme, settings);
        canvas.Restore();
    }

    /// <summary>The body's drop shadow alone, in device space.</summary>
    public static void DrawBodyShadow(SKCanvas canvas, DeviceModel device, DeviceAngle angle,
        DeviceFrameSettings settings, DeviceSceneRenderer.Placement placement, SceneLighting lighting)
    {
        // A null lighting object, or one whose Enabled is false, takes the plain two-layer shadow
        // with the theme's alphas.
        var layout = LayoutOf(device, angle);
        var (matrix, unit) = ToFrame(layout, placement);
        if (lighting is { Enabled: true }) DrawLitShadow(canvas, layout, matrix, unit, lighting);
        else DrawPlainShadow(canvas, layout, matrix, unit, ThemeOf(settings.ColourId));
    }

    /// <summary>One-pixel separator and outline drawn over the page.</summary>
    public static void DrawOver(SKCanvas canvas, DeviceModel device, DeviceAngle angle, DeviceFrameSettings settings, DeviceSceneRenderer.Placement placement)
    {
        var layout = LayoutOf(device, angle);
        var (matrix, unit) = ToFrame(layout, placement);
        var theme = ThemeOf(settings.ColourId);
        // Width in layout units: below a unit of 1 it is one canvas pixel, otherwise one layout
        // unit.
        var line = MathF.Max(1, 1 / unit);
        canvas.Save();
        canvas.Concat(ref matrix);
        // The separator sits on the chrome line, where the page meets the toolbar.
        using (var separator = new SKPaint { IsAntialias = true, Color = theme.Separator, StrokeWidth = line, Style = SKPaintStyle.Stroke })
            canvas.DrawLine(0, layout.Chrome, layout.Width, layout.Chrome, separator);
        using (var outline = new SKPaint { IsAntialias = true, Color = theme.Outline, StrokeWidth = line, Style = SKPaintStyle.Stroke })
            canvas.DrawRoundRect(SKRect.Create(layout.Width, layout.Height), layout.Radius, layout.Radius, outline);
        canvas.Restore();
    }

    /// <summary>Canvas pixels the trace above can touch for one settled placement. The editor redraws this rectangle rather than the whole canvas while a slider or handle drags.</summary>
    public static SKRectI OverBounds(DeviceModel device, DeviceAngle angle, DeviceSceneRenderer.Placement placement)
    {
        var layout = LayoutOf(device, angle);
        var (matrix, _) = ToFrame(layout, placement);
        // MapRect returns the axis-aligned box around the projected body; the 3-pixel margin adds
        // room for stroke width and antialiasing around it.
        var rect = matrix.MapRect(SKRect.Create(layout.Width, layout.Height));
        rect.Inflate(3f, 3f);
        return SKRectI.Ceiling(rect);
    }

    /// <summary>
    /// The outline is transformed into canvas space once; the two shadows then differ only in blur,
    /// drop and alpha, all scaled by the unit.
    /// </summary>
    private static void DrawPlainShadow(SKCanvas canvas, Layout layout, SKMatrix toFrame, float unit, Palette theme)
    {
        using var shape = new SKPathBuilder();
        shape.AddRoundRect(SKRect.Create(layout.Width, layout.Height), layout.Radius, layout.Radius);
        using var localPath = shape.Detach();
        using var path = new SKPath();
        localPath.Transform(ref toFrame, path);
        // A tight near shadow (blur 5, drop 3 units) under a soft far one (blur 26, drop 18), so
        // the frame reads as lifted at any zoom.
        DrawShadow(canvas, path, unit * 5, unit * 3, theme.ShadowNear);
        DrawShadow(canvas, path, unit * 26, unit * 18, theme.ShadowFar);
    }

    /// <summary>One blurred layer per solved shadow, shaped in layout space and projected onto the canvas with the body.</summary>
    private static void DrawLitShadow(SKCanvas canvas, Layout layout, SKMatrix toFrame, float unit, SceneLighting lighting)
    {
        // Shifted by half the body's width and height into layout space, whose origin is the
        // body's top-left corner.
        var solved = SceneLightingMath.SolveFlat(lighting, layout.Width, layout.Height, layout.Radius)
            .Offset(layout.Width / 2.0, layout.Height / 2.0);
        // The packed tint carries red in bits 16 to 23, green in 8 to 15 and blue in 0 to 7, as
        // unpacked below.
        var tint = SceneLightingMath.ResolveTint(lighting, null);
        // A warm tint keeps 85% of each layer's opacity.
        var tintStrength = lighting.Tint == SceneShadowTint.Warm ? 0.85 : 1.0;
        // Ambient, cast and contact are painted in that order, each blended over the previous
        // ones.
        foreach (var layer in new[] { solved.Ambient, solved.Cast, solved.Contact })
        {
            // Example: opacity 0.2 with a warm tint gives round(0.2 × 0.85 × 255) = 43; layers
            // that round to 0 are skipped.
            var alpha = (byte)Math.Clamp(Math.Round(layer.Opacity * tintStrength * 255.0), 0, 255);
            if (alpha == 0) continue;
            using var shape = new SKPathBuilder();
            shape.AddRoundRect(SKRect.Create((float)(layer.CenterX - layer.Width / 2),
                    (float)(layer.CenterY - layer.Height / 2), (float)layer.Width, (float)layer.Height),
                (float)layer.CornerRadius, (float)layer.CornerRadius);
            using var localPath = shape.Detach();
            using var path = new SKPath();
            localPath.Transform(ref toFrame, path);
            // The sigma is given in layout units and converted to canvas pixels by the unit, with
            // a floor of 0.5.
            using var filter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)Math.Max(0.5, layer.Sigma * unit));
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = new SKColor((byte)(tint >> 16), (byte)(tint >> 8), (byte)tint, alpha),
                MaskFilter = filter
            };
            canvas.DrawPath(path, paint);
        }
    }

    /// <summary>
    /// Blur is treated as a diameter and halved into the blur sigma; the drop is a downward shift
    /// in canvas space.
    /// </summary>
    private static void DrawShadow(SKCanvas canvas, SKPath path, float blur, float drop, byte alpha)
    {
        // The negated comparison also rejects NaN as well as blurs of 0.05 or less.
        if (!(blur > 0.05f)) return;
        using var paint = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, alpha), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blur / 2) };
        canvas.Save();
        canvas.Translate(0, drop);
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    private static void DrawStrip(SKCanvas canvas, Layout layout, Palette theme, DeviceFrameSettings settings)
    {
        // Every size below is a full-size measure multiplied by the chrome scale k.
        var k = layout.ChromeScale;
        var height = StripHeight * k;
        // The button row sits one scaled unit below the strip's centre.
        var middle = height / 2 + k;
        using var mark = Stroke(theme.Muted, 1.3f * k);
        // By default the tab may start 10k from the left and the tab's content may reach 10k from
        // the right; other button styles tighten one side, and any other enum value draws no
        // window buttons.
        var tabLimit = Radius * k;
        var addressLimit = layout.Width - Radius * k;
        var buttons = settings.Buttons;
        switch (buttons)
        {
            // Three 6k dots at x = 20k, 39k and 58k; the tab then starts at 84k, clear of the last
            // dot.
            case DeviceWindowButtons.Mac:
                using (var dot = new SKPaint { IsAntialias = true, Color = theme.Buttons })
                    for (var i = 0; i < 3; i++) canvas.DrawCircle(20 * k + i * 19 * k, middle, 6 * k, dot);
                tabLimit = 84 * k;
                break;
            // Close, maximise and minimise sit 36k apart from 24k inside the right edge; the tab's
            // space ends 22k before the minimise glyph.
            case DeviceWindowButtons.Caption:
                // Glyphs instead of dots: close x, maximise square, minimise dash, right-aligned.
                var radius = 5 * k;
                var closeX = layout.Width - 24 * k;
                var maximiseX = closeX - 36 * k;
                var minimiseX = maximiseX - 36 * k;
                canvas.DrawLine(closeX - radius, middle - radius, closeX + radius, middle + radius, mark);
                canvas.DrawLine(closeX - radius, middle + radius, closeX + radius, middle - radius, mark);
                canvas.DrawRect(SKRect.Create(maximiseX - radius, middle - radius, radius * 2, radius * 2), mark);
                canvas.DrawLine(minimiseX - radius, middle, minimiseX + radius, middle, mark);
                addressLimit = minimiseX - 22 * k;
                break;
        }

        // Top corners are rounded, the bottom ones flat. Too few pixels means the tab is left out whole, never partially drawn.
        var available = addressLimit - tabLimit - 40 * k;
        if (available < 48 * k) return;
        var addressWidth = MathF.Min(232 * k, available);
        var tab = SKRect.Create(tabLimit, 6 * k, addressWidth, height - 6 * k);
        using (var panel = new SKPaint { IsAntialias = true, Color = theme.Toolbar })
        using (var fill = TopRounded(tab, 8 * k))
            canvas.DrawRoundRect(fill, panel);
        // With k = 1 the tab runs from 6 to 30, so the icons and text centre on 18.5.
        var center = tab.MidY + 0.5f * k;
        DrawGlobe(canvas, tab.Left + 16 * k, center, 6.2f * k, theme.Muted, k);
        // A strip height of margin on each side leaves room for the globe at 16k and the close
        // cross at 16k from the right; a 232-wide tab keeps 172 for text.
        var textLeft = tab.Left + StripHeight * k;
        var textRight = tab.Right - StripHeight * k;
        if (settings.TabTitle.Length > 0)
        {
            using var font = Font(TitleFace.Value, 12f * k);
            using var ink = new SKPaint { IsAntialias = true, Color = theme.Text };
            var label = Ellipsize(settings.TabTitle, font, textRight - textLeft);
            if (label.Length > 0) canvas.DrawText(label, textLeft, Baseline(font, center), SKTextAlign.Left, font, ink);
        }
        else if (textRight - textLeft > 12 * k)
        {
            using var ink = new SKPaint { IsAntialias = true, Color = theme.Skeleton };
            var barHeight = 6 * k;
            canvas.DrawRoundRect(SKRect.Create(textLeft, center - barHeight / 2, (textRight - textLeft) * 0.55f, barHeight), barHeight / 2, barHeight / 2, ink);
        }

        var tabCloseX = tab.Right - 16 * k;
        var closeArm = 3.6f * k;
        canvas.DrawLine(tabCloseX - closeArm, center - closeArm, tabCloseX + closeArm, center + closeArm, mark);
        canvas.DrawLine(tabCloseX - closeArm, center + closeArm, tabCloseX + closeArm, center - closeArm, mark);
        var plusX = tab.Right + 20 * k;
        var plusArm = 5 * k;
        canvas.DrawLine(plusX - plusArm, center, plusX + plusArm, center, mark);
        canvas.DrawLine(plusX, center - plusArm, plusX, center + plusArm, mark);
    }

    private static void DrawToolbar(SKCanvas canvas, Layout layout, Palette theme, DeviceFrameSettings settings)
    {
        var k = layout.ChromeScale;
        // At k = 1 the toolbar centre is 30 + 19 = 49.
        var center = StripHeight * k + ToolbarHeight * k / 2;
        using var tool = Stroke(theme.Muted, 1.5f * k);
        var arm = 5.5f * k;
        // Direction −1 points left; the forward arrow below uses +1.
        DrawArrow(canvas, 22 * k, center, arm, -1, tool);
        // Disabled rather than dead: there is no history to go back to at this frame.
        using (var disabled = Stroke(Mix(theme.Toolbar, theme.Muted, 0.4f), 1.5f * k))
            DrawArrow(canvas, 50 * k, center, arm, 1, disabled);
        DrawReload(canvas, 78 * k, center, 5.6f * k, tool);

        // The pill runs from 100k to 48k before the right edge, after the reload icon and before
        // the menu dots at 24k from the edge.
        var pill = SKRect.Create(100 * k, center - 13 * k, layout.Width - 148 * k, 26 * k);
        // Too narrow a pill is left out entirely, with its lock and address.
        if (pill.Width > StripHeight * k)
        {
            using (var fill = new SKPaint { IsAntialias = true, Color = theme.Field })
                canvas.DrawRoundRect(pill, pill.Height / 2, pill.Height / 2, fill);
            if (settings.Address.Length > 0)
            {
                DrawLock(canvas, pill.Left + 16 * k, center, k, theme.Muted);
                using var font = Font(AddressFace.Value, 12.5f * k);
                using var ink = new SKPaint { IsAntialias = true, Color = theme.Text };
                // The text starts just right of the lock drawn at 16k and stops 14k short of the
                // pill's rounded end.
                var textLeft = pill.Left + 29 * k;
                var label = Ellipsize(settings.Address, font, pill.Right - 14 * k - textLeft);
                if (label.Length > 0) canvas.DrawText(label, textLeft, Baseline(font, center), SKTextAlign.Left, font, ink);
            }
        }

        using var dot = new SKPaint { IsAntialias = true, Color = theme.Muted };
        var dotX = layout.Width - 24 * k;
        // Three dots 5.5k apart, centred 24k inside the right edge.
        for (var i = -1; i <= 1; i++) canvas.DrawCircle(dotX + i * 5.5f * k, center, 1.5f * k, dot);
    }

    private static void DrawArrow(SKCanvas canvas, float x, float y, float arm, int direction, SKPaint stroke)
    {
        // The shaft runs from one arm behind the centre to one arm ahead; the wings start 0.8 arm
        // back from the tip and spread 0.8 arm up and down.
        var tip = x + arm * direction;
        var wing = tip - arm * 0.8f * direction;
        using var build = new SKPathBuilder();
        build.MoveTo(x - arm * direction, y);
        build.LineTo(tip, y);
        build.MoveTo(wing, y - arm * 0.8f);
        build.LineTo(tip, y);
        build.LineTo(wing, y + arm * 0.8f);
        using var path = build.Detach();
        canvas.DrawPath(path, stroke);
    }

    private static void DrawReload(SKCanvas canvas, float x, float y, float radius, SKPaint stroke)
    {
        // Points are given on a 24-unit grid centred at (12, 12), where 9 grid units equal the
        // radius.
        var unit = radius / 9f;
        SKPoint At(float gx, float gy) => new(x + (gx - 12f) * unit, y + (gy - 12f) * unit);
        using var build = new SKPathBuilder();
        // In Skia's y-down space the 270° sweep from 0° runs clockwise and ends at the top of the
        // circle, which is grid point (12, 3), where the curve continues.
        build.AddArc(SKRect.Create(x - radius, y - radius, radius * 2, radius * 2), 0, 270);
        build.CubicTo(At(14.52f, 3), At(16.93f, 4), At(18.74f, 5.74f));
        build.LineTo(At(21, 8));
        // The arrowhead is a right angle whose corner is at grid point (21, 8), where the curve
        // ends.
        build.MoveTo(At(21, 3));
        build.LineTo(At(21, 8));
        build.LineTo(At(16, 8));
        using var path = build.Detach();
        canvas.DrawPath(path, stroke);
    }

    /// <summary>Colours mix in gamma-encoded 8-bit components and round to nearest.</summary>
    private static SKColor Mix(SKColor from, SKColor to, float amount)
    {
        // Example at 0.4 from light toolbar (251, 251, 252) toward muted (106, 113, 125): 193,
        // 195.8 → 196, 201.2 → 201. Math.Round sends exact halves to the even value, and the
        // result is always opaque.
        byte Channel(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
        return new SKColor(Channel(from.Red, to.Red), Channel(from.Green, to.Green), Channel(from.Blue, to.Blue));
    }

    private static void DrawLock(SKCanvas canvas, float x, float y, float k, SKColor colour)
    {
        using (var fill = new SKPaint { IsAntialias = true, Color = colour })
            canvas.DrawRoundRect(SKRect.Create(x - 4.2f * k, y - 1.2f * k, 8.4f * k, 6.6f * k), 1.4f * k, 1.4f * k, fill);
        using var shackle = Stroke(colour, 1.4f * k);
        // The 180° sweep from 180° covers the upper half of the ellipse; the two short legs below
        // join its ends to the body.
        canvas.DrawArc(SKRect.Create(x - 2.7f * k, y - 5.6f * k, 5.4f * k, 6.4f * k), 180, 180, false, shackle);
        canvas.DrawLine(x - 2.7f * k, y - 2.4f * k, x - 2.7f * k, y - 1.2f * k, shackle);
        canvas.DrawLine(x + 2.7f * k, y - 2.4f * k, x + 2.7f * k, y - 1.2f * k, shackle);
    }

    private static void DrawGlobe(SKCanvas canvas, float x, float y, float radius, SKColor colour, float k)
    {
        using var ink = Stroke(colour, 1.1f * k);
        canvas.DrawCircle(x, y, radius, ink);
        // These are radii: the meridian is 0.42 of the circle's width and the full circle's
        // height.
        canvas.DrawOval(new SKPoint(x, y), new SKSize(radius * 0.42f, radius), ink);
        canvas.DrawLine(x - radius, y, x + radius, y, ink);
    }

    /// <summary>
    /// The caller owns and must dispose the returned paint.
    /// </summary>
    private static SKPaint Stroke(SKColor colour, float width) => new()
    {
        IsAntialias = true,
        Color = colour,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = width,
        StrokeCap = SKStrokeCap.Round,
        StrokeJoin = SKStrokeJoin.Round
    };

    private static SKRoundRect TopRounded(SKRect rect, float radius)
    {
        var rounded = new SKRoundRect();
        // Radii are given top-left, top-right, bottom-right, bottom-left; the caller disposes the
        // returned round rect.
        rounded.SetRectRadii(rect, [new SKPoint(radius, radius), new SKPoint(radius, radius), new SKPoint(0, 0), new SKPoint(0, 0)]);
        return rounded;
    }

    private static SKRoundRect BottomRounded(SKRect rect, float radius)
    {
        var rounded = new SKRoundRect();
        rounded.SetRectRadii(rect, [new SKPoint(0, 0), new SKPoint(0, 0), new SKPoint(radius, radius), new SKPoint(radius, radius)]);
        return rounded;
    }

    /// <summary>
    /// No hinting, linear metrics and subpixel placement let text width scale smoothly with k, so
    /// ellipsis fitting matches what is drawn.
    /// </summary>
    private static SKFont Font(SKTypeface face, float size) => new(face, size) { Subpixel = true, LinearMetrics = true, Hinting = SKFontHinting.None, Edging = SKFontEdging.Antialias };

    /// <summary>Centres the lettering between x-height and cap height, falling back to 0.52 and 0.72 of the size when the face reports none.</summary>
    private static float Baseline(SKFont font, float middle)
    {
        var metrics = font.Metrics;
        var xHeight = metrics.XHeight > 0 ? metrics.XHeight : font.Size * 0.52f;
        var cap = metrics.CapHeight > 0 ? metrics.CapHeight : font.Size * 0.72f;
        // Treats the average of x-height and cap height as the glyph height and drops the baseline
        // by half of it. With the 12-point fallbacks: (6.24 + 8.64) / 4 = 3.72 below the centre.
        return middle + (xHeight + cap) / 4;
    }

    private static string Ellipsize(string text, SKFont font, float width)
    {
        // Zero or negative room returns an empty string; text that already fits is returned
        // unchanged.
        if (width <= 0) return "";
        if (font.MeasureText(text) <= width) return text;
        string Cut(int length)
        {
            // Stepping back over a high surrogate keeps a pair from being split; trailing spaces
            // are trimmed before the ellipsis is added.
            if (length > 0 && char.IsHighSurrogate(text[length - 1])) length--;
            return text[..length].TrimEnd() + "…";
        }
        var low = 0;
        var high = text.Length;
        while (low < high)
        {
            // Rounding the midpoint up makes every step shrink the range and leaves low as the
            // longest prefix whose cut form fits.
            var candidate = (low + high + 1) / 2;
            if (font.MeasureText(Cut(candidate)) <= width) low = candidate;
            else high = candidate - 1;
        }
        // If not even a one-character cut fits, the result is empty rather than a lone ellipsis.
        return low == 0 ? "" : Cut(low);
    }

    private static SKTypeface LoadFont(string fileName)
    {
        // The font is looked up next to the application, under Assets/Fonts.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", fileName);
        try
        {
            if (File.Exists(path) && SKTypeface.FromFile(path) is { } face) return face;
        }
        catch (IOException) { }
        catch (ArgumentException) { }
        // A missing file, a null from SkiaSharp, or an IOException or ArgumentException all end
        // here with the default typeface.
        return SKTypeface.Default;
    }

    /// <summary>Renders this device alone for the picker, using the same placement as the scene renderer.</summary>
    public static SKBitmap? Thumbnail(string angleId, string colourId, int maxSide)
    {
        // Anything under 8 pixels returns null instead of a bitmap.
        if (maxSide < 8) return null;
        var device = Model;
        var angle = device.Angle(angleId);
        var settings = DeviceFrameSettings.Off with { Enabled = true, DeviceId = Id, AngleId = angle.Id, ColourId = colourId, Margin = 0.08 };
        var aspect = (double)angle.Width / angle.Height;
        // The longer side gets maxSide and the other follows the plate's aspect, with a floor of
        // 8. The flat plate 1000 × 693 and maxSide 200 give 200 × 139.
        var width = aspect >= 1 ? maxSide : Math.Max(8, (int)Math.Round(maxSide * aspect));
        var height = aspect >= 1 ? Math.Max(8, (int)Math.Round(maxSide / aspect)) : maxSide;
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        try
        {
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);
                // The same placement call as the scene renderer keeps the picker's image matching
                // the exported frame.
                var placement = DeviceSceneRenderer.Place(angle, width, height, settings);
                // DrawBody keeps its default shadow here, and DrawOver comes last so the separator
                // and outline lie on top of the page.
                DrawBody(canvas, device, angle, settings, placement);
                DrawSketchPage(canvas, device, angle, settings, placement);
                DrawOver(canvas, device, angle, settings, placement);
                canvas.Flush();
            }
            var result = bitmap;
            // Clearing the local before returning stops finally from disposing the bitmap the
            // caller now owns; on an exception it is disposed.
            bitmap = null;
            return result;
        }
        finally
        {
            bitmap?.Dispose();
        }
    }

    /// <summary>A placeholder page inside the browser for the picker alone, where no document is shown behind the frame.</summary>
    private static void DrawSketchPage(SKCanvas canvas, DeviceModel device, DeviceAngle angle, DeviceFrameSettings settings, DeviceSceneRenderer.Placement placement)
    {
        var layout = LayoutOf(device, angle);
        var (matrix, _) = ToFrame(layout, placement);
        var theme = ThemeOf(settings.ColourId);
        canvas.Save();
        canvas.Concat(ref matrix);
        // The placeholder is laid out in fractions of the page area below the chrome, with corner
        // radii in fixed layout units.
        var top = layout.Chrome;
        var pageWidth = layout.Width;
        var pageHeight = layout.Height - layout.Chrome;
        using (var muted = new SKPaint { IsAntialias = true, Color = theme.Skeleton })
        using (var accent = new SKPaint { IsAntialias = true, Color = new SKColor(0x5b, 0x7c, 0xf0, 0xb0) })
        {
            canvas.DrawRoundRect(SKRect.Create(pageWidth * 0.08f, top + pageHeight * 0.14f, pageWidth * 0.46f, pageHeight * 0.09f), 8, 8, muted);
            canvas.DrawRoundRect(SKRect.Create(pageWidth * 0.08f, top + pageHeight * 0.29f, pageWidth * 0.32f, pageHeight * 0.06f), 6, 6, muted);
            canvas.DrawRoundRect(SKRect.Create(pageWidth * 0.08f, top + pageHeight * 0.42f, pageWidth * 0.17f, pageHeight * 0.08f), 12, 12, accent);
            // Three cards at 0.08, 0.37 and 0.66 of the width, each 0.26 wide, so the last ends at
            // 0.92 and matches the 0.08 left margin.
            for (var column = 0; column < 3; column++)
                canvas.DrawRoundRect(SKRect.Create(pageWidth * (0.08f + column * 0.29f), top + pageHeight * 0.60f, pageWidth * 0.26f, pageHeight * 0.30f), 14, 14, muted);
        }
        canvas.Restore();
    }

    /// <param name="Yaw">Horizontal turn, degrees.</param>
    /// <param name="Pitch">Vertical tilt, degrees.</param>
    private sealed record Pose(string Id, string Name, double Yaw, double Pitch);

    /// <summary>
    /// Construction is positional, so Light and Dark must list colours in this field order.
    /// </summary>
    private sealed record Palette(SKColor Strip, SKColor Toolbar, SKColor Field, SKColor Page, SKColor Text, SKColor Muted, SKColor Buttons, SKColor Outline, SKColor Separator, SKColor Skeleton, byte ShadowNear, byte ShadowFar);

    /// <summary>
    /// Width and Height are the unprojected body in layout units; PlateWidth and PlateHeight are
    /// the projected plate in whole pixels; Content lists the page corners in plate space,
    /// clockwise from top-left.
    /// </summary>
    private readonly record struct Layout(float Width, float Height, float ChromeScale, float Chrome, float Radius, SKMatrix ToPlate, int PlateWidth, int PlateHeight, Vector2[] Content);
}
