/*
 * Round-trips a video edit project through RecordingEditProjectStore. A fake 4096-byte video gets
 * a trim, one caption and one camera keyframe. The project is saved in a subfolder, loaded back,
 * and applied to a fresh edit state built from the loaded source. The test checks that the source
 * path resolves to the same file, that the edits survive, and that no partial files remain. A
 * recording of another size must be refused. Dispose removes the temporary folder.
 */
using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.RecordingEditor;

public sealed class VideoProjectStoreTests : IDisposable
{
    /// <summary>
    /// One second in the 100-nanosecond units all the times here use.
    /// </summary>
    private const long Second = 10_000_000;
    /// <summary>
    /// A fresh GUID gives each test instance its own folder, and Dispose deletes it.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "galdavio-video-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task AVideoProjectReloadsItsEditsOntoTheSameRecordingOnly()
    {
        Directory.CreateDirectory(_directory);
        string videoPath = Path.Combine(_directory, "take.mp4");
        await File.WriteAllBytesAsync(videoPath, new byte[4096]);
        var source = new RecordingEditSourceInfo(videoPath, 10 * Second, 1280, 720, 4096);
        var caption = new RecordingCaptionEdit(
            Guid.NewGuid(), 3 * Second, 5 * Second, "Hello", 0.1, 0.7, 0.5, 0.2, 120,
            RecordingPresentationAnimation.Fade, RecordingPresentationEasing.EaseOutCubic, 0xFFFFFFFFu, 0x80000000u);
        var zoom = new RecordingCameraKeyframe(
            Guid.NewGuid(), 4 * Second, 5_000_000, 0.25, 0.75, 2.0,
            RecordingCameraKeyframeOrigin.Manual, RecordingCameraEasing.EaseInOutCubic);
        // The 2 s to 8 s trim encloses both the 3 s to 5 s caption and the keyframe at 4 s.
        RecordingEditState edited = RecordingEditState.Create(source)
            .WithTrim(2 * Second, 8 * Second)
            .WithCaptions([caption])
            .WithCameraKeyframes([zoom]);

        // The project lives in a subfolder, so the source is found through its relative path.
        string projectPath = Path.Combine(_directory, "projects", "take" + RecordingEditProjectStore.Extension);
        await RecordingEditProjectStore.SaveAsync(edited, projectPath, CancellationToken.None);
        // After SaveAsync completes, no "*.partial-*" file may be left beside the project.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(projectPath)!, "*.partial-*"));

        RecordingEditProjectDocument loaded = await RecordingEditProjectStore.LoadAsync(projectPath, CancellationToken.None);
        // Full paths are compared, so a stored path written another way still has to resolve to
        // the same video.
        Assert.Equal(Path.GetFullPath(videoPath), Path.GetFullPath(loaded.Source.FilePath));
        // The loaded edits are applied onto a new state built from the loaded source, not the
        // original object.
        RecordingEditState reopened = loaded.ApplyTo(RecordingEditState.Create(loaded.Source));
        Assert.Equal(new RecordingTrimRange(2 * Second, 8 * Second), reopened.Trim);
        RecordingCaptionEdit reloadedCaption = Assert.Single(reopened.Captions);
        Assert.Equal((caption.Id, "Hello", 3 * Second, 5 * Second),
            (reloadedCaption.Id, reloadedCaption.Text, reloadedCaption.Start100Nanoseconds, reloadedCaption.End100NanosecondsExclusive));
        RecordingCameraKeyframe reloadedZoom = Assert.Single(reopened.CameraTrack.Keyframes);
        Assert.Equal((zoom.Id, 4 * Second, 2.0, 0.25, 0.75),
            (reloadedZoom.Id, reloadedZoom.MediaTime100Nanoseconds, reloadedZoom.Scale, reloadedZoom.FocusX, reloadedZoom.FocusY));

        // The same edits refuse a recording of another size.
        var other = source with { Width = 1920, Height = 1080 };
        // Only width and height change through the with-expression, so the size alone causes the
        // rejection.
        Assert.Throws<InvalidDataException>(() => loaded.ApplyTo(RecordingEditState.Create(other)));
    }
}
