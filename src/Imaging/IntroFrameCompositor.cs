/*
 * Builds one output frame from several weighted content passes over a backdrop. Compose draws the
 * backdrop once into a half-float surface. For each weight, it renders content at supersampled
 * size, and a runtime shader downsamples it, compositing over the backdrop in linear light. Each
 * result is blended into a half-float accumulator, either as a running mean or as an additive sum.
 * A resolve shader then converts the accumulator to sRGB, adds dither and optional grain, and
 * replaces the caller's pixels. Shaders compile lazily, once per process and per factor.
 */
using SkiaSharp;

namespace GaldaVio.Imaging;

// Composites weighted, supersampled intro frames over a still backdrop. Each
// content pass is box-downsampled in linear light against the backdrop and
// accumulated in half-float; the result is resolved back to sRGB with
// optional luma-weighted grain and a small dither noise before it is drawn.
internal static class IntroFrameCompositor
{
    /// <summary>
    /// The Downsamples array holds one entry for each factor from 1 to 3.
    /// </summary>
    public const int MaximumSupersample = 3;
    /// <summary>
    /// Per-side limit on the supersampled surface.
    /// </summary>
    private const int MaximumContentSide = 16_384;
    /// <summary>
    /// Piecewise sRGB curves that clamp their input to [0, 1]. This source is prepended to both
    /// shaders.
    /// </summary>
    private const string TransferFunctions = """
        float3 toLin(float3 c) {
            c = clamp(c, 0.0, 1.0);
            return mix(c / 12.92, pow((c + 0.055) / 1.055, float3(2.4)), step(float3(0.04045), c));
        }
        float3 toSrgb(float3 l) {
            l = clamp(l, 0.0, 1.0);
            return mix(l * 12.92, 1.055 * pow(l, float3(1.0 / 2.4)) - 0.055, step(float3(0.0031308), l));
        }
        """;
    /// <summary>
    /// SS is replaced textually with the factor before compilation. Each output pixel averages the
    /// SS by SS sample centres of its block. For SS = 2 and p = (3.5, 1.5), the samples are (6.5,
    /// 2.5), (7.5, 2.5), (6.5, 3.5) and (7.5, 3.5). Each sample is composited over the backdrop,
    /// unpremultiplied, linearized and re-premultiplied before averaging.
    /// </summary>
    private const string DownsampleSource = """
        uniform shader content;
        uniform shader still;

        half4 main(float2 p) {
            float4 bg = float4(still.eval(p));
            bg.a = clamp(bg.a, 0.0, 1.0);
            bg.rgb = clamp(bg.rgb, 0.0, bg.a);
            float2 origin = floor(p) * float(SS);
            float4 sum = float4(0.0);
            for (int j = 0; j < SS; j++) {
                for (int i = 0; i < SS; i++) {
                    float4 c = float4(content.eval(origin + float2(float(i) + 0.5, float(j) + 0.5)));
                    float4 o = c + bg * (1.0 - c.a);
                    float3 rgb = o.a > 0.0 ? o.rgb / o.a : float3(0.0);
                    sum += float4(toLin(rgb) * o.a, o.a);
                }
            }
            return half4(sum / float(SS * SS));
        }
        """;
    /// <summary>
    /// Unpremultiplies the accumulator and converts it to sRGB. Grain adds up to ±grain/255,
    /// weighted from 0.45 in shadows up to 1.0 at luma 0.45 and above. A ±1/255 dither is then
    /// added, formed from two seeded hashes minus 1. Finally the colour is clamped and
    /// re-premultiplied.
    /// </summary>
    private const string ResolveSource = """
        uniform shader accumulated;
        uniform float seed;
        uniform float grain;

        float hash(float2 p) {
            float3 p3 = fract(float3(p.xyx) * 0.1031 + seed * 0.0137);
            p3 += dot(p3, p3.yzx + 33.33);
            return fract((p3.x + p3.y) * p3.z);
        }

        half4 main(float2 p) {
            float4 c = float4(accumulated.eval(p));
            float a = clamp(c.a, 0.0, 1.0);
            float3 rgb = a > 0.0 ? toSrgb(c.rgb / a) : float3(0.0);
            if (grain > 0.0) {
                float luma = dot(rgb, float3(0.2126, 0.7152, 0.0722));
                float g = hash(p + float2(7.0, 113.0)) + hash(p + float2(151.0, 29.0)) - 1.0;
                rgb += g * (grain / 255.0) * (0.45 + 0.55 * smoothstep(0.0, 0.45, luma));
            }
            rgb += (hash(p) + hash(p + float2(41.0, 17.0)) - 1.0) / 255.0;
            return half4(clamp(rgb, 0.0, 1.0) * a, a);
        }
        """;

    // Clamps a requested supersample factor so the supersampled offscreen
    // stays within the per-side content limit.
    public static int ClampFactor(int requested, int width, int height)
    {
        // For example, width 6000 with a request of 3 gives 18,000, which is over 16,384, so the
        // factor drops to 2 (12,000). The long casts keep the products from overflowing.
        int factor = Math.Clamp(requested, 1, MaximumSupersample);
        while (factor > 1
            && ((long)width * factor > MaximumContentSide
                || (long)height * factor > MaximumContentSide))
        {
            factor--;
        }

        return factor;
    }

