/*
 * Shows the camera preview dialog modally on a new background STA thread and exposes the result as
 * a task, so callers on any thread can await the options the user accepted.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>Runs the WinForms camera preview dialog on its own STA thread.</summary>
internal static class RecordingCameraPreviewHost
{
    public static Task<RecordingCameraOptions?> ShowAsync(RecordingCameraOptions options, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Checked on the caller's thread, so a disabled snapshot throws at once instead of
        // faulting the task.
        var normalized = options.Normalize();
        if (!normalized.Enabled)
            throw new ArgumentException("Camera preview requires an enabled camera option snapshot.", nameof(options));
        // Continuations run asynchronously, so awaiting code does not run on the dialog thread.
        TaskCompletionSource<RecordingCameraOptions?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread uiThread = new(() =>
        {
            try
            {
                using RecordingCameraPreviewForm form = new(normalized);
                using CancellationTokenRegistration registration = cancellation.Register(() =>
                {
                    try
                    {
                        // Cancellation closes the form on its own thread. Before the handle exists
                        // or after disposal there is nothing to close, and a race with handle
                        // teardown is ignored.
                        if (!form.IsDisposed && form.IsHandleCreated)
                            form.BeginInvoke(form.Close);
                    }
                    catch (InvalidOperationException) { }
                });
                form.ShowDialog();
                // Set after the dialog closes for any reason, cancellation included.
                completion.TrySetResult(form.AcceptedOptions);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        })
        {
            // A background thread does not keep the process alive if the dialog is still open at
            // exit.
            IsBackground = true,
            Name = "GaldaVio camera preview"
        };
        // WinForms dialogs need a single-threaded apartment, and it must be set before Start.
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
        return completion.Task;
    }
}
