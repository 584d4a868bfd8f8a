using System.Text.RegularExpressions;
using GaldaVio.Core;
using ZXing;
using ZXing.Common;

namespace GaldaVio.Imaging;

/// <summary>
/// Reads QR codes and barcodes from a capture on this PC with ZXing, and picks web links out of
/// their text or any recognised text.
/// </summary>
internal static partial class BarcodeRecognizer
{
    public static BarcodeRecognitionResult Recognize(AcquiredFrame frame)
    {
        var pixels = frame.BgraPixels.ToArray();
        var source = new RGBLuminanceSource(pixels, frame.Width, frame.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions { TryHarder = true, TryInverted = true },
        };
        var found = reader.DecodeMultiple(source) ?? [];
        var codes = found
            .Where(result => !string.IsNullOrEmpty(result.Text))
            .Select(result => new RecognizedCode(result.BarcodeFormat.ToString(), result.Text))
            .DistinctBy(code => (code.Format, code.Text))
            .ToArray();
        var links = codes.SelectMany(code => DetectLinks(code.Text))
            .DistinctBy(link => link.Url, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new BarcodeRecognitionResult(codes, links);
    }

    /// <summary>The http, https and www. links in the text, in order, without the punctuation that ends a sentence.</summary>
    public static IReadOnlyList<DetectedLink> DetectLinks(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        return LinkRegex().Matches(text)
            .Select(match => match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '\'', '"'))
            .Select(url => url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + url : url)
            .Where(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Contains('.'))
            .DistinctBy(url => url, StringComparer.OrdinalIgnoreCase)
            .Select(url => new DetectedLink(url))
            .ToArray();
    }

    [GeneratedRegex(@"\b(?:https?://|www\.)[^\s<>""']+", RegexOptions.IgnoreCase)]
    private static partial Regex LinkRegex();
}
