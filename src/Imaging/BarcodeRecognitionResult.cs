using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>The QR codes and barcodes found in a capture, and the web links among them.</summary>
internal sealed record BarcodeRecognitionResult(
    IReadOnlyList<RecognizedCode> Codes,
    IReadOnlyList<DetectedLink> Links);
