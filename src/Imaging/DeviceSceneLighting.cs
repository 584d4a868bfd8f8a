using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Lights a replayed device scene: the matching levels of the device's soft-shadow set plus a grey
/// relief from its normal map make the shadows and the key-light shading, compositing the plate and
/// matte layers ourselves with `SoftLight` where the matte leaves the device visible, and the shadow
/// beneath everything else.
/// </summary>
internal static class DeviceSceneLighting
{
    private const int PrepEntries = 2;

    /// <summary>
    /// The lit body of a device angle as raw pixels: the device (its plate where the matte leaves it
    /// visible, and nothing elsewhere) over the soft shadow around it. Pixels are null when nothing
    /// of the frame is left inside the clip.
    /// </summary>
    internal readonly record struct LitBody(byte[]? Pixels, SKRectI Bounds, bool Shaded);

    /// <summary>Whether the scene's lighting applies to this angle: lighting on and the angle carrying light layers.</summary>
    public static bool Applies(DeviceAngle angle, SceneLighting lighting)
        => lighting.Enabled && angle.Light is not null;

    /// <summary>Draws the device body at <paramref name="placement"/> with its light and shadow. False when the angle has no light layers to draw them from or the body was not shaded — the caller draws the body alone.</summary>
    public static bool Draw(SKCanvas canvas, SKImage plate, SKRect plateRect, DeviceModel device, DeviceAngle angle,
        SceneLighting lighting, DeviceSceneRenderer.Placement placement, SKSamplingOptions sampling, bool fine = false)
    {
        // Body returns null only when the angle has no light layers or a shadow layer is missing;
        // both times false goes back so the caller draws the plain body.
        if (Body(plate, plateRect, device, angle, lighting, placement, sampling, canvas.DeviceClipBounds, fine) is not { } lit)
            return false;

        // Null pixels mean nothing of the frame is left inside the clip, so there is nothing to
        // draw, but the Shaded flag is still returned.
        if (lit.Pixels is { } pixels)
        {
            // The buffer is premultiplied BGRA, bounds.Width × bounds.Height × 4 bytes, so it must
            // be described with exactly that layout here.
            using var body = SKImage.FromPixelCopy(new SKImageInfo(lit.Bounds.Width, lit.Bounds.Height,
                SKColorType.Bgra8888, SKAlphaType.Premul), pixels);
            // The buffer already sits on whole device pixels at an integer offset, so nearest
            // sampling copies it one to one with no extra blur.
            canvas.DrawImage(body, lit.Bounds.Left, lit.Bounds.Top, new SKSamplingOptions(SKFilterMode.Nearest));
        }
        return lit.Shaded;
    }

    /// <summary>Lights the device body, or null when the angle has no light layers. The device builds as its own task while the shadow is summed.</summary>
    internal static LitBody? Body(SKImage plate, SKRect plateRect, DeviceModel device, DeviceAngle angle,
        SceneLighting lighting, DeviceSceneRenderer.Placement placement, SKSamplingOptions sampling, SKRectI clip, bool fine = false)
    {
        // ShadowRect and ShadowWeights both read angle.Light, so nothing below may run without it.
        if (angle.Light is null)
            return null;

        // The frame's own bounds, cut to the clip
        var deviceBounds = SKRectI.Intersect(SKRectI.Ceiling(plateRect, true), clip);
        // The angle's matte, its fine version where one is bundled and asked for
        var matteResource = DeviceCatalog.MatteResource(device, angle);
        // Falls back to the ordinary matte when no fine version is bundled.
        var matteSource = fine ? DeviceCatalog.Fine(matteResource) ?? matteResource : matteResource;
        var light = DeviceCatalog.GetLightLayer(matteSource, true);
        var normals = DeviceCatalog.GetNormals(DeviceCatalog.NormalsResource(device, angle));
        // The device is only composited when both the light layer and the normal map exist.
        // Without them the body still gets its shadow, but Shaded comes back false.
        var prep = light is not null && normals is not null ? Prepare(plate, light, plateRect, deviceBounds, sampling) : null;
        // The shadow's frame, cut to the clip the same way
        var shadowRect = ShadowRect(angle, placement);
        var shadowBounds = SKRectI.Intersect(SKRectI.Ceiling(shadowRect, true), clip);
        // One frame over both: the device and the shadow it throws
        var covered = prep?.Covered ?? SKRectI.Empty;
        // The union is taken only when both are non-empty, so an empty rectangle at the origin
        // never stretches the frame.
        var bounds = shadowBounds.IsEmpty ? covered : covered.IsEmpty ? shadowBounds : SKRectI.Union(shadowBounds, covered);
        // Uninitialised on purpose: DrawDevice and LayShadowUnder write the pixels, so clearing
        // first would be wasted work.
        byte[]? pixels = bounds.IsEmpty ? null : GC.AllocateUninitializedArray<byte>(bounds.Width * bounds.Height * 4);
        // DrawDevice writes only the covered rows and columns, and Shadow never touches this
        // buffer, so the two can run at the same time.
        var deviceTask = prep is not null && normals is not null && pixels is not null && !covered.IsEmpty
            ? Task.Run(() => DrawDevice(pixels, bounds, prep, normals, plateRect, deviceBounds, lighting, sampling))
            : Task.CompletedTask;
        bool result;
        byte[]? darkness;
        // The device task is always waited on, even when Shadow throws, so the buffer is never
        // left being written while an exception unwinds.
        try { result = Shadow(device, angle, lighting, shadowRect, shadowBounds, sampling, out darkness); }
        finally { deviceTask.GetAwaiter().GetResult(); }
        if (!result)
            return null;

        if (pixels is null)
            return new LitBody(null, SKRectI.Empty, prep is not null);
        // This must run after the device task finishes, because it blends the shadow under the
        // device pixels that task wrote.
        LayShadowUnder(pixels, bounds, darkness, shadowBounds, covered, lighting);
        return new LitBody(pixels, bounds, prep is not null);
    }

