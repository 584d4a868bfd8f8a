using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// The cross-clip transitions as Skia runtime-effect shaders. Every shader shares <see cref="Prelude"/>'s uniforms
/// and helpers; each is compiled once, on first use, and a compile error throws.
/// </summary>
internal static class TransitionShaders
{
    // res / p / dir / feather / amount / focal / mode, c0..c2, ma/da (what A looks like: mean + spread), mb/db (B),
    // A and B as image shaders. Mixes go through an approximate linear light (mixLin).
    private const string Prelude = """
        uniform shader a;
        uniform shader b;
        uniform float2 res;
        uniform float p;
        uniform float2 dir;
        uniform float feather;
        uniform float amount;
        uniform float2 focal;
        uniform float mode;
        uniform float4 c0;
        uniform float4 c1;
        uniform float4 c2;
        uniform float4 ma;
        uniform float4 da;
        uniform float4 mb;
        uniform float4 db;

        float4 A(float2 uv) { return float4(a.eval(uv * res)); }
        float4 B(float2 uv) { return float4(b.eval(uv * res)); }
        float3 lin(float3 c) { return c * (c * (c * 0.305306011 + 0.682171111) + 0.012522878); }
        float3 gam(float3 c) { return max(1.055 * pow(max(c, float3(0.0)), float3(0.416666667)) - 0.055, float3(0.0)); }
        float4 mixLin(float4 x, float4 y, float t) { return float4(gam(mix(lin(x.rgb), lin(y.rgb), t)), mix(x.a, y.a, t)); }
        float axis(float2 uv, float2 d) { return dot(uv - 0.5, d) / max(abs(d.x) + abs(d.y), 0.0001) + 0.5; }
        float bell(float t) { return sin(3.14159265 * clamp(t, 0.0, 1.0)); }
        float soft(float edge, float f, float s) { return smoothstep(edge + f, edge - f, s); }
        // Push / whip seam: the incoming frame trails the outgoing one along dir.
        float4 pushAt(float2 uv, float t) {
            float s = dot(uv - 0.5, dir);
            return s <= t - 0.5 ? B(uv - dir * (t - 1.0)) : A(uv - dir * t);
        }
        """;

    /// <summary>
    /// Every body is appended to the shared Prelude, so its uniforms and helpers are in scope, and
    /// error positions count from the Prelude's start. ExecutionAndPublication lets only one thread
    /// run the compile. A failure surfaces from .Value as an InvalidOperationException carrying
    /// Skia's message, and Lazy keeps rethrowing it on later reads. Inside the Prelude, uv is the
    /// pixel position divided by res, so A and B sample in 0–1 coordinates. lin is a cubic
    /// approximation of the sRGB-to-linear curve and gam roughly inverts it with exponent 1/2.4.
    /// axis projects onto dir and divides by |dir.x| + |dir.y|, so a horizontal dir gives uv.x
    /// directly and the result runs 0–1 across the frame. soft returns 1 where s is below edge − f
    /// and 0 above edge + f, so the region behind a moving edge already shows B. pushAt draws B
    /// offset one full frame behind A along dir, so the two frames stay butted together at the
    /// seam.
    /// </summary>
    private static Lazy<SKRuntimeEffect> Compile(string body) => new(() =>
        SKRuntimeEffect.CreateShader(Prelude + "\n" + body, out var error)
            ?? throw new InvalidOperationException("Transition shader failed to compile: " + error),
        LazyThreadSafetyMode.ExecutionAndPublication);

    // A straight edge sweeping along dir with a feathered border.
    public static readonly Lazy<SKRuntimeEffect> FeatheredWipe = Compile("""
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float f = max(feather, 0.6 / max(res.x, res.y));
            float m = soft(mix(-f, 1.0 + f, p), f, axis(uv, dir));
            return half4(mixLin(A(uv), B(uv), m));
        }
        """);

    /// <summary>
    /// A straight dissolve, but in approximate linear light. Example: black into white at p = 0.5
    /// averages linear values to 0.5, which gam turns into about 0.735 rather than the 0.5 of an
    /// sRGB average, so the midpoint does not dip dark.
    /// </summary>
    public static readonly Lazy<SKRuntimeEffect> Crossfade = Compile("""
        half4 main(float2 xy) { float2 uv = xy / res; return half4(mixLin(A(uv), B(uv), p)); }
        """);

