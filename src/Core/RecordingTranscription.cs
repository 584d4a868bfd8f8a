/*
 * Defines the values passed to and from a transcriber, plus one shared holder for the active
 * ITranscriber. That holder falls back to a transcriber that reports captions as unavailable.
 * Current uses Volatile reads and writes, and assigning null installs a new fallback, so Current
 * is never null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaVio.Core;

internal sealed record TranscriptionRequest(
    string SourcePath,
    long Start100Nanoseconds,
    long End100NanosecondsExclusive,
    string Language,
    string Quality);

internal readonly record struct TranscriptionProgress(
    long Processed100Nanoseconds,
    long Total100Nanoseconds,
    string Stage);

internal readonly record struct TranscriberAvailability(
    bool IsAvailable,
    bool NeedsModelDownload,
    string Message);

internal static class Transcribers
{
    /// <summary>
    /// Starts as the fallback so Current can be read before any transcriber is assigned.
    /// </summary>
    private static ITranscriber _current = new UnavailableTranscriber();

    public static ITranscriber Current
    {
        get => Volatile.Read(ref _current);
        set => Volatile.Write(ref _current, value ?? new UnavailableTranscriber());
    }
}

internal sealed class UnavailableTranscriber : ITranscriber
{
    public const string NotAvailableMessage =
        "Automatic captions are not available in this build yet. Import an SRT/VTT file or type captions instead.";

    public string DisplayName => "Not available";

    public TranscriberAvailability CheckAvailability() => new(false, false, NotAvailableMessage);

    /// <summary>
    /// Fails through the returned task rather than throwing at the call, so awaiting callers get a
    /// NotSupportedException with the same message CheckAvailability returns.
    /// </summary>
    public Task<IReadOnlyList<RecordingSubtitleCue>> TranscribeAsync(
        TranscriptionRequest request,
        IProgress<TranscriptionProgress> progress,
        CancellationToken cancellation)
        => Task.FromException<IReadOnlyList<RecordingSubtitleCue>>(new NotSupportedException(NotAvailableMessage));
}
