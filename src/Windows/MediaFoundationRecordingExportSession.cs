/*
 * Exports an edited recording. Media Foundation source readers decode the source video and audio,
 * the edit pipeline renders each output frame, and the frames and 16-bit PCM go to a
 * container-specific writer. The public entry points check the destination, extension and alpha
 * needs, fold stacked-alpha and GIF settings into the state, and then run ExportOnWorker on a
 * thread-pool task. Video follows the project timeline: authored pre-roll, then a gap fill and the
 * frames for each clip-plan piece, then a trailing gap and the authored outro. All of these share
 * one output frame index passed by ref. Audio is cut to the same clip plan, with silence in the
 * gaps.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows;

internal static partial class MediaFoundationRecordingExportSession
{
    /// <summary>
    /// TimeSpan ticks and Media Foundation sample times both count 100 ns units, so one second is
    /// 10,000,000 units. Every conversion between time, video frame index and audio sample index
    /// here multiplies or divides by this value.
    /// </summary>
    private const long UnitsPerSecond = TimeSpan.TicksPerSecond;
    /// <summary>
    /// CreateVideoReader rejects a source whose rounded frame rate falls below this bound or above
    /// MaximumFrameRate.
    /// </summary>
    private const int MinimumFrameRate = 10;
    private const int MaximumFrameRate = 120;
    /// <summary>
    /// Used as the video bitrate in VideoExportFormat when the source's native media type has no
    /// readable average-bitrate attribute.
    /// </summary>
    private const int DefaultVideoBitrate = 8_000_000;

    /// <summary>
    /// One retained piece of a clip after trim and ripple cuts are applied. The Original pair is
    /// the clip's full bounds, used to place the background frame an exit transition fades into.
    /// The Source pair is the range actually decoded, with an exclusive end. The Output pair is
    /// where that range lands on the project timeline.
    /// </summary>
    private readonly record struct RecordingExportClipRange(
        Guid ClipId,
        long OriginalSourceStart100Nanoseconds,
        long OriginalSourceEnd100NanosecondsExclusive,
        long SourceStart100Nanoseconds,
        long SourceEnd100NanosecondsExclusive,
        long OutputStart100Nanoseconds,
        long OutputEnd100Nanoseconds);

    /// <summary>
    /// Per-clip transition inputs, resolved once before a clip is decoded. An entrance blends from
    /// EntranceOutgoingFrame into the clip's frames. An exit blends the clip's frames into
    /// ExitIncomingFrame. Each transition and its frame are null when no transition of that kind
    /// with a positive duration applies.
    /// </summary>
    private readonly record struct RecordingClipTransitionContext(
        RecordingTransitionEdit? EntranceTransition,
        byte[]? EntranceOutgoingFrame,
        RecordingTransitionEdit? ExitTransition,
        byte[]? ExitIncomingFrame);

    /// <summary>
    /// Shape of the decoded video stream, shared by the reader checks and the renderers. FrameRate
    /// is the rounded integer rate that CreateVideoReader validated, and Width and Height are the
    /// even RGB32 decode size.
    /// </summary>
    private readonly record struct VideoExportFormat(
        int Width,
        int Height,
        int FrameRate,
        int VideoBitrate);

    /// <summary>
    /// Picks which earlier raw frame the motion-blur pass blends against. When the decoder delivers
    /// the same picture twice, blurring against that identical frame would show no motion, so the
    /// last distinct frame is used instead.
    /// </summary>
    private sealed class RepeatedFrames
    {
        /// <summary>
        /// Array reference of the frame passed in on the previous call. Comparing against it by
        /// reference shows whether the caller kept continuity.
        /// </summary>
        private byte[]? _previous;
        /// <summary>
        /// Last frame that differed from its successor. It moves forward only on non-repeated
        /// frames.
        /// </summary>
        private byte[]? _older;
        /// <summary>
        /// Whether the previous call saw a repeat, so only the first frame of a run of repeats
        /// switches to _older.
        /// </summary>
        private bool _previousRepeated;

        /// <summary>
        /// Returns the blur partner for frame: previous in the usual case, or _older on the first
        /// repeat of a run. It returns null when the caller has dropped its history.
        /// </summary>
        public byte[]? BlurFrom(byte[]? previous, RecordingPreviewFrame frame)
        {
            // The caller passes back the array it received from the last frame. A null or any
            // other reference means the blur history was reset, for example at a clip start,
            // stream tick or history reset timestamp, so the older state no longer applies.
            if (previous is null || previous != _previous)
            {
                _older = null;
                _previousRepeated = false;
            }

            var repeated = previous is not null
                && RecordingTemporalSampleRenderer.IsRepeat(
                    previous,
                    frame.BgraPixels,
                    frame.Width,
                    frame.Height,
                    frame.Stride);
            // Example with decoded frames A, B, B, B. For the first B, previous is A, there is no
            // repeat, and the result is A. For the second B, previous is B, it is a repeat, _older
            // is A and _previousRepeated is false, so the result is A. For the third B,
            // _previousRepeated is already true, so the result is B.
            var blurSource = repeated && !_previousRepeated && _older is not null
                ? _older
                : previous;
            // While frames keep repeating, _older stays on the last distinct frame and is not
            // overwritten by a copy of the repeated picture.
            if (!repeated)
            {
                _older = previous;
            }

            _previousRepeated = repeated;
            _previous = frame.BgraPixels;
            return blurSource;
        }
    }

    /// <summary>
    /// MP4 export with no progress reporting; all overloads funnel into ExportCoreAsync.
    /// </summary>
    public static Task<RecordingEditExportResult> ExportAsync(
        RecordingEditState state,
        string outputPath,
        CancellationToken cancellation = default)
    {
        return ExportCoreAsync(state, outputPath, null, RecordingExportContainer.Mp4, cancellation);
    }

    public static Task<RecordingEditExportResult> ExportWithProgressAsync(
        RecordingEditState state,
        string outputPath,
        IProgress<RecordingEditExportProgress>? progress,
        CancellationToken cancellation = default)
    {
        return ExportCoreAsync(state, outputPath, progress, RecordingExportContainer.Mp4, cancellation);
    }

    /// <summary>
    /// Same as the MP4 overload, but lets the caller choose the container.
    /// </summary>
    public static Task<RecordingEditExportResult> ExportWithProgressAsync(
        RecordingEditState state,
        string outputPath,
        IProgress<RecordingEditExportProgress>? progress,
        RecordingExportContainer container,
        CancellationToken cancellation)
    {
        return ExportCoreAsync(state, outputPath, progress, container, cancellation);
    }

    /// <summary>
    /// Container overload that also takes GIF options. Those options are used only when the
    /// container is GIF, and GifExportOptions.Default stands in when they are null.
    /// </summary>
    public static Task<RecordingEditExportResult> ExportWithProgressAsync(
        RecordingEditState state,
        string outputPath,
        IProgress<RecordingEditExportProgress>? progress,
        RecordingExportContainer container,
        GifExportOptions? gif,
        CancellationToken cancellation)
    {
        return ExportCoreAsync(state, outputPath, progress, container, cancellation, gif);
    }

    /// <summary>
    /// Input errors the user can correct are returned as already-completed failure tasks, so no
    /// worker is started for them. Only state that passes every check reaches Task.Run.
    /// </summary>
    private static Task<RecordingEditExportResult> ExportCoreAsync(
        RecordingEditState state,
        string outputPath,
        IProgress<RecordingEditExportProgress>? progress,
        RecordingExportContainer container,
        CancellationToken cancellation,
        GifExportOptions? gif = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        // Both paths are made absolute before comparing, so relative and absolute spellings of the
        // same file are matched. The comparison ignores case, as Windows paths do.
        var normalizedOutput = Path.GetFullPath(outputPath);
        var sourcePath = Path.GetFullPath(state.Source.FilePath);
        if (string.Equals(normalizedOutput, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(RecordingEditExportResult.Failure(
                "Choose a different file name so the original recording remains unchanged.",
                "recording-edit-export-source-overwrite-rejected"));
        }

        // The output path's extension must equal the container's own extension, ignoring case. For
        // example, a GIF export to a .mp4 name is rejected.
        if (!string.Equals(
            Path.GetExtension(normalizedOutput),
            RecordingExportContainers.Extension(container),
            StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(RecordingEditExportResult.Failure(
                $"This export format must use the {RecordingExportContainers.Extension(container)} extension.",
                "recording-edit-export-extension-unsupported"));
        }

        // Containers that carry alpha are refused when the project has no transparent backdrop or
        // background, because such an export would contain only opaque pixels.
        if (RecordingExportContainers.HasAlpha(container)
            && !RecordingExportContainers.ProjectHasAlpha(state))
        {
            return Task.FromResult(RecordingEditExportResult.Failure(
                "This format needs a transparent background. Turn on Transparent background in the export dialog, or pick Transparent as the video's background or the device's backdrop.",
                "recording-edit-export-no-alpha"));
        }

        // For stacked alpha, the resolution and frame rate are replaced with the container's
        // effective values before any planning, so the output plan, schedules and writer all see
        // the adjusted state.
        if (container == RecordingExportContainer.StackedAlphaMp4)
        {
            state = state with
            {
                OutputResolution = RecordingExportContainers.EffectiveResolution(container, state),
                OutputFrameRate = RecordingExportContainers.EffectiveFrameRate(
                    container,
                    state.OutputFrameRate),
            };
        }

        // GIF: fold the GIF-only settings into the shared export state.
        if (container == RecordingExportContainer.Gif)
        {
            // GIF options are normalized, with defaults when none are given, and the GIF frame
            // rate becomes the project output frame rate, so the render schedule produces exactly
            // the frames the GIF encoder will receive.
            gif = (gif ?? GifExportOptions.Default).Normalize();
            state = state with { OutputFrameRate = gif.FrameRate };
        }

        // The token is passed to Task.Run too, so the task is cancelled without running
        // ExportOnWorker if cancellation was already requested before the worker starts.
        return Task.Run(() =>
        {
            // WithCurrentHandoff runs inside the worker, so it is applied as part of the
            // background work.
            return ExportOnWorker(
                RecordingIntroScreenCapture.WithCurrentHandoff(state),
                normalizedOutput,
                progress,
                container,
                gif,
                cancellation);
        }, cancellation);
    }

    // Headless: render the edited composition frame by frame into `capture`,
    // with audio left out.
    public static RecordingEditExportResult RenderFrames(
        RecordingEditState state,
        Func<RecordingEditVideoOutputPlan, IRecordingVideoFrameWriter> capture,
        CancellationToken cancellation)
    {
        // Audio is turned off on the state, and frames go to the writer returned by capture. The
        // unique temporary .mp4 name only fills the output-path argument of ExportOnWorker.
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(capture);
        var temporaryPath = Path.Combine(
            Path.GetTempPath(),
            $"galdavio-frames-{Guid.NewGuid():N}.mp4");
        return ExportOnWorker(
            state.WithAudioIncluded(false),
            temporaryPath,
            null,
            RecordingExportContainer.Mp4,
            null,
            cancellation,
            capture);
    }

    /// <summary>
    /// GIF and capture writers are opened immediately. For every other container, the open delegate
    /// is handed to DeferredFrameWriter instead of being invoked here.
    /// </summary>
    private static IRecordingVideoFrameWriter OpenExportWriter(
        Func<IRecordingVideoFrameWriter> open,
        GifExportOptions? gif,
        Func<RecordingEditVideoOutputPlan, IRecordingVideoFrameWriter>? capture)
    {
        if (gif is not null || capture is not null)
        {
            return open();
        }

        return new DeferredFrameWriter(open);
    }

    /// <summary>
    /// Progress stage label for the phase after rendering. Containers with no case of their own,
    /// such as Mp4, Mp4Av1 and StackedAlphaMp4, report the MP4 label.
    /// </summary>
    private static string FinalizingStage(RecordingExportContainer container)
    {
        return container switch
        {
            RecordingExportContainer.Gif => "Encoding GIF",
            RecordingExportContainer.WebmAlpha or RecordingExportContainer.Webm => "Finalizing WebM",
            RecordingExportContainer.MovAlpha => "Finalizing MOV",
            _ => "Finalizing MP4",
        };
    }

    private static GifExportFrameWriter CreateGifWriter(
        string temporaryPath,
        RecordingEditVideoOutputPlan outputPlan,
        GifExportOptions gif,
        RecordingEditState state,
        IProgress<RecordingEditExportProgress>? progress,
        long outputDuration100Nanoseconds,
        CancellationToken cancellation)
    {
        // The writer is told whether the project has alpha, and it receives the same token as the
        // export.
        var writer = new GifExportFrameWriter(
            temporaryPath,
            outputPlan,
            gif,
            RecordingExportContainers.ProjectHasAlpha(state),
            cancellation);
        // Captured by the callback, so a report goes out only when the whole-number percent
        // changes, not for every encoded frame.
        var lastPercent = -1;
        writer.EncodeProgress = (done, total) =>
        {
            // GIF encoding fills the 90–99 % band, above the 0–90 % that video rendering reports.
            // For example, done 50 of total 100 gives 90 + 9·50/100 = 94. The 9L keeps the product
            // in long arithmetic, and Math.Max(1, total) avoids dividing by zero when total is 0.
            var percent = 90 + (int)(9L * done / Math.Max(1, total));
            if (percent != lastPercent)
            {
                lastPercent = percent;
                ReportProgress(
                    progress,
                    percent,
                    "Encoding GIF",
                    done,
                    outputDuration100Nanoseconds,
                    outputDuration100Nanoseconds);
            }
        };
        return writer;
    }

    private static RecordingEditExportResult GifExportResult(
        GifExportFrameWriter writer,
        string outputPath,
        long outputDuration100Nanoseconds,
        int renderedFrames)
    {
        // The size is read from the finished file on disk, so the message reports the real encoded
        // size.
        var fileBytes = new FileInfo(outputPath).Length;
        // Sizes of at least 1 MiB show as MB with one decimal, for example 3,670,016 bytes as 3.5
        // MB. Smaller sizes show whole KB floored, with at least 1 KB, so a 300-byte file reads 1
        // KB.
        var size = fileBytes >= 1_048_576
            ? $"{fileBytes / 1_048_576.0:0.0} MB"
            : $"{Math.Max(1L, fileBytes / 1024)} KB";
        // A note is added above 25 MiB (26,214,400 bytes). The check uses > and the label uses the
        // same base-1024 units, so a file of exactly 25 MiB gets no note.
        var sizeNote = fileBytes > 25L * 1024 * 1024
            ? " It is over 25 MB, which many chat apps and mail servers reject; try Smaller file, 480 px or a lower FPS."
            : string.Empty;
        return new RecordingEditExportResult(
            true,
            $"Animated GIF exported ({size}, {writer.WrittenFrameCount} GIF frames, {writer.PaletteColorCount} colours, no audio).{sizeNote}",
            outputPath,
            outputDuration100Nanoseconds,
            renderedFrames);
    }

    /// <summary>
    /// Returns the reframe track and encode plan when the output aspect needs reframing. Otherwise
    /// it resets state to the source aspect through the ref parameter, so later stages such as the
    /// caption and shortcut checks in RenderSemanticPresentationFrame treat the export as not
    /// reframed.
    /// </summary>
    private static (RecordingAspectReframeTrack? Track, RecordingEditVideoOutputPlan? EncodePlan) ResolveReframe(
        RecordingExportContainer container,
        ref RecordingEditState state,
        VideoExportFormat videoFormat,
        RecordingEditVideoOutputPlan outputPlan)
    {
        // GIF exports get no reframe track, so for GIF the code below always takes the reset
        // branch.
        var reframeTrack = container != RecordingExportContainer.Gif
            ? RecordingAspectReframeTrack.Create(state, CreateZoomEvaluator(state, videoFormat))
            : null;
        var reframePlan = reframeTrack is null
            ? null
            : RecordingAspectReframe.ResolveEncodePlan(outputPlan, state.OutputAspect);
        // The track and the plan both have to exist. A missing encode plan also falls back to the
        // source aspect, even when a track was built.
        if (reframePlan is null)
        {
            state = state.WithOutputAspect(RecordingOutputAspect.Source);
            return (null, null);
        }

        return (reframeTrack, reframePlan);
    }

    /// <summary>
    /// Returns null when both paths are usable, or a failure result describing the first problem
    /// found.
    /// </summary>
    private static RecordingEditExportResult? CheckPaths(string sourcePath, string outputPath)
    {
        if (!File.Exists(sourcePath))
        {
            return RecordingEditExportResult.Failure(
                "The original recording could not be found.",
                "recording-edit-export-source-missing");
        }

        // Path.GetDirectoryName gives null for a drive root, so an output path that names no
        // containing directory is rejected.
        return string.IsNullOrWhiteSpace(Path.GetDirectoryName(outputPath))
            ? RecordingEditExportResult.Failure(
                "The export destination is invalid.",
                "recording-edit-export-destination-invalid")
            : null;
    }

    /// <summary>
    /// Wraps the encoder writer in AspectReframeFrameWriter only when both the reframe plan and the
    /// track are present. Otherwise the writer is returned unchanged.
    /// </summary>
    private static IRecordingVideoFrameWriter WrapReframe(
        IRecordingVideoFrameWriter writer,
        RecordingEditVideoOutputPlan outputPlan,
        RecordingEditVideoOutputPlan? reframePlan,
        RecordingEditState state,
        RecordingAspectReframeTrack? reframeTrack,
        CancellationToken cancellation)
    {
        return reframePlan is not null && reframeTrack is not null
            ? new AspectReframeFrameWriter(
                writer,
                outputPlan,
                reframePlan.Value,
                state,
                reframeTrack,
                cancellation)
            : writer;
    }

    /// <summary>
    /// Writer choice, in order: the caller's capture writer, then the GPU tilt writer for MP4 or
    /// AV1 MP4 when it applies and the output is not reframed, then a writer chosen by container.
    /// </summary>
    private static IRecordingVideoFrameWriter CreateFrameWriter(
        RecordingExportContainer container,
        string temporaryPath,
        RecordingEditVideoOutputPlan outputPlan,
        RecordingOptions options,
        RecordingAudioOutputFormat? audioFormat,
        int videoBitrate,
        int frameRate,
        RecordingEditState state,
        Func<RecordingEditVideoOutputPlan, IRecordingVideoFrameWriter>? capture = null,
        bool reframed = false)
    {
        if (capture is not null)
        {
            return capture(outputPlan);
        }

        // The tilt path is skipped when reframing wraps the writer. A null from TryOpen falls
        // through to the regular container writers.
        if ((container is RecordingExportContainer.Mp4
                || container is RecordingExportContainer.Mp4Av1)
            && !reframed
            && ExportGpuTiltWriter.Applies(state))
        {
            var tilt = ExportGpuTiltWriter.TryOpen(
                temporaryPath,
                outputPlan,
                options,
                audioFormat);
            if (tilt is not null)
            {
                return tilt;
            }
        }

        switch (container)
        {
            case RecordingExportContainer.StackedAlphaMp4:
            {
                // The encoded picture is twice the content height, so the bitrate is resolved for
                // that doubled area instead of reusing options.VideoBitrate.
                // StackedAlphaFrameWriter itself receives the single content size.
                var stackedBitrate = RecordingOptions.ResolveRenderedVideoBitrate(
                    outputPlan.EncodeWidth,
                    outputPlan.EncodeHeight * 2,
                    frameRate,
                    state.OutputQuality);
                return new StackedAlphaFrameWriter(
                    MediaFoundationMp4Writer.Create(
                        temporaryPath,
                        outputPlan.EncodeWidth,
                        outputPlan.EncodeHeight * 2,
                        options with { VideoBitrate = stackedBitrate },
                        audioFormat),
                    outputPlan.EncodeWidth,
                    outputPlan.EncodeHeight);
            }

            case RecordingExportContainer.WebmAlpha:
            case RecordingExportContainer.Webm:
                // Both WebM containers use the VP9 writer. The first flag is true only for
                // WebmAlpha. The second is true only for plain WebM when the project has alpha.
                return WebmVp9AlphaWriter.Create(
                    temporaryPath,
                    outputPlan.EncodeWidth,
                    outputPlan.EncodeHeight,
                    frameRate,
                    state.OutputQuality,
                    container == RecordingExportContainer.WebmAlpha,
                    container == RecordingExportContainer.Webm && RecordingExportContainers.ProjectHasAlpha(state),
                    audioFormat);

            case RecordingExportContainer.MovAlpha:
                return QuickTimeAnimationWriter.Create(
                    temporaryPath,
                    outputPlan.EncodeWidth,
                    outputPlan.EncodeHeight,
                    frameRate,
                    audioFormat);

            default:
            {
                // Plain MP4 and AV1 MP4 use the Media Foundation writer at the encode size with
                // the caller's options.
                var inner = MediaFoundationMp4Writer.Create(
                    temporaryPath,
                    outputPlan.EncodeWidth,
                    outputPlan.EncodeHeight,
                    options,
                    audioFormat);
                // Set from ProjectHasAlpha, so the writer gets this flag only when the project
                // actually produces transparent pixels.
                inner.FlattenAlphaOverBlack = RecordingExportContainers.ProjectHasAlpha(state);
                return inner;
            }
        }
    }

    /// <summary>
    /// Opens the first video stream, deselecting all others, and validates its size and rate. It
    /// asks the reader for RGB32 at the native size and returns the reader along with the format.
    /// On any failure the reader is disposed before the exception propagates.
    /// </summary>
    private static IMFSourceReader CreateVideoReader(string path, out VideoExportFormat format)
    {
        using var readerAttributes = MediaFactory.MFCreateAttributes(1);
        // Advanced video processing is enabled on the reader; the RGB32 output type set further
        // down relies on the reader converting the decoded format.
        readerAttributes.Set(SourceReaderAttributeKeys.EnableAdvancedVideoProcessing, 1u);
        var reader = MediaFactory.MFCreateSourceReaderFromURL(path, readerAttributes);
        try
        {
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, true);

            using var nativeType = reader.GetNativeMediaType(
                SourceReaderIndex.FirstVideoStream,
                0) ?? throw new NotSupportedException(
                    "The recording does not contain a readable video stream.");
            // Media Foundation packs the frame size into one 64-bit value, with width in the high
            // 32 bits and height in the low 32 bits. PackPair builds values with the same layout.
            // The checked casts throw if a half does not fit in int.
            var packedSize = nativeType.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            var width = checked((int)(packedSize >> 32));
            var height = checked((int)(packedSize & 0xffff_ffff));
            // Width and height must each be even and lie within 2..16384; for example, 1366 × 768
            // passes and 1365 × 768 is rejected.
            if (width < 2 || height < 2 || width > 16384 || height > 16384
                || (width & 1) != 0 || (height & 1) != 0)
            {
                throw new NotSupportedException(
                    $"This export build requires even video dimensions between 2 and 16384 pixels; the source is {width} × {height}.");
            }

            var packedFrameRate = nativeType.GetUInt64(MediaTypeAttributeKeys.FrameRate);
            var numerator = checked((int)(packedFrameRate >> 32));
            var denominator = checked((int)(packedFrameRate & 0xffff_ffff));
            if (denominator <= 0 || numerator <= 0)
            {
                throw new NotSupportedException("This export build requires an integer source frame rate.");
            }

            // The rounded rate must lie within 1 % of the exact rate. For example, 30000/1001 ≈
            // 29.97 rounds to 30 and is accepted, since 0.03 ≤ 0.3. A rate of 25/2 = 12.5 rounds
            // to 12 under the default to-even rounding, and the difference of 0.5 exceeds 0.12, so
            // it is rejected.
            var exactFrameRate = (double)numerator / denominator;
            var frameRate = (int)Math.Round(exactFrameRate);
            if (frameRate <= 0
                || Math.Abs(exactFrameRate - frameRate) > frameRate * 0.01)
            {
                throw new NotSupportedException("This export build requires an integer source frame rate.");
            }

            if (frameRate < MinimumFrameRate || frameRate > MaximumFrameRate)
            {
                throw new NotSupportedException(
                    $"This export build supports source frame rates from {MinimumFrameRate} to {MaximumFrameRate} FPS; the source is {frameRate} FPS.");
            }

            // The native average bitrate is clamped to 1–240 Mbit/s. For example, a reported
            // 500,000 becomes 1,000,000. If the attribute cannot be read, DefaultVideoBitrate is
            // used.
            var bitrate = TryGetUInt32(nativeType, MediaTypeAttributeKeys.AvgBitrate, out var nativeBitrate)
                ? checked((int)Math.Clamp(nativeBitrate, 1_000_000u, 240_000_000u))
                : DefaultVideoBitrate;

            // The output type requests RGB32 at exactly the native frame size.
            // CurrentVideoTypeMatches later compares the current type against this subtype and
            // size.
            using var outputType = MediaFactory.MFCreateMediaType();
            outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            outputType.Set(MediaTypeAttributeKeys.FrameSize, PackPair(width, height));
            // Keep the source reader at square pixels.
            outputType.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackPair(1, 1));
            outputType.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
            // From here on, ReadSample delivers RGB32 frames of width × height that
            // MediaFoundationRecordingReader.CopyDecodedFrame can copy.
            reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, outputType);

            format = new VideoExportFormat(width, height, frameRate, bitrate);
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    // The edited output is timestamped from its beginning. Measure the first
    // decoded sample once; every decoded clip then uses the same subtraction.
    private static long ResolveVideoTimestampOrigin(
        IMFSourceReader reader,
        VideoExportFormat format,
        CancellationToken cancellation)
    {
        // Rewinds first, so the origin is the stream's first decodable frame wherever the reader
        // was left.
        SeekToRangeStart(reader, 0);
        // Up to 256 reads are tried. Reads that return no sample without end of stream are
        // skipped; a decode error, a native type change or a current type that no longer matches
        // throws.
        for (var attempt = 0; attempt < 256; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();

            using var sample = reader.ReadSample(
                SourceReaderIndex.FirstVideoStream,
                SourceReaderControlFlag.None,
                out _,
                out var flags,
                out var timestamp);
            if ((flags & SourceReaderFlag.Error) != 0)
            {
                throw new InvalidOperationException("Windows Media Foundation reported a video decode error while resolving the source timestamp origin.");
            }
            if ((flags & SourceReaderFlag.NativeMediaTypeChanged) != 0)
            {
                throw new InvalidOperationException("The video stream changed format while resolving the source timestamp origin.");
            }
            if (sample is not null)
            {
                if ((flags & SourceReaderFlag.CurrentMediaTypeChanged) != 0
                    && !CurrentVideoTypeMatches(reader, format))
                {
                    throw new InvalidOperationException("The decoded video format changed while resolving the source timestamp origin.");
                }

                // Rewinds again so the caller starts decoding from the beginning. The raw
                // timestamp of the first sample is returned; NormalizeVideoTimestamp subtracts it
                // from later samples.
                SeekToRangeStart(reader, 0);
                return timestamp;
            }

            // End of stream before any sample means the file has no decodable frame, and that is
            // reported by the exception after the loop.
            if ((flags & SourceReaderFlag.EndOfStream) != 0)
            {
                break;
            }
        }

        SeekToRangeStart(reader, 0);
        throw new InvalidOperationException("The recording does not contain a decodable video frame.");
    }

    /// <summary>
    /// Shifts a raw sample time onto the edited timeline, whose zero is the first decoded frame.
    /// For example, origin 333,667 and raw 1,000,000 give 666,333. Raw times before the origin
    /// clamp to 0, and a subtraction that overflows throws.
    /// </summary>
    private static long NormalizeVideoTimestamp(
        long timestamp100Nanoseconds,
        long origin100Nanoseconds)
    {
        checked
        {
            var normalized = timestamp100Nanoseconds - origin100Nanoseconds;
            return Math.Max(0L, normalized);
        }
    }

    /// <summary>
    /// Returns a reader set to 16-bit PCM and its format. If the file has no first audio stream, it
    /// returns null with a null format. Rates other than 44.1 or 48 kHz and more than two channels
    /// throw NotSupportedException.
    /// </summary>
    private static IMFSourceReader? TryCreateAudioReader(
        string path,
        out RecordingAudioOutputFormat? audioFormat)
    {
        audioFormat = null;
        // A separate reader from the video one, so seeking for audio does not move the video read
        // position.
        var reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
        try
        {
            IMFMediaType? nativeType;
            try
            {
                nativeType = reader.GetNativeMediaType(SourceReaderIndex.FirstAudioStream, 0);
            }
            catch (SharpGen.Runtime.SharpGenException exception) when (
                exception.HResult == ResultCode.Invalidstreamnumber.Code)
            {
                reader.Dispose();
                return null;
            }

            // The native type is disposed on every path, including the early null return.
            using (nativeType)
            {
                if (nativeType is null)
                {
                    reader.Dispose();
                    return null;
                }

                var sampleRate = checked((int)nativeType.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond));
                var channels = checked((int)nativeType.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels));
                if ((sampleRate is not 44_100 and not 48_000)
                    || channels is not (1 or 2))
                {
                    throw new NotSupportedException(
                        $"The recording audio format is not supported for edited export yet ({sampleRate} Hz, {channels} channel(s)).");
                }

                // Only the first audio stream stays selected, so ReadSample on this reader yields
                // audio samples only.
                reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
                reader.SetStreamSelection(SourceReaderIndex.FirstAudioStream, true);

                // Block alignment and bytes per second come from RecordingAudioOutputFormat, so
                // the media type matches the format that WriteTrimmedAudio uses to split PCM into
                // frames.
                var outputFormat = new RecordingAudioOutputFormat(sampleRate, channels);
                using var outputType = MediaFactory.MFCreateMediaType();
                outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                outputType.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                outputType.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, checked((uint)sampleRate));
                outputType.Set(MediaTypeAttributeKeys.AudioNumChannels, checked((uint)channels));
                outputType.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                outputType.Set(MediaTypeAttributeKeys.AudioBlockAlignment, checked((uint)outputFormat.BlockAlign));
                outputType.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, checked((uint)outputFormat.AverageBytesPerSecond));
                outputType.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
                outputType.Set(MediaTypeAttributeKeys.FixedSizeSamples, 1u);
                reader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, outputType);

                audioFormat = outputFormat;
                return reader;
            }
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs only when cursor rendering is enabled and the timeline source bounds are valid. Hover
    /// reaction times are requested once up front with the flag set to false, and the result is
    /// discarded here. RenderSemanticPresentationFrame calls GetReactionTimes again for each frame,
    /// with the flag set to true.
    /// </summary>
    private static void StartCursorHoverAnalysis(
        RecordingEditState state,
        CancellationToken cancellation)
    {
        if (!state.Cursor.Normalize().IsEnabled)
        {
            return;
        }

        var bounds = state.TimelineSourceBounds;
        if (bounds is { IsValid: true })
        {
            _ = RecordingCursorHoverSync.GetReactionTimes(
                state.CursorSamples,
                state.Source.FilePath,
                bounds.Value,
                false,
                cancellation);
        }
    }

    // The read-ahead decoder pipeline lives in ExportVideoReadAhead; this
    // routine renders its frames into the output schedule.
    private static RecordingEditExportResult WriteTrimmedVideo(
        IMFSourceReader reader,
        IRecordingVideoFrameWriter writer,
        VideoExportFormat format,
        int outputFrameRate,
        RecordingEditVideoOutputPlan outputPlan,
        IReadOnlyList<RecordingExportClipRange> clipPlan,
        long outputDuration100Nanoseconds,
        long videoTimestampOrigin100Nanoseconds,
        RecordingEditState state,
        IProgress<RecordingEditExportProgress>? progress,
        CancellationToken cancellation)
    {
        // Nominal length of one source frame, used when a decoded sample reports no duration. At
        // 30 fps this is 333,333 units. Math.Max keeps it at least 1.
        var sourceFrameDuration = Math.Max(1L, UnitsPerSecond / format.FrameRate);
        var renderedFrames = 0;
        var outputFrameIndex = 0L;
        // Raw pixels of the last drawn sample in the current clip, used as the motion-blur
        // partner. It is cleared at each clip start, on stream ticks and at history reset
        // timestamps, and stays null when blur is off or the low-memory cinematic fallback is
        // active.
        byte[]? previousRawFrame = null;
        var repeatedFrames = new RepeatedFrames();
        // These scratch buffers are passed by ref through every helper. Each helper reallocates a
        // buffer only when the frame size changes, so buffers are reused across frames, gaps and
        // clips.
        byte[]? editedFrameBuffer = null;
        byte[]? cinematicFrameBuffer = null;
        byte[]? presentationFrameBuffer = null;
        byte[]? semanticPresentationFrameBuffer = null;
        byte[]? transitionFrameBuffer = null;
        byte[]? secondaryTransitionFrameBuffer = null;
        // Copy of the base frame written at the end of the pre-roll, of each gap and of each clip.
        // It starts as the intro's final frame, or as the backdrop when there is no intro.
        byte[]? lastBaseOutputFrame = null;
        byte[]? gapSourcePixels = null;
        var previousTimestamp = 0L;
        // Normalized once; every clip and frame helper receives the same settings.
        var temporalSettings = state.MotionBlur.Normalize();
        using var sourceMotionGpu = ExportSourceMotionGpu.TryCreate(temporalSettings);
        // Cinematic integrated rendering is used when the blur sample count reaches the
        // Cinematic256 level and the frame size is accepted. When the count qualifies but the size
        // is not accepted, the low-memory fallback flag is set instead.
        var (cinematicIntegrated, cinematicLowMemoryFallback) = ResolveCinematicExportMode(
            temporalSettings,
            format);
        // Holds shared render resources, including the cinematic GPU accumulator and the authored
        // scratch buffers, and is disposed when the method returns.
        using var renderSession = new RecordingCompositionRenderSession(RecordingRenderQualityPolicy.FinalQuality);
        var cinematicGpuAccumulator = renderSession.GetCinematicGpuAccumulator(cinematicIntegrated);
        var zoomEvaluator = CreateZoomEvaluator(state, format);
        StartCursorHoverAnalysis(state, cancellation);
        // Every video frame goes to this tail. It is disposed at method exit, but Complete is
        // called only at the end of the successful path, so early failure returns leave without
        // calling it.
        using var tail = new ExportFrameTail(writer, state, zoomEvaluator, cancellation);
        var lastReportedVideoPercent = -1;
        // The resizer and its destination buffer are both null when the output plan equals the
        // decoded size. In that case frames pass through at the source size.
        var (resizer, resizedFrame) = CreateFrameResizer(format, outputPlan, state);
        lastBaseOutputFrame = CreateInitialClipTransitionOutgoingFrame(
            state,
            outputPlan,
            renderSession,
            cancellation);
        // Reset timestamps are consumed in ascending order by SkipResetTimestamps and
        // ConsumeHistoryReset.
        var resetTimestamps = state.TemporalHistoryResetTimestamps100Nanoseconds;
        var projectTimeline = state.ProjectTimeline;
        var preRollDuration = projectTimeline.PreRollDuration;
        // Pre-roll frames cover project time before the first clip and advance outputFrameIndex,
        // so the clip frames that follow continue on the same grid.
        renderedFrames += WriteAuthoredPreRollFrames(
            reader,
            tail,
            format,
            outputFrameRate,
            outputPlan,
            state,
            renderSession,
            zoomEvaluator,
            resizer,
            resizedFrame,
            clipPlan,
            outputDuration100Nanoseconds,
            videoTimestampOrigin100Nanoseconds,
            ref outputFrameIndex,
            ref editedFrameBuffer,
            ref presentationFrameBuffer,
            ref semanticPresentationFrameBuffer,
            ref lastBaseOutputFrame,
            cancellation);
        // Project time already covered by written video. Each gap fill runs from here to the next
        // clip's output start.
        var trackedVideoBase = preRollDuration;
        // Increases by one for every cinematic history frame across all clips, so each GPU source
        // handle gets a distinct generation.
        var cinematicSourceGeneration = 0L;
        foreach (var clip in clipPlan)
        {
            // Fills any project time between the previous coverage and this clip's output start
            // with backdrop frames. It writes nothing when the two times meet.
            renderedFrames += WriteGapOutputFrames(
                renderSession,
                tail,
                format,
                outputFrameRate,
                state,
                zoomEvaluator,
                resizer,
                resizedFrame,
                outputDuration100Nanoseconds,
                trackedVideoBase,
                clip.OutputStart100Nanoseconds,
                ref outputFrameIndex,
                ref gapSourcePixels,
                ref presentationFrameBuffer,
                ref semanticPresentationFrameBuffer,
                ref lastBaseOutputFrame,
                cancellation);

            // Boundary frames are built before the seek below. They come from a separately opened
            // preview read or from rendered backdrop pixels, not from this reader.
            var clipTransitions = ResolveClipTransitionContext(
                format,
                state,
                zoomEvaluator,
                resizer,
                resizedFrame,
                clip,
                ref editedFrameBuffer,
                ref presentationFrameBuffer,
                cancellation);

            // Media Foundation seeks are not frame-exact, so samples that end before the clip
            // start are skipped further down.
            SeekToRangeStart(reader, clip.SourceStart100Nanoseconds);
            // The cinematic path decodes this clip itself and writes its frames. A failure result
            // ends the export; otherwise coverage moves to the clip end and the read-ahead path is
            // skipped.
            if (cinematicIntegrated)
            {
                var cinematicFrames = WriteCinematicClipFrames(
                    renderSession,
                    reader,
                    tail,
                    format,
                    outputFrameRate,
                    state,
                    zoomEvaluator,
                    temporalSettings,
                    cinematicGpuAccumulator,
                    sourceMotionGpu,
                    resizer,
                    resizedFrame,
                    clip,
                    outputDuration100Nanoseconds,
                    videoTimestampOrigin100Nanoseconds,
                    renderedFrames,
                    ref cinematicSourceGeneration,
                    ref outputFrameIndex,
                    ref cinematicFrameBuffer,
                    ref presentationFrameBuffer,
                    ref semanticPresentationFrameBuffer,
                    clipTransitions.EntranceTransition,
                    clipTransitions.EntranceOutgoingFrame,
                    clipTransitions.ExitTransition,
                    clipTransitions.ExitIncomingFrame,
                    ref transitionFrameBuffer,
                    ref secondaryTransitionFrameBuffer,
                    ref lastBaseOutputFrame,
                    progress,
                    ref lastReportedVideoPercent,
                    cancellation,
                    out var cinematicFailure);
                renderedFrames += cinematicFrames;
                if (cinematicFailure is not null)
                {
                    return cinematicFailure;
                }

                trackedVideoBase = clip.OutputEnd100Nanoseconds;
                continue;
            }

            // Blur history is cleared at each clip start, so a frame is never blended with a frame
            // from a different clip.
            previousRawFrame = null;
            previousTimestamp = clip.SourceStart100Nanoseconds;
            // Reset timestamps at or before the clip start are skipped, so only resets inside the
            // clip can clear the blur partner.
            var resetIndex = SkipResetTimestamps(
                resetTimestamps,
                clip.SourceStart100Nanoseconds);
            // Per-clip GPU source-motion state, given a draw schedule that starts at the current
            // output frame index.
            var sourceMotionClip = ExportSourceMotionGpu.StartClip(
                sourceMotionGpu,
                temporalSettings,
                cinematicLowMemoryFallback,
                CreateDrawSchedule(
                    clip,
                    outputFrameIndex,
                    outputFrameRate,
                    outputDuration100Nanoseconds),
                cancellation);
            // The read-ahead normalizes timestamps against the origin and checks the decoded type
            // through the callback. It is given the clip's source range and, when blur is off, a
            // schedule of which samples draw. It is disposed at the end of each clip iteration.
            using var readAhead = new ExportVideoReadAhead(
                reader,
                format.Width,
                format.Height,
                raw => NormalizeVideoTimestamp(raw, videoTimestampOrigin100Nanoseconds),
                () => CurrentVideoTypeMatches(reader, format),
                sourceFrameDuration,
                clip.SourceStart100Nanoseconds,
                clip.SourceEnd100NanosecondsExclusive,
                cancellation,
                CreateOutputSchedule(
                    temporalSettings,
                    clip,
                    outputFrameIndex,
                    outputFrameRate,
                    outputDuration100Nanoseconds),
                sourceMotionClip);
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();

                var read = readAhead.Next();
                var readFlags = read.Flags;
                var readTimestamp = read.Timestamp;
                if ((readFlags & SourceReaderFlag.Error) != 0)
                {
                    return RecordingEditExportResult.Failure(
                        "Windows Media Foundation reported a video decode error during export.",
                        "recording-edit-export-video-reader-error");
                }

                if ((readFlags & SourceReaderFlag.NativeMediaTypeChanged) != 0)
                {
                    return RecordingEditExportResult.Failure(
                        "The video stream changed format during export.",
                        "recording-edit-export-video-format-changed");
                }

                if (read.DecodedTypeChanged)
                {
                    return RecordingEditExportResult.Failure(
                        "The decoded video format changed unexpectedly during export.",
                        "recording-edit-export-video-decoded-format-changed");
                }

                // A stream tick marks a gap in the source stream. The blur partner is dropped, so
                // frames on either side of the gap are not blended.
                if ((readFlags & SourceReaderFlag.StreamTick) != 0)
                {
                    previousRawFrame = null;
                }

                // A read without a sample either ends the clip, on end of stream, or is followed
                // by another read.
                if (!read.HasSample)
                {
                    if ((readFlags & SourceReaderFlag.EndOfStream) != 0)
                    {
                        break;
                    }

                    continue;
                }

                // A sample with no reported duration is treated as one nominal source frame long.
                var sampleDuration = read.Duration > 0L
                    ? read.Duration
                    : sourceFrameDuration;
                var sampleEnd = checked(readTimestamp + sampleDuration);
                // A sample that ends at or before the clip start lies wholly before the clip, so
                // it is skipped.
                if (sampleEnd <= clip.SourceStart100Nanoseconds)
                {
                    continue;
                }

                // A sample starting at or after the exclusive clip end ends this clip; later
                // samples are not read.
                if (readTimestamp >= clip.SourceEnd100NanosecondsExclusive)
                {
                    break;
                }

                // Overlap of the sample with the clip. For example, a sample at 0 lasting 333,333
                // against a clip from 100,000 gives 100,000..333,333. overlapEnd bounds the output
                // frames this sample may produce.
                var overlapStart = Math.Max(readTimestamp, clip.SourceStart100Nanoseconds);
                var overlapEnd = Math.Min(sampleEnd, clip.SourceEnd100NanosecondsExclusive);
                if (overlapEnd <= overlapStart)
                {
                    continue;
                }

                // A reset timestamp after previousTimestamp and at or before overlapStart lies
                // between the two frames, so the partner is dropped.
                if (ConsumeHistoryReset(resetTimestamps, overlapStart, previousTimestamp, ref resetIndex))
                {
                    previousRawFrame = null;
                }

                // A sample that arrives without pixels is skipped when no output frame needs it;
                // IsSkippedSample throws when one does. previousTimestamp still advances, so the
                // reset checks stay ordered.
                if (IsSkippedSample(
                    read,
                    clip,
                    outputFrameIndex,
                    outputFrameRate,
                    outputDuration100Nanoseconds,
                    overlapEnd))
                {
                    previousTimestamp = overlapStart;
                    continue;
                }

                ExportStageTimer.Start();
                // Redaction is applied before any blending, so both the blur partner and the
                // rendered frame carry redacted pixels.
                var frame = RecordingRedactionPainter.Apply(read.Frame!, state);
                byte[]? sourceMotionFrame = null;
                // Called for every drawn sample, so the repeat tracking in RepeatedFrames sees
                // each frame in order.
                var blurSource = repeatedFrames.BlurFrom(previousRawFrame, frame);
                // The source-motion frame is rendered only when blur is on, the low-memory
                // fallback is off, and this sample will produce at least one output frame. That
                // avoids blur work for samples that draw nothing.
                if (temporalSettings.Enabled
                    && !cinematicLowMemoryFallback
                    && WritesOutputFrame(
                        clip,
                        outputFrameIndex,
                        outputFrameRate,
                        outputDuration100Nanoseconds,
                        overlapEnd))
                {
                    ExportStageTimer.Start();
                    sourceMotionFrame = RenderEditedFrame(
                        frame,
                        overlapStart,
                        blurSource,
                        previousTimestamp,
                        sourceFrameDuration,
                        temporalSettings,
                        null,
                        ref editedFrameBuffer,
                        cancellation,
                        sourceMotionGpu);
                }

                // Writes every output frame whose mapped source time falls before overlapEnd,
                // advancing outputFrameIndex. Several output frames can come from one sample when
                // the output rate is higher than the source rate.
                renderedFrames += WriteScheduledOutputFrames(
                    renderSession,
                    tail,
                    frame,
                    state,
                    zoomEvaluator,
                    temporalSettings,
                    sourceMotionFrame,
                    blurSource,
                    previousTimestamp,
                    sourceFrameDuration,
                    resizer,
                    resizedFrame,
                    clip,
                    outputDuration100Nanoseconds,
                    overlapEnd,
                    outputFrameRate,
                    cinematicLowMemoryFallback,
                    ref outputFrameIndex,
                    ref editedFrameBuffer,
                    ref cinematicFrameBuffer,
                    ref presentationFrameBuffer,
                    ref semanticPresentationFrameBuffer,
                    clipTransitions.EntranceTransition,
                    clipTransitions.EntranceOutgoingFrame,
                    clipTransitions.ExitTransition,
                    clipTransitions.ExitIncomingFrame,
                    ref transitionFrameBuffer,
                    ref secondaryTransitionFrameBuffer,
                    ref lastBaseOutputFrame,
                    cancellation);
                // Hands the source-motion frame back to the GPU helper once the output frames that
                // used it have been written.
                ExportSourceMotionGpu.Return(sourceMotionGpu, sourceMotionFrame);
                // The current redacted pixels become the next blur partner only when sample-pair
                // blur is active.
                previousRawFrame = temporalSettings.Enabled && !cinematicLowMemoryFallback
                    ? frame.BgraPixels
                    : null;
                previousTimestamp = overlapStart;

                // Progress maps the output time reached to 0–90 %. For example, 5 s of a 10 s
                // output gives 45. Zero output duration reports 90, and the other 10 % is left to
                // finalizing.
                var outputTimestamp = Math.Clamp(
                    clip.OutputStart100Nanoseconds + overlapEnd
                        - clip.SourceStart100Nanoseconds,
                    0,
                    outputDuration100Nanoseconds);
                var percent = outputDuration100Nanoseconds <= 0
                    ? 90
                    : (int)Math.Clamp(
                        outputTimestamp * 90 / outputDuration100Nanoseconds,
                        0,
                        90);
                ReportVideoProgressIfChanged(
                    progress,
                    percent,
                    renderedFrames,
                    outputTimestamp,
                    outputDuration100Nanoseconds,
                    ref lastReportedVideoPercent);
            }

            trackedVideoBase = clip.OutputEnd100Nanoseconds;
        }

        // The post-roll starts at the outro start, clamped to the output, or at the very end when
        // there is no outro.
        var postRollStart = state.OutroStart100Nanoseconds is { } outroStart
            ? Math.Clamp(outroStart, 0L, outputDuration100Nanoseconds)
            : outputDuration100Nanoseconds;
        // Fills the time between the last clip's end and the post-roll start with backdrop frames.
        renderedFrames += WriteGapOutputFrames(
            renderSession,
            tail,
            format,
            outputFrameRate,
            state,
            zoomEvaluator,
            resizer,
            resizedFrame,
            outputDuration100Nanoseconds,
            trackedVideoBase,
            postRollStart,
            ref outputFrameIndex,
            ref gapSourcePixels,
            ref presentationFrameBuffer,
            ref semanticPresentationFrameBuffer,
            ref lastBaseOutputFrame,
            cancellation);
        renderedFrames += WriteAuthoredPostRollFrames(
            tail,
            outputFrameRate,
            outputPlan,
            state,
            renderSession,
            zoomEvaluator,
            postRollStart,
            outputDuration100Nanoseconds,
            ref outputFrameIndex,
            cancellation);

        // Flushes frames still held by the tail before the result is returned.
        tail.Complete();

        // The count includes pre-roll, gap and post-roll frames as well as clip frames, so this
        // failure fires only when nothing at all was written.
        return renderedFrames == 0
            ? RecordingEditExportResult.Failure(
                "The selected trim range does not contain a decodable video frame.",
                "recording-edit-export-no-video-frames")
            : new RecordingEditExportResult(
                true,
                "Edited video clips encoded.",
                null,
                outputDuration100Nanoseconds,
                renderedFrames);
    }

    /// <summary>
    /// Writes the frames from project time 0 up to the pre-roll duration: the intro, then, where
    /// the planner asks for it, the primary-video entrance that blends from the intro's end or the
    /// backdrop into the first retained source frame.
    /// </summary>
    private static int WriteAuthoredPreRollFrames(
        IMFSourceReader reader,
        ExportFrameTail tail,
        VideoExportFormat format,
        int outputFrameRate,
        RecordingEditVideoOutputPlan outputPlan,
        RecordingEditState state,
        RecordingCompositionRenderSession renderSession,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingEditFrameResizer? resizer,
        byte[]? resizedFrame,
        IReadOnlyList<RecordingExportClipRange> clipPlan,
        long outputDuration100Nanoseconds,
        long videoTimestampOrigin100Nanoseconds,
        ref long outputFrameIndex,
        ref byte[]? editedFrameBuffer,
        ref byte[]? presentationFrameBuffer,
        ref byte[]? semanticPresentationFrameBuffer,
        ref byte[]? lastBaseOutputFrame,
        CancellationToken cancellation)
    {
        var preRollDuration = state.ProjectTimeline.PreRollDuration;
        if (preRollDuration <= 0 || outputDuration100Nanoseconds <= 0)
        {
            return 0;
        }

        // Rendering uses the content size, while stride and buffer size use the encode size.
        // PadEncodedEdges fills the extra encode columns and rows. For example, content 1918 wide
        // in a 1920-wide encode has a stride of 7,680 bytes.
        var outputWidth = outputPlan.ContentWidth;
        var outputHeight = outputPlan.ContentHeight;
        var outputStride = checked(outputPlan.EncodeWidth * 4);
        var frameBytes = checked(outputStride * outputPlan.EncodeHeight);
        // Scratch buffers are taken from the render session by kind; both are encode-sized.
        var authoredFrame = renderSession.GetScratch(RecordingCompositionScratchKind.AuthoredPreRoll, frameBytes);
        var outgoingFrame = renderSession.GetScratch(RecordingCompositionScratchKind.AuthoredOutgoing, frameBytes);
        var activeIntro = state.ActiveIntro;
        // Only a non-outro intro plays here; an outro is handled in WriteAuthoredPostRollFrames.
        var intro = activeIntro is not null && !activeIntro.IsOutro ? activeIntro.Normalize() : null;
        var introDuration = Math.Max(0L, intro?.Duration100Nanoseconds ?? 0L);
        var entranceTransition = ResolvePrimaryVideoEntranceTransition(state);
        var entranceDuration = Math.Max(0L, entranceTransition?.Duration100Nanoseconds ?? 0L);
        // The outgoing frame is the modern backdrop when there is no intro and the background is
        // not legacy. Otherwise it is a flat fill with the intro's colour, or the canvas colour
        // when there is no intro.
        FillPreRollOutgoing(outgoingFrame, outputWidth, outputHeight, outputStride, state, intro);
        // With an intro, the outgoing frame becomes the intro's last instant (duration − 1),
        // rendered with a zero shutter and a count of 1, so an entrance transition starts from
        // where the intro ends.
        if (intro is not null && introDuration > 0)
        {
            RecordingAuthoredPresentationRenderer.RenderIntroFrameWithDecodedLogo(
                outgoingFrame,
                outputWidth,
                outputHeight,
                outputStride,
                Math.Max(0L, introDuration - 1),
                intro,
                renderSession.ResolveIntroLogo(intro.LogoPng),
                0d,
                1,
                cancellation,
                2);
            PadEncodedEdges(outgoingFrame, outputPlan);
        }

        // The first retained source frame is decoded only when an entrance transition exists and
        // there is at least one clip. This read moves the reader, and WriteTrimmedVideo seeks
        // again before each clip.
        var firstRetainedBase = entranceDuration > 0 && clipPlan.Count > 0
            ? TryRenderFirstRetainedSourceBaseFrame(
                reader,
                format,
                state,
                zoomEvaluator,
                resizer,
                resizedFrame,
                clipPlan[0],
                videoTimestampOrigin100Nanoseconds,
                ref editedFrameBuffer,
                ref presentationFrameBuffer,
                cancellation)
            : null;
        // Passed to the planner as the source time for every pre-roll frame, so entrance overlays
        // use the first retained frame's time.
        long? firstRetainedSourceTime = clipPlan.Count > 0
            ? clipPlan[0].SourceStart100Nanoseconds
            : null;
        // Rendered at most once, on the first frame whose plan bypasses the device, and reused for
        // the rest of the entrance.
        byte[]? deviceEntrance = null;
        var written = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            // The loop ends at whichever comes first, the pre-roll end or the output end.
            var projectTime = FrameIndexToTimestamp(outputFrameIndex, outputFrameRate);
            if (projectTime >= preRollDuration || projectTime >= outputDuration100Nanoseconds)
            {
                return written;
            }

            var framePlan = RecordingCompositionPlanner.Resolve(
                state,
                projectTime,
                firstRetainedSourceTime,
                RecordingRenderQualityPolicy.FinalQuality);
            // The next frame's time sets this frame's duration. It is capped at the output end and
            // is always at least 1 unit.
            var nextTime = Math.Min(
                outputDuration100Nanoseconds,
                FrameIndexToTimestamp(outputFrameIndex + 1, outputFrameRate));
            // The last pre-roll frame keeps its pixels on the CPU, so it can be copied as the base
            // frame below.
            var lastPreRollFrame = nextTime >= preRollDuration;
            byte[] frame;
            // When the tail accepts a GPU hand-off, the intro frame is already submitted, so the
            // loop only advances the index. The hand-off is not attempted on the last pre-roll
            // frame, which must keep its pixels.
            if (framePlan.SceneKind == RecordingCompositionSceneKind.Intro && intro is not null)
            {
                ExportStageTimer.Start();
                if (RenderAuthoredFrameForTail(
                    tail,
                    authoredFrame,
                    outputWidth,
                    outputHeight,
                    outputStride,
                    projectTime,
                    Math.Max(1L, nextTime - projectTime),
                    lastPreRollFrame,
                    () => RecordingAuthoredPresentationRenderer.RenderIntroFrameWithDecodedLogo(
                        authoredFrame,
                        outputWidth,
                        outputHeight,
                        outputStride,
                        projectTime,
                        intro,
                        renderSession.ResolveIntroLogo(intro.LogoPng),
                        IntroShutterSeconds(outputFrameRate),
                        IntroMotion.SampleCeiling(state.MotionBlur),
                        cancellation,
                        2)))
                {
                    outputFrameIndex++;
                    written++;
                    continue;
                }

                frame = authoredFrame;
            }
            else if (framePlan.SceneKind == RecordingCompositionSceneKind.PrimaryVideoEntrance
                && framePlan.EntranceTransition is { } entrancePlan
                && firstRetainedBase is not null)
            {
                frame = ComposeEntranceFrame(
                    state,
                    framePlan,
                    entrancePlan,
                    firstRetainedSourceTime,
                    zoomEvaluator,
                    authoredFrame,
                    outgoingFrame,
                    firstRetainedBase,
                    outputWidth,
                    outputHeight,
                    outputStride,
                    renderSession,
                    ref deviceEntrance,
                    ref semanticPresentationFrameBuffer,
                    cancellation);
            }
            else
            {
                // Pre-roll frames that are neither intro nor entrance show the outgoing frame: the
                // intro's end or the backdrop.
                outgoingFrame.AsSpan().CopyTo(authoredFrame);
                frame = authoredFrame;
            }

            // On the last pre-roll frame the base frame is padded and captured. That is the first
            // retained source frame when a device entrance was rendered, and the authored frame
            // otherwise.
            if (lastPreRollFrame)
            {
                var baseFrame = deviceEntrance is not null ? firstRetainedBase! : authoredFrame;
                PadEncodedEdges(baseFrame, outputPlan);
                CaptureBaseOutputFrame(baseFrame, outputStride, outputPlan.EncodeHeight, ref lastBaseOutputFrame);
            }

            // Pre-roll frames carry no source time (null), because they show no decoded video of
            // their own.
            tail.Submit(
                frame,
                outputWidth,
                outputHeight,
                outputStride,
                projectTime,
                null,
                Math.Max(1L, nextTime - projectTime),
                outputPlan);
            outputFrameIndex++;
            written++;
        }
    }

    /// <summary>
    /// Blends the outgoing frame into the first retained frame for one entrance step and returns
    /// the authored buffer. When the plan bypasses the device, the incoming side is a tilted frame
    /// with overlays; otherwise semantic overlays are drawn over the blended result.
    /// </summary>
    private static byte[] ComposeEntranceFrame(
        RecordingEditState state,
        RecordingFrameCompositionPlan framePlan,
        RecordingBoundaryTransitionPlan entrancePlan,
        long? firstRetainedSourceTime,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        byte[] authoredFrame,
        byte[] outgoingFrame,
        byte[] firstRetainedBase,
        int outputWidth,
        int outputHeight,
        int outputStride,
        RecordingCompositionRenderSession renderSession,
        ref byte[]? deviceEntrance,
        ref byte[]? semanticPresentationFrameBuffer,
        CancellationToken cancellation)
    {
        // The device entrance needs both a bypassing plan and a source time. Once created, later
        // frames reuse it.
        if (framePlan.BypassesDevice
            && firstRetainedSourceTime is { } deviceSourceTime
            && deviceEntrance is null)
        {
            deviceEntrance = RenderDeviceEntrance(
                state,
                framePlan,
                deviceSourceTime,
                zoomEvaluator,
                firstRetainedBase,
                outputWidth,
                outputHeight,
                outputStride,
                renderSession,
                ref semanticPresentationFrameBuffer,
                cancellation);
        }

        RecordingAuthoredPresentationRenderer.ComposeVideoBoundaryTransition(
            authoredFrame,
            outgoingFrame,
            deviceEntrance ?? firstRetainedBase,
            outputWidth,
            outputHeight,
            outputStride,
            entrancePlan.Elapsed100Nanoseconds,
            entrancePlan.EffectiveTransition,
            cancellation);
        // With a device entrance, overlays are already inside the incoming image. Only the front
        // layer is redrawn in place, and only when the output aspect is the source aspect.
        if (deviceEntrance is not null)
        {
            if (firstRetainedSourceTime is { } frontSourceTime
                && state.OutputAspect == RecordingOutputAspect.Source)
            {
                RecordingCompositionRenderSession.RenderFrontInPlace(
                    authoredFrame,
                    outputWidth,
                    outputHeight,
                    outputStride,
                    frontSourceTime,
                    state,
                    framePlan.SemanticPresentation,
                    cancellation);
            }

            return authoredFrame;
        }

        // With no retained source time there is nothing to time the overlays against, so the blend
        // is returned as is.
        if (firstRetainedSourceTime is not { } sourceTime)
        {
            return authoredFrame;
        }

        return RenderSemanticPresentationFrame(
            state,
            framePlan.SemanticPresentation,
            sourceTime,
            zoomEvaluator,
            authoredFrame,
            outputWidth,
            outputHeight,
            outputStride,
            ref semanticPresentationFrameBuffer,
            cancellation);
    }

    /// <summary>
    /// Draws the semantic overlays on the first retained frame and then applies 3D tilt at the
    /// plan's project time. Exactly firstRetainedBase.Length bytes are copied into a new array, so
    /// the result is independent of the buffer ApplyTilt3D returned.
    /// </summary>
    private static byte[] RenderDeviceEntrance(
        RecordingEditState state,
        RecordingFrameCompositionPlan framePlan,
        long sourceTime,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        byte[] firstRetainedBase,
        int outputWidth,
        int outputHeight,
        int outputStride,
        RecordingCompositionRenderSession renderSession,
        ref byte[]? semanticPresentationFrameBuffer,
        CancellationToken cancellation)
    {
        var semanticFrame = RenderSemanticPresentationFrame(
            state,
            framePlan.SemanticPresentation,
            sourceTime,
            zoomEvaluator,
            firstRetainedBase,
            outputWidth,
            outputHeight,
            outputStride,
            ref semanticPresentationFrameBuffer,
            cancellation);
        return renderSession.ApplyTilt3D(
                semanticFrame,
                outputWidth,
                outputHeight,
                outputStride,
                framePlan.ProjectTimestamp100Nanoseconds,
                sourceTime,
                state,
                zoomEvaluator,
                null)
            .AsSpan(0, firstRetainedBase.Length)
            .ToArray();
    }

    /// <summary>
    /// Writes outro frames from start to the output end. It runs only when the active intro is an
    /// outro and start lies before the end. Outro time is measured from start, so the outro plays
    /// from its own zero.
    /// </summary>
    private static int WriteAuthoredPostRollFrames(
        ExportFrameTail tail,
        int outputFrameRate,
        RecordingEditVideoOutputPlan outputPlan,
        RecordingEditState state,
        RecordingCompositionRenderSession renderSession,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        long start,
        long outputDuration100Nanoseconds,
        ref long outputFrameIndex,
        CancellationToken cancellation)
    {
        var activeIntro = state.ActiveIntro;
        if (activeIntro is null || !activeIntro.IsOutro || start >= outputDuration100Nanoseconds)
        {
            return 0;
        }

        var outro = activeIntro.Normalize();
        var outputWidth = outputPlan.ContentWidth;
        var outputHeight = outputPlan.ContentHeight;
        var outputStride = checked(outputPlan.EncodeWidth * 4);
        // Reuses the pre-roll scratch buffer; by the time the post-roll runs, the pre-roll is
        // finished.
        var authoredFrame = renderSession.GetScratch(
            RecordingCompositionScratchKind.AuthoredPreRoll,
            checked(outputStride * outputPlan.EncodeHeight));
        var written = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var projectTime = FrameIndexToTimestamp(outputFrameIndex, outputFrameRate);
            if (projectTime >= outputDuration100Nanoseconds)
            {
                return written;
            }

            var nextTime = Math.Min(
                outputDuration100Nanoseconds,
                FrameIndexToTimestamp(outputFrameIndex + 1, outputFrameRate));
            var duration = Math.Max(1L, nextTime - projectTime);
            // The GPU hand-off is tried for every outro frame (keepPixels false). A frame the tail
            // accepts is already submitted, and the others are submitted from the CPU buffer.
            if (!RenderAuthoredFrameForTail(
                tail,
                authoredFrame,
                outputWidth,
                outputHeight,
                outputStride,
                projectTime,
                duration,
                false,
                () => RecordingAuthoredPresentationRenderer.RenderIntroFrameWithDecodedLogo(
                    authoredFrame,
                    outputWidth,
                    outputHeight,
                    outputStride,
                    Math.Max(0L, projectTime - start),
                    outro,
                    renderSession.ResolveIntroLogo(outro.LogoPng),
                    IntroShutterSeconds(outputFrameRate),
                    IntroMotion.SampleCeiling(state.MotionBlur),
                    cancellation,
                    2)))
            {
                tail.Submit(
                    authoredFrame,
                    outputWidth,
                    outputHeight,
                    outputStride,
                    projectTime,
                    null,
                    duration,
                    outputPlan);
            }

            outputFrameIndex++;
            written++;
        }
    }

    /// <summary>
    /// Decodes the first frame overlapping the first clip and renders it as a clip frame at the
    /// clip start: edits, presentation and resize. A copy is returned. It returns null on end of
    /// stream or when the first sample starts past the clip end, and flag errors throw.
    /// </summary>
    private static byte[]? TryRenderFirstRetainedSourceBaseFrame(
        IMFSourceReader reader,
        VideoExportFormat format,
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingEditFrameResizer? resizer,
        byte[]? resizedFrame,
        RecordingExportClipRange clip,
        long videoTimestampOrigin100Nanoseconds,
        ref byte[]? editedFrameBuffer,
        ref byte[]? presentationFrameBuffer,
        CancellationToken cancellation)
    {
        SeekToRangeStart(reader, clip.SourceStart100Nanoseconds);
        var sourceDuration = Math.Max(1L, UnitsPerSecond / format.FrameRate);

        while (true)
        {
            cancellation.ThrowIfCancellationRequested();

            using var sample = reader.ReadSample(
                SourceReaderIndex.FirstVideoStream,
                SourceReaderControlFlag.None,
                out _,
                out var flags,
                out var timestamp);
            // Normalized before the range checks, because clip bounds are on the same
            // origin-relative timeline.
            timestamp = NormalizeVideoTimestamp(
                timestamp,
                videoTimestampOrigin100Nanoseconds);
            if ((flags & SourceReaderFlag.Error) != 0)
            {
                throw new InvalidOperationException("Windows Media Foundation reported a video decode error while preparing the authored entrance transition.");
            }

            if ((flags & SourceReaderFlag.NativeMediaTypeChanged) != 0)
            {
                throw new InvalidOperationException("The video stream changed format while preparing the authored entrance transition.");
            }

            if ((flags & SourceReaderFlag.CurrentMediaTypeChanged) != 0 && !CurrentVideoTypeMatches(reader, format))
            {
                throw new InvalidOperationException("The decoded video format changed while preparing the authored entrance transition.");
            }

            if (sample is null)
            {
                if ((flags & SourceReaderFlag.EndOfStream) != 0)
                {
                    return null;
                }

                continue;
            }

            // A sample with no duration counts as one nominal frame, so a sample just before the
            // clip start is still tested for overlap.
            var duration = sample.SampleDuration > 0
                ? sample.SampleDuration
                : sourceDuration;
            if (checked(timestamp + duration) <= clip.SourceStart100Nanoseconds)
            {
                continue;
            }

            if (timestamp >= clip.SourceEnd100NanosecondsExclusive)
            {
                return null;
            }

            var decodedFrame = RecordingRedactionPainter.Apply(
                MediaFoundationRecordingReader.CopyDecodedFrame(
                    sample,
                    format.Width,
                    format.Height,
                    timestamp),
                state);
            // Rendered at the clip start with no blur partner. RenderEditedFrame returns null when
            // blur and zoom are both off, and then the raw redacted pixels are used.
            var baseFrame = RenderEditedFrame(
                decodedFrame,
                clip.SourceStart100Nanoseconds,
                null,
                clip.SourceStart100Nanoseconds,
                sourceDuration,
                state.MotionBlur.Normalize(),
                zoomEvaluator,
                ref editedFrameBuffer,
                cancellation) ?? decodedFrame.BgraPixels;
            baseFrame = RenderPresentationFrame(
                state,
                decodedFrame,
                clip.SourceStart100Nanoseconds,
                zoomEvaluator,
                baseFrame,
                ref presentationFrameBuffer,
                cancellation);

            // A copy is returned because resizedFrame is reused for every later frame.
            if (resizer is not null && resizedFrame is not null)
            {
                resizer.Transform(baseFrame, decodedFrame.Stride, resizedFrame, cancellation);
                return resizedFrame.ToArray();
            }

            // The edited and presentation buffers are reused per frame, so the result is copied
            // before they are overwritten.
            return baseFrame.ToArray();
        }
    }

    /// <summary>
    /// A missing transition and one with zero or negative duration are treated the same, as no
    /// entrance.
    /// </summary>
    private static RecordingTransitionEdit? ResolvePrimaryVideoEntranceTransition(RecordingEditState state)
    {
        var transition = state.ResolveTransitionAtBoundary(
            RecordingTransitionBoundaryKind.PrimaryVideoEntrance,
            null);
        if (transition is null || transition.Duration100Nanoseconds <= 0)
        {
            return null;
        }

        return transition;
    }

    private static RecordingTransitionEdit? ResolveClipEntranceTransition(RecordingEditState state, Guid clipId)
    {
        var transition = state.ResolveTransitionAtBoundary(
            RecordingTransitionBoundaryKind.VideoClipEntrance,
            clipId);
        if (transition is null || transition.Duration100Nanoseconds <= 0)
        {
            return null;
        }

        return transition;
    }

    /// <summary>
    /// Returns a transition only when the exit boundary resolves and still reports the
    /// VideoClipExit kind, and the transition has a positive duration.
    /// </summary>
    private static RecordingTransitionEdit? ResolveClipExitTransition(RecordingEditState state, Guid clipId)
    {
        if (!state.TryResolveTransitionBoundary(
                RecordingTransitionBoundaryKind.VideoClipExit,
                clipId,
                out var boundary)
            || boundary.BoundaryKind != RecordingTransitionBoundaryKind.VideoClipExit)
        {
            return null;
        }

        var transition = state.ResolveTransitionAtBoundary(
            RecordingTransitionBoundaryKind.VideoClipExit,
            clipId);
        if (transition is null || transition.Duration100Nanoseconds <= 0)
        {
            return null;
        }

        return transition;
    }

    /// <summary>
    /// Builds a clip's transition context. For an entrance, the outgoing frame is the backdrop just
    /// before the clip's original start when the boundary has no outgoing clip, and the last frame
    /// of the touching clip otherwise. For an exit, the incoming frame is the backdrop at the
    /// clip's original end.
    /// </summary>
    private static RecordingClipTransitionContext ResolveClipTransitionContext(
        VideoExportFormat format,
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingEditFrameResizer? resizer,
        byte[]? resizedFrame,
        RecordingExportClipRange clip,
        ref byte[]? editedFrameBuffer,
        ref byte[]? presentationFrameBuffer,
        CancellationToken cancellation)
    {
        var entranceTransition = ResolveClipEntranceTransition(state, clip.ClipId);
        byte[]? entranceOutgoingFrame = null;
        if (entranceTransition is not null
            && state.TryResolveTransitionBoundary(entranceTransition, out var entranceBoundary))
        {
            // The backdrop time is one unit before the original start, clamped to 0, so it
            // reflects the state just before the clip begins.
            entranceOutgoingFrame = entranceBoundary.OutgoingClipId is null
                ? CreateClipBoundaryBackgroundFrame(
                    format,
                    state,
                    zoomEvaluator,
                    resizer,
                    resizedFrame,
                    Math.Max(0L, clip.OriginalSourceStart100Nanoseconds - 1),
                    ref presentationFrameBuffer,
                    cancellation)
                : CreateAdjacentClipBoundarySourceFrame(
                    format,
                    state,
                    zoomEvaluator,
                    resizer,
                    resizedFrame,
                    entranceBoundary,
                    ref editedFrameBuffer,
                    ref presentationFrameBuffer,
                    cancellation);
        }

        var exitTransition = ResolveClipExitTransition(state, clip.ClipId);
        // No exit transition means no incoming frame, and ApplyClipBoundaryTransitions then skips
        // the exit blend.
        var exitIncomingFrame = exitTransition is null
            ? null
            : CreateClipBoundaryBackgroundFrame(
                format,
                state,
                zoomEvaluator,
                resizer,
                resizedFrame,
                clip.OriginalSourceEnd100NanosecondsExclusive,
                ref presentationFrameBuffer,
                cancellation);
        return new RecordingClipTransitionContext(
            entranceTransition,
            entranceOutgoingFrame,
            exitTransition,
            exitIncomingFrame);
    }

    /// <summary>
    /// Renders the outgoing clip's final frame as a clip frame would be (redaction, edits,
    /// presentation, resize) and returns a copy. It throws when the outgoing clip is gone or the
    /// frame size does not match the export format.
    /// </summary>
    private static byte[] CreateAdjacentClipBoundarySourceFrame(
        VideoExportFormat format,
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingEditFrameResizer? resizer,
        byte[]? resizedFrame,
        RecordingResolvedTransitionBoundary boundary,
        ref byte[]? editedFrameBuffer,
        ref byte[]? presentationFrameBuffer,
        CancellationToken cancellation)
    {
        var outgoingClip = boundary.OutgoingClipId is { } outgoingClipId
            ? state.VideoClips.FirstOrDefault(item => item.Id == outgoingClipId)
            : null;
        if (outgoingClip is null)
        {
            throw new InvalidOperationException("The touching transition no longer has a retained outgoing video clip.");
        }

        // Last time still inside the outgoing clip. For clips of zero or one unit it falls back to
        // the clip start.
        var lastRetainedTime = Math.Max(
            outgoingClip.Start100Nanoseconds,
            outgoingClip.End100NanosecondsExclusive - 1);
        // Requests one nominal frame before the outgoing clip's end. For example, a clip of
        // 0..10,000,000 at 30 fps requests 9,666,667. The clamp keeps very short clips inside
        // their range.
        var requestedTime = Math.Clamp(
            outgoingClip.End100NanosecondsExclusive - Math.Max(1L, UnitsPerSecond / format.FrameRate),
            outgoingClip.Start100Nanoseconds,
            lastRetainedTime);
        var frame = RecordingRedactionPainter.Apply(
            MediaFoundationRecordingReader.ReadPreviewFrameCancellable(
                state.Source.FilePath,
                requestedTime,
                cancellation,
                format.Width,
                format.Height),
            state);
        // Stride must be exactly width × 4, because the renderers and the resizer assume tightly
        // packed BGRA rows.
        if (frame.Width != format.Width
            || frame.Height != format.Height
            || frame.Stride != checked(format.Width * 4))
        {
            throw new InvalidOperationException("The adjacent transition source frame does not match the export video format.");
        }

        // The decoded frame's time is clamped into the outgoing clip, so zoom and overlays are
        // evaluated inside that clip.
        var timestamp = Math.Clamp(
            frame.Timestamp100Nanoseconds,
            outgoingClip.Start100Nanoseconds,
            lastRetainedTime);
        frame = frame with { Timestamp100Nanoseconds = timestamp };
        var frameDuration = Math.Max(1L, UnitsPerSecond / format.FrameRate);
        var pixels = RenderEditedFrame(
            frame,
            timestamp,
            null,
            timestamp,
            frameDuration,
            state.MotionBlur.Normalize(),
            zoomEvaluator,
            ref editedFrameBuffer,
            cancellation) ?? frame.BgraPixels;
        pixels = RenderPresentationFrame(
            state,
            frame,
            timestamp,
            zoomEvaluator,
            pixels,
            ref presentationFrameBuffer,
            cancellation);
        if (resizer is null || resizedFrame is null)
        {
            return pixels.ToArray();
        }

        resizer.Transform(pixels, frame.Stride, resizedFrame, cancellation);
        return resizedFrame.ToArray();
    }

    /// <summary>
    /// Renders a frame with no video content, only the backdrop or canvas colour run through
    /// presentation at a source time. The result is resized when needed and returned as a copy.
    /// </summary>
    private static byte[] CreateClipBoundaryBackgroundFrame(
        VideoExportFormat format,
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingEditFrameResizer? resizer,
        byte[]? resizedFrame,
        long sourceTimestamp100Nanoseconds,
        ref byte[]? presentationFrameBuffer,
        CancellationToken cancellation)
    {
        var stride = checked(format.Width * 4);
        var pixels = CreateGapSourcePixels(format.Width, format.Height, stride, state);
        // The time is clamped to the source duration; zoom, lighting and region effects are looked
        // up at this time.
        var timestamp = Math.Clamp(
            sourceTimestamp100Nanoseconds,
            0L,
            Math.Max(0L, state.Source.Duration100Nanoseconds));
        var frame = new RecordingPreviewFrame(format.Width, format.Height, stride, timestamp, pixels);
        // gapFrame set to true picks the backdrop variant used for frames without video.
        var presented = RenderPresentationFrame(
            state,
            frame,
            timestamp,
            zoomEvaluator,
            pixels,
            ref presentationFrameBuffer,
            cancellation,
            true);
        if (resizer is null || resizedFrame is null)
        {
            return presented.ToArray();
        }

        resizer.Transform(presented, stride, resizedFrame, cancellation);
        return resizedFrame.ToArray();
    }

    /// <summary>
    /// Builds the frame that a clip entrance at the very start would blend from: the intro's last
    /// instant when a non-outro intro has positive duration, otherwise the backdrop or the legacy
    /// canvas colour. It is allocated at the encode size and padded.
    /// </summary>
    private static byte[] CreateInitialClipTransitionOutgoingFrame(
        RecordingEditState state,
        RecordingEditVideoOutputPlan outputPlan,
        RecordingCompositionRenderSession renderSession,
        CancellationToken cancellation)
    {
        var stride = checked(outputPlan.EncodeWidth * 4);
        var frame = new byte[checked(stride * outputPlan.EncodeHeight)];
        var intro = state.ActiveIntro;
        if (intro is not null && intro.Duration100Nanoseconds > 0 && !intro.IsOutro)
        {
            RecordingAuthoredPresentationRenderer.RenderIntroFrameWithDecodedLogo(
                frame,
                outputPlan.ContentWidth,
                outputPlan.ContentHeight,
                stride,
                Math.Max(0L, intro.Duration100Nanoseconds - 1),
                intro,
                renderSession.ResolveIntroLogo(intro.LogoPng),
                0d,
                1,
                cancellation,
                2);
            PadEncodedEdges(frame, outputPlan);
            return frame;
        }

        if (!state.Background.IsLegacy)
        {
            RecordingBackgroundRenderer.FillBackdropFrame(
                frame,
                outputPlan.ContentWidth,
                outputPlan.ContentHeight,
                stride,
                state);
        }
        else
        {
            FillBgraFrame(
                frame,
                outputPlan.ContentWidth,
                outputPlan.ContentHeight,
                stride,
                state.Canvas.BackgroundColorBgra);
        }

        PadEncodedEdges(frame, outputPlan);
        return frame;
    }

    /// <summary>
    /// Applies the entrance blend into transitionFrameBuffer first, then the exit blend on that
    /// result into a second buffer. Two buffers are needed because the exit step reads the entrance
    /// output while writing. Frames smaller than stride × height are returned untouched.
    /// </summary>
    private static byte[] ApplyClipBoundaryTransitions(
        byte[] incomingFrame,
        byte[]? entranceOutgoingFrame,
        byte[]? exitIncomingFrame,
        RecordingFrameCompositionPlan framePlan,
        int width,
        int height,
        int stride,
        ref byte[]? transitionFrameBuffer,
        ref byte[]? secondaryTransitionFrameBuffer,
        CancellationToken cancellation)
    {
        var requiredBytes = checked(stride * height);
        if (incomingFrame.Length < requiredBytes)
        {
            return incomingFrame;
        }

        var frameLength = incomingFrame.Length;
        var result = incomingFrame;
        if (entranceOutgoingFrame is not null
            && framePlan.EntranceTransition is { } entrance
            && entranceOutgoingFrame.Length >= requiredBytes)
        {
            // Buffers match the incoming frame's length, which can exceed stride × height, so a
            // whole frame of that size fits.
            if (transitionFrameBuffer is null || transitionFrameBuffer.Length != frameLength)
            {
                transitionFrameBuffer = new byte[frameLength];
            }

            RecordingAuthoredPresentationRenderer.ComposeVideoBoundaryTransition(
                transitionFrameBuffer,
                entranceOutgoingFrame,
                result,
                width,
                height,
                stride,
                entrance.Elapsed100Nanoseconds,
                entrance.EffectiveTransition,
                cancellation);
            result = transitionFrameBuffer;
        }

        // The exit blend runs from the current result, so a frame inside both an entrance and an
        // exit window gets both blends.
        if (exitIncomingFrame is not null
            && framePlan.ExitTransition is { } exit
            && exitIncomingFrame.Length >= requiredBytes)
        {
            if (secondaryTransitionFrameBuffer is null || secondaryTransitionFrameBuffer.Length != frameLength)
            {
                secondaryTransitionFrameBuffer = new byte[frameLength];
            }

            RecordingAuthoredPresentationRenderer.ComposeVideoBoundaryTransition(
                secondaryTransitionFrameBuffer,
                result,
                exitIncomingFrame,
                width,
                height,
                stride,
                exit.Elapsed100Nanoseconds,
                exit.EffectiveTransition,
                cancellation);
            result = secondaryTransitionFrameBuffer;
        }

        return result;
    }

    /// <summary>
    /// Copies exactly stride × height bytes into destination, reallocating only when that length
    /// changes.
    /// </summary>
    private static void CaptureBaseOutputFrame(
        byte[] sourcePixels,
        int stride,
        int height,
        ref byte[]? destination)
    {
        var length = checked(stride * height);
        if (destination is null || destination.Length != length)
        {
            destination = new byte[length];
        }

        sourcePixels.AsSpan(0, length).CopyTo(destination);
    }

    /// <summary>
    /// Fills the encode padding by repeating the last content column and row, so the encoder sees
    /// no hard edge. For example, content 1918 × 1078 in a 1920 × 1080 encode copies column 1917
    /// into columns 1918–1919, then row 1077 into rows 1078–1079. Because the columns are filled
    /// first, the corner is covered too.
    /// </summary>
    internal static void PadEncodedEdges(byte[] pixels, RecordingEditVideoOutputPlan outputPlan)
    {
        if (outputPlan.ContentWidth == outputPlan.EncodeWidth
            && outputPlan.ContentHeight == outputPlan.EncodeHeight)
        {
            return;
        }

        var stride = checked(outputPlan.EncodeWidth * 4);
        var requiredBytes = checked(stride * outputPlan.EncodeHeight);
        if (pixels.Length < requiredBytes)
        {
            throw new InvalidOperationException("The recording output frame is smaller than its encode dimensions.");
        }

        if (outputPlan.EncodeWidth > outputPlan.ContentWidth)
        {
            for (var y = 0; y < outputPlan.ContentHeight; y++)
            {
                var row = checked(y * stride);
                var lastPixel = checked(row + (outputPlan.ContentWidth - 1) * 4);
                for (var x = outputPlan.ContentWidth; x < outputPlan.EncodeWidth; x++)
                {
                    pixels.AsSpan(lastPixel, 4).CopyTo(pixels.AsSpan(checked(row + x * 4), 4));
                }
            }
        }

        if (outputPlan.EncodeHeight > outputPlan.ContentHeight)
        {
            var lastRow = checked((outputPlan.ContentHeight - 1) * stride);
            for (var y = outputPlan.ContentHeight; y < outputPlan.EncodeHeight; y++)
            {
                pixels.AsSpan(lastRow, stride).CopyTo(pixels.AsSpan(checked(y * stride), stride));
            }
        }
    }

    /// <summary>
    /// With no resizer, frames are already at the source size with no padding, so nothing is done.
    /// </summary>
    private static void PadEncodedEdgesIfNeeded(byte[] pixels, RecordingEditFrameResizer? resizer)
    {
        if (resizer is not null)
        {
            PadEncodedEdges(pixels, resizer.Plan);
        }
    }

    /// <summary>
    /// Cinematic path for one clip. It reads the reader directly, keeps a bounded sliding history
    /// of redacted source frames, and writes each output frame once decoding has reached the end of
    /// that frame's shutter window. A final flush writes the frames that remain at the clip end.
    /// </summary>
    private static int WriteCinematicClipFrames(
        RecordingCompositionRenderSession renderSession,
        IMFSourceReader reader,
        ExportFrameTail tail,
        VideoExportFormat format,
        int outputFrameRate,
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingTemporalMotionBlurSettings temporalSettings,
        RecordingCinematicGpuAccumulator? cinematicGpuAccumulator,
        ExportSourceMotionGpu? sourceMotionGpu,
        RecordingEditFrameResizer? resizer,
        byte[]? resizedFrame,
        RecordingExportClipRange clip,
        long outputDuration100Nanoseconds,
        long videoTimestampOrigin100Nanoseconds,
        int startingFrameCount,
        ref long cinematicSourceGeneration,
        ref long outputFrameIndex,
        ref byte[]? cinematicFrameBuffer,
        ref byte[]? presentationFrameBuffer,
        ref byte[]? semanticPresentationFrameBuffer,
        RecordingTransitionEdit? clipEntranceTransition,
        byte[]? clipEntranceOutgoingFrame,
        RecordingTransitionEdit? clipExitTransition,
        byte[]? clipExitIncomingFrame,
        ref byte[]? transitionFrameBuffer,
        ref byte[]? secondaryTransitionFrameBuffer,
        ref byte[]? lastBaseOutputFrame,
        IProgress<RecordingEditExportProgress>? progress,
        ref int lastReportedVideoPercent,
        CancellationToken cancellation,
        out RecordingEditExportResult? failure)
    {
        failure = null;
        var sourceFrameDuration = Math.Max(1L, UnitsPerSecond / format.FrameRate);
        var outputFrameDuration = Math.Max(1L, UnitsPerSecond / outputFrameRate);
        // History size depends on the frame size; larger frames keep fewer source frames.
        var historyCapacity = RecordingTemporalSampleRenderer.ResolveCinematicSourceHistoryCapacity(
            format.Width,
            format.Height,
            checked(format.Width * 4));
        var sourceHistory = new List<RecordingPreviewFrame>(historyCapacity);
        var sourceHandles = new List<RecordingCinematicGpuSourceHandle>(historyCapacity);
        // Pixel buffer of the last evicted history frame, handed to CopyDecodedFrame to reuse
        // instead of allocating.
        byte[]? reusablePixels = null;
        // Sorted source times that shutter windows may not cross: clip bounds, reset timestamps
        // and discontinuous camera keyframes.
        var continuityBoundaries = BuildCinematicContinuityBoundaries(state, clip);
        var pendingContinuityBreak = false;
        var written = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();

            using var sample = reader.ReadSample(
                SourceReaderIndex.FirstVideoStream,
                SourceReaderControlFlag.None,
                out _,
                out var flags,
                out var timestamp);
            timestamp = NormalizeVideoTimestamp(
                timestamp,
                videoTimestampOrigin100Nanoseconds);
            var sampleFailure = ValidateCinematicVideoSampleFlags(reader, format, flags);
            if (sampleFailure is not null)
            {
                failure = sampleFailure;
                return written;
            }

            // A stream tick is recorded as a boundary at the start of the next accepted frame, so
            // no shutter window blends across the gap.
            if ((flags & SourceReaderFlag.StreamTick) != 0)
            {
                pendingContinuityBreak = true;
            }

            if (sample is null)
            {
                if ((flags & SourceReaderFlag.EndOfStream) != 0)
                {
                    break;
                }

                continue;
            }

            if (!TryCreateCinematicHistoryFrame(
                sample,
                format,
                clip,
                timestamp,
                sourceFrameDuration,
                reusablePixels,
                out var frame,
                out var overlapStart,
                out var overlapEnd,
                out var reachedClipEnd))
            {
                // A frame is rejected when it lies wholly before the clip or past its end.
                // Reaching the end stops reading; an earlier sample just moves on to the next
                // read.
                if (reachedClipEnd)
                {
                    break;
                }

                continue;
            }

            // Cleared only after a successful copy. A rejected sample keeps the buffer for the
            // next attempt.
            reusablePixels = null;
            frame = RecordingRedactionPainter.Apply(frame, state);
            if (pendingContinuityBreak)
            {
                AddCinematicContinuityBoundary(continuityBoundaries, overlapStart, clip);
                pendingContinuityBreak = false;
            }

            sourceHistory.Add(frame);
            cinematicSourceGeneration = checked(cinematicSourceGeneration + 1);
            sourceHandles.Add(RecordingCinematicGpuAccumulator.CreateSourceHandle(cinematicSourceGeneration));
            // Both lists drop their oldest entry together, so the frame and handle at each index
            // stay paired.
            while (sourceHistory.Count > historyCapacity)
            {
                reusablePixels = sourceHistory[0].BgraPixels;
                sourceHistory.RemoveAt(0);
                sourceHandles.RemoveAt(0);
            }

            // Writes every output frame whose shutter window ends by the newest frame's timestamp.
            // Frames that need later samples wait.
            written += WriteReadyCinematicOutputFrames(
                renderSession,
                tail,
                state,
                zoomEvaluator,
                temporalSettings,
                cinematicGpuAccumulator,
                sourceMotionGpu,
                resizer,
                resizedFrame,
                clip,
                outputDuration100Nanoseconds,
                outputFrameRate,
                outputFrameDuration,
                sourceHistory,
                sourceHandles,
                continuityBoundaries,
                frame.Timestamp100Nanoseconds,
                false,
                ref outputFrameIndex,
                ref cinematicFrameBuffer,
                ref presentationFrameBuffer,
                ref semanticPresentationFrameBuffer,
                clipEntranceTransition,
                clipEntranceOutgoingFrame,
                clipExitTransition,
                clipExitIncomingFrame,
                ref transitionFrameBuffer,
                ref secondaryTransitionFrameBuffer,
                ref lastBaseOutputFrame,
                cancellation);
            var outputTimestamp = Math.Clamp(
                clip.OutputStart100Nanoseconds + overlapEnd - clip.SourceStart100Nanoseconds,
                0L,
                outputDuration100Nanoseconds);
            var percent = outputDuration100Nanoseconds <= 0
                ? 90
                : (int)Math.Clamp(outputTimestamp * 90 / outputDuration100Nanoseconds, 0, 90);
            ReportVideoProgressIfChanged(
                progress,
                percent,
                startingFrameCount + written,
                outputTimestamp,
                outputDuration100Nanoseconds,
                ref lastReportedVideoPercent);
        }

        // Flush at the clip end, with coverage up to the exclusive source end. Frames still
        // waiting on later samples are written from the history that is available.
        written += WriteReadyCinematicOutputFrames(
            renderSession,
            tail,
            state,
            zoomEvaluator,
            temporalSettings,
            cinematicGpuAccumulator,
            sourceMotionGpu,
            resizer,
            resizedFrame,
            clip,
            outputDuration100Nanoseconds,
            outputFrameRate,
            outputFrameDuration,
            sourceHistory,
            sourceHandles,
            continuityBoundaries,
            clip.SourceEnd100NanosecondsExclusive,
            true,
            ref outputFrameIndex,
            ref cinematicFrameBuffer,
            ref presentationFrameBuffer,
            ref semanticPresentationFrameBuffer,
            clipEntranceTransition,
            clipEntranceOutgoingFrame,
            clipExitTransition,
            clipExitIncomingFrame,
            ref transitionFrameBuffer,
            ref secondaryTransitionFrameBuffer,
            ref lastBaseOutputFrame,
            cancellation);
        return written;
    }

    /// <summary>
    /// Returns (false, false) when blur is off or below the Cinematic256 sample count. Otherwise it
    /// returns integrated when the frame size allows, and the low-memory fallback when it does not.
    /// </summary>
    private static (bool Integrated, bool LowMemoryFallback) ResolveCinematicExportMode(
        RecordingTemporalMotionBlurSettings temporalSettings,
        VideoExportFormat format)
    {
        if (!temporalSettings.Enabled
            || temporalSettings.SampleCount < RecordingTemporalMotionBlurSettings.Cinematic256.SampleCount)
        {
            return (false, false);
        }

        var integrated = RecordingTemporalSampleRenderer.CanUseCinematicIntegratedMotionBlur(
            format.Width,
            format.Height,
            checked(format.Width * 4));
        return (integrated, !integrated);
    }

    /// <summary>
    /// Writes output frames for the clip in order while their shutter windows are covered by
    /// decoded history, then returns so more samples can be read. When flush is true it writes
    /// until the clip, output or source range ends.
    /// </summary>
    private static int WriteReadyCinematicOutputFrames(
        RecordingCompositionRenderSession renderSession,
        ExportFrameTail tail,
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingTemporalMotionBlurSettings temporalSettings,
        RecordingCinematicGpuAccumulator? cinematicGpuAccumulator,
        ExportSourceMotionGpu? sourceMotionGpu,
        RecordingEditFrameResizer? resizer,
        byte[]? resizedFrame,
        RecordingExportClipRange clip,
        long outputDuration100Nanoseconds,
        int outputFrameRate,
        long outputFrameDuration100Nanoseconds,
        List<RecordingPreviewFrame> sourceHistory,
        List<RecordingCinematicGpuSourceHandle> sourceHandles,
        List<long> continuityBoundaries,
        long availableThrough100Nanoseconds,
        bool flush,
        ref long outputFrameIndex,
        ref byte[]? cinematicFrameBuffer,
        ref byte[]? presentationFrameBuffer,
        ref byte[]? semanticPresentationFrameBuffer,
        RecordingTransitionEdit? clipEntranceTransition,
        byte[]? clipEntranceOutgoingFrame,
        RecordingTransitionEdit? clipExitTransition,
        byte[]? clipExitIncomingFrame,
        ref byte[]? transitionFrameBuffer,
        ref byte[]? secondaryTransitionFrameBuffer,
        ref byte[]? lastBaseOutputFrame,
        CancellationToken cancellation)
    {
        if (sourceHistory.Count == 0)
        {
            return 0;
        }

        var written = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var projectTime = FrameIndexToTimestamp(outputFrameIndex, outputFrameRate);
            if (projectTime >= outputDuration100Nanoseconds || projectTime >= clip.OutputEnd100Nanoseconds)
            {
                return written;
            }

            // A frame before the clip's output start belongs to an earlier gap, so this loop
            // writes nothing for it.
            if (projectTime < clip.OutputStart100Nanoseconds)
            {
                return written;
            }

            // Output time maps to source time by the clip offset. For example, a clip starting at
            // source 20 s and output 5 s shows source 21 s at output 6 s.
            var sourceTime = checked(clip.SourceStart100Nanoseconds + projectTime - clip.OutputStart100Nanoseconds);
            if (sourceTime >= clip.SourceEnd100NanosecondsExclusive)
            {
                return written;
            }

            var (continuityStart, continuityEnd) = ResolveCinematicContinuityBounds(
                continuityBoundaries,
                sourceTime,
                clip);
            // The shutter may not start before the continuity segment, nor before the oldest kept
            // frame unless the output instant itself is earlier.
            var shutterStartBound = Math.Max(
                continuityStart,
                Math.Min(sourceTime, sourceHistory[0].Timestamp100Nanoseconds));
            var shutter = RecordingTemporalSampleRenderer.ResolveCinematicShutterWindow(
                sourceTime,
                outputFrameDuration100Nanoseconds,
                temporalSettings,
                shutterStartBound,
                continuityEnd);
            // Returns without writing when the shutter end needs a sample not yet decoded. With
            // flush set, the frame is written from the current history.
            if (!flush && shutter.Item2 > availableThrough100Nanoseconds)
            {
                return written;
            }

            var latest = sourceHistory[^1];
            var frameBytes = checked(latest.Stride * latest.Height);
            if (cinematicFrameBuffer is null || cinematicFrameBuffer.Length != frameBytes)
            {
                cinematicFrameBuffer = new byte[frameBytes];
            }

            // When presentation handles zoom, the steady camera view is resolved over the shutter
            // window. CameraPassEvaluator then passes null, so the integrated blur does not apply
            // the camera move a second time.
            var presentationZoom = ResolveDeferredSteadyZoom(
                state,
                zoomEvaluator,
                sourceTime,
                shutter,
                latest.Width,
                latest.Height);
            RenderCinematicIntegratedFrame(
                cinematicFrameBuffer,
                sourceHistory,
                sourceHandles,
                latest.Width,
                latest.Height,
                latest.Stride,
                sourceTime,
                outputFrameDuration100Nanoseconds,
                temporalSettings,
                CameraPassEvaluator(zoomEvaluator, presentationZoom),
                shutterStartBound,
                continuityEnd,
                cinematicGpuAccumulator,
                sourceMotionGpu,
                cancellation);
            var frame = latest with { Timestamp100Nanoseconds = sourceTime };
            byte[] outputPixels;
            int width;
            int height;
            int stride;
            long nextTime;
            // A shared GPU frame is opened only when there is no resizer, because the presentation
            // buffer is then the final output size.
            var shared = BeginSharedPresentation(state, frame, resizer, ref presentationFrameBuffer);
            try
            {
                var presented = RenderPresentationFrame(
                    state,
                    frame,
                    sourceTime,
                    zoomEvaluator,
                    cinematicFrameBuffer,
                    ref presentationFrameBuffer,
                    cancellation,
                    false,
                    presentationZoom);
                // If presentation returned other pixels, the shared GPU frame is not the output
                // and is closed.
                EndSharedPresentationUnlessOn(presented, presentationFrameBuffer, ref shared);
                outputPixels = presented;
                if (resizer is not null && resizedFrame is not null)
                {
                    resizer.Transform(presented, frame.Stride, resizedFrame, cancellation);
                    outputPixels = resizedFrame;
                }

                width = resizer is not null ? resizer.Plan.ContentWidth : frame.Width;
                height = resizer is not null ? resizer.Plan.ContentHeight : frame.Height;
                var encodeHeight = resizer is not null ? resizer.Plan.EncodeHeight : frame.Height;
                stride = resizer?.DestinationStride ?? frame.Stride;
                nextTime = Math.Min(
                    outputDuration100Nanoseconds,
                    FrameIndexToTimestamp(outputFrameIndex + 1, outputFrameRate));
                // On the clip's last output frame, the base frame is captured before transitions
                // and overlays are applied. The GPU frame is closed first so the CPU copy reads
                // finished pixels.
                if (nextTime >= clip.OutputEnd100Nanoseconds)
                {
                    EndSharedPresentation(ref shared);
                    CaptureBaseOutputFrame(outputPixels, stride, encodeHeight, ref lastBaseOutputFrame);
                }

                ExportStageTimer.Start();
                var framePlan = RecordingCompositionPlanner.Resolve(
                    state,
                    projectTime,
                    sourceTime,
                    RecordingRenderQualityPolicy.FinalQuality);
                // Transitions blend CPU buffers, so the shared GPU frame is closed when either
                // transition is active.
                EndSharedPresentationForTransitions(framePlan, ref shared);
                outputPixels = ApplyClipBoundaryTransitions(
                    outputPixels,
                    clipEntranceOutgoingFrame,
                    clipExitIncomingFrame,
                    framePlan,
                    width,
                    height,
                    stride,
                    ref transitionFrameBuffer,
                    ref secondaryTransitionFrameBuffer,
                    cancellation);
                PadEncodedEdgesIfNeeded(outputPixels, resizer);
                outputPixels = RenderSemanticPresentationFrame(
                    state,
                    framePlan.SemanticPresentation,
                    sourceTime,
                    zoomEvaluator,
                    outputPixels,
                    width,
                    height,
                    stride,
                    ref semanticPresentationFrameBuffer,
                    cancellation,
                    AeroBubbleSource(framePlan, frame));
                EndSharedPresentation(ref shared);
            }
            finally
            {
                // The finally ensures the GPU frame is closed if any step throws;
                // EndSharedPresentation is harmless when it is already null.
                EndSharedPresentation(ref shared);
            }

            // No hand-off is tried on this path (false), so the frame is submitted from its CPU
            // buffer.
            SubmitFrame(
                tail,
                false,
                outputPixels,
                ref presentationFrameBuffer,
                ref semanticPresentationFrameBuffer,
                width,
                height,
                stride,
                projectTime,
                sourceTime,
                Math.Max(1L, nextTime - projectTime),
                resizer?.Plan);
            outputFrameIndex++;
            written++;
        }
    }

    /// <summary>
    /// Returns null when integrated mode is off or the GPU accumulator cannot be created, leaving
    /// CPU accumulation.
    /// </summary>
    private static RecordingCinematicGpuAccumulator? TryCreateCinematicGpuAccumulator(bool cinematicIntegrated)
    {
        if (!cinematicIntegrated)
        {
            return null;
        }

        if (!RecordingCinematicGpuAccumulator.TryCreate(out var accumulator, out _))
        {
            return null;
        }

        return accumulator;
    }

    /// <summary>
    /// Three tiers, each tried in turn: source-motion rendering, GPU accumulation of the sample
    /// plan, then CPU accumulation of the same plan. The first tier that succeeds returns.
    /// </summary>
    private static void RenderCinematicIntegratedFrame(
        byte[] destination,
        IReadOnlyList<RecordingPreviewFrame> sourceHistory,
        IReadOnlyList<RecordingCinematicGpuSourceHandle> sourceHandles,
        int width,
        int height,
        int stride,
        long sourceOutputTime,
        long outputFrameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings temporalSettings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        long continuityStart100Nanoseconds,
        long continuityEnd100Nanoseconds,
        RecordingCinematicGpuAccumulator? cinematicGpuAccumulator,
        ExportSourceMotionGpu? sourceMotionGpu,
        CancellationToken cancellation)
    {
        if (RecordingTemporalSampleRenderer.TryRenderCinematicSourceMotion(
            destination,
            sourceHistory,
            width,
            height,
            stride,
            sourceOutputTime,
            outputFrameDuration100Nanoseconds,
            temporalSettings,
            zoomEvaluator,
            continuityStart100Nanoseconds,
            sourceMotionGpu is null
                ? null
                : (target, previous, current) => sourceMotionGpu.TryRenderMoving(
                    target,
                    previous,
                    current,
                    width,
                    height,
                    stride,
                    temporalSettings,
                    cancellation),
            cancellation))
        {
            return;
        }

        var samplePlan = RecordingTemporalSampleRenderer.CreateCinematicSamplePlan(
            sourceHistory,
            width,
            height,
            sourceOutputTime,
            outputFrameDuration100Nanoseconds,
            temporalSettings,
            zoomEvaluator,
            continuityStart100Nanoseconds,
            continuityEnd100Nanoseconds,
            cancellation);
        if (cinematicGpuAccumulator is not null
            && TryRenderCinematicFrameOnGpu(
                cinematicGpuAccumulator,
                destination,
                sourceHistory,
                sourceHandles,
                samplePlan,
                width,
                height,
                stride,
                cancellation))
        {
            return;
        }

        RecordingTemporalSampleRenderer.RenderCinematicIntegratedMotionBlurFromPlan(
            destination,
            sourceHistory,
            width,
            height,
            stride,
            samplePlan,
            cancellation);
    }

    /// <summary>
    /// A plan that collapses to per-frame weights on identity transforms uses the cheaper
    /// weighted-identity GPU path. Otherwise the full sample plan is accumulated. Cancellation is
    /// checked again after the GPU call.
    /// </summary>
    private static bool TryRenderCinematicFrameOnGpu(
        RecordingCinematicGpuAccumulator accumulator,
        byte[] destination,
        IReadOnlyList<RecordingPreviewFrame> sourceHistory,
        IReadOnlyList<RecordingCinematicGpuSourceHandle> sourceHandles,
        IReadOnlyList<RecordingCinematicSamplePlanItem> samplePlan,
        int width,
        int height,
        int stride,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (RecordingTemporalSampleRenderer.TryCollapseCinematicIdentitySourceWeights(
            samplePlan,
            sourceHistory.Count,
            width,
            height,
            out var sourceWeights))
        {
            return TryAccumulateCinematicIdentityFrameOnGpu(
                accumulator,
                destination,
                sourceHistory,
                sourceHandles,
                sourceWeights,
                width,
                height,
                stride);
        }

        var accumulated = accumulator.TryAccumulateSamplePlan(
            sourceHistory,
            sourceHandles,
            samplePlan,
            width,
            height,
            stride,
            destination,
            out _);
        cancellation.ThrowIfCancellationRequested();
        return accumulated;
    }

    /// <summary>
    /// Builds weighted frames for the sources with positive weight. Fewer than 1 or more than 16 of
    /// them returns false, so the caller falls back to the CPU path.
    /// </summary>
    private static bool TryAccumulateCinematicIdentityFrameOnGpu(
        RecordingCinematicGpuAccumulator accumulator,
        byte[] destination,
        IReadOnlyList<RecordingPreviewFrame> sourceHistory,
        IReadOnlyList<RecordingCinematicGpuSourceHandle> sourceHandles,
        float[] sourceWeights,
        int width,
        int height,
        int stride)
    {
        var weightedCount = 0;
        for (var index = 0; index < sourceWeights.Length; index++)
        {
            if (sourceWeights[index] > 0f)
            {
                weightedCount++;
            }
        }

        if (weightedCount < 1 || weightedCount > 16)
        {
            return false;
        }

        var weightedFrames = new RecordingCinematicGpuWeightedFrame[weightedCount];
        var next = 0;
        for (var index = 0; index < sourceWeights.Length; index++)
        {
            var weight = sourceWeights[index];
            if (weight > 0f)
            {
                weightedFrames[next++] = new RecordingCinematicGpuWeightedFrame(
                    sourceHandles[index],
                    sourceHistory[index].BgraPixels,
                    weight);
            }
        }

        return accumulator.TryAccumulateIdentity(
            weightedFrames,
            width,
            height,
            stride,
            destination,
            out _);
    }

    /// <summary>
    /// Maps reader flags to failure results. It returns null when the sample can be used, and also
    /// when the current type changed but still matches.
    /// </summary>
    private static RecordingEditExportResult? ValidateCinematicVideoSampleFlags(
        IMFSourceReader reader,
        VideoExportFormat format,
        SourceReaderFlag flags)
    {
        if ((flags & SourceReaderFlag.Error) != 0)
        {
            return RecordingEditExportResult.Failure(
                "Windows Media Foundation reported a video decode error during export.",
                "recording-edit-export-video-reader-error");
        }

        if ((flags & SourceReaderFlag.NativeMediaTypeChanged) != 0)
        {
            return RecordingEditExportResult.Failure(
                "The video stream changed format during export.",
                "recording-edit-export-video-format-changed");
        }

        if ((flags & SourceReaderFlag.CurrentMediaTypeChanged) != 0
            && !CurrentVideoTypeMatches(reader, format))
        {
            return RecordingEditExportResult.Failure(
                "The decoded video format changed unexpectedly during export.",
                "recording-edit-export-video-decoded-format-changed");
        }

        return null;
    }

    /// <summary>
    /// Computes the sample's overlap with the clip and copies its pixels into reusablePixels or a
    /// new buffer. It returns false with a null frame when the sample lies wholly before the clip,
    /// starts at or after the clip end, or has no overlap; reachedClipEnd tells the last case
    /// apart.
    /// </summary>
    private static bool TryCreateCinematicHistoryFrame(
        IMFSample sample,
        VideoExportFormat format,
        RecordingExportClipRange clip,
        long timestamp100Nanoseconds,
        long fallbackDuration100Nanoseconds,
        byte[]? reusablePixels,
        [NotNullWhen(true)] out RecordingPreviewFrame? frame,
        out long overlapStart100Nanoseconds,
        out long overlapEnd100Nanoseconds,
        out bool reachedClipEnd)
    {
        reachedClipEnd = timestamp100Nanoseconds >= clip.SourceEnd100NanosecondsExclusive;
        var duration = sample.SampleDuration > 0
            ? sample.SampleDuration
            : fallbackDuration100Nanoseconds;
        var sampleEnd = checked(timestamp100Nanoseconds + duration);
        overlapStart100Nanoseconds = Math.Max(timestamp100Nanoseconds, clip.SourceStart100Nanoseconds);
        overlapEnd100Nanoseconds = Math.Min(sampleEnd, clip.SourceEnd100NanosecondsExclusive);
        if (reachedClipEnd
            || sampleEnd <= clip.SourceStart100Nanoseconds
            || overlapEnd100Nanoseconds <= overlapStart100Nanoseconds)
        {
            frame = null;
            return false;
        }

        frame = MediaFoundationRecordingReader.CopyDecodedFrame(
            sample,
            format.Width,
            format.Height,
            timestamp100Nanoseconds,
            reusablePixels);
        // A sample that started before the clip is stamped at the clip start, so history
        // timestamps stay inside the clip's continuity range.
        if (frame.Timestamp100Nanoseconds < clip.SourceStart100Nanoseconds)
        {
            frame = frame with { Timestamp100Nanoseconds = clip.SourceStart100Nanoseconds };
        }

        return true;
    }

    /// <summary>
    /// Boundaries strictly inside the clip come from reset timestamps and, when the camera track is
    /// on, discontinuous keyframes. The list is de-duplicated and sorted, which the BinarySearch in
    /// AddCinematicContinuityBoundary requires.
    /// </summary>
    private static List<long> BuildCinematicContinuityBoundaries(
        RecordingEditState state,
        RecordingExportClipRange clip)
    {
        var boundaries = new List<long>
        {
            clip.SourceStart100Nanoseconds,
            clip.SourceEnd100NanosecondsExclusive,
        };
        boundaries.AddRange(state.TemporalHistoryResetTimestamps100Nanoseconds.Where(timestamp =>
            timestamp > clip.SourceStart100Nanoseconds
            && timestamp < clip.SourceEnd100NanosecondsExclusive));
        if (state.CameraTrack.Enabled)
        {
            boundaries.AddRange(state.CameraTrack.Keyframes
                .Where(keyframe =>
                    keyframe.Continuity == RecordingCameraContinuity.Discontinuous
                    && keyframe.MediaTime100Nanoseconds > clip.SourceStart100Nanoseconds
                    && keyframe.MediaTime100Nanoseconds < clip.SourceEnd100NanosecondsExclusive)
                .Select(keyframe => keyframe.MediaTime100Nanoseconds));
        }

        return boundaries.Distinct().OrderBy(timestamp => timestamp).ToList();
    }

    /// <summary>
    /// Inserts a runtime boundary, such as a stream tick, in sorted position. Times at or outside
    /// the clip bounds, and duplicates, are ignored.
    /// </summary>
    private static void AddCinematicContinuityBoundary(
        List<long> boundaries,
        long timestamp100Nanoseconds,
        RecordingExportClipRange clip)
    {
        if (timestamp100Nanoseconds <= clip.SourceStart100Nanoseconds
            || timestamp100Nanoseconds >= clip.SourceEnd100NanosecondsExclusive)
        {
            return;
        }

        var index = boundaries.BinarySearch(timestamp100Nanoseconds);
        if (index < 0)
        {
            boundaries.Insert(~index, timestamp100Nanoseconds);
        }
    }

    /// <summary>
    /// Returns the segment around a time: the last boundary at or before it and the first boundary
    /// after it. For example, boundaries [0, 5 s, 10 s] and time 6 s give (5 s, 10 s). The end is
    /// kept at least one unit after the start.
    /// </summary>
    private static (long Start, long End) ResolveCinematicContinuityBounds(
        List<long> boundaries,
        long timestamp100Nanoseconds,
        RecordingExportClipRange clip)
    {
        var start = clip.SourceStart100Nanoseconds;
        var end = clip.SourceEnd100NanosecondsExclusive;
        for (var index = 0; index < boundaries.Count; index++)
        {
            var boundary = boundaries[index];
            if (boundary <= timestamp100Nanoseconds)
            {
                start = boundary;
            }
            else
            {
                end = boundary;
                break;
            }
        }

        return (start, Math.Max(start + 1, end));
    }

    /// <summary>
    /// When blur is off, the read-ahead gets a draw schedule for this clip. When blur is on, it
    /// gets null.
    /// </summary>
    private static Func<long, bool>? CreateOutputSchedule(
        RecordingTemporalMotionBlurSettings temporalSettings,
        RecordingExportClipRange clip,
        long firstOutputFrameIndex,
        int outputFrameRate,
        long outputDuration100Nanoseconds)
    {
        if (!temporalSettings.Enabled)
        {
            return CreateDrawSchedule(clip, firstOutputFrameIndex, outputFrameRate, outputDuration100Nanoseconds);
        }

        return null;
    }

    /// <summary>
    /// Stateful schedule: each call takes the next sample's overlapEnd and advances past every
    /// output frame that sample will draw. It returns whether any frame draws. Calls must follow
    /// increasing overlapEnd, because the frame counter only moves forward.
    /// </summary>
    private static Func<long, bool> CreateDrawSchedule(
        RecordingExportClipRange clip,
        long firstOutputFrameIndex,
        int outputFrameRate,
        long outputDuration100Nanoseconds)
    {
        var next = firstOutputFrameIndex;
        return overlapEnd =>
        {
            var draws = false;
            while (WritesOutputFrame(clip, next, outputFrameRate, outputDuration100Nanoseconds, overlapEnd))
            {
                draws = true;
                next++;
            }

            return draws;
        };
    }

    /// <summary>
    /// Samples with pixels are never skipped. A sample without pixels is skipped only when no
    /// output frame draws from it; if one would, the schedule and the read-ahead disagree, so this
    /// throws.
    /// </summary>
    private static bool IsSkippedSample(
        ExportVideoReadAhead.Item read,
        RecordingExportClipRange clip,
        long outputFrameIndex,
        int outputFrameRate,
        long outputDuration100Nanoseconds,
        long overlapEnd)
    {
        if (read.Frame is not null)
        {
            return false;
        }

        if (WritesOutputFrame(clip, outputFrameIndex, outputFrameRate, outputDuration100Nanoseconds, overlapEnd))
        {
            throw new InvalidOperationException("A clip frame that draws arrived without its pixels.");
        }

        return true;
    }

    /// <summary>
    /// True when the frame's project time is inside the output, at or after the clip's output
    /// start, and maps to a source time before overlapEnd. For example, at 30 fps, index 31
    /// (1,033,334) in a clip with output start 1 s and source start 4 s maps to source 4,033,334.
    /// </summary>
    private static bool WritesOutputFrame(
        RecordingExportClipRange clip,
        long outputFrameIndex,
        int outputFrameRate,
        long outputDuration100Nanoseconds,
        long overlapEnd)
    {
        var projectTime = FrameIndexToTimestamp(outputFrameIndex, outputFrameRate);
        return projectTime < outputDuration100Nanoseconds
            && projectTime >= clip.OutputStart100Nanoseconds
            && clip.SourceStart100Nanoseconds + projectTime - clip.OutputStart100Nanoseconds < overlapEnd;
    }

    /// <summary>
    /// Writes each output frame whose source time falls before overlapEnd. For each frame it
    /// renders the camera or blur pass, presentation, resize, the base-frame capture at the clip
    /// end, boundary transitions, padding and overlays, then submits or hands off the frame.
    /// </summary>
    private static int WriteScheduledOutputFrames(
        RecordingCompositionRenderSession renderSession,
        ExportFrameTail tail,
        RecordingPreviewFrame frame,
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingTemporalMotionBlurSettings temporalSettings,
        byte[]? sourceMotionFrame,
        byte[]? previousRawFrame,
        long previousTimestamp,
        long fallbackDuration,
        RecordingEditFrameResizer? resizer,
        byte[]? resizedFrame,
        RecordingExportClipRange clip,
        long outputDuration100Nanoseconds,
        long overlapEnd,
        int outputFrameRate,
        bool cinematicLowMemoryFallback,
        ref long outputFrameIndex,
        ref byte[]? editedFrameBuffer,
        ref byte[]? cameraFrameBuffer,
        ref byte[]? presentationFrameBuffer,
        ref byte[]? semanticPresentationFrameBuffer,
        RecordingTransitionEdit? clipEntranceTransition,
        byte[]? clipEntranceOutgoingFrame,
        RecordingTransitionEdit? clipExitTransition,
        byte[]? clipExitIncomingFrame,
        ref byte[]? transitionFrameBuffer,
        ref byte[]? secondaryTransitionFrameBuffer,
        ref byte[]? lastBaseOutputFrame,
        CancellationToken cancellation)
    {
        var written = 0;
        while (true)
        {
            var projectTime = FrameIndexToTimestamp(outputFrameIndex, outputFrameRate);
            if (projectTime >= outputDuration100Nanoseconds)
            {
                return written;
            }

            if (projectTime < clip.OutputStart100Nanoseconds)
            {
                return written;
            }

            var sourceTime = checked(clip.SourceStart100Nanoseconds + projectTime - clip.OutputStart100Nanoseconds);
            if (sourceTime >= overlapEnd)
            {
                return written;
            }

            ExportStageTimer.Start();
            var renderPixels = sourceMotionFrame;
            RecordingZoomTransform? presentationZoom;
            // With blur on, the camera blur pass starts from the source-motion frame when there is
            // one, otherwise from the raw frame. With blur off, editing may be deferred to
            // presentation zoom.
            if (temporalSettings.Enabled)
            {
                renderPixels = RenderMotionBlurredCamera(
                    state,
                    frame,
                    renderPixels ?? frame.BgraPixels,
                    sourceTime,
                    outputFrameRate,
                    temporalSettings,
                    zoomEvaluator,
                    cinematicLowMemoryFallback,
                    ref cameraFrameBuffer,
                    out presentationZoom,
                    cancellation);
            }
            else
            {
                renderPixels = RenderEditedFrameOrDefer(
                    state,
                    frame,
                    sourceTime,
                    previousRawFrame,
                    previousTimestamp,
                    fallbackDuration,
                    temporalSettings,
                    zoomEvaluator,
                    ref editedFrameBuffer,
                    out presentationZoom,
                    cancellation);
            }

            // A null from either pass means no edit was needed, so the raw redacted pixels go on
            // to presentation.
            renderPixels ??= frame.BgraPixels;

            ExportStageTimer.Start();
            byte[] outputPixels;
            int width;
            int height;
            int stride;
            long nextTime;
            var handedOff = false;
            var shared = BeginSharedPresentation(state, frame, resizer, ref presentationFrameBuffer);
            try
            {
                renderPixels = RenderPresentationFrame(
                    state,
                    frame,
                    sourceTime,
                    zoomEvaluator,
                    renderPixels,
                    ref presentationFrameBuffer,
                    cancellation,
                    false,
                    presentationZoom);
                EndSharedPresentationUnlessOn(renderPixels, presentationFrameBuffer, ref shared);
                outputPixels = renderPixels;
                if (resizer is not null && resizedFrame is not null)
                {
                    ExportStageTimer.Start();
                    resizer.Transform(renderPixels, frame.Stride, resizedFrame, cancellation);
                    outputPixels = resizedFrame;
                }

                width = resizer is not null ? resizer.Plan.ContentWidth : frame.Width;
                height = resizer is not null ? resizer.Plan.ContentHeight : frame.Height;
                var encodeHeight = resizer is not null ? resizer.Plan.EncodeHeight : frame.Height;
                stride = resizer?.DestinationStride ?? frame.Stride;
                nextTime = Math.Min(
                    outputDuration100Nanoseconds,
                    FrameIndexToTimestamp(outputFrameIndex + 1, outputFrameRate));
                if (nextTime >= clip.OutputEnd100Nanoseconds)
                {
                    EndSharedPresentation(ref shared);
                    CaptureBaseOutputFrame(outputPixels, stride, encodeHeight, ref lastBaseOutputFrame);
                }

                ExportStageTimer.Start();
                var framePlan = RecordingCompositionPlanner.Resolve(
                    state,
                    projectTime,
                    sourceTime,
                    RecordingRenderQualityPolicy.FinalQuality);
                EndSharedPresentationForTransitions(framePlan, ref shared);
                outputPixels = ApplyClipBoundaryTransitions(
                    outputPixels,
                    clipEntranceOutgoingFrame,
                    clipExitIncomingFrame,
                    framePlan,
                    width,
                    height,
                    stride,
                    ref transitionFrameBuffer,
                    ref secondaryTransitionFrameBuffer,
                    cancellation);
                PadEncodedEdgesIfNeeded(outputPixels, resizer);
                outputPixels = RenderSemanticPresentationFrame(
                    state,
                    framePlan.SemanticPresentation,
                    sourceTime,
                    zoomEvaluator,
                    outputPixels,
                    width,
                    height,
                    stride,
                    ref semanticPresentationFrameBuffer,
                    cancellation,
                    AeroBubbleSource(framePlan, frame));
                // When the output still lives in the shared GPU frame, the tail may take it
                // directly. Either way, the GPU frame is closed afterwards.
                handedOff = HandOffOrEndSharedPresentation(
                    tail,
                    ref shared,
                    outputPixels,
                    width,
                    height,
                    stride,
                    projectTime,
                    sourceTime,
                    Math.Max(1L, nextTime - projectTime));
            }
            finally
            {
                EndSharedPresentation(ref shared);
            }

            // Skipped when handed off. Otherwise an owned buffer is moved into the tail, or the
            // pixels are submitted for copying.
            SubmitFrame(
                tail,
                handedOff,
                outputPixels,
                ref presentationFrameBuffer,
                ref semanticPresentationFrameBuffer,
                width,
                height,
                stride,
                projectTime,
                sourceTime,
                Math.Max(1L, nextTime - projectTime),
                resizer?.Plan);
            outputFrameIndex++;
            written++;
        }
    }

    /// <summary>
    /// Applies the camera motion blur for one output instant, or passes pixels through unchanged
    /// when presentation will apply the zoom or there is no zoom evaluator. presentationZoom is set
    /// whenever the zoom is deferred.
    /// </summary>
    private static byte[] RenderMotionBlurredCamera(
        RecordingEditState state,
        RecordingPreviewFrame frame,
        byte[] renderPixels,
        long sourceOutputTime,
        int outputFrameRate,
        RecordingTemporalMotionBlurSettings temporalSettings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        bool cinematicLowMemoryFallback,
        ref byte[]? cameraFrameBuffer,
        out RecordingZoomTransform? presentationZoom,
        CancellationToken cancellation)
    {
        var outputFrameDuration = Math.Max(1L, UnitsPerSecond / outputFrameRate);
        presentationZoom = ResolveDeferredSteadyZoom(
            state,
            zoomEvaluator,
            sourceOutputTime,
            outputFrameDuration,
            temporalSettings,
            frame.Width,
            frame.Height);
        if (presentationZoom.HasValue || zoomEvaluator is null)
        {
            return renderPixels;
        }

        var frameBytes = checked(frame.Stride * frame.Height);
        if (cameraFrameBuffer is null || cameraFrameBuffer.Length != frameBytes)
        {
            cameraFrameBuffer = new byte[frameBytes];
        }

        // The low-memory fallback works from the raw frame, not from renderPixels, because no
        // source-motion frame was produced in that mode.
        if (cinematicLowMemoryFallback)
        {
            RecordingTemporalSampleRenderer.RenderCinematicLowMemoryFallback(
                cameraFrameBuffer,
                frame.BgraPixels,
                frame.Width,
                frame.Height,
                frame.Stride,
                sourceOutputTime,
                outputFrameDuration,
                temporalSettings,
                zoomEvaluator,
                cancellation);
        }
        else
        {
            RecordingTemporalSampleRenderer.RenderCameraMotionBlur(
                cameraFrameBuffer,
                renderPixels,
                frame.Width,
                frame.Height,
                frame.Stride,
                sourceOutputTime,
                outputFrameDuration,
                temporalSettings,
                zoomEvaluator,
                false,
                cancellation);
        }

        return cameraFrameBuffer;
    }

    /// <summary>
    /// Half an output frame. At 30 fps this is 1/60 s ≈ 0.0167 s. Math.Max guards against a zero
    /// rate.
    /// </summary>
    private static double IntroShutterSeconds(int frameRate)
    {
        return 0.5 / Math.Max(1, frameRate);
    }

    /// <summary>
    /// Start time of an output frame, rounded up to the next unit. At 30 fps, index 1 gives
    /// (10,000,000 + 29) / 30 = 333,334, and index 30 gives exactly 10,000,000. Index 0 and
    /// negative indices give 0.
    /// </summary>
    private static long FrameIndexToTimestamp(long frameIndex, int frameRate)
    {
        if (frameIndex <= 0)
        {
            return 0;
        }

        return checked(frameIndex * UnitsPerSecond + frameRate - 1) / frameRate;
    }

    /// <summary>
    /// Writes backdrop frames for project time between two clips, or before the post-roll, with
    /// presentation and overlays applied. It only moves outputFrameIndex forward, to the first
    /// frame at or after the gap start, and writes nothing when the gap is empty or already
    /// covered.
    /// </summary>
    private static int WriteGapOutputFrames(
        RecordingCompositionRenderSession renderSession,
        ExportFrameTail tail,
        VideoExportFormat format,
        int outputFrameRate,
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingEditFrameResizer? resizer,
        byte[]? resizedFrame,
        long outputDuration100Nanoseconds,
        long gapOutputStart100Nanoseconds,
        long gapOutputEnd100Nanoseconds,
        ref long outputFrameIndex,
        ref byte[]? gapSourcePixels,
        ref byte[]? presentationFrameBuffer,
        ref byte[]? semanticPresentationFrameBuffer,
        ref byte[]? lastBaseOutputFrame,
        CancellationToken cancellation)
    {
        var gapStart = Math.Clamp(gapOutputStart100Nanoseconds, 0L, outputDuration100Nanoseconds);
        var gapEnd = Math.Clamp(gapOutputEnd100Nanoseconds, 0L, outputDuration100Nanoseconds);
        if (gapEnd <= gapStart)
        {
            return 0;
        }

        // The index is never moved back, so frames already written by an earlier stage are not
        // repeated.
        var firstFrameIndex = TimestampToFrameIndexCeiling(gapStart, outputFrameRate);
        if (outputFrameIndex < firstFrameIndex)
        {
            outputFrameIndex = firstFrameIndex;
        }

        var firstTime = FrameIndexToTimestamp(outputFrameIndex, outputFrameRate);
        if (firstTime >= gapEnd || firstTime >= outputDuration100Nanoseconds)
        {
            return 0;
        }

        var sourceStride = checked(format.Width * 4);
        // Gap pixels are built once per export, because the backdrop does not depend on time.
        gapSourcePixels ??= CreateGapSourcePixels(format.Width, format.Height, sourceStride, state);
        var written = 0;
        var trim = state.Trim.Normalize(state.Source.Duration100Nanoseconds);
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var projectTime = FrameIndexToTimestamp(outputFrameIndex, outputFrameRate);
            if (projectTime >= gapEnd || projectTime >= outputDuration100Nanoseconds)
            {
                return written;
            }

            // Gap frames borrow a source time for zoom, lighting and overlays, mapped from project
            // time after the pre-roll.
            var sourceTime = ResolveGapSourceTimelineTime(state.ProjectTimeline, trim, projectTime);
            var frame = new RecordingPreviewFrame(format.Width, format.Height, sourceStride, sourceTime, gapSourcePixels);
            var presented = RenderPresentationFrame(
                state,
                frame,
                sourceTime,
                zoomEvaluator,
                gapSourcePixels,
                ref presentationFrameBuffer,
                cancellation,
                true);
            var outputPixels = presented;
            if (resizer is not null && resizedFrame is not null)
            {
                resizer.Transform(presented, sourceStride, resizedFrame, cancellation);
                outputPixels = resizedFrame;
            }

            var stride = resizer?.DestinationStride ?? sourceStride;
            var width = resizer is not null ? resizer.Plan.ContentWidth : format.Width;
            var height = resizer is not null ? resizer.Plan.ContentHeight : format.Height;
            var encodeHeight = resizer is not null ? resizer.Plan.EncodeHeight : format.Height;
            var nextTime = Math.Min(
                outputDuration100Nanoseconds,
                FrameIndexToTimestamp(outputFrameIndex + 1, outputFrameRate));
            // The last frame of the gap is captured as the base frame.
            if (nextTime >= gapEnd)
            {
                CaptureBaseOutputFrame(outputPixels, stride, encodeHeight, ref lastBaseOutputFrame);
            }

            var framePlan = RecordingCompositionPlanner.Resolve(
                state,
                projectTime,
                sourceTime,
                RecordingRenderQualityPolicy.FinalQuality);
            outputPixels = RenderSemanticPresentationFrame(
                state,
                framePlan.SemanticPresentation,
                sourceTime,
                zoomEvaluator,
                outputPixels,
                width,
                height,
                stride,
                ref semanticPresentationFrameBuffer,
                cancellation);
            tail.Submit(
                outputPixels,
                width,
                height,
                stride,
                projectTime,
                null,
                Math.Max(1L, nextTime - projectTime),
                resizer?.Plan);
            outputFrameIndex++;
            written++;
        }
    }

    /// <summary>
    /// Maps project time to source time as a plain offset from the trim start, kept inside the
    /// trim. For example, trim 10–20 s with a 2 s pre-roll maps project 5 s to 13 s, and project 1
    /// s to 10 s.
    /// </summary>
    private static long ResolveGapSourceTimelineTime(
        RecordingProjectTimeline timeline,
        RecordingTrimRange trim,
        long outputTime100Nanoseconds)
    {
        var trimDuration = Math.Max(1L, trim.End100NanosecondsExclusive - trim.Start100Nanoseconds);
        var offset = Math.Min(
            Math.Max(0L, outputTime100Nanoseconds - timeline.PreRollDuration),
            trimDuration - 1);
        return checked(trim.Start100Nanoseconds + offset);
    }

    /// <summary>
    /// Index of the first output frame whose start is at or after a time, rounded up. For example,
    /// at 30 fps, 5,000,000 gives exactly 15, while 5,000,001 gives 16.
    /// </summary>
    private static long TimestampToFrameIndexCeiling(long timestamp100Nanoseconds, int frameRate)
    {
        if (timestamp100Nanoseconds <= 0)
        {
            return 0;
        }

        return checked(timestamp100Nanoseconds * frameRate + UnitsPerSecond - 1) / UnitsPerSecond;
    }

    /// <summary>
    /// Draws the modern backdrop when there is no intro and the background is not legacy. Otherwise
    /// it fills with the intro's colour, or the canvas colour when there is no intro.
    /// </summary>
    private static void FillPreRollOutgoing(
        byte[] pixels,
        int width,
        int height,
        int stride,
        RecordingEditState state,
        RecordingIntroScene? intro)
    {
        if (intro is null && !state.Background.IsLegacy)
        {
            RecordingBackgroundRenderer.FillBackdropFrame(pixels, width, height, stride, state);
            return;
        }

        FillBgraFrame(
            pixels,
            width,
            height,
            stride,
            intro?.BackgroundColorBgra ?? state.Canvas.BackgroundColorBgra);
    }

    /// <summary>
    /// Allocates a new stride × height buffer holding the legacy canvas colour or the modern
    /// backdrop.
    /// </summary>
    private static byte[] CreateGapSourcePixels(int width, int height, int stride, RecordingEditState state)
    {
        var pixels = new byte[checked(stride * height)];
        if (state.Background.IsLegacy)
        {
            FillBgraFrame(pixels, width, height, stride, state.Canvas.BackgroundColorBgra);
        }
        else
        {
            RecordingBackgroundRenderer.FillBackdropFrame(pixels, width, height, stride, state);
        }

        return pixels;
    }

    /// <summary>
    /// The colour is packed with blue in the low byte and alpha in the high byte, and bytes are
    /// written in B, G, R, A order. For example, 0xFF102030 writes 0x30, 0x20, 0x10, 0xFF. Bytes
    /// past width × 4 in each row are left untouched.
    /// </summary>
    private static void FillBgraFrame(byte[] pixels, int width, int height, int stride, uint backgroundBgra)
    {
        var blue = (byte)(backgroundBgra & 0xff);
        var green = (byte)((backgroundBgra >> 8) & 0xff);
        var red = (byte)((backgroundBgra >> 16) & 0xff);
        var alpha = (byte)((backgroundBgra >> 24) & 0xff);
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                var offset = row + x * 4;
                pixels[offset] = blue;
                pixels[offset + 1] = green;
                pixels[offset + 2] = red;
                pixels[offset + 3] = alpha;
            }
        }
    }

    /// <summary>
    /// Builds the decode plan. Clips are taken in the user's sequence order when one exists,
    /// otherwise by source start. Each clip is cut to the trim, overlaps are removed in unsequenced
    /// mode, each clip is split around ripple cuts, and each piece is mapped to project time.
    /// </summary>
    private static List<RecordingExportClipRange> BuildExportClipPlan(
        RecordingEditState state,
        RecordingTrimRange trim)
    {
        var timeline = state.ProjectTimeline;
        var sequenced = state.VideoClipOrder is not null;
        var clips = sequenced
            ? state.SequencedVideoClips
                .Select(item => item.Normalize(state.Source.Duration100Nanoseconds))
                .ToArray()
            : state.VideoClips
                .Select(item => item.Normalize(state.Source.Duration100Nanoseconds))
                .OrderBy(item => item.Start100Nanoseconds)
                .ThenBy(item => item.End100NanosecondsExclusive)
                .ToArray();
        var result = new List<RecordingExportClipRange>(clips.Length);
        var previousEnd = long.MinValue;
        foreach (var clip in clips)
        {
            var start = Math.Max(trim.Start100Nanoseconds, clip.Start100Nanoseconds);
            var end = Math.Min(trim.End100NanosecondsExclusive, clip.End100NanosecondsExclusive);
            if (end <= start)
            {
                continue;
            }

            // Without a sequence, a clip that overlaps the previous one is shifted to start at
            // that clip's end. For example, clips 0–5 s and 3–8 s give 0–5 s and 5–8 s.
            if (!sequenced && start < previousEnd)
            {
                start = previousEnd;
                if (end <= start)
                {
                    continue;
                }
            }

            var segmentStart = start;
            // Cuts are walked in list order, and the walk stops at the first cut starting at or
            // after the clip end, so the cut list is expected in ascending order. Each cut ends
            // the current piece, and the next piece starts at the cut's end.
            foreach (var cut in state.RippleCuts)
            {
                if (cut.End100NanosecondsExclusive <= segmentStart)
                {
                    continue;
                }

                if (cut.Start100Nanoseconds >= end)
                {
                    break;
                }

                AddSegment(clip, segmentStart, cut.Start100Nanoseconds);
                segmentStart = cut.End100NanosecondsExclusive;
            }

            AddSegment(clip, segmentStart, end);
            previousEnd = end;
        }

        return result;

        // Drops empty pieces. Otherwise it records the clip's original bounds and maps the piece's
        // start and exclusive end to project time relative to the trim start.
        void AddSegment(RecordingVideoClip videoClip, long from, long to)
        {
            if (to <= from)
            {
                return;
            }

            result.Add(new RecordingExportClipRange(
                videoClip.Id,
                videoClip.Start100Nanoseconds,
                videoClip.End100NanosecondsExclusive,
                from,
                to,
                timeline.SourceToProject(from, trim.Start100Nanoseconds),
                timeline.SourceEndToProject(to, trim.Start100Nanoseconds)));
        }
    }

    /// <summary>
    /// Returns sourcePixels unchanged when nothing would be drawn: legacy background, identity
    /// canvas, no flat lighting and no visible region effects. Otherwise it renders canvas,
    /// effects, zoom and backdrop into presentationFrameBuffer.
    /// </summary>
    private static byte[] RenderPresentationFrame(
        RecordingEditState state,
        RecordingPreviewFrame frame,
        long timestamp100Nanoseconds,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        byte[] sourcePixels,
        ref byte[]? presentationFrameBuffer,
        CancellationToken cancellation,
        bool gapFrame = false,
        RecordingZoomTransform? sourceZoom = null)
    {
        if (PresentsSourceAsIs(state, timestamp100Nanoseconds))
        {
            return sourcePixels;
        }

        var frameBytes = checked(frame.Stride * frame.Height);
        if (presentationFrameBuffer is null || presentationFrameBuffer.Length != frameBytes)
        {
            presentationFrameBuffer = new byte[frameBytes];
        }

        // With no zoom evaluator, a zoom of 1 centred on the frame stands in, which is no zoom.
        var zoom = zoomEvaluator?.Evaluate(timestamp100Nanoseconds)
            ?? new RecordingZoomTransform(1d, frame.Width / 2d, frame.Height / 2d);
        RecordingEditorPresentationRenderer.Render(
            presentationFrameBuffer,
            sourcePixels,
            frame.Width,
            frame.Height,
            frame.Stride,
            timestamp100Nanoseconds,
            state.Canvas,
            state.RegionEffects,
            zoom,
            state.Source.Width,
            state.Source.Height,
            RecordingBackdrop.For(state, gapFrame),
            cancellation,
            RecordingEditorPresentationRenderer.FlatLighting(state),
            sourceZoom);
        return presentationFrameBuffer;
    }

    /// <summary>
    /// When blur is off and presentation will draw this frame, the edit pass is skipped (null is
    /// returned) and the zoom is handed to presentation. Otherwise the frame is rendered through
    /// RenderEditedFrame.
    /// </summary>
    private static byte[]? RenderEditedFrameOrDefer(
        RecordingEditState state,
        RecordingPreviewFrame frame,
        long timestamp,
        byte[]? previousRawFrame,
        long previousTimestamp,
        long fallbackDuration,
        RecordingTemporalMotionBlurSettings temporalSettings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        ref byte[]? editedFrameBuffer,
        out RecordingZoomTransform? presentationZoom,
        CancellationToken cancellation)
    {
        presentationZoom = null;
        if (!temporalSettings.Enabled
            && zoomEvaluator is not null
            && DefersZoomToPresentation(state, timestamp))
        {
            presentationZoom = zoomEvaluator.Evaluate(timestamp);
            return null;
        }

        return RenderEditedFrame(
            frame,
            timestamp,
            previousRawFrame,
            previousTimestamp,
            fallbackDuration,
            temporalSettings,
            zoomEvaluator,
            ref editedFrameBuffer,
            cancellation);
    }

    /// <summary>
    /// Zoom is deferred when presentation draws the frame anyway, so zoom and presentation are
    /// applied in one pass.
    /// </summary>
    private static bool DefersZoomToPresentation(RecordingEditState state, long timestamp100Nanoseconds)
    {
        return !PresentsSourceAsIs(state, timestamp100Nanoseconds)
            && RecordingEditorPresentationRenderer.DrawsFrame(
                state.Canvas,
                state.RegionEffects,
                timestamp100Nanoseconds,
                RecordingBackdrop.For(state, false),
                RecordingEditorPresentationRenderer.FlatLighting(state));
    }

    /// <summary>
    /// Returns null when there is no zoom or presentation will not draw the frame. Otherwise it
    /// returns a steady camera view over one frame duration.
    /// </summary>
    private static RecordingZoomTransform? ResolveDeferredSteadyZoom(
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        long timestamp100Nanoseconds,
        long frameDuration100Nanoseconds,
        RecordingTemporalMotionBlurSettings temporalSettings,
        int width,
        int height)
    {
        if (zoomEvaluator is null || !DefersZoomToPresentation(state, timestamp100Nanoseconds))
        {
            return null;
        }

        return RecordingTemporalSampleRenderer.ResolveSteadyCameraView(
            zoomEvaluator,
            timestamp100Nanoseconds,
            frameDuration100Nanoseconds,
            temporalSettings,
            width,
            height);
    }

    /// <summary>
    /// Same as the overload above, but takes an explicit shutter window from the cinematic path
    /// instead of a frame duration.
    /// </summary>
    private static RecordingZoomTransform? ResolveDeferredSteadyZoom(
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        long timestamp100Nanoseconds,
        (long Start, long End) shutter,
        int width,
        int height)
    {
        if (zoomEvaluator is null || !DefersZoomToPresentation(state, timestamp100Nanoseconds))
        {
            return null;
        }

        return RecordingTemporalSampleRenderer.ResolveSteadyCameraView(
            zoomEvaluator,
            timestamp100Nanoseconds,
            shutter.Start,
            shutter.End,
            width,
            height);
    }

    /// <summary>
    /// When presentation applies the zoom, the camera pass gets no evaluator, so zoom is not
    /// applied twice.
    /// </summary>
    private static RecordingZoomTransformEvaluator? CameraPassEvaluator(
        RecordingZoomTransformEvaluator? zoomEvaluator,
        RecordingZoomTransform? presentationZoom)
    {
        if (presentationZoom.HasValue)
        {
            return null;
        }

        return zoomEvaluator;
    }

    /// <summary>
    /// True only when every presentation layer is inactive at this time: legacy background,
    /// identity canvas, no flat lighting and no visible region effect.
    /// </summary>
    private static bool PresentsSourceAsIs(RecordingEditState state, long timestamp100Nanoseconds)
    {
        return state.Background.IsLegacy
            && state.Canvas.IsIdentity
            && RecordingEditorPresentationRenderer.FlatLighting(state) is null
            && !state.RegionEffects.Any(effect => effect.IsVisibleAt(timestamp100Nanoseconds));
    }

    /// <summary>
    /// Opens a GPU frame over the presentation buffer, which is allocated at the frame size when
    /// needed, so presentation and overlays can draw without CPU round trips. It returns null when
    /// a resizer is in use, because the output then lives in a different buffer.
    /// </summary>
    private static SkiaGpuFrame? BeginSharedPresentation(
        RecordingEditState state,
        RecordingPreviewFrame frame,
        RecordingEditFrameResizer? resizer,
        ref byte[]? presentationFrameBuffer)
    {
        if (resizer is not null)
        {
            return null;
        }

        var frameBytes = checked(frame.Stride * frame.Height);
        if (presentationFrameBuffer is null || presentationFrameBuffer.Length != frameBytes)
        {
            presentationFrameBuffer = new byte[frameBytes];
        }

        // Premultiplied alpha is used when a backdrop is present, straight alpha otherwise.
        return SkiaGpu.BeginFrame(
            presentationFrameBuffer,
            frame.Width,
            frame.Height,
            frame.Stride,
            RecordingBackdrop.For(state, false).HasValue ? SKAlphaType.Premul : SKAlphaType.Unpremul,
            true);
    }

    private static void EndSharedPresentationUnlessOn(
        byte[] renderPixels,
        byte[]? presentationFrameBuffer,
        ref SkiaGpuFrame? shared)
    {
        if (renderPixels != presentationFrameBuffer)
        {
            EndSharedPresentation(ref shared);
        }
    }

    private static void EndSharedPresentationForTransitions(
        RecordingFrameCompositionPlan framePlan,
        ref SkiaGpuFrame? shared)
    {
        if (framePlan.EntranceTransition.HasValue || framePlan.ExitTransition.HasValue)
        {
            EndSharedPresentation(ref shared);
        }
    }

    /// <summary>
    /// A hand-off is tried only when the output pixels are the shared frame's own pixels. The GPU
    /// frame is closed whether or not the tail took it, and the result reports whether it did.
    /// </summary>
    private static bool HandOffOrEndSharedPresentation(
        ExportFrameTail tail,
        ref SkiaGpuFrame? shared,
        byte[] outputPixels,
        int width,
        int height,
        int stride,
        long time,
        long? sourceTime,
        long duration)
    {
        var handedOff = shared is not null
            && outputPixels == shared.Pixels
            && tail.TryHandOff(shared, width, height, stride, time, sourceTime, duration);
        EndSharedPresentation(ref shared);
        return handedOff;
    }

    /// <summary>
    /// Renders an authored frame. When keepPixels is false it renders inside a GPU frame and offers
    /// that frame to the tail. It returns true only when the tail took it; otherwise the pixels
    /// remain in frame for a normal submit.
    /// </summary>
    private static bool RenderAuthoredFrameForTail(
        ExportFrameTail tail,
        byte[] frame,
        int width,
        int height,
        int stride,
        long time,
        long duration,
        bool keepPixels,
        Action render)
    {
        using var shared = keepPixels
            ? null
            : SkiaGpu.BeginFrame(frame, width, height, stride, SKAlphaType.Premul, false);
        render();
        return shared is not null
            && tail.TryHandOff(shared, width, height, stride, time, null, duration);
    }

    /// <summary>
    /// Submit order: a handed-off frame needs nothing more; the presentation or overlay buffer is
    /// passed to SubmitOwned by ref; any other buffer goes to the tail with Submit.
    /// </summary>
    private static void SubmitFrame(
        ExportFrameTail tail,
        bool handedOff,
        byte[] outputPixels,
        ref byte[]? presentationFrameBuffer,
        ref byte[]? semanticPresentationFrameBuffer,
        int width,
        int height,
        int stride,
        long time,
        long? sourceTime,
        long duration,
        RecordingEditVideoOutputPlan? plan)
    {
        if (handedOff)
        {
            return;
        }

        if (outputPixels == presentationFrameBuffer)
        {
            tail.SubmitOwned(ref presentationFrameBuffer, width, height, stride, time, sourceTime, duration, plan);
            return;
        }

        if (outputPixels == semanticPresentationFrameBuffer)
        {
            tail.SubmitOwned(ref semanticPresentationFrameBuffer, width, height, stride, time, sourceTime, duration, plan);
            return;
        }

        tail.Submit(outputPixels, width, height, stride, time, sourceTime, duration, plan);
    }

    /// <summary>
    /// Disposing twice is avoided by clearing the reference after the first dispose.
    /// </summary>
    private static void EndSharedPresentation(ref SkiaGpuFrame? shared)
    {
        shared?.Dispose();
        shared = null;
    }

    /// <summary>
    /// During a transition the bubble gets no decoded source, because the output no longer shows
    /// that frame alone.
    /// </summary>
    private static RecordingPreviewFrame? AeroBubbleSource(
        RecordingFrameCompositionPlan framePlan,
        RecordingPreviewFrame decoded)
    {
        if (framePlan.EntranceTransition.HasValue || framePlan.ExitTransition.HasValue)
        {
            return null;
        }

        return decoded;
    }

    /// <summary>
    /// Draws the overlays in order: cursor preparation, the aero bubble (which can draw the cursor
    /// inside it), captions and subtitles, the cursor with the bubble's cutout, then shortcuts. It
    /// returns the input unchanged when the plan has nothing to draw.
    /// </summary>
    private static byte[] RenderSemanticPresentationFrame(
        RecordingEditState state,
        RecordingSemanticPresentationPlan semanticPlan,
        long sourceTimelineTimestamp100Nanoseconds,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        byte[] sourcePixels,
        int outputWidth,
        int outputHeight,
        int outputStride,
        ref byte[]? semanticPresentationFrameBuffer,
        CancellationToken cancellation,
        RecordingPreviewFrame? aeroBubbleSource = null)
    {
        if (!semanticPlan.HasAny)
        {
            return sourcePixels;
        }

        var requiredBytes = checked(outputStride * outputHeight);
        if (sourcePixels.Length < requiredBytes)
        {
            throw new InvalidOperationException("The semantic recording presentation frame is smaller than its declared dimensions.");
        }

        var target = sourcePixels;
        // Pixels already inside a GPU frame are drawn over in place. Otherwise they are copied
        // into the overlay buffer, so the caller's buffer is left unchanged.
        if (!SkiaGpu.InFrame(sourcePixels))
        {
            var length = sourcePixels.Length;
            if (semanticPresentationFrameBuffer is null || semanticPresentationFrameBuffer.Length != length)
            {
                semanticPresentationFrameBuffer = new byte[length];
            }

            sourcePixels.AsSpan(0, length).CopyTo(semanticPresentationFrameBuffer);
            target = semanticPresentationFrameBuffer;
        }

        // Captions, subtitles and shortcuts are drawn only at the source aspect. In a reframed
        // export they are skipped here.
        var reframed = state.OutputAspect != RecordingOutputAspect.Source;
        ExportStageTimer.Start();
        // A GPU frame is opened only over the copied buffer. Pixels that already sit in a GPU
        // frame use that frame.
        using var gpuFrame = target == sourcePixels
            ? null
            : SkiaGpu.BeginFrame(target, outputWidth, outputHeight, outputStride, SKAlphaType.Unpremul, false);
        RecordingCursorPresentationRenderer.Frame? cursorFrame = null;
        if ((semanticPlan.RenderCursor || semanticPlan.RenderClicks)
            && semanticPlan.SourceBounds is { IsValid: true } bounds)
        {
            cursorFrame = RecordingCursorPresentationRenderer.Prepare(
                outputWidth,
                outputHeight,
                sourceTimelineTimestamp100Nanoseconds,
                semanticPlan.CursorSettings,
                state.CursorSamples,
                state.MouseClickEvents,
                bounds,
                zoomEvaluator?.Evaluate(sourceTimelineTimestamp100Nanoseconds)
                    ?? new RecordingZoomTransform(1d, state.Source.Width / 2d, state.Source.Height / 2d),
                state.Canvas,
                state.Source.Width,
                state.Source.Height,
                state.Source.Width,
                state.Source.Height,
                RecordingCursorHoverSync.GetReactionTimes(
                    state.CursorSamples,
                    state.Source.FilePath,
                    bounds,
                    true,
                    cancellation,
                    sourceTimelineTimestamp100Nanoseconds),
                RecordingCursorLoopWindow.From(state),
                state.MotionBlur,
                state.OutputFrameRate,
                cancellation);
        }

        AeroBubbleLens.Cutout? cutout = null;
        if (semanticPlan.RenderAeroBubble)
        {
            var zoom = zoomEvaluator?.Evaluate(sourceTimelineTimestamp100Nanoseconds)
                ?? new RecordingZoomTransform(1d, state.Source.Width / 2d, state.Source.Height / 2d);
            var picture = aeroBubbleSource is null
                ? null
                : RecordingEditorPresentationRenderer.CreateAeroBubblePicture(
                    state,
                    aeroBubbleSource.BgraPixels,
                    aeroBubbleSource.Width,
                    aeroBubbleSource.Height,
                    aeroBubbleSource.Stride,
                    sourceTimelineTimestamp100Nanoseconds,
                    zoom,
                    outputWidth,
                    outputHeight,
                    RecordingBackdrop.For(state, false),
                    RecordingEditorPresentationRenderer.FlatLighting(state));
            cutout = RecordingAeroBubbleRenderer.RenderInPlace(
                target,
                outputWidth,
                outputHeight,
                outputStride,
                sourceTimelineTimestamp100Nanoseconds,
                state,
                zoom,
                state.Source.Width,
                state.Source.Height,
                state.Source.Width,
                state.Source.Height,
                true,
                picture,
                cancellation,
                cursorFrame is not null && cursorFrame.DrawsAnywhere
                    ? new Action<SKCanvas>(cursorFrame.Draw)
                    : null);
        }

        ExportStageTimer.Start();
        if (semanticPlan.RenderCaptions && !reframed)
        {
            RecordingAuthoredPresentationRenderer.RenderCaptionsInPlace(
                target,
                outputWidth,
                outputHeight,
                outputStride,
                sourceTimelineTimestamp100Nanoseconds,
                state.Captions,
                cancellation);
            RecordingAuthoredPresentationRenderer.RenderSubtitlesInPlace(
                target,
                outputWidth,
                outputHeight,
                outputStride,
                sourceTimelineTimestamp100Nanoseconds,
                state.BurnedInSubtitles,
                cancellation);
        }

        ExportStageTimer.Start();
        cursorFrame?.RenderInPlace(target, outputStride, cutout);
        cancellation.ThrowIfCancellationRequested();
        if (semanticPlan.RenderShortcuts && !reframed)
        {
            RecordingShortcutPresentationRenderer.RenderInPlace(
                target,
                outputWidth,
                outputHeight,
                outputStride,
                sourceTimelineTimestamp100Nanoseconds,
                state.ShortcutPresentation,
                state.ShortcutBadges,
                cancellation);
        }

        return target;
    }

    /// <summary>
    /// Any start at or before zero seeks to 0, so negative times never reach the reader.
    /// </summary>
    private static void SeekToRangeStart(IMFSourceReader reader, long start100Nanoseconds)
    {
        if (start100Nanoseconds > 0)
        {
            reader.SetCurrentPosition(start100Nanoseconds);
            return;
        }

        reader.SetCurrentPosition(0L);
    }

    /// <summary>
    /// Returns no resizer when the output plan matches the decoded size. When the background is not
    /// legacy, alpha is preserved during resizing.
    /// </summary>
    private static (RecordingEditFrameResizer? Resizer, byte[]? ResizedFrame) CreateFrameResizer(
        VideoExportFormat format,
        RecordingEditVideoOutputPlan outputPlan,
        RecordingEditState state)
    {
        if (outputPlan.IsIdentity(format.Width, format.Height))
        {
            return (null, null);
        }

        var resizer = new RecordingEditFrameResizer(format.Width, format.Height, outputPlan)
        {
            PreserveAlpha = !state.Background.IsLegacy,
        };
        return (resizer, new byte[resizer.DestinationByteCount]);
    }

    /// <summary>
    /// Returns the index of the first reset timestamp after the given time, on the assumption that
    /// the list is ascending. For example, resets [1 s, 3 s] and start 2 s give 1.
    /// </summary>
    private static int SkipResetTimestamps(IReadOnlyList<long> resetTimestamps, long trimStart)
    {
        var index = 0;
        while (index < resetTimestamps.Count && resetTimestamps[index] <= trimStart)
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// Moves past every reset at or before overlapStart, and reports true if any of them lies after
    /// previousTimestamp. For example, previous 1.0 s, overlapStart 1.2 s and a reset at 1.1 s give
    /// true.
    /// </summary>
    private static bool ConsumeHistoryReset(
        IReadOnlyList<long> resetTimestamps,
        long overlapStart,
        long previousTimestamp,
        ref int resetIndex)
    {
        var reset = false;
        while (resetIndex < resetTimestamps.Count && resetTimestamps[resetIndex] <= overlapStart)
        {
            reset |= resetTimestamps[resetIndex] > previousTimestamp;
            resetIndex++;
        }

        return reset;
    }

    /// <summary>
    /// Reports only when the whole-number percent changes, so each percent step produces one
    /// report.
    /// </summary>
    private static void ReportVideoProgressIfChanged(
        IProgress<RecordingEditExportProgress>? progress,
        int percent,
        int frameCount,
        long processed100Nanoseconds,
        long total100Nanoseconds,
        ref int lastReportedPercent)
    {
        if (percent == lastReportedPercent)
        {
            return;
        }

        lastReportedPercent = percent;
        ReportProgress(progress, percent, "Rendering video", frameCount, processed100Nanoseconds, total100Nanoseconds);
    }

    /// <summary>
    /// Percent is clamped to 0–100 and negative counts or times to 0 before reporting. A null
    /// progress reports nothing.
    /// </summary>
    private static void ReportProgress(
        IProgress<RecordingEditExportProgress>? progress,
        int percent,
        string stage,
        int frameCount,
        long processed100Nanoseconds,
        long total100Nanoseconds)
    {
        progress?.Report(new RecordingEditExportProgress(
            Math.Clamp(percent, 0, 100),
            stage,
            Math.Max(0, frameCount),
            Math.Max(0L, processed100Nanoseconds),
            Math.Max(0L, total100Nanoseconds)));
    }

    /// <summary>
    /// Returns null when the camera track is off or has no keyframes. Every zoom branch in this
    /// file then takes its no-zoom path.
    /// </summary>
    private static RecordingZoomTransformEvaluator? CreateZoomEvaluator(
        RecordingEditState state,
        VideoExportFormat format)
    {
        if (!state.CameraTrack.Enabled || state.CameraTrack.Keyframes.Count == 0)
        {
            return null;
        }

        return RecordingZoomTransformEvaluator.ForState(state, format.Width, format.Height);
    }

    /// <summary>
    /// Returns null when blur and zoom are both off, so callers use the raw pixels. Otherwise the
    /// tiers for a close partner are a GPU look-ahead frame, a GPU blend and a CPU accumulation,
    /// with a single-frame zoom render or a plain copy as the fallback.
    /// </summary>
    private static byte[]? RenderEditedFrame(
        RecordingPreviewFrame frame,
        long timestamp,
        byte[]? previousRawFrame,
        long previousTimestamp,
        long fallbackDuration,
        RecordingTemporalMotionBlurSettings temporalSettings,
        RecordingZoomTransformEvaluator? zoomEvaluator,
        ref byte[]? editedFrameBuffer,
        CancellationToken cancellation,
        ExportSourceMotionGpu? sourceMotionGpu = null)
    {
        if (!temporalSettings.Enabled && zoomEvaluator is null)
        {
            return null;
        }

        // The working set is checked against its budget before the buffer is allocated.
        RecordingTemporalSampleRenderer.EnsureWorkingSetBudget(frame.Stride, frame.Height);
        var frameBytes = checked(frame.Stride * frame.Height);
        if (editedFrameBuffer is null || editedFrameBuffer.Length != frameBytes)
        {
            editedFrameBuffer = new byte[frameBytes];
        }

        if (temporalSettings.Enabled && previousRawFrame is not null)
        {
            var delta = timestamp - previousTimestamp;
            // A partner is blended only when it lies 1 to 2 nominal frames back. For example, at
            // 30 fps (333,333 units), a gap of 400,000 blends but 700,000 does not, and such
            // frames render alone.
            if (delta > 0 && delta <= checked(fallbackDuration * 2))
            {
                if (zoomEvaluator is null)
                {
                    // Both GPU paths need the zoom evaluator to be null, because zoom is applied
                    // only by the CPU accumulation.
                    var ahead = sourceMotionGpu?.TryTakeAhead(previousRawFrame, frame);
                    if (ahead is not null)
                    {
                        return ahead;
                    }
                }

                if (zoomEvaluator is null
                    && sourceMotionGpu is not null
                    && sourceMotionGpu.TryRender(
                        editedFrameBuffer,
                        previousRawFrame,
                        frame.BgraPixels,
                        frame.Width,
                        frame.Height,
                        frame.Stride,
                        temporalSettings,
                        cancellation))
                {
                    return editedFrameBuffer;
                }

                RecordingTemporalSampleRenderer.RenderAccumulatedFrame(
                    editedFrameBuffer,
                    previousRawFrame,
                    frame.BgraPixels,
                    frame.Width,
                    frame.Height,
                    frame.Stride,
                    previousTimestamp,
                    timestamp,
                    temporalSettings,
                    zoomEvaluator,
                    cancellation);
                return editedFrameBuffer;
            }
        }

        // With no usable partner, zoom is applied to the single frame, or the frame is copied, so
        // the result is always in editedFrameBuffer.
        if (zoomEvaluator is not null)
        {
            RecordingTemporalSampleRenderer.RenderCurrentFrame(
                editedFrameBuffer,
                frame.BgraPixels,
                frame.Width,
                frame.Height,
                frame.Stride,
                timestamp,
                zoomEvaluator,
                cancellation);
        }
        else
        {
            frame.BgraPixels.AsSpan(0, frameBytes).CopyTo(editedFrameBuffer);
        }

        return editedFrameBuffer;
    }

    /// <summary>
    /// Opens the audio reader on the voice-cleaned file when one applies, otherwise on the source.
    /// </summary>
    private static (IMFSourceReader? Reader, RecordingAudioOutputFormat? Format) OpenExportAudioReader(
        string sourcePath,
        RecordingAudioEditSettings audioEdits,
        IProgress<RecordingEditExportProgress>? progress,
        long outputDuration100Nanoseconds,
        CancellationToken cancellation)
    {
        var reader = TryCreateAudioReader(
            ResolveVoiceCleanedAudioPath(sourcePath, audioEdits, progress, outputDuration100Nanoseconds, cancellation),
            out var audioFormat);
        return (reader, audioFormat);
    }

    /// <summary>
    /// Returns the source path when audio is muted or there is neither cleanup nor a stem mix. A
    /// NotSupportedException from cleanup also falls back to the source audio. A null result from
    /// EnsureAudio falls back as well.
    /// </summary>
    private static string ResolveVoiceCleanedAudioPath(
        string sourcePath,
        RecordingAudioEditSettings audioEdits,
        IProgress<RecordingEditExportProgress>? progress,
        long outputDuration100Nanoseconds,
        CancellationToken cancellation)
    {
        if (audioEdits.Muted || (audioEdits.VoiceCleanup == default && !audioEdits.HasStemMix))
        {
            return sourcePath;
        }

        ReportProgress(
            progress,
            1,
            audioEdits.VoiceCleanup == default ? "Mixing voice and system sound" : "Cleaning up voice",
            0,
            0,
            outputDuration100Nanoseconds);
        try
        {
            return RecordingVoiceCleanup.EnsureAudio(sourcePath, audioEdits, cancellation, null) ?? sourcePath;
        }
        catch (NotSupportedException)
        {
            return sourcePath;
        }
    }

    /// <summary>
    /// Writes the clip plan's audio in output order. Each piece is preceded by silence up to its
    /// output start, samples outside the piece's source range are cut at PCM frame granularity, and
    /// edits and edge fades are applied. Silence fills the end. It returns a failure result or
    /// null.
    /// </summary>
    private static RecordingEditExportResult? WriteTrimmedAudio(
        IMFSourceReader reader,
        IRecordingVideoFrameWriter writer,
        RecordingAudioOutputFormat sourceFormat,
        RecordingAudioOutputFormat outputFormat,
        RecordingAudioEditSettings audioEdits,
        IReadOnlyList<RecordingExportClipRange> clipPlan,
        long outputDuration100Nanoseconds,
        CancellationToken cancellation)
    {
        var edits = audioEdits.Normalize();
        // Output length in sample frames, rounded up. For example, 10 s at 48 kHz gives 480,000.
        var outputFrameCount = TimeToFramesCeiling(outputDuration100Nanoseconds, outputFormat.SampleRate);
        // Each clip's output range in sample frames, so the edge envelope can fade in and out at
        // every cut.
        var retainedRanges = clipPlan
            .Select(range => new RecordingAudioRetainedSampleRange(
                TimeToFramesCeiling(range.OutputStart100Nanoseconds, outputFormat.SampleRate),
                TimeToFramesCeiling(range.OutputEnd100Nanoseconds, outputFormat.SampleRate)))
            .ToArray();
        var edgeEnvelope = RecordingAudioEdgeEnvelope.Create(
            outputFormat.SampleRate,
            outputFrameCount,
            retainedRanges,
            edits.EdgeFadeDuration);
        var writtenThrough = 0L;
        foreach (var clip in clipPlan)
        {
            // Silence from the last written point up to this clip's output start. It writes
            // nothing when the two meet.
            WriteSilentAudioGap(writer, outputFormat, writtenThrough, clip.OutputStart100Nanoseconds, cancellation);
            SeekToRangeStart(reader, clip.SourceStart100Nanoseconds);
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();

                using var sample = reader.ReadSample(
                    SourceReaderIndex.FirstAudioStream,
                    SourceReaderControlFlag.None,
                    out _,
                    out var flags,
                    out var timestamp);
                if ((flags & SourceReaderFlag.Error) != 0)
                {
                    return RecordingEditExportResult.Failure(
                        "Windows Media Foundation reported an audio decode error during export.",
                        "recording-edit-export-audio-reader-error");
                }

                if ((flags & SourceReaderFlag.NativeMediaTypeChanged) != 0)
                {
                    return RecordingEditExportResult.Failure(
                        "The audio stream changed format during export.",
                        "recording-edit-export-audio-format-changed");
                }

                if ((flags & SourceReaderFlag.CurrentMediaTypeChanged) != 0
                    && !CurrentAudioTypeMatches(reader, sourceFormat))
                {
                    return RecordingEditExportResult.Failure(
                        "The decoded audio format changed unexpectedly during export.",
                        "recording-edit-export-audio-decoded-format-changed");
                }

                if (sample is null)
                {
                    if ((flags & SourceReaderFlag.EndOfStream) != 0)
                    {
                        break;
                    }

                    continue;
                }

                using var buffer = sample.ConvertToContiguousBuffer();
                var pcm = CopyBuffer(buffer);
                // PCM must hold whole frames. For 16-bit stereo, BlockAlign is 4, so a 1,026-byte
                // buffer is rejected.
                if (pcm.Length == 0 || pcm.Length % sourceFormat.BlockAlign != 0)
                {
                    return RecordingEditExportResult.Failure(
                        "The decoded audio sample is not aligned to complete PCM frames.",
                        "recording-edit-export-audio-block-align-invalid");
                }

                var sampleFrames = pcm.Length / sourceFormat.BlockAlign;
                // A sample that ends at or before the clip's source start is skipped after the
                // seek.
                if (checked(timestamp + FramesToTime(sampleFrames, sourceFormat.SampleRate)) <= clip.SourceStart100Nanoseconds)
                {
                    continue;
                }

                if (timestamp >= clip.SourceEnd100NanosecondsExclusive)
                {
                    break;
                }

                // First retained frame within the sample, rounded up. For example, at 48 kHz a
                // sample at 1,000,000 against a clip start of 1,010,000 skips ceil(10,000 × 48,000
                // / 10⁷) = 48 frames.
                var firstFrame = Math.Clamp(
                    TimeToFramesCeiling(clip.SourceStart100Nanoseconds - timestamp, sourceFormat.SampleRate),
                    0,
                    sampleFrames);
                // The end is rounded up the same way and clamped to the sample's frames, so a
                // piece ending inside the sample keeps frames up to that point.
                var endFrame = Math.Clamp(
                    TimeToFramesCeiling(clip.SourceEnd100NanosecondsExclusive - timestamp, sourceFormat.SampleRate),
                    0,
                    sampleFrames);
                if (endFrame <= firstFrame)
                {
                    continue;
                }

                var frameCount = endFrame - firstFrame;
                var byteCount = checked(frameCount * sourceFormat.BlockAlign);
                var retained = pcm.AsSpan(checked(firstFrame * sourceFormat.BlockAlign), byteCount);
                // Source time of the first kept frame, mapped to output by the clip offset; output
                // times before the clip start clamp to the output start.
                var sourceTime = checked(timestamp + FramesToTime(firstFrame, sourceFormat.SampleRate));
                var outputTime = checked(clip.OutputStart100Nanoseconds
                    + Math.Max(0L, sourceTime - clip.SourceStart100Nanoseconds));
                var firstProjectSample = TimeToFramesCeiling(outputTime, outputFormat.SampleRate);
                var transformed = TransformAudioPcm16(
                    retained,
                    frameCount,
                    sourceFormat,
                    outputFormat,
                    edits,
                    edgeEnvelope,
                    firstProjectSample,
                    sourceTime);
                // The chunk duration comes from the source frame count, which matches the output
                // count because only channels change.
                writer.WriteAudio(new RecordingAudioChunk(
                    transformed,
                    outputTime,
                    FramesToTime(frameCount, sourceFormat.SampleRate)));
            }

            // Coverage never moves backwards, even if a later piece ends earlier.
            writtenThrough = Math.Max(writtenThrough, clip.OutputEnd100Nanoseconds);
        }

        WriteSilentAudioGap(writer, outputFormat, writtenThrough, outputDuration100Nanoseconds, cancellation);
        return null;
    }

    /// <summary>
    /// Writes zeroed chunks of at most 4,096 frames. Start and end come from frame indices, not
    /// from summed durations, so the chunk times do not drift. Each duration is at least 1 unit.
    /// </summary>
    private static void WriteSilentAudioGap(
        IRecordingVideoFrameWriter writer,
        RecordingAudioOutputFormat format,
        long start100Nanoseconds,
        long end100NanosecondsExclusive,
        CancellationToken cancellation)
    {
        if (end100NanosecondsExclusive <= start100Nanoseconds)
        {
            return;
        }

        var frame = TimeToFramesCeiling(start100Nanoseconds, format.SampleRate);
        var endFrame = TimeToFramesCeiling(end100NanosecondsExclusive, format.SampleRate);
        while (frame < endFrame)
        {
            cancellation.ThrowIfCancellationRequested();
            var count = Math.Min(4096, endFrame - frame);
            var chunkStart = FramesToTime(frame, format.SampleRate);
            var nextFrame = checked(frame + count);
            var chunkEnd = FramesToTime(nextFrame, format.SampleRate);
            writer.WriteAudio(new RecordingAudioChunk(
                new byte[checked(count * format.BlockAlign)],
                chunkStart,
                Math.Max(1L, chunkEnd - chunkStart)));
            frame = nextFrame;
        }
    }

    /// <summary>
    /// Rejects formats other than 44.1/48 kHz mono or stereo. Stereo becomes mono only when downmix
    /// is requested; every other format passes through.
    /// </summary>
    private static RecordingAudioOutputFormat ResolveAudioOutputFormat(
        RecordingAudioOutputFormat sourceFormat,
        RecordingAudioEditSettings audioEdits)
    {
        if ((sourceFormat.SampleRate is not 44_100 and not 48_000)
            || sourceFormat.Channels is not (1 or 2))
        {
            throw new NotSupportedException(
                $"The decoded audio format cannot be edited safely ({sourceFormat.SampleRate} Hz, {sourceFormat.Channels} channel(s)).");
        }

        if (!audioEdits.DownmixStereoToMono || sourceFormat.Channels != 2)
        {
            return sourceFormat;
        }

        return new RecordingAudioOutputFormat(sourceFormat.SampleRate, 1);
    }

    /// <summary>
    /// Converts 16-bit little-endian PCM with gain, per-part gain and edge fades applied. Stereo to
    /// mono averages the channels. Any other channel change throws.
    /// </summary>
    private static byte[] TransformAudioPcm16(
        ReadOnlySpan<byte> source,
        int frameCount,
        RecordingAudioOutputFormat sourceFormat,
        RecordingAudioOutputFormat outputFormat,
        RecordingAudioEditSettings audioEdits,
        RecordingAudioEdgeEnvelope edgeEnvelope,
        long firstProjectSampleIndex,
        long firstSourceTime)
    {
        var output = new byte[checked(frameCount * outputFormat.BlockAlign)];
        // Muted audio, or a gain of 0, produces zeroed output of the right length.
        if (audioEdits.Muted || audioEdits.GainPercent == 0)
        {
            return output;
        }

        // With no channel change, 100 % gain, no fades and no parts, the bytes are copied
        // unchanged.
        if (sourceFormat.Channels == outputFormat.Channels
            && audioEdits.GainPercent == 100
            && edgeEnvelope.RequestedFadeSampleCount == 0
            && !audioEdits.HasParts)
        {
            source.CopyTo(output);
            return output;
        }

        if (sourceFormat.Channels == 2 && outputFormat.Channels == 1)
        {
            for (var frame = 0; frame < frameCount; frame++)
            {
                var offset = frame * sourceFormat.BlockAlign;
                var left = BinaryPrimitives.ReadInt16LittleEndian(source.Slice(offset, 2));
                var right = BinaryPrimitives.ReadInt16LittleEndian(source.Slice(offset + 2, 2));
                // The channels are averaged with integer division, which truncates toward zero.
                // For example, 3 and 0 give 1, and −3 and 0 give −1.
                var mixed = (left + right) / 2;
                var gain = EdgeGainAt(frame);
                BinaryPrimitives.WriteInt16LittleEndian(
                    output.AsSpan(frame * outputFormat.BlockAlign, 2),
                    ApplyGain(mixed, audioEdits.GainPercent, gain));
            }

            return output;
        }

        if (sourceFormat.Channels != outputFormat.Channels)
        {
            throw new InvalidOperationException(
                $"Unsupported edited-audio channel conversion {sourceFormat.Channels} -> {outputFormat.Channels}.");
        }

        for (var frame = 0; frame < frameCount; frame++)
        {
            var gain = EdgeGainAt(frame);
            var frameOffset = frame * sourceFormat.BlockAlign;
            for (var channel = 0; channel < sourceFormat.Channels; channel++)
            {
                var offset = frameOffset + channel * 2;
                var sample = BinaryPrimitives.ReadInt16LittleEndian(source.Slice(offset, 2));
                BinaryPrimitives.WriteInt16LittleEndian(
                    output.AsSpan(offset, 2),
                    ApplyGain(sample, audioEdits.GainPercent, gain));
            }
        }

        return output;

        // Edge fade at the frame's output sample index, multiplied by the part gain at its source
        // time when parts exist.
        float EdgeGainAt(int frame)
        {
            return edgeEnvelope.GainAt(checked(firstProjectSampleIndex + frame))
                * (audioEdits.HasParts
                    ? audioEdits.PartGainAt(firstSourceTime + FramesToTime(frame, sourceFormat.SampleRate))
                    : 1f);
        }
    }

    /// <summary>
    /// Scales by gainPercent / 100 and an edge gain clamped to 0–4, rounds half away from zero,
    /// then saturates to 16 bits. For example, 20,000 at 150 % gives 30,000, while 30,000 at 150 %
    /// gives 45,000, which clamps to 32,767.
    /// </summary>
    private static short ApplyGain(int sample, int gainPercent, float edgeGain = 1f)
    {
        var clampedEdgeGain = Math.Clamp(edgeGain, 0f, 4f);
        return (short)Math.Clamp(
            Math.Round(sample * (gainPercent / 100d) * clampedEdgeGain, MidpointRounding.AwayFromZero),
            short.MinValue,
            short.MaxValue);
    }

    /// <summary>
    /// Copies the buffer's current length into a new array under Lock/Unlock. An empty buffer
    /// returns an empty array, which WriteTrimmedAudio rejects.
    /// </summary>
    private static byte[] CopyBuffer(IMFMediaBuffer buffer)
    {
        buffer.Lock(out var pointer, out _, out var currentLength);
        try
        {
            if (currentLength <= 0)
            {
                return Array.Empty<byte>();
            }

            var bytes = new byte[currentLength];
            Marshal.Copy(pointer, bytes, 0, currentLength);
            return bytes;
        }
        finally
        {
            buffer.Unlock();
        }
    }

    /// <summary>
    /// Sample frames covering a time, rounded up and capped at int.MaxValue. For example, one unit
    /// at 48 kHz gives 1, and 10,000,000 gives 48,000. Times of zero or less give 0.
    /// </summary>
    private static int TimeToFramesCeiling(long time100Nanoseconds, int sampleRate)
    {
        if (time100Nanoseconds <= 0)
        {
            return 0;
        }

        return checked((int)Math.Min(
            int.MaxValue,
            (time100Nanoseconds * sampleRate + UnitsPerSecond - 1) / UnitsPerSecond));
    }

    /// <summary>
    /// Time of a frame count, rounded down. For example, 1 frame at 48 kHz gives 208 units.
    /// </summary>
    private static long FramesToTime(int frames, int sampleRate)
    {
        return checked(frames * UnitsPerSecond) / sampleRate;
    }

    /// <summary>
    /// Returns false with a value of 0 when the attribute is missing or unreadable.
    /// </summary>
    private static bool TryGetUInt32(IMFAttributes attributes, Guid key, out uint value)
    {
        try
        {
            value = attributes.GetUInt32(key);
            return true;
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// True when the current video type is still RGB32 at the expected width and height.
    /// </summary>
    private static bool CurrentVideoTypeMatches(IMFSourceReader reader, VideoExportFormat expected)
    {
        using var current = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
        if (current is null || current.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.Rgb32)
        {
            return false;
        }

        var packedSize = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        return checked((int)(packedSize >> 32)) == expected.Width
            && checked((int)(packedSize & 0xffff_ffff)) == expected.Height;
    }

    /// <summary>
    /// True when the current audio type is still 16-bit PCM at the expected rate and channel count.
    /// </summary>
    private static bool CurrentAudioTypeMatches(IMFSourceReader reader, RecordingAudioOutputFormat expected)
    {
        using var current = reader.GetCurrentMediaType(SourceReaderIndex.FirstAudioStream);
        return current is not null
            && current.GetGUID(MediaTypeAttributeKeys.Subtype) == AudioFormatGuids.Pcm
            && (int)current.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond) == expected.SampleRate
            && (int)current.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels) == expected.Channels
            && current.GetUInt32(MediaTypeAttributeKeys.AudioBitsPerSample) == 16u;
    }

    /// <summary>
    /// Packs two ints into one 64-bit value, first argument in the high 32 bits, as Media
    /// Foundation stores frame sizes and ratios. For example, (1920, 1080) gives
    /// 0x0000078000000438.
    /// </summary>
    private static ulong PackPair(int high, int low)
    {
        return ((ulong)(uint)high << 32) | (uint)low;
    }

    /// <summary>
    /// Deletes the file if it exists. Any exception is swallowed, so a failed delete leaves the
    /// file and does not throw.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
