using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// Shares one tooltip across the process. It serves one owner at a time and belongs to one
/// top-level control.
/// </summary>
internal static class ModernFitTip
{
    private static ToolTip? _tip;
    private static Control? _tipTopLevel;
    private static Control? _owner;

    public static int TextWidth(string text, Font font)
    {
        // A 1x1 bitmap gives a Graphics for measuring, so no window handle is needed.
        using var bitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(bitmap);
        return AppTypography.MeasureSingleLine(graphics, text, font).Width;
    }

    public static int TextWidth(string text, Func<Font> createFont)
    {
        using var font = createFont();
        return TextWidth(text, font);
    }

    public static int ButtonWidth(string text, int minimum, int padding = 32)
    {
        using var font = AppTypography.CreateCommand(9, GraphicsUnit.Point);
        // For example, 60 px of text plus the 32 px padding gives 92, unless the minimum is
        // larger.
        return Math.Max(minimum, TextWidth(text, font) + padding);
    }

    public static int LabelWidth(string text, Font font, int minimum, int padding = 4)
        => Math.Max(minimum, TextWidth(text, font) + padding);

    public static void Show(Control owner, string text)
    {
        // Does nothing for empty text or for a control that has no handle yet.
        if (string.IsNullOrEmpty(text) || !owner.IsHandleCreated)
        {
            return;
        }
        var previous = _owner;
        if (previous != null && !ReferenceEquals(previous, owner))
        {
            // Switching owners releases the previous one, so only one control holds the text.
            Release(previous);
        }
        // Layouts are built ad hoc: a tooltip bound to the previous layout's top level must be rebuilt.
        if (_tip != null && !ReferenceEquals(_tipTopLevel, owner.TopLevelControl))
        {
            DisposeTip();
        }
        // Created lazily. Its theme is resolved through a callback from whichever control is the
        // owner.
        _tip ??= GaldaVioToolTip.Create(ResolveOwnerTheme, 400, 8000);
        _tipTopLevel = owner.TopLevelControl;
        // Track ownership before the call: a closing or focus shift can dismiss the tooltip window re-entrantly.
        _owner = owner;
        try
        {
            _tip.SetToolTip(owner, text);
        }
        catch (InvalidOperationException)
        {
            // The tooltip's window can already be torn down; recreate the tooltip next time.
            DisposeTip();
        }
    }

    private static void Release(Control previous)
    {
        if (previous.IsDisposed || !previous.IsHandleCreated)
        {
            // No window-based hide call is safe any more; the dead tooltip must not serve or be disposed later.
            DisposeTip();
            return;
        }
        try
        {
            _tip?.Hide(previous);
            _tip?.SetToolTip(previous, null);
        }
        catch (InvalidOperationException)
        {
            // The tooltip's window can already be torn down; recreate the tooltip next time.
            DisposeTip();
        }
        _owner = null;
    }

    private static void DisposeTip()
    {
        _tip?.Dispose();
        _tip = null;
        _tipTopLevel = null;
        _owner = null;
    }

    private static EditorThemePalette ResolveOwnerTheme()
    {
        // Brightness below .5 selects the dark theme. Without an owner the surface counts as
        // white, so the light theme is used.
        var surface = _owner?.TopLevelControl?.BackColor ?? Color.White;
        return EditorThemePalette.Resolve(surface.GetBrightness() < .5f
            ? GaldaVio.Core.EditorThemePreference.Dark
            : GaldaVio.Core.EditorThemePreference.Light);
    }

    public static void Hide(Control owner)
    {
        // Only the current owner can hide the tip, so a late leave from an earlier control does
        // not remove a newer tip.
        if (ReferenceEquals(_owner, owner))
        {
            Release(owner);
        }
    }
}
