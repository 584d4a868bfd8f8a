/*
 * Converts 32-bit pixels between premultiplied and straight color, with alpha in the top byte and
 * blue in the lowest, and flattens pixels to opaque. UnpremultiplyRow replaces per-pixel division
 * with a reciprocal table. The compositor premultiplies a straight stage, lays a premultiplied
 * layer over it, and then unpremultiplies each output row. The copy helpers either force alpha to
 * 255 or blend straight color over black.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GaldaVio.Imaging;

internal static class RecordingAlpha
{
    /// <summary>
    /// Entry a holds ceil(2^32 / a), so a multiply and a 32-bit shift replace division by a; entry
    /// 0 stays zero and is never read, because alpha 0 is handled before the lookup.
    /// </summary>
    private static readonly uint[] Reciprocal = BuildReciprocal();

    private static uint[] BuildReciprocal()
    {
        var values = new uint[256];
        for (var alpha = 1; alpha < values.Length; alpha++)
            values[alpha] = (uint)(((1UL << 32) + (uint)alpha - 1) / (uint)alpha);
        return values;
    }

    public static void UnpremultiplyRow(Span<byte> row)
    {
        var pixels = MemoryMarshal.Cast<byte, uint>(row);
        for (var index = 0; index < pixels.Length; index++)
        {
            var pixel = pixels[index];
            var alpha = pixel >> 24;
            // Opaque pixels are already straight color, so they are left untouched.
            if (alpha == 255)
                continue;
            // A fully transparent pixel has no recoverable color and becomes all-zero.
            if (alpha == 0)
            {
                pixels[index] = 0;
                continue;
            }

            var reciprocal = Reciprocal[alpha];
            var half = alpha >> 1;
            // Computes channel * 255 / alpha with rounding; for alpha 128 and channel 64,
            // (64*255+64) * 2^25 >> 32 gives 128.
            var bgraBlue = Divide(((pixel & 0xff) * 255 + half), reciprocal);
            var bgraGreen = Divide((((pixel >> 8) & 0xff) * 255 + half), reciprocal);
            var bgraRed = Divide((((pixel >> 16) & 0xff) * 255 + half), reciprocal);
            pixels[index] = alpha << 24 | bgraRed << 16 | bgraGreen << 8 | bgraBlue;
        }
    }

    /// <summary>
    /// The clamp keeps a channel larger than its alpha from spilling past 8 bits into the
    /// neighbouring byte.
    /// </summary>
    private static uint Divide(uint numerator, uint reciprocal)
        => (uint)Math.Min(255UL, ((ulong)numerator * reciprocal) >> 32);

    /// <summary>
    /// length is in bytes and must fit both arrays; bytes past the last multiple of four are not
    /// copied.
    /// </summary>
    public static void CopyForceOpaque(byte[] source, byte[] destination, int length)
    {
        var source32 = MemoryMarshal.Cast<byte, uint>(source.AsSpan(0, length));
        var destination32 = MemoryMarshal.Cast<byte, uint>(destination.AsSpan(0, length));
        var opaque = new System.Numerics.Vector<uint>(0xff000000);
        var index = 0;
        // The vector loop ORs full alpha into Vector<uint>.Count pixels per step, and the scalar
        // loop handles the remainder.
        for (; index <= source32.Length - System.Numerics.Vector<uint>.Count; index += System.Numerics.Vector<uint>.Count)
            (new System.Numerics.Vector<uint>(source32.Slice(index)) | opaque).CopyTo(destination32.Slice(index));
        for (; index < source32.Length; index++) destination32[index] = source32[index] | 0xff000000;
    }

    public static void CopyFlattenOverBlack(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        // Source is trimmed to the destination's length, so it must be at least that long, and the
        // destination sets the pixel count.
        var source32 = MemoryMarshal.Cast<byte, uint>(source[..destination.Length]);
        var destination32 = MemoryMarshal.Cast<byte, uint>(destination);
        for (var index = 0; index < source32.Length; index++)
        {
            var pixel = source32[index];
            var alpha = pixel >> 24;
            if (alpha == 255)
            {
                destination32[index] = pixel;
                continue;
            }

            if (alpha == 0)
            {
                destination32[index] = 0xff000000;
                continue;
            }

            // Scales straight color by alpha with rounding; for example, red 200 at alpha 128
            // gives (25600+127)/255 = 100.
            var blue = (((pixel & 0xff) * alpha + 127) / 255);
            var green = ((((pixel >> 8) & 0xff) * alpha + 127) / 255);
            var red = ((((pixel >> 16) & 0xff) * alpha + 127) / 255);
            destination32[index] = 0xff000000 | red << 16 | green << 8 | blue;
        }
    }

    /// <summary>
    /// Composites a premultiplied BGRA layer over a straight (unpremultiplied) BGRA stage:
    /// the stage is premultiplied by its own alpha, the layer is laid over it with OVER,
    /// and each destination row is then unpremultiplied back to straight color.
    /// </summary>
    public static void CompositePremultipliedOverStraight(byte[] premultiplied, byte[] straightStage, byte[] destination, int width, int height, int stride, int stageStride)
    {
        for (var row = 0; row < height; row++)
        {
            // Layer and destination rows share stride, while stage rows use stageStride.
            var layerRow = MemoryMarshal.Cast<byte, uint>(premultiplied.AsSpan(row * stride, width * 4));
            var stageRow = MemoryMarshal.Cast<byte, uint>(straightStage.AsSpan(row * stageStride, width * 4));
            var destinationRow = MemoryMarshal.Cast<byte, uint>(destination.AsSpan(row * stride, width * 4));
            for (var column = 0; column < width; column++)
            {
                var layer = layerRow[column];
                var range = layer >> 24;
                // An opaque layer hides the stage completely, so it is copied without blending.
                if (range == 255) { destinationRow[column] = layer; continue; }
                var stage = stageRow[column];
                var shadow = stage >> 24;
                var complement = 255 - range;
                var stageBlue = (((stage & 0xff) * shadow + 127) / 255);
                var stageGreen = ((((stage >> 8) & 0xff) * shadow + 127) / 255);
                var stageRed = ((((stage >> 16) & 0xff) * shadow + 127) / 255);
                // Alpha and each channel follow OVER: the layer value plus the stage value times
                // (255 - range)/255, clamped to 255 so rounding cannot overflow.
                var outAlpha = range + (shadow * complement + 127) / 255;
                var outBlue = Math.Min(255, (layer & 0xff) + ((stageBlue * complement + 127) / 255));
                var outGreen = Math.Min(255, ((layer >> 8) & 0xff) + ((stageGreen * complement + 127) / 255));
                var outRed = Math.Min(255, ((layer >> 16) & 0xff) + ((stageRed * complement + 127) / 255));
                destinationRow[column] = Math.Min(255, outAlpha) << 24 | outRed << 16 | outGreen << 8 | outBlue;
            }
            // Unpremultiplies the finished row so that destination holds straight color, like the
            // stage.
            UnpremultiplyRow(destination.AsSpan(row * stride, width * 4));
        }
    }
}
