using GaldaVio.Core;

namespace GaldaVio.Imaging.Redaction.Tracking;

/// <summary>Where a redaction track's cover stands from one timestamp on, and whether it was
/// confirmed there or only predicted.</summary>
internal readonly record struct RedactionTrackKeyframe(
    TimeSpan Timestamp,
    AnnotationRect Box,
    bool Uncertain);
