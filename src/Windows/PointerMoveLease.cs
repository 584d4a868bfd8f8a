using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The pointer position of one move resolved onto the tilted scene: <c>scene</c> is false when
/// the point missed the plane, in which case <c>scenePoint</c> means nothing.
/// </summary>
internal struct PointerMoveLease
{
    public bool scene;
    public AnnotationPoint scenePoint;
}
