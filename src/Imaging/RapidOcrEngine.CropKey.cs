using System.Buffers.Binary;
using System.Security.Cryptography;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal sealed partial class RapidOcrEngine
{
    private readonly partial record struct CropKey
    {
        /// <summary>The key of a box's pixels: its size and the first 128 bits of the SHA-256 of
        /// its BGRA rows, so an unchanged line keys the same wherever it sits in the frame.</summary>
        public static CropKey Of(BgraFrame frame, ImagePixelRect box)
        {
            var left = Math.Clamp(box.Left, 0, frame.Width);
            var top = Math.Clamp(box.Top, 0, frame.Height);
            var right = Math.Clamp(box.Right, left, frame.Width);
            var bottom = Math.Clamp(box.Bottom, top, frame.Height);
            var width = right - left;
            var height = bottom - top;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var pixels = frame.BgraPixels.Span;
            for (var y = top; y < bottom; y++)
            {
                hash.AppendData(pixels.Slice((y * frame.Width + left) * 4, width * 4));
            }

            Span<byte> digest = stackalloc byte[32];
            hash.GetHashAndReset(digest);
            return new CropKey(width, height, BinaryPrimitives.ReadUInt128LittleEndian(digest));
        }
    }
}
