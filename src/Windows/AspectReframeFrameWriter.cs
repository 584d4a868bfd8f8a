/*
 * Wraps another frame writer and, for each composed export frame, copies a smaller window out of
 * it into one reused buffer before passing that buffer on; audio, finalizing and disposal go
 * straight to the inner writer. The window's centre comes from the reframe track at the frame's
 * projected source time. It is scaled to the output plan's content size and clamped so the window
 * stays inside that content. The buffer is sized once from the reframe plan, so the inner writer
 * receives the same array on every call.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Cuts the reframe window out of each composed export frame and hands the smaller frame to the
/// real writer; the window follows <see cref="RecordingAspectReframeTrack"/> at the frame's
/// source time.
/// </summary>
internal sealed class AspectReframeFrameWriter : IRecordingVideoFrameWriter
{
    private readonly IRecordingVideoFrameWriter _inner;
    private readonly RecordingEditVideoOutputPlan _outputPlan;
    private readonly RecordingEditVideoOutputPlan _reframePlan;
    private readonly RecordingEditState _state;
    private readonly RecordingAspectReframeTrack _track;
    private readonly CancellationToken _cancellation;
    /// <summary>
    /// Reused output buffer of the reframe plan's encode size in BGRA; it is overwritten on each
    /// WriteFrame call.
    /// </summary>
    private readonly byte[] _frame;
    /// <summary>
    /// Starts at 0, so frames before the first projectable sample take the track's centre at source
    /// time 0.
    /// </summary>
    private long _lastSourceTime;

    public AspectReframeFrameWriter(
        IRecordingVideoFrameWriter inner,
        RecordingEditVideoOutputPlan outputPlan,
        RecordingEditVideoOutputPlan reframePlan,
        RecordingEditState state,
        RecordingAspectReframeTrack track,
        CancellationToken cancellation)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _outputPlan = outputPlan;
        _reframePlan = reframePlan;
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _track = track ?? throw new ArgumentNullException(nameof(track));
        _cancellation = cancellation;
        // checked makes an oversized reframe plan throw OverflowException here instead of
        // allocating a wrapped size.
        _frame = new byte[checked(reframePlan.EncodeWidth * reframePlan.EncodeHeight * 4)];
    }

    public void WriteFrame(byte[] bgraPixels, long sampleTime100Ns, long sampleDuration100Ns)
    {
        ArgumentNullException.ThrowIfNull(bgraPixels);
        _cancellation.ThrowIfCancellationRequested();
        var sourceStride = _outputPlan.EncodeWidth * 4;
        // Only the bytes the row copies below can read are required; a longer array is accepted.
        if (bgraPixels.Length < checked(sourceStride * _outputPlan.EncodeHeight))
        {
            throw new InvalidOperationException("The composed frame is smaller than the export frame size.");
        }

        // Pre-roll frames have no source time; the window then holds where it last was.
        if (_state.ProjectTimeline.TryProjectToSource(
                sampleTime100Ns,
                0,
                _state.Source.Duration100Nanoseconds,
                out var sourceTime))
        {
            _lastSourceTime = sourceTime;
        }

        var (centerX, centerY) = _track.CenterAt(_lastSourceTime);
        var width = _reframePlan.ContentWidth;
        var height = _reframePlan.ContentHeight;
        // Example: centerX 0.5, output content width 1920, window width 1080 gives round(960 −
        // 540) = 420, clamped to [0, 840]. The reframe content must be no wider or taller than the
        // output content, or Math.Clamp's maximum falls below 0 and it throws.
        var left = Math.Clamp((int)Math.Round(centerX * _outputPlan.ContentWidth - width / 2d), 0, _outputPlan.ContentWidth - width);
        var top = Math.Clamp((int)Math.Round(centerY * _outputPlan.ContentHeight - height / 2d), 0, _outputPlan.ContentHeight - height);
        var rowBytes = width * 4;
        var stride = _reframePlan.EncodeWidth * 4;
        for (var row = 0; row < height; row++)
        {
            // Rows are read at the output plan's encode stride and written at the reframe plan's
            // encode stride; only the content width is copied per row.
            Buffer.BlockCopy(bgraPixels, (top + row) * sourceStride + left * 4, _frame, row * stride, rowBytes);
        }

        // Runs on the buffer after the window is copied and before the inner writer sees it.
        MediaFoundationRecordingExportSession.PadEncodedEdges(_frame, _reframePlan);
        _inner.WriteFrame(_frame, sampleTime100Ns, sampleDuration100Ns);
    }

    public void WriteAudio(RecordingAudioChunk chunk) => _inner.WriteAudio(chunk);

    public void FinalizeFile() => _inner.FinalizeFile();

    public void Dispose() => _inner.Dispose();
}
