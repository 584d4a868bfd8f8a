/*
 * Builds and runs the shell of the settings window. BuildModernSettingsShell takes the form's flat
 * children, which must already be laid out, and cuts them into section cards at each
 * "settings-section:" heading label. Each card gets its own hidden scroll host in a two-column
 * table, with a navigation column on the left and a save-status footer. The navigation buttons
 * call SelectSettingsSection, which shows one host at a time, so sections can only be selected
 * after the shell has filled _sectionScrollHosts. While the handle exists, an application-wide
 * message filter takes focus away from a focused number or text editor when a pointer goes down
 * elsewhere in the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm : ModernChromeForm, IMessageFilter {
    private void SettingsFormClosed(object sender, FormClosedEventArgs eventArgs) {
        // The prewarm timer is disposed with a null check because it may never have been created,
        // unlike the two other timers.
        _autoSaveTimer.Dispose();
        _aeroRefreshTimer.Dispose();
        _handlePrewarmTimer?.Dispose();
    }

    private void PrewarmThemePicker() {
        // Reading Handle forces the native window to be created now, for the picker and then for
        // each of its descendants, rather than on first display.
        _ = _colorThemeChoice.Handle;
        foreach (Control candidate in EnumerateControls(_colorThemeChoice)) _ = candidate.Handle;
    }

    protected override void OnLoad(EventArgs eventArgs) {
        // This compares the monitor's DPI ratio with the scale the layout was already built at.
        // For example, DeviceDpi 192 with _layoutScale 1.5 gives 2 / 1.5 ≈ 1.333, so the layout,
        // minimum size and client size all grow by a third. A ratio within 0.001 of 1 skips
        // rescaling.
        float monitorScale = DeviceDpi / 96f / _layoutScale;
        if (Math.Abs(monitorScale - 1) > 0.001f) {
            // The client size is captured before ScaleSettingsLayout runs, so the new size is
            // computed from the unscaled value.
            Size clientSize = ClientSize;
            ScaleSettingsLayout(monitorScale);
            MinimumSize = new Size((int)Math.Round(MinimumSize.Width * monitorScale), (int)Math.Round(MinimumSize.Height * monitorScale));
            ClientSize = new Size((int)Math.Round(clientSize.Width * monitorScale), (int)Math.Round(clientSize.Height * monitorScale));
            // The window is clamped before it is centered, so centering uses the size that
            // actually fits the working area.
            DpiLayout.ClampToWorkingArea(this);
            DpiLayout.CenterOnScreen(this);
        }
        base.OnLoad(eventArgs);
    }

    protected override void OnHandleCreated(EventArgs eventArgs) {
        base.OnHandleCreated(eventArgs);
        // The flag stops the filter from being added twice when the handle is created again.
        // OnHandleDestroyed clears the flag so a later handle installs the filter afresh.
        if (_focusMessageFilterInstalled) return;
        Application.AddMessageFilter(this);
        _focusMessageFilterInstalled = true;
    }

    protected override void OnHandleDestroyed(EventArgs eventArgs) {
        if (_focusMessageFilterInstalled) {
            Application.RemoveMessageFilter(this);
            _focusMessageFilterInstalled = false;
        }
        base.OnHandleDestroyed(eventArgs);
    }

    public bool PreFilterMessage(ref Message message) {
        // Only the four listed message ids are treated as pointer-down. Any other message, or a
        // hidden or handleless form, passes through untouched.
        bool pointerDown = message.Msg is 0x0201 or 0x0204 or 0x0207 or 0x020B;
        if (!pointerDown || !Visible || !IsHandleCreated) return false;

        Control target = Control.FromChildHandle(message.HWnd);
        // Clicks in other forms are ignored, because FindForm must resolve to this form.
        if (target is null || target.FindForm() != this) return false;

        Control editor = FindFocusedSettingsEditor();
        // A click inside the focused editor itself (or one of its children) keeps focus where it
        // is.
        if (editor is null || IsControlWithin(editor, target)) return false;

        // The refocus is posted with BeginInvoke so that the click is processed first. The focus
        // check is repeated when the callback runs, so an editor that already lost focus through
        // the click is left alone.
        Control editorToRelease = editor;
        try {
            BeginInvoke(() => {
                if (IsDisposed || !IsHandleCreated || !editorToRelease.ContainsFocus) return;
                ActiveControl = null;
                NativeMethods.SetFocus(Handle);
            });
        } catch (InvalidOperationException) {
        }
        // The filter always returns false, so every message is still dispatched normally; it only
        // queues a focus change on the side.
        return false;
    }

    private Control FindFocusedSettingsEditor() {
        // This returns the first matching editor in enumeration order that contains focus. A
        // container of another type that holds focus does not match.
        foreach (Control candidate in EnumerateControls(this))
            if (candidate.ContainsFocus && candidate is ModernNumberBox or ModernTextField) return candidate;
        return null;
    }

    private static bool IsControlWithin(Control ancestor, Control control) {
        // The walk starts at the control itself, so a control counts as within itself.
        for (Control current = control; current is not null; current = current.Parent)
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }

    private void BuildModernSettingsShell(ModernActionButton close) {
        // The children are copied to an array before Controls.Clear, because they are re-parented
        // into cards below.
        Control[] originalChildren = Controls.Cast<Control>().ToArray();
        Controls.Clear();

        // With no children the fallback is AeroDragPreviewMs. Otherwise the bottom is the lowest
        // child's Bottom plus 28, and it bounds the last section.
        int contentBottom = originalChildren.Length == 0
            ? AeroDragPreviewMs
            : originalChildren.Max(control => control.Bottom) + 28;
        Label[] sectionHeadings = originalChildren
            .OfType<Label>()
            .Where(label => label.Name.StartsWith("settings-section:", StringComparison.Ordinal))
            .OrderBy(label => label.Top)
            .ToArray();
        _sectionCards.Clear();
        _sectionScrollHosts.Clear();
        for (int sectionIndex = 0; sectionIndex < sectionHeadings.Length; sectionIndex++) {
            Label section = sectionHeadings[sectionIndex];
            // The headings were already filtered by the prefix, so the first branch is the one
            // taken. [17..] drops the 17-character "settings-section:" prefix, turning
            // "settings-section:capture" into "capture".
            string sectionKey = section.Name.StartsWith("settings-section:", StringComparison.Ordinal)
                ? section.Name[17..]
                : section.Text.ToLowerInvariant();
            int originalTop = section.Top;
            int nextTop = sectionIndex + 1 < sectionHeadings.Length ? sectionHeadings[sectionIndex + 1].Top : contentBottom;
            // Worked example: a heading at 120 followed by one at 300 gives top = 110, bottom =
            // max(190, 290) = 290 and a card height of 180. The 80 floor keeps a card visible even
            // when headings are close together.
            int top = Math.Max(8, originalTop - 10);
            int bottom = Math.Max(top + 80, nextTop - 10);
            var card = new SettingsSectionCard(_theme) {
                Left = 12,
                Top = top,
                Width = 646,
                Height = bottom - top,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AccessibleName = section.Text + " settings",
                AccessibleRole = AccessibleRole.Grouping
            };
            // If two headings share a key, the later card replaces the earlier one in the
            // dictionary.
            _sectionCards[sectionKey] = card;
            // Advanced groups are linked to their card by section key before the children move.
            foreach (SettingsAdvancedGroup group in _advancedGroups.Where(group => group.SectionKey == sectionKey)) group.OwnerCard = card;

            // Every child whose Top lies in [originalTop, nextTop), the heading included, moves
            // into the card. Its Top is rebased to card coordinates, so a child at 120 in a card
            // starting at 110 ends at 10. Children above the first heading are not moved.
            foreach (Control child in originalChildren.Where(control => control.Top >= originalTop && control.Top < nextTop).OrderBy(control => control.Top).ThenBy(control => control.Left).ToArray()) {
                child.Parent = card;
                child.Top -= top;
            }
            AddSectionResetButton(sectionKey, section.Text, card);
        }
        // The width is measured from the headings before the table column is created, since the
        // first column uses it as an absolute width.
        _navigationWidth = MeasureNavigationWidth(sectionHeadings);

        var settingsShell = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = _theme.ShellTop
        };
        _settingsShell = settingsShell;
        _glassSurfaces.Add(settingsShell);
        // The navigation column is fixed and the content column takes the rest. The footer row is
        // 64 pixels high and the content row fills the remaining height. Navigation spans both
        // rows.
        settingsShell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _navigationWidth));
        settingsShell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        settingsShell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        settingsShell.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        Panel settingsNavigation = BuildSettingsNavigation(sectionHeadings);
        settingsShell.Controls.Add(settingsNavigation, 0, 0);
        settingsShell.SetRowSpan(settingsNavigation, 2);
        var viewportFrame = new Panel {
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 12, 12, 10),
            Margin = Padding.Empty,
            BackColor = _theme.ShellTop
        };
        _settingsViewportFrame = viewportFrame;
        _glassSurfaces.Add(viewportFrame);

        // Each card is nested as card → page → scroll host → section frame → viewportFrame. Both
        // frame and host start hidden until SelectSettingsSection reveals one.
        foreach (KeyValuePair<string, SettingsSectionCard> item in _sectionCards) {
            string sectionKey = item.Key;
            SettingsSectionCard sectionCard = item.Value;
            var sectionPage = new SettingsSectionPage();
            sectionPage.BackColor = _theme.Card;
            sectionPage.Width = 646;
            sectionPage.Height = Math.Max(1, sectionCard.Height);
            sectionPage.Margin = Padding.Empty;
            sectionPage.Padding = Padding.Empty;
            sectionCard.Parent = sectionPage;
            sectionCard.SetBounds(0, 0, 646, sectionCard.Height);
            var viewport = new SettingsSectionFrame(_theme) {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Visible = false,
                AccessibleName = sectionCard.AccessibleName,
                AccessibleRole = AccessibleRole.Grouping
            };
            viewportFrame.Controls.Add(viewport);
            ModernScrollHost sectionHost = new(sectionPage, sectionPage.Height, _theme) {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Visible = false,
                AccessibleName = SectionNavigationLabel(sectionKey) + " settings",
                ContentHeightProvider = () => sectionCard.Bottom
            };
            sectionHost.BackColor = _theme.Card;
            sectionPage.BackColor = _theme.Card;
            viewport.Controls.Add(sectionHost);
            RegisterSettingsContentLayer(sectionHost);
            RegisterSettingsContentLayer(sectionPage);
            sectionCard.SizeChanged += (_, _) => sectionHost.RefreshContentHeight();
            _sectionScrollHosts[sectionKey] = sectionHost;
        }
        settingsShell.Controls.Add(viewportFrame, 1, 0);

        var footer = new Panel {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(14, 10, 14, 10),
            BackColor = _theme.ShellTop
        };
        _settingsFooter = footer;
        _glassSurfaces.Add(footer);
        // The badge starts out reading "Saved". The spinner and the Retry button share the footer
        // and are placed by PositionFooterActions.
        _saveStatus = new RoundedTextBadge {
            Text = "Saved",
            Left = 14,
            Top = 14,
            Width = 230,
            Height = 30,
            Radius = 0,
            BackColor = _theme.ShellTop,
            ForeColor = _theme.MutedText,
            Font = AppTypography.Create(HelperSize, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body),
            AccessibleName = "Settings save status"
        };
        footer.Controls.Add(_saveStatus);
        _saveSpinner = new SaveStatusGlyph(_theme) { Top = 19, Size = new Size(SectionGap, SectionGap), AccessibleName = "Save status" };
        footer.Controls.Add(_saveSpinner);
        _retrySave = new ModernActionButton(_theme, false) {
            Text = "Retry",
            Width = FitButtonWidth("Retry", 72),
            Height = CompactRowHeight,
            Top = 13,
            Visible = false,
            AccessibleName = "Retry saving settings"
        };
        // Retry reruns the auto-save action through RunMutation with false as its second argument.
        _retrySave.Click += (_, _) => RunMutation(AutoSaveAction, false);
        footer.Controls.Add(_retrySave);

        close.Parent = footer;
        _footerClose = close;
        // The footer actions are positioned on every resize and once right away, so they are
        // placed before the first layout pass.
        footer.Resize += (_, _) => PositionFooterActions();
        PositionFooterActions();

        settingsShell.Controls.Add(footer, 1, 1);
        Controls.Add(settingsShell);

        // Scaling is applied after the whole tree is built, so the navigation, footer and cards
        // are scaled together from 96-DPI values.
        ScaleSettingsLayout(DeviceDpi / 96f);

        // Glass registration comes last so that it sees the final scaled tree. Only Labels and
        // navigation buttons under the shell are registered as foreground here.
        foreach (Control surface in _glassSurfaces) AeroGlass.RegisterSurface(surface);
        foreach (Control descendant in EnumerateControls(settingsShell).Where(control => control is Label or SettingsNavigationButton))
            AeroGlass.RegisterForeground(descendant);
        foreach (SettingsAdvancedGroup line in _advancedGroups) {
            SettingsAdvancedGroup group = line;
            // Advanced groups paint their background and connectors on the glass layer instead of
            // through normal control painting.
            AeroGlass.RegisterLayer(group.Content, eventArgs => group.PaintBackground(eventArgs.Graphics), eventArgs => group.PaintConnectors(eventArgs.Graphics));
        }
    }

    private static void RegisterSettingsContentLayer(Control control) {
        // Both callbacks paint what lies behind the control, so the content host and page show the
        // surface beneath them in both passes.
        AeroGlass.RegisterLayer(control, eventArgs => AeroGlass.PaintBehind(control, eventArgs.Graphics), eventArgs => AeroGlass.PaintBehind(control, eventArgs.Graphics));
    }

    private void ApplyGlassLabels() {
        foreach (Control candidate in EnumerateControls(this))
            if (candidate is Label label) {
                // A label on or inside glass becomes transparent and gets a foreground layer. Any
                // other label copies its parent's back color, falling back to the card color when
                // it has no parent.
                if (AeroGlass.IsOnGlass(label) || AeroGlass.IsInGlass(label)) {
                    label.BackColor = Color.Transparent;
                    AeroGlass.EnsureForegroundLayer(label);
                } else {
                    label.BackColor = label.Parent?.BackColor ?? _theme.Card;
                }
            } else if (AeroGlass.IsOnGlass(candidate) || AeroGlass.IsInGlass(candidate)) {
                // Plain containers get a background layer. Text boxes, combo boxes, numeric
                // spinners and list boxes are left without any layer; every other control on glass
                // gets a foreground layer.
                if (IsPlainContainer(candidate)) AeroGlass.EnsureBackgroundLayer(candidate);
                else if (candidate is not TextBoxBase and not ComboBox and not NumericUpDown and not ListBox) AeroGlass.EnsureForegroundLayer(candidate);
            }
    }

    private static bool IsPlainContainer(Control control) {
        Type type = control.GetType();
        // The match is on the exact type, so subclasses of Panel, such as the section pages, are
        // not treated as plain containers.
        return type == typeof(Panel) || type == typeof(TableLayoutPanel) || type == typeof(FlowLayoutPanel);
    }

    private static int MeasureNavigationWidth(IReadOnlyList<Label> sectionHeadings) {
        using Font font = AppTypography.CreateCommand(9.0f, GraphicsUnit.Point);
        // Worked example: a widest label of 120 gives 176 + SectionGap before clamping, and the
        // result always stays within 204 to 262. No headings measure as width 0.
        int widestItem = sectionHeadings.Count == 0
            ? 0
            : sectionHeadings.Max(heading => MeasureTextWidth(heading.Text, font));
        const int selectedPillHorizontalPadding = 50;
        const int selectedIndicatorLeft = 6;
        return Math.Clamp(
            widestItem + selectedPillHorizontalPadding + selectedIndicatorLeft + SectionGap,
            204,
            262);
    }

    private Panel BuildSettingsNavigation(IReadOnlyList<Label> sectionHeadings) {
        const int buttonHeight = 40;
        const int rowStride = 44;
        // Title, subtitle and hint share this width, which is 54 narrower than the column.
        int headingWidth = _navigationWidth - 54;
        var navigation = new Panel {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(14, 18, 12, 12),
            BackColor = _theme.ShellTop
        };
        _settingsNavigation = navigation;
        _glassSurfaces.Add(navigation);

        var title = new ModernTextLabel {
            Text = "Settings",
            Left = 18,
            Top = 20,
            Width = headingWidth,
            Height = 30,
            AutoEllipsis = true,
            BackColor = _theme.ShellTop,
            ForeColor = _theme.Text,
            Font = AppTypography.CreatePageTitle(),
            Tag = "settings-shell-title"
        };
        navigation.Controls.Add(title);
        var subtitle = new ModernTextLabel {
            Text = "Personalize GaldaVio",
            Left = 18,
            Top = 52,
            Width = headingWidth,
            Height = RowLeft,
            AutoEllipsis = true,
            BackColor = _theme.ShellTop,
            ForeColor = _theme.MutedText,
            Font = AppTypography.Create(HelperSize, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body)
        };
        navigation.Controls.Add(subtitle);

        // Buttons start at 86 and step by 44 while being 40 high, leaving a 4-pixel gap between
        // rows. Their order follows SettingsNavigationOrder, not the heading's vertical position.
        int top = 86;
        var navigationHover = HoverGlide.ForRows(navigation);
        foreach (Label section in sectionHeadings.OrderBy(section => SettingsNavigationOrder(GetSettingsSectionKey(section)))) {
            string sectionKey = GetSettingsSectionKey(section);
            var navigationButton = new SettingsNavigationButton(_theme) {
                Text = section.Text,
                Icon = SettingsNavigationIcon(sectionKey),
                Pill = _navigationPill,
                RowHover = navigationHover,
                Left = 10,
                Top = top,
                Width = _navigationWidth - SectionGap,
                Height = buttonHeight,
                AccessibleName = section.Text + " settings"
            };
            navigationButton.Click += (_, _) => SelectSettingsSectionAnimated(sectionKey);
            navigation.Controls.Add(navigationButton);
            // Buttons are keyed by section key, so SelectSettingsSection can mark the selected one
            // and move the shared pill to it.
            _navigationButtons[sectionKey] = navigationButton;
            top += rowStride;
        }
        var navigationHintFont = AppTypography.Create(8.25f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        const string navigationHintText = "Valid changes are applied\nand saved automatically.";
        var navigationHint = new ModernTextLabel {
            Text = navigationHintText,
            Left = 18,
            Top = top + 12,
            Width = headingWidth,
            Height = Math.Max(48, MeasureWrappedHeight(navigationHintText, navigationHintFont, headingWidth, 2, 96f)),
            BackColor = _theme.ShellTop,
            ForeColor = _theme.MutedText,
            Font = navigationHintFont
        };
        navigation.Controls.Add(navigationHint);
        // The hint hides whenever its bottom would pass the navigation panel's bottom padding.
        navigation.Resize += (_, _) => navigationHint.Visible = navigationHint.Bottom <= navigation.ClientSize.Height - navigation.Padding.Bottom;
        return navigation;
    }

    private static GaldaVioIcon SettingsNavigationIcon(string sectionKey) => sectionKey switch {
        "general" => GaldaVioIcon.Palette,
        "capture" => GaldaVioIcon.Crop,
        "recording" => GaldaVioIcon.Record,
        "export" => GaldaVioIcon.Export,
        "quick-access" => GaldaVioIcon.Image,
        "history" => GaldaVioIcon.History,
        "ocr" => GaldaVioIcon.Text,
        "auto-captions" => GaldaVioIcon.Captions,
        "automation" => GaldaVioIcon.Cursor,
        "shortcuts" => GaldaVioIcon.Keyboard,
        _ => GaldaVioIcon.Information
    };

    private void SelectSettingsSectionAnimated(string sectionKey) {
        bool alreadySelected = _sectionScrollHosts.TryGetValue(sectionKey, out ModernScrollHost target)
            && target.Visible;
        // The fade runs on the frame that holds the section frames. If the host is not inside a
        // SettingsSectionFrame, its direct parent is used instead.
        Control currentFrame = (target?.Parent as SettingsSectionFrame)?.Parent;
        currentFrame ??= target?.Parent;
        // The switch is immediate, with no fade, when the section is already shown, unknown or not
        // yet visible. For an unknown key, SelectSettingsSection then returns without changing
        // anything.
        if (alreadySelected || currentFrame is null || !currentFrame.Visible) {
            SelectSettingsSection(sectionKey);
            return;
        }
        MotionTransitions.Swap(currentFrame, () => SelectSettingsSection(sectionKey), SwapMotion.Fade, 200, 1);
    }

    private void SelectSettingsSection(string sectionKey) {
        if (!_sectionScrollHosts.TryGetValue(sectionKey, out ModernScrollHost target)) return;
        // Clearing ActiveControl drops focus before the focused editor's section is hidden.
        ActiveControl = null;
        foreach (KeyValuePair<string, ModernScrollHost> item in _sectionScrollHosts) {
            // Keys are matched ignoring case here, although the dictionaries are filled and read
            // with the keys as given.
            bool selected = item.Key.Equals(sectionKey, StringComparison.OrdinalIgnoreCase);
            if (item.Value.Parent is SettingsSectionFrame frame) {
                frame.Visible = selected;
                if (selected) frame.BringToFront();
            }
            item.Value.Visible = selected;
            if (selected) {
                item.Value.BringToFront();
                // Each newly selected section is scrolled back to its top.
                item.Value.ScrollTo(0);
            }
        }
        foreach (KeyValuePair<string, SettingsNavigationButton> item in _navigationButtons)
            item.Value.Selected = item.Key.Equals(sectionKey, StringComparison.OrdinalIgnoreCase);
        if (_navigationButtons.TryGetValue(sectionKey, out SettingsNavigationButton selectedButton))
            _navigationPill.MoveTo(selectedButton, _navigationButtons.Values, _theme, false);
    }
}
