using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// The 3D tilt stage of a preview scene: the camera samples of the frame's shutter, the backdrop
/// the tilted card stands on and, for a device frame, its scene layers.
/// </summary>
internal sealed record RecordingGpuSceneTilt(
    Tilt3DVideoCameraSample[] Samples,
    RecordingBackground Background,
    uint LegacyBackgroundBgra,
    SceneLighting Lighting)
{
    public DeviceSceneLayers? Device { get; init; }
}
