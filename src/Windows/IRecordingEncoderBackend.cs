/*
 * Declares the Windows recording encoder backend, which advertises per-codec capabilities and
 * opens MP4 writer sessions only after the requested settings pass checks against those
 * capabilities. RecordingEncoderBackend.Current hands out the single Media Foundation instance.
 * CreateSession forwards to CreateMediaFoundationSession, which maps AV1 to H.264, looks the codec
 * up, validates the settings, and then calls MediaFoundationMp4Writer.CreateValidated. Each
 * rejection is a RecordingEncoderStartupException that pairs a readable message with a fixed
 * DetailCode string.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Callers can branch on DetailCode, such as recording-encoder-codec-unknown, instead of parsing
/// Message.
/// </summary>
internal sealed class RecordingEncoderStartupException : Exception
{
    public RecordingEncoderStartupException(string message, string detailCode)
        : base(message)
    {
        DetailCode = detailCode;
    }

    public string DetailCode { get; }
}

internal static class RecordingEncoderBackend
{
    /// <summary>
    /// Set once from the singleton, so every caller shares one backend; the backend has no instance
    /// fields and holds no per-session state.
    /// </summary>
    public static IRecordingEncoderBackend Current { get; } = MediaFoundationRecordingEncoderBackend.Instance;
}

internal sealed class MediaFoundationRecordingEncoderBackend : IRecordingEncoderBackend
{
    public static MediaFoundationRecordingEncoderBackend Instance { get; } = new();

    /// <summary>
    /// The only implemented entry is 8-bit 4:2:0 H.264 fed from CPU BGRA frames, with hardware
    /// availability Unknown. The second-to-last argument explains why D3D11 texture input is not
    /// offered, and the last argument, the unsupported reason, is null.
    /// </summary>
    private static readonly RecordingEncoderCapability H264Capability =
        new(RecordingVideoCodec.H264, true, [RecordingVideoBitDepth.EightBit], [RecordingChromaSubsampling.Yuv420],
            RecordingHardwareAccelerationAvailability.Unknown, true, true, [RecordingEncoderFrameInputKind.CpuBgra32],
            "The Media Foundation sink writer rejected the validated DXGI surface-backed RGB32 sample with E_INVALIDARG (0x80070057).",
            null);

    /// <summary>
    /// Static initializers run in declaration order, so this must stay below H264Capability, and
    /// the AV1 variants must stay below this. Moving one above its source would apply with to a
    /// null record and throw during type initialization.
    /// </summary>
    internal static RecordingEncoderCapability H264CapabilityForGpu { get; } = H264Capability with
    {
        HardwareAccelerationAvailability = RecordingHardwareAccelerationAvailability.Available,
        SupportedFrameInputs = [RecordingEncoderFrameInputKind.D3D11Bgra32Texture],
        D3D11TextureSubmissionUnavailableReason = null
    };

    internal static RecordingEncoderCapability Av1CapabilityForGpu { get; } = H264CapabilityForGpu with
    {
        Codec = RecordingVideoCodec.Av1
    };

    /// <summary>
    /// Same as the GPU AV1 entry but accepting CPU BGRA frames. Neither AV1 variant is in
    /// EncoderCapabilities, which still reports AV1 as not implemented.
    /// </summary>
    internal static RecordingEncoderCapability Av1CapabilityForFrames { get; } = Av1CapabilityForGpu with
    {
        SupportedFrameInputs = [RecordingEncoderFrameInputKind.CpuBgra32]
    };

    private static readonly IReadOnlyList<RecordingEncoderCapability> EncoderCapabilities =
    [
        H264Capability,
        new RecordingEncoderCapability(RecordingVideoCodec.Hevc, false, [], [],
            RecordingHardwareAccelerationAvailability.NotApplicable, false, false, [], null,
            UnsupportedReason: "HEVC is not implemented by the Media Foundation recording backend."),
        new RecordingEncoderCapability(RecordingVideoCodec.Av1, false, [], [],
            RecordingHardwareAccelerationAvailability.NotApplicable, false, false, [], null,
            UnsupportedReason: "AV1 is not implemented by the Media Foundation recording backend.")
    ];

    private MediaFoundationRecordingEncoderBackend()
    {
    }

    public string Id => "media-foundation";
    public IReadOnlyList<RecordingEncoderCapability> Capabilities => EncoderCapabilities;

    public IRecordingEncoderSession CreateSession(
        string path,
        int width,
        int height,
        RecordingEncoderSettings settings,
        RecordingAudioOutputFormat? audioFormat = null) =>
        CreateMediaFoundationSession(path, width, height, settings, audioFormat);

    internal static MediaFoundationMp4Writer CreateMediaFoundationSession(
        string path,
        int width,
        int height,
        RecordingEncoderSettings settings,
        RecordingAudioOutputFormat? audioFormat = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // AV1 requests are rewritten to H.264 before lookup, so the unimplemented AV1 entry is
        // never reached here, and the writer receives settings whose Codec is H264.
        if (settings.Codec == RecordingVideoCodec.Av1)
            settings = settings with { Codec = RecordingVideoCodec.H264 };
        var capability = FindCapability(settings.Codec);
        ValidateSettings(settings, capability);
        return MediaFoundationMp4Writer.CreateValidated(path, width, height, settings, capability, audioFormat);
    }

    /// <summary>
    /// Returns the first entry with a matching codec; an enum value with no entry, such as a cast
    /// integer, ends in the codec-unknown exception.
    /// </summary>
    private static RecordingEncoderCapability FindCapability(RecordingVideoCodec codec)
    {
        foreach (var capability in EncoderCapabilities)
        {
            if (capability.Codec == codec)
                return capability;
        }

        throw new RecordingEncoderStartupException(
            "The selected video codec is not recognized by this recording backend.",
            "recording-encoder-codec-unknown");
    }

    /// <summary>
    /// The first failing check throws, in this order: implemented, bit depth, chroma, hardware
    /// policy. For H.264, any bit depth other than EightBit fails the second check, while HEVC
    /// stops at the first with its own UnsupportedReason.
    /// </summary>
    private static void ValidateSettings(RecordingEncoderSettings settings, RecordingEncoderCapability capability)
    {
        if (!capability.IsImplemented)
        {
            throw new RecordingEncoderStartupException(
                capability.UnsupportedReason ?? "The selected video codec is not implemented by this recording backend.",
                "recording-encoder-codec-not-supported");
        }

        if (!capability.SupportedBitDepths.Contains(settings.BitDepth))
        {
            throw new RecordingEncoderStartupException(
                $"The Media Foundation {settings.Codec} recording path does not support {settings.BitDepth} output.",
                "recording-encoder-bit-depth-not-supported");
        }

        if (!capability.SupportedChromaSubsampling.Contains(settings.ChromaSubsampling))
        {
            throw new RecordingEncoderStartupException(
                $"The Media Foundation {settings.Codec} recording path does not support {settings.ChromaSubsampling} output.",
                "recording-encoder-chroma-not-supported");
        }

        // Any preference other than the hardware-with-fallback default is rejected, including one that would match what the
        // encoder does.
        if (settings.HardwareAccelerationPreference != RecordingHardwareAccelerationPreference.PreferHardwareWithSoftwareFallback)
        {
            throw new RecordingEncoderStartupException(
                "The current Media Foundation recording path supports hardware-preferred encoding with software fallback only.",
                "recording-encoder-hardware-policy-not-supported");
        }
    }

}
