/*
 * Shows a save dialog for a ZIP name stamped with the local time, exports the diagnostics bundle
 * there on a thread-pool task, and reports the result in a themed dialog. A failed export with one
 * of the recognised exception types offers Retry, which repeats the export to the same path until
 * it succeeds or the user cancels. Both entry points hand the task to UiWorkJournal under one tag;
 * the ownerless one first routes the work through StaUiDispatcher.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Asks the user for a destination and exports a diagnostics archive there,
/// offering a retry when the export fails.
/// </summary>
internal static class DiagnosticsExportHost
{
    public static void Show(AppPaths paths, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(settings);
        // The theme preference is read here, before the work is queued, and passed on as a value.
        var themePreference = settings.EditorTheme;
        UiWorkJournal.ObserveAsync(
            StaUiDispatcher.RunAsync(
                () => RunAsync(
                    paths,
                    themePreference,
                    null)),
            "diagnostics-export");
    }

    public static void Show(
        IWin32Window owner,
        AppPaths paths,
        AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(settings);
        UiWorkJournal.ObserveAsync(
            RunAsync(paths, settings.EditorTheme, owner),
            "diagnostics-export");
    }

    private static async Task<bool> RunAsync(
        AppPaths paths,
        EditorThemePreference themePreference,
        IWin32Window? owner)
    {
        // Only the ownerless path sets the DPI mode, and it does so before any of its windows are
        // created.
        if (owner is null)
        {
            Application.SetHighDpiMode(
                HighDpiMode.PerMonitorV2);
        }
        var theme = EditorThemePalette.Resolve(
            themePreference);
        using var dialog = new SaveFileDialog
        {
            AutoUpgradeEnabled = true,
            Title =
                "Export GaldaVio Pro diagnostics",
            Filter =
                "ZIP archive (*.zip)|*.zip",
            DefaultExt = "zip",
            AddExtension = true,
            OverwritePrompt = true,
            FileName =
                $"GaldaVio-Pro-Diagnostics-" +
                $"{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        if ((owner is null
                ? dialog.ShowDialog()
                : dialog.ShowDialog(owner)) !=
            DialogResult.OK)
        {
            return false;
        }

        while (true)
        {
            try
            {
                // A fresh motion-policy snapshot is taken on every attempt, including retries.
                var policy =
                    MotionPolicy.DiagnosticsSnapshot();
                // The export runs off the calling thread, and the dialog's chosen path is reused
                // unchanged on each retry.
                await Task.Run(() =>
                    GaldaVio.Diagnostics.
                        DiagnosticsSupportBundle.
                        Export(
                            paths,
                            dialog.FileName,
                            policy));
                // If the owner form was closed while exporting, the success dialog is skipped and
                // false is returned.
                if (owner is Control control &&
                    control.IsDisposed)
                {
                    return false;
                }
                AppDialog.Show(
                    owner,
                    theme,
                    "Diagnostics exported",
                    "Diagnostics exported to:\n" +
                    dialog.FileName);
                return true;
            }
            catch (Exception ex) when (
                ex is IOException or
                UnauthorizedAccessException or
                InvalidOperationException or
                ArgumentException)
            {
                // Any other exception type escapes the loop and faults the returned task; here
                // only Retry loops again, and every other answer ends with false.
                if (AppDialog.Show(
                        owner,
                        theme,
                        "Diagnostics export failed",
                        ex.Message +
                        "\n\nRetry with the same destination?",
                        MessageBoxButtons.RetryCancel,
                        AppDialogKind.Warning) !=
                    DialogResult.Retry)
                {
                    return false;
                }
            }
        }
    }
}
