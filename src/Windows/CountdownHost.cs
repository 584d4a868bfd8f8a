using System.Diagnostics;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Shows the capture countdown: a small topmost dial centred on the display under the pointer,
/// on its own UI thread. The task is true once the count reaches zero, and false when Esc or
/// the cancellation token stops it first.
/// </summary>
internal static class CountdownHost
{
    public static Task<bool> ShowAsync(int seconds, EditorThemePreference themePreference, CancellationToken cancellation)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (cancellation.IsCancellationRequested)
        {
            completion.TrySetResult(false);
            return completion.Task;
        }
        var thread = new Thread(() =>
        {
            try
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                using var form = new CountdownForm(Math.Max(1, seconds), EditorThemePalette.Resolve(themePreference), completion, cancellation);
                Application.Run(form);
            }
            catch (Exception exception)
            {
                UiWorkJournal.Report("countdown", exception);
            }
            finally
            {
                // A window that failed or closed some other way counts as not finished.
                completion.TrySetResult(false);
            }
        })
        { IsBackground = true, Name = "GaldaVio Countdown" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private sealed class CountdownForm : Form
    {
        private const int SizeDip = 168;

        private readonly int _seconds;
        private readonly TaskCompletionSource<bool> _completion;
        private readonly CountdownDial _dial;
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        private readonly CancellationTokenRegistration _cancellation;
        private long _start;

        public CountdownForm(int seconds, EditorThemePalette theme, TaskCompletionSource<bool> completion, CancellationToken cancellation)
        {
            _seconds = seconds;
            _completion = completion;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            StartPosition = FormStartPosition.Manual;
            Text = "GaldaVio Pro countdown";
            BackColor = theme.PanelBottom;
            ForeColor = theme.Text;
            var screen = Screen.FromPoint(Cursor.Position);
            int size = GaldaVioDesign.Scale(SizeDip, DeviceDpi);
            Bounds = new Rectangle(
                screen.Bounds.Left + (screen.Bounds.Width - size) / 2,
                screen.Bounds.Top + (screen.Bounds.Height - size) / 2,
                size,
                size);
            _dial = new CountdownDial(seconds, theme.AccentFill, theme.BorderControl)
            {
                Dock = DockStyle.Fill,
                BackColor = theme.PanelBottom,
                ForeColor = theme.Text,
                Font = AppTypography.CreateDisplay(30f)
            };
            Controls.Add(_dial);
            _timer.Tick += (_, _) => Step();
            _cancellation = cancellation.Register(() =>
            {
                try
                {
                    BeginInvoke(() => Finish(false));
                }
                catch (InvalidOperationException)
                {
                    _completion.TrySetResult(false);
                }
            });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The countdown precedes a capture, so it must never appear in it.
            ScreenCaptureExclusion.TryApply(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _start = Stopwatch.GetTimestamp();
            _dial.Start();
            _timer.Start();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                Finish(false);
                return;
            }
            base.OnKeyDown(e);
        }

        private void Step()
        {
            double elapsed = Stopwatch.GetElapsedTime(_start).TotalSeconds;
            int remaining = (int)Math.Ceiling(_seconds - elapsed);
            if (remaining <= 0)
            {
                Finish(true);
                return;
            }
            _dial.SetRemaining(remaining);
        }

        private void Finish(bool completed)
        {
            _timer.Stop();
            _dial.Stop();
            _completion.TrySetResult(completed);
            if (!IsDisposed) Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cancellation.Dispose();
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
