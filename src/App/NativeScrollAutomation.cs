using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.App;

/// <summary>
/// Scrolls the window under a scrolling capture for the user, where that window has a standard
/// scroll bar Windows can read and move: a page at a time, with the wheel as the fallback when a
/// page message does not move it. Apps that draw their own scroll bars are left to manual
/// scrolling.
/// </summary>
internal sealed class NativeScrollAutomation
{
    private const int SbHorizontal = 0;
    private const int SbVertical = 1;
    private const uint SifAll = 0x17;
    private const uint WmHScroll = 0x0114;
    private const uint WmVScroll = 0x0115;
    private const uint WmMouseWheel = 0x020A;
    private const uint WmMouseHWheel = 0x020E;
    private const int SbPageDown = 3;
    private const int WheelDelta = 120;
    private const uint GaRoot = 2;

    private readonly nint _window;
    private readonly int _bar;
    private readonly DesktopPhysicalPoint _center;

    private NativeScrollAutomation(nint window, int bar, DesktopPhysicalPoint center)
    {
        _window = window;
        _bar = bar;
        _center = center;
    }

    /// <summary>A scroll position as Windows reports it; the effective maximum is the last position a full page can start at.</summary>
    internal readonly record struct ScrollPosition(int Position, int Minimum, int RawMaximum, int EffectiveMaximum, uint PageSize)
    {
        public bool IsAtEnd => Position >= EffectiveMaximum;
    }

    public static bool TryCreate(
        DesktopPhysicalRect bounds,
        StitchDirection direction,
        out NativeScrollAutomation? automation,
        out string? unavailableMessage)
    {
        automation = null;
        var center = new DesktopPhysicalPoint(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        var bar = direction == StitchDirection.Horizontal ? SbHorizontal : SbVertical;
        var root = GetAncestor(WindowFromPoint(new NativePoint { X = center.X, Y = center.Y }), GaRoot);
        // From the window under the area's centre up to its top-level window, the first one with
        // a scroll bar that has somewhere to go.
        for (var window = WindowFromPoint(new NativePoint { X = center.X, Y = center.Y }); window != 0; window = window == root ? 0 : GetParent(window))
        {
            var candidate = new NativeScrollAutomation(window, bar, center);
            if (candidate.TryGetPosition(out var position) && position.RawMaximum > position.Minimum)
            {
                automation = candidate;
                unavailableMessage = null;
                return true;
            }
        }

        unavailableMessage = "The selected source has no standard scroll bar GaldaVio Pro can move. Scroll it yourself and continue.";
        return false;
    }

    public bool TryGetPosition(out ScrollPosition position)
    {
        var info = new ScrollInfo { Size = (uint)Marshal.SizeOf<ScrollInfo>(), Mask = SifAll };
        if (!IsWindow(_window) || !GetScrollInfo(_window, _bar, ref info))
        {
            position = default;
            return false;
        }

        var effective = Math.Max(info.Minimum, info.Maximum - Math.Max(0, (int)info.Page - 1));
        position = new ScrollPosition(info.Position, info.Minimum, info.Maximum, effective, info.Page);
        return true;
    }

    /// <summary>One page on, by the scroll bar's own page message.</summary>
    public bool TryAdvance()
    {
        if (!IsWindow(_window))
        {
            return false;
        }

        SendMessage(_window, _bar == SbVertical ? WmVScroll : WmHScroll, SbPageDown, 0);
        return true;
    }

    /// <summary>Three wheel notches at the area's centre, for windows that ignore page messages.</summary>
    public bool TryFallbackAdvance()
    {
        if (!IsWindow(_window))
        {
            return false;
        }

        var delta = (nint)(-3 * WheelDelta << 16);
        var at = (nint)((_center.Y & 0xFFFF) << 16 | (_center.X & 0xFFFF));
        return PostMessage(_window, _bar == SbVertical ? WmMouseWheel : WmMouseHWheel, _bar == SbVertical ? delta : -delta, at);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ScrollInfo
    {
        public uint Size;
        public uint Mask;
        public int Minimum;
        public int Maximum;
        public uint Page;
        public int Position;
        public int TrackPosition;
    }

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint GetParent(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool GetScrollInfo(nint window, int bar, ref ScrollInfo info);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
}
