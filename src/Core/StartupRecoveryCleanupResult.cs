namespace GaldaVio.Core;

/// <summary>
/// What the start-up cleanup removed: leftover partial recordings, stale quick-access files and
/// drag-out folders.
/// </summary>
internal sealed record StartupRecoveryCleanupResult(
    int PartialFilesDeleted,
    int QuickAccessFilesDeleted,
    int DragOutDirectoriesDeleted);
