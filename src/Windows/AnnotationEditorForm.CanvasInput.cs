using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    private const int MouseKeyControl = 0x0008;

    /// <summary>Ctrl, the canvas pan modifier (Ctrl+drag pans), is held in a mouse message's key state.</summary>
    private static bool CanvasPanModifierHeld(ref Message m) => (m.WParam & MouseKeyControl) != 0;

    /// <summary>
    /// While the 3D framing is active a plain pointer move belongs to the framing and is kept
    /// from the canvas's hover handling; with Ctrl held it goes on, so the canvas can pan.
    /// </summary>
    private static bool DefaultPreviewMouseMessage(ref Message m) => !CanvasPanModifierHeld(ref m);
}
