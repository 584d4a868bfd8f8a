/*
 * Renders an intro style's layers onto a Skia canvas. Render builds a RenderContext from the
 * style's palette with any text or accent overrides applied, then walks a slice of the layers.
 * DrawLayer skips layers by background flag and `when` condition, sets the layer's clock and exit
 * fade, and dispatches to a drawer found in Drawers by layer kind. The drawers here cover the
 * brand-art cascade shader, the Stage mesh shader, corner brackets that hug laid-out text, and
 * plain fill, gradient, glow and vignette fields. The context is shared mutable state: Layer,
 * Time, Exit and the unit fields are rewritten per layer, and BracketBox saves and restores them
 * around its own text layout.
 */
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Renders an <see cref="IntroStyle"/> through Skia.
/// </summary>
internal static partial class IntroStyleRenderer
{
    /// <summary>
    /// The brand-colour cascade behind <c>Style=BrandArt</c>: two art takes are blended by the
    /// brand-art shader over the layer's cycle, with zoom drift and colour flow over time.
    /// </summary>
    private static void DrawBrandArtFill(RenderContext context, IntroLayer art, double time, double opacity,
        SKBlendMode blend)
    {
        // Evaluates a named, possibly animated value of the art layer at this draw's time on the
        // context clock.
        double Value(string name, double fallback) => art.Value(name, fallback, time, context.Clock);
        var (takeA, takeB) = ArtTakes(context, art);
        // The cycle is floored at 0.5 so the cosine period below never collapses to zero.
        double cycle = Math.Max(0.5, art.Number("cycle", 7));
        var effect = BrandArtEffect.Value;
        var sampling = new SKSamplingOptions(SKFilterMode.Linear);
        using var shaderA = takeA.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, sampling);
        using var shaderB = takeB.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, sampling);
        // mixAmount runs 0 to 1 and back once per cycle; with cycle 7 it is 0 at t=0, 1 at t=3.5
        // and 0 again at t=7. Zoom grows linearly with drift and is floored at 0.05; with defaults
        // at t=10 it is 1.05 + 0.012·10 = 1.17. imageSize takes only take A's size.
        using var uniforms = new SKRuntimeEffectUniforms(effect)
        {
            ["resolution"] = new float[] { context.Width, context.Height },
            ["imageSize"] = new float[] { takeA.Width, takeA.Height },
            ["mixAmount"] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * time / cycle)),
            ["zoom"] = (float)Math.Max(0.05, Value("zoom", 1.05) + art.Number("drift", 0.012) * time),
            ["t"] = (float)time,
            ["flow"] = (float)Value("flow", 1)
        };
        // Binds the two take shaders to the effect's child slots by name.
        using var children = new SKRuntimeEffectChildren(effect)
        {
            ["takeA"] = shaderA,
            ["takeB"] = shaderB
        };
        using var shader = effect.ToShader(uniforms, children);
        // Opacity is clamped to 0..1 and carried as the white paint's alpha, scaling the shader
        // output; 0.5 gives alpha 128.
        using var paint = new SKPaint { Shader = shader, BlendMode = blend, Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255)) };
        context.Canvas.DrawRect(new SKRect(0, 0, context.Width, context.Height), paint);
    }

    private static (SKImage LogoColor, SKImage TintStream) ArtTakes(RenderContext context, IntroLayer art)
    {
        // Unknown or undefined style names fall back to Ribbon; IsDefined also rejects numeric
        // text that parses to no named value.
        int style = Enum.TryParse<BrandArtStyle>(art.Text("style"), true, out var brandStyle)
            && Enum.IsDefined(brandStyle) ? (int)brandStyle : (int)BrandArtStyle.Ribbon;
        // Colours and the neutral flag are passed on with the seed (truncated to int, default 1)
        // and the tone.
        var (colors, neutral) = ArtColors(context, art);
        return IntroBrandArtTakes.Get((BrandArtStyle)style, colors, (int)art.Number("seed", 1),
            neutral, ArtTone(art));
    }

    /// <summary>
    /// Resolve the art takes of every brand-art layer the style would draw for these inputs,
    /// evaluated at the middle of the hold.
    /// </summary>
    internal static List<IntroArtTakes> ResolveArt(IntroStyle style, IntroRenderInputs inputs,
        IntroPhaseClock clock)
    {
        // A 1x1 bitmap gives a real canvas for the RenderContext; nothing is drawn, the context is
        // only needed to resolve colours and takes.
        using var raster = new SKBitmap(1, 1);
        using var canvas = new SKCanvas(raster);
        // Evaluation time is mid-hold; entrance 1 and hold 4 give time 3.
        var context = new RenderContext(canvas, 1, 1, style, inputs, clock,
            clock.Entrance + clock.Hold / 2, ResolvePalette(style, inputs));
        var resolved = new List<IntroArtTakes>();
        // Background brand-art layers are included only when the inputs ask for the style
        // background.
        foreach (var art in Drawn(style.Layers, inputs).Where(layer => layer.Kind == IntroLayerKind.BrandArt
            && (inputs.DrawStyleBackground || !layer.IsBackground)))
        {
            // Colours are resolved here for the record and again inside ArtTakes from the same
            // inputs, so the stored colours match those the takes were built with.
            context.Layer = art;
            var (colors, neutral) = ArtColors(context, art);
            var (colorTake, tintTake) = ArtTakes(context, art);
            resolved.Add(new IntroArtTakes(art, colors, neutral, colorTake, tintTake));
        }
        return resolved;
    }

    /// <summary>
    /// A missing tone, an unknown name, or numeric text with no named value falls back to Auto.
    /// </summary>
    private static BrandArtTone ArtTone(IntroLayer art) =>
        Enum.TryParse<BrandArtTone>(art.Text("tone"), true, out var tone)
            && Enum.IsDefined(tone) ? tone : BrandArtTone.Auto;

    /// The colours a brand-art layer recolours with: sampled logo colours, the layer's
    /// own colours, or the palette accents.
    private static (IReadOnlyList<SKColor> Colors, bool Neutral) ArtColors(RenderContext context, IntroLayer art)
    {
        // Logo sampling is opt-in through logoColors > 0 and needs a logo; sampled colours are
        // returned as not neutral.
        if (art.Number("logoColors", 0) > 0 && context.Inputs.Logo is { } logo)
        {
            // The palette for a logo bitmap is looked up or created through LogoColors.
            var sampled = LogoColors.GetValue(logo, bitmap => BrandPalette.FromBitmap(bitmap));
            // A null or empty sample falls through to the layer's colours.
            if (sampled is { Count: > 0 })
                return (sampled, false);
        }
        // The layer's own colour references resolve through the context, with BrandGreen for any
        // that fail to resolve.
        if (art.Colors.Count > 0)
            return (art.Colors.Select(reference => context.Color(reference, BrandGreen)).ToArray(), true);
        // Palette accents are used last: two colours if accent2 exists, otherwise accent alone.
        var colors = context.HasColor("accent2")
            ? new[] { context.PaletteColor("accent"), context.PaletteColor("accent2") }
            : new[] { context.PaletteColor("accent") };
        return (colors, true);
    }

    /// <summary>sRGB channel to linear light, as the brand shader mixes palette colours.</summary>
    private static float[] Linear(SKColor color)
    {
        static float Channel(byte value)
        {
            float c = value / 255f;
            // The piecewise sRGB transfer function; byte 10 gives 0.0392/12.92 ≈ 0.003, byte 128
            // gives ((0.502+0.055)/1.055)^2.4 ≈ 0.216.
            return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
        }
        return new[] { Channel(color.Red), Channel(color.Green), Channel(color.Blue) };
    }

    /// <summary>
    /// The brand mesh shader (<c>Style=Stage</c>): a palette blend with a glow coloured by
    /// <c>glowColor</c>/<c>glowColor2</c> (default <c>accent</c>, falling back to a single
    /// accent colour without a second one).
    /// </summary>
    private static void DrawStage(RenderContext context)
    {
        var layer = context.Layer;
        // Animated opacity is multiplied by the exit fade; at 0.002 or below nothing is drawn.
        double opacity = context.Value("opacity", 1) * context.Exit;
        if (opacity <= 0.002) return;
        // The base colour defaults to the palette's background, with black if that does not
        // resolve.
        var color = context.Color(layer.Text("color") ?? "background", SKColors.Black);
        var glowA = context.Color(layer.Text("glowColor") ?? "accent", BrandGreen);
        // Without glowColor2 the second glow uses accent2 when present, else accent; if that does
        // not resolve it reuses glowA.
        var glowB = context.Color(layer.Text("glowColor2")
            ?? (context.HasColor("accent2") ? "accent2" : "accent"), glowA);
        var effect = StageEffect.Value;
        // Colours go to the shader in linear light. isLight flags a base colour whose Luminance
        // exceeds 0.5. Glow is clamped to 0..4 and vignette to 0..1.
        using var uniforms = new SKRuntimeEffectUniforms(effect)
        {
            ["resolution"] = new float[] { context.Width, context.Height },
            ["baseColor"] = Linear(color),
            ["glowA"] = Linear(glowA),
            ["glowB"] = Linear(glowB),
            ["scale"] = (float)context.Value("zoom", 1),
            ["glow"] = (float)Math.Clamp(context.Value("glow", 1), 0, 4),
            ["vignette"] = (float)Math.Clamp(context.Value("vignette", 1), 0, 1),
            ["isLight"] = Luminance(color) > 0.5 ? 1f : 0f
        };
        using var shader = effect.ToShader(uniforms);
        using var paint = new SKPaint
        {
            Shader = shader,
            Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255)),
            BlendMode = ParseBlend(layer.Text("blend"), SKBlendMode.SrcOver)
        };
        context.Canvas.DrawRect(new SKRect(0, 0, context.Width, context.Height), paint);
    }

    /// Corner brackets framing the named text layers. As <c>close</c> rises, the frame
    /// pulls in from the image edges to hug the box.
    private static void DrawBrackets(RenderContext context)
    {
        var layer = context.Layer;
        double opacity = context.Value("opacity", 1) * context.Exit;
        if (opacity <= 0.002) return;
        // The framed text has to be laid out to know where to hug.
        if (BracketBox(context, layer) is not { } box) return;
        // Close 0 places the brackets on the inset image frame and 1 on the text box; the clamp to
        // -0.5..1.5 lets them overshoot either way.
        double close = Math.Clamp(context.Value("close", 1), -0.5, 1.5);
        // For example, full.Left 54, box.Left 300 and close 0.5 give 177.
        float Lerp(float a, float b) => (float)(a + (b - a) * close);
        // The inset is a fraction of the height; on a 1080-high frame the default is 54 px.
        float inset = (float)(layer.Number("inset", 0.05) * context.Height);
        var full = new SKRect(inset, inset, context.Width - inset, context.Height - inset);
        var bounds = new SKRect(Lerp(full.Left, box.Left), Lerp(full.Top, box.Top),
            Lerp(full.Right, box.Right), Lerp(full.Bottom, box.Bottom));
        // Arm length also interpolates, from armFrom·H at close 0 to arm·H at close 1; on 1080 px
        // that is about 120 px to 56 px.
        float arm = Lerp((float)(layer.Number("armFrom", 0.111) * context.Height),
            (float)(layer.Number("arm", 0.052) * context.Height));
        // The corner radius is capped at the arm so the curve never runs past the straight
        // segment.
        float radius = Math.Min((float)(layer.Number("radius", 0.0167) * context.Height), arm);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)(layer.Number("strokeWidth", 5) * context.Px),
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = context.Color(layer.Text("color") ?? "text", SKColors.White, opacity)
        };
        // Each tuple is a corner and the signs pointing inward along its two edges; the top-right
        // corner uses dx -1 and dy +1.
        foreach (var (x, y, dx, dy) in new[]
        {
            (bounds.Left, bounds.Top, 1f, 1f), (bounds.Right, bounds.Top, -1f, 1f),
            (bounds.Right, bounds.Bottom, -1f, -1f), (bounds.Left, bounds.Bottom, 1f, -1f)
        })
        {
            using var path = new SKPathBuilder();
            // Starts on the vertical edge one arm from the corner, curves through the corner and
            // runs out one arm along the horizontal edge.
            path.MoveTo(x, y + dy * arm);
            path.LineTo(x, y + dy * radius);
            path.QuadTo(x, y, x + dx * radius, y);
            path.LineTo(x + dx * arm, y);
            using var built = path.Detach();
            context.Canvas.DrawPath(built, paint);
        }
    }

    /// <summary>Bounds of everything the bracket frames, laid out just as it is drawn.</summary>
    private static SKRect? BracketBox(RenderContext context, IntroLayer layer)
    {
        // The default frames headline and subtitle; empty entries are dropped and whitespace is
        // trimmed.
        var names = (layer.Text("around") ?? "headline,subtitle").Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Text layers are matched by slot or name, case-insensitively, across AllLayers.
        var framed = context.Style.AllLayers.Where(candidate => candidate.Kind == IntroLayerKind.Text
            && names.Any(name => string.Equals(candidate.Text("slot"), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.Text("name"), name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The text layout overwrites these context fields; the finally block restores them even if
        // layout throws, so the calling drawer keeps its own layer and time.
        var (savedLayer, savedTime, savedBounds, savedUnit, savedUnits) =
            (context.Layer, context.Time, context.HeadlineBounds, context.UnitIndex, context.UnitCount);
        // Layout is done at mid-hold so the frame stays put while the text animates.
        context.Time = context.Clock.Entrance + context.Clock.Hold / 2;
        SKRect? box = null;
        try
        {
            foreach (var text in framed)
            {
                context.Layer = text;
                // Framed layers whose `when` fails or whose text resolves empty add nothing to the
                // box.
                if (!MeetsCondition(text.Text("when"), context.Inputs)) continue;
                var value = ResolveText(context);
                if (value is null or { Length: 0 }) continue;
                using var block = LayoutText(context, value);
                var face = block.Faces[0].Font;
                // Uses the cap height from the font metrics, or 0.73 of the font size when the
                // metrics report none.
                float cap = face.Metrics.CapHeight > 0 ? face.Metrics.CapHeight : face.Size * 0.73f;
                // The rectangle spans the widest line extents, from cap height above the first
                // baseline to 0.393 of the size below the last.
                var rect = new SKRect(block.LineExtents.Min(extent => extent.Left),
                    block.Baselines[0] - cap, block.LineExtents.Max(extent => extent.Right),
                    block.Baselines[^1] + face.Size * 0.393f);
                // The box is the union of every framed block.
                box = box is { } b ? SKRect.Union(b, rect) : rect;
            }
        }
        finally
        {
            (context.Layer, context.Time, context.HeadlineBounds, context.UnitIndex, context.UnitCount) =
                (savedLayer, savedTime, savedBounds, savedUnit, savedUnits);
        }
        if (box is not { } bounds) return null;
        // Padding is in height units; on 1080 px the defaults are about 118 px across and 84 px
        // down.
        double pad = layer.Number("padX", 0.109) * context.Height;
        double padY = layer.Number("padY", 0.078) * context.Height;
        // The inset plus the stroke width keeps the padded box, stroke included, inside the image.
        float inset = (float)(layer.Number("inset", 0.05) * context.Height
            + layer.Number("strokeWidth", 5) * context.Px);
        // Each side is clamped on its own, so the padding shrinks on a side that would cross the
        // inset.
        return new SKRect(Math.Max(inset, bounds.Left - (float)pad),
            Math.Max(inset, bounds.Top - (float)padY),
            Math.Min(context.Width - inset, bounds.Right + (float)pad),
            Math.Min(context.Height - inset, bounds.Bottom + (float)padY));
    }

    public static void Render(SKCanvas canvas, int width, int height, IntroStyle style,
        IntroRenderInputs inputs, IntroPhaseClock clock, double time, double? backgroundTime = null,
        int firstLayer = 0, int layerCount = int.MaxValue)
    {
        var context = new RenderContext(canvas, width, height, style, inputs, clock, time,
            ResolvePalette(style, inputs))
        { BackgroundTime = backgroundTime ?? time, FrameMatrix = canvas.TotalMatrix };
        // The long sum avoids int overflow when layerCount is int.MaxValue and firstLayer is
        // positive; end never exceeds the layer count.
        int end = (int)Math.Min(style.Layers.Count, (long)firstLayer + layerCount);
        // A negative firstLayer starts at 0.
        for (int index = Math.Max(0, firstLayer); index < end; index++)
            DrawLayer(context, style.Layers[index]);
    }

    private static void DrawLayer(RenderContext context, IntroLayer layer)
    {
        // && binds tighter than ||, so a layer is skipped when it is a background layer with style
        // background off and no mask being drawn, or when its `when` condition fails.
        if (layer.IsBackground && !context.Inputs.DrawStyleBackground && !context.DrawingMask
            || !MeetsCondition(layer.Text("when"), context.Inputs)) return;
        context.Layer = layer;
        (context.UnitIndex, context.UnitCount) = (0, 1);
        // Background layers run on the background clock, all others on the frame clock.
        context.Time = layer.IsBackground ? context.BackgroundTime : context.FrameTime;
        // Styles with automatic exit fade their non-background layers out after the hold.
        context.Exit = !layer.IsBackground && context.Style.AutoExit
            ? AutoExitOpacity(context.Clock, context.FrameTime) : 1;
        // Fully faded layers are skipped, and kinds with no registered drawer draw nothing.
        if (context.Exit <= 0.002) return;
        if (Drawers.TryGetValue(layer.Kind, out var draw))
            draw(context);
    }

    /// The <c>when</c> condition set on a layer, evaluated against what is supplied.
    private static bool MeetsCondition(string? when, IntroRenderInputs inputs) => when?.ToLowerInvariant() switch
    {
        "logo" => inputs.Logo is not null,
        "nologo" => inputs.Logo is null,
        "screens" => inputs.Screens?.Count > 0,
        "noscreens" => !(inputs.Screens?.Count > 0),
        "subtitle" => !string.IsNullOrWhiteSpace(inputs.Subtitle),
        "kicker" => !string.IsNullOrWhiteSpace(inputs.Kicker),
        _ => true
    };

    private static double AutoExitOpacity(IntroPhaseClock clock, double time)
    {
        // The fade starts after entrance plus hold; a zero or negative exit keeps full opacity.
        // With entrance 1, hold 4 and exit 1, time 5.5 feeds progress 0.5 to the InCubic ease.
        double fadeStart = clock.Entrance + clock.Hold;
        return time <= fadeStart || clock.Exit <= 0 ? 1 : 1 - IntroEasing.Apply(
            IntroEase.InCubic, (time - fadeStart) / clock.Exit);
    }

    private static Dictionary<string, uint> ResolvePalette(IntroStyle style, IntroRenderInputs inputs)
    {
        // Copies the style palette with case-insensitive keys, so overrides never change
        // style.Palette.
        var palette = new Dictionary<string, uint>(style.Palette, StringComparer.OrdinalIgnoreCase);
        // An override applies only when its top byte is nonzero, and alpha is then forced opaque;
        // 0x80FF0000 becomes 0xFFFF0000.
        if (inputs.TextColorOverride >> 24 != 0) palette["text"] = 0xFF000000 | inputs.TextColorOverride;
        if (inputs.AccentColorOverride >> 24 != 0) palette["accent"] = 0xFF000000 | inputs.AccentColorOverride;
        return palette;
    }

    private static bool BeginGroup(SKCanvas canvas, double opacity, float blurX, float blurY,
        SKBlendMode blend = SKBlendMode.SrcOver)
    {
        // No layer is saved for opaque, unblurred, source-over drawing; the return value tells the
        // caller whether a matching Restore is owed.
        if (opacity >= 0.999 && blurX <= 0.25f && blurY <= 0.25f && blend == SKBlendMode.SrcOver) return false;
        using var paint = new SKPaint
        {
            Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255)),
            BlendMode = blend,
            ImageFilter = blurX > 0.25f || blurY > 0.25f ? SKImageFilter.CreateBlur(blurX, blurY) : null
        };
        // The saved layer applies opacity, blur and blend to everything drawn until Restore.
        canvas.SaveLayer(paint);
        return true;
    }

    /// <summary>
    /// Null or unrecognised names return the fallback.
    /// </summary>
    private static SKBlendMode ParseBlend(string? blend, SKBlendMode fallback) => blend?.ToLowerInvariant() switch
    {
        "screen" => SKBlendMode.Screen,
        "add" or "plus" => SKBlendMode.Plus,
        "multiply" => SKBlendMode.Multiply,
        "overlay" => SKBlendMode.Overlay,
        "softlight" => SKBlendMode.SoftLight,
        "normal" => SKBlendMode.SrcOver,
        _ => fallback
    };

    private static void DrawFieldLayer(RenderContext context)
    {
        var layer = context.Layer;
        var canvas = context.Canvas;
        double opacity = context.Value("opacity", 1) * context.Exit;
        if (opacity <= 0.002) return;
        var rect = new SKRect(0, 0, context.Width, context.Height);
        // Glow layers default to Screen blending; every other kind defaults to source-over.
        var fallbackBlend = layer.Kind == IntroLayerKind.Glow ? SKBlendMode.Screen : SKBlendMode.SrcOver;
        var blend = ParseBlend(layer.Text("blend"), fallbackBlend);
        // Blur is given in Px units and goes to the group layer, not the paint.
        float blur = (float)context.Value("blur", 0) * context.Px;
        bool group = BeginGroup(canvas, opacity, blur, blur, blend);
        using var paint = new SKPaint { IsAntialias = true, IsDither = true };
        // Without a group the layer is fully opaque, so the paint is set to opaque white.
        if (!group) paint.Color = SKColors.White;
        switch (layer.Kind)
        {
            case IntroLayerKind.Fill:
                paint.Color = context.Color(layer.Text("color") ?? "background", SKColors.Black);
                canvas.DrawRect(rect, paint);
                break;
            case IntroLayerKind.Gradient:
                paint.Shader = CreateFieldGradient(context, rect);
                canvas.DrawRect(rect, paint);
                break;
            case IntroLayerKind.Glow:
                // x is a fraction of the width with dx added in height units, while y and dy are
                // both in height units; on 1920x1080, x 0.5 and dx 0.1 give 960 + 108 = 1068.
                var center = new SKPoint(
                    (float)(context.Value("x", 0.5) * context.Width + context.Value("dx", 0) * context.Height),
                    (float)((context.Value("y", 0.5) + context.Value("dy", 0)) * context.Height));
                float radius = (float)(context.Value("radius", 0.5) * context.Height
                    * context.Value("scale", 1));
                var color = context.Color(layer.Text("color") ?? "accent", SKColors.White);
                canvas.Save();
                canvas.Translate(center.X, center.Y);
                // Non-uniform scale stretches the circle into an ellipse about the centre; Restore
                // undoes the translate and scale.
                canvas.Scale((float)context.Value("scaleX", 1), (float)context.Value("scaleY", 1));
                // Full colour at the centre, 45% of its alpha at 0.42 of the radius, and
                // transparent at the edge; the radius is floored at 1.
                paint.Shader = SKShader.CreateRadialGradient(SKPoint.Empty, Math.Max(1, radius),
                    new[] { color, color.WithAlpha((byte)(color.Alpha * 0.45f)), color.WithAlpha(0) },
                    new[] { 0, 0.42f, 1 }, SKShaderTileMode.Clamp);
                canvas.DrawCircle(SKPoint.Empty, Math.Max(1, radius), paint);
                canvas.Restore();
                break;
            case IntroLayerKind.Vignette:
                float amount = (float)Math.Clamp(context.Value("amount", 0.55), 0, 1);
                var vignetteColor = context.Color(layer.Text("color") ?? "#000000", SKColors.Black);
                // The radius is half the diagonal so the ramp reaches the corners; 1920x1080 gives
                // about 1101.
                float vignetteRadius = (float)Math.Sqrt(context.Width * context.Width
                    + context.Height * context.Height) / 2;
                // Stays transparent out to the inner stop (clamped to 0..0.95), then ramps to the
                // full amount alpha at the corners.
                paint.Shader = SKShader.CreateRadialGradient(new SKPoint(context.Width / 2f, context.Height / 2f),
                    vignetteRadius,
                    new[] { vignetteColor.WithAlpha(0), vignetteColor.WithAlpha(0), vignetteColor.WithAlpha((byte)(255 * amount)) },
                    new[] { 0, (float)Math.Clamp(context.Value("inner", 0.45), 0, 0.95), 1 },
                    SKShaderTileMode.Clamp);
                canvas.DrawRect(rect, paint);
                break;
        }
        // Balances the SaveLayer that BeginGroup made, compositing the group onto the canvas.
        if (group) canvas.Restore();
    }
}
