using Velopack;

namespace GaldaVio.App;

/// <summary>What a check of the update feed found; Version and Update are set when one is available.</summary>
internal sealed record AppUpdateCheckResult(
    AppUpdateCheckKind Kind,
    string Message,
    string? Version = null,
    UpdateInfo? Update = null);
