/*
 * Collects annotation text and formatting into an AnnotationTextChoice and shows a live preview of
 * it. Every control edit goes through Changed, which gates the accept button and restarts a
 * debounce timer. The timer's tick calls RenderPreview, which runs the _render delegate on the
 * thread pool, cancels the previous render's token and drops results whose generation is stale.
 * PreviewStage takes ownership of each delivered bitmap and cross-fades from the old one. Picking
 * an effect disables the font, weight, italic and style controls, and closing with OK stores the
 * choice in static state that later dialogs share.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// FontWeight carries hundreds from 100 to 900 as CurrentChoice builds it, and EffectPresetId is
/// null when no effect is picked.
/// </summary>
internal sealed record AnnotationTextChoice(
    string Text,
    string FontFamily,
    double FontSizePixels,
    int FontWeight,
    bool Italic,
    TextHorizontalAlignment Alignment,
    TextPresentationStyle PresentationStyle,
    string? EffectPresetId);

// An effect changes the text panel itself: Style and font are locked while one is chosen, with the
// reason stated in place.
internal sealed partial class AnnotationTextDialog : Form
{
    /// <summary>
    /// Index i stands for weight (i + 1) * 100, so "Bold" at index 6 is 700, which is why
    /// ChooseFont tests against 6.
    /// </summary>
    private static readonly string[] WeightLabels =
    ["Thin", "Extra Light", "Light", "Regular", "Medium", "Semibold", "Bold", "Extra Bold", "Black"];

    /// <summary>
    /// The style index is cast straight to TextPresentationStyle, so this order is taken as the
    /// enum's value order.
    /// </summary>
    private static readonly string[] StyleLabels =
        ["Plain", "Label", "Caption", "Heading", "Outline", "Shadow", "Callout"];

    private const string NoEffectId = "none";
    private const string PlaceholderSample = "Your text";
    /// <summary>
    /// Static, so the last accepted choice outlives the dialog instance; it is written only on an
    /// OK close.
    /// </summary>
    private static AnnotationTextChoice? _last;
    /// <summary>
    /// Takes precedence over _last in LastFontFamily and is cleared by the next OK close, so a
    /// preference lasts for one accepted dialog.
    /// </summary>
    private static string? _preferredFontFamily;
    public static string? LastFontFamily => _preferredFontFamily ?? _last?.FontFamily;
    public static void PreferFontFamily(string? fontFamily) => _preferredFontFamily = fontFamily;

    private readonly EditorThemePalette _theme;
    private readonly Func<AnnotationTextChoice, Size, CancellationToken, Bitmap>? _render;
    private readonly PreviewStage _stage;
    private readonly TextBox _text;
    private readonly ModernSwatchGrid _effects;
    private readonly ModernTextLabel _fontCaption;
    private readonly ModernDialogButton _fontButton;
    private readonly ModernChoice _weight;
    private readonly ModernNumberBox _size;
    private readonly ModernChipRow _alignment;
    private readonly ModernToggle _italic;
    private readonly ModernTextLabel _styleCaption;
    private readonly ModernChoice _style;
    private readonly System.Windows.Forms.Timer _debounce;
    private CancellationTokenSource? _renderCancel;
    private string _fontFamilyName = null!;
    /// <summary>
    /// Each RenderPreview call takes a new number; a render that finishes after a newer one has
    /// started no longer matches and is discarded.
    /// </summary>
    private int _renderGeneration;

    /// <summary>
    /// Unlike the preview, this keeps the real text even when it is empty.
    /// </summary>
    public AnnotationTextChoice Choice => CurrentChoice(_text.Text);
    public string AnnotationText => _text.Text;
    public double FontSizePixels => decimal.ToDouble(_size.Value);

    // "none" never leaves the dialog: an absent effect is null through the board's API.
    private string? EffectId => _effects.SelectedId is { } id && id != NoEffectId ? id : null;

    /// <summary>
    /// Weight index 6 gives 700, and no selection (-1) clamps to 100. Alignment and style indexes
    /// are clamped into their enum ranges before the cast.
    /// </summary>
    private AnnotationTextChoice CurrentChoice(string text)
        => new(text, _fontFamilyName, decimal.ToDouble(_size.Value),
            Math.Clamp(_weight.SelectedIndex + 1, 1, 9) * 100, _italic.Checked,
            (TextHorizontalAlignment)Math.Clamp(_alignment.SelectedIndex, 0, 2),
            (TextPresentationStyle)Math.Clamp(_style.SelectedIndex, 0, StyleLabels.Length - 1),
            EffectId);

    private void SyncEffectState()
    {
        // Size and alignment stay editable while an effect is chosen; only the font-shaping
        // controls are locked.
        var locked = EffectId is not null;
        _fontButton.Enabled = !locked;
        _weight.Enabled = !locked;
        _italic.Enabled = !locked;
        _style.Enabled = !locked;
        _fontCaption.Text = locked ? "Font · set by the effect" : "Font";
        _styleCaption.Text = locked ? "Style · set by the effect" : "Style";
    }

    private void Changed()
    {
        // OK is possible only with non-whitespace text.
        if (AcceptButton is Control accept)
            accept.Enabled = !string.IsNullOrWhiteSpace(_text.Text);
        // Restarting the interval means a burst of edits yields one render after the last one.
        _debounce.Stop();
        _debounce.Start();
    }

    private async void RenderPreview()
    {
        if (_render is null || IsDisposed)
        {
            _stage.SetPreview(null, false);
            return;
        }

        // Empty text renders a sample string instead, which the stage then draws dimmed.
        var placeholder = string.IsNullOrWhiteSpace(_text.Text);
        var choice = CurrentChoice(placeholder ? PlaceholderSample : _text.Text);
        // Signal the older render to stop before replacing its token source; its result would be
        // discarded by the generation check anyway.
        _renderCancel?.Cancel();
        _renderCancel?.Dispose();
        var cancel = _renderCancel = new CancellationTokenSource();
        var generation = ++_renderGeneration;
        // Read on the UI thread, because the render itself runs off it.
        var stageSize = _stage.ClientSize;
        _stage.Busy = true;
        Bitmap? bitmap = null;
        try
        {
            // Passing the token to Task.Run as well skips the work entirely if it was cancelled
            // before starting.
            bitmap = await Task.Run(() => _render(choice, stageSize, cancel.Token), cancel.Token);
            // Returning here leaves bitmap set, so the finally block disposes the stale result.
            if (IsDisposed || generation != _renderGeneration) return;
            _stage.SetPreview(bitmap, placeholder);
            // The stage now owns the bitmap; clearing the local stops the finally block from
            // disposing it.
            bitmap = null;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("add-text-preview", exception);
        }
        finally
        {
            bitmap?.Dispose();
            // Only the latest render may clear Busy; an older one finishing late must not hide the
            // busy state of a newer one.
            if (!IsDisposed && generation == _renderGeneration) _stage.Busy = false;
        }
    }

    private void ChooseFont()
    {
        // The picker's bold flag is derived as weight 700 or heavier.
        using var picker = new EditorFontPickerDialog(_fontFamilyName, FontSizePixels,
            _weight.SelectedIndex >= 6, _italic.Checked, _theme, "Choose text font");
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        _fontFamilyName = picker.SelectedFamilyName;
        _fontButton.Text = _fontFamilyName;
        _size.Value = Math.Clamp((decimal)picker.SelectedSizePixels, _size.Minimum, _size.Maximum);
        _italic.Checked = picker.Italic;
        // Bold only raises a lighter weight to Bold; an unticked bold never lowers a heavier
        // weight the user chose.
        if (picker.Bold && _weight.SelectedIndex < 6) _weight.SelectedIndex = 6;
        Changed();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancel or close without OK leaves both remembered values untouched.
        if (DialogResult == DialogResult.OK)
        {
            _last = Choice;
            _preferredFontFamily = null;
        }
        _debounce.Dispose();
        // Signals any in-flight render to stop once the dialog is closing.
        _renderCancel?.Cancel();
        _renderCancel?.Dispose();
        base.OnFormClosed(e);
    }

    private void Text_KeyDown(object? sender, KeyEventArgs e)
    {
        // Plain Enter is left to the form; Shift+Enter inserts a line break, replacing any
        // selection.
        if (e.KeyCode != Keys.Enter || !e.Shift) return;
        _text.SelectedText = Environment.NewLine;
        // Keeps the key from also being typed as a character after the inserted newline.
        e.SuppressKeyPress = true;
    }

    private void Text_TextChanged(object? sender, EventArgs e) => Changed();

    private void Effects_SelectionChanged(object? sender, EventArgs e)
    {
        // Locks or unlocks controls before re-rendering, since an effect changes both the panel
        // and the preview.
        SyncEffectState();
        Changed();
    }

    private void FontButton_Click(object? sender, EventArgs e) => ChooseFont();

    private void Weight_SelectedIndexChanged(object? sender, EventArgs e) => Changed();

    private void Size_ValueChanged(object? sender, EventArgs e) => Changed();

    private void Alignment_SelectedIndexChanged(object? sender, EventArgs e) => Changed();

    private void Italic_CheckedChanged(object? sender, EventArgs e) => Changed();

    private void Style_SelectedIndexChanged(object? sender, EventArgs e) => Changed();

    private void Debounce_Tick(object? sender, EventArgs e)
    {
        // Stopping makes the timer one-shot per burst of changes.
        _debounce.Stop();
        RenderPreview();
    }

    private void Dialog_Shown(object? sender, EventArgs e)
    {
        _text.Focus();
        // The first preview starts at once instead of waiting for the debounce interval.
        RenderPreview();
    }

    /// <summary>
    /// Owns the current and fading-out bitmaps and disposes them itself.
    /// </summary>
    private sealed class PreviewStage : Control
    {
        private readonly EditorThemePalette _theme;
        private Bitmap? _current;
        private Bitmap? _previous;
        private bool _placeholder;
        private UiAnimation? _fadeAnimation;
        private bool _busy;
        private float _fade = 1f;

        public PreviewStage(EditorThemePalette theme)
        {
            _theme = theme;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint, true);
            BackColor = Color.Transparent;
            AccessibleRole = AccessibleRole.Graphic;
        }

        public bool Busy
        {
            get => _busy;
            set
            {
                // Repaints only on an actual change.
                if (_busy == value) return;
                _busy = value;
                Invalidate();
            }
        }

        public void SetPreview(Bitmap? bitmap, bool placeholder)
        {
            // Cancel the running fade first, then free the bitmap it was fading out; the current
            // one becomes the new outgoing image.
            _fadeAnimation?.Cancel();
            _previous?.Dispose();
            _previous = _current;
            _current = bitmap;
            _placeholder = placeholder;
            _fade = 0f;
            _fadeAnimation = UiAnimation.Run(this, 200, MotionEasing.Standard, amount =>
            {
                _fade = amount;
                Invalidate();
            }, () =>
            {
                _fade = 1f;
                _previous?.Dispose();
                _previous = null;
                Invalidate();
            });
            // With motion off the fade finishes immediately: fade jumps to 1 and the outgoing
            // bitmap is freed.
            if (!UiMotion.Enabled) _fadeAnimation?.Complete();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // At 144 DPI the scale is 1.5, so the corner radius is 15 pixels.
            var scale = DeviceDpi / 96f;
            // The half-pixel inset puts the one-pixel border on pixel centers so antialiasing
            // keeps it sharp.
            var bounds = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            using var path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, 10f * scale);
            using (var fill = new SolidBrush(_theme.Input))
                graphics.FillPath(fill, path);

            var state = graphics.Save();
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            SmoothGraphics.ClipRounded(graphics, bounds, 10f * scale, clipped =>
            {
                // Old and new images cross-fade with alphas 1 - fade and fade; a placeholder is
                // capped at 0.45, so at fade 0.5 it draws at 0.225.
                if (_previous is not null && _fade < 1f) Draw(clipped, _previous, 1f - _fade);
                if (_current is not null) Draw(clipped, _current, _fade * (_placeholder ? 0.45f : 1f));
            }, null);
            graphics.Restore(state);

            using (var border = new Pen(_theme.Border, Math.Max(1f, scale)))
                graphics.DrawPath(border, path);

            // The caption appears only when there is nothing to show and no render is running.
            if (_current is null && !_busy)
                AppTypography.DrawText(graphics, "Preview appears here", Font, ClientRectangle, _theme.MutedText,
                    StringAlignment.Center, StringAlignment.Center, false, true);
        }

        private void Draw(Graphics graphics, Bitmap bitmap, float alpha)
        {
            // Skips draws too faint to see.
            if (alpha <= 0.01f) return;
            // Uniform fit, centered: an 800×200 bitmap in a 400×200 stage scales by 0.5 to 400×100
            // at y = 50; smaller bitmaps are scaled up.
            var fit = Math.Min((float)Width / bitmap.Width, (float)Height / bitmap.Height);
            var width = bitmap.Width * fit;
            var height = bitmap.Height * fit;
            var target = new RectangleF((Width - width) / 2f, (Height - height) / 2f, width, height);
            using var attributes = new ImageAttributes();
            // Matrix33 multiplies the alpha channel, giving the fade transparency.
            attributes.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Clamp(alpha, 0f, 1f) });
            // The three-point destination overload is used because it accepts a float target
            // together with ImageAttributes.
            graphics.DrawImage(bitmap,
                [target.Location, new PointF(target.Right, target.Top), new PointF(target.Left, target.Bottom)],
                new RectangleF(0f, 0f, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel, attributes);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _fadeAnimation?.Cancel();
                _current?.Dispose();
                _previous?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
