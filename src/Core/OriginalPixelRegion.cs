/*
 * Exposes read-only row views of a rectangle inside a captured frame's four-bytes-per-pixel
 * buffer, without copying.
 */
using System;

namespace GaldaVio.Core;

internal readonly record struct OriginalPixelRegion(
    OriginalCapture Original,
    ImagePixelRect Bounds)
{
    public int RowByteCount
    {
        get => checked(Bounds.Width * 4);
    }

    public ReadOnlySpan<byte> GetRowSpan(int row)
    {
        // The unsigned cast also rejects negative rows.
        if ((uint)row >= (uint)Bounds.Height)
        {
            throw new ArgumentOutOfRangeException(nameof(row));
        }

        int columns = Original.Frame.Width;
        // Example: with Left 2, Top 1, row 0 and frame width 10, the offset is (1*10+2)*4 = 48.
        int first = checked(((Bounds.Top + row) * columns + Bounds.Left) * 4);
        return Original.Frame.BgraPixels.Span.Slice(first, RowByteCount);
    }
}
