using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// A privacy rectangle that obscures its contents.
/// </summary>
/// <param name="Rect">The region to obscure.</param>
/// <param name="Mode">The obscuring effect.</param>
/// <param name="Strength">The strength of the obscuring effect.</param>
internal sealed record PrivacyAnnotation(
    Guid Id,
    AnnotationRect Rect,
    PrivacyMode Mode,
    int Strength) : AnnotationObject(Id)
{
    /// <summary>The gradient start color.</summary>
    public uint FillStartBgra { get; init; }

    /// <summary>The gradient end color.</summary>
    public uint FillEndBgra { get; init; }

    /// <summary>
    /// Chooses the axis of the start-to-end fill gradient.
    /// </summary>
    public bool GradientVertical { get; init; }

    /// <summary>
    /// The sensitive-data kind this region redacts, or <c>null</c> for a user-drawn privacy rectangle.
    /// </summary>
    public string? SensitiveKind { get; init; }

    /// <summary>The redaction padding the region honors.</summary>
    public int PaddingPixels { get; init; }

    /// <summary>
    /// Normalized so a region drawn in any drag direction reports non-negative extents.
    /// </summary>
    public override AnnotationRect Bounds => Rect.Normalize();

    /// <summary>
    /// Derived from Mode, so it is left out of JSON and recomputed on load.
    /// </summary>
    [JsonIgnore]
    public bool IsOpaqueCover => Mode is
        PrivacyMode.Opaque or
        PrivacyMode.Linear or
        PrivacyMode.Radial or
        PrivacyMode.GreenScreen or
        PrivacyMode.Glassmorphism;
}
