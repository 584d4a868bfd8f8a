/*
 * Lays out and paints timed subtitle cues, and blurs transition layers for compositing into a
 * frame. GetSubtitleLayout returns a cached result of BuildSubtitleLayout. That method resolves
 * the style, shrinks the font until greedy wrapping fits the line limit, rebalances the last two
 * lines and places each line and word; DrawSubtitleWord then paints one word from that layout in
 * its highlight state. The subtitle cache is shared across threads behind SubtitleLayoutGate.
 * Blurring rasterizes a layer into a padded pooled buffer and runs three box passes along rows and
 * then columns; the caller composites the result and returns the buffer to the pool.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Intrinsics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading;
using SkiaSharp;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class RecordingAuthoredPresentationRenderer
{
    /// <summary>
    /// Paints one word at its line position, drawing shadow, then outline, then fill, so the fill
    /// sits on top. The caller's paint is reused and left changed (color, stroke width and join),
    /// so callers should not rely on its earlier state. state.Scale enlarges the word around its
    /// horizontal centre.
    /// </summary>
    private static void DrawSubtitleWord(
        SKCanvas canvas,
        SubtitleLayout layout,
        SubtitleLine line,
        SubtitleWordLayout word,
        (bool Active, float Scale) state,
        SKFont font,
        SKPaint paint,
        SKMaskFilter? shadowFilter)
    {
        var style = layout.Style;
        float wordX = line.Left + word.X, baseline = line.Baseline;
        // Save and the matching Restore keep the per-word scale from leaking into the next word.
        canvas.Save();
        if (state.Scale != 1) canvas.Scale(state.Scale, state.Scale, wordX + word.Width / 2, baseline - layout.FontSize * 0.35f);
        var fillColor = style.Text;
        // In pill mode a filled rounded box is drawn behind the active word, and both the shadow
        // and the outline are skipped.
        bool pill = state.Active && style.HighlightMode == "pill";
        if (pill) shadowFilter = null;
        if (pill)
        {
            float padding = layout.FontSize * 0.16f;
            var box = new SKRect(wordX - padding, baseline + layout.Ascent - layout.FontSize * 0.06f, wordX + word.Width + padding, baseline + layout.Descent + layout.FontSize * 0.06f);
            paint.Color = style.HighlightColor;
            canvas.DrawRoundRect(box, box.Height * 0.3f, box.Height * 0.3f, paint);
            // Text on the pill is chosen to contrast with it: near-black on a light highlight,
            // white otherwise.
            fillColor = IsLight(style.HighlightColor) ? new SKColor(0x12, 0x12, 0x16) : SKColors.White;
        }
        else if (state.Active && style.HighlightMode is "color" or "pop") fillColor = style.HighlightColor;

        if (shadowFilter is not null)
        {
            paint.Color = new SKColor(0, 0, 0, 150);
            paint.MaskFilter = shadowFilter;
            canvas.DrawText(word.Text, wordX, baseline + layout.FontSize * 0.05f, SKTextAlign.Left, font, paint);
            // The mask filter must be cleared because the same paint draws the outline and the
            // fill, which must stay sharp.
            paint.MaskFilter = null;
        }
        if (!pill && style.OutlineWidth > 0 && style.Outline.Alpha > 0)
        {
            paint.Style = SKPaintStyle.Stroke;
            // The stroke is centred on the glyph edge, so doubling the width leaves OutlineWidth
            // visible outside the fill, which is painted over the inner half.
            paint.StrokeWidth = style.OutlineWidth * 2;
            paint.StrokeJoin = SKStrokeJoin.Round;
            paint.Color = style.Outline;
            canvas.DrawText(word.Text, wordX, baseline, SKTextAlign.Left, font, paint);
            // Switching back to Fill before the final pass stops the text from being drawn as a
            // second outline.
            paint.Style = SKPaintStyle.Fill;
        }
        paint.Color = fillColor;
        canvas.DrawText(word.Text, wordX, baseline, SKTextAlign.Left, font, paint);
        canvas.Restore();
    }
    /// <summary>
    /// Ease-out curve that overshoots before it settles. t = 0 gives 0 (1 − 2.70158 + 1.70158) and
    /// t = 1 gives 1, while values in between can exceed 1: t = 0.6 gives about 1.099.
    /// </summary>
    private static double EaseOutBack(double t)
    {
        const double c1 = 1.70158, c3 = c1 + 1;
        double shifted = t - 1;
        return 1 + c3 * shifted * shifted * shifted + c1 * shifted * shifted;
    }
    /// <summary>
    /// Weighted luminance of the colour, scaled to 0..1. White scores 1 and counts as light; pure
    /// red scores about 0.21 and does not.
    /// </summary>
    private static bool IsLight(SKColor color) => (0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue) / 255 > 0.6;
    /// <summary>
    /// Blends a layer of 4-byte pixels, colour in bytes 0–2 and alpha in byte 3, onto destination
    /// at (left, top). Pointer arithmetic is unchecked, so the caller must keep the width × height
    /// rectangle inside both buffers and pass strides in bytes.
    /// </summary>
    internal static unsafe void CompositePremultipliedOver(
        byte[] destination, int destinationStride,
        byte[] layer, int layerStride,
        int left, int top, int width, int height, double opacity)
    {
        // Opacity is mapped to 0..256, so 1.0 gives 256 and skips the scaling below. 0.5 gives
        // 128, which turns a source alpha of 200 into 100.
        int globalAlpha = (int)Math.Round(Math.Clamp(opacity, 0, 1) * 256);
        fixed (byte* destinationPointer = destination)
        fixed (byte* layerPointer = layer)
            for (int row = 0; row < height; row++)
            {
                byte* source = layerPointer + (long)row * layerStride;
                byte* target = destinationPointer + (long)(top + row) * destinationStride + left * 4L;
                for (int column = 0; column < width; column++, source += 4, target += 4)
                {
                    int srcAlpha = source[3];
                    // A fully transparent source pixel leaves the destination untouched.
                    if (srcAlpha == 0) continue;
                    int srcRed = *source;
                    int srcGreen = source[1];
                    int srcBlue = source[2];
                    if (globalAlpha < 256)
                    {
                        srcAlpha = srcAlpha * globalAlpha >> 8;
                        srcRed = srcRed * globalAlpha >> 8;
                        srcGreen = srcGreen * globalAlpha >> 8;
                        srcBlue = srcBlue * globalAlpha >> 8;
                        if (srcAlpha == 0) continue;
                    }
                    int destinationAlpha = target[3];
                    int inverseSource = 255 - srcAlpha;
                    // Over an opaque destination the result stays opaque, so only colour needs
                    // work: dst = src + dst × (255 − srcAlpha) / 255, with the +127 rounding.
                    if (destinationAlpha == 255)
                    {
                        *target = (byte)(srcRed + (*target * inverseSource + 127) / 255);
                        target[1] = (byte)(srcGreen + (target[1] * inverseSource + 127) / 255);
                        target[2] = (byte)(srcBlue + (target[2] * inverseSource + 127) / 255);
                        continue;
                    }
                    // The general case weights source colour by 255 × 255 and destination colour
                    // by destAlpha × (255 − srcAlpha), then divides by the alpha sum. A fully
                    // opaque source gives destinationWeight 0 and copies the source colour
                    // exactly.
                    int destinationWeight = destinationAlpha * inverseSource;
                    int outputAlpha = srcAlpha * 255 + destinationWeight;
                    if (outputAlpha <= 0) continue;
                    *target = (byte)Math.Min(255, (srcRed * 65025 + *target * destinationWeight) / outputAlpha);
                    target[1] = (byte)Math.Min(255, (srcGreen * 65025 + target[1] * destinationWeight) / outputAlpha);
                    target[2] = (byte)Math.Min(255, (srcBlue * 65025 + target[2] * destinationWeight) / outputAlpha);
                    // outputAlpha carries an extra factor of 255, so a rounded division brings it
                    // back to a byte.
                    target[3] = (byte)Math.Min(255, (outputAlpha + 127) / 255);
                }
            }
    }
    /// <summary>
    /// Returns the cached layout for this frame size, track and cue, and builds it on a miss. The
    /// key holds every track and cue field that BuildSubtitleLayout reads, so any change to style
    /// or text produces a new entry.
    /// </summary>
    private static SubtitleLayout GetSubtitleLayout(int width, int height, RecordingSubtitleTrack track, RecordingSubtitleCue cue)
    {
        var key = new SubtitleLayoutKey(width, height, cue.Id, cue.Start100Nanoseconds, cue.End100NanosecondsExclusive, cue.Text, cue.Words, track.StylePresetId, track.FontFamily, track.SizePercent, track.TextBgra, track.BoxBgra, track.HighlightBgra, track.ResolvedHighlightMode, track.Anchor, track.OffsetY, track.SafeMarginPercent, track.MaxLines, track.MaxCharsPerLine);
        lock (SubtitleLayoutGate) if (SubtitleLayouts.TryGetValue(key, out var cachedLayout)) return cachedLayout;
        // Building happens outside the lock, so slow text measurement does not block other
        // threads. Two threads that miss together may both build, and the later store wins.
        var layout = BuildSubtitleLayout(width, height, track, cue);
        lock (SubtitleLayoutGate)
        {
            // Dropping the whole cache once it reaches its limit keeps its memory bounded.
            if (SubtitleLayouts.Count >= SubtitleLayoutCacheLimit) SubtitleLayouts.Clear();
            SubtitleLayouts[key] = layout;
        }
        return layout;
    }

    /// <summary>
    /// height here is the smaller frame side, as BuildSubtitleLayout passes it, so the font size
    /// follows the short dimension in both orientations.
    /// </summary>
    private static SubtitleStyle ResolveSubtitleStyle(RecordingSubtitleTrack track, int height)
    {
        var preset = RecordingSubtitleStylePresets.Resolve(track.StylePresetId);
        // An empty family name or "Inter" selects the bundled face. Bold presets then use the
        // bundled bold typeface, and fall back to the default presentation typeface when that
        // could not be loaded.
        bool bundledFace = string.IsNullOrWhiteSpace(track.FontFamily) || string.Equals(track.FontFamily, "Inter", StringComparison.OrdinalIgnoreCase);
        var typeface = bundledFace
            ? preset.Bold ? SubtitleBoldTypeface.Value ?? ResolvePresentationTypeface(null) : ResolvePresentationTypeface(null)
            : ResolvePresentationTypeface(track.FontFamily);
        // Synthetic emboldening is applied only to other font families; the bundled path relies on
        // the bold typeface instead.
        bool embolden = !bundledFace && preset.Bold;
        // Font size is a fraction of height scaled by the preset and by SizePercent, and is never
        // below 8 pixels.
        float fontSize = Math.Max(8, height * SubtitleBaseSizeOfHeight * preset.SizeScale * track.SizePercent / 100);
        // A track colour overrides the preset only when its top byte is nonzero, so a zero value
        // means the preset colour is used.
        var textColor = ToSkColor(track.TextBgra >> 24 != 0 ? track.TextBgra : preset.TextBgra);
        var box = ToSkColor(track.BoxBgra >> 24 != 0 ? track.BoxBgra : preset.BoxBgra);
        // A preset with no box still gets the "line" box style when the resolved box colour is
        // visible.
        string boxStyle = preset.BoxStyle is "none" && box.Alpha > 0 ? "line" : preset.BoxStyle;
        var highlight = ToSkColor(track.HighlightBgra >> 24 != 0 ? track.HighlightBgra : preset.HighlightBgra);
        // The preset's outline width is relative to the font, so it is multiplied by fontSize
        // here.
        return new SubtitleStyle(typeface, embolden, fontSize, textColor, ToSkColor(preset.OutlineBgra), preset.OutlineWidth * fontSize, preset.Shadow, box, boxStyle, track.ResolvedHighlightMode, highlight, preset.LeftAligned, preset.Motion);
    }

    /// <summary>
    /// Produces pixel positions of lines and words for one cue on a width × height frame, plus the
    /// card and paint rectangles around them. The margin is SafeMarginPercent of each dimension,
    /// and at least 4 pixels.
    /// </summary>
    private static SubtitleLayout BuildSubtitleLayout(int width, int height, RecordingSubtitleTrack track, RecordingSubtitleCue cue)
    {
        var style = ResolveSubtitleStyle(track, Math.Min(width, height));
        float safeX = (float)(track.SafeMarginPercent / 100) * width, safeY = (float)(track.SafeMarginPercent / 100) * height;
        float marginX = Math.Max(safeX, 4), marginY = Math.Max(safeY, 4);
        bool plate = style.Box.Alpha > 0;
        var timedWords = RecordingSubtitleWordTiming.Resolve(cue);

        float fontSize = style.FontSize;
        var wrappedLines = new List<SubtitleLineBuild>();
        float lineHeight = 0, ascent = 0, descent = 0;
        // Each pass measures at the current size and shrinks it by 10% when wrapping exceeds
        // MaxLines, for at most five passes. For example, three lines at 48 px with MaxLines 2
        // retry at 43.2 px. After the last pass the text may still exceed MaxLines.
        for (int layoutPass = 0; layoutPass < 5; layoutPass++)
        {
            using var font = new SKFont(style.Typeface, fontSize) { Embolden = style.Embolden };
            var metrics = font.Metrics;
            // Skia's ascent is negative, so descent − ascent is the glyph height; lines get 12%
            // extra leading.
            ascent = metrics.Ascent; descent = metrics.Descent; lineHeight = (descent - ascent) * 1.12f;
            float plateSide = plate ? fontSize * 0.45f : 0, measureWidth = width - marginX * 2 - plateSide * 2;
            // LEFT treatments keep the title visually off centre even when its computed wrapping budget is wide.
            if (style.LeftAligned) measureWidth = Math.Min(measureWidth, width * 0.62f);
            // The wrap width is capped by the available width and by MaxCharsPerLine × 0.54 ×
            // fontSize, but never drops below three font sizes. With fontSize 40 and 32 characters
            // it is 691.2 pixels on a wide frame.
            float maxLineWidth = Math.Max(fontSize * 3, Math.Min(measureWidth, track.MaxCharsPerLine * fontSize * 0.54f));
            // Word spacing is widened by the outline width plus a small extra so the outlines of
            // neighbouring words do not touch.
            wrappedLines = WrapSubtitleText(cue.Text, font, maxLineWidth, style.OutlineWidth + fontSize * 0.02f);
            if (wrappedLines.Count <= track.MaxLines) break;
            fontSize *= 0.9f;
        }

        float plateXPad = plate ? fontSize * 0.45f : 0, plateYPad = plate ? fontSize * 0.2f : 0;
        float totalHeight = wrappedLines.Count * lineHeight;
        // The "top" anchor and the default bottom anchor keep the plate padding inside the margin;
        // "middle" centres the block and ignores the margins.
        float top = track.Anchor switch { "top" => marginY + plateYPad, "middle" => (height - totalHeight) / 2, _ => height - marginY - plateYPad - totalHeight };
        // OffsetY is a fraction of the frame height. The clamp keeps the block and its plate
        // padding one pixel inside the frame, and Math.Max keeps the range valid when the block is
        // taller than the frame.
        top += (float)(track.OffsetY * height); top = Math.Clamp(top, plateYPad + 1, Math.Max(plateYPad + 1, height - totalHeight - plateYPad - 1));

        var layoutLines = new SubtitleLine[wrappedLines.Count];
        float maxWidth = wrappedLines.Count == 0 ? 0 : wrappedLines.Max(line => line.Width);
        // Left-aligned styles share one column edge at the margin; centred styles centre each line
        // on its own width.
        float columnLeft = style.LeftAligned ? marginX + plateXPad : (width - maxWidth) / 2;
        int timingIndex = 0;
        for (int lineIndex = 0; lineIndex < wrappedLines.Count; lineIndex++)
        {
            var line = wrappedLines[lineIndex];
            float lineX = style.LeftAligned ? columnLeft : (width - line.Width) / 2;
            // The baseline centres the glyph box inside the taller line box, so the extra leading
            // is split equally above and below.
            float lineTop = top + lineIndex * lineHeight, baseline = lineTop + (lineHeight - (descent - ascent)) / 2 - ascent;
            var words = new SubtitleWordLayout[line.Words.Count];
            // TimingIndex counts words across all lines in order, linking each laid-out word to
            // its entry in the cue's timed words.
            for (int w = 0; w < line.Words.Count; w++) words[w] = line.Words[w] with { TimingIndex = timingIndex++ };
            var rect = new SKRect(lineX - plateXPad, lineTop - plateYPad * 0.5f, lineX + line.Width + plateXPad, lineTop + lineHeight + plateYPad * 0.5f);
            layoutLines[lineIndex] = new SubtitleLine(words, line.Width, lineX, baseline, rect);
        }
        // The card spans the widest line plus plate padding; an empty cue gives an empty card.
        var rawCardRect = wrappedLines.Count == 0 ? SKRect.Empty : new SKRect(columnLeft - plateXPad, top - plateYPad, columnLeft + maxWidth + plateXPad, top + totalHeight + plateYPad);
        // The paint rectangle grows the card by 0.45 font sizes plus twice the outline width,
        // leaving room for strokes and shadow beyond the card.
        float paint = fontSize * 0.45f + style.OutlineWidth * 2;
        var paintRect = SKRect.Inflate(rawCardRect, paint, paint);
        return new SubtitleLayout(style, fontSize, ascent, descent, layoutLines, rawCardRect, paintRect, timedWords);
    }

    /// <summary>
    /// Greedily wraps each newline-separated paragraph. Word X values are offsets from the line
    /// start, and TimingIndex is left at −1 for the caller to fill. Whitespace-only paragraphs add
    /// no line.
    /// </summary>
    private static List<SubtitleLineBuild> WrapSubtitleText(string text, SKFont font, float maximumWidth, float extraSpace)
    {
        var lines = new List<SubtitleLineBuild>();
        // Word-safe greedy wrapping — never break inside a word; an unusually wide word gets its own overflowing line.
        float spaceWidth = font.MeasureText(" ") + extraSpace;
        int paragraphStart = 0;
        foreach (string paragraph in text.Split('\n'))
        {
            string[] words = paragraph.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // When the loop ends, paragraphStart is the first line of the last non-empty
            // paragraph.
            paragraphStart = lines.Count;
            var current = new List<SubtitleWordLayout>();
            float width = 0;
            foreach (string word in words)
            {
                float wordWidth = font.MeasureText(word);
                // A word starts a new line only when the current line already has a word, so the
                // first word on any line is always placed, even when it is wider than
                // maximumWidth.
                if (current.Count > 0 && width + spaceWidth + wordWidth > maximumWidth)
                {
                    lines.Add(new SubtitleLineBuild(current, width));
                    current = [];
                    width = 0;
                }
                if (current.Count > 0) width += spaceWidth;
                current.Add(new SubtitleWordLayout(word, width, wordWidth, -1));
                width += wordWidth;
            }
            if (current.Count > 0) lines.Add(new SubtitleLineBuild(current, width));
        }
        // Balancing stays within the last paragraph so words never cross an explicit line break.
        if (lines.Count - paragraphStart >= 2) BalanceLastTwoLines(lines, spaceWidth);
        return lines;
    }

    /// <summary>
    /// Moves trailing words from the second-to-last line to the last line while the last line, with
    /// the moved word, stays no wider than the end of the previous line's remaining words. For
    /// example, with space 10, a 60-wide candidate and a 40-wide last line, the candidate moves
    /// when the word before it ends at 110 or later. The previous line always keeps at least one
    /// word.
    /// </summary>
    private static void BalanceLastTwoLines(List<SubtitleLineBuild> lines, float spaceWidth)
    {
        // Width measures from the first word's X to the end of the last word, so it works on lists
        // whose X values have not been reset yet.
        static float Width(List<SubtitleWordLayout> words) => words.Count == 0 ? 0 : words[^1].X + words[^1].Width - words[0].X;
        if (lines.Count < 2) return;
        var previous = lines[^2].Words.ToList();
        var last = lines[^1].Words.ToList();
        while (previous.Count > 1)
        {
            var candidate = previous[^1];
            float previousEnd = previous[^2].X + previous[^2].Width;
            if (candidate.Width + spaceWidth + Width(last) > previousEnd) break;
            previous.RemoveAt(previous.Count - 1);
            last.Insert(0, candidate);
        }
        // Both lines are laid out again so X offsets restart at zero and the widths match the new
        // word lists.
        lines[^2] = Relayout(previous, spaceWidth);
        lines[^1] = Relayout(last, spaceWidth);
    }

    /// <summary>
    /// Packs the words left to right with spaceWidth between them and returns the line width, which
    /// is 0 for an empty list.
    /// </summary>
    private static SubtitleLineBuild Relayout(List<SubtitleWordLayout> words, float spaceWidth)
    {
        float x = 0;
        var output = new List<SubtitleWordLayout>(words.Count);
        foreach (var word in words)
        {
            if (output.Count > 0) x += spaceWidth;
            output.Add(word with { X = x });
            x += word.Width;
        }
        return new SubtitleLineBuild(output, x);
    }


    /// <summary>
    /// Loads a font shipped beside the application under Assets/Fonts. A missing file, an IO error
    /// or an argument error yields null, so callers can fall back.
    /// </summary>
    private static SKTypeface? LoadBundledTypeface(string fileName)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", fileName);
        try { return File.Exists(path) ? SKTypeface.FromFile(path) : null; }
        catch (IOException) { return null; } catch (ArgumentException) { return null; }
    }
    /// <summary>
    /// Blurs a transition layer and composites it into destination. The pooled blur buffer is
    /// returned in finally, including when cancellation throws.
    /// </summary>
    private static void RasterizeBlurredTransitionLayer(byte[] destination, int width, int height, int stride, TransitionLayer layer, float sigma, CancellationToken cancellation)
    {
        var blurred = BlurLayer(layer, width, height, stride, sigma, cancellation);
        try
        {
            CompositeBlurredBuffer(destination, width, height, stride, blurred, cancellation);
        }
        finally { ArrayPool<uint>.Shared.Return(blurred.Buffer); }
    }

    private static BlurField BlurLayer(TransitionLayer layer, int width, int height, int stride, float sigma, CancellationToken cancellation)
    {
        // The box window grows with sigma: sigma 4 gives floor(4 × 3 × 2.5066 / 4 + 0.5) = 8. A
        // window of 1 means no blur.
        int radius = Math.Max(1, (int)Math.Floor(sigma * 3 * Math.Sqrt(2 * Math.PI) / 4 + 0.5));
        // The margin equals how far three box passes reach past an edge: 3 × (w − 1) / 2 for odd
        // windows and 3w / 2 − 1 for even ones, so w = 8 gives 11. This keeps the blur that
        // spreads off the layer.
        int margin = radius <= 1 ? 0 : radius % 2 == 1 ? 3 * (radius - 1) / 2 : 3 * radius / 2 - 1;
        // The rented array may be longer than requested; checked turns a size overflow into an
        // exception.
        var buffer = ArrayPool<uint>.Shared.Rent(checked((width + 2 * margin) * (height + 2 * margin)));
        var field = new BlurField(buffer, width, height, margin);
        // The plan is offset by −margin in both directions, so buffer index 0 maps to layer
        // coordinate −margin.
        var plan = PlanTransitionLayer(layer, width, height, stride, -margin, field.Stride, -margin, field.Rows);
        try
        {
            FillBlurBuffer(field, plan, cancellation);
            if (radius > 1)
            {
                BoxBlurRows(field.Buffer, field.Stride, field.Rows, radius, cancellation);
                BoxBlurColumns(field, radius, cancellation);
            }
            return field;
        }
        catch { ArrayPool<uint>.Shared.Return(buffer); throw; }
    }

    /// <summary>
    /// Rasterizes every buffer row, margins included, into float pixels and packs them. Rows are
    /// split into bands, and each band has its own rented row and scratch, so bands can run in
    /// parallel without sharing buffers.
    /// </summary>
    private static void FillBlurBuffer(BlurField field, TransitionLayerPlan plan, CancellationToken cancellation)
    {
        int bufferWidth = field.Stride;
        ForEachRowBand(bufferWidth, field.Rows, (start, end) =>
        {
            var row = ArrayPool<Vector128<float>>.Shared.Rent(bufferWidth);
            using var rasterScratch = new TransitionRowScratch(plan.SourceWidth);
            try
            {
                var values = row.AsSpan(0, bufferWidth);
                for (int bufferY = start; bufferY < end; bufferY++)
                {
                    // The rented row may hold data from earlier use, so each row starts from zero
                    // before drawing.
                    values.Clear();
                    DrawTransitionLayerRow(plan, bufferY - field.Margin, values, rasterScratch);
                    PackPremultiplied(values, field.Buffer.AsSpan(bufferY * bufferWidth, bufferWidth));
                }
            }
            finally { ArrayPool<Vector128<float>>.Shared.Return(row); }
        }, cancellation);
    }

    /// <summary>
    /// Blurs each packed row horizontally in place over the full buffer width, margins included.
    /// The scratch holds three one-row spans: the working values and the outputs of the two
    /// intermediate passes.
    /// </summary>
    private static void BoxBlurRows(uint[] buffer, int bufferWidth, int bufferHeight, int window, CancellationToken cancellation)
    {
        ForEachRowBand(bufferWidth, bufferHeight, (start, end) =>
        {
            var scratch = ArrayPool<Vector128<float>>.Shared.Rent(bufferWidth * 3);
            try
            {
                var values = scratch.AsSpan(0, bufferWidth);
                for (int row = start; row < end; row++)
                {
                    var source = buffer.AsSpan(row * bufferWidth, bufferWidth);
                    UnpackPremultiplied(source, values);
                    TripleBox(values, scratch.AsSpan(bufferWidth, bufferWidth), scratch.AsSpan(bufferWidth * 2, bufferWidth), window, 1);
                    PackPremultiplied(values, source);
                }
            }
            finally { ArrayPool<Vector128<float>>.Shared.Return(scratch); }
        }, cancellation);
    }

    /// <summary>
    /// Blurs vertically in bands of up to ColumnBlurLanes adjacent columns, stored interleaved so
    /// each row adds lanes consecutive values that BoxPass sums side by side. Only the layer's
    /// columns are processed and only its rows are written back; margin rows are read as input.
    /// </summary>
    private static void BoxBlurColumns(BlurField field, int window, CancellationToken cancellation)
    {
        var buffer = field.Buffer;
        int bufferWidth = field.Stride, bufferHeight = field.Rows;
        int firstColumn = field.Margin, columns = field.Width;
        int firstRow = field.Margin, rows = field.Height;
        int bandCount = (columns + ColumnBlurLanes - 1) / ColumnBlurLanes;
        int bandLength = bufferHeight * ColumnBlurLanes;
        ForEachRowBand(bandLength, bandCount, (start, end) =>
        {
            var scratch = ArrayPool<Vector128<float>>.Shared.Rent(bandLength * 3);
            try
            {
                for (int band = start; band < end; band++)
                {
                    int firstBandColumn = firstColumn + band * ColumnBlurLanes;
                    // The last band is narrower when the column count is not a multiple of
                    // ColumnBlurLanes.
                    int lanes = Math.Min(ColumnBlurLanes, firstColumn + columns - firstBandColumn);
                    int area = bufferHeight * lanes;
                    var values = scratch.AsSpan(0, area);
                    for (int row = 0; row < bufferHeight; row++)
                        UnpackPremultiplied(buffer.AsSpan(row * bufferWidth + firstBandColumn, lanes), values.Slice(row * lanes, lanes));
                    TripleBox(values, scratch.AsSpan(bandLength, area), scratch.AsSpan(bandLength * 2, area), window, lanes);
                    for (int row = firstRow; row < firstRow + rows; row++)
                        PackPremultiplied(values.Slice(row * lanes, lanes), buffer.AsSpan(row * bufferWidth + firstBandColumn, lanes));
                }
            }
            finally
            {
                ArrayPool<Vector128<float>>.Shared.Return(scratch);
            }
        }, cancellation);
    }

    /// <summary>
    /// Runs three box passes that ping-pong through first and second and end back in values. Odd
    /// windows use three identical centred passes. An even window cannot be centred, so its passes
    /// are offset by w/2 and w/2 − 1, and the last is widened to w + 1 to keep the combined kernel
    /// symmetric.
    /// </summary>
    private static void TripleBox(Span<Vector128<float>> values, Span<Vector128<float>> first, Span<Vector128<float>> second, int window, int lanes)
    {
        if (window % 2 == 1)
        {
            int left = (window - 1) / 2;
            BoxPass(values, first, window, left, lanes);
            BoxPass(first, second, window, left, lanes);
            BoxPass(second, values, window, left, lanes);
            return;
        }
        BoxPass(values, first, window, window / 2, lanes);
        BoxPass(first, second, window, window / 2 - 1, lanes);
        BoxPass(second, values, window + 1, window / 2, lanes);
    }

    /// <summary>
    /// Moving average over interleaved lanes: output i is the sum of inputs i − left through i −
    /// left + window − 1, divided by window, with out-of-range samples counted as zero. For window
    /// 3 and left 1, output 0 is (in0 + in1) / 3.
    /// </summary>
    private static void BoxPass(ReadOnlySpan<Vector128<float>> input, Span<Vector128<float>> output, int window, int left, int lanes)
    {
        if (lanes == 1) { BoxPassSingle(input, output, window, left); return; }
        int length = input.Length / lanes;
        float scale = 1f / window;
        Span<Vector128<float>> sum = stackalloc Vector128<float>[ColumnBlurLanes];
        // The running sum must start at zero on every call.
        sum.Clear();
        // Boundary samples are zero. The first output pre-adds window-left samples; the arithmetic stays in
        // floating point until packing.
        for (int index = Math.Max(0, -left); index < Math.Min(length, window - left); index++)
        {
            int sourceIndex = index * lanes;
            for (int lane = 0; lane < lanes; lane++) sum[lane] += input[sourceIndex + lane];
        }
        for (int output_index = 0; output_index < length; output_index++)
        {
            int targetIndex = output_index * lanes;
            for (int lane = 0; lane < lanes; lane++) output[targetIndex + lane] = sum[lane] * scale;
            // After output i is written, the sum gains the sample entering the next window and
            // loses the one leaving it.
            int add = output_index - left + window;
            if (add < length)
            {
                int sourceIndex = add * lanes;
                for (int lane = 0; lane < lanes; lane++) sum[lane] += input[sourceIndex + lane];
            }
            int remove = output_index - left;
            if (remove >= 0)
            {
                int sourceIndex = remove * lanes;
                for (int lane = 0; lane < lanes; lane++) sum[lane] -= input[sourceIndex + lane];
            }
        }
    }

    /// <summary>
    /// Single-lane form of BoxPass that gives the same results, split into ranges so the interior
    /// loop needs no range checks.
    /// </summary>
    private static void BoxPassSingle(ReadOnlySpan<Vector128<float>> input, Span<Vector128<float>> output, int window, int left)
    {
        int length = input.Length;
        float scale = 1f / window;
        var sum = Vector128<float>.Zero;
        // Three regimes keep the hot loop branchless.
        // Interior output (where the window lies fully inside input) is a tight add-remove loop over contiguous memory.
        // Edge output treats samples outside the input as zero and still divides by the full window.
        for (int index = Math.Max(0, -left); index < Math.Min(length, window - left); index++) sum += input[index];
        // lead covers outputs whose leaving sample lies before index 0. interiorEnd stops where
        // the entering sample would pass the end, and never falls below lead for short inputs.
        int lead = Math.Min(Math.Max(0, left), length), interiorEnd = Math.Max(lead, Math.Min(length, length + left - window));
        for (int output_index = 0; output_index < lead; output_index++)
        {
            output[output_index] = sum * scale;
            int index = output_index - left + window;
            if (index < length) sum += input[index];
        }
        for (int output_index = lead; output_index < interiorEnd; output_index++)
        {
            output[output_index] = sum * scale;
            sum += input[output_index - left + window] - input[output_index - left];
        }
        for (int output_index = interiorEnd; output_index < length; output_index++)
        {
            output[output_index] = sum * scale;
            int index = output_index - left + window;
            if (index < length) sum += input[index];
            index = output_index - left;
            if (index >= 0) sum -= input[index];
        }
    }

    /// <summary>
    /// Reads the four bytes of each packed pixel as floats scaled to 0..1 for blurring.
    /// </summary>
    private static unsafe void UnpackPremultiplied(ReadOnlySpan<uint> packed, Span<Vector128<float>> values)
    {
        fixed (uint* pointer = &packed.GetPinnableReference())
            for (int index = 0; index < packed.Length; index++)
                values[index] = LoadPixel((byte*)(pointer + index)) * (1f / 255f);
    }

    /// <summary>
    /// Converts the floats back with PackPixel; values must be at least as long as packed.
    /// </summary>
    private static void PackPremultiplied(ReadOnlySpan<Vector128<float>> values, Span<uint> packed)
    {
        for (int index = 0; index < packed.Length; index++) packed[index] = PackPixel(values[index]);
    }
}
