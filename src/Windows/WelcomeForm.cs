using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using GaldaVio.Core;
using Color = System.Drawing.Color;
using Graphics = System.Drawing.Graphics;
using Point = System.Drawing.Point;
using Bitmap = System.Drawing.Bitmap;
using SystemPens = System.Drawing.Pens;
using Pen = System.Drawing.Pen;
using Pens = System.Drawing.Pens;
using Brush = System.Drawing.Brush;
using Brushes = System.Drawing.Brushes;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace GaldaVio.Windows;

/// <summary>A new user's three-step welcome: the look, then the brand, then the capture
/// shortcuts.</summary>
internal sealed class WelcomeForm : Form
{
    private const int Inset = 24;
    private const uint WmSetRedraw = 0x000B;
    private const uint WmNcLeftButtonDown = 0x00A1;
    private const int WmGetDpiScaledSize = 0x02E4;
    private const int HtCaption = 2;

    // Device-independent page sizes.
    private const int ThemePageWidth = 1160;
    private const int ThemePageMaxHeight = 980;
    private const int TrayPageWidth = 720;
    private const int TrayPageHeight = 424;

    // The brand step's page size, and the footer kept below the theme picker.
    private const int BrandPageWidth = 1000;
    private const int FooterHeight = 64;
    private const int BrandPageHeight = 664;

    private enum WelcomeStep { Theme, Brand, Shortcuts }

    private readonly EditorThemePreference _appearance;
    private readonly Action<WelcomeBrandChoice>? _brandChosen;
    private WelcomeStep _page = WelcomeStep.Theme;
    private WelcomeBrandPage? _brand;

    // Where the window stood before it stepped aside for a capture, so it can return there.
    private Point? _asideFrom;

    private readonly IReadOnlyList<(string What, string Keys, string StepId)> _hotkeys;

    private EditorThemePalette _theme;
    private ThemePickerGrid? _picker;
    private Panel? _pickerContent;
    private ModernScrollHost? _pickerHost;
    private WelcomeHero? _hero;
    private WelcomeSuccess? _success;
    private WelcomeHotkeys? _keys;
    private readonly HashSet<string> _doneSteps = new();

    public WelcomeForm(
        string themeId,
        EditorThemePreference appearance,
        IReadOnlyList<(string What, string Keys, string StepId)>? hotkeys = null,
        Action<WelcomeBrandChoice>? brandChosen = null)
    {
        _appearance = appearance;
        _brandChosen = brandChosen;
        Disposed += (_, _) => _brand?.Dispose();
        _hotkeys = hotkeys ?? Array.Empty<(string, string, string)>();
        _theme = EditorThemePalette.Resolve(appearance);
        ChosenThemeId = themeId;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        TopMost = true;
        DoubleBuffered = true;
        Text = "Welcome to GaldaVio Pro";
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(Px(ThemePageWidth), Px(600));
        Build();
    }

    public string ChosenThemeId { get; private set; }
    private int Px(int dip) => GaldaVioDesign.Scale(dip, DeviceDpi);

