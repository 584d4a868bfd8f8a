/*
 * Immutable pairing of active elapsed recording time with a capturing flag.
 */
namespace GaldaVio.Core;

internal readonly record struct RecordingOverlayClockSnapshot(
    TimeSpan ActiveElapsed,
    bool IsCapturing);
