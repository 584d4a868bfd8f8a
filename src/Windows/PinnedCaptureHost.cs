/*
 * Opens pinned image windows, each on its own background STA thread running its own message loop,
 * so a pin lives apart from the thread that asked for it. Rendered frames and imported files go
 * through ShowPixels, which builds a bitmap from BGRA bytes on the new thread. Clipboard content
 * goes through ShowBitmap, either as the clipboard image or as text drawn onto a card. The
 * clipboard itself is read on a separate short-lived STA thread that the caller waits on for at
 * most three seconds.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>Starts dependency-free WinForms pin windows on independent STA UI threads.</summary>
internal static class PinnedCaptureHost
{
    public static void Show(RenderedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        byte[] pixels = frame.BgraPixels.ToArray();
        ShowPixels(pixels, frame.Width, frame.Height);
    }

    public static void ShowFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        EditableProjectDocument document = ImportedImageLoader.Load(path);
        ShowPixels(document.Original.BgraPixels.ToArray(), document.Original.Width, document.Original.Height);
    }

    /// <summary>Prefers a clipboard image; otherwise renders clipboard text as a pinnable theme-colored text card. Returns an error message, or null on success.</summary>
    public static string? ShowClipboard()
    {
        Bitmap? image = null;
        string? text = null;
        // Clipboard access needs an STA thread, so a dedicated thread fills the captured locals,
        // and the caller reads them only after Join succeeds. Clipboard errors are swallowed and
        // surface as the nothing-to-pin message.
        Thread reader = new(() =>
        {
            try
            {
                if (Clipboard.ContainsImage())
                {
                    using Image? clipboardImage = Clipboard.GetImage();
                    // Copying into a new Bitmap lets the clipboard image be disposed at once.
                    image = clipboardImage is null ? null : new Bitmap(clipboardImage);
                }
                else if (Clipboard.ContainsText())
                {
                    text = Clipboard.GetText();
                }
            }
            catch (ExternalException)
            {
            }
        })
        { IsBackground = true, Name = "GaldaVio Pin Clipboard" };
        reader.SetApartmentState(ApartmentState.STA);
        reader.Start();
        // On timeout the reader keeps running, but as a background thread it does not keep the
        // process alive.
        if (!reader.Join(TimeSpan.FromSeconds(3)))
        {
            return "The clipboard did not respond.";
        }

        if (image is null && string.IsNullOrWhiteSpace(text))
        {
            return "The clipboard has no image or text to pin.";
        }

        ShowBitmap(image ?? RenderTextCard(text!.Trim()));
        return null;
    }

    private static Bitmap RenderTextCard(string text)
    {
        if (text.Length > 4000)
        {
            text = text[..4000] + "…";
        }

        using Font font = new("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Point);
        EditorThemePalette palette = EditorThemePalette.Resolve(NativeTrayWindow.CurrentThemePreference);
        using Bitmap measure = new(1, 1);
        using Graphics g = Graphics.FromImage(measure);
        SizeF measured = g.MeasureString(text, font, 512);
        // Margins are 24 pixels on each side, so text measured 512 wide fits the 560-wide card.
        // The height is the measured text plus 48, clamped to 80 to 1200; a measured 100.3 gives
        // 149.
        int height = Math.Clamp((int)Math.Ceiling(measured.Height) + 48, 80, 1200);
        Bitmap card = new(560, height, PixelFormat.Format32bppArgb);
        using Graphics gc = Graphics.FromImage(card);
        gc.Clear(palette.CanvasTop);
        gc.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using SolidBrush brush = new(palette.Text);
        gc.DrawString(text, font, brush, new RectangleF(24, 24, 512, height - 48));
        return card;
    }

    private static void ShowBitmap(Bitmap source)
    {
        Thread thread = new(() =>
        {
            // High-DPI mode is set on the new thread before its window exists, and the window is
            // disposed when its loop ends.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            using PinnedCaptureForm window = new(source);
            Application.Run(window);
        })
        { IsBackground = true, Name = "GaldaVio Pinned Capture" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private static void ShowPixels(byte[] pixels, int width, int height)
    {
        Thread thread = new(() =>
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            using Bitmap source = CreateBitmap(pixels, width, height);
            using PinnedCaptureForm window = new((Bitmap)source.Clone());
            Application.Run(window);
        })
        { IsBackground = true, Name = "GaldaVio Pinned Capture" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Copies the trusted renderer's contiguous BGRA surface once. The window receives an independent bitmap immediately.</summary>
    private static Bitmap CreateBitmap(byte[] bgraPixels, int width, int height)
    {
        Bitmap bitmap = new(width, height, PixelFormat.Format32bppArgb);
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one at a time because the locked Stride can be larger than width *
            // 4. Checked arithmetic makes oversized dimensions throw OverflowException instead of
            // producing wrapped offsets. The byte array must hold at least width * height * 4
            // bytes.
            int rowBytes = checked(width * 4);
            for (int row = 0; row < height; row++)
            {
                checked
                {
                    Marshal.Copy(bgraPixels, row * rowBytes, IntPtr.Add(data.Scan0, row * data.Stride), rowBytes);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return bitmap;
    }
}
