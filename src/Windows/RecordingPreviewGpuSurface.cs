/*
 * Shows recording-preview frames through a GPU backend that is created on a worker thread, and
 * hides itself so the snapshot painter takes over whenever no usable backend exists. A resize or a
 * call to BeginInitialize creates the backend. PresentNow then runs the supplied present delegate
 * and reveals the control. Every failure goes through RecoverOrFallback, which either rebuilds the
 * backend or disables the GPU path for good. A generation counter is bumped on every release, so a
 * creation that finishes late can tell it is stale and throw its result away.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// GPU presentation surface for one recording preview. It falls back to the
/// snapshot painter when the backend cannot be created or keeps failing.
/// </summary>
internal sealed class RecordingPreviewGpuSurface : Control
{
    /// <summary>
    /// Used only while the control handles WM_PRINT or WM_PRINTCLIENT, to draw the snapshot into
    /// the Graphics supplied by that message.
    /// </summary>
    private readonly Action<Graphics> _paintSnapshot;
    private readonly Action<RecordingPreviewGpuBackend> _present;
    private RecordingPreviewGpuBackend? _backend;
    private bool _printing;
    /// <summary>
    /// Once set this is never cleared, so Backend stays null and BeginInitialize returns at once
    /// for the rest of the control's life.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Prevents a second creation from starting while one is still awaiting its worker task.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Bumped by each ReleaseBackend; BeginInitialize compares it after the await to find out
    /// whether its result is still wanted.
    /// </summary>
    private int _backendGeneration;
    /// <summary>
    /// Counts failures that are not device loss; _presentFailureTicks holds the tick of the latest
    /// one, so the count can be reset after a quiet period.
    /// </summary>
    private int _presentFailures;
    private long _presentFailureTicks;

    public RecordingPreviewGpuSurface(Action<RecordingPreviewGpuBackend> present,
                                      Action<Graphics> paintSnapshot)
    {
        _present = present;
        _paintSnapshot = paintSnapshot;
        Dock = DockStyle.Fill;
        // The control starts hidden and stays hidden until the first successful present.
        Visible = false;
        TabStop = false;
        Enabled = false;
        // The Opaque style and AllPaintingInWmPaint stop the background from being erased, so
        // OnPaint is the only thing that draws.
        SetStyle(ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw |
                 ControlStyles.Opaque, true);
        AccessibleRole = AccessibleRole.None;
    }

    /// <summary>
    /// Returns null after a permanent failure or disposal, even if _backend is still set.
    /// </summary>
    public RecordingPreviewGpuBackend? Backend => _failed || IsDisposed ? null : _backend;

    /// <summary>The backend became usable or was destroyed after a failure.</summary>
    public event Action? AvailabilityChanged;

    /// <summary>Present the newest snapshot immediately and reveal the surface.</summary>
    public bool PresentNow()
    {
        var backend = Backend;
        // With no backend or an empty client area, returns false without calling the present
        // delegate.
        if (backend is null || Width <= 0 || Height <= 0) return false;
        try
        {
            _present(backend);
            // The surface is shown only after a frame has been presented, so it never covers the
            // parent with an empty surface.
            if (!Visible) Show();
            return true;
        }
        catch (Exception failure)
        {
            RecoverOrFallback(failure);
            return false;
        }
    }

    /// <summary>Drawing-object failures can leave the surface holding its
    /// previous frame; rebuild the backend or hand back to the fallback path.</summary>
    public void ReportFailure(Exception failure)
    {
        RecoverOrFallback(failure);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_printing)
        {
            _paintSnapshot(e.Graphics);
            return;
        }
        PresentNow();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Each resize retries creation while no backend exists. BeginInitialize itself filters out
        // the failed, in-progress, zero-size and handle-less cases.
        if (_backend is null) BeginInitialize();
    }

    /// <summary>
    /// Declared async void, so callers cannot await it. Every exception is caught inside, and the
    /// stale case is only reported.
    /// </summary>
    public async void BeginInitialize()
    {
        // While hidden, the control is snapped to the parent's client rectangle, so the size
        // passed to Create matches the area it will cover.
        if (!Visible && Parent is Control parent && Bounds != parent.ClientRectangle)
            Bounds = parent.ClientRectangle;
        if (_failed || _initializing || _backend is not null || IsDisposed ||
            Parent is not { IsHandleCreated: true } || Width <= 0 || Height <= 0) return;
        _initializing = true;
        int generation = _backendGeneration;
        RecordingPreviewGpuBackend? created = null;
        try
        {
            // Handle and ClientSize are read on the UI thread before the worker starts; only
            // Create runs off it.
            IntPtr window = Handle;
            Size size = ClientSize;
            created = await Task.Run(() => RecordingPreviewGpuBackend.Create(window, size));
            // If the control was disposed or released during the await, created stays non-null and
            // the finally block disposes it.
            if (IsDisposed || generation != _backendGeneration)
                return;
            _backend = created;
            // Clearing created keeps the finally block from disposing the backend that was just
            // installed.
            created = null;
            AvailabilityChanged?.Invoke();
        }
        catch (Exception failure) when (!IsDisposed && generation == _backendGeneration)
        {
            // Only a failure from the current generation disables the GPU path; a failure from a
            // stale generation is just reported below.
            Disable(failure);
        }
        catch (Exception initFailure)
        {
            UiWorkJournal.Report("recording-preview-gpu-init", initFailure);
        }
        finally
        {
            // Disposes an abandoned backend on the thread pool; a null value does nothing.
            QueueRelease(created);
            _initializing = false;
        }
    }

    private void RecoverOrFallback(Exception failure)
    {
        if (_backend is null || IsDisposed)
        {
            Disable(failure);
            return;
        }
        long now = Environment.TickCount64;
        // Example: failures at 0 s, 4 s, 8 s and 12 s that are not device loss give counts 1, 2, 3
        // and 4, and the fourth one disables the path. A gap of more than 10 000 ms resets the
        // count.
        if (now - _presentFailureTicks > 10_000) _presentFailures = 0;
        _presentFailureTicks = now;
        // A device-lost failure short-circuits before the increment, so it never counts toward the
        // limit and always leads to a rebuild.
        if (!_backend.IsDeviceLost(failure) && ++_presentFailures > 3)
        {
            Disable(failure);
            return;
        }
        UiWorkJournal.Report("recording-preview-gpu-rebuild", failure);
        // Keep the painter fallback active while a replacement backend is
        // created on a worker thread.
        ReleaseBackend();
        Hide();
        AvailabilityChanged?.Invoke();
        // _backend is null by now, so this starts a replacement unless the size or the parent
        // handle blocks it.
        BeginInitialize();
    }

    private void Disable(Exception failure)
    {
        UiWorkJournal.Report("recording-preview-gpu-fallback", failure);
        _failed = true;
        ReleaseBackend();
        Hide();
        AvailabilityChanged?.Invoke();
    }

    private void ReleaseBackend()
    {
        // The generation is bumped before the old backend is dropped, so any creation still in
        // flight is discarded when it returns.
        _backendGeneration++;
        var old = _backend;
        _backend = null;
        QueueRelease(old);
    }
    /// <summary>
    /// Disposal runs on the thread pool, and its failures are reported instead of rethrown.
    /// </summary>
    private static void QueueRelease(RecordingPreviewGpuBackend? backend)
    {
        if (backend is null) return;
        _ = Task.Run(() =>
        {
            try { backend.Dispose(); }
            catch (Exception failure) { UiWorkJournal.Report("recording-preview-gpu-dispose", failure); }
        });
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        ReleaseBackend();
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        // The flag routes OnPaint to the snapshot painter for the duration of the base print
        // handling; finally clears it even if that handling throws.
        if (m.Msg is 0x0317 or 0x0318) // WM_PRINT / WM_PRINTCLIENT
        {
            _printing = true;
            try { base.WndProc(ref m); }
            finally { _printing = false; }
            return;
        }
        // WM_NCHITTEST: report HTTRANSPARENT so mouse input passes through
        // this non-interactive preview.
        if (m.Msg == 0x0084) m.Result = new IntPtr(-1);
        else base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Bumping the generation here also makes a pending creation discard its result.
            ReleaseBackend();
        }
        base.Dispose(disposing);
    }
}
