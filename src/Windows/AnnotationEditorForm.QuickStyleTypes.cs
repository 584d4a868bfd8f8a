/*
 * Defines nested helper types for the annotation editor. Accessibility objects expose the quick
 * style bar's visible cells as toolbar buttons. A keyboard-dismissable popup hosts one control
 * with either glass or drawn chrome. A color popup wraps a color wheel and relays its events.
 * Small records carry text-style and redaction data. The bar's accessible object asks the bar
 * which cells are shown on every call, and each cell object hands its name, bounds, state and
 * activation back to the bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    private sealed partial class QuickStyleBar : Control
    {
        private sealed class BarAccessibleObject(QuickStyleBar owner) : ControlAccessibleObject(owner)
        {
            public override AccessibleRole Role => AccessibleRole.ToolBar;

            /// <summary>
            /// The list is rebuilt on each access by testing indices 0 through 7 with IsCellShown,
            /// so child indices skip hidden cells. For example, if cells 2 and 5 are hidden, child
            /// index 2 maps to cell 3.
            /// </summary>
            private List<int> Cells => Enumerable.Range(0, 8).Where(owner.IsCellShown).ToList();

            public override int GetChildCount() => Cells.Count;
            public override AccessibleObject? GetChild(int index)
            {
                List<int> cells = Cells;
                // An out-of-range index yields null instead of throwing, and every call creates a
                // fresh cell object.
                return index < 0 || index >= cells.Count ? null : new CellAccessibleObject(owner, cells[index]);
            }
        }

        private sealed class CellAccessibleObject(
            QuickStyleBar owner,
            int cell) : AccessibleObject
        {
            public override string Name => owner.CellName(cell);

            /// <summary>
            /// Cells 0 through 3 report as plain push buttons, and higher cells report as drop-down
            /// buttons.
            /// </summary>
            public override AccessibleRole Role
                => cell <= 3 ? AccessibleRole.PushButton : AccessibleRole.ButtonDropDown;

            public override AccessibleObject Parent => owner.AccessibilityObject;

            /// <summary>
            /// CellBounds is in the bar's client coordinates, so it is converted to screen
            /// coordinates for accessibility clients.
            /// </summary>
            public override Rectangle Bounds => owner.RectangleToScreen(owner.CellBounds(cell));

            /// <summary>
            /// Checked and Unavailable are added only when they apply, and a zero term adds no
            /// flag.
            /// </summary>
            public override AccessibleStates State
                => AccessibleStates.Focusable
                   | (owner.IsCellSelected(cell) ? AccessibleStates.Checked : 0)
                   | (owner.IsCellEnabled(cell) ? 0 : AccessibleStates.Unavailable);

            public override string DefaultAction => "Press";
            public override void DoDefaultAction() => owner.Activate(cell);
        }

        /// <summary>
        /// Holds a center point with separate horizontal and vertical radii.
        /// </summary>
        private readonly record struct Blob(
            float X, float Y, float RadiusX, float RadiusY);

        private readonly partial record struct PourDrop;
    }

    /// <summary>
    /// A quick, open-and-dismiss-anywhere popup. Escape closes it.
    /// </summary>
    private class QuickPopup : ToolStripDropDown
    {
        /// <summary>
        /// Paints the popup's background and border in fixed colors chosen when the popup is built.
        /// </summary>
        private sealed class PopupRenderer(
            System.Drawing.Color background,
            System.Drawing.Color border) : ToolStripProfessionalRenderer
        {
            protected override void OnRenderToolStripBackground(
                ToolStripRenderEventArgs eventArgs)
            {
                // Do not overpaint a popup whose glass backdrop was already painted.
                if (AeroGlass.PaintBehind(eventArgs.ToolStrip, eventArgs.Graphics))
                {
                    return;
                }

                using var brush = new SolidBrush(background);
                eventArgs.Graphics.FillRectangle(brush, eventArgs.AffectedBounds);
            }

            protected override void OnRenderToolStripBorder(
                ToolStripRenderEventArgs eventArgs)
            {
                // Degenerate strips and glass windows get no border.
                if (eventArgs.ToolStrip.Width <= 1 || eventArgs.ToolStrip.Height <= 1
                    || AeroGlass.IsGlassWindow(eventArgs.ToolStrip))
                {
                    return;
                }

                // Fallback chrome for a popup without glass: a rounded border.
                eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The corner radius is 8 pixels at 96 DPI and grows with DPI, becoming 12 at 144
                // DPI. The Max keeps it at 8 below 96 DPI. The rectangle is inset by half a pixel
                // and shrunk by one, so the border line stays inside the strip.
                float radius = 8f * Math.Max(1f, eventArgs.ToolStrip.DeviceDpi / 96f);
                using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(
                    new RectangleF(
                        0.5f, 0.5f,
                        eventArgs.ToolStrip.Width - 1f,
                        eventArgs.ToolStrip.Height - 1f),
                    radius);
                // The pen width scales the same way and never drops below 1 pixel.
                using var pen = new Pen(
                    border,
                    Math.Max(1f, eventArgs.ToolStrip.DeviceDpi / 96f));
                eventArgs.Graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// The hosted control, kept so it can get focus when the popup opens and be reached by
        /// subclasses through Content.
        /// </summary>
        private readonly Control _content;

        public QuickPopup(EditorThemePalette theme, Control content, int dpi, string name)
        {
            System.Drawing.Color background = theme.PanelBottom;
            // This flag is fixed at construction and captured by the glass palette callback, so
            // later theme changes do not reach it.
            bool dark = background.GetBrightness() < 0.5f;
            // The padding scales from 4 by dpi over _legacyInspectorBuiltDpi using integer
            // division, with a floor of 4. At twice that DPI, the padding is 8.
            Padding = new Padding(Math.Max(4, 4 * dpi / _legacyInspectorBuiltDpi));
            BackColor = background;
            Renderer = new PopupRenderer(
                background,
                UiMotion.Blend(background, theme.Text, 0.22f));
            AeroGlass.AttachPopup(
                this,
                () => AeroGlass.Palette(dark));
            // Corner rounding on open uses a stricter brightness threshold of 0.35 rather than the
            // dark flag.
            Opened += (_, _) => PopupMotion.RoundDropDown(
                this, background.GetBrightness() < 0.35f, 8f);
            _content = content;

            // AutoSize is off, so the host keeps the content's size from construction. Resizing
            // the content afterwards does not resize this item.
            ToolStripControlHost host = new(content)
            {
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoSize = false,
                Size = content.Size,
            };
            Items.Add(host);
            AccessibleName = name;
        }

        protected Control Content => _content;

        protected override void OnOpened(EventArgs eventArgs)
        {
            base.OnOpened(eventArgs);
            // Focus moves after the base open so keystrokes reach the hosted control.
            _content.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is handled here before the content sees it. Returning true stops further
            // processing of the key.
            if (keyData == Keys.Escape)
            {
                Close(ToolStripDropDownCloseReason.Keyboard);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Popup hosting the quick color wheel; it forwards the wheel's change,
    /// commit and more-colors events.
    /// </summary>
    private sealed class QuickColorPopup : QuickPopup
    {
        public event Action<System.Drawing.Color>? ColorChanging;

        public event Action<System.Drawing.Color, bool>? ColorCommitted;

        public event Action? MoreColorsRequested;

        public QuickColorPopup(
            EditorThemePalette theme,
            System.Drawing.Color current,
            (string Label, System.Drawing.Color Color)[] presets,
            List<System.Drawing.Color> recents,
            int dpi)
            : base(
                theme,
                CreateWheel(
                    theme,
                    current,
                    presets,
                    recents,
                    dpi),
                dpi,
                "Choose annotation color")
        {
            // The cast holds because CreateWheel supplied the content passed to the base
            // constructor.
            QuickColorWheel wheel = (QuickColorWheel)Content;
            // Each wheel event is re-raised on the popup, so callers subscribe to the popup and
            // never to the wheel.
            wheel.ColorChanging += color => ColorChanging?.Invoke(color);
            wheel.ColorCommitted += (color, close) => ColorCommitted?.Invoke(color, close);
            wheel.MoreColorsRequested += () => MoreColorsRequested?.Invoke();
        }

        private static QuickColorWheel CreateWheel(
            EditorThemePalette theme,
            System.Drawing.Color current,
            (string Label, System.Drawing.Color Color)[] presets,
            List<System.Drawing.Color> recents,
            int dpi)
        {
            (string Label, System.Drawing.Color Color)[] orderedPresets =
                presets.Where(preset => preset.Label == "Theme accent")
                    .Concat(presets.Where(preset => preset.Label != "Theme accent"))
                    .ToArray();
            // Presets labelled "Theme accent" move to the front, and the rest keep their order.
            // For example, Red, Theme accent, Blue becomes Theme accent, Red, Blue, and duplicates
            // are all kept.
            return new QuickColorWheel(
                theme, current, orderedPresets, recents, dpi);
        }
    }

    /// <summary>
    /// Every property a typed selection can show, for one selected text object.
    /// </summary>
    internal sealed record QuickTextState(
        string Font,
        string PreviewFamily,
        string Face,
        bool FaceEnabled,
        string Size,
        string Effect,
        bool HasEffect);

    /// <summary>
    /// Pairs a captured frame with an X and Y offset.
    /// </summary>
    private readonly record struct RedactionPixels(
        AcquiredFrame Frame,
        int OffsetX,
        int OffsetY);

    /// <summary>
    /// Pairs a kind and a preview string with the privacy annotations the entry covers.
    /// </summary>
    private sealed record RedactionReviewEntry(
        string Kind,
        string Preview,
        PrivacyAnnotation[] Covers);

    private sealed partial record RedactionBatch(
        PrivacyAnnotation[] Covers,
        RedactionReviewEntry[] Entries,
        string Message);
}
