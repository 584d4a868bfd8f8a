using System.ComponentModel;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// The editor's drawing surface. The form paints it and handles its pointer events; the canvas
/// itself only paints double-buffered, takes keyboard focus, and keeps Tab and the arrow keys
/// (which move between and nudge objects) for itself while <see cref="WantsTab"/> says so.
/// </summary>
internal sealed class EditorCanvas : Control
{
    public EditorCanvas()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        DoubleBuffered = true;
    }

    /// <summary>Asked with true for Tab and false for Shift+Tab: true keeps the key on the canvas.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<bool, bool>? WantsTab { get; set; }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        Keys modifiers = keyData & Keys.Modifiers;
        if (key == Keys.Tab && (modifiers & (Keys.Control | Keys.Alt)) == 0)
        {
            return WantsTab?.Invoke((modifiers & Keys.Shift) == 0) ?? false;
        }

        if (key is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
        {
            return true;
        }

        return base.IsInputKey(keyData);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (!Focused && CanFocus)
        {
            Focus();
        }

        base.OnMouseDown(e);
    }
}
