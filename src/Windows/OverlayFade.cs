using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>
/// Fades a picker overlay window in: <see cref="Prepare"/> makes it a layered window at alpha 0
/// before it is shown, and each <see cref="Step"/> (with the loop's millisecond clock) raises the
/// alpha along an ease-out until it is opaque, when the layered style is dropped again. With motion
/// off the window is simply shown opaque.
/// </summary>
internal sealed class OverlayFade
{
    private const int GwlExStyle = -20;
    private const int WsExLayered = 0x00080000;
    private const uint LwaAlpha = 0x2;
    private readonly nint _window;
    private readonly int _durationMs;
    private long _start = -1;
    private bool _running;

    public OverlayFade(nint window, int durationMs)
    {
        _window = window;
        _durationMs = Math.Max(0, durationMs);
    }

    public void Prepare()
    {
        int duration = UiMotion.Duration(_durationMs);
        if (_window == 0 || duration <= 0) return;
        nint style = GetWindowLongPtr(_window, GwlExStyle);
        SetWindowLongPtr(_window, GwlExStyle, style | WsExLayered);
        SetLayeredWindowAttributes(_window, 0, 0, LwaAlpha);
        _running = true;
        _start = -1;
    }

    /// <summary>Advances the fade; returns true while it is still running (the caller keeps ticking).</summary>
    public bool Step(long now)
    {
        if (!_running) return false;
        if (_start < 0) _start = now;
        int duration = Math.Max(1, UiMotion.Duration(_durationMs));
        float amount = Math.Clamp((now - _start) / (float)duration, 0, 1);
        if (amount >= 1 || !UiMotion.Enabled)
        {
            Finish();
            return false;
        }
        byte alpha = (byte)Math.Round(255 * UiMotion.Ease(MotionEasing.Calm, amount));
        SetLayeredWindowAttributes(_window, 0, alpha, LwaAlpha);
        return true;
    }

    private void Finish()
    {
        _running = false;
        SetLayeredWindowAttributes(_window, 0, 255, LwaAlpha);
        nint style = GetWindowLongPtr(_window, GwlExStyle);
        SetWindowLongPtr(_window, GwlExStyle, style & ~(nint)WsExLayered);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetLayeredWindowAttributes(nint window, uint colorKey, byte alpha, uint flags);
}
