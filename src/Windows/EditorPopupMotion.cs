using System.Runtime.CompilerServices;

namespace GaldaVio.Windows;

/// <summary>
/// Fades ToolStrip drop-downs in as they open, unless motion is off, the open is cancelled or
/// AeroGlass skips the fade. Attach keeps one instance per drop-down in a weak table, so attaching
/// again returns the same instance. Each instance also filters application messages. A key press
/// marks the next opening as keyboard-driven and finishes any running fade at once, while a
/// mouse-button message clears that mark.
/// </summary>
internal sealed class EditorPopupMotion : IMessageFilter
{
    private static readonly ConditionalWeakTable<ToolStripDropDown, EditorPopupMotion> Popups = new();

    /// <summary>
    /// One flag per thread, shared by every instance on that UI thread and exposed as
    /// KeyboardOpening.
    /// </summary>
    [ThreadStatic] private static bool _keyboardInput;

    public static bool KeyboardOpening
    {
        get => _keyboardInput;
        set => _keyboardInput = value;
    }

    private readonly ToolStripDropDown _popup;
    private UiAnimation? _fade;
    private bool _opening;
    /// <summary>
    /// Opacity that a finished fade returns to; it is captured at each Opening.
    /// </summary>
    private double _restOpacity = 1.0;

    private EditorPopupMotion(ToolStripDropDown popup)
    {
        _popup = popup;
        popup.Opening += Opening;
        popup.Opened += Opened;
        popup.Closed += Closed;
        popup.Disposed += Disposed;
        Application.AddMessageFilter(this);
    }

    public static EditorPopupMotion Attach(ToolStripDropDown popup)
        => Popups.GetValue(popup, value => new EditorPopupMotion(value));

    public bool PreFilterMessage(ref Message message)
    {
        // 0x100 and 0x104 are WM_KEYDOWN and WM_SYSKEYDOWN, and 0x201 through 0x209 are the
        // mouse-button messages. Returning false lets every message go on to its target.
        if (message.Msg is 0x100 or 0x104)
        {
            KeyboardOpening = true;
            FinishFade();
        }
        else if (message.Msg is >= 0x201 and <= 0x209)
        {
            KeyboardOpening = false;
        }
        return false;
    }

    private void FinishFade()
    {
        _fade?.Cancel();
        _fade = null;
        if (_opening && !_popup.IsDisposed)
        {
            _popup.Opacity = _restOpacity;
        }
    }

    private void Opening(object? sender, System.ComponentModel.CancelEventArgs eventArgs)
    {
        // If an earlier opening never finished, the rest opacity is restored first so a faded 0
        // isn't captured as the new rest value.
        if (_opening)
        {
            _popup.Opacity = _restOpacity;
        }

        _restOpacity = _popup.Opacity;
        _opening = UiMotion.Enabled && !eventArgs.Cancel &&
                   !AeroGlass.SkipsOpacityFade(_popup);
        if (_opening)
        {
            _popup.Opacity = 0;
        }
    }

    private void Opened(object? sender, EventArgs eventArgs)
    {
        if (!_opening)
        {
            return;
        }

        if (AeroGlass.SkipsOpacityFade(_popup))
        {
            FinishFade();
            _opening = false;
            return;
        }

        var rest = _restOpacity;
        _fade?.Cancel();
        // Ramps opacity from 0 to the rest value over 160 ms; completion sets the rest value
        // exactly.
        _fade = UiAnimation.Run(null, 160, MotionEasing.Calm, progress =>
        {
            if (!_popup.IsDisposed)
            {
                _popup.Opacity = rest * progress;
            }
        }, () =>
        {
            if (!_popup.IsDisposed)
            {
                _popup.Opacity = rest;
            }
        });
    }

    private void Closed(object? sender, ToolStripDropDownClosedEventArgs eventArgs)
    {
        _fade?.Cancel();
        _fade = null;
        // A close during a fade puts back the rest opacity so the next open starts from it.
        if (_opening && !_popup.IsDisposed)
        {
            _popup.Opacity = _restOpacity;
        }

        _opening = false;
    }

    private void Disposed(object? sender, EventArgs eventArgs)
    {
        _fade?.Cancel();
        _fade = null;
        Application.RemoveMessageFilter(this);
    }
}
