using System.Net;
using System.Net.Http.Json;

namespace GaldaVio.Core;

internal sealed partial class PolarLicenseClient
{
    /// <summary>
    /// Revalidates a key's activation on this PC. Only a key Polar reports as granted, for one of
    /// the two benefits that unlock the app, comes back Valid with the licence to store (validated
    /// now); a key Polar no longer grants, or one for another benefit, is Rejected; connectivity,
    /// timeouts and server errors are Unreachable, so the caller can fall back on offline grace.
    /// </summary>
    public async Task<LicenseCheck> ValidateAsync(string key, string activationId, CancellationToken cancellationToken)
    {
        key = Licensing.NormalizeKey(key);
        if (key.Length == 0 || string.IsNullOrWhiteSpace(activationId))
            return NoLongerActive();

        try
        {
            using var response = await _http.PostAsJsonAsync("validate", new
            {
                key,
                organization_id = Licensing.OrganizationId,
                activation_id = activationId,
                conditions = new { machine_name = Environment.MachineName },
            }, cancellationToken).ConfigureAwait(false);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var validated = await response.Content.ReadFromJsonAsync<ValidatedKey>(
                        cancellationToken).ConfigureAwait(false);
                    if (validated is null)
                        return Unreachable();
                    if (!string.Equals(validated.Status, "granted", StringComparison.OrdinalIgnoreCase)
                        || validated.BenefitId is not { Length: > 0 } benefit
                        || !Licensing.IsKnownBenefit(benefit))
                        return NoLongerActive();
                    return new LicenseCheck(LicenseCheckOutcome.Valid,
                        new StoredLicense(key, activationId, benefit, validated.CreatedAt, DateTimeOffset.UtcNow),
                        "Your licence is active on this PC.");

                // An activation Polar doesn't know (freed PC), a key it refuses, or a malformed
                // request all mean this activation no longer unlocks the app.
                case HttpStatusCode.NotFound or HttpStatusCode.Forbidden or HttpStatusCode.UnprocessableEntity:
                    return NoLongerActive();

                default:
                    return Unreachable();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return Unreachable();
        }
    }
}
