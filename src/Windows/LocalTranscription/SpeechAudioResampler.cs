using System.Numerics;

namespace GaldaVio.Windows.LocalTranscription;

/// <summary>
/// Receives successive runs of producer-owned mono float samples. Implementations must consume the samples —
/// copy, write, or upload them before returning — because the producer reuses the same array in its next call.
/// </summary>
internal delegate void SpeechSampleSink(ReadOnlySpan<float> samples);

/// <summary>
/// Converts mono audio at any input rate to the 16 kHz the speech model consumes. The conversion is a
/// windowed-sinc filter bank of 512 fractional phases with a Blackman window, each phase normalised to unity
/// gain, and a cutoff at 0.92 of the lower of the two Nyquist frequencies. Audio already at 16 kHz passes
/// through unchanged.
/// </summary>
internal sealed class SpeechAudioResampler
{
    public const int OutputRate = 16_000;
    private const int Phases = 512;
    private const int ZeroCrossings = 16;

    private readonly int _inputRate;
    private readonly int _half;
    private readonly float[] _table;
    private float[] _input;
    private int _inputCount;
    private long _inputBase;
    private long _outputIndex;

    public SpeechAudioResampler(int inputRate)
    {
        // Any rate at or above 4 kHz is accepted; 16 kHz takes the pass-through path without
        // filtering.
        ArgumentOutOfRangeException.ThrowIfLessThan(inputRate, 4_000);
        _inputRate = inputRate;
        // For 48 kHz the cutoff is 0.5 × (1/3) × 0.92 ≈ 0.153 cycles per input sample, which gives
        // a half-width of ceil(16 / 0.307) = 53 taps.
        var cutoff = 0.5 * Math.Min(1d, (double)OutputRate / inputRate) * 0.92;
        _half = (int)Math.Ceiling(ZeroCrossings / (2d * cutoff));
        _table = BuildTable(_half, cutoff);
        _input = new float[Math.Max(8192, _half * 4)];

        // The history starts with half a filter of silence so the first output sample has a full window.
        _inputCount = _half;
        _inputBase = -_half;
    }

    /// <summary>Source frames of silence that push the filter's remaining output out.</summary>
    public int FlushFrames => _half + 1;

    public void Push(ReadOnlySpan<float> mono, SpeechSampleSink sink)
    {
        if (_inputRate == OutputRate)
        {
            sink(mono);
            return;
        }

        EnsureCapacity(_inputCount + mono.Length);
        mono.CopyTo(_input.AsSpan(_inputCount));
        _inputCount += mono.Length;

        // Output goes out in chunks of 512 samples; the sink must copy them before the span is
        // reused.
        Span<float> output = stackalloc float[Phases];
        var count = 0;
        while (true)
        {
            // Exact integer stepping: output n sits at input position n × inRate / 16000, so there
            // is no drift over long recordings.
            var position = _outputIndex * _inputRate;
            var centre = position / OutputRate;
            // Stops until enough input exists to the right of the centre to fill the whole window.
            if (centre + _half >= _inputBase + _inputCount)
            {
                break;
            }

            // Quantises the fractional position to one of 512 phases; row 512 of the table is
            // built but never selected here.
            var phase = (int)(position % OutputRate * Phases / OutputRate);
            output[count++] = Convolve(centre, phase);
            _outputIndex++;
            if (count == output.Length)
            {
                sink(output);
                count = 0;
            }
        }

        if (count > 0)
        {
            sink(output[..count]);
        }

        Compact();
    }

    private float Convolve(long centre, int phase)
    {
        var first = (int)(centre - _half + 1 - _inputBase);
        var taps = _half * 2;
        var coefficients = _table.AsSpan(phase * taps, taps);
        var samples = _input.AsSpan(first, taps);

        var width = Vector<float>.Count;
        var accumulator = Vector<float>.Zero;
        var index = 0;
        for (; index <= taps - width; index += width)
        {
            accumulator += new Vector<float>(coefficients[index..]) * new Vector<float>(samples[index..]);
        }

        var result = Vector.Sum(accumulator);
        for (; index < taps; index++)
        {
            result += coefficients[index] * samples[index];
        }

        return result;
    }

    private void Compact()
    {
        // Drops input that no later output window can reach; at most the amount held, so the
        // buffer never goes negative.
        var consumed = (int)Math.Clamp(
            _outputIndex * _inputRate / OutputRate - _half + 1 - _inputBase, 0, _inputCount);
        if (consumed <= 0)
        {
            return;
        }

        _input.AsSpan(consumed, _inputCount - consumed).CopyTo(_input);
        _inputCount -= consumed;
        _inputBase += consumed;
    }

    private void EnsureCapacity(int needed)
    {
        if (needed > _input.Length)
        {
            Array.Resize(ref _input, Math.Max(needed, _input.Length * 2));
        }
    }

    private static float[] BuildTable(int half, double cutoff)
    {
        var taps = half * 2;
        var table = new float[(Phases + 1) * taps];
        for (var phase = 0; phase <= Phases; phase++)
        {
            var fraction = phase / (double)Phases;
            var row = table.AsSpan(phase * taps, taps);
            var gain = 0d;
            for (var tap = 0; tap < taps; tap++)
            {
                var offset = tap - half + 1 - fraction;
                var x = 2d * cutoff * offset;
                var sinc = Math.Abs(x) < 1e-9 ? 1d : Math.Sin(Math.PI * x) / (Math.PI * x);
                var position = (offset / half + 1d) / 2d;
                var window = Math.Abs(offset) >= half
                    ? 0d
                    : 0.42 - 0.5 * Math.Cos(2d * Math.PI * position) + 0.08 * Math.Cos(4d * Math.PI * position);
                var coefficient = 2d * cutoff * sinc * window;
                row[tap] = (float)coefficient;
                gain += coefficient;
            }

            // Normalising each row to unity gain keeps DC level equal across phases; a near-zero
            // gain is left as it is to avoid dividing by zero.
            if (gain > 1e-9)
            {
                for (var tap = 0; tap < taps; tap++)
                {
                    row[tap] = (float)(row[tap] / gain);
                }
            }
        }

        return table;
    }
}
