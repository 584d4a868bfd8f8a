/*
 * Shows the newest saved captures in a small owner-drawn list and lets the user copy one to the
 * clipboard (Enter or double-click) or open it in the annotation editor (E). Once the form is
 * shown, LoadItems reads history on a worker thread and fills two parallel arrays of items and
 * file paths. LoadThumbnails then decodes previews in parallel and posts each one back to the UI
 * thread, where it fades in. One shared cancellation source stops all background work when the
 * form is disposed, and a busy flag lets only one copy or edit run at a time.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed class RecentCapturesForm : ModernChromeForm
{
    /// <summary>
    /// Only the newest 20 captures by capture time are loaded. The thumbnail fan-out is sized to
    /// this count.
    /// </summary>
    private const int MaximumItems = 20;
    private readonly AppPaths _paths;
    private readonly AppSettings _settings;
    private readonly EditorThemePalette _theme;
    private readonly ListBox _list;
    private readonly ModernTextLabel _status;
    private readonly Font _smallFont;
    /// <summary>
    /// The whole array is replaced once per load. Drawing and the key handlers read it by list
    /// index, not from the ListBox's own items.
    /// </summary>
    private CaptureHistoryItem[] _items = [];
    private string[] _itemPaths = [];  // resolved file paths, parallel to _items
    /// <summary>
    /// Thumbnails are keyed by item Id and owned by this form. They are disposed when replaced for
    /// the same Id or when the form is disposed.
    /// </summary>
    private readonly Dictionary<Guid, Bitmap> _thumbs = [];
    /// <summary>
    /// Holds the Stopwatch timestamp at which each thumbnail arrived. ThumbAlpha measures fade
    /// progress from it.
    /// </summary>
    private readonly Dictionary<Guid, long> _thumbReadyAt = [];
    /// <summary>
    /// Holds the Ids still fading in. InvalidateFadingThumbs removes an Id once its alpha reaches
    /// 1.
    /// </summary>
    private readonly HashSet<Guid> _fadingThumbs = [];
    private UiAnimation? _thumbFade;
    private readonly int _rowHeight;
    /// <summary>
    /// Set while a copy or edit is in flight. It blocks a second action and keeps Deactivate from
    /// closing the form during the handoff.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cancelled in Dispose, which stops the history load, the thumbnail decodes and any pending
    /// copy or edit.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public RecentCapturesForm(AppPaths paths, AppSettings settings)
    {
        _paths = paths;
        _settings = settings;
        _theme = EditorThemePalette.Resolve(settings.EditorTheme);
        Text = "GaldaVio Pro — Recent captures";
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        ClientSize = new Size(480, 420);
        BackColor = _theme.PanelBottom;
        ForeColor = _theme.Text;
        Font = AppTypography.Create(9.0F);
        _smallFont = AppTypography.CreateLabel(9.0F);
        // The row height is scaled for DPI, and ThumbnailBox derives the preview size from it.
        _rowHeight = LogicalToDeviceUnits(52);
        _status = new ModernTextLabel { Dock = DockStyle.Bottom, Height = 28, ForeColor = _theme.MutedText, Font = _smallFont, Text = "Enter copy   E edit   Esc close" };
        Controls.Add(_status);
        _list = new ListBox
        {
            Dock = DockStyle.Fill,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = _rowHeight,
            BorderStyle = BorderStyle.None,
            BackColor = _theme.Card,
            ForeColor = _theme.Text,
            IntegralHeight = false,
            AccessibleName = "Recent captures",
        };
        _list.DrawItem += DrawRow;
        _list.DoubleClick += (_, _) => CopySelected();
        Controls.Add(_list);
        // Docked controls lay out in reverse z-order, so bringing the Fill list to the front makes
        // it take only the space left above the bottom-docked status label.
        _list.BringToFront();
        KeyDown += HandleKeyDown;
        // Dismiss on deliberate switching away, but not while a copy or edit handoff is loading.
        Deactivate += (_, _) => { if (!_busy && !IsDisposed) { Close(); } };
        Shown += (_, _) => LoadItems();
        DpiLayout.ApplyToBuiltForm(this);
        ApplyModernChrome(_theme, "Recent captures", false, false, false, false, movable: false);
        EnableGlassContent();
        DpiLayout.ClampToWorkingArea(this);
    }

    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        MotionTransitions.PrepareOpen(this);
    }

    protected override void OnShown(EventArgs eventArgs)
    {
        base.OnShown(eventArgs);
        MotionTransitions.SpringIn(this, new PointF(0F, 4F));
        Activate();
        _list.Focus();
    }

    protected override void OnLoad(EventArgs eventArgs)
    {
        base.OnLoad(eventArgs);
        // Centers the form on the working area of the screen under the cursor. Math.Max pins the
        // left or top edge when the form is larger: with a 400-wide area and a 480-wide form, the
        // offset is -40, which is clamped to work.Left.
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        Location = new Point(
            Math.Max(work.Left, work.Left + ((work.Width - Width) / 2)),
            Math.Max(work.Top, work.Top + ((work.Height - Height) / 2)));
    }

    /// <summary>
    /// This is async void, so every failure must be caught here: cancellation is ignored silently,
    /// and other errors are reported and shown in the status line.
    /// </summary>
    private async void LoadItems()
    {
        try
        {
            (CaptureHistoryItem[] items, string[] paths) = await Task.Run(() =>
            {
                using var store = new CaptureHistoryStore(_paths);
                CaptureHistoryItem[] loaded = store.Load(_settings)
                    .OrderByDescending(item => item.CapturedAtUtc)
                    .Take(MaximumItems)
                    .ToArray();
                // Paths are resolved while the store is still open, in the same order as the
                // items, so _itemPaths[i] always belongs to _items[i].
                return (loaded, loaded.Select(store.ResolvePath).ToArray());
            }, _lifetime.Token);
            // The form may have closed while history was loading on the worker thread.
            if (IsDisposed)
            {
                return;
            }
            _items = items;
            _itemPaths = paths;
            _list.BeginUpdate();
            // The list items exist only to give the ListBox a count and a selection. DrawRow
            // paints from _items.
            _list.Items.AddRange(_items.Cast<object>().ToArray());
            _list.EndUpdate();
            if (_items.Length > 0)
            {
                _list.SelectedIndex = 0;
            }
            else
            {
                _status.Text = "No captures yet - Esc to close";
            }
            // Starts only after _items and _itemPaths are assigned, because the decode work
            // snapshots both arrays.
            LoadThumbnails();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("recent-captures-load", exception);
            if (!IsDisposed)
            {
                _status.Text = "Recent captures unavailable";
            }
        }
    }

    private void LoadThumbnails()
    {
        // Everything the worker needs is captured here on the UI thread, so the background code
        // never touches form fields.
        Size box = ThumbnailBox();
        CaptureHistoryItem[] items = _items;
        string[] paths = _itemPaths;
        CancellationToken token = _lifetime.Token;
        _ = Task.Run(() =>
        {
            try
            {
                // Parallel decodes — a bounded fan-out so the 20-row open is not a serial
                // queue of disk reads. Decode failure leaves that row's empty box.
                Parallel.For(0, items.Length,
                    new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token },
                    index =>
                    {
                        System.Drawing.Bitmap? bitmap = CaptureHistoryForm.DecodeThumbnail(paths[index], box);
                        if (bitmap is null)
                        {
                            return;
                        }
                        try
                        {
                            // BeginInvoke marshals the bitmap to the UI thread. If the window
                            // handle is gone it throws, nobody takes ownership of the bitmap, and
                            // it is disposed right here.
                            BeginInvoke(() => AcceptThumbnail(items[index].Id, index, bitmap));
                        }
                        catch (InvalidOperationException)
                        {
                            bitmap.Dispose();
                        }
                    });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                UiWorkJournal.Report("recent-captures-thumbnails", exception);
            }
        }, token);
    }

    private void AcceptThumbnail(Guid id, int index, System.Drawing.Bitmap bitmap)
    {
        // A thumbnail that arrives after the form is disposed is freed here, because Dispose has
        // already emptied _thumbs.
        if (IsDisposed)
        {
            bitmap.Dispose();
            return;
        }
        // A second arrival for the same Id disposes the earlier bitmap, so a replaced bitmap is
        // never leaked.
        if (_thumbs.TryGetValue(id, out Bitmap? previous))
        {
            previous?.Dispose();
        }
        _thumbs[id] = bitmap;
        _thumbReadyAt[id] = System.Diagnostics.Stopwatch.GetTimestamp();
        _fadingThumbs.Add(id);
        // Guards GetItemRectangle against an index outside the current list.
        if (index < _list.Items.Count)
        {
            _list.Invalidate(_list.GetItemRectangle(index));
        }
        // Each arrival restarts a single shared 120 ms animation. Its ticks repaint every
        // thumbnail still fading, not only this one.
        _thumbFade?.Cancel();
        _thumbFade = UiAnimation.Run(_list, 120, MotionEasing.Linear, _ =>
        {
            InvalidateFadingThumbs();
        }, null);
    }

    private float ThumbAlpha(Guid id)
    {
        // A thumbnail is drawn fully opaque when the resolved duration is zero or less, or when no
        // arrival time is recorded. For example, 60 ms elapsed of 120 gives an alpha of 0.5.
        int ms = UiMotion.Duration(120);
        if (ms <= 0 || !_thumbReadyAt.TryGetValue(id, out long ready))
        {
            return 1.0F;
        }
        return (float)Math.Clamp(System.Diagnostics.Stopwatch.GetElapsedTime(ready).TotalMilliseconds / ms, 0, 1);
    }

    private void InvalidateFadingThumbs()
    {
        if (_fadingThumbs.Count == 0)
        {
            return;
        }
        Size thumb = ThumbnailBox();
        for (int index = 0; index < _items.Length; index++)
        {
            Guid id = _items[index].Id;
            if (!_fadingThumbs.Contains(id))
            {
                continue;
            }
            // Once the thumbnail is fully opaque it is dropped from the set, but it is still
            // invalidated below so the final opaque frame gets painted.
            if (ThumbAlpha(id) >= 1.0F)
            {
                _fadingThumbs.Remove(id);
            }
            Rectangle row = _list.GetItemRectangle(index);
            // Only rows at least partly inside the list's client area are repainted.
            if (row.Bottom > 0 && row.Top < _list.ClientSize.Height)
            {
                // The repaint covers just the thumbnail strip, using the same 10-pixel left inset
                // that DrawRow uses.
                _list.Invalidate(new Rectangle(row.Left + 10, row.Top, thumb.Width, row.Height));
            }
        }
    }

    private Size ThumbnailBox()
    {
        // The preview box uses a 5:8 aspect ratio and is at least 8 pixels tall. For a 52-pixel
        // row: height 42, width 42*8/5 = 67 with integer division.
        int height = Math.Max(8, _rowHeight - 10);
        return new Size(height * 8 / 5, height);
    }

    private void DrawRow(object? sender, DrawItemEventArgs eventArgs)
    {
        // Rows can be drawn while the list and _items are out of step, so out-of-range indexes are
        // skipped.
        if (eventArgs.Index < 0 || eventArgs.Index >= _items.Length)
        {
            return;
        }
        CaptureHistoryItem item = _items[eventArgs.Index];
        using (var back = new SolidBrush((eventArgs.State & DrawItemState.Selected) != 0 ? _theme.ButtonActive : _theme.Card))
        {
            eventArgs.Graphics.FillRectangle(back, eventArgs.Bounds);
        }
        Size thumb = ThumbnailBox();
        var thumbRect = new Rectangle(eventArgs.Bounds.Left + 10, eventArgs.Bounds.Top + ((eventArgs.Bounds.Height - thumb.Height) / 2), thumb.Width, thumb.Height);
        using (var frame = new SolidBrush(_theme.Input))
        {
            eventArgs.Graphics.FillRectangle(frame, thumbRect);
        }
        if (_thumbs.TryGetValue(item.Id, out System.Drawing.Bitmap? bitmap) && bitmap is not null)
        {
            // A decoded bitmap may be smaller than the box, so it is centered inside it.
            var at = new Rectangle(
                thumbRect.Left + ((thumbRect.Width - bitmap.Width) / 2),
                thumbRect.Top + ((thumbRect.Height - bitmap.Height) / 2),
                bitmap.Width,
                bitmap.Height);
            float alpha = ThumbAlpha(item.Id);
            if (alpha >= 0.995F)
            {
                // A fully-settled thumbnail takes the unchanged direct-blit path.
                eventArgs.Graphics.DrawImage(bitmap, at);
            }
            else if (alpha > 0.01F)
            {
                // Fade-in: the ColorMatrix path runs only while a newly arrived thumbnail is fading.
                using var attributes = new ImageAttributes();
                // Matrix33 scales the alpha channel, so every pixel is drawn at the current fade
                // opacity.
                attributes.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
                eventArgs.Graphics.DrawImage(bitmap, at, 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes);
            }
        }
        int textX = thumbRect.Right + 12;
        // The row is split into two halves: the title in the top half and the time and size in the
        // bottom half.
        int lineHeight = eventArgs.Bounds.Height / 2;
        var titleRect = new Rectangle(textX, eventArgs.Bounds.Top + 4, Math.Max(0, eventArgs.Bounds.Right - textX - 10), lineHeight - 2);
        var detailRect = new Rectangle(textX, eventArgs.Bounds.Top + lineHeight, titleRect.Width, lineHeight - 4);
        AppTypography.DrawLabel(eventArgs.Graphics, item.DisplayName, Font, titleRect, _theme.Text);
        // The UTC capture time is shown in local time, using the current culture's short date and
        // time pattern.
        string detail = $"{item.CapturedAtUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)}  -  {item.Width} × {item.Height}";
        AppTypography.DrawLabel(eventArgs.Graphics, detail, _smallFont, detailRect, _theme.MutedText);
    }

    private void HandleKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        switch (eventArgs.KeyCode)
        {
            case Keys.Escape:
                Close();
                break;
            case Keys.Enter:
                CopySelected();
                break;
            // A plain or Shift+E opens the editor. Ctrl and Alt combinations pass through
            // untouched.
            case Keys.E when !eventArgs.Control && !eventArgs.Alt:
                EditSelected();
                break;
            default:
                // Unhandled keys return early so they keep their default handling, such as arrow
                // navigation in the list.
                return;
        }
        // Marks the key as consumed, so the character or Enter is not also processed by the
        // focused control.
        eventArgs.SuppressKeyPress = true;
        eventArgs.Handled = true;
    }

    private async void CopySelected()
    {
        int index = _list.SelectedIndex;
        // A copy is refused while another action runs or when nothing valid is selected.
        if (_busy || index < 0 || index >= _items.Length)
        {
            return;
        }
        _busy = true;
        // The item and its path are read from the same index before any await, so they stay
        // matched.
        CaptureHistoryItem item = _items[index];
        string path = _itemPaths[index];
        _status.Text = "Copying…";
        try
        {
            (RenderedFrame frame, byte[]? background) = await Task.Run(
                () => CaptureHistoryForm.PrepareHistoryClipboard(path, item), _lifetime.Token);
            ClipboardPublishResult published = await ClipboardPublisher.PublishAsync(frame, background, _lifetime.Token);
            if (IsDisposed)
            {
                return;
            }
            // The form closes only after a successful publish. On failure it stays open and shows
            // the publisher's message.
            if (published.Published)
            {
                Close();
            }
            else
            {
                _status.Text = "Clipboard unavailable: " + published.Message;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("recent-captures-copy", exception);
            if (!IsDisposed)
            {
                _status.Text = "Copy unavailable";
            }
        }
        finally
        {
            // Clears the flag on every exit path, including the early return after disposal.
            _busy = false;
        }
    }

    private async void EditSelected()
    {
        int index = _list.SelectedIndex;
        if (_busy || index < 0 || index >= _items.Length)
        {
            return;
        }
        _busy = true;
        string path = _itemPaths[index];
        _status.Text = "Opening editor…";
        try
        {
            // Loading the image runs on a worker thread and can be cancelled by the form's
            // lifetime token.
            EditableProjectDocument document = await Task.Run(() => ImportedImageLoader.Load(path), _lifetime.Token);
            if (IsDisposed)
            {
                return;
            }
            // The editor is opened before this form closes, so the handoff completes while _busy
            // still blocks Deactivate from closing the form.
            AnnotationEditorHost.Show(document, _settings);
            Close();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("recent-captures-edit", exception);
            if (!IsDisposed)
            {
                _status.Text = "Edit unavailable";
            }
        }
        finally
        {
            _busy = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first stops background work from posting more thumbnails while the
            // existing ones are disposed.
            _lifetime.Cancel();
            _thumbFade?.Cancel();
            foreach (System.Drawing.Bitmap thumb in _thumbs.Values)
            {
                thumb?.Dispose();
            }
            _thumbs.Clear();
            _smallFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
