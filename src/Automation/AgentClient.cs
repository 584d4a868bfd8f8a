/*
 * Holds an immutable record of four boolean client status flags, plus an exception type that
 * carries only a message.
 */
using System;

namespace GaldaVio.Automation;

internal sealed record AgentClientState(
    bool Installed,
    bool Connected,
    bool ConnectedElsewhere,
    bool SkillInstalled);

internal sealed class AgentClientException(string message) : Exception(message);
