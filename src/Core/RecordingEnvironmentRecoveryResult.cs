/*
 * Reports the flags and optional detail code from environment recovery.
 */
namespace GaldaVio.Core;

internal sealed record RecordingEnvironmentRecoveryResult(
    bool MarkerFound,
    bool DesktopIconsRestored,
    bool MarkerCleared,
    string? DetailCode = null);