    /// <summary>The device body, written into the shared buffer band by band.</summary>
    private static unsafe void DrawDevice(byte[] pixels, SKRectI bounds, DevicePrep prep,
        DeviceCatalog.NormalMap normals, SKRect plateRect, SKRectI deviceBounds, SceneLighting lighting, SKSamplingOptions sampling)
    {
        // Built first, inside the device task, so the normal-map work also overlaps the shadow
        // sum.
        var shade = ShadeGrey(normals, lighting, plateRect, deviceBounds, sampling);
        using var plates = prep.Plate.PeekPixels() ?? throw new InvalidOperationException("The device plate layer has no pixels to read.");
        using var mattes = prep.Matte.PeekPixels() ?? throw new InvalidOperationException("The device matte layer has no pixels to read.");
        var plateAddress = plates.GetPixels();
        var plateRow = plates.RowBytes;
        var matteAddress = mattes.GetPixels();
        var matteRow = mattes.RowBytes;
        var covered = prep.Covered;
        // Taking the lazy table out of the per-pixel loop keeps the Lazy lookup off the hot path.
        var softLight = SoftLight.Value; // resolved once, not per pixel
        var bands = Bands(covered.Height);
        Parallel.For(0, bands, band =>
        {
            // Bands split the covered rows evenly. With 100 rows in 3 bands the rows are 0–32,
            // 33–65 and 66–99 counted from covered.Top.
            var end = covered.Top + covered.Height * (band + 1) / bands;
            fixed (byte* output = pixels, light = shade, soft = softLight)
                for (var y = covered.Top + covered.Height * band / bands; y < end; y++)
                {
                    // The plate and matte layers and the grey relief are laid out in deviceBounds
                    // coordinates, while the output is laid out in bounds coordinates.
                    var relative = y - deviceBounds.Top;
                    // The row pointers are shifted back by deviceBounds.Left, so they can be
                    // indexed directly with x in clip coordinates.
                    var plateRow2 = (uint*)((byte*)plateAddress + relative * plateRow) - deviceBounds.Left;
                    var matteRow2 = (byte*)matteAddress + relative * matteRow - deviceBounds.Left;
                    var lightRow = light == null ? null : light + relative * deviceBounds.Width - deviceBounds.Left;
                    var pixelRow = (uint*)(output + (y - bounds.Top) * bounds.Width * 4) - bounds.Left;
                    for (var x = covered.Left; x < covered.Right; x++)
                    {
                        var plate = plateRow2[x];
                        // Zero grey means no relief, so DevicePixel leaves the plate unlit.
                        var grey = lightRow == null ? 0 : lightRow[x];
                        pixelRow[x] = DevicePixel(plate, grey, matteRow2[x], soft);
                    }
                }
        });
    }

    /// <summary>The device's grey relief from its normal map under the scene's light, resampled to the device's bounds; null when shading is off or nothing is left to shade.</summary>
    private static byte[]? ShadeGrey(DeviceCatalog.NormalMap normals, SceneLighting lighting, SKRect plateRect,
        SKRectI bounds, SKSamplingOptions sampling)
    {
        // Shading amounts at or below 0.001 are treated as off.
        var amount = Math.Clamp(lighting.Shading, 0, 1);
        if (bounds.IsEmpty || amount <= 0.001)
            return null;

        // Only needed until it is resampled, so rented
        var grey = ArrayPool<byte>.Shared.Rent(normals.Width * normals.Height);
        try
        {
            Shade(normals, lighting, amount, grey);
            // The rented array can be longer than Width × Height, so the true sizes are passed on
            // and only those bytes are read.
            return Resize(grey, normals.Width, normals.Height, plateRect, bounds, sampling);
        }
        finally { ArrayPool<byte>.Shared.Return(grey); }
    }

    /// <summary>Lays the device's drop shadow under it in the shared buffer, scanline by scanline.</summary>
    private static void LayShadowUnder(byte[] pixels, SKRectI bounds, byte[]? darkness, SKRectI shadowBounds,
        SKRectI covered, SceneLighting lighting)
    {
        // With no darkness every row takes the "no floor" path below, so the device is kept and
        // everything else is cleared to transparent.
        if (darkness is null)
            shadowBounds = SKRectI.Empty;

        // The table holds one premultiplied colour for each darkness byte, so each pixel costs one
        // lookup.
        var colours = ShadowColours(lighting);
        var width = bounds.Width;
        var bands = Bands(bounds.Height);
        Parallel.For(0, bands, band =>
        {
            unsafe
            {
                fixed (byte* buffer = pixels, light = darkness)
                fixed (uint* lights = colours)
                {
                    var from = bounds.Top + bounds.Height * band / bands;
                    var to = bounds.Top + bounds.Height * (band + 1) / bands;
                    for (var y = from; y < to; y++)
                    {
                        // Rows outside the shadow get no floor: the device keeps its pixels and the rest clears
                        var floorRow = y >= shadowBounds.Top && y < shadowBounds.Bottom
                            ? light + (y - shadowBounds.Top) * shadowBounds.Width - shadowBounds.Left : null;
                        ShadowRow((uint*)(buffer + (y - bounds.Top) * width * 4), bounds.Left, width,
                            floorRow, shadowBounds.Left, shadowBounds.Right, lights, covered.Left,
                            y >= covered.Top && y < covered.Bottom ? covered.Right : covered.Left);
                    }
                }
            }
        });
    }

    /// <summary>Lays one scanline's shadow: under the device where it covers the row, the shadow alone elsewhere.</summary>
    private static unsafe void ShadowRow(uint* row, int frameLeft, int width, byte* floorRow, int floorLeft, int floorRight,
        uint* colour, int deviceLeft, int deviceRight)
    {
        for (var x = 0; x < width; x++)
        {
            var screenX = frameLeft + x; // in the clip's coordinates, like the floor and the device
            // Outside the shadow's columns the floor is transparent black (0).
            var under = floorRow != null && screenX >= floorLeft && screenX < floorRight
                ? colour[floorRow[screenX]] : 0u;
            // Inside the device columns the device is composited over the shadow. Outside them
            // only the shadow is written.
            row[x] = screenX >= deviceLeft && screenX < deviceRight ? Over(row[x], under) : under;
        }
    }

    /// <summary>The angle's shadow floor as tight bytes in its own frame, or false where a layer is missing: each shadow layer weighted by the light's direction and height, summed with the ambient layer and softened.</summary>
    private static bool Shadow(DeviceModel device, DeviceAngle angle, SceneLighting lighting, SKRect rect,
        SKRectI bounds, SKSamplingOptions sampling, out byte[]? darkness)
    {
        // Darkness stays null when no layer has weight or the bounds are empty; the caller then
        // lays no floor.
        darkness = null;
        var weights = ShadowWeights(angle, lighting);
        if (weights is null)
            return false;

        var layers = new List<(SKImage Layer, int Alpha)>();
        foreach (var (id, weight) in weights)
        {
            // Weights at or below 0.001 are skipped, so a layer that contributes nothing is never
            // loaded.
            if (weight <= 0.001)
                continue;

            var image = DeviceCatalog.GetLightLayer(DeviceCatalog.ShadowResource(device, angle, id), false);
            // One missing shadow layer fails the whole shadow rather than drawing a partial one.
            if (image is null)
                return false;

            // The weight becomes an alpha from 0 to 255, so 0.5 becomes 128.
            layers.Add((image, (int)Math.Round(Math.Clamp(weight, 0, 1) * 255)));
        }
        if (layers.Count == 0 || bounds.IsEmpty)
            return true;

        // The first layer sets the working size. Sum refuses any layer smaller than it, and larger
        // layers are read only within it.
        var width = layers[0].Layer.Width;
        var height = layers[0].Layer.Height;
        byte[] sum = ArrayPool<byte>.Shared.Rent(width * height);
        byte[] scratch = ArrayPool<byte>.Shared.Rent(width * height);
        try
        {
            Sum(layers, sum, width, height);
            // The blur happens at the layers' own resolution, before resizing, so the softness
            // scales with the placement.
            Soften(sum, scratch, width, height, ShadowSigma(lighting));
            darkness = Resize(sum, width, height, rect, bounds, sampling);
            return true;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(sum);
            ArrayPool<byte>.Shared.Return(scratch);
        }
    }

