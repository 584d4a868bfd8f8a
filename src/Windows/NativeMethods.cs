/*
 * Declares the Win32 surface that the window, tray, picker and clipboard code calls into: message,
 * style, hit-test, key, GDI, clipboard, tray and list-view constants, structs laid out to match
 * their native counterparts, callback delegate types, and P/Invoke entry points grouped by DLL.
 * Several constants appear under two spellings, one defined as the other, so either name yields
 * the same value. Structs with a Size field need it set to their marshalled size before the call
 * that reads them. A delegate handed to native code has to stay referenced for as long as native
 * code can call it.
 */
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>
/// The Win32 calls (user32, gdi32, dwmapi, uxtheme, shell32, kernel32, combase) and the structures
/// and constants the windows, pickers, tray and clipboard code pass to them.
/// </summary>
internal static unsafe class NativeMethods
{
    // Window messages.
    public const uint WmDestroy = 0x0002;
    public const uint WmPaint = 0x000F;
    public const uint WmClose = 0x0010;
    public const uint WmQuit = 0x0012;
    /// <summary>
    /// Same value as WmQuit. GetMessage returns 0 when it retrieves this message instead of
    /// dispatching it, and that is how a GetMessage loop ends.
    /// </summary>
    public const uint WM_QUIT = WmQuit;
    public const uint WmEraseBackground = 0x0014;
    /// <summary>
    /// A window procedure that sets the cursor itself returns nonzero for this message, so that
    /// DefWindowProc does not reset the cursor afterwards.
    /// </summary>
    public const uint WmSetCursor = 0x0020;
    /// <summary>
    /// Answered with MaActivate or MaNoActivate below. MaNoActivate lets the click reach the window
    /// without activating it.
    /// </summary>
    public const uint WmMouseActivate = 0x0021;
    public const uint WmContextMenu = 0x007B;
    public const int WM_NCACTIVATE = 0x0086;
    /// <summary>
    /// Sending this with HTCAPTION as wParam makes the system drag the window as if its caption had
    /// been pressed, which gives a borderless window a move handle.
    /// </summary>
    public const uint WM_NCLBUTTONDOWN = 0x00A1;
    public const uint WmKeyDown = 0x0100;
    public const uint WmKeyUp = 0x0101;
    public const uint WmCommand = 0x0111;
    public const uint WmMouseMove = 0x0200;
    public const uint WmLeftButtonDown = 0x0201;
    public const uint WmLeftButtonUp = 0x0202;
    public const uint WmLButtonUp = WmLeftButtonUp;
    public const uint WmRightButtonDown = 0x0204;
    public const uint WmRButtonUp = 0x0205;
    /// <summary>
    /// Delivered to the window passed to RegisterHotKey, with the registration id in wParam.
    /// </summary>
    public const uint WmHotKey = 0x0312;

    // Hit-test results.
    public const int HT_CAPTION = 2;
    /// <summary>
    /// These nint copies have the type of a window-procedure result, so a hit-test handler can
    /// return them directly. HT_CAPTION above holds the same value as an int.
    /// </summary>
    public const nint HTCAPTION = 2;
    /// <summary>
    /// The eight edge and corner codes let a borderless window offer resizing: when returned from
    /// hit testing, they make the system resize from that side or corner.
    /// </summary>
    public const nint HTLEFT = 10;
    public const nint HTRIGHT = 11;
    public const nint HTTOP = 12;
    public const nint HTTOPLEFT = 13;
    public const nint HTTOPRIGHT = 14;
    public const nint HTBOTTOM = 15;
    public const nint HTBOTTOMLEFT = 16;
    public const nint HTBOTTOMRIGHT = 17;

    // Window styles.
    public const uint WsPopup = 0x80000000;
    /// <summary>
    /// Extended-style bits come in two forms: uint for CreateWindowEx, and int for values read
    /// through GWL_EXSTYLE. Each pair shares the same bit value.
    /// </summary>
    public const uint WsExTopmost = 0x00000008;
    public const uint WsExTopMost = WsExTopmost;
    public const uint WsExToolWindow = 0x00000080;
    /// <summary>
    /// Keeps the window from becoming the foreground window when it is clicked.
    /// </summary>
    public const uint WsExNoActivate = 0x08000000;
    public const int WS_EX_TOPMOST = 0x00000008;
    public const int WS_EX_TRANSPARENT = 0x00000020;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// Negative index for GetWindowLongPtr. A negative index selects a system field, here the
    /// extended style, rather than the class's extra bytes.
    /// </summary>
    public const int GWL_EXSTYLE = -20;

