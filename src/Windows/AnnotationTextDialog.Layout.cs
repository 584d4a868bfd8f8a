/*
 * Builds the Add text dialog as one column of controls at fixed base coordinates, then hands the
 * finished form to DpiLayout for scaling and clamping. The initial values come from the remembered
 * last choice, or from fixed defaults when there is none. Event handlers are attached only after
 * every control holds its initial value, so setting up does not fire them. Effect gallery tiles
 * are painted on demand: each preset is rendered once per tile size and cached by index until the
 * dialog is disposed.
 */
using System.Drawing;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationTextDialog
{
    /// <summary>
    /// One rendered tile per gallery index; an entry is replaced when its tile size changes, and
    /// all entries are disposed with the dialog.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _effectTiles = new();
    /// <summary>
    /// List index equals the grid's tile index: entry 0 is the None item, followed by the presets
    /// in TextEffectPresets.All order.
    /// </summary>
    private List<SwatchItem> _effectItems = new();

    /// <summary>
    /// The Add text dialog: the text, a live preview rendered by <paramref name="render"/>, the
    /// effect gallery, font, weight, size, italic, alignment and style. It opens with the last
    /// confirmed choice (the size from the caller), and the preview follows every change after a
    /// short pause.
    /// </summary>
    public AnnotationTextDialog(
        double fontSizePixels,
        EditorThemePalette theme,
        Func<AnnotationTextChoice, Size, CancellationToken, Bitmap>? render)
    {
        _theme = theme;
        _render = render;
        // When last is null, each control below uses its own default: weight 700, not italic, left
        // alignment, standard style and no effect.
        var last = _last;
        _fontFamilyName = LastFontFamily ?? "Inter";
        ClientSize = new Size(560, 676);
        EditorDialogChrome.Apply(this, theme, "Add text");

        Controls.Add(EditorDialogChrome.CreateCaption("Text", 24, 58, 240, theme));
        _text = new TextBox
        {
            Multiline = true,
            AcceptsReturn = false,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            AccessibleName = "Text",
            Font = AppTypography.Create(11f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
        };
        Controls.Add(EditorDialogChrome.CreateTextField(_text, new Rectangle(24, 80, 512, 76), theme, multiline: true));

        Controls.Add(EditorDialogChrome.CreateCaption("Preview", 24, 166, 240, theme));
        _stage = new PreviewStage(theme) { Left = 24, Top = 188, Width = 512, Height = 96 };
        Controls.Add(_stage);

        Controls.Add(EditorDialogChrome.CreateCaption("Effect", 24, 294, 240, theme));
        _effects = new ModernSwatchGrid
        {
            Left = 24,
            Top = 316,
            Width = 512,
            AccessibleName = "Text effect",
            MinimumTileDip = 64,
            MaximumTileDip = 96,
            TileAspect = .62f,
            ShowLabels = true,
        };
        _effectItems = [new SwatchItem(NoEffectId, "None. Plain text", "None"),
            .. TextEffectPresets.All.Select(preset => new SwatchItem(preset.Id, preset.Label + ". " + preset.Description, preset.Label))];
        _effects.SetItems(_effectItems);
        _effects.TilePainter = PaintEffectTile;
        Controls.Add(_effects);

        _fontCaption = EditorDialogChrome.CreateCaption("Font", 24, 420, 240, theme);
        Controls.Add(_fontCaption);
        _fontButton = EditorDialogChrome.CreateButton(_fontFamilyName, DialogResult.None, theme);
        _fontButton.SetBounds(24, 442, 240, 34);
        _fontButton.AccessibleName = "Font family";
        Controls.Add(_fontButton);
        Controls.Add(EditorDialogChrome.CreateCaption("Weight", 280, 420, 256, theme));
        _weight = EditorDialogChrome.CreateChoice(new Rectangle(280, 442, 256, 34), theme);
        _weight.AccessibleName = "Font weight";
        _weight.Items.AddRange(WeightLabels.Cast<object>().ToArray());
        // Weight maps to an index as weight / 100 − 1 with integer division: 700 gives 6 and 750
        // also gives 6. A weight under 100 clamps to 0, and anything past the list clamps to its
        // last label.
        _weight.SelectedIndex = Math.Clamp((last?.FontWeight ?? 700) / 100 - 1, 0, WeightLabels.Length - 1);
        Controls.Add(_weight);

        Controls.Add(EditorDialogChrome.CreateCaption("Size", 24, 486, 112, theme));
        // The caller's size is clamped to the control's 5–512 range before it becomes a decimal,
        // so 600 opens as 512 and 2 opens as 5.
        _size = EditorDialogChrome.CreateNumber(new Rectangle(24, 508, 96, 34), theme, 5, 512,
            (decimal)Math.Clamp(fontSizePixels, 5d, 512d), 1);
        _size.AccessibleName = "Font size in source pixels";
        Controls.Add(_size);
        Controls.Add(EditorDialogChrome.CreateUnit("px", _size, theme));
        _italic = EditorDialogChrome.CreateToggle("Italic", new Rectangle(168, 508, 120, 34), theme, last?.Italic ?? false);
        Controls.Add(_italic);
        _alignment = new ModernChipRow { Left = 304, Top = 508, Width = 232, AccessibleName = "Text alignment" };
        _alignment.ApplyTheme(theme);
        _alignment.SetItems("Left", "Center", "Right");
        // The chip index is the alignment value cast to int, so the chip order Left, Center, Right
        // must follow the enum.
        _alignment.SelectedIndex = (int)(last?.Alignment ?? TextHorizontalAlignment.Left);
        Controls.Add(_alignment);

        _styleCaption = EditorDialogChrome.CreateCaption("Style", 24, 552, 240, theme);
        Controls.Add(_styleCaption);
        _style = EditorDialogChrome.CreateChoice(new Rectangle(24, 574, 512, 34), theme);
        _style.AccessibleName = "Presentation style";
        _style.Items.AddRange(StyleLabels.Cast<object>().ToArray());
        _style.SelectedIndex = Math.Clamp((int)(last?.PresentationStyle ?? TextPresentationStyle.Standard), 0, StyleLabels.Length - 1);
        Controls.Add(_style);

        EditorDialogChrome.AddFooter(this, theme, "Add text");
        // This selection and the weight, size, italic, alignment and style values are all set
        // before the handlers below are attached, so none of them starts a preview.
        _effects.SelectId(last?.EffectPresetId ?? NoEffectId);

        // A 150 ms timer; its Tick handler is attached here, and the timer is not started here.
        _debounce = new System.Windows.Forms.Timer { Interval = 150 };
        _debounce.Tick += Debounce_Tick;
        _text.KeyDown += Text_KeyDown;
        _text.TextChanged += Text_TextChanged;
        _effects.SelectedIndexChanged += Effects_SelectionChanged;
        _fontButton.Click += FontButton_Click;
        _weight.SelectedIndexChanged += Weight_SelectedIndexChanged;
        _size.ValueChanged += Size_ValueChanged;
        _alignment.SelectedIndexChanged += Alignment_SelectedIndexChanged;
        _italic.CheckedChanged += Italic_CheckedChanged;
        _style.SelectedIndexChanged += Style_SelectedIndexChanged;
        Shown += Dialog_Shown;
        // Tile bitmaps are disposed with the dialog, since the grid only paints them and does not
        // own them.
        Disposed += (_, _) =>
        {
            foreach (var tile in _effectTiles.Values) tile.Dispose();
            _effectTiles.Clear();
        };

        SyncEffectState();
        // Nothing typed yet: the accept button starts disabled.
        if (AcceptButton is Control accept) accept.Enabled = false;
        // Runs after every control is added at its base coordinates, then keeps the scaled form
        // inside the working area.
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }

    /// <summary>An effect tile shows a sample word in that effect; the None tile shows it plain.</summary>
    private void PaintEffectTile(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        // Draws nothing for an index outside the item list, or for art smaller than 4 pixels in
        // either direction.
        if (index < 0 || index >= _effectItems.Count || art.Width < 4 || art.Height < 4)
        {
            return;
        }

        int width = (int)Math.Round(art.Width), height = (int)Math.Round(art.Height);
        // The cache key is the index, checked against the rounded size: a tile painted at 80×50
        // and later at 100×62 is rendered again.
        if (!_effectTiles.TryGetValue(index, out var tile) || tile.Width != width || tile.Height != height)
        {
            // The stale bitmap is disposed and removed before any replacement, so a null render
            // leaves no outdated entry behind.
            tile?.Dispose();
            _effectTiles.Remove(index);
            string id = _effectItems[index].Id;
            // The None item never calls the renderer. Any null result, from None or from the
            // renderer, falls back to plain text.
            using var rendered = id == NoEffectId
                ? null
                : TextEffectRenderer.RenderTile(id, "Aa", width, height, AnnotationEditorForm.TextEffectTileBackground);
            if (rendered is null)
            {
                // The fallback draws straight onto the tile and caches nothing, so it is redrawn
                // on every paint. Its font is 11 pixels times the tile scale, 22 at scale 2.
                using var font = AppTypography.Create(11f * state.Scale, UiFontWeight.Bold, GraphicsUnit.Pixel, UiFontRole.Body);
                AppTypography.DrawText(graphics, "Aa", font, Rectangle.Round(art), state.Foreground,
                    StringAlignment.Center, StringAlignment.Center, false, false);
                return;
            }

            // The converted bitmap is cached; rendered is disposed when this block ends.
            tile = WelcomeBrandPreview.ToBitmap(rendered);
            _effectTiles[index] = tile;
        }

        // Drawn stretched into art, whose rounded size matched the cached tile's.
        graphics.DrawImage(tile, art);
    }
}
