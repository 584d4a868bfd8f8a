/*
 * Captures a transition recipe and a video style as immutable records and coerces their fields
 * into valid ranges. FromRecipe copies a recipe into a transition snapshot and normalizes it, and
 * ToRecipe normalizes again before building a recipe back. The style snapshot's Normalize also
 * normalizes its nested preferred transition, so one call cleans the whole style. Text fields have
 * control characters removed, are capped in length and fall back to fixed defaults when nothing is
 * left.
 */
using System;
using System.IO;
using System.Linq;

namespace GaldaVio.Core;

internal sealed record RecordingVideoStyleTransitionSnapshot(
    string RecipeId,
    string RecipeName,
    RecordingTransitionKind Kind,
    long DefaultDuration100Nanoseconds,
    RecordingWipeDirection Direction,
    int FeatherPercent,
    RecordingPresentationEasing Easing,
    int IntensityPercent,
    uint ColorBgra,
    RecordingTransitionColorMode ColorMode,
    int Seed,
    RecordingTransitionMotionProfile MotionProfile,
    double DefaultFocalX,
    double DefaultFocalY)
{
    public const int MaximumRecipeIdLength = 96;
    public const int MaximumRecipeNameLength = 128;

    /// <summary>
    /// Throws on a null recipe, so the result is never built from missing data.
    /// </summary>
    public static RecordingVideoStyleTransitionSnapshot FromRecipe(RecordingTransitionRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        return new RecordingVideoStyleTransitionSnapshot(
            recipe.Id,
            recipe.Name,
            recipe.Kind,
            recipe.Duration100Nanoseconds,
            recipe.Direction,
            recipe.FeatherPercent,
            recipe.Easing,
            recipe.IntensityPercent,
            recipe.ColorBgra,
            recipe.ColorMode,
            recipe.Seed,
            recipe.MotionProfile,
            recipe.FocalX,
            recipe.FocalY).Normalize();
    }

    /// <summary>
    /// Returns a corrected copy and leaves this instance unchanged. Duration is in 100-nanosecond
    /// units, so the clamp keeps it between 0.1 s and 4 s; 50_000_000 becomes 40_000_000. Enum
    /// values that are not defined, and kinds that IsSupportedKind rejects, fall back to fixed
    /// defaults. A NaN or infinite focal point becomes 0.5 before the clamp. ColorBgra and Seed
    /// pass through unchanged.
    /// </summary>
    public RecordingVideoStyleTransitionSnapshot Normalize()
    {
        return this with
        {
            RecipeId = NormalizeText(RecipeId, MaximumRecipeIdLength, "transition-recipe"),
            RecipeName = NormalizeText(RecipeName, MaximumRecipeNameLength, "Transition recipe"),
            Kind = RecordingTransitionEdit.IsSupportedKind(Kind) ? Kind : RecordingTransitionKind.Crossfade,
            DefaultDuration100Nanoseconds = Math.Clamp(DefaultDuration100Nanoseconds, 1_000_000L, 40_000_000L),
            Direction = Enum.IsDefined(Direction) ? Direction : RecordingWipeDirection.LeftToRight,
            FeatherPercent = Math.Clamp(FeatherPercent, 0, 100),
            Easing = Enum.IsDefined(Easing) ? Easing : RecordingPresentationEasing.EaseInOutCubic,
            IntensityPercent = Math.Clamp(IntensityPercent, 0, 100),
            ColorMode = Enum.IsDefined(ColorMode) ? ColorMode : RecordingTransitionColorMode.AutoPalette,
            MotionProfile = Enum.IsDefined(MotionProfile) ? MotionProfile : RecordingTransitionMotionProfile.Refined,
            DefaultFocalX = Math.Clamp(double.IsFinite(DefaultFocalX) ? DefaultFocalX : 0.5, 0, 1),
            DefaultFocalY = Math.Clamp(double.IsFinite(DefaultFocalY) ? DefaultFocalY : 0.5, 0, 1)
        };
    }

    /// <summary>
    /// Normalizes first, so an unnormalized snapshot still yields an in-range recipe. The recipe's
    /// last two arguments are always false and Essentials, because the snapshot does not carry
    /// them.
    /// </summary>
    public RecordingTransitionRecipe ToRecipe()
    {
        RecordingVideoStyleTransitionSnapshot normalized = Normalize();
        return new RecordingTransitionRecipe(
            normalized.RecipeId,
            normalized.RecipeName,
            normalized.Kind,
            normalized.DefaultDuration100Nanoseconds,
            normalized.Direction,
            normalized.FeatherPercent,
            normalized.Easing,
            normalized.IntensityPercent,
            normalized.ColorBgra,
            normalized.ColorMode,
            normalized.Seed,
            normalized.MotionProfile,
            normalized.DefaultFocalX,
            normalized.DefaultFocalY,
            false,
            RecordingTransitionCategory.Essentials);
    }

    /// <summary>
    /// Removes control characters, keeps at most maximumLength characters and trims only after
    /// that. A null value becomes an empty string and so returns the fallback. For example, "\t  Ab
    /// " loses its tab, keeps all six characters and trims to "Ab".
    /// </summary>
    private static string NormalizeText(string value, int maximumLength, string fallback)
    {
        string cleaned = new string(value?.Where(character => !char.IsControl(character))
            .Take(maximumLength)
            .ToArray() ?? [])
            .Trim();
        return cleaned.Length > 0 ? cleaned : fallback;
    }
}

