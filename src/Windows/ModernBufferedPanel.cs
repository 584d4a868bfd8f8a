
/*
 * A panel that paints double-buffered, does all its painting in WM_PAINT, and repaints whenever it
 * is resized.
 */
namespace GaldaVio.Windows;

internal sealed class ModernBufferedPanel : Panel
{
    public ModernBufferedPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }
}
