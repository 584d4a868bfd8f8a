/*
 * Declares the data types shared by the recording renderer's subtitle, blur and transition code.
 * SubtitleLayout and BlurField carry measured text layout and a margin-padded pixel buffer.
 * TransitionAxisTaps stores four source indices and weights plus a coverage value for each output
 * position along one axis, and a TransitionLayerPlan pairs one source and opacity with its X and Y
 * taps. TransitionRowScratch keeps pooled vectors keyed by one Y tap set: callers check Holds
 * before recomputing, call Remember after filling Values, and Dispose once at the end.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.Intrinsics;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

// Recording-specific presentation helpers rendered on the frozen source plane.
internal static partial class RecordingAuthoredPresentationRenderer
{
    private sealed partial record SubtitleLayout
    {
        /// <summary>
        /// Each init property is seeded from the positional parameter of the same name, so
        /// with-expressions can replace single values.
        /// </summary>
        public float Ascent { get; init; } = Ascent;
        public float Descent { get; init; } = Descent;
        public SubtitleLine[] Lines { get; init; } = Lines;
        public SKRect BoxRect { get; init; } = BoxRect;
        public SKRect DirtyRect { get; init; } = DirtyRect;
        public IReadOnlyList<RecordingSubtitleWord> Timing { get; init; } = Timing;

        /// <summary>
        /// Hands out all eight values, Style and FontSize first, so a caller can unpack the whole
        /// layout in one statement.
        /// </summary>
        public void Deconstruct(
            out SubtitleStyle Style,
            out float FontSize,
            out float Ascent,
            out float Descent,
            out SubtitleLine[] Lines,
            out SKRect BoxRect,
            out SKRect DirtyRect,
            out IReadOnlyList<RecordingSubtitleWord> Timing)
        {
            Style = this.Style;
            FontSize = this.FontSize;
            Ascent = this.Ascent;
            Descent = this.Descent;
            Lines = this.Lines;
            BoxRect = this.BoxRect;
            DirtyRect = this.DirtyRect;
            Timing = this.Timing;
        }
    }
    private readonly record struct BlurField
    {
        public BlurField(uint[] Buffer, int Width, int Height, int Margin)
        {
            this.Buffer = Buffer;
            this.Width = Width;
            this.Height = Height;
            this.Margin = Margin;
        }

        public uint[] Buffer { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public int Margin { get; init; }
        /// <summary>
        /// Stride and Rows count the margin on both sides: a 100x50 field with Margin 8 gives
        /// Stride 116 and Rows 66, so the padded field spans 116*66 = 7656 entries.
        /// </summary>
        public int Stride => Width + 2 * Margin;
        public int Rows => Height + 2 * Margin;
        public void Deconstruct(out uint[] Buffer, out int Width, out int Height, out int Margin)
        {
            Buffer = this.Buffer;
            Width = this.Width;
            Height = this.Height;
            Margin = this.Margin;
        }
    }

    // Retention fade and swipe transitions composite the retained previous
    // frame with newly warmed output planes without allocating packed scratch.
    internal readonly record struct TransitionLayer(
        byte[] Source,
        float Left,
        float Top,
        float Right,
        float Bottom,
        float Opacity);
    private sealed class TransitionAxisTaps(int start, int count)
    {
        public int Start { get; } = start;
        public int Count { get; } = count;
        /// <summary>
        /// Entry i*4+tap holds the source index and weight of that tap for position i, while
        /// Coverage has one value per position.
        /// </summary>
        public int[] Index { get; } = new int[count * 4];
        public float[] Weight { get; } = new float[count * 4];
        public float[] Coverage { get; } = new float[count];
        public int First { get; set; }
        public int Last { get; set; }
    }
    private sealed record TransitionLayerPlan(
        byte[] Source,
        int SourceWidth,
        int SourceStride,
        float Opacity,
        TransitionAxisTaps X,
        TransitionAxisTaps Y);
    private sealed class TransitionRowScratch(int length) : IDisposable
    {
        private byte[]? _source;
        private int _first;
        private readonly int[] _rows = new int[4];
        private readonly float[] _weights = new float[4];
        /// <summary>
        /// _last starts at -1 so Holds fails for any non-negative span until Remember has run; a
        /// null _source also fails against any non-null source.
        /// </summary>
        private int _last = -1;
        /// <summary>
        /// Rent can return an array longer than length, so only the requested prefix should be
        /// treated as meaningful.
        /// </summary>
        public Vector128<float>[] Values { get; } =
            ArrayPool<Vector128<float>>.Shared.Rent(length);

        /// <summary>
        /// True only when the same source array is in use, first..last lies inside the remembered
        /// span, and all four row indices and weights for yIndex match; weights are compared with
        /// !=, so any tiny difference forces a recompute.
        /// </summary>
        public bool Holds(
            byte[] source,
            TransitionAxisTaps ys,
            int yIndex,
            int first,
            int last)
        {
            if (source != _source || first < _first || last > _last)
            {
                return false;
            }

            for (int tap = 0; tap < 4; tap++)
            {
                if (ys.Index[yIndex * 4 + tap]
                        != _rows[tap]
                    || ys.Weight[yIndex * 4 + tap]
                        != _weights[tap])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Records the key that Values now matches, so it belongs after Values is filled; otherwise
        /// a later Holds would accept stale data.
        /// </summary>
        public void Remember(
            byte[] source,
            TransitionAxisTaps ys,
            int yIndex,
            int first,
            int last)
        {
            _source = source;
            _first = first;
            _last = last;
            for (int tap = 0; tap < 4; tap++)
            {
                _rows[tap] = ys.Index[yIndex * 4 + tap];
                _weights[tap] = ys.Weight[
                    yIndex * 4 + tap];
            }
        }

        /// <summary>
        /// Returns the rented array to the shared pool; Values must not be used afterwards, and a
        /// second call would hand the same array to two renters.
        /// </summary>
        public void Dispose() =>
            ArrayPool<Vector128<float>>.Shared.Return(Values);
    }
}