    // Push / whip: both frames travel along dir and meet at the seam, smeared along dir; whip (mode > 0.5)
    // smears harder, and the smear swells mid-flight.
    public static readonly Lazy<SKRuntimeEffect> Push = Compile("""
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float spread = (mode > 0.5 ? 0.06 + 0.22 * amount : 0.02 + 0.03 * amount) * bell(p);
            float4 sum = float4(0.0);
            for (int i = 0; i < 16; i++) {
                float k = (float(i) / 15.0 - 0.5) * spread;
                sum += pushAt(uv + dir * k, p);
            }
            return half4(sum / 16.0);
        }
        """);

    /// <summary>
    /// The first half fades A into c0 and the second half fades c0 into B. Both branches return
    /// exactly c0 at p = 0.5, so there is no jump at the switch. c0's alpha is blended like any
    /// other channel, so an opaque dip needs c0.a = 1.
    /// </summary>
    public static readonly Lazy<SKRuntimeEffect> DipToColor = Compile("""
        half4 main(float2 xy) {
            float2 uv = xy / res;
            return p < 0.5
                ? half4(mixLin(A(uv), c0, smoothstep(0.0, 0.5, p)))
                : half4(mixLin(c0, B(uv), smoothstep(0.5, 1.0, p)));
        }
        """);

    // Zoom / spin: A scales (and, for |mode| > 1.5, turns) about focal while B settles in from the opposite scale,
    // each blurred with a tap loop; mode 1 zooms out. The two frames cross around the midpoint.
    public static readonly Lazy<SKRuntimeEffect> Zoom = Compile(
        """
        float4 zoomSample(float2 uv, float z, float angle, float useB) {
            float2 aspect = float2(res.x / res.y, 1.0);
            float2 q = (uv - focal) * aspect;
            float cs = cos(angle);
            float sn = sin(angle);
            q = float2(q.x * cs - q.y * sn, q.x * sn + q.y * cs) / z;
            float2 s = focal + q / aspect;
            return useB > 0.5 ? B(s) : A(s);
        }
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float k = 1.0 + 3.0 * amount;
            float spin = abs(mode) > 1.5 ? sign(mode) * 0.9 * (0.35 + amount) : 0.0;
            float zoomOut = abs(mode - 1.0) < 0.5 ? 1.0 : 0.0;
            float h = smoothstep(0.0, 0.5, p);
            float g = smoothstep(0.5, 1.0, p);
            float zA = zoomOut > 0.5 ? mix(1.0, 1.0 / k, h * h) : mix(1.0, k, h * h);
            float zB = zoomOut > 0.5 ? mix(k, 1.0, 1.0 - (1.0 - g) * (1.0 - g)) : mix(1.0 / k, 1.0, 1.0 - (1.0 - g) * (1.0 - g));
            float rA = spin * h * h;
            float rB = -spin * (1.0 - g) * (1.0 - g);
            float blur = (0.05 + 0.3 * amount) * bell(p);
            float mixB = smoothstep(0.44, 0.56, p);
            float4 sumA = float4(0.0);
            float4 sumB = float4(0.0);
            for (int i = 0; i < 14; i++) {
                float t = float(i) / 13.0 - 0.5;
                float zoomStep = 1.0 + blur * t * (spin != 0.0 ? 0.4 : 1.0);
                float turn = spin != 0.0 ? blur * t * 0.6 * sign(spin) : 0.0;
                if (mixB < 1.0) sumA += zoomSample(uv, zA * zoomStep, rA + turn, 0.0);
                if (mixB > 0.0) sumB += zoomSample(uv, zB * zoomStep, rB + turn, 1.0);
            }
            return half4(mixLin(sumA / 14.0, sumB / 14.0, mixB));
        }
        """);

    // Lens: a bulge that swells mid-transition over the push seam, blurred along dir, with a chromatic split
    // that scales with the bulge.
    public static readonly Lazy<SKRuntimeEffect> Lens = Compile("""
        float2 bulge(float2 uv, float k) {
            float2 aspect = float2(res.x / res.y, 1.0);
            float2 c = (uv - 0.5) * aspect;
            float r2 = dot(c, c);
            return 0.5 + c * (1.0 + k * (r2 * 1.6 - 0.45)) / aspect;
        }
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float b = bell(p);
            float k = (0.2 + 0.6 * amount) * b;
            float spread = (0.03 + 0.12 * amount) * b;
            float split = 0.05 * k;
            float3 sum = float3(0.0);
            float alpha = 0.0;
            for (int i = 0; i < 12; i++) {
                float t = (float(i) / 11.0 - 0.5) * spread;
                float2 base = uv + dir * t;
                float4 g = pushAt(bulge(base, k), p);
                sum += float3(pushAt(bulge(base, k * (1.0 + split * 4.0)), p).r, g.g, pushAt(bulge(base, k * (1.0 - split * 4.0)), p).b);
                alpha += g.a;
            }
            return half4(float4(sum / 12.0, alpha / 12.0));
        }
        """);

