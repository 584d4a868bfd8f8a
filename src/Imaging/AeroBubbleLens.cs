using System.Buffers;
using System.Numerics;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// The Aero Bubble look plus the machinery around one lens: the per-pixel shader, the outline the cutouts follow, and the
/// bounded draw and edge fill. One copy so the preview and the export agree.
/// </summary>
/// <remarks>
/// The picture is taken apart by a single shader. Pixels a decent way inside the outline are magnified by the zoom; one
/// toward the outline has its picture drawn closer to the middle, so magnification falls away to 1:1 at the edge and the
/// picture gets squeezed. The squeeze is what makes the curve of the glass appear.
///
/// <see cref="DrawInRegion"/> draws onto a cropped copy of the frame, rounded up to 32 pixels a side, on the GPU and copies
/// it back. <see cref="ExtendEdges"/> fills what lies outside the computed part of a frame by stretching its edge with a
/// fade, so a bounded blur reads sensible pixels there.
/// </remarks>
internal static class AeroBubbleLens
{
    /// <summary>Most points a sample has.</summary>
    public const int MaximumSamples = 16;

    /// <summary>
    /// This has to match the uHarm[48] array size and the loop bound in the shader's edgeRadius.
    /// </summary>
    private const int MaximumHarmonics = 48;
    private const float Sharpen = 1.1f;
    /// <summary>
    /// This has to be a power of two, because Shrink halves until it reaches it.
    /// </summary>
    private const int SoftDivisor = 4;
    private const float RimBend = 1.24f;

    /// <summary>The rim band's usual width, as a fraction of the radius.</summary>
    public const float DefaultBand = 0.22f;

