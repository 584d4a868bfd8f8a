/*
 * Renders word-art text into premultiplied BGRA pixel buffers with SkiaSharp. Render checks its
 * input and a block cache, then RenderBlock builds the style, resolves a typeface from a locked,
 * shared dictionary and lays out lines. It fetches each word's sprite through GetWordSprite, which
 * draws the style layers in order via DrawLayer, and composites any label and all sprites into one
 * bitmap, which Warp may then deform. Two static byte-budgeted LRU caches hold word sprites and
 * finished blocks, each locked on its own. RenderTile renders a preview twice: once to measure,
 * once scaled to fit.
 */
using GaldaVio.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace GaldaVio.Imaging;

/// <summary>
/// Rendu vectoriel des effets de texte (word art) via SkiaSharp.
///
/// Chaque mot est rendu une seule fois en sprite (cache borne en octets), puis les sprites
/// sont assembles en bloc. Les couches de l'effet sont rejouees dans l'ordre du style.
/// </summary>
internal static partial class TextEffectRenderer
{
    /// <summary>
    /// Caps the number of copies ResolveExtrusionSteps asks for, so a deep extrusion at a large
    /// glyph size cannot draw thousands of path copies per word.
    /// </summary>
    private const int MaximumExtrusionSteps = 160;
    /// <summary>
    /// Caps the points CollectBlobPoints gathers; both the contour pass and the interior grid pass
    /// stop once this count is reached.
    /// </summary>
    private const int MaximumBlobs = 6000;

    /// <summary>Memoire maximale du cache de sprites de mots.</summary>
    private const long WordCacheBudgetBytes = 96L * 1024 * 1024;

    /// <summary>Memoire maximale du cache de blocs rendus.</summary>
    private const long BlockCacheBudgetBytes = 128L * 1024 * 1024;

    /// <summary>
    /// RenderBlock returns null when the composed block, labels included, is wider or taller than
    /// this many pixels.
    /// </summary>
    private const int MaximumImageSide = 12000;

