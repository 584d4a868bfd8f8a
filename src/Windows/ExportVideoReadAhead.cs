/*
 * Runs a background thread that reads samples from a Media Foundation source reader and queues one
 * Item per read, while the encoding side takes them in order through Next. Only samples that
 * overlap the range from copyFrom to stopAt, and that the optional drawsOutput callback accepts,
 * are copied into frames; the rest are queued with no frame so their flags and timestamps still
 * arrive. The worker stops after queuing the read that ends the run, such as an error, a format
 * change, a sample at or past stopAt, or end of stream. A worker exception is rethrown by Next,
 * and Dispose stops and joins the worker.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using GaldaVio.Core;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows;

/// Decodes video frames ahead of export encoding on a background thread. Only
/// frames inside the copy range are copied, and the bounded queue provides
/// backpressure.
internal sealed class ExportVideoReadAhead : IDisposable
{
    /// <summary>
    /// Capacity of the queue: with four items waiting, TryAdd fails and the worker pauses until
    /// Next takes one.
    /// </summary>
    private const int Depth = 4;
    /// <summary>
    /// Both the take and the add loops wake this often so they can check for failure, stop or
    /// cancellation instead of blocking indefinitely.
    /// </summary>
    private const int WaitSliceMilliseconds = 50;
    private readonly IMFSourceReader _reader;
    private readonly int _width, _height;
    private readonly Func<long, long> _normalizeTimestamp;
    private readonly Func<bool> _currentTypeMatches;
    /// <summary>
    /// Used as the frame length when a sample reports a duration of zero or less, so such a frame
    /// still gets an end for the range test.
    /// </summary>
    private readonly long _fallbackDuration;
    private readonly long _copyFrom;
    private readonly long _stopAt;
    private readonly Func<long, bool>? _drawsOutput;
    private readonly Action<RecordingPreviewFrame, long>? _copied;
    private readonly CancellationToken _cancellation;
    private readonly Thread _worker;
    private readonly BlockingCollection<Item> _items = new(Depth);
    /// <summary>
    /// Volatile because Dispose sets these fields on one thread and the worker reads them on
    /// another, and the other way round for _failure.
    /// </summary>
    private volatile bool _stopping;
    private volatile ExceptionDispatchInfo? _failure;
    private bool _disposed;

    public ExportVideoReadAhead(
        IMFSourceReader reader, int width, int height,
        Func<long, long> normalizeTimestamp, Func<bool> currentTypeMatches,
        long fallbackDuration,
        long copyFrom, long stopAt, CancellationToken cancellation,
        Func<long, bool>? drawsOutput = null,
        Action<RecordingPreviewFrame, long>? copied = null)
    {
        _reader = reader;
        _width = width;
        _height = height;
        _normalizeTimestamp = normalizeTimestamp;
        _currentTypeMatches = currentTypeMatches;
        _fallbackDuration = fallbackDuration;
        _copyFrom = copyFrom;
        _stopAt = stopAt;
        _drawsOutput = drawsOutput;
        _copied = copied;
        _cancellation = cancellation;
        // The worker starts in the constructor, so decoding begins before the first Next call; as
        // a background thread it does not keep the process alive.
        _worker = new Thread(Run) { IsBackground = true, Name = "GaldaVio export decode" };
        _worker.Start();
    }

    public Item Next()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ExportStageTimer.Start();
        Item item;
        // Passing the token makes TryTake throw OperationCanceledException once cancellation is
        // requested.
        while (!_items.TryTake(out item, WaitSliceMilliseconds, _cancellation))
        {
            // Checked before IsCompleted because the worker stores the failure before its finally
            // block completes adding, so its own exception surfaces rather than the generic error
            // below.
            _failure?.Throw();
            if (_items.IsCompleted)
                throw new InvalidOperationException("The video read-ahead ended before the clip did.");
        }
        return item;
    }

    private void Run()
    {
        try
        {
            while (!_stopping && !_cancellation.IsCancellationRequested)
            {
                ExportStageTimer.Start();
                using IMFSample? sample = _reader.ReadSample(
                    SourceReaderIndex.FirstVideoStream, SourceReaderControlFlag.None,
                    out _, out SourceReaderFlag flags, out long timestamp);
                long normalized = _normalizeTimestamp(timestamp);
                // Counts as a type change only when the reader reports one and the callback says
                // the new current type no longer matches.
                bool typeChanged = flags.HasFlag(SourceReaderFlag.CurrentMediaTypeChanged)
                    && !_currentTypeMatches();
                RecordingPreviewFrame? frame = null;
                long duration = 0;
                if (sample is not null)
                {
                    duration = Math.Max(0, sample.SampleDuration);
                    // Example: normalized 990, duration 0, fallback 33 give end 1023; with
                    // copyFrom 1000 the frame overlaps the range and is copied although it starts
                    // earlier.
                    long end = normalized + (duration > 0 ? duration : _fallbackDuration);
                    if (end > _copyFrom && normalized < _stopAt)
                    {
                        // Both callbacks receive the end clipped to stopAt; with no drawsOutput
                        // every overlapping sample is copied.
                        bool draws = _drawsOutput?.Invoke(Math.Min(end, _stopAt)) ?? true;
                        if (draws)
                        {
                            ExportStageTimer.Start();
                            frame = MediaFoundationRecordingReader.CopyDecodedFrame(
                                sample, _width, _height, normalized);
                            _copied?.Invoke(frame, Math.Min(end, _stopAt));
                        }
                    }
                }

                var item = new Item(
                    flags, normalized, duration, sample is not null, frame, typeChanged);
                // If stopping is requested while the queue stays full, the worker returns without
                // queuing; the finally block still completes the queue.
                while (!_items.TryAdd(item, WaitSliceMilliseconds))
                    if (_stopping || _cancellation.IsCancellationRequested) return;

                // These checks come after queuing, so the consumer receives the item that ended
                // the run.
                if ((flags.HasFlag(SourceReaderFlag.Error)
                    || flags.HasFlag(SourceReaderFlag.NativeMediaTypeChanged)
                    || typeChanged)
                    || (sample is not null && normalized >= _stopAt)
                    || sample is null && flags.HasFlag(SourceReaderFlag.EndOfStream))
                    return;
            }
        }
        catch (Exception exception)
        {
            // Capture keeps the original stack trace for the rethrow in Next.
            _failure = ExceptionDispatchInfo.Capture(exception);
        }
        finally
        {
            _items.CompleteAdding();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stopping = true;
        // Join waits for a ReadSample already in progress to return; the collection is disposed
        // only afterwards so the worker never touches it once disposed.
        _worker.Join();
        _items.Dispose();
    }

    /// <summary>
    /// Frame is null when there was no sample, the sample fell outside the range, or drawsOutput
    /// rejected it.
    /// </summary>
    internal readonly record struct Item(
        SourceReaderFlag Flags,
        long Timestamp,
        long Duration,
        bool HasSample,
        RecordingPreviewFrame? Frame,
        bool DecodedTypeChanged);
}
