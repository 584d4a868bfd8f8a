/*
 * Value types that describe one frame's resolved perspective. They hold rectangles, depth-offset
 * layers, shadow transforms and a projection record. The projection record carries the
 * plate-to-output matrix, the fit scale, the projected bounds and the settings used.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace GaldaVio.Core;

internal readonly record struct Tilt3DRect(double Left, double Top, double Width, double Height);
internal readonly record struct Tilt3DLayer(Tilt3DRect PlateRect, double DepthPixels, Tilt3DLayerShadow Shadow = default);
internal readonly record struct Tilt3DShadow(Matrix4x4 SilhouetteToOutput, double BlurSigmaPixels, double Opacity);

/// <summary>
/// The resolved perspective for one frame.
/// </summary>
internal sealed record Tilt3DProjection(
    Matrix4x4 PlateToOutput,
    double FitScale,
    Tilt3DRect ProjectedBounds,
    Tilt3DShadow? PlateShadow,
    Tilt3DSettings Settings)
{
    internal double PlateDiagonal { get; init; }
    internal Tilt3DRect PlateContent { get; init; }
    /// <summary>
    /// When the initializer does not set them, both shadow scales default to 1.0 and both matrices
    /// to identity.
    /// </summary>
    internal double ShadowBlurScale { get; init; } = 1.0;
    internal double ShadowOpacityScale { get; init; } = 1.0;
    internal Matrix4x4 Rotation { get; init; } = Matrix4x4.Identity;
    internal Matrix4x4 WorldToOutput { get; init; } = Matrix4x4.Identity;
    internal double FocalLength { get; init; }
}
