using System.Threading;

namespace GaldaVio.Windows;

/// <summary>
/// Shows the first-run welcome window on its own STA thread.
/// </summary>
internal static class WelcomeHost
{
    private static WelcomeForm? _open;
    private static int _asideCount;

    public static void Show(
        string? currentThemeId,
        GaldaVio.Core.EditorThemePreference appearance,
        Action<string?> finished)
    {
        Show(currentThemeId, appearance, [], null, finished);
    }

    /// <summary>True while the shown window is alive and its handle exists — i.e. user interaction
    /// would marshal into it.</summary>
    public static bool IsOpen
    {
        get
        {
            var open = Volatile.Read(ref _open);
            return open is not null && !open.IsDisposed && open.IsHandleCreated;
        }
    }

    public static void Show(
        string? currentThemeId,
        GaldaVio.Core.EditorThemePreference appearance,
        IReadOnlyList<(string Label, string Shortcut, string Rule)> hotkeys,
        Action<WelcomeBrandChoice>? brandChosen,
        Action<string?> finished)
    {
        ArgumentNullException.ThrowIfNull(finished);
        var thread = new Thread(() =>
        {
            var theme = currentThemeId;
            try
            {
                // Typography and the per-monitor DPI mode are set up before the welcome window
                // constructs any control, then the requested theme is activated.
                AppTypography.Initialize();
                System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
                GaldaVioThemeCatalog.Activate(theme, GaldaVioThemeCatalog.FontOverride);
                using var form = new WelcomeForm(theme, appearance, hotkeys, brandChosen);
                Volatile.Write(ref _open, form);
                try { form.ShowDialog(); }
                finally { Volatile.Write(ref _open, null); }
                theme = form.ChosenThemeId ?? theme;
            }
            catch (Exception welcomeEx)
            {
                // The UI still adopts the requested theme even when the welcome window fails to paint.
                UiWorkJournal.Report("welcome", welcomeEx);
            }
            // Runs on both the success and failure paths. If the window threw, the theme passed in
            // by the caller is reported unchanged.
            finished(theme);
        })
        {
            // As a background thread, an open welcome window does not keep the process alive at
            // exit.
            IsBackground = true,
            Name = "GaldaVio welcome",
        };
        // Windows Forms dialogs need a single-threaded apartment, which must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static async Task DismissForCaptureAsync()
    {
        var form = Volatile.Read(ref _open);
        if (form is null || form.IsDisposed || !form.IsHandleCreated)
        {
            return;
        }
        try
        {
            form.Invoke(() =>
            {
                form.Hide();
                // Setting DialogResult ends the ShowDialog loop on the welcome thread, so the
                // thread goes on to report the chosen theme through finished.
                form.DialogResult = System.Windows.Forms.DialogResult.OK;
            });
        }
        catch (InvalidOperationException)
        {
            return;
        }
        // The short pause lets the hide reach the screen before the capture surface takes over.
        await Task.Delay(120).ConfigureAwait(false);
    }

    /// <summary>Steps the onboarding window aside (hide without resolving its dialog) so a capture
    /// surface can take the screen, then pauses briefly for the hide to land. Calls nest: the
    /// window returns once every capture-era caller has completed.</summary>
    public static async Task StepAsideAsync()
    {
        var form = Volatile.Read(ref _open);
        if (form is null || form.IsDisposed || !form.IsHandleCreated)
        {
            return;
        }
        // The count is raised before marshalling. A matching ReturnFromCapture is still expected
        // if Invoke throws, and that call brings the count back down.
        Interlocked.Increment(ref _asideCount);
        try
        {
            form.Invoke(form.StepAside);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        await Task.Delay(120).ConfigureAwait(false);
    }

    /// <summary>Brings the stepped-aside window back once every capture-era caller has completed.
    /// Fire-and-forget; <paramref name="completedStep"/> is the id of the step that just succeeded,
    /// applied through the same marshalled call.</summary>
    public static void ReturnFromCapture(string? completedStep)
    {
        var form = Volatile.Read(ref _open);
        // Decrement first, so the count falls even when the window is already gone and the method
        // returns early. A count at or below zero marks the outermost return and is reset to 0, so
        // extra returns cannot push later nesting negative.
        var outermost = Interlocked.Decrement(ref _asideCount) <= 0;
        if (outermost)
        {
            Interlocked.Exchange(ref _asideCount, 0);
        }
        if (form is null || form.IsDisposed || !form.IsHandleCreated)
        {
            return;
        }
        try
        {
            form.BeginInvoke(() =>
            {
                // Only the outermost return shows the window again. Inner returns still apply
                // their completed step, so the window stays hidden until every nested caller has
                // returned.
                if (outermost)
                {
                    form.ReturnFromAside();
                }
                if (completedStep is not null) form.CompleteStep(completedStep);
            });
        }
        catch (InvalidOperationException)
        {
            // Window disposed in the meantime — nothing left to restore.
        }
    }
}
