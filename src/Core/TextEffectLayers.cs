/*
 * Declares immutable layer records deriving from TextEffectLayer: echo copies, a two-colour split
 * with optional slicing, and a knockout layer with no settings.
 */
namespace GaldaVio.Core;

internal sealed record TextEffectEchoLayer(
    int Copies,
    float Spacing,
    float AngleDegrees,
    uint Bgra,
    float NearAlpha,
    float FarAlpha,
    float StrokeWidth = 0f) : TextEffectLayer;

/// <summary>
/// Slices and SliceShift default to zero when omitted.
/// </summary>
internal sealed record TextEffectSplitLayer(
    float Offset,
    float AngleDegrees,
    uint FirstBgra,
    uint SecondBgra,
    int Slices = 0,
    float SliceShift = 0f) : TextEffectLayer;

internal sealed record TextEffectKnockoutLayer() : TextEffectLayer;
