namespace GaldaVio.Core;

/// <summary>
/// Half-open rectangle in one monitor's physical pixels, relative to that monitor's top-left.
/// </summary>
internal readonly record struct MonitorPhysicalRect(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;

    public bool IsEmpty => Right <= Left || Bottom <= Top;
}
