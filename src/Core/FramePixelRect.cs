/*
 * Half-open pixel rectangle arithmetic for one captured frame: size, emptiness, point tests,
 * clipping and shifting, each returning a new value.
 */
namespace GaldaVio.Core;

/// <summary>
/// Half-open rectangle in the pixels of one captured frame: Right and Bottom are exclusive.
/// </summary>
internal readonly record struct FramePixelRect(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;

    /// <summary>
    /// Inverted rectangles, whose Width or Height would be negative, also count as empty.
    /// </summary>
    public bool IsEmpty => Right <= Left || Bottom <= Top;

    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

    public FramePixelRect Intersect(FramePixelRect other)
    {
        var left = Math.Max(Left, other.Left);
        var top = Math.Max(Top, other.Top);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);
        // With no overlap the result collapses to zero size at (left, top), so Width and Height
        // stay non-negative; for example, x spans [0,10) and [20,30) give left 20, right 10, so
        // the result is 20..20.
        return right <= left || bottom <= top
            ? new FramePixelRect(left, top, left, top)
            : new FramePixelRect(left, top, right, bottom);
    }

    public FramePixelRect Offset(int dx, int dy) => new(Left + dx, Top + dy, Right + dx, Bottom + dy);
}
