/*
 * Modal dialog that collects one text value, by default a preset name, through a themed label, a
 * single text field and Cancel/Save buttons placed at fixed 96-dpi coordinates and then rescaled
 * and clamped to the screen. The caller reads PresetName after the dialog closes, and Enter and
 * Escape act as Save and Cancel through AcceptButton and CancelButton.
 */
namespace GaldaVio.Windows;

internal sealed class CanvasPresetNameDialog : Form
{
    private readonly TextBox _name;

    public CanvasPresetNameDialog(EditorThemePalette theme, string title = "Save presentation preset", string label = "Preset name")
    {
        ClientSize = new Size(420, 188);
        EditorDialogChrome.Apply(this, theme, title);

        Controls.Add(new ModernTextLabel
        {
            Text = label,
            Left = 18,
            Top = 50,
            Width = 150,
            Height = 22,
            ForeColor = theme.MutedText,
            Font = AppTypography.Create(8.5f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body),
        });

        _name = new TextBox { Font = AppTypography.Create(10f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body) };
        Controls.Add(EditorDialogChrome.CreateTextField(_name, new Rectangle(18, 76, 384, 34), theme));

        var cancel = CreateButton("Cancel", DialogResult.Cancel, 220, 134, theme, false);
        var save = CreateButton("Save", DialogResult.OK, 312, 134, theme, true);
        Controls.Add(cancel);
        Controls.Add(save);
        AcceptButton = save;
        CancelButton = cancel;
        // Focus is requested on Shown rather than in the constructor because the text box only
        // accepts focus once the form is visible.
        Shown += (_, _) => _name.Focus();
        // Runs after every control is added so all of them are covered, and clamping comes last so
        // it acts on the final size.
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }

    public string PresetName => _name.Text;

    private static ModernDialogButton CreateButton(
        string text,
        DialogResult result,
        int left,
        int top,
        EditorThemePalette theme,
        bool accent)
    {
        var button = EditorDialogChrome.CreateButton(text, result, theme, accent);
        // Every button gets the same 90 by 32 size at its given position.
        button.SetBounds(left, top, 90, 32);
        return button;
    }
}
