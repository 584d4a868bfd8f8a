/*
 * Checks barcode reading on a captured frame and link extraction from plain text. A QR code
 * rendered by ZXing's pixel writer is wrapped as a frame on one display and passed to
 * BarcodeRecognizer.Recognize. DetectLinks is also called directly on sentences.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using Xunit;
using ZXing;
using ZXing.QrCode;

namespace GaldaVio.Tests.App;

public sealed class BarcodeRecognizerTests
{
    [Fact]
    public void AQrCodeInACaptureIsReadWithItsLink()
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions { Width = 240, Height = 240, Margin = 2 },
        };
        var code = writer.Write("See https://example.com/docs, then reply.");
        // The writer gives BGRA already.
        var display = new DisplayDescriptor(1, "DISPLAY1", new DesktopPhysicalRect(0, 0, code.Width, code.Height), 96, 96, 1, true);
        var frame = new AcquiredFrame(code.Pixels, code.Width, code.Height, display, "B8G8R8A8_UNORM", "sRGB", "opaque", false, 0);

        var result = BarcodeRecognizer.Recognize(frame);

        var recognized = Assert.Single(result.Codes);
        Assert.Equal("QR_CODE", recognized.Format);
        Assert.Equal("See https://example.com/docs, then reply.", recognized.Text);
        // The encoded sentence has a comma right after the URL, and the link must come back
        // without it.
        Assert.Equal("https://example.com/docs", Assert.Single(result.Links).Url);
    }

    [Fact]
    public void LinksInTextLoseSentencePunctuationAndRepeats()
    {
        var links = BarcodeRecognizer.DetectLinks("Go to www.example.org. Or (https://example.com/a?b=1). Again: https://EXAMPLE.com/a?b=1");
        Assert.Equal(["https://www.example.org", "https://example.com/a?b=1"], links.Select(link => link.Url));
        Assert.Empty(BarcodeRecognizer.DetectLinks("no links here, just http:// and www."));
    }
}
