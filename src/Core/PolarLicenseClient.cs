using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaVio.Core;

/// <summary>
/// The licence check's two HTTP calls against Polar's public customer-portal endpoints:
/// activate a key against this device, then revalidate the activation. Both calls carry
/// the public organization id and no secret, so nothing in the app can issue or forge a
/// key — a modified binary cannot grant itself a licence.
/// </summary>
internal sealed partial class PolarLicenseClient : IDisposable
{
    private const string ApiBase = "https://api.polar.sh/v1/customer-portal/license-keys/";
    private const string UnreachableMessage =
        "GaldaVio Pro couldn't reach its licence server. Check your internet connection and try again.";

    /// <summary>
    /// The trailing slash on ApiBase matters: a relative path like "activate" resolves under
    /// license-keys/ only because the base ends in '/'.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(ApiBase),
        Timeout = TimeSpan.FromSeconds(12),
    };

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Spends one of the key's three device seats on this PC, then confirms the key unlocks
    /// this product. A key that is no longer active comes back as <see cref="LicenseCheckOutcome.Rejected"/>
    /// (Polar explains why in its 403 detail — an ended subscription or removed company seat);
    /// only a key already active on its three PCs is <see cref="LicenseCheckOutcome.LimitReached"/>,
    /// the one failure the customer can fix themselves.
    /// </summary>
    public async Task<LicenseCheck> ActivateAsync(string key, CancellationToken cancellationToken)
    {
        // Normalising first means a key that is only whitespace or separators is rejected locally
        // without a network call.
        key = Licensing.NormalizeKey(key);
        if (key.Length == 0)
            return new LicenseCheck(LicenseCheckOutcome.Rejected, null, "Enter your licence key.");

        try
        {
            // The label and condition use the machine name, while the meta carries the
            // fingerprint, so the activation records which PC took the seat.
            using var response = await _http.PostAsJsonAsync("activate", new
            {
                key,
                organization_id = "<polar-organization-id>",
                label = Environment.MachineName,
                meta = new { machine = Licensing.MachineFingerprint },
                conditions = new { machine_name = Environment.MachineName },
            }, cancellationToken).ConfigureAwait(false);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK or HttpStatusCode.Created:
                    var activation = await response.Content.ReadFromJsonAsync<ActivationResponse>(
                        cancellationToken).ConfigureAwait(false);
                    // Activation alone does not prove the key covers this product, so the new
                    // activation id is validated before any licence is returned. A success without
                    // an id counts as "can't tell".
                    return activation?.Id is { Length: > 0 }
                        ? await ValidateAsync(key, activation.Id, cancellationToken).ConfigureAwait(false)
                        : Unreachable();

                case HttpStatusCode.Forbidden:
                    // Two distinct 403s: the key no longer unlocks this product (ended subscription,
                    // removed company seat) vs. all three device seats already in use. Only the
                    // latter is fixable by the customer themselves.
                    var detail = await ReadDetailAsync(response, cancellationToken).ConfigureAwait(false);
                    // Only a detail containing "no longer active" counts as rejected; any other
                    // 403 text, or an unreadable body, is taken to mean all three seats are in
                    // use.
                    return detail is not null
                        && detail.Contains("no longer active", StringComparison.OrdinalIgnoreCase)
                        ? new LicenseCheck(LicenseCheckOutcome.Rejected, null,
                            "This key is no longer active. If your company gave it to you, ask "
                            + "whoever manages your seats.")
                        : new LicenseCheck(LicenseCheckOutcome.LimitReached, null,
                            "This key is already active on " +
                            "3 PCs. Free one up in your GaldaVio Pro account (Manage PCs), then try again.");

                // Polar answers an unknown key with 404, and a malformed one with 422; both mean
                // the key itself is wrong.
                case HttpStatusCode.NotFound or HttpStatusCode.UnprocessableEntity:
                    return new LicenseCheck(LicenseCheckOutcome.Rejected, null,
                        "That key wasn't recognised. Check it against the email it came in; it starts with SAP-.");

                default:
                    // Server errors and unexpected codes are not treated as a verdict on the key,
                    // so the caller can fall back on offline grace.
                    return Unreachable();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Cancellation through the caller's token also ends up here as Unreachable, not as an
            // exception.
            return Unreachable();
        }
    }

    /// <summary>"Can't tell" — connectivity, a timeout, or a server error: the caller decides.</summary>
    private static LicenseCheck Unreachable() =>
        new(LicenseCheckOutcome.Unreachable, null, UnreachableMessage);

    /// <summary>A key that reached Polar but no longer unlocks this app — not a thing a retry fixes.</summary>
    private static LicenseCheck NoLongerActive() =>
        new(LicenseCheckOutcome.Rejected, null,
            "Your licence is no longer active on this PC: the subscription ended, the PC was freed, "
            + "or your company removed your seat. Enter a key, or ask whoever manages your seats.");

    /// <summary>Polar's 403 body is <c>{"detail": "..."}</c>; callers branch on the detail text.</summary>
    private static async Task<string?> ReadDetailAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // A body that is not JSON, or has an unsupported content type, gives null, and the
            // caller then treats the 403 as the seat limit.
            return (await response.Content.ReadFromJsonAsync<ErrorResponse>(
                cancellationToken).ConfigureAwait(false))?.Detail;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private sealed record ErrorResponse([property: JsonPropertyName("detail")] string? Detail);

    private sealed record ActivationResponse([property: JsonPropertyName("id")] string? Id);

    /// <summary>
    /// The parts of the validate response that matter: the licence status, benefit and creation date.
    /// </summary>
    private sealed record ValidatedKey(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("benefit_id")] string? BenefitId,
        [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);
}
