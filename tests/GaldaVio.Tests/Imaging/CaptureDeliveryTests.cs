/*
 * Checks that pinning a capture writes an image into the quick-access folder. Each test runs with
 * the data folders pointed at its own temporary root, which is removed on dispose, so the folder
 * starts empty. Two deliveries of the same frame must give two different files. The first file
 * must decode to the original size and to the original colour at one sampled pixel.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;
using Xunit;

namespace GaldaVio.Tests.Imaging;

// These tests point the data folders at their own folder while they run: one at a time.
[Collection("XDG_DATA_HOME")]
public sealed class CaptureDeliveryTests : IDisposable
{
    /// <summary>
    /// Field initialisers run in written order, so this data root exists before AppPaths below is
    /// created.
    /// </summary>
    private readonly TestDataRoot _data = new();
    private readonly AppPaths _paths = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task PinnedCapturesAreWrittenToQuickAccessWhereTheyReadBackAndNeverOverwriteEachOther()
    {
        // Text analysis runs only for fringe cleanup, which the default recipe leaves off.
        var service = new CaptureDeliveryService(new ArtifactStore(_paths), null!, null!, null!, null!);
        var pixels = new byte[8 * 6 * 4];
        for (var index = 0; index < pixels.Length; index++)
        {
            // Every alpha byte is 255, and each colour byte is its index times 5, wrapping at 256,
            // so neighbouring pixels differ.
            pixels[index] = (index & 3) == 3 ? (byte)255 : (byte)(index * 5);
        }
        var display = new DisplayDescriptor(0, "test", new DesktopPhysicalRect(0, 0, 8, 6), 96, 96, 1.0, true);
        var frame = new AcquiredFrame(pixels, 8, 6, display, "B8G8R8A8_UNORM", "sRGB", "opaque", false, 0);

        var first = await service.DeliverAsync(frame, PostCaptureAction.Pin, CancellationToken.None);
        var second = await service.DeliverAsync(frame, PostCaptureAction.Pin, CancellationToken.None);

        Assert.Equal(CaptureResultKind.Success, first.Kind);
        var firstFile = first.Artifact!.FullPath;
        var secondFile = second.Artifact!.FullPath;
        Assert.Equal(_paths.QuickAccessDirectory, Path.GetDirectoryName(firstFile));
        Assert.NotEqual(firstFile, secondFile);
        // Exactly two files show that the second pin did not overwrite the first.
        Assert.Equal(2, Directory.GetFiles(_paths.QuickAccessDirectory).Length);
        using var decoded = SKBitmap.Decode(firstFile);
        Assert.Equal((8, 6), (decoded.Width, decoded.Height));
        var color = decoded.GetPixel(3, 2);
        // Pixel (3, 2) in an 8-pixel row starts at byte (2 * 8 + 3) * 4 = 76.
        var at = (2 * 8 + 3) * 4;
        // The source is BGRA, so its first three bytes are compared with blue, green and red.
        Assert.Equal((pixels[at], pixels[at + 1], pixels[at + 2]), (color.Blue, color.Green, color.Red));
    }
}
