/*
 * Builds owner-drawn tooltips whose size, font and corner radius follow the DPI of the control
 * they are for. It also holds ScreenCaptureExclusion, which sets a window's display affinity to
 * control whether screen capture shows it. Create wires Popup to Measure and Draw to Draw through
 * one shared ToolTipRenderState. That state caches one font per DPI and remembers the last window
 * it rounded, either by DWM attributes or by a window region. ScreenCaptureExclusion tracks window
 * handles in three sets guarded by one lock. It makes the native affinity calls outside that lock,
 * passing 17 when a window should be hidden and 0 when it should not.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal static class GaldaVioToolTip
{
    private const float FontSizePoints = 8.5f;
    private const float MaxTextWidthDip = 420f;
    private const float HorizontalPaddingDip = 7f;
    private const float VerticalPaddingDip = 5f;
    private const float CornerRadiusDip = 6f;
    private const float OverhangSafetyDip = 2f;

    /// <summary>
    /// The palette is read once here only for BackColor and ForeColor; Draw calls the theme
    /// function again on every paint, so the drawn colors follow theme changes.
    /// </summary>
    public static ToolTip Create(Func<EditorThemePalette> theme, int initialDelay = 400, int autoPopDelay = 8000)
    {
        ArgumentNullException.ThrowIfNull(theme);
        EditorThemePalette palette = theme();
        var toolTip = new ToolTip
        {
            InitialDelay = initialDelay,
            ReshowDelay = 100,
            AutoPopDelay = autoPopDelay,
            ShowAlways = true,
            OwnerDraw = true,
            BackColor = palette.PanelBottom,
            ForeColor = palette.Text
        };
        // One state object per tooltip, captured by the Popup, Draw and Disposed handlers alike.
        var state = new ToolTipRenderState();
        toolTip.Popup += (_, eventArgs) =>
        {
            Control? control = eventArgs.AssociatedControl;
            // With no associated control the text is empty, and Measure then sizes the tooltip to
            // padding alone.
            string text = control is null ? string.Empty : toolTip.GetToolTip(control) ?? string.Empty;
            eventArgs.ToolTipSize = Measure(text, ResolveDpi(control), state);
        };
        toolTip.Draw += (_, eventArgs) => Draw(eventArgs, theme(), state);
        // Disposing the tooltip releases every cached font; Draw or Popup calls after that would
        // create new ones.
        toolTip.Disposed += (_, _) => state.ReleaseFonts();
        return toolTip;
    }

    public static void SetDynamicText(ToolTip toolTip, Control control, string text)
    {
        ArgumentNullException.ThrowIfNull(toolTip);
        ArgumentNullException.ThrowIfNull(control);

        // Clearing first means that empty or null text leaves the control with no tooltip.
        toolTip.SetToolTip(control, string.Empty);
        if (!string.IsNullOrEmpty(text))
        {
            toolTip.SetToolTip(control, text);
        }
    }

    /// <summary>
    /// A null control or any DPI below 96 is treated as 96.
    /// </summary>
    private static int ResolveDpi(Control? control)
        => Math.Max(96, control?.DeviceDpi ?? 96);

    /// <summary>
    /// Rounds up, so 7 dip at 144 DPI is 10.5 and becomes 11 pixels.
    /// </summary>
    private static int ScaleDip(float value, int dpi)
        => (int)Math.Ceiling(value * dpi / 96f);

    private static Size Measure(string text, int dpi, ToolTipRenderState state)
    {
        Font font = state.GetFont(dpi);
        // The width cap is 420 dip: 420 pixels at 96 DPI and 630 at 144. Text that is wider wraps
        // onto more lines.
        float maxWidth = MaxTextWidthDip * dpi / 96f;
        using Graphics graphics = Graphics.FromHwnd(nint.Zero);
        // The Graphics is made for the zero window handle, which GDI+ takes as the screen, so text
        // can be measured before any tooltip window exists.
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Near,
            Trimming = StringTrimming.None
        };
        // The height limit of 4096 dip only bounds the layout box; width is limited by maxWidth.
        SizeF measured = graphics.MeasureString(text, font, new SizeF(maxWidth, 4096f * dpi / 96f), format);
        // At 96 DPI the extra size is 7*2 + 2 = 16 pixels across and 5*2 + 2 = 12 down; the
        // overhang allowance is left as slack because Draw insets by the padding alone.
        int horizontal = ScaleDip(HorizontalPaddingDip, dpi) * 2 + ScaleDip(OverhangSafetyDip, dpi);
        int vertical = ScaleDip(VerticalPaddingDip, dpi) * 2 + ScaleDip(OverhangSafetyDip, dpi);
        return new Size(
            (int)Math.Ceiling(Math.Min(maxWidth, measured.Width)) + horizontal,
            (int)Math.Ceiling(measured.Height) + vertical);
    }

    private static void Draw(DrawToolTipEventArgs eventArgs, EditorThemePalette theme, ToolTipRenderState state)
    {
        int dpi = ResolveDpi(eventArgs.AssociatedControl);
        float cornerRadius = CornerRadiusDip * dpi / 96f;
        SmoothGraphics.Prepare(eventArgs.Graphics);
        using var fill = new SolidBrush(theme.PanelBottom);
        // When DWM rounds the corners and draws the border, a plain rectangle fill is enough.
        // Otherwise the path is filled and outlined here, inside any region clip.
        if (state.ApplyRoundedShape(eventArgs.Graphics, eventArgs.Bounds.Size, cornerRadius, theme))
        {
            eventArgs.Graphics.FillRectangle(fill, eventArgs.Bounds);
        }
        else
        {
            using var border = new Pen(theme.Border);
            using GraphicsPath path = CreatePopupPath(eventArgs.Bounds, cornerRadius);
            eventArgs.Graphics.FillPath(fill, path);
            eventArgs.Graphics.DrawPath(border, path);
        }
        // The text box is the bounds minus the padding on each side.
        Rectangle textBounds = Rectangle.Inflate(
            eventArgs.Bounds,
            -ScaleDip(HorizontalPaddingDip, dpi),
            -ScaleDip(VerticalPaddingDip, dpi));
        AppTypography.DrawText(
            eventArgs.Graphics,
            eventArgs.ToolTipText ?? string.Empty,
            state.GetFont(dpi),
            textBounds,
            theme.Text,
            StringAlignment.Near,
            StringAlignment.Near,
            // Measure wraps past the width cap, so text does too; one that fits stays a single line.
            wrap: true,
            ellipsis: false,
            preserveSingleLine: true);
    }

    private static GraphicsPath CreatePopupPath(Rectangle bounds, float cornerRadius)
    {
        // The half-pixel offset and the size reduced by one put the 1-pixel border on pixel
        // centers inside the bounds.
        RectangleF rect = new(0.5f, 0.5f, Math.Max(1f, bounds.Width - 1f), Math.Max(1f, bounds.Height - 1f));
        float diameter = Math.Min(cornerRadius * 2f, Math.Min(rect.Width, rect.Height));
        var path = new GraphicsPath();
        if (diameter <= 1f)
        {
            path.AddRectangle(rect);
            path.CloseFigure();
            return path;
        }

        path.AddArc(rect.Left, rect.Top, diameter, diameter, 180f, 90f);
        path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270f, 90f);
        path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    private sealed class ToolTipRenderState
    {
        private const int DwmwcpRoundSmall = 3;
        /// <summary>
        /// Keyed by DPI, so windows on monitors with different scaling each get a font of the right
        /// pixel size.
        /// </summary>
        private readonly Dictionary<int, Font> _fonts = new();
        /// <summary>
        /// The window and size the region was last applied to, so unchanged repaints skip making a
        /// new region.
        /// </summary>
        private IntPtr _regionWindow;
        private Size _regionSize;
        /// <summary>
        /// The window and border ARGB last set through DWM; when both match, the DWM calls are
        /// skipped.
        /// </summary>
        private IntPtr _dwmWindow;
        private int _dwmBorder;

        /// <summary>
        /// The size is in pixels, points × dpi / 72: 8.5 points at 96 DPI is about 11.33 pixels.
        /// </summary>
        public Font GetFont(int dpi)
        {
            if (!_fonts.TryGetValue(dpi, out Font? font))
            {
                font = AppTypography.Create(FontSizePoints * dpi / 72f, UiFontWeight.Medium, GraphicsUnit.Pixel, UiFontRole.Body);
                _fonts[dpi] = font;
            }
            return font;
        }

        /// <summary>
        /// Returns true only when DWM handles the corners and border, either now or from the cache;
        /// the region branch always returns false so Draw still outlines the shape itself.
        /// </summary>
        public bool ApplyRoundedShape(Graphics graphics, Size size, float cornerRadius, EditorThemePalette theme)
        {
            // The device context is released in finally before any other Graphics use, since GDI+
            // cannot draw while an HDC is checked out.
            IntPtr deviceContext = graphics.GetHdc();
            IntPtr window;
            try
            {
                window = NativeMethods.WindowFromDC(deviceContext);
            }
            finally
            {
                graphics.ReleaseHdc(deviceContext);
            }
            if (window == IntPtr.Zero)
            {
                return false;
            }

            // DWM rounding is tried only on builds 22000 and later. If attribute 33 fails, or on
            // earlier builds, the region branch below takes over.
            if (Environment.OSVersion.Version.Build >= 22000)
            {
                int border = theme.Border.ToArgb();
                if (window == _dwmWindow && border == _dwmBorder)
                {
                    return true;
                }
                int corners = DwmwcpRoundSmall;
                int cornerResult = NativeMethods.DwmSetWindowAttribute(window, 33u, ref corners, sizeof(int));
                if (cornerResult == 0)
                {
                    // DWM takes the border color as a COLORREF, with red in the low byte, then
                    // green, then blue, and no alpha.
                    int colorRef = theme.Border.R | (theme.Border.G << 8) | (theme.Border.B << 16);
                    NativeMethods.DwmSetWindowAttribute(window, 34u, ref colorRef, sizeof(int));
                    _dwmWindow = window;
                    _dwmBorder = border;
                    return true;
                }
            }

            // If the window and size are unchanged, the region already set is still in place.
            if (window == _regionWindow && size == _regionSize)
            {
                return false;
            }

            // The diameter is at least 2, and the region is at least 1×1, so the native call gets
            // a valid shape.
            int diameter = Math.Max(2, (int)Math.Ceiling(cornerRadius * 2f));
            IntPtr region = NativeMethods.CreateRoundRectRgn(0, 0, Math.Max(1, size.Width), Math.Max(1, size.Height), diameter, diameter);
            if (region == IntPtr.Zero)
            {
                return false;
            }
            // After SetWindowRgn succeeds the system owns the region, so the handle is deleted
            // only when the call fails.
            if (NativeMethods.SetWindowRgn(window, region, true) == 0)
            {
                NativeMethods.DeleteObject(region);
                return false;
            }
            _regionWindow = window;
            _regionSize = size;
            return false;
        }

        /// <summary>
        /// The dictionary is cleared after disposal so no disposed font can be returned later.
        /// </summary>
        public void ReleaseFonts()
        {
            foreach (Font font in _fonts.Values)
            {
                font.Dispose();
            }
            _fonts.Clear();
        }
    }
}

/// <summary>
/// Holds which windows were registered, which are always excluded, and which are live glass
/// windows; applies the resulting display affinity to each.
/// </summary>
internal static class ScreenCaptureExclusion
{
    /// <summary>
    /// One lock guards all three sets and the hide flag, so every membership check sees a
    /// consistent view.
    /// </summary>
    private static readonly object ApplicationWindowsSync = new();
    private static readonly HashSet<nint> ApplicationWindows = [];
    private static readonly HashSet<nint> AlwaysExcludedApplicationWindows = [];
    private static readonly HashSet<nint> GlassWindows = [];
    private static bool _hideApplicationWindows;

    /// <summary>
    /// Stores the flag and takes a snapshot of the handles under the lock, then sets affinities
    /// outside it. Always-excluded and glass windows stay hidden even when the flag is false.
    /// </summary>
    public static void ConfigureApplicationWindows(bool hideApplicationWindows)
    {
        nint[] windowHandles;
        lock (ApplicationWindowsSync)
        {
            _hideApplicationWindows = hideApplicationWindows;
            windowHandles = [.. ApplicationWindows];
        }

        foreach (nint windowHandle in windowHandles)
        {
            bool alwaysExcluded;
            lock (ApplicationWindowsSync)
            {
                alwaysExcluded = AlwaysExcludedApplicationWindows.Contains(windowHandle)
                    || GlassWindows.Contains(windowHandle);
            }

            TrySetAffinity(
                windowHandle,
                hideApplicationWindows || alwaysExcluded
                    ? 17u
                    : 0u);
        }
    }

    /// <summary>
    /// Registers the handle, then applies 17 if hiding is on or the handle is always excluded or
    /// glass, and 0 otherwise.
    /// </summary>
    public static void TryApplyApplicationWindow(nint windowHandle)
    {
        if (windowHandle == 0)
        {
            return;
        }

        bool hideApplicationWindows;
        lock (ApplicationWindowsSync)
        {
            ApplicationWindows.Add(windowHandle);
            hideApplicationWindows = _hideApplicationWindows;
        }

        TrySetAffinity(
            windowHandle,
            hideApplicationWindows || IsAlwaysExcludedApplicationWindow(windowHandle)
                ? 17u
                : 0u);
    }

    /// <summary>Marks or unmarks a window as an Aero-glass window; while live it is
    /// excluded from capture.</summary>
    public static void SetGlassWindow(nint windowHandle, bool live)
    {
        if (windowHandle == nint.Zero)
        {
            return;
        }

        bool hideApplicationWindows;
        lock (ApplicationWindowsSync)
        {
            // Returns without touching affinity when the add or remove changes nothing, so
            // duplicate calls make no native calls.
            if (live ? !GlassWindows.Add(windowHandle) : !GlassWindows.Remove(windowHandle))
            {
                return;
            }

            // Unmarking a glass window gives it 0 only if nothing else keeps it hidden.
            hideApplicationWindows = live
                || _hideApplicationWindows
                || AlwaysExcludedApplicationWindows.Contains(windowHandle);
        }

        TrySetAffinity(windowHandle, hideApplicationWindows ? 17u : 0u);
    }

    /// <summary>
    /// Registers the handle in both sets, so later ConfigureApplicationWindows(false) calls still
    /// keep it hidden.
    /// </summary>
    public static void TryApplyAlwaysExcludedApplicationWindow(nint windowHandle)
    {
        if (windowHandle == 0)
        {
            return;
        }

        lock (ApplicationWindowsSync)
        {
            ApplicationWindows.Add(windowHandle);
            AlwaysExcludedApplicationWindows.Add(windowHandle);
        }

        TrySetAffinity(windowHandle, 17u);
    }

    /// <summary>
    /// Only forgets the handle; the window's current affinity is left as it is.
    /// </summary>
    public static void ReleaseApplicationWindow(nint windowHandle)
    {
        if (windowHandle == 0)
        {
            return;
        }

        lock (ApplicationWindowsSync)
        {
            ApplicationWindows.Remove(windowHandle);
            AlwaysExcludedApplicationWindows.Remove(windowHandle);
            GlassWindows.Remove(windowHandle);
        }
    }

    /// <summary>
    /// Applies 17 without registering the handle, so later configuration calls never revisit this
    /// window.
    /// </summary>
    public static void TryApply(nint windowHandle)
    {
        TrySetAffinity(windowHandle, 17u);
    }

    private static bool IsAlwaysExcludedApplicationWindow(nint windowHandle)
    {
        lock (ApplicationWindowsSync)
        {
            return AlwaysExcludedApplicationWindows.Contains(windowHandle)
                || GlassWindows.Contains(windowHandle);
        }
    }

    /// <summary>
    /// No native call is made when the current affinity already matches. A missing DLL or entry
    /// point is ignored, which leaves the affinity as it was, and the result of
    /// SetWindowDisplayAffinity is not checked.
    /// </summary>
    private static void TrySetAffinity(nint windowHandle, uint affinity)
    {
        if (windowHandle == 0)
        {
            return;
        }

        try
        {
            if (NativeMethods.GetWindowDisplayAffinity(windowHandle, out uint currentAffinity)
                && currentAffinity == affinity)
            {
                return;
            }

            NativeMethods.SetWindowDisplayAffinity(windowHandle, affinity);
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }
}
