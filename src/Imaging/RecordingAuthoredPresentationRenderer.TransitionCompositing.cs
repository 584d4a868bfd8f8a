/*
 * Composites transition and blur frames held as 32-bit pixel buffers, four bytes per pixel in
 * blue, green, red, alpha order, with rows `stride` bytes apart. Most passes go through
 * ForEachRowBand, which splits the rows into bands that may run in parallel; each band pins the
 * shared arrays and writes only its own rows. Uniform crossfades and colour fades read precomputed
 * byte tables built in linear light. Layered transitions filter each layer with separable four-tap
 * cubic weights into a premultiplied float row, composite the layers in order and store the result
 * unpremultiplied. Slide, split and blinds transitions copy spans directly or blend by
 * per-position weights along one axis.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class RecordingAuthoredPresentationRenderer {
    /// <summary>
    /// Rounds each lane from 0..1 to the nearest byte and packs lane 0 into the lowest byte. With
    /// SSE2, the two saturating packs clamp the int32 lanes to int16 and then to unsigned bytes,
    /// leaving all four bytes in the low 32 bits. Without SSE2, each lane is clamped and shifted by
    /// hand to produce the same layout.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint PackPixel(Vector128<float> value) {
        // Adding 0.5 before Floor rounds halves upward. For example, 0.5 × 255 = 127.5 becomes
        // floor(128.0) = 128.
        var q = Vector128.ConvertToInt32(Vector128.Floor(value * 255 + Vector128.Create(0.5f)));
        if (Sse2.IsSupported) {
            var p = Sse2.PackSignedSaturate(q, q);
            return Vector128.ToScalar(Vector128.AsUInt32(Sse2.PackUnsignedSaturate(p, p)));
        }
        return (uint)(Math.Clamp(Vector128.GetElement(q, 0), 0, 255)
            | Math.Clamp(Vector128.GetElement(q, 1), 0, 255) << 8
            | Math.Clamp(Vector128.GetElement(q, 2), 0, 255) << 16
            | Math.Clamp(Vector128.GetElement(q, 3), 0, 255) << 24);
    }

    // --- Backdrop-blur compositing ---

    // The layer lives in the scratch field, inset by its margin; composite it source-over onto the
    // destination.
    private static unsafe void CompositeBlurredBuffer(
        byte[] destination,
        int width,
        int height,
        int stride,
        BlurField field,
        CancellationToken cancellation) {
        // Output row y maps to field row y + Margin, starting at column Margin, so the field's
        // border is skipped. Because scratchRoot is a uint pointer, field.Stride and Margin count
        // whole pixels, not bytes.
        ForEachRowBand(width, height, (start, end) => {
            fixed (byte* destinationRoot = destination)
            fixed (uint* scratchRoot = field.Buffer) {
                for (var y = start; y < end; y++) {
                    var target = destinationRoot + (long)y * stride;
                    var source = (byte*)(scratchRoot + ((y + field.Margin) * (long)field.Stride + field.Margin));
                    for (var x = 0; x < width; x++, target += 4, source += 4) {
                        // The scratch bytes are scaled to 0..1 and handed to SourceOverStraight as
                        // a premultiplied layer, which adds them without multiplying by their
                        // alpha.
                        SourceOverStraight(target, LoadPixel(source) * (1 / 255f));
                    }
                }
            }
        }, cancellation);
    }

    /// <summary>
    /// Composites a premultiplied layer over a straight-alpha byte pixel and writes the result back
    /// as straight bytes through StorePixel. A layer alpha of 1 or more simply replaces the pixel,
    /// without reading it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void SourceOverStraight(byte* pixel, Vector128<float> layer) {
        var alpha = Vector128.GetElement(layer, 3);
        if (alpha >= 1) {
            StorePixel(pixel, layer);
            return;
        }
        // The destination is premultiplied first so the sum is a standard over operation. For
        // example, a layer alpha of 0.25 keeps 0.75 of the destination.
        StorePixel(pixel, layer + LoadPremultiplied(pixel) * (1 - alpha));
    }

    // More bands than cores so a slow band does not leave the rest idle; the pool load-balances.
    private static void ForEachRowBand(int width, int height, Action<int, int> body, CancellationToken cancellation) {
        // Frames below ParallelPixelThreshold run as one call on the calling thread. Otherwise,
        // the band count is twice the processor count, capped at the height so that no band is
        // empty.
        cancellation.ThrowIfCancellationRequested();
        var bands = (long)width * height < ParallelPixelThreshold
            ? 1
            : Math.Min(height, Environment.ProcessorCount * 2);
        if (bands <= 1) {
            body(0, height);
            return;
        }
        // Boundaries are computed as height × band / bands in long arithmetic, so neighbouring
        // bands share a boundary and every row is covered exactly once. For example, height 10
        // with 4 bands gives the ranges [0,2), [2,5), [5,7) and [7,10).
        Parallel.For(0, bands, new ParallelOptions { CancellationToken = cancellation },
            band => body((int)((long)height * band / bands), (int)((long)height * (band + 1) / bands)));
        // Checked again after the loop, so a cancellation signalled while the last bands finish is
        // still reported.
        cancellation.ThrowIfCancellationRequested();
    }

    // Two 64 KB tables of exactly rounded per-channel results (linear light for colour, a byte lerp
    // for alpha). A frame then costs four table loads per pixel.
    private static unsafe void BlendUniform(
        byte[] destination, byte[] outgoing, byte[] incoming,
        int width, int height, int stride, double incomingAlpha, CancellationToken cancellation) {
        // Rent may return a longer array; only the colour table (from offset 0) and the alpha
        // table (from BlendTableSize) are read, both indexed by (outgoing byte << 8) | incoming
        // byte.
        var tables = ArrayPool<byte>.Shared.Rent(2 * BlendTableSize);
        try {
            // The incoming weight is clamped to 0..1 before any table is built.
            BuildBlendTables(tables, Math.Clamp(incomingAlpha, 0, 1));
            ForEachRowBand(width, height, (startRow, endRow) => {
                fixed (byte* destinationRoot = destination)
                fixed (byte* outgoingRoot = outgoing)
                fixed (byte* incomingRoot = incoming)
                fixed (byte* tableRoot = tables) {
                    var alphaTable = tableRoot + BlendTableSize;
                    for (var y = startRow; y < endRow; y++) {
                        var rowOffset = (long)y * stride;
                        var rowEnd = rowOffset + width * 4L;
                        for (var index = rowOffset; index < rowEnd; index += 4) {
                            // The three colour bytes share the linear-light table, while the
                            // fourth byte (alpha) uses the second table.
                            destinationRoot[index] =
                                tableRoot[(outgoingRoot[index] << 8) | incomingRoot[index]];
                            destinationRoot[index + 1] =
                                tableRoot[(outgoingRoot[index + 1] << 8) | incomingRoot[index + 1]];
                            destinationRoot[index + 2] =
                                tableRoot[(outgoingRoot[index + 2] << 8) | incomingRoot[index + 2]];
                            destinationRoot[index + 3] =
                                alphaTable[(outgoingRoot[index + 3] << 8) | incomingRoot[index + 3]];
                        }
                    }
                }
            }, cancellation);
        } finally {
            ArrayPool<byte>.Shared.Return(tables);
        }
    }

    /// <summary>
    /// rawLinear holds ToLinear16 of each byte value once, so the nested loop only blends and
    /// converts back. The row index `previous &lt;&lt; 8` combined with `incoming` gives the same
    /// layout that BlendUniform reads.
    /// </summary>
    private static void BuildBlendTables(byte[] tables, double alpha) {
        Span<double> rawLinear = stackalloc double[SubtitleLayoutCacheLimit];
        for (var i = 0; i < SubtitleLayoutCacheLimit; i++) {
            rawLinear[i] = RecordingTemporalSupersamplingProcessor.ToLinear16((byte)i);
        }
        for (var previous = 0; previous < SubtitleLayoutCacheLimit; previous++) {
            var row = previous << 8;
            var outgoingLinear = rawLinear[previous];
            for (var incoming = 0; incoming < SubtitleLayoutCacheLimit; incoming++) {
                tables[row | incoming] = RecordingTemporalSupersamplingProcessor.FromLinear16(
                    Lerp(outgoingLinear, rawLinear[incoming], alpha));
                // Alpha is blended as plain byte values, rounded and clamped. For example, at
                // alpha 0.5, bytes 0 and 255 give 127.5, which Math.Round's default to-even
                // rounding turns into 128.
                tables[BlendTableSize + (row | incoming)] = (byte)Math.Clamp((int)Math.Round(
                    Lerp(previous, incoming, alpha)), 0, 255);
            }
        }
    }

    // Straight output = mix(colour, source). Each of the three colour channels has its own 256-entry
    // table in linear light; alpha is a plain lerp.
    private static unsafe void BlendWithColorUniform(
        byte[] destination, byte[] source, int width, int height, int stride,
        SKColor color, double sourceAmount, CancellationToken cancellation) {
        // An amount of 0 yields the colour and 1 yields the source. The clamp keeps values outside
        // 0..1 from extrapolating past either end.
        var amount = Math.Clamp(sourceAmount, 0, 1);
        var tables = new byte[4 * SubtitleLayoutCacheLimit];
        // Blue, green, red order matches the byte order of each pixel, so table channel 0 serves
        // byte 0.
        Span<byte> colorBytes = stackalloc byte[] { color.Blue, color.Green, color.Red };
        for (var value = 0; value < SubtitleLayoutCacheLimit; value++) {
            var sourceLinear = RecordingTemporalSupersamplingProcessor.ToLinear16((byte)value);
            for (var channel = 0; channel < 3; channel++) {
                var targetLinear = RecordingTemporalSupersamplingProcessor.ToLinear16(colorBytes[channel]);
                tables[channel * SubtitleLayoutCacheLimit + value] = RecordingTemporalSupersamplingProcessor
                    .FromLinear16(Lerp(targetLinear, sourceLinear, amount));
            }
            // The alpha table moves from the colour's own alpha toward the source byte's alpha,
            // with no linear-light conversion.
            tables[3 * SubtitleLayoutCacheLimit + value] = (byte)Math.Clamp((int)Math.Round(
                Lerp(color.Alpha, value, amount)), 0, 255);
        }
        // Each output byte is a single lookup into its channel's table, using the source byte as
        // the index.
        ForEachRowBand(width, height, (startRow, endRow) => {
            fixed (byte* destinationRoot = destination)
            fixed (byte* sourceRoot = source)
            fixed (byte* tableRoot = tables) {
                for (var y = startRow; y < endRow; y++) {
                    var rowOffset = (long)y * stride;
                    var rowEnd = rowOffset + width * 4L;
                    for (var index = rowOffset; index < rowEnd; index += 4) {
                        destinationRoot[index] = tableRoot[sourceRoot[index]];
                        destinationRoot[index + 1] = tableRoot[SubtitleLayoutCacheLimit + sourceRoot[index + 1]];
                        destinationRoot[index + 2] = tableRoot[2 * SubtitleLayoutCacheLimit + sourceRoot[index + 2]];
                        destinationRoot[index + 3] = tableRoot[3 * SubtitleLayoutCacheLimit + sourceRoot[index + 3]];
                    }
                }
            }
        }, cancellation);
    }

    // --- Transition strips ---

    // Plays the drawing into each band through its own canvas, clipped to the band's rows of the
    // shared frame, so bands draw concurrently.
    private static unsafe void DrawTransitionStrips(
        byte[] destination, int width, int height, int stride,
        Action<SKCanvas> draw, CancellationToken cancellation) {
        // Each band wraps the whole pinned destination in its own bitmap without copying it, then
        // clips the canvas to its own rows. As a result, `draw` runs once per band and, with
        // several bands, concurrently on different threads.
        ForEachRowBand(width, height, (startRow, endRow) => {
            fixed (byte* destinationRoot = destination) {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                using var bitmap = new SKBitmap();
                // InstallPixels maps the pinned memory directly, so the bitmap and canvas are
                // disposed before the fixed block ends and releases the pin.
                if (!bitmap.InstallPixels(info, (nint)destinationRoot, stride))
                    throw new InvalidOperationException("Could not map a transition frame strip.");
                using var canvas = new SKCanvas(bitmap);
                canvas.ClipRect(new SKRect(0, startRow, width, endRow), SKClipOperation.Intersect, false);
                draw(canvas);
                // Flushed while the buffer is still pinned, so every draw reaches memory before
                // the pin is released.
                canvas.Flush();
            }
        }, cancellation);
    }

    /// <summary>
    /// Sets the fourth byte of every pixel to 255 and leaves the colour bytes unchanged.
    /// </summary>
    private static unsafe void ForceOpaqueAlphaRows(
        byte[] pixels,
        int width,
        int height,
        int stride,
        CancellationToken cancellation) {
        ForEachRowBand(width, height, (start, end) => {
            fixed (byte* root = pixels) {
                for (var y = start; y < end; y++) {
                    var alpha = root + (long)y * stride + 3;
                    for (var x = 0; x < width; x++) alpha[x * 4] = 255;
                }
            }
        }, cancellation);
    }

    // Each byte value taken to linear light and back, as the two transfer functions compose.
    private static byte[] CreateLinearRoundTrip() {
        // Each entry maps a byte to the byte it becomes after ToLinear16 followed by FromLinear16.
        var result = new byte[256];
        for (var i = 0; i < 256; i++) {
            result[i] = RecordingTemporalSupersamplingProcessor.FromLinear16(
                RecordingTemporalSupersamplingProcessor.ToLinear16((byte)i));
        }
        return result;
    }

    // --- Transition layers (device-pixel geometry, drawn in declaration order) ---

    private static void RasterizeTransitionLayers(
        byte[] destination, int width, int height, int stride,
        TransitionLayer[] layers, CancellationToken cancellation) {
        // Plans cover the full frame and are built once, before banding, so all band tasks share
        // the same axis taps.
        var plans = new TransitionLayerPlan[layers.Length];
        for (var l = 0; l < layers.Length; l++) plans[l] = PlanTransitionLayer(
            layers[l], width, height, stride, 0, width, 0, height);
        ForEachRowBand(width, height, (startRow, endRow) => {
            // Rented once per band; Rent may hand back a longer array, so the row spans exactly width.
            var scratch = ArrayPool<Vector128<float>>.Shared.Rent(width);
            using var rowScratch = new TransitionRowScratch(width);
            try {
                var row = scratch.AsSpan(0, width);
                for (var y = startRow; y < endRow; y++) {
                    row.Clear();
                    for (var l = 0; l < plans.Length; l++) {
                        DrawTransitionLayerRow(plans[l], y, row, rowScratch);
                        // Every layer except the last is rounded as if stored to bytes, so later
                        // layers composite over the same values a byte round trip would give. The
                        // final layer is stored directly by StoreStraightRow.
                        if (l < plans.Length - 1) QuantizeLayerRow(plans[l], row);
                    }
                    StoreStraightRow(row, destination, (int)((long)y * stride));
                }
            } finally {
                ArrayPool<Vector128<float>>.Shared.Return(scratch);
            }
        }, cancellation);
    }

    // Per-layer constants shared by every row task, so a multi-band frame builds the axes once.
    private static TransitionLayerPlan PlanTransitionLayer(
        TransitionLayer layer, int width, int height, int stride,
        int xStart, int xCount, int yStart, int yCount) => new(
        layer.Source, width, stride, layer.Opacity,
        BuildAxisTaps(xStart, xCount, layer.Left, layer.Right, width),
        BuildAxisTaps(yStart, yCount, layer.Top, layer.Bottom, height));

    // Four cubic (Catmull-Rom) taps per output position, plus its edge coverage of the layer.
    private static TransitionAxisTaps BuildAxisTaps(int start, int count, float minimum, float maximum, int sourceLength) {
        // scale maps device pixels within [minimum, maximum) onto the sourceLength samples. For
        // example, minimum 0, maximum 50 and length 100 give scale 2; point 10 maps to sourceX
        // 10.5 × 2 − 0.5 = 20.5, with taps 19..22 and u 0.5.
        var taps = new TransitionAxisTaps(start, count);
        var scale = sourceLength / (maximum - minimum);
        var firstCovered = count;
        var lastCovered = 0;
        for (var i = 0; i < count; i++) {
            var point = start + i;
            // Coverage is the fraction of device pixel [point, point + 1) that lies inside the
            // layer. For example, a minimum of 10.25 gives pixel 10 a coverage of 0.75.
            var coverage = Math.Clamp(Math.Min(point + 1f, maximum) - Math.Max(point, minimum), 0f, 1f);
            taps.Coverage[i] = coverage;
            if (coverage > 0) {
                firstCovered = Math.Min(firstCovered, i);
                lastCovered = i + 1;
            }
            var sourceX = (point + 0.5f - minimum) * scale - 0.5f;
            var floor = MathF.Floor(sourceX);
            var u = sourceX - floor;
            var first = (int)floor - 1;
            var tapBase = i * 4;
            // Tap indices are clamped to the source, so positions near an edge repeat the edge
            // sample.
            for (var t = 0; t < 4; t++) taps.Index[tapBase + t] = Math.Clamp(first + t, 0, sourceLength - 1);
            // At u 0.5 the weights are −0.0625, 0.5625, 0.5625 and −0.0625, which sum to 1. At u 0
            // they are 0, 1, 0 and 0, and FilterSourceRows takes a one-row shortcut in that case.
            taps.Weight[tapBase] = ((-0.5f * u + 1f) * u - 0.5f) * u;
            taps.Weight[tapBase + 1] = (1.5f * u - 2.5f) * u * u + 1f;
            taps.Weight[tapBase + 2] = ((-1.5f * u + 2f) * u + 0.5f) * u;
            taps.Weight[tapBase + 3] = (0.5f * u - 0.5f) * u * u;
        }
        // Coverage is zero outside [First, Last), so those positions contribute nothing and the
        // filter can start and stop its sweep at the layer's extent.
        taps.First = Math.Min(firstCovered, lastCovered);
        // When nothing is covered, firstCovered stays at count and lastCovered stays at 0, so
        // First = Last = 0 and the range is empty.
        taps.Last = lastCovered;
        return taps;
    }

    /// <summary>
    /// Only the layer's covered columns are rounded; columns outside its extent are left as they
    /// are.
    /// </summary>
    private static void QuantizeLayerRow(TransitionLayerPlan plan, Span<Vector128<float>> row) {
        for (var x = plan.X.First; x < plan.X.Last; x++) row[x] = QuantizeThroughStraightBytes(row[x]);
    }

    // One filtered row, composited source-over.
    private static void DrawTransitionLayerRow(
        TransitionLayerPlan plan, int deviceY, Span<Vector128<float>> row, TransitionRowScratch scratch) {
        // rowCoverage combines this row's vertical coverage with the layer's opacity. A zero
        // value, or an empty horizontal range, leaves the row unchanged.
        var ty = deviceY - plan.Y.Start;
        var rowCoverage = plan.Y.Coverage[ty] * plan.Opacity;
        var xs = plan.X;
        if (rowCoverage <= 0 || xs.First >= xs.Last) return;
        // These are the leftmost tap of the first covered pixel and the rightmost tap of the last
        // covered pixel, which bound the source columns the horizontal pass reads.
        var originalFirstColumn = xs.Index[xs.First * 4];
        var originalLastColumn = xs.Index[(xs.Last - 1) * 4 + 3];
        // Remember the last vertically filtered span instead of recomputing it for a repeated row.
        if (!scratch.Holds(plan.Source, plan.Y, ty, originalFirstColumn, originalLastColumn)) {
            FilterSourceRows(plan, ty, originalFirstColumn, originalLastColumn, scratch.Values);
            scratch.Remember(plan.Source, plan.Y, ty, originalFirstColumn, originalLastColumn);
        }
        // The scratch values are indexed by source column, which is how FilterColumnsOver reads
        // them through the horizontal tap indices.
        FilterColumnsOver(xs, rowCoverage, row, scratch.Values);
    }

    // The vertical pass: four source rows filtered into one lane per source column, scaled to 0..1.
    // When only the second tap carries weight, that row alone is read.
    private static unsafe void FilterSourceRows(
        TransitionLayerPlan plan, int yIndex, int firstColumn, int lastColumn, Vector128<float>[] scratch) {
        // Despite its name, xs here holds the vertical taps. Pre-multiplying the weights by 1/255
        // turns the byte sums into 0..1 values that are still straight, not premultiplied.
        var xs = plan.Y;
        var taps = yIndex * 4;
        var w0 = xs.Weight[taps] * (1 / 255f);
        var w1 = xs.Weight[taps + 1] * (1 / 255f);
        var w2 = xs.Weight[taps + 2] * (1 / 255f);
        var w3 = xs.Weight[taps + 3] * (1 / 255f);
        // When the first, third and fourth weights are exactly zero, the other rows contribute
        // nothing, so only row1 is loaded and scaled by w1.
        var unitScale = xs.Weight[taps] == 0
            && xs.Weight[taps + 2] == 0
            && xs.Weight[taps + 3] == 0;
        fixed (byte* sourceRoot = plan.Source)
        fixed (Vector128<float>* scratchRoot = scratch) {
            var row0 = sourceRoot + (long)xs.Index[taps] * plan.SourceStride;
            var row1 = sourceRoot + (long)xs.Index[taps + 1] * plan.SourceStride;
            var row2 = sourceRoot + (long)xs.Index[taps + 2] * plan.SourceStride;
            var row3 = sourceRoot + (long)xs.Index[taps + 3] * plan.SourceStride;
            if (unitScale) {
                // The scratch array must have at least lastColumn + 1 entries, because it is
                // written at source-column positions.
                for (var column = firstColumn; column <= lastColumn; column++) {
                    scratchRoot[column] = LoadPixel(row1 + column * 4) * w1;
                }
                return;
            }
            for (var column = firstColumn; column <= lastColumn; column++) {
                var byteColumn = column * 4;
                scratchRoot[column] = LoadPixel(row0 + byteColumn) * w0
                    + LoadPixel(row1 + byteColumn) * w1
                    + LoadPixel(row2 + byteColumn) * w2
                    + LoadPixel(row3 + byteColumn) * w3;
            }
        }
    }

    /// <summary>
    /// Completes the separable filter horizontally and composites the result over the premultiplied
    /// row accumulator.
    /// </summary>
    private static unsafe void FilterColumnsOver(
        TransitionAxisTaps xs, float rowCoverage, Span<Vector128<float>> row, Vector128<float>[] scratch) {
        var unit = Vector128<float>.One;
        var zero = Vector128<float>.Zero;
        var alphaMask = AlphaLaneMask;
        fixed (int* indexRoot = xs.Index)
        fixed (float* weightRoot = xs.Weight)
        fixed (float* coverageRoot = xs.Coverage)
        fixed (Vector128<float>* scratchRoot = scratch)
        fixed (Vector128<float>* rowRoot = &MemoryMarshal.GetReference(row)) {
            for (var x = xs.First; x < xs.Last; x++) {
                var taps = indexRoot + x * 4;
                var weight = weightRoot + x * 4;
                var sum = scratchRoot[*taps] * *weight
                    + scratchRoot[taps[1]] * weight[1]
                    + scratchRoot[taps[2]] * weight[2]
                    + scratchRoot[taps[3]] * weight[3];
                // Cubic weights can overshoot below 0 or above 1, so the sum is clamped before its
                // alpha is used.
                var clamped = Vector128.Min(Vector128.Max(sum, zero), unit);
                var filteredAlpha = Vector128.GetElement(clamped, 3);
                var layerCoverage = coverageRoot[x] * rowCoverage;
                // The colour lanes are multiplied by the filtered alpha, while the alpha lane is
                // multiplied by 1. The whole pixel is then scaled by the combined coverage, giving
                // a premultiplied source.
                var source = clamped * Vector128.ConditionalSelect(
                    alphaMask, unit, Vector128.Create(filteredAlpha)) * layerCoverage;
                // This is the standard premultiplied over. For example, a filtered alpha of 0.5 at
                // coverage 0.5 keeps 75% of what is already in the row.
                rowRoot[x] = source + rowRoot[x] * (1 - filteredAlpha * layerCoverage);
            }
        }
    }

    /// <summary>
    /// Writes a full row of premultiplied floats as straight bytes starting at byte `offset`; the
    /// row length equals the frame width.
    /// </summary>
    private static unsafe void StoreStraightRow(
        ReadOnlySpan<Vector128<float>> row, byte[] destination, int offset) {
        fixed (byte* root = destination) {
            var output = root + offset;
            for (var x = 0; x < row.Length; x++, output += 4) StorePixel(output, row[x]);
        }
    }

    // Unpremultiplies and stores one pixel as four bytes; a pixel without alpha stores all zeros.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void StorePixel(byte* pixel, Vector128<float> premultiplied) {
        // Divides the colour by alpha to unpremultiply, caps the alpha lane at 1 and clamps all
        // lanes before packing. For example, a premultiplied colour of 0.25 at alpha 0.5 becomes
        // 0.5, which stores as 128.
        var alpha = Vector128.GetElement(premultiplied, 3);
        if (alpha <= 0) {
            *(int*)pixel = 0;
            return;
        }
        var result = alpha >= 1 ? premultiplied : premultiplied * (1f / alpha);
        result = Vector128.ConditionalSelect(
            AlphaLaneMask, Vector128.Create(Math.Min(alpha, 1)), result);
        *(int*)pixel = (int)PackPixel(Vector128.Min(Vector128.Max(result, Vector128<float>.Zero), Vector128<float>.One));
    }

    // The premultiplied round trip a device-pixel transition layer takes when it goes on to filter:
    // the store rounds to bytes, the load divides back out. The filter weights sum to one, so
    // reproducing that intermediate rounding here keeps the first filter bit-identical while saving
    // the load and store themselves. Rows with an alpha so far below half a byte store zeros.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> QuantizeThroughStraightBytes(Vector128<float> premultiplied) {
        // storedAlpha is the alpha byte StorePixel would write. For example, alpha 0.3 gives
        // floor(76.5 + 0.5) = 77.
        var alpha = Vector128.GetElement(premultiplied, 3);
        var storedAlpha = MathF.Floor(Math.Min(alpha, 1) * 255 + 0.5f);
        // A stored alpha byte of 0 reloads as premultiplied zero whatever the colour bytes hold,
        // so returning zero matches the round trip.
        if (storedAlpha <= 0) return Vector128<float>.Zero;
        var result = alpha >= 1 ? premultiplied : premultiplied * (1f / alpha);
        result = Vector128.Min(Vector128.Max(result, Vector128<float>.Zero), Vector128<float>.One);
        // The colours are rounded to whole bytes, then premultiplied by the rounded alpha,
        // matching what LoadPremultiplied would return from the stored bytes.
        result = Vector128.Floor(result * 255 + Vector128.Create(0.5f)) * (1 / 255f);
        var scale = storedAlpha * (1 / 255f);
        return Vector128.ConditionalSelect(AlphaLaneMask, Vector128.Create(scale), result * scale);
    }

    /// <summary>
    /// Widens four bytes to floats in the range 0..255, in memory order. With SSE4.1, a single
    /// zero-extending conversion replaces four separate element loads.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector128<float> LoadPixel(byte* pixel) =>
        Sse41.IsSupported
            ? Sse2.ConvertToVector128Single(Sse41.ConvertToVector128Int32(pixel))
            : Vector128.Create((float)pixel[0], pixel[1], pixel[2], pixel[3]);

    /// <summary>
    /// Converts a straight byte pixel into premultiplied 0..1 floats, scaling only the colour lanes
    /// by alpha.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector128<float> LoadPremultiplied(byte* pixel) {
        var straight = LoadPixel(pixel) * (1 / 255f);
        var alpha = Vector128.GetElement(straight, 3);
        return straight * Vector128.ConditionalSelect(
            AlphaLaneMask, Vector128<float>.One, Vector128.Create(alpha));
    }

    /// <summary>
    /// Returns false for any kind other than slide, split or blinds, without touching the
    /// destination. Otherwise, it composes the frame at the clamped progress and returns true.
    /// </summary>
    private static bool TryComposeShapeTransition(
        byte[] destination,
        byte[] outgoing,
        byte[] incoming,
        int width,
        int height,
        int stride,
        double progress,
        RecordingTransitionEdit transition,
        CancellationToken cancellation) {
        var isShape = transition.Kind is RecordingTransitionKind.Slide or RecordingTransitionKind.Split or RecordingTransitionKind.Blinds;
        if (!isShape)
            return false;

        // checked makes an oversized stride × height throw an OverflowException instead of
        // producing a wrapped byte count.
        var byteCount = checked(stride * height);
        // Shape transitions read either side again for every strip, so aliased sides detach once here.
        using var detachedOutgoing = RecordingFrameLease.CopyIfAliased(destination, outgoing, byteCount);
        using var detachedIncoming = RecordingFrameLease.CopyIfAliased(destination, incoming, byteCount);
        // a and b are the buffers every compose step reads; each one is either the detached copy
        // or the original side.
        var a = detachedOutgoing.Or(outgoing);
        var b = detachedIncoming.Or(incoming);
        var p = Math.Clamp(progress, 0, 1);
        switch (transition.Kind) {
            case RecordingTransitionKind.Slide:
                ComposeSlide(destination, a, b, width, height, stride, p, transition.Direction, cancellation);
                break;
            case RecordingTransitionKind.Split:
                ComposeSplit(destination, a, b, width, height, stride, p, transition, cancellation);
                break;
            // isShape has already limited the kind to three values, so this default branch always
            // handles blinds.
            default:
                ComposeBlinds(destination, a, b, width, height, stride, p, transition, cancellation);
                break;
        }
        cancellation.ThrowIfCancellationRequested();
        return true;
    }

    // A band of shade just ahead of the incoming edge, fading out as the slide completes, keeps the
    // seam between the two frames visible while they travel together.
    private static void ComposeSlide(
        byte[] destination,
        byte[] outgoing,
        byte[] incoming,
        int width,
        int height,
        int stride,
        double p,
        RecordingWipeDirection direction,
        CancellationToken cancellation) {
        // Runs on the calling thread and checks cancellation every 32 rows. edge is the number of
        // incoming pixels visible along the axis; for example, width 1920 at p 0.25 gives 480.
        var rowBytes = width * 4;
        var horizontal = direction is RecordingWipeDirection.LeftToRight or RecordingWipeDirection.RightToLeft;
        var axis = horizontal ? width : height;
        var edge = (int)Math.Round(p * axis);
        var shadow = Math.Max(1, (int)Math.Round(axis * SlideShadowFraction));
        var strength = SlideShadowStrength * (1 - p);
        for (var y = 0; y < height; y++) {
            if ((y & 31) == 0) cancellation.ThrowIfCancellationRequested();
            var offset = y * stride;
            var row = destination.AsSpan(offset, rowBytes);
            if (horizontal) {
                outgoing.AsSpan(offset, rowBytes).CopyTo(row);
                if (edge > 0) {
                    if (direction == RecordingWipeDirection.LeftToRight) {
                        // Left to right, the incoming frame's rightmost `edge` columns cover the
                        // left of the outgoing frame, which stays in place. The shade starts on
                        // the outgoing pixels just past that edge.
                        incoming.AsSpan(offset + (width - edge) * 4, edge * 4).CopyTo(row);
                        ShadeColumns(row, edge, Math.Min(width, edge + shadow), edge, shadow, strength, forward: true);
                    } else {
                        incoming.AsSpan(offset, edge * 4).CopyTo(row[((width - edge) * 4)..]);
                        ShadeColumns(row, Math.Max(0, width - edge - shadow), width - edge, width - edge, shadow, strength, forward: false);
                    }
                }
                continue;
            }
            var fromTop = direction == RecordingWipeDirection.TopToBottom;
            // From the top, row y shows incoming row y + height − edge. For example, with height
            // 1080 and edge 270, row 0 shows incoming row 810.
            if (fromTop ? y < edge : y >= height - edge) {
                var sourceY = fromTop ? y + (height - edge) : y - (height - edge);
                incoming.AsSpan(sourceY * stride, rowBytes).CopyTo(row);
                continue;
            }
            outgoing.AsSpan(offset, rowBytes).CopyTo(row);
            // beyond counts outgoing rows past the edge. The shade fades linearly from full
            // strength at the edge to nothing at `shadow` rows away.
            var beyond = fromTop ? y - edge : height - edge - 1 - y;
            if (edge > 0 && beyond < shadow)
                ShadeSpan(row, 0, width, strength * (1 - (double)beyond / shadow));
        }
    }

    // `forward` shades going away from the incoming edge; `forward: false` mirrors it.
    private static void ShadeColumns(Span<byte> row, int start, int end, int edge, int shadow, double strength, bool forward) {
        // For example, with shadow 10, the column next to the edge gets full strength and the
        // fifth column beyond it gets half strength.
        for (var x = Math.Max(0, start); x < end; x++) {
            var beyond = forward ? x - edge : edge - 1 - x;
            ShadeSpan(row, x, x + 1, strength * (1 - (double)beyond / shadow));
        }
    }

    private static void ShadeSpan(Span<byte> row, int startPixel, int endPixel, double amount) {
        if (amount <= 0)
            return;
        // retain is the kept fraction in 1/256 steps, and only the three colour bytes are scaled.
        // For example, amount 0.25 gives retain 192, turning byte 200 into 200 × 192 >> 8 = 150.
        var retain = 256 - (int)Math.Round(Math.Clamp(amount, 0, 1) * 256);
        for (var x = startPixel; x < endPixel; x++) {
            var pixel = x * 4;
            row[pixel] = (byte)(row[pixel] * retain >> 8);
            row[pixel + 1] = (byte)(row[pixel + 1] * retain >> 8);
            row[pixel + 2] = (byte)(row[pixel + 2] * retain >> 8);
        }
    }

    // The incoming frame opens from the centre line outward, with a smoothstep feather at its edges.
    private static void ComposeSplit(
        byte[] destination,
        byte[] outgoing,
        byte[] incoming,
        int width,
        int height,
        int stride,
        double p,
        RecordingTransitionEdit transition,
        CancellationToken cancellation) {
        var horizontal = transition.Direction is RecordingWipeDirection.LeftToRight or RecordingWipeDirection.RightToLeft;
        var axis = horizontal ? width : height;
        var weights = ArrayPool<int>.Shared.Rent(axis);
        try {
            // travel grows from 0 to half + feather, so at p = 1 even the outermost position
            // (distance half − 0.5) has a ratio of at least 1. Only the axis is chosen by
            // direction; both directions on an axis produce the same weights.
            var half = axis / 2.0;
            // feather is a quarter of FeatherPercent of the axis, and never less than one pixel.
            var feather = Math.Max(1, axis * Math.Clamp(transition.FeatherPercent, 0, 100) / 100.0 * 0.25);
            var travel = p * (half + feather);
            for (var i = 0; i < axis; i++) {
                var distance = Math.Abs(i + 0.5 - half);
                weights[i] = ToWeight(SmoothStep(Math.Clamp((travel - distance) / feather, 0, 1)));
            }
            BlendByWeights(destination, outgoing, incoming, width, height, stride, weights, horizontal, cancellation);
        } finally {
            ArrayPool<int>.Shared.Return(weights);
        }
    }

    // Slats open one after another, each with its own smoothstep ramp across the slat.
    private static void ComposeBlinds(
        byte[] destination,
        byte[] outgoing,
        byte[] incoming,
        int width,
        int height,
        int stride,
        double p,
        RecordingTransitionEdit transition,
        CancellationToken cancellation) {
        var horizontal = transition.Direction is RecordingWipeDirection.LeftToRight or RecordingWipeDirection.RightToLeft;
        var reversed = transition.Direction is RecordingWipeDirection.RightToLeft or RecordingWipeDirection.BottomToTop;
        var axis = horizontal ? width : height;
        // IntensityPercent picks between 4 and 14 slats. For example, 50 gives 4 + 5 = 9 slats,
        // and 100 gives 14.
        var slatCount = Math.Clamp(4 + (int)Math.Round(transition.IntensityPercent / 10.0), 4, 14);
        var slatExtent = (double)axis / slatCount;
        // Never thinner than a device pixel.
        var feather = Math.Max(1.0 / Math.Max(1, slatExtent), Math.Clamp(transition.FeatherPercent, 0, 100) / 100.0 * 0.8);
        var weights = ArrayPool<int>.Shared.Rent(axis);
        try {
            for (var pixel = 0; pixel < axis; pixel++) {
                // Reversed directions mirror the coordinate, so the slats open starting from the
                // opposite end.
                var frameCoordinate = reversed ? axis - 1 - pixel + 0.5 : pixel + 0.5;
                // Math.Min keeps floating-point rounding at the far end from producing an index
                // equal to slatCount.
                var slat = Math.Min(slatCount - 1, (int)(frameCoordinate / slatExtent));
                var withinSlat = frameCoordinate / slatExtent - slat;
                // Slat k begins at a progress of BlindsStagger × k / (slatCount − 1). Dividing by
                // (1 − BlindsStagger) makes the last slat finish exactly at p = 1.
                var stagger = slatCount > 1 ? BlindsStagger * slat / (slatCount - 1) : 0;
                // Scaling by 1 + feather lets the ramp pass the far side of the slat, so at full
                // travel every withinSlat value in 0..1 reaches full weight.
                var easedTravel = Math.Clamp((p - stagger) / (1 - BlindsStagger), 0, 1)
                    * (1 + feather);
                weights[pixel] = ToWeight(SmoothStep(Math.Clamp(
                    (easedTravel - withinSlat) / feather, 0, 1)));
            }
            BlendByWeights(destination, outgoing, incoming, width, height, stride, weights, horizontal, cancellation);
        } finally {
            ArrayPool<int>.Shared.Return(weights);
        }
    }

    // The incoming amount in 1/256 steps.
    private static int ToWeight(double incomingAmount) => (int)Math.Round(Math.Clamp(incomingAmount, 0, 1) * 256);
}
