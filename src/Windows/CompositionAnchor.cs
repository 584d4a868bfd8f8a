namespace GaldaVio.Windows;

// Keeps a composition sprite placed over its anchor control: any move, resize, visibility or
// parent change of the anchor or one of its ancestors asks the sprite to place itself again, and
// the anchor's disposal or handle loss disposes the sprite.
internal sealed class CompositionAnchor : IDisposable
{
    private readonly Control _anchor;
    private readonly Action _reanchor;
    private readonly Action _dispose;
    private readonly List<Control> _watched = [];
    private bool _disposed;

    public CompositionAnchor(Control anchor, Action reanchor, Action dispose)
    {
        _anchor = anchor ?? throw new ArgumentNullException(nameof(anchor));
        _reanchor = reanchor ?? throw new ArgumentNullException(nameof(reanchor));
        _dispose = dispose ?? throw new ArgumentNullException(nameof(dispose));
        _anchor.Disposed += AnchorGone;
        _anchor.HandleDestroyed += AnchorGone;
        Watch();
    }

    /// <summary>
    /// Where a sprite covering <paramref name="bounds"/> (in the anchor's coordinates) goes in the
    /// form's client area, the part of it the anchor's ancestors leave visible (relative to the
    /// bounds' origin), and whether it is shown at all (every control up to the form visible, and
    /// something left unclipped).
    /// </summary>
    public static (PointF Origin, RectangleF Clip, bool Shown) Placement(Control anchor, RectangleF bounds)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        bool shown = true;
        var offset = PointF.Empty;
        RectangleF visible = bounds;
        for (Control? current = anchor; current is not null; current = current.Parent)
        {
            shown &= current.Visible;
            if (current is Form) break;
            // Into the parent's client coordinates, then clipped to what the parent shows.
            offset = new PointF(offset.X + current.Left, offset.Y + current.Top);
            visible.Offset(current.Left, current.Top);
            if (current.Parent is { } parent)
                visible = RectangleF.Intersect(visible, new RectangleF(PointF.Empty, parent.ClientSize));
        }
        var origin = new PointF(offset.X + bounds.X, offset.Y + bounds.Y);
        // Back into sprite coordinates: relative to the bounds' own origin.
        visible.Offset(-origin.X, -origin.Y);
        shown &= visible.Width > 0 && visible.Height > 0;
        return (origin, visible, shown);
    }

    private void Watch()
    {
        Unwatch();
        for (Control? current = _anchor; current is not null; current = current.Parent)
        {
            current.LocationChanged += Changed;
            current.SizeChanged += Changed;
            current.VisibleChanged += Changed;
            current.ParentChanged += ParentChanged;
            _watched.Add(current);
            if (current is Form) break;
        }
    }

    private void Unwatch()
    {
        foreach (Control control in _watched)
        {
            control.LocationChanged -= Changed;
            control.SizeChanged -= Changed;
            control.VisibleChanged -= Changed;
            control.ParentChanged -= ParentChanged;
        }
        _watched.Clear();
    }

    private void Changed(object? sender, EventArgs eventArgs)
    {
        if (!_disposed) _reanchor();
    }

    private void ParentChanged(object? sender, EventArgs eventArgs)
    {
        if (_disposed) return;
        // A new ancestor chain is watched from now on; the sprite decides whether it can follow.
        Watch();
        _reanchor();
    }

    private void AnchorGone(object? sender, EventArgs eventArgs)
    {
        if (_disposed) return;
        _dispose();
        Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Unwatch();
        _anchor.Disposed -= AnchorGone;
        _anchor.HandleDestroyed -= AnchorGone;
    }
}
