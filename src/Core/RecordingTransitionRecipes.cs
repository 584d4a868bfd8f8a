/*
 * Defines a fixed gallery of named transition presets with lookups over it, plus per-kind
 * predicates that say which settings a transition kind responds to. Each preset is built once by
 * the private Recipe factory and stored in a static array. Recipe converts milliseconds to
 * 100-nanosecond units and fills in shared defaults. The array's declaration order matters:
 * Gallery exposes it as is, InCategory and Essentials filter it lazily, and FindByKind and the
 * fallback steps of Match return the first hit in that order. Match resolves an existing edit to a
 * preset by id, then by kind and direction, then by kind alone.
 */
namespace GaldaVio.Core;

/// <summary>
/// Static catalogue with no mutable state; every member reads the same Recipes array, which is
/// built once when the type is initialized.
/// </summary>
internal static class RecordingTransitionRecipes
{
    /// <summary>
    /// Public so callers can refer to the brand dip preset by id; it is the id given to the recipe
    /// that uses BrandFallback, so FindById(BrandDipRecipeId) returns that recipe.
    /// </summary>
    public const string BrandDipRecipeId = "dip-to-brand";

    /// <summary>
    /// Units per millisecond: Recipe multiplies each authored millisecond count by this, so 600 ms
    /// becomes 6,000,000, the 100-nanosecond scale of .NET ticks. Because this is a long, the
    /// product is computed in 64 bits and cannot overflow for any int input.
    /// </summary>
    private const long Ms = 10_000;

    /// <summary>
    /// Also the default of Recipe's color parameter, so every preset that passes no color,
    /// dip-to-black included, carries this value; smart-stripes passes it explicitly because its
    /// color mode follows positionally.
    /// </summary>
    private const uint Black = 0xFF000000;

    /// <summary>
    /// Used only by dip-to-white, which passes it by name.
    /// </summary>
    private const uint White = 0xFFFFFFFF;

    /// <summary>
    /// Color of the dip-to-brand preset; no other recipe uses it.
    /// </summary>
    private const uint BrandFallback = 0xFF5B6CFF;

    private const uint Coral = 0xFFE8727A;

    /// <summary>
    /// Shared by color-stripes-up and color-circles.
    /// </summary>
    private const uint Teal = 0xFF2AB7B4;

    private const uint Mint = 0xFF8FE3D3;

    private const uint Pink = 0xFFE5487F;

    private const uint Navy = 0xFF2F3B5C;

