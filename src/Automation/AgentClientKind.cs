namespace GaldaVio.Automation;

/// <summary>The established agent clients whose configuration GaldaVio Pro can register.</summary>
internal enum AgentClientKind { ClaudeDesktop, ClaudeCode, Codex }