    // SetWindowPos and ShowWindow.
    public const nint HWND_TOPMOST = -1;
    /// <summary>
    /// Pseudo-handles for SetWindowPos's insert-after argument. -1 puts the window in the topmost
    /// band; -2 moves it back below all topmost windows.
    /// </summary>
    public const nint HWND_NOTOPMOST = -2;
    /// <summary>
    /// SetWindowPos flags, combined with OR. SWP_NOSIZE and SWP_NOMOVE make the call ignore the
    /// size or position arguments, so a pure z-order change can pass zeros.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SwpNoActivate = SWP_NOACTIVATE;
    public const uint SwpShowWindow = 0x0040;
    /// <summary>
    /// ShowWindow commands. SwShowNoActivate shows the window but leaves activation with the
    /// current foreground window.
    /// </summary>
    public const int SwShow = 5;
    public const int SwShowNoActivate = 4;
    /// <summary>
    /// GetWindow command that returns the window just above the given one in z-order.
    /// </summary>
    public const uint GW_HWND_PREV = 3;
    public const int MaActivate = 1;
    public const int MaNoActivate = 3;

    // Keys.
    public const uint VK_RETURN = 0x0D;
    /// <summary>
    /// Tested through GetKeyState: the key is down when the high bit of the result is set, which
    /// makes the short negative.
    /// </summary>
    public const uint VK_SHIFT = 0x10;
    public const uint VkShift = VK_SHIFT;
    public const uint VK_CONTROL = 0x11;
    public const uint VK_ESCAPE = 0x1B;
    public const uint VK_LEFT = 0x25;
    public const uint VK_UP = 0x26;
    public const uint VK_RIGHT = 0x27;
    public const uint VK_DOWN = 0x28;
    /// <summary>
    /// VK_ADD and VK_SUBTRACT are the numeric-keypad plus and minus. VK_PLUS_OEM and VK_MINUS_OEM
    /// are the main-keyboard keys, so a handler can accept either position.
    /// </summary>
    public const uint VK_ADD = 0x6B;
    public const uint VK_SUBTRACT = 0x6D;
    public const uint VK_PLUS_OEM = 0xBB;
    public const uint VK_MINUS_OEM = 0xBD;

    // Message loop.
    public const uint PmRemove = 0x0001;
    /// <summary>
    /// Alias of PmRemove. With it, PeekMessage takes the message off the queue; without it, the
    /// message stays to be read again.
    /// </summary>
    public const uint PM_REMOVE = PmRemove;
    /// <summary>
    /// Wake mask covering every kind of queued input. With MWMO_INPUTAVAILABLE,
    /// MsgWaitForMultipleObjectsEx also returns for input that an earlier peek already saw but left
    /// queued; without the flag, the wait would sleep through it.
    /// </summary>
    public const uint QS_ALLINPUT = 0x04FF;
    public const uint MWMO_INPUTAVAILABLE = 0x0004;

    // Desktop window manager.
    public const uint DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    /// <summary>
    /// Attribute ids for DwmSetWindowAttribute and DwmGetWindowAttribute. Each id fixes the meaning
    /// and size of the value, e.g. the corner preference takes DWMWCP_ROUND as an int.
    /// </summary>
    public const uint DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    public const uint DWMWA_BORDER_COLOR = 34;
    /// <summary>
    /// Read as a uint: nonzero means DWM keeps the window hidden, even though it may still report
    /// as visible.
    /// </summary>
    public const uint DWMWA_CLOAKED = 14;
    public const int DWMWCP_ROUND = 2;
    /// <summary>
    /// Both are zero, so HRESULT returns from dwmapi, uxtheme and combase and plain status codes
    /// compare against the same value.
    /// </summary>
    public const int S_OK = 0;
    public const int Success = 0;

    // Monitors and DPI.
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// A pseudo-handle, not a real pointer, passed to SetProcessDpiAwarenessContext. That call
    /// fails once the process awareness has already been set.
    /// </summary>
    public const nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

