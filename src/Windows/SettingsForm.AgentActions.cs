/*
 * Runs the automation actions of the settings form: clearing the always-allowed app lists, showing
 * and changing each agent app's connection, copying a setup snippet, saving a skill zip and
 * opening the automation log folder. Inspection, connect/remove and log opening run through
 * Task.Run tied to _lifetime.Token, then update controls only if the form is not disposed. A
 * shared _agentBusy flag lets one connect or remove run at a time and keeps the row buttons
 * disabled meanwhile. RunAgentAction ends by calling RefreshAgentApps, which rebuilds every row
 * and can show the action's result on one row. Expected failures go to UiWorkJournal and, for user
 * actions, into status text.
 */
using System.Runtime.InteropServices;
using GaldaVio.Automation;
using GaldaVio.Core;

namespace GaldaVio.Windows;
internal sealed partial class SettingsForm : ModernChromeForm, IMessageFilter
{
    /// <summary>
    /// Clears both lists in one Mutate call, then disables the forget button because nothing is
    /// left to forget, and queues an autosave so the change is kept.
    /// </summary>
    private void ForgetAlwaysAllowedApps()
    {
        SettingsGate.Mutate(_existingSettings, settings =>
        {
            settings.AutomationAlwaysAllowed.Clear();
            settings.AutomationAlwaysAllowedDrive.Clear();
        });
        _automationAllowedStatus.Text = DescribeAlwaysAllowed();
        _automationForget.Enabled = false;
        QueueAutosave();
    }
    /// <summary>
    /// When noteFor and note are both given, that row shows note instead of its computed status;
    /// every other row gets its computed status.
    /// </summary>
    private async void RefreshAgentApps(AgentClientKind? noteFor = null, string? note = null)
    {
        try
        {
            var states = await Task.Run(
                () => AgentApps.ToDictionary(app => app.Kind, app => AgentClients.Inspect(app.Kind)),
                _lifetime.Token);
            // The form may have closed during the await, and touching disposed controls would
            // throw.
            if (IsDisposed)
            {
                return;
            }
            foreach (var (kind, label) in AgentApps)
            {
                var state = states[kind];
                var row = _agentRows[kind];
                var status = AgentStatusText(state, label);
                // For example, after a failed connect, RunAgentAction passes "Couldn't connect: …"
                // here, so that row keeps the message until the next refresh.
                row.Status.Text = kind == noteFor && note is not null ? note : status;
                row.Connect.Text = state.Connected ? "Reconnect" : "Connect";
                row.Connect.Enabled = !_agentBusy && state.Installed;
                // Remove is offered only when something of this app's setup exists to remove, and
                // never while an action runs.
                row.Remove.Enabled = !_agentBusy && (state.Connected || state.ConnectedElsewhere || state.SkillInstalled);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UiWorkJournal.Report("automation-agent-inspect", ex);
        }
    }
    /// <summary>
    /// Patterns are tried in order, so a connected app never reaches the not-installed case;
    /// Connected without SkillInstalled gives "Connected."
    /// </summary>
    private static string AgentStatusText(AgentClientState state, string label) => state switch
    {
        { Connected: true, SkillInstalled: true } => "Connected, with the GaldaVio skill.",
        { Connected: true } => "Connected.",
        { ConnectedElsewhere: true } => "Connected to another copy of GaldaVio Pro. Connect points it at this one.",
        { Installed: false } => label + " was not found on this PC.",
        _ => "Not connected.",
    };
    private async void RunAgentAction(AgentClientKind kind, string label, bool remove)
    {
        // A second click while an action runs is ignored, keeping actions one at a time.
        if (_agentBusy)
        {
            return;
        }
        _agentBusy = true;
        foreach (var row in _agentRows.Values)
        {
            row.Connect.Enabled = false;
            row.Remove.Enabled = false;
        }
        _agentRows[kind].Status.Text = remove ? "Removing GaldaVio Pro from " + label + "…" : "Connecting " + label + "…";
        string result;
        try
        {
            result = await Task.Run(() => remove ? AgentClients.Remove(kind) : AgentClients.Connect(kind), _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            // On cancellation no refresh happens; the finally block still clears _agentBusy.
            return;
        }
        catch (Exception ex) when (ex is AgentClientException or IOException or UnauthorizedAccessException)
        {
            UiWorkJournal.Report("automation-agent-" + (remove ? "remove" : "connect"), ex);
            result = (remove ? "Couldn't remove it: " : "Couldn't connect: ") + ex.Message;
        }
        finally
        {
            // Cleared on every path before RefreshAgentApps, which would otherwise leave all
            // buttons disabled.
            _agentBusy = false;
        }
        if (IsDisposed)
        {
            return;
        }
        // Re-inspects all apps so each row's buttons match the new state, with result shown on
        // this row.
        RefreshAgentApps(kind, result);
    }
    private void CopyAgentSetup()
    {
        try
        {
            Clipboard.SetText(AgentClients.ConfigSnippet());
            _automationToolsStatus.Text = "Setup copied. Paste it into the app's MCP server settings (its mcpServers list).";
        }
        catch (ExternalException)
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened, so
            // the user is asked to retry.
            _automationToolsStatus.Text = "The clipboard is busy. Try Copy setup again.";
        }
    }
    private void SaveAgentSkill()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save the GaldaVio skill",
            FileName = "galdavio-pro-skill.zip",
            Filter = "Skill (*.zip)|*.zip",
            DefaultExt = "zip",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // A cancelled dialog leaves the status text unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            AgentClients.SaveSkillZip(dialog.FileName);
            _automationToolsStatus.Text = "Skill saved as " + Path.GetFileName(dialog.FileName) + ". Upload it in Claude's skill settings.";
        }
        catch (Exception ex) when (ex is AgentClientException or IOException or UnauthorizedAccessException)
        {
            UiWorkJournal.Report("automation-skill-save", ex);
            _automationToolsStatus.Text = "The skill could not be saved: " + ex.Message;
        }
    }
    private async void OpenAutomationLog()
    {
        try
        {
            await Task.Run(() =>
            {
                var directory = new AppPaths().DiagnosticsDirectory;
                Directory.CreateDirectory(directory);
                var logFile = Path.Combine(directory, "automation.jsonl");
                var info = new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe" };
                // With a log file, Explorer opens the folder with that file selected; otherwise it
                // opens the folder, which CreateDirectory has ensured exists.
                info.Arguments = File.Exists(logFile) ? "/select,\"" + logFile + "\"" : "\"" + directory + "\"";
                info.UseShellExecute = true;
                using var opened = System.Diagnostics.Process.Start(info);
            }, _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            UiWorkJournal.Report("automation-log-open", ex);
        }
    }
}
