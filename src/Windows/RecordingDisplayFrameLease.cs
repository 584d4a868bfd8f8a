using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Channels;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// A leased premultiplied BGRA frame. The owner must dispose the lease exactly once.
/// </summary>
internal sealed class RecordingDisplayFrameLease : IDisposable
{
    private byte[]? _rentedPixels;

    /// <summary>
    /// The lease takes ownership of the rented array; the caller must not return it itself.
    /// </summary>
    internal RecordingDisplayFrameLease(RecordingPreviewFrame frame, byte[] rentedPixels)
    {
        Frame = frame;
        _rentedPixels = rentedPixels;
    }

    public RecordingPreviewFrame Frame { get; }

    public void Dispose()
    {
        // Swapping in null makes a second or concurrent Dispose find nothing, so the array goes
        // back to the shared pool only once.
        var rented = Interlocked.Exchange(ref _rentedPixels, null);
        if (rented is not null)
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }
}
