namespace GaldaVio.Windows.LocalTranscription;

/// <summary>
/// The 16 kHz mono float audio the speech model reads, kept in fixed-size blocks so hours of audio
/// need no single huge array. Sample 0 sits at <c>start100Nanoseconds</c> on the recording's
/// timeline.
/// </summary>
internal sealed class SpeechAudioBuffer : IDisposable
{
    public const int SampleRate = SpeechAudioResampler.OutputRate;

    /// <summary>One minute of audio per block.</summary>
    private const int BlockSamples = 60 * SampleRate;

    private readonly List<float[]> _blocks = [];
    private readonly long _start100Nanoseconds;
    private bool _disposed;

    public SpeechAudioBuffer(long start100Nanoseconds)
    {
        _start100Nanoseconds = start100Nanoseconds;
    }

    public long SampleCount { get; private set; }

    public long Duration100Nanoseconds => SampleCount * TimeSpan.TicksPerSecond / SampleRate;

    /// <summary>Copies the samples in; matches <see cref="SpeechSampleSink"/>.</summary>
    public void Append(ReadOnlySpan<float> samples)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        while (!samples.IsEmpty)
        {
            var offsetInBlock = (int)(SampleCount % BlockSamples);
            if (offsetInBlock == 0 && _blocks.Count * (long)BlockSamples == SampleCount)
            {
                _blocks.Add(new float[BlockSamples]);
            }

            var take = Math.Min(samples.Length, BlockSamples - offsetInBlock);
            samples[..take].CopyTo(_blocks[^1].AsSpan(offsetInBlock, take));
            SampleCount += take;
            samples = samples[take..];
        }
    }

    /// <summary>Drops every sample from <paramref name="sampleCount"/> on; a longer count is ignored.</summary>
    public void Truncate(long sampleCount)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (sampleCount < 0 || sampleCount >= SampleCount) return;
        var blocks = (int)((sampleCount + BlockSamples - 1) / BlockSamples);
        _blocks.RemoveRange(blocks, _blocks.Count - blocks);
        SampleCount = sampleCount;
        var offsetInBlock = (int)(sampleCount % BlockSamples);
        if (offsetInBlock != 0)
        {
            // Cleared so a later Append continues on a clean tail.
            Array.Clear(_blocks[^1], offsetInBlock, BlockSamples - offsetInBlock);
        }
    }

    /// <summary>A copy of <paramref name="count"/> samples from <paramref name="offset"/>, cut at the end.</summary>
    public float[] Read(long offset, int count)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        var available = (int)Math.Clamp(SampleCount - offset, 0, count);
        var result = new float[available];
        var written = 0;
        while (written < available)
        {
            var position = offset + written;
            var block = _blocks[(int)(position / BlockSamples)];
            var offsetInBlock = (int)(position % BlockSamples);
            var take = Math.Min(available - written, BlockSamples - offsetInBlock);
            block.AsSpan(offsetInBlock, take).CopyTo(result.AsSpan(written, take));
            written += take;
        }

        return result;
    }

    /// <summary>Recording time of a sample: 16,000 samples after the start is one second later.</summary>
    public long SampleToTime(long offset) =>
        _start100Nanoseconds + offset * TimeSpan.TicksPerSecond / SampleRate;

    /// <summary>Root mean square level; 0 for no samples.</summary>
    public static double Rms(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty) return 0;
        double sum = 0;
        foreach (var sample in samples)
        {
            sum += (double)sample * sample;
        }

        return Math.Sqrt(sum / samples.Length);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _blocks.Clear();
        SampleCount = 0;
    }
}
