/*
 * Builds the editor's modern tool rail and header controls: grouped rail tiles that open context
 * menus of tool variants, plain rail tiles, separators and segment tracks, and the header, window
 * and inspector tab buttons. Each grouped tile is stored in _modernToolButtons under every tool it
 * stands for, so several tools share one button. Sizes are set first in design units, then set
 * again inside EditorMetrics callbacks through ScaleEditorMetric. Keyboard access uses a roving
 * tab stop: one rail button at a time is tabbable, and arrow keys move focus along the rail and
 * wrap at both ends.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// One tile covers Rectangle, FilledRectangle and Ellipse. A click opens the shape menu rather
    /// than selecting a tool, and WireHoldMenu also attaches the menu with its own timer.
    /// </summary>
    private void AddShapeGroup(FlowLayoutPanel flow)
    {
        var button = CreateRailButton(EditorTool.Rectangle, "Shape — Rectangle", "");
        SetRailHelp(button, "Shape — Rectangle", "Choose a shape, then drag to draw it.", "R or O · Alt+Down for shapes");
        AddShapeMenuItem(_shapeMenu, "Rectangle", EditorTool.Rectangle, GaldaVioIcon.Rectangle);
        AddShapeMenuItem(_shapeMenu, "Filled rectangle", EditorTool.FilledRectangle, GaldaVioIcon.FilledRectangle);
        AddShapeMenuItem(_shapeMenu, "Ellipse", EditorTool.Ellipse, GaldaVioIcon.Ellipse);
        WireHoldMenu(button, _shapeMenu, _shapeHoldTimer);
        button.Click += (_, _) =>
        {
            // If ConsumeGroupedClickSuppression reports a pending suppression, this click does
            // nothing.
            if (ConsumeGroupedClickSuppression())
                return;
            ThemeContextMenu(_shapeMenu);
            // The point is relative to the button, so the menu's top-left corner sits at the
            // tile's right edge, level with its top.
            _shapeMenu.Show(button, new Point(button.Width, 0));
        };
        // All three shape tools map to the same button. GetEditorRailButtons removes the
        // duplicates with Distinct.
        _modernToolButtons[EditorTool.Rectangle] = button;
        _modernToolButtons[EditorTool.FilledRectangle] = button;
        _modernToolButtons[EditorTool.Ellipse] = button;
        flow.Controls.Add(button);
    }

    private void AddShapeMenuItem(ContextMenuStrip menu, string text, EditorTool tool, GaldaVioIcon icon)
    {
        var item = menu.Items.Add(text);
        // The name joins the key with the enum's text. For EditorTool.Ellipse it is
        // ShapeVariantKey followed by "Ellipse".
        item.Name = ShapeVariantKey + tool;
        GaldaVioMenuStyle.SetIcon(item, icon);
        item.Click += (_, _) =>
        {
            // The group's tool is recorded before SelectTool, and only then is the rail's variant
            // presentation refreshed.
            _shapeGroupTool = tool;
            SelectTool(tool);
            RefreshRailVariantPresentation();
        };
    }

    /// <summary>
    /// This icon-only tile has no ToolIcon. Every click opens the menu, and it has no hold timer
    /// and no suppression check.
    /// </summary>
    private void AddMoreToolsGroup(FlowLayoutPanel flow)
    {
        var button = CreateRailButton(null, "More annotation tools");
        button.Icon = GaldaVioIcon.Tools;
        button.IconOnly = true;
        AddGroupedToolMenuItem(_moreToolsMenu, "Line / underline", EditorTool.Line, GaldaVioIcon.Line);
        AddGroupedToolMenuItem(_moreToolsMenu, "Highlight text", EditorTool.HighlightText, GaldaVioIcon.HighlightText);
        AddGroupedToolMenuItem(_moreToolsMenu, "Aero Bubble", EditorTool.Loupe, GaldaVioIcon.Loupe);
        AddGroupedToolMenuItem(_moreToolsMenu, "Ruler", EditorTool.Ruler, GaldaVioIcon.Ruler);
        button.AccessibleName = "More annotation tools";
        SetRailHelp(button, "More annotation tools", "Choose Line (L), text highlight, Aero Bubble, or Ruler.", null);
        button.Click += (_, _) =>
        {
            ThemeContextMenu(_moreToolsMenu);
            _moreToolsMenu.Show(button, new Point(button.Width, 0));
        };
        // All four tools map to this single button.
        foreach (var tool in new[] { EditorTool.Line, EditorTool.HighlightText, EditorTool.Loupe, EditorTool.Ruler })
            _modernToolButtons[tool] = button;
        flow.Controls.Add(button);
    }

    /// <summary>
    /// Unlike shape items, these items record no group tool and do not refresh the variant
    /// presentation.
    /// </summary>
    private void AddGroupedToolMenuItem(ContextMenuStrip menu, string text, EditorTool tool, GaldaVioIcon icon)
    {
        var item = menu.Items.Add(text);
        item.Name = ToolVariantKey + tool;
        GaldaVioMenuStyle.SetIcon(item, icon);
        item.Click += (_, _) => SelectTool(tool);
    }

    /// <summary>
    /// A click re-selects the brush last picked from the menu, which is kept in _drawGroupTool. The
    /// menu items switch that brush and select it at once.
    /// </summary>
    private void AddDrawHighlightGroup(FlowLayoutPanel flow)
    {
        var button = CreateRailButton(EditorTool.Draw, "Draw / Highlight", "");
        SetRailHelp(button, "Draw / Highlight", "Choose a brush, then drag on the image.", "P or H · Alt+Down for brushes");
        var menu = _drawHighlightMenu;
        var draw = menu.Items.Add("Draw");
        draw.Name = DrawVariantKey + EditorTool.Draw;
        GaldaVioMenuStyle.SetIcon(draw, GaldaVioIcon.Draw);
        draw.Click += (_, _) =>
        {
            _drawGroupTool = EditorTool.Draw;
            SelectTool(EditorTool.Draw);
        };
        var highlight = menu.Items.Add("Highlight");
        highlight.Name = DrawVariantKey + EditorTool.Highlight;
        GaldaVioMenuStyle.SetIcon(highlight, GaldaVioIcon.Highlight);
        highlight.Click += (_, _) =>
        {
            _drawGroupTool = EditorTool.Highlight;
            SelectTool(EditorTool.Highlight);
        };
        WireHoldMenu(button, menu, _drawHighlightHoldTimer);
        button.Click += (_, _) =>
        {
            if (ConsumeGroupedClickSuppression())
                return;
            SelectTool(_drawGroupTool);
        };
        _modernToolButtons[EditorTool.Draw] = button;
        _modernToolButtons[EditorTool.Highlight] = button;
        flow.Controls.Add(button);
    }

    /// <summary>
    /// Blur, Pixelate and Redact are PrivacyMode values rather than separate tools. The tile always
    /// selects EditorTool.Privacy, and the menu only changes the default mode.
    /// </summary>
    private void AddPrivacyGroup(FlowLayoutPanel flow)
    {
        var button = CreateRailButton(EditorTool.Privacy, "Blur / Censor — Pretty blur", "");
        SetRailHelp(button, "Blur / Censor — Pretty blur", "Drag over content to apply, or choose another mode.", "B · Alt+Down for modes");
        var menu = _privacyMenu;
        AddPrivacyMenuItem(menu, "Pretty blur", PrivacyMode.Blur, GaldaVioIcon.Blur);
        AddPrivacyMenuItem(menu, "Pixelate", PrivacyMode.Pixelate, GaldaVioIcon.Pixelate);
        AddPrivacyMenuItem(menu, "Secure redaction", PrivacyMode.Redact, GaldaVioIcon.SecureRedaction);
        WireHoldMenu(button, menu, _privacyHoldTimer);
        button.Click += (_, _) =>
        {
            if (ConsumeGroupedClickSuppression())
                return;
            SelectTool(EditorTool.Privacy);
        };
        _modernToolButtons[EditorTool.Privacy] = button;
        flow.Controls.Add(button);
        // This refresh runs after the tile has been registered in _modernToolButtons.
        RefreshRailVariantPresentation();
    }

    private void AddPrivacyMenuItem(ContextMenuStrip menu, string text, PrivacyMode mode, GaldaVioIcon icon)
    {
        var item = menu.Items.Add(text);
        item.Name = PrivacyVariantKey + mode;
        GaldaVioMenuStyle.SetIcon(item, icon);
        item.Click += (_, _) =>
        {
            // The mode is stored before SelectTool, SyncInspector and the presentation refresh
            // run, so each of them sees the new default.
            _editorState.DefaultPrivacyMode = mode;
            SelectTool(EditorTool.Privacy);
            SyncInspector();
            RefreshRailVariantPresentation();
        };
    }

    private EditorVectorButton CreateRailButton(EditorTool? tool, string tooltip, string text = "")
    {
        // The font is created once and shared by every rail button.
        _railButtonFont ??= AppTypography.CreateCommand(9.5f);
        // A non-null tool makes the tile icon-only. The text "•••" also makes it icon-only and
        // gives it the More icon.
        var button = new EditorVectorButton
        {
            Text = text,
            ToolIcon = tool,
            Icon = text == "•••" ? GaldaVioIcon.More : null,
            IconOnly = tool is not null || text == "•••",
            Radius = 8,
            Width = RailTileDip,
            Height = RailTileDip,
            Margin = new Padding(0, 1, 0, 1),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            TabStop = true,
            Font = _railButtonFont,
            OnTrack = false,
        };
        // The values above are unscaled design units. This callback applies the DPI-scaled sizes.
        EditorMetrics(() =>
        {
            button.Width = ScaleEditorMetric(RailTileDip);
            button.Height = ScaleEditorMetric(RailTileDip);
            button.Margin = EditorPad(0, 1, 0, 1);
        });
        button.AccessibleName = tooltip;
        button.FlatAppearance.BorderSize = 0;
        button.TileTheme = _editorTheme;
        _editorToolTip.SetToolTip(button, tooltip);
        // Marking arrow keys as input keys lets them reach KeyDown instead of being consumed as
        // dialog navigation.
        button.PreviewKeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
                eventArgs.IsInputKey = true;
        };
        button.KeyDown += (_, eventArgs) => NavigateEditorRailWithArrow(button, eventArgs);
        // Entering a button makes it the only tabbable rail button, so Tab returns to the last
        // focused tile.
        button.Enter += (_, _) => SetEditorRailTabStop(button);
        return button;
    }

    /// <summary>
    /// This overwrites the tooltip and accessible name set in CreateRailButton. For example, "Draw
    /// / Highlight" with shortcut "P or H" gets the tooltip "Draw / Highlight · P or H — Choose a
    /// brush, then drag on the image."
    /// </summary>
    private void SetRailHelp(Button button, string name, string hint, string? shortcut = null)
    {
        button.AccessibleName = name;
        button.AccessibleDescription = shortcut is null ? hint : hint + " Shortcut: " + shortcut + ".";
        _editorToolTip.SetToolTip(button, shortcut is null ? name + " — " + hint : $"{name} · {shortcut} — {hint}");
    }

    /// <summary>
    /// Tools without a one-key shortcut, such as FilledRectangle or Loupe, return null.
    /// </summary>
    private static string? GetToolShortcutKey(EditorTool tool) => tool switch
    {
        EditorTool.Select => "V",
        EditorTool.Crop => "C",
        EditorTool.Rectangle => "R",
        EditorTool.Ellipse => "O",
        EditorTool.Line => "L",
        EditorTool.Arrow => "A",
        EditorTool.Text => "T",
        EditorTool.Privacy => "B",
        EditorTool.Highlight => "H",
        EditorTool.Counter => "N",
        EditorTool.Cursor => "M",
        EditorTool.Draw => "P",
        EditorTool.Spotlight => "S",
        _ => null,
    };

    private static string GetRailToolHint(EditorTool tool) => tool switch
    {
        EditorTool.Select => "Click an object to select, move, or resize it.",
        EditorTool.Crop => "Drag to crop the canvas.",
        EditorTool.Text => "Click the image to add text.",
        EditorTool.Arrow => "Drag from the start point to the end point.",
        EditorTool.Draw => "Drag to draw freehand.",
        EditorTool.Highlight => "Drag to mark with a translucent brush.",
        EditorTool.Counter => "Click to place the next numbered marker.",
        EditorTool.Cursor => "Click to place a mouse pointer; its tip lands where you click.",
        EditorTool.RedactArea => "Drag to cover recognized text; empty regions get a full cover.",
        EditorTool.Spotlight => "Drag over what matters; everything around it dims.",
        _ => "Use this annotation tool on the image.",
    };

    /// <summary>
    /// The order is: the visuals button, the distinct tool tiles, the smart redact button, then
    /// settings. Distinct keeps each button at its first occurrence.
    /// </summary>
    private List<Button> GetEditorRailButtons()
    {
        var buttons = new List<Button>();
        if (_visualsButton is not null) buttons.Add(_visualsButton);
        buttons.AddRange(_modernToolButtons.Values.Distinct());
        if (_smartRedactButton is not null)
        {
            // Smart redact goes right after the privacy tile. With no privacy entry the index is
            // 0, so it lands at position 1, after the visuals button if that button exists.
            int index = _modernToolButtons.TryGetValue(EditorTool.Privacy, out var privacy) ? buttons.IndexOf(privacy) : 0;
            buttons.Insert(index + 1, _smartRedactButton);
        }
        if (_settingsMenuButton is not null) buttons.Add(_settingsMenuButton);
        return buttons;
    }

    /// <summary>
    /// Only the visuals button starts tabbable. If it is null, no rail button is.
    /// </summary>
    private void ConfigureInitialRailTabStop()
    {
        foreach (var button in GetEditorRailButtons())
            button.TabStop = button == _visualsButton;
    }

    private void SetEditorRailTabStop(Button active)
    {
        foreach (var button in GetEditorRailButtons())
            button.TabStop = button == active;
    }

    private void NavigateEditorRailWithArrow(Button source, KeyEventArgs eventArgs)
    {
        // Arrow keys held with any modifier pass through untouched.
        if (eventArgs.Modifiers != Keys.None || eventArgs.KeyCode is not (Keys.Left or Keys.Right or Keys.Up or Keys.Down))
            return;

        // Hidden and disabled buttons are skipped, so arrows step only between usable tiles.
        var buttons = GetEditorRailButtons()
            .Where(button => button.Visible && button.Enabled)
            .ToList();
        int current = buttons.IndexOf(source);
        // A source missing from the filtered list, or a list with fewer than two buttons, leaves
        // the key unhandled.
        if (current < 0 || buttons.Count < 2)
            return;

        bool backward = eventArgs.KeyCode is Keys.Left or Keys.Up;
        // Adding Count before the modulo keeps the index non-negative. With 5 buttons, Left from
        // index 0 gives (0 - 1 + 5) % 5 = 4, the last button.
        int next = (current + (backward ? -1 : 1) + buttons.Count) % buttons.Count;
        SetEditorRailTabStop(buttons[next]);
        buttons[next].Focus();
        eventArgs.Handled = true;
        // The key is marked handled and suppressed so the arrow does not go on to other handlers.
        eventArgs.SuppressKeyPress = true;
    }

    /// <summary>
    /// The spacer is 8 wide with no EditorMetrics callback, so only the height given by the caller
    /// changes it.
    /// </summary>
    private static Panel CreateRailSpacer(int height)
        => new() { Width = 8, Height = height, Margin = Padding.Empty };

    private Panel CreateRailSeparator()
    {
        var separator = new Panel
        {
            Width = RailTileDip,
            Height = 6,
            Margin = new Padding(0, 3, 0, 3),
            TabStop = false,
        };
        EditorMetrics(() =>
        {
            separator.Width = ScaleEditorMetric(RailTileDip);
            separator.Height = ScaleEditorMetric(6);
            separator.Margin = EditorPad(0, 3, 0, 3);
        });
        separator.Paint += (_, eventArgs) =>
        {
            // The scale is clamped at 1 or more, so screens below 96 DPI never shrink the line or
            // the inset.
            float scale = Math.Max(1f, separator.DeviceDpi / 96f);
            float inset = 8f * scale;
            float y = separator.ClientSize.Height / 2f;
            using var pen = new Pen(_editorTheme.Divider, Math.Max(1f, scale));
            // The line is centred vertically and inset by 8 × scale on each side. At 144 DPI and
            // 48 pixels wide, it runs from 12 to 36. The Max keeps it at least 1 pixel long on a
            // narrow panel.
            eventArgs.Graphics.DrawLine(pen, inset, y, Math.Max(inset + 1f, separator.ClientSize.Width - inset), y);
        };
        return separator;
    }

    /// <summary>
    /// Tracks are skipped in high contrast mode and while AeroGlass.IsActive is true.
    /// </summary>
    private static bool PaintsSegmentTracks => !SystemInformation.HighContrast && !AeroGlass.IsActive;

    private void PaintSegmentTrackHost(Graphics graphics, Control host, float radiusDip)
    {
        // The host is cleared to the panel colour first, so the rounded track's corners show that
        // colour.
        graphics.Clear(_editorTheme.PanelBottom);
        PaintSegmentTrack(graphics, host.ClientRectangle, host.DeviceDpi / 96f, radiusDip);
    }

    private void PaintSegmentTrack(Graphics graphics, RectangleF outer, float scale, float radiusDip)
    {
        // Empty or negative sizes return before any path is built.
        if (outer.Width <= 0 || outer.Height <= 0)
            return;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // The radius is given in DIPs and multiplied by the caller's scale. For example, 8 at
        // scale 1.5 gives 12 pixels.
        using var track = GaldaVioSurfacePanel.CreateRoundedPath(outer, radiusDip * scale);
        using var fill = new SolidBrush(_editorTheme.Button);
        graphics.FillPath(fill, track);
    }

    private EditorVectorButton CreateHeaderActionButton(string text, int width)
    {
        _headerActionFont ??= AppTypography.CreateCommand(9f);
        // An empty label uses the requested width as it is. Otherwise ModernFitTip.LabelWidth
        // derives the width from the text, the font, the requested width and 24.
        int labelWidth = string.IsNullOrEmpty(text)
            ? width
            : ModernFitTip.LabelWidth(text, _headerActionFont, width, 24);
        var button = new EditorVectorButton
        {
            Text = text,
            Width = ScaleEditorMetric(labelWidth),
            Height = ScaleEditorMetric(34),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = _headerActionFont,
            Radius = 10,
            BorderThickness = 1.35f,
        };
        button.FlatAppearance.BorderSize = 1;
        // The unscaled width is stored per button, so the rescale callback always starts from
        // design units and never rescales an already scaled width.
        _editorDesignWidths[button] = labelWidth;
        EditorMetrics(() =>
        {
            button.Width = ScaleEditorMetric(_editorDesignWidths[button]);
            button.Height = ScaleEditorMetric(34);
        });
        return button;
    }

    private EditorVectorButton CreateHeaderIconButton(GaldaVioIcon icon, string accessibleName, string tooltip)
    {
        // An empty text keeps the design width at RailTileDip, matching a rail tile's width.
        var button = CreateHeaderActionButton(string.Empty, RailTileDip);
        button.Icon = icon;
        button.IconOnly = true;
        button.AccessibleName = accessibleName;
        _editorToolTip.SetToolTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Window buttons are 42 × 32 design units, scaled both at creation and in the EditorMetrics
    /// callback.
    /// </summary>
    private EditorVectorButton CreateWindowButton(EditorWindowIcon icon)
    {
        var button = new EditorVectorButton
        {
            Width = ScaleEditorMetric(42), Height = ScaleEditorMetric(32), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            WindowIcon = icon, IconOnly = true, Radius = 8,
        };
        button.FlatAppearance.BorderSize = 0;
        EditorMetrics(() =>
        {
            button.Width = ScaleEditorMetric(42);
            button.Height = ScaleEditorMetric(32);
        });
        return button;
    }

    /// <summary>
    /// Tabs use a fixed 146 × 34 with no EditorMetrics callback, so this method never rescales
    /// them.
    /// </summary>
    private EditorVectorButton CreateInspectorTabButton(string text, bool selected)
    {
        _inspectorTabFont ??= AppTypography.CreateCommand(8.5f);
        var button = new EditorVectorButton
        {
            Text = text,
            Width = 146,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = _inspectorTabFont,
            Selected = selected,
            ShowSelectionIndicator = false,
            Radius = 8,
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
