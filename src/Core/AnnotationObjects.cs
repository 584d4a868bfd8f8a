/*
 * Defines three annotation records on a shared Guid-keyed base, each reporting its Bounds as a
 * normalized rectangle. Members marked JsonIgnore, including the derived values and the raw PNG
 * bytes, are left out of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

internal sealed record LoupeAnnotation(Guid Id, AnnotationRect SourceRect, AnnotationRect LensRect, double ZoomFactor, uint BorderBgra, double BorderWidth) : AnnotationObject(Id)
{
    public const double DefaultChromaticAberration = 0.1d;
    public override AnnotationRect Bounds => LensRect.Normalize();
    public LoupeLensShape Shape { get; init; }
    public double ChromaticAberration { get; init; } = DefaultChromaticAberration;
    /// <summary>
    /// Non-finite values such as NaN or infinity fall back to 0.1, and finite values are clamped to
    /// 0..1, so 1.5 becomes 1.
    /// </summary>
    [JsonIgnore] public double EffectiveChromaticAberration => double.IsFinite(ChromaticAberration) ? Math.Clamp(ChromaticAberration, 0, 1) : DefaultChromaticAberration;
}
internal sealed record RulerAnnotation(Guid Id, AnnotationPoint Start, AnnotationPoint End, uint StrokeBgra, double StrokeWidth) : AnnotationObject(Id)
{
    /// <summary>
    /// Width and height are at least 1, so a vertical ruler from (5,2) to (5,9) still gets bounds 1
    /// wide and 7 high.
    /// </summary>
    public override AnnotationRect Bounds => new AnnotationRect(Math.Min(Start.X, End.X), Math.Min(Start.Y, End.Y), Math.Max(1, Math.Abs(End.X-Start.X)), Math.Max(1, Math.Abs(End.Y-Start.Y))).Normalize();
    /// <summary>
    /// Euclidean distance between the endpoints: (0,0) to (3,4) gives 5.
    /// </summary>
    [JsonIgnore] public double LengthPixels => Math.Sqrt((End.X-Start.X)*(End.X-Start.X)+(End.Y-Start.Y)*(End.Y-Start.Y));
}
internal sealed record ImageLayerAnnotation(Guid Id, AnnotationRect Rect, string AssetEntryName, int PixelWidth, int PixelHeight, uint BorderBgra, double BorderWidth, bool Shadow, byte ShadowAlpha, double ShadowBlur, double ShadowOffsetX, double ShadowOffsetY) : AnnotationObject(Id)
{
    /// <summary>
    /// Excluded from JSON, so a deserialized record starts with an empty array here.
    /// </summary>
    [JsonIgnore] public byte[] EncodedPng { get; init; } = [];
    public override AnnotationRect Bounds => Rect.Normalize();
}
