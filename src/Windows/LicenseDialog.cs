/*
 * Shows a borderless activation window that takes a licence key, checks it with a licence client
 * and, on success, switches to a confirmation page whose button closes the dialog with OK. Run is
 * the entry point: it makes sure the form runs on an STA thread and blocks the caller until the
 * window closes. Each page is rebuilt from scratch by ResetPage, then BuildChrome, then that
 * page's own controls, with every size given in design units and scaled by Px for the current DPI.
 * The _busy flag, shared by activation and store purchase, allows only one request at a time, and
 * after each await the code checks IsDisposed before it touches any control.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The activation overlay — one form, two pages (paste a key · success), drawn in the editor's
/// language with the welcome dialog's hero. A page swap rebuilds the surface.
/// </summary>
internal sealed class LicenseDialog : Form
{
    /// <summary>
    /// The page size is in design units. Px scales it to DeviceDpi in ResetPage because automatic
    /// scaling is turned off.
    /// </summary>
    private const int PageWidth = 720;
    private const int PageHeight = 492;
    private const int Inset = 24;
    /// <summary>
    /// Sent by BeginDrag so that a press on the custom title area moves the window the way a system
    /// caption would.
    /// </summary>
    private const uint WmNcLeftButtonDown = 0x00A1;
    /// <summary>
    /// These DWM attribute ids are passed to DwmSetWindowAttribute in ApplyNativeWindowAttributes.
    /// </summary>
    private const uint DwmwaUseImmersiveDarkMode = 20;
    private const uint DwmwaWindowCornerPreference = 33;
    private const uint DwmwaBorderColor = 34;

    private readonly EditorThemePalette _theme;
    private readonly string _themeId;
    private readonly string? _reason;
    /// <summary>
    /// Holds the last field text, so the key is kept across a DPI rebuild and KeyChanged can
    /// measure how much text a change added.
    /// </summary>
    private string _keyText;
    private WelcomeHero? _hero;
    private TextBox? _key;
    private GlassPanel? _keyFrame;
    private ModernTextLabel? _status;
    private ModernDialogButton? _activate;
    private UiAnimation? _shake;
    /// <summary>
    /// Set while an activation or a purchase is awaiting. It blocks a second request and keeps
    /// Activate disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The DPI the current page was laid out for. OnLoad compares it with DeviceDpi to decide
    /// whether to rebuild.
    /// </summary>
    private int _builtDpi;

    /// <summary>Everything on the current page, for the entrance rise.</summary>
    private readonly List<Control> _reveal = [];

    private LicenseDialog(EditorThemePalette theme, string themeId, string? reason, string? prefillKey)
    {
        _theme = theme;
        _themeId = themeId;
        _reason = reason;
        // Null becomes empty so that the length difference in KeyChanged always has a string to
        // compare against.
        _keyText = prefillKey ?? string.Empty;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        TopMost = true;
        DoubleBuffered = true;
        Text = "Activate GaldaVio Pro";
        // Scaling is done by hand through Px with DeviceDpi, so WinForms must not rescale the
        // controls a second time.
        AutoScaleMode = AutoScaleMode.None;
        BuildKeyPage();
    }

    public StoredLicense? License { get; private set; }

    /// <summary>
    /// Shows the dialog and returns the activated licence, or null if the user closes it.
    /// <paramref name="prefillKey"/> seeds the field only.
    /// </summary>
    public static LicenseDialogResult? Run(EditorThemePreference appearance, string themeId, string? reason, string? prefillKey)
    {
        LicenseDialogResult? result = null;
        // A WinForms modal dialog needs an STA thread. If the caller is already on one, the dialog
        // is shown in place.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            ShowOnCurrentThread(appearance, themeId, reason, prefillKey, ref result);
            return result;
        }

        Exception? failure = null;
        // Otherwise a dedicated STA thread owns the window. Join blocks the caller until the
        // dialog closes, and result is written by that thread before Join returns.
        var owner = new Thread(() =>
        {
            try
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                ShowOnCurrentThread(appearance, themeId, reason, prefillKey, ref result);
            }
            catch (Exception exception)
            {
                // The exception is stored and rethrown on the calling thread wrapped in
                // InvalidOperationException, so a failure is never lost on the background thread.
                failure = exception;
            }
        })
        {
            IsBackground = true,
            Name = "GaldaVio licence dialog"
        };
        owner.SetApartmentState(ApartmentState.STA);
        owner.Start();
        owner.Join();
        if (failure is not null)
        {
            throw new InvalidOperationException("The licence dialog failed.", failure);
        }

        return result;
    }

    private static void ShowOnCurrentThread(
        EditorThemePreference appearance,
        string themeId,
        string? reason,
        string? prefillKey,
        ref LicenseDialogResult? result)
    {
        using var dialog = new LicenseDialog(EditorThemePalette.Resolve(appearance), themeId, reason, prefillKey);
        // Only the success page's Start button carries DialogResult.OK. Closing by the close
        // button or Escape gives Cancel and leaves result null.
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            result = new LicenseDialogResult(dialog.License!);
        }
    }

    /// <summary>
    /// Converts design units to pixels for this window's current DPI. It is re-evaluated on every
    /// page build, so a rebuild after a DPI change gets new sizes.
    /// </summary>
    private int Px(int dip) => GaldaVioDesign.Scale(dip, DeviceDpi);

    /// <summary>Clears the surface and sizes it for the window's current DPI; everything is created in design units.</summary>
    private void ResetPage()
    {
        // Calls SuspendLayout, which the page builders balance with ResumeLayout at their end, so
        // ResetPage must always be followed by a full page build.
        _builtDpi = DeviceDpi;
        SuspendLayout();
        // Controls are copied to an array first because the collection changes as each control is
        // removed. Each one is disposed, so nothing from the old page survives.
        foreach (var control in Controls.Cast<Control>().ToArray())
        {
            Controls.Remove(control);
            control.Dispose();
        }

        _reveal.Clear();
        // The fields are cleared so that handlers such as KeyChanged, SyncActivate and ShowError
        // find null and do nothing on a page that lacks these controls.
        _hero = null;
        _key = null;
        _keyFrame = null;
        _status = null;
        _activate = null;

        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        Font = AppTypography.CreateLabel(9F);
        ClientSize = new Size(Px(PageWidth), Px(PageHeight));
    }

    private void BuildKeyPage()
    {
        ResetPage();
        BuildChrome();

        _hero = new WelcomeHero
        {
            Bounds = new Rectangle(Px(12), Px(48), ClientSize.Width - Px(Inset), Px(172)),
            Subtitle = "Beautiful screenshots and screen recordings"
        };
        _hero.SetTheme(_themeId, _theme.PanelBottom, _theme.Accent);
        Controls.Add(_hero);

        // The content is inset by Inset on both sides, which is 48 design units in total.
        var contentWidth = ClientSize.Width - Px(48);
        var intro = new ModernTextLabel
        {
            Text = _reason is null ? "Activate your copy." : "Let's get you back in.",
            Bounds = new Rectangle(Px(Inset), _hero.Bottom + Px(18), contentWidth, Px(30)),
            ForeColor = _theme.Text,
            Font = AppTypography.CreateHeading(16F),
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(intro);

        var explain = new ModernTextLabel
        {
            Text = _reason
                ?? "Paste the licence key from your email or your account. One key works on up to 3 PCs.",
            Bounds = new Rectangle(Px(Inset), intro.Bottom + Px(2), contentWidth, Px(_reason is null ? 22 : 40)),
            ForeColor = _theme.MutedText,
            Font = AppTypography.CreateLabel(10F),
            TextAlign = ContentAlignment.TopLeft
        };
        Controls.Add(explain);

        _key = new TextBox
        {
            Font = AppTypography.CreateHeading(14F),
            PlaceholderText = "SAP-XXXX-XXXX-XXXX",
            AccessibleName = "Licence key",
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 64,
            Text = _keyText
        };
        _key.TextChanged += KeyChanged;
        _keyFrame = EditorDialogChrome.CreateTextField(
            _key,
            new Rectangle(Px(Inset), explain.Bottom + Px(12), contentWidth, Px(46)),
            _theme,
            multiline: false);
        _keyFrame.Padding = new Padding(Px(14), Px(11), Px(14), Px(8));
        Controls.Add(_keyFrame);

        _status = new ModernTextLabel
        {
            Bounds = new Rectangle(Px(Inset), _keyFrame.Bottom + Px(6), contentWidth, Px(36)),
            ForeColor = _theme.MutedText,
            Font = AppTypography.CreateLabel(9F),
            TextAlign = ContentAlignment.TopLeft,
            AccessibleRole = AccessibleRole.Alert
        };
        Controls.Add(_status);

        var footerY = ClientSize.Height - Px(48);
        // On the packaged channel buying happens in the store; elsewhere the website is opened.
        var onStore = PackagedApp.IsPackaged;
        var buy = EditorDialogChrome.CreateButton(
            onStore ? "Buy in the Microsoft Store" : "Buy a licence", DialogResult.None, _theme);
        // The store button is wider (214 against 128) for its longer label. Find my key is placed
        // 8 units to its right.
        buy.SetBounds(Px(Inset), footerY, Px(onStore ? 214 : 128), Px(34));
        if (onStore)
        {
            buy.Click += async (_, _) => await BuyInStoreAsync();
        }
        else
        {
            buy.Click += (_, _) => OpenUrl("https://galdavio.example/pricing/");
        }
        Controls.Add(buy);

        var find = EditorDialogChrome.CreateButton("Find my key", DialogResult.None, _theme);
        find.SetBounds(buy.Right + Px(8), footerY, Px(120), Px(34));
        find.Click += (_, _) => OpenUrl("https://polar.sh/tellarex/portal");
        Controls.Add(find);

        _activate = EditorDialogChrome.CreateButton("Activate", DialogResult.None, _theme, accent: true);
        // The Activate button is right-aligned: its left edge is the client width minus the inset
        // and its own 140-unit width.
        _activate.SetBounds(ClientSize.Width - Px(Inset) - Px(140), footerY, Px(140), Px(34));
        _activate.Click += async (_, _) => await ActivateAsync();
        Controls.Add(_activate);
        AcceptButton = _activate;

        // Built reveal-hidden, dropped together once the window is shown.
        _reveal.AddRange([intro, explain, _keyFrame, _status, buy, find, _activate]);
        SyncActivate();
        // During the constructor there is no handle yet, so this returns at once and
        // OnHandleCreated applies the attributes later. On later rebuilds it applies them right
        // away.
        ApplyNativeWindowAttributes();
        ResumeLayout(performLayout: true);
    }

    /// <summary>Store purchase: the system dialog paints over this window, which stays up underneath.</summary>
    private async Task BuyInStoreAsync()
    {
        if (_busy || _status is null)
        {
            return;
        }

        // The purchase takes the same busy flag as activation, so the Activate button is disabled
        // and a paste cannot start activation while the purchase is open.
        _busy = true;
        SyncActivate();
        _status.ForeColor = _theme.MutedText;
        _status.Text = string.Empty;
        StoreLicenseState? purchased;
        try
        {
            // The window handle is passed so that the system purchase UI is tied to this window.
            purchased = await StoreLicense.PurchaseAsync(Handle);
        }
        finally
        {
            // Busy is cleared in finally, so an exception from the purchase does not leave
            // Activate disabled for good.
            _busy = false;
        }

        // The window may have been closed while the purchase was awaited. Nothing on a disposed
        // form is touched.
        if (IsDisposed)
        {
            return;
        }

        SyncActivate();
        if (purchased is null)
        {
            _status.Text = "The purchase didn't go through.";
            return;
        }

        // This page is built without setting License.
        BuildSuccessPage("Your purchase is active.", "Thanks for buying GaldaVio Pro.");
    }

    private void BuildSuccessPage(StoredLicense license) => BuildSuccessPage(
        license.IsOneTime
            ? "Your One-time licence is active."
            : "Your Monthly licence is active.",
        "The same key works on up to 3 PCs. Manage them in your account.");

    private void BuildSuccessPage(string hint, string body)
    {
        ResetPage();
        BuildChrome();

        var success = new WelcomeSuccess
        {
            Title = "You're all set!",
            Hint = hint,
            Body = body,
            Bounds = new Rectangle(Px(12), Px(46), ClientSize.Width - Px(Inset), ClientSize.Height - Px(130))
        };
        success.ApplyTheme(_theme);
        Controls.Add(success);

        var start = EditorDialogChrome.CreateButton("Start GaldaVio Pro", DialogResult.OK, _theme, accent: true);
        // The Start button is centred horizontally and placed 64 units above the bottom edge.
        start.SetBounds((ClientSize.Width - Px(200)) / 2, ClientSize.Height - Px(64), Px(200), Px(40));
        Controls.Add(start);
        AcceptButton = start;

        ApplyNativeWindowAttributes();
        ResumeLayout(performLayout: true);
        success.Play();
        if (UiMotion.Enabled)
        {
            // The rise-in is skipped when motion is turned off. The button is then just shown in
            // place.
            UiReveal.RiseIn(this, [start], 14, 420, 0);
        }

        start.Focus();
    }

    private void BuildChrome()
    {
        var titleBar = new ModernTextLabel
        {
            Text = "GaldaVio Pro",
            Left = Px(16),
            Top = Px(10),
            Height = Px(Inset),
            Width = ClientSize.Width - Px(72),
            ForeColor = _theme.Text,
            Font = AppTypography.CreateHeading(10F),
            TextAlign = ContentAlignment.MiddleLeft
        };
        titleBar.MouseDown += BeginDrag;
        Controls.Add(titleBar);

        // A cancel button is the CancelButton, so Escape closes the dialog the same way as a
        // click.
        var close = EditorDialogChrome.CreateButton(string.Empty, DialogResult.Cancel, _theme);
        close.Icon = GaldaVioIcon.Close;
        close.AccessibleName = "Close and quit GaldaVio Pro";
        close.SetBounds(ClientSize.Width - Px(44), Px(5), Px(32), Px(32));
        close.Radius = 8;
        close.TabStop = false;
        Controls.Add(close);
        CancelButton = close;
    }

    private void KeyChanged(object? sender, EventArgs e)
    {
        if (_key is null)
        {
            return;
        }

        var previous = _keyText;
        _keyText = _key.Text;
        // A red error border is reset as soon as the user edits, to the accent colour when focused
        // or the plain border otherwise.
        if (_keyFrame is not null && _keyFrame.BorderColor == _theme.DangerColor)
        {
            _keyFrame.BorderColor = _key.Focused ? _theme.Accent : _theme.Border;
            _keyFrame.Invalidate();
        }

        if (_status is not null)
        {
            _status.Text = string.Empty;
        }

        SyncActivate();

        // A complete key arriving in one go (a paste) is checked right away.
        var normalised = Licensing.NormalizeKey(_keyText);
        // A paste is recognised by the normalised key starting with "SAP-" and being at least 16
        // characters long, and by the raw text having grown by 12 or more characters in one
        // change. For example, pasting an 18-character key into an empty field adds 18 and
        // triggers activation, while typing adds 1 per change and never does.
        var arrived = normalised.StartsWith("SAP-", StringComparison.Ordinal)
            && normalised.Length >= 16
            && _keyText.Length - previous.Length >= 12;
        if (!_busy && arrived)
        {
            // BeginInvoke queues activation on the message loop, so it starts after this
            // TextChanged handler has returned rather than inside it.
            BeginInvoke(new Action(async () => await ActivateAsync()));
        }
    }

    private void SyncActivate()
    {
        if (_activate is not null && _key is not null)
        {
            // Activate is enabled only when nothing is in flight and the normalised key is not
            // empty.
            _activate.Enabled = !_busy && Licensing.NormalizeKey(_key.Text).Length > 0;
        }
    }

    private async Task ActivateAsync()
    {
        // The same checks as SyncActivate are repeated here, because a queued paste activation or
        // an Enter press can arrive after the state has changed.
        if (_busy || _key is null || Licensing.NormalizeKey(_key.Text).Length == 0)
        {
            return;
        }

        _busy = true;
        // The field is made read-only during the request so the key being checked cannot be
        // edited. Every path that does not succeed turns it back on further down.
        _key.ReadOnly = true;
        _activate!.Text = "Activating…";
        _status!.ForeColor = _theme.MutedText;
        _status.Text = "Checking your key with Polar…";
        SyncActivate();
        LicenseCheck outcome;
        try
        {
            using var client = new PolarLicenseClient();
            outcome = await client.ActivateAsync(_key.Text, CancellationToken.None);
        }
        finally
        {
            _busy = false;
        }

        // After the network await the window may already be closed. Returning here skips every
        // control update.
        if (IsDisposed)
        {
            return;
        }

        // Activation says nothing about version coverage, so the build is checked here too.
        if (outcome is { Outcome: LicenseCheckOutcome.Valid, License: { } license })
        {
            // A valid licence can still be refused: a licence that does not cover this build's
            // date is turned into an error message by copying the outcome with with.
            if (license.CoversBuild(Licensing.BuildDate))
            {
                License = license;
                // The accepted animation is awaited before the page is swapped, and the window is
                // checked again because it can close during the animation.
                await PlayAcceptedAsync();
                if (!IsDisposed)
                {
                    BuildSuccessPage(license);
                }

                return;
            }

            outcome = outcome with
            {
                Message = $"Your One-time licence includes updates released until {license.UpdatesUntil:d MMMM yyyy}, and this version is newer. Reinstall an earlier version from your account, or use a Monthly key."
            };
        }

        // Reached for every non-success outcome, including a valid but out-of-date licence. It
        // unlocks the field and shows the message.
        _key.ReadOnly = false;
        _activate.Text = "Activate";
        SyncActivate();
        ShowError(outcome.Message);
    }

    private async Task PlayAcceptedAsync()
    {
        if (_keyFrame is null || _status is null || _key is null || _activate is null)
        {
            return;
        }

        var success = _theme.SuccessColor;
        _activate.Text = "Activated";
        _status.Text = "Key accepted.";
        // Without motion, the success colour is applied at once and a short pause stands in for
        // the animation before the page changes.
        if (!UiMotion.Enabled)
        {
            _keyFrame.BorderColor = success;
            _status.ForeColor = success;
            _keyFrame.Invalidate();
            await Task.Delay(350);
            return;
        }

        // Controls are copied into locals so the animation callback keeps working with these exact
        // instances.
        var frame = _keyFrame;
        var status = _status;
        var key = _key;
        var fromBorder = frame.BorderColor;
        var neutralInput = _theme.Input;
        var done = new TaskCompletionSource();
        UiAnimation.Run(this, 420, MotionEasing.Emphasized, value =>
        {
            frame.BorderColor = UiMotion.Blend(fromBorder, success, value);
            // The swell is sin(value·π)·0.18. It starts at 0, peaks at 0.18 when value is 0.5, and
            // returns to 0 at the end, so the field's surface flashes toward the success colour
            // and settles back on the neutral input colour.
            var swell = MathF.Sin(value * MathF.PI) * 0.18F;
            frame.SurfaceTop = frame.SurfaceBottom = key.BackColor = UiMotion.Blend(neutralInput, success, swell);
            frame.Invalidate();
            status.ForeColor = UiMotion.Blend(_theme.PanelBottom, success, value);
            key.ForeColor = UiMotion.Blend(_theme.Text, success, value * 0.85F);
        }, () => done.TrySetResult());
        await done.Task;
        await Task.Delay(380);
    }

    private void ShowError(string message)
    {
        if (_status is null || _keyFrame is null || _key is null)
        {
            return;
        }

        _status.ForeColor = _theme.DangerColor;
        _status.Text = message;
        _keyFrame.BorderColor = _theme.DangerColor;
        _keyFrame.Invalidate();
        _key.Focus();
        _key.SelectAll();
        if (UiMotion.Enabled)
        {
            var frameForPulse = _keyFrame;
            var neutralInput = _theme.Input;
            var danger = _theme.DangerColor;
            var status = _status;
            var keyBox = _key;
            UiAnimation.Run(this, 520, MotionEasing.Emphasized, value =>
            {
                // Danger washes in and settles on a lighter surface — present without shouting.
                var wash = UiMotion.Blend(danger, neutralInput, 0.72F + 0.28F * value);
                frameForPulse.SurfaceTop = frameForPulse.SurfaceBottom = keyBox.BackColor = wash;
                frameForPulse.Invalidate();
                status.ForeColor = UiMotion.Blend(_theme.PanelBottom, danger, value);
            }, () =>
            {
                if (frameForPulse.IsDisposed)
                {
                    return;
                }

                // The completion callback sets the neutral colour explicitly and skips a frame
                // that was disposed, for example by a page rebuild during the pulse.
                frameForPulse.SurfaceTop = frameForPulse.SurfaceBottom = keyBox.BackColor = neutralInput;
                frameForPulse.Invalidate();
            });
        }

        // The shake moves the control, so it has its own switch apart from the colour pulse above.
        if (!UiMotion.MovementEnabled)
        {
            return;
        }

        // Any running shake is cancelled first so two animations never fight over Left. home
        // matches the frame's original left edge, Inset.
        _shake?.Cancel();
        var frame = _keyFrame;
        var home = Px(Inset);
        var amplitude = Px(9);
        _shake = UiAnimation.Run(this, 460, MotionEasing.Linear, value =>
        {
            // sin(value·6π) makes three full swings, and (1 − value) shrinks them linearly to
            // zero. For example, at value 1/12 the offset is round(amplitude · 11/12), which is 8
            // when the amplitude is 9.
            frame.Left = home + (int)Math.Round(Math.Sin(value * Math.PI * 6) * (1 - value) * amplitude);
        }, () =>
        {
            if (!frame.IsDisposed)
            {
                frame.Left = home;
            }
        });
    }

    private void BeginDrag(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !IsHandleCreated)
        {
            return;
        }

        // Mouse capture is released so the system can take the drag. Sending WM_NCLBUTTONDOWN with
        // HTCAPTION (2) starts the native move loop.
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(Handle, WmNcLeftButtonDown, new IntPtr(2), IntPtr.Zero);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A press in the top 42 design units of the form also drags the window. The threshold
        // scales with DPI, so at 144 DPI it is 63 pixels.
        if (e.Y <= 42 * DeviceDpi / 96F)
        {
            BeginDrag(this, e);
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        // Per-monitor-v2: the window can receive its monitor's scale during creation, before its
        // first paint. Rebuild there if the scale moved.
        if (DeviceDpi != _builtDpi && License is null)
        {
            BuildKeyPage();
            DpiLayout.CenterOnScreen(this);
        }

        base.OnLoad(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyNativeWindowAttributes();
        // Runs once the handle exists, so the window attributes and the opening transition apply
        // to the real window.
        MotionTransitions.PrepareOpen(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        MotionTransitions.SpringIn(this, new PointF(0F, 36F));
        _hero?.PlayEntrance();
        if (_reveal.Count > 0 && UiMotion.Enabled)
        {
            UiReveal.RiseIn(this, [.. _reveal], 18, 520, 70);
        }

        _key?.Focus();
        if (_key is not null)
        {
            // The caret goes to the end of a prefilled key rather than selecting it.
            _key.SelectionStart = _key.TextLength;
        }
    }

    private void ApplyNativeWindowAttributes()
    {
        if (!IsHandleCreated)
        {
            return;
        }

        // Rounded corners, a border in the theme's colour, and dark system chrome on dark themes.
        try
        {
            var corner = 2;
            NativeMethods.DwmSetWindowAttribute(Handle, DwmwaWindowCornerPreference, ref corner, Marshal.SizeOf<int>());
            // DWM expects a COLORREF laid out as 0x00BBGGRR. For example, R=0x10, G=0x20 and
            // B=0x30 give 0x302010.
            var border = _theme.Border.R | (_theme.Border.G << 8) | (_theme.Border.B << 16);
            NativeMethods.DwmSetWindowAttribute(Handle, DwmwaBorderColor, ref border, Marshal.SizeOf<int>());
            // Dark system chrome is requested when the panel colour's brightness is below 0.35.
            var systemButtons = _theme.PanelBottom.GetBrightness() < 0.35F ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(Handle, DwmwaUseImmersiveDarkMode, ref systemButtons, Marshal.SizeOf<int>());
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
            // UseShellExecute makes the shell open the URL with the default handler. A start
            // failure is swallowed and the dialog stays as it is.
            using var started = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }
}

/// <summary>
/// Wraps the licence that Run returns after the dialog has closed with OK.
/// </summary>
internal readonly record struct LicenseDialogResult(StoredLicense License);