    /// <summary>
    /// Order matters because lookups return the first match: FindByKind(Crossfade) yields
    /// essential-clean-dissolve rather than quick-fade or long-dissolve, and inserting an earlier
    /// preset of an existing kind changes what those fallbacks pick. Ids must stay distinct, since
    /// FindById stops at the first equal id. After the duration, the positional arguments are
    /// direction, feather, intensity, color and color mode. The essential flag is independent of
    /// category: dip-to-black is essential but sits in Color, while essential-soft-wipe is in
    /// Essentials but not essential.
    /// </summary>
    private static readonly RecordingTransitionRecipe[] Recipes =
    [
        Recipe(
            "feathered-wipe",
            "Feathered wipe",
            RecordingTransitionKind.FeatheredWipe,
            600,
            RecordingWipeDirection.LeftToRight,
            30,
            65,
            essential: true,
            category: RecordingTransitionCategory.Essentials),
        Recipe(
            "color-match",
            "Color match",
            RecordingTransitionKind.ColorMatch,
            800,
            RecordingWipeDirection.LeftToRight,
            0,
            75,
            essential: true,
            category: RecordingTransitionCategory.Essentials),
        Recipe(
            "essential-clean-dissolve",
            "Clean dissolve",
            RecordingTransitionKind.Crossfade,
            400,
            RecordingWipeDirection.LeftToRight,
            0,
            35,
            essential: true,
            category: RecordingTransitionCategory.Essentials),
        Recipe(
            "essential-soft-wipe",
            "Soft wipe",
            RecordingTransitionKind.FeatheredWipe,
            450,
            RecordingWipeDirection.LeftToRight,
            12,
            40,
            category: RecordingTransitionCategory.Essentials),
        Recipe(
            "essential-gentle-push",
            "Gentle push",
            RecordingTransitionKind.Push,
            500,
            RecordingWipeDirection.LeftToRight,
            0,
            45,
            essential: true,
            category: RecordingTransitionCategory.Essentials),
        Recipe(
            "quick-fade",
            "Quick fade",
            RecordingTransitionKind.Crossfade,
            220,
            RecordingWipeDirection.LeftToRight,
            0,
            65,
            easing: RecordingPresentationEasing.EaseOutCubic,
            category: RecordingTransitionCategory.Essentials),
        Recipe(
            "long-dissolve",
            "Long dissolve",
            RecordingTransitionKind.Crossfade,
            1000,
            RecordingWipeDirection.LeftToRight,
            0,
            65,
            category: RecordingTransitionCategory.Essentials),
        Recipe(
            "dip-to-black",
            "Dip to black",
            RecordingTransitionKind.DipToColor,
            450,
            RecordingWipeDirection.LeftToRight,
            0,
            40,
            essential: true,
            category: RecordingTransitionCategory.Color),

        Recipe(
            "color-stripes",
            "Stripes",
            RecordingTransitionKind.ColorStripes,
            850,
            RecordingWipeDirection.LeftToRight,
            1,
            65,
            Coral,
            essential: true,
            category: RecordingTransitionCategory.Colorful),
        Recipe(
            "color-stripes-up",
            "Stripes up",
            RecordingTransitionKind.ColorStripes,
            850,
            RecordingWipeDirection.BottomToTop,
            1,
            65,
            Teal,
            category: RecordingTransitionCategory.Colorful),
        Recipe(
            "smart-stripes",
            "Clip colors",
            RecordingTransitionKind.ColorStripes,
            850,
            RecordingWipeDirection.RightToLeft,
            1,
            65,
            Black,
            RecordingTransitionColorMode.AutoPalette,
            category: RecordingTransitionCategory.Colorful),
        Recipe(
            "color-circles",
            "Circles",
            RecordingTransitionKind.ColorCircles,
            900,
            RecordingWipeDirection.LeftToRight,
            1,
            65,
            Teal,
            category: RecordingTransitionCategory.Colorful),
        Recipe(
            "color-diamond",
            "Diamond",
            RecordingTransitionKind.ColorDiamond,
            850,
            RecordingWipeDirection.LeftToRight,
            1,
            65,
            Mint,
            category: RecordingTransitionCategory.Colorful),
        Recipe(
            "color-cross",
            "Cross",
            RecordingTransitionKind.ColorCross,
            850,
            RecordingWipeDirection.LeftToRight,
            1,
            65,
            Pink,
            category: RecordingTransitionCategory.Colorful),
        Recipe(
            "color-circles-night",
            "Night circles",
            RecordingTransitionKind.ColorCircles,
            900,
            RecordingWipeDirection.LeftToRight,
            1,
            65,
            Navy,
            category: RecordingTransitionCategory.Colorful),

        Recipe(
            "focus-zoom",
            "Zoom in",
            RecordingTransitionKind.Zoom,
            600,
            RecordingWipeDirection.LeftToRight,
            intensity: 46,
            essential: true,
            category: RecordingTransitionCategory.Lens),
        Recipe(
            "zoom-out",
            "Zoom out",
            RecordingTransitionKind.ZoomOut,
            600,
            RecordingWipeDirection.LeftToRight,
            intensity: 46,
            category: RecordingTransitionCategory.Lens),
        Recipe(
            "gentle-zoom",
            "Gentle zoom",
            RecordingTransitionKind.Zoom,
            650,
            RecordingWipeDirection.LeftToRight,
            intensity: 12,
            category: RecordingTransitionCategory.Lens),
        Recipe(
            "spin-right",
            "Spin right",
            RecordingTransitionKind.SpinZoom,
            650,
            RecordingWipeDirection.LeftToRight,
            intensity: 45,
            category: RecordingTransitionCategory.Lens),
        Recipe(
            "spin-left",
            "Spin left",
            RecordingTransitionKind.SpinZoom,
            650,
            RecordingWipeDirection.RightToLeft,
            intensity: 45,
            category: RecordingTransitionCategory.Lens),
        Recipe(
            "lens-left",
            "Lens left",
            RecordingTransitionKind.LensWarp,
            650,
            RecordingWipeDirection.RightToLeft,
            intensity: 55,
            category: RecordingTransitionCategory.Lens),
        Recipe(
            "lens-right",
            "Lens right",
            RecordingTransitionKind.LensWarp,
            650,
            RecordingWipeDirection.LeftToRight,
            intensity: 55,
            category: RecordingTransitionCategory.Lens),
        Recipe(
            "lens-up",
            "Lens up",
            RecordingTransitionKind.LensWarp,
            650,
            RecordingWipeDirection.BottomToTop,
            intensity: 55,
            category: RecordingTransitionCategory.Lens),
        Recipe(
            "lens-down",
            "Lens down",
            RecordingTransitionKind.LensWarp,
            650,
            RecordingWipeDirection.TopToBottom,
            intensity: 55,
            category: RecordingTransitionCategory.Lens),

        Recipe(
            "push-up",
            "Push up",
            RecordingTransitionKind.Push,
            500,
            RecordingWipeDirection.BottomToTop,
            intensity: 65,
            category: RecordingTransitionCategory.Motion),
        Recipe(
            "push-down",
            "Push down",
            RecordingTransitionKind.Push,
            500,
            RecordingWipeDirection.TopToBottom,
            intensity: 65,
            category: RecordingTransitionCategory.Motion),
        Recipe(
            "clean-whip",
            "Whip right",
            RecordingTransitionKind.WhipPan,
            360,
            RecordingWipeDirection.LeftToRight,
            intensity: 52,
            category: RecordingTransitionCategory.Motion),
        Recipe(
            "whip-left",
            "Whip left",
            RecordingTransitionKind.WhipPan,
            360,
            RecordingWipeDirection.RightToLeft,
            intensity: 52,
            category: RecordingTransitionCategory.Motion),
        Recipe(
            "slide-over",
            "Slide over",
            RecordingTransitionKind.Slide,
            500,
            RecordingWipeDirection.RightToLeft,
            intensity: 65,
            easing: RecordingPresentationEasing.EaseOutCubic,
            category: RecordingTransitionCategory.Motion),
        Recipe(
            "slide-up",
            "Slide up",
            RecordingTransitionKind.Slide,
            500,
            RecordingWipeDirection.BottomToTop,
            intensity: 65,
            easing: RecordingPresentationEasing.EaseOutCubic,
            category: RecordingTransitionCategory.Motion),

        Recipe(
            "soft-mask-reveal",
            "Iris",
            RecordingTransitionKind.MaskReveal,
            500,
            RecordingWipeDirection.LeftToRight,
            11,
            65,
            seed: 31,
            category: RecordingTransitionCategory.Shapes),
        Recipe(
            "split-open",
            "Split",
            RecordingTransitionKind.Split,
            550,
            RecordingWipeDirection.LeftToRight,
            6,
            65,
            category: RecordingTransitionCategory.Shapes),
        Recipe(
            "blinds",
            "Blinds",
            RecordingTransitionKind.Blinds,
            650,
            RecordingWipeDirection.LeftToRight,
            18,
            40,
            category: RecordingTransitionCategory.Shapes),
        Recipe(
            "wipe-down",
            "Wipe down",
            RecordingTransitionKind.FeatheredWipe,
            500,
            RecordingWipeDirection.TopToBottom,
            10,
            65,
            category: RecordingTransitionCategory.Shapes),
        Recipe(
            "hard-wipe",
            "Hard wipe",
            RecordingTransitionKind.FeatheredWipe,
            400,
            RecordingWipeDirection.RightToLeft,
            intensity: 65,
            category: RecordingTransitionCategory.Shapes),

        Recipe(
            "dip-to-white",
            "Dip to white",
            RecordingTransitionKind.DipToColor,
            500,
            RecordingWipeDirection.LeftToRight,
            intensity: 65,
            color: White,
            category: RecordingTransitionCategory.Color),
        Recipe(
            BrandDipRecipeId,
            "Dip to brand",
            RecordingTransitionKind.DipToColor,
            550,
            RecordingWipeDirection.LeftToRight,
            intensity: 65,
            color: BrandFallback,
            category: RecordingTransitionCategory.Color),

        Recipe(
            "soft-light-leak",
            "Soft leak",
            RecordingTransitionKind.LightLeak,
            480,
            RecordingWipeDirection.LeftToRight,
            intensity: 32,
            colorMode: RecordingTransitionColorMode.AutoPalette,
            seed: 17,
            category: RecordingTransitionCategory.Light),
        Recipe(
            "warm-leak",
            "Warm flare",
            RecordingTransitionKind.LightLeak,
            620,
            RecordingWipeDirection.LeftToRight,
            intensity: 78,
            colorMode: RecordingTransitionColorMode.AutoPalette,
            seed: 53,
            category: RecordingTransitionCategory.Light),

        Recipe(
            "soft-blur",
            "Soft blur",
            RecordingTransitionKind.Blur,
            420,
            RecordingWipeDirection.LeftToRight,
            intensity: 34,
            category: RecordingTransitionCategory.Light),
        Recipe(
            "dream-blur",
            "Dream blur",
            RecordingTransitionKind.Blur,
            800,
            RecordingWipeDirection.LeftToRight,
            intensity: 85,
            category: RecordingTransitionCategory.Light),
    ];

