/*
 * Flat block of parameters for a glass effect: output, input and canvas sizes, texel steps, base
 * color, lighting and frost settings, and tile and hole counts.
 */
namespace GaldaVio.Windows;

internal struct GlassParams
{
    public float OutputWidth;
    public float OutputHeight;
    public float InputWidth;
    public float InputHeight;
    public float InputTexelX;
    public float InputTexelY;
    public float OriginX;
    public float OriginY;
    public float BaseR;
    public float BaseG;
    public float BaseB;
    public float BaseA;
    public float Dark;
    public float Vibrance;
    public float SlabLimit;
    public float Scale;
    public float LightX;
    public float LightY;
    public float Margin;
    public uint TileColumns;
    public float FrostTexelX;
    public float FrostTexelY;
    public float SoftTexelX;
    public float SoftTexelY;
    public float FrostLimitX;
    public float FrostLimitY;
    public float SoftLimitX;
    public float SoftLimitY;
    public float CanvasX;
    public float CanvasY;
    public float CanvasWidth;
    public float CanvasHeight;
    public float FrostDiv;
    public float SoftDiv;
    public uint HoleCount;
    /// <summary>
    /// Every field is 4 bytes and the struct uses the default sequential layout, so its 36 fields
    /// fill 144 bytes, nine 16-byte rows. Reordering or inserting a field moves every later offset.
    /// </summary>
    public uint Reserved;
}
