/*
 * Locates the desktop's icon list view by walking shell windows, and shows, hides, toggles or
 * reads its visibility through ShowWindow and IsWindowVisible. Each public call searches for the
 * view afresh and reports failure when it cannot be found. HideTemporarily hides the view and
 * returns a lease that remembers the earlier state; disposing the lease applies that state once.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Finds the desktop icon list view and shows or hides it. A lease hides the
/// view temporarily and puts back its earlier state when disposed.
/// </summary>
internal static class DesktopIconVisibilityController
{
    /// <summary>
    /// ShowWindow command values for SW_HIDE and SW_SHOW.
    /// </summary>
    private const int SwHide = 0;
    private const int SwShow = 5;

    public static DesktopIconVisibilityLease HideTemporarily()
    {
        var view = FindDesktopListView();
        if (view == IntPtr.Zero)
        {
            return DesktopIconVisibilityLease.Empty;
        }

        // Records the state to restore; an already hidden view is left alone, and its lease hides
        // it again on dispose, which keeps it hidden.
        var restoreVisible = NativeMethods.IsWindowVisible(view);
        if (restoreVisible)
        {
            NativeMethods.ShowWindow(view, SwHide);
        }

        return new DesktopIconVisibilityLease(view, restoreVisible);
    }

    public static bool TrySetVisible(bool visible)
    {
        var view = FindDesktopListView();
        if (view == IntPtr.Zero)
        {
            return false;
        }

        NativeMethods.ShowWindow(view, visible ? SwShow : SwHide);
        // Reports success only when the view's visibility afterwards matches the request.
        return NativeMethods.IsWindowVisible(view) == visible;
    }

    public static bool TryToggle(out bool visible)
    {
        var view = FindDesktopListView();
        if (view == IntPtr.Zero)
        {
            visible = false;
            return false;
        }

        visible = !NativeMethods.IsWindowVisible(view);
        NativeMethods.ShowWindow(view, visible ? SwShow : SwHide);
        // Reads the state back so the out value reflects what the window actually shows, not just
        // what was asked for.
        visible = NativeMethods.IsWindowVisible(view);
        return true;
    }

    public static bool TryGetVisible(out bool visible)
    {
        var view = FindDesktopListView();
        if (view == IntPtr.Zero)
        {
            visible = false;
            return false;
        }

        visible = NativeMethods.IsWindowVisible(view);
        return true;
    }

    private static IntPtr FindDesktopListView()
    {
        var progman = NativeMethods.FindWindow("Progman", null);
        var defView = progman == IntPtr.Zero
            ? IntPtr.Zero
            : NativeMethods.FindWindowEx(
                progman,
                IntPtr.Zero,
                "SHELLDLL_DefView",
                null);
        // When Progman does not host it, scans top-level WorkerW windows in order, passing the
        // previous one as the start point, and stops at the first that hosts SHELLDLL_DefView or
        // when none are left.
        if (defView == IntPtr.Zero)
        {
            var worker = IntPtr.Zero;
            while (true)
            {
                worker = NativeMethods.FindWindowEx(
                    IntPtr.Zero,
                    worker,
                    "WorkerW",
                    null);
                if (worker == IntPtr.Zero)
                {
                    break;
                }

                defView = NativeMethods.FindWindowEx(
                    worker,
                    IntPtr.Zero,
                    "SHELLDLL_DefView",
                    null);
                if (defView != IntPtr.Zero)
                {
                    break;
                }
            }
        }

        // The icon view is the SysListView32 child titled FolderView; a zero handle from any
        // earlier step yields zero.
        return defView == IntPtr.Zero
            ? IntPtr.Zero
            : NativeMethods.FindWindowEx(
                defView,
                IntPtr.Zero,
                "SysListView32",
                "FolderView");
    }
}

internal sealed class DesktopIconVisibilityLease : IDisposable
{
    private nint _view;
    private readonly bool _restoreVisible;

    internal DesktopIconVisibilityLease(
        nint view,
        bool restoreVisible)
    {
        _view = view;
        _restoreVisible = restoreVisible;
    }

    public static DesktopIconVisibilityLease Empty { get; } = new(
        IntPtr.Zero,
        false);

    public void Dispose()
    {
        // Swapping the handle to zero makes the restore run at most once, even when Dispose is
        // called repeatedly or concurrently; the Empty lease starts at zero and does nothing.
        var view = Interlocked.Exchange(
            ref _view,
            IntPtr.Zero);
        if (view == IntPtr.Zero)
        {
            return;
        }

        NativeMethods.ShowWindow(
            view,
            _restoreVisible ? 5 : 0);
    }
}
