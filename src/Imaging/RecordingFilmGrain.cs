/*
 * Produces a three-channel noise field that is rebuilt only when its size, 24 fps frame index or
 * seed changes, so that calls within one frame reuse the cached buffer. Fill seeds an xorshift
 * generator, draws Gaussian values by the Box–Muller transform, and smooths them along each row
 * and then down the columns.
 */
namespace GaldaVio.Imaging;

using System.Numerics;
using GaldaVio.Core;

/// <summary>Three-channel film grain regenerated on a deterministic 24 fps animation clock.</summary>
internal sealed class RecordingFilmGrain
{
    private RecordingFilterField? _field;
    private (int, int, long, int) _key;
    private bool _valid;

    public RecordingFilterField Resolve(int width, int height, long timestamp, RecordingPostProcessingSettings settings, CancellationToken cancellation)
    {
        var (fieldWidth, fieldHeight) = RecordingFilterField.Dimensions(width, height, 54_000f / settings.GrainSize, 2_048);
        // A timestamp of 15_000_000 ticks is 1.5 s, which gives frame 36; every timestamp within
        // the same 1/24 s maps to the same frame.
        long frame = (long)Math.Floor(timestamp / (double)TimeSpan.TicksPerSecond * 24);
        var key = (fieldWidth, fieldHeight, frame, settings.Seed);
        if (_valid && _field is not null && _key == key) return _field;
        if (_field is null || _field.Width != fieldWidth || _field.Height != fieldHeight)
            _field = new RecordingFilterField(fieldWidth, fieldHeight);
        // Clearing _valid first means a fill aborted by cancellation is never returned as cached
        // on a later call.
        _valid = false;
        Fill(_field, frame, settings.Seed, cancellation);
        _key = key;
        _valid = true;
        return _field;
    }

    private static void Fill(RecordingFilterField field, long frame, int seed, CancellationToken cancellation)
    {
        // The seed and both halves of the frame are hashed into the state; OR-ing in 1 keeps it
        // nonzero, because an all-zero xorshift state stays zero.
        uint state = (Mix((uint)seed ^ (uint)frame ^ (uint)(frame >> 32)) | 1u);
        var low = new Vector3(0.32f, 0.24f, 0.40f);
        var high = new Vector3(0.27f, 0.20f, 0.34f);
        var gain = new Vector3(0.9474f, 0.9708f, 0.9165f);
        var markov = new Vector3(0.9629f, 0.9798f, 0.9404f);
        const float cosTheta = 0.92f;
        const float sinTheta = 0.392f;
        for (int y = 0; y < field.Height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            Vector3 previous = Vector3.Zero;
            for (int x = 0; x < field.Width; x++)
            {
                var white = GaussianPair(ref state);
                var extraBlue = GaussianPair(ref state);
                var rgb = new Vector3(white.Y, extraBlue.X, extraBlue.Y);
                // All channels share white.X scaled by cosTheta plus their own value scaled by
                // sinTheta. Adding previous times low makes each row a recursive filter that
                // restarts at x = 0.
                previous = (new Vector3(white.X * cosTheta) + rgb * sinTheta) * gain + previous * low;
                field.Pixels[y * field.Width + x] = previous;
            }
        }
        // Works in place from the top down, so each row blends with the already-filtered row above
        // and the smoothing carries down the whole column.
        for (int y = 1; y < field.Height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int x = 0; x < field.Width; x++)
            {
                int i = y * field.Width + x;
                field.Pixels[i] = field.Pixels[i] * markov + field.Pixels[i - field.Width] * high;
            }
        }
    }

    private static Vector2 GaussianPair(ref uint state)
    {
        float radius = MathF.Sqrt(-2 * MathF.Log(Uniform(ref state)));
        var (sin, cos) = MathF.SinCos(2 * MathF.PI * Uniform(ref state));
        return new(radius * cos, radius * sin);
    }

    private static float Uniform(ref uint state)
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        // The top 24 bits plus 0.5, divided by 2^24, lie strictly between 0 and 1, which keeps the
        // logarithm in GaussianPair finite.
        return ((state >> 8) + 0.5f) / 16_777_216f;
    }

    private static uint Mix(uint value)
    {
        value = (value ^ (value >> 16)) * 0x7feb352d;
        value = (value ^ (value >> 15)) * 0x846ca68b;
        return value ^ (value >> 16);
    }
}
