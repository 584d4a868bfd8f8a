using GaldaVio.Core;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows;

internal static partial class MediaFoundationRecordingExportSession
{
    /// <summary>
    /// The whole export on the worker thread: opens the recording, plans the output size, clips
    /// and aspect, opens the container's writer on a temporary file, renders the video, writes the
    /// audio, finalizes, and moves the file into place. Every failure leaves no output behind.
    /// With <paramref name="capture"/> the frames go to that writer instead and no file is kept.
    /// </summary>
    private static RecordingEditExportResult ExportOnWorker(
        RecordingEditState state,
        string outputPath,
        IProgress<RecordingEditExportProgress>? progress,
        RecordingExportContainer container,
        GifExportOptions? gif,
        CancellationToken cancellation,
        Func<RecordingEditVideoOutputPlan, IRecordingVideoFrameWriter>? capture = null)
    {
        var sourcePath = Path.GetFullPath(state.Source.FilePath);
        if (CheckPaths(sourcePath, outputPath) is { } pathFailure)
        {
            return pathFailure;
        }

        // The temporary file sits in the output's own directory with an added suffix and the
        // container's extension, so the final File.Move only renames within that directory.
        var temporaryPath = outputPath + ".galdavio-export" + RecordingExportContainers.Extension(container);
        // Declared before the try, so it is disposed at method exit, after the finally block has
        // already called MFShutdown.
        using var apartment = new RoApartmentScope();
        // Paired with MFShutdown in the finally block. If startup throws, the try is never entered
        // and no shutdown runs for it.
        MediaFactory.MFStartup(false).CheckError();
        IMFSourceReader? videoReader = null;
        IMFSourceReader? audioReader = null;
        IRecordingVideoFrameWriter? writer = null;
        // Stays false until the move returns. While it is false, the finally block deletes the
        // temporary file, which covers failures, cancellation and frame capture.
        var moved = false;
        try
        {
            ReportProgress(progress, 0, "Preparing export", 0, 0, 0);
            videoReader = CreateVideoReader(sourcePath, out var format);
            var origin = ResolveVideoTimestampOrigin(videoReader, format, cancellation);
            var trim = state.Trim.Normalize(state.Source.Duration100Nanoseconds);
            // A requested 144 FPS becomes 120, and 5 FPS becomes 10.
            var outputFrameRate = Math.Clamp(state.OutputFrameRate, MinimumFrameRate, MaximumFrameRate);
            var outputPlan = RecordingEditFrameResizer.CreatePlan(format.Width, format.Height, state.OutputResolution, state.ExportsAtSceneSize);
            var videoFormat = format with { FrameRate = Math.Max(1, format.FrameRate) };
            // state is passed by ref. When no reframe plan is used, its output aspect is reset to
            // Source, and every later step reads that updated state.
            var (reframeTrack, reframePlan) = ResolveReframe(container, ref state, videoFormat, outputPlan);
            var encodePlan = reframePlan ?? outputPlan;
            var clipPlan = BuildExportClipPlan(state, trim);
            var outputDuration = state.ProjectTimeline.ProjectDurationForSourceRange(
                trim.Start100Nanoseconds,
                trim.End100NanosecondsExclusive);
            if (outputDuration <= 0)
            {
                return RecordingEditExportResult.Failure(
                    "The selected range is empty.",
                    "recording-edit-export-empty-range");
            }

            // Audio goes into every container that carries it: not GIF, not a frame capture.
            RecordingAudioOutputFormat? sourceAudioFormat = null;
            RecordingAudioOutputFormat? outputAudioFormat = null;
            if (state.IncludeAudio && container != RecordingExportContainer.Gif && capture is null && !state.Audio.Muted)
            {
                (audioReader, sourceAudioFormat) = OpenExportAudioReader(sourcePath, state.Audio, progress, outputDuration, cancellation);
                if (sourceAudioFormat is { } audioSource)
                {
                    outputAudioFormat = ResolveAudioOutputFormat(audioSource, state.Audio);
                }
            }

            var videoBitrate = RecordingOptions.ResolveRenderedVideoBitrate(
                encodePlan.EncodeWidth,
                encodePlan.EncodeHeight,
                outputFrameRate,
                state.OutputQuality);
            var options = RecordingOptions.Default with
            {
                FrameRate = outputFrameRate,
                VideoBitrate = videoBitrate,
                QualityPreset = state.OutputQuality,
            };
            TryDelete(temporaryPath);
            // The writer factory may run later, inside DeferredFrameWriter, so it reads this copy
            // of the state as it stands after reframing.
            var exportState = state;
            writer = OpenExportWriter(
                () => gif is not null && container == RecordingExportContainer.Gif
                    ? CreateGifWriter(temporaryPath, outputPlan, gif, exportState, progress, outputDuration, cancellation)
                    : WrapReframe(
                        CreateFrameWriter(
                            container,
                            temporaryPath,
                            encodePlan,
                            options,
                            outputAudioFormat,
                            videoBitrate,
                            outputFrameRate,
                            exportState,
                            capture,
                            reframed: reframePlan is not null),
                        outputPlan,
                        reframePlan,
                        exportState,
                        reframeTrack,
                        cancellation),
                container == RecordingExportContainer.Gif ? gif : null,
                capture);

            var video = WriteTrimmedVideo(
                videoReader,
                writer,
                videoFormat,
                outputFrameRate,
                outputPlan,
                clipPlan,
                outputDuration,
                origin,
                state,
                progress,
                cancellation);
            if (!video.Succeeded)
            {
                return video;
            }

            var audioPreserved = false;
            if (audioReader is not null && sourceAudioFormat is { } sourceAudio && outputAudioFormat is { } outputAudio)
            {
                ReportProgress(progress, 90, "Writing audio", video.VideoFrameCount, outputDuration, outputDuration);
                if (WriteTrimmedAudio(audioReader, writer, sourceAudio, outputAudio, state.Audio, clipPlan, outputDuration, cancellation) is { } audioFailure)
                {
                    return audioFailure;
                }

                audioPreserved = true;
            }

            cancellation.ThrowIfCancellationRequested();
            ReportProgress(progress, 90, FinalizingStage(container), video.VideoFrameCount, outputDuration, outputDuration);
            writer.FinalizeFile();
            // The reference is kept because writer is cleared below, and the GIF result reads the
            // frame and palette counts after disposal.
            var gifWriter = writer as GifExportFrameWriter;
            // Disposed before the move so the file is closed, then cleared so the finally block
            // does not dispose it a second time.
            writer.Dispose();
            writer = null;
            if (capture is not null)
            {
                // A capture run keeps no file. moved stays false, so the finally block removes
                // whatever temporary file exists.
                return video with { FilePath = null };
            }

            var sidecarPath = MoveIntoPlace(state, temporaryPath, outputPath);
            // If MoveIntoPlace throws, moved stays false and the finally block only tries to
            // delete the temporary path.
            moved = true;
            ReportProgress(progress, 100, "Done", video.VideoFrameCount, outputDuration, outputDuration);
            if (gifWriter is not null)
            {
                return GifExportResult(gifWriter, outputPath, outputDuration, video.VideoFrameCount) with { SidecarPath = sidecarPath };
            }

            return new RecordingEditExportResult(
                true,
                audioPreserved ? "Video exported with audio." : "Video exported.",
                outputPath,
                outputDuration,
                video.VideoFrameCount,
                audioPreserved,
                SidecarPath: sidecarPath);
        }
        catch (OperationCanceledException)
        {
            return RecordingEditExportResult.Failure("Export cancelled.", "recording-edit-export-cancelled");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or NotSupportedException or SharpGen.Runtime.SharpGenException
            or System.Runtime.InteropServices.COMException)
        {
            // Only the listed exception types become a failure result. Any other exception
            // propagates, and the finally block still cleans up.
            return RecordingEditExportResult.Failure(
                "The export could not be completed: " + exception.Message,
                "recording-edit-export-failed");
        }
        finally
        {
            // The writer and both readers are released before MFShutdown, which runs last, after
            // every Media Foundation object is gone.
            writer?.Dispose();
            audioReader?.Dispose();
            videoReader?.Dispose();
            if (!moved)
            {
                TryDelete(temporaryPath);
            }

            MediaFactory.MFShutdown();
        }
    }

    /// <summary>
    /// The export's last step: moves the finished video from its temporary file to the output
    /// path, then writes the subtitle sidecar beside it when the project asks for one. Returns
    /// the sidecar's path, or null when none was written.
    /// </summary>
    internal static string? MoveIntoPlace(RecordingEditState state, string temporaryPath, string outputPath)
    {
        // overwrite: true replaces an existing file at the output path.
        File.Move(temporaryPath, outputPath, overwrite: true);
        return SubtitleFormats.TryWriteSidecar(state, outputPath);
    }
}
