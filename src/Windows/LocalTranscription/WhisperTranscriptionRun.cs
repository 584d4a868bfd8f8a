using System.Diagnostics;
using GaldaVio.Core;
using Whisper.net;

namespace GaldaVio.Windows.LocalTranscription;

/// <summary>Options that change results.</summary>
internal sealed record WhisperRunOptions
{
    /// <summary>Half the logical processors, kept between two and six.</summary>
    public int Threads { get; init; } = Math.Clamp(Environment.ProcessorCount / 2, 2, 6);

    public bool BeamSearch { get; init; }

    public bool DtwTimestamps { get; init; }

    /// <summary>Moves word starts to the first voiced audio (SpeechOnsetSnapper); the transcript text is
    /// never changed.</summary>
    public bool SnapToSpeech { get; init; } = true;

    // accurate = beam size 5.
    public static WhisperRunOptions ForQuality(string quality) =>
        new WhisperRunOptions { BeamSearch = string.Equals(quality, "accurate", StringComparison.OrdinalIgnoreCase) };
}

/// <summary>Returns unadjusted cues rebased to the recording timeline plus the engine's raw words.</summary>
internal sealed record WhisperRunResult(
    IReadOnlyList<RecordingSubtitleCue> Cues,
    IReadOnlyList<RecordingSubtitleWord> Words,
    string Language,
    long AudioDuration100Nanoseconds,
    TimeSpan DecodeTime,
    TimeSpan ModelLoadTime,
    TimeSpan InferenceTime);

/// <summary>One inference over already-decoded samples. The model loads here and never with GPU enabled.</summary>
internal sealed class WhisperTranscriptionRun
{
    /// <summary>
    /// At 16 kHz this is 9,600,000 samples, which still fits the int counts that PlanChunks yields.
    /// </summary>
    private static readonly int MaxChunkSamples = 10 * 60 * SpeechAudioBuffer.SampleRate;   // 10-minute audio parts

    /// <summary>Long audio is cut into parts; each cut is placed at the quietest window within the last
    /// twenty seconds before the part limit.</summary>
    private static readonly int SplitSearchSamples = 20 * SpeechAudioBuffer.SampleRate;
    /// <summary>
    /// 50 ms windows; at 16 kHz that is 800 samples, stepped by 400 so windows overlap by half.
    /// </summary>
    private static readonly int SplitWindowSamples = 50 * SpeechAudioBuffer.SampleRate / 1000;

    /// <summary>A window this quiet is room tone, not speech.</summary>
    private const double SilenceRms = 0.0032;

    /// <summary>A segment whose no-speech probability is above this reads as likely unspoken.</summary>
    private const float NoSpeechDrop = 0.6f;

    /// <summary>Below this token score a likely-unspoken segment is a hallucination, not a quiet word.</summary>
    private const float LowConfidence = 0.4f;

    private readonly string _modelPath;
    private readonly SpeechModelInfo _model;
    private readonly WhisperRunOptions _options;

    public WhisperTranscriptionRun(string modelPath, SpeechModelInfo model, WhisperRunOptions options) =>
        (_modelPath, _model, _options) = (modelPath, model, options);

    /// <param name="progress">Not called on the UI thread; the caller marshals. Ticks are absolute
    /// recording times.</param>
    public async Task<WhisperRunResult> RunAsync(
        SpeechAudioBuffer audio,
        string? language,
        long rangeStart,
        long rangeEnd,
        Action<long, string>? progress,
        CancellationToken cancellation)
    {
        var overall = Stopwatch.StartNew();
        // Dispose before returning so the process can exit.
        using var factory = WhisperNativeRuntime.CreateFactory(_modelPath, _options.DtwTimestamps ? WhisperNativeRuntime.AlignmentPreset(_model) : null);
        var loadTime = overall.Elapsed;
        var inference = Stopwatch.StartNew();
        var words = new List<RecordingSubtitleWord>();
        var detected = language;
        var previousTail = string.Empty;

        // One processor per chunk.
        foreach (var (offset, count) in PlanChunks(audio))
        {
            cancellation.ThrowIfCancellationRequested();
            var samples = audio.Read(offset, count);
            // A quiet part is skipped before creating a processor.
            if (SpeechAudioBuffer.Rms(samples) < 0.0016)
            {
                continue;
            }

            var chunkStart = audio.SampleToTime(offset);
            // Part length in ticks. For example, 9,600,000 samples at 16 kHz gives 6,000,000,000
            // ticks, so 50 % reports chunkStart plus 5 minutes.
            var chunkDuration = count * TimeSpan.TicksPerSecond / SpeechAudioBuffer.SampleRate;
            var chunk = await TranscribeChunkAsync(factory, samples, chunkStart, detected, previousTail,
                percent => progress?.Invoke(chunkStart + chunkDuration * percent / 100, "Transcribing"),
                cancellation).ConfigureAwait(false);
            words.AddRange(chunk.Words);
            // The first detected language is kept for the later parts, so they are not detected
            // again and may not switch language.
            detected ??= chunk.Language;
            // The previous part's last text becomes the prompt for the next part, which keeps
            // wording continuous across a cut.
            previousTail = chunk.TailText;
        }

        progress?.Invoke(rangeEnd, "Building captions");
        var cues = SpeechCueBuilder.Build(words, rangeStart, rangeEnd);
        // "und" is the language code used when no language was given and none was detected, for
        // example when every part was skipped.
        return new WhisperRunResult(cues, words, detected ?? "und", audio.Duration100Nanoseconds,
            DecodeTime: TimeSpan.Zero, ModelLoadTime: loadTime, InferenceTime: inference.Elapsed);
    }

