namespace GaldaVio.Core;

/// <summary>The result of a licence call: what happened, the licence when it passed, and a message to show.</summary>
internal sealed record LicenseCheck(LicenseCheckOutcome Outcome, StoredLicense? License, string Message);
