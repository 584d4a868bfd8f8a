/*
 * Immutable record of one written image: path, output and source sizes, capture scale, format,
 * export scale and cleanup flag.
 */
namespace GaldaVio.Core;

internal sealed record ArtifactFile(
    string FileName,
    string FullPath,
    int Width,
    int Height,
    int SourceWidth,
    int SourceHeight,
    double CaptureScale,
    string CaptureScaleMetadata,
    ExportImageFormat Format,
    ExportScale ExportScale,
    bool TextFringeCleanupApplied);
