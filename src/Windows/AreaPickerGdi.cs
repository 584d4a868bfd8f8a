using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The GDI calls the native area and window pickers paint with (paint structs, regions, memory DCs,
/// alpha blits), and the pixel copies they blit: the frozen frame itself, a dimmed copy for the area
/// outside a selection and a highlighted copy for a hovered window.
/// </summary>
internal static class AreaPickerGdi
{
    public const int RgnOr = 2;
    public const int RgnXor = 3;
    public const int DcBrush = 18;

    /// <summary>The share of each channel the dimmed copy keeps.</summary>
    private const float DimLevel = 0.55f;

    /// <summary>How far the highlighted copy moves toward the highlight tint.</summary>
    private const float HighlightLevel = 0.16f;

    [StructLayout(LayoutKind.Sequential)]
    public struct PaintStruct
    {
        public nint DeviceContext;
        public int Erase;
        public NativeMethods.PhysicalRectNative PaintRectangle;
        public int Restore;
        public int IncrementalUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BlendFunction
    {
        public byte BlendOperation;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>The frame's BGRA pixels in an array of their own, so they can be pinned for the overlay's life.</summary>
    public static byte[] FramePixels(AcquiredFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return frame.BgraPixels.ToArray();
    }

    /// <summary>A copy with every colour channel scaled to 55%; alpha is kept.</summary>
    public static byte[] CreateDimPixels(byte[] pixels)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        var dimmed = new byte[pixels.Length];
        for (int index = 0; index + 3 < pixels.Length; index += 4)
        {
            dimmed[index] = (byte)(pixels[index] * DimLevel);
            dimmed[index + 1] = (byte)(pixels[index + 1] * DimLevel);
            dimmed[index + 2] = (byte)(pixels[index + 2] * DimLevel);
            dimmed[index + 3] = pixels[index + 3];
        }
        return dimmed;
    }

    /// <summary>A copy moved 16% toward a light accent blue (RGB 96, 160, 255); alpha is kept.</summary>
    public static byte[] CreateHighlightPixels(byte[] pixels)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        var highlighted = new byte[pixels.Length];
        for (int index = 0; index + 3 < pixels.Length; index += 4)
        {
            highlighted[index] = Toward(pixels[index], 255);
            highlighted[index + 1] = Toward(pixels[index + 1], 160);
            highlighted[index + 2] = Toward(pixels[index + 2], 96);
            highlighted[index + 3] = pixels[index + 3];
        }
        return highlighted;
    }

    private static byte Toward(byte value, int target) =>
        (byte)Math.Round(value + (target - value) * HighlightLevel);

    [DllImport("user32.dll")]
    public static extern nint BeginPaint(nint window, ref PaintStruct paint);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EndPaint(nint window, ref PaintStruct paint);

    [DllImport("user32.dll")]
    public static extern int GetUpdateRgn(nint window, nint region, [MarshalAs(UnmanagedType.Bool)] bool erase);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool InvalidateRgn(nint window, nint region, [MarshalAs(UnmanagedType.Bool)] bool erase);

    [DllImport("gdi32.dll")]
    public static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetRectRgn(nint region, int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    public static extern int CombineRgn(nint destination, nint source1, nint source2, int mode);

    [DllImport("gdi32.dll")]
    public static extern int OffsetRgn(nint region, int x, int y);

    [DllImport("gdi32.dll")]
    public static extern int SelectClipRgn(nint deviceContext, nint region);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool LPtoDP(nint deviceContext, ref Point points, int count);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint deviceContext);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteDC(nint deviceContext);

    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint deviceContext, ref NativeMethods.BitmapInfo info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    public static extern nint GetStockObject(int index);

    [DllImport("gdi32.dll")]
    public static extern uint SetDCBrushColor(nint deviceContext, uint color);

    [DllImport("gdi32.dll", EntryPoint = "GdiAlphaBlend")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GdiAlphaBlend(nint destination, int x, int y, int width, int height,
        nint source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, BlendFunction blend);
}
