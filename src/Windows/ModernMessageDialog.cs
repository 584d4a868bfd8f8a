/*
 * Builds a themed message box. Both public constructors pass through one private constructor,
 * which sizes the dialog to the wrapped message height and lays out an accent bar, heading, body
 * and a right-to-left button row. It then hands the row to a callback that adds the buttons.
 * Buttons come either from a standard MessageBoxButtons set or from a caller's list of text and
 * result pairs. Each path returns the button that becomes AcceptButton and is focused when the
 * form is shown. ThemeWalker separately pushes a palette into every IThemedControl in a control
 * tree.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed class ModernMessageDialog : ModernChromeForm
{
    /// <summary>
    /// Sizes below are in 96-DPI units, matching the 96-DPI bitmaps used for text measurement, and
    /// are laid out before DpiLayout.ApplyToBuiltForm runs.
    /// </summary>
    private const int DialogWidthDip = 500;
    /// <summary>
    /// This is the floor for the client height, so short messages still get the compact dialog.
    /// </summary>
    private const int CompactContentHeightDip = 176;
    private const int BodyWidthDip = 440;
    /// <summary>
    /// The measured body height is clamped into 58..280 in the constructor.
    /// </summary>
    private const int BodyMinimumHeightDip = 58;
    private const int BodyMaximumHeightDip = 280;
    private const int BodyTopDip = 48;
    private const int ButtonGapDip = 12;
    private const int ButtonPanelHeightDip = 40;
    private const int BottomInsetDip = 18;

    public ModernMessageDialog(
        EditorThemePalette theme,
        string title,
        string message,
        MessageBoxButtons buttons,
        AppDialogKind kind,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        : this(theme, title, message, kind, (dialog, panel) => dialog.AddButtons(panel, buttons, theme, defaultButton))
    {
    }

    /// <summary>
    /// Choices appear left to right in list order; defaultChoice is clamped into the list's index
    /// range.
    /// </summary>
    public ModernMessageDialog(
        EditorThemePalette theme,
        string title,
        string message,
        AppDialogKind kind,
        IReadOnlyList<(string Text, DialogResult Result)> choices,
        int defaultChoice)
        : this(theme, title, message, kind, (dialog, panel) => dialog.AddChoices(panel, choices, defaultChoice, theme))
    {
    }

    /// <summary>
    /// All layout is computed before addButtons runs, so the callback only fills the already-placed
    /// button row.
    /// </summary>
    private ModernMessageDialog(
        EditorThemePalette theme,
        string title,
        string message,
        AppDialogKind kind,
        Func<ModernMessageDialog, FlowLayoutPanel, ModernActionButton> addButtons)
    {
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Pixel, UiFontRole.Body);
        // This one font both measures and draws the body, so the measured height matches what the
        // label renders.
        var bodyFont = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Pixel, UiFontRole.Body);
        // For example, a measured 40 becomes 58, and 500 becomes 280.
        int bodyHeightDip = Math.Clamp(
            MeasureWrappedMessageHeight(message, bodyFont, BodyWidthDip),
            BodyMinimumHeightDip,
            BodyMaximumHeightDip);
        // With the minimum body of 58, buttonTop = 48 + 58 + 12 = 118.
        int buttonTop = BodyTopDip + bodyHeightDip + ButtonGapDip;
        // With buttonTop 118 this gives 118 + 40 + 18 = 176, exactly the compact height, so the
        // dialog only grows once the body exceeds 58.
        int contentHeightDip = Math.Max(
            CompactContentHeightDip,
            buttonTop + ButtonPanelHeightDip + BottomInsetDip);
        ClientSize = new Size(DialogWidthDip, contentHeightDip);
        MinimumSize = new Size(420, CompactContentHeightDip);
        // The bar is at least 78 tall: a body of 58 gives max(78, 58 + 48 - 28) = 78, and a body
        // of 280 gives 300.
        var accent = new Panel
        {
            Left = BottomInsetDip,
            Top = 20,
            Width = 4,
            Height = Math.Max(78, bodyHeightDip + BodyTopDip - 28),
            BackColor = kind == AppDialogKind.Error
                ? theme.StatusDanger
                : kind == AppDialogKind.Warning ? theme.StatusWarning : theme.Accent
        };
        Controls.Add(accent);
        // Left 36 clears the 4-wide accent bar at 18; a long title is ellipsised on one line.
        var heading = new ModernTextLabel
        {
            Text = title,
            Left = 36,
            Top = BottomInsetDip,
            Width = BodyWidthDip,
            Height = 24,
            ForeColor = theme.Text,
            BackColor = theme.PanelBottom,
            Font = AppTypography.CreateHeading(10f),
            AutoEllipsis = true
        };
        Controls.Add(heading);
        var bodyLabel = new ModernTextLabel
        {
            Text = message,
            Left = 36,
            Top = BodyTopDip,
            Width = BodyWidthDip,
            Height = bodyHeightDip,
            ForeColor = theme.MutedText,
            BackColor = theme.PanelBottom,
            Font = bodyFont,
            WrapText = true,
            AutoEllipsis = false
        };
        Controls.Add(bodyLabel);
        // Flowing right to left places the first button added at the far right.
        var panel = new FlowLayoutPanel
        {
            Left = BottomInsetDip,
            Top = buttonTop,
            Width = DialogWidthDip - 42,
            Height = ButtonPanelHeightDip,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = theme.PanelBottom
        };
        Controls.Add(panel);
        // The returned button is kept for the Shown handler below, which focuses it only if it can
        // take focus.
        ModernActionButton defaultAction = addButtons(this, panel);
        DpiLayout.ApplyToBuiltForm(this);
        ApplyModernChrome(theme, "GaldaVio Pro", false, false, false, false, false);
        EnableGlassContent();
        Shown += (_, _) => { if (defaultAction.CanFocus) defaultAction.Focus(); };
    }

    /// <summary>
    /// Measures on a 1x1 bitmap fixed at 96 DPI, so the result is in the same units as the layout
    /// constants whatever the screen DPI. The layout box caps the height near 280, and the result
    /// is rounded up and padded by 4. A null or empty message returns the minimum directly.
    /// </summary>
    private static int MeasureWrappedMessageHeight(string message, Font font, int width)
    {
        if (string.IsNullOrEmpty(message)) return BodyMinimumHeightDip;
        using var bitmap = new Bitmap(1, 1);
        bitmap.SetResolution(96f, 96f);
        using var graphics = Graphics.FromImage(bitmap);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Near,
            Trimming = StringTrimming.None
        };
        return (int)Math.Ceiling(
            graphics.MeasureString(message, font, new SizeF(width, BodyMaximumHeightDip), format).Height) + 4;
    }

    /// <summary>
    /// Buttons are added in reverse visual order because the row flows right to left; YesNo adds No
    /// first, so it sits rightmost with Yes to its left. Button2 picks the second visible button,
    /// Button3 picks Cancel only in YesNoCancel, and anything else picks the first. Only the
    /// affirmative button gets the accent style.
    /// </summary>
    private ModernActionButton AddButtons(
        FlowLayoutPanel panel,
        MessageBoxButtons buttons,
        EditorThemePalette theme,
        MessageBoxDefaultButton defaultButton)
    {
        ModernActionButton result;
        switch (buttons)
        {
            case MessageBoxButtons.YesNo:
            {
                ModernActionButton no = AddButton(panel, "No", DialogResult.No, theme, false);
                ModernActionButton yes = AddButton(panel, "Yes", DialogResult.Yes, theme, true);
                result = defaultButton == MessageBoxDefaultButton.Button2 ? no : yes;
                break;
            }
            case MessageBoxButtons.YesNoCancel:
            {
                ModernActionButton cancel = AddButton(panel, "Cancel", DialogResult.Cancel, theme, false);
                ModernActionButton no = AddButton(panel, "No", DialogResult.No, theme, false);
                ModernActionButton yes = AddButton(panel, "Yes", DialogResult.Yes, theme, true);
                result = defaultButton == MessageBoxDefaultButton.Button2
                    ? no
                    : defaultButton == MessageBoxDefaultButton.Button3 ? cancel : yes;
                break;
            }
            case MessageBoxButtons.OKCancel:
            {
                ModernActionButton cancel = AddButton(panel, "Cancel", DialogResult.Cancel, theme, false);
                ModernActionButton ok = AddButton(panel, "OK", DialogResult.OK, theme, true);
                result = defaultButton == MessageBoxDefaultButton.Button2 ? cancel : ok;
                break;
            }
            case MessageBoxButtons.RetryCancel:
            {
                ModernActionButton cancel = AddButton(panel, "Cancel", DialogResult.Cancel, theme, false);
                ModernActionButton retry = AddButton(panel, "Retry", DialogResult.Retry, theme, true);
                result = defaultButton == MessageBoxDefaultButton.Button2 ? cancel : retry;
                break;
            }
            // Any other button set, including OK alone, falls back to a single OK button.
            default:
                result = AddButton(panel, "OK", DialogResult.OK, theme, true);
                break;
        }
        AcceptButton = result;
        return result ?? throw new InvalidOperationException("Dialog button configuration did not create a default action.");
    }

    private ModernActionButton AddChoices(
        FlowLayoutPanel panel,
        IReadOnlyList<(string Text, DialogResult Result)> choices,
        int defaultChoice,
        EditorThemePalette theme)
    {
        // An empty list has no default button to return, so it is rejected up front.
        if (choices.Count == 0) throw new ArgumentException("A dialog needs at least one choice.", nameof(choices));

        // When Aero glass is not active, only the last, rightmost choice gets the accent style;
        // with glass active, none does.
        bool stockButtons = !AeroGlass.IsActive;
        var buttons = new ModernActionButton[choices.Count];
        // Walking from the last index matches the right-to-left flow, so choices read left to
        // right in list order while buttons[] stays indexed by choice.
        for (int index = choices.Count - 1; index >= 0; index--)
        {
            buttons[index] = AddButton(
                panel,
                choices[index].Text,
                choices[index].Result,
                theme,
                stockButtons && index == choices.Count - 1);
        }
        // For example, -1 picks the first choice, and 10 with three choices picks the third.
        var result = buttons[Math.Clamp(defaultChoice, 0, buttons.Length - 1)];
        AcceptButton = result;
        return result;
    }

    /// <summary>
    /// Returns the text width plus 28, with a minimum of 86: a 40-wide label gives 86, a 70-wide
    /// one gives 98.
    /// </summary>
    private static int FitButtonWidth(string text)
    {
        using var bitmap = new Bitmap(1, 1);
        bitmap.SetResolution(96f, 96f);
        using var graphics = Graphics.FromImage(bitmap);
        using var font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Pixel, UiFontRole.Body);
        const int minimumWidth = 86;
        var measured = TextRenderer.MeasureText(graphics, text, font);
        return Math.Max(minimumWidth, measured.Width + 28);
    }

    private ModernActionButton AddButton(
        FlowLayoutPanel panel,
        string text,
        DialogResult result,
        EditorThemePalette theme,
        bool accent)
    {
        var button = new ModernActionButton(theme, accent)
        {
            Text = text,
            Width = FitButtonWidth(text),
            Height = 34,
            Margin = new Padding(8, 2, 0, 2),
            DialogResult = result,
            AccessibleName = text
        };
        panel.Controls.Add(button);
        // Cancel always becomes CancelButton, and No only fills an empty slot. A later Cancel
        // replaces an earlier No, so Esc maps to Cancel whenever one exists.
        if (result == DialogResult.Cancel || (result == DialogResult.No && CancelButton == null))
        {
            CancelButton = button;
        }
        return button;
    }
}

/// <summary>
/// Depth-first walk over root's descendants but not root itself. Children are visited even under
/// controls that are not themed.
/// </summary>
internal static class ThemeWalker
{
    public static void ApplyThemedControls(Control root, EditorThemePalette theme)
    {
        foreach (Control control in root.Controls)
        {
            if (control is IThemedControl themed)
            {
                themed.ApplyTheme(theme);
            }

            if (control.HasChildren)
            {
                ApplyThemedControls(control, theme);
            }
        }
    }
}
