/*
 * Shows a borderless, topmost modal dialog with two switches, and lets it close with OK only when
 * both are on. Run creates the dialog on the caller's thread if that thread is single-threaded,
 * and otherwise on its own single-threaded thread, which it waits for. Build lays every control
 * out from scratch in pixels scaled by Px from DeviceDpi, stacking each block below the bottom of
 * the one before it. OnLoad runs Build again if the DPI has changed, and the switch states carry
 * over through _termsOn and _automaticOn. SyncAgree ties the agree button and the Enter key to
 * both flags, while the close button, Escape and Quit all close with Cancel.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Linq;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Shown on first run, and again whenever the published terms change.
///
/// Both switches confirm something different, and GaldaVio Pro needs to know each was read.
/// Automatic redaction, text recognition, captions and the rest cannot be relied on to find
/// everything -- small, blurred, low contrast or moving text slips through, and Smart Redact
/// does not look for faces or signatures either.
/// </summary>
internal sealed class TermsDialog : Form
{
    /// <summary>
    /// These sizes are in unscaled units and always go through Px before use; SwitchWidth also sets
    /// the space kept free for the switches on the right.
    /// </summary>
    private const int PageWidth = 640;
    private const int Inset = 24;
    private const int SwitchWidth = 48;
    private const uint WmNcLeftButtonDown = 0x00A1;

    private const string TermsStatement = "I agree to the Terms of Service and Privacy Policy";
    private const string TermsDetail = "The licence for GaldaVio Pro, what you may do with it, and how your data is handled.";
    private const string AutomaticStatement = "I'll check every screenshot and video before I share it";
    private const string AutomaticDetail = "Smart Redact, text recognition, captions and the other automatic features can miss things or get them wrong. Small, blurred, moving or unusual text can slip through, and Smart Redact does not look for faces or signatures. What you share is your responsibility.";

    private readonly EditorThemePalette _theme;
    private readonly bool _changed;
    private ModernToggle _terms = null!;
    private ModernToggle _automatic = null!;
    private ModernDialogButton _agree = null!;
    /// <summary>
    /// The switch states live here and not only in the controls, because Build disposes and
    /// recreates the toggles and reads these flags to restore them.
    /// </summary>
    private bool _termsOn;
    private bool _automaticOn;
    /// <summary>
    /// This is the DPI the current layout was built for; OnLoad compares it with DeviceDpi to
    /// decide whether to rebuild.
    /// </summary>
    private int _builtDpi;
    /// <summary>
    /// These are the controls animated in OnShown; each Build clears the list and fills it again.
    /// </summary>
    private readonly List<Control> _reveal = [];

    /// <summary>
    /// Build runs here before the window handle exists, using whatever DeviceDpi reports at that
    /// point; OnLoad corrects the layout if the window opens at another DPI.
    /// </summary>
    private TermsDialog(EditorThemePalette theme, bool changed)
    {
        _theme = theme;
        _changed = changed;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        TopMost = true;
        DoubleBuffered = true;
        Text = "GaldaVio Pro terms";
        AutoScaleMode = AutoScaleMode.None;
        Build();
    }

    /// <summary>True when the person agreed; false if the dialog was closed or declined.</summary>
    public static bool Run(EditorThemePreference appearance, bool changed)
    {
        // The local function captures this variable, so the other thread's write lands here, and
        // Join makes that write visible before Run returns it.
        var agreed = false;

        void Show()
        {
            // The dialog is disposed as soon as ShowDialog returns, once the result has been read.
            using var dialog = new TermsDialog(EditorThemePalette.Resolve(appearance), changed);
            agreed = dialog.ShowDialog() == DialogResult.OK;
        }

        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            Show();
            return agreed;
        }

        // A dialog needs a single-threaded apartment, so a caller without one gets a thread of its own.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                Show();
            }
            catch (Exception error)
            {
                failure = error;
            }
        })
        {
            // As a background thread it cannot keep the process alive, but Join still blocks the
            // caller until the dialog closes, so Run waits on both paths.
            IsBackground = true,
            Name = "GaldaVio terms dialog"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // An exception cannot cross threads on its own, so it is captured on the dialog thread and
        // rethrown here with the original as the inner exception.
        if (failure is not null)
            throw new InvalidOperationException("The terms dialog failed.", failure);
        return agreed;
    }

    private int Px(int dip) => GaldaVioDesign.Scale(dip, DeviceDpi);

    private void Build()
    {
        _builtDpi = DeviceDpi;
        SuspendLayout();
        // The snapshot is needed because removing from Controls while enumerating it would change
        // the sequence; on a rebuild this also disposes the old controls.
        foreach (var control in Controls.Cast<Control>().ToArray())
        {
            Controls.Remove(control);
            control.Dispose();
        }
        _reveal.Clear();
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        Font = AppTypography.CreateLabel(9f, GraphicsUnit.Point);
        // Title row with Quit on the right, so both the title bar and Escape read as Quit.
        ClientSize = new Size(Px(PageWidth), Px(420));
        BuildChrome();
        // If Px returns its input unchanged, this is 640 - 48 = 592.
        var controlWidth = ClientSize.Width - Px(SwitchWidth);

        var title = new ModernTextLabel
        {
            Text = _changed ? "Our terms have changed." : "Before you start.",
            Bounds = new Rectangle(Px(Inset), Px(56), controlWidth, Px(30)),
            ForeColor = _theme.Text,
            Font = AppTypography.CreateHeading(16f, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(title);

        // The paragraph is measured, so the longer text for changed terms pushes the rows further
        // down.
        var detailText = _changed
            ? "They now say more clearly what Smart Redact and the other automatic features can miss, and cover Record & Replay. Read them, then confirm both below to keep using GaldaVio Pro."
            : "GaldaVio Pro is licensed to you under our Terms of Service. Read them, then confirm both below.";
        var detailFont = AppTypography.CreateLabel(10f, GraphicsUnit.Point);
        var detail = new ModernTextLabel
        {
            Text = detailText,
            Bounds = new Rectangle(Px(Inset), title.Bottom + Px(4),
                controlWidth, TextHeight(detailText, detailFont, controlWidth)),
            ForeColor = _theme.MutedText,
            Font = detailFont,
            TextAlign = ContentAlignment.TopLeft,
            WrapText = true
        };
        Controls.Add(detail);

        // AddRow returns the toggle and writes the bottom of its explanation to bottom, which the
        // next row and then the footer build on.
        _terms = AddRow(detail.Bottom + Px(18), TermsStatement, TermsDetail, _termsOn,
            out var bottom);
        // Each handler copies the new state into its flag before SyncAgree reads both flags.
        _terms.CheckedChanged += (_, _) => { _termsOn = _terms.Checked; SyncAgree(); };

        _automatic = AddRow(bottom + Px(14), AutomaticStatement, AutomaticDetail, _automaticOn,
            out bottom);
        _automatic.CheckedChanged += (_, _) => { _automaticOn = _automatic.Checked; SyncAgree(); };

        // The footer buttons sit at this height; the 54 units added below it cover their 34-unit
        // height and a margin.
        var height = bottom + Px(26);
        ClientSize = new Size(ClientSize.Width, height + Px(54));

        var terms = FooterButton("Read the terms", false);
        terms.Left = Px(Inset);
        terms.Top = height;
        terms.Click += (_, _) => OpenUrl("https://app.example/terms/");

        var privacy = FooterButton("Privacy policy", false);
        privacy.Left = terms.Right + Px(8);
        privacy.Top = height;
        privacy.Click += (_, _) => OpenUrl("https://app.example/privacy/");

        _agree = FooterButton("Agree and continue", true);
        // Agree is aligned to the right inset, and Quit is placed from Agree's left edge, so Agree
        // has to be sized first.
        _agree.Left = ClientSize.Width - Px(Inset) - _agree.Width;
        _agree.Top = height;
        _agree.Click += (_, _) =>
        {
            // This repeats the rule from SyncAgree, so a click can never close the dialog with OK
            // unless both switches are on.
            if (!_termsOn || !_automaticOn) return;
            DialogResult = DialogResult.OK;
            Close();
        };

        var quit = FooterButton("Quit", false);
        // With DialogResult set, clicking Quit closes the modal dialog with Cancel without a click
        // handler.
        quit.DialogResult = DialogResult.Cancel;
        quit.AccessibleName = "Quit GaldaVio Pro";
        quit.Left = _agree.Left - Px(8) - quit.Width;
        quit.Top = height;

        _reveal.AddRange([title, detail]);
        // The rows and footer are picked by position: everything whose top is at or below the
        // paragraph's bottom. The chrome title and close button sit higher and are left out.
        _reveal.AddRange(Controls.Cast<Control>().Where(control => control.Top >= detail.Bottom));

        // Restoring Checked raises no handler, because the handlers are attached only after the
        // toggles are built, so the starting state is set here.
        SyncAgree();
        // During construction there is no handle yet and this returns early; on a rebuild from
        // OnLoad the attributes are applied again.
        ApplyNativeWindowAttributes();
        ResumeLayout(performLayout: true);
    }

    /// <summary>One switch with its statement and its explanation, top to bottom.</summary>
    private ModernToggle AddRow(int top, string statement, string explanation,
        bool on, out int bottom)
    {
        // The text width leaves a further 64 units as a gap between the text and the switch.
        var width = ClientSize.Width - Px(SwitchWidth) - Px(64);
        var heading = new ModernTextLabel
        {
            Text = statement,
            Bounds = new Rectangle(Px(Inset), top, width, Px(26)),
            ForeColor = _theme.Text,
            Font = AppTypography.CreateHeading(10.5f, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand
        };
        Controls.Add(heading);
        var explanationFont = AppTypography.CreateLabel(9.5f, GraphicsUnit.Point);
        var detail = new ModernTextLabel
        {
            Text = explanation,
            Bounds = new Rectangle(Px(Inset), heading.Bottom + Px(2),
                width, TextHeight(explanation, explanationFont, width)),
            ForeColor = _theme.MutedText,
            Font = explanationFont,
            TextAlign = ContentAlignment.TopLeft,
            Cursor = Cursors.Hand,
            WrapText = true
        };
        Controls.Add(detail);

        var toggle = new ModernToggle
        {
            Text = string.Empty,
            AccessibleName = statement,
            AccessibleDescription = explanation,
            Bounds = new Rectangle(ClientSize.Width - Px(Inset) - Px(SwitchWidth),
                top - Px(1), Px(SwitchWidth), Px(28)),
            BackColor = _theme.PanelBottom,
            ForeColor = _theme.Text,
            TrackOffColor = _theme.ButtonActive,
            TrackOnColor = _theme.Accent,
            FocusBorderColor = _theme.Accent,
            Checked = on
        };
        Controls.Add(toggle);

        // Clicking the text flips the toggle, which raises the same CheckedChanged handler as
        // clicking the switch itself.
        heading.Click += (_, _) => toggle.Checked = !toggle.Checked;
        detail.Click += (_, _) => toggle.Checked = !toggle.Checked;
        bottom = detail.Bottom;
        return toggle;
    }

    private ModernDialogButton FooterButton(string text, bool accent)
    {
        var button = EditorDialogChrome.CreateButton(text, DialogResult.None, _theme, accent);
        // Measuring on a bitmap set to the window's DPI matches the text width to this window; the
        // width is the larger of 84 units and the text width plus 36.
        using (var measure = new Bitmap(1, 1))
        {
            measure.SetResolution(DeviceDpi, DeviceDpi);
            using var graphics = Graphics.FromImage(measure);
            button.Width = Math.Max(
                Px(84),
                (int)Math.Ceiling(graphics.MeasureString(text, button.Font).Width) + Px(36));
        }

        button.Height = Px(34);
        Controls.Add(button);
        return button;
    }

    private int TextHeight(string text, Font font, int width)
    {
        using var measure = new Bitmap(1, 1);
        measure.SetResolution(DeviceDpi, DeviceDpi);
        using var graphics = Graphics.FromImage(measure);
        SizeF size = graphics.MeasureString(text, font, width);
        // The height gets an extra 10% plus 2 units so the label's own rendering does not clip the
        // last wrapped line.
        return (int)Math.Ceiling(size.Height * 1.1f) + Px(2);
    }

    private void SyncAgree()
    {
        // Enter reads as agreement, so it must not be there when agreement isn't.
        if (_agree is null) return;
        var both = _termsOn && _automaticOn;
        _agree.Enabled = both;
        // Clearing AcceptButton takes Enter away while the agree button is disabled.
        AcceptButton = both ? _agree : null;
    }

    private void BuildChrome()
    {
        var title = new ModernTextLabel
        {
            Text = "GaldaVio Pro",
            Left = Px(16), Top = Px(10), Height = Px(24),
            Width = ClientSize.Width - Px(72),
            ForeColor = _theme.Text,
            Font = AppTypography.CreateHeading(10f, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleLeft
        };
        title.MouseDown += BeginDrag;
        Controls.Add(title);

        // The button closes with Cancel and is also the CancelButton, so Escape, this button and
        // Quit all end with Run returning false.
        var close = EditorDialogChrome.CreateButton(string.Empty, DialogResult.Cancel, _theme, false);
        close.Icon = GaldaVioIcon.Close;
        close.AccessibleName = "Close and quit GaldaVio Pro";
        close.SetBounds(ClientSize.Width - Px(44), Px(5), Px(32), Px(32));
        close.Radius = 8;
        close.TabStop = false;
        Controls.Add(close);
        CancelButton = close;
    }

    private void BeginDrag(object? sender, MouseEventArgs e)
    {
        // Only a left press starts a drag, and only once there is a handle to send the message to.
        if (e.Button != MouseButtons.Left || !IsHandleCreated) return;
        // The label captured the mouse when it was pressed; that capture is released so the window
        // can take over the drag.
        NativeMethods.ReleaseCapture();
        // 2 is HTCAPTION: the press is handed to the window as a caption drag.
        NativeMethods.SendMessage(Handle, WmNcLeftButtonDown, new IntPtr(2), IntPtr.Zero);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The DWM attributes are applied as soon as a handle exists, and the opening animation is
        // prepared before the first paint.
        ApplyNativeWindowAttributes();
        MotionTransitions.PrepareOpen(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // A springy rise, then the content arrives top-down as the panel settles.
        MotionTransitions.SpringIn(this, new PointF(0f, 36f));
        if (_reveal.Count > 0 && UiMotion.Enabled)
            UiReveal.RiseIn(this, _reveal.ToArray(), 18, 520, 50);
        // Focus goes to the first switch and not to a footer button, so nothing is agreed by
        // pressing Enter straight away.
        _terms?.Focus();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Presses in the top band of the client area also start a drag; the 42 units are scaled by
        // DeviceDpi/96, so at 144 DPI the band is 63 pixels.
        if (e.Y <= 42 * DeviceDpi / 96f) BeginDrag(this, e);
    }

    protected override void OnLoad(EventArgs e)
    {
        // Scale once the actual window DPI is known. AutoScaleMode.None keeps all scaling
        // under this one explicit arithmetic model instead of WinForms' default second scale.
        if (DeviceDpi != _builtDpi)
        {
            // A rebuild changes the window's size, so the window is centred again.
            Build();
            DpiLayout.CenterOnScreen(this);
        }
        base.OnLoad(e);
    }

    private void ApplyNativeWindowAttributes()
    {
        if (!IsHandleCreated) return;
        // On a system without these DWM functions, the missing DLL or entry point is ignored and
        // the window keeps its default frame.
        try
        {
            // 33 is DWMWA_WINDOW_CORNER_PREFERENCE, 2 is DWMWCP_ROUND.
            var rounded = 2;
            NativeMethods.DwmSetWindowAttribute(Handle, 33u,
                ref rounded, sizeof(int));
            // One border for light and dark palettes alike; 34 is DWMWA_BORDER_COLOR.
            var border = _theme.Border;
            // The colour is packed with red in the low byte, then green, then blue; for example
            // R=0x20, G=0x30, B=0x40 gives 0x403020.
            int color = border.R | (border.G << 8) | (border.B << 16);
            NativeMethods.DwmSetWindowAttribute(Handle, 34u,
                ref color, sizeof(int));
            // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE, set for a dark palette.
            int dark = _theme.PanelBottom.GetBrightness() < 0.35f ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(Handle, 20u,
                ref dark, sizeof(int));
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // The returned process is disposed at once, because only the launch matters.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            // No browser registered; the page is one click away regardless.
        }
    }
}
