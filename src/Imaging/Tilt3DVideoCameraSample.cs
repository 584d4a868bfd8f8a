/*
 * Immutable value holding one output frame's camera state, compared member by member as a record
 * struct.
 */
using GaldaVio.Core;
using GaldaVio.Rendering;

namespace GaldaVio.Imaging;

/// <summary>
/// One output-frame camera state.
/// </summary>
internal readonly record struct Tilt3DVideoCameraSample(
    Tilt3DSettings Pose,
    Tilt3DSettings FramingPose,
    double ScaleMultiplier,
    Tilt3DCameraPush? Push)
{
    /// <summary>
    /// Set only by initialiser or with-expression, outside the positional constructor, yet still
    /// counted in equality.
    /// </summary>
    public DeviceFlyIn FlyIn { get; init; }
}