    // Iris: soft-edged circle growing from focal
    public static readonly Lazy<SKRuntimeEffect> Iris = Compile("""
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float2 aspect = float2(res.x / res.y, 1.0);
            float2 q = (uv - focal) * aspect;
            float far = length(max(focal, 1.0 - focal) * aspect);
            float f = max(feather, 0.6 / res.y) * far;
            float m = soft(mix(-f, far + f, p), f, length(q));
            return half4(mixLin(A(uv), B(uv), m));
        }
        """);

    // Slide: the incoming frame slides in along dir over the outgoing one, which pans a little and darkens,
    // with a shadow falling just ahead of the incoming frame's edge.
    public static readonly Lazy<SKRuntimeEffect> Slide = Compile("""
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float s = dot(uv - 0.5, dir);
            float inside = (p - 0.5) - s;
            if (inside >= 0.0) return half4(B(uv - dir * (p - 1.0)));
            float4 under = A(uv - dir * p * 0.3);
            float shade = 1.0 - 0.3 * p - 0.4 * exp(inside * 28.0) * bell(p);
            return half4(float4(under.rgb * shade, under.a));
        }
        """);

    // Shutter / split: A parts into two soft-edged doors moving apart along dir, exposing B beneath
    public static readonly Lazy<SKRuntimeEffect> Split = Compile("""
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float s = dot(uv - 0.5, dir);
            float f = max(feather, 0.6 / max(res.x, res.y));
            float m = soft(mix(-f, 1.0 + f, p), f, abs(s) * 2.0);
            float4 door = A(uv - dir * sign(s) * p * 0.5);
            return half4(mixLin(door, B(uv), m));
        }
        """);

    // Blinds: the wipe staggered across stripes along dir; the stripe count follows amount.
    public static readonly Lazy<SKRuntimeEffect> Blinds = Compile("""
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float n = floor(4.0 + amount * 12.0 + 0.5);
            float s = axis(uv, dir) * n;
            float stagger = floor(s) / n * 0.35;
            float q = clamp((p - stagger) / 0.65, 0.0, 1.0);
            float f = max(feather, 0.6 * n / max(res.x, res.y));
            float m = soft(mix(-f, 1.0 + f, q), f, fract(s));
            return half4(mixLin(A(uv), B(uv), m));
        }
        """);

    // Light leak: three glows in the palette colours sweep across and screen over the two frames while they
    // dissolve into each other; mode sets the drift phase.
    public static readonly Lazy<SKRuntimeEffect> LightLeak = Compile("""
        float3 blob(float2 uv, float2 centre, float radius, float3 color) {
            float2 d = (uv - centre) * float2(res.x / res.y, 1.0);
            return color * exp(-dot(d, d) / (radius * radius));
        }
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float4 base = mixLin(A(uv), B(uv), smoothstep(0.3, 0.7, p));
            float b = bell(p);
            float drift = mode * 0.37;
            float3 glow = blob(uv, float2(mix(-0.2, 1.1, p), 0.25 + 0.1 * sin(drift)), 0.55, c0.rgb)
                + blob(uv, float2(mix(1.2, 0.1, p), 0.7 + 0.1 * cos(drift)), 0.5, c1.rgb)
                + blob(uv, float2(mix(0.2, 0.9, p), 0.5), 0.35, c2.rgb);
            glow = clamp(glow * b * (0.4 + 1.1 * amount), 0.0, 1.0);
            return half4(float4(1.0 - (1.0 - base.rgb) * (1.0 - glow), base.a));
        }
        """);

