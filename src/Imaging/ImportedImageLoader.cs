/*
 * Decodes image files or in-memory encodings with SkiaSharp, rejecting any input outside fixed or
 * caller-supplied limits. It has two paths. Load decodes to straight-alpha BGRA sRGB pixels and
 * wraps them in an AcquiredFrame on a display built from the image, producing an
 * EditableProjectDocument. LoadLayer re-encodes the image to PNG as an ImportedImageLayer. Each
 * public entry point checks the encoded length before decoding, and ValidateDimensions runs before
 * any pixel buffer is allocated.
 */
using GaldaVio.Core;
using SkiaSharp;
using System.IO;
using System.Runtime.InteropServices;

namespace GaldaVio.Imaging;

// The tool's own image decoding seam: turns an image file or an in-memory
// encoding into an editable project document or a normalized image layer.
internal static class ImportedImageLoader
{
    /// <summary>
    /// Each side must be between 1 and 16,384 pixels.
    /// </summary>
    private const int MaximumDimension = 16_384;
    /// <summary>
    /// Limit on decoded size at 4 bytes per pixel, which is 536,870,912 bytes. An 11,585 by 11,585
    /// image needs 536,848,900 bytes and passes. A 16,384-square image needs 1 GiB and is rejected
    /// even though both sides are in range.
    /// </summary>
    private const long MaximumPixelBytes = 512L * 1024L * 1024L;
    // Bounds untrusted image-file size before the decoder or any private buffer
    // sees the data.
    private const int MaximumEncodedBytes = 256 * 1024 * 1024;

    public static EditableProjectDocument Load(string path)
    {
        // Null, empty or whitespace paths throw ArgumentException before the file system is
        // touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Preflight with a bounded metadata probe before the file is opened
        // for decoding.
        var fileInfo = new FileInfo(path);
        // A missing file, an empty file and an oversized file all raise the same
        // InvalidDataException.
        if (!fileInfo.Exists
            || fileInfo.Length <= 0
            || fileInfo.Length > MaximumEncodedBytes)
        {
            throw new InvalidDataException(
                "The imported image exceeds the bounded encoded-image budget.");
        }

        using var stream = File.OpenRead(path);
        // Only the file name, not the directory, becomes the source name shown for the document.
        return Load(stream, Path.GetFileName(path));
    }

    // Decodes an in-memory image (e.g. a clipboard bitmap converted to a
    // portable encoding) through the identical decoder and size budget as
    // Load.
    public static EditableProjectDocument Load(
        byte[] encodedBytes,
        string sourceName = "Clipboard image")
    {
        ArgumentNullException.ThrowIfNull(encodedBytes);
        // Empty arrays are rejected as well as oversized ones.
        if (encodedBytes.Length > MaximumEncodedBytes || encodedBytes.Length == 0)
        {
            throw new InvalidDataException(
                "The imported image exceeds the bounded encoded-image budget.");
        }

        // A read-only stream over the caller's array, handed to the same decode path as file
        // input.
        using var stream = new MemoryStream(encodedBytes, writable: false);
        return Load(stream, sourceName);
    }

