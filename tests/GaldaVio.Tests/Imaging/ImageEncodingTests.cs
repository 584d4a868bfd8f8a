/*
 * Checks three output paths. PNG encoding must keep straight-alpha pixels byte for byte. The GIF
 * palette quantizer must keep a few flat colours exactly, or cut noise down to the colour target
 * that quality implies. Composing a window with a transparent background must give straight alpha
 * at rounded corners without darkening the colour. Each frame is a hand-built BGRA buffer on a 96
 * DPI test display.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;
using Xunit;

namespace GaldaVio.Tests.Imaging;

public sealed class ImageEncodingTests
{
    [Fact]
    public void PngOutputDecodesToTheSamePixels()
    {
        const int width = 7, height = 5;
        var pixels = new byte[width * height * 4];
        // A fixed seed makes the random pixels the same on every run.
        new Random(3).NextBytes(pixels);
        // Half the pixels are opaque, the rest carry their own alpha.
        for (var index = 3; index < pixels.Length; index += 8) pixels[index] = 255;
        var display = new DisplayDescriptor(0, "test", new DesktopPhysicalRect(0, 0, width, height), 96, 96, 1, true);
        var frame = new AcquiredFrame(pixels, width, height, display, "B8G8R8A8_UNORM", "sRGB", "straight", false, 0);

        var png = PngEncoder.Encode(frame);
        // The fixed eight-byte signature that starts every PNG file.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        // Decoded straight, as written, so colours under partial alpha compare exactly.
        using var codec = SKCodec.Create(new MemoryStream(png));
        Assert.Equal((width, height), (codec.Info.Width, codec.Info.Height));
        // Asking for unpremultiplied BGRA matches the source layout, so no alpha scaling alters
        // the colour bytes.
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var decoded = new byte[info.BytesSize];
        unsafe
        {
            fixed (byte* target = decoded)
            {
                // The codec writes straight into the pinned array, which must stay fixed until the
                // call returns.
                Assert.Equal(SKCodecResult.Success, codec.GetPixels(info, (nint)target));
            }
        }

        Assert.Equal(pixels, decoded);
    }

    [Fact]
    public void GifPaletteKeepsExactColoursOrStaysWithinItsSize()
    {
        // Three flat colours fit, so they are kept exactly and the content reads as flat UI.
        var flat = new GifPaletteQuantizer();
        var stripes = new byte[30 * 10 * 4];
        uint[] colours = [0xFF2040C0, 0xFFFFFFFF, 0xFF101010];
        for (var pixel = 0; pixel < 300; pixel++)
        {
            // Each row is 30 pixels wide: columns 0 to 9 take the first colour, 10 to 19 the
            // second and 20 to 29 the third.
            var colour = colours[pixel % 30 / 10];
            // On a little-endian machine the word 0xFF2040C0 is written as bytes C0 40 20 FF,
            // which is BGRA order.
            BitConverter.GetBytes(colour).CopyTo(stripes, pixel * 4);
        }
        flat.AddFrame(stripes, 30, 10, 120);
        var exact = flat.BuildPalette(GifRecordingOptions.Default);
        // The exact palette comes back in ascending numeric order.
        Assert.Equal(colours.Order().ToArray(), exact.Palette);
        Assert.Equal((GifContentMode.FlatUi, GifDitherMode.None), (exact.ContentMode, exact.DitherMode));

        // Noise with thousands of colours at the lowest quality is cut to the 32-colour target.
        var noisy = new GifPaletteQuantizer();
        var noise = new byte[64 * 64 * 4];
        new Random(5).NextBytes(noise);
        for (var index = 3; index < noise.Length; index += 4) noise[index] = 255;
        // The frame is forced fully opaque, so only colour diversity drives the reduction.
        noisy.AddFrame(noise, 64, 64, 256);
        var options = GifRecordingOptions.Default with { Quality = 1 };
        var reduced = noisy.BuildPalette(options);
        // Quality 1 normalises to a target of 32 colours.
        Assert.Equal(32, options.Normalize().TargetPaletteColorCount);
        Assert.InRange(reduced.Palette.Length, 2, 32);
        // All 64 * 64 = 4096 pixels were sampled.
        Assert.Equal(64 * 64, reduced.SampledPixels);
    }

    [Fact]
    public void TransparentWindowCaptureKeepsColourAtRoundedCorners()
    {
        var pixels = Enumerable.Repeat((byte)255, 16 * 16 * 4).ToArray();
        var bounds = new DesktopPhysicalRect(0, 0, 16, 16);
        var display = new DisplayDescriptor(0, "test", bounds, 96, 96, 1, true);
        var frame = new AcquiredFrame(pixels, 16, 16, display, "B8G8R8A8_UNORM", "sRGB", "opaque", false, 0);
        // The window bounds equal the display bounds, so the whole frame is the window.
        var window = new WindowDescriptor(0, 0, "app", "title", "class", display, bounds, bounds, bounds, false, true, 8);

        var composed = WindowImagePipeline.Compose(frame, window, WindowCaptureOptions.ContentTransparent);

        // The output is straight alpha: a white window stays white where the corner fades it out.
        var output = composed.BgraPixels.ToArray();
        // Some alpha strictly between 0 and 255 shows the corners are faded, not cut.
        Assert.Contains(output.Where((_, index) => index % 4 == 3), alpha => alpha is > 0 and < 255);
        for (var index = 0; index < output.Length; index += 4)
        {
            // Every visible pixel keeps 255 in all three colour bytes. Premultiplied output would
            // have scaled them down under partial alpha.
            if (output[index + 3] > 0) Assert.Equal((255, 255, 255), (output[index], output[index + 1], output[index + 2]));
        }
    }
}