    // Color shapes: the three palette colours and then B sweep over A in turn, staggered, each layer casting a
    // soft shadow just ahead of its edge. Shape 0 = linear along dir, 1 = radial (focal), 2 = diamond,
    // 3 = distance to the diagonals through focal.
    public static readonly Lazy<SKRuntimeEffect> ColorShapes = Compile(
        """
        float shapeField(float2 uv) {
            float2 aspect = float2(res.x / res.y, 1.0);
            if (mode < 0.5) {
                float2 d = normalize(dir + float2(-dir.y, dir.x) * 0.45);
                float2 q = (uv - 0.5) * aspect;
                float reach = 0.5 * (abs(d.x) * aspect.x + abs(d.y));
                return dot(q, d) / (2.0 * reach) + 0.5;
            }
            float2 q = (uv - focal) * aspect;
            float2 far = max(focal, 1.0 - focal) * aspect;
            if (mode < 1.5) return length(q) / length(far);
            if (mode < 2.5) return (abs(q.x) + abs(q.y)) / (far.x + far.y);
            return min(abs(q.x - q.y), abs(q.x + q.y)) * 1.41421356 / max(far.x + far.y, 0.0001);
        }
        float layerEdge(float k, float f) {
            float delay = 0.1;
            float q = clamp((p - k * delay) / (1.0 - 3.0 * delay), 0.0, 1.0);
            return mix(-f - 0.06, 1.0 + f + 0.02, q);
        }
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float s = shapeField(uv);
            float f = max(feather * 0.5, 0.7 / max(res.x, res.y));
            float4 color = A(uv);
            for (int i = 0; i < 4; i++) {
                float k = float(i);
                float edge = layerEdge(k, f);
                float cover = soft(edge, f, s);
                float shadow = smoothstep(edge + 0.035, edge, s) * (1.0 - cover) * 0.28;
                color = float4(color.rgb * (1.0 - shadow), color.a);
                float4 layer = i == 0 ? c0 : i == 1 ? c1 : i == 2 ? c2 : B(uv);
                color = mix(color, layer, cover);
            }
            return half4(color);
        }
        """);

    // Color match: each frame is regraded toward the other's mean and spread (ma/da, mb/db) while they cross, by
    // an amount that follows amount; the mix is biased by B's luminance so its bright parts arrive first, and
    // blends in linear light.
    public static readonly Lazy<SKRuntimeEffect> ColorMatch = Compile("""
        // Brightness follows the other clip's exposure and contrast; its colour cast is added to the mid-tones only,
        // so whites and blacks stay neutral (a white card must not turn cyan on the way to a blue scene).
        float3 regrade(float3 c, float3 fromMean, float3 fromSpread, float3 toMean, float3 toSpread) {
            float3 w = float3(0.2126, 0.7152, 0.0722);
            float l = dot(c, w);
            float fromL = dot(fromMean, w);
            float toL = dot(toMean, w);
            float ratio = clamp(dot(toSpread, w) / max(dot(fromSpread, w), 0.03), 0.75, 1.35);
            float nl = clamp((l - fromL) * ratio + toL, 0.0, 1.0);
            float mid = smoothstep(0.02, 0.3, nl) * (1.0 - smoothstep(0.65, 0.95, nl));
            float3 tint = (toMean - toL) - (fromMean - fromL);
            return clamp(c - l + nl + tint * mid, 0.0, 1.0);
        }
        half4 main(float2 xy) {
            float2 uv = xy / res;
            float4 x = A(uv);
            float4 y = B(uv);
            float3 xs = x.a > 0.0 ? x.rgb / x.a : x.rgb;
            float3 ys = y.a > 0.0 ? y.rgb / y.a : y.rgb;
            float toward = smoothstep(0.0, 0.62, p) * amount * 0.6;
            float from = (1.0 - smoothstep(0.38, 1.0, p)) * amount * 0.6;
            float3 xg = mix(xs, regrade(xs, ma.rgb, da.rgb, mb.rgb, db.rgb), toward);
            float3 yg = mix(ys, regrade(ys, mb.rgb, db.rgb, ma.rgb, da.rgb), from);
            float luma = dot(yg, float3(0.2126, 0.7152, 0.0722));
            float m = smoothstep(0.0, 1.0, (p - 0.5) * 2.4 + (luma - 0.5) * 0.9 + 0.5);
            m = clamp(m + smoothstep(0.85, 1.0, p), 0.0, 1.0) * smoothstep(0.0, 0.08, p);
            float3 rgb = gam(mix(lin(xg), lin(yg), m));
            float alpha = mix(x.a, y.a, m);
            return half4(float4(rgb * alpha, alpha));
        }
        """);
}
