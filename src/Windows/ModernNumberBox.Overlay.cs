namespace GaldaVio.Windows;

/// <summary>
/// Hands presses on an overlay drawn over the box (the editor's number roll) to the inner text
/// editor, so an overlay never swallows text-entry input.
/// </summary>
internal sealed partial class ModernNumberBox
{
    /// <summary>
    /// Returns the part of this box under point (x, y) of an overlay: the inner editor where it is
    /// shown under the point, otherwise the box itself (its padding).
    /// </summary>
    internal Control AdjacentControl(Control overlay, int x, int y)
    {
        var local = PointToClient(overlay.PointToScreen(new Point(x, y)));
        return _editorShown && _editor.Bounds.Contains(local) ? _editor : this;
    }

    /// <summary>
    /// Maps a press given in this box's client coordinates (an overlay lies on the box's bounds)
    /// to the point it enters the inner editor at. A press on the box's padding lands on the
    /// nearest edge of the text, as a click on the box itself does. The point is taken against
    /// the text bounds, where the editor stands once shown, even while it is parked.
    /// </summary>
    internal Point MapEntryPointFromSpinnerChild(Control child, MouseEventArgs eventArgs)
    {
        var local = new Point(eventArgs.X - TextBounds.Left, eventArgs.Y - TextBounds.Top);
        if (child == _editor)
        {
            return local;
        }

        local.X = Math.Clamp(local.X, 0, Math.Max(0, TextBounds.Width - 1));
        local.Y = Math.Clamp(local.Y, 0, Math.Max(0, TextBounds.Height - 1));
        return local;
    }

    /// <summary>
    /// Shows the editor and sends it the press at the given editor point, so the caret starts
    /// there. A box whose editor is already shown takes the press only when it is forced.
    /// </summary>
    internal void HandleSpinnerHotZoneMouseDown(Point editorPoint, bool forceSpinnerButtons)
    {
        if (!Enabled || (_editorShown && !forceSpinnerButtons))
        {
            return;
        }

        BeginEdit();
        // The lParam packs Y in the high word and X in the low word, as WM_LBUTTONDOWN expects.
        NativeMethods.SendMessage(_editor.Handle, WmLButtonDown,
            new IntPtr(MkLButton),
            new IntPtr((editorPoint.Y << 16) | (editorPoint.X & 0xffff)));
    }
}
