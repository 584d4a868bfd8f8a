/*
 * Decodes the first audio track of a recording file with Media Foundation and returns it as 16 kHz
 * mono samples in a SpeechAudioBuffer whose timeline starts at the requested start. CreateReader
 * opens the file and asks the decoder for 16-bit interleaved PCM at the track's own rate and
 * channel count. DecodeSession then reads blocks in order, places each block by its timestamp,
 * fills gaps with silence and averages the channels to mono floats. It pushes these floats through
 * a SpeechAudioResampler whose sink appends to the buffer. MFStartup and MFShutdown bracket the
 * whole decode, and the reader is disposed before shutdown runs.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows.LocalTranscription;

/// <summary>
/// Decodes the audio track of a recording with Windows Media Foundation, mixes it to mono and hands it to
/// the resampler that produces the 16 kHz samples the transcription consumes.
/// </summary>
internal static class SpeechAudioExtractor
{
    /// <summary>
    /// Safety valve for the read loop: this many consecutive reads that return neither a sample nor end of
    /// stream stop the loop, so a stuck stream cannot spin forever.
    /// </summary>
    private const int MaximumSamplesWithoutProgress = 200_000;

    public const string NoAudioMessage =
        "This recording has no audio track, so there is nothing to transcribe. Record with the microphone or system audio on, or import an SRT/VTT file.";

    /// <summary>
    /// Decodes the recording's audio between <paramref name="start100Nanoseconds"/> and
    /// <paramref name="end100NanosecondsExclusive"/> (negative for "through the end"). The result begins at
    /// <paramref name="start100Nanoseconds"/> (negative clamps to zero). <paramref name="progressSourceTime"/>
    /// reports the source position of the audio decoded so far (roughly once a second of audio).
    /// </summary>
    public static SpeechAudioBuffer Extract(
        string path,
        long start100Nanoseconds,
        long end100NanosecondsExclusive,
        Action<long>? progressSourceTime,
        CancellationToken cancellation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The recording file was not found.", path);
        }

        // The clamped start sets both the buffer's origin and the seek target, so a negative
        // request decodes from zero.
        start100Nanoseconds = Math.Max(0, start100Nanoseconds);

        // Declared with using var, so it is disposed at method exit, after the finally block has
        // already called MFShutdown.
        using var apartment = new RoApartmentScope();
        // Startup sits outside the try, so MFShutdown is only paired with a startup that
        // succeeded.
        MediaFactory.MFStartup(false).CheckError();
        try
        {
            // The reader is created before the using block because of the out parameters; if
            // configuration fails, CreateReader disposes the reader itself.
            var reader = CreateReader(path, out var sampleRate, out var channels);
            using (reader)
            {
                var buffer = new SpeechAudioBuffer(start100Nanoseconds);
                try
                {
                    var session = new DecodeSession(reader, buffer, sampleRate, channels,
                        start100Nanoseconds, end100NanosecondsExclusive);
                    session.Run(progressSourceTime, cancellation);
                    return buffer;
                }
                catch
                {
                    // The buffer belongs to the caller only on success; on any failure, including
                    // cancellation, it is disposed here.
                    buffer.Dispose();
                    throw;
                }
            }
        }
        finally
        {
            MediaFactory.MFShutdown();
        }
    }

    private static IMFSourceReader CreateReader(string path, out int sampleRate, out int channels)
    {
        var reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
        try
        {
            IMFMediaType native;
            try
            {
                // A file without an audio stream fails with the invalid-stream-number HRESULT,
                // which becomes the user-facing NoAudioMessage; other failures propagate
                // unchanged.
                native = reader.GetNativeMediaType(SourceReaderIndex.FirstAudioStream, 0);
            }
            catch (SharpGen.Runtime.SharpGenException exception)
                when (exception.HResult == ResultCode.Invalidstreamnumber.Code)
            {
                throw new NotSupportedException(NoAudioMessage, exception);
            }

            using (native)
            {
                // Checked casts throw OverflowException rather than wrap if an attribute exceeds
                // int.MaxValue.
                sampleRate = checked((int)native.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond));
                channels = checked((int)native.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels));
            }

            // Accepts 8 kHz to 384 kHz and one to eight channels, which also stays above the
            // resampler's 4 kHz minimum.
            if (sampleRate is < 8_000 or > 384_000 || channels is < 1 or > 8)
            {
                throw new NotSupportedException(
                    $"The recording's audio format is not supported for transcription ({sampleRate} Hz, {channels} channel(s)).");
            }

            reader.SetStreamSelection(SourceReaderIndex.FirstVideoStream, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstAudioStream, true);

            // Bytes per interleaved frame; for example stereo gives 4, and at 48000 Hz the average
            // byte rate is 192000.
            var blockAlign = channels * sizeof(short);
            var wanted = MediaFactory.MFCreateMediaType();
            try
            {
                wanted.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                wanted.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                wanted.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, checked((uint)sampleRate));
                wanted.Set(MediaTypeAttributeKeys.AudioNumChannels, checked((uint)channels));
                wanted.Set(MediaTypeAttributeKeys.AudioBitsPerSample, sizeof(short) * 8u);
                wanted.Set(MediaTypeAttributeKeys.AudioBlockAlignment, checked((uint)blockAlign));
                wanted.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, checked((uint)(blockAlign * sampleRate)));
                wanted.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
                // The requested type keeps the native rate and channel count, so the decoder only
                // converts to PCM and all rate conversion is left to SpeechAudioResampler.
                reader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, wanted);
            }
            finally
            {
                wanted.Dispose();
            }

            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Holds the position state for a single decode pass: _writtenFrames counts source-rate frames
    /// already sent to the resampler, measured from _start.
    /// </summary>
    private sealed class DecodeSession(
        IMFSourceReader reader,
        SpeechAudioBuffer buffer,
        int sampleRate,
        int channels,
        long start,
        long end)
    {
        private readonly IMFSourceReader _reader = reader;
        private readonly SpeechAudioBuffer _buffer = buffer;
        private readonly SpeechAudioResampler _resampler = new(sampleRate);
        /// <summary>
        /// The resampler's 16 kHz output is appended straight into the buffer through this
        /// method-group delegate.
        /// </summary>
        private readonly SpeechSampleSink _sink = buffer.Append;
        private readonly int _sampleRate = sampleRate;
        private readonly int _channels = channels;
        private readonly long _start = start;
        /// <summary>
        /// A limit in source frames relative to the start; for start 1 s and end 3 s at 48000 Hz it
        /// is TimeToFrames(20_000_000, 48000) = 96000. An end at or before the start means no
        /// limit.
        /// </summary>
        private readonly long _endFrame = end > start ? TimeToFrames(end - start, sampleRate) : long.MaxValue;
        private long _writtenFrames;                 // source frames fed to the resampler so far
        private float[] _mono = new float[4096];     // one read block → mono float, reused

        public void Run(Action<long>? progress, CancellationToken cancellation)
        {
            if (_start > 0)
            {
                _reader.SetCurrentPosition(_start);
            }

            var emptyReads = 0;
            var lastReported = 0L;
            // The loop ends when the range is filled, when the empty-read cap is reached, or when
            // it breaks on end of stream.
            while (_writtenFrames < _endFrame && emptyReads < MaximumSamplesWithoutProgress)
            {
                cancellation.ThrowIfCancellationRequested();

                var sample = _reader.ReadSample(
                    SourceReaderIndex.FirstAudioStream,
                    SourceReaderControlFlag.None,
                    out _,
                    out var flags,
                    out var timestamp);
                try
                {
                    if (((int)flags & (int)SourceReaderFlag.Error) != 0)
                    {
                        throw new InvalidOperationException(
                            "Windows Media Foundation reported an audio decode error while reading the recording for transcription.");
                    }

                    if (sample is null)
                    {
                        // No sample and no end of stream is a gap or a stream tick; the cap on such reads
                        // keeps a stream stuck in that state from looping forever.
                        if (((int)flags & (int)SourceReaderFlag.EndOfStream) != 0)
                        {
                            break;
                        }

                        emptyReads++;
                        continue;
                    }

                    // A real sample resets the counter, so the cap only counts consecutive empty
                    // reads.
                    emptyReads = 0;
                    using var mediaBuffer = sample.ConvertToContiguousBuffer();
                    PlaceBlock(mediaBuffer, timestamp);

                    // Reports about once per second of source audio; after 48000 frames at 48 kHz
                    // it passes _start + 10_000_000.
                    if (progress is not null && _writtenFrames - lastReported >= _sampleRate)
                    {
                        lastReported = _writtenFrames;
                        progress(_start + _writtenFrames * 10_000_000L / _sampleRate);
                    }
                }
                finally
                {
                    // The sample is released even when the error check or PlaceBlock throws.
                    sample?.Dispose();
                }
            }

            Finish();
        }

        private void PlaceBlock(IMFMediaBuffer mediaBuffer, long timestamp)
        {
            mediaBuffer.Lock(out var pointer, out _, out var currentLength);
            try
            {
                // A partial trailing frame is ignored by the integer division.
                var frames = currentLength / (_channels * sizeof(short));
                if (frames <= 0)
                {
                    return;
                }

                // Block position in frames relative to _start; after a seek it can be negative
                // when the decoder starts slightly before the target.
                var blockStart = TimeToFrames(timestamp - _start, _sampleRate);
                // Gaps up to 10 ms (480 frames at 48 kHz) are tolerated without padding, and the
                // padding never extends past _endFrame.
                if (blockStart > _writtenFrames + _sampleRate / 100)
                {
                    // MF jumped ahead: keep the timeline honest by padding the hole with silence.
                    FeedSilence(Math.Min(blockStart, _endFrame) - _writtenFrames);
                }

                // Skips frames that lie before the current write position. For example, with
                // _writtenFrames 0, blockStart -1000 and 4800 frames, it skips 1000 frames and
                // feeds up to 3800.
                var frameOffset = (int)Math.Clamp(_writtenFrames - blockStart, 0, frames);
                var frameCount = (int)Math.Clamp(
                    Math.Min(frames - frameOffset, _endFrame - _writtenFrames), 0, frames);
                if (frameCount <= 0)
                {
                    return;
                }

                unsafe
                {
                    // The byte offset is the frame offset times channels times two bytes, so the
                    // slice always begins on a frame boundary.
                    var pcm = new ReadOnlySpan<byte>(
                        (pointer + frameOffset * _channels * sizeof(short)).ToPointer(),
                        frameCount * _channels * sizeof(short));
                    FeedPcm(pcm, frameCount);
                }
            }
            finally
            {
                mediaBuffer.Unlock();
            }
        }

        private void FeedPcm(ReadOnlySpan<byte> pcm, int frames)
        {
            // The mono scratch array only grows, and it is reused across blocks.
            if (_mono.Length < frames)
            {
                _mono = new float[frames];
            }

            // Dividing by 32768 and by the channel count averages the channels into [-1, 1); a
            // stereo frame of 16384 and 16384 gives 32768 × scale = 0.5.
            var scale = 1f / (short.MaxValue + 1f) / _channels;
            var samples = MemoryMarshal.Cast<byte, short>(pcm);
            for (var frame = 0; frame < frames; frame++)
            {
                // An int sum cannot overflow, because eight channels of ±32768 stay far inside its
                // range.
                var sum = 0;
                var offset = frame * _channels;
                for (var channel = 0; channel < _channels; channel++)
                {
                    // PCM is little-endian; normalise once so the loop stays endian-agnostic elsewhere.
                    sum += BitConverter.IsLittleEndian
                        ? samples[offset + channel]
                        : System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(samples[offset + channel]);
                }

                _mono[frame] = sum * scale;
            }

            // The resampler may call the sink several times per push; the sink has to copy the
            // data because _mono is overwritten on the next block.
            _resampler.Push(_mono.AsSpan(0, frames), _sink);
            _writtenFrames += frames;
        }

        private void FeedSilence(long frames)
        {
            var zeros = new float[4096];
            while (frames > 0)
            {
                var take = (int)Math.Min(frames, zeros.Length);
                _resampler.Push(zeros.AsSpan(0, take), _sink);
                _writtenFrames += take;
                frames -= take;
            }
        }

        private void Finish()
        {
            // If no frames were written, the reads reached end of stream, hit the empty-read cap
            // or produced nothing inside the range.
            if (_writtenFrames == 0)
            {
                throw new NotSupportedException(
                    "The recording's audio track has no samples in the selected range, so there is nothing to transcribe.");
            }

            // The length is taken before the filter's tail is flushed, and the buffer is cut back to it afterwards.
            var samples = _writtenFrames * SpeechAudioResampler.OutputRate / _sampleRate;
            // At 48 kHz, 48000 written frames give 16000 output samples, and the flush tail beyond
            // that is removed by Truncate.
            FeedSilence(_resampler.FlushFrames);
            _buffer.Truncate(samples);
        }
    }

    /// <summary>
    /// The product is computed in decimal so long inputs cannot overflow, and Floor rounds negative
    /// times down; for example, 1 s at 44100 Hz gives 44100 frames.
    /// </summary>
    private static long TimeToFrames(long time100Nanoseconds, int sampleRate)
        => (long)Math.Floor(time100Nanoseconds * (decimal)sampleRate / 10_000_000m);
}
