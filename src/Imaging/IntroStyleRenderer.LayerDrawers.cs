/*
 * Provides the non-text layer drawers of the intro renderer: a background gradient shader, light
 * rays, film grain, particles, bars, images, groups with optional camera and mask, and perspective
 * screen cards. Each drawer reads its animated parameters through the shared RenderContext and
 * returns early when opacity or size rounds to nothing; most also multiply opacity by
 * context.Exit. Positions are fractions of the frame, dx/dy offsets are in frame heights, and blur
 * sizes scale by context.Px. Drawers needing opacity, blur or blend wrap their work in BeginGroup
 * and restore it only when it returns true, pairing every own Save with a Restore so the canvas
 * stack is balanced for the next layer. Hash supplies deterministic pseudo-random values, so rays,
 * particles and grain depend only on seed, index and time.
 */
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class IntroStyleRenderer
{
    /// <summary>
    /// Builds the background shader from the "background" colors with evenly spaced stops; type
    /// "radial" picks a radial gradient, anything else a linear one sized to span the bounds along
    /// its direction.
    /// </summary>
    private static SKShader? CreateFieldGradient(RenderContext context, SKRect bounds)
    {
        var colors = context.Colors("background");
        // A single color is doubled so the stop spacing divides by one rather than zero and the
        // gradient paints a flat fill.
        if (colors.Length == 1) colors = [colors[0], colors[0]];
        // Stops run evenly from 0 to 1; three colors give 0, 0.5 and 1.
        var stops = Enumerable.Range(0, colors.Length).Select(index => (float)index / (colors.Length - 1)).ToArray();
        if (string.Equals(context.Layer.Text("type"), "radial", StringComparison.OrdinalIgnoreCase))
        {
            // cx and cy are fractions of the bounds size; the radius is a fraction of the longer
            // side, kept at least one pixel below.
            var center = new SKPoint((float)(context.Value("cx", 0.5) * bounds.Width), (float)(context.Value("cy", 0.5) * bounds.Height));
            var radius = (float)(context.Value("radius", 0.8) * Math.Max(bounds.Width, bounds.Height));
            return SKShader.CreateRadialGradient(center, Math.Max(1, radius), colors, stops, SKShaderTileMode.Clamp);
        }
        // Degrees with y pointing down, so the default 90 runs top to bottom.
        var angle = context.Value("angle", 90) * Math.PI / 180;
        var shift = (float)context.Value("gradientShift", 0);
        var direction = new SKPoint((float)Math.Cos(angle), (float)Math.Sin(angle));
        // half is half the box extent measured along the direction, so the endpoints touch the box
        // edges: at 90 degrees on a 1920x1080 box half is 540 and the gradient spans top edge to
        // bottom edge.
        var half = (Math.Abs(direction.X) * bounds.Width + Math.Abs(direction.Y) * bounds.Height) / 2f;
        // gradientShift slides the gradient by that fraction of its full span; 0.5 moves the
        // center half a span along the direction, and Clamp or Mirror decides what fills the
        // uncovered part.
        var shiftedCenter = new SKPoint(bounds.MidX + direction.X * shift * half * 2, bounds.MidY + direction.Y * shift * half * 2);
        var tiling = context.Layer.Number("mirror") > 0 ? SKShaderTileMode.Mirror : SKShaderTileMode.Clamp;
        return SKShader.CreateLinearGradient(
            new SKPoint(shiftedCenter.X - direction.X * half, shiftedCenter.Y - direction.Y * half),
            new SKPoint(shiftedCenter.X + direction.X * half, shiftedCenter.Y + direction.Y * half),
            colors, stops, tiling);
    }

    /// <summary>
    /// Fans count light wedges out of one origin, each a triangle painted with a gradient along its
    /// axis, all composited through one BeginGroup layer with Screen blending by default.
    /// </summary>
    private static void DrawRays(RenderContext context)
    {
        var layer = context.Layer;
        var canvas = context.Canvas;
        var opacity = context.Value("opacity", 0.6) * context.Exit;
        if (opacity <= 0.002) return;
        // x is a fraction of width but dx is in frame heights; the default origin sits just above
        // and left of the frame.
        var origin = new SKPoint((float)(context.Value("x", -0.05) * context.Width + context.Value("dx") * context.Height),
            (float)((context.Value("y", -0.1) + context.Value("dy")) * context.Height));
        var count = Math.Clamp((int)layer.Number("count", 5), 1, 24);
        var centerAngle = context.Value("angle", 35);
        var spread = context.Value("spread", 30);
        var halfWidth = layer.Number("width", 7) / 2;
        // Wedge length is a multiple of the frame diagonal, so at the default 1.6 the wedges run
        // well past the frame from an origin near it.
        var wedgeLength = (float)(layer.Number("length", 1.6) * Math.Sqrt((double)context.Width * context.Width + (double)context.Height * context.Height));
        var blur = (float)(context.Value("blur", 40) * context.Px);
        var color = context.Color(layer.Text("color") ?? "#ffffff", SKColors.White);
        var blend = ParseBlend(layer.Text("blend"), SKBlendMode.Screen);
        var grouped = BeginGroup(canvas, opacity, blur, blur, blend);
        using var paint = new SKPaint { IsAntialias = true, IsDither = true };
        for (var index = 0; index < count; index++)
        {
            // The seed changes only this jitter; width and brightness hash on the index alone, so
            // a new seed moves rays but keeps their widths and brightnesses.
            var jitter = Hash(index * 7 + (int)layer.Number("seed", 3)) - 0.5;
            // Rays spread evenly over the spread arc around centerAngle, plus jitter of up to an
            // eighth of the spread either way: count 5, angle 35, spread 30 gives 20, 27.5, 35,
            // 42.5 and 50 degrees before at most 3.75 degrees of jitter. A single ray sits at the
            // center.
            var angle = (centerAngle - spread / 2 + spread * (count == 1 ? 0.5 : (double)index / (count - 1)) + jitter * spread * 0.25) * Math.PI / 180;
            // The wedge's half-angle in radians, 0.6 to 1.4 times half the width setting; the
            // default 7 gives 2.1 to 4.9 degrees each side.
            var width = (halfWidth * (0.6 + Hash(index * 13 + 5) * 0.8)) * Math.PI / 180;
            // Brightness from 0.35 to 1 scales the ray color's alpha.
            var brightness = (float)(0.35 + Hash(index * 31 + 11) * 0.65);
            var end = new SKPoint(origin.X + (float)Math.Cos(angle) * wedgeLength, origin.Y + (float)Math.Sin(angle) * wedgeLength);
            using var builder = new SKPathBuilder();
            builder.MoveTo(origin.X, origin.Y);
            builder.LineTo(origin.X + (float)Math.Cos(angle - width) * wedgeLength, origin.Y + (float)Math.Sin(angle - width) * wedgeLength);
            builder.LineTo(origin.X + (float)Math.Cos(angle + width) * wedgeLength, origin.Y + (float)Math.Sin(angle + width) * wedgeLength);
            builder.Close();
            using var wedge = builder.Detach();
            // Hot at the source fading quickly toward the tip so the wedge ends in feathers.
            var bright = color.WithAlpha((byte)(color.Alpha * brightness));
            // Stops at 0, 0.45 and 1 take alpha from full to 35 percent to zero along the axis
            // from origin to end.
            paint.Shader = SKShader.CreateLinearGradient(
                origin, end, [bright, bright.WithAlpha((byte)(bright.Alpha * 0.35f)), bright.WithAlpha(0)], [0, 0.45f, 1], SKShaderTileMode.Clamp);
            canvas.DrawPath(wedge, paint);
        }
        if (grouped) canvas.Restore();
    }

    /// <summary>
    /// Maps an integer to [0, 1): multiply, xor-shift, multiply again with wrapping arithmetic,
    /// then keep the low 24 bits and divide by 2^24, so results never reach 1. Negative inputs wrap
    /// through the uint cast.
    /// </summary>
    private static double Hash(int value)
    {
        // unchecked lets the uint multiplications wrap even in a checked build.
        unchecked
        {
            var mixed = (uint)value * 0x9E3779B1;
            mixed = (mixed ^ (mixed >> 15)) * 0x85EBCA77;
            return ((mixed ^ (mixed >> 13)) & 0xFFFFFF) / 16777216.0;
        }
    }

    /// <summary>
    /// Overlays a full-frame tiled grain texture whose alpha is the clamped amount times Exit;
    /// amount 0.06 gives alpha 15.
    /// </summary>
    private static void DrawGrain(RenderContext context)
    {
        var amount = Math.Clamp(context.Value("amount", 0.06), 0, 1) * context.Exit;
        if (amount <= 0.002) return;
        // Grain steps 24 times per second whatever the render rate; time 1.3 s falls in frame 31.
        var frame = (int)Math.Floor(context.Time * 24);
        // Offset the noise tile per frame so the grain boils instead of sitting still.
        var shift = new SKPoint((float)(Hash(frame * 3 + 1) * 256), (float)(Hash(frame * 3 + 2) * 256));
        // Each texel covers at least one pixel, so the grain never shrinks below pixel size.
        var scale = Math.Max(1f, context.Px * (float)context.Layer.Number("size", 1.4));
        // Nearest sampling keeps grain edges hard, and Repeat tiling covers the whole rect from
        // any per-frame shift.
        using var paint = new SKPaint
        {
            Color = SKColors.White.WithAlpha((byte)Math.Round(amount * 255)),
            BlendMode = ParseBlend(context.Layer.Text("blend"), SKBlendMode.Overlay),
            Shader = GrainTile.Value.ToShader(SKShaderTileMode.Repeat, SKShaderTileMode.Repeat, new SKSamplingOptions(SKFilterMode.Nearest),
                SKMatrix.CreateScaleTranslation(scale, scale, shift.X, shift.Y))
        };
        context.Canvas.DrawRect(new SKRect(0, 0, context.Width, context.Height), paint);
    }

    /// <summary>
    /// Scatters count dots that rise and wrap vertically, each with its own hash-derived x, speed,
    /// size and twinkle, so the result depends only on time and settings.
    /// </summary>
    private static void DrawParticles(RenderContext context)
    {
        var layer = context.Layer;
        var opacity = context.Value("opacity", 0.7) * context.Exit;
        if (opacity <= 0.002) return;
        var count = Math.Clamp((int)layer.Number("count", 40), 1, 400);
        var radius = (float)layer.Number("size", 2.2) * context.Px;
        var drift = context.Value("drift", 0.02);
        var color = context.Color(layer.Text("color") ?? "#ffffff", SKColors.White);
        using var paint = new SKPaint { IsAntialias = true };
        // Each particle has its own rise speed, breathing phase and drift instead of one synced ripple.
        var seed = (int)layer.Number("seed", 1) * 1000;
        // Each particle reads four consecutive hash slots: +0 for x, +1 for starting y, +2 for
        // speed and +3 for both twinkle rate and size, so larger dots also twinkle faster.
        for (var index = 0; index < count; index++)
        {
            var x = Hash(seed + index * 4) * context.Width;
            // Speed multiplier between 0.5 and 1.5.
            var speed = 0.5 + Hash(seed + index * 4 + 2);
            // y decreases over time and wraps; the double modulo is needed because C# % keeps the
            // sign: a start of 0.1 that has risen 0.3 gives -0.2, then 0.8 after adding 1 and
            // taking % 1, so the dot reappears near the bottom.
            var y = ((Hash(seed + index * 4 + 1) - drift * context.Time * speed) % 1 + 1) % 1 * context.Height;
            // Twinkle swings between -0.1 and 1 with a per-index phase; negative values end as
            // zero alpha through the clamp below.
            var twinkle = 0.45 + 0.55 * Math.Sin(context.Time * (1.2 + Hash(seed + index * 4 + 3) * 2.4) + index);
            // From 0.4 to 1.3 times the size setting.
            var size = radius * (float)(0.4 + Hash(seed + index * 4 + 3) * 0.9);
            paint.Color = color.WithAlpha((byte)Math.Clamp(color.Alpha * opacity * twinkle, 0, 255));
            context.Canvas.DrawCircle((float)x, (float)y, size, paint);
        }
    }

    /// <summary>
    /// Draws a rectangle, optionally rotated and skewed about its center, filled with the "text"
    /// colors as equal horizontal stripes from top to bottom.
    /// </summary>
    private static void DrawBar(RenderContext context)
    {
        var layer = context.Layer;
        var canvas = context.Canvas;
        var opacity = context.Value("opacity", 1) * context.Exit;
        var width = context.Value("w", 0.5) * context.Width * context.Value("scaleX", 1) * context.Value("scale", 1);
        var height = context.Value("h", 0.02) * context.Height * context.Value("scaleY", 1) * context.Value("scale", 1);
        // Bars under half a pixel in either direction are skipped before any canvas state changes.
        if (opacity <= 0.002 || width <= 0.5 || height <= 0.5) return;
        var center = new SKPoint((float)(context.Value("x", 0.5) * context.Width + context.Value("dx") * context.Height),
            (float)((context.Value("y", 0.5) + context.Value("dy")) * context.Height));
        // anchor says which point the center x marks: left puts the bar's left edge there, right
        // its right edge, anything else centers it.
        var left = layer.Text("anchor")?.ToLowerInvariant() switch { "left" => center.X, "right" => center.X - width, _ => center.X - width / 2 };
        var bounds = new SKRect((float)left, (float)(center.Y - height / 2), (float)(left + width), (float)(center.Y + height / 2));
        // blurX and blurY fall back to the common blur value.
        var blurX = (float)(context.Value("blurX", context.Value("blur")) * context.Px);
        var blurY = (float)(context.Value("blurY", context.Value("blur")) * context.Px);
        var grouped = BeginGroup(canvas, opacity, blurX, blurY, ParseBlend(layer.Text("blend"), SKBlendMode.SrcOver));
        canvas.Save();
        canvas.RotateDegrees((float)context.Value("rotate"), center.X, center.Y);
        // Skew happens about the center by moving the center to the origin, skewing and moving
        // back.
        if (Math.Abs(context.Value("skewX")) > 0.0001)
        {
            canvas.Translate(center.X, center.Y);
            canvas.Skew((float)context.Value("skewX"), 0);
            canvas.Translate(-center.X, -center.Y);
        }
        var colors = context.Colors("text");
        // radius is in frame heights.
        var round = (float)(layer.Number("radius") * context.Height);
        using var paint = new SKPaint { IsAntialias = true };
        // Three colors on a 30-pixel bar give three 10-pixel stripes.
        var segment = bounds.Height / colors.Length;
        for (var index = 0; index < colors.Length; index++)
        {
            paint.Color = colors[index];
            var piece = new SKRect(bounds.Left, bounds.Top + segment * index, bounds.Right, bounds.Top + segment * (index + 1));
            // Corners are rounded only for a single color; stripes are always drawn square.
            if (round > 0 && colors.Length == 1) canvas.DrawRoundRect(piece, round, round, paint);
            else canvas.DrawRect(piece, paint);
        }
        canvas.Restore();
        if (grouped) canvas.Restore();
    }

    /// <summary>
    /// Draws the layer's image either covering the frame or sized by height with a width cap, then
    /// applies offset, rotation and scale about the image center and an optional rounded clip.
    /// </summary>
    private static void DrawImageLayer(RenderContext context)
    {
        if (context.Layer.Image is not { Width: > 0 } image || image.Height <= 0) return;
        var layer = context.Layer;
        var canvas = context.Canvas;
        var opacity = context.Value("opacity", 1) * context.Exit;
        var scale = (float)context.Value("scale", 1);
        if (opacity <= 0.002 || Math.Abs(scale) < 0.0001f) return;
        SKRect destination;
        if (layer.Number("cover") > 0)
        {
            // Cover scales by the larger ratio so both sides fill the frame and the overflow is
            // cropped: 1000x1000 on 1920x1080 scales by 1.92 to 1920x1920 at y -420. x, y and size
            // are ignored here.
            var covering = Math.Max((float)context.Width / image.Width, (float)context.Height / image.Height);
            destination = SKRect.Create((context.Width - image.Width * covering) / 2, (context.Height - image.Height * covering) / 2,
                image.Width * covering, image.Height * covering);
        }
        else
        {
            // Height-sizes the asset but caps the width so a tall or wide source never overflows the frame.
            var height = context.Value("size", 0.3) * context.Height;
            var width = height * image.Width / image.Height;
            var maximumWidth = layer.Number("maxWidth", 0.9) * context.Width;
            // size 0.3 on a 1080-high frame gives height 324; a 6:1 image is then 1944 wide, over
            // the default cap of 1728 on a 1920-wide frame, so it becomes 1728x288.
            if (width > maximumWidth) { height *= maximumWidth / width; width = maximumWidth; }
            var centerX = context.Value("x", 0.5) * context.Width;
            var centerY = context.Value("y", 0.5) * context.Height;
            destination = new SKRect((float)(centerX - width / 2), (float)(centerY - height / 2), (float)(centerX + width / 2), (float)(centerY + height / 2));
        }
        var blur = (float)(context.Value("blur", 0) * context.Px);
        var blend = ParseBlend(layer.Text("blend"), SKBlendMode.SrcOver);
        var grouped = BeginGroup(canvas, opacity, blur, blur, blend);
        canvas.Save();
        // Canvas transforms apply to drawing in reverse order, so the image is scaled first, then
        // rotated, then offset by dx and dy in frame heights.
        canvas.Translate((float)(context.Value("dx") * context.Height), (float)(context.Value("dy") * context.Height));
        canvas.RotateDegrees((float)context.Value("rotate"), destination.MidX, destination.MidY);
        canvas.Scale(scale, scale, destination.MidX, destination.MidY);
        var radius = (float)(layer.Number("radius") * context.Height);
        // The clip is set after the transforms, so the rounded corners turn and scale with the
        // image.
        if (radius > 0.01f)
        {
            using var rounded = new SKRoundRect(destination, radius, radius);
            canvas.ClipRoundRect(rounded, antialias: true);
        }
        canvas.DrawImage(image, destination, new SKSamplingOptions(SKCubicResampler.Mitchell));
        canvas.Restore();
        if (grouped) canvas.Restore();
    }

    /// <summary>
    /// Draws a group's children under its own pivot transform, an optional camera and an optional
    /// mask, inside one BeginGroup layer; opacity here is not multiplied by Exit.
    /// </summary>
    private static void DrawGroup(RenderContext context)
    {
        var group = context.Layer; var canvas = context.Canvas;
        var opacity = context.Value("opacity", 1);
        var scale = context.Value("scale", 1);
        var scaleX = (float)(context.Value("scaleX", 1) * scale);
        var scaleY = (float)(context.Value("scaleY", 1) * scale);
        // Invisible, zero-scaled or empty groups return before touching the canvas.
        if (opacity <= 0.002 || Math.Abs(scaleX) < 0.0001f || Math.Abs(scaleY) < 0.0001f || group.Children.Count == 0) return;
        var pivot = new SKPoint((float)(context.Value("x", 0.5) * context.Width), (float)(context.Value("y", 0.5) * context.Height));
        var offset = new SKPoint((float)(context.Value("dx") * context.Height), (float)(context.Value("dy") * context.Height));
        var rotation = (float)context.Value("rotate");
        var blur = (float)(context.Value("blur") * context.Px);
        var maskMode = group.Text("maskMode")?.ToLowerInvariant() ?? "alpha";
        var grouped = BeginGroup(canvas, opacity, blur, blur, ParseBlend(group.Text("blend"), SKBlendMode.SrcOver));
        canvas.Save();
        // Children author against the group's own transform, so it is composited in as-is.
        var ownMatrix = SKMatrix.CreateTranslation(offset.X + pivot.X, offset.Y + pivot.Y)
            .PreConcat(SKMatrix.CreateRotationDegrees(rotation))
            .PreConcat(SKMatrix.CreateScale(scaleX, scaleY))
            .PreConcat(SKMatrix.CreateTranslation(-pivot.X, -pivot.Y));
        // ownMatrix scales then rotates about the pivot and moves the result by the offset; the
        // camera is concatenated before it, so on screen it acts on the already transformed group.
        var camera = GroupCamera(context, group, ownMatrix, pivot);
        if (camera is { } view) canvas.Concat(ref view);
        canvas.Concat(ref ownMatrix);
        var masked = group.Mask.Count > 0;
        // Children draw into their own layer so the mask can cut them before they reach the
        // canvas.
        if (masked) canvas.SaveLayer();
        foreach (var child in group.Children) DrawLayer(context, child);
        if (masked)
        {
            // alpha keeps the plate's shape even when it paints nothing there; luminance uses its brightness.
            using var mask = maskMode.StartsWith("luma", StringComparison.Ordinal) ? SKColorFilter.CreateLumaColor() : null;
            // DstIn keeps content where the mask has coverage, DstOut where it has none; modes
            // ending in "inverted" pick DstOut, and modes starting with "luma" turn mask
            // brightness into alpha first.
            using var maskPaint = new SKPaint { BlendMode = maskMode.EndsWith("inverted", StringComparison.Ordinal) ? SKBlendMode.DstOut : SKBlendMode.DstIn, ColorFilter = mask };
            canvas.SaveLayer(maskPaint);
            // The flag is saved and put back rather than cleared, so a mask nested inside another
            // mask keeps the outer flag set.
            var outer = context.DrawingMask; context.DrawingMask = true;
            foreach (var child in group.Mask) DrawLayer(context, child);
            context.DrawingMask = outer;
            canvas.Restore();  // mask layer
            canvas.Restore();  // masked content
        }
        canvas.Restore();
        if (grouped) canvas.Restore();
    }

    /// <summary>
    /// Returns a matrix that zooms and rolls about the pivot while steering toward an aim point, or
    /// null when zoom is 1, roll is 0 and no aim is set.
    /// </summary>
    private static SKMatrix? GroupCamera(RenderContext context, IntroLayer group, SKMatrix own, SKPoint pivot)
    {
        var zoom = context.Value("zoom", 1);
        var roll = context.Value("roll");
        var autoAim = group.HasTrack("aim") || group.Number("aim", -1) >= 0;
        if (Math.Abs(zoom - 1) < 1e-9 && Math.Abs(roll) < 1e-9 && !autoAim) return null;
        // Clamping keeps 1 / zoom finite and the scale positive.
        zoom = Math.Clamp(zoom, 0.001, 1e6);
        var aim = pivot;
        // camera names a descendant, matched case-insensitively on its name; Skip(1) leaves out
        // the group itself.
        var target = group.Text("camera") is { Length: > 0 } named
            ? group.SelfAndDescendants.Skip(1).FirstOrDefault(layer => string.Equals(layer.Text("name"), named, StringComparison.OrdinalIgnoreCase))
            : null;
        if (target is not null)
        {
            // Logo layers may supply their own aim point; other layers, or a null result, use the
            // target's animated x and y.
            var aimPoint = target.Kind == IntroLayerKind.Logo ? LogoAimPoint(context, target, context.Time) : null;
            var point = aimPoint ?? new SKPoint(
                (float)(target.Value("x", 0.5, context.Time, context.Clock) * context.Width),
                (float)(target.Value("y", 0.5, context.Time, context.Clock) * context.Height));
            // The target's point is in group-local space, so ownMatrix maps it to where it is
            // drawn.
            aim = own.MapPoint(point);
        }
        else if (group.Number("aimX", -1) >= 0 || group.Number("aimY", -1) >= 0)
            aim = new SKPoint((float)(group.Number("aimX", 0.5) * context.Width), (float)(group.Number("aimY", 0.5) * context.Height));
        // Without aim, the pull 1 - 1/zoom keeps the aim point fixed on screen: pivot P, aim A,
        // zoom 2 puts pivotScreen halfway, and A maps to P + 2(A - (P+A)/2) = A. With aim, 0 zooms
        // about the pivot and 1 brings A to the pivot.
        var pullTowardAim = autoAim ? Math.Clamp(context.Value("aim"), 0, 1) : 1 - 1 / zoom;
        var pivotScreen = new SKPoint(pivot.X + (float)pullTowardAim * (aim.X - pivot.X), pivot.Y + (float)pullTowardAim * (aim.Y - pivot.Y));
        var camera = SKMatrix.CreateTranslation(pivot.X, pivot.Y);
        camera = camera.PreConcat(SKMatrix.CreateRotationDegrees((float)roll));
        camera = camera.PreConcat(SKMatrix.CreateScale((float)zoom, (float)zoom));
        return camera.PreConcat(SKMatrix.CreateTranslation(-pivotScreen.X, -pivotScreen.Y));
    }

    /// <summary>
    /// Lays out one to five screen cards in a fan centered on x, each projected by ProjectCard and
    /// painted by DrawCard, cycling through the supplied screenshots or drawing placeholders when
    /// none are given.
    /// </summary>
    private static void DrawScreens(RenderContext context)
    {
        var layer = context.Layer;
        // Each figure has its own screenshot when the caller passes several; a single
        // recording falls back to wearing the same screen across the whole fan.
        var figures = context.Inputs.Screens is { Count: > 0 } supplied ? supplied : null;
        // Defaults to one card per screenshot; extra cards reuse them in order through the modulo
        // below.
        var count = Math.Clamp((int)layer.Number("count", figures?.Count ?? 1), 1, 5);
        var width = context.Value("w", 0.56) * context.Width;
        var spacing = layer.Number("spacing", 0.05) * context.Width;
        var stagger = layer.Number("stagger", 0.12);
        var fan = layer.Number("fan");
        for (var index = 0; index < count; index++)
        {
            var image = figures is not null ? figures[index % figures.Count] : null;
            // Card height follows the screenshot's aspect; without one it is 0.625 of the width.
            var aspect = image is { Width: > 0, Height: > 0 } ? (double)image.Height / image.Width : 0.625;
            var height = width * aspect;
            // Centers the fan: three cards give -1, 0 and 1, four give -1.5, -0.5, 0.5 and 1.5.
            var offset = index - (count - 1) / 2.0;
            var shift = Math.Abs(offset) * stagger;
            // Each screen's animation runs on the wall clock offset from its own start.
            double V(string name, double fallback = 0) => context.Value(name, fallback, shift, shift * 0.5);
            // Set before this card's first V call, so anything reading them during the card's
            // lookups sees this card.
            context.UnitIndex = index; context.UnitCount = count;
            var opacity = V("opacity", 1) * context.Exit;
            if (opacity <= 0.002) continue;
            var center = new SKPoint((float)(V("x", 0.5) * context.Width + V("dx") * context.Height + offset * (width + spacing)),
                (float)((V("y", 0.55) + V("dy")) * context.Height));
            // Outer cards yaw by fan times offset and sit deeper by depthStep frame heights per
            // step; the focal length is perspective frame heights.
            var quad = ProjectCard(center, width * V("scale", 1), height * V("scale", 1),
                V("rotateX"), V("rotateY") + fan * offset, V("rotateZ"), (V("z") + Math.Abs(offset) * layer.Number("depthStep", 0.08)) * context.Height,
                layer.Number("perspective", 2.4) * context.Height);
            if (quad is null) continue;
            // width and height go in unscaled; the scale lives in the quad, and DrawCard maps the
            // unscaled rect onto it.
            DrawCard(context, image, quad, (float)width, (float)height, opacity, (float)(V("blur") * context.Px));
        }
    }

    // Pushes each corner of a flat card through a pitch/yaw/roll rotation and a perspective divide.
    private static SKPoint[]? ProjectCard(SKPoint center, double width, double height, double rotateX, double rotateY, double rotateZ, double z, double focal)
    {
        var (sinX, cosX) = Math.SinCos(rotateX * Math.PI / 180);
        var (sinY, cosY) = Math.SinCos(rotateY * Math.PI / 180);
        var (sinZ, cosZ) = Math.SinCos(rotateZ * Math.PI / 180);
        // Corners run top-left, top-right, bottom-right, bottom-left with y down, the order
        // QuadMatrix expects.
        var corners = new[] { (-width / 2, -height / 2), (width / 2, -height / 2), (width / 2, height / 2), (-width / 2, height / 2) };
        var points = new SKPoint[4];
        for (var index = 0; index < 4; index++)
        {
            var (cornerX, cornerY) = corners[index];
            var rolledX = cornerX * cosZ - cornerY * sinZ;  // roll around the view axis first
            var rolledY = cornerX * sinZ + cornerY * cosZ;
            var yawedX = rolledX * cosY;                    // then a left/right yaw
            var yawedZ = -rolledX * sinY;
            var tiltedY = rolledY * cosX - yawedZ * sinX;   // then a forward pitch
            var depth = rolledY * sinX + yawedZ * cosX + z;
            // With focal 2592 (2.4 x 1080), depth 0 keeps size and depth 2592 halves it.
            var scale = focal / (focal + depth);            // nearer points grow, farther ones shrink
            // A corner at depth -0.9 focal or less drops the card.
            if (focal + depth <= focal * 0.1) return null;  // behind the lens, so drop the whole card
            points[index] = new SKPoint((float)(center.X + yawedX * scale), (float)(center.Y + tiltedY * scale));
        }
        return points;
    }

    /// <summary>
    /// Builds the projective matrix mapping the source rect onto the quad: normalize the rect to
    /// the unit square, then apply the standard unit-square-to-quadrilateral mapping.
    /// </summary>
    internal static SKMatrix QuadMatrix(SKRect source, IReadOnlyList<SKPoint> quad)
    {
        var (topLeft, topRight, bottomRight) = (quad[0], quad[1], quad[2]);
        var (origin, horizontal, vertical) = (topLeft, topRight, bottomRight);
        var (path1X, path1Y) = (horizontal.X - vertical.X, horizontal.Y - vertical.Y);
        var (path2X, path2Y) = (quad[3].X - vertical.X, quad[3].Y - vertical.Y);
        // sum is zero for a parallelogram; both weights are then zero and the matrix stays affine.
        var sumX = topLeft.X - horizontal.X + vertical.X - quad[3].X;
        var sumY = topLeft.Y - horizontal.Y + vertical.Y - quad[3].Y;
        var denominator = path1X * path2Y - path2X * path1Y;
        // A near-zero denominator also falls back to zero weights instead of dividing.
        var weightX = Math.Abs(denominator) < 1e-9 ? 0 : (sumX * path2Y - path2X * sumY) / denominator;
        var weightY = Math.Abs(denominator) < 1e-9 ? 0 : (path1X * sumY - sumX * path1Y) / denominator;
        // Maps (0,0) to quad[0], (1,0) to quad[1], (1,1) to quad[2] and (0,1) to quad[3]; the
        // bottom row carries the perspective weights.
        var perspective = new SKMatrix((float)(horizontal.X - origin.X + weightX * horizontal.X), (float)(quad[3].X - origin.X + weightY * quad[3].X), origin.X,
            (float)(horizontal.Y - origin.Y + weightX * horizontal.Y), (float)(quad[3].Y - origin.Y + weightY * quad[3].Y), origin.Y,
            (float)weightX, (float)weightY, 1);
        // For source 0,0,200,100 the point (200,100) becomes (1,1) and lands on quad[2].
        var normalize = SKMatrix.CreateScaleTranslation(1 / source.Width, 1 / source.Height, -source.Left / source.Width, -source.Top / source.Height);
        return perspective.PreConcat(normalize);
    }

    /// <summary>
    /// Paints one card in flat card coordinates under the quad matrix: optional shadow, optional
    /// edge halo, the clipped screenshot or a placeholder, then a thin bevel stroke.
    /// </summary>
    private static void DrawCard(RenderContext context, SKBitmap? bitmap, SKPoint[] quad, float width, float height, double opacity, float blur)
    {
        var canvas = context.Canvas;
        var layer = context.Layer;
        var source = new SKRect(0, 0, width, height);
        var radius = (float)(layer.Number("radius", 14) * context.Px);
        var grouped = BeginGroup(canvas, opacity, blur, blur, SKBlendMode.SrcOver);
        canvas.Save();
        // Instead of distorting a bitmap, map the flat card's corners directly onto the projected quad.
        var flat = QuadMatrix(source, quad);
        // Everything drawn after this, blurs included, is in card space and takes the same
        // projection.
        canvas.Concat(ref flat);
        if (layer.Number("shadow", 1) > 0)
        {
            using var shadow = new SKPaint
            {
                IsAntialias = true,
                Color = new SKColor(0, 0, 0, (byte)(110 * layer.Number("shadow", 1))),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, height * 0.05f)
            };
            // Inset 2 percent per side and pushed down to end 4 percent below the card; shadow 1
            // gives alpha 110.
            canvas.DrawRoundRect(new SKRect(width * 0.02f, height * 0.06f, width - width * 0.02f, height * 1.04f), radius, radius, shadow);
        }
        if (layer.Text("edgeColor") is { } edge)
        {
            using var halo = new SKPaint
            {
                IsAntialias = true,
                Color = context.Color(edge, SKColors.White),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, height * 0.035f)
            };
            canvas.DrawRoundRect(source, radius, radius, halo);
        }
        // This Save scopes the clip to the image, so the bevel drawn later is not clipped.
        canvas.Save();
        using (var clip = new SKRoundRect(source, radius))
            canvas.ClipRoundRect(clip, antialias: true);  // keeps a projected screenshot's corners inside the bevel
        if (bitmap is not null)
        {
            using var image = SKImage.FromBitmap(bitmap);
            // The bitmap is stretched to the card rect, whose aspect DrawScreens matched to it.
            canvas.DrawImage(image, source, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        else DrawPlaceholderWindow(canvas, source, context);
        canvas.Restore();
        using var bevel = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1, height * 0.004f),
            Color = SKColors.White.WithAlpha(46)
        };
        canvas.DrawRoundRect(source, radius, radius, bevel);
        // Undoes the quad matrix, then the group layer if BeginGroup pushed one.
        canvas.Restore();
        if (grouped) canvas.Restore();
    }

}
