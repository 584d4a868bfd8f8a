/*
 * Holds a row-major grid of linear colors that the glow passes fill and Sample reads with bilinear
 * filtering. It also sizes that grid from a frame and wraps a shared ArrayPool byte buffer in a
 * lease whose empty default falls back to a caller's array.
 */
using System.Numerics;

namespace GaldaVio.Imaging;

internal sealed class RecordingFilterField
{
    public RecordingFilterField(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new Vector3[checked(width * height)];
    }

    public int Width { get; }
    public int Height { get; }
    public Vector3[] Pixels { get; }

    /// <summary>
    /// u and v are normalized, with texel centres at (i + 0.5) / Width; with Width 4, u 0.5 gives x
    /// 1.5, an even blend of columns 1 and 2, and coordinates past the edge clamp to the border
    /// texel.
    /// </summary>
    public Vector3 Sample(float u, float v)
    {
        var x = Math.Clamp(u * Width - .5f, 0f, Width - 1);
        var y = Math.Clamp(v * Height - .5f, 0f, Height - 1);
        var x0 = (int)x; var y0 = (int)y;
        var x1 = Math.Min(x0 + 1, Width - 1); var y1 = Math.Min(y0 + 1, Height - 1);
        return Vector3.Lerp(
            Vector3.Lerp(Pixels[y0 * Width + x0], Pixels[y0 * Width + x1], x - x0),
            Vector3.Lerp(Pixels[y1 * Width + x0], Pixels[y1 * Width + x1], x - x0), y - y0);
    }

    /// <summary>
    /// Scales so the short side reaches shortEdge unless the long side would then exceed
    /// maximumEdge; 1920x1080 with 180 and 512 gives 320x180, and small frames are enlarged.
    /// </summary>
    public static (int Width, int Height) Dimensions(int width, int height, float shortEdge, int maximumEdge)
    {
        var scale = Math.Min(shortEdge / Math.Min(width, height), maximumEdge / (float)Math.Max(width, height));
        return (Math.Max(1, (int)MathF.Round(width * scale)), Math.Max(1, (int)MathF.Round(height * scale)));
    }
}

internal readonly struct RecordingFrameLease : IDisposable
{
    private readonly byte[]? _buffer;
    private RecordingFrameLease(byte[] buffer) => _buffer = buffer;
    public byte[] Buffer => _buffer ?? throw new InvalidOperationException("The frame lease is empty.");
    public static RecordingFrameLease Copy(byte[] source, int length) { var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(length); source.AsSpan(0, length).CopyTo(buffer); return new(buffer); }
    /// <summary>Copies only when a source and destination intentionally share one buffer.</summary>
    public static RecordingFrameLease CopyIfAliased(byte[] destination, byte[] source, int length) => destination == source ? Copy(source, length) : default;
    public static RecordingFrameLease Cleared(int length) { var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(length); buffer.AsSpan(0, length).Clear(); return new(buffer); }
    public static RecordingFrameLease Rent(int length) => new(System.Buffers.ArrayPool<byte>.Shared.Rent(length));
    public byte[] Or(byte[] fallback) => _buffer ?? fallback;
    public void Dispose() { if (_buffer is not null) System.Buffers.ArrayPool<byte>.Shared.Return(_buffer); }
}