    /// <summary>Rebuilds the controls without the user seeing the blank form first — the old
    /// white square that flashed between screens.</summary>
    private void Rebuild(Action change)
    {
        // Before the handle exists nothing can paint yet, so the redraw messages are skipped and
        // the rebuild runs directly.
        if (!IsHandleCreated)
        {
            change();
            Build();
            return;
        }
        // WM_SETREDRAW with 0 stops the window repainting while controls are torn down and
        // rebuilt. Without it each removal and addition paints, which shows the blank form between
        // pages.
        NativeMethods.SendMessage(Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
        try
        {
            change();
            Build();
        }
        finally
        {
            // This runs in finally so an exception inside change or Build can never leave the
            // window with redraw switched off. It then forces one full repaint of the form and its
            // children.
            NativeMethods.SendMessage(Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
            Invalidate(true);
            Update();
        }
    }

    private int _builtDpi;
    private Size _laidOutSize;
    private bool _trayPage => _page == WelcomeStep.Shortcuts;

    private void Build()
    {
        // This records the DPI the layout was built at. OnResizeEnd and OnLoad compare it with
        // DeviceDpi to spot a layout that is out of date.
        _builtDpi = DeviceDpi;
        SuspendLayout();
        // Every child is removed except the hero, and except the picker host while the theme page
        // is showing. Those two survive a rebuild so the grid keeps its scroll position and the
        // hero keeps its animation. The list is copied to an array first because Controls changes
        // during the loop.
        foreach (var control in Controls.Cast<Control>().ToArray())
            if (control != _pickerHost || _page != WelcomeStep.Theme)
                if (control != _hero)
                {
                    Controls.Remove(control);
                    // The brand page is taken off the form but not disposed, so the logo and
                    // colours survive Back and forward. The Disposed handler set up in the
                    // constructor disposes it with the form.
                    if (control != _brand) control.Dispose();
                }
        // Off the theme page the host has just been disposed by the loop above. Clearing these
        // fields makes the next theme page build a new picker rather than reuse a dead one.
        if (_page != WelcomeStep.Theme)
        {
            _picker = null;
            _pickerContent = null;
            _pickerHost = null;
        }
        _keys = null;
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        Font = AppTypography.CreateLabel(9f);
        // The tray page height grows with the number of shortcut rows. The theme page sets its own
        // height in LayoutThemePicker, so it is not set here.
        if (_trayPage) ClientSize = new Size(Px(TrayPageWidth), Px(TrayPageHeight + WelcomeHotkeys.PreferredDipHeight(_hotkeys.Count)));
        if (_page == WelcomeStep.Brand) ClientSize = new Size(Px(BrandPageWidth), Px(BrandPageHeight));
        BuildChrome(_page == WelcomeStep.Theme ? "Welcome to GaldaVio Pro" : "GaldaVio Pro");
        BuildHero();

        _revealItems.Clear();
        if (_trayPage) BuildTrayPage();
        else if (_page == WelcomeStep.Brand) BuildBrandPage();
        else BuildThemePage();

        ApplyNativeWindowAttributes();
        ResumeLayout(true);
        // OnResizeEnd compares against this size to tell a real user resize from the size Build
        // set itself.
        _laidOutSize = ClientSize;
    }

    private void BuildChrome(string title)
    {
        var titleLabel = new ModernTextLabel
        {
            Text = title,
            Left = Px(16),
            Top = Px(10),
            Height = Px(Inset),
            Width = ClientSize.Width - Px(72),
            ForeColor = _theme.Text,
            Font = AppTypography.CreateHeading(10f),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
        };
        titleLabel.MouseDown += BeginDrag;
        Controls.Add(titleLabel);

        var step = new ModernTextLabel
        {
            Text = $"{(int)_page + 1} of 3",
            AccessibleName = $"Step {(int)_page + 1} of 3",
            Top = Px(10),
            Height = Px(Inset),
            Width = Px(56),
            Left = ClientSize.Width - Px(52) - Px(56),
            ForeColor = _theme.MutedText,
            Font = AppTypography.CreateLabel(9f),
            TextAlign = System.Drawing.ContentAlignment.MiddleRight,
        };
        step.MouseDown += BeginDrag;
        Controls.Add(step);
        titleLabel.Width = Math.Max(Px(80), step.Left - titleLabel.Left - Px(8));

        var close = EditorDialogChrome.CreateButton(string.Empty, DialogResult.Cancel, _theme);
        close.Icon = GaldaVioIcon.Close;
        close.AccessibleName = "Close";
        close.SetBounds(ClientSize.Width - Px(44), Px(5), Px(32), Px(32));
        close.Radius = 8;
        close.TabStop = false;
        Controls.Add(close);
        CancelButton = close;
    }

    private void BuildHero()
    {
        // The hero is the welcome screen's own; the other steps do not repeat it.
        if (_page != WelcomeStep.Theme)
        {
            if (_hero is not null) { Controls.Remove(_hero); _hero.Dispose(); _hero = null; }
            return;
        }
        if (_hero is null)
        {
            _hero = new WelcomeHero();
            Controls.Add(_hero);
        }
        // The watermark runs to the window's right edge and the bottom of the hero, so it reads as
        // a continuation of the sidebar rather than a patch behind the chooser.
        _hero.SetBounds(Px(12), Px(48), ClientSize.Width - Px(Inset), Px(172));
        _hero.Subtitle = "Beautiful screenshots and screen recordings";
        _hero.SetTheme(ChosenThemeId, _theme.PanelBottom, _theme.Accent);
    }

    private void BuildThemePage()
    {
        var prompt = new ModernTextLabel
        {
            Text = "Pick a look.",
            Left = Px(Inset),
            Top = _hero!.Bottom + Px(16),
            Height = Px(30),
            ForeColor = _theme.Text,
            Font = AppTypography.CreateHeading(16f),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoSize = false,
        };
        using (var g = CreateGraphics())
        {
            prompt.Width = (int)Math.Ceiling(g.MeasureString(prompt.Text, prompt.Font).Width) + Px(6);
        }
        Controls.Add(prompt);
        // Carrying the option through the prompt puts the whole decision in one
        // sentence per line, which reads as a choice rather than a fact. The
        // sentence starts right after the prompt, so the change costs no width.
        var elsewhere = new ModernTextLabel
        {
            Text = "You can change it any time in Settings.",
            Left = prompt.Right + Px(8),
            Top = prompt.Top,
            Width = ClientSize.Width - Px(Inset) - prompt.Right - Px(8),
            Height = prompt.Height,
            ForeColor = _theme.MutedText,
            Font = AppTypography.CreateLabel(10.5f),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        };
        Controls.Add(elsewhere);
        _revealItems.Add(prompt);
        _revealItems.Add(elsewhere);

        var themes = GaldaVioThemeCatalog.Themes;
        if (_picker is null)
        {
            // The host measures the picker when it lays out the scroll range, so no card is
            // clipped by a page that was sized too soon.
            var content = new Panel { Margin = Padding.Empty, Padding = Padding.Empty, BackColor = _theme.PanelBottom };
            var picker = new ThemePickerGrid(themes, _theme) { MaxColumns = 5, InlineGroups = true, Dock = DockStyle.Top };
            content.Controls.Add(picker);
            var host = new ModernScrollHost(content, 1, _theme)
            {
                ContentHeightProvider = () => picker.Height,
                AccessibleName = "Themes",
            };
            _pickerContent = content;
            _picker = picker;
            _pickerHost = host;
            Controls.Add(host);
            // Theme ids are compared without regard to case here and in OnThemePicked. Both must
            // match, or a re-pick of the same theme would rebuild.
            var currentIndex = themes.ToList().FindIndex(item => string.Equals(item.Id, ChosenThemeId, StringComparison.OrdinalIgnoreCase));
            // An unknown or mismatched theme id gives -1, which falls back to the first card.
            picker.SelectedIndex = Math.Max(0, currentIndex);
            picker.SelectedIndexChanged += (_, _) => OnThemePicked();
            // When the grid reflows to a new height, the host re-lays out so the scroll range
            // follows it.
            picker.SizeChanged += (_, _) => _pickerHost?.PerformLayout();
            // The picker lays out again once shown, when fonts and the handle are final.
            Shown += (_, _) => _picker?.PerformLayout();
        }
        else
        {
            _picker.Font = AppTypography.CreateLabel(10f);
            _picker.ApplyTheme(_theme);
            _pickerHost!.ApplyTheme(_theme);
            _pickerHost.BringToFront();
        }
        LayoutThemePicker(prompt.Bottom + Px(12));

        // The picker is never null at this point, because both branches above leave it set.
        var themeName = _picker.SelectedItem?.Name;
        var chooseTheme = EditorDialogChrome.CreateButton(
            themeName is null ? "Continue" : "Continue with " + themeName,
            DialogResult.None, _theme, true);
        int chooseWidth;
        using (var g = CreateGraphics())
            chooseWidth = Math.Max(Px(120),
                (int)Math.Ceiling(g.MeasureString(chooseTheme.Text, chooseTheme.Font).Width) + Px(40));
        chooseTheme.SetBounds(
            ClientSize.Width - Px(Inset) - chooseWidth,
            ClientSize.Height - Px(48), chooseWidth, Px(34));
        chooseTheme.AccessibleName = "Continue with this theme";
        chooseTheme.Click += (_, _) => ShowBrandPage();
        Controls.Add(chooseTheme);
        _revealItems.Add(_pickerHost!);
        _revealItems.Add(chooseTheme);
        AcceptButton = chooseTheme;
    }

    /// <summary>Pins the picker to the page content's width and sizes the window to fit it,
    /// within the screen's working area.</summary>
    private void LayoutThemePicker(int top)
    {
        var host = _pickerHost!;
        var sidePadding = Px(20);
        var width = ClientSize.Width - sidePadding * 2;
        // The content panel runs past the host's own edge so its scroll bar can sit in the
        // gap to the window edge rather than over a card.
        var scrollWidth = Math.Max(8, Px(10));
        // Width is at least 1 so that a very narrow window never gives the panel a zero or
        // negative width.
        _pickerContent!.Width = Math.Max(1, width - scrollWidth);
        _picker!.Width = _pickerContent.Width;
        _picker.PerformLayout();
        var screen = (IsHandleCreated ? Screen.FromHandle(Handle) : Screen.FromPoint(Cursor.Position)).WorkingArea;
        // The height is the picker plus footer, capped first at the page maximum and then by the
        // work area less an inset. At 96 dpi with top 300 and a 900 px picker this gives min(1264,
        // 980, screen - 24).
        var maximum = Math.Min(Math.Min(top + _picker.Height + Px(FooterHeight), Px(ThemePageMaxHeight)), screen.Height - Px(Inset));
        var minimum = top + Px(120) + Px(FooterHeight);
        // The minimum wins over the screen cap, so at least 120 DIPs of grid stay visible even on
        // a very short work area.
        maximum = Math.Max(maximum, minimum);
        ClientSize = new Size(ClientSize.Width, maximum);
        // The host keeps at least 80 DIPs of height whatever the window size works out to.
        host.SetBounds(sidePadding, top, width, Math.Max(Px(80), maximum - top - Px(FooterHeight)));
        host.PerformLayout();
    }

    private void BuildTrayPage()
    {
        // Sized to what the window can actually show, not to what would be tidiest: a taller
        // tutorial would push the footer below the screen on a small display.
        var keysHeight = Px(WelcomeHotkeys.PreferredDipHeight(_hotkeys.Count));
        _success = new WelcomeSuccess
        {
            Hint = TutorialHint(),
            Left = Px(12),
            Top = Px(46),
            Width = ClientSize.Width - Px(Inset),
            Height = ClientSize.Height - Px(114) - keysHeight,
        };
        _success.ApplyTheme(_theme);
        Controls.Add(_success);
        if (_hotkeys.Count > 0)
        {
            _keys = new WelcomeHotkeys
            {
                Rows = _hotkeys,
                Left = Px(96),
                Top = _success.Bottom,
                Width = ClientSize.Width - Px(192),
                Height = keysHeight,
            };
            _keys.ApplyTheme(_theme);
            _keys.SetDone(_doneSteps);
            Controls.Add(_keys);
            _revealItems.Add(_keys);
        }

        var back = EditorDialogChrome.CreateButton("Back", DialogResult.None, _theme);
        back.SetBounds(Px(Inset), ClientSize.Height - Px(48), Px(96), Px(34));
        back.AccessibleName = "Back to your brand";
        back.Click += (_, _) => ShowBrandPage();
        Controls.Add(back);

        var start = EditorDialogChrome.CreateButton("Let's go", DialogResult.OK, _theme, true);
        start.SetBounds(ClientSize.Width - Px(Inset) - Px(120), ClientSize.Height - Px(48), Px(120), Px(34));
        Controls.Add(start);
        AcceptButton = start;
        _revealItems.Add(back);
        _revealItems.Add(start);
    }

    private int PageWidth => _page switch
    {
        WelcomeStep.Brand => BrandPageWidth,
        WelcomeStep.Shortcuts => TrayPageWidth,
        _ => ThemePageWidth,
    };

    /// <summary>The second step: the logo and brand colours.</summary>
    private void BuildBrandPage()
    {
        var prompt = new ModernTextLabel
        {
            Text = "Make it yours.",
            Left = Px(Inset),
            Top = Px(56),
            Height = Px(30),
            ForeColor = _theme.Text,
            Font = AppTypography.CreateHeading(16f),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoSize = false,
        };
        using (var g = CreateGraphics())
        {
            prompt.Width = (int)Math.Ceiling(g.MeasureString(prompt.Text, prompt.Font).Width) + Px(6);
        }
        Controls.Add(prompt);
        var context = new ModernTextLabel
        {
            // Sit after the prompt like the theme page, so the two steps for
            // opting in read as one kind of choice at the same scale.
            Text = "Add your logo and every new screenshot and recording starts in your colours.",
            Left = prompt.Right + Px(8),
            Top = prompt.Top,
            Width = ClientSize.Width - Px(Inset) - prompt.Right - Px(8),
            Height = prompt.Height,
            ForeColor = _theme.MutedText,
            Font = AppTypography.CreateLabel(10.5f),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
        };
        Controls.Add(context);
        _revealItems.Add(prompt);
        _revealItems.Add(context);

        // The page is created once and reused, so returning from the shortcuts step keeps what was
        // picked.
        _brand ??= new WelcomeBrandPage(_theme.Accent);
        _brand.SetBounds(Px(Inset), prompt.Bottom + Px(14), ClientSize.Width - Px(48), Px(500));
        if (!Controls.Contains(_brand)) Controls.Add(_brand);
        _brand.ApplyTheme(_theme);
        _revealItems.Add(_brand);

        var back = EditorDialogChrome.CreateButton("Back", DialogResult.None, _theme);
        back.SetBounds(Px(Inset), ClientSize.Height - Px(48), Px(96), Px(34));
        back.AccessibleName = "Back to themes";
        back.Click += (_, _) => ShowThemePage();
        Controls.Add(back);

        var use = EditorDialogChrome.CreateButton("Use this look", DialogResult.None, _theme, true);
        use.SetBounds(ClientSize.Width - Px(Inset) - Px(140), ClientSize.Height - Px(48), Px(140), Px(34));
        use.AccessibleName = "Use this look for new screenshots and recordings";
        // Nothing to save when every part is left off, so the button is dead until one is on.
        var brand = _brand;
        use.Enabled = brand.AnyPartOn;
        // The handler checks IsDisposed because the brand page outlives the button made on each
        // rebuild. The Disposed hook below unsubscribes it so dead buttons do not pile up as
        // listeners.
        EventHandler anyPart = (_, _) =>
        {
            if (!use.IsDisposed) use.Enabled = brand.AnyPartOn;
        };
        brand.AnyPartOnChanged += anyPart;
        use.Disposed += (_, _) => brand.AnyPartOnChanged -= anyPart;
        use.Click += (_, _) => LeaveBrandPage(brand.Choice);
        Controls.Add(use);

        var skip = EditorDialogChrome.CreateButton("Skip for now", DialogResult.None, _theme);
        skip.SetBounds(use.Left - Px(10) - Px(124), use.Top, Px(124), Px(34));
        skip.AccessibleName = "Skip the brand look";
        skip.Click += (_, _) => LeaveBrandPage(null);
        Controls.Add(skip);

        AcceptButton = use;
        _revealItems.Add(back);
        _revealItems.Add(skip);
        _revealItems.Add(use);
    }

    /// <summary>Hands the brand choice to the shell, then carries on to the last page.</summary>
    private void LeaveBrandPage(WelcomeBrandChoice? choice)
    {
        // A null choice means Skip. A failing callback is reported instead of thrown, so the user
        // still reaches the last step.
        try { _brandChosen?.Invoke(choice!); }
        catch (Exception ex) { UiWorkJournal.Report("welcome-brand", ex); }
        ShowTrayPage();
    }

    private void ShowBrandPage()
    {
        // The centre is captured before the page changes size, so the window grows or shrinks
        // around the same point.
        var center = new Point(Left + Width / 2, Top + Height / 2);
        Rebuild(() =>
        {
            _page = WelcomeStep.Brand;
            ClientSize = new Size(Px(BrandPageWidth), Px(BrandPageHeight));
        });
        Location = new Point(center.X - Width / 2, center.Y - Height / 2);
        RevealContent();
    }

    /// <summary>What the footnote under the tutorial should read. It always names the next
    /// unexplained shortcut, so someone who has done two gets told where the third is rather
    /// than praised -- the praise belongs to the row that is actually done.</summary>
    private string TutorialHint()
    {
        if (_hotkeys.Count == 0) return "Your capture shortcuts are in Settings.";
        // FirstOrDefault on a tuple yields default with a null StepId when every row is done. That
        // is what the check below tests.
        var next = _hotkeys.FirstOrDefault(row => !_doneSteps.Contains(row.StepId));
        if (next.StepId is null)
            return _hotkeys.Count switch
            {
                1 => "That's it. You're ready.",
                2 => "That's both. You're ready.",
                3 => "That's all three. You're ready.",
                4 => "That's all four. You're ready.",
                _ => "That's all of them. You're ready.",
            };
        // This lower-cases the first letter so the description reads mid-sentence. It needs a
        // non-empty What, or What[0] throws.
        var verb = char.ToLowerInvariant(next.What[0]) + next.What[1..];
        return _doneSteps.Count == 0
            ? $"Try it now: press {next.Keys} to {verb}."
            : $"Nice. Now press {next.Keys} to {verb}.";
    }

    /// <summary>Moves the window out of the way of a screen capture, remembering where it was.</summary>
    internal void StepAside()
    {
        // A second call while the window is aside does nothing, so the remembered spot is never
        // overwritten with the off-screen one.
        if (_asideFrom is not null) return;
        _asideFrom = Location;
        // Parked off screen rather than hidden.
        Location = new Point(-32000, -32000);
    }

    /// <summary>Brings the window back where it was left.</summary>
    internal void ReturnFromAside()
    {
        if (_asideFrom is not { } from) return;
        _asideFrom = null;
        Location = from;
        Activate();
    }

    /// <summary>A shortcut's demo finished cleanly and showed what happens. Repeats do nothing,
    /// so trying one twice cannot count as learning two.</summary>
    internal void CompleteStep(string id)
    {
        // This only counts on the shortcuts page. HashSet.Add returns false for a repeat, which
        // ends the call.
        if (!_trayPage || !_doneSteps.Add(id)) return;
        _keys?.MarkDone(id);
        // So the footnote names the shortcut that is left, or says all are done.
        _success?.SetHint(TutorialHint());
    }

    private void ShowThemePage()
    {
        var center = new Point(Left + Width / 2, Top + Height / 2);
        Rebuild(() =>
        {
            _page = WelcomeStep.Theme;
            ClientSize = new Size(Px(ThemePageWidth), ClientSize.Height);
        });
        Location = new Point(center.X - Width / 2, center.Y - Height / 2);
        RevealContent();
    }

    /// <summary>Applies the picked theme without saving it and rebuilds the page in it behind a
    /// cross-fade.</summary>
    private void OnThemePicked()
    {
        var selected = _picker?.SelectedItem;
        // Re-picking the current theme does nothing, which avoids a pointless cross-fade.
        if (selected is null || string.Equals(selected.Id, ChosenThemeId, StringComparison.OrdinalIgnoreCase)) return;
        ChosenThemeId = selected.Id;

        MotionTransitions.Swap(this, () =>
        {
            // The theme is activated without being saved. The chosen id is only exposed through
            // ChosenThemeId.
            GaldaVioThemeCatalog.Activate(selected.Id, GaldaVioThemeCatalog.FontOverride, 0, false);
            _theme = EditorThemePalette.Resolve(_appearance);
            Build();
        }, SwapMotion.CrossFade, 320, 1);
        // Replays the hero's signature so it draws in the new theme.
        _hero?.ReplaySignature();
    }

    private void ShowTrayPage()
    {
        var center = new Point(Left + Width / 2, Top + Height / 2);
        Rebuild(() => _page = WelcomeStep.Shortcuts);
        Location = new Point(center.X - Width / 2, center.Y - Height / 2);
        _success?.Play();
        // Start the walkthrough once the page's own entrance has played.
        if (_keys is { } keys)
            UiAnimation.Run(keys, UiMotion.Enabled ? 1900 : 1, MotionEasing.Linear, _ => { }, () =>
            {
                // The page may be rebuilt before the delay ends, which disposes these rows.
                if (!keys.IsDisposed) keys.StartDemonstration();
            });
        RevealContent();
    }

    protected override void WndProc(ref Message m)
    {
        // Settle the size before Windows draws the resize ghost, so the window resizes once
        // rather than scaling the bitmap of the old page and then scaling the real thing again.
        if (m.Msg == WmGetDpiScaledSize && IsHandleCreated && DeviceDpi > 0)
        {
            // wParam carries the new DPI, and lParam points to a SIZE. Its cx sits at offset 0 and
            // cy at offset 4, written below. Returning 1 tells Windows to use that size instead of
            // scaling the old one linearly.
            var dpi = (int)m.WParam;
            var width = GaldaVioDesign.Scale(PageWidth, dpi);
            var height = _page switch
            {
                WelcomeStep.Brand => GaldaVioDesign.Scale(BrandPageHeight, dpi),
                WelcomeStep.Shortcuts => GaldaVioDesign.Scale(TrayPageHeight + WelcomeHotkeys.PreferredDipHeight(_hotkeys.Count), dpi),
                _ => Math.Min((int)Math.Round((double)ClientSize.Height * dpi / DeviceDpi), GaldaVioDesign.Scale(ThemePageMaxHeight, dpi)),
            };
            Marshal.WriteInt32(m.LParam, 0, width);
            Marshal.WriteInt32(m.LParam, 4, height);
            m.Result = new IntPtr(1);
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        Rebuild(() => ClientSize = new Size(Px(PageWidth), ClientSize.Height));
    }

    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        // This skips a resize that changed nothing since the last Build. It also skips one caught
        // mid DPI change, which OnDpiChanged rebuilds instead.
        if (ClientSize == _laidOutSize || _builtDpi != DeviceDpi) return;
        Rebuild(() => ClientSize = new Size(Px(PageWidth), ClientSize.Height));
        // Keeps the rebuilt window inside the monitor's work area.
        var screen = Screen.FromHandle(Handle).WorkingArea;
        // The Math.Max keeps the upper bound no smaller than the lower one when the window is
        // wider or taller than the work area. Math.Clamp throws if max is less than min.
        Location = new Point(
            Math.Clamp(Left, screen.Left, Math.Max(screen.Left, screen.Right - Width)),
            Math.Clamp(Top, screen.Top, Math.Max(screen.Top, screen.Bottom - Height)));
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var scale = DeviceDpi / 96f;
        // This places the title divider one device pixel above 42 DIPs. OnMouseDown uses the same
        // 42 DIPs as the drag band.
        var y = 42 * scale - scale;
        using var border = new Pen(_theme.Divider, Math.Max(1f, scale));
        e.Graphics.DrawLine(border, 12f * scale, y, ClientSize.Width - 12f * scale, y);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Y <= 42 * DeviceDpi / 96f) BeginDrag(this, e);
    }

    private void BeginDrag(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !IsHandleCreated)
        {
            return;
        }
        // Releasing capture and sending a non-client button-down on the caption hands the drag to
        // Windows. That lets this borderless window move like a captioned one.
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(Handle, WmNcLeftButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
    }

    protected override void OnLoad(EventArgs e)
    {
        // Re-centred after the rebuild so a DPI change does not leave it off centre.
        if (DeviceDpi != _builtDpi)
        {
            Rebuild(() => ClientSize = new Size(Px(PageWidth), ClientSize.Height));
            DpiLayout.CenterOnScreen(this);
        }
        base.OnLoad(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyNativeWindowAttributes();
        MotionTransitions.PrepareOpen(this);
    }

    /// <summary>Rises into place with a spring when first shown, then the hero and the page's
    /// controls play their entrance.</summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        MotionTransitions.SpringIn(this, new System.Drawing.PointF(0f, 36f));
        _hero?.PlayEntrance();
        RevealContent();
    }

    /// <summary>Every control behind a welcome page, handed over together so the page gathers
    /// up as one piece rather than each control moving on its own schedule.</summary>
    private readonly List<Control> _revealItems = new();

    /// <summary>Brings the current page's controls in together, one rising layer at a time.</summary>
    private void RevealContent()
    {
        if (_revealItems.Count == 0 || !UiMotion.Enabled) return;
        UiReveal.RiseIn(this, _revealItems.ToArray(), 18, 520, 90);
    }

    private void ApplyNativeWindowAttributes()
    {
        if (!IsHandleCreated)
        {
            return;
        }

        try
        {
            var rounded = NativeMethods.DWMWCP_ROUND;
            NativeMethods.DwmSetWindowAttribute(Handle, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref rounded, sizeof(int));
            // DWM wants the colour as a COLORREF, with red in the low byte, then green, then blue.
            var border = _theme.Border.R | (_theme.Border.G << 8) | (_theme.Border.B << 16);
            NativeMethods.DwmSetWindowAttribute(Handle, NativeMethods.DWMWA_BORDER_COLOR, ref border, sizeof(int));
            // The caption is dark when the panel's brightness is below 0.35.
            var useDarkCaption = _theme.PanelBottom.GetBrightness() < 0.35f ? 1 : 0;
            NativeMethods.DwmSetWindowAttribute(Handle, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDarkCaption, sizeof(int));
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
