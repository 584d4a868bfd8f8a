using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>The layers one pointer move hit-tests against, topmost last.</summary>
internal struct PointerMoveScope
{
    public IReadOnlyList<AnnotationObject> objects;
}
