/*
 * Runs the supplied open delegate on a thread-pool task inside an RoApartmentScope, then forwards
 * frame, audio and finalize calls to the writer it returns. Each forwarding call blocks until
 * opening finishes, so an early call may wait, and a failure from the delegate is rethrown from
 * that call. Dispose also waits, and releases the writer only when one was produced.
 */
using System;
using System.Threading.Tasks;

namespace GaldaVio.Windows;

/// <summary>
/// Opens the recording sink writer on a background task so starting a
/// recording returns promptly, and forwards frame and audio calls to the
/// writer once it is open.
/// </summary>
internal sealed class DeferredFrameWriter :
    IRecordingVideoFrameWriter
{
    private readonly Task<IRecordingVideoFrameWriter> _opening;
    private bool _disposed;

    public DeferredFrameWriter(
        Func<IRecordingVideoFrameWriter> open)
    {
        ArgumentNullException.ThrowIfNull(open);
        _opening = Task.Run(() =>
        {
            using var com = new RoApartmentScope();
            return open();
        });
    }

    /// <summary>
    /// Blocks on the open task; GetAwaiter().GetResult() rethrows the delegate's own exception
    /// rather than an AggregateException.
    /// </summary>
    private IRecordingVideoFrameWriter Writer =>
        _opening.GetAwaiter().GetResult();

    /// <summary>
    /// False while opening is still running and also after it failed, so reading it never blocks.
    /// </summary>
    public bool IsOpen =>
        _opening.IsCompletedSuccessfully;
    public IRecordingVideoFrameWriter Opened =>
        Writer;

    public void WriteFrame(
        byte[] bgraPixels,
        long sampleTime100Ns,
        long sampleDuration100Ns) =>
        Writer.WriteFrame(
            bgraPixels,
            sampleTime100Ns,
            sampleDuration100Ns);

    public void WriteAudio(
        RecordingAudioChunk chunk) =>
        Writer.WriteAudio(chunk);

    public void FinalizeFile() =>
        Writer.FinalizeFile();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        IRecordingVideoFrameWriter writer;
        try
        {
            writer = Writer;
        }
        catch (Exception ex)
            when (ex is not OutOfMemoryException)
        {
            // Opening failed, so there is no writer to release; OutOfMemoryException is left to
            // propagate.
            return;
        }

        writer.Dispose();
    }
}
