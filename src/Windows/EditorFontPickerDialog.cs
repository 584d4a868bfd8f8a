/*
 * Shows a modal dialog for picking a font family, a size in pixels and bold/italic, with a live
 * sample drawn by EditorFontPreview. The family list starts as the app's annotation families plus
 * the initial name. Installed system families are listed once per process on a background task
 * cached in s_installedFamilies. That list is applied in the constructor if the task has already
 * finished, otherwise in OnShown after awaiting it. Every control change calls SyncPreview, which
 * pushes the values into the preview. The preview rebuilds its cached font and background path
 * only when their inputs change. Disposing the dialog cancels the pending wait.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed class EditorFontPickerDialog : Form
{
    /// <summary>
    /// Shared by every dialog instance. A faulted or cancelled task is replaced by a new
    /// enumeration the next time InstalledFamilies is called.
    /// </summary>
    private static Task<string[]>? s_installedFamilies;

    /// <summary>
    /// Replaced by ApplyInstalledFamilies. Its indices must mirror _family.Items, because
    /// SelectedFamilyName maps the selected index back into this array.
    /// </summary>
    private string[] _fontFamilies;
    /// <summary>
    /// Set when the installed list was applied in the constructor, so OnShown does not await it
    /// again.
    /// </summary>
    private readonly bool _installedFamiliesShown;
    private readonly CancellationTokenSource _fontLifetime = new();
    private readonly ModernChoice _family;
    private readonly ModernNumberBox _size;
    private readonly ModernToggle _bold;
    private readonly ModernToggle _italic;
    private readonly EditorFontPreview _preview;

    /// <summary>
    /// Falls back to "Inter" when nothing valid is selected, for example when the index is -1.
    /// </summary>
    public string SelectedFamilyName => _family.SelectedIndex >= 0 && _family.SelectedIndex < _fontFamilies.Length
        ? _fontFamilies[_family.SelectedIndex]
        : "Inter";
    public double SelectedSizePixels => (double)_size.Value;
    public bool Bold => _bold.Checked;
    public bool Italic => _italic.Checked;

    public EditorFontPickerDialog(
        string initialFamilyName,
        double initialSizePixels,
        bool initialBold,
        bool initialItalic,
        EditorThemePalette theme,
        string title = "Choose font")
    {
        // Appending the initial name keeps it listed even if it is not an annotation family. The
        // case-insensitive Distinct keeps the first spelling, so "inter" collapses into an
        // existing "Inter".
        _fontFamilies = [.. AppTypography.AnnotationFontFamilies
            .Append(initialFamilyName)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        ClientSize = new Size(520, 364);
        EditorDialogChrome.Apply(this, theme, title);

        Controls.Add(EditorDialogChrome.CreateCaption("Font family", 24, 58, 220, theme));
        _family = EditorDialogChrome.CreateChoice(new Rectangle(24, 80, 472, 34), theme);
        _family.AccessibleName = "Font family";
        _family.Items.AddRange(_fontFamilies.Cast<object>().ToArray());
        int selectedIndex = Array.FindIndex(
            _fontFamilies,
            name => string.Equals(name, initialFamilyName, StringComparison.OrdinalIgnoreCase));
        if (selectedIndex < 0)
            selectedIndex = Array.FindIndex(
                _fontFamilies,
                name => string.Equals(name, "Inter", StringComparison.OrdinalIgnoreCase));
        _family.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        Controls.Add(_family);
        // Starts the shared enumeration if none is cached. Only a task that has already completed
        // successfully is applied here, with no waiting.
        var installedFamilies = InstalledFamilies();
        if (installedFamilies?.IsCompletedSuccessfully == true)
        {
            ApplyInstalledFamilies(installedFamilies.Result);
            _installedFamiliesShown = true;
        }

        Controls.Add(EditorDialogChrome.CreateCaption("Size", 24, 130, 112, theme));
        // Size is limited to 6–512 source pixels. SyncPreview later converts it to points.
        _size = EditorDialogChrome.CreateNumber(
            new Rectangle(24, 152, 96, 34), theme, 6, 512, (decimal)initialSizePixels, 1);
        _size.AccessibleName = "Font size in source pixels";
        Controls.Add(_size);
        Controls.Add(EditorDialogChrome.CreateUnit(
            "px", _size, theme));
        _bold = EditorDialogChrome.CreateToggle(
            "Bold",
            new Rectangle(188, 152, 128, 34),
            theme,
            initialBold);
        _italic = EditorDialogChrome.CreateToggle(
            "Italic",
            new Rectangle(356, 152, 140, 34),
            theme,
            initialItalic);
        Controls.Add(_bold);
        Controls.Add(_italic);
        Controls.Add(EditorDialogChrome.CreateCaption("Preview", 24, 202, 112, theme));
        _preview = new EditorFontPreview(theme)
        {
            Left = 24,
            Top = 224,
            Width = 472,
            Height = 64
        };
        Controls.Add(_preview);
        EditorDialogChrome.AddFooter(this, theme, "Use font", primaryWidth: 96);

        _family.SelectedIndexChanged += (_, _) => SyncPreview();
        _size.ValueChanged += (_, _) => SyncPreview();
        _bold.CheckedChanged += (_, _) => SyncPreview();
        _italic.CheckedChanged += (_, _) => SyncPreview();
        SyncPreview();
        DpiLayout.ApplyToBuiltForm(this);
        DpiLayout.ClampToWorkingArea(this);
    }

    protected override async void OnShown(EventArgs eventArgs)
    {
        base.OnShown(eventArgs);
        if (_installedFamiliesShown) return;
        var cancellation = _fontLifetime.Token;
        try
        {
            // WaitAsync cancels only this dialog's wait. The enumeration itself keeps running and
            // stays cached for later dialogs.
            var families = await InstalledFamilies().WaitAsync(cancellation);
            // The continuation can resume after the dialog has closed, so the controls are touched
            // only while the form is alive.
            if (cancellation.IsCancellationRequested || IsDisposed) return;
            ApplyInstalledFamilies(families);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The editor closed before the font enumeration finished.
        }
        catch (Exception exception)
        {
            // Any other failure is reported rather than thrown out of this async void handler.
            UiWorkJournal.Report("annotation-font-list", exception);
        }
    }

    /// <summary>
    /// Keeps the current choice across the list swap by appending it to the new families and
    /// reselecting it by case-insensitive name.
    /// </summary>
    private void ApplyInstalledFamilies(string[] families)
    {
        var selected = SelectedFamilyName;
        _fontFamilies = [.. families.Append(selected).Distinct(StringComparer.OrdinalIgnoreCase)];
        _family.Items.Clear();
        _family.Items.AddRange(_fontFamilies.Cast<object>().ToArray());
        _family.SelectedIndex = Array.FindIndex(
            _fontFamilies, name => string.Equals(name, selected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lock-free cache. A running or successfully finished task is reused. Otherwise a new
    /// enumeration starts and is published with CompareExchange. If another thread published first,
    /// its task is returned, and the task started here keeps running but is not stored.
    /// </summary>
    internal static Task<string[]> InstalledFamilies()
    {
        var existing = Volatile.Read(ref s_installedFamilies);
        if (existing is not null && !existing.IsFaulted && !existing.IsCanceled) return existing;
        var started = Task.Run(EnumerateFontFamilies);
        var observed = Interlocked.CompareExchange(ref s_installedFamilies, started, existing);
        return ReferenceEquals(observed, existing) ? started : observed!;
    }

    /// <summary>
    /// Annotation families come first in their own order, followed by installed names plus "Inter"
    /// sorted case-insensitively in the current culture. Distinct keeps the first occurrence, so an
    /// installed duplicate of an annotation family stays in the top group.
    /// </summary>
    private static string[] EnumerateFontFamilies()
    {
        using var installed = new InstalledFontCollection();
        var families = installed.Families;
        try
        {
            return [.. AppTypography.AnnotationFontFamilies.Concat(families.Select(family => family.Name).Append("Inter")
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)).Distinct(
                StringComparer.OrdinalIgnoreCase)];
        }
        finally
        {
            // The names were already copied into the returned array, so the family objects can be
            // released here.
            foreach (var family in families) family.Dispose();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Cancels OnShown's pending wait before the form's controls are torn down.
        if (disposing) _fontLifetime.Cancel();
        base.Dispose(disposing);
    }

    private void SyncPreview()
    {
        _preview.FamilyName = SelectedFamilyName;
        // Converts pixels to points at 96 per inch: 16 px becomes 16 * 72 / 96 = 12 pt.
        _preview.SizePoints = (float)(SelectedSizePixels * 72d / 96d);
        _preview.Bold = Bold;
        _preview.Italic = Italic;
        _preview.Invalidate();
    }
}

internal sealed class EditorFontPreview : Control
{
    private readonly EditorThemePalette _theme;
    private readonly UiPaintCache _paint = new();
    private Font? _previewFont;
    /// <summary>
    /// Family, size, bold and italic of the cached font. A change in any of them forces a rebuild
    /// on the next paint.
    /// </summary>
    private (string, float, bool, bool)? _fontKey;
    private GraphicsPath? _backgroundPath;
    private Size _backgroundSize;

    public string FamilyName { get; set; } = "Inter";
    public float SizePoints { get; set; } = 12f;
    public bool Bold { get; set; }
    public bool Italic { get; set; }

    public EditorFontPreview(EditorThemePalette theme)
    {
        _theme = theme;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Insetting by 0.75 px on each side keeps the 1.2 px border stroke inside the client area.
        // The Max keeps the size at least 1 on tiny controls.
        var bounds = new RectangleF(
            0.75f,
            0.75f,
            Math.Max(1f, Width - 1.5f),
            Math.Max(1f, Height - 1.5f));
        // The rounded path is rebuilt only when the control's size changes, and the previous path
        // is disposed.
        if (_backgroundPath is null || _backgroundSize != Size)
        {
            _backgroundPath?.Dispose();
            _backgroundPath = CreatePath(bounds, 9f);
            _backgroundSize = Size;
        }
        var background = _backgroundPath;
        eventArgs.Graphics.FillPath(_paint.Brush(_theme.Input), background);
        eventArgs.Graphics.DrawPath(_paint.Pen(_theme.Border, 1.2f), background);
        var fontKey = (FamilyName, SizePoints, Bold, Italic);
        // The key is stored before creation, so a family that throws ArgumentException is not
        // retried on every paint. The text then falls back to the control's own Font.
        if (_fontKey != fontKey)
        {
            _previewFont?.Dispose();
            _previewFont = null;
            _fontKey = fontKey;
            try
            {
                _previewFont = CreatePreviewFont();
            }
            catch (ArgumentException)
            {
                _previewFont = null;
            }
        }
        AppTypography.DrawText(
            eventArgs.Graphics,
            "GaldaVio  Aa  123",
            _previewFont ?? Font,
            Rectangle.Inflate(ClientRectangle, -14, -8),
            _theme.Text,
            StringAlignment.Near,
            StringAlignment.Center,
            false,
            true);
    }

    /// <summary>
    /// Prefers a family bundled with the app, otherwise looks up an installed family by name. If
    /// the requested style is unavailable it tries Regular, then Bold, then Italic. The size is
    /// clamped to 8–24 pt, so 512 px (384 pt) draws at 24 pt.
    /// </summary>
    private Font CreatePreviewFont()
    {
        var bundled = AppTypography.FindBundledFamily(FamilyName);
        // Only a family created here is disposed when the method returns. The bundled family is
        // not disposed here.
        using var created = bundled is null ? new FontFamily(FamilyName) : null;
        var installed = bundled ?? created!;
        var style = (Bold ? FontStyle.Bold : FontStyle.Regular)
            | (Italic ? FontStyle.Italic : FontStyle.Regular);
        var resolvedStyle = installed.IsStyleAvailable(style) ? style
            : installed.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular
            : installed.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold
            : installed.IsStyleAvailable(FontStyle.Italic) ? FontStyle.Italic
            : FontStyle.Regular;
        return new Font(installed, Math.Clamp(SizePoints, 8f, 24f), resolvedStyle, GraphicsUnit.Point);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _previewFont?.Dispose();
            _backgroundPath?.Dispose();
            _paint.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a rounded rectangle. The corner diameter is limited by the shorter side, so a 1
    /// px-high rectangle still gets valid arcs.
    /// </summary>
    private static GraphicsPath CreatePath(RectangleF rectangle, float radius)
    {
        var path = new GraphicsPath();
        float size = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        path.AddArc(rectangle.Left, rectangle.Top, size, size, 180, 90);
        path.AddArc(rectangle.Right - size, rectangle.Top, size, size, 270, 90);
        path.AddArc(rectangle.Right - size, rectangle.Bottom - size, size, size, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - size, size, size, 90, 90);
        path.CloseFigure();
        return path;
    }
}
