using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal static partial class WindowEnumerator
{
    /// <summary>The window's title; empty when it has none or the window is gone.</summary>
    private static unsafe string ReadWindowText(IntPtr windowHandle)
    {
        var length = GetWindowTextLengthW(windowHandle);
        if (length <= 0) return string.Empty;
        // Capped so a hostile window cannot make the enumeration allocate without bound.
        var capacity = Math.Min(length, 4096) + 1;
        var buffer = capacity <= 512 ? stackalloc char[capacity] : new char[capacity];
        int copied;
        fixed (char* text = buffer)
        {
            copied = GetWindowTextW(windowHandle, text, capacity);
        }

        return copied <= 0 ? string.Empty : new string(buffer[..Math.Min(copied, capacity - 1)]);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowTextLengthW(IntPtr window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern unsafe int GetWindowTextW(IntPtr window, char* text, int capacity);
}
