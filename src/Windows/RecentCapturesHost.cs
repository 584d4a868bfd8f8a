/*
 * Opens the recent-captures window on its own background STA thread with its own message loop, and
 * allows only one window at a time.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static class RecentCapturesHost
{
    private static int _open;

    public static void Show(AppPaths paths, AppSettings settings)
    {
        // The flag is cleared in finally, whether the form closes or throws, so the window can be
        // opened again.
        if (Interlocked.Exchange(ref _open, 1) == 1) return;
        var thread = new Thread(() =>
        {
            try
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                using var form = new RecentCapturesForm(paths, settings);
                Application.Run(form);
            }
            catch (Exception exception) { UiWorkJournal.Report("recent-captures", exception); }
            finally { Interlocked.Exchange(ref _open, 0); }
        })
        { IsBackground = true, Name = "GaldaVio Recent Captures" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
