/*
 * A setup page that hosts a BrandArtPicker's controls beside a live preview and a set of toggles
 * choosing which brand-kit parts new captures start with. Any picker change or toggle change runs
 * SyncPreview, which redraws the preview and enables the background style controls only while the
 * Background part is on. Choice reads the current state on demand: the Font part is always
 * included, each checked toggle adds its part, and the name comes from the logo's file stem.
 * Layout is two columns measured in DIPs scaled to the device DPI, and it is redone on size, DPI
 * and theme changes.
 */
using System.Drawing;
using System.Windows.Forms;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>
/// Everything the page hands back when setup completes.
/// </summary>
internal sealed record WelcomeBrandChoice(
    string Name,
    IReadOnlyList<SKColor> Colors,
    BrandArtStyle Style,
    int Seed,
    BrandKitParts Parts);

/// <summary>
/// Setup's last page: the same BrandArtPicker designer as the in-app Brand Colours dialog
/// (logo to any background art — logo tint, one click), plus the brand's parts. Completion
/// generates the kit; Skip completes without one.
/// </summary>
internal sealed class WelcomeBrandPage : Control
{
    private const int LeftColumnDip = 372;
    private const int ColumnGapDip = 28;

    /// <summary>
    /// Toggle i corresponds to row i, which Choice and LayoutPage both rely on; the first three
    /// rows go in the left column, the rest in the right.
    /// </summary>
    private static readonly (BrandKitParts Part, string Title)[] PartRows =
    [
        (BrandKitParts.Background, "Background art"),
        (BrandKitParts.Padding, "Padding"),
        (BrandKitParts.Corners, "Rounded corners"),
        (BrandKitParts.Shadow, "Shadow and light"),
        (BrandKitParts.Captions, "Caption colours"),
    ];

    private readonly BrandArtPicker _picker;
    private readonly WelcomeLogoZone _logo;
    private readonly WelcomeSwatchRow _swatches;
    private readonly ModernSwatchGrid _styles;
    private readonly ModernDialogButton _shuffle;
    private readonly ModernTextLabel _logoCaption = CreateCaption("Logo");
    private readonly ModernTextLabel _colorsCaption = CreateCaption("Brand colours");
    private readonly ModernTextLabel _artCaption = CreateCaption("Background");
    private readonly ModernTextLabel _partsCaption = CreateCaption("Every new capture starts with");
    private readonly WelcomeBrandPreview _preview = new();
    private readonly ModernToggle[] _toggles;
    private EditorThemePalette? _theme;

