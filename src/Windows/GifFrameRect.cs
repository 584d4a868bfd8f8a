namespace GaldaVio.Windows;

/// <summary>
/// Pixel rectangle of one GIF frame on the logical screen; Right and Bottom are exclusive.
/// </summary>
internal readonly record struct GifFrameRect(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;

    public int Bottom => Top + Height;

    public bool IsEmpty => Width <= 0 || Height <= 0;
}
