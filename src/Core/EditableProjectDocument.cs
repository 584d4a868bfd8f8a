/*
 * Holds an editable capture: the original frame, a crop rectangle in image pixels, the annotation
 * list and an optional canvas style.
 */
namespace GaldaVio.Core;

internal sealed record EditableProjectDocument(
    AcquiredFrame Original,
    ImagePixelRect CropBounds,
    IReadOnlyList<AnnotationObject> Objects,
    CanvasVisualStyle? CanvasStyle = null)
{
    public static EditableProjectDocument Create(AcquiredFrame original)
    {
        ArgumentNullException.ThrowIfNull(original);
        return new EditableProjectDocument(
            original,
            ImagePixelRect.WholeFrame(original),
            Array.Empty<AnnotationObject>(),
            CanvasVisualStyle.Default);
    }

    /// <summary>
    /// Returns a copy with the crop clamped into the frame, null annotations dropped and a missing
    /// style replaced by the default before it is normalized. For example, a crop of (-10, 5, 5000,
    /// 300) on a 1920x1080 frame becomes (0, 5, 1920, 300). If the clamped crop reports IsEmpty,
    /// the whole frame is used instead.
    /// </summary>
    public EditableProjectDocument Normalize()
    {
        var crop = new ImagePixelRect(
            Math.Clamp(CropBounds.Left, 0, Original.Width),
            Math.Clamp(CropBounds.Top, 0, Original.Height),
            Math.Clamp(CropBounds.Right, 0, Original.Width),
            Math.Clamp(CropBounds.Bottom, 0, Original.Height));
        if (crop.IsEmpty)
        {
            crop = ImagePixelRect.WholeFrame(Original);
        }

        return this with
        {
            CropBounds = crop,
            Objects = Objects?
                .Where(annotation => annotation is not null)
                .ToArray() ?? Array.Empty<AnnotationObject>(),
            CanvasStyle = (CanvasStyle ?? CanvasVisualStyle.Default).Normalize()
        };
    }
}
