/*
 * Measures how each 8-pixel cell of a BGRA frame moved since the previous frame, then streaks the
 * current frame along those movements on the GPU while pixels that held still stay sharp.
 * Measurement runs coarse to fine. Both frames are reduced to luma about 320 pixels wide, 64-pixel
 * tiles are matched by phase correlation, and whole strips are tested for a page-wide slide. Those
 * vectors seed a per-cell search on a full- or half-resolution luma grid, where 16-pixel cells are
 * classified and a fixed chain of passes over one shared state and vector array settles the cells
 * that found no match of their own. The result is split into 8-pixel half cells with a flag at
 * region edges, and Streak uploads it as a float image, one pixel per cell, for a runtime shader
 * drawn over the destination's existing pixels. A null field, or false from Apply, means the
 * picture is too small for one correlation window or no movement was found.
 */
namespace GaldaVio.Imaging;

using System.Buffers;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using SkiaSharp;

/// <summary>
/// Per-cell source motion for source motion blur.
///
/// One whole-frame motion makes the streak smear everything that did not move: the page streaks while
/// the editor toolbar holds still. So each cell is measured on its own, and what is still over the page
/// stays sharp.
/// </summary>
internal static partial class RecordingSourceMotionField
{
    /// <summary>Per-cell movement: four floats per cell, x and y in pixels and 1 at the edge of a moving region.</summary>
    internal sealed record Field(int Columns, int Rows, int CellSize, float[] Cells);

    /// <summary>What a cell did between two frames.</summary>
    private enum CellState : byte { Unknown, Still, Changed, Moving, Arrived }

    /// <summary>
    /// Luma of both frames on the refinement grid: Width by Height samples, each Factor full-frame
    /// pixels across, with Factor 1 or 2 as Refine picks it. Shifts measured against it are
    /// multiplied by Factor to get full-frame pixels.
    /// </summary>
    private readonly record struct FineLuma(float[] Previous, float[] Current, int Width, int Height, int Factor);

    /// <summary>
    /// A cell's span on the FineLuma grid, with Right and Bottom exclusive and clipped to the grid,
    /// so a cell at the picture's edge can be narrower than the others or empty.
    /// </summary>
    private readonly record struct CellRect(int Left, int Top, int Right, int Bottom);

    /// <summary>Vectors and slide are in pixels of a grid <see cref="Factor"/> times finer.</summary>
    private sealed record Coarse(int Columns, int Rows, int Factor, float[] Vectors)
    {
        /// <summary>Changed by exactly a whole number of rows or columns: a page scrolled between the frames.</summary>
        public (float X, float Y) Slide { get; init; }
    }

    /// <summary>
    /// Side of the square tile that phase correlation transforms. The FFT and the index masks rely
    /// on it being a power of two, and WindowShift is its base-two logarithm for splitting a flat
    /// index into row and column.
    /// </summary>
    private const int Window = 64;
    private const int WindowShift = 6;
    /// <summary>
    /// Tiles start every Step pixels on the reduced grid, so neighbouring 64-pixel tiles overlap by
    /// half.
    /// </summary>
    private const int Step = 32;
    /// <summary>
    /// Width the coarse grid aims at; LumaGrid rounds the reduction factor, so the reduced width
    /// lands near it rather than on it.
    /// </summary>
    private const int TargetWidth = 320;
    /// <summary>
    /// Smallest height of the correlation peak accepted as a movement.
    /// </summary>
    private const float MinimumConfidence = 0.3f;
    /// <summary>
    /// Smallest mean squared deviation from the window mean, in luma levels squared, for a tile to
    /// count as textured enough to correlate.
    /// </summary>
    private const float MinimumVariance = 12f;
    /// <summary>
    /// Side, in full-frame pixels, of the cells Refine classifies; the field's cells are half this.
    /// </summary>
    private const int MatchSize = 16;
    /// <summary>Size of a field cell, in pixels.</summary>
    public const int CellSize = 8;
    /// <summary>
    /// Mean absolute luma difference, in levels of 0 to 255, at or below which a cell or strip
    /// counts as unchanged.
    /// </summary>
    private const float UnchangedDifference = 1.0f;
    /// <summary>
    /// Luma variance below which a cell is too flat to match.
    /// </summary>
    private const float FlatVariance = 6f;
    /// <summary>
    /// How much lower, in mean luma levels, a movement's difference must be than the in-place
    /// difference before the movement wins a close call.
    /// </summary>
    private const float DecisionMargin = 1.5f;
    /// <summary>
    /// Smallest rise beside the search minimum that makes it a dip rather than a flat run; five per
    /// cent of the minimum is added to it.
    /// </summary>
    private const float PlateauDifference = 0.1f;
    private const float SlideChanged = 1f;
    /// <summary>
    /// Width in reduced pixels of the strips BestSlide averages across.
    /// </summary>
    private const int SlideStrip = 8;
    /// <summary>
    /// How many match cells PlaceArrived walks from a cell before giving up: 40 cells of 16 pixels
    /// reach 640 full-frame pixels.
    /// </summary>
    private const int MaximumArrivalCells = 40;
    /// <summary>The longest shutter, as a fraction of the frame interval.</summary>
    public const double MaximumShutterFraction = 2d;

    /// <summary>
    /// Left, right, up, down. The order decides which neighbour wins wherever the first match is
    /// taken, as in MovingNeighbour and PlaceArrived.
    /// </summary>
    private static readonly (int X, int Y)[] Neighbours = [(-1, 0), (1, 0), (0, -1), (0, 1)];

