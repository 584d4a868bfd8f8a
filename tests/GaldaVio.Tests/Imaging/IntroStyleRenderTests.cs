/*
 * Checks the intro style renderer on 320 x 180 frames. The default style's background must fill
 * the corners, and both the headline text and the moment in time must change the output. A solid
 * intro background colour must land in BGRA byte order. A headline with RGB split must keep its
 * fill opacity. Render clears to transparent before drawing, so any opaque pixel comes from the
 * style.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class IntroStyleRenderTests
{
    [Fact]
    public void TheDefaultStyleDrawsItsBackgroundAndTheHeadline()
    {
        // Every test here either resolves the default style or parses one inline.
        var style = IntroStyleLibrary.Resolve(IntroStyleLibrary.DefaultId);
        var clock = new IntroPhaseClock(1, 2, 1);

        using var hello = Render(style, clock, "Hello", 2.0);
        using var world = Render(style, clock, "World", 2.0);
        using var early = Render(style, clock, "Hello", 0.05);

        // The style's background covers the frame, so the corners are opaque.
        Assert.Equal(255, hello.GetPixel(0, 0).Alpha);
        Assert.Equal(255, hello.GetPixel(319, 179).Alpha);
        // More than one distinct pixel value shows the frame is not a single flat fill.
        Assert.True(Distinct(hello) > 1);
        // The headline is drawn: another headline changes the frame, and so does another moment.
        Assert.NotEqual(hello.Bytes, world.Bytes);
        // Time 0.05 and time 2.0 give different frames under the same clock.
        Assert.NotEqual(hello.Bytes, early.Bytes);
    }

    [Fact]
    public void ASolidIntroBackgroundFillsTheFrame()
    {
        var style = IntroStyleLibrary.Resolve(IntroStyleLibrary.DefaultId);
        // With no background source, the test expects BackgroundColorBgra to show at the corner.
        var intro = RecordingIntroScene.CreateForStyle(style, "Hello", "") with { BackgroundSource = null, BackgroundColorBgra = 0xFF2040C0 };
        var frame = new byte[320 * 180 * 4];

        // 20_000_000 ticks is two seconds.
        RecordingAuthoredPresentationRenderer.RenderIntroFrame(frame, 320, 180, 320 * 4, 20_000_000, intro);

        // The corner shows the chosen colour, in BGRA byte order.
        Assert.Equal(new byte[] { 0xC0, 0x40, 0x20, 0xFF }, frame[..4]);
    }

    [Fact]
    public void AnRgbSplitHeadlineKeepsItsFillOpacity()
    {
        var style = IntroStyle.Parse("""
            {"version": 1, "id": "split", "name": "Split", "palette": {"text": "#FFFFFF"}, "layers": [
              {"kind": "text", "name": "headline", "slot": "headline", "size": 0.3, "rgbSplit": 12, "fillOpacity": 0.5}]}
            """).Style!;

        using var frame = Render(style, new IntroPhaseClock(1, 2, 1), "Hello", 2.0);

        // Half-opaque white text stays half opaque where the three channels overlap.
        Assert.InRange(frame.Pixels.Max(pixel => pixel.Alpha), 100, 140);
    }

    private static SKBitmap Render(IntroStyle style, IntroPhaseClock clock, string headline, double time)
    {
        // Only the headline is set; the other texts are empty.
        var inputs = new IntroRenderInputs(headline, "", "", "", 0, 0, 0, null!, 1, null!, [], true);
        // A premultiplied BGRA bitmap is used, so GetPixel and Bytes read the drawn result
        // directly.
        var bitmap = new SKBitmap(new SKImageInfo(320, 180, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        IntroStyleRenderer.Render(canvas, 320, 180, style, inputs, clock, time);
        canvas.Flush();
        return bitmap;
    }

    /// <summary>
    /// Counts distinct pixel colours in the bitmap.
    /// </summary>
    private static int Distinct(SKBitmap bitmap) => bitmap.Pixels.Distinct().Count();
}
