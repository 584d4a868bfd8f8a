using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// Overlaps the CPU tail of an export — the perspective (tilt) resample, the skia graph and the post-processing —
/// with the encoder write of the previous frame. The tail runs on one worker thread and the writes on one encoder
/// thread; a small pool of buffers rotates between the stages instead of allocating per frame.
/// </summary>
internal sealed class ExportFrameTail : IDisposable
{
    private const int Depth = 2;
    private const int WaitSliceMilliseconds = 50;

    private readonly IRecordingVideoFrameWriter _writer;
    private readonly RecordingEditState _state;
    private readonly RecordingZoomTransformEvaluator? _zoom;
    private readonly CancellationToken _cancellation;

    private readonly RecordingCompositionRenderSession _session = new(RecordingRenderQualityPolicy.FinalQuality);
    private readonly BlockingCollection<Job> _pending = new(Depth);
    private readonly BlockingCollection<Job> _encoding = new(Depth);
    private readonly ConcurrentBag<byte[]> _free = [];
    /// <summary>
    /// Seven buffers can be in flight at once (Depth + 5), covering both queues, the held tilt
    /// frame, the job being finished and a buffer the caller holds after an owned submit; the next
    /// take waits for one to return.
    /// </summary>
    private readonly SemaphoreSlim _buffers = new(Depth + 5, Depth + 5);
    private readonly Thread _worker;
    private readonly Thread _encoder;

    private volatile ExceptionDispatchInfo? _failure;
    private volatile bool _abandoned;
    private bool _completed;
    private bool _disposed;

    public ExportFrameTail(
        IRecordingVideoFrameWriter writer,
        RecordingEditState state,
        RecordingZoomTransformEvaluator? zoom,
        CancellationToken cancellation)
    {
        _writer = writer;
        _state = state;
        _zoom = zoom;
        _cancellation = cancellation;
        _worker = new Thread(Run) { IsBackground = true, Name = "GaldaVio export tail" };
        _encoder = new Thread(Encode) { IsBackground = true, Name = "GaldaVio export encode" };
        _worker.Start();
        _encoder.Start();
    }