    /// <summary>
    /// Symmetric Hann taper over one window, zero at both ends, so a tile's edges fade out and the
    /// wraparound the FFT assumes adds no false edge to the correlation.
    /// </summary>
    private static readonly float[] Hann = Enumerable.Range(0, Window)
        .Select(index => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * index / (Window - 1)))).ToArray();

    /// <summary>
    /// Forward twiddle factors e^(-2πik/Window) for k below half the window. Fft strides through
    /// them to serve every smaller power-of-two stage, and negates the sine for the inverse.
    /// </summary>
    private static readonly float[] TwiddleReal = Enumerable.Range(0, Window / 2)
        .Select(index => (float)Math.Cos(-2 * Math.PI * index / Window)).ToArray();

    private static readonly float[] TwiddleImaginary = Enumerable.Range(0, Window / 2)
        .Select(index => (float)Math.Sin(-2 * Math.PI * index / Window)).ToArray();

    /// <summary>
    /// The shader that streaks each pixel along its cell's movement, weighting each tap by the blending in
    /// <see cref="RecordingTemporalMotionBlurSettings.ShutterWeight"/>.
    /// </summary>
    private static readonly Lazy<SKRuntimeEffect> StreakEffect = new(() => SKRuntimeEffect.CreateShader("""
        uniform shader previous;
        uniform shader current;
        uniform shader motion;
        uniform float cellSize;
        uniform float2 grid;
        uniform float2 size;
        uniform float shutter;
        uniform float film;

        half luma(half3 c) { return dot(c, half3(0.2126, 0.7152, 0.0722)); }

        // Movement x, y (zero where the cell held still) and 1 at the edge of a moving region.
        float3 motionAt(float2 xy) {
            return float3(motion.eval(clamp(floor(xy / cellSize), float2(0), grid - 1.0) + 0.5).rgb);
        }

        // Whether the pixel held still inside a region that moved by v: it is what it was, in place, and unlike
        // anything the previous frame held around a movement back (an overlay over a scrolling page; had it moved
        // with the page it would show what was a movement back). Around, not exactly at: a movement measured a
        // fraction of a pixel off must not turn the pixels beside every letter into overlays. What has just
        // scrolled into the picture is not what it was in place, so it streaks with the rest.
        bool held(float2 xy, float2 v) {
            float2 at = clamp(floor(xy), float2(0.0), size - 1.0) + 0.5;
            half3 now = current.eval(at).rgb;
            half3 still = abs(now - previous.eval(at).rgb);
            if (max(still.r, max(still.g, still.b)) >= 0.02) { return false; }
            float2 back = floor(at - v) + 0.5;
            half low = 1.0;
            half high = 0.0;
            for (int dy = -1; dy <= 1; dy++) {
                for (int dx = -1; dx <= 1; dx++) {
                    half around = luma(previous.eval(back + float2(dx, dy)).rgb);
                    low = min(low, around);
                    high = max(high, around);
                }
            }
            half level = luma(now);
            return level < low - 0.04 || level > high + 0.04;
        }

        half4 main(float2 xy) {
            float3 m = motionAt(xy);
            float2 v = m.xy;
            // A cell that held still keeps the blend under it.
            if (dot(v, v) < 0.25) { return half4(0); }
            half3 now = current.eval(xy).rgb;
            // The previous frame's whole pixels around where v puts this one (a stroke a pixel thin, sampled between
            // them, looks dimmer; and v can be a fraction of a pixel off).
            float2 back = floor(xy - v) + 0.5;
            half low = 1.0;
            half high = 0.0;
            for (int dy = -1; dy <= 1; dy++) {
                for (int dx = -1; dx <= 1; dx++) {
                    half around = luma(previous.eval(back + float2(dx, dy)).rgb);
                    low = min(low, around);
                    high = max(high, around);
                }
            }
            half level = luma(now);
            // At the edge of a moving region (a cell straddling a still bar's edge), a pixel the same as before where
            // it is and unlike anything around where v puts it held still: it keeps the blend.
            if (m.z > 0.0 && abs(level - luma(previous.eval(floor(xy) + 0.5).rgb)) < 0.02
                && (level < low - 0.06 || level > high + 0.06)) { return half4(0); }
            // A pixel that held still (an overlay or a plain bar over the moving content) stays sharp: the blend
            // under it holds a copy of what was there before. Only where its neighbours held still too: a single
            // pixel that seems to (video compression noise, a movement measured a fraction off) is no overlay, and
            // left sharp it would sparkle in the streaks.
            if (held(xy, v)) {
                float alike = 0.0;
                if (held(xy + float2(-1.0, 0.0), v)) { alike += 1.0; }
                if (held(xy + float2(1.0, 0.0), v)) { alike += 1.0; }
                if (held(xy + float2(0.0, -1.0), v)) { alike += 1.0; }
                if (held(xy + float2(0.0, 1.0), v)) { alike += 1.0; }
                if (alike >= 2.0) { return half4(now, 1.0); }
            }
            float limit = max(4.0, 0.0625 * dot(v, v));
            // A tap a pixel of streak, as near as a whole number of taps allows: taps a pixel apart weigh every row
            // of the picture the same, so thin strokes do not come out notched. Up to 32 taps (Skia's shader
            // compiler unrolls the loop): a longer streak's taps spread apart.
            float taps = clamp(ceil(length(v) * shutter), 2.0, 32.0);
            half3 sum = half3(0);
            float total = 0.0;
            for (int i = 0; i < 32; i++) {
                if (float(i) >= taps) { break; }
                float u = (float(i) + 0.5) / taps;
                // Earlier in the shutter this pixel showed what has since moved on by v * u * shutter. The current
                // frame shows it there, unless it has since gone under something still (a title bar) or off the
                // picture: then the previous frame, where it had not yet got that far, still shows it, so the
                // streak keeps its length right up to a still bar's edge. Neighbouring cells of one region differ
                // by a pixel or so.
                float2 at = xy + v * (u * shutter);
                float3 there = motionAt(at);
                float2 apart = there.xy - v;
                bool hidden = at.x < 0.0 || at.y < 0.0 || at.x >= size.x || at.y >= size.y || dot(apart, apart) > limit;
                half3 colour = current.eval(at).rgb;
                if (!hidden && there.z > 0.0) {
                    half level = luma(colour);
                    if (abs(level - luma(previous.eval(at).rgb)) < 0.02
                        && abs(level - luma(previous.eval(at - v).rgb)) > 0.06) { hidden = true; }
                }
                if (hidden) {
                    float2 before = at - v;
                    float2 off = motionAt(before).xy - v;
                    if (before.x < 0.0 || before.y < 0.0 || before.x >= size.x || before.y >= size.y
                        || dot(off, off) > limit) { break; }
                    colour = previous.eval(before).rgb;
                }
                float edge = abs(2.0 * u - 1.0);
                // RecordingTemporalMotionBlurSettings.ShutterWeight: Film fades out over the outer quarters.
                float taper = clamp(2.0 * (1.0 - edge), 0.0, 1.0);
                float weight = film > 0.5 ? 0.5 - 0.5 * cos(3.14159265 * taper) : 1.0 - 0.7 * edge * edge * edge * edge;
                sum += pow(colour, half3(2.2)) * half(weight);
                total += weight;
            }
            if (total <= 0.0) { return half4(now, 1.0); }
            return half4(pow(sum / half(total), half3(1.0 / 2.2)), 1.0);
        }
        """, out var error) ?? throw new InvalidOperationException("The source motion blur shader does not compile: " + error));

    /// <summary>
    /// Measures the field. Null while the picture has no texture to lock onto.
    /// </summary>
    public static Field? Measure(byte[] previous, byte[] current, int width, int height, int stride, CancellationToken cancellation)
        => Estimate(previous, current, width, height, stride, cancellation);

    /// <summary>
    /// Streaks every pixel that follows its own cell: <paramref name="destination"/> receives the
    /// picture with source motion blur applied per pixel. Returns false while the picture has no
    /// texture to lock onto - the caller draws it with whole-frame motion blur instead.
    /// <paramref name="film"/> weights the shutter like a film camera's.
    /// </summary>
    public static bool Apply(
        byte[] destination,
        byte[] previous,
        byte[] current,
        int width,
        int height,
        int stride,
        double shutterFraction,
        CancellationToken cancellation,
        bool film = false)
    {
        // Estimate returns null for a picture too small for one correlation window, or where
        // neither the coarse nor the fine measurement found movement.
        var field = Estimate(previous, current, width, height, stride, cancellation);
        if (field is null)
        {
            return false;
        }

        // The measuring loops observe the token on their own; this check stops a cancelled call
        // before the GPU draw.
        cancellation.ThrowIfCancellationRequested();
        // The shutter fraction is clamped to 0.05 to 2 of the frame interval. The shader lays its
        // taps over v times it: a cell moving 12 pixels at a fraction of 0.5 gets ceil(6) = 6 taps
        // spread over the 6 pixels along the movement from each pixel.
        Streak(
            destination,
            previous,
            current,
            width,
            height,
            stride,
            field,
            (float)Math.Clamp(shutterFraction, 0.05, 2),
            film);
        return true;
    }

    /// <summary>
    /// Runs <see cref="StreakEffect"/> over the frame: the field goes up as a small float picture, one
    /// pixel per cell, and the streaks are drawn over what <paramref name="destination"/> already
    /// holds, so a cell that held still (the shader leaves it clear) keeps the blend under it.
    /// </summary>
    private static unsafe void Streak(
        byte[] destination,
        byte[] previous,
        byte[] current,
        int width,
        int height,
        int stride,
        Field field,
        float shutter,
        bool film)
    {
        // Both frames are read in place as BGRA with the caller's stride, declared premultiplied
        // like the destination passed to the draw.
        var frameInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // With nearest sampling each eval returns one whole pixel or one whole field cell, even at
        // the fractional positions the shader's taps reach. A bilinear read of the field would
        // blend the vectors of neighbouring cells.
        var nearest = new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None);
        // The arrays stay pinned while the images wrap their memory. Every image, shader and paint
        // is declared inside this block and disposed at its end, before the pins are released.
        fixed (byte* previousPixels = previous)
        fixed (byte* currentPixels = current)
        fixed (float* cells = field.Cells)
        {
            // A null from FromPixels becomes an exception, so Streak either draws or throws.
            using var previousImage = SKImage.FromPixels(frameInfo, (nint)previousPixels, stride)
                ?? throw new InvalidOperationException("Could not map the previous frame for source motion blur.");
            using var currentImage = SKImage.FromPixels(frameInfo, (nint)currentPixels, stride)
                ?? throw new InvalidOperationException("Could not map the current frame for source motion blur.");
            // Four floats a cell, read back unchanged: opaque, so the fourth is no alpha to multiply by, and with no
            // colour space to convert from.
            using var motionImage = SKImage.FromPixels(
                    new SKImageInfo(field.Columns, field.Rows, SKColorType.RgbaF32, SKAlphaType.Opaque),
                    (nint)cells, field.Columns * 16)
                ?? throw new InvalidOperationException("Could not map the motion field for source motion blur.");
            // Clamp repeats edge pixels for samples outside the picture. The shader also tests its
            // taps against size, and there it falls back to the previous frame or ends the streak.
            using var previousShader = previousImage.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, nearest);
            using var currentShader = currentImage.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, nearest);
            using var motionShader = motionImage.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, nearest);
            // Compiled on first use; a compile failure surfaces here as InvalidOperationException.
            // Per pixel the shader reads its cell's vector v and returns transparent below half a
            // pixel of movement. It returns the current pixel opaque where that pixel and at least
            // two of its four neighbours held still over the moving content. Otherwise it averages
            // taps along v in linearised colour (power 2.2), weighted flat with a soft falloff or
            // film-style, and reads the previous frame one v back where a tap has gone under
            // something still or off the picture.
            var effect = StreakEffect.Value;
            // cellSize is in full-frame pixels and grid counts field cells, so the shader finds a
            // pixel's cell as floor(xy / 8) clamped to the grid; size bounds its taps.
            using var uniforms = new SKRuntimeEffectUniforms(effect)
            {
                ["cellSize"] = (float)field.CellSize,
                ["grid"] = new[] { (float)field.Columns, field.Rows },
                ["size"] = new[] { (float)width, height },
                ["shutter"] = shutter,
                ["film"] = film ? 1f : 0f,
            };
            // The keys name the shader's child shaders and must match its uniform shader
            // declarations.
            using var children = new SKRuntimeEffectChildren(effect)
            {
                ["previous"] = previousShader,
                ["current"] = currentShader,
                ["motion"] = motionShader,
            };
            using var shader = effect.ToShader(uniforms, children);
            // SrcOver lets the shader's transparent output leave the destination's pixel as it
            // was. That output covers cells under half a pixel of movement and still pixels at
            // region edges, while its opaque output replaces the pixel.
            using var paint = new SKPaint { Shader = shader, BlendMode = SKBlendMode.SrcOver };
            // loadExisting keeps what destination holds, so the streaks land over it rather than
            // over a cleared target.
            SkiaGpu.Draw(destination, width, height, stride, SKAlphaType.Premul, loadExisting: true,
                canvas => canvas.DrawRect(new SKRect(0, 0, width, height), paint));
        }
    }

    /// <summary>
    /// The reduction to a picture about <see cref="TargetWidth"/> pixels wide, or null while that is
    /// smaller than one correlation window.
    /// </summary>
    internal static (int Factor, int SmallWidth, int SmallHeight)? LumaGrid(int width, int height)
    {
        // The reduction factor is rounded to the nearest whole number and is at least 1: 1920 wide
        // gives 6, 1280 gives 4 and 640 gives 2, each about 320 across. Below 480 it is 1, and the
        // grid keeps the full size.
        var factor = Math.Max(1, (int)Math.Round(width / (double)TargetWidth));
        // Integer division drops the last partial block of pixels at the right and bottom edges.
        var smallWidth = width / factor;
        var smallHeight = height / factor;
        // Null unless one 64-by-64 correlation window fits: a 1920 by 100 frame reduces to 320 by
        // 16 and is rejected.
        return smallWidth >= Window && smallHeight >= Window ? (factor, smallWidth, smallHeight) : null;
    }

    private static Field? Estimate(byte[] previous, byte[] current, int width, int height, int stride, CancellationToken cancellation)
    {
        if (LumaGrid(width, height) is not { } grid)
        {
            return null;
        }

        var (factor, smallWidth, smallHeight) = grid;
        // Rented arrays can be longer than asked; only the first smallWidth times smallHeight
        // entries are written and read.
        var previousLuma = ArrayPool<float>.Shared.Rent(smallWidth * smallHeight);
        var currentLuma = ArrayPool<float>.Shared.Rent(smallWidth * smallHeight);
        try
        {
            // Both frames use the same stride and factor, so their luma samples line up pixel for
            // pixel.
            Downscale(previous, previousLuma, stride, factor, smallWidth, smallHeight);
            Downscale(current, currentLuma, stride, factor, smallWidth, smallHeight);
            return MeasureLuma(
                previousLuma,
                currentLuma,
                factor,
                smallWidth,
                smallHeight,
                previous,
                current,
                width,
                height,
                stride,
                cancellation);
        }
        finally
        {
            // Returned even when a parallel loop throws on cancellation.
            ArrayPool<float>.Shared.Return(previousLuma);
            ArrayPool<float>.Shared.Return(currentLuma);
        }
    }

    /// <summary>Measures the field from frames already reduced to luma on the <see cref="LumaGrid"/>.</summary>
    internal static Field? MeasureLuma(
        float[] previousLuma,
        float[] currentLuma,
        int factor,
        int smallWidth,
        int smallHeight,
        byte[] previous,
        byte[] current,
        int width,
        int height,
        int stride,
        CancellationToken cancellation)
    {
        // The coarse tiles give the candidate movements that Refine's per-cell search starts from;
        // with none found there is nothing to refine.
        if (MeasureCoarse(
            previousLuma,
            currentLuma,
            factor,
            smallWidth,
            smallHeight,
            cancellation) is not { } coarse)
        {
            return null;
        }

        // Refine reduces the full frames again at its own resolution, independently of the coarse
        // factor.
        return Refine(coarse, previous, current, width, height, stride, cancellation);
    }

    private static Coarse? MeasureCoarse(
        float[] previousLuma,
        float[] currentLuma,
        int factor,
        int smallWidth,
        int smallHeight,
        CancellationToken cancellation)
    {
        // Only tiles that fit entirely are counted. A 320 by 180 grid gives (256 / 32) + 1 = 9
        // columns and (116 / 32) + 1 = 4 rows, and the bottom 20 rows fall outside every tile.
        var columns = (smallWidth - Window) / Step + 1;
        var rows = (smallHeight - Window) / Step + 1;
        // Two floats per tile in full-frame pixels, left at zero for tiles that did not move.
        var vectors = new float[columns * rows * 2];
        // Tiles Correlate could not measure; FillUnknown fills them after the loop.
        var unknown = new bool[columns * rows];
        // Counted with Interlocked because the tiles run in parallel.
        var moved = 0;

        // Each worker thread gets its own CorrelationBuffers, reused for all its tiles, and each
        // tile writes only its own entries of vectors and unknown. A cancelled token stops the
        // loop with OperationCanceledException.
        Parallel.For(
            0,
            columns * rows,
            new ParallelOptions { CancellationToken = cancellation },
            () => new CorrelationBuffers(),
            (tile, _, buffers) =>
            {
                // Tile index to the tile's top-left corner on the reduced grid, row-major.
                var x = tile % columns * Step;
                var y = tile / columns * Step;
                if (Correlate(previousLuma, currentLuma, smallWidth, x, y, buffers) is not (var dx, var dy))
                {
                    unknown[tile] = true;
                    return buffers;
                }

                if (dx != 0 || dy != 0)
                {
                    // Scaled by the reduction factor into full-frame pixels: a shift of 1.5
                    // reduced pixels at factor 6 is 9 pixels.
                    vectors[(tile * 2)] = dx * factor;
                    vectors[(tile * 2) + 1] = dy * factor;
                    Interlocked.Increment(ref moved);
                }

                return buffers;
            },
            _ => { });

        (float X, float Y) slide = FindSlide(previousLuma, currentLuma, smallWidth, smallHeight) is (var shiftX, var shiftY)
            ? (shiftX * (float)factor, shiftY * (float)factor)
            : (0f, 0f);
        // Unmeasured tiles do not count as movement, so a frame whose textured tiles all held
        // still, with no slide found, ends here.
        if (moved == 0 && slide is { X: 0f, Y: 0f })
        {
            return null;
        }

        // Filled before the Coarse is built, so tiles Correlate could not measure still offer
        // CoarseStarts a candidate, unless the fill is zero.
        FillUnknown(vectors, unknown, slide);
        return new Coarse(columns, rows, factor, vectors) { Slide = slide };
    }

    /// <summary>
    /// The one direction the whole picture slid in, if any: the better of the vertical and the
    /// horizontal slide.
    /// </summary>
    private static (int X, int Y)? FindSlide(float[] previousLuma, float[] currentLuma, int smallWidth, int smallHeight)
    {
        // Each direction is tested on its own; FindSlide reports a slide along one axis only.
        var vertical = BestSlide(previousLuma, currentLuma, smallWidth, smallHeight, true);
        var horizontal = BestSlide(previousLuma, currentLuma, smallWidth, smallHeight, false);
        if (vertical is null && horizontal is null)
        {
            return null;
        }

        // The lower error ratio wins, with vertical preferred on a tie. The shift is in reduced
        // pixels, and the caller scales it by the factor.
        return horizontal is null || vertical is not null && vertical.Value.Error <= horizontal.Value.Error
            ? (0, vertical!.Value.Shift)
            : (horizontal.Value.Shift, 0);
    }

    /// <summary>How far whole strips of picture moved between frames: shifts found against how changed each strip is.</summary>
    private static (int Shift, float Error)? BestSlide(
        float[] previousLuma, float[] currentLuma, int smallWidth, int smallHeight, bool vertical)
    {
        // For a vertical slide the profiles run down the picture and each strip is SlideStrip
        // columns wide; for a horizontal one they run across, and strips are rows.
        var (along, stripLength) = vertical ? (smallHeight, smallWidth) : (smallWidth, smallHeight);
        // Pixels beyond the last whole strip are left out.
        var strips = stripLength / SlideStrip;
        // Null where the picture has no whole strip, or is shorter along the movement than one
        // tile step.
        if (strips == 0 || along < Step)
        {
            return null;
        }

        // Each strip's profile along the direction of the movement: its pixels averaged over the
        // strip's SlideStrip rows, so noise drops out while an edge keeps most of its contrast.
        var before = new float[strips * along];
        var now = new float[strips * along];
        for (var strip = 0; strip < strips; strip++)
        {
            for (var at = 0; at < along; at++)
            {
                var previousSum = 0f;
                var currentSum = 0f;
                for (var across = 0; across < SlideStrip; across++)
                {
                    // Row-major index: vertical profiles step through rows at a fixed group of
                    // columns, horizontal ones through columns at a fixed group of rows.
                    var index = vertical
                        ? at * smallWidth + strip * SlideStrip + across
                        : (strip * SlideStrip + across) * smallWidth + at;
                    previousSum += previousLuma[index];
                    currentSum += currentLuma[index];
                }

                (before[(strip * along) + at], now[(strip * along) + at]) = (previousSum / SlideStrip, currentSum / SlideStrip);
            }
        }

        // Only strips that changed join the comparison, and of them only the places that changed by more
        // than half a level.
        var changed = new List<int>();
        // Marks the places in changed strips whose profile changed by more than half a level; only
        // these are scored for each shift.
        var places = new bool[strips * along];
        // Sum of the unshifted differences at those places, later their mean: the error a shift
        // has to beat.
        var still = 0f;
        var stillPlaces = 0;
        for (var strip = 0; strip < strips; strip++)
        {
            var unchanged = 0f;
            for (var place = 0; place < along; place++)
            {
                unchanged += MathF.Abs(now[(strip * along) + place] - before[(strip * along) + place]);
            }

            // Strips whose profile changed by no more than one level on average held still, like a
            // toolbar, and would only dilute the score.
            if (unchanged / along <= UnchangedDifference)
            {
                continue;
            }

            changed.Add(strip);
            for (var place = 0; place < along; place++)
            {
                var difference = MathF.Abs(now[(strip * along) + place] - before[(strip * along) + place]);
                if (difference <= .5f)
                {
                    continue;
                }

                places[(strip * along) + place] = true;
                still += difference;
                stillPlaces++;
            }
        }

        // Fewer changed places than one window's length are too few to tell a slide from noise.
        if (stillPlaces < Window)
        {
            return null;
        }

        still /= stillPlaces;
        // Positive shifts: the picture moved towards the far edge, leaving gaps at the near one.
        var reach = along / 2;
        // A shift has to compare at least this many places, because large shifts overlap little.
        // With 4000 changed places a shift needs 500.
        var enough = Math.Max(Step, stillPlaces / 8);
        var differences = new float[reach * 2 + 1];
        // Each shift writes only its own slot, so the shifts run in parallel without sharing.
        Parallel.For(-reach, reach + 1, shift =>
        {
            // Infinity marks shifts that are not scored: zero, which is the baseline itself, and
            // those with too few places.
            differences[shift + reach] = float.PositiveInfinity;
            if (shift == 0)
            {
                return;
            }

            // Limits place so that place - shift stays inside the profile: with along 180 and
            // shift 10, places 10 to 179 are compared with 0 to 169.
            var from = Math.Max(0, shift);
            var to = Math.Min(along, along + shift);
            var error = 0f;
            var compared = 0;
            foreach (var strip in changed)
            {
                var at = strip * along;
                for (var place = from; place < to; place++)
                {
                    if (!places[at + place])
                    {
                        continue;
                    }

                    // A positive shift matches the present profile against the earlier one that
                    // many places back, so content that moved towards the far edge scores best at
                    // a positive shift.
                    error += MathF.Abs(now[at + place] - before[at + place - shift]);
                    compared++;
                }
            }

            if (compared >= enough)
            {
                differences[shift + reach] = error / compared;
            }
        });

        // The first smallest difference wins, so ties go to the most negative shift.
        var best = 0;
        for (var index = 1; index < differences.Length; index++)
        {
            if (differences[index] < differences[best])
            {
                best = index;
            }
        }

        if (float.IsPositiveInfinity(differences[best]))
        {
            return null;
        }

        // A slide has to match the picture at least twice as well as the frames differ unshifted.
        var ratio = differences[best] / still;
        return ratio < .5f ? (best - reach, ratio) : null;
    }

    /// <summary>Tiles without a match of their own get the slide, or without one the median movement of the tiles that moved.</summary>
    private static void FillUnknown(float[] vectors, bool[] unknown, (float X, float Y) slide)
    {
        // The x and y components are medianed separately, so the filled vector need not be one any
        // tile measured.
        var moved = new List<float>();
        var movedY = new List<float>();
        for (var index = 0; index < unknown.Length; index++)
        {
            // Tiles that could not be measured and tiles that held still are left out of the
            // median.
            if (unknown[index] || vectors[index * 2] == 0 && vectors[(index * 2) + 1] == 0)
            {
                continue;
            }

            moved.Add(vectors[index * 2]);
            movedY.Add(vectors[(index * 2) + 1]);
        }

        moved.Sort();
        movedY.Sort();
        // A nonzero slide wins. Otherwise the upper median of the moving tiles is used: y of 10,
        // 12 and 30 gives 12. With neither, unknown tiles get the zero slide.
        var (placedX, placedY) = slide is { X: 0f, Y: 0f } && moved.Count > 0
            ? (moved[moved.Count / 2], movedY[movedY.Count / 2])
            : slide;
        for (var index = 0; index < unknown.Length; index++)
        {
            if (!unknown[index])
            {
                continue;
            }

            vectors[index * 2] = placedX;
            vectors[(index * 2) + 1] = placedY;
        }
    }

    /// <summary>
    /// Refines the whole-frame field per cell: match each cell against the coarse movements around it,
    /// then settle the cells that found no match of their own from their neighbours.
    /// </summary>
    private static Field? Refine(
        Coarse coarse,
        byte[] previous,
        byte[] current,
        int width,
        int height,
        int stride,
        CancellationToken cancellation)
    {
        // Refinement runs at half resolution from 1280 pixels wide and at full resolution below,
        // independently of the coarse factor.
        var factor = width >= 1280 ? 2 : 1;
        var smallWidth = width / factor;
        var smallHeight = height / factor;
        // Match cells are rounded up so partial cells at the right and bottom edges count: 1920 by
        // 1080 gives 120 by 68.
        var columns = (width + MatchSize - 1) / MatchSize;
        var rows = (height + MatchSize - 1) / MatchSize;
        // Rented like Estimate's arrays and returned in finally; FineLuma addresses only Width
        // times Height entries.
        var previousLuma = ArrayPool<float>.Shared.Rent(smallWidth * smallHeight);
        var currentLuma = ArrayPool<float>.Shared.Rent(smallWidth * smallHeight);
        try
        {
            Downscale(previous, previousLuma, stride, factor, smallWidth, smallHeight);
            Downscale(current, currentLuma, stride, factor, smallWidth, smallHeight);
            var luma = new FineLuma(previousLuma, currentLuma, smallWidth, smallHeight, factor);

            // Sums per 8-pixel quarter of a match cell. ClassifyCell reads them 2 by 2, while
            // Split and Moves read one at a time.
            var quarters = Gather(in luma, (width + 8 - 1) / 8, (height + 8 - 1) / 8);
            // These states and vectors are what every later pass reads and rewrites in place;
            // vectors are in full-frame pixels.
            var states = new CellState[columns * rows];
            var vectors = new float[columns * rows * 2];
            // ClassifyCell reads only the luma, quarters and coarse field, and each iteration
            // writes only its own cell, so rows classify in parallel.
            Parallel.For(0, rows, new ParallelOptions { CancellationToken = cancellation }, row =>
            {
                for (var column = 0; column < columns; column++)
                {
                    var index = row * columns + column;
                    (states[index], vectors[(index * 2)], vectors[(index * 2) + 1]) = ClassifyCell(in luma, quarters, coarse, column, row);
                }
            });

            // Cells that changed get a second look with the dominant movement among their candidates.
            MatchAtDominant(luma, quarters, coarse, states, vectors, columns, rows, cancellation);
            // Order matters here. The extra Moving cells from the dominant match feed
            // PlaceArrived's search, which also turns unplaced Arrived cells Unknown.
            // HoldBeyondMovement then stills Unknown cells outside the moving extent before
            // ResolveUnknown can spread movement into them.
            PlaceArrived(states, vectors, columns, rows);
            HoldBeyondMovement(states, vectors, columns, rows);
            ResolveUnknown(states, vectors, columns, rows);
            // No Moving cell left after every pass gives null, as for a frame with nothing to
            // streak.
            if (Array.IndexOf(states, CellState.Moving) < 0)
            {
                return null;
            }

            // Smoothed into a new array; entries of cells that are not Moving are zero there.
            var smoothed = SmoothMoving(states, vectors, columns, rows);
            // Split turns the 16-pixel decisions into the 8-pixel field the shader reads.
            return Split(luma, quarters, states, smoothed, columns);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(previousLuma);
            ArrayPool<float>.Shared.Return(currentLuma);
        }
    }

    /// <summary>
    /// Re-classifies the cells that changed or arrived with the median movement of the moving cells as a
    /// candidate of their own; a cell that then moves takes that result.
    /// </summary>
    private static void MatchAtDominant(
        FineLuma luma,
        Quarters quarters,
        Coarse coarse,
        CellState[] states,
        float[] vectors,
        int columns,
        int rows,
        CancellationToken cancellation)
    {
        var movingX = new List<float>();
        var movingY = new List<float>();
        for (var index = 0; index < states.Length; index++)
        {
            if (states[index] != CellState.Moving)
            {
                continue;
            }

            movingX.Add(vectors[index * 2]);
            movingY.Add(vectors[(index * 2) + 1]);
        }

        // Fewer than three moving cells give no dominant movement worth another search.
        if (movingX.Count < 3)
        {
            return;
        }

        movingX.Sort();
        movingY.Sort();
        // Median of each component, rounded onto the FineLuma grid: at factor 2, a median of 14
        // full-frame pixels becomes 7.
        var dominant = ((int)MathF.Round(movingX[movingX.Count / 2] / luma.Factor),
            (int)MathF.Round(movingY[movingY.Count / 2] / luma.Factor));
        // A median that rounds to no shift adds no candidate, so the first classification stands.
        if (dominant is (0, 0))
        {
            return;
        }

        // Each iteration rewrites only its own cell, and ClassifyCell reads no states, so rows run
        // in parallel.
        Parallel.For(0, rows, new ParallelOptions { CancellationToken = cancellation }, row =>
        {
            for (var column = 0; column < columns; column++)
            {
                var index = row * columns + column;
                if (states[index] is not (CellState.Changed or CellState.Arrived))
                {
                    continue;
                }

                // Classified again with the dominant shift as an extra starting point for the
                // search.
                var result = ClassifyCell(in luma, quarters, coarse, column, row, dominant);
                // Only a result that moves replaces the first classification; any other result
                // leaves the cell as it was.
                if (result.State == CellState.Moving)
                {
                    (states[index], vectors[index * 2], vectors[(index * 2) + 1]) = result;
                }
            }
        });
    }

    /// <summary>
    /// Cells that changed or arrived without a match of their own take the movement of a moving cell
    /// along their row or column that moves away from them, no further off than that movement reaches.
    /// A still cell between them stops the search.
    /// </summary>
    private static void PlaceArrived(CellState[] states, float[] vectors, int columns, int rows)
    {
        // A snapshot of the states as measured. Cells placed in this pass do not become sources
        // for later cells, and SpreadAlongStrip uses the snapshot to tell measured Moving cells
        // from placed ones.
        var measured = (CellState[])states.Clone();
        for (var index = 0; index < states.Length; index++)
        {
            if (measured[index] is not (CellState.Changed or CellState.Arrived))
            {
                continue;
            }

            // An Arrived cell that finds nothing here is left Unknown for ResolveUnknown; a
            // Changed one stays Changed.
            if (measured[index] == CellState.Arrived)
            {
                states[index] = CellState.Unknown;
            }

            var (column, row) = (index % columns, index / columns);
            // The first direction that yields a movement wins, tried left, right, up, down.
            foreach (var (dx, dy) in Neighbours)
            {
                var found = false;
                // Walks outward one cell at a time and stops at the grid's edge.
                for (var distance = 1; distance <= MaximumArrivalCells; distance++)
                {
                    int fromColumn = column + (dx * distance), fromRow = row + (dy * distance);
                    if (fromColumn < 0 || fromRow < 0 || fromColumn >= columns || fromRow >= rows)
                    {
                        break;
                    }

                    var neighbour = fromRow * columns + fromColumn;
                    // A still cell in between means the movement beyond it does not reach this
                    // cell.
                    if (measured[neighbour] == CellState.Still)
                    {
                        break;
                    }

                    // Cells that changed, arrived or are unknown are passed over; the walk looks
                    // for the first moving cell.
                    if (measured[neighbour] != CellState.Moving)
                    {
                        continue;
                    }

                    var (vectorX, vectorY) = (vectors[neighbour * 2], vectors[(neighbour * 2) + 1]);
                    var length = MathF.Sqrt((vectorX * vectorX) + (vectorY * vectorY));

                    // Only a neighbour moving away this way counts, and only as far as its movement reaches.
                    if (!(length > 0f) || !(((vectorX * dx) + (vectorY * dy)) / length > .8f) ||
                        !((distance - 1) * MatchSize <= (length * 1.25f) + 32f))
                    {
                        break;
                    }

                    (states[index], vectors[index * 2], vectors[(index * 2) + 1]) =
                        (CellState.Moving, vectorX, vectorY);
                    found = true;
                    break;
                }

                if (found)
                {
                    break;
                }
            }
        }

        // Cells still without a movement after the walk get a second chance from placed neighbours
        // along an arriving edge.
        SpreadAlongStrip(measured, states, vectors, columns, rows);
    }

    /// <summary>
    /// Cells that changed take the movement of a neighbour that changed and now moves, where that
    /// movement runs across the line between them: an arriving edge spreads along itself. Swept both
    /// ways.
    /// </summary>
    private static void SpreadAlongStrip(
        CellState[] measured, CellState[] states, float[] vectors, int columns, int rows)
    {
        // A forward sweep, then a backward one. States change in place, so the forward sweep can
        // carry a movement rightwards and downwards cell after cell, and the backward sweep
        // leftwards and upwards.
        for (var sweep = 0; sweep < 2; sweep++)
        {
            for (var i = 0; i < states.Length; i++)
            {
                var index = sweep == 0 ? i : states.Length - 1 - i;
                // Only cells measured as changed or arrived that do not move yet take part.
                if (measured[index] is not (CellState.Changed or CellState.Arrived) ||
                    states[index] == CellState.Moving)
                {
                    continue;
                }

                var (column, row) = (index % columns, index / columns);
                foreach (var (dx, dy) in Neighbours)
                {
                    var (neighbourColumn, neighbourRow) = (column + dx, row + dy);
                    if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= columns || neighbourRow >= rows)
                    {
                        continue;
                    }

                    var neighbour = neighbourRow * columns + neighbourColumn;
                    // The source has to be a cell that was itself changed or arrived and now
                    // moves: one placed by PlaceArrived or earlier in this loop, not one that was
                    // Moving when PlaceArrived began.
                    if (states[neighbour] != CellState.Moving ||
                        measured[neighbour] is not (CellState.Changed or CellState.Arrived))
                    {
                        continue;
                    }

                    var (vectorX, vectorY) = (vectors[neighbour * 2], vectors[(neighbour * 2) + 1]);
                    // The step to the neighbour has to run at least 60 degrees off the movement.
                    // For a vertical movement of (0, 20), left and right neighbours pass with a
                    // dot product of 0, while up and down ones fail at 20 > 10.
                    if (MathF.Abs((vectorX * dx) + (vectorY * dy)) >
                        .5f * MathF.Sqrt((vectorX * vectorX) + (vectorY * vectorY)))
                    {
                        continue;
                    }

                    (states[index], vectors[index * 2], vectors[(index * 2) + 1]) =
                        (CellState.Moving, vectorX, vectorY);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Unknown cells outside the moving cells' extent along the movement's major axis hold still.
    /// </summary>
    private static void HoldBeyondMovement(CellState[] states, float[] vectors, int columns, int rows)
    {
        // Summed vectors give the overall direction; only which component is larger is used.
        var (sumX, sumY) = (0f, 0f);
        // Bounding box of the moving cells, in cell columns and rows.
        var (left, top) = (int.MaxValue, int.MaxValue);
        var (right, bottom) = (-1, -1);
        for (var index = 0; index < states.Length; index++)
        {
            if (states[index] != CellState.Moving)
            {
                continue;
            }

            sumX += vectors[index * 2];
            sumY += vectors[(index * 2) + 1];
            var (column, row) = (index % columns, index / columns);
            (left, top) = (Math.Min(left, column), Math.Min(top, row));
            (right, bottom) = (Math.Max(right, column), Math.Max(bottom, row));
        }

        // No moving cell, so there is nothing to bound.
        if (bottom < 0)
        {
            return;
        }

        // Vertical when the summed y is at least as large as the summed x, ties included.
        var across = Math.Abs(sumY) >= Math.Abs(sumX);
        for (var index = 0; index < states.Length; index++)
        {
            if (states[index] != CellState.Unknown)
            {
                continue;
            }

            // For vertical movement the row decides, for horizontal the column. With moving cells
            // in rows 5 to 40 of a vertical scroll, an unknown cell in row 50 holds still whatever
            // its column, while one in row 20 stays unknown.
            var along = across ? index / columns : index % columns;
            if (along >= (across ? top : left) && along <= (across ? bottom : right))
            {
                continue;
            }

            states[index] = CellState.Still;
        }
    }

    /// <summary>
    /// Fills Unknown and Changed cells from their four neighbours, pass by pass. A cell with more
    /// moving neighbours than still ones takes the mean of the moving ones' vectors, and an Unknown
    /// cell with a still neighbour that is not outvoted holds still. Leftover Unknown cells end
    /// Still, while Changed cells that never find a moving majority stay Changed, which later steps
    /// treat as not moving.
    /// </summary>
    private static void ResolveUnknown(CellState[] states, float[] vectors, int columns, int rows)
    {
        // A pass's decisions go to a copy and are applied together, so a pass reads only the
        // previous pass's states and its outcome does not depend on scan order.
        var resolved = (CellState[])states.Clone();
        var gaps = new List<int>();
        for (var index = 0; index < states.Length; index++)
        {
            if (states[index] is CellState.Unknown or CellState.Changed)
            {
                gaps.Add(index);
            }
        }

        // A decision spreads one cell per pass, and columns + rows passes are enough to cross the
        // grid; the loop also stops early once a pass decides nothing.
        for (var pass = 0; pass < columns + rows && gaps.Count > 0; pass++)
        {
            var progress = false;
            foreach (var index in gaps)
            {
                var (column, row) = (index % columns, index / columns);
                var still = 0;
                var moving = 0;
                var (sumX, sumY) = (0f, 0f);
                foreach (var (dx, dy) in Neighbours)
                {
                    var (neighbourColumn, neighbourRow) = (column + dx, row + dy);
                    if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= columns || neighbourRow >= rows)
                    {
                        continue;
                    }

                    var neighbour = neighbourRow * columns + neighbourColumn;
                    if (states[neighbour] == CellState.Still)
                    {
                        still++;
                    }

                    if (states[neighbour] != CellState.Moving)
                    {
                        continue;
                    }

                    moving++;
                    sumX += vectors[neighbour * 2];
                    sumY += vectors[(neighbour * 2) + 1];
                }

                // Moving neighbours at (0, 10) and (0, 12) with one still neighbour give 2 > 1, so
                // the cell moves by (0, 11). Its vector is written at once, but no cell reads it
                // this pass, because cells read only neighbours already Moving in states.
                if (moving > still)
                {
                    (resolved[index], vectors[index * 2], vectors[(index * 2) + 1]) =
                        (CellState.Moving, sumX / moving, sumY / moving);
                    progress = true;
                }
                else if (still > 0 && states[index] == CellState.Unknown)
                {
                    // Only Unknown cells can become Still here; a Changed cell waits for a moving
                    // majority.
                    resolved[index] = CellState.Still;
                    progress = true;
                }
            }

            if (!progress)
            {
                break;
            }

            // Applies the pass's decisions, then drops the cells that are now settled.
            Array.Copy(resolved, states, states.Length);
            gaps.RemoveAll(cell => states[cell] is CellState.Still or CellState.Moving);
        }

        // Whatever the passes could not settle holds still.
        for (var index = 0; index < states.Length; index++)
        {
            if (states[index] == CellState.Unknown)
            {
                states[index] = CellState.Still;
            }
        }
    }

    /// <summary>
    /// Builds the shader's field on the 8-pixel quarter grid. Each half cell takes the smoothed
    /// movement of its own match cell, or of the first moving neighbour of a match cell that did
    /// not move, and Moves decides whether it really moved; half cells that did not move keep zero.
    /// </summary>
    private static Field Split(
        FineLuma luma, Quarters quarters, CellState[] states, float[] vectors, int columns)
    {
        // The field has half the match size: each half cell decides on its own whether it moved.
        var fieldColumns = quarters.Columns;
        // Rows of the match grid, which the quarter grid spans about twice over.
        var rows = states.Length / columns;
        var fieldRows = quarters.Rows;
        // Two floats per half cell here; MarkEdges widens them to the four the shader's image
        // needs.
        var field = new float[fieldColumns * fieldRows * 2];
        // Half-cell side on the FineLuma grid: 8 at full resolution, 4 at half.
        var cellSize = CellSize / luma.Factor;
        Parallel.For(0, fieldRows, row =>
        {
            for (var column = 0; column < fieldColumns; column++)
            {
                // Each half cell lies in match cell (column / 2, row / 2), kept inside the match
                // grid.
                var cellColumn = Math.Min(column / 2, columns - 1);
                var cellRow = Math.Min(row / 2, rows - 1);
                var cell = cellRow * columns + cellColumn;
                var own = states[cell] == CellState.Moving;

                // A cell that did not move offers a moving neighbour's movement to its half cells.
                var source = own ? cell : MovingNeighbour(states, columns, rows, cellColumn, cellRow);
                // No movement nearby: the half cell stays zero, and the shader leaves it to the
                // blend.
                if (source < 0)
                {
                    continue;
                }

                var (dx, dy) = (vectors[source * 2], vectors[(source * 2) + 1]);
                var rect = new CellRect(
                    column * cellSize,
                    row * cellSize,
                    Math.Min((column + 1) * cellSize, luma.Width),
                    Math.Min((row + 1) * cellSize, luma.Height));
                // own tells Moves which rule applies. A moving cell's half moves unless it clearly
                // held still; a still cell's half moves only where the borrowed movement clearly
                // matches better.
                if (!Moves(in luma, quarters, column, row, rect, dx, dy, own))
                {
                    continue;
                }

                var index = (row * fieldColumns + column) * 2;
                (field[index], field[index + 1]) = (dx, dy);
            }
        });

        // The field's cell size is in full-frame pixels, which the shader divides pixel
        // coordinates by.
        return new Field(fieldColumns, fieldRows, CellSize, MarkEdges(field, fieldColumns, fieldRows));
    }

    /// <summary>
    /// Cells of a moving region whose neighbour moves by a different vector: edges.
    /// The flag rides in the field's blue channel.
    /// </summary>
    private static float[] MarkEdges(float[] vectors, int columns, int rows)
    {
        // Four floats per cell for the RgbaF32 image: x, y, the edge flag, and a fourth left at
        // zero.
        var field = new float[columns * rows * 4];
        for (var index = 0; index < columns * rows; index++)
        {
            var (x, y) = (vectors[index * 2], vectors[(index * 2) + 1]);
            (field[index * 4], field[(index * 4) + 1]) = (x, y);
            // Cells that do not move carry no flag.
            if (x == 0 && y == 0)
            {
                continue;
            }

            var (column, row) = (index % columns, index / columns);
            foreach (var (dx, dy) in Neighbours)
            {
                var (neighbourColumn, neighbourRow) = (column + dx, row + dy);
                if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= columns || neighbourRow >= rows)
                {
                    continue;
                }

                var neighbour = neighbourRow * columns + neighbourColumn;
                // Any neighbour moving by a different vector flags this cell, a still one
                // included. A movement of 2 pixels or less is not flagged by a still neighbour,
                // since MovesWith accepts differences up to 2 pixels.
                if (!MovesWith(vectors[neighbour * 2] - x, vectors[(neighbour * 2) + 1] - y, x, y))
                {
                    field[(index * 4) + 2] = 1f;
                    break;
                }
            }
        }

        return field;
    }

    /// <summary>Movements within two pixels, or a quarter of their length, of each other are the same movement.</summary>
    private static bool MovesWith(float dx, float dy, float x, float y)
        => (dx * dx) + (dy * dy) <= Math.Max(4f, .0625f * ((x * x) + (y * y)));

    /// <summary>
    /// First moving cell among the four neighbours, tried left, right, up, down, or -1 where none
    /// moves.
    /// </summary>
    private static int MovingNeighbour(CellState[] states, int columns, int rows, int column, int row)
    {
        foreach (var (dx, dy) in Neighbours)
        {
            var (neighbourColumn, neighbourRow) = (column + dx, row + dy);
            if (neighbourColumn < 0 || neighbourRow < 0 || neighbourColumn >= columns || neighbourRow >= rows)
            {
                continue;
            }

            var neighbour = neighbourRow * columns + neighbourColumn;
            if (states[neighbour] == CellState.Moving)
            {
                return neighbour;
            }
        }

        return -1;
    }

    /// <summary>
    /// Whether a half cell moved by x, y. Of a moving cell it moves unless it is unchanged, textured and
    /// clearly better in place; of a still cell only where the movement clearly matches better.
    /// </summary>
    private static bool Moves(
        in FineLuma luma,
        Quarters quarters,
        int column,
        int row,
        CellRect rect,
        float x,
        float y,
        bool moving)
    {
        // The half cell's own quarter: its in-place difference and variance.
        var (difference, variance) = quarters.Measure(column, row, 1);
        // An empty rect, or a quarter with no pixels, keeps the match cell's own answer.
        if (rect.Right <= rect.Left || rect.Bottom <= rect.Top || float.IsNaN(difference))
        {
            return moving;
        }

        if (moving)
        {
            // A half cell of a moving cell that changed, or is too flat to judge, moves with its
            // cell.
            if (difference > UnchangedDifference || variance < FlatVariance)
            {
                return true;
            }

            // With 0.5 in place, enough texture, and 5 at the movement, 3.5 < 5, so the half cell
            // held still, as a toolbar over a scrolling page does; at 3 it moves. A movement that
            // leaves too little of the half cell inside the picture gives infinity, and the half
            // cell moves.
            var held = DifferenceAt(in luma, rect, x / luma.Factor, y / luma.Factor);
            return float.IsPositiveInfinity(held) || !(difference + 3f < held);
        }

        // With 10 in place and 4 at the borrowed movement, 5.5 < 10 and 4 < 6, so the half cell
        // moves; at 7 it fails 7 < 6. Infinity never moves.
        var moved = DifferenceAt(in luma, rect, x / luma.Factor, y / luma.Factor);
        return moved + DecisionMargin < difference && moved < 0.6f * difference;
    }

    /// <summary>
    /// Classifies one match-size cell: still, moving with its movement, changed, arrived without a
    /// match that moved, or unknown where it is flat.
    /// </summary>
    private static (CellState State, float X, float Y) ClassifyCell(
        in FineLuma luma, Quarters quarters, Coarse coarse, int column, int row,
        (int X, int Y)? also = null)
    {
        // Match cell side on the FineLuma grid: 16 at full resolution, 8 at half.
        var cellSize = MatchSize / luma.Factor;
        var rect = new CellRect(
            column * cellSize,
            row * cellSize,
            Math.Min((column + 1) * cellSize, luma.Width),
            Math.Min((row + 1) * cellSize, luma.Height));
        // The 2 by 2 quarters under the cell, clipped at the grid's edge.
        var (difference, variance) = quarters.Measure(column * 2, row * 2, 2);
        // A cell past the picture's edge has no pixels and stays unknown.
        if (rect.Right <= rect.Left || rect.Bottom <= rect.Top || float.IsNaN(difference))
        {
            return (CellState.Unknown, 0f, 0f);
        }

        // Flat picture has nothing to lock onto.
        if (variance < FlatVariance)
        {
            return (CellState.Unknown, 0f, 0f);
        }

        // The search runs before the unchanged test too, so an unchanged cell that some shift
        // matches equally well can be left unknown.
        var match = Search(in luma, coarse, rect, also);
        // Unchanged in place: still, unless a shift matches about as well.
        if (difference <= UnchangedDifference)
        {
            // A cell unchanged in place but matched within 1.5 by some shift is ambiguous, as with
            // repeating texture, and stays Unknown for its neighbours to settle. No search result
            // counts as Still.
            return (match is { Difference: var search } && search < difference + DecisionMargin
                ? CellState.Unknown
                : CellState.Still, 0f, 0f);
        }

        // Changed, but no candidate was found or the best one is no real dip: new content that no
        // movement explains.
        if (match is not { Moved: true } found)
        {
            return (CellState.Arrived, 0f, 0f);
        }

        // Moving needs the movement to be both 1.5 better and under 60 per cent of the in-place
        // difference. At 8 in place, 3 passes (4.5 < 8 and 3 < 4.8), while 5 fails the second test
        // and the cell is only Changed.
        return found.Difference + DecisionMargin < difference && found.Difference < .6f * difference
            ? (CellState.Moving, found.X, found.Y)
            : (CellState.Changed, 0f, 0f);
    }

    /// <summary>
    /// The best movement of a cell: the nearby coarse vectors, the extra candidate and the slide are
    /// tried, the best is followed downhill one pixel at a time and refined to a fraction of a pixel.
    /// Moved tells whether the minimum is a real dip along the movement.
    /// </summary>
    private static (float Difference, float X, float Y, bool Moved)? Search(
        in FineLuma luma,
        Coarse coarse,
        CellRect rect,
        (int X, int Y)? also = null)
    {
        // Room for 11 pairs: at most 9 coarse tiles, the extra candidate and the slide.
        Span<int> starts = stackalloc int[22];
        // The cell's centre goes in as full-frame pixels; the candidates come back as whole pixels
        // on the FineLuma grid.
        var count = CoarseStarts(coarse, luma.Factor, (rect.Left + rect.Right) * .5f * luma.Factor,
            (rect.Top + rect.Bottom) * .5f * luma.Factor, starts);
        // Added only where no coarse tile already offers it.
        if (also is { } own && !Contains(starts[..(count * 2)], own.X, own.Y))
        {
            (starts[count * 2], starts[count * 2 + 1]) = own;
            count++;
        }

        // The whole-frame slide is a candidate of every cell too.
        var slide = ((int)MathF.Round(coarse.Slide.X / luma.Factor),
            (int)MathF.Round(coarse.Slide.Y / luma.Factor));
        // Every candidate is nonzero: CoarseStarts skips zero vectors, MatchAtDominant passes no
        // zero extra candidate, and a zero slide is skipped here.
        if ((slide.Item1 | slide.Item2) != 0 && !Contains(starts[..(count * 2)], slide.Item1, slide.Item2))
        {
            (starts[count * 2], starts[count * 2 + 1]) = slide;
            count++;
        }

        var (betterX, betterY) = (0, 0);
        var better = float.PositiveInfinity;
        // The lowest mean difference among the candidates wins.
        for (var index = 0; index < count; index++)
        {
            var measured = Difference(in luma, rect, starts[index * 2], starts[(index * 2) + 1]);
            if (measured < better)
            {
                (betterX, betterY, better) = (starts[index * 2], starts[(index * 2) + 1], measured);
            }
        }

        // Null when there are no candidates, or each one leaves less than half the cell inside the
        // picture.
        if (float.IsPositiveInfinity(better))
        {
            return null;
        }

        // The slide wins when it is nearly as good as the best candidate.
        if ((slide.Item1 | slide.Item2) != 0 && (betterX != slide.Item1 || betterY != slide.Item2))
        {
            // The slide is measured again and accepted up to 1.3 times the best plus 0.5, so
            // against a best of 4 a slide scoring 5.7 still wins.
            var compound = Difference(in luma, rect, slide.Item1, slide.Item2);
            if (compound <= better * 1.3f + .5f)
            {
                (betterX, betterY, better) = (slide.Item1, slide.Item2, compound);
            }
        }

        // Downhill to the nearest minimum, at most eight pixels.
        var (left, right, up, down) = (0f, 0f, 0f, 0f);
        // Each step moves one pixel to the lowest of the four neighbours if it beats the current
        // best, with ties going left, right, up, down. Moved makes the zero shift infinite, so the
        // walk never settles on no movement. The four values left by the last pass surround the
        // final position, and the lines below use them.
        for (var steps = 0; ; steps++)
        {
            left = Moved(in luma, rect, betterX - 1, betterY);
            right = Moved(in luma, rect, betterX + 1, betterY);
            up = Moved(in luma, rect, betterX, betterY - 1);
            down = Moved(in luma, rect, betterX, betterY + 1);
            var lowest = MathF.Min(MathF.Min(left, right), MathF.Min(up, down));
            if (lowest >= better || steps == 8)
            {
                break;
            }

            (betterX, betterY) = lowest == left ? (betterX - 1, betterY)
                : lowest == right ? (betterX + 1, betterY)
                : lowest == up ? (betterX, betterY - 1)
                : (betterX, betterY + 1);
            better = lowest;
        }

        // A best of 2 needs a neighbour at 2.2 or more to count as a dip.
        var plateau = PlateauDifference + .05f * better;
        // Sub-pixel offsets come from the parabola through each axis's three samples.
        var x = betterX + Vertex(left, better, right);
        var y = betterY + Vertex(up, better, down);
        // One side rising by the plateau is enough, and an infinite side counts as rising.
        var dipX = MathF.Max(left, right) >= better + plateau;
        var dipY = MathF.Max(up, down) >= better + plateau;
        // Along the movement's major axis only, when it has one.
        var moved = MathF.Abs(y) > 4f * MathF.Abs(x) ? dipY
            : MathF.Abs(x) > 4f * MathF.Abs(y) ? dipX
            : dipX & dipY;
        // The difference is the lower of the whole-pixel best and the bilinear one at the refined
        // shift; the shift is scaled back to full-frame pixels.
        return (MathF.Min(better, DifferenceAt(in luma, rect, x, y)), x * luma.Factor, y * luma.Factor, moved);
    }

    /// <summary>The difference at a shift, infinite for no shift at all.</summary>
    private static float Moved(in FineLuma luma, CellRect rect, int x, int y)
        => (x | y) != 0 ? Difference(in luma, rect, x, y) : float.PositiveInfinity;

    private static int CoarseStarts(Coarse coarse, int factor, float x, float y, Span<int> starts)
    {
        // Finds the nearest tile by centre: tile c covers reduced pixels c × 32 to c × 32 + 63 and
        // centres on c × 32 + 32. At factor 6, x = 960 is 160 reduced pixels, and (160 - 32) / 32
        // = 4.
        var column = Math.Clamp((int)MathF.Round((x / coarse.Factor - Window / 2) / Step), 0, coarse.Columns - 1);
        var row = Math.Clamp((int)MathF.Round((y / coarse.Factor - Window / 2) / Step), 0, coarse.Rows - 1);
        var count = 0;
        // The nearest tile and its neighbours, up to 3 by 3, clipped at the grid's edge.
        for (var r = Math.Max(0, row - 1); r <= Math.Min(coarse.Rows - 1, row + 1); r++)
        {
            for (var c = Math.Max(0, column - 1); c <= Math.Min(coarse.Columns - 1, column + 1); c++)
            {
                var tile = r * coarse.Columns + c;
                // Coarse vectors are in full-frame pixels; they are divided by Refine's factor and
                // rounded onto the FineLuma grid.
                var tx = (int)MathF.Round(coarse.Vectors[tile * 2] / factor);
                var ty = (int)MathF.Round(coarse.Vectors[(tile * 2) + 1] / factor);
                // Zero vectors and vectors that repeat after rounding are skipped.
                if ((tx | ty) == 0 || Contains(starts[..(count * 2)], tx, ty))
                {
                    continue;
                }

                starts[count * 2] = tx;
                starts[(count * 2) + 1] = ty;
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// pairs holds x and y alternately.
    /// </summary>
    private static bool Contains(ReadOnlySpan<int> pairs, int x, int y)
    {
        for (var index = 0; index < pairs.Length; index += 2)
        {
            if (pairs[index] == x && pairs[index + 1] == y)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The parabola's vertex through three samples, within half a pixel of the centre.</summary>
    private static float Vertex(float left, float centre, float right)
    {
        // A side outside the picture gives no parabola, so the whole-pixel position stands.
        if (float.IsPositiveInfinity(left) || float.IsPositiveInfinity(right))
        {
            return 0f;
        }

        var curvature = left - (2 * centre) + right;
        // Only an upward curve has a minimum; otherwise there is no offset. Samples 6, 2, 4 give
        // curvature 6 and 0.5 × 2 / 6 ≈ 0.17, towards the lower right side.
        return curvature < 1e-6f ? 0f : Math.Clamp(.5f * (left - right) / curvature, -.5f, .5f);
    }

    /// <summary>The cell's mean difference against the previous frame shifted by whole pixels.</summary>
    private static float Difference(in FineLuma luma, CellRect rect, int x, int y)
    {
        // Current pixel (c, r) is compared with previous pixel (c - x, r - y); the bounds keep
        // both inside the grid.
        var left = Math.Max(rect.Left, x);
        var right = Math.Min(rect.Right, luma.Width + x);
        var top = Math.Max(rect.Top, y);
        var bottom = Math.Min(rect.Bottom, luma.Height + y);
        var count = (right - left) * (bottom - top);
        // Infinity when less than half the cell overlaps. An 8 by 8 cell shifted 5 pixels off the
        // edge keeps 24 of 64 pixels and is rejected; shifted 3, it keeps 40.
        if (right <= left || bottom <= top || count * 2 < (rect.Right - rect.Left) * (rect.Bottom - rect.Top))
        {
            return float.PositiveInfinity;
        }

        var difference = 0f;
        for (var row = top; row < bottom; row++)
        {
            difference += SumOfDifferences(
                luma.Current.AsSpan(row * luma.Width + left, right - left),
                luma.Previous.AsSpan((row - y) * luma.Width + left - x, right - left));
        }

        // The mean over the pixels compared, so a partial overlap compares fairly with a full one.
        return difference / count;
    }

    private static float SumOfDifferences(ReadOnlySpan<float> now, ReadOnlySpan<float> before)
    {
        var difference = 0f;
        var index = 0;
        // Works in Vector<float>-wide chunks when the hardware accelerates them, then handles the
        // remainder one at a time. The float sum can differ in its last bits from a purely scalar
        // one.
        if (Vector.IsHardwareAccelerated && now.Length >= Vector<float>.Count)
        {
            var sum = Vector<float>.Zero;
            for (; index <= now.Length - Vector<float>.Count; index += Vector<float>.Count)
            {
                sum += Vector.Abs(new Vector<float>(now[index..]) - new Vector<float>(before[index..]));
            }

            difference = Vector.Sum(sum);
        }

        for (; index < now.Length; index++)
        {
            difference += MathF.Abs(now[index] - before[index]);
        }

        return difference;
    }

    /// <summary>
    /// The cell's mean difference against the previous frame shifted by a fractional x, y, sampled
    /// bilinearly.
    /// </summary>
    private static float DifferenceAt(in FineLuma luma, CellRect rect, float x, float y)
    {
        // The shift splits into a whole part and a fraction. x = 2.25 samples the previous frame
        // at column c - 2.25, blending c - 3 by 0.25 and c - 2 by 0.75.
        var (left, top) = ((int)MathF.Floor(x), (int)MathF.Floor(y));
        var (fractionX, fractionY) = (x - left, y - top);
        // These bounds keep columns c - left - 1 and c - left, and the matching two rows, inside
        // the grid, one pixel tighter on the left and top than Difference's.
        var (left1, top1, right1, bottom1) = (Math.Max(rect.Left, left + 1), Math.Max(rect.Top, top + 1),
            Math.Min(rect.Right, luma.Width + left), Math.Min(rect.Bottom, luma.Height + top));
        // Same half-cell overlap rule as Difference.
        var count1 = (right1 - left1) * (bottom1 - top1);
        if (right1 <= left1 || bottom1 <= top1 || count1 * 2 < (rect.Right - rect.Left) * (rect.Bottom - rect.Top))
        {
            return float.PositiveInfinity;
        }

        var difference = 0f;
        // c00 weighs column c - left of row r - top, c10 the column before it, and c01 and c11 the
        // same two columns a row up.
        var (c00, c10, c01, c11) =
            ((1 - fractionX) * (1 - fractionY), fractionX * (1 - fractionY), (1 - fractionX) * fractionY, fractionX * fractionY);
        for (var row = top1; row < bottom1; row++)
        {
            var now = luma.Current.AsSpan(row * luma.Width + left1, right1 - left1);
            // Offset of column left1 - left on row row - top. p00 starts one column before it on
            // that row and p10 one row above, so index and index + 1 are the two columns each row
            // blends.
            var offset = (row - top) * luma.Width + left1 - left;
            var p00 = luma.Previous.AsSpan(offset - 1, right1 - left1 + 1);
            var p10 = luma.Previous.AsSpan(offset - luma.Width - 1, right1 - left1 + 1);
            var index = 0;
            // The same vector-then-scalar split as SumOfDifferences.
            if (Vector.IsHardwareAccelerated && now.Length >= Vector<float>.Count)
            {
                var sum = Vector<float>.Zero;
                for (; index <= now.Length - Vector<float>.Count; index += Vector<float>.Count)
                {
                    var before = (new Vector<float>(p00[(index + 1)..]) * c00) + (new Vector<float>(p00[index..]) * c10)
                        + (new Vector<float>(p10[(index + 1)..]) * c01) + (new Vector<float>(p10[index..]) * c11);
                    sum += Vector.Abs(new Vector<float>(now[index..]) - before);
                }

                difference += Vector.Sum(sum);
            }

            for (; index < now.Length; index++)
            {
                var before = (p00[index + 1] * c00) + (p00[index] * c10) + (p10[index + 1] * c01) + (p10[index] * c11);
                difference += MathF.Abs(now[index] - before);
            }
        }

        return difference / count1;
    }

    /// <summary>
    /// Sums each 8-pixel quarter's absolute frame difference and the current frame's luma and
    /// squared luma, so any block of quarters yields a mean difference and a variance without
    /// rereading pixels.
    /// </summary>
    private static Quarters Gather(in FineLuma luma, int columns, int rows)
    {
        var quarters = new Quarters(columns, rows);
        var cellSize = CellSize / luma.Factor;
        var (current, previous, width, height) = (luma.Current, luma.Previous, luma.Width, luma.Height);
        // Each iteration covers one row of quarters and writes only that row's entries, so rows
        // accumulate in parallel without locks.
        Parallel.For(0, rows, row =>
        {
            // The FineLuma rows of this quarter row, stopping at the grid's bottom edge.
            for (int y = row * cellSize, limit = Math.Min((row + 1) * cellSize, height); y < limit; y++)
            {
                var currentRow = current.AsSpan(y * width, width);
                var previousRow = previous.AsSpan(y * width, width);
                for (var column = 0; column < columns; column++)
                {
                    int x = column * cellSize, end = Math.Min((column + 1) * cellSize, width);
                    var (difference, sum, squares) = (0f, 0f, 0f);
                    for (var pixel = x; pixel < end; pixel++)
                    {
                        var value = currentRow[pixel];
                        difference += MathF.Abs(value - previousRow[pixel]);
                        (sum, squares) = (sum + value, squares + (value * value));
                    }

                    // Accumulated row by row. Max(0, ...) keeps a quarter that starts past the
                    // right edge at zero pixels, so Measure reports NaN for it.
                    var index = row * columns + column;
                    (quarters.Difference[index], quarters.Sum[index], quarters.Squares[index], quarters.Count[index]) =
                        (quarters.Difference[index] + difference, quarters.Sum[index] + sum, quarters.Squares[index] + squares,
                        quarters.Count[index] + Math.Max(0, end - x));
                }
            }
        });
        return quarters;
    }

    /// <summary>
    /// Insertion sort in place, then the middle entry, which is the upper median for an even count.
    /// The span must not be empty; SmoothMoving always passes at least the cell itself.
    /// </summary>
    private static float Median(Span<float> values)
    {
        for (var i = 1; i < values.Length; i++)
        {
            var value = values[i];
            var j = i - 1;
            for (; j >= 0 && values[j] > value; j--)
            {
                values[j + 1] = values[j];
            }

            values[j + 1] = value;
        }

        return values[values.Length / 2];
    }

    /// <summary>Each moving cell's movement as the median over the moving cells around it.</summary>
    private static float[] SmoothMoving(CellState[] states, float[] vectors, int columns, int rows)
    {
        // A new array keeps every median reading the measured vectors, not ones already smoothed.
        var smoothed = new float[vectors.Length];
        Parallel.For(0, rows, row =>
        {
            // Room for the 3 by 3 neighbourhood.
            Span<float> xs = stackalloc float[9], ys = stackalloc float[9];
            for (var column = 0; column < columns; column++)
            {
                var index = row * columns + column;
                if (states[index] != CellState.Moving)
                {
                    continue;
                }

                // The cell itself is Moving, so count ends at least 1.
                var count = 0;
                for (var y = Math.Max(0, row - 1); y <= Math.Min(rows - 1, row + 1); y++)
                {
                    for (var x = Math.Max(0, column - 1); x <= Math.Min(columns - 1, column + 1); x++)
                    {
                        // x of 10, 10 and 30 among three moving cells gives 10, so one stray
                        // vector does not pull its neighbours.
                        var neighbour = y * columns + x;
                        if (states[neighbour] != CellState.Moving)
                        {
                            continue;
                        }

                        (xs[count], ys[count]) = (vectors[neighbour * 2], vectors[(neighbour * 2) + 1]);
                        count++;
                    }
                }

                (smoothed[index * 2], smoothed[(index * 2) + 1]) = (Median(xs[..count]), Median(ys[..count]));
            }
        });
        return smoothed;
    }

    /// <summary>
    /// Averages each factor by factor block of BGRA pixels into one luma sample in levels 0 to 255.
    /// Alpha is ignored, and pixels past the last whole block are dropped.
    /// </summary>
    private static void Downscale(byte[] bgra, float[] luma, int stride, int factor, int smallWidth, int smallHeight)
    {
        // Factor 2 takes the unrolled path.
        if (factor == 2)
        {
            DownscaleHalf(bgra, luma, stride, smallWidth, smallHeight);
            return;
        }

        // One over the block's pixel count.
        var area = 1f / (factor * factor);
        Parallel.For(0, smallHeight, y =>
        {
            for (var x = 0; x < smallWidth; x++)
            {
                var sum = 0;
                for (var dy = 0; dy < factor; dy++)
                {
                    // Byte offset of the block's row: rows are stride bytes apart and pixels 4
                    // bytes.
                    var row = ((y * factor + dy) * stride) + (x * factor * 4);
                    for (var dx = 0; dx < factor; dx++)
                    {
                        var pixel = row + (dx * 4);
                        // Blue, green and red weighted 19, 183 and 54, which sum to 256, so
                        // dividing by 256 keeps white at 255.
                        sum += (bgra[pixel] * 19) + (bgra[pixel + 1] * 183) + (bgra[pixel + 2] * 54);
                    }
                }

                luma[(y * smallWidth) + x] = sum * area / 256f;
            }
        });
    }

    /// <summary>Downscales by two, the common case, one pair of rows at a time.</summary>
    private static void DownscaleHalf(byte[] bgra, float[] luma, int stride, int smallWidth, int smallHeight)
    {
        // Every sample averages four pixels' luma, weighted 19/183/54 for blue, green and red, over 256.
        Parallel.For(0, smallHeight, y =>
        {
            // Two source rows, each 2 × smallWidth pixels of 4 bytes.
            var first = bgra.AsSpan((y * 2) * stride, smallWidth * 8);
            var second = bgra.AsSpan(((y * 2) + 1) * stride, smallWidth * 8);
            var row = luma.AsSpan(y * smallWidth, smallWidth);
            for (var x = 0; x < row.Length; x++)
            {
                // Byte offset of the left pixel of each pair; its right partner is 4 bytes on.
                var pixel = x * 8;
                var sum = ((first[pixel] + first[pixel + 4] + second[pixel] + second[pixel + 4]) * 19) +
                          ((first[pixel + 1] + first[pixel + 5] + second[pixel + 1] + second[pixel + 5]) * 183) +
                          ((first[pixel + 2] + first[pixel + 6] + second[pixel + 2] + second[pixel + 6]) * 54);
                // A quarter for the four pixels, over 256 for the weights.
                row[x] = sum * .25f / 256f;
            }
        });
    }

    /// <summary>
    /// The movement of one tile between the frames by phase correlation, to a fraction of a pixel, or
    /// null while the tile has too little texture or no clear peak.
    /// </summary>
    private static (float X, float Y)? Correlate(
        float[] previous,
        float[] current,
        int smallWidth,
        int x,
        int y,
        CorrelationBuffers buffers)
    {
        // Both tiles are packed into one complex signal, previous as real and current as
        // imaginary, so one forward 2-D FFT transforms both.
        var (packedReal, packedImaginary) = (buffers.PackedReal, buffers.PackedImaginary);

        // The current frame first: a tile without texture, or one that did not change, needs nothing more.
        if (!LoadWindow(current, smallWidth, x, y, packedImaginary))
        {
            return null;
        }

        // An unchanged tile reports no movement without any transform.
        if (IsUnchanged(previous, current, smallWidth, x, y))
        {
            return (0, 0);
        }

        if (!LoadWindow(previous, smallWidth, x, y, packedReal))
        {
            return null;
        }

        // Forward transform in place over the packed buffers.
        Fft2D(packedReal, packedImaginary, buffers, false);

        // Both frames were transformed at once as one complex signal: unpack them and form the
        // normalised cross-power spectrum.
        var real = buffers.Real;
        // Reads the correlation surface with wraparound, so the neighbours of a peak on the
        // window's border come from the opposite side.
        float At(int column, int row) => real[((row + Window) & (Window - 1)) * Window + ((column + Window) & (Window - 1))];
        var imaginary = buffers.Imaginary;

        for (var index = 0; index < Window * Window; index++)
        {
            // Index of the mirrored frequency (-row, -column) modulo the window, whose conjugate
            // separates the two real spectra.
            var mirror = (((Window - (index >> WindowShift)) & (Window - 1)) * Window) + ((Window - (index & (Window - 1))) & (Window - 1));
            (float first, float firstI) = (packedReal[index], packedImaginary[index]);
            (float second, float secondI) = (packedReal[mirror], -packedImaginary[mirror]);
            // Half the sum of a frequency and its mirrored conjugate is the previous tile's
            // spectrum; half the difference, divided by i, is the current tile's.
            float sumReal = (first + second) * .5f, sumImaginary = (firstI + secondI) * .5f;
            float differenceReal = (firstI - secondI) * .5f, differenceImaginary = (second - first) * .5f;
            // Current times the conjugate of previous: a shift d of the content becomes a phase
            // ramp whose inverse transform peaks at d.
            var product = (differenceReal * sumReal) + (differenceImaginary * sumImaginary);
            var product2 = (differenceImaginary * sumReal) - (differenceReal * sumImaginary);
            // Normalised to unit magnitude so every frequency weighs the same; the small constant
            // keeps a zero product from dividing by zero.
            var magnitude = MathF.Sqrt((product * product) + (product2 * product2)) + 1e-9f;
            real[index] = product / magnitude;
            imaginary[index] = product2 / magnitude;
        }

        // Only the real part of the inverse is read below, and Fft2D scales only that part.
        Fft2D(real, imaginary, buffers, true);

        var maximum = 0;
        for (var index = 1; index < Window * Window; index++)
        {
            if (real[index] > real[maximum])
            {
                maximum = index;
            }
        }

        // A peak at the origin means the tile held still.
        if (maximum == 0)
        {
            return (0, 0);
        }

        // The normalised surface never exceeds 1; a peak below 0.3 is too weak to trust.
        if (real[maximum] < MinimumConfidence)
        {
            return null;
        }

        // The low six bits of the index give the peak's column, and the rest its row.
        var (maximumColumn, maximumRow) = (maximum & (Window - 1), maximum >> WindowShift);

        // As Vertex, but for a maximum, where the curvature is negative. Samples 0.2, 0.8, 0.4
        // give curvature -1 and 0.5 × (0.2 - 0.4) / -1 = 0.1, towards the higher right side.
        float Refine(float left, float center, float right)
        {
            var curvature = left - (2 * center) + right;
            return MathF.Abs(curvature) < 1E-6f ? 0f : Math.Clamp(.5f * (left - right) / curvature, -.5f, .5f);
        }

        var x1 = maximumColumn + Refine(At(maximumColumn - 1, maximumRow), real[maximum], At(maximumColumn + 1, maximumRow));
        var y1 = maximumRow + Refine(At(maximumColumn, maximumRow - 1), real[maximum], At(maximumColumn, maximumRow + 1));

        // Indexes from half the window up wrap to negative shifts: a peak at column 62 is -2.
        if (x1 >= Window / 2)
        {
            x1 -= Window;
        }

        if (y1 >= Window / 2)
        {
            y1 -= Window;
        }

        // Both components under a quarter pixel count as no movement.
        return MathF.Abs(x1) < .25f && MathF.Abs(y1) < .25f ? (0f, 0f) : (x1, y1);
    }

    /// <summary>
    /// The absolute difference over all 64 × 64 = 4096 pixels must stay below 1024, a mean of a
    /// quarter level.
    /// </summary>
    private static bool IsUnchanged(float[] previous, float[] current, int smallWidth, int x, int y)
    {
        var difference = 0f;
        for (var row = 0; row < Window; row++)
        {
            var offset = ((y + row) * smallWidth) + x;
            for (var column = 0; column < Window; column++)
            {
                difference += MathF.Abs(previous[offset + column] - current[offset + column]);
            }
        }

        // Less than a quarter of a level per pixel on average.
        return difference < 1024;
    }

    /// <summary>
    /// Copies a tile, minus its mean and tapered by the Hann window in both directions, into
    /// target. It reports whether the variance before the taper reaches MinimumVariance; target is
    /// written either way.
    /// </summary>
    private static bool LoadWindow(float[] luma, int smallWidth, int x, int y, float[] target)
    {
        var mean = 0f;
        for (var row = 0; row < Window; row++)
        {
            var offset = ((y + row) * smallWidth) + x;
            for (var column = 0; column < Window; column++)
            {
                mean += luma[offset + column];
            }
        }

        mean /= Window * Window;
        var variance = 0f;
        for (var row = 0; row < Window; row++)
        {
            var offset = ((y + row) * smallWidth) + x;
            for (var column = 0; column < Window; column++)
            {
                var value = luma[offset + column] - mean;
                variance += value * value;
                target[(row * Window) + column] = value * Hann[row] * Hann[column];
            }
        }

        return variance / (Window * Window) >= MinimumVariance;
    }

    /// <summary>
    /// Rows are transformed in place; then each column is gathered into the working arrays,
    /// transformed and scattered back.
    /// </summary>
    private static void Fft2D(float[] real, float[] imaginary, CorrelationBuffers buffers, bool inverse)
    {
        for (var row = 0; row < Window; row++)
        {
            Fft(real.AsSpan(row * Window, Window), imaginary.AsSpan(row * Window, Window), inverse);
        }

        // Column works run through the working arrays.
        var (columnReal, columnImaginary) = (buffers.ColumnReal, buffers.ColumnImaginary);

        for (var column = 0; column < Window; column++)
        {
            for (var row = 0; row < Window; row++)
            {
                (columnReal[row], columnImaginary[row]) = (real[row * Window + column], imaginary[row * Window + column]);
            }

            Fft(columnReal, columnImaginary, inverse);
            for (var row = 0; row < Window; row++)
            {
                real[row * Window + column] = columnReal[row];
                imaginary[row * Window + column] = columnImaginary[row];
            }
        }

        // The inverse divides by the sample count; only the real part, the one Correlate reads, is
        // scaled.
        if (inverse)
        {
            var scale = 1f / (Window * Window);
            for (var index = 0; index < real.Length; index++)
            {
                real[index] *= scale;
            }
        }
    }

    /// <summary>
    /// In-place iterative radix-2 transform of a power-of-two length up to Window: a bit-reversal
    /// permutation, then butterflies over stages of doubling length.
    /// </summary>
    private static void Fft(Span<float> real, Span<float> imaginary, bool inverse)
    {
        var n = real.Length;
        // j tracks the bit reversal of i by carrying from the top bit down; each pair swaps once,
        // when i < j.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            while ((j & bit) != 0)
            {
                j ^= bit;
                bit >>= 1;
            }

            j ^= bit;
            if (i < j)
            {
                (real[i], real[j]) = (real[j], real[i]);
                (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]);
            }
        }

        // The inverse uses conjugated twiddles; its scaling is left to Fft2D.
        var sign = inverse ? -1f : 1f;
        for (var length = 2; length <= n; length <<= 1)
        {
            var half = length / 2;
            // The table holds the Window-point twiddles, so a stage of this length takes every
            // Window / length-th entry, which is e^(-2πik/length).
            var step = Window / length;
            for (var block = 0; block < n; block += length)
            {
                for (var k = 0; k < half; k++)
                {
                    var (c, s) = (TwiddleReal[k * step], sign * TwiddleImaginary[k * step]);
                    var u = block + k;
                    var v = u + half;
                    // Butterfly: the twiddled element at v is subtracted into v and added into u.
                    float tr = (real[v] * c) - (imaginary[v] * s), ti = (real[v] * s) + (imaginary[v] * c);
                    (real[v], imaginary[v]) = (real[u] - tr, imaginary[u] - ti);
                    real[u] += tr;
                    imaginary[u] += ti;
                }
            }
        }
    }

    /// <summary>
    /// Working memory for a tile's correlation, one set per worker thread.
    /// </summary>
    private sealed class CorrelationBuffers
    {
        /// <summary>
        /// The previous tile before the forward transform, then the real part of the packed
        /// spectrum.
        /// </summary>
        public readonly float[] PackedReal = new float[Window * Window];
        /// <summary>
        /// The current tile, then the imaginary part of the packed spectrum.
        /// </summary>
        public readonly float[] PackedImaginary = new float[Window * Window];
        /// <summary>
        /// The normalised cross-power spectrum, then, after the inverse, the correlation surface.
        /// </summary>
        public readonly float[] Real = new float[Window * Window];
        public readonly float[] Imaginary = new float[Window * Window];

        /// <summary>Column work: gathered from the rows, transformed, scattered back.</summary>
        public readonly float[] ColumnReal = new float[Window];
        public readonly float[] ColumnImaginary = new float[Window];
    }

    /// <summary>Per-cell sums of the frame difference, of the current frame's luma and of its squares.</summary>
    private sealed class Quarters(int columns, int rows)
    {
        /// <summary>
        /// Sum of absolute frame differences per quarter.
        /// </summary>
        public readonly float[] Difference = new float[columns * rows];
        /// <summary>
        /// Sums of the current frame's luma and squared luma, for the variance.
        /// </summary>
        public readonly float[] Sum = new float[columns * rows];
        public readonly float[] Squares = new float[columns * rows];
        /// <summary>
        /// Pixels each quarter covers, zero past the picture's edge.
        /// </summary>
        public readonly int[] Count = new int[columns * rows];
        public int Columns => columns;
        public int Rows => rows;

        /// <summary>Mean difference over the span's pixels and the span's luma variance.</summary>
        public (float Difference, float Variance) Measure(int column, int row, int span)
        {
            // Adds up a span by span block of quarters, clipped to the grid.
            var (pixels, difference, sum, squares) = (0, 0f, 0f, 0f);
            for (var y = row; y < Math.Min(row + span, Rows); y++)
            {
                for (var x = column; x < Math.Min(column + span, Columns); x++)
                {
                    var index = y * Columns + x;
                    difference += Difference[index];
                    sum += Sum[index];
                    squares += Squares[index];
                    pixels += Count[index];
                }
            }

            // No pixels gives NaN, which callers treat as an empty cell.
            if (pixels == 0)
            {
                return (float.NaN, 0f);
            }

            var mean = sum / pixels;
            // Variance as mean square minus squared mean: luma of 10 and 20 gives 250 - 225 = 25.
            return (difference / pixels, (squares / pixels) - (mean * mean));
        }
    }
}
