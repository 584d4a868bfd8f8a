using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace GaldaVio.Core;

/// <summary>
/// What Microsoft Store says the current user is allowed to do. Never the full
/// license object, only what the app actually needs: do they have it, until
/// when is the trial valid, and when did we last ask the store.
/// </summary>
internal sealed record StoreLicenseState(
    StoreAccess Access,
    DateTimeOffset? TrialEnds,
    DateTimeOffset CheckedAt)
{
    /// <summary>
    /// MinValue as CheckedAt marks a state that never came from the store.
    /// </summary>
    public static StoreLicenseState NotLicensed { get; } = new(StoreAccess.None, null, DateTimeOffset.MinValue);

    /// <summary>
    /// Null means there is nothing to show, which covers no license and a trial without an end
    /// date.
    /// </summary>
    public string? Label => Access switch
    {
        StoreAccess.Trial when TrialEnds is { } end => TrialText.Label(end - DateTimeOffset.UtcNow),
        StoreAccess.Purchased => "Licensed — Microsoft Store",
        _ => null,
    };
}

/// <summary>
/// The one sentence the whole app uses for how much trial is left.
/// "Less than a day" deliberately never says "0 days".
/// </summary>
internal static class TrialText
{
    public static string Label(TimeSpan remaining)
    {
        // Rounding up means 1.2 days shows as 2, so a partial day still counts as a day left.
        var days = (int)Math.Ceiling(remaining.TotalDays);
        // Below one full day the count is replaced by text, so "0 days" is never shown.
        return remaining >= TimeSpan.FromDays(1)
            ? $"Free trial — {days} {(days == 1 ? "day" : "days")} left"
            : "Free trial — less than a day left";
    }
}