    /// <summary>
    /// Copies the frame and returns. Use this only while the tilt timeline cannot advance — the initial and terminal
    /// stills — because the reader's buffer is rewritten as soon as the next frame is decoded.
    /// </summary>
    public void Submit(
        byte[] pixels,
        int width,
        int height,
        int stride,
        long time,
        long? sourceTime,
        long duration,
        RecordingEditVideoOutputPlan? padPlan)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ExportStageTimer.Start();
        var copy = TakeBuffer(pixels.Length);
        pixels.AsSpan().CopyTo(copy);
        Queue(new Job(copy, width, height, stride, time, sourceTime, duration, padPlan));
    }

    /// <summary>
    /// Takes ownership of the frame and exchanges it for a free buffer, which the caller then reuses. This is the path
    /// for a decoded frame inside a tilt range: nothing is copied.
    /// </summary>
    public void SubmitOwned(
        ref byte[] pixels,
        int width,
        int height,
        int stride,
        long time,
        long? sourceTime,
        long duration,
        RecordingEditVideoOutputPlan? padPlan)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ExportStageTimer.Start();
        var next = TakeBuffer(pixels.Length);
        Queue(new Job(pixels, width, height, stride, time, sourceTime, duration, padPlan));
        // The caller gets a free buffer back in place of the frame it handed over; the frame now
        // belongs to the job until it is released.
        pixels = next;
    }

    /// <summary>
    /// Submits a frame as a GPU texture, the decoded frame staying on the device end to end.
    ///
    /// The return is whether the handoff was possible at all — a CPU writer, the policy, a shape no surface can
    /// mirror — and a false is the caller's cue to convert and use the ordinary submit instead, without having touched
    /// anything. Failure-safe: a refusal leaves the frame exactly as it came.
    /// </summary>
    public bool TryHandOff(
        SkiaGpuFrame frame,
        int width,
        int height,
        int stride,
        long time,
        long? sourceTime,
        long duration)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A handoff is sought only when the frame allows it and the GPU writer is already open;
        // any null here means the ordinary submit path.
        var handoff = frame.CanHandOff ? HandoffWriter()?.Handoff(width, height) : null;
        if (handoff is null)
        {
            return false;
        }

        ExportStageTimer.Start();
        // A failed stage is reported before the frame is touched, so a refusal still leaves the
        // frame as it came.
        ThrowIfFailed();
        if (!handoff.TryHandOff(frame, ThrowIfFailed, _cancellation, out var ticket))
        {
            return false;
        }

        // A handoff job carries an empty pixel array; its memory is the ticket, which is why
        // release closes the ticket instead of pooling the array.
        Queue(new Job([], width, height, stride, time, sourceTime, duration, null, handoff, ticket));
        return true;
    }

    private ExportGpuTiltWriter? _handoffWriter;
    private bool _handoffResolved;

    /// <summary>
    /// The opened writer when it is the GPU encoder variant, resolved once and answering null before the wrap has
    /// opened — the handoff is a refinement of the wrap and must not make it open early just to ask. A false-before-
    /// open request degrades to the ordinary path for this export, never to a wrong frame.
    /// </summary>
    private ExportGpuTiltWriter? HandoffWriter()
    {
        if (_handoffResolved)
        {
            return _handoffWriter;
        }

        if (_writer is DeferredFrameWriter deferred)
        {
            // Not resolved while the wrap is closed: asking is not a reason to open.
            if (!deferred.IsOpen)
            {
                return null;
            }

            _handoffWriter = deferred.Opened as ExportGpuTiltWriter;
        }
        else
        {
            _handoffWriter = _writer as ExportGpuTiltWriter;
        }

        // Only a definite answer is cached; the closed-wrap case returns early so a later call can
        // still find the GPU writer.
        _handoffResolved = true;
        return _handoffWriter;
    }

    private byte[] TakeBuffer(int length)
    {
        ThrowIfFailed();
        // Waiting in slices lets a stage failure surface here instead of blocking forever on a
        // buffer that will never be released.
        while (!_buffers.Wait(WaitSliceMilliseconds, _cancellation))
        {
            ThrowIfFailed();
        }

        // A pooled buffer of a different length is dropped and replaced, so a size change costs
        // one allocation per slot, never a resize.
        return _free.TryTake(out var buffer) && buffer.Length == length ? buffer : new byte[length];
    }

    private void Queue(Job job)
    {
        // A full pending queue blocks the caller in the same slices, rethrowing a worker failure
        // instead of waiting on a stalled tail.
        while (!_pending.TryAdd(job, WaitSliceMilliseconds, _cancellation))
        {
            ThrowIfFailed();
        }
    }

    /// <summary>Finishes the export. Throws — on this thread — anything a worker stage failed on.</summary>
    public void Complete()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_completed)
        {
            _completed = true;
            _pending.CompleteAdding();
            _worker.Join();
            _encoder.Join();
        }

        ThrowIfFailed();
    }

    private void ThrowIfFailed() => _failure?.Throw();

    /// <summary>The tilt committer: the only stage that is allowed to carry temporal state across frames.</summary>
    private void Run()
    {
        Job? prior = null;
        ExportGpuTiltWriter? gpu = null;
        var resolved = false;
        try
        {
            foreach (var job in _pending.GetConsumingEnumerable())
            {
                // After a failure, cancellation or abandonment, remaining jobs are still drained
                // and released so their buffers and tickets are returned.
                if (_abandoned || _failure is not null || _cancellation.IsCancellationRequested)
                {
                    Release(job);
                    continue;
                }

                // The wrap opens on the first frame, and the whole tail stays on the device from there.
                if (!resolved)
                {
                    resolved = true;
                    gpu = (_writer is DeferredFrameWriter deferred ? deferred.Opened : _writer) as ExportGpuTiltWriter;
                }

                if (gpu is not null)
                {
                    WriteOnGpu(gpu, job);
                    continue;
                }

                ExportStageTimer.Start();
                // The tilt pass must run whenever the job requests it, whatever the live preview is set to:
                // draft-quality export reuses the same worker and trackers and must not silently skip perspective.
                var entered = !BypassesDevice(job) && _session.BeginTilt3D(job.Pixels, job.Width, job.Height, job.Stride, job.SourceTime, _state, _zoom);

                // The previous frame is written while this one is resampled — the two never touch the same memory.
                if (prior is not null)
                {
                    var finishing = prior;
                    prior = null;
                    FinishTilt(finishing);
                }

                if (entered)
                {
                    // An entered tilt is held over to the next iteration; only one job is ever
                    // held at a time.
                    prior = job;
                }
                else
                {
                    Finish(job);
                }
            }

            // The last held tilt has no successor to overlap with, so it is finished once the
            // queue ends.
            if (prior is not null)
            {
                var finishing = prior;
                prior = null;
                FinishTilt(finishing);
            }
        }
        catch (Exception exception)
        {
            // The first failure wins; a later one from either thread does not replace it.
            _failure ??= ExceptionDispatchInfo.Capture(exception);
            if (prior is not null)
            {
                Release(prior);
            }

            // Draining the pending queue after a failure keeps a blocked submitter from waiting on
            // a full queue with no consumer.
            foreach (var job in _pending.GetConsumingEnumerable())
            {
                Release(job);
            }
        }
        finally
        {
            // Completing the encoding queue on every path lets the encoder thread leave its loop
            // and be joined.
            _encoding.CompleteAdding();
        }
    }

    /// <summary>
    /// The whole device tail in GPU memory, written on this thread because an encoder's device binding belongs to
    /// the thread that wrote it — and exactly once per frame.
    /// </summary>
    private void WriteOnGpu(ExportGpuTiltWriter gpu, Job job)
    {
        bool bypass;
        RecordingGpuOverlay? front;
        try
        {
            ExportStageTimer.Start();
            // A frame the disabled stage would pass through unchanged skips the device graph.
            bypass = BypassesDevice(job);

            // The front overlay at this frame's own decoded time, in source-space so the device places it under the
            // perspective with everything else. Null when nothing belongs in front, or when the caller cannot give
            // a source time.
            front = bypass || FrontPlan(job) is not { } plan ? null : _session.RenderFront(_state, plan, job.SourceTime, job.Width, job.Height, _cancellation);
            if (job.Handoff is { } handoff)
            {
                // The decoded frame's own GPU texture, delivered as a shared surface; it is closed on every path below.
                var frame = handoff.Open(job.Ticket);
                // Returning null from the stage callback when bypassing lets the writer pass the
                // frame through without the device graph.
                gpu.WriteComposed(stage => bypass ? null : _session.RenderTilt3DOn(stage, frame, job.Width, job.Height, job.SourceTime, _state, _zoom, front), frame, job.Width, job.Height, job.Time, job.Duration);
                return;
            }

            gpu.WriteComposed(stage => bypass ? null : _session.RenderTilt3DOn(stage, job.Pixels, job.Width, job.Height, job.Stride, job.SourceTime, _state, _zoom, front), job.Pixels, job.Width, job.Height, job.Stride, job.Time, job.Duration);
        }
        finally
        {
            // This is the job's only release, so it must run on every path — a skipped or faulted frame included.
            Release(job);
        }
    }

    private void FinishTilt(Job job)
    {
        ExportStageTimer.Start();
        _session.FinishTilt3D();
        Finish(job);
    }

    // The same device gate the live preview obeys: a stage switched off passes the frame through unchanged, byte for
    // byte, and the export must match the preview.
    private bool BypassesDevice(Job job) =>
        _state.Device.Enabled
        && RecordingCompositionPlanner.Resolve(_state, job.Time, job.SourceTime, RecordingRenderQualityPolicy.FinalQuality).BypassesDevice;

    /// <summary>
    /// The planar plan when this frame's caption must be rebuilt under the perspective and the caller gives a
    /// source time for it.
    /// </summary>
    private RecordingSemanticPresentationPlan? FrontPlan(Job job)
    {
        if (!_state.CaptionsInFront || _state.OutputAspect != RecordingOutputAspect.Source || job.SourceTime is null)
        {
            return null;
        }

        var plan = RecordingCompositionPlanner.Resolve(_state, job.Time, job.SourceTime, RecordingRenderQualityPolicy.FinalQuality).SemanticPresentation;
        return plan.HasFront ? plan : null;
    }

    /// <summary>
    /// The post-processing tail, then the hand-off to the encoder. On success the job belongs to the encoder; on
    /// every other route it is released here.
    /// </summary>
    private void Finish(Job job)
    {
        // A job dropped here still returns its buffer, keeping the buffer semaphore's count in
        // step with the pool.
        if (_abandoned || _failure is not null || _cancellation.IsCancellationRequested)
        {
            Release(job.Pixels);
            return;
        }

        ExportStageTimer.Start();
        // The front caption, then the webcam and post-processing, in this order on this same worker.
        if (!BypassesDevice(job) && FrontPlan(job) is { } front && job.SourceTime is { } sourceTime)
        {
            RecordingCompositionRenderSession.RenderFrontInPlace(job.Pixels, job.Width, job.Height, job.Stride, sourceTime, _state, front, _cancellation);
        }

        var composed = _session.ApplyWebcamAndPostProcessing(job.Pixels, job.Width, job.Height, job.Stride, job.Time, job.SourceTime, _state, suppressWebcam: false, _cancellation);
        if (composed != job.Pixels)
        {
            // A composed result in a different buffer is copied back so the job keeps owning only
            // its pooled array.
            composed.AsSpan(0, job.Pixels.Length).CopyTo(job.Pixels);
        }

        // The edge padding comes last of all: blurring or zooming a frame that already carries a uniform margin
        // would move that margin. Before the encoder, because it is part of the codec's own input rule.
        if (job.PadPlan is { } plan)
        {
            MediaFoundationRecordingExportSession.PadEncodedEdges(job.Pixels, plan);
        }

        // This add takes no cancellation token, so a cancelled export still hands finished frames
        // to the encoder, which then releases them unwritten.
        while (!_encoding.TryAdd(job, WaitSliceMilliseconds))
        {
            // Once a failure is recorded the encoder may no longer drain, so the frame is released
            // here instead of waiting.
            if (_failure is not null)
            {
                Release(job.Pixels);
                return;
            }
        }
    }

    private void Encode()
    {
        try
        {
            foreach (var job in _encoding.GetConsumingEnumerable())
            {
                if (_abandoned || _failure is not null || _cancellation.IsCancellationRequested)
                {
                    Release(job.Pixels);
                    continue;
                }

                ExportStageTimer.Start();
                _writer.WriteFrame(job.Pixels, job.Time, job.Duration);
                Release(job.Pixels);
            }
        }
        catch (Exception exception)
        {
            _failure ??= ExceptionDispatchInfo.Capture(exception);
            // Draining after a write failure returns every queued buffer and unblocks the worker's
            // add loop.
            foreach (var job in _encoding.GetConsumingEnumerable())
            {
                Release(job.Pixels);
            }
        }
    }

    /// <summary>Returns a job's pixels and whatever backed them: a copied buffer, or an acquired frame's ticket.</summary>
    private void Release(Job job)
    {
        if (job.Handoff is { } handoff)
        {
            handoff.Close(job.Ticket);
            return;
        }

        Release(job.Pixels);
    }

    private void Release(byte[] buffer)
    {
        _free.Add(buffer);
        _buffers.Release();
    }

    /// <summary>
    /// Stops the tail. A tail that was not completed is abandoned: its pending frames are released unwritten.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Abandoning is decided before the joins so that both threads release queued frames
        // instead of writing them.
        _abandoned = !_completed;
        if (!_completed)
        {
            _completed = true;
            _pending.CompleteAdding();
            _worker.Join();
            _encoder.Join();
        }

        // Resources are disposed only after both threads have joined, so neither thread touches a
        // disposed queue or semaphore.
        _disposed = true;
        _session.Dispose();
        _pending.Dispose();
        _encoding.Dispose();
        _buffers.Dispose();
    }

    /// <summary>A frame in flight: its destination pixels, its timing, and what backs the pixels' memory.</summary>
    private sealed record Job(
        byte[] Pixels,
        int Width,
        int Height,
        int Stride,
        long Time,
        long? SourceTime,
        long Duration,
        RecordingEditVideoOutputPlan? PadPlan,
        SkiaGpuHandoff? Handoff = null,
        SkiaGpuHandoff.Ticket Ticket = default);
}
