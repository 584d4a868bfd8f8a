/*
 * Decides which rows the transition editor shows, from the transition kind, whether customization
 * is open and whether any transitions exist, and groups the controls of the zoom main page. The
 * plan is computed without touching controls, and its Key folds all eight flags into one integer.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    private sealed partial record Tilt3DVideoRow;

    /// <summary>
    /// Each flag says whether one row is visible, and record-struct equality compares all eight
    /// flags.
    /// </summary>
    private readonly record struct StudioTransitionRowPlan(
        bool HasTransition,
        bool Custom,
        bool Direction,
        bool Intensity,
        bool Feather,
        bool Color,
        bool Focal,
        bool AnyTransitions)
    {
        // Row-set key: one bit per row flag, so two plans that show the
        // same set of rows share the same key.
        public int Key =>
            (HasTransition ? 1 : 0)
            | (Custom ? 2 : 0)
            | (Direction ? 4 : 0)
            | (Intensity ? 8 : 0)
            | (Feather ? 16 : 0)
            | (Color ? 32 : 0)
            | (Focal ? 64 : 0)
            | (AnyTransitions ? 128 : 0);

        /// <summary>
        /// Pure row-plan computation — testable without a UI host. Every
        /// customization row is hidden when customize is closed.
        /// </summary>
        public static StudioTransitionRowPlan For(
            RecordingTransitionKind? kind,
            bool customizeOpen,
            bool anyTransitions)
        {
            var hasTransition = kind is not null;
            // Customization rows need both a transition and an open customize section, so a closed
            // section hides every detail row.
            var custom = hasTransition && customizeOpen;
            // The fallback only gives the trait checks a non-null kind; with no transition, custom
            // is false and every detail flag stays false. For example, a null kind with
            // anyTransitions true gives Key 128.
            var resolved = kind ?? RecordingTransitionKind.Crossfade;
            return new StudioTransitionRowPlan(
                hasTransition,
                custom,
                Direction: custom && RecordingTransitionKindTraits.UsesDirection(resolved),
                Intensity: custom && RecordingTransitionKindTraits.UsesIntensity(resolved),
                Feather:   custom && RecordingTransitionKindTraits.UsesSoftness(resolved),
                Color:     custom && RecordingTransitionKindTraits.UsesColor(resolved),
                Focal:     custom && RecordingTransitionKindTraits.UsesFocal(resolved),
                AnyTransitions: anyTransitions);
        }
    }

    /// <summary>
    /// Holds the amount slider with its caption and value label, the mode and speed chip rows with
    /// their captions, and a footer panel with the More button.
    /// </summary>
    private sealed record StudioZoomMainPage(
        ModernTextLabel AmountCaption,
        ModernSlider Amount,
        ModernTextLabel AmountValue,
        ModernTextLabel ModeCaption,
        ModernChipRow Mode,
        ModernTextLabel SpeedCaption,
        ModernChipRow Speed,
        Panel Footer,
        ModernActionButton More);
}
