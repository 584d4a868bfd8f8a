/*
 * Integer pixel rectangle stored as edges, with its size taken from edge differences.
 */
namespace GaldaVio.Core;

internal readonly record struct ImagePixelRect(int Left, int Top, int Right, int Bottom)
{
    /// <summary>
    /// Overflowing differences throw OverflowException, and inverted edges give negative sizes.
    /// </summary>
    public int Width => checked(Right - Left);
    public int Height => checked(Bottom - Top);
    public bool IsEmpty => Right <= Left || Bottom <= Top;

    public static ImagePixelRect WholeFrame(IPixelFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return new ImagePixelRect(0, 0, frame.Width, frame.Height);
    }
}
