using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// A composed card kept between renders, with every input it was composed from, so an unchanged
/// document and recipe reuse it instead of composing it again.
/// </summary>
internal sealed record HeldAnnotatedCard(
    AcquiredFrame Original,
    ImagePixelRect Crop,
    AnnotationObject[] Objects,
    CanvasVisualStyle Style,
    ExportRecipe Recipe,
    AnnotationCompositor.AnnotatedCard Card);