    /// <summary>Bands to spread across the cores: one fewer than the cores, each at least thirty-two rows deep, at most twelve.</summary>
    private static int Bands(int rows)
        => Math.Clamp(Math.Min(Environment.ProcessorCount - 1, rows / 32), 1, 12);

    /// <summary>
    /// The layers' weighted sum, each layer scaled by its alpha. Every band walks all layers row by
    /// row, the row's sums kept in 16-bit lanes and saturated to a byte at the end.
    /// </summary>
    private static unsafe void Sum(List<(SKImage Layer, int Alpha)> layers, byte[] sum, int width, int height)
    {
        var count = layers.Count;
        var pixmaps = new SKPixmap[count];
        var addresses = new IntPtr[count];
        var rowBytes = new int[count];
        var alphas = new int[count];
        try
        {
            for (var i = 0; i < count; i++)
            {
                pixmaps[i] = layers[i].Layer.PeekPixels() ?? throw new InvalidOperationException("A shadow layer has no pixels to read.");
                if (pixmaps[i].Width < width || pixmaps[i].Height < height)
                    throw new InvalidOperationException("The shadow layers of one angle differ in size.");

                addresses[i] = pixmaps[i].GetPixels();
                rowBytes[i] = pixmaps[i].RowBytes;
                alphas[i] = layers[i].Alpha;
            }
            var bands = Bands(height);
            Parallel.For(0, bands, band =>
            {
                var end = height * (band + 1) / bands;
                // One row of 16-bit sums per band. It lives on the band's stack and is cleared for
                // each row.
                var totals = stackalloc ushort[width];
                fixed (byte* output = sum)
                    for (var y = height * band / bands; y < end; y++)
                    {
                        // Each term is at most 255, so a ushort holds the sum of up to 257 layers.
                        // ShadowWeights adds at most five.
                        new Span<ushort>(totals, width).Clear();
                        for (var i = 0; i < count; i++)
                            AddScaled((byte*)addresses[i] + y * rowBytes[i], totals, width, alphas[i]);
                        // Saturating only once, after every layer has been added, keeps
                        // overlapping shadows from clipping early.
                        Saturate(totals, output + y * width, width);
                    }
            });
        }
        finally
        {
            foreach (var pixmap in pixmaps)
                pixmap?.Dispose();
        }
    }

    /// <summary>Adds one scanline's darkness × alpha into the running 16-bit sums, a vector of bytes at a time where the hardware allows.</summary>
    private static unsafe void AddScaled(byte* source, ushort* totals, int width, int alpha)
    {
        var x = 0;
        if (Vector.IsHardwareAccelerated)
        {
            // Here, and in the scalar tail below, the rounding is (d × a + 255) >> 8. With d = 255
            // and a = 255 that gives 65280 >> 8 = 255, so a full layer stays full.
            var scale = new Vector<ushort>((ushort)alpha);
            var half = new Vector<ushort>(255);
            var lane = Vector<byte>.Count;
            var block = Vector<ushort>.Count;
            // Each step widens one vector of bytes into two vectors of ushorts. That is why the
            // totals are written at x and at x + block, where block is half of lane.
            for (; x <= width - lane; x += lane)
            {
                Vector.Widen(Unsafe.ReadUnaligned<Vector<byte>>(source + x), out var little, out var big);
                little = Vector.ShiftRightLogical(little * scale + half, 8);
                big = Vector.ShiftRightLogical(big * scale + half, 8);
                var under = Unsafe.ReadUnaligned<Vector<ushort>>(totals + x);
                var deeper = Unsafe.ReadUnaligned<Vector<ushort>>(totals + x + block);
                Unsafe.WriteUnaligned(totals + x, under + little);
                Unsafe.WriteUnaligned(totals + x + block, deeper + big);
            }
        }
        // The scalar tail covers the bytes left after the last whole vector, or the whole row
        // without hardware vectors.
        for (; x < width; x++)
        {
            ref var total = ref totals[x];
            total = (ushort)(total + ((source[x] * alpha + 255) >> 8));
        }
    }

    /// <summary>Packs a scanline's sums down to bytes, capped at 255.</summary>
    private static unsafe void Saturate(ushort* totals, byte* target, int width)
    {
        var x = 0;
        if (Vector.IsHardwareAccelerated)
        {
            var cap = new Vector<ushort>(255);
            var lane = Vector<byte>.Count;
            var block = Vector<ushort>.Count;
            for (; x <= width - lane; x += lane)
            {
                var little = Vector.Min(Unsafe.ReadUnaligned<Vector<ushort>>(totals + x), cap);
                var big = Vector.Min(Unsafe.ReadUnaligned<Vector<ushort>>(totals + x + block), cap);
                // Both halves are capped at 255 before narrowing, so the narrowing truncation
                // cannot wrap.
                Unsafe.WriteUnaligned(target + x, Vector.Narrow(little, big));
            }
        }
        for (; x < width; x++)
            target[x] = (byte)Math.Min(totals[x], (ushort)255);
    }

    /// <summary>The floor's shadows softened at the sigma: a separable three-box blur, rows first, then columns.</summary>
    private static unsafe void Soften(byte[] pixels, byte[] scratch, int width, int height, float sigma)
    {
        // The box width that approximates the sigma's Gaussian
        var window = Math.Max(1, (int)MathF.Floor(sigma * 3 * MathF.Sqrt(2 * MathF.PI) / 4 + 0.5f));
        if (window <= 1)
            return;

        // The rows first, into the scratch buffer
        var third = (window & 1) == 1 ? window : window + 1;
        // The reach is chosen so the three boxes hand back exactly as many samples as went in. For
        // a window of 10, reach = (10 + 10 + 11 − 3) / 2 = 14, and 14 is added on each side.
        var reach = (window + window + third - 3) / 2;
        // The reciprocal of the three boxes' total area, in 32.32 fixed point. Each output is (sum
        // × multiplier + 2^31) >> 32, which is the rounded sum / (w·w·t).
        var multiplier = (ulong)Math.Round(4294967296d / ((long)window * window * third));
        var bands = Bands(height);
        Parallel.For(0, bands, band =>
        {
            // Both line buffers are sized to the padded row, which is the longest run the two
            // window passes produce.
            var line = stackalloc int[width + 2 * reach];
            var box = stackalloc int[width + 2 * reach];
            var end = height * (band + 1) / bands;
            fixed (byte* input = pixels, temporary = scratch)
                for (var y = height * band / bands; y < end; y++)
                    SoftenRow(input + y * width, temporary + y * width, width, window, third, reach, multiplier, line, box);
        });

        // Then the columns, back into the pixels, in bands of at least sixty-four columns
        bands = Math.Clamp(Math.Min(Environment.ProcessorCount - 1, width / 64), 1, 12);
        Parallel.For(0, bands, band =>
        {
            var left = width * band / bands;
            fixed (byte* from = scratch, to = pixels)
                SoftenColumns(from, to, width, height, left, width * (band + 1) / bands - left, window, third, reach, multiplier);
        });
    }

