/*
 * Round-trips an editable project through EditableProjectStore.SaveAsync and LoadAsync in a
 * temporary folder. It checks that the original pixels, the crop, each annotation kind, the
 * image-layer PNG bytes and the canvas background survive. It also checks that a non-project file
 * is rejected with InvalidDataException. Frame builds small BGRA frames with opaque alpha for the
 * original image and the PNG assets.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;

namespace GaldaVio.Tests.Core;

public sealed class EditableProjectStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder under the temp path, which Dispose removes along with
    /// its contents.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "galdavio-project-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public async Task AProjectRoundTripsItsOriginalAnnotationsImageLayersAndBackground()
    {
        var original = Frame(6, 4, index => (byte)(index * 7));
        var layerPng = PngEncoder.Encode(Frame(2, 2, index => 200));
        var backgroundPng = PngEncoder.Encode(Frame(3, 3, index => 90));
        var layerId = Guid.NewGuid();
        var document = EditableProjectDocument.Create(original) with
        {
            CropBounds = new ImagePixelRect(1, 1, 5, 4),
            Objects =
            [
                new RectangleAnnotation(Guid.NewGuid(), new AnnotationRect(1, 1, 3, 2), 0xFFFF0000, 2, 0, false),
                new PrivacyAnnotation(Guid.NewGuid(), new AnnotationRect(0, 0, 2, 2), PrivacyMode.Pixelate, 8),
                new ImageLayerAnnotation(layerId, new AnnotationRect(2, 2, 2, 2), "stale-name.png", 2, 2, 0, 0, false, 0, 0, 0, 0) { EncodedPng = layerPng },
            ],
            CanvasStyle = CanvasVisualStyle.Default with { CornerRadius = 12, BackgroundImagePng = backgroundPng },
        };
        var path = Path.Combine(_directory, "capture.galdavio");

        await EditableProjectStore.SaveAsync(document, path, CancellationToken.None);
        var loaded = await EditableProjectStore.LoadAsync(path, CancellationToken.None);

        Assert.Equal(document.CropBounds, loaded.CropBounds);
        // The pixels are compared byte for byte, so the save must keep them exactly.
        Assert.Equal(original.BgraPixels.ToArray(), loaded.Original.BgraPixels.ToArray());
        Assert.Collection(
            loaded.Objects,
            rectangle => Assert.Equal(document.Objects[0], rectangle),
            privacy => Assert.Equal(PrivacyMode.Pixelate, Assert.IsType<PrivacyAnnotation>(privacy).Mode),
            layer =>
            {
                var image = Assert.IsType<ImageLayerAnnotation>(layer);
                // The entry name "stale-name.png" given at creation is replaced on load by the
                // name derived from the layer's id, while the PNG bytes come back unchanged.
                Assert.Equal(EditableProjectStore.GetImageEntryName(layerId), image.AssetEntryName);
                Assert.Equal(layerPng, image.EncodedPng);
            });
        Assert.Equal(12, loaded.CanvasStyle!.CornerRadius);
        Assert.Equal(backgroundPng, loaded.CanvasStyle.BackgroundImagePng);

        // Anything that is not a project is refused as invalid data, not a crash.
        var notAProject = Path.Combine(_directory, "note.galdavio");
        await File.WriteAllTextAsync(notAProject, "not a zip");
        await Assert.ThrowsAsync<InvalidDataException>(() => EditableProjectStore.LoadAsync(notAProject, CancellationToken.None));
    }

    private static AcquiredFrame Frame(int width, int height, Func<int, byte> value)
    {
        var pixels = new byte[width * height * 4];
        for (var index = 0; index < pixels.Length; index++)
        {
            // Every fourth byte, the alpha in B, G, R, A order, is set to 255, and the other bytes
            // come from value. In the original frame each byte is index × 7 wrapped to a byte, so
            // index 40 gives 280, which wraps to 24.
            pixels[index] = (index & 3) == 3 ? (byte)255 : value(index);
        }

        var display = new DisplayDescriptor(0, "test", new DesktopPhysicalRect(0, 0, width, height), 96, 96, 1.0, true);
        return new AcquiredFrame(pixels, width, height, display, "B8G8R8A8_UNORM", "sRGB", "opaque", false, 0);
    }
}
