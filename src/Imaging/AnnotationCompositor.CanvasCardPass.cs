/*
 * Composites a BGRA card image into a region of a larger BGRA output, starting at a content
 * offset, with a rounded-rect edge whose coverage scales each pixel's alpha. Row walks one source
 * row and asks SolidSpan which columns lie far enough from every edge to count as fully covered.
 * It hands that span to SolidRun, which skips the distance and coverage math. Pixels are either
 * written straight to the output or blended over it when the pass owns the backdrop. The file also
 * holds a fixed-point box average and the keys and containers that cache device layers between
 * frames.
 */
using System.Runtime.CompilerServices;
using GaldaVio.Imaging;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>Composites annotation output over the captured BGRA frame.</summary>
internal static partial class AnnotationCompositor
{
    /// <summary>Card pixels: rounded-rect coverage, optional colour/ambient/matte shading and blending
    /// over a background. Solid interior spans of a row are written in one run.</summary>
    private sealed partial class CanvasCardPass
    {
        public CanvasCardPass(byte[] source, int width, byte[] output, int outputWidth, int contentLeft, int contentTop,
            int margin, int innerWidth, int innerHeight, double cornerRadius, double feather, bool ownsBackdrop,
            SceneShadingSampler? shading, (int Offset, float Weight)[] shadingColumns)
        {
            _source = source;
            _width = width;
            _output = output;
            _outputWidth = outputWidth;
            _contentLeft = contentLeft;
            _contentTop = contentTop;
            _margin = margin;
            _innerWidth = innerWidth;
            _innerHeight = innerHeight;
            _cornerRadius = cornerRadius;
            _feather = feather;
            _ownsBackdrop = ownsBackdrop;
            _shading = shading;
            _shadingColumns = shadingColumns;
        }

        public void Row(int y)
        {
            // Scratch pixel shared with SolidRun, so shading never writes into the source buffer.
            Span<byte> shaded = stackalloc byte[4];
            // Margin rows count as fully covered and get no shading.
            var outsideRows = y < _margin || y >= _margin + _innerHeight;
            var (solidLeft, solidRight) = SolidSpan(y);
            int shadingRow;
            float shadingRowWeight;
            // The zero row terms are never read in this case, because shading is skipped for
            // outside pixels.
            if (_shading is null || outsideRows)
            {
                shadingRow = 0;
                shadingRowWeight = 0f;
            }
            else
            {
                (shadingRow, shadingRowWeight) = _shading.RowTerms((y - _margin + 0.5) / _innerHeight);
            }

            // For example, with innerHeight 100 the first card row samples the shading at 0.5 /
            // 100 = 0.005, its pixel centre.
            for (var x = 0; x < _width; x++)
            {
                // The whole solid span is written at once, then x jumps to solidRight - 1 so the
                // loop increment resumes at solidRight.
                if (x == solidLeft && solidRight > solidLeft)
                {
                    SolidRun(y, solidLeft, solidRight, shadingRow, shadingRowWeight, shaded);
                    x = solidRight - 1;
                    continue;
                }

                var outside = outsideRows || x < _margin || x >= _margin + _innerWidth;
                // Outside the solid span, coverage comes from the signed distance to the rounded
                // rect at the pixel centre, softened by the feather.
                var coverage = outside || (x >= solidLeft && x < solidRight)
                    ? 1d
                    : RoundedRectCoverage(
                        SignedDistanceRoundedRect(x - _margin + 0.5, y - _margin + 0.5, 0d, 0d, _innerWidth, _innerHeight, _cornerRadius), _feather);
                // Pixels with no coverage leave the output untouched.
                if (coverage <= 0d)
                    continue;

                // Checked arithmetic throws OverflowException instead of wrapping to a wrong
                // offset.
                var sourceOffset = checked((y * _width + x) * 4);
                var outputOffset = checked(((y + _contentTop) * _outputWidth + x + _contentLeft) * 4);
                // Coverage scales the source alpha, for example alpha 200 at coverage 0.5 gives
                // 100.
                var alpha = (byte)Math.Clamp((int)Math.Round(_source[sourceOffset + 3] * coverage), 0, 255);
                _source.AsSpan(sourceOffset, 4).CopyTo(shaded);
                if (_shading is not null && !outside)
                {
                    // _shadingColumns is indexed by the column inside the card, so it must hold at least
                    // innerWidth entries.
                    var (columnOffset, columnWeight) = _shadingColumns[x - _margin];
                    _shading.Shade(shaded, shadingRow + columnOffset, columnWeight, shadingRowWeight, x - _margin, y - _margin);
                }

                // Only partly transparent pixels over an owned backdrop are blended; every other
                // pixel overwrites the output, alpha included.
                if (_ownsBackdrop && alpha != 255)
                {
                    BlendPixel(_output, outputOffset, shaded[0], shaded[1], shaded[2], alpha, 255);
                }
                else
                {
                    _output[outputOffset] = shaded[0];
                    _output[outputOffset + 1] = shaded[1];
                    _output[outputOffset + 2] = shaded[2];
                    _output[outputOffset + 3] = alpha;
                }
            }
        }

