using GaldaVio.Core;
namespace GaldaVio.Windows;

/// <summary>Per-container export limits and file extensions. Stacked alpha H.264 is capped
/// at 1440p and 60 fps.</summary>
internal static class RecordingExportContainers
{
    public const RecordingResolutionPreset StackedMaximumResolution =
        RecordingResolutionPreset.Max1440p;
    public const int StackedMaximumFrameRate = 60;

    public static string Extension(RecordingExportContainer container) => container switch
    {
        RecordingExportContainer.WebmAlpha or RecordingExportContainer.Webm => ".webm",
        RecordingExportContainer.Gif => ".gif",
        RecordingExportContainer.MovAlpha => ".mov",
        _ => ".mp4",
    };

    /// <summary>
    /// Only Mp4Av1 encodes AV1; every other container, GIF included, is reported as H.264.
    /// </summary>
    public static RecordingVideoCodec VideoCodec(RecordingExportContainer container) =>
        container == RecordingExportContainer.Mp4Av1
            ? RecordingVideoCodec.Av1
            : RecordingVideoCodec.H264;

    /// <summary>
    /// The codec string only upgrades plain Mp4, compared trimmed and case-insensitively. Any other
    /// container ignores it.
    /// </summary>
    public static RecordingExportContainer WithCodec(RecordingExportContainer container,
        string? codec) =>
        container == RecordingExportContainer.Mp4 &&
        string.Equals(codec?.Trim(), "av1", StringComparison.OrdinalIgnoreCase)
            ? RecordingExportContainer.Mp4Av1
            : container;

    public static bool HasAlpha(RecordingExportContainer container) =>
        container is RecordingExportContainer.WebmAlpha or RecordingExportContainer.StackedAlphaMp4
            or RecordingExportContainer.MovAlpha;

    public static bool IsSilent(RecordingExportContainer container) =>
        container == RecordingExportContainer.Gif;

    /// <summary>The stacked-alpha writer has a resolution cap, so a requested ceiling above
    /// it saves at the cap.</summary>
    public static RecordingResolutionPreset EffectiveResolution(
        RecordingExportContainer container, RecordingResolutionPreset requested) =>
        container == RecordingExportContainer.StackedAlphaMp4 &&
        (int)requested <= (int)StackedMaximumResolution
            ? StackedMaximumResolution
            : requested;

    /// <summary>Project-aware form: a scene-sized project is resolved from its source
    /// dimensions before the stacked cap applies.</summary>
    public static RecordingResolutionPreset EffectiveResolution(
        RecordingExportContainer container, RecordingEditState state) =>
        EffectiveResolution(container, state.OutputResolution,
            state.Source.Width, state.Source.Height, state.ExportsAtSceneSize);

    /// <summary>Form for callers that hold source dimensions rather than an edit state.</summary>
    public static RecordingResolutionPreset EffectiveResolution(
        RecordingExportContainer container, RecordingResolutionPreset requested,
        int sourceWidth, int sourceHeight, bool sceneSized) =>
        EffectiveResolution(container,
            sceneSized
                ? RecordingEditFrameResizer.SceneResolution(sourceWidth, sourceHeight, requested)
                : requested);

    /// <summary>Top export frame rate per container; stacked alpha is capped.</summary>
    public static int EffectiveFrameRate(RecordingExportContainer container, int requested) =>
        container == RecordingExportContainer.StackedAlphaMp4
            ? Math.Min(requested, StackedMaximumFrameRate)
            : requested;

    /// <summary>Whether a save can carry alpha: a transparent stage or a transparent active
    /// intro card.</summary>
    public static bool ProjectHasAlpha(RecordingEditState state)
    {
        // An intro with no resolvable background counts as opaque.
        var cardHasAlpha = state.ActiveIntro?.ResolveRenderBackground() is { IsOpaque: false };
        return !state.StageBackground.IsOpaque || cardHasAlpha;
    }
}
