/*
 * Tests RecordingRecoveryManager against real folders. TryWriteJournal records an output and its
 * partial path, and RecoverAbandonedSession later reads the journal and reports an outcome and
 * detail code for each state of output and partial. Each case calls Paths for a fresh
 * TestDataRoot, so journals from different cases never meet; the roots are disposed with the
 * class. The cases cover no journal, unreadable JSON, a finished output, a missing or empty
 * partial, a requested discard, a probe that cannot start, and refused journal paths.
 */
using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.CaptureMedia;

// These tests point the data folders at their own folders while they run: one at a time.
[Collection("XDG_DATA_HOME")]
public sealed class RecordingRecoveryTests : IDisposable
{
    /// <summary>
    /// Holds the roots created by Paths, which Dispose releases newest first; Peek gives the
    /// current case's root.
    /// </summary>
    private readonly Stack<TestDataRoot> _roots = new();

    public void Dispose()
    {
        while (_roots.Count > 0) _roots.Pop().Dispose();
    }

    /// <summary>Each case gets its own data and Pictures folders, so its own recovery and output folders.</summary>
    private AppPaths Paths()
    {
        // The root is pushed before AppPaths is built, because AppPaths takes the data folder at
        // that moment.
        _roots.Push(new TestDataRoot());
        var paths = new AppPaths();
        // The output folder is created up front so recordings and partials can be written into it.
        Directory.CreateDirectory(paths.OutputDirectory);
        return paths;
    }

    /// <summary>
    /// Writes a journal for a fixed output name in the output folder, with the partial path the
    /// manager expects. It fails with the detail code if writing fails, and returns both paths and
    /// the session id.
    /// </summary>
    private static (string Output, string Partial, Guid Session) Journal(AppPaths paths)
    {
        var output = Path.Combine(paths.OutputDirectory, "GaldaVio Recording 1.mp4");
        var partial = RecordingRecoveryManager.GetExpectedPartialPath(paths, output);
        var write = RecordingRecoveryManager.TryWriteJournal(paths, output, partial);
        Assert.True(write.Succeeded, write.DetailCode);
        return (output, partial, write.Journal!.SessionId);
    }

    [Fact]
    public void StartupRecoveryReportsEachJournalStateUnderTheOutcomeTheTrayShows()
    {
        // Fresh folders with no journal return the shared None instance itself.
        Assert.Same(RecordingRecoveryResult.None, RecordingRecoveryManager.RecoverAbandonedSession(Paths()));

        // An unreadable journal is removed and no media is touched.
        var invalid = Paths();
        Directory.CreateDirectory(invalid.RecoveryDirectory);
        File.WriteAllText(RecordingRecoveryManager.GetJournalPath(invalid), "{not json");
        var result = RecordingRecoveryManager.RecoverAbandonedSession(invalid);
        Assert.Equal((true, RecordingRecoveryOutcome.InvalidJournalRemoved, true, "recording-recovery-journal-json-invalid"),
            (result.JournalFound, result.Outcome, result.JournalCleared, result.DetailCode));
        Assert.False(File.Exists(RecordingRecoveryManager.GetJournalPath(invalid)));

        // A finished final wins: the stale partial is removed, never promoted.
        var final = Paths();
        var (output, partial, _) = Journal(final);
        File.WriteAllText(output, "final");
        File.WriteAllText(partial, "stale");
        result = RecordingRecoveryManager.RecoverAbandonedSession(final);
        Assert.Equal(RecordingRecoveryOutcome.FinalAlreadyPresent, result.Outcome);
        Assert.Equal("GaldaVio Recording 1.mp4", result.OutputFileName);
        Assert.True(File.Exists(output));
        Assert.False(File.Exists(partial));

        // A journal whose partial was never written reports PartialMissing and clears the journal.
        var missing = Paths();
        Journal(missing);
        result = RecordingRecoveryManager.RecoverAbandonedSession(missing);
        Assert.Equal((RecordingRecoveryOutcome.PartialMissing, true), (result.Outcome, result.JournalCleared));

        // An empty partial is never probed: it is deleted as unrecoverable.
        var empty = Paths();
        (output, partial, _) = Journal(empty);
        File.WriteAllBytes(partial, []);
        result = RecordingRecoveryManager.RecoverAbandonedSession(empty);
        Assert.Equal((RecordingRecoveryOutcome.PartialUnrecoverableRemoved, "recording-recovery-partial-empty"),
            (result.Outcome, result.DetailCode));
        Assert.False(File.Exists(partial));
        Assert.False(File.Exists(output));

        // A discard marked before the crash deletes the partial instead of recovering it.
        var discard = Paths();
        Guid session;
        (output, partial, session) = Journal(discard);
        File.WriteAllText(partial, "frames");
        // A session id other than the journal's is not marked; only the journal's own id is.
        Assert.False(RecordingRecoveryManager.TryMarkDiscardRequested(discard, Guid.NewGuid()));
        Assert.True(RecordingRecoveryManager.TryMarkDiscardRequested(discard, session));
        result = RecordingRecoveryManager.RecoverAbandonedSession(discard);
        Assert.Equal((RecordingRecoveryOutcome.DiscardCompleted, "recording-recovery-discard-cleaned"), (result.Outcome, result.DetailCode));
        Assert.False(File.Exists(partial));
        Assert.False(File.Exists(RecordingRecoveryManager.GetJournalPath(discard)));
    }

    [Fact]
    public void APartialIsKeptWhenMediaFoundationCannotStartToProbeIt()
    {
        // Media Foundation cannot start here, so the probe gives no verdict on the file: the
        // partial and its journal stay for the next start instead of being deleted.
        var paths = Paths();
        var (output, partial, _) = Journal(paths);
        File.WriteAllText(partial, "frames");
        // A non-empty partial goes on to the probe, unlike the empty one above.
        var result = RecordingRecoveryManager.RecoverAbandonedSession(paths);
        Assert.Equal((RecordingRecoveryOutcome.RecoveryDeferred, "recording-recovery-partial-probe-unavailable"),
            (result.Outcome, result.DetailCode));
        Assert.True(File.Exists(partial));
        Assert.True(File.Exists(RecordingRecoveryManager.GetJournalPath(paths)));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void JournalIsRefusedForPathsOutsideTheOutputFolderOrOverAnExistingRecording()
    {
        var paths = Paths();
        // An output path in the test root, outside OutputDirectory, is refused.
        var outside = Path.Combine(_roots.Peek().Root, "GaldaVio Recording 1.mp4");
        Assert.Equal("recording-recovery-path-not-owned",
            RecordingRecoveryManager.TryWriteJournal(paths, outside, Path.ChangeExtension(outside, ".partial.mp4")).DetailCode);
        var output = Path.Combine(paths.OutputDirectory, "GaldaVio Recording 2.mp4");
        // An output inside the folder, paired with a partial path other than the expected one, is
        // refused with the same code.
        Assert.Equal("recording-recovery-path-not-owned",
            RecordingRecoveryManager.TryWriteJournal(paths, output, output + ".other").DetailCode);
        // Once the output file exists, even the expected partial path is refused, because the
        // recording is already there.
        File.WriteAllText(output, "done");
        Assert.Equal("recording-recovery-output-already-exists",
            RecordingRecoveryManager.TryWriteJournal(paths, output, RecordingRecoveryManager.GetExpectedPartialPath(paths, output)).DetailCode);
    }
}
