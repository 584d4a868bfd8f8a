using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>The post-processing look of a preview scene at its project time (grain moves with it).</summary>
internal sealed record RecordingGpuSceneFilters(
    RecordingPostProcessingSettings Settings,
    long Timestamp100Nanoseconds);
