/*
 * Supporting types for the settings window: records whose ToString returns their label for list
 * controls, a collapsible advanced group that paints its own face and guide line, a save result,
 * and a host that runs each settings window on its own STA thread. The host records every open
 * window so that exit code can await each window's flush. Section cards and pages paint glass
 * behind them where it is available, and pages stretch to cover both their parent and their
 * content.
 */
using System.Collections.Concurrent;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm : ModernChromeForm, IMessageFilter
{
    private sealed partial record BrandLookOption(string Id, string Label)
    {
        /// <summary>
        /// Returning the label makes list and combo controls show it instead of the record's
        /// generated text.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    private sealed class SettingsAdvancedGroup(string sectionKey, ModernActionButton toggle, Panel content)
    {
        public string SectionKey { get; } = sectionKey;

        public ModernActionButton Toggle { get; } = toggle;

        public Panel Content { get; } = content;

        /// <summary>
        /// A new host is built on each read, so it carries no state between calls.
        /// </summary>
        public SettingsRowHost Rows => new(Content, RowLeft);

        public int ExpansionDelta { get; set; }

        public SettingsSectionCard? OwnerCard { get; set; }

        public bool Expanded { get; set; }

        public CompositionSprite? Transition { get; set; }

        /// <summary>The group's own face: the glass behind its panel, or the panel colour.</summary>
        public void PaintBackground(Graphics graphics)
        {
            if (!AeroGlass.PaintBehind(Content, graphics))
                graphics.Clear(Content.BackColor);
        }

        /// <summary>
        /// The backdrop of the rows inside the group: its face with a guide line down the left
        /// inset that ties the rows to the Advanced toggle above them.
        /// </summary>
        public void PaintConnectors(Graphics graphics)
        {
            PaintBackground(graphics);
            // Alpha 64 of 255 gives a faint tint of the toggle's text colour.
            using var pen = new Pen(Color.FromArgb(64, Toggle.ForeColor), 1f);
            // The end point is clamped at zero so a panel shorter than RowGap never gets a
            // negative y.
            graphics.DrawLine(pen, DisclosureInset, 0, DisclosureInset, Math.Max(0, Content.Height - RowGap));
        }
    }

    private readonly record struct SettingsRowHost(Control Parent, int OriginX);

    private sealed record RecordingAudioDeviceOption(string DeviceId, string DisplayName)
    {
        public override string ToString()
        {
            return DisplayName;
        }
    }
}

internal readonly record struct SettingsSaveResult(bool Succeeded, string? ErrorMessage)
{
    public static SettingsSaveResult Success { get; } = new(true, null);

    public static SettingsSaveResult Failure(string message)
    {
        // A blank or whitespace message is replaced with a fixed sentence, so a failure always
        // carries text to show.
        return new SettingsSaveResult(false, string.IsNullOrWhiteSpace(message)
            ? "Settings could not be saved."
            : message);
    }
}

internal static class SettingsHost
{
    /// <summary>
    /// Used as a thread-safe set of open windows, since each window lives on its own thread; the
    /// byte value is ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<SettingsForm, byte> Forms = new();

    public static Task FlushForExitAsync()
    {
        // Only the windows open at the time of the call are awaited; with none open, the returned
        // task is already complete.
        return Task.WhenAll(Forms.Keys.Select(static form => form.FlushForExitAsync()));
    }

    public static void Show(AppSettings settings, Func<AppSettings, bool, Task<SettingsSaveResult>> saved, string? initialSection = null)
    {
        // Each call starts a separate thread with its own message loop for one window.
        var thread = new Thread(() =>
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            GaldaVioThemeCatalog.RefreshFontsIfIdle();
            using var form = new SettingsForm(settings, saved, initialSection);
            // The form is registered before Run and removed in finally, so it leaves the set even
            // if Run throws, and before the using disposes it.
            Forms.TryAdd(form, 0);
            try
            {
                Application.Run(form);
            }
            finally
            {
                Forms.TryRemove(form, out _);
            }
        })
        {
            // As a background thread it does not keep the process alive after the main threads
            // end.
            IsBackground = true,
            Name = "GaldaVio Settings"
        };
        // Windows Forms needs a single-threaded apartment, and the state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}

internal sealed record QuickAccessOrbColorOption(string Label, string Hex)
{
    public override string ToString()
    {
        return Label;
    }
}

internal sealed record SettingsChoiceOption<T>(T Value, string Label)
{
    public override string ToString()
    {
        return Label;
    }
}

internal sealed class SettingsDivider : Control
{
    private Color _color;

    public SettingsDivider(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _color = theme.Divider;
        TabStop = false;
        AccessibleRole = AccessibleRole.Separator;
        SetStyle(ControlStyles.Selectable, false);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _color = theme.Divider;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        // The whole control is filled, so its bounds are the line itself.
        eventArgs.Graphics.Clear(_color);
    }
}

internal sealed class SettingsSectionCard : Panel
{
    public SettingsSectionCard(EditorThemePalette theme)
    {
        ApplyTheme(theme);
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        BackColor = theme.Card;
        // Passing true repaints the child controls as well, so they pick up the new colour.
        Invalidate(true);
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        if (!AeroGlass.PaintBehind(this, eventArgs.Graphics))
        {
            eventArgs.Graphics.Clear(BackColor);
        }
    }
}

internal sealed class SettingsSectionPage : Panel
{
    protected override void OnLocationChanged(EventArgs eventArgs)
    {
        base.OnLocationChanged(eventArgs);
        if (AeroGlass.IsActive)
        {
            // Glass is painted from what lies behind, so a move leaves stale pixels in the
            // children unless they repaint.
            Invalidate(true);
        }
    }

    protected override void SetBoundsCore(
        int x, int y, int width, int height, BoundsSpecified specified)
    {
        if (Controls.Count > 0)
        {
            var contentHeight = Controls.Cast<Control>()
                .Max(static control => control.Bottom);
            // The height never drops below the request, the parent's client height or the lowest
            // child's bottom; requested 300, parent 400, child bottom 650 gives 650.
            height = Math.Max(height, Math.Max(Parent?.ClientSize.Height ?? 0, contentHeight));
        }

        base.SetBoundsCore(x, y, width, height, specified);
    }
}
