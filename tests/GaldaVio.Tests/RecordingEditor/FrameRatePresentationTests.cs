/*
 * Pins the wording of RecordingFrameRatePresentation. Format snaps near-whole rates and calls
 * invalid ones unknown. Describe keeps the output rate apart from the source motion and caps the
 * output. DescribeCompact gives the short form.
 */
using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.RecordingEditor;

public class FrameRatePresentationTests
{
    [Fact]
    public void SourceAndOutputRatesAreWordedApartAndClamped()
    {
        // 59.996 is shown as 60, while 29.97 keeps its decimals, so only near-whole rates snap.
        Assert.Equal("60 FPS", RecordingFrameRatePresentation.Format(59.996));
        Assert.Equal("29.97 FPS", RecordingFrameRatePresentation.Format(29.97));
        Assert.Equal("unknown FPS", RecordingFrameRatePresentation.Format(double.NaN));
        // Zero counts as unknown, like NaN.
        Assert.Equal("unknown FPS", RecordingFrameRatePresentation.Format(0));

        // Output above the source says the source motion stays at its own rate.
        Assert.Equal(
            "Ultra quality · 60 FPS output. Source motion remains 30 FPS; authored camera, text, and effects render at 60 FPS.",
            RecordingFrameRatePresentation.Describe(30, 60, RecordingQualityPreset.Ultra));
        // 240 is clamped to 120; a 59.995 source is not exceeded by 60 output.
        Assert.StartsWith("High quality · 120 FPS output.", RecordingFrameRatePresentation.Describe(24, 240, RecordingQualityPreset.High));
        // 59.995 already counts as 60, so the "remains" wording for an output above the source is
        // not used.
        Assert.Equal("Balanced quality · 60 FPS output. Source motion is 60 FPS.",
            RecordingFrameRatePresentation.Describe(59.995, 60, RecordingQualityPreset.Balanced));
        // A negative source rate is reported as unavailable, and the 5 requested is shown as 10.
        Assert.Equal("10 FPS authored output · source rate unavailable",
            RecordingFrameRatePresentation.DescribeCompact(-1, 5));
        Assert.Equal("24 FPS source detail · authored motion 60 FPS",
            RecordingFrameRatePresentation.DescribeCompact(24, 60));
    }
}
