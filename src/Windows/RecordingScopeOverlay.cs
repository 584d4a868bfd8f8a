/*
 * Shows a click-through, non-activating overlay that dims each display around a recorded area and
 * outlines that area, running its own WinForms message loop on a dedicated STA thread. The host
 * starts the thread and waits up to two seconds on a ready event, which the thread sets after it
 * builds the context or after that build fails, then rethrows any failure. The context creates a
 * dim form and an outline form for each usable display and pushes the recorded bounds into every
 * form's clipping region. For window sources it polls the window's live bounds every 100 ms.
 * Closing is posted onto the overlay thread, fades out visible forms when motion is enabled, then
 * disposes the forms and ends the loop.
 */
using GaldaVio.Core;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal sealed class RecordingScopeOverlayHost : IDisposable
{
    /// <summary>
    /// The overlay thread owns the context and every form, so UI work on them must be marshalled
    /// onto it.
    /// </summary>
    private readonly Thread _thread;
    /// <summary>
    /// Assigned on the overlay thread before _ready is signalled, so after a successful constructor
    /// it is visible to Dispose.
    /// </summary>
    private RecordingScopeOverlayContext? _context;
    /// <summary>
    /// Written by the overlay thread before it signals _ready, and read by the constructor only
    /// after the wait succeeds.
    /// </summary>
    private Exception? _startupFailure;
    private bool _disposed;
    private readonly ManualResetEventSlim _ready = new();

    private RecordingScopeOverlayHost(RecordingSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.PhysicalBounds.Width <= 0 || source.PhysicalBounds.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(source));
        }

        // Display bounds are read on the calling thread and handed to the overlay thread as a
        // snapshot.
        var displayBounds = DisplayEnumerator.GetDisplays()
            .Select(display => display.PhysicalBounds)
            .ToArray();

        _thread = new Thread(() => RunOverlayThread(source, displayBounds))
        {
            IsBackground = true,
            Name = "GaldaVio Recording Scope Overlay",
        };
        // A WinForms message loop needs a single-threaded apartment.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();

        if (!_ready.Wait(TimeSpan.FromSeconds(2)))
        {
            throw new InvalidOperationException("The recording scope overlay did not become ready in time.");
        }

        if (_startupFailure is not null)
        {
            throw new InvalidOperationException("The recording scope overlay could not be created.", _startupFailure);
        }
    }

    public static RecordingScopeOverlayHost Show(RecordingSource source)
        => new(source);

    private void RunOverlayThread(
        RecordingSource source,
        IReadOnlyList<DesktopPhysicalRect> displayBounds)
    {
        try
        {
            var context = new RecordingScopeOverlayContext(source, displayBounds);
            _context = context;
            // Signalled before Application.Run, because Run blocks until the context exits the
            // thread.
            _ready.Set();
            System.Windows.Forms.Application.Run(context);
        }
        catch (Exception exception)
        {
            _startupFailure = exception;
            // Setting the event is guarded so that an ObjectDisposedException cannot escape the
            // background thread.
            try
            {
                _ready.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _context?.RequestClose();
        // Joining from the overlay thread itself would deadlock, so the wait is skipped there and
        // capped at one second elsewhere.
        if (_thread.IsAlive && !ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _thread.Join(TimeSpan.FromSeconds(1));
        }

#pragma warning disable CA2000 // The overlay thread owns and disposes the form before exiting.
        // The event is disposed only once the thread has ended; if the join timed out, it is left
        // alive.
        if (!_thread.IsAlive)
        {
            _ready.Dispose();
        }
#pragma warning restore CA2000
    }
}

internal sealed class RecordingScopeOverlayContext : System.Windows.Forms.ApplicationContext
{
    private const int WindowTrackingIntervalMilliseconds = 100;
    /// <summary>
    /// Value of DWMWA_EXTENDED_FRAME_BOUNDS, which asks DWM for the visible frame without the
    /// invisible resize border.
    /// </summary>
    private const uint DwmwaExtendedFrameBounds = 9u;
    private readonly RecordingSource _source;
    private readonly RecordingScopeOverlayForm[] _forms;
    private readonly System.Windows.Forms.Timer _windowTrackingTimer;
    /// <summary>
    /// Last bounds pushed to the forms, compared on each tick so regions are rebuilt only on
    /// change.
    /// </summary>
    private DesktopPhysicalRect _recordedBounds;
    private bool _closing;

    public RecordingScopeOverlayContext(
        RecordingSource source,
        IReadOnlyList<DesktopPhysicalRect> displayBounds)
    {
        _source = source;
        _recordedBounds = source.PhysicalBounds;
        // Each display with a positive size gets a dim form followed by an outline form, so two
        // monitors yield four forms.
        _forms = displayBounds
            .Where(bounds => bounds.Width > 0 && bounds.Height > 0)
            .SelectMany(bounds => new[]
            {
                new RecordingScopeOverlayForm(bounds),
                new RecordingScopeOverlayForm(bounds, outline: true),
            })
            .ToArray();
        // Caught by the host's thread body and reported as a startup failure.
        if (_forms.Length == 0)
        {
            throw new InvalidOperationException("Windows did not report a usable display for the recording scope overlay.");
        }

        ApplyRecordedBounds(_recordedBounds);
        foreach (var form in _forms)
        {
            // Reading Handle forces window creation, and with it OnHandleCreated, even for forms
            // that stay hidden.
            _ = form.Handle;
            if (form.HasVisibleRegion)
            {
                form.Show();
            }
        }

        // A WinForms timer raises Tick on this overlay thread, so the refresh needs no
        // marshalling.
        _windowTrackingTimer = new System.Windows.Forms.Timer
        {
            Interval = WindowTrackingIntervalMilliseconds,
        };
        _windowTrackingTimer.Tick += (_, _) => RefreshPresentation();
        _windowTrackingTimer.Start();
    }

    public void RequestClose()
    {
        if (_closing || _forms.Length == 0)
        {
            return;
        }

        try
        {
            // The first form's handle posts CloseOverlay to the overlay thread; if posting fails
            // with InvalidOperationException, the exception is swallowed.
            _forms[0].BeginInvoke(CloseOverlay);
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void RefreshWindowBounds()
    {
        // If the window is gone or reports an empty rectangle, the last known bounds stay in
        // place.
        if (_closing || !TryGetLiveWindowBounds(_source.NativeHandle, out var bounds))
        {
            return;
        }

        if (bounds == _recordedBounds)
        {
            return;
        }

        _recordedBounds = bounds;
        ApplyRecordedBounds(bounds);
    }

    private void RefreshPresentation()
    {
        if (_closing)
        {
            return;
        }

        // Only window sources are re-measured; other kinds keep the bounds they started with.
        if (_source.Kind == RecordingSourceKind.Window)
        {
            RefreshWindowBounds();
        }

        // Outline z-order is reasserted on every tick, because other topmost windows can rise
        // above it.
        foreach (var form in _forms)
        {
            form.EnsureOutlineVisibility();
        }
    }

    private void ApplyRecordedBounds(DesktopPhysicalRect recordedBounds)
    {
        foreach (var form in _forms)
        {
            form.SetRecordedBounds(recordedBounds);
            // A form whose geometry yields no rectangles for its display is hidden rather than
            // shown with an empty region.
            if (form.HasVisibleRegion && !form.Visible)
            {
                form.Show();
            }
            else if (!form.HasVisibleRegion && form.Visible)
            {
                form.Hide();
            }
        }
    }

    /// <summary>
    /// Tries DWM's extended frame bounds first and falls back to GetWindowRect; returns false when
    /// the handle is zero, is not a window, or both sources give an empty rectangle.
    /// </summary>
    internal static bool TryGetLiveWindowBounds(IntPtr windowHandle, out DesktopPhysicalRect bounds)
    {
        bounds = default;
        if (windowHandle == IntPtr.Zero || !NativeMethods.IsWindow(windowHandle))
        {
            return false;
        }

        var physicalSize = Marshal.SizeOf<NativeMethods.PhysicalRectNative>();
        // DwmGetWindowAttribute returns an HRESULT, and 0 means success.
        if (NativeMethods.DwmGetWindowAttribute(
                windowHandle,
                DwmwaExtendedFrameBounds,
                out var visibleBounds,
                physicalSize) == 0 &&
            TryConvert(visibleBounds, out bounds))
        {
            return true;
        }

        return NativeMethods.GetWindowRect(windowHandle, out var fallbackBounds) &&
            TryConvert(fallbackBounds, out bounds);
    }

    private static bool TryConvert(
        NativeMethods.PhysicalRectNative native,
        out DesktopPhysicalRect bounds)
    {
        bounds = new DesktopPhysicalRect(native.Left, native.Top, native.Right, native.Bottom);
        return bounds.Width > 0 && bounds.Height > 0;
    }

    private void CloseOverlay()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        _windowTrackingTimer?.Stop();
        _windowTrackingTimer?.Dispose();
        // Each finished fade decrements this count, and the last to finish calls FinishClose, so
        // with four visible forms the forms are disposed after the fourth fade ends.
        var remaining = _forms.Count(form => form.Visible);
        // With nothing visible or motion disabled, closing happens at once without a fade.
        if (remaining == 0 || !UiMotion.Enabled)
        {
            FinishClose();
            return;
        }
        foreach (var form in _forms)
        {
            if (form.Visible)
            {
                form.FadeTo(0, 120, () => { if (--remaining == 0) { FinishClose(); } });
            }
        }
    }

    private void FinishClose()
    {
        foreach (var form in _forms)
        {
            form.Close();
            form.Dispose();
        }

        // Ending the message loop lets the overlay thread return, which is what the host's Dispose
        // joins on.
        ExitThread();
    }
}

internal sealed class RecordingScopeOverlayForm : System.Windows.Forms.Form
{
    private const double DimOpacity = 0.42d;
    private const int OutlineThicknessPixels = 4;

    private readonly DesktopPhysicalRect _displayBounds;
    private readonly bool _outline;
    private UiAnimation? _fade;

    public RecordingScopeOverlayForm(DesktopPhysicalRect displayBounds, bool outline = false)
    {
        _displayBounds = displayBounds;
        _outline = outline;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        BackColor = outline
            ? System.Drawing.Color.FromArgb(167, 139, 250)
            : System.Drawing.Color.Black;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        TopMost = true;
        // When motion is enabled, the form starts fully transparent so that OnShown can fade it
        // in; otherwise it starts at its final opacity.
        Opacity = UiMotion.Enabled ? 0 : outline ? 0.95d : DimOpacity;
        // The form spans the whole display, and Region later clips it to the dim or outline
        // shapes.
        Bounds = new System.Drawing.Rectangle(
            displayBounds.Left,
            displayBounds.Top,
            displayBounds.Width,
            displayBounds.Height);
        Text = outline ? "GaldaVio Pro recording outline" : "GaldaVio Pro recording scope";
    }

    public bool HasVisibleRegion { get; private set; }

    protected override bool ShowWithoutActivation => true;

    protected override System.Windows.Forms.CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // The transparent style lets mouse input pass through, the tool-window style keeps the
            // form out of Alt+Tab, and no-activate prevents it from taking focus.
            parameters.ExStyle |= NativeMethods.WS_EX_TRANSPARENT | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE;
            return parameters;
        }
    }

    public void SetRecordedBounds(DesktopPhysicalRect recordedBounds)
    {
        // The outline thickness is scaled by the form's DPI; the dim regions need no thickness.
        var regions = _outline
            ? RecordingScopeGeometry.GetOutlineRegions(
                _displayBounds,
                recordedBounds,
                GaldaVioDesign.Scale(OutlineThicknessPixels, DeviceDpi))
            : RecordingScopeGeometry.GetDimmedRegions(_displayBounds, recordedBounds);
        using var region = new System.Drawing.Region();
        region.MakeEmpty();
        foreach (var physicalRegion in regions)
        {
            // Regions arrive in desktop physical coordinates and are shifted by the display
            // origin, so a display at Left 1920 turns a region at Left 2000 into 80.
            region.Union(new System.Drawing.Rectangle(
                physicalRegion.Left - _displayBounds.Left,
                physicalRegion.Top - _displayBounds.Top,
                physicalRegion.Width,
                physicalRegion.Height));
        }

#pragma warning disable CA2000
        // The built region is disposed by using, so the form receives a clone, and the region it
        // replaces is disposed after the swap.
        var applied = region.Clone();
#pragma warning restore CA2000
        var previous = Region;
        Region = applied;
        previous?.Dispose();
        HasVisibleRegion = regions.Count > 0;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ScreenCaptureExclusion.TryApply(Handle);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        EnsureOutlineVisibility();
        // Fades from the current opacity, which is 0 when motion is enabled, to the final value
        // over 140 ms.
        FadeTo(_outline ? 0.95d : DimOpacity, 140);
    }

    // Animate the overlay's opacity, cancelling any in-flight transition.
    public void FadeTo(double target, int durationMs, Action? completed = null)
    {
        // The start value is captured now, so a fade-out begins wherever an interrupted fade-in
        // stopped.
        _fade?.Cancel();
        var from = Opacity;
        _fade = UiAnimation.Run(this, durationMs, MotionEasing.Standard, progress =>
        {
            // Progress callbacks can still arrive after the form was disposed during close.
            if (!IsDisposed)
            {
                Opacity = from + (target - from) * progress;
            }
        }, completed);
    }

    public void EnsureOutlineVisibility()
    {
        // Only outline forms are reordered; dim forms keep their place.
        if (!_outline || !Visible || IsDisposed || !IsHandleCreated)
        {
            return;
        }

        var insertAfter = RecordingHudForm.LiveHandle;
        // SetWindowPos places a window just below hWndInsertAfter, so the outline sits under a
        // visible topmost HUD and otherwise at the top of the topmost band.
        var zOrderTarget = insertAfter != IntPtr.Zero &&
            NativeMethods.IsWindowVisible(insertAfter) &&
            RecordingHudForm.IsTopmost(insertAfter)
                ? insertAfter
                : NativeMethods.HWND_TOPMOST;
        NativeMethods.SetWindowPos(
            Handle,
            zOrderTarget,
            0,
            0,
            0,
            0,
            NativeMethods.SWP_NOMOVE |
                NativeMethods.SWP_NOSIZE |
                NativeMethods.SWP_NOACTIVATE);
        ScreenCaptureExclusion.TryApply(Handle);
    }
}
