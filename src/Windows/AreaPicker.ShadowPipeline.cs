/*
 * Builds the drop shadow and the drawing surface behind each piece of chrome.
 * AreaPickerShadow.Render turns a rounded rectangle into a blurred buffer of premultiplied 32-bit
 * pixels in which only alpha is set. AreaPickerSprite.Begin allocates or reuses a GDI DIB section
 * and copies that buffer into its bits. It then returns a GDI+ Graphics over the same memory, so
 * panels paint directly on top of the shadow. Blit blends the finished bits onto a target device
 * context at a constant opacity. The shadow is re-rendered only when its size, body, radius or
 * settings change.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>
/// Blur is halved to get the box radius. OffsetY moves the silhouette down. Opacity scales full
/// coverage on a 0–255 scale.
/// </summary>
internal readonly record struct AreaShadow(int Blur, int OffsetY, int Opacity);

// A panel's shape blurred on the CPU: the silhouette sits opaque at its offset position and three
// box-blur passes over rows and columns soften it. Cost is linear in the spread and independent of
// the offset. The alpha truncates after each pass.
internal static class AreaPickerShadow
{
    /// <summary>
    /// Coverage holds 0 or 255 per pixel, is blurred in place, then scaled into the alpha bytes.
    /// </summary>
    public static byte[] Render(int width, int height, Rectangle body, int radius, AreaShadow shadow)
    {
        var coverage = new int[width * height];
        // Only Y moves, so the shadow sits OffsetY below the body at the same width.
        FillRounded(coverage, width, height, body with { Y = body.Y + shadow.OffsetY }, radius);

        var scratch = new int[coverage.Length];
        // Blur 24 gives half 12, a 25-pixel window. A Blur of 0 or 1 still blurs with half 1.
        var half = Math.Max(1, (shadow.Blur + 1) / 2);
        for (var pass = 0; pass < 3; pass++)
        {
            // Rows go from coverage into scratch and columns back into coverage, so each pass ends
            // with the result in coverage.
            BlurRows(coverage, scratch, width, height, half);
            BlurColumns(scratch, coverage, width, height, half);
        }

        var pixels = new byte[width * height * 4];
        // Full coverage at Opacity 72 gives 255 × 72 / 255 = 72 alpha.
        for (var i = 0; i < coverage.Length; i++)
        {
            // Premultiplied black: only the alpha channel is written.
            pixels[i * 4 + 3] = (byte)Math.Clamp(coverage[i] * shadow.Opacity / 255, 0, 255);
        }

        return pixels;
    }

    // Scanline coverage: each row of the rounded rectangle is filled between its inset edges.
    private static void FillRounded(int[] coverage, int width, int height, Rectangle shape, int radius)
    {
        // A negative radius becomes 0, and a radius larger than half the shorter side is cut to
        // that half.
        radius = Math.Clamp(radius, 0, Math.Min(shape.Width, shape.Height) / 2);
        var first = Math.Max(0, shape.Top);
        var last = Math.Min(height, shape.Bottom);
        for (var y = first; y < last; y++)
        {
            double inset = 0;
            // Measured at the row's centre. above is positive in the top corner band and below in
            // the bottom band; reach is how deep the row lies in that band.
            var above = shape.Top + radius - (y + 0.5);
            var below = y + 0.5 - (shape.Bottom - radius);
            var reach = Math.Max(above, below);
            // With radius 10, the top row has reach 9.5, so the inset is 10 − √(100 − 90.25) ≈
            // 6.88 on each side.
            if (reach > 0) inset = radius - Math.Sqrt(Math.Max(0, (double)radius * radius - reach * reach));

            // Edges round to whole pixels and clip to the buffer, so the silhouette is hard-edged
            // until the blur softens it.
            var from = Math.Max(0, (int)Math.Round(shape.Left + inset));
            var to = Math.Min(width, (int)Math.Round(shape.Right - inset));
            for (var x = from; x < to; x++) coverage[y * width + x] = 255;
        }
    }

    /// <summary>
    /// Sliding box sum over a window of 2·radius + 1. Pixels outside the row count as 0, so values
    /// fall off near the edges. Integer division truncates each average.
    /// </summary>
    private static void BlurRows(int[] source, int[] target, int width, int height, int radius)
    {
        var window = radius * 2 + 1;
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            var sum = 0;
            // Seeds the sum with the window centred on x = 0.
            for (var x = -radius; x <= radius; x++) sum += x >= 0 && x < width ? source[row + x] : 0;

            for (var x = 0; x < width; x++)
            {
                // Writes the average, then slides the window by adding the pixel at x + radius + 1
                // and dropping the one at x − radius.
                target[row + x] = sum / window;
                var leaving = x - radius;
                var arriving = x + radius + 1;
                sum += (arriving < width ? source[row + arriving] : 0)
                     - (leaving >= 0 ? source[row + leaving] : 0);
            }
        }
    }

    /// <summary>
    /// The same box blur, stepping down each column by width.
    /// </summary>
    private static void BlurColumns(int[] source, int[] target, int width, int height, int radius)
    {
        var window = radius * 2 + 1;
        for (var x = 0; x < width; x++)
        {
            var sum = 0;
            for (var y = -radius; y <= radius; y++) sum += y >= 0 && y < height ? source[y * width + x] : 0;

            for (var y = 0; y < height; y++)
            {
                target[y * width + x] = sum / window;
                var leaving = y - radius;
                var arriving = y + radius + 1;
                sum += (arriving < height ? source[arriving * width + x] : 0)
                     - (leaving >= 0 ? source[leaving * width + x] : 0);
            }
        }
    }
}

// A 32-bit premultiplied DIB: the shadow is copied in, the panel is drawn over it with GDI+, and the
// result is alpha-blended onto the target.
internal sealed class AreaPickerSprite : IDisposable
{
    /// <summary>
    /// _context is a memory DC, _bitmap the DIB selected into it, and _previousBitmap what that DC
    /// held before, restored on release. _bits points at the DIB pixels that _surface also draws
    /// into.
    /// </summary>
    private nint _context;
    private nint _bitmap;
    private nint _previousBitmap;
    private nint _bits;
    private Bitmap _surface;

    /// <summary>
    /// The last rendered shadow, reused while _shadowKey matches.
    /// </summary>
    private byte[] _shadow;

    // Keys compare by value, so restating an identical shadow reuses the rendered buffer.
    private (int Width, int Height, Rectangle Body, int Radius, AreaShadow Key) _shadowKey;

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>
    /// Cleared to null whenever the surface is released, including on reallocation.
    /// </summary>
    public string Content { get; set; }
    /// <summary>
    /// Incremented on every successful Begin.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Returns null if allocation fails; otherwise the caller owns and must dispose the Graphics.
    /// </summary>
    public Graphics Begin(int width, int height, Rectangle body, int radius, AreaShadow shadow)
    {
        if (!Allocate(width, height)) return null;

        var key = (width, height, body, radius, shadow);
        if (_shadow is null || _shadowKey != key)
        {
            _shadow = AreaPickerShadow.Render(width, height, body, radius, shadow);
            _shadowKey = key;
        }

        // Overwrites every pixel, erasing the previous drawing, before the new panel is painted.
        Marshal.Copy(_shadow, 0, _bits, _shadow.Length);
        Version++;

        var graphics = Graphics.FromImage(_surface);
        SmoothGraphics.Prepare(graphics);
        return graphics;
    }

    public void Blit(nint target, int x, int y, float opacity)
    {
        // Nothing is drawn without an allocated context and a positive size.
        if (_context == 0 || Width <= 0 || Height <= 0) return;
        // Opacity 0.5 gives 127.5, which rounds to even as 128. A level of 0 skips the call.
        var level = (byte)Math.Clamp((int)MathF.Round(opacity * 255), 0, 255);
        if (level == 0) return;

        AreaPickerGdi.GdiAlphaBlend(target, x, y, Width, Height, _context, 0, 0, Width, Height,
            new AreaPickerGdi.BlendFunction { SourceConstantAlpha = level, AlphaFormat = 1 });
    }

    /// <summary>
    /// Keeps the current DIB when the size is unchanged. Otherwise it releases and recreates it,
    /// returning false with everything released if a GDI call fails.
    /// </summary>
    private bool Allocate(int width, int height)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        if (_bits != 0 && width == Width && height == Height) return true;
        Release();

        // A negative height makes the DIB top-down, matching the GDI+ bitmap laid over the same bits.
        var info = new NativeMethods.BitmapInfo
        {
            Header = new NativeMethods.BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32,
                Compression = 0,
            },
        };

        _context = AreaPickerGdi.CreateCompatibleDC(0);
        if (_context == 0) return false;

        _bitmap = AreaPickerGdi.CreateDIBSection(_context, ref info, 0, out _bits, 0, 0);
        if (_bitmap == 0 || _bits == 0)
        {
            Release();
            return false;
        }

        // The previous selection is saved so Release can put it back before deleting the DC.
        _previousBitmap = NativeMethods.SelectObject(_context, _bitmap);
        // The GDI+ bitmap wraps the DIB memory with a stride of four bytes per pixel, so its
        // drawing lands in the bits Blit reads.
        _surface = new Bitmap(width, height, width * 4, PixelFormat.Format32bppPArgb, _bits);

        Width = width;
        Height = height;
        return true;
    }

    private void Release()
    {
        // The surface is disposed first because it points into the DIB memory freed below.
        _surface?.Dispose();
        _surface = null;

        if (_context != 0)
        {
            // Restores the DC's original bitmap before deleting the DC, then deletes the DIB.
            if (_previousBitmap != 0) NativeMethods.SelectObject(_context, _previousBitmap);
            AreaPickerGdi.DeleteDC(_context);
        }

        if (_bitmap != 0) NativeMethods.DeleteObject(_bitmap);
        _context = _bitmap = _previousBitmap = _bits = 0;
        Width = Height = 0;
        Content = null;
    }

    /// <summary>
    /// Only releases; a later Begin would allocate again.
    /// </summary>
    public void Dispose() => Release();
}
