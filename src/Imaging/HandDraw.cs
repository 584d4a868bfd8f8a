/*
 * Immutable values: scene lighting with a ground point, light height and diagonal, plus a text
 * caret's x, top and height.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal readonly record struct AnnotationSceneLight(
    SceneLighting Lighting,
    double GroundX,
    double GroundY,
    double LightHeight,
    double Diagonal);

internal readonly record struct TextCaretGeometry(double X, double Top, double Height);
