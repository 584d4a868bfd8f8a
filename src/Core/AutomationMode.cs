namespace GaldaVio.Core;

/// <summary>
/// How an agent's requests that change something (recording or stopping a recording) are treated.
/// Reading state and restoring history are always allowed. The policy governs change; it never
/// blocks the user — whenever an automation request holds ready content the user is offered the
/// choice regardless of the policy, and the operation's own fences (single-flight, idle-only)
/// always stand.
/// </summary>
internal enum AutomationMode
{
    /// <summary>Requests that would change something are refused. The out-of-the-box state.</summary>
    Off,
    /// <summary>Each request asks the user first, over the Desktop; denial cancels.</summary>
    Ask,
    /// <summary>Requests run without asking. A deliberate choice by the person at the machine.</summary>
    Trusted
}
