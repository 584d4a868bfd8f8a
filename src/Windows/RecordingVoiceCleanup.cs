using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using GaldaVio.Core;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows;

/// <summary>
/// RNNoise-based voice cleanup and stem mixing. Produces a PCM WAV of the
/// recording with the voice denoised and, when the recording has separate stems,
/// the voice and system audio mixed at their edited gains.
///
/// Chunks are read and denoised in parallel and written straight into a
/// predeclared WAV at their offsets. A warm-up of preceding audio lets RNNoise's
/// recurrent state settle and a short tail gives each chunk's end context, so
/// every cut point stays seamless.
///
/// The result is cached under the temp directory, keyed on the source file, its
/// stems, the level and the gains, so reopening the editor never reprocesses.
/// </summary>
internal static partial class RecordingVoiceCleanup
{
    /// <summary>Folded into the cache key; bump it whenever the output format changes.</summary>
    private const int CacheVersion = 2;

    /// <summary>Audio processed per parallel chunk.</summary>
    private const int ChunkSeconds = 20;

    /// <summary>Preceding audio prepended to warm the recurrent state up.</summary>
    private const double WarmupSeconds = 1.0;

    /// <summary>Audio appended past each chunk so its end is processed with context.</summary>
    private const double TailPadSeconds = 0.05;
    /// <summary>
    /// One gate per cache key, shared by every caller asking for the same output, so only one of
    /// them builds it while the others wait and then find the finished file. Entries are never
    /// removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> BuildGates = new(StringComparer.OrdinalIgnoreCase);

    public static string CacheDirectory => Path.Combine(
        Path.GetTempPath(), "GaldaVio.Pro", "voice-cleanup");

    /// <summary>Wet/dry blend per level. Gentle is deliberately light.</summary>
    public static float WetMix(RecordingVoiceCleanupLevel level) => level switch
    {
        RecordingVoiceCleanupLevel.Gentle => 0.80f,
        RecordingVoiceCleanupLevel.Strong => 1.00f,
        _ => 0f
    };

    /// <summary>
    /// Cleaned audio for <paramref name="level"/> with the default stem mix.
    /// Returns the cache path, or null when there is nothing to produce.
    /// </summary>
    public static string? EnsureCleaned(string sourcePath, RecordingVoiceCleanupLevel level,
        CancellationToken cancellation, Action<double>? progress = null)
    {
        RecordingAudioEditSettings audio = RecordingAudioEditSettings.Default with { VoiceCleanup = level };
        return EnsureAudio(sourcePath, audio, cancellation, progress);
    }

    /// <summary>
    /// Cleaned and mixed audio for <paramref name="audio"/>. Returns the cache path,
    /// or null when cleanup is off and there are no stems to mix.
    /// Thread-safe: concurrent callers asking for the same output share one build.
    /// </summary>
    public static string? EnsureAudio(string sourcePath, RecordingAudioEditSettings audio,
        CancellationToken cancellation, Action<double>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        audio = audio.Normalize();
        RecordingVoiceCleanupLevel level = audio.VoiceCleanup;
        string clean = Path.GetFullPath(sourcePath);
        string stemsPath = RecordingVoiceStems.PathFor(clean);
        // Stem mixing needs both the edited gains and the stems file on disk; without the file the
        // gains cannot be applied and are left out of the key.
        bool mixStems = audio.HasStemMix && File.Exists(stemsPath);
        if (level == RecordingVoiceCleanupLevel.Off && !mixStems) return null;
        if (level != RecordingVoiceCleanupLevel.Off)
        {
            string? unavailable = RNNoiseInterop.Availability();
            if (unavailable is not null) throw new NotSupportedException(unavailable);
        }
        float voiceGain = mixStems ? audio.VoiceGain / 100f : 1f;
        float systemGain = mixStems ? audio.SystemGain / 100f : 1f;
        // Gains go into the key as the raw integer percentages and only when stems are mixed, so a
        // recording without stems maps to the same file whatever its gains.
        string key = CacheKey(clean, stemsPath, level, mixStems ? $"{audio.VoiceGain}:{audio.SystemGain}" : null);
        string cached = Path.Combine(CacheDirectory, $"{key}.wav");
        SemaphoreSlim gate = BuildGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        gate.Wait(cancellation);
        try
        {
            // Checked again under the gate: a caller that waited while another built this key
            // returns the finished file here instead of rebuilding it.
            if (File.Exists(cached))
            {
                TryTouch(cached);
                return cached;
            }
            Directory.CreateDirectory(CacheDirectory);
            // The file about to be produced is spared, so pruning never deletes what this call
            // returns.
            PruneCache(cached);
            // Output goes to a unique partial name and is moved into place only once complete, so
            // a cancelled or failed build never leaves a truncated file under the cached name.
            string temp = Path.Combine(CacheDirectory, $"{key}.{Guid.NewGuid():N}.partial");
            string? mixPath = null;
            try
            {
                // Work from the separate stems when the recording has them: channel 0 is
                // the voice, the rest is system audio. Otherwise the mixed track is decoded.
                using PcmWavFile? stems = TryOpenStems(stemsPath);
                PcmWavFile? decoded = null;
                if (stems is null)
                {
                    mixPath = Path.Combine(CacheDirectory, $"{key}.{Guid.NewGuid():N}.mix.partial");
                    if (!DecodeAudioTrack(clean, mixPath, cancellation)) return null;
                    decoded = PcmWavFile.Open(mixPath);
                }
                using (decoded)
                {
                    PcmWavFile input = stems ?? decoded!;
                    // With stems, channel 0 is the voice and is folded into every output channel,
                    // so the output has one channel fewer than the stems file.
                    int outputChannels = stems is null ? input.Channels : input.Channels - 1;
                    bool denoise = level != RecordingVoiceCleanupLevel.Off;
                    VoiceHumFilter.Hum? hum = denoise ? DetectHum(input, stems is not null) : null;
                    var mixing = new StemMix(denoise, WetMix(level), voiceGain, systemGain, hum);
                    Process(input, stems is not null, outputChannels, mixing, temp, progress, cancellation);
                }
                // The finally below deletes temp again; once the move has happened that file is
                // gone and the delete does nothing.
                File.Move(temp, cached, overwrite: true);
                return cached;
            }
            finally
            {
                TryDelete(temp);
                if (mixPath is not null) TryDelete(mixPath);
            }
        }
        finally { gate.Release(); }
    }