    /// <summary>
    /// Returns the array itself, typed read-only, in declaration order rather than grouped by
    /// category.
    /// </summary>
    public static IReadOnlyList<RecordingTransitionRecipe> Gallery => Recipes;

    /// <summary>
    /// Fixed display order for category groups, independent of where each category's recipes sit in
    /// the array.
    /// </summary>
    public static IReadOnlyList<RecordingTransitionCategory> Categories { get; } =
    [
        RecordingTransitionCategory.Essentials,
        RecordingTransitionCategory.Colorful,
        RecordingTransitionCategory.Lens,
        RecordingTransitionCategory.Motion,
        RecordingTransitionCategory.Shapes,
        RecordingTransitionCategory.Color,
        RecordingTransitionCategory.Light
    ];

    /// <summary>
    /// The discard arm maps Essentials, and any category value not listed above, to "Essentials".
    /// </summary>
    public static string CategoryName(RecordingTransitionCategory category) => category switch
    {
        RecordingTransitionCategory.Colorful => "Colorful",
        RecordingTransitionCategory.Lens => "Lens & zoom",
        RecordingTransitionCategory.Motion => "Motion",
        RecordingTransitionCategory.Shapes => "Shapes",
        RecordingTransitionCategory.Color => "Color",
        RecordingTransitionCategory.Light => "Light",
        _ => "Essentials",
    };

