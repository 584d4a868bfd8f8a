namespace GaldaVio.Core;

/// <summary>
/// The outcome of the startup recovery sweep. A constant value, never a thrown exception:
/// recovery is best effort and must not be able to break app start-up.
/// </summary>
internal sealed record RecordingRecoveryResult(
    bool JournalFound,
    RecordingRecoveryOutcome Outcome,
    string? OutputPath = null,
    string? OutputFileName = null,
    long PartialBytes = 0,
    bool JournalCleared = false,
    bool PartialRemoved = false,
    string? DetailCode = null)
{
    /// <summary>Nothing was found; there is no journal left to clear.</summary>
    public static RecordingRecoveryResult None { get; } = new(false, RecordingRecoveryOutcome.None, JournalCleared: true);
}