    private const string Source = """
        uniform float4 uLens;
        uniform float2 uHeld;
        uniform float2 uRadius;
        uniform float uBend;
        uniform float uEdge;
        uniform float uFringe;
        uniform float uRimBlur;
        uniform float uSharpen;
        uniform float uSoft;
        uniform float4 uDetail;
        uniform float2 uSweep;
        uniform float uA0;
        uniform float2 uHarm[48];
        uniform float uHarmCount;
        uniform float uVeil;
        uniform float uBand;
        uniform float uFeather;
        uniform float uBorder;
        uniform float4 uBorderColor;
        uniform float3 uTint;
        uniform float3 uShadow;
        uniform float uOpacity;
        uniform float4 uCut;
        uniform float uCutRadius;
        uniform shader uDetailCubic;
        uniform shader uDetailLinear;
        uniform shader uDetailSoft;

        // How far the glass lifts the picture inside it towards white.
        const float kVeil = 0.11;

        // The outline's radius at the angle (c1, s1) and how fast it changes with the angle.
        float2 edgeRadius(float c1, float s1) {
            float radius = uA0;
            float slope = 0.0;
            float c = c1;
            float s = s1;
            for (int k = 0; k < 48; k++) {
                if (float(k) >= uHarmCount) { break; }
                float n = float(k + 1);
                radius += uHarm[k].x * c + uHarm[k].y * s;
                slope += n * (uHarm[k].y * c - uHarm[k].x * s);
                float next = c * c1 - s * s1;
                s = s * c1 + c * s1;
                c = next;
            }
            return float2(radius, slope);
        }

        // Pixels from d (relative to the lens centre) to the outline, positive inside: how far in the point is over how fast that
        // changes per pixel, so the edge ramp is one pixel wide however the outline slants.
        // r: how far out the point is as a fraction of the edge; unit: the point in the frame where the edge is at 1;
        // normal: the outward direction across the edge, in pixels.
        float insideDistance(float2 d, out float r, out float2 unit, out float2 normal) {
            float2 q = d / uRadius;
            float len = length(q);
            float c1 = 1.0;
            float s1 = 0.0;
            if (len > 0.000001) { c1 = q.x / len; s1 = q.y / len; }
            float2 edge = edgeRadius(c1, s1);
            r = len / edge.x;
            unit = q / edge.x;
            float2 grow = (float2(c1, s1) - float2(-s1, c1) * (edge.y / edge.x)) / (edge.x * uRadius);
            float rate = max(length(grow), 0.000001);
            normal = grow / rate;
            return (1.0 - r) / rate;
        }

        // Share of the pixel inside the outline: a one-pixel ramp, widened by how far the edge sweeps across the pixel while
        // this bubble position shows (motion blur), so a moving outline blurs evenly instead of stepping.
        float rampArea(float x) {
            float c = clamp(x, 0.0, 1.0);
            return 0.5 * c * c + max(x - 1.0, 0.0);
        }

        float coverageAt(float inside, float sweep) {
            float x = inside + 0.5;
            if (sweep < 0.01) { return clamp(x, 0.0, 1.0); }
            return (rampArea(x + 0.5 * sweep) - rampArea(x - 0.5 * sweep)) / sweep;
        }

        float2 toDetail(float2 s) { return s * uDetail.xy + uDetail.zw; }

        // Share of the pixel at p inside the rounded box that cuts the glass off (uCut: its centre and half-size).
        float cutAt(float2 p) {
            float2 q = abs(p - uCut.xy) - uCut.zw + float2(uCutRadius);
            float outside = length(max(q, float2(0.0))) + min(max(q.x, q.y), 0.0) - uCutRadius;
            return clamp(0.5 - outside, 0.0, 1.0);
        }

        // How far into the rim band a point is: 0 on its inner side (and everywhere inside it), 1 at the outline.
        float rimAt(float r) { return clamp((r - (1.0 - uBand)) / uBand, 0.0, 1.0); }

        // Picture offset per screen offset at fraction r of the way out: the magnification, flat over the middle, then the
        // rim band bends the picture out to uEdge at the outline, squeezed into the band. The bend starts with no slope and
        // no curvature, so straight lines ease into the rim instead of kinking where it begins.
        float bendAt(float r) {
            float p = rimAt(r);
            return uBend + (uEdge - uBend) * p * p * p;
        }

        // The picture under screen offset d (fraction r of the way out) for one colour: k = -1 the red end, 1 the blue end,
        // from the spot. The rim splits the colours along the radius, a little more towards the outline. A held-back glass bends
        // towards the point it magnifies around (uHeld away), not its own centre.
        float2 reachOf(float2 d, float r, float k) {
            float p = rimAt(r);
            float rk = r + k * uFringe * p * p;
            float bend = bendAt(rk);
            return d * ((rk / max(r, 0.000001)) * bend) + uHeld * (bend - uBend);
        }

        float4 glass(float2 d, float2 spot, float r) {
            float len = length(d);
            float rc = min(r, 1.0);
            float p = rimAt(rc);
            float bend = bendAt(rc);
            // Picture pixels per screen pixel along the radius (the rim squeezes the picture into its band) and across it.
            float along = (bend + rc * (uEdge - uBend) * 3.0 * p * p / uBand * length(d + uHeld) / max(len, 0.000001)) * uDetail.x;
            float across = bend * uDetail.x;
            float squeeze = max(along, across);
            // Thick glass softens what it bends hardest: each pixel's footprint widens towards the outline.
            float spread = 1.0 + 2.0 * uRimBlur * p * p;
            float foot = squeeze * spread;
            float4 sharp = float4(0.0);
            if (foot < 1.5 || len < 1.0) {
                // Magnified or one to one: a single sharp tap.
                float2 at = toDetail(spot + d * bend + uHeld * (bend - uBend));
                sharp = float4(uDetailCubic.eval(at));
                // A magnified picture spreads each of its pixels over several screen pixels, so its edges read soft. Each
                // pixel is placed within the range of the picture one pixel around it and pulled towards the nearer end
                // of that range, harder the more the glass magnifies: an edge's ramp gets steeper, so text and lines are
                // crisp, and since nothing leaves the range, nothing rings or haloes. Nearly flat areas are left alone,
                // so noise and soft gradients are not carved into steps.
                float crisp = uSharpen * clamp(1.0 / max(squeeze, 0.0001) - 1.0, 0.0, 2.0) * (1.0 - smoothstep(0.0, 0.3, p));
                if (crisp > 0.0) {
                    float4 a = float4(uDetailLinear.eval(at + float2(0.0, -1.0)));
                    float4 b = float4(uDetailLinear.eval(at + float2(0.0, 1.0)));
                    float4 c = float4(uDetailLinear.eval(at + float2(-1.0, 0.0)));
                    float4 e = float4(uDetailLinear.eval(at + float2(1.0, 0.0)));
                    float4 f = float4(uDetailLinear.eval(at + float2(-1.0, -1.0)));
                    float4 g = float4(uDetailLinear.eval(at + float2(1.0, -1.0)));
                    float4 h = float4(uDetailLinear.eval(at + float2(-1.0, 1.0)));
                    float4 i = float4(uDetailLinear.eval(at + float2(1.0, 1.0)));
                    float4 low = min(min(min(min(a, b), min(c, e)), min(min(f, g), min(h, i))), sharp);
                    float4 high = max(max(max(max(a, b), max(c, e)), max(max(f, g), max(h, i))), sharp);
                    float4 span = max(high - low, float4(0.0001));
                    float4 t = clamp((sharp - low) / span, 0.0, 1.0);
                    float4 up = pow(t, float4(1.0 + crisp));
                    float4 down = pow(float4(1.0) - t, float4(1.0 + crisp));
                    float4 steep = low + span * up / max(up + down, float4(0.0001));
                    sharp = mix(sharp, steep, clamp((span - 0.04) / 0.12, 0.0, 1.0));
                }
                if (p > 0.0 && uFringe > 0.0) {
                    sharp.r = float(uDetailCubic.eval(toDetail(spot + reachOf(d, rc, -1.0))).r);
                    sharp.b = float(uDetailCubic.eval(toDetail(spot + reachOf(d, rc, 1.0))).b);
                }
                if (foot <= 1.0 || len < 1.0) { return sharp; }
            }
            // Squeezed: average taps spread over the pixel's footprint, each at its own step along the radius and across it, so
            // detail at the rim neither shimmers nor stair-steps. Always all of them: a loop that can stop early makes the GPU's
            // shader compiler write out every picture read in it, and the first bubble waits on that.
            float2 radial = d / len;
            float2 tangent = float2(-radial.y, radial.x);
            float4 sum = float4(0.0);
            float3 weights = float3(0.0);
            // A wide footprint reads the smaller, averaged copy of the picture, which its taps cover without gaps.
            float softMix = smoothstep(4.0, 12.0, foot);
            for (int i = 0; i < 16; i++) {
                float step = float(i);
                float2 dt = d + radial * (((step + 0.5) / 16.0 - 0.5) * spread)
                    + tangent * (((mod(step * 5.0, 16.0) + 0.5) / 16.0 - 0.5) * spread);
                float rt = min(r * length(dt) / len, 1.0);
                // Each tap sees one colour of the split, spread evenly from red to blue, so the rim's colours run into each
                // other instead of showing as separate copies: an edge fringes red on one side and blue on the other.
                float wave = (mod(step * 11.0 + 3.0, 16.0) + 0.5) / 8.0 - 1.0;
                float3 w = uFringe > 0.0
                    ? max(float3(1.0) - abs(float3(wave) - float3(-0.67, 0.0, 0.67)) * 1.5, float3(0.0))
                    : float3(1.0);
                float2 at = toDetail(spot + reachOf(dt, rt, wave));
                float4 tap = mix(float4(uDetailLinear.eval(at)), float4(uDetailSoft.eval(at * uSoft)), softMix);
                sum += float4(tap.rgb * w, tap.a);
                weights += w;
            }
            float alpha = sum.a / 16.0;
            float4 soft = float4(min(sum.rgb / weights, float3(alpha)), alpha);
            // The sharp tap hands over to the average across a band, so there is no ring where the picture starts to soften.
            return foot < 1.5 ? mix(sharp, soft, smoothstep(1.0, 1.5, foot)) : soft;
        }

        half4 main(float2 p) {
            float2 d = p - uLens.xy;
            float r;
            float2 unit;
            float2 normal;
            float shadow = 0.0;
            if (uShadow.x > 0.0) {
                float outside = -insideDistance(d - float2(0.0, uShadow.z), r, unit, normal);
                shadow = uShadow.x * (1.0 - smoothstep(-uShadow.y, 2.0 * uShadow.y, outside));
            }
            float inside = insideDistance(d, r, unit, normal);
            float sweep = abs(dot(uSweep, normal));
            float coverage = coverageAt(inside, sweep);
            if (uFeather > 0.0) { coverage *= smoothstep(0.0, uFeather, inside); }
            float4 lens = float4(0.0);
            if (coverage > 0.0) {
                float4 colour = glass(d, uLens.zw, r);
                float rc = min(r, 1.0);
                float p = rimAt(rc);
                // Tinted glass colours its rim; clear glass leaves the picture as it is.
                colour.rgb *= mix(float3(1.0), uTint, 0.5 * smoothstep(0.3, 1.0, rc));
                // Glass is a little milky: the whole of it is lifted towards white, so it reads as glass on a dark picture.
                // Its rim catches more light, all the way round and most at the upper left.
                float facing = max(dot(unit / max(length(unit), 0.000001), float2(-0.6, -0.8)), 0.0);
                float light = kVeil * uVeil + p * p * p * (0.08 + 0.26 * facing * facing);
                colour += (float4(colour.a) - colour) * light;
                // A hairline where the glass meets the picture: a little darker than a light picture and a little lighter
                // than a dark one, so the glass has an edge on a white page and on a black one.
                float hairline = coverageAt(inside, sweep) - coverageAt(inside - 1.0, sweep);
                float luma = dot(colour.rgb, float3(0.299, 0.587, 0.114)) / max(colour.a, 0.0001);
                float3 against = float3(colour.a * (1.0 - smoothstep(0.35, 0.65, luma)));
                colour.rgb = mix(colour.rgb, against, 0.24 * hairline);
                if (uBorder > 0.0) {
                    float band = coverageAt(inside, sweep) - coverageAt(inside - uBorder, sweep);
                    colour = colour * (1.0 - band * uBorderColor.a) + uBorderColor * band;
                }
                lens = colour * coverage;
            }
            return half4((lens + float4(0.0, 0.0, 0.0, shadow) * (1.0 - lens.a)) * (uOpacity * cutAt(p)));
        }
        """;

