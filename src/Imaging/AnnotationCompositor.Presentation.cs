/*
 * Declares the data shapes that pass between the presentation-card compositing steps: a finished
 * annotated card with its pixels and size, edge data and baked corner alpha for paste fills, card
 * geometry, a backdrop pass result, and a backdrop paired with a key of style, scale, layout and
 * source size. It also adds disposal to the preview renderer and lists the per-pass state fields
 * of the card pass.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal static partial class AnnotationCompositor
{
    internal sealed record AnnotatedCard(RenderedFrame BaseFrame, byte[] Pixels, int Width, int Height);

    internal sealed partial class PreviewRegionRenderer : IDisposable
    {
        public void Dispose()
        {
            // Repeated calls return here, so _resources is disposed only once.
            if (_disposed) return;
            _disposed = true;
            _resources.Dispose();
        }
    }

    private sealed record PasteFillInfo(uint[] Edges, BakedCorner[] Corners);
    private sealed record BakedCorner(int Size, byte[] Alpha, bool Premultiplied);
    private readonly record struct PresentationCardShape(
        int Margin,
        int InnerWidth,
        int InnerHeight,
        double CornerRadius,
        double Feather);
    private sealed record PresentationBackdropPass(byte[] Output, SceneShadingSampler Shading, (int X, float Opacity)[] ShadingColumns);
    private readonly record struct PresentationBackdropKey(
        CanvasVisualStyle Style,
        int Scale,
        CanvasPresentationLayout Layout,
        int SourceWidth,
        int SourceHeight);
    internal sealed record PresentationBackdrop(object Key, byte[] Pixels);

    private sealed partial class CanvasCardPass
    {
        /// <summary>
        /// Buffers start as empty arrays rather than null.
        /// </summary>
        private byte[] _source = [];
        private int _width;
        private byte[] _output = [];
        private int _outputWidth;
        private int _contentLeft;
        private int _contentTop;
        private int _margin;
        private int _innerWidth;
        private int _innerHeight;
        private double _cornerRadius;
        private double _feather;
        private bool _ownsBackdrop;
        /// <summary>
        /// Starts as SceneShadingSampler.None, with an empty column table, until a pass sets them.
        /// </summary>
        private SceneShadingSampler? _shading = SceneShadingSampler.None;
        private (int Offset, float Weight)[] _shadingColumns = [];
    }
}
