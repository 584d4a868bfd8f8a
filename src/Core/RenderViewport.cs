/*
 * Render target size in pixels with per-axis float scale and offset.
 */
namespace GaldaVio.Core;

internal readonly record struct RenderViewport(
    int Width,
    int Height,
    float ScaleX,
    float ScaleY,
    float OffsetX,
    float OffsetY);
