/*
 * Immutable records describe text styling: a top and bottom colour pair plus four layer kinds
 * (shadow, extrusion, stroke and glow), with each colour held as a uint.
 */
namespace GaldaVio.Core;

internal sealed record TextEffectGradient(uint TopBgra, uint BottomBgra);

/// <summary>
/// The four layer records derive from this base, so each carries an init-only Accent flag that is
/// set through an object initializer or a with-expression.
/// </summary>
internal abstract record TextEffectLayer
{
    public bool Accent { get; init; }
}

internal sealed record TextEffectShadowLayer(
    float OffsetX,
    float OffsetY,
    float Blur,
    uint Bgra,
    float Spread = 0f) : TextEffectLayer;

internal sealed record TextEffectExtrusionLayer(
    float Depth,
    float AngleDegrees,
    float NearShade,
    float FarShade,
    uint Bgra = 0,
    float EdgeWidth = 0f,
    uint EdgeBgra = 0,
    uint RimBgra = 0) : TextEffectLayer;

internal sealed record TextEffectStrokeLayer(
    float Width,
    uint Bgra,
    bool Inner = false) : TextEffectLayer;

internal sealed record TextEffectGlowLayer(
    float Radius,
    uint Bgra,
    float StrokeWidth = 0f,
    bool Hollow = false) : TextEffectLayer;
