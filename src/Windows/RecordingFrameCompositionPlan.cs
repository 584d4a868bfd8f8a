/*
 * Bundles what one frame's composition depends on: quality policy, scene kind, project and
 * optional source timestamps, active clip, optional entrance and exit transitions, and overlay
 * flags. All three types are immutable records.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal readonly record struct RecordingBoundaryTransitionPlan(
    RecordingTransitionEdit Transition,
    RecordingResolvedTransitionBoundary Boundary,
    long Duration100Nanoseconds,
    long Elapsed100Nanoseconds)
{
    /// <summary>
    /// Copy of Transition with its duration replaced by this plan's Duration100Nanoseconds, so the
    /// plan's duration wins over the edit's.
    /// </summary>
    public RecordingTransitionEdit EffectiveTransition
        => Transition with { Duration100Nanoseconds = Duration100Nanoseconds };
}

internal readonly record struct RecordingSemanticPresentationPlan(
    RecordingCursorEditSettings CursorSettings,
    RecordingTimelineBounds? SourceBounds,
    bool RenderCaptions,
    bool RenderCursor,
    bool RenderClicks,
    bool RenderShortcuts)
{
    public bool RenderAeroBubble { get; init; }
    public bool FrontCaptions { get; init; }
    public bool FrontShortcuts { get; init; }
    /// <summary>
    /// Only the caption and shortcut front flags count here.
    /// </summary>
    public bool HasFront => FrontCaptions || FrontShortcuts;
    /// <summary>
    /// Ignores the front flags, so with no render flag set this stays false.
    /// </summary>
    public bool HasAny => RenderCaptions || RenderCursor || RenderClicks || RenderShortcuts || RenderAeroBubble;
}

internal sealed partial record RecordingFrameCompositionPlan(
    RecordingRenderQualityPolicy QualityPolicy,
    RecordingCompositionSceneKind SceneKind,
    long ProjectTimestamp100Nanoseconds,
    long? SourceTimestamp100Nanoseconds,
    RecordingVideoClip? ActiveClip,
    RecordingBoundaryTransitionPlan? EntranceTransition,
    RecordingBoundaryTransitionPlan? ExitTransition,
    RecordingSemanticPresentationPlan SemanticPresentation)
{
    /// <summary>
    /// Initialized from ProjectTimestamp100Nanoseconds at construction; a later with expression
    /// changing that timestamp keeps the old value here.
    /// </summary>
    public long IntroTimestamp100Nanoseconds { get; init; } = ProjectTimestamp100Nanoseconds;
    public bool IsFinalQuality => QualityPolicy == RecordingRenderQualityPolicy.FinalQuality;
    public bool BypassesDevice { get; init; }
}
