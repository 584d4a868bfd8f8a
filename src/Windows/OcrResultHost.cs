/*
 * Shows OCR user interface on dedicated background threads set to a single-threaded apartment,
 * which Windows Forms requires. Show starts a result form with its own message loop and returns at
 * once. PickImageFileAsync shows a file dialog on such a thread and hands back the chosen path,
 * null on cancel, or the exception through a task.
 */
using GaldaVio.Core;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Shows the OCR result form and the image file picker, each on its own
/// background STA thread with its own message loop.
/// </summary>
internal static class OcrResultHost
{
    public static void Show(OcrWorkflowResult result, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(settings);
        // The window is skipped only when all four hold: the text did not succeed, the text is
        // blank, and there are no codes and no links.
        if (!result.IsSuccessfulText &&
            string.IsNullOrWhiteSpace(result.Text) &&
            result.RecognizedCodes.Count == 0 &&
            result.DetectedLinks.Count == 0)
        {
            return;
        }

        var thread = new Thread(() =>
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            using var form = new OcrResultForm(result, settings);
            Application.Run(form);
        })
        {
            // A background thread, so an open result window does not keep the process running when
            // it exits.
            IsBackground = true,
            Name = "GaldaVio OCR Result",
        };
        // The apartment state has to be set before Start, because it cannot be changed once the
        // thread is running.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static Task<string?> PickImageFileAsync()
    {
        // RunContinuationsAsynchronously keeps the code awaiting this task from running on the
        // dialog thread when the result is set.
        var completion = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                using var dialog = new OpenFileDialog
                {
                    AutoUpgradeEnabled = true,
                    Title = "OCR an image file",
                    Filter = "Images (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp",
                    CheckFileExists = true,
                    Multiselect = false,
                };
                // A dialog that is cancelled or closed yields null rather than an exception.
                completion.TrySetResult(
                    dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null);
            }
            catch (Exception exception)
            {
                // Any failure on the dialog thread is passed to the awaiting caller instead of
                // ending the thread unobserved.
                completion.TrySetException(exception);
            }
        })
        {
            IsBackground = true,
            Name = "GaldaVio OCR File Picker",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
