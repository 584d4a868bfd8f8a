using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal static unsafe partial class LibvpxShim
{
    /// <summary>Returned by sa_vpx_next_packet when the buffer is too small; the size is set and the packet kept.</summary>
    private const int StatusBufferTooSmall = 2;

    /// <summary>
    /// Opens a VP9 encoder pair (colour and alpha streams) with constant-quality levels and a
    /// key frame every <paramref name="keyFrameInterval"/> frames; throws when the shim is
    /// unavailable or refuses the settings.
    /// </summary>
    public static nint Create(int width, int height, int frameRate, int cpuUsed, int cqLevel, int alphaCqLevel, int threads, int keyFrameInterval)
    {
        if (Availability() is { } reason) throw new NotSupportedException(reason);
        nint encoder = 0;
        var status = _create(width, height, frameRate, cpuUsed, cqLevel, alphaCqLevel, threads, keyFrameInterval, &encoder);
        if (status != 0 || encoder == 0)
        {
            var message = encoder == 0 ? null : LastError(encoder);
            if (encoder != 0) _destroy(encoder);
            throw new InvalidOperationException($"The VP9 encoder could not be created ({message ?? "status " + status}).");
        }

        return encoder;
    }

    /// <summary>Encodes one BGRA frame (colour and alpha) as frame <paramref name="frameIndex"/>.</summary>
    public static void Encode(nint encoder, byte[] bgraPixels, int stride, long frameIndex)
    {
        ArgumentNullException.ThrowIfNull(bgraPixels);
        fixed (byte* pixels = bgraPixels)
        {
            Check(encoder, _encode(encoder, pixels, stride, frameIndex), "encode a frame");
        }
    }

    /// <summary>Sends end of stream, so the delayed frames come out through NextPacket.</summary>
    public static void Flush(nint encoder) => Check(encoder, _encode(encoder, null, 0, -1), "flush");

    /// <summary>
    /// Copies the next packet of one stream (0 colour, 1 alpha) into <paramref name="buffer"/>,
    /// growing it when needed; returns its size, 0 when the stream has nothing ready.
    /// </summary>
    public static int NextPacket(nint encoder, int stream, ref byte[] buffer, out bool keyFrame, out long presentationTime)
    {
        while (true)
        {
            int size = 0, key = 0;
            long pts = 0;
            int status;
            fixed (byte* data = buffer)
            {
                status = _nextPacket(encoder, stream, data, buffer.Length, &size, &key, &pts);
            }

            if (status == StatusBufferTooSmall && size > buffer.Length)
            {
                buffer = new byte[size];
                continue;
            }

            if (status < 0) Check(encoder, status, "read a packet");
            keyFrame = key != 0;
            presentationTime = pts;
            return status == 0 ? 0 : size;
        }
    }

    public static void Destroy(nint encoder)
    {
        if (encoder != 0 && _destroy != null) _destroy(encoder);
    }

    private static void Check(nint encoder, int status, string action)
    {
        if (status < 0) throw new InvalidOperationException($"The VP9 encoder could not {action}: {LastError(encoder) ?? "status " + status}.");
    }

    private static string? LastError(nint encoder)
    {
        var text = _lastError(encoder);
        return text == null ? null : Marshal.PtrToStringUTF8((nint)text);
    }
}
