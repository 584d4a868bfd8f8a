using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

internal static partial class IntroStyleRenderer
{
    /// <summary>
    /// The brand art a logo's mark is a window onto: when the logo layer's <c>art</c> names a
    /// brand-art layer, that layer's fill is painted over the drawn mark only (source-in), in frame
    /// space, so the art shows through the mark's shapes. Null when the layer names none.
    /// </summary>
    private static Action<SKCanvas>? ArtWindow(RenderContext context, IntroLayer layer)
    {
        if (layer.Text("art") is not { Length: > 0 } name
            || FindLayer(context.Style, name) is not { Kind: IntroLayerKind.BrandArt } art)
        {
            return null;
        }

        var time = context.Time;
        return canvas =>
        {
            canvas.Save();
            // The fill covers the frame, so it is drawn without the logo's placement transform.
            canvas.ResetMatrix();
            DrawBrandArtFill(context, art, time, 1, SKBlendMode.SrcIn);
            canvas.Restore();
        };
    }
}
