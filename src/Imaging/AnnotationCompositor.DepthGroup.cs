/*
 * Private compositor types: annotation objects grouped at one depth with their layer shadow, and a
 * two-level render quality.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    private sealed record DepthGroup(double Depth, List<AnnotationObject> Objects, Tilt3DLayerShadow Shadow);


    private enum RenderQuality
    {
        Final,
        InteractionPreview
    }
}
