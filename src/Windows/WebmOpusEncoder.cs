using System.Buffers.Binary;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;

namespace GaldaVio.Windows;

/// <summary>Encodes the recorder's source PCM into Opus packets for WebM's audio track.</summary>
/// <remarks>
/// WebM pins every Opus regardless of the capture device's own rate to 48 kHz (the
/// CodecPrivate's sample rate is a decoder hint; samples are always 48 kHz), so device audio
/// at 44.1 kHz is resampled first, and each packet's Block Timestamp is rounded from the
/// true sample position rather than accumulating per-packet rounding.
/// </remarks>
internal sealed class WebmOpusEncoder
{
    /// <summary>Opus always decodes at 48 kHz, whatever the source rate is.</summary>
    public const int OutputSampleRate = 48000;

    /// <summary>20 ms frames: WebM allows 2.5-60 ms, and encoder lookahead becomes the pre-skip.</summary>
    private const int FrameSamples = 960;

    /// <summary>
    /// 960 samples at 48 kHz.
    /// </summary>
    public const long FrameDurationMs = 20;

    /// <summary>Conservative bound, far above anything 20 ms of stereo 64 kbit/s produces.</summary>
    private const int MaximumPacketBytes = 4000;

    private readonly RecordingAudioOutputFormat _input;
    private readonly IOpusEncoder _encoder;
    private readonly IResampler? _resampler;
    private readonly short[] _frame;
    private int _frameFill;
    private long _inputFrames;
    private long _packetIndex;
    private bool _flushed;
    private readonly byte[] _packet = new byte[MaximumPacketBytes];
    private short[] _resampled = [];

