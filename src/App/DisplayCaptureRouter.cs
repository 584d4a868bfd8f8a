using GaldaVio.Core;

namespace GaldaVio.App;

/// <summary>
/// Display capture through Windows.Graphics.Capture first, and through DXGI output duplication
/// when that fails for a reason other than the user cancelling, so a display the first path
/// cannot reach is still captured. When both fail, the first path's failure is reported.
/// </summary>
internal sealed class DisplayCaptureRouter : IDisplayCapture, IDisposable
{
    private readonly IDisplayCapture _primary;
    private readonly IDisplayCapture _fallback;

    public DisplayCaptureRouter(IDisplayCapture primary, IDisplayCapture fallback)
    {
        _primary = primary;
        _fallback = fallback;
    }

    public async Task<CaptureResult> CaptureAsync(DisplayDescriptor source, CancellationToken cancellation)
    {
        var first = await _primary.CaptureAsync(source, cancellation).ConfigureAwait(false);
        if (first.Kind is CaptureResultKind.Success or CaptureResultKind.Cancelled || cancellation.IsCancellationRequested)
        {
            return first;
        }

        var second = await _fallback.CaptureAsync(source, cancellation).ConfigureAwait(false);
        return second.Kind == CaptureResultKind.Success ? second : first;
    }

    /// <summary>The fallback is made for the router alone; the primary is shared with the window capture and outlives it.</summary>
    public void Dispose() => (_fallback as IDisposable)?.Dispose();
}
