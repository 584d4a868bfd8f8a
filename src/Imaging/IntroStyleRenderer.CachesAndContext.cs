using SkiaSharp;
using System.Runtime.CompilerServices;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// Paints a declarative intro style from the Intros catalogue with Skia. The
/// Studio editors, the look preview and the export all rasterise through this one
/// class, so a look plays identically wherever it appears. It drives the same
/// <see cref="IntroPhaseClock"/> as the Direct3D renderer, a key added in the
/// editor shows up in the exported frames unchanged, and the studio palette is
/// spliced into the style before it runs. Every frame stands on its own.
/// </summary>
internal static partial class IntroStyleRenderer
{
    /// <summary>The brand greens read from the exposure any frame where they do not resolve.</summary>
    private static readonly SKColor BrandGreen = new(0x17, 0xA2, 0x4F);
    /// <summary>
    /// Cream and Ink sit beside BrandGreen as fixed colours that need no palette lookup.
    /// </summary>
    private static readonly SKColor Cream = new(0xFA, 0xF8, 0xF0);
    private static readonly SKColor Ink = new(0x0E, 0x1A, 0x13);
    private static readonly object MonogramGate = new();

    /// <summary>
    /// Monograms are cached by text, colour and pixel size, so the same text drawn at another size
    /// or colour gets an entry of its own.
    /// </summary>
    private static readonly Dictionary<(string Text, string Color, uint Width, uint Height), IntroVectorLogo> Monograms = new();

    /// <summary>
    /// Where a bitmap points the emanating rays, recorded by whoever produces it.
    /// The logo forms pointing at the horizon, which is true of nothing but the
    /// sun; the editor's own sunburst has to carry its aim rather than inherit one.
    /// </summary>
    private static readonly ConditionalWeakTable<SKBitmap, StrongBox<SKPoint>> BitmapAims = new();

    /// <summary>
    /// The colours each bitmap's own glyphs take, recorded by whoever produces it:
    /// the logo cycles the brand greens across its archers, and the eight arrows in
    /// the editor's <i>Audience</i> reference use the same family. Where this has no
    /// entry the logo's colour is read from the bitmap.
    /// </summary>
    private static readonly ConditionalWeakTable<SKBitmap, IReadOnlyList<SKColor>> LogoColors = new();

    /// <summary>
    /// The one blur every layered shadow uses: a rounded box's coverage, the error
    /// function's slowly decaying tail (which is what makes it spread), bent by the
    /// light's direction. Light and dark are the same modulated black, so a coloured
    /// shadow is never muddied where it overlaps glyph ink, and a glow, a light
    /// through the artwork, is this shadow with the sign of its light flipped. The
    /// error function is polynomial because the intrinsic one is not on every
    /// platform Skia shades on; 0.5µ·erfc(x·inversesqrt2/σ) is the box's convolution.
    /// </summary>
    private static readonly Lazy<SKRuntimeEffect> TileBlurEffect = new(
        () => SKRuntimeEffect.CreateShader(
            "uniform float4 tile;     // centre x, y, half width, half height\n"
            + "uniform float radius;\n"
            + "uniform float sigma;\n"
            + "uniform float2 offset;\n"
            + "uniform float4 color;    // not premultiplied\n"
            + "uniform float strength;\n"
            + "uniform float mode;      // 0 a dark shadow, 1 a light glow on a dark stage, 2 a glow on a light stage\n"
            + "\n"
            + "float erfcApprox(float x) {\n"
            + "    float z = abs(x);\n"
            + "    float t = 1.0 / (1.0 + 0.3275911 * z);\n"
            + "    float y = t * (0.254829592 + t * (-0.284496736 + t * (1.421413741 + t * (-1.453152027 + t * 1.061405429)))) * exp(-z * z);\n"
            + "    return x >= 0.0 ? y : 2.0 - y;\n"
            + "}\n"
            + "\n"
            + "half4 main(float2 p) {\n"
            + "    float2 q = abs(p - offset - tile.xy) - tile.zw + radius;\n"
            + "    float d = length(max(q, 0.0)) + min(max(q.x, q.y), 0.0) - radius;\n"
            + "    float a = clamp(strength * 0.5 * erfcApprox(d / (max(sigma, 1e-3) * 1.41421356)), 0.0, 1.0);\n"
            + "    // Laid down in sRGB, these match the official intro's linear-light shadow and glow.\n"
            + "    a = mode < 0.5 ? 1.0 - pow(1.0 - a, 0.4545) : mode < 1.5 ? pow(a, 0.4545) : 0.6 * a;\n"
            + "    a *= color.a;\n"
            + "    return half4(half3(color.rgb * a), half(a));\n"
            + "}",
            out string compileError) ?? throw new InvalidOperationException($"Logo shadow shader failed: {compileError}"));

