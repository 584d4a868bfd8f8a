/*
 * Applies the editor's colour palette to the form, its window frame, shell surfaces, header, tool
 * buttons, workspace and inspector, and pairs inspector number fields with a slider and a
 * rolling-digit overlay. ApplyEditorThemeCore resolves the palette into the shared _editorTheme
 * field first, then calls the per-area methods, which all read that field, so the resolve must
 * come before them. Inspector theming walks the control tree recursively and picks colours by
 * control type. The tab and context-chrome methods switch between the properties and layers hosts
 * and rebuild accessible descriptions from the selection in _editorState, using a flag to block
 * re-entry.
 */
using GaldaVio.Core;
using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using System.Drawing.Drawing2D;
using SkiaSharp;
using System.Text.Json;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Three backends get fixed display strings; any other enum value falls back to its enum member
    /// name.
    /// </summary>
    private static string GetUpscalerDisplayName(RasterUpscaleBackend backend) => backend switch
    {
        RasterUpscaleBackend.Fsr1 => "AMD FSR 1",
        RasterUpscaleBackend.Anime4KLineArt => "Anime4K Line-Art",
        RasterUpscaleBackend.RealEsrgan => "RealESRGAN",
        _ => backend.ToString(),
    };

    /// <summary>
    /// Moves a number box that sits directly in a FlowLayoutPanel into a new row panel, with a
    /// slider on the left and the box on the right, at the box's old position in the flow. If the
    /// box's parent is not a FlowLayoutPanel it returns null and changes nothing. The returned
    /// slider follows the box's value, range and enabled state, and the row's visibility follows
    /// the label.
    /// </summary>
    private ModernSlider? AttachInspectorParameterSlider(Label label, ModernNumberBox numberBox, string accessibleName)
    {
        // Captured by the handlers below and passed to the roll as a delegate; while it is true,
        // range changes skip the slider resync and the roll only updates its baseline.
        var syncingFromNumberBox = false;
        if (numberBox.Parent is not FlowLayoutPanel flow)
        {
            return null;
        }

        // The index is read before the box is removed, so the row can be put back into the same
        // slot at the end.
        var index = flow.Controls.GetChildIndex(numberBox);
        var margin = numberBox.Margin;
        // The row is at least 180 wide and the slider gets the rest after 56 for the box and a 10
        // gap, but never less than 72. For example, a 200-wide box gives a 200-wide row, a
        // 134-wide slider and the box at left 144.
        var rowWidth = Math.Max(180, numberBox.Width);
        var rowHeight = Math.Max(InspectorFieldHeightDip, numberBox.Height);
        var sliderWidth = Math.Max(72, rowWidth - 56 - 10);
        var row = new Panel
        {
            Width = rowWidth,
            Height = rowHeight,
            Margin = margin,
            Padding = Padding.Empty,
            BackColor = _editorTheme.PanelBottom,
        };
        var slider = new ModernSlider
        {
            Left = 0,
            Top = 0,
            Width = sliderWidth,
            Height = rowHeight,
            Minimum = 0,
            Maximum = NumericSliderValueRange(numberBox),
            Value = NumericSliderValue(numberBox.Value, numberBox),
            Enabled = numberBox.Enabled,
            AccessibleName = accessibleName + " slider",
            AccessibleDescription = "Drag to adjust " + accessibleName.ToLowerInvariant() + "; use the number field for an exact value.",
        };
        // Margin is cleared because the row places the box with absolute Left and Top rather than
        // flow spacing.
        flow.Controls.Remove(numberBox);
        numberBox.Margin = Padding.Empty;
        numberBox.Left = sliderWidth + 10;
        numberBox.Top = 0;
        numberBox.Width = 56;
        numberBox.Height = rowHeight;
        // The right anchor keeps the box at the row's right edge, and the Resize handler below
        // recomputes its Left to match.
        numberBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        row.Controls.Add(slider);
        row.Controls.Add(numberBox);
        // Attached only after the slider and box are in the row, because the roll copies the box's
        // bounds, which are relative to the row.
        AttachParameterNumberRoll(row, numberBox, () => syncingFromNumberBox);
        // Uses the same formula as the first layout, so when the row widens to 300 the slider
        // becomes 234 and the box moves to 244.
        row.Resize += (_, _) =>
        {
            var currentWidth = Math.Max(180, row.ClientSize.Width);
            var currentSliderWidth = Math.Max(72, currentWidth - 56 - 10);
            slider.Width = currentSliderWidth;
            numberBox.Left = currentSliderWidth + 10;
        };
        flow.Controls.Add(row);
        flow.Controls.SetChildIndex(row, index);
        // The thumb is positioned from the box's value before the change handlers are attached.
        SyncInspectorParameterSlider(slider, numberBox);
        syncingFromNumberBox = false;
        // Two-way link: slider moves are pushed into the box, and box changes move the slider
        // back.
        slider.ValueChanged += (_, _) => OverlaySyncSliderToNumberBox(slider, numberBox);
        numberBox.ValueChanged += (_, _) => SyncInspectorParameterSlider(slider, numberBox);
        // The slider's maximum is recomputed before the thumb is resynced, so the value is placed
        // against the new range.
        numberBox.RangeChanged += (_, _) =>
        {
            if (syncingFromNumberBox)
            {
                return;
            }

            slider.Maximum = NumericSliderValueRange(numberBox);
            SyncInspectorParameterSlider(slider, numberBox);
        };
        numberBox.EnabledChanged += (_, _) => slider.Enabled = numberBox.Enabled;
        slider.Enter += (_, _) => row.BackColor = _editorTheme.ButtonHover;
        slider.Leave += (_, _) => row.BackColor = _editorTheme.PanelBottom;
        // Hiding the label hides the whole slider-and-box row; the row also starts with the
        // label's current visibility.
        label.VisibleChanged += (_, _) => row.Visible = label.Visible;
        row.Visible = label.Visible;
        _editorToolTip?.SetToolTip(slider, "Drag to adjust " + accessibleName.ToLowerInvariant() + ".");
        return slider;
    }

    /// <summary>
    /// Places a hidden EditorNumberRoll over the number box and marks the box as overlaid; each
    /// user-driven value change then animates the roll from the previous value to the new one. The
    /// roll follows the box's bounds and colours, and clicks on it are passed to the box's spinner
    /// logic.
    /// </summary>
    private static void AttachParameterNumberRoll(Panel row, ModernNumberBox numberBox, Func<bool> syncing)
    {
        var roll = new EditorNumberRoll
        {
            Visible = false,
            TabStop = false
        };
        row.Controls.Add(roll);

        numberBox.ValueOverlaid = true;

        // Copies the box's bounds and colours onto the roll. It does nothing during an animation,
        // so a roll that is playing is not moved or recoloured partway through.
        void SyncBounds()
        {
            if (roll.IsAnimating)
            {
                return;
            }
            roll.Bounds = numberBox.Bounds;
            roll.BackColor = numberBox.BackColor;
            roll.ForeColor = numberBox.ForeColor;
        }

        numberBox.LocationChanged += (_, _) => SyncBounds();
        numberBox.SizeChanged += (_, _) => SyncBounds();
        numberBox.Enter += (_, _) => SyncBounds();
        // The overlay hides when focus leaves the box or when the box itself is hidden.
        numberBox.Leave += (_, _) => roll.Visible = false;
        numberBox.VisibleChanged += (_, _) =>
        {
            if (!numberBox.Visible)
            {
                roll.Visible = false;
            }
        };

        // The last value seen, used as the start of the next animation.
        decimal? previous = numberBox.Value;

        numberBox.ValueChanged += (_, _) =>
        {
            // During a sync the baseline moves without animating, so the next real change starts
            // from the synced value rather than an older one.
            if (syncing())
            {
                previous = numberBox.Value;
                return;
            }

            var oldV = previous;
            var newV = numberBox.Value;
            // No animation starts without a baseline, while one is already playing, or when the
            // value did not change, but the baseline still moves forward. For example, 3 to 5
            // while idle animates 3→5; a change to 7 during that animation only sets the baseline
            // to 7.
            if (!oldV.HasValue || roll.IsAnimating || oldV.Value == newV)
            {
                previous = newV;
                return;
            }

            SyncBounds();
            roll.ShowValue(oldV.Value, newV, numberBox, numberBox.Focused);
            previous = newV;
        };
        numberBox.RangeChanged += (_, _) =>
        {
            if (syncing())
            {
                previous = numberBox.Value;
                return;
            }

            // A range change hides the overlay and resets the baseline to the current value
            // without animating.
            roll.Visible = false;
            previous = numberBox.Value;
        };
        // Colours are copied only while the roll is hidden; a visible roll takes them the next
        // time SyncBounds runs.
        numberBox.BackColorChanged += (_, _) =>
        {
            if (!roll.Visible)
            {
                roll.BackColor = numberBox.BackColor;
            }
        };
        numberBox.ForeColorChanged += (_, _) =>
        {
            if (!roll.Visible)
            {
                roll.ForeColor = numberBox.ForeColor;
            }
        };
        // A click on the roll is mapped to the box's entry point, focuses the box and starts the
        // spinner hot-zone handling with the spinner buttons forced on, so the overlay does not
        // block input.
        roll.MouseDown += (_, e) =>
        {
            var target = numberBox.MapEntryPointFromSpinnerChild(numberBox.AdjacentControl(roll, e.X, e.Y), e);
            numberBox.Select();
            numberBox.HandleSpinnerHotZoneMouseDown(target, forceSpinnerButtons: true);
        };

        // Initial placement, then the roll is given the current value as both start and end, with
        // the box treated as unfocused.
        SyncBounds();
        roll.ShowValue(previous, previous, numberBox, false);
    }

    /// <summary>
    /// Once a theme has been applied and the form is visible, the restyle runs inside a cross-fade
    /// transition; the first application, or any while the form is hidden, runs directly.
    /// </summary>
    private void ApplyEditorTheme()
    {
        if (_editorThemeApplied && Visible)
        {
            MotionTransitions.Swap(this, ApplyEditorThemeCore, SwapMotion.CrossFade, EditorInspectorWidth, 1);
            return;
        }

        ApplyEditorThemeCore();
    }

    /// <summary>
    /// The flag is set first so later calls to ApplyEditorTheme take the cross-fade path. The
    /// default annotation colour follows the accent only when the settings hold no saved annotation
    /// colour.
    /// </summary>
    private void ApplyEditorThemeCore()
    {
        _editorThemeApplied = true;
        _editorTheme = EditorThemePalette.Resolve(_settings.EditorTheme);
        if (!_settings.EditorAnnotationColorBgra.HasValue)
        {
            _editorState.DefaultColorBgra = ToOpaqueBgra(_editorTheme.Accent);
        }

        // Every Apply* call below reads _editorTheme, so the palette must already be resolved at
        // this point.
        BackColor = _editorTheme.ShellBottom;
        ForeColor = _editorTheme.Text;
        if (_successCheck is not null)
        {
            _successCheck.ForeColor = _editorTheme.StatusSuccess;
        }
        _workspaceBusy?.ApplyTheme(_editorTheme);
        ApplyWorkspaceTheme();
        ApplyNativeEditorTheme();
        ApplyEditorShellSurfaceTheme();
        ApplyEditorToolButtonTheme();
        ApplyRedactionTheme();
        ApplyEditorHeaderTheme();
        ApplyInspectorThemeRecursive(_inspectorPanel);
        RefreshInspectorSizePresetSelection();
        ApplyInspectorThemeRecursive(_modernLayersHost);
        ApplyLayerToolbarTrack();
        _renderedLayerSignature = null;
        // Re-applying the current tab restyles the tab buttons, selection pill and visuals rail
        // with the new palette.
        ShowInspectorTab(_inspectorShowingProperties);
        StyleInspectorTab(_canvasInspectorContextButton, selected: false);
        SyncModernToolSelection();
        // Glass is applied after all colours are set; then the GPU canvas composition is synced
        // and the form and all its children are repainted.
        AeroGlass.ApplyGlassTree(this);
        _gpuCanvas?.SyncComposition();
        Invalidate(true);
    }

    /// <summary>
    /// App-level surfaces (canvas, root, header, canvas host) get SurfaceApp, while the rail and
    /// inspector get PanelBottom. Optional fields are skipped when null, except _canvas, which is
    /// set without a check.
    /// </summary>
    private void ApplyEditorShellSurfaceTheme()
    {
        _canvas.BackColor = _editorTheme.SurfaceApp;
        if (_modernRoot is not null)
        {
            _modernRoot.BackColor = _editorTheme.SurfaceApp;
        }
        if (_leftRail is not null)
        {
            _leftRail.BackColor = _editorTheme.PanelBottom;
        }
        if (_inspectorSurface is not null)
        {
            _inspectorSurface.BackColor = _editorTheme.PanelBottom;
        }
        if (_headerPanel is not null)
        {
            _headerPanel.BackColor = _editorTheme.SurfaceApp;
        }
        if (_standardInspectorSplitter is not null)
        {
            _standardInspectorSplitter.BackColor = _editorTheme.SurfaceApp;
            _standardInspectorSplitter.Invalidate();
        }
        if (_mostUsedPanel is not null)
        {
            _mostUsedPanel.BackColor = _editorTheme.SurfaceApp;
        }
        if (_canvasHost is not null)
        {
            _canvasHost.BackColor = _editorTheme.SurfaceApp;
        }
        if (_modernInspectorFrame is not null)
        {
            // Fill, gradient ends and border all use PanelBottom, so the frame's border blends
            // into its fill.
            _modernInspectorFrame.BackColor = _editorTheme.PanelBottom;
            _modernInspectorFrame.SurfaceTop = _editorTheme.PanelBottom;
            _modernInspectorFrame.SurfaceBottom = _editorTheme.PanelBottom;
            _modernInspectorFrame.BorderColor = _editorTheme.PanelBottom;
            _modernInspectorFrame.TextureColor = _editorTheme.Texture;
        }
        if (_inspectorTabsPanel is not null)
        {
            // The tab strip shows a Button-coloured track when segment tracks are painted;
            // otherwise it matches the panel.
            _inspectorTabsPanel.BackColor = PaintsSegmentTracks ? _editorTheme.Button : _editorTheme.PanelBottom;
        }
    }

    private void ApplyEditorToolButtonTheme()
    {
        // Distinct styles each button once even if the dictionary holds it under several keys.
        foreach (var button in _modernToolButtons.Values.Distinct())
        {
            button.ForeColor = _editorTheme.Text;
            button.BackColor = _editorTheme.Button;
            if (button is EditorVectorButton vectorButton)
            {
                vectorButton.FocusRingColor = _editorTheme.FocusRing;
                vectorButton.TileTheme = _editorTheme;
                vectorButton.Invalidate();
            }
            button.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
            button.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
        }

        if (_settingsMenuButton is not null)
        {
            _settingsMenuButton.ForeColor = _editorTheme.Text;
            _settingsMenuButton.BackColor = _editorTheme.Button;
            if (_settingsMenuButton is EditorVectorButton settingsVectorButton)
            {
                settingsVectorButton.FocusRingColor = _editorTheme.FocusRing;
                settingsVectorButton.TileTheme = _editorTheme;
                settingsVectorButton.Invalidate();
            }
        }

        if (_newCaptureButton is not null)
        {
            StyleShellChip(_newCaptureButton);
        }

        // Null entries in the most-used list are skipped.
        foreach (var button in _mostUsedButtons.Where(button => button is not null))
        {
            button.BackColor = _editorTheme.Card;
            button.ForeColor = _editorTheme.Text;
            if (button is EditorVectorButton vectorButton)
            {
                vectorButton.FocusRingColor = _editorTheme.Accent;
            }
            button.FlatAppearance.BorderColor = _editorTheme.Border;
            button.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        }

        if (_editMostUsedButton is not null)
        {
            _editMostUsedButton.BackColor = _editorTheme.ShellTop;
            _editMostUsedButton.ForeColor = _editorTheme.MutedText;
            _editMostUsedButton.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
            _editMostUsedButton.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
            _editMostUsedButton.FocusRingColor = _editorTheme.Accent;
        }
    }

    private void ApplyEditorHeaderTheme()
    {
        if (_fileNameLabel is not null)
        {
            _fileNameLabel.ForeColor = _editorTheme.Text;
        }
        if (_fileNameEditor is not null)
        {
            _fileNameEditor.BackColor = _editorTheme.Input;
            _fileNameEditor.ForeColor = _editorTheme.Text;
        }
        if (_documentStateBadge is not null)
        {
            _documentStateBadge.BackColor = _editorTheme.Badge;
            _documentStateBadge.ForeColor = _editorTheme.Text;
        }
        // Header action buttons sit borderless on the app surface and share hover, pressed and
        // focus colours; null buttons are filtered out.
        foreach (var button in new[] { _undoHeaderButton, _redoHeaderButton, _headerOverflowButton, _beautifyHeaderButton, _toggleInspectorButton }.Where(button => button is not null))
        {
            button.BackColor = _editorTheme.SurfaceApp;
            button.ForeColor = _editorTheme.Text;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
            button.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
            if (button is EditorVectorButton shellButton)
            {
                shellButton.BorderThickness = 0f;
                shellButton.FocusRingColor = _editorTheme.Accent;
            }
        }
        if (_copyCompositeButton is not null)
        {
            StyleShellChip(_copyCompositeButton);
        }
        foreach (var button in new[] { _minimizeWindowButton, _maximizeWindowButton, _closeWindowButton }.Where(button => button is not null))
        {
            button.BackColor = _editorTheme.ShellTop;
            button.ForeColor = _editorTheme.Text;
            if (button is EditorVectorButton windowButton)
            {
                windowButton.FocusRingColor = _editorTheme.Accent;
            }
            button.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        }

        // The export button is the accent-filled primary action with no border. Hover and pressed
        // share AccentHover, and its focus ring uses AccentText so it shows against the accent
        // fill.
        _exportCompositeButton.BackColor = _editorTheme.Accent;
        _exportCompositeButton.ForeColor = _editorTheme.AccentText;
        _exportCompositeButton.FlatAppearance.BorderSize = 0;
        _exportCompositeButton.BorderThickness = 0f;
        _exportCompositeButton.Radius = 17;
        _exportCompositeButton.FlatAppearance.BorderColor = _editorTheme.Accent;
        _exportCompositeButton.FlatAppearance.MouseOverBackColor = _editorTheme.AccentHover;
        _exportCompositeButton.FlatAppearance.MouseDownBackColor = _editorTheme.AccentHover;
        RefreshInspectorToggleButtonState();
        _exportCompositeButton.FocusRingColor = _editorTheme.AccentText;
        // Runs after the window-button loop, so this fixed colour, which does not come from the
        // palette, overrides the close button's ButtonHover.
        if (_closeWindowButton is not null)
        {
            _closeWindowButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(205, 62, 66);
        }
        // The array allows nulls; the type pattern skips them and any button that is not an
        // EditorVectorButton.
        foreach (var button in new Button?[] { _undoHeaderButton, _redoHeaderButton, _headerOverflowButton, _beautifyHeaderButton, _toggleInspectorButton, _minimizeWindowButton, _maximizeWindowButton, _closeWindowButton })
        {
            if (button is EditorVectorButton transientHeaderButton)
            {
                transientHeaderButton.GlassFill = EditorVectorButton.GlassFillMode.Quiet;
            }
        }
        _exportCompositeButton.GlassFill = EditorVectorButton.GlassFillMode.Opaque;
    }

    /// <summary>
    /// Styles a flat chip on PanelBottom with corner radius 8; the border colour matches the fill,
    /// so no border shows even if the size is changed.
    /// </summary>
    private void StyleShellChip(Button button)
    {
        button.BackColor = _editorTheme.PanelBottom;
        button.ForeColor = _editorTheme.Text;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.BorderColor = _editorTheme.PanelBottom;
        button.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        button.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
        if (button is EditorVectorButton shellButton)
        {
            shellButton.BorderThickness = 0f;
            shellButton.Radius = 8;
            shellButton.FocusRingColor = _editorTheme.Accent;
        }
    }

    /// <summary>
    /// Needs a window handle, so before the handle exists it returns and changes nothing. darkMode
    /// is 1 when the shell's top colour has brightness below 0.5 (for example 0.2 gives 1) and 0
    /// otherwise; the second call passes the value -2.
    /// </summary>
    private void ApplyNativeEditorTheme()
    {
        if (!IsHandleCreated)
        {
            return;
        }

        var darkMode = _editorTheme.ShellTop.GetBrightness() < 0.5f ? 1 : 0;
        var borderColorNone = -2;
        NativeMethods.DwmSetWindowAttribute(Handle, 20, ref darkMode, sizeof(int));
        NativeMethods.DwmSetWindowAttribute(Handle, 34, ref borderColorNone, sizeof(int));
    }

    /// <summary>
    /// Themes the three viewports and every upscaler preview card, then the centre workspace,
    /// footer, hint and canvas-size chips, and finally the quick styles and the visuals rail
    /// button.
    /// </summary>
    private void ApplyWorkspaceTheme()
    {
        _visualsViewport.ApplyTheme(_editorTheme);
        _toolsViewport.ApplyTheme(_editorTheme);
        _layersViewport.ApplyTheme(_editorTheme);
        foreach (var card in _upscalerPreviewCards.Values)
        {
            card.ApplyTheme(_editorTheme);
        }
        _centerWorkspace.BackColor = _editorTheme.SurfaceApp;
        _workspaceFooter.BackColor = _editorTheme.SurfaceApp;
        // The hint colour is a 0.6 blend between MutedText and Text.
        _workspaceHint.ForeColor = UiMotion.Blend(_editorTheme.MutedText, _editorTheme.Text, 0.6f);
        StyleShellChip(_fitCanvasButton);
        StyleShellChip(_actualSizeCanvasButton);
        ApplyQuickStyleTheme();
        StyleVisualsRailButton(_inspectorShowingProperties);
    }

    /// <summary>
    /// Sets the root's base colours, then for each child recurses and applies a type-specific
    /// override. A null root returns at once, so callers can pass hosts that may not exist yet.
    /// </summary>
    private void ApplyInspectorThemeRecursive(Control? root)
    {
        if (root is null)
        {
            return;
        }

        root.BackColor = GetInspectorControlBackColor(root);
        root.ForeColor = _editorTheme.Text;
        foreach (Control child in root.Controls)
        {
            // Rolls are skipped because their colours come from their number box through the
            // handlers set in AttachParameterNumberRoll.
            if (child is EditorNumberRoll)
            {
                continue;
            }

            // Every child recurses, so nested containers such as slider rows and input surfaces
            // are themed to any depth; it does so first, so the colours its branch sets below are
            // not overwritten by the recursive call's own base colours.
            ApplyInspectorThemeRecursive(child);
            // The branches form an else-if chain, so each child gets only the first match; the
            // more specific GlassPanel input surface is tested before the general Panel case.
            if (child is ModernNumberBox modernNumberBox)
            {
                modernNumberBox.BackColor = _editorTheme.Input;
                modernNumberBox.ForeColor = _editorTheme.Text;
                modernNumberBox.BorderColor = _editorTheme.InputOutline;
                modernNumberBox.FocusBorderColor = _editorTheme.Accent;
            }
            else if (child is ModernSlider slider)
            {
                slider.BackColor = _editorTheme.PanelBottom;
                // In high-contrast mode the track uses the system gray-text colour; otherwise it
                // is a faint 0.09 blend of SurfaceControl toward Text.
                slider.TrackColor = SystemInformation.HighContrast
                    ? SystemColors.GrayText
                    : UiMotion.Blend(_editorTheme.SurfaceControl, _editorTheme.Text, 0.09f);
                slider.TrackThickness = 3f;
                slider.ThumbRadius = 6.5f;
                slider.FillColor = _editorTheme.Accent;
                slider.ThumbColor = _editorTheme.IsDark ? _editorTheme.TextPrimary : _editorTheme.SurfacePanel;
                slider.ThumbBorderColor = _editorTheme.BorderControl;
                slider.FocusRingColor = _editorTheme.FocusRing;
                slider.Invalidate();
            }
            else if (child is GlassPanel inputSurface && inputSurface.IsInputSurface)
            {
                inputSurface.BackColor = _editorTheme.PanelBottom;
                inputSurface.SurfaceTop = _editorTheme.Input;
                inputSurface.SurfaceBottom = _editorTheme.Input;
                inputSurface.BorderColor = _editorTheme.InputOutline;
                inputSurface.TextureColor = _editorTheme.Input;
                inputSurface.Invalidate();
            }
            else if (child is FlowLayoutPanel or Panel)
            {
                child.BackColor = _editorTheme.PanelBottom;
            }
            else if (child is Label label)
            {
                // Only the inspector title and labels tagged as section headers use the main text
                // colour; other labels are muted. The top rule is recoloured only when one is
                // already set, so labels without a rule do not gain one.
                label.ForeColor = ReferenceEquals(label, _inspectorTitle) || label.Tag == InspectorSectionHeaderTag
                    ? _editorTheme.Text
                    : _editorTheme.MutedText;
                label.BackColor = _editorTheme.PanelBottom;
                if (label is ModernTextLabel themedLabel && !themedLabel.TopRuleColor.IsEmpty)
                {
                    themedLabel.TopRuleColor = _editorTheme.Divider;
                }
            }
            else if (child is Button button)
            {
                button.BackColor = _editorTheme.Button;
                button.ForeColor = _editorTheme.Text;
                button.FlatAppearance.BorderColor = _editorTheme.InputOutline;
                button.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
                if (button is EditorVectorButton vectorButton)
                {
                    vectorButton.FocusRingColor = _editorTheme.Accent;
                }
            }
            else if (child is ModernChoice modernChoice)
            {
                modernChoice.BackColor = _editorTheme.Input;
                modernChoice.ForeColor = _editorTheme.Text;
                modernChoice.SelectionColor = _editorTheme.ButtonHover;
                modernChoice.BorderColor = _editorTheme.InputOutline;
                modernChoice.FocusBorderColor = _editorTheme.FocusRing;
                modernChoice.PopupBackColor = _editorTheme.PanelBottom;
                modernChoice.PopupForeColor = _editorTheme.Text;
            }
            else if (child is ModernChipRow chipRow)
            {
                chipRow.ApplyTheme(_editorTheme, _editorTheme.PanelBottom);
            }
            else if (child is ModernSwatchGrid swatchGrid)
            {
                swatchGrid.ApplyTheme(_editorTheme, _editorTheme.PanelBottom);
            }
            else if (child is NumericUpDown or TextBox or ComboBox)
            {
                child.BackColor = _editorTheme.Input;
                child.ForeColor = _editorTheme.Text;
            }
            else if (child is ModernToggle toggle)
            {
                toggle.BackColor = _editorTheme.PanelBottom;
                toggle.ForeColor = _editorTheme.Text;
                toggle.TrackOffColor = _editorTheme.Button;
                toggle.TrackOnColor = _editorTheme.Accent;
                toggle.FocusBorderColor = _editorTheme.FocusRing;
                toggle.ThumbColor = _editorTheme.AccentText;
            }
            else if (child is CheckBox checkbox)
            {
                checkbox.BackColor = _editorTheme.PanelBottom;
                checkbox.ForeColor = _editorTheme.Text;
            }
        }
    }

    /// <summary>
    /// Input-like controls and buttons get SurfaceControl as their base colour; every other control
    /// gets PanelBottom.
    /// </summary>
    private Color GetInspectorControlBackColor(Control control)
    {
        return control is ModernChoice or ModernNumberBox or NumericUpDown or TextBox or ComboBox or Button
            ? _editorTheme.SurfaceControl
            : control is TrackBar ? _editorTheme.PanelBottom : _editorTheme.PanelBottom;
    }

    /// <summary>
    /// Does nothing until both the properties and layers hosts exist; otherwise it applies the
    /// requested tab.
    /// </summary>
    private void ShowInspectorTab(bool properties)
    {
        if (_modernPropertiesHost is null || _modernLayersHost is null)
        {
            return;
        }
        if (_inspectorShowingProperties != properties && Visible)
        {
            ApplyInspectorTab(properties);
            return;
        }
        ApplyInspectorTab(properties);
    }

    /// <summary>
    /// Shows one host, hides the other and brings the visible one to the front, then restyles both
    /// tab buttons, the pill and the rail. Switching to layers also refreshes the layers panel with
    /// its context.
    /// </summary>
    private void ApplyInspectorTab(bool properties)
    {
        _inspectorShowingProperties = properties;
        _modernPropertiesHost.Visible = properties;
        _modernLayersHost.Visible = !properties;
        if (properties)
        {
            _modernPropertiesHost.BringToFront();
        }
        else
        {
            _modernLayersHost.BringToFront();
        }
        StyleInspectorTab(_propertiesTabButton, properties);
        StyleInspectorTab(_layersTabButton, !properties);
        MoveInspectorSelectionPill();
        StyleVisualsRailButton(properties);
        if (!properties)
        {
            RefreshLayersPanel(refreshContext: true);
        }
    }

    /// <summary>
    /// Rebuilds the properties tab's accessible description and the canvas context button from the
    /// current selection. It returns early during its own run or before the tab button and title
    /// exist. A change is detected by comparing against the last stored snapshot, so a new
    /// selection version counts even when the same id stays selected.
    /// </summary>
    private void RefreshInspectorContextChrome(bool autoOpenSelection = false)
    {
        if (_syncingInspectorContextChrome || _propertiesTabButton is null || _inspectorTitle is null)
        {
            return;
        }

        var selectedId = _editorState.SelectedId;
        var baseSelected = _editorState.BaseImageSelected;
        var contextChanged = !_inspectorContextInitialized ||
            _inspectorContextSelectedId != selectedId ||
            _inspectorContextSelectionVersion != _editorState.SelectionVersion ||
            _inspectorContextBaseSelected != baseSelected;
        _inspectorContextInitialized = true;
        _inspectorContextSelectedId = selectedId;
        _inspectorContextSelectionVersion = _editorState.SelectionVersion;
        _inspectorContextBaseSelected = baseSelected;

        // The flag is cleared in finally, so an exception cannot leave the chrome blocked from
        // later refreshes.
        _syncingInspectorContextChrome = true;
        try
        {
            if (selectedId is not null)
            {
                _propertiesTabButton.AccessibleDescription =
                    "Visuals for " + _inspectorTitle.Text + ".";
                // The properties tab opens automatically only when the selection actually changed
                // and the caller asked for it.
                if (contextChanged && autoOpenSelection)
                {
                    ShowInspectorTab(true);
                }
            }
            else if (baseSelected)
            {
                _propertiesTabButton.AccessibleDescription = "Visuals for Canvas framing and appearance.";
                // The title is renamed to "Canvas" only when it currently reads one of these two
                // generic titles, ignoring case; any other title is left as it is.
                if (_inspectorTitle.Text.Equals("Beautify image", StringComparison.OrdinalIgnoreCase) ||
                    _inspectorTitle.Text.Equals("Visuals", StringComparison.OrdinalIgnoreCase))
                {
                    _inspectorTitle.Text = "Canvas";
                }
            }
            else
            {
                var selectedTool = GetToolDisplayName(_editorState.Tool);
                _propertiesTabButton.AccessibleDescription = _editorState.Tool == EditorTool.Select
                    ? "Visuals for Canvas framing and appearance."
                    : "Visuals for New " + selectedTool + " defaults.";
            }
            // && binds tighter than ||, so the canvas is the target when the base image is
            // selected, or when nothing is selected and the Select tool is active.
            ApplyCanvasContextButton(baseSelected || selectedId is null && _editorState.Tool == EditorTool.Select);
            RefreshEnhancementSectionVisibility();
        }
        finally
        {
            _syncingInspectorContextChrome = false;
        }
    }

    /// <summary>
    /// When the canvas is the target, the canvas context button is hidden and the first layout row
    /// collapses to zero height. Otherwise the row is 38 DIP scaled by DeviceDpi, for example 57 at
    /// 144 DPI. The local function runs only after the null check on the button.
    /// </summary>
    private void ApplyCanvasContextButton(bool canvasIsTarget)
    {
        void ApplyContext()
        {
            _canvasInspectorContextButton.Visible = !canvasIsTarget;
            if (_inspectorContextLayout is not null)
            {
                _inspectorContextLayout.RowStyles[0].Height = canvasIsTarget ? 0f : 38f * DeviceDpi / 96f;
            }
            StyleInspectorTab(_canvasInspectorContextButton, selected: false);
        }

        if (_canvasInspectorContextButton is null)
        {
            return;
        }
        ApplyContext();
    }
}
