/*
 * Holds the editor form's static lookup tables, a few inspector handlers for text effects, the
 * command palette, and device-scene hit testing, along with the nested EditorVectorButton. The
 * text-effect handlers map combo-box indexes to records and send them through
 * ApplyTextEffectParameters or ApplyInspectorObject, so the selected annotation is replaced by a
 * copy rather than changed in place. EditorVectorButton is a fully owner-painted button with three
 * tweens for hover, press and selection. Mouse, keyboard, focus, capture and enabled-state events
 * set the tween targets and invalidate, and OnPaint reads the current values back. It can also
 * register a frost glass pane, show a tooltip when its label is clipped, and raise accessibility
 * events when its selection changes.
 */
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using WinFormsLayout = System.Windows.Forms.Layout;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using GaldaVio.Core.Services;
using GaldaVio.Imaging.Redaction.Tracking;
using SkiaSharp;
using WinFormsCursor = System.Windows.Forms.Cursor;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Looks up the non-public Control.GetState(int) overload by reflection once per process; the
    /// field is null when no such method is found.
    /// </summary>
    private static readonly MethodInfo? ControlGetState = typeof(Control).GetMethod("GetState", BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(int)], null);
    /// <summary>
    /// Each entry pairs a display name with a packed 32-bit colour value written in ARGB order.
    /// </summary>
    private static readonly (string Name, uint Value)[] BuiltInCanvasBackgrounds =
    [
        ("Midnight", 0xFF171A21), ("Graphite", 0xFF2A2E37), ("Slate", 0xFF46505F),
        ("Paper", 0xFFF4F1E8), ("Warm sand", 0xFFE8D9BE), ("Rose", 0xFFE6B2B8),
        ("Sky", 0xFFB8D7ED), ("Mint", 0xFFBFE3D0), ("Lavender", 0xFFD7C8ED),
        ("Ocean", 0xFF1F566D)
    ];
    /// <summary>
    /// Each entry gives the arrange action, the short button caption and the longer tooltip text.
    /// </summary>
    private static readonly (ArrangeAction Action, string Text, string Tip)[] ArrangeButtonSpecs =
    [
        (ArrangeAction.Left, "Left", "Align left"),
        (ArrangeAction.CenterH, "Centre", "Align centre horizontally"),
        (ArrangeAction.Right, "Right", "Align right"),
        (ArrangeAction.Top, "Top", "Align top"),
        (ArrangeAction.Middle, "Middle", "Align middle vertically"),
        (ArrangeAction.Bottom, "Bottom", "Align bottom"),
        (ArrangeAction.DistributeH, "Space H", "Distribute horizontally"),
        (ArrangeAction.DistributeV, "Space V", "Distribute vertically")
    ];
    /// <summary>
    /// A plain object compared only by reference, so it can mark inspector section headers without
    /// clashing with any other tag value.
    /// </summary>
    private static readonly object InspectorSectionHeaderTag = new();

    internal static string? FileNameTooltip(string value)
    {
        // Splitting with a limit of 2 keeps only the text before the first newline, and Trim also
        // removes a trailing carriage return; for example "report\r\nmore" becomes “report”, and
        // blank or whitespace-only input returns null.
        var firstLine = value.Split('\n', 2)[0].Trim();
        return firstLine.Length > 0 ? "“" + firstLine + "”" : null;
    }

    private static readonly Color ArrowBendDotColor = Color.FromArgb(255, 238, 36, 102);
    /// <summary>
    /// A fixed identifier, so the device layer has the same id in every session.
    /// </summary>
    private static readonly Guid DeviceLayerId = new("5c1d0e7a-3b2f-4c8e-9a61-d3e2f0b7c4a9");
    /// <summary>
    /// Like the section header tag, this is a reference-identity marker for the device layer row.
    /// </summary>
    private static readonly object DeviceLayerRowTag = new();
    private static readonly SceneShadowTint[] LightTints =
        [SceneShadowTint.Neutral, SceneShadowTint.Background, SceneShadowTint.Custom];
    /// <summary>
    /// Holds every LoupeLensShape value in declaration order.
    /// </summary>
    private static readonly LoupeLensShape[] LoupeShapes = Enum.GetValues<LoupeLensShape>();
    /// <summary>
    /// Sizes are listed in ascending order.
    /// </summary>
    private static readonly int[] QuickFontSizes =
        [8, 10, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 48, 56, 64, 72, 96, 128, 160, 200, 240, 320];
    internal static readonly SKColor TextEffectTileBackground = new(30, 31, 36);
    private static readonly string[] TextWarpLabels = ["None", "Arc", "Wave", "Bulge"];
    private static readonly (Tilt3DPresetId Id, string Label)[] Tilt3DChipPresets =
    [
        (Tilt3DPresetId.Off, "Off"),
        (Tilt3DPresetId.Subtle, "Subtle"),
        (Tilt3DPresetId.Hero, "Hero"),
        (Tilt3DPresetId.IsoLeft, "Iso left"),
        (Tilt3DPresetId.IsoRight, "Iso right"),
        (Tilt3DPresetId.TiltUp, "Tilt up"),
        (Tilt3DPresetId.SideLeft, "Side left"),
        (Tilt3DPresetId.SideRight, "Side right"),
        (Tilt3DPresetId.LowAngle, "Low angle"),
        (Tilt3DPresetId.Dramatic, "Dramatic"),
        (Tilt3DPresetId.Float, "Float")
    ];
    private static readonly Tilt3DObjectShadowMode[] ObjectShadowModes =
        [Tilt3DObjectShadowMode.Off, Tilt3DObjectShadowMode.Soft, Tilt3DObjectShadowMode.Long];
    /// <summary>
    /// An empty shortcut string means the tool has no single-key shortcut.
    /// </summary>
    private static readonly (EditorTool Tool, string Label, string Shortcut)[] PaletteTools =
    [
        (EditorTool.Select, "Select tool", "V"),
        (EditorTool.Crop, "Crop tool", "C"),
        (EditorTool.Rectangle, "Rectangle tool", "R"),
        (EditorTool.FilledRectangle, "Filled rectangle tool", ""),
        (EditorTool.Ellipse, "Ellipse tool", "O"),
        (EditorTool.Line, "Line tool", "L"),
        (EditorTool.Arrow, "Arrow tool", "A"),
        (EditorTool.Text, "Text tool", "T"),
        (EditorTool.Privacy, "Blur / Censor tool", "B"),
        (EditorTool.Highlight, "Highlight tool", "H"),
        (EditorTool.Counter, "Counter tool", "N"),
        (EditorTool.Cursor, "Cursor tool", "M"),
        (EditorTool.Draw, "Pen tool", "P"),
        (EditorTool.Spotlight, "Spotlight tool", "S"),
        (EditorTool.Loupe, "Aero Bubble tool", ""),
        (EditorTool.Ruler, "Ruler tool", "")
    ];

    /// <summary>
    /// Hit-tests device-scene objects on the requested side of the device, topmost first.
    /// </summary>
    private AnnotationObject? HitTilt3DDevice(bool behind, ref PointerMoveScope scope, ref PointerMoveLease lease)
    {
        // With no scene hit for this pointer move there is no scene point to test, so the method
        // returns null before looking at any object.
        if (!lease.scene)
        {
            return null;
        }
        // Walks the list from the end so that later entries, which are drawn on top, win when
        // objects overlap. Entries on the other side of the device, and entries that are not
        // device-scene objects, are skipped.
        for (var i = scope.objects.Count - 1; i >= 0; i--)
        {
            if (!AnnotationCompositor.IsDeviceSceneObject(scope.objects[i])
                || scope.objects[i].BehindDevice != behind)
            {
                continue;
            }
            if (HitTilt3DAnnotation(scope.objects[i], lease.scenePoint))
            {
                return scope.objects[i];
            }
        }
        return null;
    }

    internal static bool FreezeOnPrintClient(ref Message message)
    {
        // Sets a zero result and returns true whatever the message holds.
        message.Result = IntPtr.Zero;
        return true;
    }

    private void LayoutInspectorColorRow()
    {
        // The scale never drops below 1, so the gap is at least 8 pixels at 96 DPI or higher, and
        // the outer Max(6) only matters if that rounding ever falls short. At 144 DPI the scale is
        // 1.5 and the gap is 12.
        var scale = Math.Max(1d, _inspectorColorRow.DeviceDpi / 96d);
        var gap = Math.Max(6, (int)Math.Round(8d * scale));
        // The swatch is a square as tall as the row. For a 200×24 row at 96 DPI the swatch covers
        // 0–24 and the colour field starts at 32 with width 168, never narrower than 1.
        var swatchSize = _inspectorColorRow.ClientSize.Height;
        _inspectorColorSwatch.SetBounds(0, 0, swatchSize, _inspectorColorRow.ClientSize.Height);
        _inspectorColor.SetBounds(swatchSize + gap, 0,
            Math.Max(1, _inspectorColorRow.ClientSize.Width - swatchSize - gap),
            _inspectorColorRow.ClientSize.Height);
    }

    private void OnLightSliderDragEnded(object? sender, EventArgs eventArgs)
    {
        EndLightSliderDrag();
    }

    private void ChooseTextEffectPrimaryColor()
    {
        ChooseTextEffectColor(false);
    }

    private void ChooseTextEffectSecondaryColor()
    {
        ChooseTextEffectColor(true);
    }

    private void OnTextEffectWarpChanged(object? sender, EventArgs eventArgs)
    {
        // The clamp turns a SelectedIndex of -1 (no selection) into 0 and caps larger values at
        // the last label, so the cast always stays inside the label range.
        var kind = (TextWarpKind)Math.Clamp(_textEffectWarp.SelectedIndex, 0, TextWarpLabels.Length - 1);
        ApplyTextEffectParameters(parameters => parameters with { Warp = kind });
    }

    private void OnTextEffectPictureChanged(object? sender, EventArgs eventArgs)
    {
        var index = _textEffectPicture.SelectedIndex;
        // Index 0 is the entry with no picture, and entries 1..N map to
        // BuiltInBackgrounds.All[index - 1]. Index 0, -1 and out-of-range indexes all store an
        // empty texture id.
        var id = index <= 0 || index > BuiltInBackgrounds.All.Count ? "" : BuiltInBackgrounds.All[index - 1].Id;
        ApplyTextEffectParameters(parameters => parameters with { FillTextureId = id });
    }

    private void RemoveTextEffect()
    {
        // Does nothing unless the selection is a text annotation that currently has effect
        // parameters, which avoids recording a change that would have no effect.
        if (GetSelected() is TextAnnotation { EffectParameters: not null } text)
        {
            // The record's with-expression builds a copy that has no effect, and
            // ApplyInspectorObject receives that copy in place of the original.
            ApplyInspectorObject(text, annotation => ((TextAnnotation)annotation) with { EffectParameters = null });
        }
    }

    internal static bool SwallowMessage(ref Message message)
    {
        // Behaves exactly like FreezeOnPrintClient: the result is zero and the return value is
        // true.
        message.Result = IntPtr.Zero;
        return true;
    }

    private void PrewarmCommandPalette(object? sender, EventArgs eventArgs)
    {
        // Unsubscribes first, so the palette is built on at most one idle pass per subscription,
        // even when the method returns early below.
        Application.Idle -= PrewarmCommandPalette;
        if (IsDisposed || _commandPalette is not null)
        {
            return;
        }
        _commandPalette = new CommandPalette(BuildPaletteCommands());
        // Reading Handle forces the native window to be created now, during idle time, instead of
        // the first time the palette is opened.
        _ = _commandPalette.Handle;
    }

    /// <summary>
    /// Holds the numeric range, step, decimal places and preset values that describe one tool's
    /// size control.
    /// </summary>
    private readonly record struct ToolSizeProfile(
        decimal Minimum, decimal Maximum, decimal Increment, int DecimalPlaces, decimal[] Presets);

    private sealed partial class EditorVectorButton : Button
    {
        /// <summary>
        /// The three tweens are created in the constructor with this button as owner, and OnPaint
        /// and the paint helpers read their values.
        /// </summary>
        private readonly UiTween _hoverAnimation;
        private readonly UiTween _pressAnimation;
        private readonly UiTween _selectAnimation;
        private float _selectPaint;
        /// <summary>
        /// Created lazily the first time a row detail has to be measured, and released in Dispose.
        /// </summary>
        private Font? _rowDetailFont;

        public EditorTool? ToolIcon { get; set; }
        public GaldaVioIcon? Icon { get; set; }
        public EditorWindowIcon? WindowIcon { get; set; }
        public bool IconOnly { get; set; }
        public bool ShowVariants { get; set; }
        public bool OnTrack { get; set; }
        /// <summary>
        /// The themed button colour is used only for an on-track tile that has a theme while
        /// PaintsSegmentTracks holds. Otherwise the parent's back colour is used, falling back to
        /// the button's own BackColor when there is no parent.
        /// </summary>
        private Color TileBackdrop =>
            (OnTrack && TileTheme is { } theme && PaintsSegmentTracks ? theme.Button : Parent?.BackColor ?? BackColor);
        public EditorThemePalette? TileTheme { get; set; }
        public EditorSelectionPill? SelectionPill { get; set; }
        public EditorThemePalette? PillTheme { get; set; }
        public bool StackedLabel { get; set; }
        public bool ListRow { get; set; }
        public string? RowDetail { get; set; }
        public HoverGlide? RowHover { get; set; }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the lazily created detail font belongs to the button, so it is the only
                // resource released here.
                _rowDetailFont?.Dispose();
                _rowDetailFont = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The variant fold-out affordance occupies the bottom-right corner of the tile.
        /// </summary>
        public Rectangle VariantHitBounds
        {
            get
            {
                // The scale has a floor of 1, so the corner is at least 20 pixels square at low
                // DPI.
                var scale = Math.Max(1f, DeviceDpi / 96f);
                var size = (int)Math.Ceiling(20 * scale);
                // The corner is clamped to the button's size. At 144 DPI it is 30 pixels, so a
                // 24×40 button gets the rectangle (0, 10, 24, 30).
                var width = Math.Min(Width, size);
                var height = Math.Min(Height, size);
                return new Rectangle(Math.Max(0, Width - width),
                    Math.Max(0, Height - height), width, height);
            }
        }

        /// <summary>
        /// The corner counts as a hit only while variants are shown.
        /// </summary>
        public bool IsVariantHit(Point point) => ShowVariants && VariantHitBounds.Contains(point);

        public bool Selected
        {
            get => _selected;
            set
            {
                // Returning early when the value is unchanged avoids restarting the tween and
                // raising duplicate accessibility events.
                if (_selected == value)
                {
                    return;
                }
                _selected = value;
                _selectAnimation.SetTarget(value ? 1f : 0f);
                Invalidate();
                // Clients are notified only once a native handle exists.
                if (IsHandleCreated)
                {
                    AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
                    AccessibilityNotifyClients(AccessibleEvents.Selection, -1);
                }
            }
        }

        public float BorderThickness { get; set; }

        protected override AccessibleObject CreateAccessibilityInstance() =>
            new EditorVectorButtonAccessibleObject(this);

        public bool ShowSelectionIndicator { get; set; } = true;
        public int Radius { get; set; } = 9;
        public Color FocusRingColor { get; set; } = Color.FromArgb(82, 151, 195);
        private bool _selected;

        public EditorVectorButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            // ResizeRedraw keeps rounded edges coherent while animation invalidates the glyph.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            // The third argument differs for each tween and is passed straight to UiTween.
            _hoverAnimation = new UiTween(this, 0, 20f);
            _pressAnimation = new UiTween(this, 0, 28f);
            _selectAnimation = new UiTween(this, 0, 18f);
            // A frost button registers its own small glass pane.
            AeroGlass.RegisterPane(this, () =>
            {
                // The glass pane is used only for untethered frost buttons. Returning null means
                // no pane, so themed tiles and non-frost buttons paint an ordinary backdrop.
                if (TileTheme is not null || ResolveGlassFill() != GlassFillMode.Frost)
                {
                    return null;
                }
                // Insets the pane by one DPI-scaled pixel on every side with a minimum size of 1.
                // At 96 DPI a 40×30 button gets the rectangle (1, 1, 38, 28), and the corner
                // radius scales too.
                var scale = DeviceDpi / 96f;
                return new GlassPaneSpec(
                    new RectangleF(scale, scale, Math.Max(1f, Width - scale * 2f), Math.Max(1f, Height - scale * 2f)),
                    Radius * scale, GlassPaneKind.Control,
                    AeroGlass.FrostFill(BackColor, 1f));
            });
        }

        public GlassFillMode GlassFill { get; set; }
        public bool RepaintOnMove { get; set; }

        /// <summary>
        /// With RepaintOnMove set, a move discards the old client bits so the button repaints in full.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            // 0x0046 is the Win32 window-position-changing message. Its LParam points to the
            // WINDOWPOS structure, which can still be edited before the move takes place.
            if (message.Msg == 0x0046 && RepaintOnMove && message.LParam != IntPtr.Zero)
            {
                var position = Marshal.PtrToStructure<WindowPosition>(message.LParam);
                position.Flags |= 0x0100; // SWP_NOCOPYBITS: never copy stale frozen pixels.
                // Writes the changed flags back into the same memory. Passing false leaves the old
                // structure's contents untouched.
                Marshal.StructureToPtr(position, message.LParam, false);
            }
            base.WndProc(ref message);
        }

        /// <summary>
        /// A glass pane paints what lies behind it; otherwise the tile backdrop is filled.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            // When the glass pane has painted the area behind the button, filling the backdrop as
            // well would cover it.
            if (AeroGlass.PaintBehind(this, eventArgs.Graphics))
            {
                return;
            }
            using var brush = new SolidBrush(TileBackdrop);
            eventArgs.Graphics.FillRectangle(brush, ClientRectangle);
        }

        /// <summary>Focus changes repaint so the focus ring follows.</summary>
        protected override void OnGotFocus(EventArgs eventArgs)
        {
            base.OnGotFocus(eventArgs);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs eventArgs)
        {
            base.OnLostFocus(eventArgs);
            // If focus leaves while Space is held, no key-up reaches this button, so the press is
            // released here.
            _pressAnimation.SetTarget(0f);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs eventArgs)
        {
            _hoverAnimation.SetTarget(1f);
            // A disabled button still fades its hover state but does not join the row hover glide.
            if (Enabled)
            {
                RowHover?.Enter(this);
            }
            Invalidate();
            base.OnMouseEnter(eventArgs);
            // Runs after the base handler, once hover has been set up.
            ShowFitTipIfClipped();
        }

        protected override void OnMouseLeave(EventArgs eventArgs)
        {
            // Hides the fit tooltip before the hover state is cleared, so the tooltip does not
            // outlive the hover.
            ModernFitTip.Hide(this);
            RowHover?.Leave(this);
            _hoverAnimation.SetTarget(0f);
            _pressAnimation.SetTarget(0f);
            Invalidate();
            base.OnMouseLeave(eventArgs);
        }

        private void ShowFitTipIfClipped()
        {
            // Icon-only, stacked, blank, or non-list tiles that carry a tool or window icon are
            // skipped.
            if (IconOnly || Icon is not null || StackedLabel || string.IsNullOrWhiteSpace(Text)
                    || (!ListRow && (ToolIcon is not null || WindowIcon is not null)))
            {
                return;
            }
            var scale = DeviceDpi / 96f;
            // list rows reserve a wider gutter before the text than other tiles
            var available = ListRow ? Width - 56f * scale : Width - 16f * scale;
            using var measure = CreateGraphics();
            var clipped = AppTypography.MeasureSingleLine(measure, Text, Font).Width > available;
            // The detail line is measured only when the main text fits, because either one being
            // clipped is enough to show the tooltip.
            if (!clipped && ListRow && !string.IsNullOrWhiteSpace(RowDetail))
            {
                _rowDetailFont ??= AppTypography.CreateMetadata(9f);
                clipped = AppTypography.MeasureSingleLine(measure, RowDetail, _rowDetailFont).Width > available;
            }

            if (clipped)
            {
                // When there is a detail, the tooltip shows the caption and the detail joined by "
                // - ".
                ModernFitTip.Show(this, string.IsNullOrWhiteSpace(RowDetail) ? Text : Text + " - " + RowDetail);
            }
        }

        protected override void OnMouseDown(MouseEventArgs eventArgs)
        {
            if (eventArgs.Button == MouseButtons.Left)
            {
                _pressAnimation.SetTarget(1f);
                Invalidate();
            }
            base.OnMouseDown(eventArgs);
        }

        protected override void OnMouseUp(MouseEventArgs eventArgs)
        {
            _pressAnimation.SetTarget(0f);
            Invalidate();
            base.OnMouseUp(eventArgs);
        }

        protected override void OnMouseCaptureChanged(EventArgs eventArgs)
        {
            // When capture is lost to another window, no MouseUp may arrive, so the press state is
            // cleared here.
            if (!Capture)
            {
                _pressAnimation.SetTarget(0f);
            }
            base.OnMouseCaptureChanged(eventArgs);
        }

        protected override void OnEnabledChanged(EventArgs eventArgs)
        {
            if (!Enabled)
            {
                // Snap is used here rather than SetTarget, so a disabled button is left with no
                // hover or press state at all.
                _hoverAnimation.Snap(0f);
                _pressAnimation.Snap(0f);
            }
            base.OnEnabledChanged(eventArgs);
        }

        protected override void OnKeyDown(KeyEventArgs eventArgs)
        {
            // Space presses a focused button, so the key gives the same press feedback as the
            // mouse.
            if (eventArgs.KeyCode == Keys.Space)
            {
                _pressAnimation.SetTarget(1f);
            }
            base.OnKeyDown(eventArgs);
        }

        protected override void OnKeyUp(KeyEventArgs eventArgs)
        {
            if (eventArgs.KeyCode == Keys.Space)
            {
                _pressAnimation.SetTarget(0f);
            }
            base.OnKeyUp(eventArgs);
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            // Pressing shrinks the button slightly about its centre.
            var graphics = eventArgs.Graphics;
            var state = graphics.Save();
            // At full press the scale is 0.97. The translation is half of the lost size, so the
            // shrink happens about the centre; a 100-pixel-wide button moves 1.5 pixels right.
            // When motion is disabled the scale stays at 1.
            var pressScale = UiMotion.MovementEnabled ? UiMotion.Lerp(1f, 0.97f, _pressAnimation.Value) : 1f;
            graphics.TranslateTransform(Width * (1f - pressScale) / 2f, Height * (1f - pressScale) / 2f);
            graphics.ScaleTransform(pressScale, pressScale);
            if (TileTheme is { } theme)
            {
                PaintToolTile(eventArgs.Graphics, theme);
            }
            else
            {
                PaintStandard(eventArgs.Graphics);
            }
            // Restores the transform saved above, so the scaling does not leak into later painting
            // on this Graphics.
            graphics.Restore(state);
        }

        /// <summary>Paints the shared selection pill and returns the glyph colour for its progress.</summary>
        private Color PaintSharedSelectionPill(Graphics graphics, float scale)
        {
            // A disabled button uses GrayText in high contrast, and otherwise its ForeColor
            // blended 35% toward the backdrop.
            var rest = Enabled
                ? ForeColor
                : SystemInformation.HighContrast
                    ? SystemColors.GrayText
                    : UiMotion.Blend(ForeColor, TileBackdrop, 0.35f);
            if (SelectionPill is null || PillTheme is null)
            {
                return rest;
            }
            var value = SelectionPill.Paint(graphics, this, PillTheme, scale);
            // A negative value from the pill and a disabled button both fall back to the resting
            // colour.
            if (!Enabled || value < 0)
            {
                return rest;
            }
            // High contrast: the selected control takes the selection colours outright
            // (button face + window text are always a readable pair).
            var selected = SystemInformation.HighContrast ? PillTheme.SelectedText : PillTheme.Accent;
            // The glyph colour moves from the icon colour toward the selected colour as the pill's
            // progress goes from 0 to 1. A selected button in high contrast jumps straight to the
            // full selected colour.
            return UiMotion.Blend(PillTheme.IconText, selected,
                SystemInformation.HighContrast && Selected ? 1f : value);
        }

        /// <summary>A full-height accent stripe at the left reads as "selected" without any fill.</summary>
        private void PaintSelectionIndicator(Graphics graphics, float scale)
        {
            if (!Selected || !ShowSelectionIndicator)
            {
                return;
            }
            using var accent = new SolidBrush(ForeColor);
            // The stripe is 3 pixels wide at x 1.5, leaving 9 pixels at the top and bottom, and is
            // never shorter than 8 pixels. A 40-pixel button at 96 DPI gets a stripe 22 pixels
            // tall.
            graphics.FillRectangle(accent, 1.5f * scale, 9f * scale, 3f * scale, Math.Max(8f * scale, Height - 18f * scale));
        }
    }
}
