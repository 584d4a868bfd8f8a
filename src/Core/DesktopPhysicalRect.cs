namespace GaldaVio.Core;

/// <summary>
/// Half-open rectangle in physical pixels on the combined desktop: Right and Bottom are exclusive,
/// and monitors left of or above the primary give negative coordinates.
/// </summary>
internal readonly record struct DesktopPhysicalRect(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;

    /// <summary>
    /// Inverted rectangles count as empty too.
    /// </summary>
    public bool IsEmpty => Right <= Left || Bottom <= Top;

    /// <summary>
    /// The overlap of both rectangles; when they do not overlap the result is empty (zero size at
    /// the clamped corner), never inverted.
    /// </summary>
    public DesktopPhysicalRect Intersect(DesktopPhysicalRect other)
    {
        var left = Math.Max(Left, other.Left);
        var top = Math.Max(Top, other.Top);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);
        return right <= left || bottom <= top
            ? new DesktopPhysicalRect(left, top, left, top)
            : new DesktopPhysicalRect(left, top, right, bottom);
    }

    public bool IntersectsWith(DesktopPhysicalRect other) =>
        Left < other.Right && other.Left < Right && Top < other.Bottom && other.Top < Bottom;

    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

    public bool Contains(DesktopPhysicalPoint point) => Contains(point.X, point.Y);

    public bool Contains(DesktopPhysicalRect other) =>
        other.Left >= Left && other.Top >= Top && other.Right <= Right && other.Bottom <= Bottom;

    /// <summary>
    /// The smallest rectangle holding both; an empty side is ignored.
    /// </summary>
    public DesktopPhysicalRect Union(DesktopPhysicalRect other)
    {
        if (other.IsEmpty)
        {
            return this;
        }

        if (IsEmpty)
        {
            return other;
        }

        return new DesktopPhysicalRect(
            Math.Min(Left, other.Left),
            Math.Min(Top, other.Top),
            Math.Max(Right, other.Right),
            Math.Max(Bottom, other.Bottom));
    }

    public DesktopPhysicalRect Offset(int dx, int dy) => new(Left + dx, Top + dy, Right + dx, Bottom + dy);

    /// <summary>
    /// Grows each side outwards by the given amount; negative values shrink it.
    /// </summary>
    public DesktopPhysicalRect Inflate(int dx, int dy) => new(Left - dx, Top - dy, Right + dx, Bottom + dy);

    public override string ToString() => $"{Left},{Top},{Right},{Bottom} ({Width}×{Height})";
}
