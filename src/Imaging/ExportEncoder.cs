/*
 * Turns a rendered frame into encoded bytes for the recipe's export format, returning them with
 * extension, MIME type, lossiness flag and optional warning. Encode dispatches on the format.
 * JPEG, WebP and HEIC go through a Skia path that wraps the frame's BGRA pixels as an
 * unpremultiplied sRGB pixmap. JPEG XR goes through the Windows Imaging Component encoder, writing
 * either 8-bit BGRA or, for HDR preservation, the source's half-float RGBA pixels. The string
 * helpers map the same format enum to extensions, names and dialog filters.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using SkiaSharp;
using Vortice.Mathematics;
using Vortice.WIC;

namespace GaldaVio.Imaging;

internal static class ExportEncoder
{
    /// <summary>
    /// Unrecognised formats fall back to .png here, to the enum name in GetDisplayName and to an
    /// all-files filter in GetDialogFilter.
    /// </summary>
    public static string GetExtension(ExportImageFormat format)
        => format switch
        {
            ExportImageFormat.Png => ".png",
            ExportImageFormat.Jpeg => ".jpg",
            ExportImageFormat.WebP => ".webp",
            ExportImageFormat.Heic => ".heic",
            ExportImageFormat.Jxr => ".jxr",
            _ => ".png",
        };

    public static string GetDisplayName(ExportImageFormat format)
        => format switch
        {
            ExportImageFormat.Png => "PNG",
            ExportImageFormat.Jpeg => "JPEG",
            ExportImageFormat.WebP => "WebP",
            ExportImageFormat.Heic => "HEIC",
            ExportImageFormat.Jxr => "JPEG XR",
            _ => format.ToString(),
        };

    public static string GetDialogFilter(ExportImageFormat format)
        => format switch
        {
            ExportImageFormat.Png => "PNG image (*.png)|*.png",
            ExportImageFormat.Jpeg => "JPEG image (*.jpg;*.jpeg)|*.jpg;*.jpeg",
            ExportImageFormat.WebP => "WebP image (*.webp)|*.webp",
            ExportImageFormat.Heic => "HEIC image (*.heic)|*.heic",
            ExportImageFormat.Jxr => "JPEG XR image (*.jxr)|*.jxr",
            _ => "Image files|*.*",
        };

    public static EncodedImage Encode(RenderedFrame frame)
    {
        // PNG is encoded by PngEncoder and marked lossless; a format with no case throws
        // InvalidDataException.
        return frame.Recipe.Format switch
        {
            ExportImageFormat.Png => new EncodedImage(
                PngEncoder.Encode(frame), ExportImageFormat.Png, GetExtension(ExportImageFormat.Png),
                "image/png", IsLossy: false),
            ExportImageFormat.Jpeg => EncodeJpeg(frame),
            ExportImageFormat.WebP => EncodeWebP(frame),
            ExportImageFormat.Heic => EncodeHeic(frame),
            ExportImageFormat.Jxr => EncodeJxr(frame),
            _ => throw new InvalidDataException("The selected export format is not supported."),
        };
    }

    private static EncodedImage EncodeJpeg(RenderedFrame frame)
    {
        // JPEG has no alpha channel, so translucent pixels are first blended over white; quality
        // is clamped into 85–100, so a recipe value of 70 encodes at 85.
        var data = EncodeSkia(FlattenAlphaOverWhite(frame.BgraPixels.Span), frame.Width, frame.Height,
            pixmap => pixmap.Encode(SKEncodedImageFormat.Jpeg,
                Math.Clamp(frame.Recipe.JpegQuality, 85, 100)));
        return new EncodedImage(
            data,
            ExportImageFormat.Jpeg,
            GetExtension(ExportImageFormat.Jpeg),
            "image/jpeg",
            IsLossy: true,
            Warning: "JPEG is lossy. GaldaVio Pro enforces quality 85 or higher, but text-heavy images may still show ringing.");
    }

    private static EncodedImage EncodeWebP(RenderedFrame frame)
    {
        // The same clamp applies, but the quality goes with lossless compression, so alpha is kept
        // and the result is reported as not lossy.
        var quality = Math.Clamp(frame.Recipe.JpegQuality, 85, 100);
        var data = EncodeSkia(frame.BgraPixels.Span, frame.Width, frame.Height,
            pixmap => pixmap.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, quality)));
        return new EncodedImage(data, ExportImageFormat.WebP, GetExtension(ExportImageFormat.WebP), "image/webp", IsLossy: false);
    }

    private static EncodedImage EncodeHeic(RenderedFrame frame)
    {
        // Checked first so an unsupported system gets a clear error rather than an empty codec
        // result; quality is fixed at 95 whatever the recipe says.
        if (!ExportCapabilities.HeicAvailable)
        {
            throw new NotSupportedException("HEIC export is unavailable because the bundled image codec cannot encode HEIF on this system.");
        }

        var data = EncodeSkia(frame.BgraPixels.Span, frame.Width, frame.Height,
            pixmap => pixmap.Encode(SKEncodedImageFormat.Heif, 95));
        return new EncodedImage(
            data,
            ExportImageFormat.Heic,
            GetExtension(ExportImageFormat.Heic),
            "image/heic",
            IsLossy: true,
            Warning: "HEIC availability is codec-gated and its encoding is lossy in the current adapter.");
    }

    private static EncodedImage EncodeJxr(RenderedFrame frame)
    {
        // This path writes the source's half-float pixels, not the rendered frame, so the output
        // size must equal the source size; a failed capability check or missing HDR pixels also
        // throws.
        if (frame.Recipe.ColorMode == ExportColorMode.PreserveHdr)
        {
            if (!ExportCapabilities.CanPreserveHdr(frame.Source) || frame.Width != frame.Source.Width
                || frame.Height != frame.Source.Height || frame.Source.LinearRgba16FloatPixels is not { } hdrPixels)
            {
                throw new NotSupportedException(
                    "JPEG XR Preserve HDR requires an unchanged scRGB FP16 source and a validated local Windows codec.");
            }

            // Eight bytes per pixel (four 16-bit half floats), written with no colour context.
            var data = EncodeJxrPixels(hdrPixels.Span, frame.Width, frame.Height,
                Vortice.WIC.PixelFormat.Format64bppRGBAHalf, sizeof(ushort) * 4, tagSrgb: false);
            return new EncodedImage(data, ExportImageFormat.Jxr, GetExtension(ExportImageFormat.Jxr),
                "image/vnd.ms-photo", IsLossy: false);
        }

        var sdr = EncodeJxrPixels(frame.BgraPixels.Span, frame.Width, frame.Height,
            Vortice.WIC.PixelFormat.Format32bppBGRA, 4, tagSrgb: true);
        return new EncodedImage(sdr, ExportImageFormat.Jxr, GetExtension(ExportImageFormat.Jxr),
            "image/vnd.ms-photo", IsLossy: false);
    }

    internal static byte[] EncodeJxrPixels(
        ReadOnlySpan<byte> pixels, int width, int height, Guid pixelFormat, int bytesPerPixel, bool tagSrgb)
    {
        // Checked arithmetic makes oversized dimensions throw OverflowException; 1920×1080 at 4
        // bytes gives a 7,680-byte stride and 8,294,400 bytes, at 8 bytes twice that.
        var stride = checked(width * bytesPerPixel);
        var required = checked(stride * height);
        if (pixels.Length != required)
        {
            throw new InvalidDataException("The JPEG XR source byte count does not match its dimensions.");
        }

        using var factory = new IWICImagingFactory();
        using var stream = new MemoryStream();
        using var encoder = factory.CreateEncoder(ContainerFormat.Wmp, stream, BitmapEncoderCacheOption.NoCache);
        using var frame = encoder.CreateNewFrame(out var properties);
        try
        {
            // An ImageQuality of 1 requests the JPEG XR encoder's lossless setting, matching
            // IsLossy false on both paths; it must be set before Initialize reads the bag.
            properties.Set("ImageQuality", 1f);
            frame.Initialize(properties).CheckError();
            frame.SetSize(checked((uint)width), checked((uint)height)).CheckError();
            // The format is passed by reference and the codec may substitute a nearby one, so it
            // is compared afterwards and any substitution is rejected.
            frame.SetPixelFormat(ref pixelFormat);
            if (pixelFormat != (tagSrgb ? Vortice.WIC.PixelFormat.Format32bppBGRA : Vortice.WIC.PixelFormat.Format64bppRGBAHalf))
            {
                throw new NotSupportedException("The Windows JPEG XR codec changed the requested pixel format.");
            }

            if (tagSrgb)
            {
                // Builds a colour context from an EXIF colour-space value and attaches it before
                // pixels are written.
                using var colorContext = factory.CreateColorContext();
                colorContext.InitializeFromExifColorSpace(1).CheckError();
                frame.SetColorContexts(new IWICColorContext[] { colorContext });
            }

            // The frame is committed before the encoder; only after both does the memory stream
            // hold a complete file.
            frame.WritePixels(checked((uint)height), checked((uint)stride), pixels).CheckError();
            frame.Commit();
            encoder.Commit();
            return stream.ToArray();
        }
        finally
        {
            // Released here even when initialization or the format check throws.
            properties.Dispose();
        }
    }

    private static byte[] EncodeSkia(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        Func<SKPixmap, SKData> encode)
    {
        unsafe
        {
            // The pixmap wraps the pinned memory without copying, so encoding and the ToArray copy
            // must both finish inside this block.
            fixed (byte* pointer = pixels)
            {
                using var colorSpace = SKColorSpace.CreateSrgb();
                // A stride of width × 4 requires tightly packed BGRA rows with straight alpha.
                using var pixmap = new SKPixmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul, colorSpace), (nint)pointer, checked(width * 4));
                using var data = encode(pixmap);
                // A null or empty result means the codec could not encode this format.
                if (data is null || data.Size <= 0)
                {
                    throw new NotSupportedException("The selected image codec did not produce an encoded image.");
                }
                return data.ToArray();
            }
        }
    }

    private static byte[] FlattenAlphaOverWhite(ReadOnlySpan<byte> source)
    {
        // Works on a copy so the frame's pixels stay untouched; opaque pixels are skipped, others
        // get each colour channel blended and alpha set to 255.
        var result = source.ToArray();
        for (var i = 0; i < result.Length; i += 4)
        {
            var alpha = result[i + 3];
            if (alpha == 255)
            {
                continue;
            }
            result[i] = CompositeOverWhite(result[i], alpha);
            result[i + 1] = CompositeOverWhite(result[i + 1], alpha);
            result[i + 2] = CompositeOverWhite(result[i + 2], alpha);
            result[i + 3] = 255;
        }
        return result;
    }

    /// <summary>
    /// Adds channel·α and 255·(255−α), then divides by 255 with +127 to round; channel 100 at alpha
    /// 128 gives (12800 + 32385 + 127) / 255 = 177, and alpha 0 gives 255.
    /// </summary>
    private static byte CompositeOverWhite(byte channel, byte alpha)
        => (byte)((channel * alpha + 255 * (255 - alpha) + 127) / 255);
}
