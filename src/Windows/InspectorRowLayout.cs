/*
 * Lays out an inspector card as a vertical stack of rows. Rows are registered in order through the
 * Add methods, and each is tagged with whichever section was current when it was added. Apply then
 * walks the rows at the card's DPI, skipping rows that are filtered out by section or collapsed
 * through SetHidden. It adds the gap before each remaining row and hands the row to the layout
 * method for its kind, which places the captions and controls and returns the row's height. The
 * card is then sized to the running total plus bottom padding. Visibility changes and cached
 * control heights persist between passes, so the results of one Apply feed the next.
 */
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Dynamic row layout for the inspector: each row records its intent (single,
/// pair, even-split, or message), and <see cref="Apply"/> positions the rows
/// in order per the real font/DPI measurements, stacking the card to its
/// content. Rows can be hidden (zero-height) without leaving a gap.
/// </summary>
internal sealed class InspectorRowLayout
{
    /// <summary>
    /// Sizes are kept in DIPs (96 per inch) and are converted to pixels by the px helper built in
    /// ApplyOnce from the card's DeviceDpi.
    /// </summary>
    private const int CaptionMinimumHeightDip = 18;
    private const int PairColumnGapDip = 8;
    private const int SuffixGapDip = 6;
    private const int SuffixWidthDip = 28;

    private readonly Panel _card;
    private readonly List<Row> _rows = [];
    /// <summary>
    /// Remembers, per control, the DIP height last derived and the pixel height it was converted
    /// to, so ControlHeightPx can tell whether Height changed since the previous pass.
    /// </summary>
    private readonly Dictionary<Control, (int Dip, int Px)> _controlHeights = [];
    /// <summary>
    /// Only rows whose main control has ever gone through SetHidden have their visibility driven by
    /// this set; other rows keep whatever Visible they have, apart from section filtering.
    /// </summary>
    private readonly HashSet<Control> _hidden = [];
    private readonly HashSet<Control> _hideable = [];
    private readonly int _firstRowTopDip;
    private readonly int _sidePaddingDip;
    private readonly int _bottomPaddingDip;
    private readonly int _defaultRowGapDip;
    /// <summary>
    /// _currentSection tags rows as they are added, while _shownSection filters them when Apply
    /// runs.
    /// </summary>
    private string? _currentSection;
    private string? _shownSection;
    /// <summary>
    /// Tracks rows that the section filter hid, so each is shown again once when the filter no
    /// longer excludes it, without touching rows that were never filtered.
    /// </summary>
    private readonly HashSet<Row> _filteredOut = [];
    /// <summary>
    /// Re-entrancy guard for Apply: _applying marks an outer pass in progress, and _applyAgain
    /// records that a nested call asked for another pass.
    /// </summary>
    private bool _applying;
    private bool _applyAgain;

    public InspectorRowLayout(Panel card, int firstRowTopDip = 42, int sidePaddingDip = 14,
        int bottomPaddingDip = 27, int defaultRowGapDip = 14)
    {
        _card = card;
        _firstRowTopDip = firstRowTopDip;
        _sidePaddingDip = sidePaddingDip;
        _bottomPaddingDip = bottomPaddingDip;
        _defaultRowGapDip = defaultRowGapDip;
    }

    // A single-control row, optionally followed by a small token label.
    public void AddRow(ModernTextLabel caption, Control control, int maxControlWidthDip = 0,
        ModernTextLabel? suffix = null, int gapBeforeDip = -1,
        int captionMinimumHeightDip = CaptionMinimumHeightDip,
        int suffixWidthDip = SuffixWidthDip, int suffixTopOffsetDip = -1,
        bool rightColumn = false)
        => AddRowRecord(new Row(RowKind.Single, gapBeforeDip, caption, control, maxControlWidthDip,
            suffix, null, null, control is ModernTextLabel ? control.Height : 0,
            captionMinimumHeightDip, suffixWidthDip, suffixTopOffsetDip, 0, PairColumnGapDip, 0,
            null, null, rightColumn));

    /// <summary>
    /// Places two captioned controls side by side. A positive fixedLeftColumnDip caps the left
    /// column. With fixedColumnMayExceedHalf, that cap may exceed half the width but still leaves
    /// the gap plus 40 DIP for the right column.
    /// </summary>
    public void AddPairRow(ModernTextLabel leftCaption, Control leftControl,
        ModernTextLabel rightCaption, Control rightControl, int gapBeforeDip = -1,
        int captionMinimumHeightDip = CaptionMinimumHeightDip, int leftControlWidthDip = 0,
        int rightControlWidthDip = 0,
        int columnGapDip = PairColumnGapDip,
        int fixedLeftColumnDip = 0,
        bool fixedColumnMayExceedHalf = false,
        bool keepRightCaptionStyle = false)
        => AddRowRecord(new Row(RowKind.Pair, gapBeforeDip, leftCaption, leftControl,
            leftControlWidthDip, null, rightCaption, rightControl, 0, captionMinimumHeightDip,
            SuffixWidthDip, -1, rightControlWidthDip, columnGapDip, fixedLeftColumnDip, null, null,
            false, fixedColumnMayExceedHalf, keepRightCaptionStyle));

    /// <summary>
    /// The first control is stored as the row's Control, so SetHidden on that control collapses the
    /// whole row. An empty list fails at controls[0].
    /// </summary>
    public void AddEvenRow(IReadOnlyList<Control> controls, int gapBeforeDip = -1,
        int columnGapDip = 6,
        IReadOnlyList<ModernTextLabel?>? captions = null,
        int captionMinimumHeightDip = CaptionMinimumHeightDip)
        => AddRowRecord(new Row(RowKind.Even, gapBeforeDip, null, controls[0], 0,
            null, null, null, 0, captionMinimumHeightDip, SuffixWidthDip, -1, 0, columnGapDip, 0,
            controls, captions));

    /// <summary>
    /// A note row spans the full content width and never shrinks below minimumHeightDip, even when
    /// its text is empty.
    /// </summary>
    public void AddNote(ModernTextLabel note, int gapBeforeDip, int minimumHeightDip)
        => AddRowRecord(new Row(RowKind.Note, gapBeforeDip, null, note, 0, null, null, null, minimumHeightDip));

    // Rows added while a section is current carry its name, so a filter can
    // hide everything that does not belong to that section's heading.
    private void AddRowRecord(Row row) => _rows.Add(row with { Section = _currentSection });

    /// <summary>
    /// There is no end call: every row added afterwards carries this section until BeginSection is
    /// called again.
    /// </summary>
    public void BeginSection(string section) => _currentSection = section;

    // Shows only one section's rows (and its heading); null shows them all.
    public void ShowOnlySection(string? section) => _shownSection = section;

    /// <summary>
    /// Registering a control here hands its row's visibility over to ApplyOnce, and the change only
    /// takes effect on the next Apply.
    /// </summary>
    public void SetHidden(Control control, bool hidden)
    {
        _hideable.Add(control);
        if (hidden)
        {
            _hidden.Add(control);
        }
        else
        {
            _hidden.Remove(control);
        }
    }

    // Re-entrancy reaches here: SetBounds can synchronously resize children
    // whose Move/SizeChanged handlers call back into the layout. Nested calls
    // just record a request and the outer pass repeats (at most three more
    // times) while such requests keep arriving.
    public int Apply(int cardWidth)
    {
        // A nested call lays nothing out; it returns the card's current height and leaves the
        // repeat to the outer pass.
        if (_applying)
        {
            _applyAgain = true;
            return _card.Height;
        }

        _applying = true;
        try
        {
            var height = ApplyOnce(cardWidth);
            // At most four ApplyOnce passes run per outer call: one initial pass and up to three
            // repeats.
            for (var pass = 0; _applyAgain && pass < 3; pass++)
            {
                _applyAgain = false;
                height = ApplyOnce(cardWidth);
            }

            // Cleared so that a request raised during the last allowed pass does not trigger an
            // extra pass in a later, unrelated Apply.
            _applyAgain = false;
            return height;
        }
        finally
        {
            _applying = false;
        }
    }

    private int ApplyOnce(int cardWidth)
    {
        // For example, 144 DPI gives a scale of 1.5, so px(14) is 21 and px(42) is 63.
        var scale = _card.DeviceDpi / 96f;
        int px(int dip) => (int)Math.Round(dip * scale);
        var left = px(_sidePaddingDip);
        // Content is never narrower than 140 DIP, even when the card is narrower than twice the
        // side padding plus that width.
        var contentWidth = Math.Max(px(140), cardWidth - (left * 2));
        var y = px(_firstRowTopDip);

        _card.SuspendLayout();
        // This graphics object is used only to measure text. Before the card has a handle, it is
        // taken from the zero window handle instead.
        using var graphics = Graphics.FromHwnd(_card.IsHandleCreated ? _card.Handle : IntPtr.Zero);
        try
        {
            var first = true;
            foreach (var row in _rows)
            {
                // In grouped mode only the shown section's rows are laid out;
                // everything else is hidden so its height collapses to zero.
                if (_shownSection is not null && row.Section != _shownSection)
                {
                    // HashSet.Add returns true only on the first exclusion, so Visible is set to
                    // false once rather than on every pass.
                    if (_filteredOut.Add(row))
                    {
                        SetRowVisible(row, false);
                    }

                    continue;
                }

                if (_filteredOut.Remove(row))
                {
                    SetRowVisible(row, true);
                }

                // A collapsed row is skipped before its gap is added, so it leaves no empty space
                // in the stack.
                if (_hideable.Contains(row.Control))
                {
                    var collapsed = _hidden.Contains(row.Control);
                    SetRowVisible(row, !collapsed);
                    if (collapsed)
                    {
                        continue;
                    }
                }

                // The first row that is actually laid out gets no gap. A negative gap means the
                // default: at 96 DPI, -1 becomes 14 px.
                y += first ? 0 : px(row.GapBeforeDip < 0 ? _defaultRowGapDip : row.GapBeforeDip);
                first = false;
                var rowTop = y;
                var rowHeight = row.Kind switch
                {
                    RowKind.Note => LayoutNote(row, graphics, left, y, contentWidth, px),
                    RowKind.Even => LayoutEven(row, graphics, left, y, contentWidth, px),
                    RowKind.Pair => LayoutPair(row, graphics, left, y, contentWidth, px),
                    _ => LayoutSingle(row, graphics, left, y, contentWidth, px)
                };
                // Each layout method returns the row's height measured from rowTop, so y advances
                // to the bottom of the row.
                y = rowTop + rowHeight;
            }

            // The card height is the bottom of the last laid-out row plus the bottom padding, or
            // the first-row top plus padding when no row is shown.
            var newHeight = y + px(_bottomPaddingDip);
            _card.Width = cardWidth;
            if (_card.Height != newHeight)
            {
                _card.Height = newHeight;
            }

            return newHeight;
        }
        finally
        {
            // Passing false skips an immediate layout pass, because every child's bounds were
            // already set explicitly.
            _card.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Shows or hides every part a row owns, including per-column captions that are null.
    /// </summary>
    private static void SetRowVisible(Row row, bool visible)
    {
        if (row.Caption is not null)
        {
            row.Caption.Visible = visible;
        }

        row.Control.Visible = visible;
        if (row.Suffix is not null)
        {
            row.Suffix.Visible = visible;
        }

        if (row.RightCaption is not null)
        {
            row.RightCaption.Visible = visible;
        }

        if (row.RightControl is not null)
        {
            row.RightControl.Visible = visible;
        }

        if (row.EvenControls is not null)
        {
            foreach (var control in row.EvenControls)
            {
                control.Visible = visible;
            }
        }

        if (row.EvenCaptions is not null)
        {
            foreach (var caption in row.EvenCaptions)
            {
                if (caption is not null)
                {
                    caption.Visible = visible;
                }
            }
        }
    }

    // These custom controls draw at their own Dpi-scaled geometry, not the
    // start size passed to a constructor — measure them live. Everything else
    // is started at a DIU and DPI-scaled with the card, so its Height is the
    // DIU and converts deterministically.
    private int ControlHeightPx(Control control)
    {
        if (control is ModernChipRow or ModernSwatchGrid or ThemePickerGrid
            or RecordingTransitionRecipeGrid or RecordingSubtitleCueList)
        {
            return control.Height;
        }

        // Worked case at 144 DPI: a control first seen at Height 30 is taken as 30 DIP and cached
        // as (30, 45). On the next pass Height 45 matches, so it stays 30 DIP. If Height becomes
        // 60, it is re-derived as 40 DIP.
        var deviceDpi = Math.Max(96, _card.DeviceDpi);
        var entry = _controlHeights.TryGetValue(control, out var cached)
            ? cached
            : (Dip: control.Height, Px: control.Height);
        var dip = control.Height == entry.Px
            ? entry.Dip
            : (int)Math.Round(control.Height * 96.0 / deviceDpi);
        var px = (int)Math.Round(dip * deviceDpi / 96.0);
        _controlHeights[control] = (dip, px);
        return px;
    }

    /// <summary>
    /// Lays out a caption above one control, with an optional suffix label to its right.
    /// RightColumn moves the whole row into the right half, using the same split as a pair row.
    /// </summary>
    private int LayoutSingle(Row row, Graphics graphics, int left, int top, int contentWidth, Func<int, int> px)
    {
        var fullLeft = left;
        var fullWidth = contentWidth;
        if (row.RightColumn)
        {
            var leftWidth = Math.Max(px(72), (contentWidth - px(PairColumnGapDip)) / 2);
            left += leftWidth + px(PairColumnGapDip);
            contentWidth = Math.Max(px(40), (fullLeft + fullWidth) - left);
        }

        var y = top + PlaceCaption(row.Caption, graphics, left, top, contentWidth, px, row.CaptionMinimumHeightDip);
        var control = row.Control;

        Prepare(control);
        // Text labels use their own height here, and it is remeasured below once the control width
        // is known.
        var controlHeight = control is ModernTextLabel textLabel ? textLabel.Height : ControlHeightPx(control);
        var suffixWidth = row.Suffix is null ? 0 : px(SuffixGapDip + row.SuffixWidthDip);
        var availableWidth = Math.Max(px(40), contentWidth - suffixWidth);
        var controlWidth = row.MaxWidthDip <= 0 ? availableWidth : Math.Min(px(row.MaxWidthDip), availableWidth);

        if (control is ModernTextLabel label)
        {
            label.AutoEllipsis = false;
            label.WrapText = true;
            label.TextAlign = ContentAlignment.TopLeft;
            // The floor is the label's height at the time it was added, scaled by px. The wrapped
            // measurement gets 4 px of slack.
            label.Height = Math.Max(px(row.MinHeightDip), MeasureWrapped(graphics, label, controlWidth) + 4);
            controlHeight = label.Height;
        }

        control.SetBounds(left, y, controlWidth, controlHeight);

        if (row.Suffix is not null)
        {
            row.Suffix.AutoEllipsis = false;
            var suffixHeight = ControlHeightPx(row.Suffix);
            // With a negative offset the suffix is centred on the control: a 30 px control and a
            // 20 px suffix give an offset of 5.
            var suffixTop = y + (row.SuffixTopOffsetDip < 0
                ? (controlHeight - suffixHeight) / 2
                : px(row.SuffixTopOffsetDip));
            row.Suffix.SetBounds(left + controlWidth + px(SuffixGapDip), suffixTop, px(row.SuffixWidthDip), suffixHeight);
        }

        // The returned height spans the caption plus the control. The suffix does not count toward
        // it.
        return (y - top) + controlHeight;
    }

    private int LayoutPair(Row row, Graphics graphics, int left, int top, int contentWidth, Func<int, int> px)
    {
        var pairGap = px(row.ColumnGapDip);
        var defaultColumnWidth = Math.Max(px(72), (contentWidth - pairGap) / 2);
        // Example at 96 DPI with width 300 and gap 8: the default column is 146. A fixed 200 gives
        // 146 unless WideFixedColumn is set, in which case it gives min(200, 252) = 200.
        var leftColumnWidth = row.FixedLeftColumnDip <= 0
            ? defaultColumnWidth
            : Math.Min(px(row.FixedLeftColumnDip),
                row.WideFixedColumn
                    ? Math.Max(px(72), contentWidth - pairGap - px(40))
                    : Math.Max(px(72), (contentWidth - pairGap) / 2));
        var leftControlWidth = row.MaxWidthDip <= 0 ? leftColumnWidth : Math.Min(px(row.MaxWidthDip), leftColumnWidth);
        // Without a right cap, the right control is as wide as the left column. With a cap, it is
        // limited to the width remaining after the left control and the gap.
        var rightControlWidth = row.RightMaxWidthDip <= 0
            ? leftColumnWidth
            : Math.Min(px(row.RightMaxWidthDip), contentWidth - leftControlWidth - pairGap);
        var rightLeft = left + leftColumnWidth + pairGap;

        // Keep-right-caption-style rows place the right caption as a badge at
        // the fixed caption height instead of re-styling it as a wrapped caption.
        var rightCaptionBottom = row.KeepRightCaptionStyle && row.RightCaption is not null
            ? PlaceBadge(row.RightCaption, rightLeft, top, rightControlWidth, px(row.CaptionMinimumHeightDip))
            : PlaceCaption(row.RightCaption, graphics, rightLeft, top, rightControlWidth, px, row.CaptionMinimumHeightDip);
        // Both captions start at the row top, and both controls start below the taller caption, so
        // the two columns line up.
        var captionBottom = Math.Max(
            PlaceCaption(row.Caption, graphics, left, top, leftControlWidth, px, row.CaptionMinimumHeightDip),
            rightCaptionBottom);

        var tallestControl = 0;
        (Control Control, int Left, int Width)[] placements =
        [
            (row.Control, left, leftControlWidth),
            (row.RightControl!, rightLeft, rightControlWidth)
        ];

        foreach (var placement in placements)
        {
            var control = placement.Control;
            Prepare(control);
            var controlHeight = ControlHeightPx(control);
            control.SetBounds(placement.Left, top + captionBottom, placement.Width, controlHeight);
            tallestControl = Math.Max(tallestControl, controlHeight);
        }

        return captionBottom + tallestControl;
    }

    private int LayoutEven(Row row, Graphics graphics, int left, int top, int contentWidth, Func<int, int> px)
    {
        var controls = row.EvenControls!;
        var columnGap = px(row.ColumnGapDip);
        // Example: width 301, gap 6, three controls gives (301 - 12) / 3 = 96. The last column
        // starts at 204 and takes the remaining 97, absorbing the rounding.
        var columnWidth = Math.Max(px(24), (contentWidth - (columnGap * (controls.Count - 1))) / controls.Count);
        var captionBottom = 0;
        if (row.EvenCaptions is { } captions)
        {
            // When there are fewer captions than controls, the later columns get no caption.
            for (var i = 0; i < controls.Count && i < captions.Count; i++)
            {
                var columnLeft = left + (i * (columnWidth + columnGap));
                var width = i == controls.Count - 1
                    ? Math.Max(px(24), left + contentWidth - columnLeft)
                    : columnWidth;
                captionBottom = Math.Max(captionBottom,
                    PlaceCaption(captions[i], graphics, columnLeft, top, width, px, row.CaptionMinimumHeightDip));
            }
        }

        var controlHeight = 0;
        for (var i = 0; i < controls.Count; i++)
        {
            var control = controls[i];
            Prepare(control);
            var columnLeft = left + (i * (columnWidth + columnGap));
            var width = i == controls.Count - 1
                ? Math.Max(px(24), left + contentWidth - columnLeft)
                : columnWidth;
            var height = ControlHeightPx(control);
            control.SetBounds(columnLeft, top + captionBottom, width, height);
            controlHeight = Math.Max(controlHeight, height);
        }

        return captionBottom + controlHeight;
    }

    private static int LayoutNote(Row row, Graphics graphics, int left, int top, int contentWidth, Func<int, int> px)
    {
        var note = row.Control;
        if (note is ModernTextLabel label)
        {
            label.AutoEllipsis = false;
            label.WrapText = true;
            label.TextAlign = ContentAlignment.TopLeft;
        }

        // Empty text skips measuring, so the row falls back to its minimum height.
        var height = Math.Max(px(row.MinHeightDip),
            note.Text.Length == 0 ? 0 : MeasureWrapped(graphics, note, contentWidth) + 4);
        note.SetBounds(left, top, contentWidth, height);
        return height;
    }

    /// <summary>
    /// Unlike PlaceCaption, the badge is neither restyled nor measured. It gets exactly the given
    /// height.
    /// </summary>
    private static int PlaceBadge(ModernTextLabel badge, int left, int top, int width, int height)
    {
        badge.SetBounds(left, top, width, height);
        return height;
    }

    // A caption wraps vertically and grows with its width, so a compressed
    // column (a pair at wide zoom) cannot under-measure and clip itself.
    private static int PlaceCaption(ModernTextLabel? caption, Graphics graphics, int left, int top, int width,
        Func<int, int> px, int minimumHeightDip)
    {
        if (caption is null)
        {
            return 0;
        }

        caption.AutoEllipsis = false;
        caption.WrapText = true;
        caption.TextAlign = ContentAlignment.TopLeft;
        // The caption height is the larger of the measured wrapped text and the minimum caption
        // height.
        var height = Math.Max(px(minimumHeightDip), MeasureWrapped(graphics, caption, width));
        caption.SetBounds(left, top, width, height);
        return height;
    }

    /// <summary>
    /// MeasureString with a width limit wraps the text. Math.Max keeps that width at least 1, and
    /// the result is rounded up so the last line is not clipped.
    /// </summary>
    private static int MeasureWrapped(Graphics graphics, Control label, int width)
        => string.IsNullOrEmpty(label.Text)
            ? 0
            : (int)Math.Ceiling(graphics.MeasureString(label.Text, label.Font, Math.Max(1, width)).Height);

    /// <summary>
    /// Removing docking and setting the anchor to left and top stops the parent's own layout logic
    /// from moving or stretching what SetBounds placed.
    /// </summary>
    private static void Prepare(Control control)
    {
        control.Dock = DockStyle.None;
        control.Anchor = AnchorStyles.Left | AnchorStyles.Top;
    }

    private enum RowKind
    {
        Single,
        Pair,
        Even,
        Note
    }

    // The record intent lives here, in the layout: the view adds logical rows,
    // the layout sizes and places what each row needs.
    private sealed record Row(
        RowKind Kind,
        int GapBeforeDip,
        ModernTextLabel? Caption,
        Control Control,
        int MaxWidthDip,
        ModernTextLabel? Suffix,
        ModernTextLabel? RightCaption,
        Control? RightControl,
        int MinHeightDip,
        int CaptionMinimumHeightDip = CaptionMinimumHeightDip,
        int SuffixWidthDip = SuffixWidthDip,
        int SuffixTopOffsetDip = -1,
        int RightMaxWidthDip = 0,
        int ColumnGapDip = PairColumnGapDip,
        int FixedLeftColumnDip = 0,
        IReadOnlyList<Control>? EvenControls = null,
        IReadOnlyList<ModernTextLabel?>? EvenCaptions = null,
        bool RightColumn = false,
        bool WideFixedColumn = false,
        bool KeepRightCaptionStyle = false)
    {
        /// <summary>
        /// Set only by AddRowRecord through a with expression, so rows are tagged at add time and
        /// the tag never changes later.
        /// </summary>
        public string? Section { get; init; }
    }
}
