namespace GaldaVio.Windows;

/// <summary>
/// The frame one settings section's scroll host sits in: the card colour (or the glass behind it)
/// with a one-pixel divider-coloured outline around the page.
/// </summary>
internal sealed class SettingsSectionFrame : Panel
{
    private Color _border;

    public SettingsSectionFrame(EditorThemePalette theme)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Padding = new Padding(1);
        ApplyTheme(theme);
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        BackColor = theme.Card;
        _border = theme.Divider;
        Invalidate(true);
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        if (!AeroGlass.PaintBehind(this, eventArgs.Graphics))
            eventArgs.Graphics.Clear(BackColor);
        using var pen = new Pen(_border, 1f);
        eventArgs.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
    }
}
