using System.Drawing;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// The inspector panel's slide: a composition sprite holding a snapshot of the panel that moves
/// in from (or out to) the form's right edge while the real panel's layout changes under it.
/// The sprite owns the snapshot; without composition no slide is made and the panel just
/// switches.
/// </summary>
internal sealed class EditorInspectorSlide : IDisposable
{
    private readonly CompositionSprite _sprite;
    private readonly Bitmap _snapshot;
    private readonly float _travel;
    private bool _disposed;

    private EditorInspectorSlide(CompositionSprite sprite, Bitmap snapshot, float travel)
    {
        _sprite = sprite;
        _snapshot = snapshot;
        _travel = travel;
    }

    /// <summary>
    /// Takes ownership of <paramref name="snapshot"/>: it is disposed here when no sprite can be
    /// made, else with the slide.
    /// </summary>
    public static EditorInspectorSlide? TryCreate(Form owner, Bitmap snapshot, Rectangle panelBounds, float reveal)
    {
        if (owner.IsDisposed || panelBounds.Width <= 0 || panelBounds.Height <= 0)
        {
            snapshot.Dispose();
            return null;
        }

        CompositionSprite? sprite = null;
        try
        {
            sprite = CompositionSprites.Create(owner, panelBounds,
                graphics => graphics.DrawImage(snapshot, new Rectangle(Point.Empty, panelBounds.Size)));
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("inspector-slide", exception);
        }

        if (sprite is null)
        {
            snapshot.Dispose();
            return null;
        }

        // The panel slides by its own width plus the gap to the form's right edge.
        float travel = Math.Max(panelBounds.Width, owner.ClientSize.Width - panelBounds.Left);
        var slide = new EditorInspectorSlide(sprite, snapshot, travel);
        slide.SetReveal(reveal);
        return slide;
    }

    /// <summary>Places the sprite for a reveal between 0 (off the right edge) and 1 (in place).</summary>
    public void SetReveal(float reveal)
    {
        if (_disposed)
        {
            return;
        }

        float amount = Math.Clamp(reveal, 0f, 1f);
        _sprite.AnimateOffset(new PointF((1f - amount) * _travel, 0f), 0);
        _sprite.AnimateOpacity(amount <= 0f ? 0f : 1f, 0);
    }

    /// <summary>Paints whatever the control and its children have waiting to be painted, now.</summary>
    public static void PaintPending(Control control)
    {
        if (control.IsDisposed || !control.IsHandleCreated)
        {
            return;
        }

        control.Update();
        foreach (Control child in control.Controls)
        {
            if (child.Visible)
            {
                PaintPending(child);
            }
        }
    }

    /// <summary>Repaints the whole control and its children at once.</summary>
    public static void PaintNow(Control control)
    {
        if (control.IsDisposed || !control.IsHandleCreated)
        {
            return;
        }

        control.Invalidate(true);
        PaintPending(control);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _sprite.Dispose();
        _snapshot.Dispose();
    }
}
