using System.Drawing;

namespace GaldaVio.Windows;

/// <summary>
/// Live glass for one window. Only what other files use is built: the surface sizing rule, and the
/// pass the glass thread runs for each registered renderer. No window makes a renderer, so none
/// registers and the pass has nothing to draw.
/// </summary>
internal sealed class GlassWindowRenderer
{
    /// <summary>
    /// Capacity for a surface that must hold <paramref name="size"/>: a quarter more than asked,
    /// in steps of 64 pixels, never below the current capacity, so resizing a window by dragging
    /// reallocates only now and then.
    /// </summary>
    public static Size Grow(Size capacity, Size size)
    {
        static int Next(int current, int wanted) =>
            wanted <= current ? current : Math.Max(current, (wanted + wanted / 4 + 63) / 64 * 64);
        return new Size(Next(capacity.Width, size.Width), Next(capacity.Height, size.Height));
    }

    public void RenderIfNeeded()
    {
    }
}
