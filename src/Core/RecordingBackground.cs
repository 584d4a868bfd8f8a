using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Core;

/// <summary>
/// Authored canvas background for a recording. <see cref="Kind"/> is the fill:
/// <see cref="RecordingBackgroundKind.Transparent"/> is the deliberate "leave it transparent" case.
/// <see cref="Legacy"/> is NOT a background: it means no background was captured.
/// </summary>
/// <remarks>
/// The bitmap-carrying shape makes reference equality insufficient: <see cref="RendersSameAs"/>.
/// </remarks>
internal sealed record RecordingBackground(
    RecordingBackgroundKind Kind = RecordingBackgroundKind.Legacy,
    uint SolidBgra = 0xFF1B1D24,
    string GradientId = "aurora",
    CanvasBackgroundImageScaleMode ImageScale = default,
    CanvasBackgroundImageAlignment ImageAlignment = CanvasBackgroundImageAlignment.Center)
{
    /// <summary>
    /// Set only for a shipped background; Normalize and the persistence methods drop it for every
    /// kind except Image, and a saved built-in image travels by this id alone.
    /// </summary>
    public string BuiltInId
    {
        get;
        init;
    }

    /// <summary>
    /// Base64 (no line wraps) is always about 4/3 of the raw bytes, so a cap of
    /// <c>4608 KiB * 4/3</c> is exactly 6 MiB of base64 text.
    /// </summary>
    public const long MaximumImageBase64Bytes = 4608L * 1024L * 4L / 3L;

    /// <summary>
    /// The longest encoded image side (pixels) an import keeps before it is downscaled.
    /// </summary>
    public const int MaximumImageLongSide = 3840;

    /// <summary>
    /// The largest decoded width or height a stored background image may have.
    /// </summary>
    public const int MaximumDecodedImageDimension = 16384;

    /// <summary>
    /// The all-defaults record: Kind Legacy, so it stands for "no background captured", not a black
    /// or transparent fill.
    /// </summary>
    public static RecordingBackground Legacy { get; } = new();
    public static RecordingBackground Transparent { get; } = new(RecordingBackgroundKind.Transparent);

    /// <summary>The decoded image bytes of an image background. Never serialized.</summary>
    [JsonIgnore]
    public byte[] ImagePng
    {
        get;
        init;
    } = Array.Empty<byte>();

    /// <summary>
    /// The image bytes as a base64 string, as stored in a saved edit project.
    /// </summary>
    public string ImageDataBase64
    {
        get;
        init;
    }

    /// <summary>
    /// Whether no background was captured.
    /// </summary>
    [JsonIgnore]
    public bool IsLegacy => Kind == RecordingBackgroundKind.Legacy;

    /// <summary>
    /// Device-side backdrop of a gradient background. Never serialized; compared by
    /// <see cref="RendersSameAs"/> for gradients.
    /// </summary>
    [JsonIgnore]
    public DeviceBackdrop DeviceGradient { get; init; }

    /// <summary>Whether the background fully covers the frame.</summary>
    [JsonIgnore]
    public bool IsOpaque => Kind switch
    {
        RecordingBackgroundKind.Transparent => false,
        RecordingBackgroundKind.Solid => (SolidBgra >> 24) == 0xFF,
        RecordingBackgroundKind.Image => ImageScale != CanvasBackgroundImageScaleMode.Fit && !ImageHasAlpha(ImagePng),
        _ => true
    };

    /// <summary>
    /// Brings any background, including a freshly read one, into a renderable shape: undefined enum
    /// values fall back to defaults and an Image with no bytes becomes Legacy.
    /// </summary>
    public RecordingBackground Normalize()
    {
        // Kind is checked below, but the built-in lookup keys off the raw Kind, so an undefined
        // value never loads an asset.
        var kind = Enum.IsDefined(Kind) ? Kind : RecordingBackgroundKind.Legacy;
        var builtInId = Kind == RecordingBackgroundKind.Image ? BuiltInId : null;
        var imagePng = ImagePng;

        if (builtInId != null)
        {
            // A built-in image is always reloaded from the assets, so any bytes already in
            // ImagePng are replaced.
            imagePng = BuiltInBackgrounds.TryGetImageBytes(builtInId) ?? Array.Empty<byte>();
            if (imagePng.Length == 0)
            {
                // The built-in asset is missing on this machine; the empty image below turns
                // the background into a legacy one.
                builtInId = null;
            }
        }

        var scaleMode = Enum.IsDefined(ImageScale) ? ImageScale : default;
        var alignment = Enum.IsDefined(ImageAlignment) ? ImageAlignment : CanvasBackgroundImageAlignment.Center;
        // Runs after the built-in lookup so that a missing asset, which leaves an empty array,
        // also demotes the kind.
        if (kind == RecordingBackgroundKind.Image && (imagePng is null || imagePng.Length == 0))
        {
            kind = RecordingBackgroundKind.Legacy;
        }

        // Ids longer than 64 characters are not looked up; like a null or empty id they get the
        // default preset.
        var gradientId = GradientId is { Length: > 0 and <= 64 }
            ? BackgroundGradientPresets.Find(GradientId).Id
            : BackgroundGradientPresets.Default.Id;

        // ImageDataBase64 is cleared because the decoded bytes in ImagePng are now the only image
        // source.
        return this with
        {
            Kind = kind,
            ImageScale = scaleMode,
            ImageAlignment = alignment,
            GradientId = gradientId,
            BuiltInId = builtInId,
            ImagePng = imagePng,
            ImageDataBase64 = null
        };
    }

    /// <summary>
    /// Compares only what is drawn for the shared Kind. Images compare by array reference, so two
    /// equal-content copies count as different; Legacy and Transparent match on Kind alone.
    /// </summary>
    public bool RendersSameAs(RecordingBackground other) =>
        other is not null && Kind == other.Kind && Kind switch
        {
            RecordingBackgroundKind.Solid => SolidBgra == other.SolidBgra,
            RecordingBackgroundKind.Gradient => string.Equals(GradientId, other.GradientId, StringComparison.Ordinal) &&
                Equals(DeviceGradient, other.DeviceGradient),
            RecordingBackgroundKind.Image => ImagePng == other.ImagePng &&
                string.Equals(BuiltInId, other.BuiltInId, StringComparison.Ordinal) &&
                ImageScale == other.ImageScale && ImageAlignment == other.ImageAlignment,
            _ => true
        };

    /// <summary>
    /// Checks the raw stored shape only; it decodes nothing, so a corrupt image is left to
    /// WithDecodedImage.
    /// </summary>
    public void ValidatePersisted()
    {
        if (!Enum.IsDefined(Kind) || !Enum.IsDefined(ImageScale) || !Enum.IsDefined(ImageAlignment))
        {
            throw new InvalidDataException("Recording edit project contains an unsupported background value.");
        }

        if (GradientId is null || GradientId.Length > 64)
        {
            throw new InvalidDataException("Recording edit project background gradient id is invalid.");
        }

        if (BuiltInId is { Length: > 64 })
        {
            throw new InvalidDataException("Recording edit project background built-in id is invalid.");
        }

        // A built-in image needs no data, so the size cap applies only to imported images.
        if (Kind == RecordingBackgroundKind.Image && string.IsNullOrEmpty(BuiltInId) &&
            (string.IsNullOrEmpty(ImageDataBase64) || ImageDataBase64.Length > MaximumImageBase64Bytes))
        {
            throw new InvalidDataException("Recording edit project background image is missing or too large.");
        }
    }

    /// <summary>Decodes the stored image of a parsed document so that an encoding violation surfaces
    /// before the document becomes session state. A built-in image missing from the assets yields
    /// <see cref="Legacy"/> rather than failing the whole read.</summary>
    public RecordingBackground WithDecodedImage()
    {
        if (Kind != RecordingBackgroundKind.Image)
        {
            return this with { ImagePng = Array.Empty<byte>(), ImageDataBase64 = null, BuiltInId = null };
        }

        if (!string.IsNullOrEmpty(BuiltInId))
        {
            var builtInImage = BuiltInBackgrounds.TryGetImageBytes(BuiltInId);
            // A built-in missing on this machine turns the whole background into Legacy instead of
            // an error.
            return builtInImage is null ? Legacy : this with { ImagePng = builtInImage, ImageDataBase64 = null };
        }

        byte[] imagePng;
        try
        {
            imagePng = Convert.FromBase64String(ImageDataBase64 ?? string.Empty);
        }
        catch (FormatException formatException)
        {
            throw new InvalidDataException("Recording edit project background image is corrupt.", formatException);
        }

        // Only the header is read here: a codec exists and the dimensions fit 1..16384 on each
        // side, so no full decode happens yet.
        using var stream = new SKMemoryStream(imagePng);
        using var codec = SKCodec.Create(stream) ??
            throw new InvalidDataException("Recording edit project background image is not a supported image.");
        if (codec.Info.Width <= 0 || codec.Info.Height <= 0 ||
            codec.Info.Width > MaximumDecodedImageDimension || codec.Info.Height > MaximumDecodedImageDimension)
        {
            throw new InvalidDataException("Recording edit project background image dimensions are unsupported.");
        }

        return this with { ImagePng = imagePng, ImageDataBase64 = null };
    }

    /// <summary>Prepares the background for saving: an imported image travels as base64, a built-in
    /// image only by its id, and every other kind carries no image data.</summary>
    public RecordingBackground ForPersistence()
    {
        if (Kind != RecordingBackgroundKind.Image)
        {
            return this with { ImagePng = Array.Empty<byte>(), ImageDataBase64 = null, BuiltInId = null };
        }

        // Imported image: ImagePng stays so the in-memory record still renders after saving.
        if (string.IsNullOrEmpty(BuiltInId))
        {
            return this with { ImageDataBase64 = Convert.ToBase64String(ImagePng) };
        }

        return this with { ImagePng = Array.Empty<byte>(), ImageDataBase64 = null };
    }

    /// <summary>
    /// Decodes, downscales and bounds-checks an imported picture. Returns the encoded image the
    /// recording backdrop renders, or null with a human-readable error otherwise.
    /// </summary>
    public static byte[] TryEncodeImportedImage(string path, out string error)
    {
        error = null;
        try
        {
            using var original = SKBitmap.Decode(path);
            if (original is null || original.Width <= 0 || original.Height <= 0)
            {
                error = "That file is not a supported image.";
                return null;
            }

            // Alpha is kept only when some pixel is truly non-opaque, so a PNG with an unused
            // alpha channel still goes down the smaller JPEG path.
            var preserveAlpha = original.AlphaType != SKAlphaType.Opaque && HasNonOpaquePixel(original);

            // Opaque pictures are stored as JPEG, pictures with transparency as PNG; each step
            // tries a smaller long side (and a lower JPEG quality) until the result fits.
            foreach (var (longSide, jpegQuality) in new[] { (MaximumImageLongSide, 92), (2560, 88), (1920, 85) })
            {
                // Never upscales. E.g. 5000x2000 at 3840 gives scale 0.768 and 3840x1536; a
                // 1000x800 image keeps scale 1 and is encoded unresized.
                var scale = Math.Min(1.0, longSide / (double)Math.Max(original.Width, original.Height));
                var width = Math.Max(1, (int)Math.Round(original.Width * scale));
                var height = Math.Max(1, (int)Math.Round(original.Height * scale));
                using var resized = scale < 1
                    ? original.Resize(
                        new SKImageInfo(width, height, SKColorType.Bgra8888,
                            preserveAlpha ? SKAlphaType.Premul : SKAlphaType.Opaque),
                        new SKSamplingOptions(SKCubicResampler.Mitchell))
                    : null;

                // With scale 1 the original is encoded as is, so a later step with the same scale
                // differs only by JPEG quality.
                using var imageData = SKImage.FromBitmap(resized ?? original);
                using var encoded = preserveAlpha
                        ? imageData.Encode(SKEncodedImageFormat.Png, 100)
                        : imageData.Encode(SKEncodedImageFormat.Jpeg, jpegQuality);
                if (encoded is not null)
                {
                    var bytes = encoded.ToArray();
                    // The base64 form (about 4/3 of the bytes) must fit the project's cap.
                    if (bytes.Length * 4L / 3 + 8 <= MaximumImageBase64Bytes)
                    {
                        return bytes;
                    }
                }
            }

            // Reached after all three steps, including when every encode returned null.
            error = "That image is too large to store in the project even after downscaling. Choose a smaller picture.";
            return null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            error = "That image could not be read: " + exception.Message;
            return null;
        }
    }

    private static bool HasNonOpaquePixel(SKBitmap bitmap)
    {
        foreach (var pixel in bitmap.Pixels)
        {
            if (pixel.Alpha != byte.MaxValue)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// ImagePng is never mutated in place, so the alpha answer is cached weakly per array and
    /// <see cref="IsOpaque"/> does not decode the same image header again on every read.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], object> ImageAlphaCache = new();

    /// <summary>
    /// Answers from the encoded header's alpha type, not from pixel values; an undecodable array
    /// counts as opaque.
    /// </summary>
    private static bool ImageHasAlpha(byte[] png)
    {
        if (png is not { Length: > 0 })
        {
            return false;
        }

        // Keyed on the array instance, so a new array with the same content is decoded again.
        return (bool)ImageAlphaCache.GetValue(png, static bytes =>
        {
            using var stream = new SKMemoryStream(bytes);
            using var codec = SKCodec.Create(stream);
            return codec is not null && codec.Info.AlphaType != SKAlphaType.Opaque;
        });
    }
}