internal sealed record RecordingVideoStyleSnapshot(
    string DefinitionId,
    string DisplayName,
    string ContentFontFamily,
    uint AccentColorBgra,
    uint BackgroundColorBgra,
    string TitleTreatment,
    RecordingPresentationAnimation TitleAnimation,
    RecordingCaptionTreatment CaptionTreatment,
    RecordingPresentationAnimation CaptionAnimation,
    RecordingVideoStyleTransitionSnapshot PreferredTransition)
{
    public const int MaximumDefinitionIdLength = 96;
    public const int MaximumDisplayNameLength = 128;

    /// <summary>
    /// Throws InvalidDataException when PreferredTransition is null instead of inventing a
    /// transition. TitleTreatment is replaced only when it is null or whitespace, and it is neither
    /// trimmed nor length-capped. The font name is passed to
    /// RecordingIntroScene.NormalizeFontFamilyName.
    /// </summary>
    public RecordingVideoStyleSnapshot Normalize()
    {
        return this with
        {
            DefinitionId = NormalizeText(DefinitionId, MaximumDefinitionIdLength, "resolved-style"),
            DisplayName = NormalizeText(DisplayName, MaximumDisplayNameLength, "Resolved video style"),
            ContentFontFamily = RecordingIntroScene.NormalizeFontFamilyName(ContentFontFamily),
            TitleTreatment = string.IsNullOrWhiteSpace(TitleTreatment) ? "logo-dive" : TitleTreatment,
            TitleAnimation = Enum.IsDefined(TitleAnimation) ? TitleAnimation : RecordingPresentationAnimation.Fade,
            CaptionTreatment = Enum.IsDefined(CaptionTreatment) ? CaptionTreatment : RecordingCaptionTreatment.Legacy,
            CaptionAnimation = Enum.IsDefined(CaptionAnimation) ? CaptionAnimation : RecordingPresentationAnimation.Fade,
            PreferredTransition = (PreferredTransition ?? throw new InvalidDataException(
                "Video style is missing its preferred transition recipe.")).Normalize()
        };
    }

    /// <summary>
    /// Matches the transition snapshot's helper, so both records clean text the same way.
    /// </summary>
    private static string NormalizeText(string value, int maximumLength, string fallback)
    {
        string cleaned = new string(value?.Where(character => !char.IsControl(character))
            .Take(maximumLength)
            .ToArray() ?? [])
            .Trim();
        return cleaned.Length > 0 ? cleaned : fallback;
    }
}
