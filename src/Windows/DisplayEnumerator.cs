using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The displays as the process sees them now (it is per-monitor DPI aware): each monitor's handle,
/// device name, physical bounds, DPI and capture scale, whether it is primary, its colour state
/// and rotation. Read fresh on every call, so layout changes show at once.
/// </summary>
internal static class DisplayEnumerator
{
    private const uint MonitorInfoPrimary = 0x00000001;
    private const uint MonitorDefaultToNearest = 0x00000002;
    private const int MdtEffectiveDpi = 0;
    private const int EnumCurrentSettings = -1;

    public static IReadOnlyList<DisplayDescriptor> GetDisplays()
    {
        var monitors = new List<nint>();
        NativeMethods.MonitorEnumProc callback = (monitor, _, ref _, _) =>
        {
            monitors.Add(monitor);
            return true;
        };
        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        // Keeps the delegate from being collected while native code may still call it during the
        // enumeration.
        GC.KeepAlive(callback);
        var displays = new List<DisplayDescriptor>(monitors.Count);
        foreach (var monitor in monitors)
        {
            // Monitors whose info cannot be read or whose bounds are empty are dropped, so the
            // result can be shorter than the enumerated list.
            if (Describe(monitor) is { } display) displays.Add(display);
        }

        // Primary first, then left to right and top to bottom, so indexes are stable.
        return displays
            .OrderByDescending(display => display.IsPrimary)
            .ThenBy(display => display.PhysicalBounds.Left)
            .ThenBy(display => display.PhysicalBounds.Top)
            .ToArray();
    }

    /// <summary>
    /// Falls back to the first display when none is flagged primary, and returns null only when no
    /// display could be described.
    /// </summary>
    public static DisplayDescriptor? GetPrimaryDisplay() =>
        GetDisplays().FirstOrDefault(display => display.IsPrimary) ?? GetDisplays().FirstOrDefault();

    /// <summary>The display the cursor is on, or the nearest one to it.</summary>
    public static DisplayDescriptor? GetDisplayUnderCursor()
    {
        if (!NativeMethods.GetCursorPos(out var point)) return GetPrimaryDisplay();
        var monitor = NativeMethods.MonitorFromPoint(point, MonitorDefaultToNearest);
        // An unreadable cursor position, no monitor, or a monitor that cannot be described all
        // fall back to the primary display.
        return monitor == 0 ? GetPrimaryDisplay() : Describe(monitor) ?? GetPrimaryDisplay();
    }

    private static DisplayDescriptor? Describe(nint monitor)
    {
        var info = new NativeMethods.MonitorInfoEx { Size = Marshal.SizeOf<NativeMethods.MonitorInfoEx>() };
        if (!NativeMethods.GetMonitorInfo(monitor, ref info)) return null;
        var bounds = new DesktopPhysicalRect(info.Monitor.Left, info.Monitor.Top, info.Monitor.Right, info.Monitor.Bottom);
        if (bounds.IsEmpty) return null;
        // 96 DPI means scale 1. It is kept when GetDpiForMonitor returns a failing HRESULT or a
        // zero value.
        double dpiX = 96, dpiY = 96;
        if (GetDpiForMonitor(monitor, MdtEffectiveDpi, out var x, out var y) >= 0 && x > 0 && y > 0)
        {
            dpiX = x;
            dpiY = y;
        }

        var deviceName = info.DeviceName ?? string.Empty;
        // The capture scale comes from the horizontal DPI only, so 144 DPI gives 1.5.
        return new DisplayDescriptor(
            monitor,
            deviceName,
            bounds,
            dpiX,
            dpiY,
            dpiX / 96d,
            (info.Flags & MonitorInfoPrimary) != 0,
            DxgiDisplayColorProbe.TryDescribe(monitor, deviceName),
            ReadRotation(deviceName));
    }

    private static DisplayRotation ReadRotation(string deviceName)
    {
        // The size must be filled in before the call, because the API reads it to learn how large
        // the structure is.
        var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        if (string.IsNullOrEmpty(deviceName) || !EnumDisplaySettingsW(deviceName, EnumCurrentSettings, ref mode))
        {
            return DisplayRotation.Unknown;
        }

        // The value is cast directly, so the enum's first four members must keep the orientation
        // order of 0 to 3.
        return mode.DisplayOrientation is >= 0 and <= 3 ? (DisplayRotation)mode.DisplayOrientation : DisplayRotation.Unknown;
    }

    /// <summary>DEVMODEW, display variant of the union.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public short SpecVersion;
        public short DriverVersion;
        public short Size;
        public short DriverExtra;
        public int Fields;
        public int PositionX;
        public int PositionY;
        /// <summary>
        /// From PositionX to DisplayFixedOutput, the fields follow the display branch of the native
        /// union.
        /// </summary>
        public int DisplayOrientation;
        public int DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FormName;
        public short LogPixels;
        public int BitsPerPel;
        public int PelsWidth;
        public int PelsHeight;
        public int DisplayFlags;
        public int DisplayFrequency;
        public int IcmMethod;
        public int IcmIntent;
        public int MediaType;
        public int DitherType;
        public int Reserved1;
        public int Reserved2;
        public int PanningWidth;
        public int PanningHeight;
    }

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplaySettingsW(string deviceName, int modeNumber, ref DevMode mode);
}
