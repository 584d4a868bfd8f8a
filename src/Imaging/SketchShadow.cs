/*
 * An immutable value holding a shadow's offsets, Sigma and Opacity, compared by value.
 */
namespace GaldaVio.Imaging;

using GaldaVio.Core;

internal readonly record struct SketchShadow(float OffsetX, float OffsetY, float Sigma, float Opacity);