    /// <summary>
    /// Guards Typefaces; ResolveTypeface holds it while a missing spec is being loaded, so
    /// concurrent callers never load the same spec twice.
    /// </summary>
    private static readonly object TypefaceGate = new();
    /// <summary>
    /// Keyed by font spec string, case-insensitively. A null value records a spec that failed to
    /// resolve, so it is not looked up again.
    /// </summary>
    private static readonly Dictionary<string, SKTypeface?> Typefaces = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built once, even with concurrent first access. It uses the bundled Inter-Bold file and falls
    /// back to SKTypeface.Default when that file is missing or unreadable.
    /// </summary>
    private static readonly Lazy<SKTypeface> FallbackTypeface = new(
        () => LoadBundledTypeface("Inter-Bold.ttf") ?? SKTypeface.Default,
        LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Word sprites keyed by WordKey. The cost of an entry is its pixel bytes plus 64.
    /// </summary>
    private static readonly ByteBudgetCache<WordKey, WordSprite> WordSprites = new(WordCacheBudgetBytes);
    /// <summary>
    /// Finished blocks keyed by every Render argument that changes the output. A hit hands back the
    /// same TextEffectImage instance to every caller.
    /// </summary>
    private static readonly ByteBudgetCache<BlockKey, TextEffectImage> Blocks = new(BlockCacheBudgetBytes);
    private static readonly Dictionary<string, SKImage> Textures = new(StringComparer.Ordinal);

    /// <summary>
    /// Compared by value over all fields, so two words match only with the same text, preset,
    /// resolved face, pixel size, fill gradient and parameters.
    /// </summary>
    private readonly record struct WordKey(
        string Word,
        string PresetId,
        string Family,
        float Size,
        TextEffectGradient Fill,
        TextEffectParameters? Parameters);

    /// <summary>
    /// The user's first font spec is part of the key because it changes which glyphs are drawn;
    /// null means the effect's own font stack was used.
    /// </summary>
    private readonly record struct BlockKey(
        string Text,
        string PresetId,
        float FontSize,
        float BoxWidth,
        TextHorizontalAlignment Alignment,
        float Scale,
        TextEffectParameters? Parameters,
        string? UserFont);

    /// <summary>
    /// Least-recently-used cache bounded by a byte total: the dictionary finds list nodes, and the
    /// list keeps the most recent entry at the front. Evicting from the back stops at one remaining
    /// entry, so a single oversized value still stays cached. Example with budget 100: add A (60),
    /// then B (60); the total is 120, A is evicted and 60 remains.
    /// </summary>
    private sealed class ByteBudgetCache<TKey, TValue>(long budgetBytes) where TKey : notnull
    {
        private readonly object _gate = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long Bytes)>> _map = [];
        private readonly LinkedList<(TKey Key, TValue Value, long Bytes)> _order = [];
        private long _bytes;
        private long _budget = budgetBytes;

        /// <summary>
        /// A hit moves the node to the front, which marks it most recently used; a miss returns
        /// false with a default value.
        /// </summary>
        public bool TryGet(TKey key, out TValue value)
        {
            lock (_gate)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    // Relinking the existing node moves it in constant time without allocating a
                    // new node.
                    _order.Remove(node);
                    _order.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }
            }
            value = default!;
            return false;
        }

        public void Add(TKey key, TValue value, long bytes)
        {
            lock (_gate)
            {
                // Replacing a key subtracts the old entry's bytes first, so _bytes stays the exact
                // sum of the cached entries.
                if (_map.Remove(key, out var old))
                {
                    _order.Remove(old);
                    _bytes -= old.Value.Bytes;
                }
                _map[key] = _order.AddFirst((key, value, bytes));
                _bytes += bytes;
                // The Count > 1 test keeps the entry just added even if it alone exceeds the
                // budget.
                while (_bytes > _budget && _order.Count > 1)
                {
                    var last = _order.Last!;
                    _order.RemoveLast();
                    _map.Remove(last.Value.Key);
                    _bytes -= last.Value.Bytes;
                }
            }
        }
    }

    /// <summary>
    /// X is the word's start, measured from the start of its line in scaled pixels.
    /// </summary>
    private sealed record LayoutWord(string Text, float X);
    /// <summary>
    /// Index is the line's position in the whole text, blank lines included. X is the alignment
    /// offset within the wrap width, and Baseline is the line's y in layout space.
    /// </summary>
    private sealed record LayoutLine(List<LayoutWord> Words, int Index, float X, float Baseline);

    /// <summary>
    /// Left and Top place the buffer's top-left corner relative to the word origin on the baseline.
    /// Pixels holds premultiplied BGRA rows, each RowBytes long.
    /// </summary>
    private sealed record WordSprite(byte[] Pixels, int Width, int Height, int RowBytes, int Left, int Top)
    {
        /// <summary>
        /// Zero width marks a word with nothing to draw; RenderBlock skips such sprites and leaves
        /// them out of the bounds.
        /// </summary>
        public static WordSprite Empty { get; } = new([], 0, 0, 0, 0, 0);
    }

    /// <summary>
    /// Returns null for an unknown preset, blank text, or a font size or scale that is non-finite,
    /// zero or negative. Otherwise it returns a cached or newly rendered block, or null when
    /// RenderBlock finds nothing to draw or the block is too large.
    /// </summary>
    public static TextEffectImage? Render(
        string text,
        string presetId,
        float fontSize,
        float boxWidth,
        TextHorizontalAlignment alignment,
        float scale,
        TextEffectParameters? parameters = null,
        string? fontFamily = null,
        int fontWeight = 700,
        bool italic = false)
    {
        var preset = TextEffectPresets.Resolve(presetId);
        if (preset is null || string.IsNullOrWhiteSpace(text)
            || !float.IsFinite(fontSize) || !float.IsFinite(scale)
            || fontSize <= 0f || scale <= 0f)
        {
            return null;
        }

        // La famille choisie par l'utilisateur passe DEVANT les familles de l'effet. Un nom non
        // resoluble est ignore sans arret (repli systeme) ; les familles de l'effet restent en fin
        // de pile. Le cache de bloc distingue les deux choix : c'est lui qui change les glyphes.
        var userFonts = UserFontSpecs(fontFamily, fontWeight, italic);
        // Weight and slant reach the key through the spec string, for example
        // "Georgia:w700:italic", so the same family at another weight is cached separately.
        var blockKey = new BlockKey(text, preset.Id, fontSize, boxWidth, alignment, scale, parameters,
            userFonts.Count == 0 ? null : userFonts[0]);
        if (Blocks.TryGet(blockKey, out var cached))
        {
            return cached;
        }

        var image = RenderBlock(text, preset, parameters, fontSize, boxWidth, alignment, scale, userFonts);
        if (image is not null)
        {
            // The cost counted against the block budget is the pixel array length in bytes.
            Blocks.Add(blockKey, image, image.Pixels.Length);
        }
        return image;
    }

    /// <summary>Vignette de l'effet (carte de choix de la liste de styles).</summary>
    public static SKBitmap? RenderTile(string presetId, string text, int width, int height, SKColor background)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        try
        {
            DrawTile(bitmap, presetId, text, width, height, background);
            var rendered = bitmap;
            bitmap = null;
            return rendered;
        }
        finally
        {
            bitmap?.Dispose();
        }
    }

    /// <summary>
    /// An unknown preset gets a plain centered label in the fallback typeface; the baseline sits
    /// 0.35 of the font size below the middle to center the text roughly by eye.
    /// </summary>
    private static void DrawTile(SKBitmap bitmap, string presetId, string text, int width, int height, SKColor background)
    {
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(background);
        if (TextEffectPresets.Resolve(presetId) is null)
        {
            using var font = new SKFont(FallbackTypeface.Value, height * 0.34f, 1f, 0f)
            {
                Edging = SKFontEdging.Antialias,
                Subpixel = true
            };
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = new SKColor(236, 236, 240)
            };
            var measured = font.MeasureText(text);
            canvas.DrawText(text, (width - measured) / 2f, height / 2f + font.Size * 0.35f,
                SKTextAlign.Left, font, paint);
            return;
        }

        // Premier rendu a l'echelle 0.25 pour mesurer, puis rendu a l'echelle qui tient dans la vignette.
        var sizing = Render(text, presetId, 100f, 100000f, TextHorizontalAlignment.Left, 0.25f);
        if (sizing is null)
        {
            return;
        }
        // Dividing by 0.25 turns the measuring size into the size at scale 1. Example: a 200x100
        // tile and a 50x20 measurement give 200x80 at scale 1, and min(176/200, 84/80) = 0.88. The
        // 100000-pixel box width keeps the text on one line. Both renders go through the block
        // cache.
        var fitted = Math.Min(width * 0.88f / (sizing.Width / 0.25f), height * 0.84f / (sizing.Height / 0.25f));
        var tile = Render(text, presetId, 100f, 100000f, TextHorizontalAlignment.Left, fitted);
        if (tile is not null)
        {
            DrawImage(canvas, tile, (width - tile.Width) / 2f, (height - tile.Height) / 2f);
        }
    }

    /// <summary>
    /// Pins the managed array while an SKImage is built over it; the image is disposed inside the
    /// fixed scope, so it never outlives the pin.
    /// </summary>
    private static unsafe void DrawImage(SKCanvas canvas, TextEffectImage image, float x, float y)
    {
        fixed (byte* pointer = image.Pixels)
        using (var skImage = SKImage.FromPixels(
            new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
            (nint)pointer, image.RowBytes))
        {
            // Ancrage entier : l'image est copiee pixel pour pixel.
            if (skImage is not null)
            {
                // Rounding the position to whole pixels and sampling with Nearest copies the
                // prerendered pixels without resampling.
                canvas.DrawImage(skImage, MathF.Round(x), MathF.Round(y),
                    new SKSamplingOptions(SKFilterMode.Nearest));
            }
        }
    }

    /// <summary>
    /// Builds the style, picks the typeface and lays out lines. It places each word's cached sprite
    /// at whole-pixel positions and grows the bounds for labels. Then it draws labels first and
    /// sprites over them into a surface sized to the bounds, and warps it when the style asks.
    /// Returns null when no sprite has pixels or the bounds exceed MaximumImageSide.
    /// </summary>
    private static TextEffectImage? RenderBlock(
        string text,
        TextEffectPreset preset,
        TextEffectParameters? parameters,
        float fontSize,
        float boxWidth,
        TextHorizontalAlignment alignment,
        float scale,
        IReadOnlyList<string>? userFonts = null)
    {
        // The working style is the preset's style combined with the caller's parameters by
        // TextEffectPresets.Apply.
        var style = TextEffectPresets.Apply(preset.Style, parameters);
        // Famille(s) de l'utilisateur en tete, suivies de la pile de polices de l'effet.
        if (userFonts is { Count: > 0 })
        {
            style = style with { FontFamilies = [.. userFonts, .. style.FontFamilies] };
        }
        // Everything below is in output pixels: a font size of 40 at scale 0.5 draws 20-pixel
        // glyphs.
        var glyphSize = fontSize * scale;
        var typeface = ResolveTypeface(style);
        using var font = new SKFont(typeface, glyphSize, 1f, 0f)
        {
            Embolden = style.Embolden,
            Subpixel = true,
            Edging = SKFontEdging.Antialias
        };

        // The wrap width is at least one glyph size even for a zero or negative box. The word gap
        // is a fraction of the glyph size: a gap of 0.1 at a 40-pixel glyph adds 4 pixels to every
        // space.
        var lines = LayoutLines(text, font, MathF.Max(glyphSize, boxWidth * scale),
            glyphSize * ResolveWordGap(style), alignment);

        // Bounds start at the opposite extremes so the first placed sprite sets them; afterwards
        // they are the union of all sprite rectangles.
        var sprites = new List<(WordSprite Sprite, int X, int Y)>();
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = int.MinValue;
        var maxY = int.MinValue;
        // Counts words across every line, so a fill cycle per word carries on over line breaks.
        var wordIndex = 0;
        // Only the first label layer in the style is used.
        var label = style.Layers.OfType<TextEffectLabelLayer>().FirstOrDefault();
        // Label rectangles span from the baseline up to cap height, or to 72% of the ascent when
        // the font reports no cap height, so descenders stay outside the label.
        var lineRise = font.Metrics.CapHeight > 0f ? font.Metrics.CapHeight : -font.Metrics.Ascent * 0.72f;
        var labelRects = new List<SKRect>();
        foreach (var line in lines)
        {
            var lineRect = SKRect.Empty;
            foreach (var word in line.Words)
            {
                var fill = ResolveFill(style, line.Index, wordIndex++, word.Text);
                var sprite = GetWordSprite(preset, style, parameters, typeface, font, glyphSize, word.Text, fill);
                // Words whose glyph path is empty get the Empty sprite; they add nothing to the
                // image or its bounds.
                if (sprite.Width <= 0)
                {
                    continue;
                }
                // Rounding the word origin and the baseline the same way keeps each sprite on
                // whole pixels, matching the Nearest copy in DrawSprite.
                var wordX = (int)MathF.Round(line.X + word.X);
                var spriteX = wordX + sprite.Left;
                var spriteY = (int)MathF.Round(line.Baseline) + sprite.Top;
                sprites.Add((sprite, spriteX, spriteY));
                minX = Math.Min(minX, spriteX);
                minY = Math.Min(minY, spriteY);
                maxX = Math.Max(maxX, spriteX + sprite.Width);
                maxY = Math.Max(maxY, spriteY + sprite.Height);
                if (label is not null)
                {
                    // Glyph bounds are measured from the word origin, so they are added to the
                    // same rounded origin the sprite uses.
                    font.MeasureText(word.Text, out var glyphBounds);
                    var left = MathF.Round(line.X + word.X) + glyphBounds.Left;
                    var rect = new SKRect(left, MathF.Round(line.Baseline) - lineRise,
                        left + glyphBounds.Width, MathF.Round(line.Baseline));
                    // Unions the words of one line; a line with no drawable word keeps an empty
                    // rectangle and adds no label.
                    lineRect = lineRect.IsEmpty ? rect : SKRect.Union(lineRect, rect);
                }
            }
            if (!lineRect.IsEmpty)
            {
                labelRects.Add(lineRect);
            }
        }

        if (label is not null && labelRects.Count > 0)
        {
            // Without PerLine, one rectangle around the whole paragraph replaces the per-line
            // rectangles.
            if (!label.PerLine)
            {
                var paragraph = labelRects.Aggregate(SKRect.Union);
                labelRects.Clear();
                labelRects.Add(paragraph);
            }
            for (var index = 0; index < labelRects.Count; index++)
            {
                // Padding is given as a fraction of the glyph size; the padded rectangle is stored
                // back so DrawLabel draws the same shape the bounds were grown for.
                var padded = SKRect.Inflate(labelRects[index], label.PadX * glyphSize, label.PadY * glyphSize);
                labelRects[index] = padded;
                // The bounds must cover the rotated rectangle, plus the outline width, the shadow
                // offset on its own side only, and a 2-pixel margin for antialiasing.
                var rotated = RotatedBounds(padded, label.AngleDegrees);
                var shadowX = label.ShadowOffsetX * glyphSize;
                var shadowY = label.ShadowOffsetY * glyphSize;
                var reach = label.OutlineWidth * glyphSize;
                minX = Math.Min(minX, (int)MathF.Floor(rotated.Left - reach + Math.Min(0f, shadowX)) - 2);
                minY = Math.Min(minY, (int)MathF.Floor(rotated.Top - reach + Math.Min(0f, shadowY)) - 2);
                maxX = Math.Max(maxX, (int)MathF.Ceiling(rotated.Right + reach + Math.Max(0f, shadowX)) + 2);
                maxY = Math.Max(maxY, (int)MathF.Ceiling(rotated.Bottom + reach + Math.Max(0f, shadowY)) + 2);
            }
        }

        if (sprites.Count == 0 || maxX - minX > MaximumImageSide || maxY - minY > MaximumImageSide)
        {
            return null;
        }

        var width = maxX - minX;
        var height = maxY - minY;

        // The surface is disposed in finally. The returned image gets its own copy of the pixels
        // through ToArray, or is produced by Warp from this surface.
        var surface = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        try
        {
            surface.Erase(SKColors.Transparent);
            using (var canvas = new SKCanvas(surface))
            {
                // Labels are painted before the sprites so they sit underneath the text. The
                // translate maps layout coordinates onto the surface, whose top-left is (minX,
                // minY).
                if (label is not null)
                {
                    canvas.Save();
                    canvas.Translate(-minX, -minY);
                    foreach (var rect in labelRects)
                    {
                        DrawLabel(canvas, label, rect, glyphSize);
                    }
                    canvas.Restore();
                }
                foreach (var (sprite, spriteX, spriteY) in sprites)
                {
                    // Sprite positions are already whole pixels; subtracting the minimum keeps
                    // them whole.
                    DrawSprite(canvas, sprite,
                        spriteX - minX,
                        spriteY - minY);
                }
                canvas.Flush();
            }

            // Warping is skipped for amounts within 0.001 of zero, and larger amounts are clamped
            // to [-1, 1].
            if (style.Warp != TextWarpKind.None && MathF.Abs(style.WarpAmount) > 0.001f)
            {
                return Warp(surface, style.Warp, MathF.Max(-1f, MathF.Min(1f, style.WarpAmount)),
                    glyphSize, minX, minY, scale);
            }

            // The last three arguments give the block's top-left in unscaled layout units,
            // followed by the scale it was rendered at.
            return new TextEffectImage(surface.GetPixelSpan().ToArray(), width, height, surface.RowBytes,
                minX / scale, minY / scale, scale);
        }
        finally
        {
            surface?.Dispose();
        }
    }

    /// <summary>Deforme l'image par bandes verticales de deux pixels.</summary>
    private static TextEffectImage? Warp(SKBitmap source, TextWarpKind kind, float amount, float size, int left, int top, float scale)
    {
        // Every pass draws a 2-pixel column band of the source into a taller target, moving it
        // vertically or stretching it about its middle.
        var width = source.Width;
        var height = source.Height;
        // Offset is the largest vertical shift used by Arc and Wave: for amount 0.5 at a 40-pixel
        // glyph it is 18 pixels.
        var offset = MathF.Abs(amount) * size * 0.9f;
        // Inflate stretches the centre band by up to 60% of the height, half above and half below,
        // hence 0.3; the other kinds need the shift. Example: height 100 and Inflate 0.5 give a
        // margin of 17 and 134 rows.
        var margin = (int)MathF.Ceiling(kind == TextWarpKind.Inflate
            ? height * MathF.Abs(amount) * 0.3f
            : offset) + 2;
        var newHeight = height + margin * 2;
        // Returns null instead of allocating a target taller than 12000 rows.
        if (newHeight > 12000)
        {
            return null;
        }

        using var target = new SKBitmap(new SKImageInfo(width, newHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        target.Erase(SKColors.Transparent);
        using (var canvas = new SKCanvas(target))
        using (var image = SKImage.FromBitmap(source))
        using (var paint = new SKPaint { IsAntialias = false })
        {
            const int slice = 2;
            var sampling = new SKSamplingOptions(SKFilterMode.Linear);
            for (var x = 0; x < width; x += slice)
            {
                // The last band is one pixel wide when the width is odd.
                var band = Math.Min(slice, width - x);
                // Along runs from 0 to 1 at each band's centre and sway from -1 to 1. A
                // one-pixel-wide image takes the middle value.
                var along = width <= 1 ? 0.5f : (x + band * 0.5f) / width;
                var sway = 2f * along - 1f;
                var dy = 0f;
                var rise = 1f;
                switch (kind)
                {
                    case TextWarpKind.Arc:
                        // A parabola that is zero at the edges and largest at the centre. A
                        // positive amount gives a negative dy, which lifts the middle: 18 pixels
                        // in the example above.
                        dy = -MathF.Sign(amount) * offset * (1f - sway * sway);
                        break;
                    case TextWarpKind.Wave:
                        // One and a half sine periods across the width; the sign of amount sets
                        // which way the first crest goes.
                        dy = amount * size * 0.9f * MathF.Sin(along * MathF.PI * 3f);
                        break;
                    case TextWarpKind.Inflate:
                        // Band height is scaled by up to 1 + 0.6 × amount at the centre and left
                        // unchanged at the edges; a negative amount pinches the middle.
                        rise = 1f + amount * 0.6f * (1f - sway * sway);
                        break;
                }
                var rise2 = height * rise;
                // The band is kept centered on the source middle after stretching, then moved down
                // by the margin and by dy.
                var y = margin + dy + (height - rise2) / 2f;
                canvas.DrawImage(image,
                    new SKRect(x, 0f, x + band, height),
                    new SKRect(x, y, x + band, y + rise2),
                    sampling, paint);
            }
            canvas.Flush();
        }
        var span = target.GetPixelSpan();
        // Top moves up by the margin, so unwarped parts of the content stay where they were
        // before.
        return new TextEffectImage(span.ToArray(), width, newHeight, target.RowBytes,
            left / scale, (top - margin) / scale, scale);
    }

    /// <summary>
    /// Returns the axis-aligned box of the rectangle rotated about its centre, using half-extents
    /// |w·cos|+|h·sin| and |w·sin|+|h·cos|. Example: a 100x20 rectangle at 90° gives 20x100.
    /// </summary>
    private static SKRect RotatedBounds(SKRect rect, float angleDegrees)
    {
        var radians = angleDegrees * MathF.PI / 180f;
        var cosine = MathF.Abs(MathF.Cos(radians));
        var sine = MathF.Abs(MathF.Sin(radians));
        var width = (rect.Width * cosine + rect.Height * sine) / 2f;
        var height = (rect.Width * sine + rect.Height * cosine) / 2f;
        return new SKRect(rect.MidX - width, rect.MidY - height, rect.MidX + width, rect.MidY + height);
    }

    /// <summary>
    /// The corner radius is capped at half the shorter side, and rotation is about the rectangle's
    /// centre, as RotatedBounds assumed. Colors with a zero alpha byte skip the shadow and the
    /// outline. The shadow is inflated by half the stroke so it matches the outlined shape, which
    /// straddles the rectangle edge.
    /// </summary>
    private static void DrawLabel(SKCanvas canvas, TextEffectLabelLayer label, SKRect rect, float size)
    {
        var radius = Math.Min(label.Radius * size, Math.Min(rect.Width, rect.Height) / 2f);
        canvas.Save();
        canvas.RotateDegrees(label.AngleDegrees, rect.MidX, rect.MidY);
        using var paint = new SKPaint { IsAntialias = true };
        var stroke = label.OutlineWidth * size;
        if (label.ShadowBgra >> 24 != 0)
        {
            paint.Color = ToSkColor(label.ShadowBgra);
            var offset = rect;
            offset.Offset(label.ShadowOffsetX * size, label.ShadowOffsetY * size);
            canvas.DrawRoundRect(SKRect.Inflate(offset, stroke / 2f, stroke / 2f), radius, radius, paint);
        }
        paint.Color = ToSkColor(label.Bgra);
        canvas.DrawRoundRect(rect, radius, radius, paint);
        if (stroke > 0f && label.OutlineBgra >> 24 != 0)
        {
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = stroke;
            paint.Color = ToSkColor(label.OutlineBgra);
            canvas.DrawRoundRect(rect, radius, radius, paint);
        }
        canvas.Restore();
    }

    /// <summary>
    /// Same pin-and-wrap pattern as DrawImage: the SKImage lives only inside the fixed scope.
    /// </summary>
    private static unsafe void DrawSprite(SKCanvas canvas, WordSprite sprite, int x, int y)
    {
        fixed (byte* pointer = sprite.Pixels)
        using (var image = SKImage.FromPixels(
            new SKImageInfo(sprite.Width, sprite.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
            (nint)pointer, sprite.RowBytes))
        {
            if (image is not null)
            {
                // Ancrage entier : le sprite est copie pixel pour pixel dans l'image finale.
                canvas.DrawImage(image, x, y, new SKSamplingOptions(SKFilterMode.Nearest));
            }
        }
    }

    /// <summary>Mise en page en pur texte : retour a la ligne sur les espaces seuls.</summary>
    private static List<LayoutLine> LayoutLines(
        string text, SKFont font, float wrapWidth, float extraGap, TextHorizontalAlignment alignment)
    {
        var metrics = font.Metrics;
        // Line advance is ascent plus descent plus any positive leading, times 1.06.
        var lineHeight = (metrics.Descent - metrics.Ascent + Math.Max(0f, metrics.Leading)) * 1.06f;

        LayoutLine Finish(List<LayoutWord> words, float lineWidth, int index)
        {
            var x = alignment switch
            {
                TextHorizontalAlignment.Center => (wrapWidth - lineWidth) / 2f,
                TextHorizontalAlignment.Right => wrapWidth - lineWidth,
                _ => 0f
            };
            // Ascent is negative, so the first baseline sits one ascent below y = 0 and each
            // further line one lineHeight lower.
            return new LayoutLine(words, index, x, -metrics.Ascent + index * lineHeight);
        }

        // Every gap between words is one measured space plus the style's extra gap.
        var spaceWidth = font.MeasureText(" ") + extraGap;
        var lines = new List<LayoutLine>();
        var lineIndex = 0;
        // CRLF is normalized first, so Windows line endings do not leave a carriage return in the
        // last word of a line.
        foreach (var raw in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // A null separator splits on any whitespace, and empty entries are dropped, so tabs
            // and runs of spaces become single gaps.
            var parts = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var words = new List<LayoutWord>();
            var cursor = 0f;
            foreach (var part in parts)
            {
                var wordWidth = font.MeasureText(part);
                // The words.Count check ensures the first word of a line is always placed, however
                // wide.
                if (words.Count > 0 && cursor + spaceWidth + wordWidth > wrapWidth)
                {
                    // The cursor is the line width without a trailing space; alignment uses this
                    // value.
                    lines.Add(Finish(words, cursor, lineIndex++));
                    words = [];
                    cursor = 0f;
                }
                if (words.Count > 0)
                {
                    cursor += spaceWidth;
                }
                words.Add(new LayoutWord(part, cursor));
                cursor += wordWidth;
            }
            lines.Add(Finish(words, cursor, lineIndex++));
        }
        return lines;
    }

    private static WordSprite GetWordSprite(
        TextEffectPreset preset,
        TextEffectStyle style,
        TextEffectParameters? parameters,
        SKTypeface typeface,
        SKFont font,
        float size,
        string word,
        TextEffectGradient gradient)
    {
        // The key holds the resolved family name with its weight, width and slant, not the
        // requested spec list, so two font choices that resolve to the same face share sprites.
        // The fill gradient is part of the key because the fill can change from word to word.
        var key = new WordKey(word, preset.Id,
            $"{typeface.FamilyName}:w{typeface.FontWeight}:{typeface.FontWidth}:{typeface.FontSlant}",
            size, gradient, parameters);
        if (WordSprites.TryGet(key, out var cached))
        {
            return cached;
        }
        // Empty sprites are cached too. The extra 64 bytes count per-entry overhead, so even
        // zero-pixel entries use some budget.
        var sprite = RenderWordSprite(style, font, size, word, gradient);
        WordSprites.Add(key, sprite, sprite.Pixels.Length + 64);
        return sprite;
    }

    /// <summary>
    /// Draws one word with every style layer into a bitmap just large enough for the glyph path
    /// plus the style's bleed. The path is built at the origin with its baseline at y = 0, and Left
    /// and Top record where the bitmap starts relative to that origin.
    /// </summary>
    private static WordSprite RenderWordSprite(
        TextEffectStyle style, SKFont font, float size, string word, TextEffectGradient gradient)
    {
        using var glyphs = font.GetTextPath(word, new SKPoint(0f, 0f));
        var glyphBounds = glyphs.TightBounds;
        if (glyphs.IsEmpty || glyphBounds.Width <= 0f || glyphBounds.Height <= 0f)
        {
            return WordSprite.Empty;
        }

        // Bleed is a fraction of the glyph size plus 2 pixels: a bleed of 0.1 at 50 pixels gives 7
        // pixels on every side.
        var bleed = ResolveBleed(style) * size + 2f;
        var left = (int)MathF.Floor(glyphBounds.Left - bleed);
        var top = (int)MathF.Floor(glyphBounds.Top - bleed);
        var width = Math.Max(1, (int)MathF.Ceiling(glyphBounds.Right + bleed) - left);
        var height = Math.Max(1, (int)MathF.Ceiling(glyphBounds.Bottom + bleed) - top);

        // CapTop is negative in path space, where y grows downward from the baseline. The gradient
        // fill and gloss run from this height to the baseline.
        var capTop = font.Metrics.CapHeight > 0f ? font.Metrics.CapHeight : -font.Metrics.Ascent * 0.72f;
        const float baseline = 0f;
        // The seed depends only on the word's text, so random layers repeat for the same word and
        // differ between words. The first extrusion layer is passed along because DrawShadow also
        // casts the extrusion.
        var context = new WordContext(glyphs, glyphBounds, size, -capTop, baseline,
            ToSkColor(gradient.TopBgra), ToSkColor(gradient.BottomBgra),
            Seed(word),
            style.Layers.OfType<TextEffectExtrusionLayer>().FirstOrDefault(),
            GetTexture(style.FillTextureId));

        using var surface = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        surface.Erase(SKColors.Transparent);
        using (var canvas = new SKCanvas(surface))
        {
            // Translating by the sprite origin maps path coordinates into the bitmap. Layers are
            // then painted in style order, each over the ones before it.
            canvas.Translate(-left, -top);
            foreach (var layer in style.Layers)
            {
                DrawLayer(canvas, context, layer);
            }
            canvas.Flush();
        }

        var span = surface.GetPixelSpan();
        return new WordSprite(span.ToArray(), width, height, surface.RowBytes, left, top);
    }

    /// <summary>
    /// Data shared by the layer painters for one word. Coordinates are in glyph path space, with
    /// the baseline at y = 0.
    /// </summary>
    private sealed record WordContext(
        SKPath Glyphs,
        SKRect Bounds,
        float Size,
        float CapTop,
        float Baseline,
        SKColor FillTop,
        SKColor FillBottom,
        int Seed,
        TextEffectExtrusionLayer? Extrusion,
        SKImage? Texture);

    /// <summary>
    /// Layer types without a case, the label among them, paint nothing at word level; the label is
    /// drawn once per block by RenderBlock.
    /// </summary>
    private static void DrawLayer(SKCanvas canvas, WordContext context, TextEffectLayer layer)
    {
        switch (layer)
        {
            case TextEffectShadowLayer shadow:
                DrawShadow(canvas, context, shadow);
                break;
            case TextEffectExtrusionLayer extrusion:
                DrawExtrusion(canvas, context, extrusion);
                break;
            case TextEffectStrokeLayer stroke:
                DrawStroke(canvas, context, stroke);
                break;
            case TextEffectGlowLayer glow:
                DrawGlow(canvas, context, glow);
                break;
            case TextEffectFillLayer:
                DrawFill(canvas, context);
                break;
            case TextEffectBevelLayer bevel:
                DrawBevel(canvas, context, bevel);
                break;
            case TextEffectGlossLayer gloss:
                DrawGloss(canvas, context, gloss);
                break;
            case TextEffectGrainLayer grain:
                DrawGrain(canvas, context, grain);
                break;
            case TextEffectBlobLayer blobs:
                DrawBlobs(canvas, context, blobs);
                break;
            case TextEffectEchoLayer echo:
                DrawEcho(canvas, context, echo);
                break;
            case TextEffectSplitLayer split:
                DrawSplit(canvas, context, split);
                break;
            // DstOut only affects what earlier layers painted; layers after the knockout paint
            // over the hole.
            case TextEffectKnockoutLayer:
                // On troue ce qui est deja peint avec la forme du glyphe.
                using (var hole = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.DstOut, Color = SKColors.Black })
                {
                    canvas.DrawPath(context.Glyphs, hole);
                }
                break;
        }
    }

    /// <summary>Recopies decalees de la forme, de la plus lointaine a la plus proche.</summary>
    private static void DrawEcho(SKCanvas canvas, WordContext context, TextEffectEchoLayer echo)
    {
        var copies = Math.Clamp(echo.Copies, 1, 24);
        var radians = echo.AngleDegrees * MathF.PI / 180f;
        var stepX = MathF.Cos(radians) * echo.Spacing * context.Size;
        var stepY = MathF.Sin(radians) * echo.Spacing * context.Size;
        // A color with a zero alpha byte falls back to the word's bottom fill color.
        var farColor = echo.Bgra >> 24 != 0 ? ToSkColor(echo.Bgra) : context.FillBottom;
        using var paint = new SKPaint { IsAntialias = true };
        if (echo.StrokeWidth > 0f)
        {
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeJoin = SKStrokeJoin.Round;
            paint.StrokeWidth = echo.StrokeWidth * context.Size;
        }
        for (var step = copies; step >= 1; step--)
        {
            var blend = copies == 1 ? 0f : (step - 1f) / (copies - 1f);
            var alpha = echo.NearAlpha + (echo.FarAlpha - echo.NearAlpha) * blend;
            paint.Color = farColor.WithAlpha((byte)Math.Clamp(farColor.Alpha * alpha, 0f, 255f));
            DrawPathAt(canvas, context.Glyphs, paint, stepX * step, stepY * step);
        }
    }

    /// <summary>Deux copies de couleur decalees en sens opposes, decoupees en tranches
    /// horizontales dont certaines glissent au hasard.</summary>
    private static void DrawSplit(SKCanvas canvas, WordContext context, TextEffectSplitLayer split)
    {
        // The two copies move in opposite directions along the angle, each by Offset times the
        // glyph size.
        var radians = split.AngleDegrees * MathF.PI / 180f;
        var px = MathF.Cos(radians) * split.Offset * context.Size;
        var py = MathF.Sin(radians) * split.Offset * context.Size;
        // The clip region is widened by the largest horizontal move, so shifted slices stay inside
        // it.
        var region = SKRect.Inflate(context.Bounds,
            context.Size * (split.Offset + split.SliceShift) + 2f, 2f);
        // Slices are clamped to 0..32; zero gives a single unshifted band and draws no random
        // numbers.
        var slices = Math.Clamp(split.Slices, 0, 32);
        var random = new Random(context.Seed);
        using var composite = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Plus };
        // The layer isolates the Plus blend: where the two copies overlap inside it their colors
        // add, and the result is then composited normally over earlier layers.
        canvas.SaveLayer();
        for (var band = 0; band < Math.Max(1, slices); band++)
        {
            var top = region.Top + region.Height * band / Math.Max(1, slices);
            var bottom = region.Top + region.Height * (band + 1) / Math.Max(1, slices);
            // With a band count above zero, a band shifts with a probability of about 45%, by up
            // to SliceShift times the glyph size either way. The random source is seeded by word,
            // so a word always glitches the same way.
            var shift = slices <= 0 || random.NextDouble() >= 0.45
                ? 0f
                : ((float)random.NextDouble() * 2f - 1f) * split.SliceShift * context.Size;
            canvas.Save();
            canvas.ClipRect(new SKRect(region.Left - context.Size, top,
                region.Right + context.Size, bottom), SKClipOperation.Intersect);
            composite.Color = ToSkColor(split.FirstBgra);
            DrawPathAt(canvas, context.Glyphs, composite, -px + shift, -py);
            composite.Color = ToSkColor(split.SecondBgra);
            DrawPathAt(canvas, context.Glyphs, composite, px + shift, py);
            canvas.Restore();
        }
        canvas.Restore();
    }

    /// <summary>
    /// Blur and spread are fractions of the glyph size. Spread strokes and fills with width 2 ×
    /// spread, so the silhouette grows outward by the spread.
    /// </summary>
    private static void DrawShadow(SKCanvas canvas, WordContext context, TextEffectShadowLayer shadow)
    {
        var blur = shadow.Blur * context.Size;
        using var paint = new SKPaint { IsAntialias = true, Color = ToSkColor(shadow.Bgra) };
        if (shadow.Spread > 0f)
        {
            paint.Style = SKPaintStyle.StrokeAndFill;
            paint.StrokeJoin = SKStrokeJoin.Round;
            paint.StrokeWidth = shadow.Spread * context.Size * 2f;
        }
        using var filter = blur > 0.2f ? SKImageFilter.CreateBlur(blur, blur) : null;
        using var filterPaint = filter is not null ? new SKPaint { ImageFilter = filter } : null;
        // L'extrusion est dessinee dans le meme calque que la silhouette : le flou couvre les deux.
        if (filterPaint is not null)
        {
            // Everything drawn until the matching Restore is blurred together as one layer.
            canvas.SaveLayer(filterPaint);
        }
        canvas.Save();
        canvas.Translate(shadow.OffsetX * context.Size, shadow.OffsetY * context.Size);
        canvas.DrawPath(context.Glyphs, paint);
        if (context.Extrusion is { } extrusion)
        {
            var (stepX, stepY, extrusionSteps) = ResolveExtrusionSteps(extrusion, context.Size);
            // Every second extrusion step is enough under the blur: 7 steps draw copies 7, 5, 3
            // and 1.
            for (var step = extrusionSteps; step >= 1; step -= 2)
            {
                DrawPathAt(canvas, context.Glyphs, paint, stepX * step, stepY * step);
            }
        }
        canvas.Restore();
        if (filterPaint is not null)
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// Uses about 1.4 steps per pixel of depth, clamped to 1..MaximumExtrusionSteps. Example: depth
    /// 0.1 at 50 pixels is 5 pixels, giving 7 steps of about 0.71 pixels. At 45° that is roughly
    /// 0.51 pixels in x and in y per step.
    /// </summary>
    private static (float StepX, float StepY, int Steps) ResolveExtrusionSteps(TextEffectExtrusionLayer extrusion, float size)
    {
        var depth = extrusion.Depth * size;
        var steps = Math.Clamp((int)MathF.Ceiling(depth * 1.4f), 1, MaximumExtrusionSteps);
        var radians = extrusion.AngleDegrees * MathF.PI / 180f;
        return (MathF.Cos(radians) * depth / steps, MathF.Sin(radians) * depth / steps, steps);
    }

    /// <summary>
    /// Paints the extruded sides only; the front face comes from the fill layer. Order: edge
    /// strokes, including step 0 around the face, then side copies from deepest to nearest, then an
    /// optional rim copy.
    /// </summary>
    private static void DrawExtrusion(SKCanvas canvas, WordContext context, TextEffectExtrusionLayer extrusion)
    {
        var (stepX, stepY, steps) = ResolveExtrusionSteps(extrusion, context.Size);
        using var paint = new SKPaint { IsAntialias = true };

        if (extrusion.EdgeWidth > 0f && extrusion.EdgeBgra >> 24 != 0)
        {
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeJoin = SKStrokeJoin.Round;
            paint.StrokeWidth = extrusion.EdgeWidth * context.Size * 2f;
            paint.Color = ToSkColor(extrusion.EdgeBgra);
            for (var step = steps; step >= 0; step--)
            {
                DrawPathAt(canvas, context.Glyphs, paint, stepX * step, stepY * step);
            }
            paint.Style = SKPaintStyle.Fill;
        }

        var side = extrusion.Bgra >> 24 != 0 ? ToSkColor(extrusion.Bgra) : context.FillBottom;
        for (var step = steps; step >= 1; step--)
        {
            // Shade runs from FarShade at the deepest copy to NearShade next to the face. Example
            // with 3 steps, near 1 and far 0.5: the factors are 0.5, 0.75 and 1.
            var blend = steps == 1 ? 0f : (step - 1f) / (steps - 1f);
            paint.Color = Shade(side, extrusion.NearShade + (extrusion.FarShade - extrusion.NearShade) * blend);
            DrawPathAt(canvas, context.Glyphs, paint, stepX * step, stepY * step);
        }

        if (extrusion.RimBgra >> 24 != 0)
        {
            paint.Color = ToSkColor(extrusion.RimBgra);
            // The rim copy sits one third of the way back, and at least one step back.
            var rimStep = Math.Max(1, steps / 3);
            DrawPathAt(canvas, context.Glyphs, paint, stepX * rimStep, stepY * rimStep);
        }
    }

    /// <summary>
    /// Save and Restore keep the offset from affecting later draws.
    /// </summary>
    private static void DrawPathAt(SKCanvas canvas, SKPath path, SKPaint paint, float dx, float dy)
    {
        canvas.Save();
        canvas.Translate(dx, dy);
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    /// <summary>
    /// The stroke is centered on the outline, so width 2 × Width × Size reaches Width × Size
    /// outward.
    /// </summary>
    private static void DrawStroke(SKCanvas canvas, WordContext context, TextEffectStrokeLayer stroke)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeJoin = SKStrokeJoin.Round,
            StrokeWidth = stroke.Width * context.Size * 2f,
            Color = ToSkColor(stroke.Bgra)
        };
        if (!stroke.Inner)
        {
            canvas.DrawPath(context.Glyphs, paint);
            return;
        }
        // Trait interieur : trait double largeur rogne sur la forme.
        canvas.Save();
        canvas.ClipPath(context.Glyphs, SKClipOperation.Intersect, antialias: true);
        canvas.DrawPath(context.Glyphs, paint);
        canvas.Restore();
    }

    private static void DrawGlow(SKCanvas canvas, WordContext context, TextEffectGlowLayer glow)
    {
        // The blur sigma is Radius times the glyph size, with a floor of 0.5 pixels.
        using var mask = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.5f, glow.Radius * context.Size));
        using var paint = new SKPaint { IsAntialias = true, Color = ToSkColor(glow.Bgra), MaskFilter = mask };
        if (glow.StrokeWidth > 0f)
        {
            // Hollow strokes only the outline, so the glow forms a blurred ring without filling
            // the glyph interior. The stroke width here is not doubled; ResolveBleed counts half
            // of it.
            paint.Style = glow.Hollow ? SKPaintStyle.Stroke : SKPaintStyle.StrokeAndFill;
            paint.StrokeJoin = SKStrokeJoin.Round;
            paint.StrokeWidth = glow.StrokeWidth * context.Size;
        }
        canvas.DrawPath(context.Glyphs, paint);
    }

    private static void DrawFill(SKCanvas canvas, WordContext context)
    {
        if (context.Texture is { } texture)
        {
            // La texture couvre exactement la boite du mot.
            var rect = context.Bounds;
            // Cover scaling takes the larger ratio, so the texture fills both dimensions and is
            // centered on the word. Example: a 200x50 word and a 100x100 texture scale by 2 to
            // 200x200, and the glyph path crops the excess.
            var scale = MathF.Max(rect.Width / texture.Width, rect.Height / texture.Height);
            var matrix = SKMatrix.CreateScale(scale, scale).PostConcat(
                SKMatrix.CreateTranslation(rect.MidX - texture.Width * scale / 2f, rect.MidY - texture.Height * scale / 2f));
            using var shader = texture.ToShader(
                SKShaderTileMode.Clamp, SKShaderTileMode.Clamp,
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), matrix);
            using var paint = new SKPaint { IsAntialias = true, Shader = shader };
            canvas.DrawPath(context.Glyphs, paint);
            return;
        }

        // The top color holds down to 40% of the way from cap height to the baseline, then blends
        // to the bottom color. Clamp gives accents above cap height the top color and descenders
        // the bottom color.
        using var fill = SKShader.CreateLinearGradient(
            new SKPoint(0f, context.CapTop), new SKPoint(0f, context.Baseline),
            [context.FillTop, context.FillTop, context.FillBottom],
            [0f, 0.4f, 1f], SKShaderTileMode.Clamp);
        using var fillPaint = new SKPaint { IsAntialias = true, Shader = fill };
        canvas.DrawPath(context.Glyphs, fillPaint);
    }

    /// <summary>Biseau : le cadre autour du glyphe, flou et decale, est peint a l'interieur de
    /// la forme en couleur d'ombre d'un cote puis en couleur de lumiere de l'autre.</summary>
    private static void DrawBevel(SKCanvas canvas, WordContext context, TextEffectBevelLayer bevel)
    {
        // The frame extends 4 × size past the word bounds, so the shifted, blurred outside region
        // still covers every glyph edge. Difference leaves everything in the frame outside the
        // glyph; a null result skips the bevel.
        var size = bevel.Size * context.Size;
        using var builder = new SKPathBuilder();
        builder.AddRect(SKRect.Inflate(context.Bounds, size * 4f, size * 4f));
        using var frame = builder.Detach();
        using var hole = frame.Op(context.Glyphs, SKPathOp.Difference);
        if (hole is null)
        {
            return;
        }
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.5f, size * 0.55f));
        using var paint = new SKPaint { IsAntialias = true, MaskFilter = blur };
        canvas.Save();
        canvas.ClipPath(context.Glyphs, SKClipOperation.Intersect, antialias: true);
        paint.Color = ToSkColor(bevel.ShadowBgra);
        // Moving the outside region up-left makes its blurred edge enter the glyph along
        // bottom-right edges, and the opposite move lights the top-left edges. Clipping keeps both
        // inside the glyph.
        DrawPathAt(canvas, hole, paint, -size * 0.55f, -size * 0.8f);
        paint.Color = ToSkColor(bevel.HighlightBgra);
        DrawPathAt(canvas, hole, paint, size * 0.45f, size * 0.7f);
        canvas.Restore();
    }

    /// <summary>Reflet : degrade limite au haut du glyphe, adouci et rogne sur la forme,
    /// suivi d'eclats en etoile.</summary>
    private static void DrawGloss(SKCanvas canvas, WordContext context, TextEffectGlossLayer gloss)
    {
        var glint = ToSkColor(gloss.Bgra);
        var capSpan = context.Baseline - context.CapTop;
        var bannerTop = context.Bounds.Top - 1f;
        var bannerPeak = context.CapTop + capSpan * gloss.Coverage;
        using (var glintShader = SKShader.CreateLinearGradient(
            new SKPoint(0f, bannerTop), new SKPoint(0f, bannerPeak),
            [glint, glint.WithAlpha((byte)(glint.Alpha * 0.55f)), glint.WithAlpha(0)], [0f, 0.55f, 1f], SKShaderTileMode.Clamp))
        using (var blurStrip = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.5f, context.Size * 0.012f)))
        using (var stripPaint = new SKPaint { IsAntialias = true, Shader = glintShader, MaskFilter = blurStrip })
        {
            canvas.Save();
            canvas.ClipPath(context.Glyphs, SKClipOperation.Intersect, antialias: true);
            canvas.Translate(context.Size * 0.025f, context.Size * 0.035f);
            canvas.DrawPath(context.Glyphs, stripPaint);
            canvas.Restore();
        }

        DrawGlints(canvas, context, gloss.Glints, glint);
    }

    /// <summary>Eclats en etoile poses au hasard (tirage deterministe par mot) sur le contour
    /// de la partie haute du glyphe, chacun sur une pastille floue.</summary>
    private static void DrawGlints(SKCanvas canvas, WordContext context, int count, SKColor color)
    {
        if (count <= 0)
        {
            return;
        }
        var capSpan = context.Baseline - context.CapTop;
        var anchors = new List<SKPoint>();
        using (var measure = new SKPathMeasure(context.Glyphs, false, 1f))
        {
            var step = Math.Max(2f, context.Size * 0.05f);
            do
            {
                for (var distance = 0f; distance < measure.Length; distance += step)
                {
                    if (measure.GetPosition(distance, out var point) && point.Y < context.CapTop + capSpan * 0.4f)
                    {
                        anchors.Add(point);
                    }
                }
            } while (measure.NextContour());
        }
        if (anchors.Count == 0)
        {
            return;
        }
        var random = new Random(context.Seed);
        var arm = context.Size * 0.075f;
        using var paint = new SKPaint { IsAntialias = true, Color = color };
        using var glowBlur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, arm * 0.35f);
        using var glowPaint = new SKPaint { IsAntialias = true, Color = color.WithAlpha((byte)(color.Alpha * 0.7f)), MaskFilter = glowBlur };
        for (var index = 0; index < count; index++)
        {
            var anchor = anchors[random.Next(anchors.Count)];
            // Each glint sits slightly down-right of its anchor and gets a reach of 0.7 to 1.2
            // times the base arm. A soft disc of 0.3 times the reach lies under the star.
            var center = new SKPoint(anchor.X + context.Size * 0.035f, anchor.Y + context.Size * 0.05f);
            var reach = arm * (0.7f + 0.5f * (float)random.NextDouble());
            canvas.DrawCircle(center, reach * 0.3f, glowPaint);
            using var star = BuildGlintStar(center, reach, reach * 0.16f);
            canvas.DrawPath(star, paint);
        }
    }

    /// <summary>Etoile a quatre branches : une branche verticale et une horizontale plus courte,
    /// pincees au centre.</summary>
    private static SKPath BuildGlintStar(SKPoint center, float arm, float waist)
    {
        using var builder = new SKPathBuilder();
        builder.MoveTo(center.X, center.Y - arm);
        builder.QuadTo(center.X, center.Y, center.X + waist * 0.6f, center.Y);
        builder.QuadTo(center.X, center.Y, center.X, center.Y + arm);
        builder.QuadTo(center.X, center.Y, center.X - waist * 0.6f, center.Y);
        builder.Close();
        builder.MoveTo(center.X - arm * 0.7f, center.Y);
        builder.QuadTo(center.X, center.Y, center.X, center.Y - waist * 0.6f);
        builder.QuadTo(center.X, center.Y, center.X + arm * 0.7f, center.Y);
        builder.QuadTo(center.X, center.Y, center.X, center.Y + waist * 0.6f);
        builder.Close();
        return builder.Detach();
    }

    /// <summary>Grain : bruit fractal en niveaux de gris, melange en incrustation dans la forme.</summary>
    private static void DrawGrain(SKCanvas canvas, WordContext context, TextEffectGrainLayer grain)
    {
        var amount = Math.Clamp(grain.Amount, 0f, 1f);
        var frequency = Math.Clamp(60f / context.Size, 0.05f, 0.9f);
        using var noise = SKShader.CreatePerlinNoiseFractalNoise(frequency, frequency, 2, context.Seed % 97);
        const float third = 1f / 3f;
        using var grey = SKColorFilter.CreateColorMatrix(
        [
            third, third, third, 0f, 0f,
            third, third, third, 0f, 0f,
            third, third, third, 0f, 0f,
            0f, 0f, 0f, 0f, amount
        ]);
        // Overlay darkens or lightens what is already painted depending on the noise; the glyph
        // clip keeps it inside the shape.
        using var paint = new SKPaint { IsAntialias = true, Shader = noise, ColorFilter = grey, BlendMode = SKBlendMode.Overlay };
        canvas.Save();
        canvas.ClipPath(context.Glyphs, SKClipOperation.Intersect, antialias: true);
        canvas.DrawRect(context.Bounds, paint);
        canvas.Restore();
    }

    /// <summary>Pastilles en relief reparties le long du contour et dans la forme.</summary>
    private static void DrawBlobs(SKCanvas canvas, WordContext context, TextEffectBlobLayer blobs)
    {
        var radius = Math.Max(1f, blobs.Radius * context.Size);
        var random = new Random(context.Seed);
        var points = CollectBlobPoints(context, Math.Max(1.5f, blobs.Spacing * context.Size), radius, random);
        var color = ToSkColor(blobs.Bgra);
        var shade = ToSkColor(blobs.ShadeBgra);
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, radius * 0.18f);
        using var paint = new SKPaint { IsAntialias = true, MaskFilter = blur };
        var colors = new[] { color, color, shade };
        var positions = new[] { 0f, 0.5f, 1f };
        foreach (var point in points)
        {
            // Jitter varies each radius by up to ±Jitter of its base value: a jitter of 0.2 gives
            // 80% to 120%.
            var blobRadius = radius * (1f + blobs.Jitter * ((float)random.NextDouble() * 2f - 1f));
            using var shader = SKShader.CreateRadialGradient(
                new SKPoint(point.X - blobRadius * 0.2f, point.Y - blobRadius * 0.45f),
                blobRadius * 1.4f, colors, positions, SKShaderTileMode.Clamp);
            paint.Shader = shader;
            canvas.DrawCircle(point, blobRadius, paint);
        }
        paint.Shader = null;
    }

    /// <summary>
    /// Points come first from each contour, starting at a random offset and moved up to 18% of the
    /// radius. Then a grid with 1.6 × spacing cells, moved up to ±40% of a cell, keeps the points
    /// inside the glyph. The MaximumBlobs check is made before each contour sample and before each
    /// grid row.
    /// </summary>
    private static List<SKPoint> CollectBlobPoints(WordContext context, float spacing, float radius, Random random)
    {
        static float Jitter(Random source, float amount) => ((float)source.NextDouble() * 2f - 1f) * amount;

        var points = new List<SKPoint>();
        var contourJitter = radius * 0.18f;
        using (var measure = new SKPathMeasure(context.Glyphs, false, 1f))
        {
            do
            {
                for (var distance = (float)random.NextDouble() * spacing;
                     distance < measure.Length && points.Count < MaximumBlobs;
                     distance += spacing)
                {
                    if (measure.GetPosition(distance, out var position))
                    {
                        points.Add(new SKPoint(position.X + Jitter(random, contourJitter), position.Y + Jitter(random, contourJitter)));
                    }
                }
            } while (measure.NextContour());
        }

        var grid = spacing * 1.6f;
        for (var y = context.Bounds.Top; y <= context.Bounds.Bottom && points.Count < MaximumBlobs; y += grid)
        {
            for (var x = context.Bounds.Left; x <= context.Bounds.Right; x += grid)
            {
                var px = x + Jitter(random, grid * 0.4f);
                var py = y + Jitter(random, grid * 0.4f);
                if (context.Glyphs.Contains(px, py))
                {
                    points.Add(new SKPoint(px, py));
                }
            }
        }

        // A Fisher–Yates shuffle mixes contour and interior points, so their drawing order, and
        // which blob covers which, is random but repeatable.
        for (var index = points.Count - 1; index > 0; index--)
        {
            var other = random.Next(index + 1);
            (points[index], points[other]) = (points[other], points[index]);
        }
        return points;
    }

    /// <summary>
    /// Words with 1 to 3 letters or digits use ShortWordFill when the style has one; punctuation
    /// does not count. With no fills the result is opaque white. Otherwise fills cycle by word
    /// index when FillCycle is "word" and by line index in other cases. Example: 3 fills and word
    /// index 4 give fills[1].
    /// </summary>
    private static TextEffectGradient ResolveFill(TextEffectStyle style, int lineIndex, int wordIndex, string word)
    {
        if (style.ShortWordFill is { } shortFill)
        {
            var letters = word.Count(char.IsLetterOrDigit);
            if (letters > 0 && letters <= 3)
            {
                return shortFill;
            }
        }
        if (style.Fills.Count == 0)
        {
            return new TextEffectGradient(uint.MaxValue, uint.MaxValue);
        }
        var index = style.FillCycle == "word" ? wordIndex : lineIndex;
        return style.Fills[index % style.Fills.Count];
    }

    /// <summary>
    /// Multiplies RGB by the factor and keeps alpha; a factor above 1 brightens, capped at 255.
    /// </summary>
    private static SKColor Shade(SKColor color, float factor)
    {
        return new SKColor(
            (byte)Math.Clamp(color.Red * factor, 0f, 255f),
            (byte)Math.Clamp(color.Green * factor, 0f, 255f),
            (byte)Math.Clamp(color.Blue * factor, 0f, 255f),
            color.Alpha);
    }

    /// <summary>
    /// Reads alpha from bits 24–31, red from 16–23, green from 8–15 and blue from 0–7; in
    /// little-endian memory those bytes lie in B, G, R, A order.
    /// </summary>
    private static SKColor ToSkColor(uint bgra)
    {
        return new SKColor((byte)((bgra >> 16) & 255u), (byte)((bgra >> 8) & 255u), (byte)(bgra & 255u), (byte)(bgra >> 24));
    }

    /// <summary>Graine stable par mot (FNV-1a).</summary>
    private static int Seed(string text)
    {
        var hash = 2166136261u;
        foreach (var character in text)
        {
            hash = (hash ^ character) * 16777619u;
        }
        return (int)hash & int.MaxValue;
    }

    /// <summary>Debord maximal des couches hors du glyphe, en fraction du corps.</summary>
    private static float ResolveBleed(TextEffectStyle style)
    {
        var extrusion = style.Layers.OfType<TextEffectExtrusionLayer>()
            .Select(layer => layer.Depth + layer.EdgeWidth)
            .DefaultIfEmpty(0f)
            .Max();
        var bleed = 0.06f;
        foreach (var layer in style.Layers)
        {
            var reach = layer switch
            {
                TextEffectShadowLayer shadow => Math.Max(Math.Abs(shadow.OffsetX), Math.Abs(shadow.OffsetY))
                    + shadow.Blur * 3f + shadow.Spread + extrusion,
                TextEffectLabelLayer => 0f,
                TextEffectExtrusionLayer => extrusion,
                TextEffectStrokeLayer stroke => stroke.Inner ? 0f : stroke.Width,
                TextEffectGlowLayer glow => glow.Radius * 3f + glow.StrokeWidth * 0.5f,
                TextEffectBlobLayer blobs => blobs.Radius * (1.6f + blobs.Jitter),
                TextEffectEchoLayer echo => echo.Spacing * Math.Clamp(echo.Copies, 1, 24) + echo.StrokeWidth,
                TextEffectSplitLayer split => split.Offset + split.SliceShift,
                TextEffectGlossLayer => 0.1f,
                _ => 0f
            };
            bleed = Math.Max(bleed, reach);
        }
        return bleed;
    }

    /// <summary>Espace supplementaire entre mots, en fraction du corps, pour que les effets
    /// lateraux ne se chevauchent pas.</summary>
    private static float ResolveWordGap(TextEffectStyle style)
    {
        var gap = 0.02f;
        foreach (var layer in style.Layers)
        {
            var reach = layer switch
            {
                TextEffectExtrusionLayer extrusion => extrusion.Depth
                    * MathF.Abs(MathF.Cos(extrusion.AngleDegrees * MathF.PI / 180f)) + extrusion.EdgeWidth,
                TextEffectStrokeLayer stroke => stroke.Inner ? 0f : stroke.Width * 2f,
                TextEffectBlobLayer blobs => blobs.Radius * 2f,
                TextEffectShadowLayer shadow when shadow.Spread > 0f => shadow.Spread * 2f + Math.Abs(shadow.OffsetX),
                TextEffectEchoLayer echo => echo.Spacing * Math.Clamp(echo.Copies, 1, 24)
                    * MathF.Abs(MathF.Cos(echo.AngleDegrees * MathF.PI / 180f)) + echo.StrokeWidth,
                TextEffectSplitLayer split => split.Offset + split.SliceShift,
                _ => 0f
            };
            gap = Math.Max(gap, reach);
        }
        return gap;
    }

    /// <summary>Familles demandees par l'utilisateur : la police embarquee si elle est connue,
    /// puis le nom systeme avec graisse et style.</summary>
    private static IReadOnlyList<string> UserFontSpecs(string? family, int weight, bool italic)
    {
        if (string.IsNullOrWhiteSpace(family) || string.Equals(family, "Inter", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<string>();
        }
        var bold = weight >= 600;
        var bundled = family.Trim().ToUpperInvariant() switch
        {
            "LIBERATION SANS" => "LiberationSans-" + StaticFaceSuffix(bold, italic) + ".ttf",
            "JUNICODE" => "Junicode-" + StaticFaceSuffix(bold, italic) + ".ttf",
            "LIBRE BASKERVILLE" => italic ? "LibreBaskerville-Italic-Variable.ttf" : "LibreBaskerville-Variable.ttf",
            "EB GARAMOND" => italic ? "EBGaramond-Italic-Variable.ttf" : "EBGaramond-Variable.ttf",
            "BAGNARD" => "Bagnard-Regular.ttf",
            "YOUNG SERIF" => "YoungSerif-Regular.ttf",
            _ => null
        };
        var system = $"{family}:w{Math.Clamp(weight, 100, 950)}{(italic ? ":italic" : "")}";
        if (bundled is not null)
        {
            return ["asset:" + bundled, system];
        }
        return [system];
    }

    private static string StaticFaceSuffix(bool bold, bool italic)
    {
        return (bold, italic) switch
        {
            (true, true) => "BoldItalic",
            (true, false) => "Bold",
            (false, true) => "Italic",
            _ => "Regular"
        };
    }

    /// <summary>
    /// The first spec that resolves wins, and its result, including null for a failure, stays
    /// cached under the lock. When every spec fails, the lazily loaded fallback typeface is used.
    /// </summary>
    private static SKTypeface ResolveTypeface(TextEffectStyle style)
    {
        lock (TypefaceGate)
        {
            foreach (var family in style.FontFamilies)
            {
                if (!Typefaces.TryGetValue(family, out var typeface))
                {
                    typeface = LoadTypeface(family);
                    Typefaces[family] = typeface;
                }
                if (typeface is not null)
                {
                    return typeface;
                }
            }
        }
        return FallbackTypeface.Value;
    }

    /// <summary>Charge "asset:fichier", ou "famille[:bold|:wNNN][:italic]" depuis le systeme.
    /// Une famille systeme remplacee par une autre est refusee.</summary>
    private static SKTypeface? LoadTypeface(string spec)
    {
        if (spec.StartsWith("asset:", StringComparison.OrdinalIgnoreCase))
        {
            return LoadBundledTypeface(spec["asset:".Length..]);
        }
        var family = spec;
        var italic = family.EndsWith(":italic", StringComparison.OrdinalIgnoreCase);
        if (italic)
        {
            family = family[..^":italic".Length];
        }
        var weight = 400;
        if (family.EndsWith(":bold", StringComparison.OrdinalIgnoreCase))
        {
            weight = 700;
            family = family[..^":bold".Length];
        }
        else
        {
            var marker = family.LastIndexOf(":w", StringComparison.OrdinalIgnoreCase);
            if (marker > 0 && int.TryParse(family[(marker + 2)..], NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            {
                weight = Math.Clamp(parsed, 100, 950);
                family = family[..marker];
            }
        }
        try
        {
            using var fontStyle = new SKFontStyle(weight, (int)SKFontStyleWidth.Normal,
                italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            var typeface = SKTypeface.FromFamilyName(family, fontStyle);
            if (typeface is null)
            {
                return null;
            }
            // Only a face whose family name matches the request is kept. A substitute is disposed
            // and null returned, so the next spec in the stack is tried.
            if (string.Equals(typeface.FamilyName, family, StringComparison.OrdinalIgnoreCase))
            {
                return typeface;
            }
            typeface.Dispose();
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Looks for the file under Assets/Fonts in the application base directory and loads face index
    /// 0. A missing file, an I/O error or an argument error gives null.
    /// </summary>
    private static SKTypeface? LoadBundledTypeface(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", fileName);
        try
        {
            return File.Exists(path) ? SKTypeface.FromFile(path, 0) : null;
        }
        catch (IOException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
