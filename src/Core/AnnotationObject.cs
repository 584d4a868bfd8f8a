/*
 * Defines the text and freehand annotation records that are saved with System.Text.Json, and each
 * reports its selection box through the overridden Bounds. Text annotations carry optional style
 * and effect settings, and the nullable ones are left out of the written JSON when null.
 * TextEffectParameters.IsValid checks the effect values against fixed ranges. Freehand bounds come
 * from the extremes of the stroke points.
 */
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// The rest of AnnotationObject, its "kind" discriminator and derived-type list, is in
/// AnnotationModels.cs; the "text" and "freehand" tags must stay stable.
/// </summary>
internal abstract partial record AnnotationObject;

internal sealed record TextAnnotation(
    Guid Id,
    AnnotationRect Rect,
    string Text,
    string FontFamily,
    double FontSizePixels,
    int FontWeight,
    uint ForegroundBgra,
    uint? BackgroundBgra) : AnnotationObject(Id)
{
    // Existing documents omit these members. Absence deliberately means the
    // enum defaults so saved annotations retain their earlier appearance
    // and selection bounds.
    public TextPresentationStyle PresentationStyle { get; init; }
    public TextHorizontalAlignment Alignment { get; init; }
    public TextFontStyle FontStyle { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EffectPresetId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TextEffectParameters? EffectParameters { get; init; }

    public override AnnotationRect Bounds => Rect.Normalize();
}

internal sealed record TextEffectParameters
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? FillBgra { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? FillEndBgra { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? AccentBgra { get; init; }
    /// <summary>
    /// When Intensity is missing from the JSON, the initializer leaves it at 1, which falls inside
    /// the 0.1 to 4 range that IsValid requires.
    /// </summary>
    public float Intensity { get; init; } = 1f;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float? AngleDegrees { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TextWarpKind? Warp { get; init; }
    // Already bounded so no breaking schema change is needed when a warp
    // preset is added later.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float? WarpAmount { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FillTextureId { get; init; }

    /// <summary>
    /// Every condition must hold for a true result, and each null optional member passes its own
    /// check. For example, Intensity 0.05 fails, and so does a texture id of 65 characters.
    /// </summary>
    public bool IsValid()
    {
        return float.IsFinite(Intensity)
            && Intensity is >= 0.1f and <= 4f
            && (!AngleDegrees.HasValue || float.IsFinite(AngleDegrees.Value))
            && (!Warp.HasValue || Enum.IsDefined(Warp.Value))
            && (WarpAmount is not { } amount || float.IsFinite(amount) && amount is >= -1f and <= 1f)
            && (FillTextureId is null || FillTextureId.Length <= 64);
    }
}

internal sealed record FreehandAnnotation(
    Guid Id,
    IReadOnlyList<AnnotationPoint> Points,
    uint StrokeBgra,
    double StrokeWidth,
    bool Highlighter) : AnnotationObject(Id)
{
    public override AnnotationRect Bounds => GetBounds(Points);

    private static AnnotationRect GetBounds(IReadOnlyList<AnnotationPoint> points)
    {
        // An empty stroke returns the default rectangle here, because Min and Max would throw on
        // an empty sequence.
        if (points.Count == 0)
        {
            return default;
        }

        var minimumX = points.Min(point => point.X);
        var minimumY = points.Min(point => point.Y);
        var maximumX = points.Max(point => point.X);
        var maximumY = points.Max(point => point.Y);
        // Width and height are floored at 1, so a single point or a straight line still has an
        // area. For example, points (5,5) and (9,5) give the rectangle (5,5,4,1).
        return new AnnotationRect(minimumX, minimumY,
            Math.Max(1, maximumX - minimumX), Math.Max(1, maximumY - minimumY));
    }
}
