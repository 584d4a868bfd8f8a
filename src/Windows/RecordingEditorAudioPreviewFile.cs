/*
 * Renders the edited audio as a 16-bit PCM WAV file. Build checks whether any edit needs a file
 * and picks the decode source. It opens a Media Foundation source reader through
 * TryCreateAudioReader and maps the trimmed video clips to retained sample ranges. It then sizes
 * the output for the whole media duration, writes the header, and hands each retained run of the
 * edge envelope to WriteRetainedRun. That method seeks, decodes, applies gain through
 * ApplyEnvelopeInPlace and writes each frame at the offset of its project sample index. Media
 * Foundation is started before the reader is created and shut down after it is disposed.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>Builds a bounded WAV preview that applies persisted audio edits.</summary>
internal static class RecordingEditorAudioPreviewFile
{
    /// <summary>
    /// Size of the header written by WriteWaveHeader, and therefore the file offset of project
    /// sample zero.
    /// </summary>
    private const int WavHeaderBytes = 44;
    /// <summary>
    /// Caps the number of ReadSample calls (not frames) per retained run, so a reader that never
    /// reaches the run end or end of stream cannot loop forever.
    /// </summary>
    private const int MaximumDecodeSamplesPerRun = 1_000_000;
    /// <summary>
    /// Requested from the decoder and written to the header; ApplyEnvelopeInPlace reads each
    /// channel as a 2-byte little-endian value, so changing this alone would break the gain math.
    /// </summary>
    private const uint BitsPerSample = 16;

    /// <summary>
    /// Returns the full path of the written WAV, or null when no edit needs a file, audio is
    /// excluded, the source has no audio stream, or no clip survives the trim.
    /// NotSupportedException from the format check or the size check leaves this method; only the
    /// cleanup step swallows it.
    /// </summary>
    public static string? Build(
        RecordingEditState state,
        string outputPath,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        cancellation.ThrowIfCancellationRequested();
        var audio = state.Audio.Normalize();
        var voiceCleanup = audio.VoiceCleanup != RecordingVoiceCleanupLevel.Off;
        if (!NeedsFile(audio) || !state.IncludeAudio) return null;
        var decodeSource = state.Source.FilePath;
        // Cleanup and stem mixing produce a separate audio file; when that step returns null or
        // throws NotSupportedException, the original recording is decoded instead and the
        // remaining edits still apply.
        if (voiceCleanup || audio.HasStemMix)
        {
            try
            {
                decodeSource = RecordingVoiceCleanup.EnsureAudio(state.Source.FilePath, audio, cancellation, null)
                    ?? state.Source.FilePath;
            }
            catch (NotSupportedException)
            {
                decodeSource = state.Source.FilePath;
            }
        }

        using var apartment = new RoApartmentScope();
        // The reader and output stream are using-declarations inside the try block, so both are
        // disposed before MFShutdown runs in finally.
        var mediaFoundation = MediaFactory.MFStartup(false);
        mediaFoundation.CheckError();
        try
        {
            using var reader = TryCreateAudioReader(decodeSource, out var selectedFormat);
            if (reader is null || selectedFormat is null) return null;
            var expectedFormat = selectedFormat.Value;
            // Clamped to at least one tick so trim normalization and frame sizing do not work from
            // a zero or negative duration.
            var mediaDuration = Math.Max(1L, state.Source.Duration100Nanoseconds);
            var trim = state.Trim.Normalize(mediaDuration);
            // Each clip is intersected with the trim window, empty intersections are dropped, and
            // the rest are sorted and converted to frame indices by rounding up. For example, a
            // clip from 0.5 s to 2 s at 48 kHz becomes frames 24,000 to 96,000.
            var retainedRanges = state.VideoClips
                .Select(clip => new RecordingVideoClip(clip.Id,
                    Math.Max(clip.Start100Nanoseconds, trim.Start100Nanoseconds),
                    Math.Min(clip.End100NanosecondsExclusive, trim.End100NanosecondsExclusive)))
                .Where(clip => clip.End100NanosecondsExclusive > clip.Start100Nanoseconds)
                .OrderBy(clip => clip.Start100Nanoseconds)
                .Select(clip => new RecordingAudioRetainedSampleRange(
                    TimeToFramesCeiling(clip.Start100Nanoseconds, expectedFormat.SampleRate),
                    TimeToFramesCeiling(clip.End100NanosecondsExclusive, expectedFormat.SampleRate)))
                .ToArray();
            if (retainedRanges.Length == 0) return null;
            // The file spans the whole source duration, not just the retained audio, so each
            // written frame keeps its original timeline position.
            var frameCount = TimeToFramesCeiling(mediaDuration, expectedFormat.SampleRate);
            var dataByteCount = checked(frameCount * expectedFormat.BlockAlign);
            // The RIFF size field stores 36 plus the data length in 32 bits, so a larger data
            // length cannot be described.
            if (dataByteCount > uint.MaxValue - 36L)
                throw new NotSupportedException("The edited-audio preview exceeds the WAV size supported by this build.");
            var envelope = RecordingAudioEdgeEnvelope.Create(
                expectedFormat.SampleRate,
                frameCount,
                retainedRanges,
                audio.EdgeFadeDuration);
            var fullPath = Path.GetFullPath(outputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)
                ?? throw new InvalidOperationException("Audio preview path has no parent directory."));
            using var output = new FileStream(
                fullPath,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.Read,
                bufferSize: 1 << 16,
                FileOptions.SequentialScan);
            WriteWaveHeader(output, expectedFormat, checked((uint)dataByteCount));
            // Extending the file to its final length up front lets each run be written at a
            // computed offset. It also keeps the declared data length true for spans that no run
            // writes.
            output.SetLength(checked(WavHeaderBytes + dataByteCount));
            // Runs come from the envelope rather than directly from retainedRanges; cancellation
            // is checked between runs and again before each read.
            foreach (var runRange in envelope.RetainedRuns)
            {
                cancellation.ThrowIfCancellationRequested();
                WriteRetainedRun(reader, output, expectedFormat, envelope, audio, runRange, cancellation);
            }
            // Pushes buffered bytes to the operating system without forcing them to disk.
            output.Flush(flushToDisk: false);
            return fullPath;
        }
        finally
        {
            MediaFactory.MFShutdown();
        }
    }

    /// <summary>
    /// Decodes one run and writes it in place. A seek can land before the run start, so earlier
    /// buffers are skipped by their computed start frame, and the first buffer past the run end
    /// stops the loop.
    /// </summary>
    private static void WriteRetainedRun(
        IMFSourceReader reader,
        FileStream output,
        RecordingAudioOutputFormat format,
        RecordingAudioEdgeEnvelope envelope,
        RecordingAudioEditSettings audio,
        RecordingAudioRetainedSampleRun runRange,
        CancellationToken cancellation)
    {
        // FramesToTime truncates, so the seek time is at or before the run's first frame.
        var startTime = FramesToTime(runRange.StartSampleIndex, format.SampleRate);
        var endTime = FramesToTime(runRange.EndSampleIndexExclusive, format.SampleRate);
        reader.SetCurrentPosition(Math.Max(0L, startTime));
        var decodedSamples = 0;
        while (decodedSamples++ < MaximumDecodeSamplesPerRun)
        {
            cancellation.ThrowIfCancellationRequested();
            using var sample = reader.ReadSample(
                SourceReaderIndex.FirstAudioStream,
                SourceReaderControlFlag.None,
                out _,
                out var flags,
                out var streamTime);
            // A decode error aborts the whole preview rather than leaving a gap.
            if (((int)flags & (int)SourceReaderFlag.Error) != 0)
                throw new InvalidOperationException("Windows Media Foundation reported an audio decode error while building the edited preview.");
            // && binds tighter than ||, so a native type change always throws, while a current
            // type change throws only if the reader no longer delivers the expected PCM layout.
            if (((int)flags & (int)SourceReaderFlag.NativeMediaTypeChanged) != 0
                || ((int)flags & (int)SourceReaderFlag.CurrentMediaTypeChanged) != 0
                    && !CurrentAudioTypeMatches(reader, format))
            {
                throw new InvalidOperationException("The decoded audio format changed while building the edited preview.");
            }
            if (sample is null)
            {
                // A null sample without the end-of-stream flag is read past.
                if (((int)flags & (int)SourceReaderFlag.EndOfStream) != 0) break;
                continue;
            }
            using var decodedBuffer = sample.ConvertToContiguousBuffer();
            var frame = CopyBuffer(decodedBuffer);
            // Empty buffers and buffers that do not hold a whole number of frames are dropped
            // rather than partly written.
            if (frame.Length == 0 || frame.Length % format.BlockAlign != 0) continue;
            var frameCount = frame.Length / format.BlockAlign;
            // Converts the 100 ns stream time to a frame index, rounding half away from zero;
            // 10,000,000 ticks at 48 kHz gives frame 48,000.
            var decodedStart = streamTime <= 0 ? 0L : (long)Math.Round((decimal)streamTime * format.SampleRate / 10_000_000m, MidpointRounding.AwayFromZero);
            if (checked(decodedStart + frameCount) <= runRange.StartSampleIndex) continue;
            // Stops when either the frame index or the raw stream time reaches the run end.
            if (decodedStart >= runRange.EndSampleIndexExclusive || streamTime >= endTime) break;
            // Clamps the run bounds into this buffer. For example, run start 48,000, buffer start
            // 47,000 and 2,048 frames give overlapStart 1,000 and overlapEnd at most 2,048.
            var overlapStart = checked((int)Math.Clamp(runRange.StartSampleIndex - decodedStart, 0, frameCount));
            var overlapEnd = checked((int)Math.Clamp(runRange.EndSampleIndexExclusive - decodedStart, 0, frameCount));
            if (overlapEnd <= overlapStart) continue;
            var overlapFrames = overlapEnd - overlapStart;
            var pcm = frame.AsSpan(
                checked(overlapStart * format.BlockAlign),
                checked(overlapFrames * format.BlockAlign));
            // Gain is looked up by project sample index, so fades and part gains line up with the
            // timeline rather than with buffer boundaries.
            ApplyEnvelopeInPlace(pcm, overlapFrames, format, envelope, audio, checked(decodedStart + overlapStart));
            var outputSampleIndex = checked(decodedStart + overlapStart);
            // The position is absolute, so a buffer decoded twice overwrites the same bytes.
            output.Position = checked(WavHeaderBytes + outputSampleIndex * format.BlockAlign);
            output.Write(pcm);
        }
    }

    /// <summary>
    /// Scales each 16-bit frame by the envelope gain times, when parts exist, the part gain at that
    /// frame's time.
    /// </summary>
    private static void ApplyEnvelopeInPlace(
        Span<byte> pcm,
        int frameCount,
        RecordingAudioOutputFormat format,
        RecordingAudioEdgeEnvelope envelope,
        RecordingAudioEditSettings audio,
        long firstProjectSampleIndex)
    {
        for (var frame = 0; frame < frameCount; frame++)
        {
            var sampleIndex = checked(firstProjectSampleIndex + frame);
            var gain = envelope.GainAt(sampleIndex) *
                (audio.HasParts ? audio.PartGainAt(FramesToTime(sampleIndex, format.SampleRate)) : 1f);
            // Near-unity gain skips the per-channel read and write.
            if (Math.Abs(gain - 1f) < 0.000001f) continue;
            var bytes = checked(frame * format.BlockAlign);
            for (var channel = 0; channel < format.Channels; channel++)
            {
                var offset = checked(bytes + channel * sizeof(short));
                var sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(offset, sizeof(short)));
                // Gain is clamped to 0..4 and the product saturates to the 16-bit range; a sample
                // of 20,000 at gain 2 gives 40,000, stored as 32,767.
                var applied = (short)Math.Clamp(
                    Math.Round(sample * Math.Clamp(gain, 0f, 4f), MidpointRounding.AwayFromZero),
                    short.MinValue,
                    short.MaxValue);
                BinaryPrimitives.WriteInt16LittleEndian(pcm.Slice(offset, sizeof(short)), applied);
            }
        }
    }

    /// <summary>
    /// When this is false Build returns null, so decoding happens only for fades, voice cleanup,
    /// stem mix or part gains.
    /// </summary>
    public static bool NeedsFile(RecordingAudioEditSettings audio) =>
        audio.EdgeFadeMilliseconds > 0 ||
        audio.VoiceCleanup != RecordingVoiceCleanupLevel.Off ||
        audio.HasStemMix ||
        audio.HasParts;

    /// <summary>
    /// Returns null when the source has no audio stream; otherwise the caller owns the reader.
    /// audioFormat is set only on success, and on any exception the reader is disposed before the
    /// exception propagates.
    /// </summary>
    internal static IMFSourceReader? TryCreateAudioReader(
        string path,
        out RecordingAudioOutputFormat? audioFormat)
    {
        audioFormat = null;
        var reader = MediaFactory.MFCreateSourceReaderFromURL(path, null);
        try
        {
            IMFMediaType? nativeMediaType;
            try
            {
                nativeMediaType = reader.GetNativeMediaType(SourceReaderIndex.FirstAudioStream, 0);
            }
            catch (SharpGenException exception) when (exception.HResult == ResultCode.Invalidstreamnumber.Code)
            {
                reader.Dispose();
                return null;
            }
            using var nativeType = nativeMediaType;
            if (nativeType is null)
            {
                reader.Dispose();
                return null;
            }
            var sampleRate = checked((int)nativeType.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond));
            var channels = checked((int)nativeType.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels));
            // Only 44.1 or 48 kHz with one or two channels is accepted; the catch below disposes
            // the reader before this exception leaves.
            if (sampleRate is not 44_100 and not 48_000 ||
                channels is not (1 or 2))
            {
                throw new NotSupportedException(
                    $"The recording audio format is not supported for edited preview ({sampleRate} Hz, {channels} channel(s)).");
            }

            // Deselects every stream and then reselects the first audio stream, so ReadSample
            // delivers only audio.
            reader.SetStreamSelection(SourceReaderIndex.AllStreams, false);
            reader.SetStreamSelection(SourceReaderIndex.FirstAudioStream, true);
            var format = new RecordingAudioOutputFormat(sampleRate, channels);
            // The requested type keeps the native rate and channel count and changes only the
            // sample format to 16-bit PCM.
            using var mediaType = MediaFactory.MFCreateMediaType();
            mediaType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            mediaType.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
            mediaType.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, checked((uint)sampleRate));
            mediaType.Set(MediaTypeAttributeKeys.AudioNumChannels, checked((uint)channels));
            mediaType.Set(MediaTypeAttributeKeys.AudioBitsPerSample, BitsPerSample);
            mediaType.Set(MediaTypeAttributeKeys.AudioBlockAlignment, checked((uint)format.BlockAlign));
            mediaType.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, checked((uint)format.AverageBytesPerSecond));
            mediaType.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
            mediaType.Set(MediaTypeAttributeKeys.FixedSizeSamples, 1u);
            reader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, mediaType);
            audioFormat = format;
            return reader;
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Used after a current-type-change flag to confirm that the reader still outputs the layout
    /// the file header declares.
    /// </summary>
    private static bool CurrentAudioTypeMatches(IMFSourceReader reader, RecordingAudioOutputFormat expected)
    {
        using var current = reader.GetCurrentMediaType(SourceReaderIndex.FirstAudioStream);
        return current.GetGUID(MediaTypeAttributeKeys.Subtype) == AudioFormatGuids.Pcm &&
            (int)current.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond) == expected.SampleRate &&
            (int)current.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels) == expected.Channels &&
            current.GetUInt32(MediaTypeAttributeKeys.AudioBitsPerSample) == BitsPerSample;
    }

    /// <summary>
    /// Copies currentLength bytes, not maxLength, and unlocks the buffer even if the copy throws.
    /// </summary>
    internal static byte[] CopyBuffer(IMFMediaBuffer buffer)
    {
        buffer.Lock(out var pointer, out var maxLength, out var currentLength);
        try
        {
            if (currentLength <= 0) return Array.Empty<byte>();
            var bytes = new byte[currentLength];
            Marshal.Copy(pointer, bytes, 0, currentLength);
            return bytes;
        }
        finally
        {
            buffer.Unlock();
        }
    }

    /// <summary>
    /// Writes the canonical PCM WAV header: the RIFF size is 36 plus the data bytes, followed by a
    /// 16-byte fmt chunk with format tag 1 (integer PCM) and then the data chunk length.
    /// </summary>
    private static void WriteWaveHeader(Stream output, RecordingAudioOutputFormat format, uint dataBytes)
    {
        Span<byte> header = stackalloc byte[WavHeaderBytes];
        "RIFF"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], checked(36u + dataBytes));
        "WAVE"u8.CopyTo(header[8..]);
        "fmt "u8.CopyTo(header[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(header[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header[22..], checked((ushort)format.Channels));
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..], checked((uint)format.SampleRate));
        BinaryPrimitives.WriteUInt32LittleEndian(header[28..], checked((uint)format.AverageBytesPerSecond));
        BinaryPrimitives.WriteUInt16LittleEndian(header[32..], checked((ushort)format.BlockAlign));
        BinaryPrimitives.WriteUInt16LittleEndian(header[34..], (ushort)BitsPerSample);
        "data"u8.CopyTo(header[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[40..], dataBytes);
        output.Write(header);
    }

    /// <summary>
    /// Rounds up; one tick at 48 kHz gives frame 1, and exactly 10,000,000 ticks gives 48,000. The
    /// product is formed in decimal so it cannot overflow a long before the checked cast.
    /// </summary>
    private static long TimeToFramesCeiling(long time100Nanoseconds, int sampleRate)
    {
        if (time100Nanoseconds <= 0) return 0;
        var numerator = checked((long)((decimal)time100Nanoseconds * sampleRate) + 10_000_000L - 1);
        return numerator / 10_000_000L;
    }

    /// <summary>
    /// Truncates toward zero; frame 1 at 48 kHz gives 208 ticks rather than 208.33.
    /// </summary>
    private static long FramesToTime(long frames, int sampleRate) =>
        frames <= 0 ? 0 : (long)(frames * 10_000_000m / sampleRate);
}
