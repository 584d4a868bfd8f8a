/*
 * Holds recording settings and turns them into values an encoder can use. Normalize clamps the
 * numbers, replaces undefined enum values with defaults and normalizes the nested audio, overlay
 * and webcam options. The instance resolvers call Normalize first, so raw values may be passed in.
 * The bitrate is found by scaling a quality-based base rate by pixels per second against 1080p at
 * 60 fps, and the result is never below the requested bitrate.
 */
namespace GaldaVio.Core;

internal sealed record RecordingOptions(
    int FrameRate,
    int VideoBitrate,
    bool IncludeCursor,
    bool HideDesktopIcons,
    TimeSpan MaximumDuration)
{
    public const int MinimumFrameRate = 10;
    public const int MaximumFrameRate = 120;
    public const int RawMasterFrameRate = 60;
    /// <summary>
    /// Bitrate floor that AsRawMaster applies; it equals the High preset's base rate.
    /// </summary>
    public const int RawMasterMinimumBitrate = 80_000_000;
    public const int MaximumVideoBitrate = 240_000_000;
    public RecordingResolutionPreset ResolutionPreset { get; init; } = RecordingResolutionPreset.Source;
    public RecordingQualityPreset QualityPreset { get; init; } = RecordingQualityPreset.High;
    public RecordingMotionBlurPreset MotionBlurPreset { get; init; } = RecordingMotionBlurPreset.Off;
    public RecordingVideoCodec VideoCodec { get; init; } = RecordingVideoCodec.H264;
    public RecordingVideoBitDepth VideoBitDepth { get; init; } = RecordingVideoBitDepth.EightBit;
    public RecordingChromaSubsampling ChromaSubsampling { get; init; } = RecordingChromaSubsampling.Yuv420;
    public RecordingHardwareAccelerationPreference HardwareAccelerationPreference { get; init; } = RecordingHardwareAccelerationPreference.PreferHardwareWithSoftwareFallback;
    public bool RetainMouseInteractionTimeline { get; init; } = true;
    public RecordingAudioOptions AudioOptions { get; init; } = RecordingAudioOptions.Disabled;
    public RecordingOverlayOptions OverlayOptions { get; init; } = RecordingOverlayOptions.Disabled;
    public RecordingWebcamOptions Webcam { get; init; } = RecordingWebcamOptions.Disabled;

    /// <summary>
    /// At 1920x1080 this 20 Mbps request sits below the preset, so ResolveVideoBitrate returns 160
    /// Mbps instead.
    /// </summary>
    public static RecordingOptions Default { get; } = new(120, 20_000_000, true, false, TimeSpan.FromMinutes(30))
    {
        QualityPreset = RecordingQualityPreset.High
    };

    /// <summary>
    /// Null nested options fall back to Disabled before their own Normalize runs. A duration of
    /// zero or less becomes 30 minutes, and any other duration is clamped to between 1 second and 4
    /// hours (14,400 s).
    /// </summary>
    public RecordingOptions Normalize() =>
        this with
        {
            FrameRate = Math.Clamp(FrameRate, MinimumFrameRate, MaximumFrameRate),
            VideoBitrate = Math.Clamp(VideoBitrate, 1_000_000, MaximumVideoBitrate),
            ResolutionPreset = Enum.IsDefined(ResolutionPreset)
                ? ResolutionPreset
                : RecordingResolutionPreset.Source,
            QualityPreset = Enum.IsDefined(QualityPreset)
                ? QualityPreset
                : RecordingQualityPreset.High,
            MotionBlurPreset = Enum.IsDefined(MotionBlurPreset)
                ? MotionBlurPreset
                : RecordingMotionBlurPreset.Off,
            VideoCodec = Enum.IsDefined(VideoCodec)
                ? VideoCodec
                : RecordingVideoCodec.H264,
            VideoBitDepth = Enum.IsDefined(VideoBitDepth)
                ? VideoBitDepth
                : RecordingVideoBitDepth.EightBit,
            ChromaSubsampling = Enum.IsDefined(ChromaSubsampling)
                ? ChromaSubsampling
                : RecordingChromaSubsampling.Yuv420,
            HardwareAccelerationPreference = Enum.IsDefined(HardwareAccelerationPreference)
                ? HardwareAccelerationPreference
                : RecordingHardwareAccelerationPreference.PreferHardwareWithSoftwareFallback,
            AudioOptions = (AudioOptions ?? RecordingAudioOptions.Disabled).Normalize(),
            OverlayOptions = (OverlayOptions ?? RecordingOverlayOptions.Disabled).Normalize(),
            Webcam = (Webcam ?? RecordingWebcamOptions.Disabled).Normalize(),
            MaximumDuration = MaximumDuration <= TimeSpan.Zero
                ? TimeSpan.FromMinutes(30)
                : TimeSpan.FromSeconds(Math.Clamp(MaximumDuration.TotalSeconds, 1, 14_400))
        };

    /// <summary>
    /// Balanced quality is raised to High and Ultra is kept. For example, a normalized 20 Mbps
    /// request becomes 80 Mbps.
    /// </summary>
    public RecordingOptions AsRawMaster()
    {
        RecordingOptions normalized = Normalize();
        return normalized with
        {
            VideoBitrate = Math.Max(normalized.VideoBitrate, RawMasterMinimumBitrate),
            ResolutionPreset = RecordingResolutionPreset.Source,
            QualityPreset = normalized.QualityPreset == RecordingQualityPreset.Ultra
                ? RecordingQualityPreset.Ultra
                : RecordingQualityPreset.High,
            MotionBlurPreset = RecordingMotionBlurPreset.Off
        };
    }

    public static int PresetBitrate(
        int width,
        int height,
        int frameRate,
        RecordingQualityPreset quality)
    {
        // High and any other value use 80 Mbps.
        long baseBitrate = quality switch
        {
            RecordingQualityPreset.Balanced => 40_000_000L,
            RecordingQualityPreset.Ultra => 120_000_000L,
            _ => 80_000_000L
        };
        // The long arithmetic avoids int overflow, because 16,384 x 16,384 x 120 is about 3.2e10.
        // Multiplied by 120 Mbps, that is still within the long range.
        long pixelsPerSecond = (long)Math.Clamp(width, 2, 16_384) *
            Math.Clamp(height, 2, 16_384) *
            Math.Clamp(frameRate, MinimumFrameRate, MaximumFrameRate);
        // At 1280x720 and 30 fps with High, this gives about 17.8 Mbps, so the Max below keeps the
        // 80 Mbps base. At 3840x2160 and 60 fps it gives 320 Mbps, which is clamped to 240 Mbps.
        long resolutionBoundBitrate = baseBitrate * pixelsPerSecond / (1_920L * 1_080L * RawMasterFrameRate);
        return checked((int)Math.Clamp(
            Math.Max(baseBitrate, resolutionBoundBitrate),
            1_000_000L,
            MaximumVideoBitrate));
    }

    public static int ResolveRenderedVideoBitrate(
        int width,
        int height,
        int frameRate,
        RecordingQualityPreset quality)
    {
        // Unlike ResolveVideoBitrate, this ignores any requested bitrate and returns the preset
        // value alone.
        return PresetBitrate(width, height, frameRate, quality);
    }

    public int ResolveVideoBitrate(int width, int height)
    {
        RecordingOptions normalized = Normalize();
        int presetBitrate = PresetBitrate(width, height, normalized.FrameRate, normalized.QualityPreset);
        // The requested bitrate only takes effect when it is above the preset. For example,
        // 1920x1080 at 120 fps with High gives a 160 Mbps preset, so a 20 Mbps request yields 160
        // Mbps.
        return Math.Clamp(Math.Max(normalized.VideoBitrate, presetBitrate), 1_000_000, MaximumVideoBitrate);
    }

    public RecordingEncoderSettings ResolveEncoderSettings(int width, int height)
    {
        RecordingOptions normalized = Normalize();
        // Normalize is idempotent, so the second normalization inside ResolveVideoBitrate changes
        // nothing.
        return new RecordingEncoderSettings(
            normalized.VideoCodec,
            normalized.VideoBitDepth,
            normalized.ChromaSubsampling,
            normalized.FrameRate,
            normalized.ResolveVideoBitrate(width, height),
            normalized.QualityPreset,
            normalized.HardwareAccelerationPreference);
    }

    /// <summary>
    /// This reads QualityPreset without normalizing it, so an undefined value gives false.
    /// </summary>
    public bool UseLowLatencyEncoding => QualityPreset == RecordingQualityPreset.Balanced;
}