    /// <summary>
    /// One outline per enum value, indexed by the value as an int; this lines up only while the
    /// enum's values run 0, 1, 2 and so on in declaration order.
    /// </summary>
    private static readonly Outline[] Outlines = Enum.GetValues<LoupeLensShape>().Select(FitOutline).ToArray();

    /// <summary>
    /// A0 is the mean radius, Harmonics holds MaximumHarmonics cosine and sine pairs, and Count
    /// says how many of them are used.
    /// </summary>
    private sealed record Outline(float A0, float[] Harmonics, int Count);

    /// <summary>The lens's outline as a path: an ellipse for a round lens, otherwise the fitted shape traced at 256
    /// points.</summary>
    public static SKPath OutlinePath(SKPoint center, float radiusX, float radiusY, LoupeLensShape shape)
    {
        // A shape value outside the enum falls back to the first fitted outline, so a bad value
        // still draws and never indexes past the table.
        var outline = Outlines[Enum.IsDefined(shape) ? (int)shape : 0];
        using var builder = new SKPathBuilder();
        // Round is fitted with no harmonics, so its radius is 1 at every angle and an exact
        // ellipse is drawn instead of a polygon.
        if (outline.Count == 0)
        {
            builder.AddOval(new(center.X - radiusX, center.Y - radiusY, center.X + radiusX, center.Y + radiusY));
            return builder.Detach();
        }

        const int segments = 256;
        for (var i = 0; i < segments; i++)
        {
            // Angles run from 0, but FitOutline measured its samples from -pi. Odd harmonics flip
            // sign across that half turn, so the curve traced here agrees with the shader, which
            // uses the same coefficients with angles from atan-style cos and sin.
            var theta = i * MathF.Tau / segments;
            var reach = outline.A0;
            for (var k = 1; k <= outline.Count; k++)
            {
                // Harmonics stores cosine and sine terms in pairs, harmonic k at index 2(k-1) and
                // 2(k-1)+1, the same layout the shader reads as uHarm[k-1].xy.
                reach += outline.Harmonics[(k - 1) * 2] * MathF.Cos(k * theta)
                    + outline.Harmonics[(k - 1) * 2 + 1] * MathF.Sin(k * theta);
            }
            // The reach is a fraction of the radius, so the shape stretches with the lens's two
            // radii; reach 1 lands on the ellipse itself.
            var point = new SKPoint(
                center.X + reach * MathF.Cos(theta) * radiusX,
                center.Y + reach * MathF.Sin(theta) * radiusY);
            if (i == 0)
            {
                builder.MoveTo(point);
            }
            else
            {
                builder.LineTo(point);
            }
        }
        builder.Close();
        return builder.Detach();
    }

    /// <summary>How far from a point inside the outline the copy of the source under the cutout must reach: far enough
    /// that bilinear sampling never runs off the end, and that the live magnification keeps being its damped version.</summary>
    private static float EdgeReach(float zoom) =>
        Math.Min(1.12f, 1.9f / Math.Clamp(zoom, 1f, 8f));

