using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.AnnotationEditor;

// These tests point XDG_DATA_HOME at their own folder while AppPaths is made: one at a time.
[Collection("XDG_DATA_HOME")]
public class EditorRecoveryTests
{
    // AppPaths reads the per-user data folder, which on Linux follows XDG_DATA_HOME (an existing
    // folder): the test points it at a temp folder while it runs.
    private static void WithDataRoot(Action<AppPaths> test)
    {
        string root = Path.Combine(Path.GetTempPath(), "galdavio-recovery-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            var paths = new AppPaths();
            Assert.StartsWith(root, paths.RecoveryDirectory);
            test(paths);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    private static EditorRecoveryManifest Leftover(EditorRecoveryKind kind, DateTimeOffset saved, string name, int processId = 0) =>
        new(EditorRecovery.ManifestVersion, kind, Guid.NewGuid(), processId, saved, name, null);

    private static (string Manifest, string Project) Write(AppPaths paths, EditorRecoveryManifest manifest, int projectBytes)
    {
        string manifestPath = EditorRecovery.ManifestPathFor(paths, manifest.SessionId);
        EditorRecovery.WriteManifest(manifestPath, manifest);
        string projectPath = EditorRecovery.ProjectPathFor(paths, manifest.SessionId, manifest.Kind);
        File.WriteAllBytes(projectPath, new byte[projectBytes]);
        return (manifestPath, projectPath);
    }

    [Fact]
    public void ManifestsWrittenAreReadBackNewestFirstWithTheirProjects()
    {
        WithDataRoot(paths =>
        {
            var now = DateTimeOffset.UtcNow;
            var screenshot = Leftover(EditorRecoveryKind.Screenshot, now.AddHours(-2), "  Diagram  ");
            var recording = Leftover(EditorRecoveryKind.Recording, now.AddMinutes(-5), " ") with { OriginalProjectPath = @"C:\work\demo.galdavio-video" };
            var (screenshotManifest, screenshotProject) = Write(paths, screenshot, 100);
            Write(paths, recording, 250);

            Assert.EndsWith(".galdavio", screenshotProject);
            Assert.Equal(Path.Combine(paths.RecoveryDirectory, "editor-" + screenshot.SessionId.ToString("N") + ".json"), screenshotManifest);
            Assert.Empty(Directory.EnumerateFiles(paths.RecoveryDirectory, "*.partial-*"));

            var entries = EditorRecovery.FindLeftovers(paths);

            Assert.Equal(2, entries.Count);
            Assert.Equal(recording with { DisplayName = "Untitled" }, entries[0].Manifest);
            Assert.Equal(250, entries[0].ProjectBytes);
            Assert.EndsWith(".galdavio-video", entries[0].ProjectPath);
            Assert.Equal(screenshot with { DisplayName = "Diagram" }, entries[1].Manifest);
            Assert.Equal(screenshotManifest, entries[1].ManifestPath);
            Assert.Equal(100, entries[1].ProjectBytes);
            // The budget of the other sessions counts the recording's manifest and project.
            long recordingManifestBytes = new FileInfo(EditorRecovery.ManifestPathFor(paths, recording.SessionId)).Length;
            Assert.Equal(250 + recordingManifestBytes, EditorRecovery.TotalBytesExcluding(paths, screenshot.SessionId));

            EditorRecovery.Discard(entries[1]);
            Assert.False(File.Exists(screenshotManifest));
            Assert.False(File.Exists(screenshotProject));
            Assert.Single(EditorRecovery.FindLeftovers(paths));
        });
    }

    [Fact]
    public void TheLaunchScanRemovesExpiredEmptyAndForeignFilesAndKeepsLiveSessions()
    {
        WithDataRoot(paths =>
        {
            var now = DateTimeOffset.UtcNow;
            var expired = Write(paths, Leftover(EditorRecoveryKind.Screenshot, now.AddDays(-15), "old"), 10);
            var empty = Write(paths, Leftover(EditorRecoveryKind.Screenshot, now.AddMinutes(-1), "empty"), 0);
            var live = Write(paths, Leftover(EditorRecoveryKind.Screenshot, now.AddSeconds(1), "live", Environment.ProcessId), 10);

            // A manifest renamed to another session, and a broken one, both older than this process.
            var renamed = Leftover(EditorRecoveryKind.Screenshot, now, "renamed");
            string renamedPath = EditorRecovery.ManifestPathFor(paths, Guid.NewGuid());
            EditorRecovery.WriteManifest(renamedPath, renamed);
            string brokenPath = EditorRecovery.ManifestPathFor(paths, Guid.NewGuid());
            File.WriteAllText(brokenPath, "{ not json");
            // A project no manifest names.
            string orphan = EditorRecovery.ProjectPathFor(paths, Guid.NewGuid(), EditorRecoveryKind.Recording);
            File.WriteAllBytes(orphan, new byte[5]);
            var beforeStart = DateTime.UtcNow.AddDays(-1);
            foreach (string path in new[] { renamedPath, brokenPath, orphan })
            {
                File.SetLastWriteTimeUtc(path, beforeStart);
            }

            Assert.Empty(EditorRecovery.FindLeftovers(paths));

            Assert.False(File.Exists(expired.Manifest) || File.Exists(expired.Project));
            Assert.False(File.Exists(empty.Manifest) || File.Exists(empty.Project));
            Assert.False(File.Exists(renamedPath) || File.Exists(brokenPath) || File.Exists(orphan));
            Assert.True(File.Exists(live.Manifest) && File.Exists(live.Project));
        });
    }

    [Fact]
    public void AnAutosaveSessionWritesItsSnapshotBesideItsManifestAndClearsThemWhenDeleted()
    {
        WithDataRoot(paths =>
        {
            using var session = EditorRecoverySession.Create(EditorRecoveryKind.Screenshot);
            var written = new ManualResetEventSlim();
            session.QueueSave(async (path, cancellation) =>
            {
                await File.WriteAllBytesAsync(path, new byte[42], cancellation);
                written.Set();
            }, "Shot", @"C:\shots\shot.galdavio");
            Assert.True(written.Wait(TimeSpan.FromSeconds(10)));

            string manifestPath = EditorRecovery.ManifestPathFor(paths, session.SessionId);
            Assert.Equal(EditorRecovery.ProjectPathFor(paths, session.SessionId, EditorRecoveryKind.Screenshot), session.ProjectPath);
            Assert.Equal(42, new FileInfo(session.ProjectPath).Length);
            string manifest = File.ReadAllText(manifestPath);
            Assert.Contains("\"Kind\":\"Screenshot\"", manifest);
            Assert.Contains("\"DisplayName\":\"Shot\"", manifest);
            Assert.Contains("\"ProcessId\":" + Environment.ProcessId, manifest);

            // The session is still alive in this process, so the launch scan leaves it alone.
            Assert.Empty(EditorRecovery.FindLeftovers(paths));
            Assert.True(File.Exists(manifestPath) && File.Exists(session.ProjectPath));

            session.DeleteFiles();
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(manifestPath) && !File.Exists(session.ProjectPath), TimeSpan.FromSeconds(10)));
            Assert.False(session.HasFiles);
        });
    }
}
