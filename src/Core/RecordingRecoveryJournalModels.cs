/*
 * Describes a recording recovery journal and the outcomes of writing and clearing it.
 */
namespace GaldaVio.Core;

internal sealed record RecordingRecoveryJournal(
    int Version,
    Guid SessionId,
    int ProcessId,
    DateTimeOffset CreatedUtc,
    string OutputPath,
    string PartialPath,
    bool DiscardRequested = false);

internal sealed record RecordingRecoveryJournalWriteResult(
    bool Succeeded,
    RecordingRecoveryJournal? Journal = null,
    string? DetailCode = null)
{
    /// <summary>
    /// A success carries the written journal and no detail code.
    /// </summary>
    public static RecordingRecoveryJournalWriteResult Success(
        RecordingRecoveryJournal journal) =>
        new(true, journal);

    /// <summary>
    /// A failure carries only a detail code, leaving Journal null.
    /// </summary>
    public static RecordingRecoveryJournalWriteResult Failure(string detailCode) =>
        new(false, DetailCode: detailCode);
}

internal sealed record RecordingRecoveryJournalClearResult(
    bool Succeeded,
    bool JournalFound,
    bool JournalCleared,
    string? DetailCode = null);
