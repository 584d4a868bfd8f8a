/*
 * Recording and editing options: an interface for pluggable transcription, then enums for bubbles,
 * backgrounds, captions, cursor and click effects, and encoding (codec, bit depth, chroma,
 * hardware use, quality). Further enums cover overlays, transitions, output shape and recovery
 * results.
 */
namespace GaldaVio.Core;

/// <summary>
/// Implementations report a display name and availability apart from transcription; TranscribeAsync
/// returns subtitle cues and reports progress through the supplied IProgress.
/// </summary>
internal interface ITranscriber
{
    string DisplayName { get; }

    TranscriberAvailability CheckAvailability();

    Task<IReadOnlyList<RecordingSubtitleCue>> TranscribeAsync(TranscriptionRequest request, IProgress<TranscriptionProgress> progress, CancellationToken cancellation);
}

internal enum RecordingAeroBubbleBorder
{
    None,
    Thin,
    Medium,
    Thick
}

internal enum RecordingAeroBubbleShadow
{
    None,
    Soft,
    Strong
}

internal enum RecordingAeroBubbleSize
{
    Small,
    Medium,
    Large
}

internal enum RecordingAutoZoomSensitivity
{
    Fewer,
    Balanced,
    More
}

internal enum RecordingBackgroundKind
{
    /// <summary>
    /// Legacy is member 0, so an unset field or default value selects it, as with the legacy-first
    /// members of the grain, caption treatment and transition motion enums. Inserting a member
    /// before it would change that default.
    /// </summary>
    Legacy,
    Transparent,
    Solid,
    Gradient,
    Image
}

internal enum RecordingCanvasBackgroundPreset
{
    Black,
    Graphite,
    WarmLight,
    Indigo
}

internal enum RecordingCaptionAlignment
{
    Left,
    Center,
    Right
}

internal enum RecordingCaptionTreatment
{
    Legacy,
    Minimal,
    AccentRule,
    SoftPanel
}

internal enum RecordingChromaSubsampling
{
    Yuv420,
    Yuv422,
    Yuv444
}

internal enum RecordingClickEffectStyle
{
    None,
    PointerPress,
    Target,
    Ring,
    Touch,
    Halo,
    Spark
}

internal enum RecordingCursorStyle
{
    MacOS,
    GlassTouch,
    Hidden,
    StandardPointer,
    Glenbrook
}

internal enum RecordingEditSaveIntent
{
    KeepOriginal,
    ExportEditedCopy
}

internal enum RecordingEncoderFrameInputKind
{
    CpuBgra32,
    D3D11Bgra32Texture
}

internal enum RecordingGrainProfile
{
    LegacyGaussianAr,
    Fine16mmDensity
}

/// <summary>
/// NotApplicable and Unknown are distinct from Unavailable, so a test for usable hardware has to
/// compare against Available rather than against Unavailable.
/// </summary>
internal enum RecordingHardwareAccelerationAvailability
{
    NotApplicable,
    Unknown,
    Unavailable,
    Available
}

internal enum RecordingHardwareAccelerationPreference
{
    /// <summary>
    /// The fallback option is member 0, so an unset preference resolves to it.
    /// </summary>
    PreferHardwareWithSoftwareFallback,
    SoftwareOnly,
    RequireHardware
}

/// <summary>
/// There is only one member, so any other value of this type is an unnamed number.
/// </summary>
internal enum RecordingKeystrokePrivacyMode
{
    CommandKeysOnly
}

internal enum RecordingMotionBlurPreset
{
    Off,
    Cinematic180,
    Cinematic270
}

internal enum RecordingMotionSpeed
{
    Medium,
    Slow,
    Fast
}

internal enum RecordingOutputAspect
{
    Source,
    Wide16x9,
    Square1x1,
    Portrait4x5,
    Vertical9x16
}

internal enum RecordingOutputFormat
{
    Mp4,
    Gif
}

internal enum RecordingOverlayAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

