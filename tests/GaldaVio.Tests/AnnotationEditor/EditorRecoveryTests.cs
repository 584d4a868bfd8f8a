using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.AnnotationEditor;

// These tests point the data folders at their own folder while they run: one at a time.
[Collection("XDG_DATA_HOME")]
public sealed class EditorRecoveryTests : IDisposable
{
    private readonly TestDataRoot _data = new();
    private readonly AppPaths _paths = new();

    public void Dispose() => _data.Dispose();

    private static EditorRecoveryManifest Leftover(EditorRecoveryKind kind, DateTimeOffset saved, string name, int processId = 0) =>
        new(EditorRecovery.ManifestVersion, kind, Guid.NewGuid(), processId, saved, name, null);

    private (string Manifest, string Project) Write(EditorRecoveryManifest manifest, int projectBytes)
    {
        string manifestPath = EditorRecovery.ManifestPathFor(_paths, manifest.SessionId);
        EditorRecovery.WriteManifest(manifestPath, manifest);
        string projectPath = EditorRecovery.ProjectPathFor(_paths, manifest.SessionId, manifest.Kind);
        File.WriteAllBytes(projectPath, new byte[projectBytes]);
        return (manifestPath, projectPath);
    }

    [Fact]
    public void ManifestsWrittenAreReadBackNewestFirstWithTheirProjects()
    {
        var now = DateTimeOffset.UtcNow;
        var screenshot = Leftover(EditorRecoveryKind.Screenshot, now.AddHours(-2), "  Diagram  ");
        var recording = Leftover(EditorRecoveryKind.Recording, now.AddMinutes(-5), " ") with { OriginalProjectPath = @"C:\work\demo.galdavio-video" };
        var (screenshotManifest, screenshotProject) = Write(screenshot, 100);
        Write(recording, 250);

        Assert.EndsWith(".galdavio", screenshotProject);
        Assert.Equal(Path.Combine(_paths.RecoveryDirectory, "editor-" + screenshot.SessionId.ToString("N") + ".json"), screenshotManifest);
        Assert.Empty(Directory.EnumerateFiles(_paths.RecoveryDirectory, "*.partial-*"));

        var entries = EditorRecovery.FindLeftovers(_paths);

        Assert.Equal(2, entries.Count);
        Assert.Equal(recording with { DisplayName = "Untitled" }, entries[0].Manifest);
        Assert.Equal(250, entries[0].ProjectBytes);
        Assert.EndsWith(".galdavio-video", entries[0].ProjectPath);
        Assert.Equal(screenshot with { DisplayName = "Diagram" }, entries[1].Manifest);
        Assert.Equal(screenshotManifest, entries[1].ManifestPath);
        Assert.Equal(100, entries[1].ProjectBytes);
        // The budget of the other sessions counts the recording's manifest and project.
        long recordingManifestBytes = new FileInfo(EditorRecovery.ManifestPathFor(_paths, recording.SessionId)).Length;
        Assert.Equal(250 + recordingManifestBytes, EditorRecovery.TotalBytesExcluding(_paths, screenshot.SessionId));

        EditorRecovery.Discard(entries[1]);
        Assert.False(File.Exists(screenshotManifest));
        Assert.False(File.Exists(screenshotProject));
        Assert.Single(EditorRecovery.FindLeftovers(_paths));
    }

    [Fact]
    public void TheLaunchScanRemovesExpiredEmptyAndForeignFilesAndKeepsLiveSessions()
    {
        var now = DateTimeOffset.UtcNow;
        var expired = Write(Leftover(EditorRecoveryKind.Screenshot, now.AddDays(-15), "old"), 10);
        var empty = Write(Leftover(EditorRecoveryKind.Screenshot, now.AddMinutes(-1), "empty"), 0);
        var live = Write(Leftover(EditorRecoveryKind.Screenshot, now.AddSeconds(1), "live", Environment.ProcessId), 10);

        // A manifest renamed to another session, and a broken one, both older than this process.
        var renamed = Leftover(EditorRecoveryKind.Screenshot, now, "renamed");
        string renamedPath = EditorRecovery.ManifestPathFor(_paths, Guid.NewGuid());
        EditorRecovery.WriteManifest(renamedPath, renamed);
        string brokenPath = EditorRecovery.ManifestPathFor(_paths, Guid.NewGuid());
        File.WriteAllText(brokenPath, "{ not json");
        // A project no manifest names.
        string orphan = EditorRecovery.ProjectPathFor(_paths, Guid.NewGuid(), EditorRecoveryKind.Recording);
        File.WriteAllBytes(orphan, new byte[5]);
        var beforeStart = DateTime.UtcNow.AddDays(-1);
        foreach (string path in new[] { renamedPath, brokenPath, orphan })
        {
            File.SetLastWriteTimeUtc(path, beforeStart);
        }

        Assert.Empty(EditorRecovery.FindLeftovers(_paths));

        Assert.False(File.Exists(expired.Manifest) || File.Exists(expired.Project));
        Assert.False(File.Exists(empty.Manifest) || File.Exists(empty.Project));
        Assert.False(File.Exists(renamedPath) || File.Exists(brokenPath) || File.Exists(orphan));
        Assert.True(File.Exists(live.Manifest) && File.Exists(live.Project));
    }

    [Fact]
    public void AnAutosaveSessionWritesItsSnapshotBesideItsManifestAndClearsThemWhenDeleted()
    {
        using var session = EditorRecoverySession.Create(EditorRecoveryKind.Screenshot);
        var written = new ManualResetEventSlim();
        session.QueueSave(async (path, cancellation) =>
        {
            await File.WriteAllBytesAsync(path, new byte[42], cancellation);
            written.Set();
        }, "Shot", @"C:\shots\shot.galdavio");
        Assert.True(written.Wait(TimeSpan.FromSeconds(10)));

        string manifestPath = EditorRecovery.ManifestPathFor(_paths, session.SessionId);
        Assert.Equal(EditorRecovery.ProjectPathFor(_paths, session.SessionId, EditorRecoveryKind.Screenshot), session.ProjectPath);
        Assert.Equal(42, new FileInfo(session.ProjectPath).Length);
        string manifest = File.ReadAllText(manifestPath);
        Assert.Contains("\"Kind\":\"Screenshot\"", manifest);
        Assert.Contains("\"DisplayName\":\"Shot\"", manifest);
        Assert.Contains("\"ProcessId\":" + Environment.ProcessId, manifest);

        // The session is still alive in this process, so the launch scan leaves it alone.
        Assert.Empty(EditorRecovery.FindLeftovers(_paths));
        Assert.True(File.Exists(manifestPath) && File.Exists(session.ProjectPath));

        session.DeleteFiles();
        Assert.True(SpinWait.SpinUntil(() => !File.Exists(manifestPath) && !File.Exists(session.ProjectPath), TimeSpan.FromSeconds(10)));
        Assert.False(session.HasFiles);
    }
}
