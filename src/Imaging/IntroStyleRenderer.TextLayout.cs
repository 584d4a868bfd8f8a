/*
 * Lays out the words of one text layer and positions each glyph, then regroups and re-weights
 * those glyphs while they animate. LayoutText picks a face for each word (regular, last word or
 * keyword), measures the words, and shrinks and wraps them with FitLines and WrapWords. It then
 * positions every glyph from the resolved block top and returns a TextBlock. SplitUnits and
 * Reweigh work on that block afterwards, giving each glyph an animation order and repacking lines
 * at animated weights. LayoutText stores the headline's bounds on the shared context and
 * ResolveBlockTop reads them for subtitles, so a headline must be laid out before its subtitle.
 * MeasureText runs the same layout at the middle of the hold to report fitted sizes and wrapped
 * lines.
 */
using GaldaVio.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Imaging;

internal static partial class IntroStyleRenderer
{
    // Re-weights every glyph from its unit's current weightIn, then repacks each line at the new widths. Units move from
    // their starting weight to their resting weight, and advancing at stale widths would overlap the words.
    private static List<TextGlyph> Reweigh(RenderContext context, TextBlock block, IReadOnlyList<TextUnit> units, double stagger, double exitStagger)
    {
        // Keyed by instance, so glyph records that compare equal by value still keep separate
        // weights.
        var weightOf = new Dictionary<TextGlyph, int>(ReferenceEqualityComparer.Instance);
        foreach (var unit in units)
        {
            // These are written on the shared context before Value is evaluated for each unit, and
            // they keep the last unit's values after the loop.
            context.UnitIndex = unit.Order;
            context.UnitCount = units.Count;
            // The delay grows with the unit's stagger order. A missing track falls back to 1.0,
            // which means the full resting weight.
            var weightIn = context.Value("weightIn", 1.0, unit.Order * stagger, unit.Order * exitStagger);
            foreach (var glyph in unit.Glyphs)
            {
                var face = block.Faces[glyph.Face];
                // Interpolates from WeightFrom to Weight. For example, 300 to 700 at weightIn 0.5
                // gives 500.
                var weight = face.WeightFrom + (face.Weight - face.WeightFrom) * weightIn;
                // Snaps to a multiple of 4, so 433 becomes 432 and 435 becomes 436.
                weightOf[glyph] = (int)(Math.Round(weight / 4) * 4);
            }
        }

        // When settle is on, a word keeps its first-layout center instead of being packed from the
        // line's start.
        var settle = context.Layer.Number("settle", 0) > 0;
        var glyphs = new List<TextGlyph>(block.Glyphs.Count);
        // The glyphs arrive in line and word order from LayoutText, and GroupBy keeps
        // first-appearance order.
        foreach (var line in block.Glyphs.GroupBy(glyph => glyph.Line))
        {
            var words = line.GroupBy(glyph => glyph.Word).ToList();
            // A word's advance is the sum of its glyph widths at the new weights plus one tracking
            // gap between each pair of neighbouring glyphs.
            var advances = words.Select(word => word.Sum(glyph => block.FontAt(glyph.Face, weightOf[glyph]).MeasureText(glyph.Text))
                                              + block.Tracking * (word.Count() - 1)).ToList();
            var lineWidth = advances.Sum() + block.Space * (words.Count - 1);
            // Uses the same alignment rule as LayoutText, but at the reweighed line width.
            var cursor = block.Align switch { "left" => block.AnchorX, "right" => block.AnchorX - lineWidth, _ => block.AnchorX - lineWidth / 2 };

            for (var wordIndex = 0; wordIndex < words.Count; wordIndex++)
            {
                // Settled words stay centered on where they were first laid out.
                var x = settle && block.Words.TryGetValue(words[wordIndex].Key, out var originalExtent)
                    ? originalExtent.X + originalExtent.Width / 2 - advances[wordIndex] / 2
                    : cursor;
                foreach (var glyph in words[wordIndex])
                {
                    var weight = weightOf[glyph];
                    glyphs.Add(glyph with { X = x, Weight = weight });
                    x += block.FontAt(glyph.Face, weight).MeasureText(glyph.Text) + block.Tracking;
                }
                // The cursor advances even for settled words, so any word without a stored extent
                // is still packed after the ones before it.
                cursor += advances[wordIndex] + block.Space;
            }
        }
        return glyphs;
    }

