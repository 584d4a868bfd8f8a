using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GaldaVio.Core;

/// <summary>
/// Licensing VALUES shared by the app: the Polar organization, the two benefit identifiers that may
/// unlock the app — an active-subscription benefit and a one-time purchase benefit — the build date,
/// and a per-machine fingerprint.
/// </summary>
internal static class Licensing
{
    public const string OrganizationId = "POLAR_ORGANIZATION_ID";
    public const string SubscriptionBenefitId = "POLAR_SUBSCRIPTION_BENEFIT_ID";
    /// <summary>Perpetual (one-time) entitlement.</summary>
    public const string OneTimeBenefitId = "POLAR_ONE_TIME_BENEFIT_ID";

    public const string PricingUrl = "https://vendor.example/pricing/";
    public const string PortalUrl = "https://polar.sh/tellarex/portal";

    public const int OneTimeUpdateYears = 2;

    /// <summary>Licensing is in force in every build: the terms and licence gates run at every start.</summary>
    public static bool Enabled => true;

    public static bool IsKnownBenefit(string benefitId) =>
        benefitId == SubscriptionBenefitId || benefitId == OneTimeBenefitId;

    /// <summary>This build's <c>GaldaVioBuildDate</c> assembly metadata, or null when absent or unreadable.</summary>
    public static DateTimeOffset? BuildDate { get; } = ReadBuildDate();

    private static DateTimeOffset? ReadBuildDate()
    {
        // A missing attribute passes null, which TryParse rejects, giving a null BuildDate; a
        // value without an offset is read as UTC.
        if (!DateTimeOffset.TryParse(
                typeof(Licensing).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(attribute => attribute.Key == "GaldaVioBuildDate")?.Value,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            return null;
        return date;
    }

    /// <summary>
    /// How often a stored licence is re-checked; OfflineGrace is how long it keeps working when the
    /// check cannot be reached.
    /// </summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    /// <summary>Polar keys are pasted from email; whitespace and case are not meaningful.</summary>
    public static string NormalizeKey(string? key) =>
        new string((key ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// A stable per-machine value for a Polar <c>label</c> (machine activations). Deliberately not
    /// hardware-ID-grade: it keeps activation counts per machine coherent.
    /// </summary>
    public static string MachineFingerprint { get; } = ComputeMachineFingerprint();

    private static string ComputeMachineFingerprint()
    {
        // A failed read must degrade to the machine name, never throw: this value is a static
        // initializer, and one failure would leave the type permanently unusable.
        string? guid = null;
        try
        {
            // The 64-bit view is opened explicitly, so a 32-bit process reads the same value
            // instead of a redirected one.
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypto = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = crypto?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException
                                  or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            // Fall through to the machine name.
        }
        guid ??= Environment.MachineName;
        // The fixed prefix keeps this hash from matching a plain hash of the same machine value;
        // only the first 16 bytes are kept, giving 32 lowercase hex characters.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("GaldaVioPro|" + guid));
        return Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }
}
