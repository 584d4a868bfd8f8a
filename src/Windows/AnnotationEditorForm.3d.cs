/*
 * Maps a pointer click on the CPU-rendered 3D tilt preview back to an annotation and selects it.
 * BeginTilt3DSelection converts the click into output-frame pixels and solves the shadow-baseline
 * projection from the frame's sprite layers. It then walks the document's objects from last to
 * first, unprojecting the point through each object's depth layer into source coordinates and
 * testing it with HitTilt3DAnnotation. The first hit becomes the selection; if nothing is hit, the
 * base image is selected.
 */
using System.Drawing;
using System.Numerics;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    private bool BeginTilt3DSelection(Point client)
    {
        // Returns false when the GPU preview is available, when the 3D view is not active, or when
        // no tilt frame exists yet.
        if ((Tilt3DGpuPreviewAvailable || !Tilt3DViewActive) ||
            _tilt3DFrame is not { } frame)
        {
            return false;
        }

        Rectangle display = GetImageDisplayRect();
        if (!display.Contains(client))
        {
            return false;
        }

        int outputScale = (int)_editorState.OutputScale;
        // Scales display pixels to output pixels. For example, with a 400-pixel-wide display and
        // an 800-pixel-wide output, a click 100 pixels from the left edge maps to 100*800/400 =
        // 200. Math.Max keeps a zero-size display from dividing by zero.
        Vector2 outputPoint = new(
            (float)((client.X - display.Left) * frame.OutputWidth) / Math.Max(1, display.Width),
            (float)((client.Y - display.Top) * frame.OutputHeight) / Math.Max(1, display.Height));
        Tilt3DLayer[] layers = frame.Sprites
            .Select(sprite => new Tilt3DLayer(sprite.PlateRect, sprite.DepthPixels))
            .ToArray();
        Tilt3DProjection baseline = Tilt3DMath.SolveWithShadowBaseline(
            _tilt3DDisplayPose,
            _tilt3DDisplayPose.Scope == Tilt3DScope.Plate
                ? new Tilt3DRect(2, 2, frame.OutputWidth, frame.OutputHeight)
                : frame.PlateContent,
            frame.OutputWidth,
            frame.OutputHeight,
            layers,
            frame.ShadowOpacityScale,
            frame.ShadowSoftnessScale);
        (double cropWidth, double cropHeight) = GetOrientedCropSize();
        // With no stored origin, the scaled crop is centred. For example, an output width of 1000
        // and a crop width of 300 at scale 2 give (1000-600)/2+2 = 202.
        double originX = frame.BaseContentOrigin?.X ?? ((frame.OutputWidth - cropWidth * outputScale) / 2.0 + 2);
        double originY = frame.BaseContentOrigin?.Y ?? ((frame.OutputHeight - cropHeight * outputScale) / 2.0 + 2);
        AnnotationObject? hit = null;
        // Later entries in Objects are tested first, and the loop stops at the first hit.
        foreach (AnnotationObject item in Enumerable.Reverse(_document.Objects))
        {
            // An object that belongs to no sprite falls back to its EffectiveDepth times the
            // output scale as its depth.
            Tilt3DSprite? layer = frame.Sprites.FirstOrDefault(layer => layer.ObjectIds.Contains(item.Id));
            Matrix4x4 mapping = Tilt3DMath.LayerToOutput(
                baseline,
                layer?.DepthPixels ?? item.EffectiveDepth * outputScale);
            // Objects whose mapping cannot be inverted at this point are skipped.
            if (!Tilt3DMath.TryUnproject(ref mapping, outputPoint, out Vector2 canvasPoint))
            {
                continue;
            }

            // Removes the origin and divides by the scale to get canvas units. Clamping is off, so
            // points beyond the canvas edge are still tested.
            AnnotationPoint local = OrientedLocalToSource(
                new AnnotationPoint((canvasPoint.X - originX) / outputScale, (canvasPoint.Y - originY) / outputScale),
                clampToCanvasBounds: false);
            if (HitTilt3DAnnotation(item, local))
            {
                hit = item;
                break;
            }
        }

        _canvas.Focus();
        _editorState.SelectedId = hit?.Id;
        _editorState.BaseImageSelected = hit is null;
        _tilt3DPointerFlat = true;
        SyncInspector();
        RefreshLayerSelectionStyles();
        _canvas.Invalidate();
        return true;
    }

    /// <summary>
    /// Stroke types match when the point is within the larger of a base tolerance and twice the
    /// stroke width. For example, a line with stroke width 5 accepts distance 10 unless
    /// GetSourceHitTolerance(6) is larger. All other types test their bounds in their own local
    /// space with tolerance 5.
    /// </summary>
    private bool HitTilt3DAnnotation(AnnotationObject item, AnnotationPoint point) =>
        item switch
        {
            ArrowAnnotation arrow => DistanceToBezier(point, arrow) <=
                Math.Max(GetSourceHitTolerance(6), arrow.StrokeWidth * 2),
            LineAnnotation line => DistanceToSegment(point, line.Start, line.End) <=
                Math.Max(GetSourceHitTolerance(6), line.StrokeWidth * 2),
            RulerAnnotation ruler => DistanceToSegment(point, ruler.Start, ruler.End) <=
                Math.Max(GetSourceHitTolerance(8), ruler.StrokeWidth * 2),
            _ => item.Bounds.Contains(item.ToLocal(point), GetSourceHitTolerance(5))
        };
}
