using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class ExportFrameGeometryTests
{
    [Fact]
    public void ReducedResolutionRecordingKeepsTheSourceAspectAndNeverEnlarges()
    {
        Assert.Equal(new RecordingFrameContentSize(1728, 1080), RecordingFrameScaler.FitWithin(2560, 1600, 1920, 1080));
        Assert.Equal(new RecordingFrameContentSize(1280, 720), RecordingFrameScaler.FitWithin(1280, 720, 1920, 1080));
        // 1080 x 1920 at 0.5625 is 607.5 wide, and the half rounds to the even 608.
        Assert.Equal(new RecordingFrameContentSize(608, 1080), RecordingFrameScaler.FitWithin(1080, 1920, 1920, 1080));
    }

    [Fact]
    public void AspectReframeCutsTheLargestWindowAndPadsTheEncodeSizeToEven()
    {
        Assert.Equal(new RecordingEditVideoOutputPlan(608, 1080, 608, 1080),
            RecordingAspectReframe.ResolveEncodePlan(new(1920, 1080, 1920, 1080), RecordingOutputAspect.Vertical9x16));
        Assert.Equal(new RecordingEditVideoOutputPlan(864, 1080, 864, 1080),
            RecordingAspectReframe.ResolveEncodePlan(new(1920, 1080, 1920, 1080), RecordingOutputAspect.Portrait4x5));
        Assert.Equal(new RecordingEditVideoOutputPlan(405, 720, 406, 720),
            RecordingAspectReframe.ResolveEncodePlan(new(1280, 720, 1280, 720), RecordingOutputAspect.Vertical9x16));
        Assert.Equal(new RecordingEditVideoOutputPlan(1080, 608, 1080, 608),
            RecordingAspectReframe.ResolveEncodePlan(new(1080, 1920, 1080, 1920), RecordingOutputAspect.Wide16x9));
        // The source aspect, and a frame within half a percent of the aspect, are not reframed.
        Assert.Null(RecordingAspectReframe.ResolveEncodePlan(new(1920, 1080, 1920, 1080), RecordingOutputAspect.Source));
        Assert.Null(RecordingAspectReframe.ResolveEncodePlan(new(1080, 1080, 1080, 1080), RecordingOutputAspect.Square1x1));
        Assert.Null(RecordingAspectReframe.ResolveEncodePlan(new(1920, 1084, 1920, 1084), RecordingOutputAspect.Wide16x9));
    }

    [Fact]
    public void ReframeWindowFollowsTheSmoothedVisibleCursorAndStaysInsideTheFrame()
    {
        var source = new RecordingEditSourceInfo("take.mp4", 100_000_000, 1920, 1080, 0);
        var state = new RecordingEditState(source, new RecordingTrimRange(0, 100_000_000), RecordingEditSaveIntent.ExportEditedCopy)
        {
            OutputAspect = RecordingOutputAspect.Vertical9x16,
            TimelineSourceBounds = new RecordingTimelineBounds(0, 0, 1920, 1080),
            CursorSamples =
            [
                new RecordingTimelineCursorSample(0, 960, 540, RecordingTimelineCursorShape.Arrow, true),
                new RecordingTimelineCursorSample(2_000_000, 0, 540, RecordingTimelineCursorShape.Arrow, false),
                new RecordingTimelineCursorSample(4_000_000, 1920, 540, RecordingTimelineCursorShape.Arrow, true),
            ],
        };

        var track = RecordingAspectReframeTrack.Create(state, zoom: null)!;
        Assert.Equal(0.31640625, track.WindowWidth, 9);
        Assert.Equal(1d, track.WindowHeight);
        // Midway both visible samples weigh the same; the hidden one at the left edge is skipped.
        Assert.Equal((0.75, 0.5), Round(track.CenterAt(2_000_000)));
        // Weights fall off over 0.6 s: at 0.1 s the first sample weighs 5/6, the second 3/6.
        Assert.Equal((Round((0.5 * 5 + 1d * 3) / 8), 0.5), Round(track.CenterAt(1_000_000)));
        // Near the right edge the window is held in so it still fits; far from every sample the
        // nearest one is held.
        Assert.Equal((Round(1 - 0.31640625 / 2), 0.5), Round(track.CenterAt(4_000_000)));
        Assert.Equal((Round(1 - 0.31640625 / 2), 0.5), Round(track.CenterAt(90_000_000)));
        Assert.Equal((0.5, 0.5), Round(track.CenterAt(-20_000_000)));

        Assert.Null(RecordingAspectReframeTrack.Create(state with { OutputAspect = RecordingOutputAspect.Source }, zoom: null));
    }

    private static double Round(double value) => Math.Round(value, 5);

    private static (double, double) Round((double X, double Y) point) => (Round(point.X), Round(point.Y));
}
