/*
 * A named canvas style with an optional background image, displayed by its name.
 */
namespace GaldaVio.Core;

internal sealed record CanvasStylePreset(
    string Name,
    CanvasVisualStyle Style,
    string? BackgroundImagePath = null)
{
    public override string ToString() => Name;
}
