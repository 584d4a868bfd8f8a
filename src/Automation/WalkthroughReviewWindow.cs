using System.Text;
using GaldaVio.Core;
using GaldaVio.Windows;

namespace GaldaVio.Automation;

/// <summary>
/// The review of a walkthrough just compiled: its steps as they will be performed and where it
/// was saved. Perform starts it going; Later leaves the file for another time.
/// </summary>
internal static class WalkthroughReviewWindow
{
    private const int ListedSteps = 14;

    public static Task<bool> ShowAsync(string scriptPath, EditorThemePreference theme)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                var script = AutomationService.LoadWalkthrough(scriptPath);
                if (script is null)
                {
                    completion.TrySetResult(false);
                    return;
                }

                var answer = AppDialog.Ask(
                    EditorThemePalette.Resolve(theme),
                    script.Name,
                    Describe(script, scriptPath),
                    AppDialogKind.Information,
                    [("Perform now", DialogResult.Yes), ("Later", DialogResult.No)],
                    0);
                completion.TrySetResult(answer == DialogResult.Yes);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        })
        { IsBackground = true, Name = "GaldaVio walkthrough review" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static string Describe(WalkthroughScript script, string scriptPath)
    {
        var text = new StringBuilder();
        text.Append(script.Steps.Count == 1 ? "1 step" : $"{script.Steps.Count} steps").Append(" in ").Append(script.WindowTitle).AppendLine(":");
        for (var index = 0; index < script.Steps.Count && index < ListedSteps; index++)
        {
            var step = script.Steps[index];
            text.Append(index + 1).Append(". ").AppendLine(step.Action switch
            {
                "type" => $"type “{step.Text}”",
                "key" => $"press {step.Keys}",
                "scroll" => step.Amount < 0 ? "scroll up" : "scroll down",
                _ => step.Label is { } label ? $"{step.Action} “{label}”" : $"{step.Action} at {step.At?.X}, {step.At?.Y}",
            });
        }

        if (script.Steps.Count > ListedSteps)
        {
            text.Append("… and ").Append(script.Steps.Count - ListedSteps).AppendLine(" more.");
        }

        return text.AppendLine().Append("Saved as ").Append(Path.GetFileName(scriptPath)).Append(". Perform now records it as a video.").ToString();
    }
}
