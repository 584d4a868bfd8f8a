using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// Which export formats this system can write, found once by encoding a tiny probe image with
/// each codec: PNG, JPEG and WebP always (Skia), HEIC when Skia's HEIF encoder is present, JPEG XR
/// when the Windows codec encodes; Preserve HDR when the JPEG XR codec takes scRGB FP16 pixels.
/// </summary>
internal static class ExportCapabilities
{
    private static readonly Lazy<bool> Heic = new(ProbeHeic, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<bool> Jxr = new(() => ProbeJxr(Vortice.WIC.PixelFormat.Format32bppBGRA, 4), LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<bool> JxrHalf = new(() => ProbeJxr(Vortice.WIC.PixelFormat.Format64bppRGBAHalf, 8), LazyThreadSafetyMode.ExecutionAndPublication);

    public static bool HeicAvailable => Heic.Value;

    public static IEnumerable<ExportImageFormat> AvailableFormats
    {
        get
        {
            yield return ExportImageFormat.Png;
            yield return ExportImageFormat.Jpeg;
            yield return ExportImageFormat.WebP;
            if (HeicAvailable) yield return ExportImageFormat.Heic;
            if (Jxr.Value) yield return ExportImageFormat.Jxr;
        }
    }

    /// <summary>Whether this capture's HDR pixels can be written unchanged: it carries scRGB FP16
    /// pixels and the JPEG XR codec encodes them.</summary>
    public static bool CanPreserveHdr(AcquiredFrame frame) =>
        frame is not null && frame.HasHighPrecisionPixels && JxrHalf.Value;

    private static bool ProbeHeic()
    {
        try
        {
            using var bitmap = new SKBitmap(new SKImageInfo(2, 2, SKColorType.Bgra8888, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Gray);
            using var pixmap = bitmap.PeekPixels();
            using var data = pixmap?.Encode(SKEncodedImageFormat.Heif, 90);
            return data is { Size: > 0 };
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or NotSupportedException)
        {
            return false;
        }
    }

    private static bool ProbeJxr(Guid pixelFormat, int bytesPerPixel)
    {
        try
        {
            return ExportEncoder.EncodeJxrPixels(new byte[2 * 2 * bytesPerPixel], 2, 2, pixelFormat, bytesPerPixel, tagSrgb: bytesPerPixel == 4).Length > 0;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or SharpGen.Runtime.SharpGenException
            or System.Runtime.InteropServices.COMException or InvalidDataException or NotSupportedException)
        {
            return false;
        }
    }
}