    /// <summary>The Brand Art stage: the Logo Wall's two captures, shifted for a beat.</summary>
    private static readonly Lazy<SKRuntimeEffect> BrandArtEffect = new(
        () => SKRuntimeEffect.CreateShader(
            "uniform shader takeA;\n"
            + "uniform shader takeB;\n"
            + "uniform float2 resolution;\n"
            + "uniform float2 imageSize;\n"
            + "uniform float mixAmount;\n"
            + "uniform float zoom;\n"
            + "uniform float t;\n"
            + "uniform float flow;\n"
            + "\n"
            + "half4 main(float2 p) {\n"
            + "    float ia = imageSize.x / imageSize.y;\n"
            + "    float a = resolution.x / resolution.y;\n"
            + "    float2 v = (p - 0.5 * resolution) / resolution;\n"
            + "    v *= a > ia ? float2(1.0, ia / a) : float2(a / ia, 1.0);\n"
            + "    v /= zoom;\n"
            + "    float2 uv = 0.5 + v;\n"
            + "    uv += flow * 1.3 * float2(\n"
            + "        0.011 * sin(6.2832 * (0.9 * uv.y + 0.55 * uv.x) + 0.85 * t) + 0.006 * sin(6.2832 * (1.7 * uv.y - 0.4 * uv.x) - 1.25 * t + 2.0),\n"
            + "        0.009 * sin(6.2832 * (0.8 * uv.x - 0.5 * uv.y) + 0.7 * t + 1.0) + 0.005 * sin(6.2832 * (1.9 * uv.x + 0.6 * uv.y) + 1.1 * t + 4.0));\n"
            + "    float2 at = uv * imageSize;\n"
            + "    return mix(takeA.eval(at), takeB.eval(at), half(mixAmount));\n"
            + "}",
            out string compileError) ?? throw new InvalidOperationException($"Brand art shader failed: {compileError}"));

    /// <summary>
    /// The Brand Art stage's ground, painted like the one the editor shows: a very dark overlay and a faint radial glow over the picture.
    /// </summary>
    private static readonly Lazy<SKRuntimeEffect> StageEffect = new(
        () => SKRuntimeEffect.CreateShader(
            "float3 toSrgb(float3 l) {\n"
            + "    l = clamp(l, 0.0, 1.0);\n"
            + "    return mix(l * 12.92, 1.055 * pow(l, float3(1.0 / 2.4)) - 0.055, step(float3(0.0031308), l));\n"
            + "}\n"
            + "uniform float2 resolution;\n"
            + "uniform float3 baseColor;\n"
            + "uniform float3 glowA;\n"
            + "uniform float3 glowB;\n"
            + "uniform float scale;\n"
            + "uniform float glow;\n"
            + "uniform float vignette;\n"
            + "uniform float isLight;\n"
            + "\n"
            + "half4 main(float2 p) {\n"
            + "    float2 uv = (p - 0.5 * resolution) / resolution.y;\n"
            + "    float sc = max(scale, 1e-3);\n"
            + "    float r = length(uv) / sc;\n"
            + "    float2 q = (uv - float2(-0.45, -0.32) * sc) / sc;\n"
            + "    float v = smoothstep(0.30, 1.05, length(uv * float2(0.82, 1.18)));\n"
            + "    float3 c = baseColor;\n"
            + "    if (isLight > 0.5) {\n"
            + "        c = mix(c, glowA, 0.10 * exp(-r * r / 0.10) * glow);\n"
            + "        c = mix(c, glowB, 0.10 * exp(-dot(q, q) / 0.12) * glow);\n"
            + "        c *= mix(1.0, 1.0 - 0.12 * vignette, v);\n"
            + "    } else {\n"
            + "        c += glowA * 0.075 * exp(-r * r / 0.07) * glow;\n"
            + "        c += glowA * 0.022 * exp(-r * r / 0.45) * glow;\n"
            + "        c += glowB * 0.008 * exp(-dot(q, q) / 0.10) * glow;\n"
            + "        c *= mix(1.0, 1.0 - 0.5 * vignette, v);\n"
            + "    }\n"
            + "    return half4(half3(toSrgb(c)), 1.0);\n"
            + "}",
            out string compileError) ?? throw new InvalidOperationException($"Stage shader failed: {compileError}"));

