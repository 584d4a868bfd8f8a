using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>
/// A low-level keyboard hook that delivers the registered shortcuts while a full-screen window has
/// the foreground, where a game or presentation can keep RegisterHotKey's WM_HOTKEY from arriving.
/// A matching key press is posted to the tray window as the given message with the binding's id
/// in wParam and is swallowed; at any other time the hook lets every key through.
/// </summary>
internal sealed class FullscreenHotkeyHook : IDisposable
{
    private const int WhKeyboardLowLevel = 13;
    private const int WmKeyDownMessage = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008;
    private const uint ModifierMask = ModAlt | ModControl | ModShift | ModWin;

    private readonly nint _window;
    private readonly uint _message;
    private readonly LowLevelKeyboardProc _callback;
    private nint _hook;
    private volatile (int Id, uint Modifiers, uint Key)[] _bindings = [];

    public FullscreenHotkeyHook(nint window, uint message)
    {
        _window = window;
        _message = message;
        _callback = HookProcedure;
        _hook = SetWindowsHookEx(WhKeyboardLowLevel, _callback, NativeMethods.GetModuleHandle(null), 0);
    }

    /// <summary>Replaces the bindings the hook watches for; only the modifier bits of each binding count.</summary>
    public void Configure(IReadOnlyList<(int Id, uint Modifiers, uint Key)> bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        _bindings = bindings.Select(binding => (binding.Id, binding.Modifiers & ModifierMask, binding.Key)).ToArray();
    }

    private nint HookProcedure(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && (wParam == WmKeyDownMessage || wParam == WmSysKeyDown))
        {
            uint key = unchecked((uint)Marshal.ReadInt32(lParam));
            (int Id, uint Modifiers, uint Key)[] bindings = _bindings;
            if (bindings.Length > 0 && bindings.Any(binding => binding.Key == key) && ForegroundIsFullScreen())
            {
                uint modifiers = CurrentModifiers();
                foreach ((int id, uint bindingModifiers, uint bindingKey) in bindings)
                {
                    if (bindingKey != key || bindingModifiers != modifiers) continue;
                    NativeMethods.PostMessage(_window, _message, id, 0);
                    return 1;
                }
            }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private static uint CurrentModifiers()
    {
        static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
        uint modifiers = 0;
        if (Down(0x12)) modifiers |= ModAlt;
        if (Down(0x11)) modifiers |= ModControl;
        if (Down(0x10)) modifiers |= ModShift;
        if (Down(0x5B) || Down(0x5C)) modifiers |= ModWin;
        return modifiers;
    }

    /// <summary>The foreground window covers its whole monitor (not just the working area).</summary>
    private static bool ForegroundIsFullScreen()
    {
        nint foreground = NativeMethods.GetForegroundWindow();
        if (foreground == 0 || !NativeMethods.GetWindowRect(foreground, out NativeMethods.PhysicalRectNative bounds)) return false;
        var info = new NativeMethods.MonitorInfoEx { Size = Marshal.SizeOf<NativeMethods.MonitorInfoEx>(), DeviceName = string.Empty };
        nint monitor = NativeMethods.MonitorFromWindow(foreground, NativeMethods.MONITOR_DEFAULTTONEAREST);
        if (monitor == 0 || !NativeMethods.GetMonitorInfo(monitor, ref info)) return false;
        return bounds.Left <= info.Monitor.Left && bounds.Top <= info.Monitor.Top
            && bounds.Right >= info.Monitor.Right && bounds.Bottom >= info.Monitor.Bottom;
    }

    public void Dispose()
    {
        if (_hook == 0) return;
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    private delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowsHookExW")]
    private static extern nint SetWindowsHookEx(int hookId, LowLevelKeyboardProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);
}
