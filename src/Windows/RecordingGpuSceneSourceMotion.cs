using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// Source motion blur of a preview scene: the previous source frame and both frame times, the blur
/// settings and the measured motion field (null when the picture has nothing to track).
/// </summary>
internal sealed record RecordingGpuSceneSourceMotion(
    BgraFrame Previous,
    long PreviousTimestamp100Nanoseconds,
    long CurrentTimestamp100Nanoseconds,
    RecordingTemporalMotionBlurSettings Settings,
    RecordingSourceMotionField.Field? Field);
