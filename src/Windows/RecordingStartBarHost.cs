using GaldaVio.Core;

namespace GaldaVio.Windows;

// The choices behind the capture bar's pickers, as immutable records.
sealed record RecordingStartAudio(
    bool Microphone,
    string? MicrophoneDeviceId,
    bool SystemAudio,
    bool AppOnly,
    string? App);

sealed record RecordingStartChoice(
    RecordingSourceKind Source,
    RecordingStartAudio Audio,
    int FrameRate,
    RecordingQualityPreset Quality,
    RecordingWebcamOptions Camera);

// Runs the floating capture bar on its own STA thread with its own message pump.
static class RecordingStartBarHost
{
    /// <summary>
    /// 1 while a bar is open; swapped atomically so only one bar can be shown at a time.
    /// </summary>
    static int s_open;

    // Resolves with the chosen settings, or null when the capture did not start
    // (closed, or another bar was already open).
    public static Task<RecordingStartChoice?> ShowAsync(
        EditorThemePreference theme, RecordingStartAudio audio, RecordingWebcamOptions camera,
        int frameRate, RecordingQualityPreset quality)
    {
        if (Interlocked.Exchange(ref s_open, 1) == 1)
            return Task.FromResult<RecordingStartChoice?>(null);
        // Continuations run off the bar's thread, so awaiting code never runs inside its message
        // loop.
        var completion = new TaskCompletionSource<RecordingStartChoice?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                using var form = new RecordingStartBarForm(theme, audio, camera, frameRate, quality);
                Application.Run(form);
                completion.TrySetResult(form.Choice);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
            finally
            {
                Volatile.Write(ref s_open, 0);
                // Ensures the task always completes; after a result or exception is set, this call
                // does nothing.
                completion.TrySetResult(null);
            }
        })
        {
            // A background thread won't keep the process alive if the app exits with the bar still
            // open.
            IsBackground = true,
            Name = "GaldaVio Recording Start Bar",
        };
        // Windows Forms requires an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
