/*
 * Holds the encoder choices for one recording: codec, pixel format, frame rate, bitrate, quality
 * preset and hardware preference.
 */
namespace GaldaVio.Core;

internal sealed record RecordingEncoderSettings(
    RecordingVideoCodec Codec,
    RecordingVideoBitDepth BitDepth,
    RecordingChromaSubsampling ChromaSubsampling,
    int FrameRate,
    int VideoBitrate,
    RecordingQualityPreset QualityPreset,
    RecordingHardwareAccelerationPreference HardwareAccelerationPreference)
{
    /// <summary>
    /// Low-latency encoding is tied only to the Balanced preset; every other preset turns it off.
    /// </summary>
    public bool UseLowLatencyEncoding => QualityPreset == RecordingQualityPreset.Balanced;
}
