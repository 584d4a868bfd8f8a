/*
 * Builds two themed modal forms that stand in for the standard message box. One is a notice whose
 * height follows its wrapped message, and the other is an unsaved-changes prompt with a "Don't ask
 * again" toggle. Both get their window chrome from EditorDialogChrome.Apply and place controls at
 * fixed 96-DPI pixel positions. Each then passes the finished form to DpiLayout for scaling and
 * on-screen clamping. Callers read the outcome from the DialogResult carried by the clicked
 * button, and read the toggle through DontAskAgain after the dialog closes.
 */
namespace GaldaVio.Windows;

/// <summary>
/// Reached only through Show, because the constructor is private and does all sizing and layout
/// before the form is displayed.
/// </summary>
internal sealed class EditorNoticeDialog : Form
{
    private EditorNoticeDialog(
        string message,
        string title,
        MessageBoxButtons buttons,
        MessageBoxIcon icon,
        EditorThemePalette theme)
    {
        // Two-button layouts get a wider form (548 rather than 500). The label width leaves 54 px
        // for the badge column and margins, so 500 gives 446 px and 548 gives 494 px.
        var width = buttons == MessageBoxButtons.OKCancel || buttons == MessageBoxButtons.RetryCancel
            ? 548
            : 500;
        var labelWidth = width - 54;
        using var messageFont = AppTypography.Create(9.25f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        // A 1×1 bitmap pinned to 96 DPI gives a measuring surface that does not depend on the
        // monitor, so the height comes out in the same logical pixels the layout uses before
        // DpiLayout scales it.
        using var measureBitmap = new Bitmap(1, 1);
        measureBitmap.SetResolution(96f, 96f);
        using var measureGraphics = Graphics.FromImage(measureBitmap);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Near,
            Trimming = StringTrimming.None
        };
        var measured = measureGraphics.MeasureString(message, messageFont, new SizeF(labelWidth, 420), format);
        // Pads the measured height by 12% plus 8 px and clamps it to 52–330. A measured 40 px
        // gives ceil(44.8) + 8 = 53, anything under about 39 px rises to 52, and long messages
        // stop growing at 330.
        var messageHeight = Math.Clamp((int)Math.Ceiling(measured.Height * 1.12f) + 8, 52, 330);
        // 42 px sits above the message and 66 px below it for the button row, so the smallest
        // notice is 42 + 52 + 66 = 160 px tall.
        ClientSize = new Size(width, 42 + messageHeight + 66);
        EditorDialogChrome.Apply(this, theme, title);

        var iconText = icon switch
        {
            MessageBoxIcon.Stop => "×",
            MessageBoxIcon.Warning => "!",
            _ => "i"
        };
        var badge = new ModernTextLabel
        {
            Text = iconText,
            Left = 18,
            Top = 58,
            Width = 28,
            Height = 28,
            BackColor = theme.Badge,
            ForeColor = icon switch
            {
                MessageBoxIcon.Warning => theme.StatusWarning,
                MessageBoxIcon.Stop => theme.StatusDanger,
                _ => theme.Accent
            },
            TextAlign = ContentAlignment.MiddleCenter
        };
        Controls.Add(badge);
        badge.Font = AppTypography.CreateDisplay(11f, UiFontWeight.Bold, GraphicsUnit.Point);
        var messageLabel = new ModernTextLabel
        {
            Text = message,
            Left = 56,
            Top = 56,
            Width = labelWidth,
            Height = messageHeight,
            ForeColor = theme.Text,
            WrapText = true,
            AutoEllipsis = false
        };
        Controls.Add(messageLabel);
        messageLabel.Font = AppTypography.Create(9.25f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);

        // Buttons sit 48 px above the bottom and are right-aligned. The primary button is
        // rightmost and becomes AcceptButton, so Enter picks it.
        var buttonTop = ClientSize.Height - 48;
        if (buttons == MessageBoxButtons.RetryCancel)
        {
            var cancel = EditorDialogChrome.CreateButton("Cancel", DialogResult.Cancel, theme);
            cancel.SetBounds(ClientSize.Width - 198, buttonTop, 82, 32);
            Controls.Add(cancel);
            CancelButton = cancel;
            var retry = EditorDialogChrome.CreateButton("Retry", DialogResult.Retry, theme, true);
            retry.SetBounds(ClientSize.Width - 108, buttonTop, 90, 32);
            Controls.Add(retry);
            AcceptButton = retry;
        }
        else if (buttons == MessageBoxButtons.OKCancel)
        {
            var cancel = EditorDialogChrome.CreateButton("Cancel", DialogResult.Cancel, theme);
            cancel.SetBounds(ClientSize.Width - 198, buttonTop, 82, 32);
            Controls.Add(cancel);
            CancelButton = cancel;
            var continueButton = EditorDialogChrome.CreateButton("Continue", DialogResult.OK, theme, true);
            continueButton.SetBounds(ClientSize.Width - 108, buttonTop, 90, 32);
            Controls.Add(continueButton);
            AcceptButton = continueButton;
        }
        else
        {
            var ok = EditorDialogChrome.CreateButton("OK", DialogResult.OK, theme, true);
            ok.SetBounds(ClientSize.Width - 100, buttonTop, 82, 32);
            Controls.Add(ok);
            AcceptButton = ok;
            // A lone OK button is both the Accept and the Cancel button, so Enter and Escape both
            // return OK.
            CancelButton = ok;
        }

        // Runs only after every control is placed so the DPI pass covers all of them; clamping
        // follows so the scaled form fits the working area.
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }

    public static DialogResult Show(
        IWin32Window? owner,
        string message,
        string title,
        MessageBoxButtons buttons,
        MessageBoxIcon icon,
        EditorThemePalette theme)
    {
        // The dialog is disposed once Show returns, after ShowDialog has produced its result.
        using var dialog = new EditorNoticeDialog(message, title, buttons, icon, theme);
        // With no owner the form centers on the screen; with one, ShowDialog(owner) makes it modal
        // to that window.
        if (owner is null)
        {
            dialog.StartPosition = FormStartPosition.CenterScreen;
        }

        return owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
    }
}

internal sealed class UnsavedEditorDialog : Form
{
    private readonly ModernToggle _dontAskAgain;
    public bool DontAskAgain => _dontAskAgain.Checked;

    public UnsavedEditorDialog(EditorThemePalette theme)
    {
        ClientSize = new Size(430, 216);
        EditorDialogChrome.Apply(this, theme, "Unsaved changes");
        var label = new ModernTextLabel
        {
            Text = "This editor has unsaved changes. Save an editable .galdavio project before closing?",
            Left = 20,
            Top = 56,
            Width = 390,
            Height = 50,
            ForeColor = theme.Text,
            Font = AppTypography.Create(9.5f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body)
        };
        Controls.Add(label);
        _dontAskAgain = new ModernToggle
        {
            Text = "Don't ask again",
            Left = 20,
            Top = 111,
            Width = 190,
            Height = 32,
            BackColor = theme.PanelBottom,
            ForeColor = theme.MutedText,
            TrackOffColor = theme.ButtonActive,
            TrackOnColor = theme.Accent,
            FocusBorderColor = theme.Accent,
            Font = AppTypography.CreateChoice(9f, GraphicsUnit.Point)
        };
        Controls.Add(_dontAskAgain);
        // Save Project returns Yes, Don't Save returns No and Cancel returns Cancel, and callers
        // branch on these. Enter saves and Escape cancels.
        var save = EditorDialogChrome.CreateButton("Save Project", DialogResult.Yes, theme, true);
        save.SetBounds(112, 164, 104, 32);
        var discard = EditorDialogChrome.CreateButton("Don't Save", DialogResult.No, theme);
        discard.SetBounds(224, 164, 104, 32);
        var cancel = EditorDialogChrome.CreateButton("Cancel", DialogResult.Cancel, theme);
        cancel.SetBounds(336, 164, 76, 32);
        Controls.Add(save);
        Controls.Add(discard);
        Controls.Add(cancel);
        AcceptButton = save;
        CancelButton = cancel;
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }
}
