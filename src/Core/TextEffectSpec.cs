namespace GaldaVio.Core;

/// <summary>
/// Outer outline ring around the text block, with optional outline and shadow colours and offsets.
/// </summary>
internal sealed record TextEffectLabelLayer(uint Bgra, float PadX, float PadY, float Radius, float AngleDegrees,
    uint OutlineBgra = 0u, float OutlineWidth = 0f, uint ShadowBgra = 0u, float ShadowOffsetX = 0f,
    float ShadowOffsetY = 0f, bool PerLine = true) : TextEffectLayer;

/// <summary>
/// Inner fill of the text block. Carries no parameters.
/// </summary>
internal sealed record TextEffectFillLayer : TextEffectLayer;

/// <summary>
/// Bevel with a highlight and a shadow colour.
/// </summary>
internal sealed record TextEffectBevelLayer(float Size, uint HighlightBgra, uint ShadowBgra) : TextEffectLayer;

/// <summary>
/// Gloss sheen with a coverage, a colour and a number of glints.
/// </summary>
internal sealed record TextEffectGlossLayer(float Coverage, uint Bgra, int Glints) : TextEffectLayer;

/// <summary>
/// Grain texture with a single strength.
/// </summary>
internal sealed record TextEffectGrainLayer(float Amount) : TextEffectLayer;

/// <summary>
/// Blob-like clouds with radius, spacing, colour, shade colour and jitter.
/// </summary>
internal sealed record TextEffectBlobLayer(float Radius, float Spacing, uint Bgra, uint ShadeBgra, float Jitter) : TextEffectLayer;