internal enum RecordingOverlayEventKind
{
    MouseClick,
    Keystroke,
    TypingActivity,
    Scroll,
    ForegroundWindow
}

/// <summary>
/// Modifiers combine as bits: Control with Shift is 3, and Windows alone is 8.
/// </summary>
[Flags]
internal enum RecordingOverlayKeyModifiers
{
    None = 0,
    Control = 1,
    Shift = 2,
    Alt = 4,
    Windows = 8
}

internal enum RecordingOverlayMouseButton
{
    None,
    Primary,
    Secondary,
    Middle
}

internal enum RecordingPresentationAnimation
{
    None,
    Fade,
    FadeRise,
    SlideLeft,
    KineticWords,
    ScaleFade
}

internal enum RecordingPresentationEasing
{
    Linear,
    EaseOutCubic,
    EaseInOutCubic,
    EaseInCubic
}

internal enum RecordingQualityPreset
{
    Balanced,
    High,
    Ultra
}

internal enum RecordingRecoveryOutcome
{
    None,
    FinalAlreadyPresent,
    PartialRecovered,
    PartialMissing,
    PartialUnrecoverableRemoved,
    InvalidJournalRemoved,
    RecoveryDeferred,
    DiscardCompleted
}

internal enum RecordingRegionEffectKind
{
    Annotation,
    Highlight,
    Blur,
    Sketch
}

internal enum RecordingResolutionPreset
{
    Source,
    Max2160p,
    Max1440p,
    Max1080p,
    Max720p
}

internal enum RecordingSourceKind
{
    Display,
    Area,
    Window
}

internal enum RecordingTransitionBoundaryKind
{
    PrimaryVideoEntrance,
    VideoClipEntrance,
    VideoClipExit
}

internal enum RecordingTransitionCategory
{
    Essentials,
    Colorful,
    Lens,
    Motion,
    Shapes,
    Color,
    Light
}

/// <summary>
/// LegacyAutoWhenBlack is 0 and so is the default value.
/// </summary>
internal enum RecordingTransitionColorMode
{
    LegacyAutoWhenBlack,
    AutoPalette,
    Authored
}

internal enum RecordingTransitionKind
{
    FeatheredWipe,
    Crossfade,
    Push,
    DipToColor,
    Zoom,
    WhipPan,
    Blur,
    LightLeak,
    MaskReveal,
    Slide,
    Split,
    Blinds,
    ColorStripes,
    ColorCircles,
    ColorDiamond,
    ColorCross,
    LensWarp,
    ZoomOut,
    SpinZoom,
    ColorMatch
}

internal enum RecordingTransitionMotionProfile
{
    Legacy,
    Refined
}

/// <summary>
/// Values equal the bit counts in their names, so (int)TenBit is 10. The values are not
/// consecutive, so stepping by one from EightBit hits unnamed numbers.
/// </summary>
internal enum RecordingVideoBitDepth
{
    EightBit = 8,
    TenBit = 10,
    TwelveBit = 12
}

internal enum RecordingVideoCodec
{
    H264,
    Hevc,
    Av1
}

[Flags]
internal enum RecordingVideoStyleApplyScope
{
    None = 0,
    Intro = 1,
    Captions = 2,
    Transitions = 4,
    /// <summary>
    /// All is written as the literal 7, which equals Intro | Captions | Transitions, so a new flag
    /// needs All updated by hand.
    /// </summary>
    All = 7
}

internal enum RecordingVoiceCleanupLevel
{
    Off,
    Gentle,
    Strong
}

internal enum RecordingWebcamLook
{
    Scene,
    NoScene,
    Own
}

internal enum RecordingWebcamShape
{
    Circle,
    Square,
    Wide
}

internal enum RecordingWipeDirection
{
    LeftToRight,
    RightToLeft,
    TopToBottom,
    BottomToTop
}

internal enum RenderVariant
{
    Original,
    Enhanced
}
