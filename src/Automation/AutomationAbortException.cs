namespace GaldaVio.Automation;

/// <summary>
/// A refusal that stops an automation request: Code is the machine-readable reason the reply
/// carries, and Drove says whether the mouse or keyboard had already been used when it stopped,
/// so a retry is not attempted on a window that was changed.
/// </summary>
internal sealed class AutomationAbortException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;

    public bool Drove { get; init; }
}
