/*
 * Builds a crosshair cursor in memory, sized for a given DPI, and caches one cursor per pixel
 * size. Handle turns the DPI into a square size and, under one lock, returns the cached native
 * cursor or builds a new one with Create, falling back to a stock system cursor when building
 * fails. For wraps that handle in a Windows Forms cursor, cached by the same size key. Create
 * paints a black plus sign with a white border into 32-bit pixels and derives a monochrome mask
 * from the pixels left unpainted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WinCursor = System.Windows.Forms.Cursor;

namespace GaldaVio.Windows;

/// <summary>
/// Provides a sharp, DPI-scaled Win32 crosshair cursor. The bitmap is sized per DPI so the glyph stays centred at every scale.
/// </summary>
internal static class CrosshairCursor
{
    private const int StandardSize = 32;
    private static readonly object Gate = new();
    /// <summary>
    /// Native cursors keyed by pixel size; nothing here removes or destroys them, so they live as
    /// long as the process.
    /// </summary>
    private static readonly Dictionary<int, nint> Handles = new();
    private static readonly Dictionary<int, WinCursor> FormsCursors = new();

    /// <summary>Returns a shared sharp cursor sized for the supplied device DPI.</summary>
    public static nint Handle(double dpi)
    {
        var size = SizeFor(dpi);
        lock (Gate)
        {
            if (!Handles.TryGetValue(size, out var handle))
            {
                handle = Create(size);
                if (handle == IntPtr.Zero)
                    return NativeMethods.LoadCursor(IntPtr.Zero, new IntPtr(32515));
                Handles[size] = handle;
            }
            return handle;
        }
    }

    /// <summary>Returns a DPI-scaled Windows Forms cursor with a stable handle.</summary>
    public static WinCursor For(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        var size = SizeFor(control.DeviceDpi);
        lock (Gate)
        {
            if (!FormsCursors.TryGetValue(size, out var cursor))
            {
                // Handle takes Gate again while this thread already holds it; C# lock is
                // re-entrant, so this does not deadlock.
                cursor = new WinCursor(Handle(control.DeviceDpi));
                FormsCursors[size] = cursor;
            }
            return cursor;
        }
    }

    private static int SizeFor(double dpi)
    {
        // A non-finite or non-positive DPI counts as 96. For example, 144 DPI gives scale 1.5 and
        // size 48; anything below 96 DPI is clamped up to 32, and the top of the range to 256.
        var scale = double.IsFinite(dpi) && dpi > 0 ? dpi / 96d : 1;
        return Math.Clamp((int)Math.Round(StandardSize * scale), StandardSize, 256);
    }

    private static nint Create(int size)
    {
        var scale = size / (double)StandardSize;
        var thickness = Math.Max(1, (int)Math.Round(scale));
        var outline = Math.Max(1, (int)Math.Round(scale));
        // At size 48: thickness and outline are Math.Round(1.5) = 2, arm is Math.Round(13.5) = 14
        // (rounding to even), centre is 24, and left is 23.
        var arm = (int)Math.Round(9 * scale);
        var centre = size / 2;
        var left = centre - thickness / 2;
        var pixels = new int[size * size];
        // Clips the rectangle to the bitmap, so parts of the outline that fall outside the bitmap
        // are dropped rather than indexing out of range.
        void Fill(int x, int y, int width, int height, int colour)
        {
            for (var yy = Math.Max(0, y); yy < Math.Min(size, y + height); yy++)
                for (var xx = Math.Max(0, x); xx < Math.Min(size, x + width); xx++)
                    pixels[yy * size + xx] = colour;
        }
        var outlineStart = centre - arm;
        var outlineEnd = centre + arm + 1;
        const int opaqueWhite = unchecked((int)0xFFFFFFFF);
        const int opaqueBlack = unchecked((int)0xFF000000);
        // The white bars are wider by outline on every side and are drawn first; the black bars
        // painted over them leave a white border.
        Fill(left - outline, outlineStart - outline, thickness + outline * 2, outlineEnd - outlineStart + outline * 2, opaqueWhite);
        Fill(outlineStart - outline, left - outline, outlineEnd - outlineStart + outline * 2, thickness + outline * 2, opaqueWhite);
        Fill(left, outlineStart, thickness, outlineEnd - outlineStart, opaqueBlack);
        Fill(outlineStart, left, outlineEnd - outlineStart, thickness, opaqueBlack);

        // Mask rows are padded to a 2-byte boundary; size 48 gives 6 bytes per row.
        var maskStride = ((size + 15) / 16) * 2;
        var mask = new byte[maskStride * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                if (pixels[y * size + x] == 0)
                    mask[y * maskStride + (x / 8)] |= (byte)(0x80 >> (x % 8));
        // The negative height makes the DIB top-down, so the pixel array's first row is the top of
        // the cursor.
        var header = new BitmapInfoHeader { Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = size, Height = -size, Planes = 1, BitCount = 32 };
        var colour = CreateDIBSection(IntPtr.Zero, ref header, 0, out var bits, IntPtr.Zero, 0);
        var maskBitmap = CreateBitmap(size, size, 1, 1, mask);
        try
        {
            if (colour == IntPtr.Zero || bits == IntPtr.Zero || maskBitmap == IntPtr.Zero)
                return IntPtr.Zero;
            Marshal.Copy(pixels, 0, bits, pixels.Length);
            var info = new IconInfo { IsIcon = false, HotspotX = centre, HotspotY = centre, Mask = maskBitmap, Colour = colour };
            return CreateIconIndirect(ref info);
        }
        finally
        {
            // Runs on every path, including failure; the cursor does not depend on these bitmaps
            // once it exists.
            if (colour != IntPtr.Zero)
                NativeMethods.DeleteObject(colour);
            if (maskBitmap != IntPtr.Zero)
                NativeMethods.DeleteObject(maskBitmap);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
        public int HotspotX, HotspotY;
        public IntPtr Mask, Colour;
    }

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr deviceContext, ref BitmapInfoHeader header,
        uint usage, out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitCount, byte[] bits);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconIndirect(ref IconInfo info);
}
