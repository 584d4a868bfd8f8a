/*
 * Draws captured text back onto an already chosen BGRA pixel buffer and returns the result as a
 * new buffer. Composite copies the input into a WIC bitmap and puts a Direct2D render target over
 * it. It fills every text node's restoration rectangle with its background colour, then draws
 * every node's text with DirectWrite. Finally it copies the bitmap back out. Node geometry arrives
 * in source pixels and is divided by source DPI/96 to get DIPs, and the render target's DPI then
 * maps DIPs to output pixels.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Vortice.WIC;
using FontStyle = Vortice.DirectWrite.FontStyle;

namespace GaldaVio.Imaging;

/// <summary>
/// Restores captured text with Direct2D/DirectWrite after conventional pixels have been selected.
/// </summary>
internal static class CapturedTextCompositor
{
    public static byte[] Composite(
        byte[] basePixels,
        int width,
        int height,
        AcquiredFrame source,
        IReadOnlyList<EnhancedRenderNode> nodes,
        int outputScaleFactor)
    {
        ArgumentNullException.ThrowIfNull(basePixels);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(nodes);

        // When there are no text nodes, the caller gets back the same array instance, not a copy.
        var textNodes = nodes.OfType<CapturedTextRenderNode>().ToArray();
        if (textNodes.Length == 0)
            return basePixels;

        // Four bytes per pixel. For example, 1920x1080 needs 8,294,400 bytes. The checked multiply
        // throws on overflow instead of wrapping to a wrong size.
        int bytes = checked(width * height * 4);
        if (basePixels.Length != bytes)
            throw new InvalidDataException("The compositor input byte count does not match its output dimensions.");

        using var wic = new IWICImagingFactory();
        using var bitmap = checked(wic.CreateBitmap(
            (uint)width,
            (uint)height,
            global::Vortice.WIC.PixelFormat.Format32bppPBGRA,  // fully-qualified namespace kept local.
            BitmapCreateCacheOption.CacheOnLoad));
        WriteBitmapPixels(bitmap, basePixels, width, height);

        using var d2d = global::Vortice.Direct2D1.D2D1.D2D1CreateFactory<ID2D1Factory1>(global::Vortice.Direct2D1.FactoryType.SingleThreaded);
        var properties = new RenderTargetProperties(global::Vortice.DCommon.PixelFormat.Premultiplied);
        using var renderTarget = d2d.CreateWicBitmapRenderTarget(bitmap, properties);
        // The output DPI is the source DPI times the scale factor, kept within 48 to 1536.
        // Example: source 144 DPI at scale 2 gives 288. A node edge at source pixel 300 becomes
        // 300/1.5 = 200 DIPs, which lands at output pixel 200*288/96 = 600.
        float outputDpiX = (float)Math.Clamp(source.Source.DpiX * outputScaleFactor, 48, 1536);
        float outputDpiY = (float)Math.Clamp(source.Source.DpiY * outputScaleFactor, 48, 1536);
        renderTarget.SetDpi(outputDpiX, outputDpiY);
        renderTarget.TextAntialiasMode = TextAntialiasMode.Grayscale;

        using var dwrite = global::Vortice.DirectWrite.DWrite.DWriteCreateFactory<IDWriteFactory>(global::Vortice.DirectWrite.FactoryType.Shared);
        using var collection = dwrite.GetSystemFontCollection(false);
        // This is source pixels per DIP, kept within 0.5 to 8. It converts every node coordinate
        // from source pixels into DIPs.
        float sourcePixelsPerDipX = (float)Math.Clamp(source.Source.DpiX / 96.0, 0.5, 8.0);
        float sourcePixelsPerDipY = (float)Math.Clamp(source.Source.DpiY / 96.0, 0.5, 8.0);
        // Backgrounds and text are drawn in two separate passes. Without this, a later node's
        // background fill could cover text already drawn for an earlier, overlapping node.
        renderTarget.BeginDraw();
        foreach (var node in textNodes)
            RestoreNodeBackground(renderTarget, node, sourcePixelsPerDipX, sourcePixelsPerDipY);
        foreach (var node in textNodes)
            DrawNodeText(renderTarget, dwrite, collection, node, sourcePixelsPerDipX, sourcePixelsPerDipY);
        // CheckError throws if drawing failed, so a failed draw never returns partially drawn
        // pixels.
        renderTarget.EndDraw().CheckError();
        return ReadBitmapPixels(bitmap, width, height);
    }

    private static void RestoreNodeBackground(
        ID2D1RenderTarget renderTarget,
        CapturedTextRenderNode node,
        float sourcePixelsPerDipX,
        float sourcePixelsPerDipY)
    {
        using var backgroundBrush = renderTarget.CreateSolidColorBrush(ToColor4(node.BackgroundBgra));
        var bounds = new Rect(
            node.RestorationBounds.Left / sourcePixelsPerDipX,
            node.RestorationBounds.Top / sourcePixelsPerDipY,
            node.RestorationBounds.Width / sourcePixelsPerDipX,
            node.RestorationBounds.Height / sourcePixelsPerDipY);
        renderTarget.FillRectangle(bounds, backgroundBrush);
    }

    private static void DrawNodeText(
        ID2D1RenderTarget renderTarget,
        IDWriteFactory dwriteFactory,
        IDWriteFontCollection fontCollection,
        CapturedTextRenderNode node,
        float sourcePixelsPerDipX,
        float sourcePixelsPerDipY)
    {
        using var foregroundBrush = renderTarget.CreateSolidColorBrush(ToColor4(node.ForegroundBgra));
        using var textFormat = dwriteFactory.CreateTextFormat(
            node.FontFamily,
            fontCollection,
            ToFontWeight(node.FontWeight),
            ToFontStyle(node.FontStyle),
            FontStretch.Normal,
            node.FontSizeDips,
            NormalizeLocale(node.Locale));

        // The layout box is four times the captured bounds in DIPs, and at least 32 DIPs. Example:
        // 120 source pixels at 1.5 pixels per DIP is 80 DIPs, giving a 320-DIP box.
        using var layout = dwriteFactory.CreateTextLayout(
            node.Text,
            textFormat,
            Math.Max(32, node.TextBounds.Width / sourcePixelsPerDipX * 4.0f),
            Math.Max(32, node.TextBounds.Height / sourcePixelsPerDipY * 4.0f));

        DirectWriteTextLayoutTuning.ApplyCharacterTracking(
            layout,
            node.Text,
            node.EstimatedTrackingPixels,
            sourcePixelsPerDipX);
        // Only the first line's metrics are read, because positioning uses just its baseline. No
        // lines means nothing is drawn.
        var lines = new LineMetrics[1];
        layout.GetLineMetrics(lines, out uint lineCount);
        if (lineCount == 0)
            return;

        var metrics = layout.Metrics;
        // Subtracting the layout's left edge puts its start at the node's left bound. Subtracting
        // the first baseline puts the baseline at BaselineY, with both values shifted by the
        // alignment offsets.
        float originX = (node.TextBounds.Left + node.AlignmentOffsetXPixels) / sourcePixelsPerDipX - metrics.Left;
        float originY = (node.BaselineY + node.AlignmentOffsetYPixels) / sourcePixelsPerDipY - lines[0].Baseline;
        renderTarget.DrawTextLayout(new System.Numerics.Vector2(originX, originY), layout, foregroundBrush);
    }

    private static void WriteBitmapPixels(IWICBitmap bitmap, byte[] pixels, int width, int height)
    {
        using var wicLock = bitmap.Lock(BitmapLockFlags.Write);
        var data = wicLock.Data;
        // The bitmap stride can be wider than width*4, so rows are copied one at a time: the
        // buffer side is tightly packed and the bitmap side is stride-spaced.
        int stride = checked((int)wicLock.Stride);
        int rowBytes = checked(width * 4);
        for (int y = 0; y < height; y++)
            checked { Marshal.Copy(pixels, y * rowBytes, IntPtr.Add(data.DataPointer, y * stride), rowBytes); }
    }

    private static byte[] ReadBitmapPixels(IWICBitmap bitmap, int width, int height)
    {
        using var wicLock = bitmap.Lock(BitmapLockFlags.Read);
        var data = wicLock.Data;
        int stride = checked((int)wicLock.Stride);
        int rowBytes = checked(width * 4);
        // The output is tightly packed at width*4 bytes per row, matching the layout Composite
        // required of its input.
        var output = new byte[checked(rowBytes * height)];
        for (int y = 0; y < height; y++)
            checked { Marshal.Copy(IntPtr.Add(data.DataPointer, y * stride), output, y * rowBytes, rowBytes); }
        return output;
    }

    /// <summary>
    /// Blue is the lowest byte and alpha the highest. For example, 0x80FF0000 gives red 1.0, green
    /// 0, blue 0 and alpha 128/255 ≈ 0.502.
    /// </summary>
    private static Color4 ToColor4(uint bgra)
    {
        byte blue = (byte)(bgra & 0xff);
        byte green = (byte)((bgra >> 8) & 0xff);
        byte red = (byte)((bgra >> 16) & 0xff);
        byte alpha = (byte)((bgra >> 24) & 0xff);
        return new Color4(red / 255.0f, green / 255.0f, blue / 255.0f, alpha / 255.0f);
    }

    /// <summary>
    /// Weights are clamped to DirectWrite's 100 to 900 range. Values in between, such as 450, are
    /// cast unchanged.
    /// </summary>
    private static FontWeight ToFontWeight(int numericWeight)
        => (FontWeight)Math.Clamp(numericWeight, 100, 900);

    private static FontStyle ToFontStyle(CapturedTextFontStyle style) => style switch
    {
        CapturedTextFontStyle.Oblique => FontStyle.Oblique,
        CapturedTextFontStyle.Italic => FontStyle.Italic,
        _ => FontStyle.Normal,
    };

    /// <summary>
    /// A null, empty or whitespace locale falls back to en-US.
    /// </summary>
    private static string NormalizeLocale(string? locale)
        => string.IsNullOrWhiteSpace(locale) ? "en-US" : locale;
}