    private readonly record struct ChunkResult(IReadOnlyList<RecordingSubtitleWord> Words, string? Language, string TailText);

    private async Task<ChunkResult> TranscribeChunkAsync(
        WhisperFactory factory,
        float[] samples,
        long chunkStart,
        string? language,
        string prompt,
        Action<int> progress,
        CancellationToken cancellation)
    {
        var builder = factory.CreateBuilder()
            .WithThreads(_options.Threads)
            .WithTokenTimestamps()
            .WithProbabilities()
            .WithProgressHandler(percent => progress(Math.Clamp(percent, 0, 100)))
            .WithNoSpeechThreshold(NoSpeechDrop);
        builder = language != null ? builder.WithLanguage(language) : builder.WithLanguageDetection();
        if (prompt.Length > 0)
        {
            builder = builder.WithPrompt(prompt);
        }

        if (_options.BeamSearch)
        {
            // Beam search with five beams, configured through the strategy callback.
            builder = builder.WithBeamSearchSamplingStrategy(beam => beam.WithBeamSize(5));
        }

        var processor = builder.Build();
        // Disposed asynchronously at the end of each part, so only one processor is alive at a
        // time.
        await using var processorScope = processor.ConfigureAwait(false);
        var words = new List<RecordingSubtitleWord>();
        string? detected = null;
        var tail = string.Empty;
        await foreach (var segment in processor.ProcessAsync(samples, cancellation).ConfigureAwait(false))
        {
            detected ??= segment.Language;
            // A segment the model itself scored as very likely unspoken with low confidence, or whose
            // audio is silent, is a silence/noise hallucination and is dropped.
            if (IsLikelyHallucination(segment, samples))
            {
                continue;
            }

            var chunkWords = WhisperWordAssembler.FromSegment(segment, chunkStart, _options.DtwTimestamps);
            var corrected = _options.SnapToSpeech ? SpeechOnsetSnapper.Snap(chunkWords, samples, chunkStart) : chunkWords;
            words.AddRange(corrected);
            tail = segment.Text.Trim();
        }

        // The prompt is capped at the last 200 characters, so a long final segment cannot grow the
        // prompt without limit.
        return new ChunkResult(words, detected, tail.Length <= 200 ? tail : tail[^200..]);
    }

    /// <summary>No-speech probability above 0.6 with low token confidence, or a waveform under the
    /// silence level.</summary>
    private static bool IsLikelyHallucination(SegmentData segment, float[] samples)
    {
        // Both conditions must hold: a high no-speech probability alone does not drop a
        // confidently decoded segment.
        if (segment.NoSpeechProbability > NoSpeechDrop && segment.Probability < LowConfidence)
        {
            return true;
        }

        // Segment times are relative to this part's samples, so they index the samples directly;
        // clamping keeps a segment that runs past the audio in range.
        var start = (int)Math.Clamp(segment.Start.Ticks * SpeechAudioBuffer.SampleRate / TimeSpan.TicksPerSecond, 0, samples.Length);
        var end = (int)Math.Clamp(segment.End.Ticks * SpeechAudioBuffer.SampleRate / TimeSpan.TicksPerSecond, start, samples.Length);
        // An empty or fully clamped range counts as speech, so that segment is kept.
        return end > start && SpeechAudioBuffer.Rms(samples.AsSpan(start, end - start)) < SilenceRms;
    }

    /// <summary>Parts of at most ten minutes, each cut at the quietest window inside the last twenty
    /// seconds before the limit.</summary>
    private static IEnumerable<(long Offset, int Count)> PlanChunks(SpeechAudioBuffer audio)
    {
        long position = 0;
        while (position < audio.SampleCount)
        {
            var remaining = audio.SampleCount - position;
            if (remaining <= MaxChunkSamples)
            {
                yield return (position, (int)remaining);
                yield break;
            }

            var searchStart = position + MaxChunkSamples - SplitSearchSamples;
            var samples = audio.Read(searchStart, SplitSearchSamples);
            var cut = SplitSearchSamples;
            var quietest = double.MaxValue;
            // If the audio is silent throughout, the first window wins because only a strictly
            // lower RMS replaces it.
            for (var start = 0; start + SplitWindowSamples <= samples.Length; start += SplitWindowSamples / 2)
            {
                var rms = SpeechAudioBuffer.Rms(samples.AsSpan(start, SplitWindowSamples));
                if (rms < quietest)
                {
                    quietest = rms;
                    // The cut sits mid-window, inside the quietest span. With a 600 s limit and 20
                    // s search, a cut found 5 s into the search ends the part at 585 s.
                    cut = start + SplitWindowSamples / 2;
                }
            }

            // Always positive and at most MaxChunkSamples, so every loop step advances the
            // position.
            var count = (int)(searchStart + cut - position);
            yield return (position, count);
            position += count;
        }
    }
}
