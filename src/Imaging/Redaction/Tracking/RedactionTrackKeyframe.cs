using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction.Tracking;

/// <summary>
/// Where a tracked cover is at one source timestamp; Uncertain marks a box that was predicted
/// rather than confirmed by detection.
/// </summary>
internal readonly record struct RedactionTrackKeyframe(
    TimeSpan Timestamp,
    AnnotationRect Box,
    bool Uncertain);
