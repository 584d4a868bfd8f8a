using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// The editor's layer list: a flow panel with double-buffered painting, so rows dragged,
/// hovered or rebuilt repaint without flicker.
/// </summary>
internal sealed class EditorBufferedFlowLayoutPanel : FlowLayoutPanel
{
    public EditorBufferedFlowLayoutPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
    }
}
