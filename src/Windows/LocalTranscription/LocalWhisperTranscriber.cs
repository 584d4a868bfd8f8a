using GaldaVio.Core;

namespace GaldaVio.Windows.LocalTranscription;

/// <summary>
/// Automatic captions on this PC with Whisper: the recording's audio is decoded, the model the
/// user picked in Settings is run over it, and the words come back as subtitle cues. The size and
/// language are read on every call, so a change in Settings applies to the next transcription.
/// </summary>
internal sealed class LocalWhisperTranscriber : ITranscriber
{
    private readonly WhisperModelManager _models;
    private readonly Func<string> _modelSize;
    private readonly Func<string> _language;

    public LocalWhisperTranscriber(AppPaths paths, Func<string> modelSize, Func<string> language)
    {
        _models = new WhisperModelManager(paths);
        _modelSize = modelSize;
        _language = language;
    }

    public string DisplayName => CurrentModel(null).DisplayName;

    public TranscriberAvailability CheckAvailability()
    {
        if (WhisperNativeRuntime.Problem is { } problem)
        {
            return new TranscriberAvailability(false, false, problem);
        }

        var status = _models.Inspect(CurrentModel(null));
        return status.IsInstalled
            ? new TranscriberAvailability(true, false, status.Message)
            : new TranscriberAvailability(false, true, status.Message);
    }

    public async Task<IReadOnlyList<RecordingSubtitleCue>> TranscribeAsync(
        TranscriptionRequest request,
        IProgress<TranscriptionProgress> progress,
        CancellationToken cancellation)
    {
        var language = Language(request.Language);
        var model = CurrentModel(language);
        var status = _models.Inspect(model);
        if (!status.IsInstalled)
        {
            throw new InvalidOperationException(status.Message);
        }

        var total = Math.Max(0, request.End100NanosecondsExclusive - request.Start100Nanoseconds);
        var audio = await Task.Run(() => SpeechAudioExtractor.Extract(
            request.SourcePath,
            request.Start100Nanoseconds,
            request.End100NanosecondsExclusive,
            at => progress.Report(new TranscriptionProgress(at - request.Start100Nanoseconds, total, "Reading audio")),
            cancellation), cancellation).ConfigureAwait(false);
        var run = new WhisperTranscriptionRun(_models.GetModelPath(model), model, WhisperRunOptions.ForQuality(request.Quality));
        var result = await run.RunAsync(
            audio,
            language,
            request.Start100Nanoseconds,
            request.End100NanosecondsExclusive,
            (at, stage) => progress.Report(new TranscriptionProgress(at - request.Start100Nanoseconds, total, stage)),
            cancellation).ConfigureAwait(false);
        return result.Cues;
    }

    /// <summary>The request's own language, else the one chosen in Settings; null ("auto") lets Whisper detect it.</summary>
    private string? Language(string? requested)
    {
        var language = string.IsNullOrWhiteSpace(requested) || string.Equals(requested, "auto", StringComparison.OrdinalIgnoreCase)
            ? _language()
            : requested;
        return string.IsNullOrWhiteSpace(language) || string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase) ? null : language;
    }

    private SpeechModelInfo CurrentModel(string? language) =>
        SpeechModelCatalog.Resolve(_modelSize(), language ?? _language());
}
