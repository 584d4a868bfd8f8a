/*
 * A fixed-layout dialog in which choosing a logo extracts its palette. Every logo, style or
 * shuffle change then re-renders a 472×200 preview from that palette, the style and the seed. The
 * accept button stays disabled until a logo yields at least one colour. Choice packages the
 * current style, colours and seed for the caller to render at full size. Each render swaps the
 * preview bitmap, and the last one is disposed with the form.
 */
using System.Drawing;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Windows;

/// <summary>
/// Generates a background from a logo: the user picks a logo file (its brand colours are
/// extracted), an art style, and shuffles the layout until the preview fits; OK hands back the
/// choice, which the caller renders at full size.
/// </summary>
internal sealed class BrandBackgroundDialog : Form
{
    private const int PreviewWidth = 472, PreviewHeight = 200;
    private readonly ModernDialogButton _logoButton;
    private readonly ModernChoice _style;
    private readonly ModernDialogButton _shuffle;
    private readonly PictureBox _preview;
    private IReadOnlyList<SKColor> _colors = Array.Empty<SKColor>();
    /// <summary>
    /// Any int works as a start seed, including a negative one; Shuffle derives each later seed
    /// from it.
    /// </summary>
    private int _seed = Environment.TickCount;

    public BrandBackgroundDialog(EditorThemePalette theme)
    {
        ClientSize = new Size(520, 452);
        EditorDialogChrome.Apply(this, theme, "Background from your logo");

        Controls.Add(EditorDialogChrome.CreateCaption("Logo", 24, 58, 220, theme));
        _logoButton = EditorDialogChrome.CreateButton("Choose logo…", DialogResult.None, theme);
        _logoButton.SetBounds(24, 80, 220, 34);
        _logoButton.AccessibleName = "Choose logo";
        Controls.Add(_logoButton);

        Controls.Add(EditorDialogChrome.CreateCaption("Style", 260, 58, 236, theme));
        _style = EditorDialogChrome.CreateChoice(new Rectangle(260, 80, 236, 34), theme);
        _style.AccessibleName = "Background style";
        _style.Items.AddRange(BrandArt.Styles.Select(style => (object)BrandArt.Name(style)).ToArray());
        _style.SelectedIndex = 0;
        Controls.Add(_style);

        Controls.Add(EditorDialogChrome.CreateCaption("Preview", 24, 126, 220, theme));
        _preview = new PictureBox
        {
            Left = 24,
            Top = 148,
            Width = PreviewWidth,
            Height = PreviewHeight,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = theme.Input,
            AccessibleName = "Background preview",
        };
        Controls.Add(_preview);
        _shuffle = EditorDialogChrome.CreateButton("Shuffle", DialogResult.None, theme);
        _shuffle.SetBounds(24, 356, 120, 32);
        _shuffle.AccessibleName = "Shuffle the layout";
        Controls.Add(_shuffle);

        EditorDialogChrome.AddFooter(this, theme, "Use background", primaryWidth: 132);
        // Disabled until ChooseLogo obtains at least one colour.
        if (AcceptButton is Control accept) accept.Enabled = false;

        _logoButton.Click += (_, _) => ChooseLogo();
        _style.SelectedIndexChanged += (_, _) => RenderPreview();
        _shuffle.Click += (_, _) =>
        {
            // A linear congruential step that wraps on overflow, so the same start seed always
            // gives the same shuffle sequence. Example: seed 1 becomes 1103515245 + 12345 =
            // 1103527590.
            _seed = unchecked(_seed * 1103515245 + 12345);
            RenderPreview();
        };
        // Frees the bitmap the preview holds last; earlier ones are freed in RenderPreview.
        Disposed += (_, _) => _preview.Image?.Dispose();
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }

    /// <summary>The picked style, colours and seed; only meaningful after OK.</summary>
    public BrandBackgroundChoice Choice =>
        new(BrandArt.Styles[Math.Clamp(_style.SelectedIndex, 0, BrandArt.Styles.Count - 1)], _colors, _seed);

    private void ChooseLogo()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Logo images (*.png;*.jpg;*.jpeg;*.bmp;*.svg)|*.png;*.jpg;*.jpeg;*.bmp;*.svg",
            Title = "Choose your logo",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _colors = BrandPalette.FromLogoFile(dialog.FileName);
            _logoButton.Text = Path.GetFileName(dialog.FileName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            UiWorkJournal.Report("brand-logo", exception);
            _colors = Array.Empty<SKColor>();
            _logoButton.Text = "Choose logo…";
        }

        if (AcceptButton is Control accept) accept.Enabled = _colors.Count > 0;
        RenderPreview();
    }

    private void RenderPreview()
    {
        // With no colours nothing renders, and the preview keeps whatever it showed before.
        if (_colors.Count == 0) return;
        var choice = Choice;
        using var bitmap = BrandArt.Render(choice.Style, choice.BrandColors, choice.Seed, PreviewWidth, PreviewHeight);
        // The old image is disposed only after the new one is assigned, so the PictureBox never
        // holds a disposed image.
        var old = _preview.Image;
        _preview.Image = WelcomeBrandPreview.ToBitmap(bitmap);
        old?.Dispose();
    }
}