    /// <summary>One scanline through the three boxes: the edges clamped, two running sums of the window's width, then one of the third box's width scaled back to a byte.</summary>
    private static unsafe void SoftenRow(byte* source, byte* target, int count, int window, int third, int reach,
        ulong multiplier, int* line, int* work)
    {
        // Reads outside the row repeat the edge pixel, so the shadow does not fade at the frame
        // border.
        var padded = count + 2 * reach;
        var top = count - 1;
        var running = 0;
        for (var x = 0; x < window; x++)
            running += source[Math.Clamp(x - reach, 0, top)];
        // The first box turns padded samples into padded − window + 1 sums, and BoxSum removes
        // another window − 1. The third box then leaves exactly count samples.
        var covered = padded - window + 1;
        for (var x = 0; x < covered; x++)
        {
            work[x] = running;
            running += source[Math.Clamp(x + window - reach, 0, top)] - source[Math.Clamp(x - reach, 0, top)];
        }
        BoxSum(work, line, covered, window);
        running = 0;
        for (var x = 0; x < third; x++)
            running += line[x];
        for (var x = 0; x < count; x++)
        {
            // Rounded to the nearest value by adding half before the 32-bit shift.
            target[x] = (byte)((running * (long)multiplier + 0x80000000L) >>> 32);
            running += line[x + third] - line[x];
        }
    }

    /// <summary>A running sum over the window; returns how many sums it wrote.</summary>
    private static unsafe int BoxSum(int* source, int* target, int count, int window)
    {
        var running = 0;
        for (var x = 0; x < window; x++)
            running += source[x];
        // A run of count values gives count − window + 1 window sums. The caller sizes its buffers
        // for that.
        var remaining = count - window + 1;
        for (var i = 0; i < remaining; i++)
        {
            target[i] = running;
            running += source[i + window] - source[i];
        }
        return remaining;
    }

    /// <summary>The three boxes down a band of columns: one running sum per column for each box, the earlier sums kept in rings so each row is read once.</summary>
    private static unsafe void SoftenColumns(byte* source, byte* target, int width, int height, int left, int count, int window,
        int third, int reach, ulong multiplier)
    {
        // This mirrors SoftenRow down the columns. Each row is read once, and the output row
        // index, second − third + 1, runs from 0 to height − 1.
        var padded = height + 2 * reach;
        // Rented rather than stackalloc'd: wide bands would run the thread's stack short
        var sum = ArrayPool<int>.Shared.Rent(count);
        var boxes = ArrayPool<int>.Shared.Rent(count);
        var accumulator = ArrayPool<int>.Shared.Rent(count);
        // The ring holds the last window first-stage sums per column, so the second sum can drop
        // the one leaving without summing again.
        var hump = ArrayPool<int>.Shared.Rent(count * window);
        // The ring holds the last third second-stage sums per column for the same purpose.
        var work = ArrayPool<int>.Shared.Rent(count * third);
        try
        {
            // Rented arrays arrive with old contents, so the running sums are zeroed. The rings
            // are only read after they have been written.
            Array.Clear(sum, 0, count);
            Array.Clear(boxes, 0, count);
            Array.Clear(accumulator, 0, count);
            // Rows stream by: the first sum takes the row entering and drops the one leaving, the later sums drop what their ring held
            fixed (int* running = sum, outer = boxes, inner = accumulator, ring = hump, boxed = work)
                for (var y = 0; y < padded; y++)
                {
                    var enter = source + Math.Clamp(y - reach, 0, height - 1) * width + left;
                    if (y >= window)
                    {
                        var leave = source + Math.Clamp(y - window - reach, 0, height - 1) * width + left;
                        for (var x = 0; x < count; x++)
                            running[x] += enter[x] - leave[x];
                    }
                    else
                    {
                        for (var x = 0; x < count; x++)
                            running[x] += enter[x];
                    }
                    var first = y - window + 1;
                    if (first >= 0)
                    {
                        // A slot is read before it is overwritten, so it still holds the sum from
                        // window steps earlier.
                        var slot = ring + first % window * count;
                        if (first >= window)
                        {
                            for (var x = 0; x < count; x++)
                                outer[x] += running[x] - slot[x];
                        }
                        else
                        {
                            for (var x = 0; x < count; x++)
                                outer[x] += running[x];
                        }
                        Buffer.MemoryCopy(running, slot, count * 4, count * 4);
                        var second = first - window + 1;
                        if (second >= 0)
                        {
                            var cell = boxed + second % third * count;
                            if (second >= third)
                            {
                                for (var x = 0; x < count; x++)
                                    inner[x] += outer[x] - cell[x];
                            }
                            else
                            {
                                for (var x = 0; x < count; x++)
                                    inner[x] += outer[x];
                            }
                            Buffer.MemoryCopy(outer, cell, count * 4, count * 4);
                            var output = second - third + 1;
                            if (output >= 0)
                            {
                                var row = target + output * width + left;
                                for (var x = 0; x < count; x++)
                                    row[x] = (byte)((inner[x] * (long)multiplier + 0x80000000L) >>> 32);
                            }
                        }
                    }
                }
        }
        finally
        {
            ArrayPool<int>.Shared.Return(sum);
            ArrayPool<int>.Shared.Return(boxes);
            ArrayPool<int>.Shared.Return(accumulator);
            ArrayPool<int>.Shared.Return(hump);
            ArrayPool<int>.Shared.Return(work);
        }
    }

    /// <summary>The angle's shadow frame, placed and scaled like the plate.</summary>
    private static SKRect ShadowRect(DeviceAngle angle, DeviceSceneRenderer.Placement placement)
    {
        // The shadow frame is in the angle's own units. It is offset and scaled exactly like the
        // plate, so the two line up.
        var frame = angle.Light!.Shadow;
        return SKRect.Create(placement.Left + frame.Left * placement.Scale, placement.Top + frame.Top * placement.Scale,
            frame.Width * placement.Scale, frame.Height * placement.Scale);
    }

    /// <summary>A grey map resampled from its own pixels to the placement's: Skia for any sampling but linear-with-mipmaps, which is done here over a halving pyramid.</summary>
    private static byte[]? Resize(byte[] grey, int width, int height, SKRect rect, SKRectI bounds, SKSamplingOptions sampling)
    {
        var target = new byte[bounds.Width * bounds.Height];
        // Only linear filtering with linear mipmaps uses the pyramid here. Any other sampling goes
        // to Skia.
        if (!sampling.Equals(new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)))
        {
            ResizeWithSkia(grey, width, height, rect, bounds, sampling, target);
            return target;
        }

