using GaldaVio.Core;
using GaldaVio.Windows;
using System.Windows.Forms;

namespace GaldaVio.Automation;

// Asks whether an app may act on this PC for a client that called it.
//
// Each question is shown from a fresh STA thread instead of the caller's.
// The caller waits until the user decides; a question left unanswered for
// two minutes counts as a refusal.

internal static class AutomationConsentPrompt
{
    public const int AnswerMinutes = 2;

    /// <summary>
    /// Always allow comes back as Continue, which Ask turns into Always.
    /// </summary>
    private static readonly (string Text, DialogResult Value)[] SessionChoices =
    {
        ("Don't allow", DialogResult.No),
        ("Allow this session", DialogResult.Yes),
        ("Always allow", DialogResult.Continue)
    };

    /// <summary>
    /// A run can be allowed once only, never remembered.
    /// </summary>
    private static readonly (string Text, DialogResult Value)[] RunChoices =
    {
        ("Don't allow", DialogResult.No),
        ("Allow this run", DialogResult.Yes)
    };

    // The client's own name, as people use it rather than as it registered.
    public static string DisplayName(string client) => client.Trim().ToLowerInvariant() switch
    {
        "claude-code" => "Claude Code",
        "claude-ai" or "claude" or "claude desktop" => "Claude",
        "codex" or "codex-mcp-client" => "Codex",
        "cursor" or "cursor-vscode" => "Cursor",
        "vscode" or "visual studio code" => "VS Code",
        _ => client.Trim()
    };

    /// <summary>
    /// Asks before a batch of captures; videos warn that the mouse and keyboard will be driven.
    /// </summary>
    public static async Task<bool> AskRunAsync(
        string client, int screenshots, int videos, string folder, EditorThemePreference theme)
    {
        var name = DisplayName(client);
        // Never names a zero count: 3 screenshots and 0 videos reads "take 3 screenshots".
        var what = videos == 0 ? $"take {screenshots} screenshots"
            : screenshots == 0 ? $"record {videos} videos"
            : $"take {screenshots} screenshots and record {videos} videos";

        // Only a video moves and clicks the mouse itself; a screenshot is
        // read where the screen already stands.
        var moves = videos > 0
            ? "\n\nWhile a video records, it moves your mouse, clicks and types. Keep your hands off the mouse; Esc or a touch of the mouse stops the whole run."
            : "";

        // Both consents count as yes; a run has no Always choice, so only Allow can come back from
        // it.
        return (await Ask(theme, $"{name} wants to {what}",
            $"They are taken one after another and saved to\n{folder}{moves}",
            videos > 0 ? AppDialogKind.Warning : AppDialogKind.Information,
            RunChoices).ConfigureAwait(false)) is AutomationConsent.Allow or AutomationConsent.Always;
    }

    // Asked before a client may use the mouse and keyboard.
    public static Task<AutomationConsent> AskDriveAsync(
        string client, string target, int steps, int? maxSeconds, EditorThemePreference theme)
    {
        var name = DisplayName(client);
        // Seconds are shown as minutes to one decimal: 90 gives "1.5", 120 gives "2".
        var pace = maxSeconds is not null
            ? $"To record {target}, it moves your mouse, clicks and types there: a scripted demo of {steps} steps, at most {maxSeconds.GetValueOrDefault() / 60.0:0.#} minutes."
            : $"It moves your mouse, clicks and types in {target}: {steps} steps, to set up what it captures next.";
        return Ask(
            theme,
            $"{name} wants to use your mouse and keyboard",
            $"{pace} If you press Esc or move the mouse, it stops at once{(maxSeconds is null ? "" : " and the recording is thrown away")}." +
            $"\n\nKeep your hands off the mouse while it runs. Always allow lets {name} do this without asking.",
            AppDialogKind.Warning,
            SessionChoices);
    }

    /// <summary>
    /// Asked before a client may list windows, read their text and capture them.
    /// </summary>
    public static Task<AutomationConsent> AskAsync(string client, EditorThemePreference theme)
    {
        var name = DisplayName(client);
        return Ask(
            theme,
            $"{name} wants to use GaldaVio Pro",
            $"It can list your open windows, read the text on them, and capture windows or areas to files on this PC." +
            $"\n\nAlways allow lets {name} do this without asking. You can forget it in Settings, under Automation.",
            AppDialogKind.Information,
            SessionChoices);
    }

    /// <summary>
    /// Shows one question on its own STA thread and completes when it is answered, times out or
    /// fails.
    /// </summary>
    private static Task<AutomationConsent> Ask(
        EditorThemePreference theme, string title, string message, AppDialogKind kind,
        IReadOnlyList<(string text, DialogResult value)> choices)
    {
        // Continuations run asynchronously so an awaiting caller never resumes on the dialog's
        // thread and holds its message loop.
        var completion = new TaskCompletionSource<AutomationConsent>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() =>
        {
            try
            {
                // The dialog measures text, and so needs the per-monitor DPI
                // awareness the app declares. A message loop's thread is under
                // no such rule, so it reports the primary monitor's DPI and
                // sizes the dialog for the screen nobody is looking at.
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

                // An unanswered question gives up after a few minutes, so a
                // video never starts with nobody there to take it back.
                var result = AppDialog.Ask(
                    EditorThemePalette.Resolve(theme),
                    title,
                    message,
                    kind,
                    choices,
                    defaultChoice: 0,
                    timeout: TimeSpan.FromMinutes(AnswerMinutes));

                // Abort means the two minutes ran out unanswered; every other result, including a
                // closed dialog, counts as a refusal.
                completion.TrySetResult(result switch
                {
                    DialogResult.Yes => AutomationConsent.Allow,
                    DialogResult.Continue => AutomationConsent.Always,
                    DialogResult.Abort => AutomationConsent.NoAnswer,
                    _ => AutomationConsent.Deny
                });
            }
            catch (Exception ex)
            {
                // A failure reaches the caller through the task rather than ending a background
                // thread unseen.
                completion.TrySetException(ex);
            }
        })
        { IsBackground = true, Name = "GaldaVio automation consent" };

        // A dialog needs a Windows message loop, and that loop must run on the
        // thread that created it: only a thread with one can dispatch the
        // window's messages, and only theirs. This one is made for the
        // question, keeps a loop going until it is answered, and exits with
        // it, so it never lingers once there is nothing to ask.
        thread.SetApartmentState(ApartmentState.STA);
        // Background, so a question still open never keeps the process alive at exit.
        thread.Start();

        return completion.Task;
    }
}
