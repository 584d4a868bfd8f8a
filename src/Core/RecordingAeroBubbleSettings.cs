/*
 * Holds the magnifier bubble options that a camera keyframe carries, and repairs them in
 * Normalize. The bubble size comes from an explicit Diameter in frame fractions or, when that is
 * null, from the Small/Medium/Large profile through ResolvedDiameter. Fill is derived from that
 * resolved value. Normalize returns a corrected copy and leaves the instance unchanged.
 */
using System;

namespace GaldaVio.Core;

/// <summary>
/// Внешний Aero-пузырь увеличения.
/// </summary>
internal sealed record RecordingAeroBubbleSettings
{
    public const double DefaultMagnification = 2;
    public const double MinimumMagnification = 1.25;
    public const double MaximumMagnification = 4;

    /// <summary>
    /// Diameter limits are fractions of the frame, and FullDiameter is the point above which Fill
    /// starts to grow.
    /// </summary>
    public const double MinimumDiameter = 0.12;
    public const double FullDiameter = 1;
    public const double MaximumDiameter = 1.5;

    /// <summary>
    /// Default sets Diameter to 0.6, so its ResolvedDiameter is 0.6 rather than the Medium profile
    /// value of 0.30.
    /// </summary>
    public static RecordingAeroBubbleSettings Default { get; } = new(
        FollowCursor: true,
        Size: RecordingAeroBubbleSize.Medium,
        Shape: LoupeLensShape.Circle)
    {
        Diameter = 0.6
    };

    /// <summary>
    /// This is an explicit constructor with the same three parameters that Deconstruct returns.
    /// Every other property starts from its initializer or its default value.
    /// </summary>
    public RecordingAeroBubbleSettings(
        bool FollowCursor,
        RecordingAeroBubbleSize Size,
        LoupeLensShape Shape)
    {
        this.FollowCursor = FollowCursor;
        this.Size = Size;
        this.Shape = Shape;
    }

    public bool FollowCursor { get; init; }

    public RecordingAeroBubbleSize Size { get; init; }

    public LoupeLensShape Shape { get; init; }

    /// <summary>
    /// Maps diameters between 1.0 and 1.5 onto 0..1. For example, 1.25 gives (1.25 - 1) / 0.5 =
    /// 0.5, any diameter of 1.0 or less gives 0, and any of 1.5 or more gives 1.
    /// </summary>
    public double Fill => Math.Clamp((ResolvedDiameter - FullDiameter) / (FullDiameter / 2.0), 0, 1);

    public double Magnification { get; init; } = DefaultMagnification;

    /// <summary>
    /// Диаметр в долях кадра: 0.12..1.50. Пустой диаметр сохраняет старый профиль L/M/S.
    /// </summary>
    public double? Diameter { get; init; }

    /// <summary>Явный спот в долях кадра; задавать вместе с SpotY.</summary>
    public double? SpotX { get; init; }

    public double? SpotY { get; init; }

    /// <summary>
    /// Any Size other than Small or Large resolves to 0.30, including an undefined enum value.
    /// </summary>
    public double ResolvedDiameter => Diameter ?? Size switch
    {
        RecordingAeroBubbleSize.Small => 0.22,
        RecordingAeroBubbleSize.Large => 0.40,
        _ => 0.30
    };

    public RecordingAeroBubbleBorder Border { get; init; }

    public RecordingAeroBubbleShadow Shadow { get; init; } = RecordingAeroBubbleShadow.Soft;

    public void Deconstruct(
        out bool FollowCursor,
        out RecordingAeroBubbleSize Size,
        out LoupeLensShape Shape)
    {
        FollowCursor = this.FollowCursor;
        Size = this.Size;
        Shape = this.Shape;
    }

    public RecordingAeroBubbleSettings Normalize()
    {
        // The first pass replaces undefined enum values with fixed fallbacks and clamps
        // Magnification to 1.25..4. A NaN or infinite magnification becomes 2, and 10 becomes 4.
        var settings = this with
        {
            Size = Enum.IsDefined(Size) ? Size : RecordingAeroBubbleSize.Medium,
            Shape = Enum.IsDefined(Shape) ? Shape : LoupeLensShape.Circle,
            Magnification = double.IsFinite(Magnification)
                ? Math.Clamp(Magnification, MinimumMagnification, MaximumMagnification)
                : DefaultMagnification,
            Border = Enum.IsDefined(Border) ? Border : RecordingAeroBubbleBorder.Thick,
            Shadow = Enum.IsDefined(Shadow) ? Shadow : RecordingAeroBubbleShadow.Soft
        };

        // A non-finite Diameter becomes null, so ResolvedDiameter falls back to the Size profile.
        // The spot is kept only as a complete finite pair: if either coordinate is null or
        // non-finite, both become null, and otherwise each is clamped to 0..1.
        return settings with
        {
            Diameter = Diameter is { } diameter && double.IsFinite(diameter)
                ? Math.Clamp(diameter, MinimumDiameter, MaximumDiameter)
                : null,
            SpotX = SpotX is { } spotX && SpotY is { } spotY
                && double.IsFinite(spotX) && double.IsFinite(spotY)
                ? Math.Clamp(spotX, 0, 1)
                : null,
            SpotY = SpotX is { } pairedSpotX && SpotY is { } pairedSpotY
                && double.IsFinite(pairedSpotX) && double.IsFinite(pairedSpotY)
                ? Math.Clamp(pairedSpotY, 0, 1)
                : null
        };
    }
}
