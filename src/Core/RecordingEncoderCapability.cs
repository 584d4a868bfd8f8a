/*
 * Describes what one video codec's encoder supports (bit depths, chroma formats, hardware
 * acceleration, accepted frame inputs, and optional reasons it is unavailable) and turns that into
 * a short display label built from the codec name.
 */
using System.Collections.Generic;

namespace GaldaVio.Core;

internal sealed record RecordingEncoderCapability(
    RecordingVideoCodec Codec,
    bool IsImplemented,
    IReadOnlyList<RecordingVideoBitDepth> SupportedBitDepths,
    IReadOnlyList<RecordingChromaSubsampling> SupportedChromaSubsampling,
    RecordingHardwareAccelerationAvailability HardwareAccelerationAvailability,
    bool HardwareTransformsCanBeRequested,
    bool SoftwareFallbackAllowed,
    IReadOnlyList<RecordingEncoderFrameInputKind> SupportedFrameInputs,
    string? D3D11TextureSubmissionUnavailableReason = null,
    string? UnsupportedReason = null)
{
    public string FormatSummary
    {
        get
        {
            var format = Codec switch
            {
                RecordingVideoCodec.H264 => "H.264",
                RecordingVideoCodec.Hevc => "HEVC",
                RecordingVideoCodec.Av1 => "AV1",
                _ => Codec.ToString(),
            };

            // Bit depth and chroma are added only when the encoder is implemented and each list
            // holds exactly one entry; otherwise only the codec name comes back, so an empty or
            // multi-valued list is never indexed.
            if (!IsImplemented || SupportedBitDepths.Count != 1 || SupportedChromaSubsampling.Count != 1)
                return format;

            // The enum's integer value is printed as the bit count, so a result looks like "HEVC ·
            // N-bit · 4:2:0" for a Yuv420 encoder.
            var bitDepth = $"{(int)SupportedBitDepths[0]}-bit";
            var chroma = SupportedChromaSubsampling[0] switch
            {
                RecordingChromaSubsampling.Yuv420 => "4:2:0",
                RecordingChromaSubsampling.Yuv422 => "4:2:2",
                RecordingChromaSubsampling.Yuv444 => "4:4:4",
                _ => SupportedChromaSubsampling[0].ToString(),
            };
            return $"{format} · {bitDepth} · {chroma}";
        }
    }
}
