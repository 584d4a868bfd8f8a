using GaldaVio.Core;
namespace GaldaVio.Windows;
/// <summary>
/// Advisory check before a copy or share: it classifies recognized text in a
/// capture and offers to redact what looks sensitive. It never blocks a plain copy.
/// </summary>
internal static class SensitiveCopyGuard
{
    /// <summary>
    /// Ceiling that protects the clipboard against a stalled recognition engine.
    /// </summary>
    private static readonly TimeSpan MaximumWait = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Returns what was classified, or null (show nothing, copy as before)
    /// when recognition did not finish with a usable result, found nothing
    /// sensitive, timed out or failed. Cancellation requested by the caller
    /// is passed on.
    /// </summary>
    public static async Task<SensitiveScan?> ScanAsync(
        Task<CapturedTextAnalysisResult> recognition,
        AcquiredFrame frame,
        CancellationToken cancellation)
    {
        try
        {
            // WaitAsync stops waiting after six seconds but does not stop the recognition task
            // itself; it keeps running and its result is ignored.
            CapturedTextAnalysisResult result = await recognition
                .WaitAsync(MaximumWait, cancellation)
                .ConfigureAwait(true);
            // Only a Static status with an analysis is classified; any other status means the copy
            // proceeds without a prompt.
            if (result.Status != CapturedTextAnalysisStatus.Static || result.Analysis is null)
            {
                return null;
            }
            // Classification runs off the UI thread.
            SensitiveTextVerdict verdict = await Task.Run(
                () => SensitiveTextDetector.Detect(result.Analysis, ImagePixelRect.WholeFrame(frame)),
                cancellation).ConfigureAwait(true);
            return verdict.Found ? new SensitiveScan(verdict, result) : null;
        }
        catch (TimeoutException)
        {
            return null;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            UiWorkJournal.Report("sensitive-copy-scan", exception);
            return null;
        }
    }

    /// <summary>Asks once, right before a copy or share of sensitive-looking text.</summary>
    public static SensitiveChoice Prompt(
        IWin32Window? owner, EditorThemePalette theme, SensitiveTextVerdict verdict)
    {
        using SensitiveDataDialog dialog = new(verdict.CountSummary, theme);
        if (owner is null)
        {
            dialog.StartPosition = FormStartPosition.CenterScreen;
        }
        // Yes maps to Redact and No to CopyAnyway; closing the dialog any other way, including
        // Escape or the title-bar close, yields Cancel.
        return (owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) switch
        {
            DialogResult.Yes => SensitiveChoice.Redact,
            DialogResult.No => SensitiveChoice.CopyAnyway,
            _ => SensitiveChoice.Cancel,
        };
    }
}

internal sealed class SensitiveDataDialog : Form
{
    public SensitiveDataDialog(string summary, EditorThemePalette theme)
    {
        ClientSize = new Size(470, 176);
        EditorDialogChrome.Apply(this, theme, "Sensitive data found");

        ModernTextLabel badge = new()
        {
            Text = "!",
            Left = 18,
            Top = 58,
            Width = 28,
            Height = 28,
            BackColor = theme.Badge,
            ForeColor = theme.StatusWarning,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        Controls.Add(badge);
        // The font is set after the label is added to Controls.
        badge.Font = AppTypography.CreateDisplay(11, UiFontWeight.Bold, GraphicsUnit.Point);

        ModernTextLabel body = new()
        {
            // The question is whether to redact first; the copy button always copies.
            Text = $"{summary} - redact?{"\n\n"}This text was found in the capture on this PC. Redact covers it before you share it.",
            Left = 56,
            Top = 56,
            Width = 396,
            Height = 70,
            ForeColor = theme.Text,
            WrapText = true,
            AutoEllipsis = false,
        };
        Controls.Add(body);
        body.Font = AppTypography.Create(9.25f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);

        // Buttons sit 48 pixels above the bottom edge of the 176-pixel client area, right-aligned
        // from its width; with a 470 width Redact starts at 140, Copy anyway at 238 and Cancel at
        // 360.
        int actionTop = ClientSize.Height - 48;
        ModernDialogButton redact = EditorDialogChrome.CreateButton("Redact", DialogResult.Yes, theme, accent: true);
        redact.SetBounds(ClientSize.Width - 330, actionTop, 90, 32);
        ModernDialogButton copy = EditorDialogChrome.CreateButton("Copy anyway", DialogResult.No, theme, accent: false);
        copy.SetBounds(ClientSize.Width - 232, actionTop, 114, 32);
        ModernDialogButton cancel = EditorDialogChrome.CreateButton("Cancel", DialogResult.Cancel, theme, accent: false);
        cancel.SetBounds(ClientSize.Width - 110, actionTop, 92, 32);
        Controls.Add(redact);
        Controls.Add(copy);
        Controls.Add(cancel);
        // Enter chooses Redact and Escape chooses Cancel, so neither key copies unredacted text.
        AcceptButton = redact;
        CancelButton = cancel;
        // Layout is written in unscaled pixels, so DPI scaling runs only after every control is
        // added.
        DpiLayout.ApplyToBuiltForm(this, null);
        DpiLayout.ClampToWorkingArea(this, null);
    }
}
