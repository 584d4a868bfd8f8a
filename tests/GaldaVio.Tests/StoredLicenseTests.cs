/*
 * Checks StoredLicense.WithinOfflineGrace around a fixed validation time. Up to
 * Licensing.OfflineGrace after validation passes and one minute more fails. A clock 23 hours
 * behind is accepted, while one two days behind is rejected.
 */
using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests;

public sealed class StoredLicenseTests
{
    /// <summary>
    /// A fixed instant keeps the checks independent of the real clock.
    /// </summary>
    private static readonly DateTimeOffset Validated = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void OfflineGraceLastsTheGraceWindowAndRejectsAClockSetBack()
    {
        var license = new StoredLicense("KEY", "act", Licensing.SubscriptionBenefitId, Validated, Validated);
        Assert.True(license.WithinOfflineGrace(Validated + Licensing.OfflineGrace));
        Assert.False(license.WithinOfflineGrace(Validated + Licensing.OfflineGrace + TimeSpan.FromMinutes(1)));
        Assert.True(license.WithinOfflineGrace(Validated - TimeSpan.FromHours(23)));
        Assert.False(license.WithinOfflineGrace(Validated - TimeSpan.FromDays(2)));
    }
}
