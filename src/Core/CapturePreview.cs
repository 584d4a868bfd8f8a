/*
 * Bundles an acquired frame with its delivery action and render graph.
 */
using GaldaVio.Core;

namespace GaldaVio.Core;

internal sealed record CapturePreview(
    AcquiredFrame Frame,
    PostCaptureAction DeliveryAction,
    EnhancedRenderGraph RenderGraph);
