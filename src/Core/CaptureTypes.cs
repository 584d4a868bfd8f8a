/*
 * Capture-side vocabulary: enums for what the user asked to capture, and for how sources,
 * stitching, OCR and text reconstruction report status, plus interfaces for capture backends. The
 * text interfaces chain by their parameter and result types. A text analysis result feeds
 * candidate analysis, whose result feeds typography matching, whose result feeds reconstruction
 * evaluation, and each step also receives the original capture and a cancellation token.
 */
namespace GaldaVio.Core;

internal enum CaptureIntentKind
{
    None,
    CaptureFullscreen,
    CaptureAllDisplays,
    CaptureArea,
    CapturePreviousArea,
    CaptureWindow,
    CaptureScrolling,
    Record,
    AllInOne,
    OpenSettings,
    RestoreQuickAccess,
    OpenHistory,
    ImportClipboard,
    OpenAnnotateFile,
    OpenRecordingProject,
    OpenQuickAccessFile,
    PinFile,
    Ocr,
    SetDesktopIcons,
    OpenDiagnostics,
    Exit
}

internal enum CaptureScaleSuffixPolicy
{
    Never,
    WhenNotOneX,
    Always
}

internal enum CaptureSourceKind
{
    Display,
    Window,
    Stitch
}

internal enum CapturedTextCandidateReadiness
{
    Rejected,
    WeakCandidate,
    StrongCandidate
}

/// <summary>
/// This enum and the reconstruction and typography status enums have the same four members in the
/// same order, so their numbers line up even though they are distinct types.
/// </summary>
internal enum CapturedTextCandidateStatus
{
    NotRun,
    Succeeded,
    Unavailable,
    Failed
}

internal enum CapturedTextFontStyle
{
    Normal,
    Oblique,
    Italic
}

internal enum CapturedTextReconstructionReadiness
{
    Rejected,
    Proposed
}

internal enum CapturedTextReconstructionStatus
{
    NotRun,
    Succeeded,
    Unavailable,
    Failed
}

internal enum CapturedTextTypographyStatus
{
    NotRun,
    Succeeded,
    Unavailable,
    Failed
}

internal enum CapturedUiPrimitiveKind
{
    HorizontalSeparator,
    VerticalSeparator,
    RoundedBorder
}

internal enum DisplayRotation
{
    Unknown = -1,
    Identity = 0,
    /// <summary>
    /// Known values equal the count of 90-degree steps, so (int)Rotate270 * 90 gives 270. Unknown
    /// sits at -1, outside that range, and is not the default value, which is Identity.
    /// </summary>
    Rotate90 = 1,
    Rotate180 = 2,
    Rotate270 = 3
}

/// <summary>
/// Only this first stage is asynchronous; the later stages' methods are synchronous and only take
/// the token, so they run on the caller's thread unless the caller offloads them.
/// </summary>
internal interface ICapturedTextAnalyzer
{
    Task<CapturedTextAnalysisResult> AnalyzeAsync(OriginalCapture original, CancellationToken cancellation);
}

internal interface ICapturedTextCandidateAnalyzer
{
    CapturedTextCandidateAnalysisResult Analyze(OriginalCapture original, CapturedTextAnalysisResult textAnalysis, CancellationToken cancellation);
}

internal interface ICapturedTextReconstructionEvaluator
{
    CapturedTextReconstructionAnalysisResult Evaluate(OriginalCapture original, CapturedTextTypographyAnalysisResult typography, string recognizerLanguage, CancellationToken cancellation);
}

internal interface ICapturedTextTypographyMatcher
{
    CapturedTextTypographyAnalysisResult Match(OriginalCapture original, CapturedTextCandidateAnalysisResult candidates, string recognizerLanguage, CancellationToken cancellation);
}

internal interface IDisplayCapture
{
    Task<CaptureResult> CaptureAsync(DisplayDescriptor source, CancellationToken cancellation);
}

/// <summary>
/// Availability and the language list are exposed apart from analysis, so a caller can check both
/// before passing one of the listed tags to AnalyzeAsync.
/// </summary>
internal interface IUserOcrProvider
{
    string ProviderName { get; }

    OcrProviderAvailability GetAvailability();

    IReadOnlyList<OcrLanguageOption> GetAvailableLanguages();

    Task<CapturedTextAnalysisResult> AnalyzeAsync(OriginalCapture original, string languageTag, CancellationToken cancellation);
}

internal interface IWindowCapture
{
    Task<CaptureResult> CaptureWindowAsync(WindowDescriptor source, WindowCaptureOptions options, CancellationToken cancellation);
}

internal enum OcrProviderBackend
{
    WindowsInstalled,
    RapidOcrPpOcr
}

internal enum OcrTextMode
{
    PreserveLineBreaks,
    Normalized
}

internal enum OcrWorkflowStatus
{
    Succeeded,
    Cancelled,
    Unavailable,
    Failed
}

internal enum PostCaptureAction
{
    Copy,
    Save,
    Annotate,
    Pin
}

internal enum QuickAccessCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}

internal enum QuickAccessLayout
{
    Full,
    Compact
}

internal enum RapidOcrModelInstallState
{
    PackageNotConfigured,
    NotInstalled,
    Invalid,
    Installed
}

internal enum SelectionPickResultKind
{
    Selected,
    Cancelled
}

internal enum SelectorVisualStyle
{
    White,
    AnimatedGlow
}

internal enum StitchDirection
{
    Vertical,
    Horizontal
}

internal enum StitchStepKind
{
    Appended,
    /// <summary>
    /// Accepted is an alias of Appended, both 0, so IgnoredNearDuplicate becomes 1 and the rest
    /// follow. Enum.ToString on 0 may return either name, and parsing either name gives the same
    /// value.
    /// </summary>
    Accepted = Appended,
    IgnoredNearDuplicate,
    AlignmentFailed,
    ResourceLimit,
    NeedsUserAction
}

internal enum WindowBackgroundMode
{
    Transparent,
    Solid
}

internal enum WindowBoundsMode
{
    Content,
    ExtendedFrame
}