    // GDI.
    public const uint BiRgb = 0;
    /// <summary>
    /// BiRgb marks an uncompressed bitmap. DibRgbColors tells SetDIBitsToDevice that the colour
    /// table holds literal RGB values.
    /// </summary>
    public const uint DibRgbColors = 0;
    /// <summary>
    /// Format for BeginBufferedPaint that asks for a device-independent bitmap as the buffer.
    /// </summary>
    public const int BpbfDib = 1;
    public const int PsSolid = 0;
    /// <summary>
    /// SetBkMode value that leaves the background untouched behind text drawn with DrawText.
    /// </summary>
    public const int TransparentBackgroundMode = 1;
    public const uint DefaultCharset = 1;
    public const uint OutDefaultPrecis = 0;
    public const uint ClipDefaultPrecis = 0;
    /// <summary>
    /// DrawText format bits, combined with OR. DtVCenter only takes effect together with
    /// DtSingleLine. DtNoPrefix stops an ampersand from being read as an underline marker.
    /// </summary>
    public const uint DtLeft = 0x0000;
    public const uint DtVCenter = 0x0004;
    public const uint DtSingleLine = 0x0020;
    public const uint DtNoPrefix = 0x0800;

    // Clipboard and global memory.
    public const uint ClipboardUnicodeText = 13;
    /// <summary>
    /// Standard clipboard format ids: ClipboardUnicodeText carries null-terminated UTF-16 text, and
    /// CF_DIBV5 carries an image with a BITMAPV5HEADER.
    /// </summary>
    public const uint CF_DIBV5 = 17;
    /// <summary>
    /// SetClipboardData needs moveable global memory. Once that call succeeds the system owns the
    /// block, so it is not passed to GlobalFree afterwards.
    /// </summary>
    public const uint GmemMoveable = 0x0002;
    public const uint GmemZeroInit = 0x0040;

    // Notification area.
    public const uint NimAdd = 0;
    /// <summary>
    /// Shell_NotifyIcon commands. NimSetVersion with NotifyIconVersion4 in TimeoutOrVersion selects
    /// the version-4 layout of callback messages.
    /// </summary>
    public const uint NimModify = 1;
    public const uint NimDelete = 2;
    public const uint NimSetVersion = 4;
    /// <summary>
    /// Flags that say which NotifyIconData fields are valid; the shell ignores any field whose flag
    /// is clear.
    /// </summary>
    public const uint NifMessage = 0x01;
    public const uint NifIcon = 0x02;
    public const uint NifTip = 0x04;
    public const uint NifInfo = 0x10;
    /// <summary>
    /// InfoFlags value that picks the information icon for a balloon sent with NifInfo.
    /// </summary>
    public const uint NiifInfo = 0x01;
    public const uint NotifyIconVersion4 = 4;

    // List view and header messages.
    public const int LvmGetheader = 0x1000 + 31;
    /// <summary>
    /// List-view messages are offsets from 0x1000 and header messages offsets from 0x1200, the base
    /// values Windows uses for those control families.
    /// </summary>
    public const int LvmGettopindex = 0x1000 + 39;
    public const int LvmSetextendedlistviewstyle = 0x1000 + 54;
    /// <summary>
    /// LVM_SETEXTENDEDLISTVIEWSTYLE changes only the bits set in its mask argument, so this bit is
    /// needed as both mask and value to switch double buffering on.
    /// </summary>
    public const nint LvsExDoublebuffer = 0x00010000;
    public const int HdmGetitemcount = 0x1200;
    public const int HdmGetitemrect = 0x1200 + 7;

    /// <summary>
    /// Same layout as the Win32 RECT: four 32-bit edges, with Right and Bottom just past the last
    /// pixel, so width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PhysicalRectNative
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Same layout as POINT. It is passed by value to MonitorFromPoint and by reference where the
    /// callee rewrites it, as ClientToScreen does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Same layout as MSG, so GetMessage and PeekMessage can fill it and TranslateMessage and
    /// DispatchMessage can read it back. Private maps the trailing native field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Message
    {
        public nint Window;
        public uint MessageId;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public Point Point;
        public uint Private;
    }

    /// <summary>
    /// A delegate of any of these types, once passed to native code, must stay reachable from
    /// managed code while native code can still call it; otherwise the garbage collector may
    /// reclaim it and the next callback crashes.
    /// </summary>
    public delegate nint WindowProc(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Returning false stops EnumWindows early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint window, nint data);

    /// <summary>
    /// Called once per monitor with that monitor's bounds; returning false stops the enumeration.
    /// </summary>
    public delegate bool MonitorEnumProc(nint monitor, nint deviceContext, ref PhysicalRectNative bounds, nint data);

