using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Opens the capture history window on its own UI thread. Only one is open at a time; a second
/// request while it is open brings nothing new up.
/// </summary>
internal static class CaptureHistoryHost
{
    private static int _open;

    public static void Show(AppPaths paths, AppSettings settings, Func<Task> settingsChanged)
    {
        if (Interlocked.Exchange(ref _open, 1) == 1) return;
        var thread = new Thread(() =>
        {
            try
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                using var form = new CaptureHistoryForm(paths, settings, settingsChanged);
                Application.Run(form);
            }
            catch (Exception exception) { UiWorkJournal.Report("capture-history", exception); }
            finally { Interlocked.Exchange(ref _open, 0); }
        })
        { IsBackground = true, Name = "GaldaVio Capture History" };
        // Windows Forms needs an STA thread for its message loop.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