        private void SolidRun(int y, int left, int right, int shadingRow, float shadingRowWeight, Span<byte> shaded)
        {
            // Both row slices start at column 0 of the card, so one offset x * 4 indexes both.
            var sourceRow = _source.AsSpan(y * _width * 4, _width * 4);
            var outputRow = _output.AsSpan(((y + _contentTop) * _outputWidth + _contentLeft) * 4, _width * 4);
            var innerY = y - _margin;
            for (var x = left; x < right; x++)
            {
                var offset = x * 4;
                var alpha = sourceRow[offset + 3];
                // Coverage is 1 here, so the source alpha is used unscaled.
                if (_ownsBackdrop && alpha != 255)
                {
                    sourceRow.Slice(offset, 4).CopyTo(shaded);
                    if (_shading is not null)
                    {
                        var (columnOffset, columnWeight) = _shadingColumns[x - _margin];
                        _shading.Shade(shaded, shadingRow + columnOffset, columnWeight, shadingRowWeight, x - _margin, innerY);
                    }

                    BlendPixel(_output, ((y + _contentTop) * _outputWidth + x + _contentLeft) * 4, shaded[0], shaded[1], shaded[2], alpha, 255);
                }
                else
                {
                    // The copy lands in the output first and is then shaded in place there.
                    var target = outputRow.Slice(offset, 4);
                    sourceRow.Slice(offset, 4).CopyTo(target);
                    if (_shading is not null)
                    {
                        var (columnOffset, columnWeight) = _shadingColumns[x - _margin];
                        _shading.Shade(target, shadingRow + columnOffset, columnWeight, shadingRowWeight, x - _margin, innerY);
                    }
                }
            }
        }

        private (int Left, int Right) SolidSpan(int y)
        {
            // Columns and rows whose centres are at least this far from every edge are treated as
            // fully covered. For example, radius 8 and feather 1 give an inset of 9.
            var inset = Math.Max(_cornerRadius, _feather + 0.5) + 1d;
            var centerY = y - _margin + 0.5;
            // Rows too close to the top or bottom return an empty span, which Row's solidRight >
            // solidLeft test skips.
            if (centerY < inset || _innerHeight - centerY < inset)
                return (0, 0);

            // With inset 9 and innerWidth 100 the span runs from margin + 9 to margin + 91, so its
            // last pixel centre sits 9.5 from the right edge.
            var left = _margin + (int)Math.Ceiling(inset - 0.5);
            var right = _margin + (int)Math.Floor(_innerWidth - inset - 0.5) + 1;
            if (right <= left)
                return (0, 0);

            return (left, right);
        }
    }

