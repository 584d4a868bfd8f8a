/*
 * Keeps one JSON journal in the recovery directory that ties a recording session to its final MP4
 * path and its sidecar partial path, and uses it to settle the files left behind when a session is
 * not closed normally. TryWriteJournal creates the journal before recording,
 * TryMarkDiscardRequested flags it, TryClearJournal and TryCleanupDiscardedSession remove it, and
 * RecoverAbandonedSession reads it later to promote, delete or keep the partial. Journal writes go
 * to a write-through temporary file that is then moved onto the journal name. Paths are accepted
 * only when TryNormalizeOwnedPaths ties them to the output directory and its naming scheme, and
 * media files that are reparse points are not deleted. Steps that cannot finish report
 * RecoveryDeferred instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using GaldaVio.Core;
using Vortice.MediaFoundation;

namespace GaldaVio.Windows;

internal static class RecordingRecoveryManager
{
    /// <summary>
    /// TryValidateJournal rejects any other version, so changing this value makes existing journals
    /// invalid, and they are removed at the next recovery.
    /// </summary>
    internal const int JournalVersion = 1;
    internal const string JournalFileName = "recording-session.json";
    /// <summary>
    /// Output file names must start with this prefix, compared without regard to case, for
    /// TryNormalizeOwnedPaths to accept them.
    /// </summary>
    private const string RecordingFilePrefix = "GaldaVio Recording ";
    /// <summary>
    /// Matches the temporary names built by TryWriteJournal and TryMarkDiscardRequested (journal
    /// path + ".partial-" + a 32-digit GUID), which CleanupAbandonedJournalWrites sweeps away.
    /// </summary>
    private const string JournalTemporaryFilePattern = "recording-session.json.partial-*";
    /// <summary>
    /// Files matching this pattern in the output directory are all deleted during discard cleanup,
    /// not just those of one session.
    /// </summary>
    private const string TimelineSpoolPattern = "recording-timeline.partial-*";
    /// <summary>
    /// A 16 KiB cap that TryReadJournal checks against the file length before reading any bytes
    /// into memory.
    /// </summary>
    private const long MaximumJournalBytes = 16 * 1024;
    /// <summary>
    /// TryProbePlayableVideo leaves this code only when Media Foundation could not be started, and
    /// RecoverAbandonedSession compares against it to keep the partial instead of deleting it.
    /// </summary>
    private const string ProbeUnavailableDetailCode = "recording-recovery-partial-probe-unavailable";
    /// <summary>
    /// There is a single fixed journal path, so only one session can be journaled at a time, which
    /// is why TryWriteJournal refuses when a journal already exists.
    /// </summary>
    public static string GetJournalPath(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return Path.Combine(paths.RecoveryDirectory, JournalFileName);
    }

    /// <summary>
    /// Derives the sidecar path without touching the disk, and throws instead of returning a
    /// failure code. For example, "…\GaldaVio Recording 1.mp4" gives "…\GaldaVio Recording
    /// 1.partial.mp4".
    /// </summary>
    public static string GetExpectedPartialPath(AppPaths paths, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // A null partial path makes TryNormalizeOwnedPaths only derive the sidecar path, not
        // compare it.
        if (!TryNormalizeOwnedPaths(paths, outputPath, null, out _, out string partialPath))
        {
            throw new ArgumentException(
                "The recording output path is not owned by the GaldaVio Pro recording output directory.",
                nameof(outputPath));
        }

        return partialPath;
    }

    /// <summary>
    /// Refuses to start a journal when the output or the partial already exists, so a later
    /// recovery never promotes over, or deletes, a file that was there before this session.
    /// </summary>
    public static RecordingRecoveryJournalWriteResult TryWriteJournal(
        AppPaths paths,
        string outputPath,
        string partialPath)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (!TryNormalizeOwnedPaths(
                paths,
                outputPath,
                partialPath,
                out string normalizedOutputPath,
                out string normalizedPartialPath))
        {
            return RecordingRecoveryJournalWriteResult.Failure(
                "recording-recovery-path-not-owned");
        }

        if (File.Exists(normalizedOutputPath))
        {
            return RecordingRecoveryJournalWriteResult.Failure(
                "recording-recovery-output-already-exists");
        }

        if (File.Exists(normalizedPartialPath))
        {
            return RecordingRecoveryJournalWriteResult.Failure(
                "recording-recovery-partial-already-exists");
        }

        // TryValidateJournal later requires a non-empty session id, a positive process id and a
        // non-default timestamp, and all three are set here.
        var journal = new RecordingRecoveryJournal(
            JournalVersion,
            Guid.NewGuid(),
            Environment.ProcessId,
            DateTimeOffset.UtcNow,
            normalizedOutputPath,
            normalizedPartialPath);
        string journalPath = GetJournalPath(paths);
        // A new GUID per call keeps temporary names unique, and the name matches
        // JournalTemporaryFilePattern so a leftover can be found and removed.
        string temporaryJournalPath = journalPath + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(paths.RecoveryDirectory);
            // Checked after the directory exists. An existing journal means another session is
            // still unsettled, and this method refuses instead of replacing it.
            if (File.Exists(journalPath))
            {
                return RecordingRecoveryJournalWriteResult.Failure(
                    "recording-recovery-journal-already-exists");
            }

            byte[] json = JsonSerializer.SerializeToUtf8Bytes(journal);
            // CreateNew fails if the temporary name somehow exists. Write-through plus Flush(true)
            // puts the bytes on disk before the move, so the journal name only ever refers to a
            // fully written file, and a crash before the move leaves only a temporary file.
            using (var stream = new FileStream(
                       temporaryJournalPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 4096,
                       FileOptions.WriteThrough))
            {
                stream.Write(json);
                stream.Flush(flushToDisk: true);
            }

            // With overwrite false, a journal that appears between the earlier check and this move
            // makes the move throw an IOException, which is reported as a write failure.
            File.Move(temporaryJournalPath, journalPath, overwrite: false);
            return RecordingRecoveryJournalWriteResult.Success(journal);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException ||
            exception is NotSupportedException)
        {
            return RecordingRecoveryJournalWriteResult.Failure(
                "recording-recovery-journal-write-failed");
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this delete just
            // confirms that; after a failure it removes the leftover.
            TryDeleteFile(temporaryJournalPath);
        }
    }

    /// <summary>
    /// Sets DiscardRequested only when the journal on disk belongs to sessionId. An empty id is
    /// rejected, and a journal that is already flagged returns true without another write, so
    /// repeated calls give the same result.
    /// </summary>
    public static bool TryMarkDiscardRequested(AppPaths paths, Guid sessionId)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (sessionId == Guid.Empty)
        {
            return false;
        }

        string journalPath = GetJournalPath(paths);
        if (!TryReadJournal(journalPath, out RecordingRecoveryJournal? journal, out _) ||
            journal is null ||
            journal.SessionId != sessionId)
        {
            return false;
        }

        if (journal.DiscardRequested)
        {
            return true;
        }

        // Uses the same temporary-file-then-move steps as TryWriteJournal, but with overwrite
        // true, because replacing the existing journal is the goal here.
        string temporaryJournalPath = journalPath + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(
                journal with { DiscardRequested = true });
            using (var stream = new FileStream(
                       temporaryJournalPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 4096,
                       FileOptions.WriteThrough))
            {
                stream.Write(json);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryJournalPath, journalPath, overwrite: true);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is ArgumentException ||
            exception is NotSupportedException)
        {
            return false;
        }
        finally
        {
            TryDeleteFile(temporaryJournalPath);
        }
    }

    /// <summary>
    /// Deletes the journal only after the discard cleanup succeeds. If any step fails, the flagged
    /// journal stays, and RecoverAbandonedSession later takes the discard branch to finish the job.
    /// </summary>
    public static bool TryCleanupDiscardedSession(AppPaths paths, Guid sessionId)
    {
        ArgumentNullException.ThrowIfNull(paths);
        string journalPath = GetJournalPath(paths);
        if (!TryReadJournal(journalPath, out RecordingRecoveryJournal? journal, out _) ||
            journal is null ||
            journal.SessionId != sessionId ||
            !journal.DiscardRequested ||
            !TryValidateJournal(paths, journal, out string outputPath, out string partialPath))
        {
            return false;
        }

        DiscardCleanupResult cleanup = CleanupDiscardArtifacts(paths, outputPath, partialPath);
        if (!cleanup.Succeeded)
        {
            return false;
        }

        return TryDeleteFile(journalPath);
    }

    /// <summary>
    /// A missing journal counts as cleared. A journal that cannot be read, or that belongs to a
    /// different session, is left on disk and reported with a detail code, so one session cannot
    /// remove another's journal.
    /// </summary>
    public static RecordingRecoveryJournalClearResult TryClearJournal(
        AppPaths paths,
        Guid sessionId)
    {
        ArgumentNullException.ThrowIfNull(paths);
        string journalPath = GetJournalPath(paths);
        if (!File.Exists(journalPath))
        {
            return new RecordingRecoveryJournalClearResult(true, false, true);
        }

        if (!TryReadJournal(journalPath, out RecordingRecoveryJournal? journal, out string failureDetailCode))
        {
            return new RecordingRecoveryJournalClearResult(
                false,
                true,
                false,
                failureDetailCode);
        }

        // Not null here, because TryReadJournal returns true only after its own null check.
        if (journal!.SessionId != sessionId)
        {
            return new RecordingRecoveryJournalClearResult(
                false,
                true,
                false,
                "recording-recovery-journal-session-mismatch");
        }

        bool deleted = TryDeleteFile(journalPath);
        return new RecordingRecoveryJournalClearResult(
            deleted,
            true,
            deleted,
            deleted ? null : "recording-recovery-journal-delete-failed");
    }

    /// <summary>
    /// The checks run in a fixed order: sweep temporary files, read, validate, handle a discard,
    /// final already present, partial missing, empty or link partial, playback probe, then move.
    /// Each branch deletes the journal last, so a failure part way leaves enough on disk for the
    /// next call to resume.
    /// </summary>
    public static RecordingRecoveryResult RecoverAbandonedSession(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Leftovers from interrupted journal writes are removed first and never read as journals.
        CleanupAbandonedJournalWrites(paths);
        string journalPath = GetJournalPath(paths);
        if (!File.Exists(journalPath))
        {
            return RecordingRecoveryResult.None;
        }

        if (!TryReadJournal(
                journalPath,
                out RecordingRecoveryJournal? journalValue,
                out string failureDetailCode) ||
            journalValue is null)
        {
            // An unreadable journal is dropped without touching any media. If it cannot be
            // deleted, the outcome is RecoveryDeferred.
            bool journalDeleted = TryDeleteFile(journalPath);
            return new RecordingRecoveryResult(
                JournalFound: true,
                Outcome: journalDeleted
                    ? RecordingRecoveryOutcome.InvalidJournalRemoved
                    : RecordingRecoveryOutcome.RecoveryDeferred,
                OutputPath: null,
                OutputFileName: null,
                PartialBytes: 0,
                JournalCleared: journalDeleted,
                DetailCode: journalDeleted
                    ? failureDetailCode
                    : "recording-recovery-invalid-journal-delete-failed");
        }

        RecordingRecoveryJournal journal = journalValue;
        // A journal that fails validation is removed without using its paths, so paths from a bad
        // journal never lead to media being deleted.
        if (!TryValidateJournal(
                paths,
                journal,
                out string outputPath,
                out string partialPath))
        {
            bool journalDeleted = TryDeleteFile(journalPath);
            return new RecordingRecoveryResult(
                JournalFound: true,
                Outcome: journalDeleted
                    ? RecordingRecoveryOutcome.InvalidJournalRemoved
                    : RecordingRecoveryOutcome.RecoveryDeferred,
                OutputPath: null,
                OutputFileName: null,
                PartialBytes: 0,
                JournalCleared: journalDeleted,
                DetailCode: journalDeleted
                    ? "recording-recovery-journal-invalid"
                    : "recording-recovery-invalid-journal-delete-failed");
        }

        // A discard flag wins over recovery, even when the partial would be playable.
        if (journal.DiscardRequested)
        {
            return RecoverDiscardedSession(paths, journalPath, outputPath, partialPath);
        }

        string outputFileName = Path.GetFileName(outputPath);
        // When the final file exists, it is left untouched and any partial is removed as stale. If
        // a delete fails, the detail code names the journal when the journal could not be removed,
        // and otherwise the partial.
        if (File.Exists(outputPath))
        {
            // The short-circuit treats an absent partial as already removed, and a reparse-point
            // partial is not deleted, which leaves the outcome deferred.
            bool partialDeleted = !File.Exists(partialPath) || TryDeleteOwnedMediaFile(partialPath);
            bool journalDeleted = TryDeleteFile(journalPath);
            if (!journalDeleted || !partialDeleted)
            {
                return new RecordingRecoveryResult(
                    JournalFound: true,
                    Outcome: RecordingRecoveryOutcome.RecoveryDeferred,
                    OutputPath: outputPath,
                    OutputFileName: outputFileName,
                    PartialBytes: GetFileLength(partialPath),
                    JournalCleared: journalDeleted,
                    PartialRemoved: partialDeleted,
                    DetailCode: journalDeleted
                        ? "recording-recovery-stale-partial-delete-failed"
                        : "recording-recovery-journal-delete-failed");
            }

            return new RecordingRecoveryResult(
                JournalFound: true,
                Outcome: RecordingRecoveryOutcome.FinalAlreadyPresent,
                OutputPath: outputPath,
                OutputFileName: outputFileName,
                PartialBytes: 0,
                JournalCleared: true,
                PartialRemoved: true,
                DetailCode: "recording-recovery-final-already-present");
        }

        // With neither a final file nor a partial there is nothing to promote, so only the journal
        // is dropped.
        if (!File.Exists(partialPath))
        {
            bool journalDeleted = TryDeleteFile(journalPath);
            return new RecordingRecoveryResult(
                JournalFound: true,
                Outcome: journalDeleted
                    ? RecordingRecoveryOutcome.PartialMissing
                    : RecordingRecoveryOutcome.RecoveryDeferred,
                OutputPath: outputPath,
                OutputFileName: outputFileName,
                PartialBytes: 0,
                JournalCleared: journalDeleted,
                PartialRemoved: false,
                DetailCode: journalDeleted
                    ? "recording-recovery-partial-missing"
                    : "recording-recovery-journal-delete-failed");
        }

        // GetFileLength returns 0 when the length cannot be read, so an unreadable partial is
        // handled as empty. A reparse-point partial is neither probed nor moved, and because
        // TryDeleteOwnedMediaFile refuses links, that case ends as RecoveryDeferred with the
        // partial kept.
        long partialBytes = GetFileLength(partialPath);
        if (partialBytes <= 0 || IsReparsePoint(partialPath))
        {
            return RemoveUnrecoverablePartial(
                journalPath,
                partialPath,
                outputPath,
                outputFileName,
                partialBytes,
                partialBytes <= 0
                    ? "recording-recovery-partial-empty"
                    : "recording-recovery-partial-reparse-point");
        }

        // Only a partial that yields a real video frame is promoted. A probe that could not start
        // Media Foundation keeps it and the journal for a later retry. Anything else is deleted as
        // unrecoverable.
        if (!TryProbePlayableVideo(partialPath, out string playbackDetailCode))
        {
            // When the probe could not run at all, nothing proves the file is bad, so both the
            // partial and the journal are kept for a later attempt.
            if (playbackDetailCode == ProbeUnavailableDetailCode)
            {
                return new RecordingRecoveryResult(
                    JournalFound: true,
                    Outcome: RecordingRecoveryOutcome.RecoveryDeferred,
                    OutputPath: outputPath,
                    OutputFileName: outputFileName,
                    PartialBytes: partialBytes,
                    JournalCleared: false,
                    PartialRemoved: false,
                    DetailCode: playbackDetailCode);
            }

            return RemoveUnrecoverablePartial(
                journalPath,
                partialPath,
                outputPath,
                outputFileName,
                partialBytes,
                playbackDetailCode);
        }

        // The move uses overwrite false, so a final file that appeared after the earlier check
        // makes the move throw. The partial and the journal then stay, and the next run takes the
        // final-already-present path.
        try
        {
            // The final filename is only reachable after proving that the sidecar
            // is a readable MP4. No timestamps, codecs, colour primaries or device
            // properties are invented by the recovery path.
            File.Move(partialPath, outputPath, overwrite: false);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            return new RecordingRecoveryResult(
                JournalFound: true,
                Outcome: RecordingRecoveryOutcome.RecoveryDeferred,
                OutputPath: outputPath,
                OutputFileName: outputFileName,
                PartialBytes: partialBytes,
                JournalCleared: false,
                PartialRemoved: false,
                DetailCode: "recording-recovery-final-move-failed");
        }

        // If the journal cannot be deleted after the move, the next run finds the final present
        // and the partial gone, and so ends with FinalAlreadyPresent.
        bool deleted = TryDeleteFile(journalPath);
        return new RecordingRecoveryResult(
            JournalFound: true,
            Outcome: deleted
                ? RecordingRecoveryOutcome.PartialRecovered
                : RecordingRecoveryOutcome.RecoveryDeferred,
            OutputPath: outputPath,
            OutputFileName: outputFileName,
            PartialBytes: partialBytes,
            JournalCleared: deleted,
            PartialRemoved: true,
            DetailCode: deleted
                ? "recording-recovery-partial-playable"
                : "recording-recovery-journal-delete-failed-after-move");
    }

    /// <summary>
    /// The partial size and whether the final exists are read before cleanup, because cleanup
    /// deletes the partial. A final file that exists is kept, and the detail code records that it
    /// was preserved.
    /// </summary>
    private static RecordingRecoveryResult RecoverDiscardedSession(
        AppPaths paths,
        string journalPath,
        string outputPath,
        string partialPath)
    {
        string outputFileName = Path.GetFileName(outputPath);
        long partialSizeBytes = GetFileLength(partialPath);
        bool outputWasPresent = File.Exists(outputPath);
        DiscardCleanupResult cleanup = CleanupDiscardArtifacts(
            paths,
            outputPath,
            partialPath);
        if (!cleanup.Succeeded)
        {
            return new RecordingRecoveryResult(
                JournalFound: true,
                Outcome: RecordingRecoveryOutcome.RecoveryDeferred,
                OutputPath: outputPath,
                OutputFileName: outputFileName,
                PartialBytes: partialSizeBytes,
                JournalCleared: false,
                PartialRemoved: cleanup.PartialRemoved,
                DetailCode: cleanup.DetailCode);
        }

        // The journal is deleted only after every artifact is gone, so a failed delete here leaves
        // a discard-flagged journal to retry.
        bool journalDeleted = TryDeleteFile(journalPath);
        return new RecordingRecoveryResult(
            JournalFound: true,
            Outcome: journalDeleted
                ? RecordingRecoveryOutcome.DiscardCompleted
                : RecordingRecoveryOutcome.RecoveryDeferred,
            OutputPath: outputPath,
            OutputFileName: outputFileName,
            PartialBytes: partialSizeBytes,
            JournalCleared: journalDeleted,
            PartialRemoved: true,
            DetailCode: journalDeleted
                ? outputWasPresent
                    ? "recording-recovery-discard-final-present-preserved"
                    : "recording-recovery-discard-cleaned"
                : "recording-recovery-journal-delete-failed");
    }

    /// <summary>
    /// Stops at the first failing step. The partial goes first, then the output's timeline file
    /// (only when no final exists), then every abandoned timeline spool in the output directory.
    /// PartialRemoved is false only when the first step fails.
    /// </summary>
    private static DiscardCleanupResult CleanupDiscardArtifacts(
        AppPaths paths,
        string outputPath,
        string partialPath)
    {
        if (File.Exists(partialPath) && !TryDeleteOwnedMediaFile(partialPath))
        {
            return new DiscardCleanupResult(
                Succeeded: false,
                PartialRemoved: false,
                DetailCode: "recording-recovery-discard-partial-delete-failed");
        }

        if (!File.Exists(outputPath))
        {
            // For example, "GaldaVio Recording 1.mp4" gives "GaldaVio Recording
            // 1.mp4.galdavio-timeline". It is kept when the final exists.
            string timelineSpool = outputPath + ".galdavio-timeline";
            if (File.Exists(timelineSpool) && !TryDeleteOwnedAuxiliaryFile(timelineSpool))
            {
                return new DiscardCleanupResult(
                    Succeeded: false,
                    PartialRemoved: true,
                    DetailCode: "recording-recovery-discard-timeline-delete-failed");
            }
        }

        // This sweeps the whole output directory, so spools left by any earlier session are
        // removed here too.
        if (!TryDeleteAbandonedTimelineSpools(paths.OutputDirectory))
        {
            return new DiscardCleanupResult(
                Succeeded: false,
                PartialRemoved: true,
                DetailCode: "recording-recovery-discard-spool-delete-failed");
        }

        return new DiscardCleanupResult(
            Succeeded: true,
            PartialRemoved: true,
            DetailCode: null);
    }

    /// <summary>
    /// PartialRemoved is true once the first step has passed, which includes the case where no
    /// partial existed.
    /// </summary>
    private readonly record struct DiscardCleanupResult(
        bool Succeeded,
        bool PartialRemoved,
        string? DetailCode);

    /// <summary>
    /// Checks the header fields, then runs the stored paths through the same ownership rules used
    /// when the journal was written, so paths read from disk never escape the output directory.
    /// Both out values are empty on failure.
    /// </summary>
    private static bool TryValidateJournal(
        AppPaths paths,
        RecordingRecoveryJournal journal,
        out string outputPath,
        out string partialPath)
    {
        outputPath = string.Empty;
        partialPath = string.Empty;
        if (journal.Version != JournalVersion ||
            journal.SessionId == Guid.Empty ||
            journal.ProcessId <= 0 ||
            journal.CreatedUtc == default)
        {
            return false;
        }

        return TryNormalizeOwnedPaths(
            paths,
            journal.OutputPath,
            journal.PartialPath,
            out outputPath,
            out partialPath);
    }

    /// <summary>
    /// The partial is deleted before the journal. If that fails, the journal stays so the next run
    /// retries, and the caller's detail code is reported only when both deletes succeed.
    /// </summary>
    private static RecordingRecoveryResult RemoveUnrecoverablePartial(
        string journalPath,
        string partialPath,
        string? outputPath,
        string? outputFileName,
        long partialBytes,
        string detailCode)
    {
        if (!TryDeleteOwnedMediaFile(partialPath))
        {
            return new RecordingRecoveryResult(
                JournalFound: true,
                Outcome: RecordingRecoveryOutcome.RecoveryDeferred,
                OutputPath: outputPath,
                OutputFileName: outputFileName,
                PartialBytes: partialBytes,
                JournalCleared: false,
                PartialRemoved: false,
                DetailCode: "recording-recovery-unrecoverable-partial-delete-failed");
        }

        bool journalDeleted = TryDeleteFile(journalPath);
        return new RecordingRecoveryResult(
            JournalFound: true,
            Outcome: journalDeleted
                ? RecordingRecoveryOutcome.PartialUnrecoverableRemoved
                : RecordingRecoveryOutcome.RecoveryDeferred,
            OutputPath: outputPath,
            OutputFileName: outputFileName,
            PartialBytes: partialBytes,
            JournalCleared: journalDeleted,
            PartialRemoved: true,
            DetailCode: journalDeleted
                ? detailCode
                : "recording-recovery-journal-delete-failed");
    }

    /// <summary>
    /// The detail code defaults to "unreadable", which covers I/O and access errors. Length is
    /// checked before any read, so an empty or oversized file is never parsed.
    /// </summary>
    private static bool TryReadJournal(
        string journalPath,
        out RecordingRecoveryJournal? journal,
        out string detailCode)
    {
        journal = null;
        detailCode = "recording-recovery-journal-unreadable";
        try
        {
            // For a missing file this throws FileNotFoundException, an IOException, which ends up
            // reported as unreadable.
            long journalLength = new FileInfo(journalPath).Length;
            if (journalLength <= 0)
            {
                detailCode = "recording-recovery-journal-empty";
                return false;
            }

            if (journalLength > MaximumJournalBytes)
            {
                detailCode = "recording-recovery-journal-too-large";
                return false;
            }

            byte[] bytes = File.ReadAllBytes(journalPath);
            // A journal whose whole content is the JSON literal null deserializes to null and is
            // reported as empty.
            journal = JsonSerializer.Deserialize<RecordingRecoveryJournal>(bytes);
            if (journal is null)
            {
                detailCode = "recording-recovery-journal-empty";
                return false;
            }

            return true;
        }
        catch (JsonException)
        {
            detailCode = "recording-recovery-journal-json-invalid";
            return false;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts an output only when it is an absolute path directly inside the output directory,
    /// with a ".mp4" extension and the recording prefix, and the partial must equal the name
    /// derived from it. For example, "…\GaldaVio Recording 5.MP4" passes and gives "…\GaldaVio
    /// Recording 5.partial.mp4".
    /// </summary>
    private static bool TryNormalizeOwnedPaths(
        AppPaths paths,
        string outputPath,
        string? partialPath,
        out string normalizedOutputPath,
        out string normalizedPartialPath)
    {
        normalizedOutputPath = string.Empty;
        normalizedPartialPath = string.Empty;
        // Relative paths are rejected before GetFullPath could resolve them against the current
        // directory.
        if (string.IsNullOrWhiteSpace(outputPath) ||
            !Path.IsPathFullyQualified(outputPath))
        {
            return false;
        }

        try
        {
            // The trailing separator is trimmed so the value compares equal to what
            // GetDirectoryName returns. Because the comparison is exact, files in subdirectories
            // are rejected.
            string recordingDirectory = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(paths.OutputDirectory));

            normalizedOutputPath = Path.GetFullPath(outputPath);
            string? outputDirectory = Path.GetDirectoryName(normalizedOutputPath);
            if (!string.Equals(
                    outputDirectory,
                    recordingDirectory,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    Path.GetExtension(normalizedOutputPath),
                    ".mp4",
                    StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(normalizedOutputPath).StartsWith(
                    RecordingFilePrefix,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string outputNameWithoutExtension = Path.GetFileNameWithoutExtension(
                normalizedOutputPath);
            // Rejecting names that end in ".partial" stops an output from colliding with another
            // session's sidecar. For example, "GaldaVio Recording 1.mp4" maps to "GaldaVio
            // Recording 1.partial.mp4".
            if (string.IsNullOrWhiteSpace(outputNameWithoutExtension) ||
                outputNameWithoutExtension.EndsWith(
                    ".partial",
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The partial path always comes from the output name, and a caller-supplied partial is
            // only compared against it.
            string expectedPartialPath = Path.Combine(
                recordingDirectory,
                outputNameWithoutExtension + ".partial.mp4");
            normalizedPartialPath = Path.GetFullPath(expectedPartialPath);
            // Null means "derive only", while an empty or whitespace string is rejected by the
            // check below.
            if (partialPath is null)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(partialPath) ||
                !Path.IsPathFullyQualified(partialPath) ||
                !string.Equals(
                    Path.GetFullPath(partialPath),
                    normalizedPartialPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException ||
            exception is NotSupportedException ||
            exception is PathTooLongException)
        {
            // The outs are reset because normalizedOutputPath may already hold a value when a
            // later call throws.
            normalizedOutputPath = string.Empty;
            normalizedPartialPath = string.Empty;
            return false;
        }
    }

    private static bool TryProbePlayableVideo(string path, out string detailCode)
    {
        // This is intentionally "is there at least one decodable frame", not
        // "can we guess how the whole file was intended to look". If Media
        // Foundation cannot open the MP4 or cannot return even one real video
        // sample, auto-promotion would create a visibly blank or unusable capture.
        detailCode = ProbeUnavailableDetailCode;
        // Ensures MFShutdown runs only when MFStartup succeeded.
        bool mediaFoundationStarted = false;
        try
        {
            // Declared with "using var" in the try block, so the apartment and the Media
            // Foundation objects below are disposed, in reverse order, before the finally block
            // calls MFShutdown.
            using var apartment = new RoApartmentScope();
            MediaFactory.MFStartup(false).CheckError();
            mediaFoundationStarted = true;
            // From here on, any exception reports "probe-failed", which deletes the partial. Only
            // failures up to and including MFStartup keep ProbeUnavailableDetailCode and lead to a
            // deferral.
            detailCode = "recording-recovery-partial-media-foundation-probe-failed";

            using IMFAttributes attributes = MediaFactory.MFCreateAttributes(1);
            // Lets the source reader convert the native format to the RGB32 type requested below,
            // so the sample that is read has to be decoded.
            attributes.Set(
                SourceReaderAttributeKeys.EnableVideoProcessing,
                1u);
            using IMFSourceReader reader = MediaFactory.MFCreateSourceReaderFromURL(
                path,
                attributes);
            using IMFMediaType? nativeType = reader.GetNativeMediaType(
                SourceReaderIndex.FirstVideoStream,
                0);
            // A file without a video stream cannot be promoted.
            if (nativeType is null)
            {
                detailCode = "recording-recovery-partial-no-video-stream";
                return false;
            }

            using IMFMediaType requestedType = MediaFactory.MFCreateMediaType();
            requestedType.Set(
                MediaTypeAttributeKeys.MajorType,
                MediaTypeGuids.Video);
            requestedType.Set(
                MediaTypeAttributeKeys.Subtype,
                VideoFormatGuids.Rgb32);
            reader.SetCurrentMediaType(
                SourceReaderIndex.FirstVideoStream,
                requestedType);

            // A read can return no sample without ending the stream. Eight such reads in a row end
            // the probe with "no-video-sample-within-probe", and the partial is then deleted.
            const int maximumVideoSampleReads = 8;
            for (int readIndex = 0; readIndex < maximumVideoSampleReads; readIndex++)
            {
                using IMFSample sample = reader.ReadSample(
                    SourceReaderIndex.FirstVideoStream,
                    SourceReaderControlFlag.None,
                    out _,
                    out SourceReaderFlag flags,
                    out _);
                if (sample is not null && sample.TotalLength > 0)
                {
                    detailCode = "recording-recovery-partial-playable";
                    return true;
                }

                // When both flags are set, end of stream decides the detail code.
                if ((flags & SourceReaderFlag.Error) != 0 ||
                    (flags & SourceReaderFlag.EndOfStream) != 0)
                {
                    detailCode = (flags & SourceReaderFlag.EndOfStream) != 0
                        ? "recording-recovery-partial-no-video-samples"
                        : "recording-recovery-partial-reader-error";
                    return false;
                }
            }

            detailCode = "recording-recovery-partial-no-video-sample-within-probe";
            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (mediaFoundationStarted)
            {
                MediaFactory.MFShutdown();
            }
        }
    }

    /// <summary>
    /// Returns 0 for a missing or unreadable file, so callers cannot tell that case apart from an
    /// empty file.
    /// </summary>
    private static long GetFileLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// A missing file makes GetAttributes throw FileNotFoundException, so this returns true.
    /// Callers that delete check File.Exists first.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            // Treat an unreadable link as a link. Never traverse somewhere the
            // app cannot prove belongs to the recording-owned file.
            return true;
        }
    }

    /// <summary>
    /// Refuses to delete through a link, so the delete never acts on a target outside the recording
    /// files.
    /// </summary>
    private static bool TryDeleteOwnedMediaFile(string path)
    {
        if (IsReparsePoint(path))
        {
            return false;
        }

        return TryDeleteFile(path);
    }

    private static bool TryDeleteOwnedAuxiliaryFile(string path)
    {
        if (IsReparsePoint(path))
        {
            return false;
        }

        return TryDeleteFile(path);
    }

    /// <summary>
    /// Keeps going after individual failures and returns false if any file was a link or could not
    /// be deleted. A missing directory counts as success.
    /// </summary>
    private static bool TryDeleteAbandonedTimelineSpools(string outputDirectory)
    {
        try
        {
            if (!Directory.Exists(outputDirectory))
            {
                return true;
            }

            bool success = true;
            foreach (string file in Directory.EnumerateFiles(
                         outputDirectory,
                         TimelineSpoolPattern,
                         SearchOption.TopDirectoryOnly))
            {
                if (IsReparsePoint(file) || !TryDeleteFile(file))
                {
                    success = false;
                }
            }

            return success;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Best effort: enumeration errors are ignored, and links are left in place.
    /// </summary>
    private static void CleanupAbandonedJournalWrites(AppPaths paths)
    {
        try
        {
            if (!Directory.Exists(paths.RecoveryDirectory))
            {
                return;
            }

            foreach (string file in Directory.EnumerateFiles(
                         paths.RecoveryDirectory,
                         JournalTemporaryFilePattern,
                         SearchOption.TopDirectoryOnly))
            {
                if (!IsReparsePoint(file))
                {
                    TryDeleteFile(file);
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Succeeds when the file is absent afterwards, so an already missing file counts as deleted.
    /// </summary>
    private static bool TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return !File.Exists(path);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException)
        {
            return false;
        }
    }
}