        var scaleX = rect.Width / width;
        var scaleY = rect.Height / height;
        // The pyramid level to sample, half a level finer than the scale alone would pick,
        // blended with the next coarser level by the fraction
        var scale = Math.Min(scaleX, scaleY);
        // At scale 0.25, log2 gives −2, so stopAt = 2 − 0.5 = 1.5. Level 1 is sampled and blended
        // halfway towards level 2. Scales of 1 or more use the base level only.
        var stopAt = scale > 0 && scale < 1 ? Math.Max(-MathF.Log2(scale) - 0.5f, 0.0f) : 0.0f;
        var whole = (int)MathF.Floor(stopAt);
        var fraction = stopAt - whole;
        var levels = new List<GreyLevel> { new(grey, width, height, Rented: false) };
        try
        {
            // The pyramid is built only as deep as needed and stops early once a level reaches one
            // pixel. The lookups below clamp to what was built.
            while (levels.Count <= whole + (fraction > 0 ? 1 : 0) && Halve(levels[^1]) is { } next)
                levels.Add(next);
            // When the pyramid stopped short, the coarsest level built is used and there is no
            // blend.
            var upper = levels[Math.Min(whole, levels.Count - 1)];
            var lower = fraction > 0 && whole + 1 < levels.Count ? (GreyLevel?)levels[whole + 1] : null;
            Sample(upper, lower, fraction, width, height, rect, scaleX, scaleY, bounds, target);
            return target;
        }
        finally
        {
            // The base level belongs to the caller and is never returned to the pool.
            foreach (var level in levels)
                if (level.Rented)
                    ArrayPool<byte>.Shared.Return(level.Pixels);
        }
    }

    /// <summary>One level down the pyramid: each output pixel averages two or three taps on each axis, three where the source side is odd. Null once the level is a single pixel.</summary>
    private static unsafe GreyLevel? Halve(GreyLevel level)
    {
        if (level.Width <= 1 && level.Height <= 1)
            return null;

        // An odd side rounds down. A 5-pixel side becomes 2, and each output reads three taps:
        // source columns 0–2 and 2–4.
        var width = Math.Max(1, level.Width >> 1);
        var height = Math.Max(1, level.Height >> 1);
        // The array is rented, so it can be longer than width × height. GreyLevel keeps the true
        // sizes.
        var reduced = ArrayPool<byte>.Shared.Rent(width * height);
        var sourceWidth = level.Width;
        var sourceHeight = level.Height;
        var tapsX = sourceWidth == 1 ? 1 : (sourceWidth & 1) != 0 ? 3 : 2;
        var tapsY = sourceHeight == 1 ? 1 : (sourceHeight & 1) != 0 ? 3 : 2;
        var source = level.Pixels;
        var bands = Bands(height);
        Parallel.For(0, bands, band =>
        {
            var end = height * (band + 1) / bands;
            fixed (byte* input = source, output = reduced)
                for (var y = height * band / bands; y < end; y++)
                {
                    // Each output row starts at source row 2y. Its second and third taps fall back
                    // to the same row when the side is 1 or 2 tall.
                    var row0 = input + 2 * y * sourceWidth;
                    var row1 = tapsY > 1 ? row0 + sourceWidth : row0;
                    var row2 = tapsY > 2 ? row1 + sourceWidth : row1;
                    var target = output + y * width;
                    // The two common shapes get unrolled loops. Every other shape goes through the
                    // general HalveRow.
                    if (tapsX == 2 && tapsY == 2)
                        HalveRowEven(row0, row1, target, width);
                    else if (tapsX == 3 && tapsY == 2)
                        HalveRowOddAcross(row0, row1, target, width);
                    else
                        HalveRow(row0, row1, row2, target, width, tapsX, tapsY);
                }
        });
        return new GreyLevel(reduced, width, height, Rented: true);
    }

    /// <summary>Both sides even: a 2×2 box, summed and divided by four.</summary>
    private static unsafe void HalveRowEven(byte* row0, byte* row1, byte* output, int width)
    {
        for (var x = 0; x < width; x++)
        {
            output[x] = (byte)((row0[0] + row0[1] + row1[0] + row1[1]) >> 2);
            row0 += 2;
            row1 += 2;
        }
    }

    /// <summary>Odd across, even down: 1-2-1 across two rows, divided by eight.</summary>
    private static unsafe void HalveRowOddAcross(byte* row0, byte* row1, byte* output, int width)
    {
        for (var x = 0; x < width; x++)
        {
            output[x] = (byte)((row0[0] + 2 * row0[1] + row0[2] + row1[0] + 2 * row1[1] + row1[2]) >> 3);
            row0 += 2;
            row1 += 2;
        }
    }

    /// <summary>Every other shape: one, two or three 1-2-1 taps on each axis, divided by their total weight.</summary>
    private static unsafe void HalveRow(byte* row0, byte* row1, byte* row2, byte* output, int width, int tapsX, int tapsY)
    {
        // Each axis's weights add up to a power of two. One tap is 1, two taps are 1+1, three taps
        // are 1+2+1 = 4. The division is therefore a shift; both axes with three taps shift by 4.
        var shift = (tapsX == 3 ? 2 : tapsX - 1) + (tapsY == 3 ? 2 : tapsY - 1);
        for (var x = 0; x < width; x++)
        {
            var column = 2 * x;
            var one = SumTaps(row0 + column, tapsX);
            var two = SumTaps(row1 + column, tapsX);
            var three = SumTaps(row2 + column, tapsX);
            var down = tapsY switch { 1 => one, 2 => one + two, _ => one + 2 * two + three };
            output[x] = (byte)(down >> shift);
        }
    }

    /// <summary>An output run's two source taps on one axis of a level, and the share of the second.</summary>
    private static Taps TapsFor(int start, int count, float origin, float scale,
        int baseSize, int levelSize)
    {
        var first = new int[count];
        var second = new int[count];
        var share = new float[count];
        // Level pixels per output pixel. For a 400-pixel base, a 100-pixel level and scale 0.25
        // this is 100 / 400 / 0.25 = 1.
        var per = (float)levelSize / baseSize / scale;
        for (var i = 0; i < count; i++)
        {
            // Pixel centres are mapped through the 0.5 offsets. Both taps are clamped to the
            // level, so edges repeat rather than read outside it.
            var position = (start + i + 0.5f - origin) * per - 0.5f;
            var low = MathF.Floor(position);
            first[i] = Math.Clamp((int)low, 0, levelSize - 1);
            second[i] = Math.Clamp((int)low + 1, 0, levelSize - 1);
            share[i] = position - low;
        }
        return new Taps(first, second, share);
    }

    /// <summary>The resampling itself: bilinear from the finer level, blended towards the coarser one by <paramref name="blend"/> where there is one, banded down the rows.</summary>
    private static unsafe void Sample(GreyLevel upper, GreyLevel? lower, float blend, int baseWidth, int baseHeight,
        SKRect rect, float scaleX, float scaleY, SKRectI bounds, byte[] target)
    {
        // Only destination pixels whose centres lie inside the rect are written. The rest of the
        // target stays zero from its allocation.
        var first = Math.Max(bounds.Left, (int)MathF.Floor(rect.Left + 0.5f));
        var last = Math.Min(bounds.Right, (int)MathF.Floor(rect.Right + 0.5f));
        var top = Math.Max(bounds.Top, (int)MathF.Floor(rect.Top + 0.5f));
        var bottom = Math.Min(bounds.Bottom, (int)MathF.Floor(rect.Bottom + 0.5f));
        if (last <= first || bottom <= top)
            return;

        var columns = last - first;
        var rows = bottom - top;
        var (upperX, upperXNext, upperXShare) = TapsFor(first, columns, rect.Left, scaleX, baseWidth, upper.Width);
        var (upperY, upperYNext, upperYShare) = TapsFor(top, rows, rect.Top, scaleY, baseHeight, upper.Height);
        // Without a coarser level these stay default (null arrays). The fixed pointers below are
        // then null, and only the finer-level path runs.
        var (lowerX, lowerXNext, lowerXShare) = lower is { } below
            ? TapsFor(first, columns, rect.Left, scaleX, baseWidth, below.Width)
            : default(Taps);
        var (lowerY, lowerYNext, lowerYShare) = lower is { } belowHeight
            ? TapsFor(top, rows, rect.Top, scaleY, baseHeight, belowHeight.Height)
            : default(Taps);
        var lowerPixels = lower?.Pixels;
        var lowerWidth = lower?.Width ?? 0;
        var width = bounds.Width;
        var offsetX = first - bounds.Left;
        var offsetY = top - bounds.Top;

        var bands = Bands(rows);
        Parallel.For(0, bands, band =>
        {
            var end = rows * (band + 1) / bands;
            unsafe
            {
                fixed (byte* finer = upper.Pixels, coarser = lowerPixels, output = target)
                fixed (int* topLeft = upperX, topRight = upperXNext, bottomLeft = lowerX, bottomRight = lowerXNext)
                fixed (float* topShare = upperXShare, bottomShare = lowerXShare)
                    for (var row = rows * band / bands; row < end; row++)
                    {
                        var finerLow = finer + upperY[row] * upper.Width;
                        var finerHigh = finer + upperYNext[row] * upper.Width;
                        var verticalShare = upperYShare[row];
                        var destination = output + (offsetY + row) * width + offsetX;
                        if (coarser == null)
                        {
                            for (var column = 0; column < columns; column++)
                            {
                                float upperLeft = finerLow[topLeft[column]], upperRight = finerHigh[topLeft[column]];
                                upperLeft += (finerLow[topRight[column]] - upperLeft) * topShare[column];
                                upperRight += (finerHigh[topRight[column]] - upperRight) * topShare[column];
                                destination[column] = (byte)(upperLeft + (upperRight - upperLeft) * verticalShare + 0.5f);
                            }
                        }
                        else
                        {
                            var coarserLow = coarser + lowerY[row] * lowerWidth;
                            var coarserHigh = coarser + lowerYNext[row] * lowerWidth;
                            var lowerVertical = lowerYShare[row];
                            for (var column = 0; column < columns; column++)
                            {
                                float finerTop = finerLow[topLeft[column]], finerBottom = finerHigh[topLeft[column]];
                                float coarserTop = coarserLow[bottomLeft[column]], coarserBottom = coarserHigh[bottomLeft[column]];
                                finerTop += (finerLow[topRight[column]] - finerTop) * topShare[column];
                                finerBottom += (finerHigh[topRight[column]] - finerBottom) * topShare[column];
                                coarserTop += (coarserLow[bottomRight[column]] - coarserTop) * bottomShare[column];
                                coarserBottom += (coarserHigh[bottomRight[column]] - coarserBottom) * bottomShare[column];
                                // Each level bilinear on its own, then the two blended
                                var across = finerTop + (finerBottom - finerTop) * verticalShare;
                                var down = coarserTop + (coarserBottom - coarserTop) * lowerVertical;
                                destination[column] = (byte)(across + (down - across) * blend + 0.5f);
                            }
                        }
                    }
            }
        });
    }

    /// <summary>A grey map resampled by Skia itself, for samplings other than linear with mipmaps.</summary>
    private static unsafe void ResizeWithSkia(byte[] grey, int width, int height, SKRect rect, SKRectI bounds,
        SKSamplingOptions sampling, byte[] target)
    {
        fixed (byte* source = grey, output = target)
        {
            // Both wraps point straight at the pinned managed arrays. They must not outlive this
            // fixed block, and the using declarations dispose them inside it.
            using var image = SKImage.FromPixels(new SKImageInfo(width, height, SKColorType.Alpha8, SKAlphaType.Premul), (IntPtr)source, width)
                ?? throw new InvalidOperationException("A light layer could not be read for resizing.");
            using var surface = SKSurface.Create(new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Alpha8, SKAlphaType.Premul),
                    (IntPtr)output, bounds.Width)
                ?? throw new InvalidOperationException("A light layer could not be resized.");
            RasterBands.Draw(surface, SKRectI.Create(0, 0, bounds.Width, bounds.Height), canvas =>
            {
                // Src replaces the destination, so the target holds only the resized map.
                using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
                // The surface starts at bounds' top-left, while rect is in clip coordinates.
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.DrawImage(image, rect, sampling, paint);
            });
        }
    }

    /// <summary>One channel lit by SoftLight: <paramref name="colour"/> premultiplied by <paramref name="coverage"/>, <paramref name="source"/> the grey light, the result over the light where the coverage leaves it bare, as a byte.</summary>
    private static int SoftLit(float colour, float coverage, float source)
    {
        // The unpremultiplied colour
        var bare = coverage > 0 ? colour / coverage : 0;
        // The soft-light branches: darkening below mid grey, lightening above it
        var twiceSource = 2 * source;
        float lifted;
        if (twiceSource <= 1)
        {
            // This is the soft-light formula in premultiplied form. A grey of 0.5 or below
            // darkens, and exactly 0.5 leaves the colour unchanged.
            lifted = colour * (1 + (twiceSource - 1) * (1 - bare));
        }
        else
        {
            // Above mid grey, dark colours (4·colour ≤ coverage) use the polynomial branch and
            // lighter ones use the square-root branch.
            var around = 4 * bare;
            var multiplied = 4 * colour <= coverage
                ? (around * around + around) * (bare - 1) + 7 * bare
                : MathF.Sqrt(bare) - bare;
            lifted = colour + coverage * (twiceSource - 1) * multiplied;
        }
        // The light shows through where the plate leaves coverage free, which is why the result
        // counts as opaque.
        return (int)(Math.Clamp(source * (1 - coverage) + lifted, 0, 1) * 255 + 0.5f);
    }

    /// <summary>Zero where <paramref name="keep"/> is; elsewhere the plate's pixel lit by the grey relief and scaled by the matte.</summary>
    private static unsafe uint DevicePixel(uint plate, int grey, int keep, byte* softLight)
    {
        // Where the matte is zero the pixel is transparent, whatever the plate holds.
        if (keep == 0)
            return 0;

        var blue = (int)(plate & 0xff);
        var green = (int)((plate >> 8) & 0xff);
        var red = (int)((plate >> 16) & 0xff);
        var alpha = (int)(plate >> 24);
        if (grey != 0)
        {
            if (alpha == 255)
            {
                // Opaque plate: the precomputed table
                blue = softLight[(blue << 8) | grey];
                green = softLight[(green << 8) | grey];
                red = softLight[(red << 8) | grey];
            }
            else
            {
                var brightness = grey / 255f;
                var coverage = alpha / 255f;
                blue = SoftLit(blue / 255f, coverage, brightness);
                green = SoftLit(green / 255f, coverage, brightness);
                red = SoftLit(red / 255f, coverage, brightness);
                // The lit result counts the light underneath, so it becomes opaque before the
                // matte scales it.
                alpha = 255;
            }
        }
        if (keep != 255)
        {
            // Scaled by the matte's coverage
            blue = blue * keep + 255 >> 8;
            green = green * keep + 255 >> 8;
            red = red * keep + 255 >> 8;
            alpha = alpha * keep + 255 >> 8;
        }

        return (uint)(blue | (green << 8) | (red << 16) | (alpha << 24));
    }

    /// <summary>Premultiplied source-over: <paramref name="over"/> laid on <paramref name="under"/>.</summary>
    private static uint Over(uint over, uint under)
    {
        var free = 255u - (over >> 24); // what the premultiplied source leaves uncovered
        // When the device is opaque or the shadow is empty, the device pixel is kept unchanged.
        if (free == 0 || under == 0)
            return over; // fully covered, or nothing beneath

        var blue = (under & 0xff) * free + 255 >> 8;
        var green = ((under >> 8) & 0xff) * free + 255 >> 8;
        var red = ((under >> 16) & 0xff) * free + 255 >> 8;
        var alpha = (under >> 24) * free + 255 >> 8;
        // The channels are added without a carry, because in premultiplied source-over each
        // channel sum stays at or below 255.
        return over + (blue | (green << 8) | (red << 16) | (alpha << 24));
    }

    /// <summary>The shadow's premultiplied BGRA for each darkness: black, or the custom tint, at the darkness as alpha, 85% of it for a grey shadow.</summary>
    private static uint[] ShadowColours(SceneLighting lighting)
    {
        var hue = lighting.Tint == SceneShadowTint.Custom ? new SKColor(lighting.TintBgra) : SKColors.Black;
        // A grey shadow is black at 85 % strength, so the deepest darkness reaches alpha 217
        // rather than 255.
        var brightness = lighting.Tint == SceneShadowTint.Gray ? 0.85f : 1;
        var table = new uint[256];
        for (var grey = 0; grey < 256; grey++)
        {
            // Colour and alpha share one coverage, so every entry is premultiplied.
            var coverage = grey * brightness / 255;
            table[grey] = (uint)(hue.Blue / 255f * coverage * 255 + 0.5f)
                | ((uint)(hue.Green / 255f * coverage * 255 + 0.5f) << 8)
                | ((uint)(hue.Red / 255f * coverage * 255 + 0.5f) << 16)
                | ((uint)(coverage * 255 + 0.5f) << 24);
        }
        return table;
    }

    /// <summary>
    /// The cache key is the image ids, the rect, the bounds and the sampling. Any change to any of
    /// these composites a new body.
    /// </summary>
    private sealed record DevicePrep(uint PlateId, uint MatteId, SKRect Rect, SKRectI Bounds, SKSamplingOptions Sampling,
        SKImage Plate, SKImage Matte, SKRectI Covered);

    /// <summary>The most recently prepared bodies, newest first, so a re-light at the same placement skips the compositing.</summary>
    private static readonly LinkedList<DevicePrep> Preps = new();

    /// <summary>SoftLight of an opaque plate channel (high byte) under a grey light (low byte), precomputed once.</summary>
    private static readonly Lazy<byte[]> SoftLight = new(() =>
    {
        // 64 KiB, indexed by (plate << 8) | grey.
        var table = new byte[256 * 256];
        for (var plate = 0; plate < 256; plate++)
            for (var grey = 0; grey < 256; grey++)
                table[(plate << 8) | grey] = (byte)SoftLit(plate / 255f, 1, grey / 255f);

        return table;
    });

    /// <summary>The plate and matte laid at this placement, cached for the last few placements.</summary>
    private static DevicePrep? Prepare(SKImage plate, SKImage matte, SKRect plateRect, SKRectI bounds, SKSamplingOptions sampling)
    {
        // The lock covers only the lookup. Compositing happens outside it, so two threads can
        // build the same entry, and both are then inserted.
        lock (Preps)
        {
            for (var node = Preps.First; node is not null; node = node.Next)
            {
                var cached = node.Value;
                if (cached.PlateId == plate.UniqueId && cached.MatteId == matte.UniqueId && cached.Rect == plateRect
                    && cached.Bounds == bounds && cached.Sampling.Equals(sampling))
                {
                    // A hit is moved to the front, so the least recently used entry is the one
                    // dropped.
                    Preps.Remove(node);
                    Preps.AddFirst(node);
                    return cached;
                }
            }
        }

        // Skia cannot create a 0×0 surface, so an empty clip still gets a 1×1 layer. Its covered
        // rectangle stays empty.
        var width = Math.Max(1, bounds.Width);
        var height = Math.Max(1, bounds.Height);
        // The plate on a transparent layer
        using var compositing = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("The device plate layer could not be created.");
        compositing.Canvas.Clear(SKColors.Transparent);
        compositing.Canvas.Translate(-bounds.Left, -bounds.Top);
        using (var paint = new SKPaint { IsAntialias = true })
            compositing.Canvas.DrawImage(plate, plateRect, sampling, paint);
        var body = compositing.Snapshot();
        // The matte as a single coverage channel
        using var coats = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Alpha8, SKAlphaType.Premul))
            ?? throw new InvalidOperationException("The device matte layer could not be created.");
        coats.Canvas.Clear(SKColors.Transparent);
        coats.Canvas.Translate(-bounds.Left, -bounds.Top);
        using (var paint = new SKPaint { BlendMode = SKBlendMode.Src })
            coats.Canvas.DrawImage(matte, plateRect, sampling, paint);
        var coat = coats.Snapshot();
        // The part of the frame the matte actually covers
        var covered = bounds.IsEmpty ? SKRectI.Empty : Covered(coat, bounds);

        var prep = new DevicePrep(plate.UniqueId, matte.UniqueId, plateRect, bounds, sampling, body, coat, covered);
        lock (Preps)
        {
            Preps.AddFirst(prep);
            // Only PrepEntries bodies are kept, so cached images do not pile up across placements.
            while (Preps.Count > PrepEntries)
                Preps.RemoveLast();
        }
        return prep;
    }

    /// <summary>The smallest rectangle holding every non-zero pixel of the matte, in the bounds' coordinates; empty where there is none, the whole bounds where the matte has no pixels to read.</summary>
    private static unsafe SKRectI Covered(SKImage matte, SKRectI bounds)
    {
        using var pixmap = matte.PeekPixels();
        // When the matte cannot be read, the whole frame is treated as covered.
        if (pixmap is null)
            return bounds;

        var reach = Extent.None;
        var bytes = (byte*)pixmap.GetPixels();
        for (var y = 0; y < bounds.Height; y++)
        {
            var (left, right) = FilledRun(bytes + y * pixmap.RowBytes, bounds.Width);
            if (left >= 0)
                reach = reach.With(left, right, y);
        }

        return reach.In(bounds);
    }

    /// <summary>The shadow layers worth drawing and their weights: the two recorded levels around the light's elevation, each split between the two azimuths around the light's direction, plus the ambient contact layer.</summary>
    private static List<(string Id, float Weight)>? ShadowWeights(DeviceAngle angle, SceneLighting lighting)
    {
        var page = angle.Light;
        if (page is null || page.Levels.Count == 0)
            return null;

        var layers = new List<(string, float)>();
        // Any direction is brought into the range 0–360, so −30 becomes 330.
        var direction = (lighting.DirectionDegrees % 360 + 360) % 360;
        var levels = page.Levels;
        // The elevation is clamped to the recorded range, so lights beyond it use the nearest
        // level.
        var elevation = Math.Clamp(Elevation(lighting), levels[0].Degrees, levels[^1].Degrees);
        var below = 0;
        // At most the last two levels are chosen. With levels 10, 30 and 60 and an elevation of
        // 40, these are 30 and 60 with share (40 − 30) / 30 = 0.33.
        while (below < levels.Count - 2 && elevation > levels[below + 1].Degrees)
            below++;
        var angleBelow = levels[below];
        var angleAbove = levels[Math.Min(below + 1, levels.Count - 1)];
        // A single recorded level, or two levels at the same height, takes the whole weight.
        var share = angleAbove.Degrees > angleBelow.Degrees
            ? (elevation - angleBelow.Degrees) / (angleAbove.Degrees - angleBelow.Degrees) : 0;
        var strength = Math.Clamp(lighting.Strength, 0d, 1d);
        void Level(DeviceLightLevel level, double weight)
        {
            // The azimuth wraps past 360. With a step of 45 and a direction of 330 the light falls
            // between 315 (step 7) and 0 (step 8), two thirds of the way towards 0.
            int Azimuth(int step) => (step * level.Step) % 360;
            if (weight <= 0.001)
                return;

            var lightDivision = direction / level.Step;
            var around = (int)Math.Floor(lightDivision);
            var towards = lightDivision - around;
            // The direction between its two recorded azimuths
            layers.Add((DeviceCatalog.ShadowLayer(level.Degrees, Azimuth(around)), (float)(weight * (1 - towards) * strength)));
            layers.Add((DeviceCatalog.ShadowLayer(level.Degrees, Azimuth(around + 1)), (float)(weight * towards * strength)));
        }
        Level(angleBelow, 1 - share);
        // When both ends are the same level it is added only once.
        if (!ReferenceEquals(angleAbove, angleBelow))
            Level(angleAbove, share);
        // The contact shadow, at three quarters of the contact setting
        layers.Add(("ambient", (float)(Math.Clamp(lighting.Contact, 0d, 1d) * 0.75)));
        return layers;
    }

    /// <summary>The shadow's blur sigma, growing with the lighting's size.</summary>
    private static float ShadowSigma(SceneLighting lighting)
        => (float)(0.6 + Math.Clamp(lighting.Size, 0d, 1d) * 18);

    /// <summary>The light's elevation in degrees, from its height above the lift and its distance.</summary>
    private static double Elevation(SceneLighting lighting)
        => Math.Atan2(Math.Max(0.01, lighting.Height - lighting.Lift), Math.Max(0.001, lighting.Distance)) * 180 / Math.PI;

    /// <summary>The grey relief: each normal's Lambert term towards the light, mapped around mid grey and clamped.</summary>
    private static unsafe void Shade(DeviceCatalog.NormalMap normals, SceneLighting lighting, double amount, byte[] grey)
    {
        // The light's direction as a unit vector
        var azimuth = lighting.DirectionDegrees * Math.PI / 180;
        var pitch = Elevation(lighting) * Math.PI / 180;
        var towardsEast = (float)(Math.Cos(pitch) * Math.Cos(azimuth));
        var towardsSouth = (float)(Math.Cos(pitch) * Math.Sin(azimuth));
        var towardsTop = (float)Math.Sin(pitch);
        // Shading amount 1 gives a gain of 2.4 on the Lambert term.
        var gain = (float)(amount * 2.4);
        // Each channel's contribution to the dot product, per byte value
        var redTable = new float[256];
        var greenTable = new float[256];
        var blueTable = new float[256];
        for (var i = 0; i < 256; i++)
        {
            // Each channel byte maps to −1 to +1: 0 gives −1, 255 gives +1.
            redTable[i] = (i / 127.5f - 1) * towardsEast;
            greenTable[i] = (i / 127.5f - 1) * towardsSouth;
            blueTable[i] = (i / 127.5f - 1) * towardsTop;
        }
        var width = normals.Width;
        var height = normals.Height;
        var pixels = normals.Bgra;
        var bands = Bands(height);
        Parallel.For(0, bands, band =>
        {
            var end = height * (band + 1) / bands;
            fixed (byte* normal = pixels, output = grey)
            fixed (float* red = redTable, green = greenTable, blue = blueTable)
                for (var y = height * band / bands; y < end; y++)
                {
                    var normalRow = normal + y * width * 4;
                    var greyRow = output + y * width;
                    for (var x = 0; x < width; x++)
                    {
                        // BGRA: red is the third byte, blue the first
                        var lambert = red[normalRow[2]] + green[normalRow[1]] + blue[normalRow[0]];
                        // A Lambert term of 0.55 lands on mid grey (byte 128). The clamp keeps the
                        // relief between bytes 64 and 204, never zero, so every shaded pixel is
                        // lit.
                        var greyValue = 0.5f + Math.Clamp(gain * (Math.Max(0f, lambert) - 0.55f), -0.25f, 0.3f);
                        greyRow[x] = (byte)(greyValue * 255 + 0.5f);
                        normalRow += 4;
                    }
                }
        });
    }

    /// <summary>The taps at <paramref name="pixel"/>: one, two, or three weighted 1-2-1.</summary>
    internal static unsafe int SumTaps(byte* pixel, int taps) => taps switch { 1 => pixel[0], 2 => pixel[0] + pixel[1], _ => pixel[0] + 2 * pixel[1] + pixel[2] };

    /// <summary>The first and last non-zero pixels of the row; -1, -1 where there are none.</summary>
    private static unsafe (int Left, int Right) FilledRun(byte* row, int count)
    {
        int left;
        for (left = 0; left < count && row[left] == 0; left++)
        {
        }

        if (left == count)
            return (-1, -1);

        int right;
        // This needs no bound check, because a non-zero pixel was already found at left.
        for (right = count - 1; row[right] == 0; right--)
        {
        }

        return (left, right);
    }

    /// <summary>A growing pixel extent: the leftmost and rightmost columns and the first and last rows seen.</summary>
    private readonly record struct Extent(int Left, int Top, int Right, int Bottom)
    {
        public static Extent None
            => new(int.MaxValue, int.MaxValue, -1, -1);

        public bool IsEmpty
            => Right < 0;

        public Extent With(int left, int right, int row)
            => new(Math.Min(Left, left), Math.Min(Top, row), Math.Max(Right, right), Math.Max(Bottom, row));

        public SKRectI In(SKRectI bounds)
            => IsEmpty ? SKRectI.Empty : SKRectI.Create(bounds.Left + Left, bounds.Top + Top, Right - Left + 1, Bottom - Top + 1);
    }

    /// <summary>One level of the grey pyramid, and whether its pixels are rented from the pool.</summary>
    private readonly record struct GreyLevel(byte[] Pixels, int Width, int Height, bool Rented);

    /// <summary>An output run's source taps on one axis: the first and second index and the second's share.</summary>
    private readonly record struct Taps(int[] First, int[] Second, float[] Share);
}
