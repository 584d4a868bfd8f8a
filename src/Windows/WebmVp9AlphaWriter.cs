/*
 * Encodes BGRA frames through a native libvpx shim that yields paired colour and alpha VP9
 * packets, and muxes them, with optional Opus audio, into a WebM file. Create builds the native
 * encoder, opens the file and the muxer, and releases both if any of that throws. Each WriteFrame
 * records the frame's timing, submits the pixels and then drains whatever packets the encoder has
 * ready, so packets can come out later than their frames went in. WriteAudio hands chunks to the
 * Opus encoder, whose packets go straight to the muxer's audio queue. FinalizeFile flushes audio,
 * then video, drains, and finishes the muxer; Dispose releases the encoder and muxer.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Encodes frames twice: an opaque VP9 colour pass and, optionally, an alpha-source pass
/// carrying the frame's A channel as its luma, muxed as the two tracks of a WebM alpha stream.
/// </summary>
internal sealed class WebmVp9AlphaWriter : IRecordingVideoFrameWriter, IDisposable
{
    private readonly WebmMuxer _muxer;
    private readonly IntPtr _encoder;
    private readonly int _width;
    private readonly int _height;
    private readonly bool _includeAlpha;
    private readonly bool _flattenOverBlack;
    private readonly WebmOpusEncoder? _audio;
    private readonly Action<long, byte[]> _queueAudio;
    /// <summary>
    /// First in, first out: one entry per submitted frame, dequeued once per colour/alpha packet
    /// pair, so packets are matched to frames purely by order.
    /// </summary>
    private readonly Queue<(long TimestampMs, long DurationMs)> _timing = new();
    private byte[]? _flattened;
    /// <summary>
    /// Passed by ref to NextPacket, so these fields may be reassigned there; the sizes here are
    /// only starting capacities.
    /// </summary>
    private byte[] _colorPacket = new byte[256 * 1024];
    private byte[] _alphaPacket = new byte[64 * 1024];
    /// <summary>
    /// Frame counter handed to the encoder as its position; it rises by one per frame whatever the
    /// real timestamps are.
    /// </summary>
    private long _frameIndex;
    private bool _finalized;
    private bool _disposed;

    private WebmVp9AlphaWriter(WebmMuxer muxer, IntPtr encoder, int width, int height, bool includeAlpha, bool flattenOverBlack, WebmOpusEncoder? audio)
    {
        _muxer = muxer;
        _audio = audio;
        _queueAudio = muxer.QueueAudio;
        _encoder = encoder;
        _width = width;
        _height = height;
        _includeAlpha = includeAlpha;
        _flattenOverBlack = flattenOverBlack;
    }

    public static WebmVp9AlphaWriter Create(
        string path,
        int width,
        int height,
        int frameRate,
        RecordingQualityPreset quality,
        bool includeAlpha = true,
        bool flattenOverBlack = false,
        RecordingAudioOutputFormat? audioFormat = null)
    {
        if (LibvpxShim.Availability() is { } unavailable)
        {
            throw new NotSupportedException(unavailable);
        }

        var audio = audioFormat is { } format ? new WebmOpusEncoder(format) : null;

        const int cpuUsed = 1;
        // Quality level per preset: Balanced 18, Ultra 3, anything else 8; alpha then gets 12, 2
        // and 2, since Math.Max keeps it at 2 or more.
        var cqLevel = quality switch
        {
            RecordingQualityPreset.Balanced => 18,
            RecordingQualityPreset.Ultra => 3,
            _ => 8,
        };
        var alphaCqLevel = Math.Max(2, cqLevel - 6);
        // Leaves one core free, within 1 to 8: 4 cores give 3 threads, 1 core gives 1, 16 cores
        // give 8.
        var threads = Math.Clamp(Environment.ProcessorCount - 1, 1, 8);
        var encoder = LibvpxShim.Create(
            width,
            height,
            frameRate,
            cpuUsed,
            cqLevel,
            alphaCqLevel,
            threads,
            Math.Max(1, frameRate * 2));

        // Declared outside the try so the catch can close a file already opened when muxer
        // construction, including OpusHead, throws.
        FileStream? output = null;
        try
        {
            output = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16);
            var muxer = new WebmMuxer(
                output,
                width,
                height,
                frameRate,
                includeAlpha,
                audio is null ? null : new WebmAudioTrack(audio.Channels, audio.OpusHead(), audio.PreSkip));
            return new WebmVp9AlphaWriter(muxer, encoder, width, height, includeAlpha, flattenOverBlack, audio);
        }
        catch
        {
            output?.Dispose();
            LibvpxShim.Destroy(encoder);
            throw;
        }
    }

    public void WriteFrame(byte[] bgraPixels, long sampleTime100Ns, long sampleDuration100Ns)
    {
        ArgumentNullException.ThrowIfNull(bgraPixels);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finalized)
        {
            throw new InvalidOperationException("The WebM writer has already been finalized.");
        }

        if (bgraPixels.Length < checked(_width * 4 * _height))
        {
            throw new InvalidOperationException("The composed frame is smaller than the WebM frame size.");
        }

        // Integer division truncates 100 ns units to ms: 333_333 gives 33 ms; a zero or tiny
        // duration is raised to 1 ms.
        var timestampMs = sampleTime100Ns / 10_000;
        var durationMs = Math.Max(1L, sampleDuration100Ns / 10_000);
        _timing.Enqueue((timestampMs, durationMs));
        // FlattenOverBlack returns one reused buffer, so its contents change on the next frame.
        LibvpxShim.Encode(_encoder, _flattenOverBlack ? FlattenOverBlack(bgraPixels) : bgraPixels, _width * 4, _frameIndex++);
        DrainPackets();
    }

    public void WriteAudio(RecordingAudioChunk chunk)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finalized)
        {
            throw new InvalidOperationException("The WebM writer has already been finalized.");
        }

        _audio?.Write(chunk, _queueAudio);
    }

    public void FinalizeFile()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finalized)
        {
            return;
        }

        // Audio is flushed first so its last packets are queued before the muxer finishes; the
        // video flush is followed by a drain to collect the encoder's remaining packets.
        _audio?.Flush(_queueAudio);
        LibvpxShim.Flush(_encoder);
        DrainPackets();
        // Only a finished muxer is playable; abandoning mid-recording leaves the file unstamped.
        _muxer.Finish();
        _muxer.Dispose();
        _finalized = true;
    }

    /// <summary>
    /// Premultiplies each pixel's colour by its alpha over black and makes the pixel opaque.
    /// </summary>
    private byte[] FlattenOverBlack(byte[] bgraPixels)
    {
        var byteCount = _width * 4 * _height;
        _flattened ??= new byte[byteCount];
        // Example: blue 200 at alpha 128 becomes 200 * 128 / 255 = 100; alpha 0 gives black and
        // alpha 255 leaves the colour as it is.
        for (var i = 0; i < byteCount; i += 4)
        {
            byte alpha = bgraPixels[i + 3];
            _flattened[i] = (byte)(bgraPixels[i] * alpha / 255);
            _flattened[i + 1] = (byte)(bgraPixels[i + 1] * alpha / 255);
            _flattened[i + 2] = (byte)(bgraPixels[i + 2] * alpha / 255);
            _flattened[i + 3] = 255;
        }

        return _flattened;
    }

    private void DrainPackets()
    {
        while (true)
        {
            // Stream 0 is colour and stream 1 is alpha; the alpha packet is always read so both
            // streams advance together, and it is dropped only at the muxer call when alpha is
            // off.
            var colorSize = LibvpxShim.NextPacket(_encoder, 0, ref _colorPacket, out var frameIsKey, out _);
            if (colorSize == 0)
            {
                return;
            }

            var alphaSize = LibvpxShim.NextPacket(_encoder, 1, ref _alphaPacket, out _, out _);
            if (alphaSize == 0)
            {
                throw new InvalidOperationException("The VP9 colour and alpha streams went out of step.");
            }

            var (timestampMs, durationMs) = _timing.Dequeue();
            _muxer.WriteFrame(
                timestampMs,
                durationMs,
                frameIsKey,
                _colorPacket.AsSpan(0, colorSize),
                _includeAlpha ? _alphaPacket.AsSpan(0, alphaSize) : default);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before releasing anything, so a repeated Dispose returns at once.
        _disposed = true;
        LibvpxShim.Destroy(_encoder);
        _muxer.Dispose();
    }
}