    /// <summary>
    /// Returning zero stops EnumFontFamiliesEx. The first two arguments point at native font
    /// structures, which are read in place.
    /// </summary>
    public delegate int EnumFontFamExProc(nint logicalFont, nint textMetric, uint fontType, nint data);

    /// <summary>
    /// Mirrors WNDCLASSEXW. Size must equal the marshalled size. WindowProcedure is marshalled as a
    /// raw function pointer, so the delegate it holds has to outlive the registered class.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WndClassEx
    {
        public uint Size;
        public uint Style;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public WindowProc WindowProcedure;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    /// <summary>
    /// Mirrors BITMAPINFOHEADER. A negative Height describes a top-down image whose first row is
    /// the top one; a positive Height describes a bottom-up image.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ColorsUsed;
        public uint ColorsImportant;
    }

    /// <summary>
    /// Header plus a single colour-table entry, the layout of BITMAPINFO. With BiRgb and 32-bit
    /// pixels the colour entry is not read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        public uint Colors;
    }

    /// <summary>
    /// Mirrors NOTIFYICONDATAW. The three string fields are copied into inline buffers of 128, 256
    /// and 64 UTF-16 units, so longer text is cut. TimeoutOrVersion carries the version when the
    /// struct is sent with NimSetVersion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconData
    {
        public uint Size;
        public nint WindowHandle;
        public uint Identifier;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    /// <summary>
    /// Size must be set to the marshalled size before GetMonitorInfo, or the call fails. Work is
    /// the monitor area minus the taskbar and docked bars.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MonitorInfoEx
    {
        public int Size;
        public PhysicalRectNative Monitor;
        public PhysicalRectNative Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
    }

    /// <summary>
    /// Mirrors FLASHWINFO; Size must be set before the struct is passed to FlashWindowEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FlashWindowInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    /// <summary>
    /// Mirrors LOGFONTW. FaceName is an inline buffer of 32 UTF-16 units, the longest face name the
    /// native struct holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LogFontW
    {
        public int Height;
        public int Width;
        public int Escapement;
        public int Orientation;
        public int Weight;
        public byte Italic;
        public byte Underline;
        public byte StrikeOut;
        public byte CharacterSet;
        public byte OutPrecision;
        public byte ClipPrecision;
        public byte Quality;
        public byte PitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FaceName;
    }

    // user32: windows and messages.
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RegisterClassExW")]
    public static extern ushort RegisterClassEx(ref WndClassEx windowClass);

    /// <summary>
    /// Returns zero on failure. Because SetLastError is set, the reason can be read with
    /// Marshal.GetLastWin32Error; the same holds for RegisterClassEx above, which returns a zero
    /// atom on failure.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW")]
    public static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);

    /// <summary>
    /// Only works on the thread that created the window.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint window);

    /// <summary>
    /// Default handling for any message a window procedure does not consume itself.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Returns int, not bool: positive for a message, zero for WM_QUIT and -1 on error. A loop that
    /// only tests for nonzero keeps running on errors.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    public static extern int GetMessage(out Message message, nint window, uint filterMin, uint filterMax);

    /// <summary>
    /// Never blocks; returns false when no matching message is queued.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PeekMessage(ref Message message, nint window, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TranslateMessage(ref Message message);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    public static extern nint DispatchMessage(ref Message message);

    /// <summary>
    /// Blocks until input matching the wake mask arrives, a handle is signalled or the timeout
    /// expires. With count and handles both zero it waits for messages only.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint MsgWaitForMultipleObjectsEx(uint count, nint handles, uint milliseconds, uint wakeMask, uint flags);

    /// <summary>
    /// Queues the message and returns at once. SendMessage below instead runs the target window
    /// procedure before it returns.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Posts WM_QUIT to the calling thread's queue, which ends that thread's GetMessage loop.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    public static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UpdateWindow(nint window);

    /// <summary>
    /// Two overloads: one takes a rectangle, the other a raw pointer, so passing zero invalidates
    /// the whole client area.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool InvalidateRect(nint window, ref PhysicalRectNative rectangle, [MarshalAs(UnmanagedType.Bool)] bool bErase);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool InvalidateRect(nint window, nint rectangle, [MarshalAs(UnmanagedType.Bool)] bool bErase);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsZoomed(nint window);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint window, uint flags);

    /// <summary>
    /// Used with GWL_EXSTYLE. The result is pointer-sized even though the style bits fit in 32.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint window, int index);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(nint window, out PhysicalRectNative rectangle);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetClientRect(nint window, out PhysicalRectNative rectangle);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ClientToScreen(nint window, ref Point point);

    /// <summary>
    /// Writes at most capacity characters, including the terminating null, into buffer. Returns the
    /// count without the null, or zero on failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
    public static extern int GetClassName(nint window, char* buffer, int capacity);

    /// <summary>
    /// Returns the id of the thread that created the window, which is the id AttachThreadInput
    /// takes.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
    public static extern nint FindWindow(string? className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowExW")]
    public static extern nint FindWindowEx(nint parent, nint childAfter, string? className, string? windowName);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// The system can refuse the request when the calling process is not in the foreground, and the
    /// result is then false.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BringWindowToTop(nint window);

    [DllImport("user32.dll")]
    public static extern nint SetFocus(nint window);

    [DllImport("user32.dll")]
    public static extern nint SetCapture(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ReleaseCapture();

    /// <summary>
    /// Joins two threads' input state so that focus and activation calls work across them. Each
    /// attach is undone by a matching call with fAttach false.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AttachThreadInput(uint attach, uint attachTo, [MarshalAs(UnmanagedType.Bool)] bool fAttach);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FlashWindowEx(ref FlashWindowInfo info);

    [DllImport("user32.dll")]
    public static extern short GetKeyState(int virtualKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out Point point);

    /// <summary>
    /// cursorName is an integer resource id; system cursors load with instance zero.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
    public static extern nint LoadCursor(nint instance, nint cursorName);

    [DllImport("user32.dll")]
    public static extern nint SetCursor(nint cursor);

    /// <summary>
    /// Fails, with the error in GetLastWin32Error, when another registration already holds the key
    /// combination. UnregisterHotKey takes the same window and id.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(nint window, int id);

    /// <summary>
    /// After a successful call the system owns the region, so the caller must not delete it.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int SetWindowRgn(nint window, nint region, [MarshalAs(UnmanagedType.Bool)] bool redraw);

    [DllImport("user32.dll")]
    public static extern nint WindowFromDC(nint deviceContext);

    /// <summary>
    /// Sets whether the window's content shows up in screen capture; GetWindowDisplayAffinity below
    /// reads the current setting.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowDisplayAffinity(nint window, out uint affinity);

    /// <summary>
    /// Each device context from GetDC goes back through ReleaseDC with the same window handle.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint window, nint deviceContext);

    [DllImport("user32.dll")]
    public static extern int FillRect(nint deviceContext, ref PhysicalRectNative rectangle, nint brush);

    /// <summary>
    /// A length of -1 means the text is null-terminated and the call measures it itself.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "DrawTextW")]
    public static extern int DrawText(nint deviceContext, string text, int length, ref PhysicalRectNative rectangle, uint format);

    // user32: monitors and DPI.
    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint window, uint flags);

    /// <summary>
    /// With MONITOR_DEFAULTTONEAREST these never return zero: a point or rectangle off every screen
    /// maps to the nearest monitor.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(Point point, uint flags);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromRect(ref PhysicalRectNative rectangle, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

    /// <summary>
    /// With a zero device context and clip, every monitor is passed to the callback.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDisplayMonitors(nint deviceContext, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetProcessDpiAwarenessContext(nint context);

    /// <summary>
    /// The returned handle goes through GetAwarenessFromDpiAwarenessContext before comparison,
    /// because one awareness level can have several handle values.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetThreadDpiAwarenessContext();

    [DllImport("user32.dll")]
    public static extern int GetAwarenessFromDpiAwarenessContext(nint context);

    // user32: clipboard.
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenClipboard(nint owner);

    /// <summary>
    /// Each successful OpenClipboard needs a CloseClipboard, or no other program can open the
    /// clipboard.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseClipboard();

    /// <summary>
    /// Frees the previous contents and makes the window given to OpenClipboard the owner.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// Returns zero on failure; the memory then still belongs to the caller, who frees it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetClipboardData(uint format, nint memory);

    /// <summary>
    /// Returns the same id for the same name in every process, or zero on failure.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RegisterClipboardFormatW")]
    public static extern uint RegisterClipboardFormat(string name);

    // kernel32.
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalAlloc(uint flags, nuint bytes);

    /// <summary>
    /// Returns the address of a moveable block. Each lock needs a matching GlobalUnlock before the
    /// handle is passed on.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalFree(nint memory);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    public static extern nint GetModuleHandle(string? moduleName);

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    // gdi32.
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint deviceContext, nint gdiObject);

    /// <summary>
    /// An object still selected into a device context must first be swapped out with SelectObject,
    /// whose return value is the object to put back.
    /// </summary>
    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint gdiObject);

    /// <summary>
    /// Returns a state number; passing it to RestoreDC undoes the clip and selection changes made
    /// since.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern int SaveDC(nint deviceContext);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RestoreDC(nint deviceContext, int savedState);

    [DllImport("gdi32.dll")]
    public static extern int IntersectClipRect(nint deviceContext, int left, int top, int right, int bottom);

    /// <summary>
    /// Copies the pixels described by info straight onto the device context, without scaling.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern int SetDIBitsToDevice(nint deviceContext, int x, int y, uint width, uint height,
        int sourceX, int sourceY, uint startScan, uint scanLines, nint bits, ref BitmapInfo info, uint colorUse);

    /// <summary>
    /// The colour is a COLORREF, laid out 0x00BBGGRR, so red sits in the lowest byte; SetTextColor
    /// below takes the same layout.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreatePen(int style, int width, uint color);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool MoveToEx(nint deviceContext, int x, int y, nint previous);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool LineTo(nint deviceContext, int x, int y);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateFontW")]
    public static extern nint CreateFont(int height, int width, int escapement, int orientation, int weight,
        uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision,
        uint quality, uint pitchAndFamily, string faceName);

    [DllImport("gdi32.dll")]
    public static extern uint SetTextColor(nint deviceContext, uint color);

    [DllImport("gdi32.dll")]
    public static extern int SetBkMode(nint deviceContext, int mode);

    /// <summary>
    /// Right and bottom are exclusive; the two ellipse sizes set how round the corners are.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

    /// <summary>
    /// Returns the number of fonts added, or zero on failure.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "AddFontResourceExW")]
    public static extern int AddFontResourceEx(string path, uint flags, nint reserved);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumFontFamiliesExW")]
    public static extern int EnumFontFamiliesEx(nint deviceContext, ref LogFontW logicalFont, EnumFontFamExProc callback, nint data, uint flags);

    // uxtheme.
    [DllImport("uxtheme.dll")]
    public static extern int BufferedPaintInit();

    /// <summary>
    /// Each BufferedPaintInit on a thread must be paired with a BufferedPaintUnInit on that same
    /// thread.
    /// </summary>
    [DllImport("uxtheme.dll")]
    public static extern int BufferedPaintUnInit();

    /// <summary>
    /// Returns a buffered-paint handle, or zero on failure. Drawing goes to the buffer context it
    /// returns, and EndBufferedPaint with fUpdateTarget true copies the buffer to the target.
    /// </summary>
    [DllImport("uxtheme.dll")]
    public static extern nint BeginBufferedPaint(nint targetDeviceContext, ref PhysicalRectNative target, int format, nint paintParameters, out nint bufferDeviceContext);

    [DllImport("uxtheme.dll")]
    public static extern int EndBufferedPaint(nint bufferedPaint, [MarshalAs(UnmanagedType.Bool)] bool fUpdateTarget);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    public static extern int SetWindowTheme(nint window, string? subAppName, string? subIdList);

    // dwmapi.
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint window, uint attribute, ref int value, int size);

    /// <summary>
    /// The size is taken as a long so that a call reading a rectangle into an <c>out var</c> picks
    /// the rectangle form below.
    /// </summary>
    public static int DwmGetWindowAttribute(nint window, uint attribute, out uint value, long size) =>
        DwmGetWindowAttributeUInt32(window, attribute, out value, checked((int)size));

    /// <summary>
    /// Binds the same native entry point as the rectangle overload, under a private name. The
    /// public wrapper narrows the size with checked, which throws OverflowException for values
    /// outside int range.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttributeUInt32(nint window, uint attribute, out uint value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint window, uint attribute, out PhysicalRectNative value, int size);

    // shell32.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    // combase.
    [DllImport("combase.dll")]
    public static extern int RoInitialize(uint initType);

    /// <summary>
    /// Each successful RoInitialize must be balanced by RoUninitialize on the same thread.
    /// </summary>
    [DllImport("combase.dll")]
    public static extern void RoUninitialize();
}
