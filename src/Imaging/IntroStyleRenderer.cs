/*
 * Renders an intro's logo layer and its brand-art layers, and holds the SkSL sources for a blurred
 * tile, brand art, a stage background and animated noise. ResolveLogo chooses what to draw: the
 * input vector or bitmap, a monogram or app-icon fallback, and an optional coloured tile.
 * PlaceLogo turns the layer's animated values into a box, and DrawLogo draws inside it after a
 * translate, rotate and scale. LogoAimPoint repeats that placement to map an aim point to the
 * screen. Monograms are cached under MonogramGate, and per-bitmap palettes and aims are cached by
 * bitmap.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class IntroStyleRenderer
{
    // A Gaussian-blurred rounded tile in closed form: half the erfc of the signed distance to the box over σ√2.
    private const string TileBlurSource =
        "uniform float4 tile;     // centre x, y, half width, half height\n" +
        "uniform float radius;\n" +
        "uniform float sigma;\n" +
        "uniform float2 offset;\n" +
        "uniform float4 color;    // not premultiplied\n" +
        "uniform float strength;\n" +
        "uniform float mode;      // 0 a dark shadow, 1 a light glow on a dark stage, 2 a glow on a light stage\n" +
        "\n" +
        // Abramowitz & Stegun 7.1.26 erfc, accurate to 1.5e-7.
        "float erfcApprox(float x) {\n" +
        "    float z = abs(x);\n" +
        "    float t = 1.0 / (1.0 + 0.3275911 * z);\n" +
        "    float y = t * (0.254829592 + t * (-0.284496736 + t * (1.421413741 + t * (-1.453152027 + t * 1.061405429)))) * exp(-z * z);\n" +
        "    return x >= 0.0 ? y : 2.0 - y;\n" +
        "}\n" +
        "\n" +
        "half4 main(float2 p) {\n" +
        "    float2 q = abs(p - offset - tile.xy) - tile.zw + radius;\n" +
        "    float d = length(max(q, 0.0)) + min(max(q.x, q.y), 0.0) - radius;\n" +
        "    float a = clamp(strength * 0.5 * erfcApprox(d / (max(sigma, 1e-3) * 1.41421356)), 0.0, 1.0);\n" +
        "    // Laid down in sRGB, these match the official intro's linear-light shadow and glow.\n" +
        "    a = mode < 0.5 ? 1.0 - pow(1.0 - a, 0.4545) : mode < 1.5 ? pow(a, 0.4545) : 0.6 * a;\n" +
        "    a *= color.a;\n" +
        "    return half4(half3(color.rgb * a), half(a));\n" +
        "}";

    /// <summary>
    /// Samples two image shaders at the same point and mixes them by mixAmount, fitted to cover the
    /// frame. Tracing a 16:9 frame (a = 1.778) over a square image (ia = 1): v.y is scaled by
    /// 0.5625, so uv.y spans 0.219 to 0.781 and the top and bottom are cropped. Zoom divides the
    /// span around the centre. Flow adds a moving ripple of at most 1.3 × 0.017 ≈ 0.022 in x and
    /// 1.3 × 0.014 ≈ 0.018 in y, in uv units.
    /// </summary>
    private const string BrandArtSource =
        "uniform shader takeA;\n" +
        "uniform shader takeB;\n" +
        "uniform float2 resolution;\n" +
        "uniform float2 imageSize;\n" +
        "uniform float mixAmount;\n" +
        "uniform float zoom;\n" +
        "uniform float t;\n" +
        "uniform float flow;\n" +
        "\n" +
        "half4 main(float2 p) {\n" +
        "    float ia = imageSize.x / imageSize.y;\n" +
        "    float a = resolution.x / resolution.y;\n" +
        "    float2 v = (p - 0.5 * resolution) / resolution;\n" +
        "    v *= a > ia ? float2(1.0, ia / a) : float2(a / ia, 1.0);\n" +
        "    v /= zoom;\n" +
        "    float2 uv = 0.5 + v;\n" +
        "    uv += flow * 1.3 * float2(\n" +
        "        0.011 * sin(6.2832 * (0.9 * uv.y + 0.55 * uv.x) + 0.85 * t) + 0.006 * sin(6.2832 * (1.7 * uv.y - 0.4 * uv.x) - 1.25 * t + 2.0),\n" +
        "        0.009 * sin(6.2832 * (0.8 * uv.x - 0.5 * uv.y) + 0.7 * t + 1.0) + 0.005 * sin(6.2832 * (1.9 * uv.x + 0.6 * uv.y) + 1.1 * t + 4.0));\n" +
        "    float2 at = uv * imageSize;\n" +
        "    return mix(takeA.eval(at), takeB.eval(at), half(mixAmount));\n" +
        "}";

    /// <summary>
    /// A flat base colour with two Gaussian glows and an elliptical vignette, worked in linear
    /// light. uv is divided by the height, so the glows stay round on any aspect. Glow B sits up
    /// and to the left of centre. The vignette rises from 0 at radius 0.30 to 1 at 1.05. toSrgb is
    /// not declared here; LinearTransfer defines it, and SkSL needs that text ahead of this one.
    /// </summary>
    private const string StageSource =
        "uniform float2 resolution;\n" +
        "uniform float3 baseColor;\n" +
        "uniform float3 glowA;\n" +
        "uniform float3 glowB;\n" +
        "uniform float scale;\n" +
        "uniform float glow;\n" +
        "uniform float vignette;\n" +
        "uniform float isLight;\n" +
        "\n" +
        "half4 main(float2 p) {\n" +
        "    float2 uv = (p - 0.5 * resolution) / resolution.y;\n" +
        "    float sc = max(scale, 1e-3);\n" +
        "    float r = length(uv) / sc;\n" +
        "    float2 q = (uv - float2(-0.45, -0.32) * sc) / sc;\n" +
        "    float v = smoothstep(0.30, 1.05, length(uv * float2(0.82, 1.18)));\n" +
        "    float3 c = baseColor;\n" +
        "    if (isLight > 0.5) {\n" +
        "        c = mix(c, glowA, 0.10 * exp(-r * r / 0.10) * glow);\n" +
        "        c = mix(c, glowB, 0.10 * exp(-dot(q, q) / 0.12) * glow);\n" +
        "        c *= mix(1.0, 1.0 - 0.12 * vignette, v);\n" +
        "    } else {\n" +
        "        c += glowA * 0.075 * exp(-r * r / 0.07) * glow;\n" +
        "        c += glowA * 0.022 * exp(-r * r / 0.45) * glow;\n" +
        "        c += glowB * 0.008 * exp(-dot(q, q) / 0.10) * glow;\n" +
        "        c *= mix(1.0, 1.0 - 0.5 * vignette, v);\n" +
        "    }\n" +
        "    return half4(half3(toSrgb(c)), 1.0);\n" +
        "}";

    /// <summary>
    /// The sRGB encoding curve: linear below 0.0031308, a 1/2.4 power above it. Clamping first
    /// keeps pow away from negative input.
    /// </summary>
    private const string LinearTransfer =
        "float3 toSrgb(float3 l) {\n" +
        "    l = clamp(l, 0.0, 1.0);\n" +
        "    return mix(l * 12.92, 1.055 * pow(l, float3(1.0 / 2.4)) - 0.055, step(float3(0.0031308), l));\n" +
        "}";

    /// <summary>
    /// Domain-warped fractal value noise mapped onto up to four colour stops. feature is the size
    /// in pixels of one noise cell, floored at 1. The octave loop has a constant bound of 6 and
    /// breaks at octaves, so any value above 6 acts as 6. With stops 3 and n 0.75, s is 1.5 and the
    /// colour is halfway from c1 to c2. The result is premultiplied.
    /// </summary>
    private const string NoiseSource =
        "uniform float feature;\r\n" +
        "uniform float octaves;\r\n" +
        "uniform float speed;\r\n" +
        "uniform float contrast;\r\n" +
        "uniform float warp;\r\n" +
        "uniform float seed;\r\n" +
        "uniform float stops;\r\n" +
        "\r\n" +
        "float hash(float2 p) {\r\n" +
        "    p = fract(p * float2(123.34, 456.21) + seed * 0.1371);\r\n" +
        "    p += dot(p, p + 45.32);\r\n" +
        "    return fract(p.x * p.y);\r\n" +
        "}\r\n" +
        "\r\n" +
        "float vnoise(float2 p) {\r\n" +
        "    float2 i = floor(p);\r\n" +
        "    float2 f = fract(p);\r\n" +
        "    float2 u = f * f * (3.0 - 2.0 * f);\r\n" +
        "    return mix(mix(hash(i), hash(i + float2(1, 0)), u.x), mix(hash(i + float2(0, 1)), hash(i + float2(1, 1)), u.x), u.y);\r\n" +
        "}\r\n" +
        "\r\n" +
        "float fbm(float2 p) {\r\n" +
        "    float value = 0.0;\r\n" +
        "    float amplitude = 0.5;\r\n" +
        "    float total = 0.0;\r\n" +
        "    for (int k = 0; k < 6; k++) {\r\n" +
        "        if (float(k) >= octaves) { break; }\r\n" +
        "        value += amplitude * vnoise(p);\r\n" +
        "        total += amplitude;\r\n" +
        "        p = p * 2.03 + float2(17.1, 9.3);\r\n" +
        "        amplitude *= 0.5;\r\n" +
        "    }\r\n" +
        "    return value / max(total, 0.0001);\r\n" +
        "}\r\n" +
        "\r\n" +
        "half4 main(float2 xy) {\r\n" +
        "    float2 p = xy / max(feature, 1.0);\r\n" +
        "    float z = t * speed;\r\n" +
        "    float2 q = float2(fbm(p + float2(z, 0.0)), fbm(p + float2(5.2, 1.3) - z));\r\n" +
        "    float n = fbm(p + warp * 2.0 * (q - 0.5) + float2(0.0, z * 0.5));\r\n" +
        "    n = clamp((n - 0.5) * contrast * 1.8 + 0.5, 0.0, 1.0);\r\n" +
        "    float s = n * (stops - 1.0);\r\n" +
        "    half4 color = s < 1.0 ? mix(c0, c1, s) : s < 2.0 ? mix(c1, c2, s - 1.0) : mix(c2, c3, s - 2.0);\r\n" +
        "    return half4(color.rgb * color.a, color.a);\r\n" +
        "}";

    private const uint WeightAxisTag = 0x77676874u;      // 'wght'
    private const uint OpticalSizeAxisTag = 0x6F70737Au; // 'opsz'
    private const float MaxBlockHeight = 0.84f;

    /// <summary>
    /// Returns (null, null) when there is nothing to draw. A vector input wins over a bitmap, which
    /// is read only when no vector exists.
    /// </summary>
    private static (IntroVectorLogo? Vector, SKBitmap? Bitmap) ResolveLogo(RenderContext context, IntroLayer layer)
    {
        var vector = context.Inputs.LogoVector;
        var bitmap = vector is null ? context.Inputs.Logo : null;

        var tileText = layer.Text("tile")?.Trim();
        // A missing `tile` means no tile, the same as "none" in any casing.
        var drawTile = tileText is not null && !tileText.Equals("none", StringComparison.OrdinalIgnoreCase);
        var tile = !drawTile ? BrandGreen
            : tileText!.Equals("auto", StringComparison.OrdinalIgnoreCase) ? AutoTile(context)
            : context.Color(tileText, BrandGreen, 1);
        // With no logo input at all, the `fallback` text picks a built-in mark. Any other value
        // draws nothing.
        if (vector is null && bitmap is null)
        {
            vector = (layer.Text("fallback")?.ToLowerInvariant()) switch
            {
                "app-icon" or "appicon" => IntroVectorLogo.AppIcon,
                // The initial stands in on the tile; with tile: none it takes the accent as its tile instead.
                "monogram" => Monogram(context, layer, drawTile ? tile : context.Color("accent", BrandGreen, 1)),
                _ => null,
            };
            if (vector is null) return (null, null);
        }

        // Without a tile, whichever input was found goes back unchanged.
        if (!drawTile) return (vector, bitmap);
        // With a tile, a vector is moved onto it and the bitmap is dropped. A bitmap instead gets
        // a tile-only vector aimed at the bitmap's own aim, and the bitmap is still returned so
        // DrawLogo lays it over the tile.
        return vector is null
            ? (IntroVectorLogo.TileOnly(tile, BitmapAim(bitmap!)), bitmap)
            : (vector.OnTile(tile), null);
    }

    // "auto", read from the mark: the palette's accent when it stands apart from every colour the logo carries (Oklab
    // distance), then the second accent by the same test, then cream or ink, whichever stands further off the mark.
    private static SKColor AutoTile(RenderContext context)
    {
        var accent = context.Color("accent", BrandGreen, 1);
        var source = context.Inputs.Logo;
        // The palette comes from the bitmap logo even when a vector is drawn; it is extracted once
        // per bitmap and cached. With no bitmap, or no colours found, the accent is used
        // unchecked.
        if (source is null || LogoColors.GetValue(source, bitmap => BrandPalette.FromBitmap(bitmap)) is not { Count: > 0 } colors) return accent;
        var marks = colors.Select(Oklab.From).ToArray();
        // The Oklab distance from a candidate tile to the closest logo colour.
        double Nearest(SKColor tile)
        {
            var lab = Oklab.From(tile);
            return marks.Min(mark => Math.Sqrt(mark.DistanceSquared(lab)));
        }
        // For example, an accent 0.2 from its nearest logo colour passes; one at 0.05 falls
        // through to the next test.
        if (Nearest(accent) >= 0.12) return accent;
        if (context.HasColor("accent2")) { var second = context.PaletteColor("accent2"); if (Nearest(second) >= 0.12) return second; }
        // On a tie, cream wins.
        return Nearest(Cream) >= Nearest(Ink) ? Cream : Ink;
    }

    // A headline letter set as the mark: the first letter or digit, upper-cased and bold, on the tile passed in and in
    // cream or ink by the tile's own luminance unless `ink` names a colour. The face is `font`, then the inputs' font
    // override, then the style's.
    private static IntroVectorLogo? Monogram(RenderContext context, IntroLayer layer, SKColor tile)
    {
        var headline = (context.Inputs.Headline ?? string.Empty).Trim();
        // The first letter or digit anywhere in the trimmed headline: "  3D Studio" gives '3', and
        // "the app" later gives 'T'.
        var letter = headline.FirstOrDefault(char.IsLetterOrDigit);
        // A blank or null headline, or one with no letter or digit, yields null. ResolveLogo then
        // draws nothing.
        if (letter == default) return null;

        var glyph = char.ToUpperInvariant(letter).ToString();
        var family = layer.Text("font") ?? context.Inputs.FontFamilyOverride ?? context.Style.FontFamily;
        var inkName = layer.Text("ink");
        // A named `ink` falls back to cream if it does not resolve. Otherwise a bright tile (luma
        // above 0.55, such as white at 1.0) takes ink, and a darker one takes cream.
        var ink = inkName is not null ? context.Color(inkName, Cream, 1) : Luminance(tile) > 0.55 ? Ink : Cream;
        // The same glyph is built this way every frame for as long as its recipe is shown, and every part of the key
        // varies only across recipes, so a hit is exact.
        var key = (glyph, family.ToLowerInvariant(), (uint)tile, (uint)ink);
        // The lookup and the store take the lock separately, so the glyph path is built outside
        // the lock.
        lock (MonogramGate)
        {
            if (Monograms.TryGetValue(key, out var cached)) return cached;
        }

        // A bold (700), upright face at 400 units.
        using var font = new SKFont(ResolveTypeface(family, 700, italic: false), 400f)
        {
            Subpixel = true,
            LinearMetrics = true,
        };
        using var path = font.GetTextPath(glyph, SKPoint.Empty);
        // A glyph the face cannot outline yields null and is not cached, so the next call tries
        // again.
        if (path is null || path.IsEmpty) return null;

        // Stores the finished mark under the same key, so later frames get it from the lookup
        // above.
        var vector = IntroVectorLogo.Monogram(path, tile, ink);
        lock (MonogramGate)
        {
            Monograms[key] = vector;
        }
        return vector;
    }

    // Rec. 709 luma of a colour, 0 to 1.
    private static double Luminance(SKColor color) => (0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue) / 255.0;

    // Where a bitmap logo's aim sits in the 512 px tile space, found once per bitmap over a 96 px alpha raster.
    private static SKPoint BitmapAim(SKBitmap bitmap) => BitmapAims.GetValue(bitmap, source =>
    {
        // The 96 px raster mirrors DrawBitmapOnTile: 290.16 / 512 × 96 = 54.405. The bitmap's
        // longer side therefore fills the same share of the raster as of the tile.
        const int f = 96;
        // One byte of coverage per pixel, so index i in the pixel span below is cell i.
        using var raster = new SKBitmap(new SKImageInfo(f, f, SKColorType.Alpha8, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(raster))
        {
            canvas.Clear(SKColors.Transparent);
            var scale = 54.405f / Math.Max(source.Width, source.Height);
            var width = source.Width * scale;
            var height = source.Height * scale;
            using var image = SKImage.FromBitmap(source);
            canvas.DrawImage(image, SKRect.Create((f - width) / 2f, (f - height) / 2f, width, height),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        var bytes = raster.GetPixelSpan();
        var filled = new bool[f * f];
        var inside = new bool[f * f];
        for (var i = 0; i < filled.Length; i++)
        {
            // A cell counts as filled when its alpha is above 24 of 255.
            filled[i] = bytes[i] > 24;
            // Each cell's centre is carried into 512 px tile space, so cell 0 sits at about (2.67,
            // 2.67).
            var x = ((i % f) + 0.5f) / f * 512f;
            var y = ((i / f) + 0.5f) / f * 512f;
            // inside marks cells strictly within a 40 px margin of the tile edge.
            inside[i] = x is > 40f and < 472f && y is > 40f and < 472f;
        }
        var aim = IntroLogoAim.Find(filled, inside, f);
        // Maps the aim back from raster cells to tile space; a cell-space aim of (48, 48) gives
        // (256, 256). The point is boxed to be stored per bitmap.
        return new StrongBox<SKPoint>(new SKPoint(aim.X / f * 512f, aim.Y / f * 512f));
    }).Value;

    private readonly record struct LogoPlacement(IntroVectorLogo? Vector, SKBitmap? Bitmap,
        SKPoint Center, float Height, float Width, float Rotate, float Scale);

    /// <summary>
    /// Returns null when ResolveLogo finds nothing.
    /// </summary>
    private static LogoPlacement? PlaceLogo(RenderContext context, IntroLayer layer, double time)
    {
        // Each value is animated and read at the given time, not the context's time.
        double V(string name, double fallback) => layer.Value(name, fallback, time, context.Clock);

        var (vector, bitmap) = ResolveLogo(context, layer);
        if (vector is null && bitmap is null) return null;

        // For example, on a 1920 × 1080 frame the default size gives a height of 172.8 px. With an
        // aspect of 6 the width would be 1036.8, which is over the default cap of 960. So the
        // width becomes 960 and the height 160.
        var height = V("size", 0.16) * context.Height;
        var aspect = vector is not null
            ? vector.Bounds.Width / MathF.Max(0.001f, vector.Bounds.Height)
            : (float)bitmap!.Width / bitmap!.Height;
        var width = height * aspect;
        // maxWidth is a fixed number, not animated like the values read through V.
        var maxWidth = layer.Number("maxWidth", 0.5) * context.Width;
        if (width > maxWidth) { height *= maxWidth / width; width = maxWidth; }
        // x is a fraction of the width while dx, y and dy are fractions of the height, so dx
        // nudges match dy nudges on any aspect.
        var center = new SKPoint(
            (float)(V("x", 0.5) * context.Width + V("dx", 0) * context.Height),
            (float)((V("y", 0.5) + V("dy", 0)) * context.Height));
        return new LogoPlacement(vector, bitmap, center, (float)height, (float)width,
            (float)V("rotate", 0), (float)V("scale", 1));
    }

    // Where the logo's aim sits on screen: `aimX`/`aimY` as fractions of the placed box when both are given, else the
    // vector's own aim, carried through the logo's rotation and scale from its centre.
    private static SKPoint? LogoAimPoint(RenderContext context, IntroLayer layer, double time)
    {
        if (PlaceLogo(context, layer, time) is not { } place) return null;

        var ox = layer.Number("aimX", -1);
        var oy = layer.Number("aimY", -1);
        // Both aimX and aimY must be 0 or more; the default -1 marks them unset. An aimX of 0.75
        // on a 200 px box gives +50. A bitmap with no vector aims at the centre.
        var local = ox >= 0 && oy >= 0
            ? new SKPoint((float)((ox - 0.5) * place.Width), (float)((oy - 0.5) * place.Height))
            : place.Vector is { } v
                ? new SKPoint((v.Aim.X - v.Bounds.MidX) / v.Bounds.Width * place.Width,
                    (v.Aim.Y - v.Bounds.MidY) / v.Bounds.Height * place.Height)
                : SKPoint.Empty;
        // Scale then rotation, the same order DrawLogo applies to the canvas. MapVector ignores
        // translation, so the centre is added afterwards.
        var matrix = SKMatrix.CreateRotationDegrees(place.Rotate);
        matrix = matrix.PreConcat(SKMatrix.CreateScale(place.Scale, place.Scale));
        var rotated = matrix.MapVector(local.X, local.Y);
        return new SKPoint(place.Center.X + rotated.X, place.Center.Y + rotated.Y);
    }

    private static void DrawLogo(RenderContext context)
    {
        var layer = context.Layer;
        if (PlaceLogo(context, layer, context.Time) is not { } place) return;
        // The fade from Exit multiplies the layer's own opacity.
        var opacity = context.Value("opacity", 1, 0, 0) * context.Exit;
        // Near-invisible logos and ones scaled to zero are skipped before any group is opened.
        if (opacity <= 0.002 || MathF.Abs(place.Scale) < 0.0001f) return;

        var c = context.Canvas;
        var blur = (float)(context.Value("blur", 0, 0, 0) * context.Px);
        // BeginGroup reports whether it saved a layer for opacity and blur. The final Restore is
        // only run when it did.
        var restore = BeginGroup(c, opacity, blur, blur, SKBlendMode.SrcOver);
        c.Save();
        c.Translate(place.Center.X, place.Center.Y);
        c.RotateDegrees(place.Rotate);
        c.Scale(place.Scale);
        var build = Math.Clamp(context.Value("build", 1, 0, 0), 0, 1);

        if (place.Vector is { } vector)
        {
            // Maps vector units to the placed height, then centres the vector's bounds on the
            // origin.
            var factor = place.Height / Math.Max(0.001f, vector.Bounds.Height);
            c.Scale(factor);
            c.Translate(-vector.Bounds.MidX, -vector.Bounds.MidY);
            // Drawn first, so the shadow and glow sit under the tile.
            DrawLogoShadow(context, vector);
            // When a bitmap rides on the tile, the tile is drawn fully built and only the bitmap
            // takes `build`. It is drawn in the vector's coordinates, which DrawBitmapOnTile
            // treats as the 512 px tile space.
            vector.Draw(c, place.Bitmap is null ? build : 1, 1, true, ArtWindow(context, layer));
            if (place.Bitmap is { } drawn) DrawBitmapOnTile(context, drawn, build);
        }
        else if (place.Bitmap is { } bitmap)
        {
            DrawLogoBitmap(context, bitmap, place, build);
        }
        c.Restore();
        if (restore) c.Restore();
    }

    private static void DrawLogoBitmap(RenderContext context, SKBitmap bitmap, LogoPlacement place, double build)
    {
        var c = context.Canvas;
        // FillBuild turns build progress into a scale and an alpha; nothing is drawn while the
        // alpha is about zero.
        var (scale, amount) = IntroVectorLogo.FillBuild(build);
        if (amount <= 0.002f) return;

        c.Save();
        c.Scale(scale);
        // Centred on the origin, because DrawLogo has already moved the canvas to the logo's
        // centre.
        var rect = new SKRect(-place.Width / 2f, -place.Height / 2f, place.Width / 2f, place.Height / 2f);
        using var image = SKImage.FromBitmap(bitmap);
        var sampling = Sampling(c, rect, bitmap);
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(amount * 255)) };
        // A zero-offset glow drawn under the bitmap, sized by `glow`.
        var glow = context.Value("glow", 0, 0, 0);
        if (glow > 0.01)
        {
            // Draws only the shadow of the bitmap, with zero offset and a blur of glow × 24 device
            // pixels, before the bitmap itself so it sits under it. Its paint alpha follows the
            // build.
            using var glowPaint = new SKPaint
            {
                Color = paint.Color,
                ImageFilter = SKImageFilter.CreateDropShadowOnly(0, 0, (float)(glow * 24 * context.Px), (float)(glow * 24 * context.Px),
                    context.Color(context.Layer.Text("glowColor") ?? "accent", SKColors.White, 1)),
            };
            c.DrawImage(image, rect, sampling, glowPaint);
        }
        c.DrawImage(image, rect, sampling, paint);
        c.Restore();
    }

    // On the tile: the bitmap fitted into a 290.16 px square at the centre of the 512 px tile space, under the tile's own
    // build scale.
    private static void DrawBitmapOnTile(RenderContext context, SKBitmap bitmap, double build)
    {
        var (scale, amount) = IntroVectorLogo.FillBuild(build);
        if (amount <= 0.002f) return;
        // For example, a 1000 × 500 bitmap gets fit 0.29016, a 290.16 × 145.08 square, at (110.92,
        // 183.46).
        var fit = 290.16f / MathF.Max(bitmap.Width, bitmap.Height);
        var square = SKRect.Create(512f / 2 - bitmap.Width * fit / 2, 512f / 2 - bitmap.Height * fit / 2,
            bitmap.Width * fit, bitmap.Height * fit);
        var c = context.Canvas;
        c.Save();
        // Scales about the tile centre, so the build grows from the middle.
        c.Scale(scale, scale, 256, 256);
        using var image = SKImage.FromBitmap(bitmap);
        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(amount * 255)) };
        c.DrawImage(image, square, Sampling(c, square, bitmap), paint);
        c.Restore();
    }

    // One sampler for the two fills above: Mitchell when the bitmap is drawn at (nearly) its own size or larger on
    // screen, linear with mipmaps when it is shrunk.
    private static SKSamplingOptions Sampling(SKCanvas canvas, SKRect rect, SKBitmap bitmap)
    {
        var m = canvas.TotalMatrix;
        // On-screen width: the rect's width times the length of the total matrix's x axis, which
        // stays right under rotation.
        var screen = rect.Width * (float)Math.Sqrt(m.ScaleX * m.ScaleX + m.SkewY * m.SkewY);
        // For example, a 1000 px bitmap shown at 900 px uses mipmaps, while at 960 px it uses
        // Mitchell.
        return screen < bitmap.Width * 0.95f
            ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)
            : new SKSamplingOptions(SKCubicResampler.Mitchell);
    }

    // The tile's drop shadow and glow, shaped to the tile's own (rounded) box; the glow is softened on a light stage.
    private static void DrawLogoShadow(RenderContext context, IntroVectorLogo vector)
    {
        // Only a vector carrying a tile has a shadow or glow.
        if (vector.Tile is not { } tile) return;
        var shadow = Math.Clamp(context.Value("shadow", 0, 0, 0), 0, 1);
        var glow = Math.Clamp(context.Value("glow", 0, 0, 0), 0, 1);
        if (shadow <= 0.002 && glow <= 0.002) return;

        var box = tile.Path.Bounds;
        // Blur sizes are set for a 512 unit tile and scaled to this vector's height.
        var shown = vector.Bounds.Height / 512f;
        // The first corner's x radius stands for every corner; a path that is not a round rect
        // gets square corners.
        var radius = tile.Path.IsRoundRect ? tile.Path.GetRoundRect().Radii[0].X : 0f;
        var lightStage = Luminance(context.PaletteColor("background")) > 0.5;

        if (shadow > 0.002)
        {
            // A dark shadow: sigma 32, dropped 28 units down, mode 0.
            DrawTileBlur(context.Canvas, box, radius, 32f * shown, new SKPoint(0, 28f * shown), SKColors.Black, (float)shadow, 0f);
        }
        if (glow > 0.002)
        {
            var tint = context.Color(context.Layer.Text("glowColor") ?? "accent", BrandGreen, 1);
            // A wider glow of sigma 60 with no offset, mode 2 on a light background and mode 1 on
            // a dark one.
            DrawTileBlur(context.Canvas, box, radius, 60f * shown, SKPoint.Empty, tint, (float)glow, lightStage ? 2f : 1f);
        }
    }

    private static void DrawTileBlur(SKCanvas canvas, SKRect box, float radius, float sigma, SKPoint offset, SKColor color, float strength, float mode)
    {
        // The compiled effect is shared, and only the uniforms change per call.
        var effect = TileBlurEffect.Value;
        using var uniforms = new SKRuntimeEffectUniforms(effect);
        uniforms["tile"] = new[] { box.MidX, box.MidY, box.Width / 2f, box.Height / 2f };
        uniforms["radius"] = radius;
        uniforms["sigma"] = sigma;
        uniforms["offset"] = new[] { offset.X, offset.Y };
        // Straight, unpremultiplied colour; the shader premultiplies it.
        uniforms["color"] = new[] { color.Red / 255f, color.Green / 255f, color.Blue / 255f, color.Alpha / 255f };
        uniforms["strength"] = strength;
        uniforms["mode"] = mode;
        using var shader = effect.ToShader(uniforms);
        using var paint = new SKPaint { Shader = shader, IsDither = true };
        // The falloff is about 0.0002 at 3.5 sigma outside the box, so pixels past that are not
        // shaded. The area is widened by the offset and then shifted by it.
        var area = SKRect.Inflate(box, sigma * 3.5f + Math.Abs(offset.X), sigma * 3.5f + Math.Abs(offset.Y));
        area.Offset(offset);
        canvas.DrawRect(area, paint);
    }

    /// <summary>
    /// Returns the first layer whose `name` matches in any casing, or null.
    /// </summary>
    private static IntroLayer? FindLayer(IntroStyle style, string name) => style.AllLayers
        .FirstOrDefault(layer => string.Equals(layer.Text("name"), name, StringComparison.OrdinalIgnoreCase));

    // A brand-art layer drawn on its own, at its opacity and blend.
    private static void DrawBrandArt(RenderContext context)
    {
        var opacity = context.Value("opacity", 1, 0, 0) * context.Exit;
        if (opacity <= 0.002) return;
        // The blend comes from `blend`, with SrcOver as the default.
        DrawBrandArtFill(context, context.Layer, context.Time, opacity, ParseBlend(context.Layer.Text("blend"), SKBlendMode.SrcOver));
    }
}
