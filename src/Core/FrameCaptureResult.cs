/*
 * Capture outcome: a kind, an optional frame and a reason code.
 */
namespace GaldaVio.Core;

internal sealed record FrameCaptureResult(CaptureResultKind Kind, BgraFrame? Frame, string ReasonCode);