    private static VoiceHumFilter.Hum? DetectHum(PcmWavFile input, bool hasStems)
    {
        // Hum is detected from at most the first 1,048,576 frames (about 21.8 s at 48 kHz), so a
        // long recording is not read in full just for detection.
        int frames = (int)Math.Min(input.FrameCount, 1L << 20);
        if (frames > 0)
            return VoiceHumFilter.Detect(VoiceOf(input.ReadFrames(0, frames), frames, input.Channels, hasStems), input.SampleRate);
        return null;
    }

    /// <summary>
    /// The voice: channel 0 when the input has stems, otherwise the average of
    /// all channels.
    /// </summary>
    private static float[] VoiceOf(short[] pcm, int frames, int channels, bool hasStems)
    {
        float[] voice = new float[frames];
        for (int frame = 0; frame < frames; frame++)
        {
            if (hasStems)
            {
                voice[frame] = pcm[frame * channels];
            }
            else
            {
                float sum = 0f;
                for (int channel = 0; channel < channels; channel++) sum += pcm[frame * channels + channel];
                voice[frame] = sum / channels;
            }
        }
        return voice;
    }

    /// <summary>
    /// Denoises and mixes in parallel chunks, writing each at its fixed offset in a
    /// predeclared WAV. The voice is resampled to RNNoise's 48 kHz when needed and
    /// blended wet/dry; system stems are added per output channel.
    /// </summary>
    private static void Process(PcmWavFile input, bool hasStems, int outputChannels, StemMix mixing,
        string outputPath, Action<double>? progress, CancellationToken cancellation)
    {
        int rate = input.SampleRate;
        long totalFrames = input.FrameCount;
        int blockAlign = outputChannels * 2;
        long dataBytes = checked(totalFrames * blockAlign);
        // A WAV's RIFF size field is a 32-bit value holding 36 plus the data size, so the data
        // must stay at or below uint.MaxValue - 36 bytes.
        if (dataBytes > uint.MaxValue - 36)
            throw new NotSupportedException("The recording is too long for voice cleanup in this build.");
        using (var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            PcmWavFile.WriteHeader(stream, rate, outputChannels, checked((uint)dataBytes));
            // The file is sized to its full length up front, so each chunk can write at its own
            // offset in any order.
            stream.SetLength(PcmWavFile.HeaderBytes + dataBytes);
        }
        long chunkFrames = ChunkSeconds * (long)rate;
        // Ceiling division: 50 s at 48 kHz with 960,000-frame chunks gives 3 chunks, the last
        // holding 10 s.
        int chunkCount = (int)((totalFrames + chunkFrames - 1) / chunkFrames);
        long warmup = (long)(WarmupSeconds * rate);
        long tail = (long)(TailPadSeconds * rate);
        int completed = 0;
        using Microsoft.Win32.SafeHandles.SafeFileHandle output = File.OpenHandle(
            outputPath, FileMode.Open, FileAccess.Write, FileShare.None);
        var options = new ParallelOptions
        {
            CancellationToken = cancellation,
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 8)
        };
        Parallel.For(0, chunkCount, options, chunk =>
        {
            long start = chunk * chunkFrames;
            long end = Math.Min(totalFrames, start + chunkFrames);
            // Warm-up frames before the chunk are processed but dropped; the first chunk has none
            // because readStart clamps at 0.
            long readStart = Math.Max(0, start - warmup);
            // Reads up to a 0.05 s tail past the chunk end (2,400 frames at 48 kHz), clamped to
            // the end of the file.
            int readFrames = checked((int)(Math.Min(totalFrames, end + tail) - readStart));
            short[] pcm = input.ReadFrames(readStart, readFrames);
            int inputChannels = input.Channels;
            float[] dry = VoiceOf(pcm, readFrames, inputChannels, hasStems);
            if (mixing.Denoise) VoiceHumFilter.Apply(dry, rate, mixing.Hum);
            float[] wet;
            if (!mixing.Denoise)
            {
                wet = dry;
            }
            else if (rate == 48000)
            {
                // Denoised on a copy because dry is still needed for the wet/dry blend below.
                wet = (float[])dry.Clone();
                RNNoiseInterop.DenoiseInPlace(wet, cancellation);
            }
            else
            {
                float[] resampled = AudioResampler.Resample(dry, rate, 48000, null);
                RNNoiseInterop.DenoiseInPlace(resampled, cancellation);
                // Resampled back to exactly readFrames, so wet and dry share one index for every
                // frame even when the rate ratio is not an integer.
                wet = AudioResampler.Resample(resampled, 48000, rate, readFrames);
            }
            // skip is the warm-up length actually read, which is less than the full warm-up near
            // the start of the file.
            int skip = checked((int)(start - readStart));
            int frames = checked((int)(end - start));
            byte[] bytes = new byte[checked(frames * blockAlign)];
            for (int frame = 0; frame < frames; frame++)
            {
                int index = skip + frame;
                float voice = mixing.Denoise
                    ? (mixing.Wet * wet[index] + (1f - mixing.Wet) * dry[index]) * mixing.VoiceGain
                    : dry[index] * mixing.VoiceGain;
                for (int channel = 0; channel < outputChannels; channel++)
                {
                    float value = voice;
                    // System channels start at input channel 1, one after the voice, and line up
                    // with output channels 0 onward.
                    if (hasStems) value += pcm[index * inputChannels + 1 + channel] * mixing.SystemGain;
                    // Rounded and clamped to the 16-bit range, so a loud mix saturates instead of
                    // wrapping around.
                    short sample = (short)Math.Clamp(MathF.Round(value), -32768f, 32767f);
                    BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan((frame * outputChannels + channel) * 2), sample);
                }
            }
            RandomAccess.Write(output, bytes, PcmWavFile.HeaderBytes + start * blockAlign);
            // Counted with Interlocked because chunks finish on several threads; progress goes up
            // by one chunk but not in chunk order.
            progress?.Invoke((double)Interlocked.Increment(ref completed) / chunkCount);
        });
    }

    /// <summary>
    /// Decodes the recording's audio track into a PCM WAV, placing each sample at
    /// its timestamp. Returns false when there is no audio to decode.
    /// </summary>
    private static bool DecodeAudioTrack(string sourcePath, string outputPath, CancellationToken cancellation)
    {
        using var apartment = new RoApartmentScope();
        MediaFactory.MFStartup(false).CheckError();
        try
        {
            using IMFSourceReader? reader = RecordingEditorAudioPreviewFile.TryCreateAudioReader(sourcePath, out RecordingAudioOutputFormat? format);
            if (reader is null || format is not { } decodedFormat) return false;
            using var output = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1 << 16);
            PcmWavFile.WriteHeader(output, decodedFormat.SampleRate, decodedFormat.Channels, 0);
            long frames = 0;
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                using IMFSample? sample = reader.ReadSample(SourceReaderIndex.FirstAudioStream, SourceReaderControlFlag.None,
                    out _, out SourceReaderFlag flags, out long sampleTime);
                if ((flags & SourceReaderFlag.Error) != 0)
                    throw new InvalidOperationException("Windows Media Foundation reported an audio decode error while cleaning up the voice.");
                if (sample is null)
                {
                    if ((flags & SourceReaderFlag.EndOfStream) != 0) break;
                    continue;
                }
                using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
                byte[] samples = RecordingEditorAudioPreviewFile.CopyBuffer(buffer);
                if (samples.Length == 0 || samples.Length % decodedFormat.BlockAlign != 0) continue;
                // Sample times are in 100 ns units; 0.5 s (5,000,000) at 48 kHz puts the buffer at
                // frame 24,000. Writing at the timestamp leaves gaps as silence and lets overlaps
                // overwrite.
                long offset = Math.Max(0, (long)Math.Round((double)sampleTime * decodedFormat.SampleRate / 10_000_000.0));
                output.Position = PcmWavFile.HeaderBytes + offset * decodedFormat.BlockAlign;
                output.Write(samples);
                // The length is the furthest frame written, not the sum of buffers, because
                // buffers are placed by timestamp.
                frames = Math.Max(frames, offset + samples.Length / decodedFormat.BlockAlign);
            }
            long dataBytes = frames * decodedFormat.BlockAlign;
            // Returns false when nothing was decoded or the result would not fit a 32-bit WAV
            // size.
            if (dataBytes == 0 || dataBytes > uint.MaxValue - 36) return false;
            output.SetLength(PcmWavFile.HeaderBytes + dataBytes);
            output.Position = 0;
            // The header is rewritten once the data length is known; the first header was written
            // with a size of 0.
            PcmWavFile.WriteHeader(output, decodedFormat.SampleRate, decodedFormat.Channels, checked((uint)dataBytes));
            return true;
        }
        finally { MediaFactory.MFShutdown(); }
    }

    /// <summary>
    /// Voice level and stem gains are part of the key: they are rendered into the
    /// cleaned file, so two settings of the same recording are two different files.
    /// </summary>
    private static string CacheKey(string sourcePath, string stemsPath, RecordingVoiceCleanupLevel level, string? mix)
    {
        var file = new FileInfo(sourcePath);
        var stems = new FileInfo(stemsPath);
        string material = string.Join('|',
            CacheVersion,
            sourcePath.ToUpperInvariant(),
            file.Exists ? file.Length : -1L,
            file.Exists ? file.LastWriteTimeUtc.Ticks : 0L,
            stems.Exists ? stems.Length : -1L,
            stems.Exists ? stems.LastWriteTimeUtc.Ticks : 0L,
            (int)level) + (mix is null ? string.Empty : "|mix:" + mix);
        // 24 hex characters are 96 bits of the SHA-256 hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..24].ToLowerInvariant();
    }

    private static void PruneCache(string keep)
    {
        try
        {
            DateTime staleBefore = DateTime.UtcNow - TimeSpan.FromDays(7);
            DirectoryInfo directory = new(CacheDirectory);
            foreach (FileInfo file in directory.EnumerateFiles())
            {
                if (string.Equals(file.FullName, keep, StringComparison.OrdinalIgnoreCase)) continue;
                // Partial files older than six hours are taken to be from abandoned builds;
                // finished files go after seven days without a touch.
                if (file.Extension == ".partial"
                    ? file.LastWriteTimeUtc < DateTime.UtcNow - TimeSpan.FromHours(6)
                    : file.LastWriteTimeUtc < staleBefore)
                    TryDelete(file.FullName);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Refreshes the age that cache pruning goes by.</summary>
    private static void TryTouch(string path)
    {
        try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private readonly record struct StemMix(bool Denoise, float Wet, float VoiceGain, float SystemGain, VoiceHumFilter.Hum? Hum);
}

/// <summary>
/// A 16-bit PCM WAV read by file offsets, so parallel chunks never share a
/// stream position.
/// </summary>
internal sealed partial class PcmWavFile : IDisposable
{
    public const int HeaderBytes = 44;

    private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;
    private readonly long _dataOffset;

    private PcmWavFile(Microsoft.Win32.SafeHandles.SafeFileHandle handle, int sampleRate, int channels, long dataOffset, long frameCount)
    {
        _handle = handle;
        SampleRate = sampleRate;
        Channels = channels;
        _dataOffset = dataOffset;
        FrameCount = frameCount;
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public long FrameCount { get; }
    /// <summary>
    /// Frames starting at <paramref name="start"/> (clamped to the file), interleaved.
    /// The read is positional, so parallel chunks never share a stream position.
    /// </summary>
    public short[] ReadFrames(long start, int count)
    {
        short[] pcm = new short[checked(count * Channels)];
        // Frames past the end of the file stay zero, so a read that runs off the end returns
        // silence with the full requested length.
        int available = (int)Math.Clamp(FrameCount - start, 0, count);
        if (available > 0)
        {
            Span<byte> bytes = MemoryMarshal.AsBytes(pcm.AsSpan(0, available * Channels));
            int filled = 0;
            while (filled < bytes.Length)
            {
                int read = RandomAccess.Read(_handle, bytes[filled..], _dataOffset + start * Channels * 2 + filled);
                // A short read ends the loop and leaves the rest of the buffer as zeros.
                if (read <= 0) break;
                filled += read;
            }
        }
        return pcm;
    }

    public static void WriteHeader(Stream output, int sampleRate, int channels, uint dataBytes)
    {
        int blockAlign = channels * 2;
        Span<byte> header = stackalloc byte[HeaderBytes];
        "RIFF"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], 36 + dataBytes);
        "WAVE"u8.CopyTo(header[8..]);
        "fmt "u8.CopyTo(header[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(header[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header[22..], checked((ushort)channels));
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..], checked((uint)sampleRate));
        // Byte rate: 48,000 Hz stereo gives 48,000 × 4 = 192,000 bytes per second.
        BinaryPrimitives.WriteUInt32LittleEndian(header[28..], checked((uint)(sampleRate * blockAlign)));
        BinaryPrimitives.WriteUInt16LittleEndian(header[32..], checked((ushort)blockAlign));
        BinaryPrimitives.WriteUInt16LittleEndian(header[34..], 16);
        "data"u8.CopyTo(header[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[40..], dataBytes);
        output.Write(header);
    }

    public void Dispose() => _handle.Dispose();
}

/// <summary>Band-limited resampling to and from RNNoise's 48 kHz.</summary>
internal static class AudioResampler
{
    private const int HalfTaps = 24;

    /// <summary>
    /// Windowed-sinc resampling. The cutoff is 0.97 of the lower of the two Nyquist
    /// rates, so the interpolation itself adds no foldback.
    /// </summary>
    public static float[] Resample(float[] input, int fromRate, int toRate, int? outputLength)
    {
        if (fromRate == toRate) return (float[])input.Clone();
        int divisor = Gcd(fromRate, toRate);
        // Polyphase ratio in lowest terms: 44,100 to 48,000 has a GCD of 300, giving step 147 and
        // 160 phases.
        int step = fromRate / divisor, phases = toRate / divisor;
        int length = outputLength ?? (int)((long)input.Length * toRate / fromRate);
        // 0.97 of the lower Nyquist rate: from 44,100 to 48,000 the ratio is above 1 so the cutoff
        // is 0.97; from 48,000 to 44,100 it is 0.97 × 0.91875.
        double cutoff = 0.97 * Math.Min(1.0, (double)toRate / fromRate);
        float[] table = BuildTable(phases, cutoff);
        float[] output = new float[length];
        const int taps = HalfTaps * 2;
        for (int i = 0; i < length; i++)
        {
            long source = (long)i * step;
            long center = source / phases;
            int phase = (int)(source % phases);
            long first = center - HalfTaps + 1;
            int row = phase * taps;
            float sum = 0;
            for (int tap = 0; tap < taps; tap++)
            {
                long index = first + tap;
                if (index >= 0 && index < input.Length) sum += input[index] * table[row + tap];
            }
            output[i] = sum;
        }
        return output;
    }

    private static float[] BuildTable(int phases, double cutoff)
    {
        const int taps = HalfTaps * 2;
        float[] table = new float[phases * taps];
        for (int phase = 0; phase < phases; phase++)
        {
            double fraction = (double)phase / phases;
            double total = 0;
            for (int tap = 0; tap < taps; tap++)
            {
                double distance = tap - HalfTaps + 1 - fraction;
                double argument = Math.PI * cutoff * distance;
                double sinc = Math.Abs(argument) < 1e-9 ? 1 : Math.Sin(argument) / argument;
                double window = (distance + HalfTaps) / taps;
                // Coefficients of the Blackman window, despite the variable name.
                double hann = window <= 0 || window >= 1
                    ? 0
                    : 0.42 - 0.5 * Math.Cos(2 * Math.PI * window) + 0.08 * Math.Cos(4 * Math.PI * window);
                double coefficient = cutoff * sinc * hann;
                table[phase * taps + tap] = (float)coefficient;
                total += coefficient;
            }
            // Each phase row is scaled so its taps sum to 1, so a constant signal keeps its level
            // whatever the fractional offset.
            for (int tap = 0; tap < taps; tap++) table[phase * taps + tap] = (float)(table[phase * taps + tap] / total);
        }
        return table;
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return a;
    }
}
