namespace GaldaVio.Core;

/// <summary>
/// Outcome of a capture, recording or delivery step. Callers name the same outcome in several
/// ways (Success, Succeeded, Captured, Ok, Completed), so those names share one value and compare
/// equal.
/// </summary>
internal enum CaptureResultKind
{
    Success = 0,
    Succeeded = Success,
    Captured = Success,
    Ok = Success,
    Completed = Success,
    Cancelled,
    CancelledByUser = Cancelled,
    Failed,
    CaptureFailed,
    CaptureCallFailed,
    InternalError,
    AdapterFailure,
    PlatformFailure,
    Unavailable,
    TransientlyUnavailable,
    DeviceUnavailable,
    NoFrameAvailable,
    Blank,
    CorruptFrame,
    ProtectedContent,
    PermissionDenied,
    UnauthorizedOrAccessDenied = PermissionDenied,
    PermissionRequired,
    PolicyBlocked,
    Unsupported,
    UnsupportedPlatform,
    UnsupportedSource,
    UnsupportedDisplayState,
    PointerNotInContent,
    ResourceLimit,
    DeliveryFailed,
    DeliveryFailure = DeliveryFailed,
    DestinationUnavailable,
    RecordingConnectionFailed,
    RecordingEncodingFailed,
    RecordingFormatUnsupported
}
