/*
 * Readonly value holding crop bounds, annotation objects and canvas style.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal readonly record struct EditorSnapshot(
    ImagePixelRect CropBounds,
    IReadOnlyList<AnnotationObject> Objects,
    CanvasVisualStyle CanvasStyle);
