/*
 * Turns a plain WinForms form into a borderless, themed editor dialog and builds the themed
 * controls placed on it. Apply sets the form's style, adds a title label and a Cancel-result close
 * button, and makes the header draggable by handing clicks to Windows as caption clicks. It also
 * draws a divider under the header and pushes frame attributes to the desktop window manager
 * whenever a handle exists. ShowOverOwner runs the dialog modally, centred on its owner's monitor,
 * and tries hard to bring it to the foreground. The factory methods share the layout constants,
 * and Apply and AddFooter read form.ClientSize, so the caller should size the form before calling
 * them.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal static class EditorDialogChrome
{
    /// <summary>
    /// Given in 96-DPI units; the drag hit test and divider scale it by DeviceDpi / 96, so at 144
    /// DPI the header is 63 pixels.
    /// </summary>
    public const int HeaderHeight = 42;
    /// <summary>
    /// Sending a non-client left-button-down with this caption hit code makes Windows run its own
    /// move loop, which is how this borderless form gets dragged.
    /// </summary>
    private static readonly nint HtCaption = 2;
    /// <summary>
    /// Also used as the title label height and as the footer's right margin.
    /// </summary>
    public const int BodyInset = 24;
    public const int BodyTop = 58;
    public const int CaptionHeight = 20;
    public const int FieldHeight = 34;
    public const int FooterButtonHeight = 32;
    private const uint WmNcLeftButtonDown = 0x00A1;
    private const int SwRestore = 9;
    /// <summary>
    /// No-size, no-move and no-activate together, so the SetWindowPos calls below change only
    /// z-order.
    /// </summary>
    private const uint SwpNoMoveSizeActivate = 0x0001 | 0x0002 | 0x0010;
    private const uint FlashAllUntilForeground = 0x0F;

    /// <summary>
    /// Title width and close position are computed from the current client width; for example, a
    /// 400-pixel client gives a title width of 328 and a close button at x 356. Anchors then keep
    /// both in place when the form is resized later.
    /// </summary>
    public static void Apply(Form form, EditorThemePalette theme, string title)
    {
        form.Text = title;
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition = FormStartPosition.CenterParent;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.BackColor = theme.PanelBottom;
        form.ForeColor = theme.Text;
        // Keeps docked children one pixel in from each edge of the client area.
        form.Padding = new Padding(1);
        form.Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        EditorDialogMotion.Attach(form);
        AeroGlass.Attach(form, () => theme);
        // Runs at Load, after the caller has added its own controls, so children added after Apply
        // are covered too.
        form.Load += (_, _) => AeroGlass.ApplyGlassTree(form);
        var title_label = new ModernTextLabel
        {
            Text = title,
            Left = 16,
            Top = 10,
            Height = BodyInset,
            Width = Math.Max(120, form.ClientSize.Width - 72),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            ForeColor = theme.Text,
            Font = AppTypography.CreateHeading(10f, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        form.Controls.Add(title_label);
        // A Cancel result lets the close button end a modal ShowDialog without any click handler.
        var close = CreateButton(string.Empty, DialogResult.Cancel, theme, accent: false);
        close.Icon = GaldaVioIcon.Close;
        close.AccessibleName = "Close";
        close.Left = Math.Max(0, form.ClientSize.Width - 44);
        close.Top = 5;
        close.Width = FooterButtonHeight;
        close.Height = FooterButtonHeight;
        close.Radius = 8;
        close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        close.TabStop = false;
        form.Controls.Add(close);
        // ReleaseCapture drops the mouse capture the clicked control took on mouse-down, so the
        // synthetic caption click can start the move. Only left clicks on a form with a live
        // handle are forwarded.
        MouseEventHandler dragFromHeader = (_, e) =>
        {
            if (e.Button != MouseButtons.Left || !form.IsHandleCreated)
            {
                return;
            }
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(form.Handle, WmNcLeftButtonDown, HtCaption, nint.Zero);
        };
        title_label.MouseDown += dragFromHeader;
        // The form's own MouseDown only sees clicks on bare background, and only those within the
        // scaled header start a drag. At 120 DPI the header is 52.5, which Math.Round rounds to
        // even, giving 52; Max keeps it at least 1.
        form.MouseDown += (sender, e) =>
        {
            var header = Math.Max(1, (int)Math.Round(HeaderHeight * form.DeviceDpi / 96d));
            if (e.Y <= header)
            {
                dragFromHeader(sender, e);
            }
        };
        // The divider sits one scaled pixel above the header's bottom and is inset 12 scaled
        // pixels at each end. Max keeps its end from falling before its start on very narrow
        // forms, and the pen is never thinner than 1.
        form.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var scale = form.DeviceDpi / 96f;
            var headerHeight = HeaderHeight * scale;
            var lineInset = 12f * scale;
            using var divider = new Pen(theme.Divider, Math.Max(1f, scale));
            e.Graphics.DrawLine(divider, lineInset, headerHeight - scale, Math.Max(lineInset, form.ClientSize.Width - lineInset), headerHeight - scale);
        };
        // Region holds a GDI resource, so the old one is disposed before being cleared.
        form.Region?.Dispose();
        form.Region = null;
        // Reapplies the frame attributes whenever the handle is recreated; the direct call covers
        // a form whose handle already exists and returns early otherwise.
        form.HandleCreated += (_, _) => ApplyWindowFrame(form, theme);
        ApplyWindowFrame(form, theme);
    }

    /// <summary>
    /// When the owner is disposed, has no handle or is hidden, the dialog is shown without an
    /// owner, centred on the screen.
    /// </summary>
    public static DialogResult ShowOverOwner(Form dialog, Form owner)
    {
        if (owner.IsDisposed || !owner.IsHandleCreated || !owner.Visible)
        {
            dialog.StartPosition = FormStartPosition.CenterScreen;
            return dialog.ShowDialog();
        }
        // A minimised owner is restored first, because centring reads the owner's bounds.
        if (NativeMethods.IsIconic(owner.Handle))
        {
            NativeMethods.ShowWindow(owner.Handle, SwRestore);
        }

        // Moving the window to topmost and straight back to not-topmost lifts it to the top of the
        // normal z-order without leaving it topmost or activating it.
        RaiseAboveOtherApps(owner.Handle);

        // Taskbar icons are only worthwhile when this window needs
        // attention outside the owner's application. In the common
        // case keep the modal flow quiet, with no brief taskbar icon.
        dialog.ShowInTaskbar = !ProcessOwnsForeground();
        // Declared outside the try so the local handler can assign it and finally can dispose it;
        // it stays null when the dialog was already fully opaque.
        System.Windows.Forms.Timer? opaqueFallback = null;
        dialog.Shown += OnDialogShown;
        owner.Activated += OnOwnerActivated;
        try
        {
            return dialog.ShowDialog(owner);
        }
        finally
        {
            // Unhooking here keeps a long-lived owner from reactivating a dialog that has closed.
            owner.Activated -= OnOwnerActivated;
            dialog.Shown -= OnDialogShown;
            opaqueFallback?.Dispose();
        }

        // Runs at Shown, when the dialog has its final size, so centring is accurate. It raises
        // the dialog, marks it TopMost, forces it to the foreground and activates it. If the
        // dialog still isn't foreground, the owner's taskbar entry flashes instead.
        void OnDialogShown(object? sender, EventArgs e)
        {
            CenterOver(dialog, owner);
            RaiseAboveOtherApps(dialog.Handle);
            dialog.TopMost = true;
            ForceForeground(dialog.Handle);
            dialog.Activate();
            if (NativeMethods.GetForegroundWindow() != dialog.Handle)
            {
                FlashUntilActive(owner.Handle);
            }

            // If opacity is still below 1 at Shown, a one-shot timer sets it to 1 after
            // UiMotion.Duration(220) plus 500 ms. The tick stops the timer first so it fires only
            // once.
            if (dialog.Opacity >= 1d)
            {
                return;
            }

            opaqueFallback = new System.Windows.Forms.Timer
            {
                Interval = UiMotion.Duration(220) + 500
            };
            opaqueFallback.Tick += (_, _) =>
            {
                opaqueFallback?.Stop();
                if (!dialog.IsDisposed)
                {
                    dialog.Opacity = 1d;
                }
            };
            opaqueFallback.Start();
        }

        // Clicking the owner while the dialog is modal activates the owner. BeginInvoke defers
        // Activate until that activation has finished, so focus returns to the dialog.
        void OnOwnerActivated(object? sender, EventArgs e)
        {
            if (!dialog.IsDisposed && dialog.Visible)
            {
                dialog.BeginInvoke(new Action(dialog.Activate));
            }
        }

        // False when there is no foreground window, when the thread lookup returns 0, or when the
        // foreground window belongs to another process.
        static bool ProcessOwnsForeground()
        {
            var active_window = NativeMethods.GetForegroundWindow();
            return active_window != nint.Zero &&
                NativeMethods.GetWindowThreadProcessId(
                    active_window,
                    out var active_process_id) != 0 &&
                active_process_id == (uint)Environment.ProcessId;
        }

        static void RaiseAboveOtherApps(nint handle)
        {
            NativeMethods.SetWindowPos(
                handle,
                NativeMethods.HWND_TOPMOST,
                0,
                0,
                0,
                0,
                SwpNoMoveSizeActivate);
            NativeMethods.SetWindowPos(
                handle,
                NativeMethods.HWND_NOTOPMOST,
                0,
                0,
                0,
                0,
                SwpNoMoveSizeActivate);
        }

        static void ForceForeground(nint handle)
        {
            // Normal `SetForegroundWindow` succeeds when this process owns
            // the last input or when the learner clicks its taskbar icon.
            // When another process owns the foreground, Windows can
            // reject the request while leaving the editor behind. Attach
            // thread input briefly: this method runs once per dialog and
            // never during timer or paint work.
            var current = NativeMethods.GetForegroundWindow();
            if (current == handle)
            {
                return;
            }

            // Threads are attached only when the foreground thread is known and differs from this
            // one. attached records whether the attach succeeded, so the finally block detaches
            // only after a real attach.
            var current_thread = NativeMethods.GetCurrentThreadId();
            var foreground_thread = current == nint.Zero
                ? 0
                : NativeMethods.GetWindowThreadProcessId(current, out _);
            var attached = foreground_thread != 0 &&
                foreground_thread != current_thread &&
                NativeMethods.AttachThreadInput(
                    current_thread,
                    foreground_thread,
                    fAttach: true);
            try
            {
                NativeMethods.BringWindowToTop(handle);
                NativeMethods.SetForegroundWindow(handle);
            }
            finally
            {
                if (attached)
                {
                    NativeMethods
                        .AttachThreadInput(
                            current_thread,
                            foreground_thread,
                            fAttach: false);
                }
            }
        }

        static void FlashUntilActive(nint handle)
        {
            // FlashWindowEx requires Size to hold the struct's own size. The flags flash both
            // caption and taskbar until the window comes to the foreground.
            var flash = new NativeMethods.FlashWindowInfo
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.FlashWindowInfo>(),
                Window = handle,
                Flags = FlashAllUntilForeground
            };
            NativeMethods.FlashWindowEx(ref flash);
        }

        static void CenterOver(Form dialog, Form owner)
        {
            // `Owner.Bounds` is already in desktop coordinates. Converting
            // it with `PointToScreen` moves the child away from the parent,
            // especially on multi-monitor or scaled desktops.
            var area = Screen.FromHandle(owner.Handle).WorkingArea;
            var bounds = owner.Bounds;
            // For example, an owner at (100, 100) sized 800×600 and a 400×300 dialog give (300,
            // 250). That point is then clamped into the owner monitor's working area. The Max on
            // each upper bound keeps Clamp valid when the dialog is larger than the area, pinning
            // it to the left or top.
            var x = bounds.Left + (bounds.Width - dialog.Width) / 2;
            var y = bounds.Top + (bounds.Height - dialog.Height) / 2;
            dialog.Location = new Point(
                Math.Clamp(
                    x,
                    area.Left,
                    Math.Max(area.Left, area.Right - dialog.Width)),
                Math.Clamp(
                    y,
                    area.Top,
                    Math.Max(area.Top, area.Bottom - dialog.Height)));
        }
    }

    public static ModernDialogButton CreateButton(
        string text,
        DialogResult result,
        EditorThemePalette theme,
        bool accent = false)
    {
        // The accent flag switches fill, text, border, hover, pressed and halo colours together.
        // Non-accent buttons get an empty halo. Height is fixed and width is left to the caller.
        var fill = accent ? theme.Accent : theme.Button;
        return new ModernDialogButton
        {
            Text = text,
            DialogResult = result,
            Height = FooterButtonHeight,
            BackColor = fill,
            ForeColor = accent ? theme.AccentText : theme.Text,
            BorderColor = accent ? theme.AccentHover : theme.Border,
            HoverBackColor = accent ? theme.AccentHover : theme.ButtonHover,
            PressedBackColor = accent ? theme.AccentHover : theme.ButtonActive,
            FocusRingColor = theme.Accent,
            HaloColor = accent ? theme.Accent : Color.Empty,
            Font = AppTypography.CreateCommand(9f, GraphicsUnit.Point)
        };
    }

    /// <summary>
    /// Fixed CaptionHeight and muted text; position and width come from the caller.
    /// </summary>
    public static ModernTextLabel CreateCaption(
        string text,
        int left,
        int top,
        int width,
        EditorThemePalette theme) => new()
        {
            Text = text,
            Left = left,
            Top = top,
            Width = width,
            Height = CaptionHeight,
            ForeColor = theme.MutedText,
            Font = AppTypography.CreateLabel(8.5f, GraphicsUnit.Point),
            TextAlign = ContentAlignment.MiddleLeft
        };

    /// <summary>
    /// Placed 8 pixels right of the field, matching its top and height, so the field must be
    /// positioned first. Later moves of the field do not move the unit.
    /// </summary>
    public static ModernTextLabel CreateUnit(
        string text,
        Control field,
        EditorThemePalette theme) => new()
        {
            Text = text,
            Left = field.Right + 8,
            Top = field.Top,
            Width = 36,
            Height = field.Height,
            ForeColor = theme.MutedText,
            Font = AppTypography.Create(8.5f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
            TextAlign = ContentAlignment.MiddleLeft
        };

    /// <summary>
    /// The toggle's accessible name is copied from its visible text.
    /// </summary>
    public static ModernToggle CreateToggle(
        string text,
        Rectangle bounds,
        EditorThemePalette theme,
        bool value = false) => new()
        {
            Text = text,
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
            Checked = value,
            BackColor = theme.PanelBottom,
            ForeColor = theme.Text,
            TrackOffColor = theme.BorderControl,
            TrackOnColor = theme.AccentFill,
            FocusBorderColor = theme.FocusRing,
            ThumbColor = Color.White,
            Font = AppTypography.CreateLabel(9f, GraphicsUnit.Point),
            AccessibleName = text
        };

    public static ModernChoice CreateChoice(Rectangle bounds, EditorThemePalette theme) => new()
    {
        Left = bounds.Left,
        Top = bounds.Top,
        Width = bounds.Width,
        Height = bounds.Height,
        BackColor = theme.Input,
        ForeColor = theme.Text,
        BorderColor = theme.InputOutline,
        FocusBorderColor = theme.FocusRing,
        SelectionColor = theme.AccentSubtle,
        PopupBackColor = theme.PanelBottom,
        PopupForeColor = theme.Text,
        Font = AppTypography.CreateChoice(9f, GraphicsUnit.Point)
    };

    /// <summary>
    /// Value is assigned after Minimum and Maximum and is clamped: with minimum 1, maximum 10 and
    /// value 25, the box starts at 10. Math.Clamp throws if minimum exceeds maximum.
    /// </summary>
    public static ModernNumberBox CreateNumber(
        Rectangle bounds,
        EditorThemePalette theme,
        decimal minimum,
        decimal maximum,
        decimal value,
        int decimalPlaces = 0) => new()
    {
        Left = bounds.Left,
        Top = bounds.Top,
        Width = bounds.Width,
        Height = bounds.Height,
        Minimum = minimum,
        Maximum = maximum,
        Increment = 1,
        DecimalPlaces = decimalPlaces,
        BackColor = theme.Input,
        ForeColor = theme.Text,
        BorderColor = theme.InputOutline,
        FocusBorderColor = theme.FocusRing,
        Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body),
        Value = Math.Clamp(value, minimum, maximum)
    };

    /// <summary>
    /// With a 400×300 client, footerTop is 300 − 20 − 32 = 248, the primary button starts at x 280,
    /// and Cancel starts at 184 with width 88. Enter maps to the primary button and Esc to Cancel.
    /// No anchors are set, so the client size must already be final.
    /// </summary>
    public static void AddFooter(Form form, EditorThemePalette theme, string primaryText, int primaryWidth = 96)
    {
        ArgumentNullException.ThrowIfNull(form);
        var footerTop = form.ClientSize.Height - CaptionHeight - FooterButtonHeight;
        var cancel = CreateButton("Cancel", DialogResult.Cancel, theme, accent: false);
        var primary = CreateButton(primaryText, DialogResult.OK, theme, accent: true);
        primary.SetBounds(
            form.ClientSize.Width - BodyInset - primaryWidth,
            footerTop,
            primaryWidth,
            FooterButtonHeight);
        cancel.SetBounds(primary.Left - 8 - 88, footerTop, 88, FooterButtonHeight);
        form.Controls.Add(cancel);
        form.Controls.Add(primary);
        form.AcceptButton = primary;
        form.CancelButton = cancel;
    }

    /// <summary>
    /// The editor is docked to fill the frame's padding, and the returned frame is what the caller
    /// adds to the form. Focus switches the frame border between the accent and normal colours, and
    /// multiline editors lose their scroll bars.
    /// </summary>
    public static GlassPanel CreateTextField(
        TextBox editor,
        Rectangle bounds,
        EditorThemePalette theme,
        bool multiline = false)
    {
        var frame = new GlassPanel
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
            Radius = 8,
            IsInputSurface = true,
            SurfaceTop = theme.Input,
            SurfaceBottom = theme.Input,
            BorderColor = theme.Border,
            TextureColor = theme.Input,
            Padding = multiline ? new Padding(9, 8, 9, 8) : new Padding(9, 6, 9, 6),
            Margin = Padding.Empty
        };
        editor.BorderStyle = BorderStyle.None;
        editor.BackColor = theme.Input;
        editor.ForeColor = theme.Text;
        editor.AutoSize = false;
        editor.Dock = DockStyle.Fill;
        editor.Margin = Padding.Empty;
        if (multiline)
        {
            editor.ScrollBars = ScrollBars.None;
        }

        editor.GotFocus += (_, _) =>
        {
            frame.BorderColor = theme.Accent;
            frame.Invalidate();
        };
        editor.LostFocus += (_, _) =>
        {
            frame.BorderColor = theme.Border;
            frame.Invalidate();
        };
        frame.Controls.Add(editor);
        return frame;
    }

    private static GraphicsPath CreatePath(Rectangle rectangle, int radius)
    {
        var path = new GraphicsPath();
        var diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        if (diameter <= 0)
        {
            path.AddRectangle(rectangle);
            return path;
        }

        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Does nothing until a handle exists. Only a missing DLL or entry point is caught, and return
    /// values are ignored.
    /// </summary>
    private static void ApplyWindowFrame(Form form, EditorThemePalette theme)
    {
        if (!form.IsHandleCreated)
        {
            return;
        }
        try
        {
            var rounded = 2;
            NativeMethods.DwmSetWindowAttribute(form.Handle, 33, ref rounded, sizeof(int));
            var border = theme.Border;
            // Packs the colour with red in the low byte, then green, then blue; for example, R 10,
            // G 20, B 30 gives 10 | 20<<8 | 30<<16.
            var borderColor = border.R | (border.G << 8) | (border.B << 16);
            NativeMethods.DwmSetWindowAttribute(
                form.Handle,
                34,
                ref borderColor,
                sizeof(int));
            var bottom = theme.PanelBottom;
            // A value of 1 is passed when the panel colour's brightness is below 0.35, and 0
            // otherwise.
            var dark = bottom.GetBrightness() < 0.35f ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int));
        }
        catch (DllNotFoundException)
        {
            // Windows 7 and other platforms do not use this nonclient hint.
        }
        catch (EntryPointNotFoundException)
        {
            // DwmSetWindowAttribute is optional on older Windows releases.
        }
    }
}
