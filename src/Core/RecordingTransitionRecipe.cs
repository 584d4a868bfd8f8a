/*
 * Holds a preset transition's settings and turns them into a transition edit fitted to a resolved
 * clip boundary, taking the boundary's kind, target clip and maximum duration.
 */
using System;
using System.Linq;

namespace GaldaVio.Core;

/// <summary>
/// Одна заранее собранная шторка.
/// </summary>
internal sealed record RecordingTransitionRecipe(
    string Id,
    string Name,
    RecordingTransitionKind Kind,
    long Duration100Nanoseconds,
    RecordingWipeDirection Direction,
    int FeatherPercent,
    RecordingPresentationEasing Easing,
    int IntensityPercent,
    uint ColorBgra,
    RecordingTransitionColorMode ColorMode,
    int Seed,
    RecordingTransitionMotionProfile MotionProfile,
    double FocalX = .5,
    double FocalY = .5,
    bool IsEssential = false,
    RecordingTransitionCategory Category = RecordingTransitionCategory.Essentials)
{
    public RecordingTransitionEdit CreateDraft(
        RecordingResolvedTransitionBoundary boundary,
        Guid? preferredId = null)
    {
        // An empty or absent preferred id falls back to a fresh Guid, so a draft never carries
        // Guid.Empty.
        var id = preferredId is { } value && value != Guid.Empty
            ? value
            : Guid.NewGuid();
        // Clamps the duration to at least 1 and at most the boundary maximum: a preset of
        // 5,000,000 at a 3,000,000 boundary gives 3,000,000, and a boundary maximum of 0 gives 1.
        var duration = Math.Min(
            Math.Max(1, Duration100Nanoseconds),
            Math.Max(1, boundary.MaximumDuration100Nanoseconds));
        // Normalize runs only after every init property is set, so it sees the whole draft.
        return new RecordingTransitionEdit(
            id,
            boundary.BoundaryKind,
            Kind,
            duration,
            Direction,
            FeatherPercent,
            Easing)
        {
            TargetClipId = boundary.TargetClipId,
            IntensityPercent = IntensityPercent,
            ColorBgra = ColorBgra,
            ColorMode = ColorMode,
            Seed = Seed,
            MotionProfile = MotionProfile,
            FocalX = FocalX,
            FocalY = FocalY,
            RecipeId = Id
        }.Normalize();
    }
}
