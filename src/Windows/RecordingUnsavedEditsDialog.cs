/*
 * A modal dialog offering Export (Yes), Discard edits (No) and Keep editing (Cancel) when the
 * editor is closed with edits. Show returns the chosen DialogResult. Each button is sized to its
 * text, the row is right-aligned, and the dialog is widened when the row would not fit.
 */
using GaldaVio.Core;
using System.Drawing;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>A compact 3-way close confirmation where the safe save path is clearly default.</summary>
internal sealed class RecordingUnsavedEditsDialog : Form
{
    public static DialogResult Show(Form? owner, EditorThemePalette theme)
    {
        // The dialog is disposed once ShowOverOwner returns, so callers receive only the
        // DialogResult.
        using var dialog = new RecordingUnsavedEditsDialog(theme);
        return EditorDialogChrome.ShowOverOwner(dialog, owner);
    }

    private RecordingUnsavedEditsDialog(EditorThemePalette theme)
    {
        ClientSize = new Size(500, 206);
        EditorDialogChrome.Apply(this, theme, "Unsaved video edits");

        var message = new ModernTextLabel
        {
            Left = 20, Top = 56, Width = 460, Height = 70,
            Text = "This recording has edits that only live in the open editor. Export an edited copy before closing?",
            ForeColor = theme.Text,
            Font = AppTypography.Create(9.5f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
        };
        RecordingThemeRoles.SetThemeRole(message, foreground: RecordingThemeRole.Text);
        Controls.Add(message);

        var export = EditorDialogChrome.CreateButton(
            "Export", DialogResult.Yes, theme, accent: true);
        int exportW = ModernFitTip.ButtonWidth("Export", 88, 28);
        int discardW = ModernFitTip.ButtonWidth("Discard edits", 104, 28);
        int keepW = ModernFitTip.ButtonWidth("Keep editing", 100, 28);

        // The group is right-aligned, so a large DPI/accessibility size must widen the
        // valid dialog rather than clipping the safe primary action.
        int contentWidth = exportW + discardW + keepW + 16;
        if (contentWidth + 40 > ClientSize.Width)
        {
            ClientSize = new Size(contentWidth + 40, ClientSize.Height);
            // The message keeps a 20-pixel margin on each side as the dialog widens.
            message.Width = ClientSize.Width - 40;
        }

        // The row starts at right minus contentWidth, so after two 8-pixel gaps Keep editing ends
        // exactly at right, 18 pixels from the edge.
        int right = ClientSize.Width - 18;
        export.SetBounds(right - contentWidth, 154, exportW, 32);
        export.AccessibleName = "Export edited copy before closing";
        Controls.Add(export);
        var discard = EditorDialogChrome.CreateButton(
            "Discard edits", DialogResult.No, theme, accent: false);
        discard.SetBounds(export.Right + 8, 154, discardW, 32);
        discard.AccessibleName = "Discard video edits and close";
        Controls.Add(discard);
        var keep = EditorDialogChrome.CreateButton(
            "Keep editing", DialogResult.Cancel, theme, accent: false);
        keep.SetBounds(discard.Right + 8, 154, keepW, 32);
        keep.AccessibleName = "Keep editing and leave the editor open";
        Controls.Add(keep);

        // Enter triggers Export and Esc triggers Keep editing, so neither key can discard edits.
        AcceptButton = export;
        CancelButton = keep;
        // DPI adjustment and clamping to the working area run after every control is placed and
        // the width is final.
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }
}