    /// <summary>How much the rim softens what it bends, growing with the lens's smaller radius.</summary>
    private static float RimSoftening(float radiusX, float radiusY) =>
        Math.Clamp(Math.Min(radiusX, radiusY) * 0.004f, 0.15f, 1.2f);

    /// <summary>The least the source copies need to cover a lens with these radii.</summary>
    public static float SourceReach(float radiusX, float radiusY)
    {
        // For example, radii 100 and 60 need at least 140 pixels of source around the centre.
        return Math.Max(radiusX, radiusY) * 1.36f + 4f;
    }

    /// <summary>How far the copies of the source past the edge are reached for a held-back lens, beyond the free size they
    /// are computed at. Capped at the lens's own radius plus how far it is held back.</summary>
    public static float ReachPastEdge(float extent, float radius, float held) =>
        (RimBend - 1f) * Math.Clamp(extent, 0f, radius + Math.Abs(held)) + Math.Abs(held) * 0.1f + 8f;

    /// <summary>The pixels the pass to <see cref="DrawInRegion"/> reads or writes for these samples: each cutout and the
    /// feathered edge around it, plus what its shadow blurs over, widened by how far each sample sweeps.</summary>
    public static SKRectI DrawBounds(ReadOnlySpan<Sample> samples, float radiusX, float radiusY, in Look look)
    {
        // With no samples the result stays empty, and DrawInRegion then draws nothing.
        var bounds = SKRectI.Empty;
        for (var i = 0; i < samples.Length; i++)
        {
            var covered = SampleBounds(samples[i], Sweep(samples, i), radiusX, radiusY, look);
            // Union with an empty rectangle would count its origin, so the first covered rectangle
            // starts the bounds instead.
            bounds = bounds.IsEmpty ? covered : SKRectI.Union(bounds, covered);
        }
        return bounds;
    }

    /// <summary>How far sample <paramref name="index"/>'s outline travels while it shows: the mean step between the
    /// centres of its neighbours, none for a lone sample.</summary>
    private static SKPoint Sweep(ReadOnlySpan<Sample> samples, int index)
    {
        var before = Math.Max(0, index - 1);
        var after = Math.Min(samples.Length - 1, index + 1);
        // Each sample stands for one step of the shutter, so its edge sweeps one step's distance.
        if (after == before)
        {
            return SKPoint.Empty;
        }
        var span = samples[after].Center - samples[before].Center;
        return new SKPoint(span.X / (after - before), span.Y / (after - before));
    }