    /// <summary>
    /// Turns the layer's y into the top of the block. SkiaSharp ascent is negative, so "baseline"
    /// puts the top above y by the ascent height.
    /// </summary>
    private static float ResolveBlockTop(RenderContext context, float y, float blockHeight, float ascent)
    {
        var layer = context.Layer;
        var anchor = layer.Text("anchorY")?.ToLowerInvariant();
        var top = anchor switch
        {
            "top" => y,
            "bottom" => y - blockHeight,
            "baseline" => y + ascent,
            _ => y - blockHeight / 2f
        };

        // A subtitle placed below the middle of the headline is pushed clear of the headline's bottom edge.
        // anchorY "baseline" opts out of this.
        var clearOf = context.HeadlineBounds;
        // Only a subtitle applies this rule, only when a headline has published non-empty bounds,
        // and only when y lies lower on screen than the headline's middle.
        if (anchor != "baseline" && string.Equals(layer.Text("slot"), "subtitle", StringComparison.OrdinalIgnoreCase)
            && !clearOf.IsEmpty && y > clearOf.MidY)
        {
            // The gap below the headline is 2.2% of the frame height, about 24 px at a height of
            // 1080.
            top = Math.Max(top, clearOf.Bottom + context.Height * 0.022f);
        }
        return top;
    }

    // Shrinks a block until its widest line fits maxWidth and the block fits maxHeight. Single-line blocks never wrap,
    // so they may shrink further (0.1) than wrapped ones (0.4).
    private static (List<List<int>> Lines, float Extra) FitLines(float[] widths, float space, float lineAdvance, float lineBox, float maxWidth, float maxHeight, bool singleLine)
    {
        // The floor is the smallest scale allowed. Once it is reached the loop returns the block
        // even if it still overflows.
        var floor = singleLine ? 0.1f : 0.4f;
        var extra = 1f;
        var widest = widths.Length == 0 ? 0 : widths.Max();
        // The first guess fits the widest word. A 1000 px word with a maxWidth of 800 starts extra
        // at 0.8.
        if (widest > maxWidth) extra = Math.Max(floor, maxWidth / widest);
        while (true)
        {
            // Single-line blocks wrap against an infinite width, so all their words end up on one
            // line.
            var breaks = WrapWords(widths, extra, space * extra, singleLine ? float.PositiveInfinity : maxWidth);
            var lineWidth = breaks.Count == 0 ? 0 : breaks.Max(line => (line.Sum(word => widths[word]) * extra) + (space * extra * (line.Count - 1)));
            // The height is the spacing between baselines for every line after the first, plus one
            // line box, all scaled by extra.
            var blockHeight = extra * (lineAdvance * (breaks.Count - 1) + lineBox);
            // If the widest wrapped line still overflows, extra is scaled by the exact ratio.
            var scale = lineWidth > maxWidth ? maxWidth / lineWidth : 1f;
            // If the block is too tall, extra is cut by at least 6% per pass.
            if (blockHeight > maxHeight) scale = Math.Min(scale, 0.94f);
            if (scale >= 1f || extra <= floor) return (breaks, extra);
            extra = Math.Max(floor, extra * scale);
        }
    }

