using System.Numerics;

namespace GaldaVio.Imaging;

/// <summary>The layers' poses in one frame. Matrices are picture-unit → frame-pixel.</summary>
internal readonly record struct DeviceFlyInPose(
    Matrix4x4 Picture,
    Matrix4x4 Scene,
    Matrix3x2 Backdrop,
    float Glare,
    float Grow,
    bool Flat)
{
    /// <summary>The un-animated pose: the picture transform as given, every other layer at identity.</summary>
    public static DeviceFlyInPose AtRest(in Matrix4x4 pictureToFrame) => new(
        pictureToFrame,
        Matrix4x4.Identity,
        Matrix3x2.Identity,
        Glare: 1,
        Grow: 1,
        Flat: false);
}
