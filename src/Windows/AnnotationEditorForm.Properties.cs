/*
 * Draws and drives a single-row strip of up to eight clickable cells: three line sizes, the line
 * colour, three text cells and a text-effect entry, with dividers between groups. The host pushes
 * style through SetState or SetColor and asks FitWidth for a width; both can mark the layout
 * dirty, and EnsureLayout lazily turns DIP widths into the pixel rectangles in _cells that hit
 * testing and CellBounds share. Mouse handlers track hover and press by cell index, and a
 * completed left click goes through Activate, which raises the event for that cell's kind.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// The quick style strip: line size, line colour and the text cells, drawn as one row.
    /// </summary>
    private sealed partial class QuickStyleBar : Control
    {
        /// <summary>
        /// Widths below are in DIPs at 96 DPI and are multiplied by DpiScale when laid out; cells
        /// without a width of their own use CellDip, which is also every cell's height.
        /// </summary>
        private const int CellDip = 30;
        private const int PadDip = 2;
        private const int DividerDip = 9;
        private const int CellCount = 8;
        private const int FontDip = 116;
        private const int FaceDip = 96;
        private const int FontSizeDip = 54;
        private const int EffectDip = 104;

        private EditorThemePalette _theme;
        private QuickTextState _text;
        private QuickSize? _currentSize;
        private readonly HoverHighlight _hoverFade;
        private Font _labelFont;
        private Font _familyFont;
        private string _familyFontName;
        private Bitmap _liquid;
        private int[] _liquidPixels = Array.Empty<int>();

        private UiAnimation _pour;
        private bool _pourNextSize;

        private const int MaxDrops = 4;

        private const float Goo = 0.65f;

        private const float SinkRadius = 1f;

        /// <summary>Chosen size, chosen line colour.</summary>
        public event Action<QuickSize> SizeClicked;
        public event Action ColorClicked;

        /// <summary>A text cell: font, font style, font size, or the text-effect entry.</summary>
        public event Action<QuickCell> TextCellClicked;

        /// <summary>The hovered cell's name, or the bar's description where the pointer has left it.</summary>
        public event Action<string> HoverChanged;

        /// <summary>
        /// Pixel rectangles indexed by cell number, current only after EnsureLayout; hidden cells
        /// hold RectangleF.Empty, and _dividers holds the x centre of each gap between groups.
        /// </summary>
        private readonly RectangleF[] _cells = new RectangleF[CellCount];
        private readonly List<float> _dividers = [];
        private bool _showSizes = true;
        private bool _showColor = true;
        public Color CurrentColor { get; private set; } = Color.White;
        // How far the font and face cells are squeezed to fit the window; 1 for not at all.
        private float _squeeze = 1f;
        private bool _layoutDirty = true;
        /// <summary>
        /// Cell indexes, -1 meaning none; _pressed only ever holds an enabled cell so a release can
        /// be matched against it.
        /// </summary>
        private int _hover = -1;
        private int _pressed = -1;

        /// <summary>
        /// The cell whose popup is on screen, -1 for none.
        /// </summary>
        public int OpenCell
        {
            get => _open;
            set
            {
                if (_open == value)
                {
                    return;
                }

                _open = value;
                Invalidate();
            }
        }

        private int _open = -1;

        private float _pourProgress = 1f;
        private int _pourTo = -1;
        private readonly float[] _startMass = new float[3];
        private readonly float[] _startRing = new float[3];
        private readonly PourDrop[] _startDrops = new PourDrop[MaxDrops];
        private int _startDropCount;
        private int _echoDot = -1;
        private float _echoFrom;
        private float _startHighlightAt;
        private float _startHighlightAlpha;
        private float _startWeight;
        private readonly float[] _frameRadius = new float[3];
        private readonly float[] _frameRing = new float[3];
        private readonly PourDrop[] _frameDrops = new PourDrop[6];
        private int _frameDropCount;
        private float _frameHighlightAt;
        private float _frameHighlightAlpha;

        private bool _pourPops;
        private int _pourMs;

        public QuickStyleBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            // The strip never takes focus.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Cursor = Cursors.Hand;
            // The hover fade asks for a cell's area through this callback: the cell rectangle
            // rounded outward and grown by one pixel on each side, or an empty rectangle for
            // indexes outside 0 to 7.
            _hoverFade = new HoverHighlight(this, 20f, cell => cell >= 0 && cell < CellCount
                ? Rectangle.Inflate(Rectangle.Ceiling(_cells[cell]), 1, 1) : Rectangle.Empty);
            AccessibleName = "Quick style";
            AccessibleDescription = "Size and color of the selected annotation, or of the next one you draw. Font, style and effect for text.";

            // The bar sits on the window's frosted glass as one rounded control pane.
            AeroGlass.RegisterPane(this, () =>
            {
                // Unlike DpiScale this ratio is not floored at 1; the pane is inset by one scaled
                // pixel on each side, kept at least one pixel wide and tall, with corners of 10
                // scaled pixels.
                float scale = DeviceDpi / 96f;
                return new GlassPaneSpec(
                    new RectangleF(scale, scale, Math.Max(1f, Width - (scale * 2f)), Math.Max(1f, Height - (scale * 2f))),
                    10f * scale,
                    GlassPaneKind.Control,
                    AeroGlass.FrostFill(BackColor, 1f));
            });
        }

        /// <summary>
        /// Never below 1, so layout does not shrink under 96 DPI.
        /// </summary>
        private float DpiScale => Math.Max(1f, DeviceDpi / 96f);

        public void ApplyTheme(EditorThemePalette theme)
        {
            _theme = theme;
            BackColor = theme.Button;
            ForeColor = theme.Text;
            Invalidate();
        }

        /// <summary>
        /// Squeezes the text cells when the window is too narrow for the whole strip.
        /// Returns the width the bar wants.
        /// </summary>
        public int FitWidth(int maximum)
        {
            float scale = DpiScale;
            // Each call starts again from no squeeze, so a wider maximum undoes an earlier
            // squeeze; without a text state nothing can squeeze and the full width is returned.
            _squeeze = 1f;
            float desired = WidthDip(1f);
            if (_text is not null && (desired * scale) > maximum)
            {
                // Only the font and face cells squeeze, so they give back what the strip is over.
                const float minimumDip = FontDip + FaceDip;
                // Example at 96 DPI with every cell shown: the strip is 521 DIP, 212 of it font
                // and face; for maximum 421, fit is 421 − 309 = 112, the squeeze 112 / 212 ≈ 0.53,
                // and the returned width about 421. The clamp stops at 0.5, so for much narrower
                // windows the returned width can still exceed maximum.
                float fit = (maximum / scale) - (desired - minimumDip);
                _squeeze = Math.Clamp(fit / minimumDip, 0.5f, 1f);
            }

            _layoutDirty = true;
            Invalidate();
            return (int)Math.Ceiling(WidthDip(_squeeze) * scale);
        }

        /// <summary>
        /// Mirrors EnsureLayout in DIPs: shown cells add their width and a divider is added only
        /// between consecutive shown cells of different groups, so a hidden group leaves no double
        /// divider. With nothing shown the result is 34 DIP rather than just the padding.
        /// </summary>
        private float WidthDip(float squeeze)
        {
            // Two pixels of padding on each side of the row.
            float width = 2 * 2f;
            int previousGroup = -1;
            for (int i = 0; i < CellCount; i++)
            {
                if (!IsCellShown(i))
                {
                    continue;
                }

                if (previousGroup >= 0 && GroupOf(i) != previousGroup)
                {
                    width += DividerDip;
                }

                previousGroup = GroupOf(i);
                width += CellWidthDip(i, squeeze);
            }

            return Math.Max(width, 34f);
        }

        // 0: size, 1: line colour, 2: text, 3: text effect.
        private static int GroupOf(int cell) => cell switch
        {
            < 3 => 0,
            3 => 1,
            7 => 3,
            _ => 2
        };

        private static float CellWidthDip(int cell, float squeeze)
        {
            // Only the font and face cells squeeze; the size and effect cells keep their width.
            return cell switch
            {
                (int)QuickCell.Font => FontDip * squeeze,
                (int)QuickCell.Face => FaceDip * squeeze,
                (int)QuickCell.FontSize => FontSizeDip,
                (int)QuickCell.Effect => EffectDip,
                _ => CellDip
            };
        }

        /// <summary>Pushes the current style into the bar; returns whether the shown cells changed.</summary>
        public bool SetState(bool showSizes, QuickSize? currentSize, bool showColor, Color color, QuickTextState text)
        {
            var previousSize = _currentSize;
            // The method returns true only when a group appears or disappears, which changes the
            // strip's width; a new size, colour or text state alone still repaints but returns
            // false.
            bool sizesVisibilityChanged = showSizes != _showSizes
                || showColor != _showColor
                || (text is null) != (_text is null);
            bool sizeChanged = currentSize != previousSize;
            var wasText = _text;

            // Colours are compared by ARGB value, so a named colour and an unnamed one with the
            // same channels count as unchanged; text states are compared with ==.
            if (!sizesVisibilityChanged && !sizeChanged && color.ToArgb() == CurrentColor.ToArgb() && text == wasText)
            {
                return false;
            }

            _showSizes = showSizes;
            _showColor = showColor;
            _text = text;
            _currentSize = currentSize;
            CurrentColor = color;
            if (sizesVisibilityChanged)
            {
                _layoutDirty = true;
            }

            // A changed size pours from the previous size to the new one.
            if (sizeChanged)
            {
                StartPour(previousSize, currentSize);
            }

            if (IsHandleCreated)
            {
                AccessibilityNotifyClients(AccessibleEvents.Reorder, -1);
            }

            Invalidate();
            return sizesVisibilityChanged;
        }

        /// <summary>Colour came from the editor itself, e.g. after a freeform pick.</summary>
        public void SetColor(Color color)
        {
            if (color.ToArgb() == CurrentColor.ToArgb())
            {
                return;
            }

            CurrentColor = color;
            // Only the colour cell's area is repainted; CellBounds lays the strip out first if
            // needed.
            Invalidate(CellBounds(3));
        }

        /// <summary>
        /// Cells 0 to 2 follow the size flag, cell 3 the colour flag and every higher index the
        /// presence of a text state.
        /// </summary>
        internal bool IsCellShown(int cell) => cell switch
        {
            < 3 => _showSizes,
            3 => _showColor,
            _ => _text is not null
        };

        internal bool IsCellEnabled(int cell)
        {
            if (!IsCellShown(cell))
            {
                return false;
            }

            // Among shown cells only cell 5 can be disabled, following the text state's
            // FaceEnabled flag.
            return cell == 5 ? _text?.FaceEnabled ?? true : true;
        }

        /// <summary>
        /// Text cells take their name from the current text state, the face cell explaining itself
        /// while disabled; otherwise the fixed name in CellNames is used, so callers must pass an
        /// index within that table.
        /// </summary>
        internal string CellName(int cell) => (QuickCell)cell switch
        {
            QuickCell.Font when _text is { } state => "Font: " + state.Font,
            QuickCell.Face when _text is { FaceEnabled: false } => "Font style: the effect draws with its own font. Pick a font to choose a style.",
            QuickCell.Face when _text is { } state => "Font style: " + state.Face,
            QuickCell.FontSize when _text is { } state => "Font size: " + state.Size + " px",
            QuickCell.Effect when _text is { } state => state.HasEffect ? "Text effect: " + state.Effect : "Text effects",
            _ => CellNames[cell]
        };

        /// <summary>
        /// Only a size cell can be selected, and only when the current size's numeric value equals
        /// the cell index.
        /// </summary>
        internal bool IsCellSelected(int cell) => cell < 3 && _currentSize is { } current && (int)current == cell;

        /// <summary>
        /// Runs only while the layout is dirty, so repeated hit tests and bounds queries reuse the
        /// rectangles. Cells run left to right from two scaled pixels in, each vertically centred
        /// in the control's height at CellDip tall, with widths from CellWidthDip at the current
        /// squeeze.
        /// </summary>
        private void EnsureLayout()
        {
            if (!_layoutDirty)
            {
                return;
            }

            _layoutDirty = false;
            float scale = DpiScale;
            float x = 2 * scale;
            float size = CellDip * scale;
            int previousGroup = -1;
            _dividers.Clear();
            for (int i = 0; i < CellCount; i++)
            {
                if (!IsCellShown(i))
                {
                    _cells[i] = RectangleF.Empty;
                    continue;
                }

                if (previousGroup >= 0 && GroupOf(i) != previousGroup)
                {
                    _dividers.Add(x + ((DividerDip * scale) / 2f));
                    x += DividerDip * scale;
                }

                previousGroup = GroupOf(i);
                float width = CellWidthDip(i, _squeeze) * scale;
                _cells[i] = new RectangleF(x, (Height - size) / 2f, width, size);
                x += width;
            }
        }

        internal Rectangle CellBounds(int cell)
        {
            EnsureLayout();
            return IsCellShown(cell) ? Rectangle.Round(_cells[cell]) : Rectangle.Empty;
        }

        protected override void OnResize(EventArgs eventArgs)
        {
            _layoutDirty = true;
            base.OnResize(eventArgs);
        }

        protected override void OnDpiChangedAfterParent(EventArgs eventArgs)
        {
            _layoutDirty = true;
            base.OnDpiChangedAfterParent(eventArgs);
        }

        /// <summary>
        /// Returns the lowest-numbered shown cell containing the point, or -1 over padding,
        /// dividers or outside the cells.
        /// </summary>
        private int CellAt(Point point)
        {
            EnsureLayout();
            for (int cell = 0; cell < CellCount; cell++)
            {
                if (IsCellShown(cell) && _cells[cell].Contains(point))
                {
                    return cell;
                }
            }

            return -1;
        }

        internal void Activate(int cell)
        {
            // Hidden and disabled cells raise no event.
            if (!IsCellEnabled(cell))
            {
                return;
            }

            if (cell < 3)
            {
                // _pourNextSize is true only while the SizeClicked handlers run, so anything they
                // call back into on this bar sees it set; the finally clears it even when a
                // handler throws.
                _pourNextSize = true;
                try
                {
                    SizeClicked?.Invoke((QuickSize)cell);
                }
                finally
                {
                    _pourNextSize = false;
                }
            }
            else if (cell == 3)
            {
                ColorClicked?.Invoke();
            }
            else
            {
                TextCellClicked?.Invoke((QuickCell)cell);
            }
        }

        protected override void OnMouseMove(MouseEventArgs eventArgs)
        {
            base.OnMouseMove(eventArgs);
            SetHover(CellAt(eventArgs.Location));
        }

        protected override void OnMouseLeave(EventArgs eventArgs)
        {
            base.OnMouseLeave(eventArgs);
            SetHover(-1);
        }

        protected override void OnMouseDown(MouseEventArgs eventArgs)
        {
            base.OnMouseDown(eventArgs);
            if (eventArgs.Button != MouseButtons.Left)
            {
                return;
            }

            int cell = CellAt(eventArgs.Location);
            // A press on a gap or a disabled cell records -1, so the matching release activates
            // nothing.
            _pressed = IsCellEnabled(cell) ? cell : -1;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs eventArgs)
        {
            base.OnMouseUp(eventArgs);
            // The press is cleared and repainted first, and a click counts only for the left
            // button released over the same cell it went down on, so dragging off a cell cancels
            // it.
            int pressed = _pressed;
            _pressed = -1;
            Invalidate();
            if (eventArgs.Button == MouseButtons.Left && pressed >= 0 && CellAt(eventArgs.Location) == pressed)
            {
                Activate(pressed);
            }
        }

        private void SetHover(int cell)
        {
            // Repeated moves within one cell return here, so the fade, cursor and HoverChanged
            // fire only on a change of cell; leaving the bar reports the bar's description.
            if (cell == _hover)
            {
                return;
            }

            _hover = cell;
            _hoverFade.Set(cell);
            Cursor = IsCellEnabled(cell) ? Cursors.Hand : Cursors.Default;
            HoverChanged?.Invoke(cell >= 0 ? CellName(cell) : AccessibleDescription ?? string.Empty);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _hoverFade.Dispose();
                // The pour animation is cancelled before the fonts and liquid bitmap are released.
                _pour?.Cancel();
                _labelFont?.Dispose();
                _familyFont?.Dispose();
                _liquid?.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            // The base method is never called, so BackColor is not filled here; the glass pane or
            // the parent's backdrop supplies the background instead.
            if (AeroGlass.PaintBehind(this, eventArgs.Graphics))
            {
                return;
            }
            ParentBackdrop.PaintParent(this, eventArgs.Graphics);
        }
    }
}