    /// <summary>
    /// Rounded integer division of a sum by a fixed window, done as a multiply and shift when the
    /// window is small enough.
    /// </summary>
    private readonly struct BoxAverage
    {
        /// <summary>
        /// Fixed-point precision in bits; 1099511627776 below is 1 &lt;&lt; 40.
        /// </summary>
        private const int Shift = 40;

        private readonly ulong _reciprocal;
        private readonly int _window;
        private readonly int _half;

        public BoxAverage(int window)
        {
            _window = window;
            _half = window / 2;
            // The reciprocal is ceil(2^40 / window). Windows of 65536 or more fall back to true
            // division.
            _reciprocal = window < 65536 ? (ulong)(1099511627776L + window - 1L) / (ulong)window : 0;
        }

        /// <summary>
        /// Adding half the window rounds to nearest. For example, window 3 and sum 10 give 11 / 3,
        /// which truncates to 3.
        /// </summary>
        public byte Of(int sum) => _reciprocal == 0
            ? (byte)((sum + _half) / _window)
            : (byte)(((sum + _half) * (long)_reciprocal) >>> Shift);
    }

    /// <summary>Drop shadow mask cached together with the inputs it was built from.</summary>
    internal sealed record AnnotationShadowMask(
        AnnotationObject[] Objects,
        ImagePixelRect Crop, int Scale,
        double GroundX, double GroundY, double K, double Sigma,
        ImagePixelRect Region, byte[] Alpha);

    /* ---- GPU layer cache ---- */

    /// <summary>Key over an annotation list. Items compare by reference, so the list is
    /// tracked without hashing pixels.</summary>
    private sealed class ObjectsKey : IEquatable<ObjectsKey>
    {
        /// <summary>
        /// The array given is held as is, not copied.
        /// </summary>
        private readonly AnnotationObject[] _items;

        public ObjectsKey(AnnotationObject[] items) => _items = items;

        /// <summary>
        /// Keys are equal only when both lists hold the very same object instances in the same
        /// order.
        /// </summary>
        public bool Equals(ObjectsKey? other)
        {
            if (other is null || other._items.Length != _items.Length)
                return false;
            for (var i = 0; i < _items.Length; i++)
                if (!ReferenceEquals(_items[i], other._items[i]))
                    return false;
            return true;
        }

        public override bool Equals(object? obj) => Equals(obj as ObjectsKey);

        /// <summary>
        /// Identity hashes match the reference-based Equals, so equal keys always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var item in _items)
                hash.Add(RuntimeHelpers.GetHashCode(item));
            return hash.ToHashCode();
        }
    }

    /// <summary>Cache of frame pixels, the stage baseline and the device layers, kept between frames.</summary>
    internal sealed class DeviceFrameCache : IDisposable
    {
        /// <summary>
        /// Key identifies what Pixels was built from, and StageKey does the same for Stage.
        /// </summary>
        public object? Key;
        public byte[]? Pixels;
        public object? StageKey;
        public byte[]? Stage;
        public readonly DeviceSceneRenderer.LayerCache Layers = new();

        /// <summary>
        /// Only the layer cache is disposed; the byte arrays are left to the garbage collector.
        /// </summary>
        public void Dispose() { Layers.Dispose(); }
    }

    /// <summary>Everything that determines the cached device layers.</summary>
    private sealed record DeviceLayersKey(CanvasVisualStyle Style, int Width, int Height, ObjectsKey Behind);

    /// <summary>Everything that determines the cached device stage card baseline.</summary>
    private sealed record DeviceStageKey(CanvasVisualStyle Style, int Width, int Height);

    /// <summary>Present-time render result: BGRA pixels and their size.</summary>
    private readonly record struct CanvasPresentationResult(byte[] Pixels, int Width, int Height);

    /// <summary>
    /// Output canvas size plus the placement and size of the content rectangle inside it.
    /// </summary>
    private readonly record struct CanvasPresentationLayout(
        int OutputWidth, int OutputHeight,
        int ContentLeft, int ContentTop, int ContentWidth, int ContentHeight);
}