    // Greedy wrap: starts a new line once appending the next word (plus its space) would pass maxWidth. A single word
    // wider than maxWidth still takes a line to itself, so this never drops content.
    private static List<List<int>> WrapWords(float[] widths, float scale, float space, float maxWidth)
    {
        // An empty widths array gives an empty list of lines.
        var lines = new List<List<int>>();
        var current = new List<int>();
        var currentWidth = 0f;
        for (var index = 0; index < widths.Length; index++)
        {
            var wordWidth = widths[index] * scale;
            // The Count check lets an oversized word start an empty line instead of leaving that
            // line empty.
            if (current.Count > 0 && currentWidth + space + wordWidth > maxWidth)
            {
                lines.Add(current);
                current = [];
                currentWidth = 0f;
            }
            // The space is counted only between words, never before the first word of a line.
            currentWidth += (current.Count > 0 ? space : 0f) + wordWidth;
            current.Add(index);
        }
        if (current.Count > 0) lines.Add(current);
        return lines;
    }

    /// <summary>
    /// Returns true when any keyword styling or an underline is requested. When it is false, no
    /// keyword is resolved and face 2 is never used.
    /// </summary>
    private static bool StylesKeyword(IntroLayer layer) =>
        layer.Text("keywordColor") != null || layer.Text("keywordFont") != null || layer.Number("keywordItalic", 0) > 0
        || layer.Number("keywordWeight", 0) > 0 || layer.Number("keywordScale", 1) != 1 || layer.HasTrack("underline") || layer.Number("underline", 0) > 0;

    private static TextFace CreateFace(RenderContext context, string family, float size, int weight, int weightFrom, bool italic, double opacity)
    {
        var px = size / context.Px;
        // The typeface is resolved using px, which is size divided by context.Px.
        var typeface = ResolveTypeface(family, weight, italic, px);
        // The real italic wins; synthetic italic is only for families shipping without one. Synthetic bold is only for
        // faces whose weight axis cannot reach 800.
        var synthesizeItalic = italic && typeface.FontStyle.Slant == SKFontStyleSlant.Upright;
        var synthesizeBold = weight >= 800 && WeightAxisMaximum(typeface) < 800;
        // A synthetic italic is drawn with a horizontal skew of -0.22. The italic flag passed to
        // TextFace stays true only when the resolved typeface really slants.
        var skew = synthesizeItalic ? -0.22f : 0f;
        return new TextFace(family, size, weight, weightFrom, italic && !synthesizeItalic, skew, opacity, synthesizeBold, px)
        {
            Font = CreateFont(typeface, size, skew, synthesizeBold)
        };
    }