    private static EditableProjectDocument Load(Stream stream, string sourceName)
    {
        using var data = SKData.Create(stream);
        // A null result from the decoder is reported as an undecodable image.
        using var image = SKImage.FromEncodedData(data)
            ?? throw new InvalidDataException("The selected image could not be decoded.");
        int width = image.Width;
        int height = image.Height;
        // Dimensions are checked before the allocation below, so width * height * 4 stays within
        // the 512 MiB budget and the checked multiply cannot overflow.
        ValidateDimensions(width, height);

        using var colorSpace = SKColorSpace.CreateSrgb();
        // Target layout for ReadPixels: 8-bit BGRA, unpremultiplied, sRGB. Skia converts from
        // whatever the source format is into this layout.
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul, colorSpace);
        // One tightly packed 4-byte pixel per position. For example, 1920 by 1080 gives 8,294,400
        // bytes.
        byte[] pixels = new byte[checked(width * height * 4)];
        // Pinned so the GC cannot move the array while Skia writes through the raw address. The
        // finally block frees the pin even if the read fails.
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            // The row stride is exactly width * 4, with no padding, to match the array size.
            if (!image.ReadPixels(info, pinned.AddrOfPinnedObject(), checked(width * 4), 0, 0))
            {
                throw new InvalidDataException("The selected image pixel decode failed.");
            }
        }
        finally
        {
            pinned.Free();
        }

        // Record whether the source carries any transparency so the frame's
        // alpha is reported as straight rather than opaque.
        bool hasTransparency = false;
        // Tests the alpha byte, at offset 3 of each BGRA pixel, and stops at the first value below
        // 255. A fully opaque image ends up labelled "opaque".
        for (int alphaIndex = 3; alphaIndex < pixels.Length; alphaIndex += 4)
        {
            if (pixels[alphaIndex] != 255)
            {
                hasTransparency = true;
                break;
            }
        }

        // Rectangle at the origin with the image size, used as both the display bounds and the
        // frame region.
        var bounds = new DesktopPhysicalRect(0, 0, width, height);
        var display = new DisplayDescriptor(
            IntPtr.Zero,
            sourceName,
            bounds,
            96.0,
            96.0,
            1.0,
            true,
            null,
            DisplayRotation.Unknown);
        // The format and colour-space strings describe the exact layout read above. The alpha mode
        // comes from the transparency scan.
        var frame = new AcquiredFrame(
            pixels,
            width,
            height,
            display,
            "B8G8R8A8_UNORM",
            "sRGB",
            hasTransparency ? "straight" : "opaque",
            false,
            0,
            "1",
            CaptureSourceKind.Display,
            null,
            bounds,
            null,
            "imported-image",
            null,
            null);
        return EditableProjectDocument.Create(frame);
    }

    /// <summary>
    /// Uses the class-wide limits.
    /// </summary>
    public static ImportedImageLayer LoadLayer(string path)
    {
        return LoadLayer(
            path,
            maximumEncodedBytes: MaximumEncodedBytes,
            maximumDimension: MaximumDimension,
            maximumPixelBytes: MaximumPixelBytes);
    }

    public static ImportedImageLayer LoadLayer(
        string path,
        int maximumEncodedBytes,
        int maximumDimension,
        long maximumPixelBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Each limit must be positive. Zero or negative values throw before any file access.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maximumEncodedBytes, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maximumDimension, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maximumPixelBytes, 0);

        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists
            || fileInfo.Length <= 0
            || fileInfo.Length > maximumEncodedBytes)
        {
            throw new InvalidDataException(
                "The selected image exceeds the bounded image-layer file budget.");
        }

        // Reads the whole file. The private overload checks the length again on the bytes actually
        // read.
        return LoadLayer(
            File.ReadAllBytes(path),
            maximumEncodedBytes,
            maximumDimension,
            maximumPixelBytes);
    }

    public static ImportedImageLayer LoadLayer(byte[] encodedBytes)
    {
        return LoadLayer(
            encodedBytes,
            maximumEncodedBytes: MaximumEncodedBytes,
            maximumDimension: MaximumDimension,
            maximumPixelBytes: MaximumPixelBytes);
    }

    private static ImportedImageLayer LoadLayer(
        byte[] encodedBytes,
        int maximumEncodedBytes,
        int maximumDimension,
        long maximumPixelBytes)
    {
        ArgumentNullException.ThrowIfNull(encodedBytes);
        if (encodedBytes.Length == 0 || encodedBytes.Length > maximumEncodedBytes)
        {
            throw new InvalidDataException(
                "The image layer exceeds the bounded encoded-image budget.");
        }

        // Copies the bytes into Skia-owned data, so the decoded image does not depend on the
        // caller's array.
        using var data = SKData.CreateCopy(encodedBytes);
        using var image = SKImage.FromEncodedData(data)
            ?? throw new InvalidDataException("The image layer could not be decoded.");
        // Checked against the caller's limits rather than the class defaults.
        ValidateDimensions(image.Width, image.Height, maximumDimension, maximumPixelBytes);

        // Every source format is re-encoded as PNG.
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidDataException("The image layer could not be normalized to PNG.");
        byte[] png = encoded.ToArray();
        // The PNG can be larger than the input, for example for a photo that arrived as a compact
        // lossy file. For that reason the budget is applied again to the normalized bytes.
        if (png.Length > maximumEncodedBytes)
        {
            throw new InvalidDataException(
                "The normalized image layer exceeds the bounded encoded-image budget.");
        }

        return new ImportedImageLayer(png, image.Width, image.Height);
    }

    private static void ValidateDimensions(int width, int height)
    {
        // Applies the class-wide limits.
        ValidateDimensions(width, height, MaximumDimension, MaximumPixelBytes);
    }

    private static void ValidateDimensions(
        int width,
        int height,
        int maximumDimension,
        long maximumPixelBytes)
    {
        // Zero and negative sizes are rejected along with oversized ones.
        if (width <= 0 || height <= 0 ||
            width > maximumDimension || height > maximumDimension)
        {
            throw new InvalidDataException("The selected image dimensions exceed the supported editor limits.");
        }

        // Computed in long. The largest allowed sides give 16,384 * 16,384 * 4 = 1,073,741,824,
        // which fits.
        if (checked((long)width * height * 4) > maximumPixelBytes)
        {
            throw new InvalidDataException("The selected image exceeds the bounded editor memory budget.");
        }
    }
}

// Normalized PNG payload for an additional image layer.
internal sealed record ImportedImageLayer(byte[] PngBytes, int Width, int Height);