    public static IEnumerable<RecordingTransitionRecipe> InCategory(
        RecordingTransitionCategory category)
    {
        // Deferred Where: each enumeration rescans the array and yields matches in array order, so
        // the Color group lists dip-to-black before dip-to-white and dip-to-brand; a category with
        // no recipes yields an empty sequence.
        return Recipes.Where(recipe => recipe.Category == category);
    }

    /// <summary>
    /// Selects by the essential flag, not by category; with the current array that gives seven
    /// presets, in array order from feathered-wipe to focus-zoom, and the sequence is recomputed on
    /// each enumeration.
    /// </summary>
    public static IEnumerable<RecordingTransitionRecipe> Essentials => Recipes.Where(recipe => recipe.IsEssential);

    public static RecordingTransitionRecipe? FindById(string? id)
    {
        // Null, empty or whitespace ids return null without scanning; otherwise the comparison is
        // ordinal, so case matters and "Feathered-Wipe" finds nothing.
        return string.IsNullOrWhiteSpace(id)
            ? null
            : Recipes.FirstOrDefault(recipe => string.Equals(
                recipe.Id,
                id,
                StringComparison.Ordinal));
    }

    public static RecordingTransitionRecipe? FindByKind(
        RecordingTransitionKind kind)
    {
        // Returns the first recipe of that kind in array order, or null when none has it;
        // FindByKind(FeatheredWipe) gives feathered-wipe, not essential-soft-wipe, wipe-down or
        // hard-wipe.
        return Recipes.FirstOrDefault(recipe => recipe.Kind == kind);
    }