    public WelcomeBrandPage(Color startColor)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        AccessibleName = "Your brand";
        _picker = new BrandArtPicker(startColor);
        (_logo, _swatches, _styles, _shuffle) = (_picker.Logo, _picker.Swatches, _picker.Styles, _picker.Shuffle);
        _picker.Changed += (_, _) => SyncPreview();
        // Every part starts switched on.
        _toggles = PartRows.Select(row =>
        {
            var toggle = new ModernToggle { Text = row.Title, Checked = true, AccessibleName = row.Title };
            toggle.CheckedChanged += (_, _) => SyncPreview();

            return toggle;
        }).ToArray();
        Controls.AddRange([_logoCaption, _logo, _colorsCaption, _swatches, _artCaption, _shuffle, _styles, _preview, _partsCaption]);
        Controls.AddRange(_toggles);
        // Runs once up front so the preview matches the defaults before any change event fires.
        SyncPreview();
    }

    /// <summary>Drawing height in DIPs at 100% — the setup form sizes to it like every page.</summary>
    public static int PreferredDipHeight => 500;
    public WelcomeBrandChoice Choice
    {
        get
        {
            // Font is always included, even when every toggle is off; AnyPartOn looks only at the
            // toggles.
            var parts = BrandKitParts.Font;
            for (var i = 0; i < _toggles.Length; i++)
            {
                if (_toggles[i].Checked)
                {
                    parts |= PartRows[i].Part;
                }
            }

            return new WelcomeBrandChoice(BrandName(_picker.LogoName), _picker.Inputs.Colors, _picker.Inputs.Style, _picker.Inputs.Seed, parts);
        }
    }

    public bool AnyPartOn => _toggles.Any(toggle => toggle.Checked);

    /// <summary>
    /// Handlers attach to each toggle's CheckedChanged, so they run on every toggle change with the
    /// toggle as sender, not only when AnyPartOn flips.
    /// </summary>
    public event EventHandler? AnyPartOnChanged
    {
        add
        {
            foreach (var toggle in _toggles)
            {
                toggle.CheckedChanged += value;
            }
        }
        remove
        {
            foreach (var toggle in _toggles)
            {
                toggle.CheckedChanged -= value;
            }
        }
    }

    private int Px(int dip) => GaldaVioDesign.Scale(dip, DeviceDpi);

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme;
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        foreach (var caption in new[] { _logoCaption, _colorsCaption, _artCaption, _partsCaption })
        {
            caption.ForeColor = theme.MutedText;
            caption.BackColor = theme.PanelBottom;
            caption.Font = AppTypography.CreateLabel(9f);
        }

        _picker.ApplyTheme(theme);
        _preview.ApplyTheme(theme);
        foreach (var toggle in _toggles)
        {
            toggle.BackColor = theme.PanelBottom;
            toggle.ForeColor = theme.Text;
            toggle.TrackOffColor = theme.BorderControl;
            toggle.TrackOnColor = theme.AccentFill;
            toggle.FocusBorderColor = theme.FocusRing;
            toggle.ThumbColor = Color.White;
            toggle.Font = AppTypography.CreateLabel(9.5f);
        }

        LayoutPage();
        Invalidate(true);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        LayoutPage();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        LayoutPage();
    }

    private void LayoutPage()
    {
        if (Width <= 0)
        {
            return; // not placed yet; the real width arrives via OnSizeChanged
        }

        // The left column is capped at half the page width, so a 600 px page gets a column of at
        // most 300 px.
        var left = Math.Min(Px(LeftColumnDip), Width / 2);
        var lineHeight = Px(22);
        var y = 0;
        _logoCaption.SetBounds(0, y, left, lineHeight);
        y += lineHeight + Px(2);
        _logo.SetBounds(0, y, left, Px(92));
        y = _logo.Bottom + Px(16);
        _colorsCaption.SetBounds(0, y, left, lineHeight);
        y += lineHeight + Px(2);
        _swatches.SetBounds(0, y, left, Px(40));
        y = _swatches.Bottom + Px(14);
        var shuffleWidth = Px(84);
        // The caption shares its row with the shuffle button, shifted down 3 DIPs and narrowed so
        // it stops 8 DIPs short of the button.
        _artCaption.SetBounds(0, y + Px(3), left - shuffleWidth - Px(8), lineHeight);
        _shuffle.SetBounds(left - shuffleWidth, y, shuffleWidth, Px(28));
        y += Px(32);
        // The style grid overhangs the column by 4 DIPs on each side and keeps its own height.
        _styles.SetBounds(-Px(4), y, left + Px(8), _styles.Height);

        var rightX = left + Px(ColumnGapDip);
        // The right column stays at least 120 DIPs wide even when that overflows the page.
        var rightWidth = Math.Max(Px(120), Width - rightX);
        // A 16:10 preview: 480 px wide gives 300 px tall.
        var previewHeight = (int)Math.Round(rightWidth * 0.625);
        _preview.SetBounds(rightX, 0, rightWidth, previewHeight);
        var partsLabelTop = _preview.Bottom + Px(14);
        _partsCaption.SetBounds(rightX, partsLabelTop, rightWidth, lineHeight);
        var rowsTop = partsLabelTop + lineHeight + Px(4);
        // Two toggle columns split the right column with a 24 DIP gap between them.
        var columnWidth = (rightWidth - Px(24)) / 2;
        var rowHeight = Px(32);
        for (var i = 0; i < _toggles.Length; i++)
        {
            // Indices 0 to 2 fill the left toggle column and 3 and 4 fill the right.
            var column = i < 3 ? 0 : 1;
            var row = i < 3 ? i : i - 3;
            _toggles[i].SetBounds(rightX + column * (columnWidth + Px(24)), rowsTop + row * rowHeight, columnWidth, Px(28));
        }
    }

    private void SyncPreview()
    {
        // Reuses Choice to collect the checked parts, so the preview and the final result agree.
        var parts = Choice.Parts;
        _preview.Show(_picker.Inputs.Colors, _picker.Inputs.Style, _picker.Inputs.Seed, parts);
        _styles.Enabled = (parts & BrandKitParts.Background) != 0;
        _shuffle.Enabled = _styles.Enabled;
    }

    private static string BrandName(string logoStem)
    {
        if (string.IsNullOrWhiteSpace(logoStem))
        {
            return "My brand";
        }

        // Example: "acme-logo_final" splits into acme, logo, final; the filter keeps "acme", which
        // becomes "Acme"; "big_co" becomes "Big Co". RemoveEmptyEntries guarantees word[0] exists.
        var words = logoStem.Replace('_', ' ').Replace('-', ' ').Replace('.', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !word.Equals("logo", StringComparison.OrdinalIgnoreCase)
                && !word.Equals("icon", StringComparison.OrdinalIgnoreCase)
                && !word.Equals("final", StringComparison.OrdinalIgnoreCase))
            .Select(word => char.ToUpperInvariant(word[0]) + word[1..])
            .ToArray();

        // A stem made only of filtered words, such as "logo", falls back to "My brand".
        return words.Length > 0 ? BrandKit.CleanName(string.Join(' ', words)) : "My brand";
    }

    /// <summary>
    /// Captions clip long text with an ellipsis instead of wrapping.
    /// </summary>
    private static ModernTextLabel CreateCaption(string text) => new()
    {
        Text = text,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoEllipsis = true,
    };
}
