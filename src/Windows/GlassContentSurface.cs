/*
 * Keeps a 4-byte-per-pixel image in native memory whose allocated capacity can exceed the visible
 * size, and tracks which rectangles changed since the last upload. Blit, Shift and Clear write
 * pixels under one lock, mark the touched areas dirty, and then call the change callback after the
 * lock is released. Upload drains the dirty list into a Direct3D 11 texture with one
 * UpdateSubresource per rectangle. Resize replaces pending dirt with the full surface, and after
 * Dispose every write returns without effect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Size = System.Drawing.Size;

namespace GaldaVio.Windows;

/// <summary>
/// The renderer's retained CPU image. Copied strips and local scroll shifts
/// both write here; dirty rectangles then upload only the changed area to the
/// texture. The pixels live in a native memory block.
/// </summary>
internal sealed unsafe class GlassContentSurface : IDisposable
{
   /// <summary>
   /// Called after Resize, Blit, Shift and Clear complete, always outside _gate; MarkAll and Upload
   /// never call it.
   /// </summary>
   private readonly Action _changed;
   private byte* _pixels;
   /// <summary>
   /// Bytes per row, always _capacity.Width * 4; rows keep this stride while _size changes inside
   /// the capacity.
   /// </summary>
   private int _stride;
   private Size _capacity;
   private Size _size;
   private readonly object _gate = new();
   private readonly List<Rectangle> _dirty = [];
   /// <summary>
   /// Mark never lets _dirty grow past this count; it merges rectangles instead.
   /// </summary>
   private const int MaximumDirty = 12;

   public GlassContentSurface(Size size, Action changed)
   {
      _changed = changed;
      Resize(size);
   }

   public Size Size
   {
      get { lock (_gate) return _size; }
   }

   public bool HasChanges
   {
      get { lock (_gate) return _dirty.Count > 0; }
   }

   public void Resize(Size size)
   {
      // A zero or negative dimension becomes 1, so the allocation is never empty.
      size = new Size(Math.Max(1, size.Width), Math.Max(1, size.Height));
      lock (_gate)
      {
         // An unchanged size leaves the dirty list alone and skips the callback.
         if (_pixels != null && size == _size)
            return;
         if (_pixels == null || size.Width > _capacity.Width || size.Height > _capacity.Height)
            Reallocate(GlassWindowRenderer.Grow(_capacity, size));
         else
         {
            // Inside capacity only the strips beyond the old extent are new.
            Fill(new Rectangle(_size.Width, 0, Math.Max(0, size.Width - _size.Width), size.Height));
            // Covers the bottom strip across the full new width. For example, growing 100x50 to
            // 120x60 clears columns 100..119 for 60 rows, then rows 50..59 for 120 columns.
            // Shrinking gives zero widths, so nothing is cleared, and stale pixels outside _size
            // are wiped here if the surface grows again.
            Fill(new Rectangle(0, _size.Height, size.Width, Math.Max(0, size.Height - _size.Height)));
         }
         _size = size;
         // Any pending rectangles are dropped in favour of one that covers the whole new size.
         _dirty.Clear();
         _dirty.Add(new Rectangle(Point.Empty, size));
      }
      _changed();
   }

   private void Reallocate(Size capacity)
   {
      int stride = capacity.Width * 4;
      // The size is computed in long so a large capacity does not overflow int, and the zeroed
      // block makes the area not copied over transparent.
      byte* next = (byte*)NativeMemory.AllocZeroed((nuint)((long)stride * capacity.Height));
      if (_pixels != null)
      {
         // Only the old visible area is kept, clipped to the new capacity, and it is copied row by
         // row because the old and new strides differ.
         int rows = Math.Min(_size.Height, capacity.Height);
         int bytes = Math.Min(_size.Width, capacity.Width) * 4;
         for (int y = 0; y < rows; y++)
            Buffer.MemoryCopy(_pixels + ((nint)y * _stride), next + ((nint)y * stride), bytes, bytes);
         NativeMemory.Free(_pixels);
      }
      _pixels = next;
      _stride = stride;
      _capacity = capacity;
   }

   /// <summary>Copy <paramref name="strip"/> in at <paramref name="destination"/>, limited to <paramref name="clip"/> when given.</summary>
   public void Blit(Bitmap strip, Point destination, IReadOnlyList<Rectangle> clip)
   {
      ArgumentNullException.ThrowIfNull(strip);
      Rectangle target = new(destination, strip.Size);
      // The strip is locked and converted to 32bpp premultiplied ARGB before _gate is taken, and
      // it is unlocked in the finally block even on the early return.
      BitmapData data = strip.LockBits(new Rectangle(Point.Empty, strip.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
      try
      {
         lock (_gate)
         {
            if (_pixels == null)
               return;
            // Clips the strip's placement to the surface, so a negative destination or a strip
            // that overhangs the edge copies only its overlapping part.
            Rectangle visible = Rectangle.Intersect(target, new Rectangle(Point.Empty, _size));
            if (clip is null)
               Copy(data, target, visible);
            else
            {
               // Each clip region is copied on its own. Overlapping regions copy the same pixels
               // twice, and Mark merges their dirt.
               foreach (Rectangle region in clip)
                  Copy(data, target, Rectangle.Intersect(visible, region));
            }
         }
      }
      finally
      {
         strip.UnlockBits(data);
      }
      // Runs even when nothing was visible; only a disposed surface returns before this point.
      _changed();
   }

   /// <summary>
   /// Move the pixels inside <paramref name="target"/> by
   /// (<paramref name="dx"/>, <paramref name="dy"/>), as when scrolling.
   /// </summary>
   public void Shift(Rectangle target, int dx, int dy)
   {
      lock (_gate)
      {
         if (_pixels == null || (dx == 0 && dy == 0))
            return;
         Rectangle bounds = new(Point.Empty, _size);
         Rectangle source = bounds;
         // The offset bounds are the destinations whose source, at destination minus (dx, dy),
         // still lies on the surface. With a 200x100 surface and dy = 10, rows 10..99 are filled
         // from rows 0..89.
         source.Offset(dx, dy);
         target = Rectangle.Intersect(Rectangle.Intersect(target, bounds), source);
         if (target.Width <= 0 || target.Height <= 0)
            return;
         int bytes = target.Width * 4;
         // Vertical movement works from the far side so rows are never
         // overwritten before they are read; horizontal is in-row.
         for (int row = 0; row < target.Height; row++)
         {
            // Buffer.MemoryCopy keeps overlapping bytes correct within a row, so only the row
            // order depends on the direction.
            int destinationRow = dy > 0 ? target.Bottom - 1 - row : target.Top + row;
            int sourceRow = destinationRow - dy;
            // The source column is target.Left - dx; with dx = -8, each row reads 8 pixels to its
            // right.
            byte* from = _pixels + (nint)sourceRow * _stride + ((target.Left - dx) * 4);
            byte* to = _pixels + (nint)destinationRow * _stride + (target.Left * 4);
            Buffer.MemoryCopy(from, to, bytes, bytes);
         }
         // Only the moved destination area is marked.
         Mark(target);
      }
      _changed();
   }

   public void Clear(Rectangle area, IReadOnlyList<Rectangle> clip)
   {
      lock (_gate)
      {
         if (_pixels == null)
            return;
         // Null clip clears the whole clipped area. Otherwise only its intersection with each clip
         // region is set to zero bytes, which is transparent in premultiplied form.
         Rectangle target = Rectangle.Intersect(area, new Rectangle(Point.Empty, _size));
         if (clip is null)
         {
            Fill(target);
            Mark(target);
         }
         else
         {
            foreach (Rectangle region in clip)
            {
               Rectangle part = Rectangle.Intersect(target, region);
               Fill(part);
               Mark(part);
            }
         }
      }
      _changed();
   }

   private void Copy(BitmapData data, Rectangle target, Rectangle part)
   {
      if (part.Width <= 0 || part.Height <= 0)
         return;
      int bytes = part.Width * 4;
      for (int y = part.Top; y < part.Bottom; y++)
      {
         // Source offsets are taken relative to the strip's origin. With target at (50, 20) and
         // part at (60, 25), reading starts at strip row 5, byte 40.
         byte* from = (byte*)(data.Scan0 + ((nint)(y - target.Top) * data.Stride) + ((part.Left - target.Left) * 4));
         byte* to = _pixels + (nint)y * _stride + (part.Left * 4);
         Buffer.MemoryCopy(from, to, bytes, bytes);
      }
      Mark(part);
   }

   private void Fill(Rectangle part)
   {
      if (part.Width <= 0 || part.Height <= 0)
         return;
      for (int y = part.Top; y < part.Bottom; y++)
         new Span<byte>(_pixels + ((nint)y * _stride) + (part.Left * 4), part.Width * 4).Clear();
   }

   /// <summary>
   /// Every caller holds _gate.
   /// </summary>
   private void Mark(Rectangle area)
   {
      if (area.Width <= 0 || area.Height <= 0)
         return;
      // Rectangles within 16 px of each other merge into one instead of many slivers.
      for (int i = 0; i < _dirty.Count; i++)
      {
         Rectangle existing = _dirty[i];
         if (Rectangle.Inflate(existing, 16, 16).IntersectsWith(area))
         {
            _dirty.RemoveAt(i);
            // The union may now reach other rectangles, so it is marked again. Each recursion
            // first removes one entry, so it ends.
            Mark(Rectangle.Union(existing, area));
            return;
         }
      }
      // Past the cap, the incoming area joins the existing rectangle it enlarges least.
      if (_dirty.Count < MaximumDirty)
      {
         _dirty.Add(area);
         return;
      }
      // Merge the pair whose union adds the least area rather than collapsing
      // everything: one corner update must not cost the whole window.
      int bestIndex = 0;
      long bestGrowth = long.MaxValue;
      for (int i = 0; i < _dirty.Count; i++)
      {
         Rectangle union = Rectangle.Union(_dirty[i], area);
         // Growth is the union's area minus the existing one's. For (0,0,50,50) plus
         // (100,0,10,10), the union (0,0,110,50) gives 5500 - 2500 = 3000.
         long growth = ((long)union.Width * union.Height) - ((long)_dirty[i].Width * _dirty[i].Height);
         if (growth < bestGrowth)
         {
            bestGrowth = growth;
            bestIndex = i;
         }
      }
      Rectangle merged = Rectangle.Union(_dirty[bestIndex], area);
      _dirty.RemoveAt(bestIndex);
      // Re-marking the merged rectangle can trigger more merges through the 16 px rule.
      Mark(merged);
   }

   public void MarkAll()
   {
      lock (_gate)
      {
         _dirty.Clear();
         _dirty.Add(new Rectangle(Point.Empty, _size));
      }
   }

   /// <summary>Upload accumulated dirty rectangles into the D3D texture and return them.</summary>
   public Rectangle[] Upload(ID3D11DeviceContext context, ID3D11Texture2D texture)
   {
      lock (_gate)
      {
         if (_pixels == null || _dirty.Count == 0)
            return Array.Empty<Rectangle>();
         // The list is copied and cleared under the lock, so the returned rectangles are exactly
         // the ones uploaded, and writers cannot change pixels mid-upload.
         Rectangle[] dirty = _dirty.ToArray();
         _dirty.Clear();
         foreach (Rectangle rectangle in dirty)
         {
            Box box = new(rectangle.Left, rectangle.Top, 0, rectangle.Right, rectangle.Bottom, 1);
            // Each copy starts at the rectangle's top-left pixel and uses the full row stride. The
            // box's right and bottom edges are exclusive, matching Rectangle.
            context.UpdateSubresource(texture, 0, box, (nint)(_pixels + ((nint)rectangle.Top * _stride) + (rectangle.Left * 4)), (uint)_stride, 0);
         }
         return dirty;
      }
   }

   public void Dispose()
   {
      lock (_gate)
      {
         if (_pixels != null)
         {
            NativeMemory.Free(_pixels);
            // Nulling the pointer makes every later write, shift, clear or upload return early.
            _pixels = null;
         }
      }
   }
}
