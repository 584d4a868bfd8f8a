// Live glass compute passes (GlassWindowRenderer). To be compiled with fxc, cs_5_0, into
// AeroGlassGpu.Extract.cso, .Down.cso, .Up.cso and .Compose.cso (one per entry point), which
// GlassDevice loads as embedded resources by those name endings. Wine's d3dcompiler_47 cannot
// compile compute shaders, so the bytecode is not built here.
// Slots: t0 source, t1 frost, t2 window content (premultiplied BGRA), t3 panes, u0 output,
// u1 change flags, b0 GlassParams (same field order as GlassParams.cs), s0 clamp sampler.

cbuffer GlassParams : register(b0)
{
    float2 OutputSize;
    float2 InputSize;
    float2 InputTexel;
    float2 Origin;
    float4 Base;
    float Dark;
    float Vibrance;
    float SlabLimit;
    float Scale;
    float2 Light;
    float Margin;
    uint TileColumns;
    float2 FrostTexel;
    float2 SoftTexel;
    float2 FrostLimit;
    float2 SoftLimit;
    float4 Canvas;
    float FrostDiv;
    float SoftDiv;
    uint HoleCount;
    uint Reserved;
};

Texture2D<float4> Source : register(t0);
Texture2D<float4> Frost : register(t1);
Texture2D<float4> Content : register(t2);
// GlassPaneData, field for field.
struct Pane
{
    float4 Rect;
    float4 Tint;
    float Radius, Edge, Bend, Disperse, Rim, Shadow, ShadowSize;
    float Limit, Lift, Reserved0, Reserved1, Reserved2;
    float4 Clip;
};

StructuredBuffer<Pane> Panes : register(t3);
RWTexture2D<float4> Output : register(u0);
RWByteAddressBuffer Changed : register(u1);
SamplerState Clamp : register(s0);

// The desktop under the window, at window size.
[numthreads(8, 8, 1)]
void Extract(uint3 id : SV_DispatchThreadID)
{
    if (any(id.xy >= (uint2)OutputSize)) return;
    float2 uv = (Origin + id.xy + 0.5) * InputTexel;
    Output[id.xy] = float4(Source.SampleLevel(Clamp, uv, 0).rgb, 1);
}

// Dual-filter downsample: the centre four times and the four diagonal half texels.
[numthreads(8, 8, 1)]
void Down(uint3 id : SV_DispatchThreadID)
{
    float2 size = FrostLimit * 0.5;
    if (any(id.xy >= (uint2)ceil(size))) return;
    float2 uv = (id.xy * 2 + 1) * FrostTexel;
    float2 h = FrostTexel;
    float4 sum = Source.SampleLevel(Clamp, uv, 0) * 4;
    sum += Source.SampleLevel(Clamp, uv + float2(-h.x, -h.y), 0);
    sum += Source.SampleLevel(Clamp, uv + float2(h.x, -h.y), 0);
    sum += Source.SampleLevel(Clamp, uv + float2(-h.x, h.y), 0);
    sum += Source.SampleLevel(Clamp, uv + float2(h.x, h.y), 0);
    Output[id.xy] = sum * 0.125;
}

// Dual-filter upsample from the coarser level, with a little of the finer level kept.
[numthreads(8, 8, 1)]
void Up(uint3 id : SV_DispatchThreadID)
{
    if (any(id.xy >= (uint2)SoftLimit)) return;
    float2 uv = (id.xy + 0.5) * SoftTexel;
    float2 h = FrostTexel * 0.5;
    float4 sum = Source.SampleLevel(Clamp, uv + float2(-h.x * 2, 0), 0);
    sum += Source.SampleLevel(Clamp, uv + float2(-h.x, h.y), 0) * 2;
    sum += Source.SampleLevel(Clamp, uv + float2(0, h.y * 2), 0);
    sum += Source.SampleLevel(Clamp, uv + float2(h.x, h.y), 0) * 2;
    sum += Source.SampleLevel(Clamp, uv + float2(h.x * 2, 0), 0);
    sum += Source.SampleLevel(Clamp, uv + float2(h.x, -h.y), 0) * 2;
    sum += Source.SampleLevel(Clamp, uv + float2(0, -h.y * 2), 0);
    sum += Source.SampleLevel(Clamp, uv + float2(-h.x, -h.y), 0) * 2;
    float4 coarse = sum / 12;
    float4 fine = Frost.SampleLevel(Clamp, uv, 0);
    Output[id.xy] = lerp(coarse, fine, 0.15);
}

float RoundedRectDistance(float2 p, float4 rect, float radius)
{
    float2 centre = rect.xy + rect.zw * 0.5;
    float2 q = abs(p - centre) - rect.zw * 0.5 + radius;
    return length(max(q, 0)) + min(max(q.x, q.y), 0) - radius;
}

float3 Saturate(float3 colour, float amount)
{
    float luma = dot(colour, float3(0.2126, 0.7152, 0.0722));
    return saturate(lerp(luma.xxx, colour, amount));
}

// The window: frost washed with the base colour, each pane tinted with a rim line, and the
// window's painted content over all of it.
[numthreads(8, 8, 1)]
void Compose(uint3 id : SV_DispatchThreadID)
{
    if (any(id.xy >= (uint2)OutputSize)) return;
    float2 p = id.xy + 0.5;
    float3 frost = Saturate(Frost.SampleLevel(Clamp, p / OutputSize, 0).rgb, Vibrance);
    frost *= lerp(1.0, 0.82, Dark);
    float3 colour = lerp(frost, Base.rgb, Base.a);
    for (uint index = 0; index < HoleCount; index++)
    {
        Pane pane = Panes[index];
        float4 rect = pane.Rect;
        float4 tint = pane.Tint;
        float4 clip = pane.Clip;
        if (clip.z > clip.x && (p.x < clip.x || p.y < clip.y || p.x >= clip.z || p.y >= clip.w))
            continue;
        float radius = min(pane.Radius, min(rect.z, rect.w) * 0.5);
        float distance = RoundedRectDistance(p, rect, radius);
        float coverage = saturate(0.5 - distance);
        if (coverage <= 0) continue;
        float3 tinted = lerp(frost, tint.rgb, tint.a);
        // The rim: a one-pixel line just inside the edge, lighter towards the light.
        float rim = saturate(1 - abs(distance + Scale) / max(Scale, 1)) * pane.Rim;
        float facing = saturate(0.5 + dot(normalize(p - (rect.xy + rect.zw * 0.5) + 0.0001), -normalize(Light + 0.0001)) * 0.5);
        tinted += rim * lerp(0.04, 0.12, facing);
        colour = lerp(colour, saturate(tinted), coverage);
    }

    float4 content = Content.Load(int3(id.xy, 0));
    colour = content.rgb + colour * (1 - content.a);
    Output[id.xy] = float4(colour, 1);
    if (id.x == 0 && id.y == 0) Changed.Store(0, 1);
}
