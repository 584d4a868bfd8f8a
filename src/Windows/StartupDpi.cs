using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal static class StartupDpi
{
    /// <summary>
    /// The awareness value GetAwarenessFromDpiAwarenessContext returns for per-monitor awareness.
    /// </summary>
    private const int PerMonitorDpiAwareness = 2;

    public static void EnsurePerMonitorV2()
    {
        var setAccepted = NativeMethods.SetProcessDpiAwarenessContext(
            NativeMethods.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);

        // A host or Windows manifest may already have established this mode
        // before Main runs. Treat that as the expected state, not a fatal
        // condition; the read below still confirms the actual thread context.
        var awareness = NativeMethods.GetAwarenessFromDpiAwarenessContext(
            NativeMethods.GetThreadDpiAwarenessContext());
        // The call fails when awareness was already set, so a failure is an error only if the
        // current mode is also wrong.
        if (!setAccepted && awareness != PerMonitorDpiAwareness)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "GaldaVio Pro could not establish Per-Monitor DPI Awareness v2 before startup.");
        }

        // Even a successful set must leave the thread per-monitor aware; startup refuses to go on
        // otherwise.
        if (awareness != PerMonitorDpiAwareness)
        {
            throw new InvalidOperationException(
                "GaldaVio Pro startup continued without Per-Monitor DPI Awareness v2.");
        }
    }
}
