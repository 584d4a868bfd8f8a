using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>
/// Renders swatch tiles through a Skia callback off the UI thread and keeps the results as GDI+
/// bitmaps for the grid's tile painter. A tile is drawn once its bitmap is ready; the grid is
/// repainted when a render lands. A change of tile size drops the cache and renders again.
/// </summary>
internal sealed class SwatchBitmapTiles : IDisposable
{
    private readonly Control _grid;
    private readonly Func<int, int, int, SKBitmap?> _render;
    private readonly object _gate = new();
    private readonly Dictionary<int, Bitmap?> _tiles = new();
    private readonly HashSet<int> _pending = new();
    private Size _size;
    private int _generation;
    private bool _disposed;

    public SwatchBitmapTiles(ModernSwatchGrid grid, Func<int, int, int, SKBitmap?> render)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(render);
        _grid = grid;
        _render = render;
    }

    /// <summary>
    /// Draws tile <paramref name="index"/> into <paramref name="art"/>; returns false while its
    /// bitmap is still being rendered or the callback gave none.
    /// </summary>
    public bool Paint(Graphics graphics, RectangleF art, int index)
    {
        Size size = new(Math.Max(1, (int)MathF.Round(art.Width)), Math.Max(1, (int)MathF.Round(art.Height)));
        lock (_gate)
        {
            if (_disposed) return false;
            if (size != _size) ResetLocked(size);
            if (_tiles.TryGetValue(index, out Bitmap? bitmap))
            {
                if (bitmap is null) return false;
                graphics.DrawImage(bitmap, new Rectangle((int)MathF.Round(art.X), (int)MathF.Round(art.Y), size.Width, size.Height));
                return true;
            }

            if (_pending.Add(index))
            {
                int generation = _generation;
                Task.Run(() => RenderTile(index, size, generation));
            }
        }
        return false;
    }

    private void RenderTile(int index, Size size, int generation)
    {
        Bitmap? bitmap = null;
        try
        {
            using SKBitmap? rendered = _render(index, size.Width, size.Height);
            if (rendered is not null) bitmap = ToBitmap(rendered);
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("swatch-tile-render", exception);
        }

        lock (_gate)
        {
            if (_disposed || generation != _generation)
            {
                bitmap?.Dispose();
                return;
            }
            _pending.Remove(index);
            _tiles[index] = bitmap;
        }

        if (!_grid.IsDisposed && _grid.IsHandleCreated)
        {
            try
            {
                _grid.BeginInvoke(() => _grid.Invalidate());
            }
            catch (InvalidOperationException)
            {
                // The grid's handle went away between the check and the call.
            }
        }
    }

    /// <summary>Must be called with the gate held.</summary>
    private void ResetLocked(Size size)
    {
        _generation++;
        _size = size;
        foreach (Bitmap? bitmap in _tiles.Values) bitmap?.Dispose();
        _tiles.Clear();
        _pending.Clear();
    }

    /// <summary>
    /// Converts to premultiplied BGRA first, so the rows copy straight into a 32bppPArgb bitmap.
    /// </summary>
    private static Bitmap ToBitmap(SKBitmap source)
    {
        using SKBitmap converted = new(new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        source.CopyTo(converted, SKColorType.Bgra8888);
        Bitmap bitmap = new(source.Width, source.Height, PixelFormat.Format32bppPArgb);
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        try
        {
            byte[] row = new byte[source.Width * 4];
            for (int y = 0; y < source.Height; y++)
            {
                Marshal.Copy(converted.GetPixels() + y * converted.RowBytes, row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (Bitmap? bitmap in _tiles.Values) bitmap?.Dispose();
            _tiles.Clear();
            _pending.Clear();
        }
    }
}
