/*
 * Produces a per-frame field of smooth, slightly coloured grain noise and caches the last one.
 * Resolve maps a timestamp to a 24-per-second frame index and derives a seed from it and the
 * settings seed. It then fills a noise field from integer hashes and blurs it horizontally, then
 * vertically, into the result field. The three fields are reallocated only when the grain
 * dimensions change. The cached result is returned while width, height, frame index and seed all
 * match. Sample averages four taps when the field is larger than the output.
 */
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaVio.Imaging;

internal sealed class RecordingOrganicGrain
{
    private RecordingFilterField? _noise;
    private RecordingFilterField? _horizontal;
    private RecordingFilterField? _result;
    /// <summary>
    /// _key and _valid describe what _result holds. _valid is cleared before refilling, so a
    /// cancelled fill is redone on the next call.
    /// </summary>
    private (int Width, int Height, long Frame, int Seed) _key;
    private bool _valid;

    public static (int Width, int Height) Dimensions(int width, int height, int size)
        => RecordingFilterField.Dimensions(width, height, 108000f / size, 3072);

    /// <summary>
    /// Converts 100 ns ticks to a 24-per-second frame number, rounded down. For example, 1.5 s
    /// (15,000,000 ticks) gives 1 × 24 + 5,000,000 × 24 / 10,000,000 = 36. Splitting off whole
    /// seconds keeps the × 24 product confined to the sub-second part.
    /// </summary>
    public static long FrameIndex(long timestamp)
    {
        var seconds = timestamp / TimeSpan.TicksPerSecond;
        var fraction = timestamp % TimeSpan.TicksPerSecond;
        var twentyFourth = fraction * 24 / TimeSpan.TicksPerSecond;
        var value = seconds * 24 + twentyFourth;
        // Integer division truncates toward zero, so a negative timestamp with a remainder is
        // stepped down by one: −1 tick first gives 0, then −1.
        return value - (fraction < 0 && fraction * 24 % TimeSpan.TicksPerSecond != 0 ? 1 : 0);
    }

    public RecordingFilterField Resolve(
        int width,
        int height,
        long timestamp,
        GaldaVio.Core.RecordingPostProcessingSettings settings,
        CancellationToken cancellation)
    {
        var dimensions = Dimensions(width, height, settings.GrainSize);
        var frame = FrameIndex(timestamp);
        var key = (dimensions.Width, dimensions.Height, frame, settings.Seed);
        // A hit returns the same instance that a later miss of the same size refills in place.
        if (_valid && _result is not null && _key == key)
        {
            return _result;
        }

        if (_result is null || _result.Width != dimensions.Width || _result.Height != dimensions.Height)
        {
            _noise = new RecordingFilterField(dimensions.Width, dimensions.Height);
            _horizontal = new RecordingFilterField(dimensions.Width, dimensions.Height);
            _result = new RecordingFilterField(dimensions.Width, dimensions.Height);
        }

        _valid = false;
        var seed = FrameSeed(settings.Seed, frame);
        // Each value depends only on x, y and seed, so parallel row order does not change the
        // result. Cancellation throws OperationCanceledException and leaves _valid false.
        Parallel.For(0, dimensions.Height, new ParallelOptions { CancellationToken = cancellation }, y =>
        {
            for (var x = 0; x < dimensions.Width; x++)
            {
                _noise!.Pixels[y * dimensions.Width + x] = Noise(x, y, seed);
            }
        });
        BlurAxis(_noise!, _horizontal!, true, cancellation);
        BlurAxis(_horizontal!, _result!, false, cancellation);
        _key = key;
        _valid = true;
        return _result;
    }

    /// <summary>
    /// Folds in both 32-bit halves of the frame index, so the high half of a long index also
    /// affects the seed.
    /// </summary>
    public static uint FrameSeed(int seed, long frame)
        => Mix((uint)seed ^ Mix((uint)frame) ^ Mix((uint)(frame >> 32)) ^ 0xD1B5_4A35u);

