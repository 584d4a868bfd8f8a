/*
 * Renders intro layers onto a Skia canvas: runtime-effect shaders (a built-in noise source or
 * custom SkSL), vector shapes with fill, gradient, stroke and animated trimming, and text split
 * into staggered units, plus a static mock application window drawn from rectangles and circles.
 * Most drawing methods read everything from the RenderContext: the current layer, its animated
 * values, canvas size and clock. The shader and shape paths wrap their drawing in BeginGroup and
 * must call Restore exactly when it returns true. Typefaces are resolved from bundled font files
 * or installed families and then cached under a lock in the shared Typefaces dictionary. Text
 * drawing temporarily sets context.UnitIndex and UnitCount for each unit and resets them to 0 and
 * 1 afterwards.
 */
using System.Text.Json.Nodes;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class IntroStyleRenderer
{
    /// <summary>
    /// Every size is a multiple of bar, a twentieth of the rect height, so the mock window scales
    /// with its rect; for a 400 px tall rect bar is 20, the title strip is 28 px tall and the three
    /// dots have a radius of 4.4 px.
    /// </summary>
    private static void DrawPlaceholderWindow(SKCanvas canvas, SKRect rect, RenderContext context)
    {
        using var paint = new SKPaint { IsAntialias = true };
        paint.Color = new SKColor(18, 18, 28);
        canvas.DrawRect(rect, paint);
        float bar = rect.Height / 20f;
        paint.Color = new SKColor(30, 30, 44);
        canvas.DrawRect(new SKRect(rect.Left, rect.Top, rect.Right, rect.Top + bar * 1.4f), paint);
        // The three dots sit 0.75 bar apart, starting 0.9 bar from the left edge; with bar 20
        // their centres fall at 18, 33 and 48 px.
        SKColor[] dots = [new SKColor(0xFF, 0x5F, 0x57), new SKColor(0xFE, 0xBC, 0x2E), new SKColor(0x28, 0xC8, 0x40)];
        for (int i = 0; i < 3; i++)
        {
            paint.Color = dots[i];
            canvas.DrawCircle(rect.Left + bar * (0.9f + i * 0.75f), rect.Top + bar * 0.7f, bar * 0.22f, paint);
        }
        paint.Color = new SKColor(24, 24, 36);
        // The sidebar starts below the title strip, so the strip stays unbroken across the full
        // width.
        canvas.DrawRect(new SKRect(rect.Left, rect.Top + bar * 1.4f, rect.Left + rect.Width * 0.18f, rect.Bottom), paint);
        // The accent colour is only used for the button-like pill; all other parts use fixed dark
        // or translucent white colours.
        var accent = context.PaletteColor("accent");
        paint.Color = SKColors.White.WithAlpha(210);
        canvas.DrawRoundRect(new SKRect(rect.Left + rect.Width * 0.30f, rect.Top + bar * 4.0f,
            rect.Left + rect.Width * 0.78f, rect.Top + bar * 5.0f), bar * 0.3f, bar * 0.3f, paint);
        paint.Color = SKColors.White.WithAlpha(90);
        canvas.DrawRoundRect(new SKRect(rect.Left + rect.Width * 0.36f, rect.Top + bar * 6.0f,
            rect.Left + rect.Width * 0.72f, rect.Top + bar * 6.6f), bar * 0.3f, bar * 0.3f, paint);
        paint.Color = accent;
        canvas.DrawRoundRect(new SKRect(rect.Left + rect.Width * 0.47f, rect.Top + bar * 7.6f,
            rect.Left + rect.Width * 0.61f, rect.Top + bar * 8.6f), bar * 0.5f, bar * 0.5f, paint);
        paint.Color = new SKColor(32, 32, 48);
        // The three cards start at 24%, 49% and 74% of the width and are each 21% wide, so the
        // last one ends at 95%.
        for (int i = 0; i < 3; i++)
        {
            float x = rect.Left + rect.Width * (0.24f + i * 0.25f);
            canvas.DrawRoundRect(new SKRect(x, rect.Top + bar * 11f, x + rect.Width * 0.21f,
                rect.Top + bar * 17.5f), bar * 0.5f, bar * 0.5f, paint);
        }
    }

    // ------------------------------------------------------------------ shader

    private static void DrawShader(RenderContext context)
    {
        IntroLayer layer = context.Layer;
        // Noise layers always use the built-in source; any other layer kind needs SkSL in its
        // "sksl" text, and without it nothing is drawn.
        var source = layer.Kind == IntroLayerKind.Noise ? NoiseSource : layer.Text("sksl");
        // Opacity is multiplied by the exit factor, and anything at or below 0.002 is treated as
        // invisible and skipped before compiling.
        double amount = context.Value("opacity", 1) * context.Exit;
        if (source is null || amount <= 0.002) return;
        // A source that fails to compile yields null and the layer is silently skipped; the error
        // text is discarded.
        var effect = IntroShaderCompiler.Compile(source, out _);
        if (effect is null) return;

        // All uniforms go through SetUniform, so a shader only receives the names it actually
        // declares.
        using var uniforms = new SKRuntimeEffectUniforms(effect);
        SetUniform(uniforms, "t", (float)context.Time);
        // phase is elapsed time as a fraction of the clock duration, clamped to 0..1; at 1.5 s of
        // 3 s it is 0.5, and a zero duration gives 0.
        SetUniform(uniforms, "phase", (float)(context.Clock.Duration > 0
            ? Math.Clamp(context.Time / context.Clock.Duration, 0, 1) : 0));
        SetUniform(uniforms, "resolution", new SKSize(context.Width, context.Height));
        var stops = ShaderColors(context);
        // Exactly four colour uniforms c0 to c3 are always offered; when fewer stops exist the
        // last stop repeats, so the default noise pair gives c0 = background and c1 to c3 =
        // accent.
        for (int i = 0; i < 4; i++)
        {
            var stop = stops[Math.Min(i, stops.Length - 1)];
            // Skia runtime-effect colours are floats, so each 0..255 channel is divided by 255.
            SetUniform(uniforms, "c" + i, new SKColorF(stop.Red / 255f, stop.Green / 255f, stop.Blue / 255f, stop.Alpha / 255f));
        }
        if (layer.Kind == IntroLayerKind.Noise)
        {
            // feature is a pixel size derived from canvas height; the default 0.35 on a 1080 px
            // canvas gives 378 px.
            SetUniform(uniforms, "feature", (float)(context.Value("scale", 0.35) * context.Height));
            // octaves is rounded and clamped to 1..6, so 7.4 becomes 6 and 0 becomes 1.
            SetUniform(uniforms, "octaves", (float)Math.Clamp(Math.Round(layer.Number("octaves", 4)), 1, 6));
            SetUniform(uniforms, "speed", (float)context.Value("speed", 0.15));
            SetUniform(uniforms, "contrast", (float)context.Value("contrast", 1));
            SetUniform(uniforms, "warp", (float)context.Value("warp", 0.5));
            SetUniform(uniforms, "seed", (float)layer.Number("seed", 1));
            // The noise shader is told how many of the four colour uniforms carry real stops.
            SetUniform(uniforms, "stops", (float)stops.Length);
        }
        else
        {
            // Each extra uniform of a custom shader is fed from the animated value "u:" plus its
            // name; if the uniform rejects a float with ArgumentException, it keeps its default
            // and the rest of the layer still renders.
            foreach (string name in IntroShaderCompiler.CustomUniforms(effect))
            {
                try { uniforms[name] = (float)context.Value("u:" + name); }
                catch (ArgumentException) { }
            }
        }

        using var shader = effect.ToShader(uniforms);
        // Blur is given in layout units and converted to pixels through Px.
        float blur = (float)(context.Value("blur") * context.Px);
        // A true result means BeginGroup pushed canvas state, which the Restore after drawing must
        // pop.
        bool grouped = BeginGroup(context.Canvas, amount, blur, blur, ParseBlend(layer.Text("blend"), SKBlendMode.SrcOver));
        using var paint = new SKPaint { Shader = shader, IsDither = true };
        // The shader covers the whole canvas; its output alone decides what shows.
        context.Canvas.DrawRect(new SKRect(0, 0, context.Width, context.Height), paint);
        if (grouped) context.Canvas.Restore();
    }

    /// <summary>
    /// Explicit layer colours win, capped at four, with unresolved references falling back to
    /// white; otherwise noise gets background and accent, and custom shaders get background, text
    /// and accent twice. The result is never empty, so indexing it in DrawShader is sound.
    /// </summary>
    private static SKColor[] ShaderColors(RenderContext context)
    {
        if (context.Layer.Colors.Count > 0)
        {
            return context.Layer.Colors.Take(4)
                .Select(reference => context.Color(reference, SKColors.White))
                .ToArray();
        }
        return context.Layer.Kind == IntroLayerKind.Noise
            ? [context.PaletteColor("background"), context.PaletteColor("accent")]
            : [context.PaletteColor("background"), context.PaletteColor("text"),
               context.PaletteColor("accent"), context.PaletteColor("accent")];
    }

    /// <summary>
    /// Setting a name the effect does not declare is skipped, so the same fixed set of names works
    /// for any shader.
    /// </summary>
    private static void SetUniform(SKRuntimeEffectUniforms uniforms, string name, SKRuntimeEffectUniform value)
    {
        if (uniforms.Contains(name)) uniforms[name] = value;
    }

    // ------------------------------------------------------------------ shape

    private static void DrawShape(RenderContext context)
    {
        IntroLayer layer = context.Layer;
        SKCanvas canvas = context.Canvas;
        double amount = context.Value("opacity", 1) * context.Exit;
        double uniformScale = context.Value("scale", 1);
        // The per-axis scales are multiplied by the uniform scale, so scale 2 with scaleX 0.5
        // gives an x scale of 1.
        float scaleX = (float)(context.Value("scaleX", 1) * uniformScale);
        float scaleY = (float)(context.Value("scaleY", 1) * uniformScale);
        // Near-zero scales are skipped as well as near-zero opacity, because they would collapse
        // the shape to nothing.
        if (amount <= 0.002 || Math.Abs(scaleX) < 0.0001f || Math.Abs(scaleY) < 0.0001f) return;

        string shape = (layer.Text("shape") ?? "rect").ToLowerInvariant();
        bool isLine = shape == "line";
        // Lines are never filled; other shapes default to an accent fill with no stroke, while
        // lines default to an accent stroke.
        string fill = isLine ? "none" : layer.Text("fill") ?? "accent";
        string stroke = layer.Text("stroke") ?? (isLine ? "accent" : "none");
        float strokeWidth = (float)(context.Value("strokeWidth", 6) * context.Px);
        // A shape is drawn only if at least one of fill and stroke survives, either named "none"
        // or having zero opacity or width.
        bool drawsFill = !IsNone(fill) && context.Value("fillOpacity", 1) > 0.002;
        bool drawsStroke = !IsNone(stroke) && strokeWidth > 0.01f;
        if (!drawsFill && !drawsStroke) return;

        // Width and height are both fractions of canvas height, so a 0.3 × 0.3 shape stays square
        // on any aspect ratio (324 × 324 px at 1080 px tall).
        using var path = BuildShapePath(context, shape,
            (float)(context.Value("w", 0.3) * context.Height),
            (float)(context.Value("h", 0.3) * context.Height));
        if (path is null || path.IsEmpty) return;

        // x is a fraction of width but dx is a fraction of height; with 1920 × 1080, x 0.5 and dx
        // 0.1 the centre lands at 960 + 108 = 1068 px.
        float shapeX = (float)(context.Value("x", 0.5) * context.Width + context.Value("dx") * context.Height);
        float shapeY = (float)((context.Value("y", 0.5) + context.Value("dy")) * context.Height);
        float blur = (float)(context.Value("blur") * context.Px);
        bool blend = BeginGroup(canvas, amount, blur, blur, ParseBlend(layer.Text("blend"), SKBlendMode.SrcOver));
        // The path is built around the origin, so translate, rotate, then scale makes it scale and
        // rotate about its own centre before being placed.
        canvas.Save();
        canvas.Translate(shapeX, shapeY);
        canvas.RotateDegrees((float)context.Value("rotate"));
        canvas.Scale(scaleX, scaleY);
        if (drawsFill)
        {
            using var fillPaint = new SKPaint { IsAntialias = true, IsDither = true, Style = SKPaintStyle.Fill };
            double fillAlpha = context.Value("fillOpacity", 1);
            // For a gradient fill the shader supplies the colour and the white paint only carries
            // fillOpacity as alpha; the gradient is fitted to the path's local bounds.
            if (string.Equals(fill, "gradient", StringComparison.OrdinalIgnoreCase))
            {
                fillPaint.Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(fillAlpha, 0, 1) * 255));
                fillPaint.Shader = CreateShapeGradient(context, path.Bounds);
            }
            else fillPaint.Color = context.Color(fill, SKColors.White, fillAlpha);
            canvas.DrawPath(path, fillPaint);
        }
        // The stroke is drawn after the fill and inside the same transform, so its width is scaled
        // with the shape.
        if (drawsStroke) DrawTrimmedStroke(context, path, context.Color(stroke, SKColors.White), strokeWidth);
        canvas.Restore();
        // The group from BeginGroup is popped last, after the shape's own transform state.
        if (blend) canvas.Restore();
    }

    private static bool IsNone(string? reference) =>
        string.Equals(reference, "none", StringComparison.OrdinalIgnoreCase);

    private static void DrawTrimmedStroke(RenderContext context, SKPath path, SKColor color, float strokeWidth)
    {
        IntroLayer layer = context.Layer;
        // Trim bounds are clamped to 0..1, and an empty or inverted range draws no stroke at all.
        double start = Math.Clamp(context.Value("trimStart"), 0, 1);
        double end = Math.Clamp(context.Value("trimEnd", 1), 0, 1);
        if (end - start <= 0.0001) return;
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = strokeWidth,
            Color = color,
            StrokeCap = layer.Text("cap")?.ToLowerInvariant() switch
            {
                "butt" => SKStrokeCap.Butt,
                "square" => SKStrokeCap.Square,
                _ => SKStrokeCap.Round
            },
            StrokeJoin = layer.Text("join")?.ToLowerInvariant() switch
            {
                "miter" => SKStrokeJoin.Miter,
                "bevel" => SKStrokeJoin.Bevel,
                _ => SKStrokeJoin.Round
            }
        };
        // An untrimmed stroke skips the path effect entirely.
        if (start <= 0 && end >= 1) { context.Canvas.DrawPath(path, paint); return; }
        // trimOffset slides the window around the path and wraps it; start 0.2, end 0.6 and offset
        // 0.7 give 0.9 to 1.3, drawn as 0.9–1 plus 0–0.3. A negative offset is also handled: start
        // 0, end 0.5, offset −0.25 gives a shift of −1 and segments 0.75–1 and 0–0.25.
        double from = start + context.Value("trimOffset");
        double shift = Math.Floor(from);
        from -= shift;
        double to = end + context.Value("trimOffset") - shift;
        DrawTrimSegment(context.Canvas, path, paint, from, Math.Min(to, 1));
        if (to > 1) DrawTrimSegment(context.Canvas, path, paint, 0, to - 1);
    }

    /// <summary>
    /// The trim effect is attached only for this one draw and detached again, so the shared paint
    /// never keeps a disposed effect.
    /// </summary>
    private static void DrawTrimSegment(SKCanvas canvas, SKPath path, SKPaint paint, double from, double to)
    {
        if (to - from <= 0.0001) return;
        using var effect = SKPathEffect.CreateTrim((float)from, (float)to);
        paint.PathEffect = effect;
        canvas.DrawPath(path, paint);
        paint.PathEffect = null;
    }

    private static SKPath? BuildShapePath(RenderContext context, string shape, float width, float height)
    {
        // Negative sizes are clamped to zero, and every shape is centred on the origin to match
        // DrawShape's transform.
        width = Math.Max(0, width);
        height = Math.Max(0, height);
        var rect = new SKRect(-width / 2, -height / 2, width / 2, height / 2);
        using var builder = new SKPathBuilder();
        switch (shape)
        {
            case "ellipse":
                // The ellipse starts at the top (−90°) and runs a full turn, so trimming begins at
                // twelve o'clock.
                builder.AddArc(rect, -90, 360);
                break;
            case "line":
                builder.MoveTo(-width / 2, 0);
                builder.LineTo(width / 2, 0);
                break;
            case "polygon":
            case "star":
                {
                    // sides is truncated and clamped to 3..24; a star doubles the vertex count and
                    // pulls every odd vertex in by innerRadius. Five sides gives a 10-point star
                    // with vertices 36° apart, starting at the top.
                    int sides = Math.Clamp((int)context.Layer.Number("sides", 5), 3, 24);
                    bool star = shape == "star";
                    float innerRadius = (float)Math.Clamp(context.Value("innerRadius", 0.5), 0, 1);
                    int points = star ? sides * 2 : sides;
                    var vertices = new SKPoint[points];
                    for (int i = 0; i < points; i++)
                    {
                        double angle = -Math.PI / 2 + i * 2 * Math.PI / points;
                        float factor = star && i % 2 == 1 ? innerRadius : 1;
                        vertices[i] = new SKPoint(
                            (float)Math.Cos(angle) * width / 2 * factor,
                            (float)Math.Sin(angle) * height / 2 * factor);
                    }
                    builder.AddPoly(vertices, true);
                    break;
                }
            case "path":
                // Custom paths are built separately and bypass the builder.
                return FitSvgPath(context.Layer.Text("d"), width, height);
            default:
                // Unknown shapes become rectangles; the corner radius is a fraction of canvas
                // height capped at half the smaller side, and a radius of 0.01 px or less gives
                // sharp corners.
                float radius = (float)Math.Min(context.Value("radius") * context.Height,
                    Math.Min(width, height) / 2);
                if (radius > 0.01f) builder.AddRoundRect(rect, radius, radius);
                else builder.AddRect(rect);
                break;
        }
        return builder.Detach();
    }

    private static SKPath? FitSvgPath(string? data, float width, float height)
    {
        // Unknown or empty path data returns null, which DrawShape treats as nothing to draw.
        if (data is null || IntroShapePaths.Get(data) is not { IsEmpty: false } path) return null;
        var bounds = path.Bounds;
        // The path is scaled uniformly to fit the box while keeping its aspect; 100 × 50 bounds
        // into 324 × 324 gives min(3.24, 6.48) = 3.24, so 324 × 162. A flat path uses whichever
        // dimension is non-zero.
        float scale = bounds.Width > 0 && bounds.Height > 0
            ? Math.Min(width / bounds.Width, height / bounds.Height)
            : bounds.Width > 0 ? width / bounds.Width
            : bounds.Height > 0 ? height / bounds.Height : 0;
        if (scale <= 0) return null;
        // The path is translated to its centre first, then scaled, so it ends centred on the
        // origin like the other shapes.
        var matrix = SKMatrix.CreateTranslation(-bounds.MidX, -bounds.MidY).PostConcat(SKMatrix.CreateScale(scale, scale));
        var fitted = new SKPath();
        path.Transform(ref matrix, fitted);
        return fitted;
    }

    private static SKShader CreateShapeGradient(RenderContext context, SKRect bounds)
    {
        var stops = context.Colors("accent");
        // A linear gradient needs at least two stops, so a single accent colour is doubled into a
        // flat gradient.
        if (stops.Length == 1) stops = [stops[0], stops[0]];
        // Stops are spaced evenly, so three colours sit at 0, 0.5 and 1.
        float[] positions = Enumerable.Range(0, stops.Length).Select(index => (float)index / (stops.Length - 1)).ToArray();
        double angle = context.Layer.Number("gradientAngle", 0) * Math.PI / 180d;
        var direction = new SKPoint((float)Math.Cos(angle), (float)Math.Sin(angle));
        // reach is half the bounds' extent along the gradient direction, so the gradient ends
        // touch the box edges; at 0° on 324 px width it is 162, and at 45° on 324 × 324 it is
        // about 229. Beyond the ends, Clamp holds the end colours.
        float reach = (Math.Abs(direction.X) * bounds.Width + Math.Abs(direction.Y) * bounds.Height) / 2;
        return SKShader.CreateLinearGradient(
            new SKPoint(bounds.MidX - direction.X * reach, bounds.MidY - direction.Y * reach),
            new SKPoint(bounds.MidX + direction.X * reach, bounds.MidY + direction.Y * reach),
            stops, positions, SKShaderTileMode.Clamp);
    }

    // ------------------------------------------------------------------ text

    /// <summary>
    /// Resolves a typeface for a family, weight and slant from the bundled font files,
    /// falling back to the installed family and then to the bundled Inter cut.
    /// </summary>
    internal static SKTypeface? ResolveTypeface(string family, int weight, bool italic = false,
        float opticalSize = 0)
    {
        // Weights map to file cuts: 400 gives Regular, 500 Medium, 600 SemiBold and anything above
        // 650 Bold.
        string cut = weight switch { <= 450 => "Regular", <= 550 => "Medium", <= 650 => "SemiBold", _ => "Bold" };
        // The cache key keeps the exact weight and rounded optical size, so 600 and 610 are cached
        // separately even though they load the same cut.
        var key = (family.Trim().ToLowerInvariant(), weight, italic, (int)Math.Round(opticalSize));
        // The lock covers both the cache lookup and the file loading, so concurrent callers never
        // load the same key twice.
        lock (TypefaceGate)
        {
            if (Typefaces.TryGetValue(key, out var cached)) return cached;
            // Fonts ship next to the application binary (Assets/Fonts).
            string prefix = family.Replace(" ", string.Empty, StringComparison.Ordinal);
            string folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
            string? path = null;
            // For italics the candidates are tried in order: a variable italic, the
            // weight-specific italic cut, then a generic italic.
            if (italic)
            {
                path = new[] { prefix + "-Italic-Variable.ttf", prefix + "-" + cut + "Italic.ttf", prefix + "-Italic.ttf" }
                    .Select(name => Path.Combine(folder, name)).FirstOrDefault(File.Exists);
            }
            if (path is null)
            {
                path = Path.Combine(folder, prefix + "-" + cut + ".ttf");
                if (!File.Exists(path))
                {
                    // If the exact cut file is missing, the single-file suffixes are tried; when
                    // none exists, path keeps the missing cut path and the file check below fails.
                    path = SingleFileSuffixes.Select(suffix => Path.Combine(folder, prefix + "-" + suffix + ".ttf"))
                        .FirstOrDefault(File.Exists) ?? path;
                }
            }
            var typeface = File.Exists(path) ? SKTypeface.FromFile(path) : null;
            if (typeface is null)
            {
                using var style = new SKFontStyle(weight, (int)SKFontStyleWidth.Normal,
                    italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                // Without a bundled file, the installed family is requested with the wanted weight
                // and slant.
                typeface = SKTypeface.FromFamilyName(family, style);
            }
            // If the system substituted a different family and no bundled file was found, the
            // bundled Inter cut is preferred; if that is missing too, whatever was found or the
            // default typeface is kept.
            if (typeface is null || (!string.Equals(typeface.FamilyName, family, StringComparison.OrdinalIgnoreCase) && !File.Exists(path)))
            {
                string fallback = Path.Combine(folder, "Inter-" + cut + ".ttf");
                typeface = File.Exists(fallback) ? SKTypeface.FromFile(fallback) : typeface ?? SKTypeface.Default;
            }
            // Variable axes are applied before caching, so later calls reuse the adjusted
            // typeface.
            return Typefaces[key] = WithAxes(typeface ?? SKTypeface.Default, weight, opticalSize);
        }
    }

    /// <summary>The weight axis' maximum, 0 when the typeface is not variable in weight.</summary>
    private static float WeightAxisMaximum(SKTypeface typeface) =>
        typeface.VariationDesignParameters.Where(axis => axis.Tag == (SKFourByteTag)WeightAxisTag)
            .Select(axis => axis.Max).DefaultIfEmpty(0).Max();

    /// <summary>True when the typeface declares an explicit weight axis.</summary>
    internal static bool IsVariableWeight(SKTypeface typeface) => WeightAxisMaximum(typeface) > 0;

    /// <summary>
    /// Applies the requested weight and optical size to a variable font; a font with neither axis,
    /// or only an optical-size axis with no positive size requested, is returned unchanged.
    /// </summary>
    private static SKTypeface WithAxes(SKTypeface typeface, int weight, float opticalSize)
    {
        var parameters = typeface.VariationDesignParameters;
        var weightParameter = parameters.FirstOrDefault(parameter => parameter.Tag == (SKFourByteTag)WeightAxisTag);
        var sizeParameter = parameters.FirstOrDefault(parameter => parameter.Tag == (SKFourByteTag)OpticalSizeAxisTag);
        // FirstOrDefault on these structs yields a zero tag when the axis is absent, so comparing
        // the tag detects whether it exists.
        bool hasWeight = weightParameter.Tag == (SKFourByteTag)WeightAxisTag;
        bool hasSize = sizeParameter.Tag == (SKFourByteTag)OpticalSizeAxisTag && opticalSize > 0;
        if (!hasWeight && !hasSize) return typeface;
        // Existing coordinates for other axes are kept, and only the axes being set are replaced.
        var coordinates = typeface.VariationDesignPosition
            .Where(coordinate => !(hasWeight && coordinate.Axis == (SKFourByteTag)WeightAxisTag)
                && !(hasSize && coordinate.Axis == (SKFourByteTag)OpticalSizeAxisTag)).ToList();
        if (hasWeight) coordinates.Add(new SKFontVariationPositionCoordinate
        {
            Axis = (SKFourByteTag)WeightAxisTag,
            Value = Math.Clamp(weight, weightParameter.Min, weightParameter.Max)
        });
        if (hasSize) coordinates.Add(new SKFontVariationPositionCoordinate
        {
            Axis = (SKFourByteTag)OpticalSizeAxisTag,
            Value = Math.Clamp(opticalSize, sizeParameter.Min, sizeParameter.Max)
        });
        var arguments = new SKFontArguments
        {
            VariationDesignPosition = coordinates.ToArray()
        };
        // If cloning with the new arguments fails, the original typeface is used.
        return typeface.Clone(arguments) ?? typeface;
    }

    /// <summary>
    /// Hinting is turned off and subpixel positioning with linear metrics is used, so glyph
    /// placement follows the font size continuously.
    /// </summary>
    private static SKFont CreateFont(SKTypeface typeface, float size, float skewX, bool embolden) =>
        new(typeface, size)
        {
            Subpixel = true,
            Edging = SKFontEdging.Antialias,
            Hinting = SKFontHinting.None,
            LinearMetrics = true,
            Embolden = embolden,
            SkewX = skewX
        };

    private static string ResolveText(RenderContext context)
    {
        IntroLayer layer = context.Layer;
        // A slot pulls the headline, subtitle or kicker from the inputs; no slot or an unknown one
        // falls back to the literal "text", or empty.
        string text = (layer.Text("slot")?.ToLowerInvariant()) switch
        {
            "headline" => context.Inputs.Headline,
            "subtitle" => context.Inputs.Subtitle,
            "kicker" => context.Inputs.Kicker,
            _ => layer.Text("text") ?? string.Empty
        };
        // Null inputs become empty, and surrounding whitespace is trimmed before any case change.
        text = (text ?? string.Empty).Trim();
        return (layer.Text("case")?.ToLowerInvariant()) switch
        {
            "upper" => text.ToUpperInvariant(),
            "lower" => text.ToLowerInvariant(),
            _ => text
        };
    }

    private static void DrawText(RenderContext context)
    {
        string text = ResolveText(context);
        // Empty text returns before layout, so no block is created or disposed.
        if (text.Length == 0) return;
        // The block is disposed in finally, including on the early return when it splits into no
        // units.
        TextBlock block = LayoutText(context, text);
        try
        {
            var units = SplitUnits(context, block);
            if (units.Count == 0) return;
            double entrance = context.Clock.Entrance;
            double exit = context.Clock.Exit;
            IntroLayer layer = context.Layer;
            // Separate entrance and exit staggers are computed from the clock phases and the unit
            // count.
            double stagger = layer.UnitStagger(false, entrance, units.Count);
            double exitStagger = layer.UnitStagger(true, exit, units.Count);
            // A weightIn track changes the glyph weights and therefore the layout, so the block is
            // rebuilt and the units split again.
            if (layer.HasTrack("weightIn"))
            {
                block = block.With(Reweigh(context, block, units, stagger, exitStagger));
                units = SplitUnits(context, block);
            }
            foreach (TextUnit unit in units)
            {
                // UnitIndex and UnitCount are set before each unit so its animated values resolve
                // per unit; resetting them to 0 and 1 afterwards makes the underline see a single
                // unit.
                context.UnitIndex = unit.Order;
                context.UnitCount = units.Count;
                // A unit's delay is its order times the stagger; order 3 with a 0.05 stagger
                // starts 0.15 later.
                DrawUnit(context, block, unit, unit.Order * stagger, unit.Order * exitStagger);
            }
            context.UnitIndex = 0;
            context.UnitCount = 1;
            // The highlighter's clock follows the last keyword on screen.
            int lastKeyword = units.Where(unit => unit.Glyphs.Any(glyph => glyph.IsKeyword))
                .Select(unit => unit.Order).DefaultIfEmpty(0).Max();
            DrawUnderline(context, block, lastKeyword * stagger, lastKeyword * exitStagger);
        }
        finally
        {
            block.Dispose();
        }
    }

}
