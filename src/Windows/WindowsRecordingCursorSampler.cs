using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Reads the system cursor's position, visibility and shape for the recording timeline, so the
/// editor can redraw the cursor instead of baking it into frames. The shape is found by comparing
/// the current cursor handle with the shared system cursors.
/// </summary>
internal static class WindowsRecordingCursorSampler
{
    private const int CursorShowing = 0x00000001;

    private static readonly Lazy<(IntPtr Handle, RecordingTimelineCursorShape Shape)[]> SystemCursors = new(LoadSystemCursors);

    /// <summary>One cursor reading in physical desktop pixels.</summary>
    internal readonly record struct RecordingCursorSnapshot(
        int DesktopX,
        int DesktopY,
        RecordingTimelineCursorShape Shape,
        bool IsVisible);

    /// <summary>The cursor now, or null when Windows does not report it (secure desktop, no session).</summary>
    public static RecordingCursorSnapshot? Sample()
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info))
        {
            return null;
        }

        var visible = (info.Flags & CursorShowing) != 0 && info.Cursor != IntPtr.Zero;
        return new RecordingCursorSnapshot(info.X, info.Y, visible ? ShapeOf(info.Cursor) : RecordingTimelineCursorShape.Unknown, visible);
    }

    /// <summary>The cursor at a known position (from a mouse hook), with the current shape.</summary>
    public static RecordingCursorSnapshot SampleAt(int desktopX, int desktopY)
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info))
        {
            return new RecordingCursorSnapshot(desktopX, desktopY, RecordingTimelineCursorShape.Unknown, true);
        }

        var visible = (info.Flags & CursorShowing) != 0 && info.Cursor != IntPtr.Zero;
        return new RecordingCursorSnapshot(desktopX, desktopY, visible ? ShapeOf(info.Cursor) : RecordingTimelineCursorShape.Unknown, visible);
    }

    public static RecordingTimelineCursorShape ShapeOf(IntPtr cursor)
    {
        foreach (var (handle, shape) in SystemCursors.Value)
        {
            if (handle == cursor) return shape;
        }

        return RecordingTimelineCursorShape.Unknown;
    }

    private static (IntPtr, RecordingTimelineCursorShape)[] LoadSystemCursors()
    {
        (int Id, RecordingTimelineCursorShape Shape)[] ids =
        [
            (32512, RecordingTimelineCursorShape.Arrow),
            (32513, RecordingTimelineCursorShape.IBeam),
            (32514, RecordingTimelineCursorShape.Wait),
            (32515, RecordingTimelineCursorShape.Crosshair),
            (32516, RecordingTimelineCursorShape.UpArrow),
            (32642, RecordingTimelineCursorShape.ResizeDiagonalDown),
            (32643, RecordingTimelineCursorShape.ResizeDiagonalUp),
            (32644, RecordingTimelineCursorShape.ResizeHorizontal),
            (32645, RecordingTimelineCursorShape.ResizeVertical),
            (32646, RecordingTimelineCursorShape.Move),
            (32648, RecordingTimelineCursorShape.No),
            (32649, RecordingTimelineCursorShape.Hand),
            (32650, RecordingTimelineCursorShape.Busy),
            (32651, RecordingTimelineCursorShape.Help),
        ];
        var result = new List<(IntPtr, RecordingTimelineCursorShape)>(ids.Length);
        foreach (var (id, shape) in ids)
        {
            // Shared system cursors: the handle stays valid and equals what GetCursorInfo reports.
            var handle = LoadCursorW(IntPtr.Zero, id);
            if (handle != IntPtr.Zero) result.Add((handle, shape));
        }

        return result.ToArray();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public IntPtr Cursor;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadCursorW(IntPtr instance, IntPtr cursorName);
}
