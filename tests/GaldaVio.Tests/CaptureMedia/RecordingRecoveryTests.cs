using System.Reflection;
using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.CaptureMedia;

public sealed class RecordingRecoveryTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "galdavio-recovery-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>AppPaths fixes its folders at construction; the test points them into its own temp folder.</summary>
    private AppPaths Paths(string name)
    {
        var paths = new AppPaths();
        foreach (var (property, folder) in new[] { ("RecoveryDirectory", "Recovery"), ("OutputDirectory", "Output") })
        {
            typeof(AppPaths).GetField($"<{property}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(paths, Path.Combine(_root, name, folder));
        }

        Directory.CreateDirectory(paths.OutputDirectory);
        return paths;
    }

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
        Assert.Same(RecordingRecoveryResult.None, RecordingRecoveryManager.RecoverAbandonedSession(Paths("none")));

        // An unreadable journal is removed and no media is touched.
        var invalid = Paths("invalid");
        Directory.CreateDirectory(invalid.RecoveryDirectory);
        File.WriteAllText(RecordingRecoveryManager.GetJournalPath(invalid), "{not json");
        var result = RecordingRecoveryManager.RecoverAbandonedSession(invalid);
        Assert.Equal((true, RecordingRecoveryOutcome.InvalidJournalRemoved, true, "recording-recovery-journal-json-invalid"),
            (result.JournalFound, result.Outcome, result.JournalCleared, result.DetailCode));
        Assert.False(File.Exists(RecordingRecoveryManager.GetJournalPath(invalid)));

        // A finished final wins: the stale partial is removed, never promoted.
        var final = Paths("final");
        var (output, partial, _) = Journal(final);
        File.WriteAllText(output, "final");
        File.WriteAllText(partial, "stale");
        result = RecordingRecoveryManager.RecoverAbandonedSession(final);
        Assert.Equal(RecordingRecoveryOutcome.FinalAlreadyPresent, result.Outcome);
        Assert.Equal("GaldaVio Recording 1.mp4", result.OutputFileName);
        Assert.True(File.Exists(output));
        Assert.False(File.Exists(partial));

        var missing = Paths("missing");
        Journal(missing);
        result = RecordingRecoveryManager.RecoverAbandonedSession(missing);
        Assert.Equal((RecordingRecoveryOutcome.PartialMissing, true), (result.Outcome, result.JournalCleared));

        // An empty partial is never probed: it is deleted as unrecoverable.
        var empty = Paths("empty");
        (output, partial, _) = Journal(empty);
        File.WriteAllBytes(partial, []);
        result = RecordingRecoveryManager.RecoverAbandonedSession(empty);
        Assert.Equal((RecordingRecoveryOutcome.PartialUnrecoverableRemoved, "recording-recovery-partial-empty"),
            (result.Outcome, result.DetailCode));
        Assert.False(File.Exists(partial));
        Assert.False(File.Exists(output));

        // A discard marked before the crash deletes the partial instead of recovering it.
        var discard = Paths("discard");
        Guid session;
        (output, partial, session) = Journal(discard);
        File.WriteAllText(partial, "frames");
        Assert.False(RecordingRecoveryManager.TryMarkDiscardRequested(discard, Guid.NewGuid()));
        Assert.True(RecordingRecoveryManager.TryMarkDiscardRequested(discard, session));
        result = RecordingRecoveryManager.RecoverAbandonedSession(discard);
        Assert.Equal((RecordingRecoveryOutcome.DiscardCompleted, "recording-recovery-discard-cleaned"), (result.Outcome, result.DetailCode));
        Assert.False(File.Exists(partial));
        Assert.False(File.Exists(RecordingRecoveryManager.GetJournalPath(discard)));
    }

    [Fact]
    public void JournalIsRefusedForPathsOutsideTheOutputFolderOrOverAnExistingRecording()
    {
        var paths = Paths("refuse");
        var outside = Path.Combine(_root, "GaldaVio Recording 1.mp4");
        Assert.Equal("recording-recovery-path-not-owned",
            RecordingRecoveryManager.TryWriteJournal(paths, outside, Path.ChangeExtension(outside, ".partial.mp4")).DetailCode);
        var output = Path.Combine(paths.OutputDirectory, "GaldaVio Recording 2.mp4");
        Assert.Equal("recording-recovery-path-not-owned",
            RecordingRecoveryManager.TryWriteJournal(paths, output, output + ".other").DetailCode);
        File.WriteAllText(output, "done");
        Assert.Equal("recording-recovery-output-already-exists",
            RecordingRecoveryManager.TryWriteJournal(paths, output, RecordingRecoveryManager.GetExpectedPartialPath(paths, output)).DetailCode);
    }
}
