using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal static class AreaPickerWindowIcons
{
    private const uint WM_GETICON = 0x7F;
    /// <summary>
    /// Per-window icon requests fall back to class icons when the window returns none.
    /// </summary>
    private const int ICON_SMALL2 = 2;
    private const int ICON_BIG = 1;
    private const int GCLP_HICON = -14;
    private const int GCLP_HICONSM = -34;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const uint SMTO_ERRORONEXIT = 0x0020;

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    private static extern nint SendMessageTimeout(nint window, uint message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);

    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
    private static extern nint GetClassLongPtr(nint window, int index);

    public static Bitmap Load(nint window)
    {
        if (window == 0) return null;

        // Ask for the large icon, then the registered class icon, before falling back to the
        // small icons.
        var icon = Ask(window, ICON_BIG);
        icon = icon != 0 ? icon : GetClassLongPtr(window, GCLP_HICON);
        icon = icon != 0 ? icon : Ask(window, ICON_SMALL2);
        icon = icon != 0 ? icon : GetClassLongPtr(window, GCLP_HICONSM);
        if (icon == 0) return null;

        try
        {
            // FromHandle borrows the HICON, so disposing the wrapper leaves the window's icon alone.
            using var source = Icon.FromHandle(icon);
            // ToBitmap copies the pixels, so the returned bitmap stays valid after the wrapper is
            // disposed.
            return source.ToBitmap();
        }
        catch (Exception exception) when (exception is ArgumentException or ExternalException)
        {
            return null;
        }
    }

    // A window that no longer answers must not stall the picker.
    private static nint Ask(nint window, int kind)
    {
        // The timeout is 40 milliseconds per request; a failed or timed-out send counts as no
        // icon.
        return SendMessageTimeout(window, WM_GETICON, kind, 0, SMTO_ABORTIFHUNG | SMTO_ERRORONEXIT, 40, out var result) != 0
            ? result
            : 0;
    }
}