    // Downsample shaders are compiled once per factor.
    private static readonly Lazy<SKRuntimeEffect>[] Downsamples = Enumerable.Range(1, MaximumSupersample)
        .Select(factor => new Lazy<SKRuntimeEffect>(() => Compile(
            TransferFunctions + "\n" + DownsampleSource.Replace(
                "SS", factor.ToString(System.Globalization.CultureInfo.InvariantCulture),
                StringComparison.Ordinal))))
        .ToArray();

    private static readonly Lazy<SKRuntimeEffect> ResolveEffect = new(() => Compile(TransferFunctions + "\n" + ResolveSource));

    /// <summary>
    /// Shader compile errors surface as InvalidOperationException carrying Skia's message.
    /// </summary>
    private static SKRuntimeEffect Compile(string source)
        => SKRuntimeEffect.CreateShader(source, out var error)
            ?? throw new InvalidOperationException("Intro compositor shader failed: " + error);

    // drawContent is called with (supersampled width, height, sample index);
    // drawStill draws the backdrop once at output resolution.
    public static void Compose(
        SKCanvas canvas,
        int width,
        int height,
        int supersample,
        IReadOnlyList<float> weights,
        bool opaque,
        float ditherSeed,
        float grain,
        Action<SKCanvas> drawStill,
        Action<SKCanvas, int, int, int> drawContent,
        CancellationToken cancellation)
    {
        int factor = ClampFactor(supersample, width, height);
        // Nearest sampling makes the shaders read exact texels, so no filtering mixes neighbouring
        // supersamples.
        var sampling = new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None);
        var bounds = new SKRect(0, 0, width, height);

        // Output-sized half-float surface. The backdrop is drawn into it once, and its snapshot
        // shader serves every pass.
        using var offscreen = SkiaGpu.CreateOffscreen(
            canvas,
            new SKImageInfo(width, height, SKColorType.RgbaF16, SKAlphaType.Premul));
        offscreen.Canvas.Clear(SKColors.Transparent);
        drawStill(offscreen.Canvas);
        using var still = offscreen.Snapshot();
        using var backdrop = still.ToShader(SKShaderTileMode.Clamp,
            SKShaderTileMode.Clamp, sampling);

        // 8-bit supersampled surface, cleared and reused for each pass.
        using var hi = SkiaGpu.CreateOffscreen(
            canvas,
            new SKImageInfo(
                width * factor,
                height * factor,
                SKColorType.Bgra8888,
                SKAlphaType.Premul));
        // Half-float, so that many small weighted contributions are not rounded to 8 bits.
        using var acc = SkiaGpu.CreateOffscreen(
            canvas,
            new SKImageInfo(width, height, SKColorType.RgbaF16, SKAlphaType.Premul));
        acc.Canvas.Clear(SKColors.Transparent);

        var downsample = Downsamples[factor - 1].Value;
        // In opaque mode, SrcOver with alpha equal to the weight divided by the running sum forms
        // an incremental mean. Weights 1, 1, 1 give alphas 1, 1/2 and 1/3, so each pass ends at
        // one third. In the other mode, Plus sums weight times sample.
        using var weightPaint = new SKPaint
        {
            BlendMode = opaque ? SKBlendMode.SrcOver : SKBlendMode.Plus
        };

        // The 1e-9 floor avoids dividing by zero while the leading weights are zero.
        double denominator = 0d;
        // With no weights, the accumulator stays transparent and the resolve writes transparent
        // pixels.
        for (int iteration = 0; iteration < weights.Count; iteration++)
        {
            // Cancellation raised here leaves the caller's canvas untouched, because that canvas
            // is only drawn at the end.
            cancellation.ThrowIfCancellationRequested();
            var hiCanvas = hi.Canvas;
            hiCanvas.Clear(SKColors.Transparent);
            drawContent(hiCanvas, width * factor, height * factor, iteration);
            using var supersamples = hi.Snapshot();
            using var content = supersamples.ToShader(SKShaderTileMode.Clamp,
                SKShaderTileMode.Clamp, sampling);
            using var uniforms = new SKRuntimeEffectUniforms(downsample);
            using var children = new SKRuntimeEffectChildren(downsample)
            {
                ["content"] = content,
                ["still"] = backdrop
            };
            using var weighted = downsample.ToShader(uniforms, children);
            // Added before the alpha is computed, so the current weight is part of the mean.
            denominator += weights[iteration];
            weightPaint.Shader = weighted;
            weightPaint.ColorF = new SKColorF(
                1f,
                1f,
                1f,
                opaque
                    ? (float)(weights[iteration] / Math.Max(denominator, 1e-9))
                    : weights[iteration]);
            acc.Canvas.DrawRect(bounds, weightPaint);
            // Detached before the pass's shader is disposed at the end of the iteration.
            weightPaint.Shader = null;
        }

        using var flat = acc.Snapshot();
        using var accumulated = flat.ToShader(SKShaderTileMode.Clamp,
            SKShaderTileMode.Clamp, sampling);
        var resolve = ResolveEffect.Value;
        // A negative grain is clamped to 0, which skips the grain branch.
        using var finalUniforms = new SKRuntimeEffectUniforms(resolve) { ["seed"] = ditherSeed, ["grain"] = Math.Max(0, grain) };
        using var finalChildren = new SKRuntimeEffectChildren(resolve) { ["accumulated"] = accumulated };
        using var final = resolve.ToShader(finalUniforms, finalChildren);
        // Src replaces the destination within bounds instead of blending over it.
        using var paint = new SKPaint { Shader = final, BlendMode = SKBlendMode.Src };
        canvas.DrawRect(bounds, paint);
    }
}
