using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>Splits each straight-alpha composite into a stacked pair for the stacked-alpha
/// H.264 export: opaque colors on top, alpha as gray beneath.</summary>
internal sealed class StackedAlphaFrameWriter : IRecordingVideoFrameWriter
{
    readonly MediaFoundationMp4Writer _inner;
    readonly int _width;
    readonly int _height;
    readonly byte[] _stacked;

    public StackedAlphaFrameWriter(MediaFoundationMp4Writer inner, int width, int height)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _width = width;
        _height = height;
        // The buffer holds two frame-sized halves, color above alpha, so the encoded frame is
        // twice the source height. checked makes oversized dimensions throw instead of wrapping.
        _stacked = new byte[checked(width * 4 * height * 2)];
    }

    public unsafe void WriteFrame(byte[] bgraPixels, long sampleTime100Ns, long sampleDuration100Ns)
    {
        ArgumentNullException.ThrowIfNull(bgraPixels);
        int half = checked(_width * 4 * _height);
        // Extra trailing bytes are ignored, and only the first width*height pixels are read.
        if (bgraPixels.Length < half)
            throw new InvalidOperationException("The composed frame is smaller than the stacked-alpha frame size.");

        var source = MemoryMarshal.Cast<byte, uint>(bgraPixels.AsSpan(0, half));
        var top = MemoryMarshal.Cast<byte, uint>(_stacked.AsSpan(0, half));
        var bottom = MemoryMarshal.Cast<byte, uint>(_stacked.AsSpan(half, half));
        for (int i = 0; i < source.Length; i++)
        {
            uint pixel = source[i];
            // On a little-endian machine, a BGRA pixel read as a uint has alpha in the top byte.
            uint alpha = pixel >> 24;
            // Color is forced opaque, and fully transparent pixels become black so that hidden
            // colors do not leak into the encode. For example, 0x00FF8040 becomes 0xFF000000.
            top[i] = alpha == 0 ? 0xFF000000u : pixel | 0xFF000000u;
            // Alpha is copied into B, G and R as opaque gray. For example, alpha 0x80 gives
            // 0xFF808080.
            bottom[i] = 0xFF000000u | (alpha << 16) | (alpha << 8) | alpha;
        }

        _inner.WriteFrame(_stacked, sampleTime100Ns, sampleDuration100Ns);
    }

    public void WriteAudio(RecordingAudioChunk chunk) => _inner.WriteAudio(chunk);

    public void FinalizeFile() => _inner.FinalizeFile();

    public void Dispose() => _inner.Dispose();
}

/// <summary>Path of the voice-stem sidecar next to a recording.</summary>
internal static class RecordingVoiceStems
{
    public const string Suffix = ".galdavio-voice.wav";

    /// <summary>
    /// The suffix is appended to the full path, extension included. For example, a.mp4 becomes
    /// a.mp4.galdavio-voice.wav.
    /// </summary>
    public static string PathFor(string recordingPath) => recordingPath + Suffix;
}
