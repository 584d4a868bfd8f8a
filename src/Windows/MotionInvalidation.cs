namespace GaldaVio.Windows;

/// <summary>
/// Repaint requests from motion steps. A control without a handle, or already disposed, has nothing
/// to repaint, so the request is dropped.
/// </summary>
internal static class MotionInvalidation
{
    public static void Mark(Control control, Rectangle rectangle, bool invalidateChildren)
    {
        if (control is null || control.IsDisposed || !control.IsHandleCreated) return;
        if (rectangle.Width <= 0 || rectangle.Height <= 0) return;
        control.Invalidate(rectangle, invalidateChildren);
    }
}
