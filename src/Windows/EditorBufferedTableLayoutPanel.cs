using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// The editor's grid panels (the window root, the centre workspace) with double-buffered
/// painting, so resizing the window repaints the cells once instead of flickering.
/// </summary>
internal sealed class EditorBufferedTableLayoutPanel : TableLayoutPanel
{
    public EditorBufferedTableLayoutPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        DoubleBuffered = true;
    }
}
