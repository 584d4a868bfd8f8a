using System.Drawing;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    /// <summary>
    /// Decode size of the software preview when the GPU scene path does not ask for its own.
    /// </summary>
    private const int PreviewDecodeMaximumWidth = 1_280;
    private const int PreviewDecodeMaximumHeight = 720;

    /// <summary>
    /// The long-running preview loop QueuePreview starts once. Each wake takes the newest request
    /// under _previewSync, decodes the source frame at the mapped source time through one reused
    /// Media Foundation decoder (an empty frame stands in where the project has no source time),
    /// renders it through the studio composition, or builds a GPU scene when that path applies,
    /// and hands the result to QueuePreviewCompletion. Seeks cancel the running decode through
    /// _previewDecodeCancellation; results older than the latest seek are handed over as cancelled.
    /// </summary>
    private void PreviewWorker()
    {
        MediaFoundationRecordingReader.PreviewDecoder? decoder = null;
        int decoderMaximumWidth = 0;
        int decoderMaximumHeight = 0;
        RecordingPreviewFrame? latestSourceFrame = null;
        RecordingPreviewFrame? previousDistinctSourceFrame = null;
        CancellationToken lifetime = _editorLifetime.Token;
        using RecordingCompositionRenderSession renderSession = new(RecordingRenderQualityPolicy.ResponsivePreview);
        try
        {
            while (!_closing && !lifetime.IsCancellationRequested)
            {
                _previewWorkSignal.WaitOne();
                if (_closing || lifetime.IsCancellationRequested)
                {
                    break;
                }

                int generation;
                long projectTimestamp;
                bool forceSeek;
                RecordingEditState state;
                CancellationTokenSource decodeCancellation;
                lock (_previewSync)
                {
                    generation = _previewGeneration;
                    projectTimestamp = _pendingPreviewTimestamp;
                    forceSeek = _pendingPreviewRequiresSeek;
                    _pendingPreviewRequiresSeek = false;
                    state = ResolveStudioFilterPreviewState(_state);
                    _previewDecodeCancellation?.Dispose();
                    decodeCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
                    _previewDecodeCancellation = decodeCancellation;
                }

                CancellationToken cancellation = decodeCancellation.Token;
                RecordingPreviewFrame? frame = null;
                RecordingGpuScene? scene = null;
                Exception? failure = null;
                bool cancelled = false;
                try
                {
                    Size decodeSize = ResolveGpuScenePreviewDecodeSize(state)
                        ?? new Size(PreviewDecodeMaximumWidth, PreviewDecodeMaximumHeight);
                    long? sourceTimestamp = ResolvePreviewRenderSourceTimestamp(state, projectTimestamp, out _);
                    RecordingPreviewFrame sourceFrame;
                    if (sourceTimestamp is { } source)
                    {
                        bool decoderNeedsSeek = false;
                        if (PreviewDecoderNeedsReopen(decoder, decoderMaximumWidth, decoderMaximumHeight, decodeSize.Width, decodeSize.Height))
                        {
                            decoder?.Dispose();
                            decoder = null;
                            decoder = MediaFoundationRecordingReader.OpenPreviewDecoder(_source.FilePath, decodeSize.Width, decodeSize.Height);
                            decoderMaximumWidth = decodeSize.Width;
                            decoderMaximumHeight = decodeSize.Height;
                            decoderNeedsSeek = true;
                        }

                        RecordingPreviewFrame decoded = decoder!.ReadFrame(source, PreviewReadRequiresSeek(forceSeek, decoderNeedsSeek), cancellation);
                        sourceFrame = RecordingRedactionPainter.Apply(decoded, state);
                    }
                    else
                    {
                        sourceFrame = CreateSyntheticPreviewFrame(projectTimestamp, decodeSize.Width, decodeSize.Height);
                    }

                    cancellation.ThrowIfCancellationRequested();
                    // After a seek into a clip's entrance transition the outgoing clip's last frame
                    // stands in as history; otherwise the previous distinct decoded frame does.
                    RecordingPreviewFrame? previousSourceFrame = TryReadForcedClipTransitionPreviewHistory(
                            forceSeek, state, sourceTimestamp, decodeSize.Width, decodeSize.Height, cancellation)
                        ?? AdvancePreviewTemporalHistory(
                            sourceTimestamp is null ? null : sourceFrame,
                            ref latestSourceFrame,
                            ref previousDistinctSourceFrame);
                    StudioPreviewCameraContext cameraContext = CreateStudioPreviewCameraContext(
                        state, sourceFrame.Width, sourceFrame.Height, renderSession);
                    scene = TryBuildStudioGpuScene(sourceFrame, state, projectTimestamp, sourceTimestamp,
                        previousSourceFrame, cameraContext, renderSession, cancellation);
                    frame = scene is null
                        ? RenderStudioProjectPreview(sourceFrame, state, projectTimestamp, sourceTimestamp,
                            previousSourceFrame, cameraContext, cancellation)
                        : sourceFrame;
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    failure = exception;
                    // A decoder that failed is reopened for the next request.
                    decoder?.Dispose();
                    decoder = null;
                }

                if (_closing)
                {
                    RecyclePreviewContent(scene);
                    break;
                }

                bool superseded;
                lock (_previewSync)
                {
                    superseded = generation < _previewMinimumApplyGeneration;
                }
                QueuePreviewCompletion(generation, frame, scene, failure, cancelled || superseded, renderSession);
            }
        }
        finally
        {
            decoder?.Dispose();
        }
    }
}
