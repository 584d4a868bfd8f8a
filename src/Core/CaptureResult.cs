/*
 * Carries a capture outcome as a kind and message, with optional frame, artifact, clipboard flag,
 * detail code, action and render graph. Succeeded fills every success field and derives the
 * message from the action. Failure sets only kind, message and detail code, and leaves the rest at
 * their defaults.
 */
using GaldaVio.Core;

namespace GaldaVio.Core;

internal sealed record CaptureResult(
    CaptureResultKind Kind,
    string Message,
    AcquiredFrame? Frame = null,
    ArtifactFile? Artifact = null,
    bool ClipboardPublished = false,
    string? DetailCode = null,
    PostCaptureAction? DeliveryAction = null,
    EnhancedRenderGraph? RenderGraph = null)
{
    public static CaptureResult Succeeded(
        AcquiredFrame frame,
        ArtifactFile artifact,
        PostCaptureAction action,
        bool clipboardPublished,
        EnhancedRenderGraph renderGraph)
    {
        // Pin, Annotate and Save get fixed messages whatever the clipboard flag is. Any other
        // action reports a busy clipboard when clipboardPublished is false, and a successful copy
        // otherwise.
        string message = action switch
        {
            PostCaptureAction.Pin => "The captured Artifact is ready to pin.",
            PostCaptureAction.Annotate => "The captured Artifact is ready to annotate.",
            PostCaptureAction.Save => "The image was saved.",
            _ when !clipboardPublished => "The Artifact was created, but Windows reported a busy clipboard.",
            _ => "The image was copied to the clipboard.",
        };
        return new(
            CaptureResultKind.Success,
            message,
            frame,
            artifact,
            clipboardPublished,
            DeliveryAction: action,
            RenderGraph: renderGraph);
    }

    public static CaptureResult Failure(
        CaptureResultKind kind,
        string message,
        string? detailCode = null) => new(kind, message, DetailCode: detailCode);
}
