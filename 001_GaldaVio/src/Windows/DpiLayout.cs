using System.Drawing;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Per-monitor DPI helpers for windows whose layout is written in 96 dpi units (dips): scaling
/// a built form once, pixel and font scale for a control, keeping a window on its monitor's
/// working area, and batching the relayout a WM_DPICHANGED causes.
/// </summary>
internal static class DpiLayout
{
    private const float BaselineDpi = 96f;

    /// <summary>Dips to whole device pixels at the control's current DPI.</summary>
    public static int Px(Control control, int dips) =>
        (int)Math.Round(dips * Scale(control), MidpointRounding.AwayFromZero);

    /// <summary>The factor a size authored at 96 dpi is multiplied by for this control.</summary>
    public static float FontScale(Control control) => Scale(control);

    /// <summary>Gives a child control the same font object as its owner, so both scale together.</summary>
    public static void ShareFont(Control source, Control target)
    {
        if (!ReferenceEquals(target.Font, source.Font))
        {
            target.Font = source.Font;
        }
    }

    /// <summary>The font a control created on behalf of another (a menu, a popup) should start with.</summary>
    public static Font FontForNewControl(Control owner) => owner.Font;

    /// <summary>
    /// Scales a form whose bounds were all set in dips to the DPI it will open at. Runs once,
    /// after every control has been added.
    /// </summary>
    public static void ApplyToBuiltForm(Form form, Form? owner = null)
    {
        // A dialog opens over its owner, so it takes the owner's DPI when it has one.
        float scale = Scale(owner ?? (Control)form);
        if (Math.Abs(scale - 1f) < 0.001f)
        {
            return;
        }

        form.SuspendLayout();
        try
        {
            form.Scale(new SizeF(scale, scale));
        }
        finally
        {
            form.ResumeLayout(true);
        }
    }

    /// <summary>Shrinks and moves the form so the whole window lies on its monitor's working area.</summary>
    public static void ClampToWorkingArea(Form form, Form? owner = null)
    {
        Rectangle area = (owner is { IsDisposed: false } ? Screen.FromControl(owner) : Screen.FromRectangle(form.Bounds)).WorkingArea;
        int width = Math.Min(form.Width, area.Width);
        int height = Math.Min(form.Height, area.Height);
        int left = Math.Clamp(form.Left, area.Left, area.Right - width);
        int top = Math.Clamp(form.Top, area.Top, area.Bottom - height);
        form.Bounds = new Rectangle(left, top, width, height);
    }

    /// <summary>Centres the form on the working area of the monitor it is on.</summary>
    public static void CenterOnScreen(Form form)
    {
        Rectangle area = Screen.FromRectangle(form.Bounds).WorkingArea;
        form.Location = new Point(
            area.Left + Math.Max(0, (area.Width - form.Width) / 2),
            area.Top + Math.Max(0, (area.Height - form.Height) / 2));
    }

    /// <summary>Runs a burst of size changes under one suspended layout pass.</summary>
    public static void RunLayoutBatched(Control control, Action change)
    {
        control.SuspendLayout();
        try
        {
            change();
        }
        finally
        {
            control.ResumeLayout(true);
        }
    }

    private static float Scale(Control control) => Math.Max(1, control.DeviceDpi) / BaselineDpi;

    internal delegate void MessageHandler(ref Message message);

    /// <summary>
    /// Handles WM_DPICHANGED for one window: the system's resize and the control rescaling run
    /// with layout suspended, then the owner's own relayout runs once.
    /// </summary>
    internal sealed class DpiChangeLayoutBatch
    {
        private const int WmDpiChanged = 0x02E0;
        private static readonly HashSet<Control> InProgress = new();
        private readonly Action _relayout;

        public DpiChangeLayoutBatch(Action relayout)
        {
            _relayout = relayout ?? throw new ArgumentNullException(nameof(relayout));
        }

        public static bool IsDpiMessage(int message) => message == WmDpiChanged;

        /// <summary>True while the control's WM_DPICHANGED is being handled.</summary>
        public static bool IsInProgress(Control control) => InProgress.Contains(control);

        /// <summary>Returns true when the message was handled, so the caller's WndProc returns.</summary>
        public bool Handle(Control owner, ref Message message, MessageHandler baseWndProc)
        {
            if (!IsDpiMessage(message.Msg) || !InProgress.Add(owner))
            {
                return false;
            }

            owner.SuspendLayout();
            try
            {
                baseWndProc(ref message);
            }
            finally
            {
                owner.ResumeLayout(false);
                InProgress.Remove(owner);
            }

            if (!owner.IsDisposed)
            {
                RunLayoutBatched(owner, _relayout);
            }

            return true;
        }
    }
}
