/*
 * Builds per-recording audio peak envelopes at a fixed bin rate, one byte per bin, for drawing
 * waveforms. Load first tries a cache file in the temp directory, named by a hash of the recording
 * and stem file metadata. On a miss it reads a stem WAV with two or more channels, taking voice
 * from channel 0 and system from the rest. Failing that, it decodes the recording's first audio
 * stream through Media Foundation into a voice-only envelope, then writes the cache. PeakOver maps
 * a time range in 100-nanosecond ticks onto bins and returns the loudest voice and system peaks
 * scaled to 0..1.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows;

/// <summary>Conservative 200 bin/second audio peaks.</summary>
internal sealed class RecordingAudioWaveform
{
    /// <summary>
    /// Every producer and PeakOver use this bin rate, and it is part of the cache key, so changing
    /// it makes existing cache files miss.
    /// </summary>
    public const int BinsPerSecond = 200;
    /// <summary>
    /// Mixed into the cache key hash, so raising it makes old cache files unreachable rather than
    /// misread.
    /// </summary>
    const int CacheVersion = 1;
    /// <summary>
    /// Written and checked as the first four little-endian bytes of each cache file.
    /// </summary>
    const uint Magic = 0x4657_4153; // "SAWF" in file byte order

    /// <summary>
    /// The arrays are stored as given. The stem and cache readers in this class pass voice and
    /// system arrays of equal length.
    /// </summary>
    public RecordingAudioWaveform(byte[] voice, byte[]? system)
    {
        Voice = voice;
        System = system;
    }

    public byte[] Voice { get; }
    /// <summary>Null when the recording has no sidecar voice/system stem pair.</summary>
    public byte[]? System { get; }
    public bool HasStems => System != null;

    /// <summary>
    /// Placeholder with no bins; PeakOver on it returns (0, 0) because Voice is empty.
    /// </summary>
    public static RecordingAudioWaveform Unread { get; } = new([], null);
    /// <summary>
    /// Created on demand by TryWriteCache, under the user's temp path.
    /// </summary>
    public static string CacheDirectory => Path.Combine(Path.GetTempPath(), "GaldaVio.Pro", "waveforms");

    /// <summary>
    /// Returns a cached result if present, otherwise reads the sidecar stems or decodes the
    /// recording's audio track. Failure produces no cached artifact.
    /// </summary>
    public static RecordingAudioWaveform? Load(
        string recordingPath, System.Threading.CancellationToken cancellation)
    {
        // A full path keeps the cache key the same however the caller spelled the path.
        string full = Path.GetFullPath(recordingPath);
        string stems = RecordingVoiceStems.PathFor(full);
        string cache = Path.Combine(CacheDirectory, CacheKey(full, stems) + ".bin");
        RecordingAudioWaveform? cached = TryReadCache(cache);
        if (cached != null) return cached;

        // Stems are tried before the track. When a stem file exists and parses, the result carries
        // a separate system envelope; otherwise the decode gives voice only.
        RecordingAudioWaveform? loaded = FromStems(stems, cancellation)
            ?? FromTrack(full, cancellation);
        // Null results are not cached, so a failed load is tried again on the next call.
        if (loaded != null) TryWriteCache(cache, loaded);
        return loaded;
    }

    /// <summary>
    /// start and end are 100-nanosecond ticks. The start is floored and the end rounded up to bin
    /// boundaries, then both are clamped to the voice bins. Example: 25_000 to 25_001 gives first 0
    /// and last 1, so bin 0 is read. A zero-length range 50_000 to 50_000 gives first 1 and last 1,
    /// and is widened to bin 1.
    /// </summary>
    public (float Voice, float System) PeakOver(long start, long end)
    {
        int first = (int)Math.Clamp(start * BinsPerSecond / 10_000_000L, 0, Voice.Length);
        int last = (int)Math.Clamp((end * BinsPerSecond + 9_999_999L) / 10_000_000L, first, Voice.Length);
        if (last == first && first < Voice.Length) last = first + 1;
        byte voice = 0, system = 0;
        for (int i = first; i < last; i++)
        {
            voice = Math.Max(voice, Voice[i]);
            // System may be null or shorter than Voice; bins past its end leave the system peak at
            // zero.
            if (System is not null && i < System.Length) system = Math.Max(system, System[i]);
        }
        return (voice / 255f, system / 255f);
    }

    /// <summary>
    /// Reads an interleaved 16-bit stem WAV. Channel 0 is voice, and channels 1 and up are folded
    /// into one system peak.
    /// </summary>
    static RecordingAudioWaveform? FromStems(string stemsPath, System.Threading.CancellationToken cancellation)
    {
        if (!File.Exists(stemsPath)) return null;
        try
        {
            using var file = PcmWavFile.Open(stemsPath);
            // A mono or empty file is not a stem pair, so null lets Load fall back to decoding the
            // recording.
            if (file.Channels < 2 || file.FrameCount == 0) return null;
            // Integer division: at 48 kHz each bin covers 240 frames, and below 200 Hz it clamps
            // to one frame per bin.
            int samplesPerBin = Math.Max(1, file.SampleRate / BinsPerSecond);
            // Rounds up so a trailing partial bin still gets a slot. Example: 1000 frames at 240
            // per bin give 5 bins.
            int count = (int)((file.FrameCount + samplesPerBin - 1) / samplesPerBin);
            byte[] voice = new byte[count];
            byte[] system = new byte[count];
            // Frames are read 2,000 bins at a time to bound the buffer (480,000 frames per read at
            // 48 kHz). Cancellation is checked between reads.
            const int chunkBins = 2_000;
            for (int first = 0; first < count; first += chunkBins)
            {
                cancellation.ThrowIfCancellationRequested();
                int n = Math.Min(chunkBins, count - first);
                short[] samples = file.ReadFrames((long)first * samplesPerBin, n * samplesPerBin);
                for (int bin = 0; bin < n; bin++)
                {
                    int voicePeak = 0, systemPeak = 0;
                    for (int frame = bin * samplesPerBin; frame < (bin + 1) * samplesPerBin; frame++)
                    {
                        // samples is interleaved, so frame f starts at f times the channel count.
                        int sample = frame * file.Channels;
                        // Widening to int before Abs keeps short.MinValue from overflowing.
                        voicePeak = Math.Max(voicePeak, Math.Abs((int)samples[sample]));
                        for (int ch = 1; ch < file.Channels; ch++)
                            systemPeak = Math.Max(systemPeak, Math.Abs((int)samples[sample + ch]));
                    }
                    voice[first + bin] = ToByte(voicePeak);
                    system[first + bin] = ToByte(systemPeak);
                }
            }
            return new RecordingAudioWaveform(voice, system);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only I/O, format and access errors are absorbed here; cancellation and other
            // exceptions reach the caller of Load.
            return null;
        }
    }

    /// <summary>
    /// Decodes the first audio stream through a source reader in the output format chosen by the
    /// preview helper, and builds voice-only peaks.
    /// </summary>
    static RecordingAudioWaveform? FromTrack(string path, System.Threading.CancellationToken cancellation)
    {
        using RoApartmentScope roScope = new();
        // MFStartup pairs with MFShutdown in the finally block. A failed startup throws before the
        // try, so no shutdown runs for it.
        SharpGen.Runtime.Result startup = Vortice.MediaFoundation.MediaFactory.MFStartup(false);
        startup.CheckError();
        try
        {
            IMFSourceReader? reader;
            RecordingAudioOutputFormat? outputFormat;
            // An unsupported file gives null rather than an exception.
            try { reader = RecordingEditorAudioPreviewFile.TryCreateAudioReader(path, out outputFormat); }
            catch (NotSupportedException) { return null; }
            using (reader)
            {
                if (reader is null || outputFormat is not { } format)
                    return null;

                // Same bins as the stem path: 240 frames per bin at 48 kHz.
                int samplesPerBin = Math.Max(1, format.SampleRate / BinsPerSecond);
                // Initial capacity of 65,536 bins covers about 327 seconds at 200 bins per second
                // before the list grows.
                List<byte> bins = new(64 * 1024);
                // peak and sampleCount carry across decoded buffers, so one bin can span two
                // samples.
                int peak = 0, sampleCount = 0;
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    using IMFSample? sample = reader.ReadSample(
                        SourceReaderIndex.FirstAudioStream, 0,
                        out _, out SourceReaderFlag flags, out long timestamp);
                    // A reader error abandons the whole decode, so no partial envelope is returned
                    // or cached.
                    if ((flags & SourceReaderFlag.Error) != 0) return null;
                    if (sample is null)
                    {
                        // A null sample without end-of-stream is skipped and reading continues.
                        if ((flags & SourceReaderFlag.EndOfStream) != 0) break;
                        continue;
                    }

                    using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
                    byte[] data = RecordingEditorAudioPreviewFile.CopyBuffer(buffer);
                    // The timestamp gives the bin where this buffer starts; any gap before it is
                    // filled with silent bins. Example: timestamp 10_000_000, one second, gives
                    // index 200.
                    int sampleIndex = (int)(timestamp * BinsPerSecond / 10_000_000L);
                    while (bins.Count < sampleIndex) bins.Add(0);
                    // Each channel is read as a little-endian 16-bit value at a 2-byte offset
                    // inside the frame.
                    int frameCount = data.Length / format.BlockAlign;
                    for (int frame = 0; frame < frameCount; frame++)
                    {
                        for (int ch = 0; ch < format.Channels; ch++)
                        {
                            short value = BinaryPrimitives.ReadInt16LittleEndian(
                                data.AsSpan(frame * format.BlockAlign + ch * 2, 2));
                            peak = Math.Max(peak, Math.Abs((int)value));
                        }
                        // The counter counts frames, not channel samples, so each bin closes after
                        // samplesPerBin frames.
                        if (++sampleCount >= samplesPerBin)
                        {
                            bins.Add(ToByte(peak));
                            peak = 0;
                            sampleCount = 0;
                        }
                    }
                }
                // A trailing partial bin is kept.
                if (sampleCount > 0) bins.Add(ToByte(peak));
                // An empty decode returns null, so nothing is cached.
                return bins.Count == 0 ? null : new RecordingAudioWaveform(bins.ToArray(), null);
            }
        }
        finally
        {
            Vortice.MediaFoundation.MediaFactory.MFShutdown();
        }
    }

    /// <summary>
    /// Scales an absolute sample of 0..32768 to 0..255 with rounding. 16384 gives 128, 32767 gives
    /// 255, and 32768 from short.MinValue is held at 255.
    /// </summary>
    static byte ToByte(int peak) => (byte)Math.Min(255, (peak * 255 + 16383) / 32767);
    /// <summary>
    /// The key changes with the version, the bin rate, the case-folded path, or either file's size
    /// or last write time. An edited recording or a new stem file therefore misses the old cache. A
    /// missing file adds -1 and 0. The hash is cut to 24 lowercase hex characters, 96 bits, for the
    /// file name.
    /// </summary>
    static string CacheKey(string sourcePath, string stemsPath)
    {
        FileInfo source = new(sourcePath), stems = new(stemsPath);
        string value = string.Join('|', CacheVersion, BinsPerSecond,
            sourcePath.ToUpperInvariant(),
            source.Exists ? source.Length : -1L, source.Exists ? source.LastWriteTimeUtc.Ticks : 0L,
            stems.Exists ? stems.Length : -1L, stems.Exists ? stems.LastWriteTimeUtc.Ticks : 0L);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..24].ToLowerInvariant();
    }

    /// <summary>
    /// The header is 12 bytes: magic, a little-endian bin count, and a stem flag at byte 8, with
    /// bytes 9 to 11 ignored. It is followed by count voice bytes, plus count system bytes when the
    /// flag is set. Any mismatch or read error returns null, which Load treats as a miss.
    /// </summary>
    static RecordingAudioWaveform? TryReadCache(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic) return null;
            int count = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
            bool hasStems = bytes[8] != 0;
            if (count <= 0 || bytes.Length != 12 + count * (hasStems ? 2 : 1)) return null;
            return new RecordingAudioWaveform(bytes.AsSpan(12, count).ToArray(),
                hasStems ? bytes.AsSpan(12 + count, count).ToArray() : null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Errors are swallowed, since a missing cache only costs a recompute.
    /// </summary>
    static void TryWriteCache(string path, RecordingAudioWaveform waveform)
    {
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            int count = waveform.Voice.Length;
            byte[] bytes = new byte[12 + count * (waveform.HasStems ? 2 : 1)];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), count);
            bytes[8] = (byte)(waveform.HasStems ? 1 : 0);
            waveform.Voice.CopyTo(bytes, 12);
            // System is copied up to the voice length; if it is shorter, the remaining bytes stay
            // zero.
            waveform.System?.AsSpan(0, Math.Min(count, waveform.System.Length))
                .CopyTo(bytes.AsSpan(12 + count));
            // Written under a unique temporary name and then moved over the target, so a reader
            // never sees a half-written file under the final name and concurrent writers don't
            // share a file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".partial";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
