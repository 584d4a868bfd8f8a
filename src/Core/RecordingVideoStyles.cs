/*
 * Defines the built-in video styles and applies a chosen one to a recording's edit state. A
 * definition names a transition recipe and a font; Resolve turns it into a snapshot, failing if
 * the recipe is not found. The applier normalizes that snapshot, stores it on the state, and then
 * restyles the intro, the captions or the transitions, depending on the scope flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaVio.Core;

internal sealed record RecordingVideoStyleDefinition(
    string Id,
    string Name,
    string ContentFontFamily,
    uint AccentColorBgra,
    uint BackgroundColorBgra,
    string TitleTreatment,
    RecordingPresentationAnimation TitleAnimation,
    RecordingCaptionTreatment CaptionTreatment,
    RecordingPresentationAnimation CaptionAnimation,
    string PreferredTransitionRecipeId)
{
    /// <summary>
    /// Resolves the recipe first, so an unknown recipe id throws before any font work. The resolver
    /// receives the font name after NormalizeFontFamilyName; if it returns null, the requested name
    /// is kept.
    /// </summary>
    public RecordingVideoStyleSnapshot Resolve(Func<string, string?>? resolveFontFamily = null)
    {
        var recipe = RecordingTransitionRecipes.FindById(PreferredTransitionRecipeId)
            ?? throw new InvalidOperationException($"Video style '{Name}' references a missing transition recipe.");
        var requestedFont = RecordingIntroScene.NormalizeFontFamilyName(ContentFontFamily);
        var resolvedFont = resolveFontFamily is not null
            ? resolveFontFamily(requestedFont) ?? requestedFont
            : requestedFont;
        return new RecordingVideoStyleSnapshot(Id, Name, resolvedFont, AccentColorBgra, BackgroundColorBgra,
            TitleTreatment, TitleAnimation, CaptionTreatment, CaptionAnimation,
            RecordingVideoStyleTransitionSnapshot.FromRecipe(recipe)).Normalize();
    }
}

internal static class RecordingVideoStyles
{
    /// <summary>
    /// Colors are BGRA with alpha in the top byte, so every built-in accent and background is fully
    /// opaque.
    /// </summary>
    private static readonly RecordingVideoStyleDefinition[] Definitions =
    [
        new("editorial-warm", "Editorial Warm", "Inter", 0xFFFF8A3Du, 0xFF111318u, "word-glide",
            RecordingPresentationAnimation.FadeRise, RecordingCaptionTreatment.AccentRule,
            RecordingPresentationAnimation.FadeRise, "essential-clean-dissolve"),
        new("clean-indigo", "Clean Indigo", "Inter", 0xFF6F8CFFu, 0xFF10131Au, "soft-focus",
            RecordingPresentationAnimation.Fade, RecordingCaptionTreatment.Minimal,
            RecordingPresentationAnimation.FadeRise, "essential-soft-wipe"),
        new("soft-depth", "Soft Depth", "Inter", 0xFF5B8CFFu, 0xFF161824u, "light-rays",
            RecordingPresentationAnimation.ScaleFade, RecordingCaptionTreatment.SoftPanel,
            RecordingPresentationAnimation.FadeRise, "essential-gentle-push")
    ];

    /// <summary>
    /// Exposes the backing array directly as a read-only list, in declaration order.
    /// </summary>
    public static IReadOnlyList<RecordingVideoStyleDefinition> Gallery => Definitions;

    /// <summary>
    /// Returns null for null, empty or whitespace ids and for ids with no match. Matching is
    /// ordinal, so "Editorial-Warm" does not find "editorial-warm".
    /// </summary>
    public static RecordingVideoStyleDefinition? FindById(string? id)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : Definitions.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
}

internal static class RecordingVideoStyleApplier
{
    /// <summary>
    /// The style is normalized once and stored on the state before any parts are restyled, so the
    /// stored style is the same one the restyled parts use. Each part is skipped when its flag is
    /// absent or when the state has nothing of that kind (no intro, or no captions or transitions).
    /// </summary>
    public static RecordingEditState Apply(RecordingEditState state, RecordingVideoStyleSnapshot style,
        RecordingVideoStyleApplyScope scope)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(style);
        var normalizedStyle = style.Normalize();
        var next = state.WithVideoStyle(normalizedStyle);
        if (scope.HasFlag(RecordingVideoStyleApplyScope.Intro) && next.Intro is { } intro)
            next = next.WithIntro(ApplyIntroAppearance(intro, normalizedStyle));
        if (scope.HasFlag(RecordingVideoStyleApplyScope.Captions) && next.Captions.Count > 0)
        {
            next = next.WithCaptions(next.Captions.Select(caption =>
                    ApplyCaptionAppearance(caption, normalizedStyle))
                .ToArray());
        }
        if (scope.HasFlag(RecordingVideoStyleApplyScope.Transitions) && next.Transitions.Count > 0)
        {
            next = next.WithTransitions(next.Transitions.Select(transition =>
                    ApplyTransitionAppearance(transition, normalizedStyle.PreferredTransition))
                .ToArray());
        }
        return next;
    }

    /// <summary>
    /// Both colors are forced fully opaque and any custom Background is cleared, so the intro shows
    /// the style's solid color. The title treatment becomes the intro's StyleId.
    /// </summary>
    public static RecordingIntroScene ApplyIntroAppearance(RecordingIntroScene intro,
        RecordingVideoStyleSnapshot style)
    {
        ArgumentNullException.ThrowIfNull(intro);
        var normalized = style.Normalize();
        return (intro with
        {
            FontFamily = normalized.ContentFontFamily,
            BackgroundColorBgra = WithAlpha(normalized.BackgroundColorBgra, 0xFF),
            BackgroundSource = "style",
            Background = null,
            AccentColorBgra = WithAlpha(normalized.AccentColorBgra, 0xFF),
            StyleId = normalized.TitleTreatment,
            Animation = normalized.TitleAnimation
        }).Normalize();
    }

    public static RecordingCaptionEdit ApplyCaptionAppearance(RecordingCaptionEdit caption,
        RecordingVideoStyleSnapshot style)
    {
        ArgumentNullException.ThrowIfNull(caption);
        var normalized = style.Normalize();
        // Keeps the caption's own background transparency but takes the style's color. For
        // example, an existing 0x80000000 combined with the style's 0xFF111318 gives 0x80111318.
        var existingAlpha = (byte)((caption.BackgroundColorBgra >> 24) & 0xFF);
        return caption with
        {
            FontFamily = normalized.ContentFontFamily,
            BackgroundColorBgra = WithAlpha(normalized.BackgroundColorBgra, existingAlpha),
            AccentColorBgra = WithAlpha(normalized.AccentColorBgra, 0xFF),
            Treatment = normalized.CaptionTreatment,
            Animation = normalized.CaptionAnimation
        };
    }

    /// <summary>
    /// Overwrites only the visual fields listed below with the normalized preferred transition.
    /// Other properties of the transition keep their values.
    /// </summary>
    public static RecordingTransitionEdit ApplyTransitionAppearance(RecordingTransitionEdit transition,
        RecordingVideoStyleTransitionSnapshot preferredTransition)
    {
        ArgumentNullException.ThrowIfNull(transition);
        var normalized = preferredTransition.Normalize();
        return (transition with
        {
            Kind = normalized.Kind,
            Direction = normalized.Direction,
            FeatherPercent = normalized.FeatherPercent,
            Easing = normalized.Easing,
            IntensityPercent = normalized.IntensityPercent,
            ColorBgra = normalized.ColorBgra,
            ColorMode = normalized.ColorMode,
            Seed = normalized.Seed,
            MotionProfile = normalized.MotionProfile,
            RecipeId = normalized.RecipeId
        }).Normalize();
    }

    /// <summary>
    /// Replaces the top (alpha) byte and keeps the BGR bytes. For example, 0xFF6F8CFF with alpha
    /// 0x80 gives 0x806F8CFF.
    /// </summary>
    private static uint WithAlpha(uint colorBgra, byte alpha)
        => (colorBgra & 0x00FFFFFFu) | ((uint)alpha << 24);
}
