/*
 * Collects application diagnostic events and appends each one as a single JSON line to
 * diagnostics.jsonl in a configured directory. Each public Record method builds an anonymous
 * object with a UTC timestamp and a Kind string, then hands it to Write. Write, under a lock,
 * enqueues the object into an unbounded channel unless the disposed flag is set. One background
 * task, started by the constructor, drains the channel in batches of up to 64, serializes each
 * entry and appends the batch in a single file call. The listed file and serialization exceptions
 * are discarded, and capture results are flattened through two private summary records before
 * queuing.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using GaldaVio.Core;

namespace GaldaVio.Diagnostics;

internal sealed partial class DiagnosticsJournal : IDisposable
{
    /// <summary>
    /// Folder that receives diagnostics.jsonl. The constructor does not create or check it; the
    /// folder is created again before every batch is appended.
    /// </summary>
    private readonly string _directory;
    /// <summary>
    /// Guards the disposed check and the enqueue in Write so the two happen as one step for all
    /// calling threads.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Upper bound on entries per file append. A larger backlog is split over several loop
    /// iterations, each appending at most this many lines.
    /// </summary>
    private const int MaximumBatchSize = 64;
    /// <summary>
    /// Entries are stored as object because every Record method builds a different anonymous type.
    /// Serialization later picks up the runtime type of each entry.
    /// </summary>
    private readonly Channel<object> _entries;
    /// <summary>
    /// Drain loop that runs for the journal's lifetime. It ends only when the channel reports that
    /// no more data will arrive.
    /// </summary>
    private readonly Task _writerTask;
    /// <summary>
    /// When true, Write silently drops every new entry instead of queuing it.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Convenience constructor that journals into the diagnostics directory taken from the
    /// application paths.
    /// </summary>
    public DiagnosticsJournal(AppPaths paths)
        : this(paths.DiagnosticsDirectory)
    {
    }

    /// <summary>
    /// Creates the queue and starts the writer task. No file system work happens here; it is
    /// deferred to each batch append.
    /// </summary>
    public DiagnosticsJournal(string directory)
    {
        _directory = directory;
        // SingleReader matches the one writer task. SingleWriter is false because Record methods
        // may be called from any thread. Disallowing synchronous continuations keeps the reader's
        // wake-up from running inline on a caller's thread inside Write.
        _entries = Channel.CreateUnbounded<object>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        // Task.Run puts the loop on the thread pool, so the constructor returns at once and
        // entries queue up even before the first read.
        _writerTask = Task.Run(WriteQueuedEntriesAsync);
    }

    public string DirectoryPath => _directory;

    /// <summary>
    /// Unlike the other failure records, this keeps the failure's full ToString text, including
    /// message and stack trace. Null optional arguments serialize as JSON null.
    /// </summary>
    public void RecordTilt3DDevice(string renderer, Exception? failure = null, string? adapter = null, string? featureLevel = null)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "tilt3d-device",
            Renderer = renderer,
            Adapter = adapter,
            FeatureLevel = featureLevel,
            Failure = failure?.ToString()
        });
    }

    /// <summary>
    /// The HResult is written as eight uppercase hex digits. For example, -2147467259 becomes
    /// "80004005". A null failure leaves both failure fields null.
    /// </summary>
    public void RecordEditorCanvas(string result, Exception? failure = null)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "editor-gpu-canvas",
            Result = result,
            FailureType = failure?.GetType().Name,
            HResult = failure?.HResult.ToString("X8", CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Both DpiAwareness and Architecture are reduced to two-way choices: "per-monitor-v2" or
    /// "unknown" from the flag, and "x64" or "x86" from the process bitness. A missing assembly
    /// version is written as "unknown".
    /// </summary>
    public void RecordStartup(bool dpiConfigured)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "app-started",
            DpiAwareness = dpiConfigured ? "per-monitor-v2" : "unknown",
            OperatingSystem = Environment.OSVersion.VersionString,
            Architecture = Environment.Is64BitProcess ? "x64" : "x86",
            Version = typeof(DiagnosticsJournal).Assembly.GetName().Version?.ToString() ?? "unknown"
        });
    }

    /// <summary>
    /// Keeps only the exception type name and its HResult in hex, not the message or stack trace.
    /// </summary>
    public void RecordStartupFailure(string stage, Exception exception)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "app-startup-failed",
            Stage = stage,
            FailureType = exception.GetType().Name,
            HResult = exception.HResult.ToString("X8", CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Throws ArgumentNullException before anything is queued. The JSON property names come from
    /// the result's member names.
    /// </summary>
    public void RecordRecoveryCleanup(StartupRecoveryCleanupResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "startup-recovery-cleanup",
            result.PartialFilesDeleted,
            result.QuickAccessFilesDeleted,
            result.DragOutDirectoriesDeleted
        });
    }

    /// <summary>
    /// Writes the caller's values unchanged, with no validation of the byte count or codes.
    /// </summary>
    public void RecordEditorRecovery(string action, string editorKind, long bytes, string detailCode)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "editor-recovery",
            Action = action,
            EditorKind = editorKind,
            Bytes = bytes,
            DetailCode = detailCode
        });
    }

    /// <summary>
    /// A null result throws before queuing. The four members are copied under their own names.
    /// </summary>
    public void RecordRecordingEnvironmentRecovery(RecordingEnvironmentRecoveryResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "recording-environment-recovery",
            result.MarkerFound,
            result.DesktopIconsRestored,
            result.MarkerCleared,
            result.DetailCode
        });
    }

    /// <summary>
    /// The outcome enum is converted to its name, because System.Text.Json writes enums as numbers
    /// by default.
    /// </summary>
    public void RecordRecordingRecovery(RecordingRecoveryResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "recording-recovery",
            result.JournalFound,
            Outcome = result.Outcome.ToString(),
            result.OutputFileName,
            result.PartialBytes,
            result.JournalCleared,
            result.PartialRemoved,
            result.DetailCode
        });
    }

    /// <summary>
    /// Only the file name part of the path is kept. For example, a path ending in "clip.mp4" is
    /// recorded as "clip.mp4", and a null or blank path yields null.
    /// </summary>
    public void RecordRecordingResult(RecordingSourceKind sourceKind, RecordingResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "recording-finished",
            SourceKind = sourceKind.ToString(),
            Result = result.Kind.ToString(),
            result.DetailCode,
            result.CameraDetailCode,
            result.DurationMilliseconds,
            result.Width,
            result.Height,
            result.FrameCount,
            result.HardwareTransformsPermitted,
            FileName = string.IsNullOrWhiteSpace(result.FilePath) ? null : Path.GetFileName(result.FilePath)
        });
    }

    /// <summary>
    /// Display bounds are nested as a Left/Top/Right/Bottom object, and the rotation enum is
    /// written by name.
    /// </summary>
    public void RecordCaptureStarted(DisplayDescriptor display)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "capture-started",
            Adapter = "windows-graphics-capture",
            display.DeviceName,
            Bounds = new
            {
                display.PhysicalBounds.Left,
                display.PhysicalBounds.Top,
                display.PhysicalBounds.Right,
                display.PhysicalBounds.Bottom
            },
            display.DpiX,
            display.DpiY,
            display.CaptureScale,
            Rotation = display.Rotation.ToString()
        });
    }

    /// <summary>
    /// The window handle is written as hex with a 0x prefix; for example, handle 1234 becomes
    /// "0x4D2". Frame bounds and content bounds are recorded separately so the two rectangles can
    /// be compared.
    /// </summary>
    public void RecordWindowCaptureStarted(WindowDescriptor window, WindowCaptureOptions options)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "window-capture-started",
            Adapter = "windows-graphics-capture",
            SourceKind = "window",
            SourceHandle = $"0x{window.Handle.ToInt64():X}",
            ProcessName = window.ProcessName,
            window.Display.DeviceName,
            BorderBounds = new
            {
                window.ExtendedFrameBounds.Left,
                window.ExtendedFrameBounds.Top,
                window.ExtendedFrameBounds.Right,
                window.ExtendedFrameBounds.Bottom
            },
            Bounds = new
            {
                window.ContentBounds.Left,
                window.ContentBounds.Top,
                window.ContentBounds.Right,
                window.ContentBounds.Bottom
            },
            CaptureScale = window.Display.CaptureScale,
            Mode = options.BoundsMode.ToString(),
            Background = options.BackgroundMode.ToString(),
            options.Padding,
            options.RoundCorners,
            options.IncludeShadow
        });
    }

    /// <summary>
    /// Frame and artifact may each be null. Every field read through them then becomes null instead
    /// of throwing. Each node count walks AcceptedNodes again, and the counts are also null when
    /// the render graph is null.
    /// </summary>
    public void RecordCaptureResult(CaptureResult result)
    {
        var frame = result.Frame;
        var artifact = result.Artifact;
        // The text summary is computed before the entry is built. It falls back to the all-null
        // Empty summary when there is no render graph.
        var textSummary = CreateCapturedTextDiagnosticSummary(result.RenderGraph);
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "capture-finished",
            Result = result.Kind.ToString(),
            result.DetailCode,
            Adapter = frame?.CaptureAdapter,
            SourceKind = frame?.SourceKind.ToString(),
            DurationMilliseconds = frame?.DurationMilliseconds,
            Width = frame?.Width,
            Height = frame?.Height,
            CaptureScale = frame?.Source.CaptureScale,
            CaptureScaleMetadata = frame?.CaptureScaleMetadata,
            PixelFormat = frame?.PixelFormat,
            ColorSpace = frame?.ColorSpace,
            AlphaMode = frame?.AlphaMode,
            CursorIncluded = frame?.CursorIncluded,
            SourceProcessName = frame?.Window?.ProcessName,
            ArtifactFileName = artifact?.FileName,
            result.ClipboardPublished,
            TextAnalysisStatus = textSummary.AnalysisStatus,
            TextAnalysisReason = textSummary.AnalysisReason,
            TextProvider = textSummary.Provider,
            TextLanguage = textSummary.Language,
            TextLineCount = textSummary.LineCount,
            TextWordCount = textSummary.WordCount,
            TextAngleDegrees = textSummary.AngleDegrees,
            TextCandidateStatus = textSummary.CandidateStatus,
            TextCandidateReason = textSummary.CandidateReason,
            TextCandidateCount = textSummary.CandidateCount,
            TextStrongCandidateCount = textSummary.StrongCandidateCount,
            TextWeakCandidateCount = textSummary.WeakCandidateCount,
            TextRejectedCandidateCount = textSummary.RejectedCandidateCount,
            TextAverageConfidence = textSummary.AverageConfidence,
            TextAverageRecognitionConfidence = textSummary.AverageRecognitionConfidence,
            TextAveragePixelEvidenceConfidence = textSummary.AveragePixelEvidenceConfidence,
            TextAverageGeometryConfidence = textSummary.AverageGeometryConfidence,
            TextConfidenceP25 = textSummary.ConfidenceP25,
            TextConfidenceP50 = textSummary.ConfidenceP50,
            TextConfidenceP75 = textSummary.ConfidenceP75,
            TextTypographyStatus = textSummary.TypographyStatus,
            TextTypographyReason = textSummary.TypographyReason,
            TextTypographyCandidateCount = textSummary.TypographyCandidateCount,
            TextFaithfulFontMatchCount = textSummary.FaithfulFontMatchCount,
            TextAmbiguousFontMatchCount = textSummary.AmbiguousFontMatchCount,
            TextAverageFontMatchConfidence = textSummary.AverageFontMatchConfidence,
            TextReconstructionStatus = textSummary.ReconstructionStatus,
            TextReconstructionReason = textSummary.ReconstructionReason,
            TextReconstructionProposalCount = textSummary.ReconstructionProposalCount,
            TextReconstructionRejectedCount = textSummary.ReconstructionRejectedCount,
            TextAverageRerenderSimilarity = textSummary.AverageRerenderSimilarity,
            TextAverageProposedConfidence = textSummary.AverageProposedConfidence,
            TextReconstructionReasonCounts = textSummary.ReconstructionReasonCounts,
            CapturedTextNodeCount = result.RenderGraph?.AcceptedNodes.OfType<CapturedTextRenderNode>().Count(),
            CapturedUiPrimitiveNodeCount = result.RenderGraph?.AcceptedNodes.OfType<CapturedUiPrimitiveRenderNode>().Count(),
            CapturedSeparatorNodeCount = result.RenderGraph?.AcceptedNodes.OfType<CapturedUiPrimitiveRenderNode>().Count(static node => node.Kind == CapturedUiPrimitiveKind.HorizontalSeparator),
            CapturedVerticalSeparatorNodeCount = result.RenderGraph?.AcceptedNodes.OfType<CapturedUiPrimitiveRenderNode>().Count(static node => node.Kind == CapturedUiPrimitiveKind.VerticalSeparator),
            CapturedBorderNodeCount = result.RenderGraph?.AcceptedNodes.OfType<CapturedUiPrimitiveRenderNode>().Count(static node => node.Kind == CapturedUiPrimitiveKind.RoundedBorder),
            AcceptedNodeCount = result.RenderGraph?.AcceptedNodes.Count
        });
    }

    /// <summary>
    /// Flattens the text analysis, candidate, typography and reconstruction results into one
    /// record. Status and reason are always taken from each result, while values under a null inner
    /// Analysis become null. Confidences pass through RoundNullable.
    /// </summary>
    private static CapturedTextDiagnosticSummary CreateCapturedTextDiagnosticSummary(EnhancedRenderGraph? graph)
    {
        if (graph is null)
        {
            return CapturedTextDiagnosticSummary.Empty;
        }

        var textAnalysis = graph.TextAnalysis;
        var analysis = textAnalysis.Analysis;
        var candidateAnalysis = graph.TextCandidates;
        var candidates = candidateAnalysis.Analysis;
        var typography = graph.TextTypography;
        var typographyAnalysis = typography.Analysis;
        // Reconstruction is summarised separately because its averages are non-nullable and need a
        // branch on a null analysis.
        var reconstruction = CreateReconstructionDiagnosticSummary(graph.TextReconstruction);
        // Arguments are positional and must follow the record's parameter order exactly. Swapping
        // two values of the same type would compile but mislabel JSON fields.
        return new CapturedTextDiagnosticSummary(
            textAnalysis.Status.ToString(),
            textAnalysis.ReasonCode,
            analysis?.Provider,
            analysis?.RecognizerLanguage,
            analysis?.Lines.Count,
            analysis?.WordCount,
            analysis?.TextAngleDegrees,
            candidateAnalysis.Status.ToString(),
            candidateAnalysis.ReasonCode,
            candidates?.Candidates.Count,
            candidates?.StrongCandidateCount,
            candidates?.WeakCandidateCount,
            candidates?.RejectedCount,
            RoundNullable(candidates?.AverageOverallConfidence),
            RoundNullable(candidates?.AverageRecognitionConfidence),
            RoundNullable(candidates?.AveragePixelEvidenceConfidence),
            RoundNullable(candidates?.AverageGeometryConfidence),
            RoundNullable(candidates?.LowerQuartileOverallConfidence),
            RoundNullable(candidates?.MedianOverallConfidence),
            RoundNullable(candidates?.UpperQuartileOverallConfidence),
            typography.Status.ToString(),
            typography.ReasonCode,
            typographyAnalysis?.Candidates.Count,
            typographyAnalysis?.FaithfulMatchCount,
            typographyAnalysis?.AmbiguousOrUnmatchedCount,
            RoundNullable(typographyAnalysis?.AverageBestMatchConfidence),
            reconstruction.Status,
            reconstruction.Reason,
            reconstruction.ProposalCount,
            reconstruction.RejectedCount,
            reconstruction.AverageRerenderSimilarity,
            reconstruction.AverageProposedConfidence,
            reconstruction.ReasonCounts);
    }

    /// <summary>
    /// With no analysis, only status and reason are filled and the other five fields are null.
    /// Otherwise both averages are rounded to four decimals, for example 0.987654 becomes 0.9877.
    /// </summary>
    private static ReconstructionDiagnosticSummary CreateReconstructionDiagnosticSummary(
        CapturedTextReconstructionAnalysisResult reconstruction)
    {
        var analysis = reconstruction.Analysis;
        return analysis is null
            ? new ReconstructionDiagnosticSummary(
                reconstruction.Status.ToString(),
                reconstruction.ReasonCode,
                null,
                null,
                null,
                null,
                null)
            : new ReconstructionDiagnosticSummary(
                reconstruction.Status.ToString(),
                reconstruction.ReasonCode,
                analysis.ProposedCount,
                analysis.RejectedCount,
                Math.Round(analysis.AverageRerenderSimilarity, 4),
                Math.Round(analysis.AverageProposedConfidence, 4),
                analysis.ReasonCounts);
    }

    /// <summary>
    /// Rounds to four decimals and passes null through. For example, 0.333333 becomes 0.3333.
    /// </summary>
    private static double? RoundNullable(double? value)
    {
        return value.HasValue ? Math.Round(value.Value, 4) : null;
    }

    /// <summary>
    /// Count and native error default to zero, so a caller that omits them still records explicit
    /// zeros.
    /// </summary>
    public void RecordRecordingInput(string detailCode, int count = 0, int nativeError = 0)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "recording-input",
            DetailCode = detailCode,
            Count = count,
            NativeError = nativeError
        });
    }

    /// <summary>
    /// Records only the detail code under the routed-intent-rejected kind.
    /// </summary>
    public void RecordPipeRejection(string detailCode)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "routed-intent-rejected",
            DetailCode = detailCode
        });
    }

    /// <summary>
    /// Records where a rejected path came from and why, as strings the caller supplies.
    /// </summary>
    public void RecordUntrustedPathRejected(string origin, string reason)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "untrusted-path-rejected",
            Origin = origin,
            Reason = reason
        });
    }

    /// <summary>
    /// Records the accepted intent string as given.
    /// </summary>
    public void RecordPipeAccepted(string intent)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "routed-intent-accepted",
            Intent = intent
        });
    }

    /// <summary>
    /// A null result throws before queuing. Code formats are de-duplicated and sorted, so repeated
    /// formats appear once in a stable order, next to the total code count.
    /// </summary>
    public void RecordOcrResult(OcrWorkflowResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "ocr-finished",
            Result = result.Status.ToString(),
            result.DetailCode,
            Mode = result.Mode.ToString(),
            result.InputKind,
            result.Provider,
            result.Language,
            result.LineCount,
            result.WordCount,
            result.Width,
            result.Height,
            result.ClipboardPublished,
            result.PreviewPending,
            CodeCount = result.RecognizedCodes.Count,
            CodeFormats = result.RecognizedCodes.Select(static code => code.Format).Distinct().OrderBy(static format => format).ToArray(),
            LinkCount = result.DetectedLinks.Count
        });
    }

    /// <summary>
    /// The automatic flag is written as "automatic" or "manual". Output size, memory budget and
    /// maximum dimension are taken from the session snapshot at start.
    /// </summary>
    public void RecordStitchStarted(
        DesktopPhysicalRect bounds,
        StitchDirection direction,
        bool automatic,
        StitchSessionSnapshot snapshot,
        string captureScaleMetadata,
        int sourceDisplayCount,
        string scaleNormalization)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "stitch-started",
            Direction = direction.ToString(),
            Mode = automatic ? "automatic" : "manual",
            Bounds = new { bounds.Left, bounds.Top, bounds.Right, bounds.Bottom },
            OutputWidth = snapshot.OutputWidth,
            OutputHeight = snapshot.OutputHeight,
            CaptureScaleMetadata = captureScaleMetadata,
            SourceDisplayCount = sourceDisplayCount,
            ScaleNormalization = scaleNormalization,
            MemoryBudgetMegabytes = snapshot.MemoryBudgetMegabytes,
            MaximumDimension = snapshot.MaximumDimension
        });
    }

    /// <summary>
    /// Records both scale metadata strings side by side with the caller's compatibility verdict.
    /// The comparison itself is not performed here.
    /// </summary>
    public void RecordStitchScaleCompatibility(
        string phase,
        string sessionCaptureScaleMetadata,
        string currentCaptureScaleMetadata,
        bool compatible,
        string detailCode)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "stitch-scale-compatibility",
            Phase = phase,
            SessionCaptureScaleMetadata = sessionCaptureScaleMetadata,
            CurrentCaptureScaleMetadata = currentCaptureScaleMetadata,
            Compatible = compatible,
            DetailCode = detailCode
        });
    }

    /// <summary>
    /// Writes source and normalized dimensions together, so the applied scaling can be checked from
    /// the log. For example, a 1000 by 500 source with normalized size 1500 by 750 shows a factor
    /// of 1.5.
    /// </summary>
    public void RecordStitchScaleNormalization(
        string mode,
        double sourceScale,
        double sessionScale,
        double sourceDpiX,
        double sourceDpiY,
        double sessionDpiX,
        double sessionDpiY,
        int sourceWidth,
        int sourceHeight,
        int normalizedWidth,
        int normalizedHeight,
        DesktopPhysicalRect captureBounds,
        string detailCode)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "stitch-scale-normalization",
            Mode = mode,
            SourceCaptureScale = sourceScale,
            SessionCaptureScale = sessionScale,
            SourceDpiX = sourceDpiX,
            SourceDpiY = sourceDpiY,
            SessionDpiX = sessionDpiX,
            SessionDpiY = sessionDpiY,
            SourceWidth = sourceWidth,
            SourceHeight = sourceHeight,
            NormalizedWidth = normalizedWidth,
            NormalizedHeight = normalizedHeight,
            CaptureBounds = new
            {
                captureBounds.Left,
                captureBounds.Top,
                captureBounds.Right,
                captureBounds.Bottom
            },
            DetailCode = detailCode
        });
    }

    /// <summary>
    /// The match difference is rounded to three decimals, for example 0.04567 becomes 0.046. Null
    /// stays null through the pattern match.
    /// </summary>
    public void RecordStitchStep(StitchStepResult result)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "stitch-step",
            Result = result.Kind.ToString(),
            result.AcceptedFrames,
            result.IgnoredFrames,
            result.OutputWidth,
            result.OutputHeight,
            result.DisplacementPixels,
            MatchDifference = result.MatchDifference is { } difference ? Math.Round(difference, 3) : (double?)null,
            result.StaticHeaderRows,
            result.StaticFooterRows,
            result.StaticLeftColumns,
            result.StaticRightColumns
        });
    }

    /// <summary>
    /// Keeps both raw and effective maximum, so the log shows which bound decided the end-of-scroll
    /// flag.
    /// </summary>
    public void RecordStitchScrollPosition(
        string phase,
        StitchDirection direction,
        int position,
        int minimum,
        int rawMaximum,
        int effectiveMaximum,
        uint pageSize,
        bool atEnd)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "stitch-scroll-position",
            Phase = phase,
            Direction = direction.ToString(),
            Position = position,
            Minimum = minimum,
            RawMaximum = rawMaximum,
            EffectiveMaximum = effectiveMaximum,
            PageSize = pageSize,
            EndDetected = atEnd
        });
    }

    /// <summary>
    /// Same three-decimal rounding as RecordStitchStep, applied to the snapshot's last match
    /// difference.
    /// </summary>
    public void RecordStitchFinished(StitchSessionSnapshot snapshot, CaptureResultKind result, string detailCode)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "stitch-finished",
            Result = result.ToString(),
            DetailCode = detailCode,
            snapshot.AcceptedFrames,
            snapshot.IgnoredFrames,
            snapshot.OutputWidth,
            snapshot.OutputHeight,
            LastDisplacementPixels = snapshot.LastDisplacementPixels,
            LastMatchDifference = snapshot.LastMatchDifference is { } difference ? Math.Round(difference, 3) : (double?)null,
            snapshot.StaticHeaderRows,
            snapshot.StaticFooterRows,
            snapshot.StaticLeftColumns,
            snapshot.StaticRightColumns
        });
    }

    /// <summary>
    /// The exception's HResult, as eight hex digits, is stored under the Win32Error key.
    /// </summary>
    public void RecordPipeListenerFailure(Exception exception)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "intent-pipe-failed",
            FailureType = exception.GetType().Name,
            Win32Error = exception.HResult.ToString("X8", CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Only the selection's size, scale metadata and slice count are logged, not its position.
    /// </summary>
    public void RecordSelectionPersistence(Selection selection, bool persisted)
    {
        Write(new
        {
            Timestamp = DateTimeOffset.UtcNow,
            Kind = "previous-area-updated",
            Persisted = persisted,
            Width = selection.Bounds.Width,
            Height = selection.Bounds.Height,
            CaptureScaleMetadata = selection.CaptureScaleMetadata,
            SliceCount = selection.Slices.Count
        });
    }

    /// <summary>
    /// TryWrite on an unbounded channel fails only once the channel is completed. The result is
    /// discarded, so such entries are dropped without error.
    /// </summary>
    private void Write(object entry)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _ = _entries.Writer.TryWrite(entry);
        }
    }

    /// <summary>
    /// Single consumer of the channel, running until the channel is completed and empty.
    /// </summary>
    private async Task WriteQueuedEntriesAsync()
    {
        var reader = _entries.Reader;
        var batch = new List<object>(MaximumBatchSize);

        // WaitToReadAsync returns false only after completion with nothing left to read, which
        // ends this loop and the task.
        while (await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            batch.Clear();
            // Takes already-queued entries without waiting. For example, 150 queued entries are
            // appended as 64, 64 and 22 over three iterations.
            while (batch.Count < MaximumBatchSize && reader.TryRead(out var entry))
            {
                batch.Add(entry);
            }

            // Awaiting each append before reading the next batch keeps file writes sequential and
            // lines in enqueue order.
            await AppendBatchAsync(batch).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Serializes a batch and appends it in one call. The listed exception types are caught so no
    /// logging failure reaches the writer loop.
    /// </summary>
    private async Task AppendBatchAsync(IReadOnlyList<object> batch)
    {
        // Avoids creating the directory or touching the file when a wake-up finds nothing to read.
        if (batch.Count == 0)
        {
            return;
        }

        try
        {
            // Runs before every append, so a folder removed while the app is running is recreated.
            _ = Directory.CreateDirectory(_directory);
            // Presizes the buffer at about 256 characters per entry to reduce growth copies.
            var builder = new StringBuilder(batch.Count * 256);
            foreach (var entry in batch)
            {
                // Serializing through the object type makes System.Text.Json use each entry's
                // runtime type, so all anonymous properties are written with their declared names.
                _ = builder.Append(JsonSerializer.Serialize(entry));
                _ = builder.AppendLine();
            }

            // One append per batch, rather than per entry, keeps the number of file opens
            // proportional to batches.
            await File.AppendAllTextAsync(Path.Combine(_directory, "diagnostics.jsonl"), builder.ToString())
                .ConfigureAwait(false);
        }
        catch (IOException)
        {
            // Diagnostics never affect the captured image or user interaction.
        }
        catch (UnauthorizedAccessException)
        {
            // A read-only customized profile must not turn capture into a failure.
        }
        catch (JsonException)
        {
        }
        catch (NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Flat holder for the capture text fields read by RecordCaptureResult. All members are
    /// nullable so absent analyses serialize as null.
    /// </summary>
    private sealed record CapturedTextDiagnosticSummary(
        string? AnalysisStatus,
        string? AnalysisReason,
        string? Provider,
        string? Language,
        int? LineCount,
        int? WordCount,
        double? AngleDegrees,
        string? CandidateStatus,
        string? CandidateReason,
        int? CandidateCount,
        int? StrongCandidateCount,
        int? WeakCandidateCount,
        int? RejectedCandidateCount,
        double? AverageConfidence,
        double? AverageRecognitionConfidence,
        double? AveragePixelEvidenceConfidence,
        double? AverageGeometryConfidence,
        double? ConfidenceP25,
        double? ConfidenceP50,
        double? ConfidenceP75,
        string? TypographyStatus,
        string? TypographyReason,
        int? TypographyCandidateCount,
        int? FaithfulFontMatchCount,
        int? AmbiguousFontMatchCount,
        double? AverageFontMatchConfidence,
        string? ReconstructionStatus,
        string? ReconstructionReason,
        int? ReconstructionProposalCount,
        int? ReconstructionRejectedCount,
        double? AverageRerenderSimilarity,
        double? AverageProposedConfidence,
        IReadOnlyDictionary<string, int>? ReconstructionReasonCounts)
    {
        /// <summary>
        /// Shared instance with all 33 members null, used when a capture has no render graph.
        /// </summary>
        public static CapturedTextDiagnosticSummary Empty { get; } = new(
            null, null, null, null, null, null, null,
            null, null, null, null, null, null,
            null, null, null, null, null, null, null,
            null, null, null, null, null, null,
            null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Reconstruction fields fed into the last seven positions of the text summary.
    /// </summary>
    private sealed record ReconstructionDiagnosticSummary(
        string? Status,
        string? Reason,
        int? ProposalCount,
        int? RejectedCount,
        double? AverageRerenderSimilarity,
        double? AverageProposedConfidence,
        IReadOnlyDictionary<string, int>? ReasonCounts);
}
