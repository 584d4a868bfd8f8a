/*
 * Immutable records group a project's schema version, source-video details and authored manifest.
 */
namespace GaldaVio.Core;

internal sealed record RecordingEditProjectManifest(
    int SchemaVersion,
    RecordingEditSourceManifest Source,
    RecordingEditAuthoredManifest Authored);

/// <summary>
/// A duration value of 10,000,000 means one second at 100-nanosecond units.
/// </summary>
internal sealed record RecordingEditSourceManifest(
    string OriginalAbsolutePath,
    string RelativePath,
    long FileSizeBytes,
    long Duration100Nanoseconds,
    int Width,
    int Height);
