/*
 * Runs the recording HUD form on its own background STA thread, which has its own message loop.
 * The constructor waits up to two seconds for the form's window to exist, or for the thread to
 * end, before returning. Dispose asks the form to complete through BeginInvoke and then waits up
 * to one second for the thread to exit.
 */
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed class RecordingHudHost : IDisposable
{
    private readonly Thread _thread;
    private RecordingHudForm? _form;
    private bool _disposed;

    private RecordingHudHost(RecordingControl control, RecordingSource source,
        EditorThemePreference editorTheme, bool microphoneEnabled)
    {
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            try
            {
                _form = new RecordingHudForm(control, source, editorTheme, microphoneEnabled);
                // Reading Handle creates the window now, so BeginInvoke from Dispose works even
                // before Application.Run starts the loop. The finally also signals if construction
                // throws, which ends the wait early.
                _ = _form.Handle;
                ready.Set();
                Application.Run(_form);
            }
            finally { ready.Set(); }
        })
        { IsBackground = true, Name = "GaldaVio Recording HUD" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        ready.Wait(TimeSpan.FromSeconds(2));
    }

    public static RecordingHudHost Show(RecordingControl control, RecordingSource source,
        EditorThemePreference editorTheme, bool microphoneEnabled = false)
        => new(control, source, editorTheme, microphoneEnabled);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_form is { IsDisposed: false } form)
        {
            try { form.BeginInvoke(form.Complete); }
            catch (InvalidOperationException) { }
        }
        // Join is skipped when Dispose runs on the HUD thread itself, since that thread cannot
        // wait for its own end.
        if (_thread.IsAlive && !ReferenceEquals(Thread.CurrentThread, _thread))
            _thread.Join(TimeSpan.FromSeconds(1));
    }
}
