/*
 * Shows a borderless, top-most strip where the user picks a capture source (display, window or
 * area) along with microphone, system audio, camera, frame rate and quality. The constructor
 * copies the incoming settings into mutable fields. Once the handle exists, the strip is laid out
 * for the current DPI and placed on the cursor's monitor. Endpoints, audio apps and cameras are
 * then enumerated in the background, and each result repaints the bar and any open menu. A source
 * button or key stores a RecordingStartChoice in Choice and closes the form. Every other button
 * opens one popup, whose picks rewrite the fields.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The one thing a person does before recording: chooses the source and the
/// sound from a small floating bar.
///
/// It is a borderless strip of buttons near the bottom of the working area.
/// Display, Window and Area start the recording straight away. Microphone,
/// system audio, camera and settings each open a menu above their button.
/// </summary>
internal sealed class RecordingStartBarForm : Form
{
    /// <summary>
    /// The only capture rates offered. The constructor snaps the requested rate to one of these,
    /// and the settings popup receives the same array.
    /// </summary>
    private static readonly int[] FrameRates = [30, 60, 120];
    private readonly EditorThemePalette _theme;
    private bool _microphone;
    /// <summary>
    /// A null id means the Windows default device, which is what the "Windows default" menu row
    /// picks.
    /// </summary>
    private string? _microphoneDeviceId;
    private bool _systemAudio;
    /// <summary>
    /// Only counts together with a non-null _app; SystemPick, the bar's detail text and Choose all
    /// test both.
    /// </summary>
    private bool _appOnly;
    private string? _app;
    private int _frameRate;
    private RecordingQualityPreset _quality;
    private Item? _hover;
    private Item? _pressed;
    /// <summary>
    /// At most one popup is open at a time; _popupItem names the button it belongs to, and the pair
    /// is cleared when that popup closes.
    /// </summary>
    private Form? _popup;
    private Item? _popupItem;
    /// <summary>
    /// The item whose popup last closed and the Stopwatch timestamp of that close; TogglePopup uses
    /// them to ignore the click that dismissed it.
    /// </summary>
    private Item? _dismissedItem;
    private long _dismissedAt;
    /// <summary>
    /// Null until the first enumeration finishes; the menus show a "Finding…" row while it is null.
    /// </summary>
    private IReadOnlyList<WasapiAudioEndpoint>? _endpoints;
    private IReadOnlyList<RecordingAudioApp>? _apps;
    private bool _appsLoading;
    private WasapiDeviceWatcher? _deviceWatcher;
    /// <summary>
    /// Each device notification restarts this timer, so enumeration runs only once 150 ms pass with
    /// no further notification.
    /// </summary>
    private readonly System.Windows.Forms.Timer _deviceRefresh = new() { Interval = 150 };
    private readonly HoverHighlight _hoverFade;
    /// <summary>
    /// Button rectangles in client coordinates, in left-to-right layout order; rebuilt by LayoutBar
    /// and read by painting, hit testing and popup anchoring.
    /// </summary>
    private readonly List<(Item Item, RectangleF Bounds)> _items = [];
    /// <summary>
    /// X positions of the vertical seams drawn between button groups.
    /// </summary>
    private readonly List<float> _separators = [];
    private readonly Font _detailFont = AppTypography.Create(8.25F, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
    private RecordingWebcamOptions _camera = RecordingWebcamOptions.Disabled;
    private IReadOnlyList<RecordingCameraDeviceDescriptor>? _cameras;
    /// <summary>
    /// Format lists cached per camera id with case-insensitive keys; an entry, once loaded, is
    /// reused for as long as the bar is open.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<RecordingCameraFormat>> _cameraFormats = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Id of the camera whose formats are being read, so a second request for the same camera
    /// returns at once instead of reading again.
    /// </summary>
    private string? _cameraFormatsLoading;

    private enum AudioPickKind
    {
        MicrophoneOff,
        Microphone,
        SystemOff,
        SystemAll,
        App
    }

    /// <summary>
    /// Key carried by an audio menu row. Value is a device id or an executable, compared without
    /// case, so ("App", "Tool.exe") equals ("App", "tool.exe"); the hash uses the same comparer to
    /// stay consistent with Equals.
    /// </summary>
    private sealed record AudioPick(AudioPickKind Kind, string? Value = null)
    {
        public bool Equals(AudioPick? other) =>
            other is not null && Kind == other.Kind && string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() =>
            HashCode.Combine(Kind, Value is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Value));
    }

    private enum CameraPickKind
    {
        Off,
        Device,
        Automatic,
        Format
    }

    /// <summary>
    /// Key carried by a camera menu row; Format keeps its default unless Kind is Format, and
    /// DeviceId is only set for Device rows.
    /// </summary>
    private sealed record CameraPick(CameraPickKind Kind, string? DeviceId = null, RecordingCameraFormat Format = default)
    {
        public bool Equals(CameraPick? other) =>
            other is not null && Kind == other.Kind && Format == other.Format
            && string.Equals(DeviceId, other.DeviceId, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() =>
            HashCode.Combine(Kind, Format, DeviceId is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(DeviceId));
    }

    /// <summary>
    /// The integer value of each item doubles as its key in the hover highlight; ItemDamage maps it
    /// back to a rectangle.
    /// </summary>
    private enum Item
    {
        Close,
        Display,
        Window,
        Area,
        Microphone,
        SystemAudio,
        Camera,
        Settings
    }

    public RecordingStartBarForm(
        EditorThemePreference theme,
        RecordingStartAudio audio,
        RecordingWebcamOptions camera,
        int frameRate,
        RecordingQualityPreset quality)
    {
        _camera = camera.Normalize();
        _theme = EditorThemePalette.Resolve(theme);
        _hoverFade = new HoverHighlight(this, 20F, ItemDamage);
        _microphone = audio.Microphone;
        _microphoneDeviceId = audio.MicrophoneDeviceId;
        _systemAudio = audio.SystemAudio;
        // App-only capture is kept only when an app is named; otherwise the bar treats system
        // audio as all apps.
        _appOnly = audio.AppOnly && audio.App is not null;
        _app = audio.App;
        // Debounces the device watcher: one plug-in arrives as a burst of
        // notifications, and each would otherwise enumerate the devices again.
        _deviceRefresh.Tick += (_, _) =>
        {
            _deviceRefresh.Stop();
            UiWorkJournal.ObserveAsync(RefreshEndpointsAsync(), "record-bar-devices");
        };
        // Picks the nearest offered rate: 50 is 20, 10 and 70 away from 30, 60 and 120, so it
        // becomes 60. For 45, both 30 and 60 are 15 away; OrderBy is stable, so the earlier 30
        // wins.
        _frameRate = FrameRates.OrderBy(rate => Math.Abs(rate - frameRate)).First();
        _quality = quality;
        Text = "New recording";
        AccessibleName = "New recording: choose what to record";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        // Lets the form's OnKeyDown see Escape, D, W and A before any focused control.
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = Surface;
        Font = AppTypography.Create(9F, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
    }

    public RecordingStartChoice? Choice { get; private set; }

    private Color Surface => _theme.PanelBottom;
    private Color Ink => _theme.Text;
    private Color MutedInk => ReadableMuted(_theme);
    private Color HoverFill => _theme.Text;

    /// <summary>
    /// The dim text role the rest of the app uses, pushed back towards full
    /// text colour until it clears WCAG AA (4.5:1) against the bar.
    /// </summary>
    internal static Color ReadableMuted(EditorThemePalette theme)
    {
        // Starts from the plain muted colour and returns it unchanged when it already reaches
        // 4.5:1 against PanelBottom.
        Color muted = theme.MutedText;
        for (int step = 1; step <= 10; step++)
        {
            if (GaldaVioThemeTokens.Contrast(muted, theme.PanelBottom) >= 4.5)
            {
                break;
            }
            // Each failed check replaces the candidate with a blend at weight step/10 (0.1, 0.2
            // and so on). The tenth blend is the last candidate and is returned without a further
            // contrast check.
            muted = GaldaVioThemeTokens.Mix(theme.MutedText, theme.Text, step / 10D);
        }
        return muted;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            // CS_DROPSHADOW gives the strip a soft system shadow.
            // WS_EX_TOOLWINDOW keeps it out of Alt+Tab.
            CreateParams parameters = base.CreateParams;
            parameters.ClassStyle |= 0x020000;
            parameters.ExStyle |= 0x00000080;
            return parameters;
        }
    }

    /// <summary>
    /// Scale relative to 96 DPI: 1.0 at 96 DPI and 1.5 at 144 DPI. Every layout and drawing size is
    /// multiplied by it.
    /// </summary>
    private float DpiScale => DeviceDpi / 96F;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // DWMWA_WINDOW_CORNER_PREFERENCE: rounded corners.
        int corner = 2;
        NativeMethods.DwmSetWindowAttribute(Handle, 33u, ref corner, sizeof(int));
        // Layout needs the handle, because it measures labels with CreateGraphics and reads
        // DeviceDpi, so it runs here rather than in the constructor.
        LayoutBar();
        MotionTransitions.PrepareOpen(this);
        // The three enumerations start without waiting on each other. Each continues on the UI
        // thread and checks IsDisposed before storing its result.
        UiWorkJournal.ObserveAsync(RefreshEndpointsAsync(), "record-bar-devices");
        UiWorkJournal.ObserveAsync(RefreshAppsAsync(), "record-bar-apps");
        UiWorkJournal.ObserveAsync(RefreshCamerasAsync(), "record-bar-cameras");
        // Watches for audio devices being added or removed. OnDevicesChanged feeds the debounce
        // timer, and the watcher is disposed when the form closes.
        _deviceWatcher = WasapiDeviceWatcher.TryStart(OnDevicesChanged);
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        // A DPI change alters every scaled width and the label measurements, so the strip is
        // rebuilt and repositioned on its monitor.
        LayoutBar();
    }

    // Debug hooks.
    //
    // DebugOpenOnShow names a menu to open just after Show: "settings",
    // "mic", "system" or "camera".
    // DebugScreen pins the bar to a screen instead of the cursor's monitor.
    internal static string? DebugOpenOnShow { get; set; }
    internal static Screen? DebugScreen { get; set; }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // This is Form.Activate, which brings the window forward; it is not the private
        // Activate(Item) overload further down.
        Activate();
        PopupMotion.PopIn(this);
        if (DebugOpenOnShow is not null)
        {
            UiWorkJournal.ObserveAsync(OpenDebugMenuAsync(DebugOpenOnShow), "record-bar-debug-menu");
        }
    }

    private async Task OpenDebugMenuAsync(string menu)
    {
        // Past the pop-in, so the menu opens over a settled bar.
        await Task.Delay(500);
        // The bar may have closed during the delay.
        if (IsDisposed)
        {
            return;
        }
        // Any name other than the four listed opens nothing.
        switch (menu)
        {
            case "settings":
                TogglePopup(Item.Settings);
                break;
            case "mic":
                TogglePopup(Item.Microphone);
                break;
            case "system":
                TogglePopup(Item.SystemAudio);
                break;
            case "camera":
                TogglePopup(Item.Camera);
                break;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops notifications once the bar is closed, so no refresh is queued for a form that is
        // going away. Dispose repeats this in case the form is disposed without closing.
        _deviceWatcher?.Dispose();
        _deviceWatcher = null;
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _deviceWatcher?.Dispose();
            _deviceWatcher = null;
            _deviceRefresh.Dispose();
            _detailFont.Dispose();
            _hoverFade.Dispose();
            // The form owns the app icons it received, so the current generation is released here.
            DisposeIcons(_apps);
            _apps = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Called from COM's thread. Marshals onto the form's thread and waits
    /// out the burst Windows sends for one change before enumerating.
    /// </summary>
    private void OnDevicesChanged()
    {
        try
        {
            if (IsHandleCreated && !IsDisposed)
            {
                // BeginInvoke needs a live handle, hence the check above; the timer itself is only
                // touched on the form's thread.
                BeginInvoke(() =>
                {
                    // Stop followed by Start restarts the interval, so every notification in a
                    // burst pushes the refresh a further 150 ms out.
                    _deviceRefresh.Stop();
                    _deviceRefresh.Start();
                });
            }
        }
        catch (InvalidOperationException)
        {
            // Torn down between the check and the call.
        }
    }

    private async Task RefreshEndpointsAsync()
    {
        IReadOnlyList<WasapiAudioEndpoint> endpoints;
        try
        {
            // Enumeration runs on the thread pool; the await resumes on the UI thread, where the
            // fields and the open menu are updated.
            endpoints = await Task.Run(WasapiAudioDeviceCatalog.EnumerateActive);
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Keep the list as it was; the bar still works without it.
            return;
        }
        if (IsDisposed)
        {
            return;
        }
        _endpoints = endpoints;
        Invalidate();
        // When the microphone menu is open, its rows are rebuilt from the new list, so a device
        // plugged in while the menu is showing appears at once.
        if (_popupItem == Item.Microphone && _popup is RecordingStartAudioMenu menu)
        {
            menu.SetRows(MicrophoneRows(), IsPicked);
        }
    }

    private async Task RefreshAppsAsync()
    {
        // The loading flag stops overlapping loads, for example the startup load and the one fired
        // by opening the system audio menu. A skipped call still shows results, because the
        // running load updates the menu if it is open when it finishes.
        if (!RecordingAppAudio.IsSupported || _appsLoading)
        {
            return;
        }
        _appsLoading = true;
        try
        {
            // Icons arrive already scaled for the bar's DPI.
            int iconSize = (int)Math.Round(18F * DpiScale);
            IReadOnlyList<RecordingAudioApp> apps;
            try
            {
                apps = await Task.Run(() => RecordingAppAudio.ListApps(iconSize));
            }
            catch (Exception exception) when (exception is COMException or InvalidOperationException or UnauthorizedAccessException)
            {
                return;
            }
            if (IsDisposed)
            {
                // The bar closed while the list was loading, so the form never takes ownership of
                // these icons.
                DisposeIcons(apps);
                return;
            }
            // The previous list is kept until the new rows have replaced it in the open menu.
            IReadOnlyList<RecordingAudioApp>? old = _apps;
            _apps = apps;
            Invalidate();
            if (_popupItem == Item.SystemAudio && _popup is RecordingStartAudioMenu menu)
            {
                menu.SetRows(SystemAudioRows(), IsPicked);
            }
            // The menu holds no references to the icons after SetRows
            // returns, so the generation being replaced can go now.
            DisposeIcons(old);
        }
        finally
        {
            // Also runs on the early return after a failed enumeration, so a later refresh can
            // still load.
            _appsLoading = false;
        }
    }

    private static void DisposeIcons(IReadOnlyList<RecordingAudioApp>? apps)
    {
        if (apps is null)
        {
            return;
        }
        foreach (RecordingAudioApp app in apps)
        {
            app.Icon?.Dispose();
        }
    }

    /// <summary>
    /// Lays out the groups Settings, then Display, Window and Area, then Microphone, System audio
    /// and Camera, then Close, with a seam between groups. At a scale of 1, x starts at 10.
    /// Settings ends at 78 after its 4 spacing, the first gap puts a seam at 84, and Display then
    /// starts at 94.
    /// </summary>
    private void LayoutBar()
    {
        _items.Clear();
        _separators.Clear();
        float s = DpiScale;
        float height = 76F * s;
        float x = 10F * s;
        Add(Item.Settings, 64F * s);
        Gap();
        Add(Item.Display, 76F * s);
        Add(Item.Window, 76F * s);
        Add(Item.Area, 76F * s);
        Gap();
        using (Graphics graphics = CreateGraphics())
        {
            Font labelFont = Font;
            float LabelWidth(string text) => graphics.MeasureString(text, labelFont).Width;
            // 74 units cover the icon, the chevron and the padding. The text part is at least 120,
            // or the wider of the on and off labels, so switching a source on or off never changes
            // the button's width.
            Add(Item.Microphone, 74F * s + Math.Max(120F * s, Math.Max(LabelWidth("Microphone"), LabelWidth("No microphone"))));
            Add(Item.SystemAudio, 74F * s + Math.Max(120F * s, Math.Max(LabelWidth("System audio"), LabelWidth("No system audio"))));
            Add(Item.Camera, 74F * s + Math.Max(120F * s, Math.Max(LabelWidth("Camera"), LabelWidth("No camera"))));
        }
        Gap();
        Add(Item.Close, 52F * s);
        // The last Add already left 4 units of spacing, so adding 6 more gives a right margin of
        // 10 that matches the 10 on the left.
        int barWidth = (int)Math.Ceiling(x + (6F * s));
        // The working area of the monitor under the cursor.
        Screen anchor = DebugScreen ?? Screen.FromPoint(Cursor.Position);
        Rectangle area = anchor.WorkingArea;
        // Centred, 48dp above the working area's bottom edge.
        Bounds = new Rectangle(
            area.Left + (area.Width - barWidth) / 2,
            area.Bottom - (int)Math.Round(height) - (int)Math.Round(48F * s),
            barWidth,
            (int)Math.Round(height));
        Invalidate();

        void Add(Item item, float width)
        {
            // Each button is inset 8 units from the top and bottom of the strip, giving a height
            // of 60 at a scale of 1.
            _items.Add((item, new RectangleF(x, 8F * s, width, height - 16F * s)));
            x += width + (4F * s);
        }

        void Gap()
        {
            // The seam sits 6 units past the previous button's spacing and 10 units before the
            // next group.
            x += 6F * s;
            _separators.Add(x);
            x += 10F * s;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        float s = DpiScale;
        graphics.Clear(Surface);
        using (Pen border = new(Color.FromArgb(_theme.IsDark ? 40 : 30, HoverFill), 1F))
        {
            graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
        // The seams stop 18 units short of the top and bottom edges, and they are at least one
        // pixel wide at any scale.
        using (Pen seam = new(Color.FromArgb(_theme.IsDark ? 46 : 36, HoverFill), Math.Max(1F, s)))
        {
            foreach (float separator in _separators)
            {
                graphics.DrawLine(seam, separator, 18F * s, separator, Height - (18F * s));
            }
        }
        foreach ((Item item, RectangleF bounds) in _items)
        {
            // The button whose popup is showing keeps a full wash even after the mouse leaves it.
            bool popupOpen = item == _popupItem && _popup is { Visible: true };
            // A pressed button or one with an open popup gets the full fill; any other button uses
            // the fading hover level.
            float fill = _pressed == item || popupOpen ? 1F : _hoverFade.Level((int)item);
            if (fill > 0F)
            {
                using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, 10F * s);
                using SolidBrush wash = new(Color.FromArgb(_pressed == item ? 34 : (int)Math.Round(20F * fill), HoverFill));
                graphics.FillPath(wash, path);
            }
            DrawItem(graphics, item, bounds, s);
        }
    }

    private void DrawItem(Graphics graphics, Item item, RectangleF bounds, float s)
    {
        switch (item)
        {
            case Item.Close:
                // The close glyph sits in a 30-unit circle centred in its button, inset 8 units
                // inside the circle.
                float size = 30F * s;
                RectangleF circle = new(
                    bounds.X + ((bounds.Width - size) / 2F),
                    bounds.Y + ((bounds.Height - size) / 2F),
                    size,
                    size);
                using (SolidBrush circleFill = new(_theme.Button))
                {
                    graphics.FillEllipse(circleFill, circle);
                }
                using (Pen circleBorder = new(UiMotion.Blend(_theme.BorderControl, _theme.Text, 0.35F), Math.Max(1F, 1.25F * s)))
                {
                    graphics.DrawEllipse(circleBorder, circle);
                    GaldaVioIcons.Draw(graphics, GaldaVioIcon.Close, RectangleF.Inflate(circle, -8F * s, -8F * s), Ink);
                }
                break;
            case Item.Display:
            case Item.Window:
            case Item.Area:
                GaldaVioIcon icon = item switch
                {
                    Item.Display => GaldaVioIcon.Display,
                    Item.Window => GaldaVioIcon.Window,
                    _ => GaldaVioIcon.Area
                };
                float glyph = 30F * s;
                // The glyph, then the name beneath it. No chevron: these
                // three open no menu.
                GaldaVioIcons.Draw(graphics, icon,
                    new RectangleF(bounds.X + ((bounds.Width - glyph) / 2F), bounds.Y + (6F * s), glyph, glyph), Ink);
                // The label is the enum name, which is why these three members read as user-facing
                // words.
                string label = item.ToString();
                AppTypography.DrawText(graphics, label, Font,
                    Rectangle.Round(new RectangleF(bounds.X, bounds.Bottom - (22F * s), bounds.Width, 18F * s)),
                    MutedInk, StringAlignment.Center, StringAlignment.Center);
                break;
            case Item.Microphone:
            case Item.SystemAudio:
                DrawAudioItem(graphics, item == Item.Microphone, bounds, s);
                break;
            case Item.Camera:
                DrawMenuItem(graphics, _camera.Enabled ? GaldaVioIcon.Camera : GaldaVioIcon.MutedCamera,
                    _camera.Enabled ? "Camera" : "No camera", CameraDetail(), _camera.Enabled, bounds, s);
                break;
            case Item.Settings:
                // Settings shows only a gear and a chevron, with no text, which is why its button
                // is the narrowest menu button.
                float glyph2 = 26F * s;
                GaldaVioIcons.Draw(graphics, GaldaVioIcon.Settings,
                    new RectangleF(bounds.X + (8F * s), bounds.Y + ((bounds.Height - glyph2) / 2F), glyph2, glyph2), Ink);
                float chevron = 14F * s;
                GaldaVioIcons.Draw(graphics, GaldaVioIcon.ChevronDown,
                    new RectangleF(bounds.Right - chevron - (8F * s), bounds.Y + ((bounds.Height - chevron) / 2F), chevron, chevron), Ink);
                break;
        }
    }

    private void DrawAudioItem(Graphics graphics, bool microphone, RectangleF bounds, float s)
    {
        bool on = microphone ? _microphone : _systemAudio;
        GaldaVioIcon icon = microphone
            ? on ? GaldaVioIcon.Microphone : GaldaVioIcon.MutedMicrophone
            : on ? GaldaVioIcon.Audio : GaldaVioIcon.MutedAudio;
        string label = microphone
            ? on ? "Microphone" : "No microphone"
            : on ? "System audio" : "No system audio";
        // An off source gets no detail, which centres its single label. A microphone that is on
        // shows the device in use, or nothing until one can be resolved. System audio shows "Only"
        // plus the app name, or "All apps".
        string? detail = !on
            ? null
            : microphone
                ? MicrophoneInUse()
                : _appOnly && _app is not null
                    ? "Only " + AppName(_app)
                    : "All apps";
        DrawMenuItem(graphics, icon, label, detail, on, bounds, s);
    }

    private void DrawMenuItem(Graphics graphics, GaldaVioIcon icon, string label, string? detail, bool on,
        RectangleF bounds, float s)
    {
        Color ink = on ? Ink : MutedInk;
        float glyph = 24F * s;
        GaldaVioIcons.Draw(graphics, icon,
            new RectangleF(bounds.X + (12F * s), bounds.Y + ((bounds.Height - glyph) / 2F), glyph, glyph), ink);
        float chevron = 12F * s;
        GaldaVioIcons.Draw(graphics, GaldaVioIcon.ChevronDown,
            new RectangleF(bounds.Right - chevron - (10F * s), bounds.Y + ((bounds.Height - chevron) / 2F), chevron, chevron), ink);
        // The text column begins at 44 units, past the 12-unit inset, the 24-unit icon and an
        // 8-unit gap. Its right edge leaves room for the chevron and 18 units of padding.
        RectangleF text = new(
            bounds.X + (44F * s), bounds.Y,
            bounds.Width - (44F * s) - chevron - (18F * s), bounds.Height);
        if (detail is null)
        {
            AppTypography.DrawText(graphics, label, Font, Rectangle.Round(text), ink,
                StringAlignment.Near, StringAlignment.Center);
        }
        else
        {
            // With a detail, the label is bottom-aligned in a band ending 1 unit above the middle,
            // and the detail is top-aligned in a band starting 1 unit below it, so the pair reads
            // as one centred block.
            float middle = text.Y + (text.Height / 2F);
            AppTypography.DrawText(graphics, label, Font,
                Rectangle.Round(new RectangleF(text.X, middle - (19F * s), text.Width, 18F * s)), ink,
                StringAlignment.Near, StringAlignment.Far);
            AppTypography.DrawText(graphics, detail, _detailFont,
                Rectangle.Round(new RectangleF(text.X, middle + (1F * s), text.Width, 17F * s)), MutedInk,
                StringAlignment.Near, StringAlignment.Near);
        }
    }

    /// <summary>
    /// Empty rather than null before the first enumeration, so callers can enumerate it without
    /// checks.
    /// </summary>
    private IEnumerable<WasapiAudioEndpoint> Microphones =>
        _endpoints?.Where(endpoint => endpoint.SourceKind == WasapiAudioSourceKind.Microphone)
        ?? Array.Empty<WasapiAudioEndpoint>();

    private string? MicrophoneInUse()
    {
        string? saved = _microphoneDeviceId;
        WasapiAudioEndpoint? match = saved is null
            ? null
            : Microphones.FirstOrDefault(endpoint => string.Equals(endpoint.Id, saved, StringComparison.OrdinalIgnoreCase));
        // Nothing saved or the chosen device is gone: Windows' default is
        // what a recording would record from.
        match ??= Microphones.FirstOrDefault(endpoint => endpoint.IsDefault);
        // Null when the endpoints are not yet known or no microphone matches, in which case the
        // bar shows the label alone.
        return match?.FriendlyName;
    }

    /// <summary>
    /// Falls back to a name derived from the executable when the app list is not loaded or the app
    /// is not running.
    /// </summary>
    private string AppName(string executable) =>
        _apps?.FirstOrDefault(app => string.Equals(app.Executable, executable, StringComparison.OrdinalIgnoreCase))?.Name
        ?? RecordingAppAudio.DisplayNameFor(executable);

    /// <summary>
    /// These two properties describe the current state as menu keys, so IsPicked can compare row
    /// keys against them by value.
    /// </summary>
    private AudioPick MicrophonePick => _microphone
        ? new AudioPick(AudioPickKind.Microphone, _microphoneDeviceId)
        : new AudioPick(AudioPickKind.MicrophoneOff);

    private AudioPick SystemPick => _systemAudio
        ? _appOnly && _app is not null
            ? new AudioPick(AudioPickKind.App, _app)
            : new AudioPick(AudioPickKind.SystemAll)
        : new AudioPick(AudioPickKind.SystemOff);

    /// <summary>
    /// One predicate serves both audio menus, because microphone and system kinds never overlap; a
    /// row is ticked if it matches either current pick.
    /// </summary>
    private bool IsPicked(object? key) =>
        key is AudioPick pick && (pick.Equals(MicrophonePick) || pick.Equals(SystemPick));

    private List<RecordingStartMenuRow> MicrophoneRows()
    {
        List<RecordingStartMenuRow> rows =
        [
            new RecordingStartMenuRow(null, "Microphone", null, null, Caption: true),
            new RecordingStartMenuRow(new AudioPick(AudioPickKind.MicrophoneOff), "No microphone")
        ];
        if (_endpoints is null)
        {
            rows.Add(new RecordingStartMenuRow(null, "Finding microphones…", null, null, Caption: false));
            return rows;
        }
        List<WasapiAudioEndpoint> microphones = Microphones.ToList();
        if (microphones.Count == 0)
        {
            rows.Add(new RecordingStartMenuRow(null, "No microphone is connected", null, null, Caption: false));
        }
        else
        {
            // The default row carries a null id, so it is ticked only when no specific device is
            // saved; its detail names the device Windows currently uses.
            rows.Add(new RecordingStartMenuRow(new AudioPick(AudioPickKind.Microphone), "Windows default",
                microphones.FirstOrDefault(endpoint => endpoint.IsDefault)?.FriendlyName));
            rows.AddRange(microphones.Select(endpoint => new RecordingStartMenuRow(
                new AudioPick(AudioPickKind.Microphone, endpoint.Id), endpoint.FriendlyName)));
        }
        // Keep the saved choice selectable even while that device is away.
        string? saved = _microphoneDeviceId;
        // When the endpoints are known but the saved device is not among them, an extra row keeps
        // that choice visible and still ticked.
        if (saved is not null && !microphones.Any(endpoint => string.Equals(endpoint.Id, saved, StringComparison.OrdinalIgnoreCase)))
        {
            rows.Add(new RecordingStartMenuRow(new AudioPick(AudioPickKind.Microphone, saved),
                "Chosen microphone", "Not connected"));
        }
        return rows;
    }

    private List<RecordingStartMenuRow> SystemAudioRows()
    {
        List<RecordingStartMenuRow> rows =
        [
            new RecordingStartMenuRow(null, "System audio", null, null, Caption: true),
            new RecordingStartMenuRow(new AudioPick(AudioPickKind.SystemOff), "No system audio"),
            new RecordingStartMenuRow(new AudioPick(AudioPickKind.SystemAll), "All system audio")
        ];
        if (!RecordingAppAudio.IsSupported)
        {
            return rows;
        }
        rows.Add(new RecordingStartMenuRow(null, "Only one app", null, null, Caption: true));
        if (_apps is null)
        {
            rows.Add(new RecordingStartMenuRow(null, "Finding apps…", null, null, Caption: false));
            return rows;
        }
        string? saved = _app;
        // A saved app that is not running gets its own "Not open" row ahead of the running apps,
        // so the current choice stays visible.
        if (saved is not null && !_apps.Any(app => string.Equals(app.Executable, saved, StringComparison.OrdinalIgnoreCase)))
        {
            rows.Add(new RecordingStartMenuRow(new AudioPick(AudioPickKind.App, saved),
                RecordingAppAudio.DisplayNameFor(saved), "Not open"));
        }
        rows.AddRange(_apps.Select(app => new RecordingStartMenuRow(
            new AudioPick(AudioPickKind.App, app.Executable), app.Name,
            app.Playing ? "Playing" : null, app.Icon)));
        // The empty message appears only when there is neither a running app nor a saved-app row.
        if (_apps.Count == 0 && _app is null)
        {
            rows.Add(new RecordingStartMenuRow(null, "No apps are open", null, null, Caption: false));
        }
        return rows;
    }

    private void Pick(AudioPick pick)
    {
        // Turning a source off leaves its device id or app name in place. Choose still passes
        // those values along, with the matching on flag set to false.
        switch (pick.Kind)
        {
            case AudioPickKind.MicrophoneOff:
                _microphone = false;
                break;
            case AudioPickKind.Microphone:
                _microphone = true;
                _microphoneDeviceId = pick.Value;
                break;
            case AudioPickKind.SystemOff:
                _systemAudio = false;
                break;
            case AudioPickKind.SystemAll:
                _systemAudio = true;
                _appOnly = false;
                break;
            case AudioPickKind.App:
                _systemAudio = true;
                _appOnly = true;
                _app = pick.Value;
                break;
        }
        Invalidate();
    }

    private Item? HitTest(Point point)
    {
        // Buttons never overlap, since 4 units separate them, so the first match is the only one;
        // the gaps and margins return null.
        foreach ((Item item, RectangleF bounds) in _items)
        {
            if (bounds.Contains(point))
            {
                return item;
            }
        }
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Item? hit = HitTest(e.Location);
        // Only a change of item updates the cursor and restarts the fade.
        if (hit == _hover)
        {
            return;
        }
        _hover = hit;
        Cursor = hit is null ? Cursors.Default : Cursors.Hand;
        // The hover wash fades between items rather than snapping.
        _hoverFade.Set(hit.HasValue ? (int)hit.Value : -1);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = null;
        _hoverFade.Set(-1);
        Invalidate();
    }

    /// <summary>
    /// Tells the hover highlight which area to repaint for a key. It adds 1 pixel on every side so
    /// anti-aliased edges are redrawn, and returns an empty rectangle for -1 or any unknown key.
    /// </summary>
    private Rectangle ItemDamage(int key)
    {
        foreach ((Item item, RectangleF bounds) in _items)
        {
            if ((int)item == key)
            {
                return Rectangle.Inflate(Rectangle.Ceiling(bounds), 1, 1);
            }
        }
        return Rectangle.Empty;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        // A press outside every button stores null, so the matching release activates nothing.
        _pressed = HitTest(e.Location);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Item? pressed = _pressed;
        _pressed = null;
        Invalidate();
        // A click counts only when the left button is pressed and released over the same item;
        // dragging off the button before release cancels it.
        if (e.Button == MouseButtons.Left && pressed is not null && HitTest(e.Location) == pressed)
        {
            Activate(pressed.Value);
        }
    }

    private void Activate(Item item)
    {
        switch (item)
        {
            case Item.Close:
                Close();
                break;
            case Item.Display:
                Choose(RecordingSourceKind.Display);
                break;
            case Item.Window:
                Choose(RecordingSourceKind.Window);
                break;
            case Item.Area:
                Choose(RecordingSourceKind.Area);
                break;
            case Item.Microphone:
            case Item.SystemAudio:
            case Item.Camera:
            case Item.Settings:
                TogglePopup(item);
                break;
        }
    }

    private void Choose(RecordingSourceKind source)
    {
        // App-only is recomputed so a choice never claims app-only capture without naming an app.
        RecordingStartAudio audio = new(_microphone, _microphoneDeviceId, _systemAudio, _appOnly && _app is not null, _app);
        Choice = new RecordingStartChoice(source, audio, _frameRate, _quality, _camera);
        Close();
    }

    /// <summary>
    /// Clicking the button of the open popup closes it. Clicking another button closes the open
    /// popup and opens the new one.
    /// </summary>
    private void TogglePopup(Item item)
    {
        if (_popup is { Visible: true } open)
        {
            bool same = _popupItem == item;
            open.Close();
            if (same)
            {
                return;
            }
        }
        // A click on the button shortly after a popup closed itself must
        // leave the menu closed, not reopen it.
        if (_dismissedItem == item && Stopwatch.GetElapsedTime(_dismissedAt) < TimeSpan.FromMilliseconds(400))
        {
            _dismissedItem = null;
            return;
        }
        // The button's rectangle in screen coordinates; each popup positions itself above it.
        Rectangle anchor = RectangleToScreen(Rectangle.Round(_items.First(entry => entry.Item == item).Bounds));
        Form popup = item switch
        {
            Item.Camera => OpenCameraMenu(anchor),
            Item.Settings => OpenSettings(anchor),
            _ => OpenAudioMenu(item == Item.Microphone, anchor)
        };
        _popup = popup;
        _popupItem = item;
        popup.FormClosed += (_, _) =>
        {
            // A popup that has been replaced must not clear the state of the newer one when it
            // finally closes.
            if (_popup == popup)
            {
                _popup = null;
                _popupItem = null;
            }
            // The dismissal is recorded even for a replaced popup, keyed to its own item, so only
            // a click on that same button is swallowed.
            _dismissedItem = item;
            _dismissedAt = Stopwatch.GetTimestamp();
            Invalidate();
        };
        Invalidate();
    }
    private RecordingStartSettingsPopup OpenSettings(Rectangle anchor)
    {
        RecordingStartSettingsPopup popup = new(_theme, Surface, Ink, MutedInk, HoverFill,
            _frameRate, _quality, FrameRates);
        // Changes apply as soon as the popup reports them; there is no separate confirm step.
        popup.Changed += (rate, quality) =>
        {
            _frameRate = rate;
            _quality = quality;
        };
        popup.ShowAbove(this, anchor);
        return popup;
    }

    private RecordingStartAudioMenu OpenAudioMenu(bool microphone, Rectangle anchor)
    {
        RecordingStartAudioMenu menu = new(_theme, Surface, Ink, MutedInk, HoverFill,
            microphone ? "Microphone" : "System audio");
        menu.SetRows(microphone ? MicrophoneRows() : SystemAudioRows(), IsPicked);
        // Any pick applies and then closes the menu; a caption row's null key simply closes it.
        menu.Picked += key =>
        {
            if (key is AudioPick pick)
            {
                Pick(pick);
            }
            menu.Close();
        };
        menu.ShowAbove(this, anchor);
        // Refresh the list the open menu shows.
        if (!microphone)
        {
            UiWorkJournal.ObserveAsync(RefreshAppsAsync(), "record-bar-apps");
        }
        else
        {
            UiWorkJournal.ObserveAsync(RefreshEndpointsAsync(), "record-bar-devices");
        }
        return menu;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            // Escape closes without setting Choice. The letter keys do the same as the three
            // source buttons.
            case Keys.Escape:
                Close();
                e.Handled = true;
                break;
            case Keys.D:
                Choose(RecordingSourceKind.Display);
                break;
            case Keys.W:
                Choose(RecordingSourceKind.Window);
                break;
            case Keys.A:
                Choose(RecordingSourceKind.Area);
                break;
        }
    }

    private RecordingCameraDeviceDescriptor? CameraInUse
    {
        get
        {
            // Null until the cameras are enumerated or when none are connected. With no saved id,
            // the first camera is used. A saved id that is absent gives null.
            IReadOnlyList<RecordingCameraDeviceDescriptor>? cameras = _cameras;
            if (cameras is null || cameras.Count == 0)
            {
                return null;
            }
            string? saved = _camera.DeviceId;
            return saved is null
                ? cameras[0]
                : cameras.FirstOrDefault(camera => string.Equals(camera.Id, saved, StringComparison.OrdinalIgnoreCase));
        }
    }

    private async Task RefreshCamerasAsync()
    {
        IReadOnlyList<RecordingCameraDeviceDescriptor> cameras;
        try
        {
            // The async enumeration runs on the thread pool; Task.Run unwraps the inner task, so
            // the await yields the list itself.
            cameras = await Task.Run(() => RecordingCameraDeviceCatalog.EnumerateAsync());
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            return;
        }
        if (IsDisposed)
        {
            return;
        }
        _cameras = cameras;
        Invalidate();
        RefreshCameraMenu();
        // Formats are needed only when the camera is on, since the size rows are shown only then.
        if (_camera.Enabled)
        {
            await RefreshCameraFormatsAsync();
        }
    }

    private async Task RefreshCameraFormatsAsync()
    {
        RecordingCameraDeviceDescriptor? camera = CameraInUse;
        // Skips the read when no camera is resolved, its formats are already cached, or the same
        // camera is already being read.
        if (camera is null || _cameraFormats.ContainsKey(camera.Id) || _cameraFormatsLoading == camera.Id)
        {
            return;
        }
        _cameraFormatsLoading = camera.Id;
        try
        {
            IReadOnlyList<RecordingCameraFormat> formats = await Task.Run(() => RecordingCameraDeviceCatalog.EnumerateFormats(camera.Id));
            if (IsDisposed)
            {
                return;
            }
            // An empty list is still cached, so that camera is not read again.
            _cameraFormats[camera.Id] = formats;
            RefreshCameraMenu();
        }
        finally
        {
            _cameraFormatsLoading = null;
        }
    }

    private void RefreshCameraMenu()
    {
        // The camera popup reuses the audio menu type, so the check on _popupItem is what tells
        // the two apart.
        if (_popupItem == Item.Camera && _popup is RecordingStartAudioMenu menu)
        {
            menu.SetRows(CameraRows(), IsCameraPicked);
        }
    }

    /// <summary>
    /// A Device row is ticked when it matches the camera in use, or the saved id if that camera is
    /// not connected. Automatic is ticked when FrameRate is 0. A Format row needs an exact match:
    /// 1920 × 1080 at 30 fps ticks only the row built from those three numbers.
    /// </summary>
    private bool IsCameraPicked(object? key) =>
        key is CameraPick pick && pick.Kind switch
        {
            CameraPickKind.Off => !_camera.Enabled,
            CameraPickKind.Device => _camera.Enabled && string.Equals(pick.DeviceId, CameraInUse?.Id ?? _camera.DeviceId, StringComparison.OrdinalIgnoreCase),
            CameraPickKind.Automatic => _camera.Enabled && _camera.FrameRate == 0,
            _ => _camera.Enabled && pick.Format == new RecordingCameraFormat(_camera.Width, _camera.Height, _camera.FrameRate)
        };

    private List<RecordingStartMenuRow> CameraRows()
    {
        List<RecordingStartMenuRow> rows =
        [
            new(null, "Camera", null, null, Caption: true),
            new(new CameraPick(CameraPickKind.Off), "No camera")
        ];
        if (_cameras is null)
        {
            rows.Add(new RecordingStartMenuRow(null, "Finding cameras…", null, null, Caption: false));
            return rows;
        }
        if (_cameras.Count == 0)
        {
            rows.Add(new RecordingStartMenuRow(null, "No camera is connected", null, null, Caption: false));
        }
        // Connected cameras are listed even after the "No camera is connected" row; that list is
        // empty in that case, so no device rows follow it.
        rows.AddRange(_cameras.Select(camera => new RecordingStartMenuRow(new CameraPick(CameraPickKind.Device, camera.Id), camera.DisplayName)));
        string? saved = _camera.DeviceId;
        if (saved is not null && !_cameras.Any(camera => string.Equals(camera.Id, saved, StringComparison.OrdinalIgnoreCase)))
        {
            rows.Add(new RecordingStartMenuRow(new CameraPick(CameraPickKind.Device, saved), "Chosen camera", "Not connected"));
        }
        // The size and rate section appears only for an enabled camera that is actually connected.
        if (!_camera.Enabled || CameraInUse is not { } camera2)
        {
            return rows;
        }
        rows.Add(new RecordingStartMenuRow(null, "Size and frame rate", null, null, Caption: true));
        rows.Add(new RecordingStartMenuRow(new CameraPick(CameraPickKind.Automatic), "Automatic", "1080p · 30 fps"));
        // Until the format list arrives, a placeholder row is shown. RefreshCameraFormatsAsync
        // rebuilds the rows once the list is read.
        if (!_cameraFormats.TryGetValue(camera2.Id, out IReadOnlyList<RecordingCameraFormat>? formats))
        {
            rows.Add(new RecordingStartMenuRow(null, "Reading the camera…", null, null, Caption: false));
            return rows;
        }
        rows.AddRange(MenuFormats(formats).Select(format => new RecordingStartMenuRow(new CameraPick(CameraPickKind.Format, Format: format), FormatLabel(format), $"{format.FrameRate} fps")));
        return rows;
    }

    /// <summary>
    /// Drops formats under 480 lines or 15 fps, groups the rest by size, keeps the five largest
    /// sizes by pixel area, and offers up to three distinct rates per size, fastest first. For
    /// example, 1920 × 1080 reported at 60, 30, 30 and 5 fps yields 60 and 30.
    /// </summary>
    private static IEnumerable<RecordingCameraFormat> MenuFormats(IReadOnlyList<RecordingCameraFormat> formats) =>
        formats.Where(format => format.Height >= 480 && format.FrameRate >= 15)
            .GroupBy(format => (format.Width, format.Height))
            .OrderByDescending(group => group.Key.Width * group.Key.Height)
            .Take(5)
            .SelectMany(group => group.Select(format => format.FrameRate).Distinct().OrderByDescending(rate => rate).Take(3)
                .Select(rate => new RecordingCameraFormat(group.Key.Width, group.Key.Height, rate)));

    /// <summary>
    /// 3840 × 2160 becomes "4K" and 1280 × 720 becomes "720p". 1440 × 1080 fails the 16:9 test
    /// (12960 against 17280), so it is shown as "1440 × 1080".
    /// </summary>
    private static string FormatLabel(RecordingCameraFormat format) =>
        format.Height == 2160 && format.Width == 3840
            ? "4K"
            : format.Height is 720 or 1080 or 1440 && format.Width * 9 == format.Height * 16
                ? $"{format.Height}p"
                : $"{format.Width} × {format.Height}";

    private void PickCamera(CameraPick pick)
    {
        switch (pick.Kind)
        {
            case CameraPickKind.Off:
                _camera = _camera with { Enabled = false };
                break;
            case CameraPickKind.Device:
                // Picking the camera already in use only switches it on and keeps its size and
                // rate. Picking another camera resets size and rate to zero, which is the
                // automatic setting.
                _camera = string.Equals(pick.DeviceId, CameraInUse?.Id ?? _camera.DeviceId, StringComparison.OrdinalIgnoreCase)
                    ? _camera with { Enabled = true, DeviceId = pick.DeviceId }
                    : new RecordingWebcamOptions(true, pick.DeviceId, 0, 0, 0);
                break;
            case CameraPickKind.Automatic:
                _camera = _camera with { Enabled = true, Width = 0, Height = 0, FrameRate = 0 };
                break;
            case CameraPickKind.Format:
                _camera = _camera with { Enabled = true, Width = pick.Format.Width, Height = pick.Format.Height, FrameRate = pick.Format.FrameRate };
                break;
        }
        Invalidate();
    }

    private string? CameraDetail()
    {
        if (!_camera.Enabled)
        {
            return null;
        }
        // Null while the cameras are still being enumerated. "Not connected" when they have been
        // enumerated and the saved camera is not among them.
        string? name = CameraInUse?.DisplayName ?? (_cameras is null ? null : "Not connected");
        if (_camera.FrameRate == 0)
        {
            return name;
        }
        // A camera named Cam at 1280 × 720 and 30 fps reads "Cam · 720p · 30 fps". With automatic
        // sizing, only the name is shown.
        string format = $"{FormatLabel(new RecordingCameraFormat(_camera.Width, _camera.Height, _camera.FrameRate))} · {_camera.FrameRate} fps";
        return name is null ? format : name + " · " + format;
    }

    private RecordingStartAudioMenu OpenCameraMenu(Rectangle anchor)
    {
        RecordingStartAudioMenu menu = new(_theme, Surface, Ink, MutedInk, HoverFill, "Camera");
        menu.SetRows(CameraRows(), IsCameraPicked);
        menu.Picked += key =>
        {
            if (key is not CameraPick pick)
            {
                return;
            }
            PickCamera(pick);
            // A device pick keeps the menu open and rebuilds it, so the size section for that
            // camera appears, then starts reading its formats. Every other pick closes the menu.
            if (pick.Kind == CameraPickKind.Device)
            {
                menu.SetRows(CameraRows(), IsCameraPicked);
                UiWorkJournal.ObserveAsync(RefreshCameraFormatsAsync(), "record-bar-camera-formats");
            }
            else
            {
                menu.Close();
            }
        };
        menu.ShowAbove(this, anchor);
        // Enumerates again after the menu is shown, so cameras connected since the bar opened are
        // added to the open menu.
        UiWorkJournal.ObserveAsync(RefreshCamerasAsync(), "record-bar-cameras");
        return menu;
    }
}