    private static Vector3 Noise(int x, int y, uint seed)
    {
        // Luminance is shared by all three channels, and a smaller independent per-channel term
        // adds colour. Clump returns 0–1, so the scaling factor lies between 0.9 and 1.1.
        var luminance = Gaussian(SpatialHash(x, y, seed));
        var color = new Vector3(
            Gaussian(SpatialHash(x + 13, y - 3, seed ^ 0x68E3_1DA4u)),
            Gaussian(SpatialHash(x + 3, y + 29, seed ^ 0xB529_7A4Du)),
            Gaussian(SpatialHash(x + 11, y + 7, seed ^ 0x1B56_C4E9u)));
        var clump = 0.9f + 0.2f * Clump(x, y, seed ^ 0x9E37_79B9u);
        return (new Vector3(luminance * 0.96f) + (color * 0.28f)) * clump;
    }

    private static float Clump(int x, int y, uint seed)
    {
        // Value noise on an 8-pixel lattice: the four surrounding lattice hashes are interpolated.
        var scaled = new Vector2(x, y) / 8f;
        var ix = (int)scaled.X;
        var iy = (int)scaled.Y;
        var local = scaled - new Vector2(ix, iy);
        // Smoothstep, 3t² − 2t³, gives zero slope at lattice points; for example, t = 0.25 becomes
        // 0.15625.
        local = local * local * (new Vector2(3) - 2 * local);
        var a = Lerp(Unit(SpatialHash(ix, iy, seed)), Unit(SpatialHash(ix + 1, iy, seed)), local.X);
        var b = Lerp(Unit(SpatialHash(ix, iy + 1, seed)), Unit(SpatialHash(ix + 1, iy + 1, seed)), local.X);
        return Lerp(a, b, local.Y);
    }

    private static void BlurAxis(
        RecordingFilterField input,
        RecordingFilterField output,
        bool horizontal,
        CancellationToken cancellation)
    {
        Parallel.For(0, input.Height, new ParallelOptions { CancellationToken = cancellation }, y =>
        {
            for (var x = 0; x < input.Width; x++)
            {
                // Neighbour indices are clamped, so a border pixel stands in for its own missing
                // neighbour.
                var left = horizontal ? y * input.Width + Math.Max(0, x - 1) : Math.Max(0, y - 1) * input.Width + x;
                var right = horizontal
                    ? y * input.Width + Math.Min(input.Width - 1, x + 1)
                    : Math.Min(input.Height - 1, y + 1) * input.Width + x;
                var center = y * input.Width + x;
                var value = input.Pixels[left] * 0.125f
                    + input.Pixels[center] * 0.75f
                    + input.Pixels[right] * 0.125f;
                // The squared weights sum to 0.125² + 0.75² + 0.125² = 0.59375. That is the factor
                // by which the two passes together shrink the standard deviation of independent
                // noise. Dividing by it once, in the vertical pass, restores roughly unit spread
                // away from the edges.
                output.Pixels[center] = value * (horizontal ? 1f : 1 / 0.59375f);
            }
        });
    }

    public static Vector3 Sample(RecordingFilterField field, float u, float v, int width, int height)
    {
        if (field.Width <= width && field.Height <= height)
        {
            return field.Sample(u, v);
        }

        // Four samples a quarter output pixel from the centre are averaged; at width 1920 the u
        // offset is 0.25 / 1920 ≈ 0.00013.
        var width0 = 0.25f / width;
        var height0 = 0.25f / height;
        return (field.Sample(u - width0, v - height0)
            + field.Sample(u + width0, v - height0)
            + field.Sample(u - width0, v + height0)
            + field.Sample(u + width0, v + height0)) * 0.25f;
    }

    private static uint SpatialHash(int x, int y, uint seed)
        => Mix((uint)(x * unchecked((int)0x8DA6_B343) ^ y * unchecked((int)0xD816_3841)) ^ seed);

    /// <summary>
    /// Sums three 10-bit fields (0–3069 in total) and centres them on 1534.5, giving a bell-shaped
    /// value between about −3 and +3.
    /// </summary>
    private static float Gaussian(uint hash)
        => ((hash & 1023u) + ((hash >> 10) & 1023u) + ((hash >> 20) & 1023u) - 1534.5f) / 512f;

    /// <summary>
    /// Uses the top 24 bits, so the result runs from 0 to 1 inclusive.
    /// </summary>
    private static float Unit(uint hash) => (hash >> 8) / 16_777_215f;
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static uint Mix(uint value)
    {
        value = (value ^ (value >> 16)) * 0x7FEB_352Du;
        value = (value ^ (value >> 15)) * 0x846C_A68Bu;
        return value ^ (value >> 16);
    }
}
