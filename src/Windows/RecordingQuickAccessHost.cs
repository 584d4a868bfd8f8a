/*
 * Runs the recording Quick Access form on its own background STA thread with its own message loop,
 * and reports back through the closed callback: null after the form closes, or the exception if
 * creation or the loop throws. Show starts the thread at most once. Dispose posts Close to the
 * form's thread instead of touching the form directly.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>Owns the lifetime of the optional recording thumbnail on its own
/// UI thread.</summary>
internal sealed class RecordingQuickAccessHost : IDisposable
{
    private readonly RecordingResult _result;
    private readonly AppSettings _settings;
    private readonly Action<RecordingQuickAccessHost, Exception?> _closed;
    private Thread? _thread;
    private RecordingQuickAccessForm? _form;
    private bool _disposed;

    public RecordingQuickAccessHost(RecordingResult result, AppSettings settings,
        Action<RecordingQuickAccessHost, Exception?> closed)
    {
        _result = result ?? throw new ArgumentNullException(nameof(result));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _closed = closed ?? throw new ArgumentNullException(nameof(closed));
    }

    public void Show()
    {
        // A repeated call, or a call after Dispose, does nothing.
        if (_disposed || _thread is not null)
            return;
        // As a background thread, it does not keep the process alive.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "GaldaVio recording Quick Access"
        };
        // WinForms needs an STA apartment, and it must be set before Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void Run()
    {
        try
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            _form = new RecordingQuickAccessForm(_result, _settings);
            // The callback runs on the Quick Access thread, not on the thread that created the
            // host.
            _form.FormClosed += (_, _) => _closed(this, null);
            Application.Run(_form);
        }
        catch (Exception failure)
        {
            _closed(this, failure);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // _form is assigned on the Quick Access thread, so it is read once into a local.
        var form = _form;
        if (form is null || form.IsDisposed) return;
        // BeginInvoke marshals Close to the form's thread. The InvalidOperationException it throws
        // when no window handle exists is ignored.
        try { form.BeginInvoke(form.Close); }
        catch (InvalidOperationException) { }
    }
}
