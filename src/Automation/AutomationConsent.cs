namespace GaldaVio.Automation;

/// <summary>The answer given to an automation request that asks the user first.</summary>
internal enum AutomationConsent { Deny, Allow, Always, NoAnswer }
