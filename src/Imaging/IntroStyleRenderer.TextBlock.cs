using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class IntroStyleRenderer
{
    #region Types

    /// <summary>
    /// One text face.
    /// </summary>
    private sealed partial record TextFace;

    #endregion

    /// <summary>
    /// One measured and placed run of lines, in the pixels of the frame it was made for.
    /// </summary>
    private sealed class TextBlock(
        IReadOnlyList<TextGlyph> glyphs,
        IReadOnlyList<float> baselines,
        IReadOnlyList<(float Left, float Right)> lineExtents,
        IReadOnlyList<TextFace> faces,
        float ascent,
        float descent,
        SKRect bounds,
        int wordCount,
        float tracking,
        float space,
        string align,
        float anchorX,
        IReadOnlyDictionary<int, (float X, float Width)> words) : IDisposable
    {
        public IReadOnlyList<TextGlyph> Glyphs { get; init; } = glyphs;

        public IReadOnlyList<float> Baselines { get; } = baselines;

        public IReadOnlyList<(float Left, float Right)> LineExtents { get; } = lineExtents;

        public IReadOnlyList<TextFace> Faces { get; } = faces;

        /// <summary>
        /// The first face's font.
        /// </summary>
        public SKFont Font => Faces[0].Font;

        public float Ascent { get; } = ascent;

        public float Descent { get; } = descent;

        public SKRect Bounds { get; } = bounds;

        public int WordCount { get; } = wordCount;

        public float Tracking { get; } = tracking;

        public float Space { get; } = space;

        public string Align { get; } = align;

        public float AnchorX { get; } = anchorX;

        public IReadOnlyDictionary<int, (float X, float Width)> Words { get; } = words;

        /// <summary>
        /// The font one glyph is drawn with: the face it belongs to, at the glyph's own weight when that is
        /// not the face's own.
        /// </summary>
        public SKFont FontOf(TextGlyph glyph)
        {
            // A weight of zero or below means the glyph has no weight of its own, as does one
            // equal to the face's, so both fall through to the face's own font.
            if (glyph.Weight > 0 && glyph.Weight != Faces[glyph.Face].Weight)
            {
                return FontAt(glyph.Face, glyph.Weight);
            }

            return Faces[glyph.Face].Font;
        }

        private readonly Dictionary<(int Face, int Weight), SKFont> _fonts = [];
        private bool _shared;

        /// <summary>
        /// A face at the weight a glyph has asked for. Cached by face and weight, and disposed with the
        /// block like every other font it hands out.
        /// </summary>
        public SKFont FontAt(int face, int weight)
        {
            // Fonts are cached per face and weight, so each pairing is created at most once per
            // block and every glyph asking for it shares the same instance.
            if (_fonts.TryGetValue((face, weight), out SKFont? cached))
            {
                return cached;
            }

            TextFace source = Faces[face];
            // The new font keeps the face's family, italic, optical size, size, skew and embolden,
            // so only the weight differs from the face's own font.
            cached = CreateFont(
                 ResolveTypeface(source.Family, weight, source.Italic, source.OpticalSize),
                 source.Font.Size,
                 source.SkewX,
                 source.Embolden);
            _fonts[(face, weight)] = cached;
            return cached;
        }

        /// <summary>
        /// A block over these glyphs that takes over every font of this one, so each is disposed once, by it.
        /// </summary>
        public TextBlock With(IReadOnlyList<TextGlyph> moved)
        {
            TextBlock block = new(moved, Baselines, LineExtents, Faces, Ascent, Descent,
                Bounds, WordCount, Tracking, Space, Align, AnchorX, Words);

            // The cached fonts move to the new block and are then cleared here, so disposing this
            // block afterwards leaves them alone and each is disposed only once.
            foreach (KeyValuePair<(int Face, int Weight), SKFont> cached in _fonts)
            {
                block._fonts[cached.Key] = cached.Value;
            }

            _fonts.Clear();
            // Faces are passed to the new block as the same list, so this block must stop
            // disposing their fonts once the new block owns them.
            _shared = true;
            return block;
        }

        public void Dispose()
        {
            foreach (SKFont font in _fonts.Values)
            {
                font.Dispose();
            }

            _fonts.Clear();

            // Face fonts are disposed only by the block that still owns them; a block that handed
            // them on through With leaves them to its successor.
            if (!_shared)
            {
                foreach (TextFace face in Faces)
                {
                    face.Font.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// One whole — a letter, or a word — with its bounds in frame pixels.
    /// </summary>
    private readonly record struct TextUnit(int Order, IReadOnlyList<TextGlyph> Glyphs, SKRect Bounds);
}
