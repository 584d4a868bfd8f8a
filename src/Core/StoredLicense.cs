using System;
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// The licence as the app stores it: the key, the device activation it is tied to, and what it
/// unlocked. Enough to revalidate with Polar and to know what may stay unlocked.
/// </summary>
internal sealed record StoredLicense(
    string Key,
    string ActivationId,
    string BenefitId,
    DateTimeOffset GrantedAt,
    DateTimeOffset LastValidated)
{
    /// <summary>One-time purchases come with two years of updates from the purchase date.</summary>
    [JsonIgnore]
    public bool IsOneTime => BenefitId == "<one-time-benefit-id>";

    /// <summary>
    /// The last build date covered by a one-time purchase, or null for any other licence.
    /// A build dated inside it needs no further payment.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? UpdatesUntil => IsOneTime ? GrantedAt.AddYears(2) : null;

    /// <summary>
    /// True when a build dated <paramref name="buildDate"/> is inside this licence's update
    /// entitlement — so it may install for good. An unknown build date passes.
    /// </summary>
    public bool CoversBuild(DateTimeOffset? buildDate) => UpdatesUntil is not { } until
                                                       || buildDate is not { } built
                                                       || built <= until;

    /// <summary>
    /// True when the last validation is recent enough to keep the app unlocked while offline.
    /// A clock set more than a day before the last validation does not count.
    /// </summary>
    public bool WithinOfflineGrace(DateTimeOffset now) =>
        now >= LastValidated - TimeSpan.FromDays(1) && now - LastValidated <= Licensing.OfflineGrace;
}
