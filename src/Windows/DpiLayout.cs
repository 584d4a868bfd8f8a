namespace GaldaVio.Windows;

/// <summary>
/// DPI helpers for forms built in code. Forms lay their controls out in 96-DPI units (DIPs) and
/// call <see cref="ApplyToBuiltForm"/> once every control exists, which scales the whole tree to
/// the form's monitor in one pass.
/// </summary>
internal static class DpiLayout
{
    private const int WmDpiChanged = 0x02E0;
    private const int WmDpiChangedBeforeParent = 0x02E2;
    private const int WmDpiChangedAfterParent = 0x02E3;
    private const int WmSetRedraw = 0x000B;

    /// <summary>The scale of the control's monitor against 96 DPI; 1.5 at 144 DPI.</summary>
    public static float FontScale(Control control) => Math.Max(1, control.DeviceDpi) / 96f;

    /// <summary>A DIP length in the control's device pixels, rounded to the nearest pixel.</summary>
    public static int Px(Control control, int dip) => (int)MathF.Round(dip * FontScale(control));

    /// <summary>
    /// Scales the form's client size, size limits, every control's bounds, padding and margin and
    /// every pixel-unit font from 96 DPI to the form's DPI. Controls the filter picks are left as
    /// they are, with their children. A form at 96 DPI is left unchanged.
    /// </summary>
    public static void ApplyToBuiltForm(Form form, Func<Control, bool>? skip = null)
    {
        ArgumentNullException.ThrowIfNull(form);
        float scale = FontScale(form);
        if (MathF.Abs(scale - 1) < 0.001f) return;
        form.SuspendLayout();
        try
        {
            Size client = form.ClientSize;
            if (form.MinimumSize != Size.Empty) form.MinimumSize = ScaleSize(form.MinimumSize, scale);
            if (form.MaximumSize != Size.Empty) form.MaximumSize = ScaleSize(form.MaximumSize, scale);
            form.Padding = ScalePadding(form.Padding, scale);
            form.Font = ScaleFont(form.Font, scale);
            foreach (Control child in form.Controls) ScaleTree(child, scale, skip);
            form.ClientSize = ScaleSize(client, scale);
        }
        finally
        {
            form.ResumeLayout(true);
        }
    }

    /// <summary>Centres the form on the working area of the screen it is on, or of the owner's screen.</summary>
    public static void CenterOnScreen(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        Screen screen = form.Owner is { } owner ? Screen.FromControl(owner) : Screen.FromPoint(Cursor.Position);
        Rectangle area = screen.WorkingArea;
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(
            area.Left + Math.Max(0, (area.Width - form.Width) / 2),
            area.Top + Math.Max(0, (area.Height - form.Height) / 2));
    }

    /// <summary>
    /// Shrinks the form to the working area of the given screen (or of the screen it is on) and
    /// moves it so that it lies wholly inside.
    /// </summary>
    public static void ClampToWorkingArea(Form form, Screen? screen = null)
    {
        ArgumentNullException.ThrowIfNull(form);
        Rectangle area = (screen ?? Screen.FromRectangle(form.Bounds)).WorkingArea;
        int width = Math.Min(form.Width, area.Width);
        int height = Math.Min(form.Height, area.Height);
        int left = Math.Clamp(form.Left, area.Left, area.Right - width);
        int top = Math.Clamp(form.Top, area.Top, area.Bottom - height);
        form.Bounds = new Rectangle(left, top, width, height);
    }

    /// <summary>Gives the target the very font object of the source, so both scale together.</summary>
    public static void ShareFont(Control source, Control target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        target.Font = source.Font;
    }

    /// <summary>The font a control created after <see cref="ApplyToBuiltForm"/> should use: its owner's, already scaled.</summary>
    public static Font FontForNewControl(Control owner) => owner.Font;

    /// <summary>Runs a relayout with layout suspended, so the control arranges itself once at the end.</summary>
    public static void RunLayoutBatched(Control control, Action layout)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(layout);
        control.SuspendLayout();
        try
        {
            layout();
        }
        finally
        {
            control.ResumeLayout(true);
        }
    }

    private static void ScaleTree(Control control, float scale, Func<Control, bool>? skip)
    {
        if (skip?.Invoke(control) == true) return;
        control.SuspendLayout();
        try
        {
            Rectangle bounds = control.Bounds;
            control.Bounds = new Rectangle(
                (int)MathF.Round(bounds.Left * scale),
                (int)MathF.Round(bounds.Top * scale),
                (int)MathF.Round(bounds.Width * scale),
                (int)MathF.Round(bounds.Height * scale));
            if (control.MinimumSize != Size.Empty) control.MinimumSize = ScaleSize(control.MinimumSize, scale);
            if (control.MaximumSize != Size.Empty) control.MaximumSize = ScaleSize(control.MaximumSize, scale);
            control.Padding = ScalePadding(control.Padding, scale);
            control.Margin = ScalePadding(control.Margin, scale);
            Font scaled = ScaleFont(control.Font, scale);
            if (!ReferenceEquals(scaled, control.Font)) control.Font = scaled;
            foreach (Control child in control.Controls) ScaleTree(child, scale, skip);
        }
        finally
        {
            control.ResumeLayout(false);
        }
    }

    private static Size ScaleSize(Size size, float scale) =>
        new((int)MathF.Round(size.Width * scale), (int)MathF.Round(size.Height * scale));

    private static Padding ScalePadding(Padding padding, float scale) => padding == Padding.Empty
        ? padding
        : new Padding(
            (int)MathF.Round(padding.Left * scale),
            (int)MathF.Round(padding.Top * scale),
            (int)MathF.Round(padding.Right * scale),
            (int)MathF.Round(padding.Bottom * scale));

    /// <summary>Point fonts already follow the DPI; only pixel fonts are scaled.</summary>
    private static Font ScaleFont(Font font, float scale) => font.Unit == GraphicsUnit.Pixel
        ? new Font(font.FontFamily, font.Size * scale, font.Style, GraphicsUnit.Pixel)
        : font;

    /// <summary>
    /// Turns a WM_DPICHANGED into one relayout: redraw is switched off while the base window
    /// procedure applies the suggested bounds and the form's relayout runs, then the window is
    /// repainted once.
    /// </summary>
    internal sealed class DpiChangeLayoutBatch(Action relayout)
    {
        private static readonly HashSet<Control> InProgress = [];

        internal delegate void BaseWindowProcedure(ref Message message);

        public static bool IsDpiMessage(int message) =>
            message is WmDpiChanged or WmDpiChangedBeforeParent or WmDpiChangedAfterParent;

        public static bool IsInProgress(Control control)
        {
            lock (InProgress) return InProgress.Contains(control);
        }

        /// <summary>Returns true when it handled the message; only WM_DPICHANGED is batched.</summary>
        public bool Handle(Form form, ref Message message, BaseWindowProcedure baseWindowProcedure)
        {
            if (message.Msg != WmDpiChanged || !form.IsHandleCreated) return false;
            lock (InProgress) InProgress.Add(form);
            Message redrawOff = Message.Create(form.Handle, WmSetRedraw, IntPtr.Zero, IntPtr.Zero);
            baseWindowProcedure(ref redrawOff);
            form.SuspendLayout();
            try
            {
                baseWindowProcedure(ref message);
                relayout();
            }
            finally
            {
                form.ResumeLayout(true);
                Message redrawOn = Message.Create(form.Handle, WmSetRedraw, new IntPtr(1), IntPtr.Zero);
                baseWindowProcedure(ref redrawOn);
                lock (InProgress) InProgress.Remove(form);
                form.Invalidate(true);
            }
            return true;
        }
    }
}