    /// <summary>
    /// Resolves a transition edit to a gallery preset; transition must be non-null, since its
    /// properties are read directly.
    /// </summary>
    public static RecordingTransitionRecipe? Match(
        RecordingTransitionEdit transition)
    {
        // Three tiers joined by ??. An exact id match wins. A missing or unknown id falls to the
        // first recipe with the same kind and direction, so LensWarp with TopToBottom gives
        // lens-down. Failing that, the first recipe of the kind is used, so Push with RightToLeft,
        // which no preset has, gives essential-gentle-push. The result is null only when no recipe
        // has the kind.
        return FindById(transition.RecipeId)
            ?? Recipes.FirstOrDefault(recipe =>
                recipe.Kind == transition.Kind &&
                recipe.Direction == transition.Direction)
            ?? FindByKind(transition.Kind);
    }

    /// <summary>
    /// Factory for every gallery entry. Its parameter order differs from the constructor's, with
    /// easing moved behind seed, so the array can pass common values positionally. Defaults are
    /// LeftToRight, no feather, intensity 65, Black, Authored color mode, seed 0, EaseInOutCubic,
    /// not essential and the Essentials category.
    /// </summary>
    private static RecordingTransitionRecipe Recipe(
        string id,
        string name,
        RecordingTransitionKind kind,
        int milliseconds,
        RecordingWipeDirection direction = RecordingWipeDirection.LeftToRight,
        int feather = 0,
        int intensity = 65,
        uint color = Black,
        RecordingTransitionColorMode colorMode = RecordingTransitionColorMode.Authored,
        int seed = 0,
        RecordingPresentationEasing easing = RecordingPresentationEasing.EaseInOutCubic,
        bool essential = false,
        RecordingTransitionCategory category = RecordingTransitionCategory.Essentials)
    {
        // Every preset gets the Refined motion profile and the same two 0.5 arguments, which no
        // call to Recipe can change; the duration argument is milliseconds times Ms, so 850
        // becomes 8,500,000.
        return new RecordingTransitionRecipe(
            id,
            name,
            kind,
            Ms * milliseconds,
            direction,
            feather,
            easing,
            intensity,
            color,
            colorMode,
            seed,
            RecordingTransitionMotionProfile.Refined,
            0.5,
            0.5,
            essential,
            category);
    }
}

/// <summary>
/// Stateless predicates and labels keyed only on a transition kind. Each predicate is a closed
/// list, so an unlisted kind answers false everywhere, and adding a kind means deciding its
/// membership in each list here.
/// </summary>
internal static class RecordingTransitionKindTraits
{
    /// <summary>
    /// ColorStripes is the only color shape included here; Crossfade, DipToColor, Zoom, ZoomOut,
    /// MaskReveal and the other color shapes return false, even though every recipe still stores a
    /// direction, such as focus-zoom's LeftToRight.
    /// </summary>
    public static bool UsesDirection(RecordingTransitionKind kind)
    {
        return kind is RecordingTransitionKind.FeatheredWipe
          or RecordingTransitionKind.Push
            or RecordingTransitionKind.WhipPan
            or RecordingTransitionKind.Slide
            or RecordingTransitionKind.Split
            or RecordingTransitionKind.Blinds
            or RecordingTransitionKind.ColorStripes
            or RecordingTransitionKind.LensWarp
            or RecordingTransitionKind.SpinZoom;
    }

