/*
 * Runs text recognition on BGRA frames with the Windows OCR engines installed on the device, and
 * turns the results into line and word rectangles clamped to the frame's pixels. Callers choose a
 * recognizer by language tag or fall back to the user profile languages, and most failures come
 * back as Unavailable or Failed results rather than exceptions. AnalyzeWithRecallAsync runs a
 * second pass on a 2x bicubic upscale of the frame and scales its boxes back down. It then adds
 * only those lines that do not mostly overlap a line from the first pass.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace GaldaVio.Windows;

/// <summary>Uses the installed Windows OCR engines without bundling a model or native OCR binary.</summary>
internal sealed class WindowsCapturedTextAnalyzer : ICapturedTextAnalyzer, IUserOcrProvider, ITextRecognizer
{
    private const string ProviderIdentifier = "windows-installed-ocr";

    public string ProviderName => ProviderIdentifier;

    /// <summary>
    /// Availability depends only on whether any recognizer language is listed, so a failed
    /// enumeration also reports the no-recognizers reason.
    /// </summary>
    public OcrProviderAvailability GetAvailability()
    {
        IReadOnlyList<OcrLanguageOption> languages = GetAvailableLanguageOptions();
        return languages.Count > 0 ? OcrProviderAvailability.Available
            : new OcrProviderAvailability(false, "Windows OCR has no installed recognition languages on this device.",
                "windows-ocr-no-recognizers-installed");
    }

    public IReadOnlyList<OcrLanguageOption> GetAvailableLanguages() => GetAvailableLanguageOptions();

    /// <summary>
    /// The language tag fills both fields of each option, and options are sorted
    /// case-insensitively. An exception from the WinRT query is swallowed and yields an empty list.
    /// </summary>
    public static IReadOnlyList<OcrLanguageOption> GetAvailableLanguageOptions()
    {
        try { return global::Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages
                .Select(language => new OcrLanguageOption(language.LanguageTag, language.LanguageTag))
                .OrderBy(option => option.LanguageTag, StringComparer.OrdinalIgnoreCase).ToArray(); }
        catch (Exception) { return Array.Empty<OcrLanguageOption>(); }
    }

    /// <summary>
    /// A null tag makes the engine come from the user profile languages.
    /// </summary>
    public async Task<CapturedTextAnalysisResult> AnalyzeAsync(OriginalCapture original, CancellationToken cancellation) =>
        await AnalyzeAsync(original, null, cancellation).ConfigureAwait(false);

    /// <param name="languageTag">BCP-47 tag of an installed recognizer
    /// language; null, empty, or "auto" selects the user profile language.</param>
    public async Task<CapturedTextAnalysisResult> AnalyzeAsync(OriginalCapture original, string? languageTag, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(original);
        return await AnalyzeAsync(new BgraFrame(original.Frame.BgraPixels, original.Frame.Width, original.Frame.Height), languageTag, cancellation).ConfigureAwait(false);
    }

    public async Task<CapturedTextAnalysisResult> AnalyzeAsync(BgraFrame frame, string? languageTag, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // RecognizeAsync takes no token, so a cancel requested during recognition is seen only by
        // the check after it completes.
        cancellation.ThrowIfCancellationRequested();
        // Only cancellation from the caller's own token propagates. Any other exception, including
        // the byte-count mismatch or overflow from CreateSoftwareBitmap, becomes the
        // runtime-failure result.
        try
        {
            global::Windows.Media.Ocr.OcrEngine? engine;
            if (string.IsNullOrWhiteSpace(languageTag) || languageTag.Equals("auto", StringComparison.OrdinalIgnoreCase))
                engine = global::Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            else
            {
                string normalizedTag = languageTag.Trim();
                // The trimmed tag must match an installed recognizer case-insensitively, which
                // gives a distinct reason code before any engine is created.
                if (!global::Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.Any(language =>
                        language.LanguageTag.Equals(normalizedTag, StringComparison.OrdinalIgnoreCase)))
                    return CapturedTextAnalysisResult.Unavailable("windows-ocr-language-not-installed");
                engine = global::Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Language(normalizedTag));
            }
            // The TryCreate methods return null when no engine can be built, for example when no
            // profile language has an installed recognizer.
            if (engine is null) return CapturedTextAnalysisResult.Unavailable("windows-ocr-language-unavailable");
            uint maxDimension = global::Windows.Media.Ocr.OcrEngine.MaxImageDimension;
            // The uint cast also sends a negative dimension to a very large value, so it fails
            // this check too; for example, -1 becomes 4294967295.
            if ((uint)frame.Width > maxDimension || (uint)frame.Height > maxDimension)
                return CapturedTextAnalysisResult.Unavailable("windows-ocr-image-too-large");
            using SoftwareBitmap bitmap = CreateSoftwareBitmap(frame);
            global::Windows.Media.Ocr.OcrResult result = await engine.RecognizeAsync(bitmap);
            cancellation.ThrowIfCancellationRequested();
            // Word boxes are clamped to the frame's own size, so every rectangle stays within the
            // frame's pixels.
            List<CapturedTextLine> lines = BuildLines(result, frame.Width, frame.Height);
            return CapturedTextAnalysisResult.Succeeded(new CapturedTextAnalysis(
                ProviderIdentifier, engine.RecognizerLanguage.LanguageTag, result.TextAngle, lines));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception) { return CapturedTextAnalysisResult.Failed("windows-ocr-runtime-failure"); }
    }

    /// <summary>Runs the second pass on an upscaled copy of the frame,
    /// so callers keep the exact buffer their analysis (and undo)
    /// reference. Capped at OcrEngine.MaxImageDimension: frames whose 2x
    /// size would exceed that limit return the base pass unchanged.</summary>
    public async Task<CapturedTextAnalysisResult> AnalyzeWithRecallAsync(BgraFrame frame, string? languageTag, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(frame);
        CapturedTextAnalysisResult plain = await AnalyzeAsync(frame, languageTag, cancellation).ConfigureAwait(false);
        CapturedTextAnalysis? baseline = plain.Analysis;
        // The doubled sizes are computed as long so they cannot overflow int. When the base pass
        // has no analysis, its result and reason code are returned unchanged.
        if (baseline is null || frame.Width * 2L > global::Windows.Media.Ocr.OcrEngine.MaxImageDimension
            || frame.Height * 2L > global::Windows.Media.Ocr.OcrEngine.MaxImageDimension) return plain;
        CapturedTextAnalysis? upscaledAnalysis = (await AnalyzeAsync(
            Upscale2x(frame), languageTag, cancellation).ConfigureAwait(false)).Analysis;
        // If the upscaled pass gives no analysis, the base result is returned as if no second pass
        // had run.
        if (upscaledAnalysis is null) return plain;
        var lines = new List<CapturedTextLine>(baseline.Lines);
        foreach (CapturedTextLine line in upscaledAnalysis.Lines)
        {
            // Word boxes are mapped back to frame coordinates, and words that collapse to empty
            // after clamping are dropped.
            List<CapturedTextWord> words = line.Words.Select(word => new CapturedTextWord(
                word.Text, ScaleDown(word.Bounds, frame.Width, frame.Height))).Where(word => !word.Bounds.IsEmpty).ToList();
            if (words.Count == 0) continue;
            ImagePixelRect bounds = Union(words);
            // The line box is rebuilt from the scaled words. The overlap test checks only the
            // baseline lines, so two overlapping lines from the upscaled pass can both be added.
            if (!OverlapsExisting(baseline.Lines, bounds)) lines.Add(new CapturedTextLine(line.Text, bounds, words));
        }
        // The with expression keeps the provider, language and text angle of the base pass.
        return CapturedTextAnalysisResult.Succeeded(baseline with { Lines = lines });
    }

    /// <summary>
    /// Returns true when the intersection covers more than half of the candidate's area. For a 10x4
    /// candidate (area 40), a 6x4 overlap gives 48 &gt; 40 and returns true, while a 5x4 overlap
    /// gives 40 and returns false. The area is floored at 1.
    /// </summary>
    private static bool OverlapsExisting(IReadOnlyList<CapturedTextLine> existing, ImagePixelRect bounds)
    {
        long area = Math.Max(1L, (long)(bounds.Right - bounds.Left) * (bounds.Bottom - bounds.Top));
        foreach (CapturedTextLine line in existing)
        {
            int width = Math.Min(bounds.Right, line.Bounds.Right) - Math.Max(bounds.Left, line.Bounds.Left);
            int height = Math.Min(bounds.Bottom, line.Bounds.Bottom) - Math.Max(bounds.Top, line.Bounds.Top);
            if (width > 0 && height > 0 && (long)width * height * 2 > area) return true;
        }
        return false;
    }

    private static ImagePixelRect ScaleDown(ImagePixelRect bounds, int width, int height)
    {
        // Left and top are halved rounding down, and right and bottom round up through (x+1)/2, so
        // odd edges stay covered; for example, 7..13 becomes 3..7. Right and bottom are clamped to
        // at least left and top.
        int left = Math.Clamp(bounds.Left / 2, 0, width), top = Math.Clamp(bounds.Top / 2, 0, height);
        return new ImagePixelRect(left, top, Math.Clamp((bounds.Right + 1) / 2, left, width),
            Math.Clamp((bounds.Bottom + 1) / 2, top, height));
    }

    /// <summary>
    /// The source bytes are wrapped as a GDI+ bitmap over pinned memory without copying. That
    /// bitmap is drawn at double size into a new bitmap, and the result is copied out through
    /// LockBits. The checked size throws OverflowException on huge frames, and this call is not
    /// inside a try.
    /// </summary>
    private static BgraFrame Upscale2x(BgraFrame frame)
    {
        int width = frame.Width * 2, height = frame.Height * 2;
        byte[] output = new byte[checked(width * height * 4)];
        // The pin must outlive sourceBitmap, which reads the memory through a raw pointer. That is
        // why it is freed in the outer finally, after the using has disposed the bitmap.
        GCHandle source = GCHandle.Alloc(GetPixelArray(frame.BgraPixels), GCHandleType.Pinned);
        try
        {
            using var sourceBitmap = new Bitmap(frame.Width, frame.Height, frame.Width * 4, PixelFormat.Format32bppPArgb,
                source.AddrOfPinnedObject());
            using var target = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(target))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Half pixel offset samples at pixel centers, so the scaled image is not shifted
                // by half a pixel relative to the coordinates that ScaleDown assumes.
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                graphics.DrawImage(sourceBitmap, 0, 0, width, height);
            }
            BitmapData data = target.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try { Marshal.Copy(data.Scan0, output, 0, output.Length); }
            finally { target.UnlockBits(data); }
        }
        finally { source.Free(); }
        return new BgraFrame(output, width, height);
    }

    private static SoftwareBitmap CreateSoftwareBitmap(BgraFrame frame)
    {
        // The checked product and the length test reject frames whose buffer disagrees with width
        // times height times 4.
        int expected = checked(frame.Width * frame.Height * 4);
        if (frame.BgraPixels.Length != expected) throw new InvalidDataException("The source frame byte count does not match its physical dimensions.");
        // C# projection owns its buffer; no public raw SoftwareBitmap data-address constructor is exposed.
        var writer = new DataWriter();
        try
        {
            writer.WriteBytes(GetPixelArray(frame.BgraPixels));
            // The bytes are read as premultiplied Bgra8, which matches the Format32bppPArgb layout
            // used by Upscale2x.
            return SoftwareBitmap.CreateCopyFromBuffer(writer.DetachBuffer(), BitmapPixelFormat.Bgra8, frame.Width, frame.Height, BitmapAlphaMode.Premultiplied);
        } finally { (writer as IDisposable)?.Dispose(); }
    }

    /// <summary>Reads the pixels' backing array directly when they wrap a
    /// whole array, avoiding a second buffer per pass; copies otherwise.</summary>
    private static byte[] GetPixelArray(ReadOnlyMemory<byte> pixels) =>
        MemoryMarshal.TryGetArray(pixels, out ArraySegment<byte> segment)
        && segment.Offset == 0 && segment.Count == segment.Array?.Length
            ? segment.Array : pixels.ToArray();

    /// <summary>
    /// Words with empty bounds or empty text are skipped, and a line left with no words is omitted.
    /// Each line's box is the union of its kept words, not the engine's own line box.
    /// </summary>
    private static List<CapturedTextLine> BuildLines(global::Windows.Media.Ocr.OcrResult result, int frameWidth, int frameHeight)
    {
        var lines = new List<CapturedTextLine>(result.Lines.Count);
        foreach (global::Windows.Media.Ocr.OcrLine line in result.Lines)
        {
            var words = new List<CapturedTextWord>(line.Words.Count);
            foreach (global::Windows.Media.Ocr.OcrWord word in line.Words)
            {
                ImagePixelRect bounds = ConvertBounds(word.BoundingRect, frameWidth, frameHeight);
                if (!bounds.IsEmpty && !string.IsNullOrEmpty(word.Text)) words.Add(new CapturedTextWord(word.Text, bounds));
            }
            if (words.Count > 0) lines.Add(new CapturedTextLine(line.Text, Union(words), words));
        }
        return lines;
    }

    private static ImagePixelRect ConvertBounds(global::Windows.Foundation.Rect bounds, int frameWidth, int frameHeight)
    {
        // Left and top use floor and right and bottom use ceiling, so a Rect spanning 10.4 to 20.2
        // becomes 10..21. Clamping the far edge to at least the near edge keeps the rectangle from
        // inverting.
        int left = Math.Clamp((int)Math.Floor(bounds.Left), 0, frameWidth);
        int top = Math.Clamp((int)Math.Floor(bounds.Top), 0, frameHeight);
        // Ceiling retains antialiased boundaries for later reversible mosaicking.
        int right = Math.Clamp((int)Math.Ceiling(bounds.Right), left, frameWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(bounds.Bottom), top, frameHeight);
        return new ImagePixelRect(left, top, right, bottom);
    }

    /// <summary>
    /// Reads words[0] without a check, so it needs at least one word; both callers ensure the count
    /// is above zero first.
    /// </summary>
    private static ImagePixelRect Union(IReadOnlyList<CapturedTextWord> words)
    {
        int left = words[0].Bounds.Left, top = words[0].Bounds.Top, right = words[0].Bounds.Right, bottom = words[0].Bounds.Bottom;
        for (int index = 1; index < words.Count; index++)
        {
            ImagePixelRect bounds = words[index].Bounds;
            left = Math.Min(left, bounds.Left);
            top = Math.Min(top, bounds.Top);
            right = Math.Max(right, bounds.Right);
            bottom = Math.Max(bottom, bounds.Bottom);
        }
        return new ImagePixelRect(left, top, right, bottom);
    }
}