    /// <summary>
    /// Draws the lens at each sample onto <paramref name="canvas"/>, in frame coordinates, reading the picture from
    /// <paramref name="detail"/>. Several samples are the positions across one frame's shutter: each adds its share
    /// of <paramref name="opacity"/> into one layer, so the frame shows their average.
    /// </summary>
    public static void Draw(SKCanvas canvas, in Detail detail, ReadOnlySpan<Sample> samples, float radiusX, float radiusY,
        float zoom, LoupeLensShape shape, in Look look, float opacity, Cut? cut = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (samples.Length == 0 || detail.Image is null || opacity <= 0f || radiusX <= 0f || radiusY <= 0f)
        {
            return;
        }

        var outline = Outlines[Enum.IsDefined(shape) ? (int)shape : 0];
        var magnification = Math.Clamp(zoom, 1f, 8f);
        var linear = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
        using var soft = Shrink(canvas, detail.Image);
        using var cubicShader = detail.Image.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp,
            new SKSamplingOptions(SKCubicResampler.CatmullRom));
        using var linearShader = detail.Image.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, linear);
        using var softShader = soft.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, linear);

        var builder = new SKRuntimeShaderBuilder(Effect.Value);
        using var uniforms = builder.Uniforms;
        using var children = builder.Children;
        children["uDetailCubic"] = cubicShader;
        children["uDetailLinear"] = linearShader;
        children["uDetailSoft"] = softShader;
        uniforms["uRadius"] = new[] { radiusX, radiusY };
        // The middle shows the picture magnified by the zoom; the outline reaches as far as EdgeReach allows.
        uniforms["uBend"] = 1f / magnification;
        uniforms["uEdge"] = EdgeReach(magnification);
        uniforms["uFringe"] = look.Chromatic * 0.06f;
        uniforms["uRimBlur"] = RimSoftening(radiusX, radiusY);
        uniforms["uSharpen"] = Sharpen;
        uniforms["uSoft"] = 1f / SoftDivisor;
        uniforms["uDetail"] = new[] { detail.Scale, detail.Scale, detail.Offset.X, detail.Offset.Y };
        uniforms["uA0"] = outline.A0;
        uniforms["uHarm"] = outline.Harmonics;
        uniforms["uHarmCount"] = (float)outline.Count;
        uniforms["uVeil"] = look.Veil;
        uniforms["uBand"] = look.Band > 0f ? look.Band : DefaultBand;
        uniforms["uFeather"] = look.FeatherPixels;
        uniforms["uBorder"] = look.BorderPixels;
        var borderAlpha = (look.BorderBgra >> 24) / 255f;
        uniforms["uBorderColor"] = new[]
        {
            ((look.BorderBgra >> 16) & 0xFF) / 255f * borderAlpha, ((look.BorderBgra >> 8) & 0xFF) / 255f * borderAlpha,
            (look.BorderBgra & 0xFF) / 255f * borderAlpha, borderAlpha,
        };
        uniforms["uTint"] = new[]
        {
            ((look.TintBgra >> 16) & 0xFF) / 255f, ((look.TintBgra >> 8) & 0xFF) / 255f, (look.TintBgra & 0xFF) / 255f,
        };
        uniforms["uShadow"] = new[] { look.ShadowAlpha, look.ShadowSigma, look.ShadowDrop };
        // Each sample adds its share, so a lone sample draws at the full opacity.
        uniforms["uOpacity"] = Math.Clamp(opacity, 0f, 1f) / samples.Length;
        // Without a cut the box is far larger than any frame, so nothing is cut off.
        uniforms["uCut"] = cut is { } box
            ? new[] { box.Box.MidX, box.Box.MidY, box.Box.Width / 2f, box.Box.Height / 2f }
            : new[] { 0f, 0f, 1e7f, 1e7f };
        uniforms["uCutRadius"] = cut is { } rounded
            ? Math.Clamp(rounded.CornerRadius, 0f, Math.Min(rounded.Box.Width, rounded.Box.Height) / 2f)
            : 0f;

        var layered = samples.Length > 1;
        if (layered)
        {
            canvas.SaveLayer();
        }
        try
        {
            for (var i = 0; i < samples.Length; i++)
            {
                var sample = samples[i];
                var sweep = Sweep(samples, i);
                uniforms["uLens"] = new[] { sample.Center.X, sample.Center.Y, sample.Spot.X, sample.Spot.Y };
                uniforms["uHeld"] = new[] { sample.Held.X, sample.Held.Y };
                uniforms["uSweep"] = new[] { sweep.X, sweep.Y };
                using var shader = builder.Build();
                using var paint = new SKPaint
                {
                    Shader = shader,
                    BlendMode = layered ? SKBlendMode.Plus : SKBlendMode.SrcOver,
                };
                canvas.DrawRect(SampleBounds(sample, sweep, radiusX, radiusY, look), paint);
            }
        }
        finally
        {
            if (layered)
            {
                canvas.Restore();
            }
        }
    }

    private static SKRectI SampleBounds(Sample sample, SKPoint sweep, float radiusX, float radiusY, in Look look)
    {
        // The sweep widens each side by half its total length along both axes, which is enough for
        // a motion-blurred edge at its farthest position.
        var margin = look.Margin + (Math.Abs(sweep.X) + Math.Abs(sweep.Y)) / 2f;
        return new SKRectI(
            (int)MathF.Floor(sample.Center.X - radiusX - margin),
            (int)MathF.Floor(sample.Center.Y - radiusY - margin),
            (int)MathF.Ceiling(sample.Center.X + radiusX + margin),
            (int)MathF.Ceiling(sample.Center.Y + radiusY + margin + look.ShadowDrop));
    }

    /// <summary>The step scratch image sizes are rounded up to.</summary>
    public const int ScratchStep = 128;

    /// <summary>How many pixels a scratch image must have to hold <paramref name="size"/>: at least one, rounded up to a
    /// whole number of <see cref="ScratchStep"/> pixels.</summary>
    public static int ScratchSize(int size) => (Math.Max(1, size) + ScratchStep - 1) / ScratchStep * ScratchStep;

    /// <summary>A copy of <paramref name="image"/> a quarter its width and height, halved twice. The caller disposes the
    /// copy but not <paramref name="image"/>.</summary>
    private static SKImage Shrink(SKCanvas canvas, SKImage image)
    {
        var pictures = image;
        using var stride = new SKPaint { BlendMode = SKBlendMode.Src };
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
        // With SoftDivisor 4 this halves twice, ending at a quarter size; the shader's uSoft scale
        // has to match this.
        for (var divisor = 2; divisor <= SoftDivisor; divisor *= 2)
        {
            var info = new SKImageInfo(
                Math.Max(1, (pictures.Width + 1) / 2), Math.Max(1, (pictures.Height + 1) / 2),
                SKColorType.Bgra8888, SKAlphaType.Premul);
            using var surface = SkiaGpu.CreateOffscreen(canvas, info);
            surface.Canvas.Scale(0.5f);
            surface.Canvas.DrawImage(pictures, 0, 0, sampling, stride);
            var next = surface.Snapshot();
            // Each middle copy is freed once the next is made, and the caller's own image never
            // is.
            if (!ReferenceEquals(pictures, image)) { pictures.Dispose(); }
            pictures = next;
        }
        return pictures;
    }

    /// <summary>
    /// Runs <paramref name="draw"/> against a copy of <paramref name="pixels"/>' <paramref name="bounds"/> on a temporary
    /// GPU surface and copies the whole cropped region back. The crop is <paramref name="bounds"/> rounded up to 32 pixels
    /// a side and kept inside the frame, so the surface is as small as the lenses need.
    /// </summary>
    /// <param name="pixels">Straight pixels, <paramref name="stride"/> bytes per row, premultiplied as
    /// <paramref name="alphaType"/> says.</param>
    /// <param name="draw">Runs with the canvas moved so it draws in the frame's coordinates.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pixels"/> or <paramref name="draw"/> is null.</exception>
    public static void DrawInRegion(byte[] pixels, int width, int height, int stride,
        SKAlphaType alphaType, SKRectI bounds, Action<SKCanvas> draw)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentNullException.ThrowIfNull(draw);

        // The bounds come from DrawBounds and can reach past the frame, with negative corners or
        // ones past width and height; clipping keeps the row copies inside the array.
        bounds.Intersect(new SKRectI(0, 0, width, height));
        // A region lying wholly off the frame, or empty, draws nothing and touches no pixels.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // A region as wide as the frame needs no width rounding, so very wide frames (8K and over) fit a GPU's texture size.
        var crop = new SKRectI(
            Math.Clamp(bounds.Left, 0, width - Math.Min(width, (bounds.Width + 31) / 32 * 32)),
            Math.Clamp(bounds.Top, 0, height - Math.Min(height, (bounds.Height + 31) / 32 * 32)),
            0, 0);
        crop.Right = crop.Left + Math.Min(width, (bounds.Width + 31) / 32 * 32);
        // Rounding each side up to a multiple of 32 keeps the temporary surface size to a few
        // shapes, but never past the frame. The clamp above slides the crop back inside so Right
        // and Bottom never pass width and height.
        crop.Bottom = crop.Top + Math.Min(height, (bounds.Height + 31) / 32 * 32);

        var cropStride = crop.Width * 4;
        // Four bytes per pixel, tightly packed, whatever the caller's stride is.
        var cropped = ArrayPool<byte>.Shared.Rent(cropStride * crop.Height);
        try
        {
            for (var row = 0; row < crop.Height; row++)
            {
                Buffer.BlockCopy(pixels, (crop.Top + row) * stride + crop.Left * 4,
                    cropped, row * cropStride, cropStride);
            }
            // Only the crop is uploaded, drawn and read back; the canvas is moved by the crop's
            // corner so draw keeps working in whole-frame coordinates.
            SkiaGpu.Draw(cropped, crop.Width, crop.Height, cropStride, alphaType, loadExisting: true,
                canvas =>
                {
                    canvas.Translate(-crop.Left, -crop.Top);
                    draw(canvas);
                });
            // The whole crop is copied back, including the padding from rounding; the drawing pass
            // leaves pixels it did not touch as they were copied in.
            for (var row = 0; row < crop.Height; row++)
            {
                Buffer.BlockCopy(cropped, row * cropStride,
                    pixels, (crop.Top + row) * stride + crop.Left * 4, cropStride);
            }
        }
        finally
        {
            // The rented buffer can be longer than cropStride times crop.Height; only that prefix
            // is used, and it is returned even when the draw throws.
            ArrayPool<byte>.Shared.Return(cropped);
        }
    }

    /// <summary>
    /// Fills the part of a frame outside <paramref name="valid"/> in place, outward from the edge of the part that was
    /// computed, stretched with a fade: each row or column moves from the edge's pixels towards a blurred copy of them,
    /// and once it is far enough from the edge the rest of the way is filled with the last one written.
    /// </summary>
    /// <param name="pixels">Straight pixels, <paramref name="stride"/> bytes per row.</param>
    /// <param name="valid">What is already computed; clipped to the frame.</param>
    public static void ExtendEdges(Span<byte> pixels, int width, int height, int stride, SKRectI valid)
    {
        valid.Intersect(new SKRectI(0, 0, width, height));
        // A frame that is wholly computed, or has nothing computed, is left untouched.
        if (valid.Width <= 0 || valid.Height <= 0
            || (valid.Left == 0 && valid.Top == 0 && valid.Right == width && valid.Bottom == height))
        {
            return;
        }

        // For example, a 1920-wide frame gives sigma 32 (38.4 capped), so the fade runs over 64
        // pixels.
        var sigma = Math.Clamp(Math.Max(width, height) * 0.02f, 2f, 32f);
        var fadePixels = sigma * 2;

        // One strip along each side of the computed part: its top and bottom rows, its left and right columns.
        var columns = EdgeStrip.Read(pixels, valid.Top * stride + valid.Left * 4, 4, valid.Width, sigma);
        var rows = EdgeStrip.Read(pixels, (valid.Bottom - 1) * stride + valid.Left * 4, 4, valid.Width, sigma);
        // With a step of one whole stride this reads down the left column, one pixel per row.
        var beside = EdgeStrip.Read(pixels, valid.Top * stride + valid.Left * 4, stride, valid.Height, sigma);
        var below = EdgeStrip.Read(pixels, valid.Top * stride + (valid.Right - 1) * 4, stride, valid.Height, sigma);
        var settled = (int)MathF.Ceiling(fadePixels);

        // Rows above and below are filled across the full width first. The side loop below covers
        // only the computed rows, so the corners come from the extended top and bottom rows.
        ExtendRows(pixels, width, stride, valid, columns, valid.Top - 1, -1, -1, fadePixels, settled);
        ExtendRows(pixels, width, stride, valid, rows, valid.Bottom, height, 1, fadePixels, settled);

        for (var y = valid.Top; y < valid.Bottom; y++)
        {
            var line = MemoryMarshal.Cast<byte, uint>(pixels.Slice(y * stride, width * 4));
            for (var x = valid.Left - 1; x >= 0; x--)
            {
                // The distance counts from 1 at the first pixel outside, the same as ExtendRows.
                var t = valid.Left - x;
                beside.Write(pixels.Slice(y * stride + x * 4, 4), y - valid.Top, Fade(t, fadePixels));
                if (t >= settled)
                {
                    // Once a pixel is settled, the rest of the row out to the frame edge repeats
                    // it, so wide margins cost one fill instead of a fade per pixel.
                    line[..x].Fill(line[x]);
                    break;
                }
            }
            for (var x = valid.Right; x < width; x++)
            {
                var t = x - valid.Right + 1;
                below.Write(pixels.Slice(y * stride + x * 4, 4), y - valid.Top, Fade(t, fadePixels));
                if (t >= settled)
                {
                    line[(x + 1)..].Fill(line[x]);
                    break;
                }
            }
        }
    }

    /// <summary>Fills the rows from <paramref name="start"/> up to but not including <paramref name="end"/> by
    /// <paramref name="step"/>: its columns of <paramref name="valid"/> from <paramref name="strip"/> at the fade for the
    /// row's distance, its sides with the row's end pixels. Once a row is <paramref name="settled"/> far from
    /// <paramref name="valid"/>, the rows after it copy it.</summary>
    private static void ExtendRows(Span<byte> pixels, int width, int stride, SKRectI valid, EdgeStrip strip,
        int start, int end, int step, float fade, int settled)
    {
        var rowBytes = width * 4;
        var filled = -1;
        for (var y = start; y != end; y += step)
        {
            var line = pixels.Slice(y * stride, rowBytes);
            var distance = Math.Abs(y - start) + 1;
            // Rows further out than settled copy the first settled row whole, corners included.
            if (filled >= 0 && distance > settled)
            {
                pixels.Slice(filled * stride, rowBytes).CopyTo(line);
                continue;
            }
            strip.WriteRun(line.Slice(valid.Left * 4, valid.Width * 4), Fade(distance, fade));
            var values = MemoryMarshal.Cast<byte, uint>(line);
            // The row's ends left and right of the computed columns repeat its outermost pixels,
            // so the corners get filled here.
            values[..valid.Left].Fill(values[valid.Left]);
            values[valid.Right..].Fill(values[valid.Right - 1]);
            if (distance >= settled)
            {
                filled = y;
            }
        }
    }

    /// <summary>How far toward the settled colour a pixel that many from the computed edge is: a smooth step there, so the
    /// fade and the settled fill meet smoothly.</summary>
    private static float Fade(int distance, float fade)
    {
        // For example, distance 32 with fade 64 gives t 0.5 and a result of 0.5; the step has no
        // slope at 0 or 1.
        var t = Math.Clamp(distance / fade, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>A line of pixels along an edge of the computed part, sharp and box-blurred. <see cref="Write"/> and
    /// <see cref="WriteRun"/> give pixels between the two at a fade fraction, in 8 bits.</summary>
    private sealed class EdgeStrip
    {
        private readonly float[] _sharp;
        private readonly float[] _soft;

        private EdgeStrip(float[] sharp, float[] soft)
        {
            _sharp = sharp;
            _soft = soft;
        }

        /// <summary><paramref name="count"/> pixels of the frame along the line starting at <paramref name="start"/>,
        /// <paramref name="step"/> bytes apart, with the blur of that line.</summary>
        public static EdgeStrip Read(ReadOnlySpan<byte> pixels, int start, int step, int count, float sigma)
        {
            var sharp = new float[count * 4];
            for (var i = 0; i < count; i++)
            {
                var p = start + i * step;
                for (var c = 0; c < 4; c++)
                {
                    sharp[i * 4 + c] = pixels[p + c] / 255f;
                }
            }
            var values = (float[])sharp.Clone();
            var scratch = new float[values.Length];
            // Three box passes of this radius come close to a Gaussian of sigma; the radius is at
            // least 1.
            var radius = Math.Max(1, (int)MathF.Round(sigma - 0.5f));
            for (var pass = 0; pass < 3; pass++)
            {
                BoxBlur(values, scratch, count, radius);
            }

            // The line's average colour over its coverage: what a transparent stretch of it is filled towards.
            double r = 0, g = 0, b = 0, a = 0;
            for (var i = 0; i < count; i++)
            {
                r += sharp[i * 4]; g += sharp[i * 4 + 1]; b += sharp[i * 4 + 2]; a += sharp[i * 4 + 3];
            }
            // Dividing by the total alpha gives the colour of the line's opaque parts, not dimmed
            // by its transparent pixels. A fully transparent line settles to black.
            var settle = a > 0.001
                ? new[] { (float)(r / a), (float)(g / a), (float)(b / a) }
                : new float[3];

            // The more of the line is opaque, the more both copies are made opaque too, towards its colour.
            var missing = Math.Clamp(((float)(a / count) - 0.25f) * 2f, 0f, 1f);
            missing = missing * missing * (3f - 2f * missing);
            var settled = new float[count * 4];
            for (var i = 0; i < count; i++)
            {
                var a0 = values[i * 4 + 3];
                for (var c = 0; c < 3; c++)
                {
                    // Colour is unpremultiplied per pixel where there is alpha, otherwise the
                    // line's average is used, so transparent stretches don't fill towards black.
                    var toward = a0 > 0.004f ? Math.Min(1f, values[i * 4 + c] / a0) : settle[c];
                    // The sharp copy is topped up to opaque with that colour, the same way the
                    // alpha is topped up below, so it stays premultiplied.
                    settled[i * 4 + c] = sharp[i * 4 + c] + toward * (1 - sharp[i * 4 + 3]) * missing;
                    values[i * 4 + c] += (toward - values[i * 4 + c]) * missing;
                }
                values[i * 4 + 3] = a0 + (1 - a0) * missing;
                settled[i * 4 + 3] = sharp[i * 4 + 3] + (1 - sharp[i * 4 + 3]) * missing;
            }
            return new EdgeStrip(settled, values);
        }

        public void Write(Span<byte> pixel, int index, float t)
        {
            var i = index * 4;
            for (var c = 0; c < 4; c++)
            {
                var value = _sharp[i + c] + (_soft[i + c] - _sharp[i + c]) * t;
                pixel[c] = (byte)Math.Clamp(value * 255f + 0.5f, 0f, 255f);
            }
        }

        /// <summary>Writes the strip's pixels from its start into <paramref name="pixels"/>, as <see cref="Write"/> does for
        /// each, at the one fraction <paramref name="t"/>.</summary>
        public void WriteRun(Span<byte> pixels, float t)
        {
            var round = new Vector4(0.5f);
            var ceiling = new Vector4(255f);
            // This stops at whichever is shorter, the target or the strip, so a run never writes
            // past either.
            for (var i = 0; i + 3 < pixels.Length && i + 3 < _sharp.Length; i += 4)
            {
                var sharp = new Vector4(_sharp[i], _sharp[i + 1], _sharp[i + 2], _sharp[i + 3]);
                var soft = new Vector4(_soft[i], _soft[i + 1], _soft[i + 2], _soft[i + 3]);
                var value = Vector4.Clamp((sharp + (soft - sharp) * t) * 255f + round, Vector4.Zero, ceiling);
                pixels[i] = (byte)value.X;
                pixels[i + 1] = (byte)value.Y;
                pixels[i + 2] = (byte)value.Z;
                pixels[i + 3] = (byte)value.W;
            }
        }

        /// <summary>A sliding-window average with the radius a Gaussian's edges would be read at: what falls off the ends is
        /// treated as what the ends are.</summary>
        private static void BoxBlur(float[] values, float[] scratch, int count, int radius)
        {
            var span = radius * 2 + 1;
            for (var c = 0; c < 4; c++)
            {
                float sum = 0;
                for (var i = -radius; i <= radius; i++)
                {
                    // Indices past either end are clamped, so the end pixels count again for every
                    // tap that falls off.
                    sum += values[Math.Clamp(i, 0, count - 1) * 4 + c];
                }
                for (var i = 0; i < count; i++)
                {
                    scratch[i * 4 + c] = sum / span;
                    // The window slides by adding the pixel coming in and dropping the one going
                    // out, so each pass costs linear time whatever the radius.
                    sum += values[Math.Min(i + radius + 1, count - 1) * 4 + c]
                        - values[Math.Max(i - radius, 0) * 4 + c];
                }
            }
            Array.Copy(scratch, values, values.Length);
        }
    }

    private static Outline FitOutline(LoupeLensShape shape)
    {
        // Fewer harmonics smooth the fitted shape, more keep sharp features; a harmonic count
        // reuses MaximumSamples only as a number.
        var harmonics = shape switch
        {
            LoupeLensShape.Round => 0,
            LoupeLensShape.Squircle => MaximumSamples,
            LoupeLensShape.Diamond => 24,
            LoupeLensShape.Flower => 40,
            _ => MaximumHarmonics,
        };
        var samples = GlassDropletLens.ShapeRadii(shape);
        var count = samples.Length;
        var a0 = samples.Average();

        // Always full length, because the shader's uHarm array has 48 slots; terms past the
        // shape's own count stay zero.
        var terms = new float[MaximumHarmonics * 2];
        for (var k = 1; k <= harmonics; k++)
        {
            // The samples are at equal angles, so each Fourier coefficient is their projection onto that harmonic, scaled 2/count.
            double cosine = 0, sine = 0;
            for (var i = 0; i < count; i++)
            {
                // Sample i lies at angle i·tau/count starting from -pi, which has to match the
                // angles ShapeRadii measured its samples at.
                var angle = i * Math.Tau / count - Math.PI;
                cosine += samples[i] * Math.Cos(k * angle);
                sine += samples[i] * Math.Sin(k * angle);
            }
            terms[(k - 1) * 2] = (float)(cosine * 2 / count);
            terms[(k - 1) * 2 + 1] = (float)(sine * 2 / count);
        }
        // Round ignores the sampled mean and uses exactly 1, so the ellipse in OutlinePath has
        // exactly the lens radii.
        return new Outline(harmonics == 0 ? 1f : (float)a0, terms, harmonics);
    }

    /// <summary>
    /// The shader is compiled once on first use. A compile failure throws with the runtime's error
    /// text, not a null effect.
    /// </summary>
    private static readonly Lazy<SKRuntimeEffect> Effect = new(() =>
        SKRuntimeEffect.CreateShader(Source, out var errors)
        ?? throw new InvalidOperationException($"The Aero Bubble shader did not compile: {errors}"));

    /// <summary>One position of a lens: where its outline sits, the point of the picture it shows, and how far a held-back
    /// glass's magnified point lies from its centre.</summary>
    public readonly record struct Sample(SKPoint Center, SKPoint Spot, SKPoint Held = default);

    /// <summary>A detail copy of the picture the shader samples, with the scale and offset that map a frame coordinate
    /// into it.</summary>
    public readonly record struct Detail(SKImage Image, float Scale, SKPoint Offset);

    /// <summary>What draws each sample: the colours, border, shadow and feather put into the shader.</summary>
    public readonly record struct Look(float Chromatic, uint TintBgra, float BorderPixels, uint BorderBgra,
        float ShadowAlpha, float ShadowSigma, float ShadowDrop, float FeatherPixels)
    {
        // The rim band's width as a fraction of the radius.
        public float Band { get; init; }

        // How much of the glass's milky lift towards white shows: 0 none, 1 all.
        public float Veil { get; init; } = 1;

        // The look for a lens of these radii; the shadow grows with the smaller one.
        public static Look Create(float radiusX, float radiusY, float chromatic, uint tintBgra,
            float borderPixels, uint borderBgra, int shadowLevel, float featherPixels)
        {
            // Despite its name this holds the smaller radius, which the shadow size scales with.
            var radiusXScaledToOne = Math.Min(radiusX, radiusY);
            // For example, level 2 with a smaller radius of 100 gives alpha 0.32, sigma 14 and a
            // drop of 8 pixels.
            var (shadowAlpha, shadowSigma, shadowDrop) = shadowLevel switch
            {
                <= 0 => (0f, 0f, 0f),
                1 => (.07f, radiusXScaledToOne * .07f + 1, radiusXScaledToOne * .02f + 1),
                _ => (.32f, radiusXScaledToOne * .12f + 2, radiusXScaledToOne * .06f + 2),
            };
            return new Look(Math.Clamp(chromatic, 0f, 1f), tintBgra, Math.Max(0f, borderPixels), borderBgra,
                shadowAlpha, shadowSigma, shadowDrop, Math.Max(0f, featherPixels));
        }

        /// <summary>How far past the outline what is drawn reaches: the shadow's drop and blur, and two pixels.</summary>
        public float Margin => ShadowAlpha > 0 ? ShadowDrop + ShadowSigma * 2.5f + 2f : 2f;
    }

    /// <summary>A rounded box outside which the glass is cut off, in screen pixels.</summary>
    public readonly record struct Cut(SKRect Box, float CornerRadius);

    /// <summary>One lens to draw: where its outline sits, its radii and shape, all in screen pixels, and its opacity from
    /// 0 to 1.</summary>
    public readonly record struct Cutout(SKPoint Center, float RadiusX, float RadiusY,
        LoupeLensShape Shape, float Opacity);
}
