/*
 * Asks on its own background STA thread whether to restore, discard or defer unsaved editor
 * sessions, then acts on the answer there. Show builds the dialog in a loop. A theme appearance
 * change closes the open form with Retry, and the loop rebuilds it with the newly resolved palette
 * for the same entries. Yes hands every entry to the restore callback, No discards each entry, and
 * any other result journals a deferral. Exceptions are reported rather than rethrown. The form
 * sizes itself to at most four listed sessions plus an overflow line, and places itself at the
 * bottom-right of the working area without taking focus.
 */
using System.Drawing;
using System.Globalization;
using WinForms = System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static class EditorRecoveryPrompt
{
    public static void Show(IReadOnlyList<EditorRecoveryEntry> entries, EditorThemePreference themePreference, Action<IReadOnlyList<EditorRecoveryEntry>> restore)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(restore);
        // An empty list returns before any thread starts, which also keeps the entries[0] read in
        // the deferral branch from failing.
        if (entries.Count == 0)
        {
            return;
        }
        // ShowDialog runs its own message loop on this thread. Being a background thread, it does
        // not keep the process alive if the prompt is still open at exit.
        Thread thread = new(() =>
        {
            try
            {
                AppTypography.Initialize();
                WinForms.Application.SetHighDpiMode(WinForms.HighDpiMode.PerMonitorV2);
                // A local copy lets ApplyAppearance change which preference the next loop pass
                // resolves into a palette.
                EditorThemePreference preference = themePreference;
                WinForms.DialogResult result;
                do
                {
                    using EditorRecoveryPromptForm form = new(entries, EditorThemePalette.Resolve(preference));
                    // May run on whichever thread raises AppearanceChanged, so the close is
                    // marshalled to the form's thread with BeginInvoke. The handle check skips
                    // forms not yet shown or already disposed.
                    void ApplyAppearance(EditorThemePreference next)
                    {
                        preference = next;
                        if (form.IsHandleCreated && !form.IsDisposed)
                        {
                            form.BeginInvoke(() => form.DialogResult = WinForms.DialogResult.Retry);
                        }
                    }
                    EditorThemePalette.AppearanceChanged += ApplyAppearance;
                    try
                    {
                        result = form.ShowDialog();
                    }
                    finally
                    {
                        // Unsubscribing in finally keeps handlers for disposed forms from piling
                        // up across retries and later appearance changes.
                        EditorThemePalette.AppearanceChanged -= ApplyAppearance;
                    }
                } while (result == WinForms.DialogResult.Retry);
                // Restore maps to Yes and Discard to No. Later, Escape or closing the window all
                // fall through to the else branch.
                if (result == WinForms.DialogResult.Yes)
                {
                    // The callback runs on this prompt thread, not on the thread that called Show.
                    restore(entries);
                }
                else if (result == WinForms.DialogResult.No)
                {
                    foreach (EditorRecoveryEntry entry in entries)
                    {
                        EditorRecovery.Discard(entry);
                    }
                }
                else
                {
                    // Only the first entry's kind is journalled, with the entry count as the
                    // detail text.
                    EditorRecovery.Journal("prompt-deferred", entries[0].Manifest.Kind, 0, entries.Count.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception exception)
            {
                UiWorkJournal.Report("editor-recovery-prompt", exception);
            }
        })
        {
            IsBackground = true,
            Name = "GaldaVio editor recovery prompt",
        };
        // WinForms needs a single-threaded apartment on the thread that owns its windows.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}

internal sealed class EditorRecoveryPromptForm : WinForms.Form
{
    const int MaximumListedSessions = 4;

    public EditorRecoveryPromptForm(IReadOnlyList<EditorRecoveryEntry> entries, EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(theme);
        // Six entries give listed 4 plus one "and 2 more" line, so listHeight = 5 * 20 = 100 and
        // the client height is 250. Two entries give 40 and 190.
        int listed = Math.Min(entries.Count, MaximumListedSessions);
        int listHeight = (listed + (entries.Count > listed ? 1 : 0)) * 20;
        ClientSize = new Size(430, 150 + listHeight);
        EditorDialogChrome.Apply(this, theme, "Restore unsaved editor session");
        // Manual start position keeps the bottom-right placement made in OnLoad.
        StartPosition = WinForms.FormStartPosition.Manual;
        TopMost = true;
        ModernTextLabel heading = new()
        {
            Text = entries.Count == 1 ? "GaldaVio Pro closed while an editor had unsaved changes." : $"GaldaVio Pro closed while {entries.Count} editors had unsaved changes.",
            Left = 20,
            Top = 54,
            Width = 390,
            Height = 22,
            ForeColor = theme.Text,
            Font = AppTypography.Create(9.5f, UiFontWeight.Regular, System.Drawing.GraphicsUnit.Point, UiFontRole.Body),
        };
        Controls.Add(heading);
        List<string> lines = entries.Take(listed).Select(DescribeEntry).ToList();
        if (entries.Count > listed)
        {
            lines.Add($"and {entries.Count - listed} more");
        }
        ModernTextLabel summary = new()
        {
            Text = string.Join(Environment.NewLine, lines),
            Left = 20,
            Top = 80,
            Width = 390,
            Height = listHeight + 4,
            ForeColor = theme.MutedText,
            Font = AppTypography.Create(9f, UiFontWeight.Regular, System.Drawing.GraphicsUnit.Point, UiFontRole.Body),
            AutoEllipsis = true,
        };
        Controls.Add(summary);
        // The buttons sit 50 px above the bottom, so they move down as the list grows.
        int buttonTop = ClientSize.Height - 50;
        ModernDialogButton restoreButton = EditorDialogChrome.CreateButton("Restore", WinForms.DialogResult.Yes, theme, true);
        restoreButton.SetBounds(140, buttonTop, 96, 32);
        ModernDialogButton discardButton = EditorDialogChrome.CreateButton("Discard", WinForms.DialogResult.No, theme, false);
        discardButton.SetBounds(244, buttonTop, 88, 32);
        ModernDialogButton laterButton = EditorDialogChrome.CreateButton("Later", WinForms.DialogResult.Cancel, theme, false);
        laterButton.SetBounds(340, buttonTop, 72, 32);
        restoreButton.AccessibleName = "Restore unsaved editor session";
        discardButton.AccessibleName = "Discard unsaved editor session";
        laterButton.AccessibleName = "Decide later";
        Controls.Add(restoreButton);
        Controls.Add(discardButton);
        Controls.Add(laterButton);
        AcceptButton = restoreButton;
        CancelButton = laterButton;
        DpiLayout.ApplyToBuiltForm(this, null);
        DpiLayout.ClampToWorkingArea(this, null);
    }

    /// <summary>
    /// Appears without stealing focus from the user's current window, while TopMost keeps it
    /// visible.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        MotionTransitions.PrepareOpen(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        MotionTransitions.SpringIn(this, new PointF(0, 4));
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Uses the primary screen's working area, or the form's own screen when there is no
        // primary screen. The margin is 16 px at 96 DPI, or 24 px at 144 DPI.
        Rectangle area = WinForms.Screen.PrimaryScreen?.WorkingArea ?? WinForms.Screen.GetWorkingArea(this);
        int margin = (int)Math.Round(16 * DeviceDpi / 96.0);
        Location = new Point(area.Right - Width - margin, area.Bottom - Height - margin);
    }

    static string DescribeEntry(EditorRecoveryEntry entry)
    {
        string kind = entry.Manifest.Kind == EditorRecoveryKind.Recording ? "Recording" : "Screenshot";
        DateTimeOffset local = entry.Manifest.SavedUtc.ToLocalTime();
        // Sessions saved today show only the short time ("t"); older ones show the general short
        // date and time ("g").
        string time = local.ToString(local.Date == DateTimeOffset.Now.Date ? "t" : "g", CultureInfo.CurrentCulture);
        return $"{time} • {kind} • {entry.Manifest.DisplayName}";
    }
}
