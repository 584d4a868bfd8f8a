/*
 * Checks subtitle handling end to end: a trimmed export writes an SRT sidecar next to the video
 * that reads back correctly, burn-in draws onto a raw pixel buffer, and the parser drops bad
 * blocks while keeping good ones. Times are in 100-nanosecond ticks throughout.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests;

public sealed class SubtitleTests
{
    /// <summary>
    /// Ticks per second: 10,000,000 units of 100 ns.
    /// </summary>
    private const long Second = 10_000_000;

    [Fact]
    public void ExportWritesATrimmedSidecarThatParsesBack()
    {
        var source = new RecordingEditSourceInfo("video.mp4", 10 * Second, 1280, 720, 1);
        var track = new RecordingSubtitleTrack
        {
            Cues =
            [
                new RecordingSubtitleCue(Guid.NewGuid(), 0, 2 * Second, "cut away"),
                new RecordingSubtitleCue(Guid.NewGuid(), 3 * Second, 5 * Second, "<b>kept</b> --> &amp; shown"),
            ],
        };
        // Trimming to 2s–8s drops the 0–2s cue and shifts the 3–5s cue to 1–3s.
        var state = new RecordingEditState(source, new RecordingTrimRange(2 * Second, 8 * Second), RecordingEditSaveIntent.ExportEditedCopy)
            .WithSubtitles(track);
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string video = Path.Combine(folder, "export.mp4");
            // The export expects a finished ".part" file to move into place, so one is written
            // before each call.
            File.WriteAllBytes(video + ".part", [0]);
            string? sidecar = MediaFoundationRecordingExportSession.MoveIntoPlace(state, video + ".part", video);
            Assert.Equal(Path.Combine(folder, "export.srt"), sidecar);
            // The SRT text uses CRLF line endings and comma-separated milliseconds.
            Assert.StartsWith("1\r\n00:00:01,000 --> 00:00:03,000\r\n", File.ReadAllText(sidecar!));

            var parsed = SubtitleFormats.ParseFile(sidecar!);
            var cue = Assert.Single(parsed.Cues);
            Assert.Equal((1 * Second, 3 * Second, "kept --> & shown"), (cue.Start100Nanoseconds, cue.End100NanosecondsExclusive, cue.Text));
            Assert.Equal("SubRip", parsed.Format);

            File.Delete(sidecar!);
            // The first call moved the ".part" file away, so it is recreated here.
            File.WriteAllBytes(video + ".part", [0]);
            Assert.Null(MediaFoundationRecordingExportSession.MoveIntoPlace(state.WithSubtitles(track with { WriteSidecar = false }), video + ".part", video));
            Assert.False(File.Exists(sidecar));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void BurnInDrawsTheCueOnTheFrame()
    {
        const int width = 320, height = 180;
        var pixels = new byte[width * height * 4];
        var track = new RecordingSubtitleTrack { Cues = [new RecordingSubtitleCue(Guid.NewGuid(), 0, 2 * Second, "Hello there")] };
        // The buffer starts all zero and the cue is active at the 1s mark, so any nonzero byte
        // shows that text was drawn.
        RecordingAuthoredPresentationRenderer.RenderSubtitlesInPlace(pixels, width, height, width * 4, Second, track);
        Assert.Contains(pixels, value => value != 0);
    }

    [Fact]
    public void ParsingSkipsMalformedBlocksAndKeepsTheRest()
    {
        string vtt = "WEBVTT\n\nNOTE header\n\n00:05.000 --> 00:04.000\nends before it starts\n\n"
                     + "intro\n00:01.500 --> 00:02.000\nsecond\n\nno timing line here\n\n00:00.250 --> 00:01.000\nfirst\n";
        var parsed = SubtitleFormats.Parse(vtt);
        Assert.Equal("WebVTT", parsed.Format);
        // The reversed-timing block and the block without a timing line are counted as skipped;
        // the NOTE block is not.
        Assert.Equal(2, parsed.SkippedBlocks);
        Assert.Equal(new[] { "first", "second" }, parsed.Cues.Select(cue => cue.Text));
        // The cues come back sorted by start time, and 00:00.250 is 2,500,000 ticks.
        Assert.Equal(2_500_000, parsed.Cues[0].Start100Nanoseconds);

        // A seconds field of 61 is out of range.
        Assert.False(SubtitleFormats.TryParseTimestamp("00:61.000", out _));
        // An arrow inside cue text is written as "->".
        Assert.Equal("WEBVTT\n\n00:00:01.000 --> 00:00:02.000\na -> b\n\n",
            SubtitleFormats.WriteVtt([new SubtitleFileCue(Second, 2 * Second, "a --> b")]));
    }
}