    /// <summary>
    /// The drawer is chosen by layer kind alone. Fill, Gradient, Glow and Vignette share one field
    /// drawer, and Shader and Noise share one shader drawer, so a change to either drawer affects
    /// every kind mapped to it.
    /// </summary>
    private static readonly Dictionary<IntroLayerKind, Action<RenderContext>> Drawers = new()
    {
        [IntroLayerKind.Fill] = DrawFieldLayer,
        [IntroLayerKind.Gradient] = DrawFieldLayer,
        [IntroLayerKind.Glow] = DrawFieldLayer,
        [IntroLayerKind.Vignette] = DrawFieldLayer,
        [IntroLayerKind.Rays] = DrawRays,
        [IntroLayerKind.Grain] = DrawGrain,
        [IntroLayerKind.Particles] = DrawParticles,
        [IntroLayerKind.Bar] = DrawBar,
        [IntroLayerKind.Shape] = DrawShape,
        [IntroLayerKind.Text] = DrawText,
        [IntroLayerKind.Logo] = DrawLogo,
        [IntroLayerKind.Image] = DrawImageLayer,
        [IntroLayerKind.Video] = DrawVideoFrame,
        [IntroLayerKind.Screens] = DrawScreens,
        [IntroLayerKind.Shader] = DrawShader,
        [IntroLayerKind.Noise] = DrawShader,
        [IntroLayerKind.Group] = DrawGroup,
        [IntroLayerKind.BrandArt] = DrawBrandArt,
        [IntroLayerKind.Stage] = DrawStage,
        [IntroLayerKind.Brackets] = DrawBrackets,
    };

    /// <summary>One tile of white noise, the white of reveal and grain.</summary>
    private static readonly Lazy<SKImage> GrainTile = new(() =>
    {
        // The tile is 256 by 256 and is built once, when the Lazy is first read.
        const int Size = 256;
        var info = new SKImageInfo(Size, Size, SKColorType.Rgba8888, SKAlphaType.Premul);
        // Four bytes per pixel in RGBA order: 256 × 256 × 4 = 262144 bytes.
        var pixels = new byte[Size * Size * 4];
        for (var i = 0; i < Size * Size; i++)
        {
            // Each value depends only on the pixel index, offset by 17, so the tile has the same
            // content on every build and two frames never differ in grain pattern.
            var value = (byte)(Hash(i + 17) * 255);
            pixels[i * 4] = value;
            pixels[i * 4 + 1] = value;
            pixels[i * 4 + 2] = value;
            // Alpha is always 255, so the premultiplied format holds the grey value unchanged.
            pixels[i * 4 + 3] = 255;
        }

        // The pixels are copied into the image, so the local array is not kept alive.
        return SKImage.FromPixelCopy(info, pixels);
    });

    /// <summary>
    /// One row of a system font, a face already sized and wrapped with the style's
    /// weight axis, slant, stroke and width. Creating one per word of every frame
    /// would be one <see cref="SKFontManager.MatchFamily"/> lookup per word per
    /// frame, which is how export comes to run slower than play; the manager turns
    /// up no faces of its own, so a face may be shared by every caller on the
    /// thread it was built on. Shared across the editor's preview thread and the
    /// exporter's background one, so the build and the read sit inside the gate:
    /// the dictionary is read and written under it and a face may only be copied
    /// under it. A face a caller has copied is its own, because copying is what
    /// the wrapped handle takes a reference with; Skia's own reference counting
    /// is atomic.
    /// </summary>
    private static readonly object TypefaceGate = new();

    /// <summary>
    /// The suffixes picked out of a family's file names. A family may ship one
    /// regular file per style rather than a variable font, and those names end
    /// with the style they are for.
    /// </summary>
    private static readonly string[] SingleFileSuffixes = ["Variable", "Regular"];

    /// <summary>
    /// A face is cached per family, weight, italic flag and optical size, so changing any of these
    /// builds a separate typeface.
    /// </summary>
    private static readonly Dictionary<(string Family, int Weight, bool Italic, int Opsz), SKTypeface> Typefaces = new();

    /// <summary>
    /// A label or a headline ready to measure and draw. Within a run of uniform
    /// text it is one unit with its face and sizes already collected, so the
    /// measure pass and the colour pass share one sequence; letter by letter every
    /// glyph is a unit of its own, carrying only its sample point and weight.
    /// </summary>
    private sealed partial record TextFace(
        string Family,
        float Size,
        int Weight,
        int WeightFrom,
        bool Italic,
        float SkewX,
        double Opacity,
        bool Embolden,
        float OpticalSize)
    {
        /// <summary>
        /// The font is required on every face, so the measure pass and the colour pass never build
        /// one of their own.
        /// </summary>
        public required SKFont Font { get; init; }
    }

    /// <summary>
    /// One unit of text, lettered or not. Keyword and Face are the glyph pass's:
    /// the glyphs of one word slice one label rather than each getting a font.
    /// </summary>
    private sealed record TextGlyph(string Text, float X, int Line, int Word, bool IsKeyword, int Face = 0, int Weight = 0);

