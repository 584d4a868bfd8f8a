using System.Runtime.InteropServices;

namespace GaldaVio.App;

/// <summary>
/// The window that was in front when a capture was asked for, read before any of GaldaVio Pro's
/// own surfaces (the tray menu, a picker) come up and take the foreground.
/// </summary>
internal static class ForegroundCaptureContext
{
    private static nint _window;

    /// <summary>The foreground window at the last request; zero before the first.</summary>
    public static nint Window => Volatile.Read(ref _window);

    public static void Capture() => Volatile.Write(ref _window, GetForegroundWindow());

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
