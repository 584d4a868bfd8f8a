/*
 * Nested parts of the recording editor: a drop-down popover, its renderer and a round icon
 * control, plus records that carry inspector data. The popover applies the current options through
 * a delegate and shows the text it returns. The renderer paints a flat background and a DPI-scaled
 * rounded border. The icon draws a wand glyph over an accent wash. The records hold data and
 * delegates for caption-card rows, video-device sliders and layer keys.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private sealed partial class BeautifyPopover : ToolStripDropDown
    {
        private void Apply()
        {
            var options = CurrentOptions;
            // When no option is enabled the method stops, so the result text, the button label and
            // _appliedOnce all stay as they were.
            if (!options.Any)
            {
                return;
            }

            // The string returned by _apply_ for these options becomes the result label; after
            // that the button is relabelled so a further click offers another look.
            _result.Text = _apply_(options);
            _appliedOnce = true;
            _apply.Text = "Shuffle the look";
            _apply.PlaySuccess();
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // Each time the popover opens, focus moves to the apply button so keyboard input goes
            // to it.
            _apply.Focus();
        }

        private sealed class BeautifyRenderer : ToolStripProfessionalRenderer
        {
            private Color _background;
            private Color _border;

            public BeautifyRenderer(Color background, Color border)
            {
                _background = background;
                _border = border;
            }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs eventArgs)
            {
                using var background = new SolidBrush(_background);
                eventArgs.Graphics.FillRectangle(background, eventArgs.AffectedBounds);
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs eventArgs)
            {
                // A strip one pixel wide or high or smaller would give an empty or negative border
                // rectangle, so no border is drawn.
                if (eventArgs.ToolStrip.Width <= 1 || eventArgs.ToolStrip.Height <= 1)
                {
                    return;
                }

                eventArgs.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Scale is the DPI over 96 and never drops below 1; at 144 DPI it is 1.5, which
                // gives a 12-pixel corner radius and a 1.5-pixel pen.
                var scale = Math.Max(1f, eventArgs.ToolStrip.DeviceDpi / 96f);
                // The rectangle is inset by half a pixel so the stroke, centred on the path, stays
                // inside the strip's edges.
                using var path = GaldaVioSurfacePanel.CreateRoundedPath(
                    new RectangleF(0.5f, 0.5f, eventArgs.ToolStrip.Width - 1f, eventArgs.ToolStrip.Height - 1f), 8f * scale);
                using var pen = new Pen(_border, Math.Max(1f, scale));
                eventArgs.Graphics.DrawPath(pen, path);
            }
        }
    }

    private sealed class BeautifyIcon : Control
    {
        private readonly EditorThemePalette _theme;

        public BeautifyIcon(EditorThemePalette theme)
        {
            _theme = theme;
            DoubleBuffered = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = theme.PanelBottom;
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            // Only when painting behind the control returns false is the surface cleared to
            // BackColor.
            if (!AeroGlass.PaintBehind(this, eventArgs.Graphics))
            {
                eventArgs.Graphics.Clear(BackColor);
            }

            eventArgs.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The wash colour lies 22 percent of the way from the panel colour to the accent.
            using var wash = new SolidBrush(UiMotion.Blend(_theme.PanelBottom, _theme.AccentFill, 0.22f));
            eventArgs.Graphics.FillEllipse(wash, 0, 0, Width - 1, Height - 1);
            // The glyph is a centred square 60 percent of the shorter side; a 30 by 20 control
            // gets a 12-pixel glyph at (9, 4).
            var glyph = Math.Min(Width, Height) * 0.6f;
            GaldaVioIcons.Draw(
                eventArgs.Graphics,
                GaldaVioIcon.MagicWand,
                new RectangleF((Width - glyph) / 2f, (Height - glyph) / 2f, glyph, glyph),
                _theme.AccentFill);
        }
    }

    private readonly record struct CaptionCardContext(
        bool HasCues,
        bool MoreOpen,
        bool CaptionSelected,
        bool LowerThirdSelected);

    private sealed record CaptionCardRow(
        Control[] Controls,
        Func<CaptionCardContext, bool> IsVisible,
        Action<InspectorRowLayout> Add);

    private sealed record VideoDeviceRow(
        string Label,
        decimal Minimum,
        decimal Maximum,
        Func<DeviceFrameSettings, double> Read,
        Func<DeviceFrameSettings, double, DeviceFrameSettings> Write)
    {
        /// <summary>
        /// Number and Slider can be set after construction, while Read and Write convert between
        /// DeviceFrameSettings and a double.
        /// </summary>
        public ModernNumberBox Number { get; set; }
        public ModernSlider Slider { get; set; }
        public bool PlateOnly { get; init; }
        public bool FreeOnly { get; init; }
    }

    /// <summary>
    /// As a record struct it compares member by member, so two keys are equal only when all six
    /// values match.
    /// </summary>
    private readonly record struct UnderLayerKey(
        RecordingCanvasEditSettings Canvas, RecordingBackdrop? Backdrop, SceneLighting Lighting,
        RecordingCardGeometry Geometry, int Width, int Height);

    private readonly partial struct CardLightLayerKey(
        RecordingBackdrop? Backdrop, SceneLighting Lighting,
        RecordingCardGeometry Geometry, int Width, int Height);
}
