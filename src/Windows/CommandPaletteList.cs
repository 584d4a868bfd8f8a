/*
 * PaletteCommand holds one command's display strings, its action and an optional enabled probe.
 * CommandPaletteList shows a subset of those commands. Bind supplies the full command array plus a
 * list of indices into it, and SetMetrics supplies row height and DPI. Selection is driven through
 * MoveSelection, SelectEdge and ResetSelection. _selected, _hover and _top are positions in that
 * index list, not command indices.
 */
using System.Drawing;
using System.Windows.Forms;
using GaldaVio.Diagnostics;

namespace GaldaVio.Windows;

internal sealed class PaletteCommand {
    public PaletteCommand(string title, string category, string shortcut, Action run, Func<bool>? isEnabled = null) {
        Title = title;
        TitleLower = title.ToLowerInvariant();
        Category = category;
        Shortcut = shortcut;
        Run = run;
        IsEnabledProbe = isEnabled;
    }

    public string Title { get; }
    public string TitleLower { get; }
    public string Category { get; }
    public string Shortcut { get; }
    public bool Enabled { get; set; } = true;
    public Action Run { get; }
    public Func<bool>? IsEnabledProbe { get; }
}

// Virtualized palette rows: only the rows inside the paint clip are drawn, and the wheel
// scrolls three rows per notch.
internal sealed partial class CommandPaletteList : Control {
    private readonly UiPaintCache _cache = new();
    private PaletteCommand[] _commands = Array.Empty<PaletteCommand>();
    private List<int> _items = new();
    private EditorThemePalette _theme = EditorThemePalette.Light;
    private int _rowHeight = 34;
    private int _dpi = 96;
    /// <summary>
    /// _hover is -1 when no row is under the cursor.
    /// </summary>
    private int _selected, _hover = -1, _top;
    private UiAnimation? _highlight;
    private float _highlightRow;
    private float _highlightAlpha = 1f;
    private Font? _columnsFont;
    private int _shortcutColumn, _tagColumn;

    public CommandPaletteList() {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // The control does not take focus, so keyboard navigation reaches it through the public
        // selection methods rather than through key events.
        SetStyle(ControlStyles.Selectable, false);
        DoubleBuffered = true;
        TabStop = false;
    }

    /// <summary>
    /// Receives an index into the command array, taken from the item list.
    /// </summary>
    public Action<int>? Activated { get; set; }
    public int VisibleRows => Math.Max(1, Height / _rowHeight);
    /// <summary>
    /// Translates the selected position into its command index, or -1 when the list is empty.
    /// </summary>
    public int SelectedCommandIndex => _items.Count == 0 ? -1 : _items[_selected];

    /// <summary>
    /// Selection and scroll position are left unchanged. ResetSelection returns them to the start
    /// of the new list.
    /// </summary>
    public void Bind(PaletteCommand[] commands, List<int> items) {
        _commands = commands;
        _columnsFont = null; // column widths depend on the command set
        _items = items;
    }

    public void SetMetrics(int rowHeight, int dpi) {
        // The height is floored at 1 so every division by _rowHeight stays defined.
        _rowHeight = Math.Max(1, rowHeight);
        _columnsFont = null;
        _dpi = dpi;
    }

    public void SetTheme(EditorThemePalette theme) {
        _theme = theme;
        Invalidate();
    }

    public void ResetSelection() {
        _selected = 0;
        _top = 0;
        _hover = -1;
        UpdateHighlight(false);
        Invalidate();
    }

    public void MoveSelection(int delta) {
        if (_items.Count == 0) return;
        // Clamps instead of wrapping, so moving up from the first row stays on it.
        _selected = Math.Clamp(_selected + delta, 0, _items.Count - 1);
        _hover = -1;
        EnsureSelectedVisible();
        UpdateHighlight(true);
        Invalidate();
    }

    public void SelectEdge(bool last) {
        if (_items.Count == 0) return;
        _selected = last ? _items.Count - 1 : 0;
        _hover = -1;
        EnsureSelectedVisible();
        UpdateHighlight(true);
        Invalidate();
    }
}
