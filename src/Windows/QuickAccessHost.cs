using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Owns the on-screen lifecycle of one screenshot access without blocking
/// capture, AI, or recording work.
/// </summary>
[SupportedOSPlatform("windows6.2")]
internal sealed class QuickAccessHost : IDisposable
{
    private readonly CapturePreview _preview;
    private readonly AppSettings _settings;
    private readonly Action<CapturePreview, CaptureResult?, AppSettings, Exception?> _closed;
    private readonly object _completionSync = new();
    private Thread? _thread;
    private Task<(Bitmap?, Bitmap?)>? _media;
    private Form? _form;
    private CaptureResult? _completion;
    private volatile bool _disposed;

    public QuickAccessHost(CapturePreview preview, AppSettings settings,
        Action<CapturePreview, CaptureResult?, AppSettings, Exception?> closed)
    {
        _preview = preview;
        _settings = settings;
        _closed = closed;
    }

    public CapturePreview Preview => _preview;

    public bool IsCompact => _settings.QuickAccessLayout == QuickAccessLayout.Compact;

    public CaptureResult? Completion
    {
        get
        {
            lock (_completionSync) return _completion;
        }
    }

    public void Show()
    {
        if (_disposed || _thread is not null) return;
        if (IsCompact)
            _media = ScreenshotQuickAccessCard.StartMedia(_preview);
        _thread = new Thread(Run) { IsBackground = true, Name = "GaldaVio Quick Access" };
        // Windows Forms needs a single-threaded apartment thread with its own message loop.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void Run()
    {
        try
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Form form = IsCompact
                ? new ScreenshotQuickAccessCard(_preview, _settings, _media!)
                : new QuickAccessForm(_preview, _settings);
            _form = form;
            // A result that arrived before the form had a handle is applied once the form loads,
            // since Complete found no handle to forward it to. A host disposed before then closes it.
            form.Load += (_, _) =>
            {
                if (_disposed) { form.BeginInvoke(form.Close); return; }
                if (Completion is { } result)
                    ((IQuickAccessPopup)form).Complete(result);
            };
            _form.FormClosed += (_, _) => _closed(_preview, Completion, _settings, null);
            Application.Run(_form);
        }
        catch (Exception ex)
        {
            _closed(_preview, Completion, _settings, ex);
        }
    }

    public void Complete(CaptureResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The lock pairs with the Completion getter so the window thread and callers see the
        // latest result.
        lock (_completionSync) _completion = result;
        Form? form = _form;
        // If the form has no handle yet, it has not loaded; its Load handler picks up the stored
        // result, so dropping the call here loses nothing.
        if (form is not IQuickAccessPopup popup || form.IsDisposed || !form.IsHandleCreated) return;
        // BeginInvoke marshals to the form's STA thread; it throws InvalidOperationException if
        // the handle is destroyed between the check and the call.
        try { form.BeginInvoke(() => popup.Complete(result)); }
        catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Form? form = _form;
        if (form is not null && !form.IsDisposed)
        {
            // Closing is posted to the form's own thread; Dispose never waits for it.
            try { form.BeginInvoke(form.Close); }
            catch (InvalidOperationException) { }
        }
    }
}