    /// <summary>
    /// Push, Slide, Crossfade, DipToColor and the color shapes return false even though Recipe
    /// gives them intensity 65 by default; ColorMatch and Blinds are included.
    /// </summary>
    public static bool UsesIntensity(RecordingTransitionKind kind)
    {
        return kind is RecordingTransitionKind.Zoom
            or RecordingTransitionKind.WhipPan
            or RecordingTransitionKind.Blur
            or RecordingTransitionKind.LightLeak
            or RecordingTransitionKind.Blinds
            or RecordingTransitionKind.LensWarp
            or RecordingTransitionKind.ZoomOut
            or RecordingTransitionKind.SpinZoom
            or RecordingTransitionKind.ColorMatch;
    }

    public static bool UsesColor(RecordingTransitionKind kind)
    {
        // The is-pattern binds tighter than ||, so this reads as (DipToColor or LightLeak) ||
        // IsColorShape(kind); the same grouping holds in UsesSoftness.
        return kind is RecordingTransitionKind.DipToColor
            or RecordingTransitionKind.LightLeak
            || IsColorShape(kind);
    }

    public static bool UsesSoftness(RecordingTransitionKind kind)
    {
        // Every preset in the array with a nonzero feather has a kind that passes this check, for
        // example blinds with 18, soft-mask-reveal with 11 and the color shapes with 1.
        return kind is RecordingTransitionKind.FeatheredWipe
            or RecordingTransitionKind.MaskReveal
            or RecordingTransitionKind.Split
            or RecordingTransitionKind.Blinds
            || IsColorShape(kind);
    }

    public static bool UsesFocal(RecordingTransitionKind kind)
    {
        // Includes circles, diamond and cross but not ColorStripes, unlike UsesColor and
        // UsesSoftness, which accept all four color shapes.
        return kind is RecordingTransitionKind.Zoom
            or RecordingTransitionKind.ColorCircles
            or RecordingTransitionKind.ColorDiamond
            or RecordingTransitionKind.ColorCross
            or RecordingTransitionKind.ZoomOut
            or RecordingTransitionKind.SpinZoom;
    }

    /// <summary>
    /// Extension method, so callers can write kind.IsColorShape(); UsesColor and UsesSoftness call
    /// it in plain form, so a color shape added to this list is picked up by both.
    /// </summary>
    public static bool IsColorShape(this RecordingTransitionKind kind)
    {
        return kind is RecordingTransitionKind.ColorStripes
          or RecordingTransitionKind.ColorCircles
          or RecordingTransitionKind.ColorDiamond
          or RecordingTransitionKind.ColorCross;
    }

    public static string IntensityLabel(RecordingTransitionKind kind)
    {
        // Blinds shows the intensity value under a different label, and the blinds preset stores
        // 40 there; every other kind, including ones that fail UsesIntensity, gets the generic
        // label.
        return kind == RecordingTransitionKind.Blinds
            ? "Stripes"
            : "Intensity %";
    }

    public static string DisplayName(RecordingTransitionKind kind)
    {
        // The discard arm names FeatheredWipe and any kind not listed, so a new kind without its
        // own arm shows as "Feathered wipe".
        return kind switch
        {
            RecordingTransitionKind.Crossfade => "Crossfade",
            RecordingTransitionKind.Push => "Push",
            RecordingTransitionKind.DipToColor => "Dip to color",
            RecordingTransitionKind.Zoom => "Zoom",
            RecordingTransitionKind.WhipPan => "Whip pan",
            RecordingTransitionKind.Blur => "Blur",
            RecordingTransitionKind.LightLeak => "Light leak",
            RecordingTransitionKind.MaskReveal => "Iris",
            RecordingTransitionKind.Slide => "Slide",
            RecordingTransitionKind.Split => "Split",
            RecordingTransitionKind.Blinds => "Blinds",
            RecordingTransitionKind.ColorStripes => "Color stripes",
            RecordingTransitionKind.ColorCircles => "Color circles",
            RecordingTransitionKind.ColorDiamond => "Color diamond",
            RecordingTransitionKind.ColorCross => "Color cross",
            RecordingTransitionKind.LensWarp => "Lens",
            RecordingTransitionKind.ZoomOut => "Zoom out",
            RecordingTransitionKind.SpinZoom => "Spin zoom",
            RecordingTransitionKind.ColorMatch => "Color match",
            _ => "Feathered wipe",
        };
    }
}
