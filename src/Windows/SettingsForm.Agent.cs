/*
 * Builds the automation part of the settings window: the AI access mode, the list of apps that are
 * always allowed with a Forget button, one Connect and Remove row per known AI app, buttons to
 * copy a setup snippet or save the skill, and a button that opens the activity log. The allow
 * lists are read from _existingSettings under a lock and copied, so the text built here does not
 * share a list with other threads. Each app row's Connect and Remove buttons start disabled and
 * are stored in _agentRows by app kind. RefreshAgentApps runs once the window is shown and is what
 * brings those rows up to date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GaldaVio.Automation;
using GaldaVio.Core;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsFileDialogResult = System.Windows.Forms.DialogResult;
using WinFormsSaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm
{
    // Sized to the longest line it can show, for the same reason as the speech status: a line
    // that wraps differently must never move the controls below it.
    private const string AgentStatusSizing =
        "Connected to another copy of GaldaVio Pro. Connect points it at this one, and adds the GaldaVio skill.";

    /// <summary>
    /// Assigned in AddAutomationSection; null! means nothing may read them before it runs.
    /// </summary>
    private ModernChoice _automationMode = null!;
    private ModernTextLabel _automationToolsStatus = null!;
    private ModernTextLabel _automationAllowedStatus = null!;
    private ModernActionButton _automationForget = null!;
    private bool _agentBusy;

    private void AddAutomationSection(SettingsRowHost rows, AppSettings settings, ref int y)
    {
        AddSection("Automation", ref y);

        _automationMode = AddChoiceRow(rows, "AI access", ref y);
        // AddOptions selects the saved mode among the three values Ask, Trusted and Off.
        AddOptions(_automationMode, settings.AutomationMode, [
            Option(AutomationMode.Ask, "Ask each session (recommended)"),
            Option(AutomationMode.Trusted, "Trusted · no prompts"),
            Option(AutomationMode.Off, "Off")
        ]);
        AddHelper(
            rows,
            "AI apps can use GaldaVio Pro to take finished screenshots and record demo videos. Ask prompts the first " +
            "time each session reads your screen, and again before one moves your mouse; Always allow on a prompt " +
            "stops asking that app. Trusted skips both for every app; a run of more than 10 captures always asks.",
            ref y, helperLines: 3);
        // The mode has no other side effect here; a change only queues an autosave.
        _automationMode.SelectedIndexChanged += (_, _) => QueueAutosave();

        // Apps trusted for the screen only and for screen, mouse and keyboard. Listed here because
        // once a prompt is answered nothing else tells the user which apps are trusted.
        AddFieldLabel(rows, "Always allowed", y);
        // Forget sits in the field column on the same row as the "Always allowed" label.
        var forget = new ModernActionButton(_theme) { Text = "Forget" };
        forget.Left = FieldLeft - rows.OriginX;
        forget.Top = y;
        forget.Width = FitButtonWidth(forget.Text, 92);
        forget.Height = CompactRowHeight;
        // Named for what it empties, so a screen reader says more than the word alone.
        forget.AccessibleName = "Forget the AI apps that are always allowed";
        _automationForget = forget;
        _automationForget.Click += (_, _) => ForgetAlwaysAllowedApps();
        Controls.Add(_automationForget);
        y += CompactRowHeight + RowGap;
        // The allowed-apps text is computed once here from the current lists.
        _automationAllowedStatus = AddHelper(rows, DescribeAlwaysAllowed(), ref y, helperLines: 2);
        _automationAllowedStatus.AccessibleName = "AI apps that are always allowed";
        // Forget is enabled only when at least one of the two lists has an entry.
        _automationForget.Enabled = HasAlwaysAllowedApps();

        AddGroupHeading(rows, "Connect an AI app", ref y, showRule: true);
        AddHelper(rows, "Connect adds GaldaVio Pro to the app's tools and, where the app reads skills, the GaldaVio skill that teaches it help-desk runs and demo videos.", ref y, false, helperLines: 2);
        // One row per AgentApps entry, each one moving y down past its buttons and status.
        foreach (var (kind, label) in AgentApps)
        {
            AddAgentRow(rows, kind, label, ref y);
        }

        // Other MCP hosts keep the paste snippet.
        AddFieldLabel(rows, "Other apps", y);
        var copy = new ModernActionButton(_theme) { Text = "Copy setup" };
        copy.Left = FieldLeft - rows.OriginX;
        copy.Top = y;
        copy.Width = FitButtonWidth(copy.Text, 112);
        copy.Height = CompactRowHeight;
        copy.AccessibleName = "Copy the MCP server setup for other AI apps";
        copy.Click += (_, _) => CopyAgentSetup();
        Controls.Add(copy);
        var save = new ModernActionButton(_theme) { Text = "Save skill…" };
        save.Width = FitButtonWidth(save.Text, 112);
        // The width is set before Left so that Save lines up one RowGap to the right of Copy
        // setup.
        save.Left = copy.Right + RowGap;
        save.Top = y;
        save.Height = CompactRowHeight;
        save.AccessibleName = "Save the GaldaVio skill as a zip for Claude";
        save.Click += (_, _) => SaveAgentSkill();
        Controls.Add(save);
        y += CompactRowHeight + RowGap;
        _automationToolsStatus = AddHelper(rows, "Copy setup gives the mcpServers entry any MCP app accepts. For Claude Desktop or claude.ai, upload the saved skill .zip in Claude's skill settings.", ref y, helperLines: 2);

        AddGroupHeading(rows, "Activity", ref y, showRule: true);
        AddHelper(rows, "Every request an AI app makes is logged on this PC: when, which app, what it asked for, and the file it wrote.", ref y, false);
        var openLog = new ModernActionButton(_theme) { Text = "Open activity log" };
        // Unlike the other buttons this one starts at RowLeft, the left edge of the row, because
        // there is no field label beside it.
        openLog.Left = RowLeft - rows.OriginX;
        openLog.Top = y;
        openLog.Width = FitButtonWidth(openLog.Text, 156);
        openLog.Height = CompactRowHeight;
        openLog.AccessibleName = "Open the automation activity log";
        openLog.Click += (_, _) => OpenAutomationLog();
        Controls.Add(openLog);
        y += CompactRowHeight + RowGap;

        // The connection check waits until the window is shown.
        Shown += (_, _) => RefreshAgentApps();
    }

    private void AddAgentRow(SettingsRowHost rows, AgentClientKind kind, string label, ref int y)
    {
        AddFieldLabel(rows, label, y);
        var connect = new ModernActionButton(_theme) { Text = "Connect" };
        connect.Width = FitButtonWidth(connect.Text, 100);
        connect.Left = FieldLeft - rows.OriginX;
        connect.Top = y;
        connect.Height = CompactRowHeight;
        connect.AccessibleName = "Connect " + label + " to GaldaVio Pro";
        // Both buttons start disabled; they stay off until the connection check has run.
        connect.Enabled = false;
        connect.Click += (_, _) => RunAgentAction(kind, label, remove: false);
        Controls.Add(connect);
        var remove = new ModernActionButton(_theme) { Text = "Remove" };
        remove.Width = FitButtonWidth(remove.Text, 92);
        remove.Left = connect.Right + RowGap;
        remove.Top = y;
        remove.Height = CompactRowHeight;
        remove.AccessibleName = "Remove GaldaVio Pro from " + label;
        remove.Enabled = false;
        remove.Click += (_, _) => RunAgentAction(kind, label, remove: true);
        Controls.Add(remove);
        y += CompactRowHeight + RowGap;
        var status = AddHelper(rows, "Checking…", ref y, helperLines: 2, knownText: AgentStatusSizing);
        status.AccessibleName = label + " connection status";
        // Stored by kind so refreshes and actions can find the row; assigning through the indexer
        // replaces any earlier entry for the same kind.
        _agentRows[kind] = (connect, remove, status);
    }

    /// <summary>
    /// Falls back to Ask when nothing is selected.
    /// </summary>
    private AutomationMode SelectedAutomationMode()
        => SelectedOptionValue(_automationMode, AutomationMode.Ask);

    // Copied under the lock on the saved settings, so callers get a list of their own.
    private List<string> LiveAutomationAllowList(bool drive)
    {
        // The lock only guards these lists if every writer also locks the same _existingSettings
        // object.
        lock (_existingSettings)
        {
            // The collection expression copies the chosen list into a new List before the lock is
            // released.
            return [.. drive ? _existingSettings.AutomationAlwaysAllowedDrive : _existingSettings.AutomationAlwaysAllowed];
        }
    }

    private bool HasAlwaysAllowedApps()
        => LiveAutomationAllowList(false).Count + LiveAutomationAllowList(true).Count > 0;

    // One name per app, with the wider trust marked; "Forget" is what undoes it.
    private string DescribeAlwaysAllowed()
    {
        var screenOnly = LiveAutomationAllowList(false);
        var drive = LiveAutomationAllowList(true);
        // With both lists empty, the text explains how an app gets added.
        if (screenOnly.Count + drive.Count == 0)
        {
            return "No app yet. Choose Always allow when an AI app asks, and it stops asking.";
        }
        // Screen, mouse and keyboard supersedes the screen-only entry the prompt also writes.
        var names = screenOnly.Concat(drive)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => AutomationConsentPrompt.DisplayName(name)
                + (drive.Contains(name, StringComparer.OrdinalIgnoreCase) ? " (screen, mouse and keyboard)" : " (screen)"));
        return string.Join(", ", names) + ". Forget asks them again.";
    }
}