    // One shared layout pass for a text layer: faces for the regular, last and keyword words, fitting and wrapping,
    // and the position of every glyph.
    private static TextBlock LayoutText(RenderContext context, string text)
    {
        var layer = context.Layer;
        // Sizes are fractions of the frame height. The default 0.11 at a height of 1080 and
        // TextScale 1 gives 118.8 px.
        var slotDefaultSize = DefaultTextSize(layer.Text("slot")?.ToLowerInvariant());
        var family = layer.Text("font") ?? context.Inputs.FontFamilyOverride ?? context.Style.FontFamily;
        var weight = (int)layer.Number("weight", context.Style.FontWeight);
        var weightFrom = (int)layer.Number("weightFrom", weight);
        var size = (float)(layer.Number("size", slotDefaultSize) * context.Height * context.Inputs.TextScale);
        // The default maxWidth is 84% of the frame width.
        var maxWidth = (float)(layer.Number("maxWidth", 0.84) * context.Width);
        // Runs of spaces produce no empty words. Glyph word indexes refer to positions in this
        // array.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var keywordIndex = ResolveKeywordWord(context, words);
        // Last-word styling applies only to texts of two or more words, and only when a
        // lastWordWeight or a lastWordOpacity below 1 is set.
        var lastIndex = words.Length > 1 && (layer.Number("lastWordWeight", 0) > 0 || layer.Number("lastWordOpacity", 1) < 1)
            ? words.Length - 1 : -1;
        // Face indexes used by WordFace: 0 is regular, 1 is the last word and 2 is the keyword.
        // The keyword's size multiplier is clamped to the range 0.5 to 2.
        var faces = new List<TextFace>
        {
            CreateFace(context, family, size, weight, weightFrom, layer.Number("italic", 0) > 0, 1),
            CreateFace(context, family, size, (int)layer.Number("lastWordWeight", weight), weightFrom, layer.Number("italic", 0) > 0,
                Math.Clamp(layer.Number("lastWordOpacity", 1), 0, 1)),
            CreateFace(context, layer.Text("keywordFont") ?? family, size * (float)Math.Clamp(layer.Number("keywordScale", 1), 0.5, 2),
                (int)layer.Number("keywordWeight", weight), (int)layer.Number("keywordWeightFrom", weightFrom),
                layer.Number("keywordItalic", layer.Number("italic", 0)) > 0, 1)
        };
        var baseTracking = (float)context.Value("tracking", 0, 0, 0);
        // The fit uses the tracking at the middle of the hold, so line breaks stay fixed while
        // tracking animates. Tracking is a multiple of the font size.
        var restingTracking = layer.HasTrack("tracking") ? (float)ValueAtHold(context, "tracking", 0) : baseTracking;
        var metrics = faces[0].Font.Metrics;
        var lineStep = (float)layer.Number("lineHeight", 1.08);
        var fullTracking = restingTracking * size;
        // Measure every word once at the resting tracking to decide the fit.
        var widths = Enumerable.Range(0, words.Length).Select(index =>
            faces[WordFace(index)].Font.MeasureText(words[index]) + ((words[index].Length - 1) * fullTracking)).ToArray();
        // A space carries tracking on both of its sides.
        var space = faces[0].Font.MeasureText(" ") + (2 * fullTracking);
        // The line box passed to FitLines is the height from ascent to descent of the regular
        // face.
        var (lines, extra) = FitLines(widths, space, size * lineStep, -metrics.Ascent + metrics.Descent,
            maxWidth, MaxBlockHeight * context.Height, layer.Number("singleLine", 0) > 0);
        // Each Font is resized in place, then the faces are rebuilt with the new Size while still
        // pointing to those same Font objects.
        if (extra < 0.9999f)
        {
            for (var index = 0; index < faces.Count; index++) faces[index].Font.Size = faces[index].Size * extra;
            faces = [.. faces.Select(face => face with { Size = face.Font.Size, Font = face.Font })];
            metrics = faces[0].Font.Metrics;
        }
        // After fitting, glyphs are positioned with the tracking at the current time, not the
        // resting tracking used for the fit.
        var tracking = baseTracking * faces[0].Size;
        space = faces[0].Font.MeasureText(" ") + (2 * tracking);
        var lineAdvance = faces[0].Size * lineStep;
        var height = (lineAdvance * (lines.Count - 1)) + (-metrics.Ascent + metrics.Descent);
        var x = (float)(context.Value("x", 0.5, 0, 0) * context.Width);
        var y = (float)(context.Value("y", 0.5, 0, 0) * context.Height);
        var top = ResolveBlockTop(context, y, height, metrics.Ascent);
        var align = layer.Text("align")?.ToLowerInvariant() ?? "center";
        var glyphs = new List<TextGlyph>();
        var baselines = new List<float>();
        var lineExtents = new List<(float Left, float Right)>();
        var wordExtents = new Dictionary<int, (float X, float Width)>();
        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var lineWords = lines[lineIndex];
            var lineWidth = lineWords.Sum(WordAdvance) + (space * (lineWords.Count - 1));
            var lineX = align switch { "left" => x, "right" => x - lineWidth, _ => x - (lineWidth / 2f) };
            // Ascent is negative, so the first baseline sits one ascent below the top, and each
            // later line drops by lineAdvance.
            var baseline = top - metrics.Ascent + lineAdvance * lineIndex;
            baselines.Add(baseline);
            lineExtents.Add((lineX, lineX + lineWidth));
            var wordX = lineX;
            foreach (var word in lineWords)
            {
                var target = words[word];
                var face = WordFace(word);
                for (var index = 0; index < target.Length; index++)
                {
                    // Each glyph's x comes from measuring the prefix of its word, so spacing
                    // between pairs of glyphs within the word is kept, plus tracking per preceding
                    // glyph.
                    var prefix = faces[face].Font.MeasureText(target[..index]) + (index * tracking);
                    // Weight starts at 0, and Reweigh fills it in later.
                    glyphs.Add(new TextGlyph(target[index].ToString(), wordX + prefix, lineIndex, word, word == keywordIndex, face, 0));
                }
                var advance = WordAdvance(word);
                wordExtents[word] = (wordX, advance);
                wordX += advance + space;
            }
        }
        // With no lines, the bounds collapse to zero width at x.
        var bounds = new SKRect(lineExtents.Count == 0 ? x : lineExtents.Min(extent => extent.Left), top,
            lineExtents.Count == 0 ? x : lineExtents.Max(extent => extent.Right), top + height);
        // The headline slot publishes where its block lands so a later subtitle can clear it.
        if (string.Equals(layer.Text("slot"), "headline", StringComparison.OrdinalIgnoreCase))
        {
            context.HeadlineBounds = bounds;
        }
        return new TextBlock(glyphs, baselines, lineExtents, faces, metrics.Ascent, metrics.Descent, bounds, words.Length, tracking, space, align, x, wordExtents);

