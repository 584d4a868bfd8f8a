/*
 * Holds two small static helpers for the studio panels and the Beautify drop-down. BeautifyPopover
 * lays out one fixed-width panel from top to bottom using a running y offset, then hosts it as the
 * single item of a ToolStripDropDown. Its six toggles mirror BeautifyOptions by position. Every
 * toggle change rebuilds the options from the toggle states, reports them through the
 * optionsChanged callback, and relabels the main button. The "Video style" and "Brand kit" buttons
 * also report the current options before they open settings and close the popover.
 */
using System.Drawing;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    internal static void SetStudioControlsVisible(bool visible, params Control[] controls)
    {
        foreach (Control control in controls)
        {
            // Null entries are skipped rather than dereferenced.
            if (control != null)
            {
                control.Visible = visible;
            }
        }
    }

    /// <summary>
    /// Forwards its arguments unchanged to AddStudioLaneMenuItem.
    /// </summary>
    internal static ToolStripMenuItem AddLaneMenuItem(ToolStripItemCollection items, string text, GaldaVioIcon? icon, Action action) =>
        AddStudioLaneMenuItem(items, text, icon, action);

    private sealed partial class BeautifyPopover : ToolStripDropDown
    {
        private readonly Panel _content;
        /// <summary>
        /// Index i here, in the effects array and in CurrentOptions' constructor arguments all
        /// refer to the same option, so the three orders must stay in step.
        /// </summary>
        private readonly ModernToggle[] _toggles;
        private readonly ModernActionButton _apply;
        private readonly ModernTextLabel _result;
        private readonly Action<BeautifyOptions> _optionsChanged;
        /// <summary>
        /// Callback that receives the chosen options and returns a string. It is separate from the
        /// _apply button field despite the similar name.
        /// </summary>
        private readonly Func<BeautifyOptions, string> _apply_;
        /// <summary>
        /// When true, OnOptionsChanged labels the button "Shuffle the look" instead of "Beautify".
        /// </summary>
        private bool _appliedOnce;

        /// <summary>
        /// For example, a 312-pixel panel with 6-pixel padding on each side gives 324.
        /// </summary>
        public int PreferredWidth => _content.Width + Padding.Horizontal;

        public BeautifyPopover(
            EditorThemePalette theme,
            int dpi,
            BeautifyOptions options,
            bool enabled,
            Action<BeautifyOptions> optionsChanged,
            Func<BeautifyOptions, string> apply,
            Action<string> openSettings)
        {
            // Every layout number below goes through this local helper, which scales design units
            // by the given dpi.
            int Scale(int value) => GaldaVioDesign.Scale(value, dpi);
            int popoverWidth = Scale(312);
            // Leaves a Scale(14) margin on each side to match the Left = Scale(14) used by the
            // rows. Unscaled, that is 312 - 28 = 284.
            int innerWidth = popoverWidth - Scale(28);
            _optionsChanged = optionsChanged;
            _apply_ = apply;
            var background = theme.PanelBottom;
            BackColor = background;
            Padding = new Padding(Scale(6));
            AutoClose = true;
            // The renderer gets the background and a second color blended 18% from the background
            // toward the text color.
            Renderer = new BeautifyRenderer(
                background,
                UiMotion.Blend(background, theme.Text, 0.18f));
            // Only when UiMotion.MovementEnabled is true, the opened popover is pulled back
            // horizontally into the screen's working area. For example, with the screen's right
            // edge at 1920, a width of 324 and Right at 2000, Left becomes 1596. The vertical
            // position is never adjusted.
            Opened += delegate
            {
                if (!UiMotion.MovementEnabled)
                {
                    return;
                }

                Rectangle screen = Screen.FromControl(this).WorkingArea;
                if (Left < screen.Left)
                {
                    Left = screen.Left;
                }
                else if (Right > screen.Right)
                {
                    Left = screen.Right - Width;
                }
            };

            _content = new Panel
            {
                Width = popoverWidth,
                BackColor = background,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };

            // y is the running top offset: each control is placed at y, then y moves past it. The
            // final y becomes the panel height.
            int y = Scale(14);
            var icon = new BeautifyIcon(theme)
            {
                Left = Scale(14),
                Top = y,
                Width = Scale(28),
                Height = Scale(28),
            };
            _content.Controls.Add(icon);
            var title = new ModernTextLabel
            {
                Left = Scale(IntroLengthStepMilliseconds),
                Top = y,
                Width = innerWidth - Scale(36),
                Height = Scale(28),
                Text = "Beautify",
                Font = AppTypography.Create(12f, UiFontWeight.SemiBold, GraphicsUnit.Point, UiFontRole.Body),
                ForeColor = theme.Text,
                BackColor = background,
                TextAlign = ContentAlignment.MiddleLeft,
                WrapText = false,
            };
            _content.Controls.Add(title);
            y += Scale(34);

            var intro = new ModernTextLabel
            {
                Left = Scale(14),
                Top = y,
                Width = innerWidth,
                Height = Scale(36),
                Text = "One click to make this recording look polished. Switch off anything you want to keep as it is.",
                Font = AppTypography.Create(8.5f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
                ForeColor = theme.MutedText,
                BackColor = background,
                TextAlign = ContentAlignment.TopLeft,
            };
            _content.Controls.Add(intro);
            y += Scale(StudioLookBarHeight);

            (string Label, bool Checked)[] effects =
            [
                ("3D camera", options.ThreeD),
                ("Fresh background", options.Background),
                ("Rounded corners", options.RoundCorners),
                ("Cursor at 200%", options.LargeCursor),
                ("Smooth, cinematic motion", options.Cinematic),
                ("Best motion blur", options.MotionBlur),
            ];
            // One toggle is created per entry in effects, in the same order.
            _toggles = new ModernToggle[effects.Length];
            for (int i = 0; i < effects.Length; i++)
            {
                var toggle = new ModernToggle
                {
                    Left = Scale(14),
                    Top = y,
                    Width = innerWidth,
                    Height = Scale(32),
                    Text = effects[i].Label,
                    Checked = effects[i].Checked,
                    BackColor = background,
                    ForeColor = theme.Text,
                    TrackOffColor = theme.BorderControl,
                    TrackOnColor = theme.AccentFill,
                    FocusBorderColor = theme.FocusRing,
                    ThumbColor = Color.White,
                    Font = AppTypography.CreateLabel(9f, GraphicsUnit.Point),
                    AccessibleName = effects[i].Label,
                };
                // Each flip goes through OnOptionsChanged with notification on, so the owner hears
                // about every change.
                toggle.CheckedChanged += (_, _) => OnOptionsChanged();
                _toggles[i] = toggle;
                _content.Controls.Add(toggle);
                y += Scale(34);
            }
            y += Scale(8);
            // The enabled flag disables this button. The result label below uses the same flag to
            // choose its text.
            _apply = new ModernActionButton(theme, true)
            {
                Left = Scale(14),
                Top = y,
                Width = innerWidth,
                Height = Scale(38),
                Text = "Beautify",
                Icon = GaldaVioIcon.MagicWand,
                Enabled = enabled,
                AccessibleName = "Apply Beautify",
            };
            _apply.Click += delegate { Apply(); };
            _content.Controls.Add(_apply);
            y += Scale(StudioLookBarHeight);

            _result = new ModernTextLabel
            {
                Left = Scale(14),
                Top = y,
                Width = innerWidth,
                Height = Scale(36),
                Text = enabled
                    ? "Press again to shuffle the look. Ctrl+Z undoes it."
                    : "Editing is unavailable while the editor is busy.",
                Font = AppTypography.Create(8.5f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
                ForeColor = theme.MutedText,
                BackColor = background,
                TextAlign = ContentAlignment.TopLeft,
            };
            _content.Controls.Add(_result);
            y += Scale(StudioTimelineBarHeightDip);

            // Two buttons share one row with an 8-unit gap. Unscaled, (284 - 8) / 2 = 138 each,
            // and the second starts at 14 + 138 + 8 = 160.
            int halfWidth = (innerWidth - Scale(8)) / 2;
            var styleButton = new ModernActionButton(theme, false)
            {
                Left = Scale(14),
                Top = y,
                Width = halfWidth,
                Height = Scale(32),
                Text = "Video style",
                Icon = GaldaVioIcon.Layers,
                Quiet = true,
                AccessibleName = "Open the video style",
            };
            // The current toggles are reported before settings open, because closing the popover
            // otherwise gives no further notice of them.
            styleButton.Click += delegate
            {
                _optionsChanged(CurrentOptions);
                openSettings("Background");
                Close();
            };
            _content.Controls.Add(styleButton);
            var brandButton = new ModernActionButton(theme, false)
            {
                Left = Scale(14) + halfWidth + Scale(8),
                Top = y,
                Width = halfWidth,
                Height = Scale(32),
                Text = "Brand kit",
                Icon = GaldaVioIcon.Palette,
                Quiet = true,
                AccessibleName = "Open the brand kit",
            };
            brandButton.Click += delegate
            {
                _optionsChanged(CurrentOptions);
                openSettings("Brand kit");
                Close();
            };
            _content.Controls.Add(brandButton);
            y += Scale(42);

            // The panel height is taken from the final y, and the host below copies the panel
            // size.
            _content.Height = y;
            // With AutoSize off and an explicit Size, the host keeps exactly the panel's measured
            // size.
            var host = new ToolStripControlHost(_content)
            {
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoSize = false,
                Size = _content.Size,
            };
            Items.Add(host);
            // This sets the initial button label without calling back, because the owner supplied
            // these options itself.
            OnOptionsChanged(notify: false);
        }

        /// <summary>
        /// Rebuilt from the toggles on every read. The constructor is positional, so its argument
        /// order must follow the effects array.
        /// </summary>
        private BeautifyOptions CurrentOptions =>
            new(
                _toggles[0].Checked,
                _toggles[1].Checked,
                _toggles[2].Checked,
                _toggles[3].Checked,
                _toggles[4].Checked,
                _toggles[5].Checked);

        private void OnOptionsChanged(bool notify = true)
        {
            var options = CurrentOptions;
            if (notify)
            {
                _optionsChanged(options);
            }
            // Label priority: "Nothing selected" when options.Any is false, otherwise "Shuffle the
            // look" after the first apply, otherwise "Beautify".
            _apply.Text = !options.Any
                ? "Nothing selected"
                : _appliedOnce ? "Shuffle the look" : "Beautify";
        }
    }
}
