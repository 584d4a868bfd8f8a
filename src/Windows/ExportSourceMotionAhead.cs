using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Runs the GPU motion blur for export frames ahead of the single-threaded
/// capture -> warp -> tilt -> encode chain. Pairs of source frames are
/// independent (the blur reads only those two frames), so consecutive pairs
/// render on a worker thread while the chain runs; the chain collects each
/// result, by source time, when it reaches that frame. A pair nobody asks
/// for is retired when a later frame is taken and its buffer returns to the
/// pool.
/// </summary>
internal sealed class ExportSourceMotionAhead : IDisposable
{
    /// <summary>
    /// The most results that can be in flight or held by the chain at once.
    /// </summary>
    private const int Buffers = 4;

    private readonly ExportSourceMotionGpu _gpu;
    private readonly RecordingTemporalMotionBlurSettings _settings;
    private readonly CancellationToken _cancellation;
    private readonly BlockingCollection<Job> _jobs = [];
    private readonly ConcurrentQueue<Job> _issued = [];
    private readonly ConcurrentBag<byte[]> _free = [];
    /// <summary>
    /// Only buffers this class allocated may go back to the pool; a foreign array passed to Return
    /// is ignored.
    /// </summary>
    private readonly HashSet<byte[]> _owned = new(ReferenceEqualityComparer.Instance);
    private readonly SemaphoreSlim _permits = new(Buffers, Buffers);
    private readonly Thread _worker;
    private bool _disposed;

    public ExportSourceMotionAhead(
        ExportSourceMotionGpu gpu,
        RecordingTemporalMotionBlurSettings settings,
        CancellationToken cancellation)
    {
        _gpu = gpu;
        _settings = settings;
        _cancellation = cancellation;
        _worker = new Thread(Run) { IsBackground = true, Name = "GaldaVio export motion blur" };
        _worker.Start();
    }

    /// <summary>
    /// The schedule's offer hook. Each offered frame is paired with the frame
    /// offered before it and queued for blurring when <paramref name="draws"/>
    /// says the overlap's end time will be drawn.
    /// </summary>
    public Action<RecordingPreviewFrame, long> CreateOffer(Func<long, bool> draws)
    {
        ArgumentNullException.ThrowIfNull(draws);
        // Captured by the returned closure, so each hook keeps its own previous frame; the first
        // offered frame has nothing to pair with.
        RecordingPreviewFrame? previous = null;
        return (frame, overlapEnd) =>
        {
            var prior = previous;
            previous = frame;
            if (draws(overlapEnd) && prior is not null)
                Offer(prior.BgraPixels, frame);
        };
    }

    private void Offer(byte[] previous, RecordingPreviewFrame current)
    {
        // With no free permit the pair is skipped and the chain blurs it itself, never blocking
        // the offering thread.
        if (_disposed || _jobs.IsAddingCompleted || !_permits.Wait(0))
            return;
        var job = new Job(previous, current);
        _issued.Enqueue(job);
        _jobs.Add(job);
    }

    /// <summary>
    /// The blurred frame for <paramref name="current"/> paired with
    /// <paramref name="previous"/> (both BGRA), or null when it was never
    /// computed, was paired with another frame, or the GPU failed. Older
    /// issued jobs that were never taken retire first.
    /// </summary>
    public byte[]? TryTake(byte[]? previous, RecordingPreviewFrame current)
    {
        Job? job;
        while (true)
        {
            if (!_issued.TryPeek(out job))
                return null;
            // Jobs are in time order; any earlier than the requested frame were never taken and
            // are retired to free their buffers.
            if (job.Current.Timestamp100Nanoseconds >= current.Timestamp100Nanoseconds)
                break;
            _issued.TryDequeue(out _);
            Retire(job);
        }
        // Same timestamp is not enough: the pixel array must be the one offered.
        if (!ReferenceEquals(job.Current.BgraPixels, current.BgraPixels))
            return null;
        _issued.TryDequeue(out _);
        // Blocks until the worker finishes this job; cancellation throws
        // OperationCanceledException here.
        job.Done.Wait(_cancellation);
        job.Done.Dispose();
        if (job.Result is { } computed && ReferenceEquals(job.Previous, previous))
            return computed;
        // Paired with a different previous frame: the caller renders this
        // pair itself.
        if (job.Result is { } stale)
            Return(stale);
        return null;
    }

    /// <summary>Retires a buffer the chain is done with.</summary>
    public void Return(byte[]? buffer)
    {
        if (buffer is null)
            return;
        lock (_owned)
        {
            if (!_owned.Contains(buffer))
                return;
        }
        // The permit is released once the buffer is back in the pool, letting another job be
        // offered.
        _free.Add(buffer);
        _permits.Release();
    }

    private void Retire(Job job)
    {
        job.Done.Wait(_cancellation);
        job.Done.Dispose();
        Return(job.Result);
    }

    private void Run()
    {
        foreach (var job in _jobs.GetConsumingEnumerable())
        {
            byte[]? buffer = null;
            try
            {
                // After cancellation jobs are still consumed and signalled so no waiter hangs;
                // they just get no result.
                if (_cancellation.IsCancellationRequested)
                    continue;
                var frame = job.Current;
                var length = checked(frame.Stride * frame.Height);
                // A pooled buffer of another size is dropped and replaced with a fresh one.
                if (!_free.TryTake(out buffer) || buffer.Length != length)
                {
                    buffer = new byte[length];
                    lock (_owned)
                        _owned.Add(buffer);
                }
                if (_gpu.TryRender(buffer, job.Previous, frame.BgraPixels,
                    frame.Width, frame.Height, frame.Stride, _settings, _cancellation))
                {
                    job.Result = buffer;
                    buffer = null;
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // The chain renders the pair itself when the result is absent.
            }
            finally
            {
                // With no result, the permit is returned here because no Return call will come for
                // this job.
                if (job.Result is null)
                {
                    // Not published: nobody else holds the buffer.
                    if (buffer is not null)
                        _free.Add(buffer);
                    _permits.Release();
                }
                job.Done.Set();
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _jobs.CompleteAdding();
        _worker.Join();
        while (_issued.TryDequeue(out var job))
            job.Done.Dispose();
        _jobs.Dispose();
        _permits.Dispose();
    }

    private sealed class Job(byte[] previous, RecordingPreviewFrame current)
    {
        public byte[] Previous { get; } = previous;
        public RecordingPreviewFrame Current { get; } = current;
        public byte[]? Result { get; set; }
        public ManualResetEventSlim Done { get; } = new();
    }
}