    public WebmOpusEncoder(RecordingAudioOutputFormat input)
    {
        if (input.Channels is not (1 or 2))
        {
            throw new NotSupportedException($"WebM audio supports mono or stereo, not {input.Channels} channels.");
        }

        _input = input;
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
        _encoder = OpusCodecFactory.CreateEncoder(OutputSampleRate, input.Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        // 64 kbit/s per channel: 64000 for mono, 128000 for stereo.
        _encoder.Bitrate = input.Channels * 64000;
        _encoder.Complexity = 10;
        if (input.SampleRate != OutputSampleRate)
        {
            _resampler = ResamplerFactory.CreateResampler(input.Channels, input.SampleRate, OutputSampleRate, 8);
            // Drops the filter's leading zero output so resampled audio lines up with its input;
            // Flush drains the held-back tail.
            _resampler.SkipZeroes();
        }

        // Interleaved, so 960 × channels: 1920 shorts for stereo.
        _frame = new short[FrameSamples * input.Channels];
        PreSkip = _encoder.Lookahead;
    }

    public int Channels => _input.Channels;

    /// <summary>Samples (48 kHz) that must be discarded from the decoded start of the track.</summary>
    public int PreSkip { get; }

    /// <summary>The 19-byte RFC 7845 identification header for the Matroska CodecPrivate.</summary>
    public byte[] OpusHead()
    {
        var head = new byte[19];
        "OpusHead"u8.CopyTo(head);
        head[8] = 1; // Version
        head[9] = (byte)_input.Channels;
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), (ushort)PreSkip);
        // The original rate is informational only; decoders always produce 48 kHz.
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), (uint)_input.SampleRate);
        return head;
    }

    /// <summary>Delivers each packet as (48 kHz timestamp ms, payload).</summary>
    public void Write(RecordingAudioChunk chunk, Action<long, byte[]> packet)
    {
        // Write after Flush throws, while a repeated Flush does nothing.
        if (_flushed)
        {
            throw new InvalidOperationException("The Opus encoder has already been flushed.");
        }

        var bytesPerFrame = _input.BlockAlign;
        // A trailing partial frame in the chunk is ignored.
        var totalFrames = chunk.Pcm16.Length / bytesPerFrame;
        // Stamp by the source sample position: WASAPI timestamps are 100 ns.
        var expected = chunk.SampleTime100Nanoseconds <= 0
            ? 0
            : (chunk.SampleTime100Nanoseconds * _input.SampleRate + 9_999_999) / 10_000_000;
        var skip = 0;
        // The expected source frame is rounded up from 100 ns ticks. For example, 0.5 s (5,000,000
        // ticks) at 44.1 kHz is frame 22,050. A gap past what was already consumed is filled with
        // silence. An overlap drops the chunk's leading frames that are already covered.
        if (expected > _inputFrames)
        {
            // A gap beyond int.MaxValue frames throws OverflowException.
            AppendSilence(checked((int)(expected - _inputFrames)), packet);
        }
        else if (expected < _inputFrames)
        {
            skip = (int)Math.Min(totalFrames, _inputFrames - expected);
        }

        if (skip >= totalFrames)
        {
            return;
        }

        var source = new short[(totalFrames - skip) * _input.Channels];
        for (var i = 0; i < source.Length; i++)
        {
            // Each sample is read as two bytes, starting after the skipped frames.
            source[i] = BinaryPrimitives.ReadInt16LittleEndian(chunk.Pcm16.AsSpan(skip * bytesPerFrame + i * 2, 2));
        }

        AppendInput(source, packet);
    }

    public void Flush(Action<long, byte[]> packet)
    {
        if (_flushed)
        {
            return;
        }

        // Flush order matters. First the resampler's latency in zero input pushes out its buffered
        // tail. Then PreSkip zeros at 48 kHz push the last real audio through the encoder
        // lookahead. Then the partial frame is padded.
        if (_resampler is not null)
        {
            AppendInput(new short[_resampler.InputLatency * _input.Channels], packet);
        }

        AppendOutput(new short[PreSkip * _input.Channels], packet);
        if (_frameFill > 0)
        {
            // Zero-pad the final frame to 20 ms.
            Array.Clear(_frame, _frameFill, _frame.Length - _frameFill);
            _frameFill = _frame.Length;
            EncodeFrame(packet);
        }

        _flushed = true;
    }

    private void AppendSilence(int frames, Action<long, byte[]> packet)
    {
        while (frames > 0)
        {
            // Silence is allocated at most 48000 source frames at a time, so a long gap never
            // needs one huge array.
            var chunk = Math.Min(frames, OutputSampleRate);
            AppendInput(new short[chunk * _input.Channels], packet);
            frames -= chunk;
        }
    }

    private void AppendInput(short[] samples, Action<long, byte[]> packet)
    {
        // Counts source-rate frames, including silence and flush padding, for comparison with the
        // expected position in Write.
        _inputFrames += samples.Length / _input.Channels;
        if (_resampler is null)
        {
            AppendOutput(samples, packet);
            return;
        }

        var channels = _input.Channels;
        var read0 = 0;
        var remaining = samples.Length / channels;
        // Estimated output plus 256 frames of slack: 441 input frames at 44.1 kHz give 736. The
        // buffer only ever grows.
        var output48Frames = (int)((long)remaining * OutputSampleRate / _input.SampleRate) + 256;
        if (_resampled.Length < output48Frames * channels)
        {
            _resampled = new short[output48Frames * channels];
        }

        while (remaining > 0)
        {
            var read = remaining;
            var written = _resampled.Length / channels;
            _resampler.ProcessInterleaved(
                samples.AsSpan(read0 * channels, remaining * channels),
                ref read,
                _resampled.AsSpan(),
                ref written);
            if (written > 0)
            {
                AppendOutput(_resampled.AsSpan(0, written * channels), packet);
            }

            // When nothing was consumed or produced, the loop stops instead of spinning.
            if (read == 0 && written == 0)
            {
                break; // FIR latency still pending; flushed at the end.
            }

            read0 += read;
            remaining -= read;
        }
    }

    private void AppendOutput(ReadOnlySpan<short> samples, Action<long, byte[]> packet)
    {
        while (!samples.IsEmpty)
        {
            var count = Math.Min(samples.Length, _frame.Length - _frameFill);
            samples[..count].CopyTo(_frame.AsSpan(_frameFill));
            _frameFill += count;
            samples = samples[count..];
            if (_frameFill == _frame.Length)
            {
                EncodeFrame(packet);
            }
        }
    }

    private void EncodeFrame(Action<long, byte[]> packet)
    {
        var count = _encoder.Encode(_frame, FrameSamples, _packet, _packet.Length);
        if (count <= 0)
        {
            throw new InvalidOperationException($"The Opus encoder failed ({count}).");
        }

        // Every packet holds exactly 960 samples at 48 kHz, so packet index times 20 ms is exact:
        // packet 150 is stamped 3000 ms. The payload is copied because the next frame reuses
        // _packet.
        packet(_packetIndex * FrameDurationMs, _packet.AsSpan(0, count).ToArray());
        _packetIndex++;
        _frameFill = 0;
    }
}
