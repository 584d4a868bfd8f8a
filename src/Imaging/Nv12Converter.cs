/*
 * Converts a tightly packed BGRA frame into NV12 in a caller-owned buffer. Row pairs are grouped
 * into blocks that run in parallel. Each 2×2 pixel block yields four luma bytes and one
 * interleaved Cb/Cr pair, and alpha can first be flattened over black.
 */
namespace GaldaVio.Imaging;

internal static class Nv12Converter
{
    /// <summary>
    /// These are fixed-point weights. Luma is scaled by 2^16, while chroma works on sums of four
    /// pixels and shifts by 18 to divide by both 2^16 and 4.
    /// </summary>
    private const int YR = 11966, YG = 40254, YB = 4064;
    private const int CbR = -6597, CbG = -22189, CbB = 28784;
    private const int CrR = 28784, CrG = -26147, CrB = -2636;

    public static unsafe void Convert(ReadOnlySpan<byte> bgra, int width, int height, byte* destination, int pitch, bool flattenAlphaOverBlack)
    {
        if ((width & 1) != 0 || (height & 1) != 0) throw new ArgumentException("NV12 needs an even width and height.");
        if (bgra.Length < width * height * 4) throw new ArgumentException("The frame is smaller than its size.", nameof(bgra));

        // A fixed local cannot be captured by a lambda, so both addresses enter the loop as nint.
        // The pin stays valid because Parallel.For returns only after every block has finished.
        fixed (byte* pixels = &bgra.GetPinnableReference())
        {
            var source = (nint)pixels;
            var target = (nint)destination;
            var pairs = height / 2;
            // Each block covers at least 8 row pairs. For example, 1080 rows on 8 processors give
            // 540 pairs, a chunk of 33 and 17 blocks.
            var chunk = Math.Max(8, pairs / (Environment.ProcessorCount * 2));
            System.Threading.Tasks.Parallel.For(0, (pairs + chunk - 1) / chunk, block =>
            {
                var first = block * chunk;
                var last = Math.Min(pairs, (block + 1) * chunk);
                for (var pair = first; pair < last; pair++) ConvertRowPair((byte*)source, width, pair, (byte*)target, pitch, height, flattenAlphaOverBlack);
            });
        }
    }

    private static unsafe void ConvertRowPair(byte* source, int width, int pair, byte* destination, int pitch, int height, bool flatten)
    {
        var sourceRowBytes = width * 4;
        var top = source + pair * 2L * sourceRowBytes;
        var bottom = top + sourceRowBytes;
        var luma0 = destination + pair * 2L * pitch;
        var luma1 = luma0 + pitch;
        // destination must hold height luma rows followed by height/2 chroma rows, all at the same
        // pitch.
        var chroma = destination + (long)height * pitch + (long)pair * pitch;
        for (var x = 0; x < width; x += 2)
        {
            Read(top + x * 4, flatten, out var tr0, out var tg0, out var tb0);
            Read(top + x * 4 + 4, flatten, out var tr1, out var tg1, out var tb1);
            Read(bottom + x * 4, flatten, out var br0, out var bg0, out var bb0);
            Read(bottom + x * 4 + 4, flatten, out var br1, out var bg1, out var bb1);
            luma0[x] = Luma(tr0, tg0, tb0);
            luma0[x + 1] = Luma(tr1, tg1, tb1);
            luma1[x] = Luma(br0, bg0, bb0);
            luma1[x + 1] = Luma(br1, bg1, bb1);
            var r = tr0 + tr1 + br0 + br1;
            var g = tg0 + tg1 + bg0 + bg1;
            var b = tb0 + tb1 + bb0 + bb1;
            // Adding 2^17 rounds the 18-bit shift, and the result is clamped to 16–240.
            chroma[x] = (byte)Math.Clamp(((CbR * r + CbG * g + CbB * b + 131072) >> 18) + 128, 16, 240);
            chroma[x + 1] = (byte)Math.Clamp(((CrR * r + CrG * g + CrB * b + 131072) >> 18) + 128, 16, 240);
        }
    }

    private static unsafe void Read(byte* pixel, bool flatten, out int r, out int g, out int b)
    {
        b = pixel[0]; g = pixel[1]; r = pixel[2];
        if (!flatten) return;
        var alpha = pixel[3];
        if (alpha == 255) return;
        // Premultiplies by alpha with rounding. With alpha 128, a value of 200 becomes (25600 +
        // 127) / 255 = 100.
        b = (b * alpha + 127) / 255; g = (g * alpha + 127) / 255; r = (r * alpha + 127) / 255;
    }

    /// <summary>
    /// No clamp is needed here: the weights sum to 56284, so white maps to 219 + 16 = 235.
    /// </summary>
    private static byte Luma(int r, int g, int b) => (byte)(((YR * r + YG * g + YB * b + 32768) >> 16) + 16);
}
