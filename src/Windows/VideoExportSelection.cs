/*
 * Bundles a video export's settings: output path, resolution, quality, frame rate, audio, and a
 * container that is MP4 unless one is given. Init-only extras follow with their own defaults.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed record VideoExportSelection(string OutputPath, RecordingResolutionPreset Resolution, RecordingQualityPreset Quality, int FrameRate, bool IncludeAudio, RecordingExportContainer Container = RecordingExportContainer.Mp4)
{
    public bool WriteSubtitleSidecar { get; init; } = true;
    public GifExportOptions Gif { get; init; }
    public bool TransparentBackground { get; init; }
}
