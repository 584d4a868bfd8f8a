/*
 * Runs text recognition on a captured frame and copies the recognized text to the clipboard,
 * returning a success flag and a short user-facing message instead of throwing. CopyAsync
 * recognizes on the thread pool, orders and formats the lines, then publishes them.
 * FrameFromBitmap turns a GDI+ bitmap into the frame shape that CopyAsync consumes. Settings is
 * shared static state read on each call, and defaults are used while it is unset.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.App;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal static class CaptureTextCopy {
    internal static AppSettings? Settings { get; set; }

    public static async Task<(bool Copied, string Message)> CopyAsync(AcquiredFrame frame, CancellationToken cancellation) {
        try {
            AppSettings settings = Settings ?? new AppSettings();
            // Recognition uses the OCR provider and language from settings, and the same token
            // cancels both the queueing and the recognition itself.
            var analysis = await Task.Run(() => ScreenshotQuickAccessCard.RecognizeFrameAsync(frame, settings.OcrProvider, settings.OcrLanguage, cancellation), cancellation).ConfigureAwait(false);
            if (analysis.Status != CapturedTextAnalysisStatus.Succeeded || analysis.Analysis is null) {
                UiWorkJournal.Report("copy-text", new InvalidOperationException($"OCR {analysis.Status}: {analysis.ReasonCode}"));
                // Both failure cases are journaled first, and only Unavailable gets its own
                // message.
                return (false, analysis.Status == CapturedTextAnalysisStatus.Unavailable ? "Text recognition unavailable" : "Text recognition failed");
            }
            IReadOnlyList<CapturedTextLine> lines = analysis.Analysis.Lines;
            string text = await Task.Run(() => OcrCoordinator.FormatText(OcrCoordinator.OrderLines(lines), OcrTextMode.PreserveLineBreaks), cancellation).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(text)) return (false, "No text found");
            ClipboardPublishResult clipboard = await TextClipboardPublisher.PublishAsync(text, cancellation).ConfigureAwait(false);
            // The count uses group separators, so 1234 characters reads as "Copied 1,234
            // characters" under an English culture.
            return clipboard.Published ? (true, $"Copied {text.Length:N0} characters") : (false, "Clipboard unavailable: " + clipboard.Message);
        }
        catch (OperationCanceledException) { return (false, "Cancelled"); }
        catch (Exception error) { UiWorkJournal.Report("copy-text", error); return (false, "Copy text unavailable: " + error.Message); }
    }

    public static AcquiredFrame FrameFromBitmap(Bitmap source, string name) {
        int width = source.Width, height = source.Height;
        // checked makes an oversized bitmap throw OverflowException instead of wrapping to a
        // too-short buffer.
        byte[] pixels = new byte[checked(width * height * 4)];
        BitmapData data = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try {
            int rowBytes = width * 4;
            // Copying row by row using Stride keeps the output tightly packed at width*4 bytes per
            // row whatever the locked row pitch is. Format32bppArgb stores bytes as B,G,R,A in
            // memory, which matches the B8G8R8A8 label below.
            for (int row = 0; row < height; row++) Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * rowBytes, rowBytes);
        }
        finally { source.UnlockBits(data); }
        var bounds = new DesktopPhysicalRect(0, 0, width, height);
        // The bitmap is described as a display with no monitor handle, whose bounds cover exactly
        // the image from origin zero.
        var display = new DisplayDescriptor(IntPtr.Zero, name, bounds, 96, 96, 1, true, null, DisplayRotation.Unknown);
        return new AcquiredFrame(pixels, width, height, display, "B8G8R8A8_UNORM", "sRGB", "straight", false, 0, "1", CaptureSourceKind.Display, capturedBounds: bounds, captureAdapter: "copy-text");
    }
}
