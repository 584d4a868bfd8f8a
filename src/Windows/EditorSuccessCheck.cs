using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// The tick in the editor's footer that confirms a finished copy, save or export. Plays as a
/// composition sprite when motion is on; otherwise the control paints the tick itself for the
/// same 720 ms (fade in 200, hold 320, fade out 200).
/// </summary>
internal sealed class EditorSuccessCheck : Control
{
    private const int ShownMilliseconds = 720;
    private TaskCompletionSource? _playing;
    private bool _paintTick;

    public EditorSuccessCheck()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;
        TabStop = false;
        AccessibleRole = AccessibleRole.Animation;
        AccessibleName = "Done";
    }

    /// <summary>Shows the tick once; a call while one is playing joins the running one.</summary>
    public Task PlayAsync()
    {
        // Reads as IsDisposed, or no handle and no form. A control with no handle still plays once
        // it sits on a form; otherwise the call completes at once.
        if (IsDisposed || !IsHandleCreated && FindForm() is null)
        {
            return Task.CompletedTask;
        }

        if (_playing is not null)
        {
            return _playing.Task;
        }

        // Continuations run asynchronously, so awaiters never resume inside Finish or Dispose
        // while the control is still updating.
        var playing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _playing = playing;
        Visible = true;
        // A null sprite means no composition playback, and the control paints the tick itself.
        // Otherwise the sprite calls Finish when it ends.
        var sprite = CompositionSprites.SuccessCheck(this, new RectangleF(PointF.Empty, ClientSize), ForeColor, Finish);
        if (sprite is null)
        {
            _paintTick = true;
            Invalidate();
            var timer = new System.Windows.Forms.Timer { Interval = ShownMilliseconds };
            timer.Tick += (_, _) =>
            {
                timer.Dispose();
                _paintTick = false;
                Finish();
            };
            timer.Start();
        }

        return playing.Task;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!_paintTick)
        {
            return;
        }

        var bounds = ClientRectangle;
        // The mark spans 40% of the shorter side: a 50 by 30 control gives a 12-pixel mark.
        float mark = Math.Min(bounds.Width, bounds.Height) * 0.4f;
        var center = new PointF(bounds.Width / 2f, bounds.Height / 2f);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Stroke width follows DPI and never drops below one pixel: 2 at 96 DPI, 3 at 144.
        using var pen = new Pen(ForeColor, Math.Max(1f, 2f * DeviceDpi / 96f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        e.Graphics.DrawLines(pen,
        [
            new PointF(center.X - mark / 2f, center.Y),
            new PointF(center.X - mark / 8f, center.Y + mark / 3f),
            new PointF(center.X + mark / 2f, center.Y - mark / 3f)
        ]);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _playing?.TrySetResult();
            _playing = null;
        }

        base.Dispose(disposing);
    }

    private void Finish()
    {
        // Cleared before completing, so a later PlayAsync starts a new play instead of joining the
        // finished one.
        var playing = _playing;
        _playing = null;
        if (!IsDisposed)
        {
            Visible = false;
            Invalidate();
        }

        playing?.TrySetResult();
    }
}
