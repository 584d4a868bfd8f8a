/*
 * Lists the visible top-level desktop windows and describes each one with three physical-pixel
 * rectangles, the display it overlaps most and a rounded-corner radius. GetEligibleWindows drives
 * EnumWindows through WindowCollection, which passes every handle to TryDescribe. TryDescribe
 * filters with IsEligibleWindow, then reads the window, DWM extended-frame and client-area bounds.
 * It drops windows whose bounds fail the size limits or that overlap no display. TryRefresh
 * re-describes a known handle and accepts the result only when the same process still owns it.
 * TryResolveCurrentCaptureBounds re-reads live geometry for a capture in progress.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static partial class WindowEnumerator
{
    private const uint CornerPreferenceDefault = 0;
    private const int MaxTextLength = 1024;
    /// <summary>
    /// In IsValidBounds, a rectangle is valid only when it is wider and taller than 2 pixels and no
    /// side exceeds this limit.
    /// </summary>
    private const int MaxWindowDimension = 16_384;
    private const uint GetAncestorRoot = 2;
    private const int GwlExStyle = -20;
    private const uint WsExToolWindow = 0x80;
    private const uint WsExAppWindow = 0x40000;
    private const uint DwmwaExtendedFrameBounds = 9;
    private const uint DwmwaCloaked = 14;
    private const uint DwmwaWindowCornerPreference = 33;
    private const uint DwmwcpRound = 2;
    private const uint DwmwcpRoundSmall = 3;
    private const double BaseCornerRadius = 12d;
    private const int MinCornerRadius = 8;
    private const int MaxCornerRadius = 24;

    public static IReadOnlyList<WindowDescriptor> GetEligibleWindows(
        IReadOnlyList<DisplayDescriptor> displays,
        uint excludedProcessId)
    {
        var collection = new WindowCollection(displays, excludedProcessId);
        // The collection's Add method is the callback. It always returns true, so enumeration
        // walks every top-level window. A false result from EnumWindows becomes a Win32Exception
        // carrying the last Win32 error.
        if (!NativeMethods.EnumWindows(collection.Add, IntPtr.Zero))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Windows could not enumerate the eligible windows.");
        }

        // The returned array is a separate copy of the collected list.
        return collection.Items.ToArray();
    }

    public static bool TryRefresh(
        WindowDescriptor source,
        IReadOnlyList<DisplayDescriptor> displays,
        out WindowDescriptor refreshed)
    {
        // Passing 0 disables the process exclusion during the refresh. The process-id comparison
        // rejects a handle now owned by another process, and on failure the caller gets the
        // original descriptor back.
        if (TryDescribe(source.Handle, displays, 0, out var described) && described!.ProcessId == source.ProcessId)
        {
            refreshed = described;
            return true;
        }

        refreshed = source;
        return false;
    }

    public static bool TryResolveCurrentCaptureBounds(
        WindowDescriptor source,
        DesktopPhysicalRect referenceCaptureBounds,
        int expectedWidth,
        int expectedHeight,
        out DesktopPhysicalRect currentCaptureBounds)
    {
        // A destroyed or recycled HWND cannot be resolved to current geometry.
        currentCaptureBounds = referenceCaptureBounds;
        // The handle must still exist, belong to the recorded process and report a window
        // rectangle. Otherwise the method returns false and leaves the reference bounds in place.
        if (source.Handle == IntPtr.Zero ||
            !NativeMethods.IsWindow(source.Handle) ||
            NativeMethods.GetWindowThreadProcessId(source.Handle, out var processId) == 0 ||
            processId != source.ProcessId ||
            !NativeMethods.GetWindowRect(source.Handle, out var rectangle))
        {
            return false;
        }

        var windowBounds = ToRect(rectangle);
        if (!IsValidBounds(windowBounds)) return false;
        var extendedFrameBounds = ReadExtendedFrameBounds(source.Handle, windowBounds);
        // The reference is compared in the order extended frame, window, content. If two stored
        // rectangles were equal, the first category in that order is the one re-read.
        var contentBounds = ReadContentBounds(source.Handle, windowBounds);

        // Preserve the exact rectangle category of the reference bounds.
        var resolvedBounds =
            referenceCaptureBounds == source.ExtendedFrameBounds ? extendedFrameBounds
            : referenceCaptureBounds == source.WindowBounds ? windowBounds
            : referenceCaptureBounds == source.ContentBounds ? contentBounds
            : default;
        // The live rectangle must keep the exact expected size, so a resized window returns false
        // and keeps the reference bounds.
        if (resolvedBounds.Width != expectedWidth || resolvedBounds.Height != expectedHeight) return false;
        currentCaptureBounds = resolvedBounds;
        return true;
    }

    private static bool TryDescribe(
        IntPtr windowHandle,
        IReadOnlyList<DisplayDescriptor> displays,
        uint excludedProcessId,
        out WindowDescriptor? descriptor)
    {
        descriptor = null;
        // Eligibility is checked first, so ineligible handles cost no further native queries.
        if (!IsEligibleWindow(windowHandle, excludedProcessId)) return false;
        if (NativeMethods.GetWindowThreadProcessId(windowHandle, out var processId) == 0) return false;
        // A process that cannot be opened yields a placeholder name rather than dropping the
        // window.
        var processName = GetProcessName(processId);
        var title = ReadWindowText(windowHandle);
        var className = ReadClassName(windowHandle);
        if (!NativeMethods.GetWindowRect(windowHandle, out var nativeRectangle)) return false;
        var windowBounds = ToRect(nativeRectangle);
        if (!IsValidBounds(windowBounds)) return false;
        var extendedFrameBounds = ReadExtendedFrameBounds(windowHandle, windowBounds);
        var contentBounds = ReadContentBounds(windowHandle, windowBounds);
        // The display is chosen from the extended frame bounds, which fall back to the window
        // rectangle. A window overlapping no display is dropped.
        var display = FindDisplay(displays, extendedFrameBounds);
        if (display is null) return false;

        var isMaximized = NativeMethods.IsZoomed(windowHandle);
        var prefersRoundedCorners = ReadRoundedCornerPreference(windowHandle, isMaximized);
        descriptor = new WindowDescriptor(windowHandle, processId, processName, title, className, display,
            windowBounds, extendedFrameBounds, contentBounds, isMaximized, prefersRoundedCorners,
            prefersRoundedCorners ? CalculateCornerRadius(display) : 0);
        return true;
    }

    /// <summary>
    /// A window qualifies only if it is visible and not minimized, is its own root ancestor, and
    /// gets no window back from GetWindow with 4. It must also have a readable process id.
    /// </summary>
    private static bool IsEligibleWindow(IntPtr windowHandle, uint excludedProcessId)
    {
        // ToolWindow surfaces are normally utilities; AppWindow is the
        // exception Windows uses for taskbar-hosted programs.
        if (windowHandle == IntPtr.Zero || !NativeMethods.IsWindow(windowHandle) || !NativeMethods.IsWindowVisible(windowHandle) || NativeMethods.IsIconic(windowHandle) ||
            NativeMethods.GetAncestor(windowHandle, GetAncestorRoot) != windowHandle ||
            NativeMethods.GetWindow(windowHandle, 4) != IntPtr.Zero ||
            NativeMethods.GetWindowThreadProcessId(windowHandle, out var processId) == 0)
        {
            return false;
        }

        // An excludedProcessId of zero excludes no process.
        if (excludedProcessId != 0 && processId == excludedProcessId) return false;
        var extendedStyle = unchecked((uint)NativeMethods.GetWindowLongPtr(windowHandle, GwlExStyle).ToInt64());
        if ((extendedStyle & WsExToolWindow) != 0 && (extendedStyle & WsExAppWindow) == 0) return false;

        var cloaked = 0u;
        // A failed cloaked query, meaning a negative HRESULT, is treated as not cloaked, so the
        // window stays eligible.
        return NativeMethods.DwmGetWindowAttribute(windowHandle, DwmwaCloaked, out cloaked, Marshal.SizeOf<uint>()) < 0 || cloaked == 0;
    }

    private static DesktopPhysicalRect ReadExtendedFrameBounds(IntPtr windowHandle, DesktopPhysicalRect fallback)
    {
        var result = NativeMethods.DwmGetWindowAttribute(windowHandle, DwmwaExtendedFrameBounds,
            out NativeMethods.PhysicalRectNative rectangle, Marshal.SizeOf<NativeMethods.PhysicalRectNative>());
        // Both a failed DWM call and an out-of-limits DWM rectangle fall back to the window
        // rectangle passed in.
        var bounds = result >= 0 ? ToRect(rectangle) : fallback;
        return IsValidBounds(bounds) ? bounds : fallback;
    }

    private static DesktopPhysicalRect ReadContentBounds(IntPtr windowHandle, DesktopPhysicalRect fallback)
    {
        if (!NativeMethods.GetClientRect(windowHandle, out var client))
        {
            return fallback;
        }

        // The client area starts at (0,0). Mapping that origin and the client's bottom-right
        // corner through ClientToScreen gives the content area in screen coordinates, and either
        // mapping failing returns the fallback.
        var topLeft = new NativeMethods.Point();
        var bottomRight = new NativeMethods.Point { X = client.Right, Y = client.Bottom };
        if (!NativeMethods.ClientToScreen(windowHandle, ref topLeft) ||
            !NativeMethods.ClientToScreen(windowHandle, ref bottomRight))
        {
            return fallback;
        }

        var bounds = new DesktopPhysicalRect(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
        return IsValidBounds(bounds) ? bounds : fallback;
    }

    private static DisplayDescriptor? FindDisplay(IReadOnlyList<DisplayDescriptor> displays, DesktopPhysicalRect bounds)
    {
        DisplayDescriptor? bestDisplay = null;
        var bestArea = 0L;
        foreach (var display in displays)
        {
            var intersection = display.PhysicalBounds.Intersect(bounds);
            var area = intersection.Width > 0 && intersection.Height > 0 ? (long)intersection.Width * intersection.Height : 0;
            // Only a strictly larger overlap replaces the best, so ties keep the earlier display
            // and a zero overlap never selects one. For example, a window overlapping display A by
            // 3000 px² and B by 7000 px² goes to B.
            if (area <= bestArea) continue;
            bestDisplay = display;
            bestArea = area;
        }

        return bestDisplay;
    }

    private static string GetProcessName(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById(checked((int)processId));
            // A blank name falls back to "unknown-process". So do the listed exceptions, such as a
            // process that has exited or cannot be opened.
            return string.IsNullOrWhiteSpace(process.ProcessName) ? "unknown-process" : process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            return "unknown-process";
        }
    }

    private static unsafe string ReadClassName(IntPtr windowHandle)
    {
        // The name is read into a 256-char stack buffer. A zero or negative length returns an
        // empty string, and the slice is clamped to the buffer size.
        Span<char> classNameBuffer = stackalloc char[256];
        int length;
        fixed (char* buffer = &classNameBuffer.GetPinnableReference())
        {
            length = NativeMethods.GetClassName(windowHandle, buffer, classNameBuffer.Length);
        }

        return length <= 0 ? string.Empty : new string(classNameBuffer[..Math.Min(length, classNameBuffer.Length)]);
    }

    private static bool ReadRoundedCornerPreference(IntPtr windowHandle, bool isMaximized)
    {
        // Maximized windows never report rounded corners. If the attribute cannot be read, rounded
        // corners are assumed. Otherwise only the default, round or round-small preferences count.
        if (isMaximized) return false;
        var result = NativeMethods.DwmGetWindowAttribute(windowHandle, DwmwaWindowCornerPreference,
            out uint preference, Marshal.SizeOf<uint>());

        return result < 0 || preference is CornerPreferenceDefault
            or DwmwcpRound or DwmwcpRoundSmall;
    }

    private static int CalculateCornerRadius(DisplayDescriptor display)
    {
        // Microsoft documents modern shell corners as 8 DPI px; enlarge moderately
        // for the stronger HDR presentation while capping high-scale displays.
        return Math.Clamp((int)Math.Round(BaseCornerRadius * display.CaptureScale, MidpointRounding.AwayFromZero),
            MinCornerRadius, MaxCornerRadius);
    }

    private static DesktopPhysicalRect ToRect(NativeMethods.PhysicalRectNative rectangle) =>
        new(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);

    private static bool IsValidBounds(DesktopPhysicalRect bounds) =>
        bounds.Width > 2 && bounds.Height > 2 && bounds.Width <= MaxWindowDimension && bounds.Height <= MaxWindowDimension;

    private sealed class WindowCollection(IReadOnlyList<DisplayDescriptor> displays, uint excludedProcessId)
    {
        public List<WindowDescriptor> Items { get; } = [];

        /// <summary>
        /// The data argument is ignored. Handles that TryDescribe rejects are skipped, and
        /// returning true keeps EnumWindows going.
        /// </summary>
        public bool Add(IntPtr windowHandle, IntPtr data)
        {
            if (TryDescribe(windowHandle, displays, excludedProcessId, out var descriptor) && descriptor is not null)
            {
                Items.Add(descriptor);
            }

            return true;
        }
    }
}