    /// <summary>
    /// Holds the state of one frame. Everything except the current layer, time, unit and mask state
    /// is fixed when it is constructed.
    /// </summary>
    private sealed class RenderContext(
        SKCanvas canvas,
        int width,
        int height,
        IntroStyle style,
        IntroRenderInputs inputs,
        IntroPhaseClock clock,
        double time,
        Dictionary<string, uint> palette)
    {
        public SKCanvas Canvas { get; } = canvas;

        public int Width { get; } = width;

        public int Height { get; } = height;

        public IntroStyle Style { get; } = style;

        public IntroRenderInputs Inputs { get; } = inputs;

        public IntroPhaseClock Clock { get; } = clock;

        /// <summary>
        /// FrameTime stays at the frame's own time even while Time is changed for a layer.
        /// </summary>
        public double FrameTime { get; } = time;

        /// <summary>
        /// BackgroundTime and FrameMatrix can only be set at construction, and they default to the
        /// frame time and to no transform.
        /// </summary>
        public double BackgroundTime { get; init; } = time;

        public SKMatrix FrameMatrix { get; init; } = SKMatrix.Identity;

        /// <summary>
        /// Time is the clock that layer values are sampled at, and a drawer may move it.
        /// </summary>
        public double Time { get; set; } = time;

        public bool DrawingMask { get; set; }

        public IntroLayer Layer { get; set; } = null!;

        /// <summary>
        /// Exit defaults to 1.
        /// </summary>
        public double Exit { get; set; } = 1;

        /// <summary>The headline's bounds this frame, so a shadow can sit under the words it was drawn for.</summary>
        public SKRect HeadlineBounds { get; set; } = SKRect.Empty;

        /// <summary>
        /// Sizes are authored for a 1080-pixel-high frame. At 2160 high Px is 2, and at 720 high it
        /// is about 0.667, so widths and offsets scale with height and not with width.
        /// </summary>
        public float Px => Height / 1080f;

        /// <summary>
        /// The staggered unit being drawn and how many there are, so a track's
        /// <c>@interval</c> can spread the offsets across them. It is the unit of
        /// the interval's ordering that makes a word or a letter arrive on its own
        /// beat instead of every one landing together; a layer with no units draws
        /// its single unit with nothing to spread.
        /// </summary>
        public int UnitIndex { get; set; }

        /// <summary>
        /// UnitCount defaults to 1, so a layer that sets no units is sampled as its only unit, at
        /// index 0.
        /// </summary>
        public int UnitCount { get; set; } = 1;

        public double Value(string name, double fallback = 0, double inShift = 0, double outShift = 0)
        {
            // Every value is read at the current Time and unit. That is how a track's interval
            // staggers the offset for each word or letter.
            return Layer.Value(name, fallback, Time, Clock, inShift, outShift, UnitIndex, UnitCount);
        }

        /// <summary>A colour reference with the palette's text colour, then ink, as its fallback.</summary>
        public SKColor Color(string? reference) => Color(reference, Color("text", Ink));

        public SKColor Color(string? reference, SKColor fallback, double opacity = 1)
        {
            // A reference that is null or does not resolve against the palette falls through to
            // the fallback colour.
            if (reference is not null && IntroColor.TryResolve(reference, palette, out var value))
            {
                var resolved = new SKColor(value);
                // Opacity is clamped to the range 0 to 1 and multiplies the colour's own alpha,
                // never replacing it. For example, alpha 255 at opacity 0.5 gives 127.5, which
                // Math.Round rounds to even, giving 128.
                return resolved.WithAlpha((byte)Math.Round(resolved.Alpha * Math.Clamp(opacity, 0, 1)));
            }

            // The fallback is faded by the same opacity, so an unresolved colour fades exactly as
            // a resolved one would.
            return fallback.WithAlpha((byte)Math.Round(fallback.Alpha * Math.Clamp(opacity, 0, 1)));
        }

        public SKColor PaletteColor(string name)
        {
            // A palette name that does not resolve is drawn white at full opacity.
            return Color(name, SKColors.White);
        }

        /// <summary>
        /// Whether the palette holds a colour under this name.
        /// </summary>
        public bool HasColor(string name) => palette.ContainsKey(name);

        public SKColor[] Colors(string fallback)
        {
            // A layer's colour list takes precedence over its single "color" text, which in turn
            // takes precedence over the fallback. The result therefore always holds at least one
            // colour.
            var references = Layer.Colors.Count > 0 ? Layer.Colors : [Layer.Text("color") ?? fallback];
            // Each entry resolves on its own, and any entry that fails to resolve becomes white.
            // Its position in the list is kept, so colour cycling by index still lines up.
            return references.Select(reference => Color(reference, SKColors.White)).ToArray();
        }
    }
}
