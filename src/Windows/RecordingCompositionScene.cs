/*
 * Enums for composing recording frames: scene kinds, named scratch surfaces, and a choice between
 * preview and final quality.
 */
namespace GaldaVio.Windows;

internal enum RecordingCompositionSceneKind
{
    Intro,
    PrimaryVideoEntrance,
    RetainedVideo,
    Gap
}

/// <summary>
/// Five members have an Auxiliary twin: source motion, camera, presentation, background and camera
/// gap.
/// </summary>
internal enum RecordingCompositionScratchKind
{
    SourceMotion,
    Camera,
    Presentation,
    AuxiliarySourceMotion,
    AuxiliaryCamera,
    AuxiliaryPresentation,
    Background,
    AuxiliaryBackground,
    Intro,
    Transition,
    SecondaryTransition,
    SemanticPresentation,
    ResizedOutput,
    AuthoredPreRoll,
    AuthoredOutgoing,
    PostProcessing,
    Tilt3D,
    Webcam,
    CameraGap,
    AuxiliaryCameraGap
}

internal enum RecordingRenderQualityPolicy
{
    ResponsivePreview,
    FinalQuality
}