        float WordAdvance(int word) => faces[WordFace(word)].Font.MeasureText(words[word]) + ((words[word].Length - 1) * tracking);
        // The keyword face takes precedence when the keyword is also the last word.
        int WordFace(int word) => StylesKeyword(layer) && word == keywordIndex ? 2 : word == lastIndex ? 1 : 0;
    }

    /// <summary>
    /// Default sizes are fractions of the frame height for each slot.
    /// </summary>
    private static double DefaultTextSize(string? slot) => slot switch
    {
        "subtitle" => 0.036,
        "kicker" => 0.028,
        _ => 0.11
    };

    // Lays out every drawn text layer at the middle of the hold and reports its slot, requested size, fitted size and
    // wrapped lines. Layers whose condition the inputs do not meet are skipped.
    internal static List<IntroTextLayout> MeasureText(IntroStyle style, IntroRenderInputs inputs, IntroPhaseClock clock, int width, int height)
    {
        // A 1x1 bitmap is enough, because the canvas only serves to build a RenderContext. Layout
        // is evaluated at the middle of the hold.
        using var surface = new SKBitmap(1, 1, false);
        using var canvas = new SKCanvas(surface);
        var context = new RenderContext(canvas, width, height, style, inputs, clock, clock.Entrance + (clock.Hold / 2), ResolvePalette(style, inputs));
        var layouts = new List<IntroTextLayout>();
        foreach (var layer in Drawn(style.Layers, inputs).Where(candidate => candidate.Kind == IntroLayerKind.Text))
        {
            context.Layer = layer;
            // Time is reset for each layer, so an earlier layer cannot leave it moved.
            context.Time = context.FrameTime;
            var text = ResolveText(context);
            // Layers whose resolved text is empty are left out of the report.
            if (text.Length == 0) continue;
            using var block = LayoutText(context, text);
            var lines = block.Glyphs.GroupBy(glyph => glyph.Line).OrderBy(line => line.Key)
                .Select(line =>
                {
                    var words = new List<string>();
                    words.AddRange(line.GroupBy(glyph => glyph.Word).Select(word => string.Concat(word.Select(glyph => glyph.Text))));
                    return (IReadOnlyList<string>)words;
                })
                .ToList();
            var slot = layer.Text("slot")?.ToLowerInvariant();
            // Both sizes are fractions of the frame height. The fitted size comes from the regular
            // face after any shrinking and already includes TextScale.
            layouts.Add(new IntroTextLayout(layer, slot, layer.Number("size", DefaultTextSize(slot)) * inputs.TextScale,
                block.Faces[0].Size / height, lines));
        }
        return layouts;
    }

    /// <summary>
    /// Walks the layers depth first, with each parent before its children. A layer that fails its
    /// condition hides its whole subtree.
    /// </summary>
    private static IEnumerable<IntroLayer> Drawn(IEnumerable<IntroLayer> layers, IntroRenderInputs inputs) =>
        layers.Where(layer => MeetsCondition(layer.Text("when"), inputs))
            .SelectMany(layer => Drawn(layer.Children, inputs).Prepend(layer));

    private static double ValueAtHold(RenderContext context, string name, double fallback)
    {
        var time = context.Time;
        // Value is read at the hold's midpoint. The finally block restores the caller's time even
        // if Value throws.
        context.Time = context.Clock.Entrance + (context.Clock.Hold / 2);
        try { return context.Value(name, fallback, 0, 0); }
        finally { context.Time = time; }
    }

    private static int ResolveKeywordWord(RenderContext context, string[] words)
    {
        var layer = context.Layer;
        if (!StylesKeyword(layer)) return -1;

        if (!string.IsNullOrWhiteSpace(context.Inputs.Keyword))
        {
            // Both the keyword and each word are normalized the same way, then compared without
            // regard to case.
            var target = RecordingIntroScene.NormalizeKeywordTokenForMatch(context.Inputs.Keyword);
            var occurrence = 0;
            for (var index = 0; index < words.Length; index++)
            {
                if (!string.Equals(RecordingIntroScene.NormalizeKeywordTokenForMatch(words[index]), target, StringComparison.OrdinalIgnoreCase)) continue;
                // KeywordOccurrence is zero-based, so 0 selects the first matching word.
                if (occurrence++ == context.Inputs.KeywordOccurrence) return index;
            }
        }
        // If there is no keyword, or the requested occurrence is not found, the last word is used
        // only when keywordDefault is "last" and the text has more than one word.
        return string.Equals(layer.Text("keywordDefault"), "last", StringComparison.OrdinalIgnoreCase) && words.Length > 1 ? words.Length - 1 : -1;
    }

    // Groups glyphs into animation units by `split` (chars, words, lines or the whole block) and gives each unit its
    // stagger order; `staggerFrom` picks start, end, center-out, edge-in or random.
    private static List<TextUnit> SplitUnits(RenderContext context, TextBlock block)
    {
        // Without a split setting, the whole block is one unit.
        var split = context.Layer.Text("split")?.ToLowerInvariant() ?? "none";
        var units = (split switch
        {
            "chars" => block.Glyphs.Select((glyph, index) => (glyph, index)).GroupBy(unit => unit.index, unit => unit.glyph),
            "words" => block.Glyphs.GroupBy(glyph => glyph.Word),
            "lines" => block.Glyphs.GroupBy(glyph => glyph.Line),
            _ => block.Glyphs.GroupBy(glyph => 0)
        }).Select(run => run.ToList()).Select(glyphs => new TextUnit(0, glyphs, GlyphBounds(block, glyphs))).ToList();
        var order = Enumerable.Range(0, units.Count).ToArray();
        var count = units.Count;
        // With 5 units, "center" gives 2,1,0,1,2 and "edges" gives 0,1,2,1,0. With 4 units,
        // "center" gives 1,0,0,1.
        order = (context.Layer.Text("staggerFrom")?.ToLowerInvariant() ?? "start") switch
        {
            "end" => order.Select(i => count - 1 - i).ToArray(),
            "center" => order.Select(i => Math.Abs((2 * i) - (count - 1)) / 2).ToArray(),
            "edges" => order.Select(i => ((count - 1) / 2) - (Math.Abs((2 * i) - (count - 1)) / 2)).ToArray(),
            // Random shuffle of the start order.
            "random" => order.OrderBy(_ => Random.Shared.NextDouble()).Select((unit, position) => (unit, position)).OrderBy(pair => pair.unit).Select(pair => pair.position).ToArray(),
            _ => order
        };
        return units.Select((unit, index) => unit with { Order = order[index] }).ToList();
    }
}
