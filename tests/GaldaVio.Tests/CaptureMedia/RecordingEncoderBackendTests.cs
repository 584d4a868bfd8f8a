/*
 * Checks that RecordingEncoderBackend.Current.CreateSession rejects unsupported settings with a
 * RecordingEncoderStartupException. Its DetailCode names the first mismatch in a fixed order:
 * codec, then bit depth, then chroma subsampling, then hardware policy. Each case changes one or
 * two fields of an 8-bit 4:2:0 H.264 baseline, and no file may exist at the path afterwards.
 */
using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.CaptureMedia;

public sealed class RecordingEncoderBackendTests
{
    [Fact]
    public void SessionSettingsAreRefusedAtTheirEarliestMismatchBeforeAnyWriterOpens()
    {
        var h264 = new RecordingEncoderSettings(RecordingVideoCodec.H264, RecordingVideoBitDepth.EightBit,
            RecordingChromaSubsampling.Yuv420, 60, 12_000_000, RecordingQualityPreset.High,
            RecordingHardwareAccelerationPreference.PreferHardwareWithSoftwareFallback);
        var path = Path.Combine(Path.GetTempPath(), "galdavio-encoder-" + Guid.NewGuid().ToString("N") + ".mp4");
        // Returns the exception's detail code, and fails the test if CreateSession does not throw.
        string Refusal(RecordingEncoderSettings settings) => Assert.Throws<RecordingEncoderStartupException>(
            () => RecordingEncoderBackend.Current.CreateSession(path, 1920, 1080, settings)).DetailCode;

        // HEVC with 10-bit reports the codec, so the codec is checked before bit depth.
        Assert.Equal("recording-encoder-codec-not-supported", Refusal(h264 with { Codec = RecordingVideoCodec.Hevc, BitDepth = RecordingVideoBitDepth.TenBit }));
        // 10-bit with 4:4:4 reports bit depth, so bit depth is checked before chroma.
        Assert.Equal("recording-encoder-bit-depth-not-supported", Refusal(h264 with { BitDepth = RecordingVideoBitDepth.TenBit, ChromaSubsampling = RecordingChromaSubsampling.Yuv444 }));
        Assert.Equal("recording-encoder-chroma-not-supported", Refusal(h264 with { ChromaSubsampling = RecordingChromaSubsampling.Yuv444 }));
        // RequireHardware with otherwise supported settings is refused on its own.
        Assert.Equal("recording-encoder-hardware-policy-not-supported", Refusal(h264 with { HardwareAccelerationPreference = RecordingHardwareAccelerationPreference.RequireHardware }));
        // AV1 is taken as H.264 before the lookup, so it fails on the same rules as H.264 rather
        // than as an unimplemented codec.
        Assert.Equal("recording-encoder-chroma-not-supported", Refusal(h264 with { Codec = RecordingVideoCodec.Av1, ChromaSubsampling = RecordingChromaSubsampling.Yuv422 }));
        // None of the refused attempts created the output file.
        Assert.False(File.Exists(path));
    }
}
