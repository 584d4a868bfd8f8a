/*
 * Builds the rows of the settings pages and keeps them laid out as sizes change. Rows include
 * field labels, inputs, toggles, helper text, group headings and collapsible "Advanced" groups.
 * Each Add method places its controls at a running vertical offset y, passed by ref, and moves y
 * past them. Rows get absolute positions when they are created. So a later height change, from
 * theme picker reflow, helper text growth or a group expanding or collapsing, moves the sibling
 * controls below a threshold and grows the owning card, then lays out that card's grandparent
 * again. DPI changes rescale the shell, and also the group expansion heights it caches, relative
 * to the scale last applied. The file also supplies tooltip text for truncated controls, the
 * filename preview text and helpers for typed choice options.
 */
using System.Drawing;
using System.Globalization;
using GaldaVio.Core;
using GaldaVio.Imaging;
using WForms = System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm : ModernChromeForm, WForms.IMessageFilter
{
    /// <summary>
    /// Adds a divider, a disclosure toggle and a hidden content panel one pixel tall, and moves y
    /// past only the divider and the toggle. The rows that follow are meant to fill the content
    /// panel. The caller then passes their bottom to FinishAdvancedGroup, which sizes the panel and
    /// records how far the card grows on expansion.
    /// </summary>
    private SettingsAdvancedGroup AddAdvancedGroup(string sectionKey, string summary, ref int y)
    {
        y += 4;
        var divider = new SettingsDivider(_theme)
        {
            Left = RowLeft,
            Top = y,
            Width = RowWidth,
            Height = 1
        };
        Controls.Add(divider);
        y += 9;

        var toggle = new ModernActionButton(_theme) { Disclosure = true, Text = "Advanced" };
        toggle.DisclosureSummary = summary;
        toggle.Left = 16;
        toggle.Top = y;
        toggle.Width = 614;
        toggle.Height = 36;
        toggle.AccessibleName = $"Show advanced {SectionNavigationLabel(sectionKey)} settings";
        toggle.AccessibleDescription = $"{summary}. Technical settings that are not needed for everyday use.";
        // The panel's Top comes from the toggle's y, before y moves past the toggle. The panel
        // stays invisible until ToggleAdvancedGroup shows it.
        var content = new WForms.Panel
        {
            Left = RowLeft,
            Top = y + RowHeight + 8,
            Width = RowWidth,
            Height = 1,
            Margin = WForms.Padding.Empty,
            Padding = WForms.Padding.Empty,
            BackColor = _theme.Card,
            Visible = false,
            AccessibleName = $"Advanced {SectionNavigationLabel(sectionKey)} settings",
            AccessibleRole = WForms.AccessibleRole.Grouping
        };
        var group = new SettingsAdvancedGroup(sectionKey, toggle, content);
        // The lambda captures this group, so each toggle only flips its own group.
        toggle.Click += (_, _) => ToggleAdvancedGroup(group);
        // Registering the group lets DPI scaling and helper growth find it later.
        _advancedGroups.Add(group);
        Controls.Add(toggle);
        Controls.Add(content);
        y += 36 + 8;
        return group;
    }

    /// <summary>
    /// The contentBottom passed in is the y after the last row, which includes that row's trailing
    /// 8-pixel gap. The panel drops that gap, and the expansion delta adds it back as space below.
    /// Example: contentBottom 200 gives a panel height of 192 and a delta of 200. An empty group
    /// (contentBottom 0) gets height 1 and delta 9.
    /// </summary>
    private static void FinishAdvancedGroup(SettingsAdvancedGroup group, int contentBottom)
    {
        int height = Math.Max(1, contentBottom - 8);
        group.Content.Height = height;
        group.ExpansionDelta = height + 8;
    }

    /// <summary>
    /// Each factor is relative to the current layout, and _layoutScale keeps the running product.
    /// The navigation column width and the 64-pixel second row are recomputed from their base sizes
    /// times that product, so rounding does not compound. A null shell, a NaN or infinite factor,
    /// or a factor within 0.001 of 1 changes nothing.
    /// </summary>
    private void ScaleSettingsLayout(float factor)
    {
        if (_settingsShell is null || !float.IsFinite(factor) || Math.Abs(factor - 1f) < 0.001f)
            return;

        _layoutScale *= factor;
        _settingsShell.SuspendLayout();
        try
        {
            _settingsShell.Scale(new SizeF(factor, factor));
            if (_settingsShell.ColumnStyles.Count > 0)
                _settingsShell.ColumnStyles[0].Width = (float)Math.Round(_navigationWidth * _layoutScale);
            if (_settingsShell.RowStyles.Count > 1)
                _settingsShell.RowStyles[1].Height = (float)Math.Round(64 * _layoutScale);
            // ExpansionDelta is a cached number, not a control bound, so Scale does not touch it.
            // Without this step, expanding a group after a DPI change would grow its card by the
            // old-DPI amount.
            foreach (var group in _advancedGroups)
                group.ExpansionDelta = (int)Math.Round(group.ExpansionDelta * factor);
        }
        finally
        {
            _settingsShell.ResumeLayout(true);
        }

        // Each page's scroll host lays out again so its contents fit the rescaled shell.
        foreach (var host in _sectionScrollHosts.Values) host.PerformLayout();
    }

    protected override void WndProc(ref WForms.Message m)
    {
        // Answer WM_GETDPISCALEDSIZE with zero so Windows scales the window
        // size linearly; the layout itself is rescaled in OnDpiChanged.
        if (m.Msg == 0x02E4)
        {
            // Returning here skips base.WndProc, so the default handling never sees this message.
            m.Result = 0;
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Example: a move from 96 to 144 DPI with _layoutScale 1 gives a factor of 1.5. Moving back to
    /// 96 then gives 96 / 96 / 1.5 ≈ 0.667, which returns the layout to scale 1.
    /// </summary>
    protected override void OnDpiChanged(WForms.DpiChangedEventArgs e)
    {
        // Scale the layout from the scale it was last laid out at to the
        // new DPI before WinForms applies the suggested window bounds.
        float factor = e.DeviceDpiNew / 96f / _layoutScale;
        ScaleSettingsLayout(factor);
        base.OnDpiChanged(e);

        // Lay the pages out again at the width the shell settled on.
        foreach (var host in _sectionScrollHosts.Values)
            host.PerformLayout();
        // The save status is placed last, after the pages have settled at their new width.
        PositionSaveStatus();
    }


    #region Advanced group interaction

    /// <summary>
    /// Flips a group open or closed. On collapse, focus moves to the toggle first so it does not
    /// stay inside content that is about to be hidden. Any running transition is disposed before a
    /// new one starts, so a quick second click replaces the animation rather than stacking a second
    /// one.
    /// </summary>
    private static void ToggleAdvancedGroup(SettingsAdvancedGroup group)
    {
        bool expanded = !group.Expanded;
        if (!expanded && group.Content.ContainsFocus)
            group.Toggle.Focus();
        group.Expanded = expanded;
        group.Transition?.Dispose();
        group.Transition = null;
        BeginAdvancedContentTransition(group, expanded);
        group.Toggle.Expanded = expanded;
        group.Toggle.AccessibleName = expanded
            ? $"Hide advanced {SectionNavigationLabel(group.SectionKey)} settings"
            : $"Show advanced {SectionNavigationLabel(group.SectionKey)} settings";
        // The accessibility notification needs a window handle, so it is skipped before the toggle
        // has one.
        if (group.Toggle.IsHandleCreated)
            group.Toggle.NotifyAccessibleNameAndStateChanged();
        // A group without an owner card only changes visibility. Only a card is resized.
        if (group.OwnerCard is null)
            return;

        int delta = expanded ? group.ExpansionDelta : -group.ExpansionDelta;
        // The card never shrinks below 80 pixels, even when subtracting the delta would take it
        // lower.
        group.OwnerCard.Height = Math.Max(80, group.OwnerCard.Height + delta);
        group.Content.BringToFront();
        group.OwnerCard.PerformLayout();
        group.OwnerCard.Invalidate();
    }

    /// <summary>
    /// Shows the content directly when it has no parent, when motion is disabled, or when the
    /// parent has no handle yet. Otherwise it animates a sprite drawn from a snapshot of the
    /// content. While the sprite exists the real panel is hidden. At the end, SettleVisibility
    /// reads group.Expanded, so the final visibility follows the latest toggle, not the one that
    /// started this animation.
    /// </summary>
    private static void BeginAdvancedContentTransition(SettingsAdvancedGroup group, bool expanded)
    {
        WForms.Control content = group.Content;
        WForms.Control? parent = content.Parent;
        if (parent is null || !UiMotion.Enabled || !parent.IsHandleCreated)
        {
            content.Visible = expanded;
            return;
        }

        // The content is made visible before the sprite is created, so the snapshot callback can
        // render it.
        content.Visible = true;
        var bounds = new RectangleF(content.Left, content.Top, content.Width, content.Height);
        CompositionSprite? transition;
        if (expanded)
        {
            transition = CompositionSprites.FadeRise(parent, bounds, DrawContent, 4f, 200, SettleVisibility);
        }
        else
        {
            transition = CompositionSprites.Create(parent, bounds, DrawContent);
            // Create may return null, hence the null-conditional call. In that case there is no
            // animation, and the next line hides the content at once.
            transition?.AnimateOpacity(0f, 120, MotionEasing.Standard, SettleVisibility);
        }
        group.Transition = transition;
        // When no sprite was created, an expanding group shows its panel directly and a collapsing
        // one hides it.
        content.Visible = expanded && transition is null;

        void DrawContent(Graphics graphics)
        {
            // Max(1, …) keeps the bitmap at least one pixel on each side, because a Bitmap cannot
            // be created with a zero width or height.
            using var snapshot = new Bitmap(Math.Max(1, content.Width), Math.Max(1, content.Height));
            content.DrawToBitmap(snapshot, new Rectangle(0, 0, snapshot.Width, snapshot.Height));
            graphics.DrawImage(snapshot, 0, 0);
        }

        void SettleVisibility() => content.Visible = group.Expanded;
    }

    #endregion

    #region Row controls

    /// <summary>
    /// Row constants are in page coordinates, and subtracting host.OriginX converts them to the
    /// parent's coordinates. The label ends 16 pixels before FieldLeft.
    /// </summary>
    private ModernTextLabel AddFieldLabel(SettingsRowHost host, string text, int top)
    {
        var label = new ModernTextLabel
        {
            Text = text,
            Left = RowLeft - host.OriginX,
            Top = top,
            Width = FieldLeft - RowLeft - 16,
            Height = RowHeight,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = AppTypography.CreateLabel(9f, GraphicsUnit.Point),
            ForeColor = _theme.Text,
            Tag = "settings-field-label"
        };
        host.Parent.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// The label and the field share the same Top, and y then moves down one row plus an 8-pixel
    /// gap.
    /// </summary>
    private T AddFieldRow<T>(SettingsRowHost host, string label, T field, ref int y, int width) where T : WForms.Control
    {
        AddFieldLabel(host, label, y);
        field.SetBounds(FieldLeft - host.OriginX, y, width, RowHeight);
        host.Parent.Controls.Add(field);
        y += RowHeight + 8;
        return field;
    }

    /// <summary>
    /// The "Theme" label takes a full row of its own. The picker sits below it at full row width
    /// and is anchored so it stretches with the page.
    /// </summary>
    private ThemePickerGrid AddThemePickerRow(SettingsRowHost host, ref int y)
    {
        AddFieldLabel(host, "Theme", y);
        y += RowHeight;
        var picker = new ThemePickerGrid(GaldaVioThemeCatalog.Themes, _theme)
        {
            Left = RowLeft - host.OriginX,
            Top = y,
            Width = RowWidth,
            Anchor = WForms.AnchorStyles.Left | WForms.AnchorStyles.Top | WForms.AnchorStyles.Right
        };
        host.Parent.Controls.Add(picker);
        // Height is measured from the viewport width while the docked scroll
        // host is still settling its final width. Re-running layout here
        // removes that initial gap before following rows are placed; later
        // narrowing still flows through the ordinary resize reflow below.
        picker.PerformLayout();
        y += picker.Height + 8;
        // Later changes in measured height go to ReflowThemePickerRows with the signed difference.
        picker.ContentHeightChanged += delta => ReflowThemePickerRows(picker, delta);
        return picker;
    }

    // Rows are laid out at creation, so a picker whose measured height
    // changes must close or reopen the gap below it and grow the hosting
    // section. The page scroll range and anchored navigation follow the
    // same host.
    private static void ReflowThemePickerRows(ThemePickerGrid picker, int delta)
    {
        // Only a picker that sits directly in a section card is reflowed.
        if (picker.Parent is not SettingsSectionCard section)
            return;
        // Picker.Bottom already includes the delta, so the threshold is the old bottom. Example: a
        // bottom of 300 after growing by 40 gives a threshold of 260. Every other control with Top
        // ≥ 260 moves down 40, and the section grows by 40. A negative delta moves them up
        // instead.
        int threshold = picker.Bottom - delta;
        section.SuspendLayout();
        try
        {
            foreach (WForms.Control control in section.Controls)
            {
                if (!ReferenceEquals(control, picker) && control.Top >= threshold)
                    control.Top += delta;
            }
            section.Height += delta;
        }
        finally
        {
            section.ResumeLayout();
        }
        section.Parent?.Parent?.PerformLayout();
    }

    /// <summary>
    /// Returns null, and adds no row, when AV1 is unsupported, so callers must treat the row as
    /// absent. Index 1 means AV1, and any other stored codec selects H.264.
    /// </summary>
    private ModernChoice? AddRecordingCodecRow(
        SettingsRowHost rows,
        AppSettings settings,
        ref int y)
    {
        if (!NvencH264Encoder.SupportsAv1)
            return null;

        var choice = AddChoiceRow(rows, "Recording format", ref y);
        choice.Items.AddRange(["H.264", "AV1"]);
        choice.SelectedIndex = settings.RecordingCodec == RecordingVideoCodec.Av1 ? 1 : 0;
        choice.AccessibleName = "Recording video format";
        // Each change in selection schedules an autosave.
        choice.SelectedIndexChanged += (_, _) => QueueAutosave();
        AddHelper(rows, "AV1 recordings are a little smaller. Some older players and video editors cannot open AV1.", ref y, underField: true);
        return choice;
    }

    private ModernChoice AddChoiceRow(SettingsRowHost host, string label, ref int y, int width = FieldWidth) =>
        AddFieldRow(host, label, CreateChoice(0, 0, width), ref y, width);

    private ModernTextField AddTextRow(SettingsRowHost host, string label, string text, ref int y, int width = FieldWidth) =>
        AddFieldRow(host, label, CreateTextField(0, 0, width, text), ref y, width);

    /// <summary>
    /// The field is always NumberWidth wide. A unit label is added only when unit is non-empty.
    /// </summary>
    private ModernNumberBox AddNumberRow(
        SettingsRowHost host,
        string label,
        decimal minimum,
        decimal maximum,
        decimal value,
        string unit,
        ref int y,
        decimal increment = 1)
    {
        var field = AddFieldRow(host, label, CreateNumber(0, 0, NumberWidth, minimum, maximum, value, increment), ref y, NumberWidth);
        if (!string.IsNullOrEmpty(unit))
            AddFieldUnit(host, field, unit);
        return field;
    }

    /// <summary>
    /// The unit sits 10 pixels right of the field and stretches to RowRight. It is never narrower
    /// than 40 pixels.
    /// </summary>
    private ModernTextLabel AddFieldUnit(SettingsRowHost host, WForms.Control field, string text)
    {
        var label = new ModernTextLabel
        {
            Text = text,
            Left = field.Right + 10,
            Top = field.Top,
            Width = Math.Max(40, RowRight - host.OriginX - field.Right - 10),
            Height = RowHeight,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = AppTypography.Create(HelperSize, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
            ForeColor = _theme.MutedText,
            AutoEllipsis = false,
            Tag = "settings-unit"
        };
        host.Parent.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// An unpackaged app shows the saved setting. A packaged app asks
    /// StartWithWindows.PackagedStatus instead. If Windows blocks startup, the toggle is disabled
    /// and the full-width helper explains where to turn it back on.
    /// </summary>
    private ModernToggle AddStartWithWindowsRow(SettingsRowHost host, AppSettings settings, ref int y)
    {
        bool enabled, startupBlocked;
        if (!PackagedApp.IsPackaged)
        {
            enabled = settings.StartWithWindows;
            startupBlocked = false;
        }
        else
        {
            (enabled, startupBlocked) = StartWithWindows.PackagedStatus();
        }
        var toggle = AddToggleRow(host, "Start with Windows", enabled, ref y);
        toggle.Enabled = !startupBlocked;
        AddHelper(host, startupBlocked
            ? "Turned off in Windows Settings > Apps > Startup."
            : "Starts quietly in the tray so your shortcuts work right after you sign in.", ref y, underField: false);
        return toggle;
    }

    /// <summary>
    /// The toggle spans the whole row and carries its own text, so no separate field label is
    /// added.
    /// </summary>
    private ModernToggle AddToggleRow(SettingsRowHost host, string text, bool value, ref int y)
    {
        var toggle = CreateToggle(text, RowLeft - host.OriginX, y, RowWidth, value);
        toggle.Height = RowHeight;
        host.Parent.Controls.Add(toggle);
        y += RowHeight + 8;
        return toggle;
    }

    /// <summary>
    /// Top = y − 8 pulls the helper up into the gap left by the previous row's +8, and under-field
    /// helpers sit 2 pixels lower. Height is measured from the longer of text and knownText by
    /// character count. Example: 9-character text with 40-character knownText measures the
    /// knownText. The next y is the label's bottom plus 10.
    /// </summary>
    private ModernTextLabel AddHelper(SettingsRowHost host, string text, ref int y, bool underField = true,
        int helperLines = 1, string? knownText = null, string tag = "settings-helper")
    {
        int left = underField ? FieldLeft : RowLeft;
        int width = underField ? FieldWidth : RowRight - RowLeft - 56;
        // The "settings-preview" tag gets a 9-point font and the normal text colour. All other
        // helpers use HelperSize and the muted colour.
        Font helperFont = tag == "settings-preview"
            ? AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body)
            : AppTypography.Create(HelperSize, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        // Pre-size to the longest text the caller will bind to this label, so
        // content later assigned to the label does not outgrow its original
        // height and overlap the next row.
        string measured = string.IsNullOrEmpty(knownText) || knownText.Length < text.Length ? text : knownText;
        int height = MeasureWrappedHeight(measured, helperFont, width, helperLines);
        var label = new ModernTextLabel
        {
            Text = text,
            Left = left - host.OriginX,
            Top = y - 8 + (underField ? 2 : 0),
            Width = width,
            Height = height,
            Font = helperFont,
            ForeColor = tag == "settings-preview" ? _theme.Text : _theme.MutedText,
            WrapText = true,
            AutoEllipsis = false,
            Tag = tag
        };
        // Every later text change is routed to FitHelperHeight.
        label.TextChanged += (_, _) => FitHelperHeight(label);
        host.Parent.Controls.Add(label);
        y = label.Bottom + 8 + 2;
        return label;
    }

    // The control's constructor text and any later binding both pass through
    // here, so content assigned only after the window opened - the updater's
    // release name, an install care detail - wraps to its true height instead
    // of the first assignment's. Growing keeps the content inside the window
    // without resizing it or moving the rest of the page under the user's
    // eyes.
    private void FitHelperHeight(ModernTextLabel label)
    {
        // AddHelper measured at 96 DPI, but this method measures at the window's DeviceDpi. It
        // only ever grows a label: a negative growth falls below the threshold and returns. It
        // does nothing before the handle exists, after disposal, or for labels that ellipsize
        // instead of wrapping.
        if (!IsHandleCreated || IsDisposed || label.AutoEllipsis || !label.WrapText || label.Parent is not { } parent)
            return;

        int wanted = MeasureWrappedHeight(label.Text, label.Font, label.Width, 1, DeviceDpi);
        int growth = wanted - label.Height;

        // A few device pixels is ordinary rounding, not content that failed
        // to fit, and growing for it would reflow every page below.
        if (growth < (int)Math.Ceiling(4d * DeviceDpi / 96d))
            return;

        // The old bottom is captured before the height changes, so that it selects exactly the
        // controls that were below the label.
        int baseline = label.Bottom;
        parent.SuspendLayout();
        try
        {
            label.Height = wanted;
            foreach (WForms.Control sibling in parent.Controls)
                if (!ReferenceEquals(sibling, label) && sibling.Top >= baseline)
                    sibling.Top += growth;
            GrowHelperOwner(parent, growth);
        }
        finally
        {
            parent.ResumeLayout();
        }
    }

    // The siblings move with the parent, but the parent's own bounds still
    // encode the pre-growth height: the edges the rules and the page measure,
    // and an expanded disclosure's remembered height. Without this the text
    // renders into space the card no longer claims.
    private void GrowHelperOwner(WForms.Control parent, int delta)
    {
        // A section card grows directly, and its grandparent lays out again so the page scroll
        // range follows.
        if (parent is SettingsSectionCard section)
        {
            section.Height += delta;
            section.Parent?.Parent?.PerformLayout();
            return;
        }

        // Any other parent is looked up among the advanced groups' content panels. A parent that
        // matches neither is left unchanged.
        var group = _advancedGroups.FirstOrDefault(candidate => ReferenceEquals(candidate.Content, parent));
        if (group is null)
            return;

        group.Content.Height += delta;
        // An expanded group's card already contains its content, so its own
        // height grows now. A collapsed one carries the difference on the
        // group instead, and its card picks it up at expansion time.
        group.ExpansionDelta += delta;
        if (group.Expanded && group.OwnerCard is { } ownerCard)
        {
            ownerCard.Height += delta;
            ownerCard.Parent?.Parent?.PerformLayout();
        }
    }

    #endregion

    #region Collateral help

    /// <summary>
    /// Walks the control tree recursively but does not descend into number boxes or text fields.
    /// Tip text is computed on each MouseEnter, so it reflects the current text and width at hover
    /// time.
    /// </summary>
    private void AttachFitTips(WForms.Control root)
    {
        foreach (WForms.Control control in root.Controls)
        {
            if (control is ModernToggle or ModernChoice or SettingsNavigationButton or RoundedTextBadge
                or ModernActionButton { Disclosure: false, IconOnly: false, RailTile: false }
                or ModernTextLabel { AutoEllipsis: true })
            {
                control.MouseEnter += (_, _) => _fitTip.SetToolTip(control, FitTipText(control));
            }
            if (control.HasChildren && control is not ModernNumberBox and not ModernTextField)
                AttachFitTips(control);
        }
    }

    /// <summary>
    /// While a save has failed, the save status always shows the failure message, whether or not
    /// its text fits.
    /// </summary>
    private string? FitTipText(WForms.Control control) =>
        ReferenceEquals(control, _saveStatus) && _saveFailure is not null
            ? _saveFailure
            : TruncatedText(control);

    // Truncation is judged by whether the full text fits the space the
    // control leaves for it.
    private static string? TruncatedText(WForms.Control control)
    {
        // Each control type reserves room for its own chrome, scaled by DPI. Example: at 144 DPI a
        // toggle reserves round(48 × 1.5) = 72 pixels. The full text is returned only when its
        // single-line width exceeds the remaining space.
        float scale = control.DeviceDpi / 96f;
        (string text, int available) = control switch
        {
            ModernToggle toggle => (toggle.Text, toggle.Width - (int)Math.Round(48 * scale)),
            ModernChoice choice => (Convert.ToString(SelectedChoiceItem(choice), CultureInfo.CurrentCulture) ?? string.Empty, choice.Width - (int)Math.Round(40 * scale)),
            SettingsNavigationButton nav => (nav.Text, nav.Width - (int)Math.Round(50 * scale)),
            _ => (control.Text, control.Width)
        };
        // CreateGraphics needs a window handle, so a control without one, or with empty text, gets
        // no tip.
        if (string.IsNullOrEmpty(text) || !control.IsHandleCreated)
            return null;
        using Graphics graphics = control.CreateGraphics();
        return AppTypography.MeasureSingleLine(graphics, text, control.Font).Width > available ? text : null;
    }

    /// <summary>
    /// Here showRule only adds 16 pixels of space above the heading. The heading is 24 pixels tall,
    /// and y then moves down 34 pixels.
    /// </summary>
    private void AddGroupHeading(SettingsRowHost host, string text, ref int y, bool showRule = true)
    {
        if (showRule)
        {
            y += 16;
        }
        var label = new ModernTextLabel
        {
            Text = text,
            Left = RowLeft - host.OriginX,
            Top = y,
            Width = RowWidth,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = AppTypography.CreateHeading(10.5f, GraphicsUnit.Point),
            ForeColor = _theme.Text,
            AutoEllipsis = true,
            Tag = "settings-group"
        };
        host.Parent.Controls.Add(label);
        y += label.Height + 10;
    }

    // Measures wrapped text with GDI+ at the given resolution.
    private static int MeasureWrappedHeight(string text, Font font, int width, int minimumLines, float dpi = 96f)
    {
        using var bitmap = new Bitmap(1, 1);
        bitmap.SetResolution(dpi, dpi);
        using var graphics = Graphics.FromImage(bitmap);
        int lineHeight = (int)Math.Ceiling(font.GetHeight(graphics));
        int measured = string.IsNullOrEmpty(text)
            ? 0
            : (int)Math.Ceiling(graphics.MeasureString(text, font, Math.Max(1, (int)(width * 0.97))).Height);
        return Math.Max(measured, lineHeight * Math.Max(1, minimumLines)) + 2;
    }

    /// <summary>
    /// Measures at the bitmap's default resolution, not at the window's DPI.
    /// </summary>
    private static int MeasureTextWidth(string text, Font font)
    {
        using var bitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(bitmap);
        var size = AppTypography.MeasureSingleLine(graphics, text, font);
        return size.Width;
    }

    // Button captions are measured in the command font and padded.
    private static int FitButtonWidth(string text, int minimum)
    {
        using var font = AppTypography.CreateCommand(9f, GraphicsUnit.Point);
        return Math.Max(minimum, MeasureTextWidth(text, font) + CompactRowHeight);
    }

    private static SettingsChoiceOption<T> Option<T>(T value, string label) => new(value, label);

    /// <summary>
    /// When selected matches no option, FindOptionIndex returns −1, and Max turns that into the
    /// first item.
    /// </summary>
    private static void AddOptions<T>(ModernChoice choice, T selected, params SettingsChoiceOption<T>[] options)
    {
        foreach (var option in options)
            choice.Items.Add(option);
        choice.SelectedIndex = Math.Max(0, FindOptionIndex(choice, selected));
    }

    /// <summary>
    /// Returns the first matching item. Items of other option types are skipped.
    /// </summary>
    private static int FindOptionIndex<T>(ModernChoice choice, T value)
    {
        for (int i = 0; i < choice.Items.Count; i++)
            if (choice.Items[i] is SettingsChoiceOption<T> option && EqualityComparer<T>.Default.Equals(option.Value, value))
                return i;
        return -1;
    }

    /// <summary>
    /// Returns fallback when nothing is selected or the selection is not an option of type T.
    /// </summary>
    private static T SelectedOptionValue<T>(ModernChoice choice, T fallback) =>
        SelectedChoiceItem(choice) is SettingsChoiceOption<T> option ? option.Value : fallback;

    /// <summary>
    /// Index 1 is the option that recaptures after the picker closes. Any other index describes
    /// using the pixels on screen during selection.
    /// </summary>
    private static string AreaCaptureTimingHelp(int selectedIndex) => selectedIndex == 1
        ? "Recaptures after the picker closes, so moving content is current."
        : "Uses the pixels shown while you select.";

    /// <summary>
    /// Splits at the first '+'. Example: "1.2.3+abc" gives ("1.2.3", "abc"). Text without a '+'
    /// gives an empty build.
    /// </summary>
    private static (string Version, string Build) SplitProductVersion(string productVersion)
    {
        int suffixStart = productVersion.IndexOf('+', StringComparison.Ordinal);
        return suffixStart < 0
            ? (productVersion, string.Empty)
            : (productVersion[..suffixStart], productVersion[(suffixStart + 1)..]);
    }
    #endregion

    #region Shortcut guidance

    /// <summary>
    /// Settings are built with the last valid hotkeys, so a shortcut currently being edited does
    /// not block the preview. Example: 144 DPI gives scalePercent 150 and deviceScale "1.5". The
    /// current time goes into the example name.
    /// </summary>
    private void UpdateFileNamePreview()
    {
        var recipe = ExportRecipe.FromSettings(BuildSettings(_lastValidHotkeys));
        int scalePercent = (int)Math.Round(DeviceDpi * 100d / 96d);
        string deviceScale = (DeviceDpi / 96d).ToString("0.###", CultureInfo.InvariantCulture);
        string example = FileNameTemplateFormatter.CreatePreviewFileName(
            recipe,
            PreviewSourceWidth,
            PreviewSourceHeight,
            deviceScale,
            DateTime.Now);
        _fileNamePreview.Text = $"Preview: {example}";
        _fileNamePreview.AccessibleName = $"Filename preview: {example}";
        _fileNamePreviewNote.Text = FileNamePreviewNote(
            FileNameTemplateFormatter.FindUnknownTokens(_fileNameTemplate.Text), scalePercent);
    }

    /// <summary>
    /// The count switch picks singular or plural wording for unknown tokens. The doubled braces
    /// write literal {app}, {title} and {n} into the note.
    /// </summary>
    private static string FileNamePreviewNote(IReadOnlyList<string> unknownTokens, int scalePercent = 100)
    {
        // The example dimensions only make the preview concrete; they are
        // formatted with the invariant culture.
        string example = string.Create(CultureInfo.InvariantCulture, $"Example: a {PreviewSourceWidth} × {PreviewSourceHeight} capture at {scalePercent}% display scale.");
        string unknown = unknownTokens.Count switch
        {
            0 => string.Empty,
            1 => $" {unknownTokens[0]} is not a token and stays as typed.",
            _ => $" {string.Join(", ", unknownTokens)} are not tokens and stay as typed."
        };
        return $"{example}{unknown} Tokens: {string.Join(' ', FileNameTemplateFormatter.SupportedTokens)} ({{app}}/{{title}} = app and window title when the capture started; {{n}} = 001, 002, ... next free number in the folder)";
    }

    /// <summary>
    /// Clearing the error flag makes SettingsLabelColor give the status label the muted colour
    /// again.
    /// </summary>
    private void ShowShortcutGuidance()
    {
        _shortcutValidationIsError = false;
        _shortcutValidation.Text = ShortcutGuidance;
        _shortcutValidation.ForeColor = _theme.MutedText;
    }
    #endregion

    /// <summary>
    /// Colours follow the label's Tag. The status label turns to the danger colour only while the
    /// shortcut error flag is set. Untagged and unknown tags are muted.
    /// </summary>
    private Color SettingsLabelColor(WForms.Label label) =>
        (label.Tag as string) switch
        {
            "settings-section" or "settings-preview" or "settings-version" or "settings-shell-title" or "settings-field-label" or "settings-group" =>
                _theme.Text,
            "settings-status" when _shortcutValidationIsError => _theme.StatusDanger,
            _ => _theme.MutedText
        };

    /// <summary>
    /// Unknown keys only get their first letter capitalised, so "video" becomes "Video", and an
    /// empty key reads as "section".
    /// </summary>
    private static string SectionNavigationLabel(string sectionKey) => sectionKey switch
    {
        "quick-access" => "Quick capture",
        "ocr" => "Text recognition",
        "about-diagnostics" => "About & diagnostics",
        _ => sectionKey.Length == 0
            ? "section"
            : char.ToUpperInvariant(sectionKey[0]) + sectionKey[1..]
    };
}
