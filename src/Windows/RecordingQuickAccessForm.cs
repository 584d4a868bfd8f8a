/*
 * Shows a card after a recording finishes, offering copy, save-as, open-in-editor, drag-out and a
 * context menu for the recorded file. The constructor checks once whether the file exists, and
 * that flag gates the three slots, the shortcuts, double-click, card open and the drag payload.
 * Once the window handle exists, a background task decodes one frame and posts a thumbnail and a
 * blur source to the UI thread. A lifetime token, cancelled in Dispose, stops that task and any
 * save or folder work that has not started. The _closing and IsDisposed checks keep late
 * continuations from touching a card that has gone.
 */
using GaldaVio.Core;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GaldaVio.Windows;

sealed class RecordingQuickAccessForm : QuickAccessCardForm
{
    /// <summary>
    /// Passed both to the frame reader and to CreateThumbnail, so the preview is bounded at decode
    /// time and again when the bitmap is built.
    /// </summary>
    private const int ThumbnailMaxWidth = 720;
    private const int ThumbnailMaxHeight = 480;
    private readonly RecordingResult _result;
    private readonly AppSettings _settings;
    /// <summary>
    /// Checked only at construction; the file is not checked again if it is later moved or deleted.
    /// </summary>
    private readonly bool _recordingAvailable;
    private ContextMenuStrip? _menu;
    /// <summary>
    /// Blocks a second save while one runs, and through KeepOpen keeps the card from auto-closing
    /// mid-copy.
    /// </summary>
    private bool _saveInFlight;
    /// <summary>
    /// Set when a close goes ahead or on dispose, and read after each await so results are not
    /// shown on a closing card.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Reset only when opening fails, so after a successful open further requests are ignored.
    /// </summary>
    private bool _openingEditor;
    /// <summary>
    /// Cancelled in Dispose; its token is shared by the thumbnail task, the save copy and the
    /// folder launch.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Font _menuFont = AppTypography.CreateChoice(9.75f, GraphicsUnit.Point);

    /// <summary>
    /// The null checks sit inside the base call because it runs before this body and already reads
    /// settings and result. Width and height are clamped to at least 1, so a 0×0 result gives the
    /// base 1×1.
    /// </summary>
    public RecordingQuickAccessForm(RecordingResult result, AppSettings settings)
        : base(EditorThemePalette.Resolve((settings ?? throw new ArgumentNullException(nameof(settings))).EditorTheme), settings.QuickAccessCorner, 0, Math.Max(1, (result ?? throw new ArgumentNullException(nameof(result))).Width), Math.Max(1, result.Height), "Recording Quick Access", Describe(result))
    {
        _result = result;
        _settings = settings;
        _recordingAvailable = !string.IsNullOrWhiteSpace(result.FilePath) && File.Exists(result.FilePath);
        AddButton(QuickAccessSlot.Copy, "Copy recording file", GaldaVioIcon.Copy, "Copy", true, CopyFile);
        AddButton(QuickAccessSlot.Save, "Save recording as", GaldaVioIcon.Save, "Save", false, SaveAs);
        AddButton(QuickAccessSlot.Edit, "Open the completed recording in the video editor", GaldaVioIcon.Draw, null, false, OpenEditor);
        SetSlotEnabled(QuickAccessSlot.Copy, _recordingAvailable);
        SetSlotEnabled(QuickAccessSlot.Save, _recordingAvailable);
        SetSlotEnabled(QuickAccessSlot.Edit, _recordingAvailable);
    }

    // The context menu stays open independently of the mouse, so keep the
    // whole card from auto-closing while it is visible.
    protected override bool KeepOpen => (_menu?.Visible == true) || _saveInFlight;
    protected override bool StacksWithSiblings => true;

    // Double-click opens the recording in the editor.
    protected override Action? DefaultAction => _recordingAvailable ? OpenEditor : null;

    /// <summary>
    /// Minutes are not wrapped into hours: 125,500 ms gives TotalMinutes 2.09 and Seconds 5, so
    /// "02:05", while 75 minutes gives "75:00". A null path falls back to "Recording".
    /// </summary>
    private static string Describe(RecordingResult result)
    {
        TimeSpan duration = TimeSpan.FromMilliseconds(result.DurationMilliseconds);
        string name = Path.GetFileName(result.FilePath) ?? "Recording";
        return $"{name}, {(int)duration.TotalMinutes:00}:{duration.Seconds:00}, {result.Width} by {result.Height}. Hover or press Tab for Copy, Save, Edit and Close.";
    }

    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        string filePath = _result.FilePath;
        if (string.IsNullOrWhiteSpace(filePath)) return;
        CancellationToken cancellation = _lifetime.Token;
        // Preview a frame of the recording itself (Media Foundation source
        // reader) on a background thread.
        long videoFrameTimestamp100ns = checked(_result.DurationMilliseconds * 10000L);
        long sampleTimestamp = Math.Min(2500000L,
            Math.Max(0L, videoFrameTimestamp100ns / 4L));
        _ = Task.Run(() =>
        {
            Bitmap? thumb = null; Bitmap? blur = null;
            try
            {
                // One sample, already bounded to the card preview's size.
                RecordingPreviewFrame frame = MediaFoundationRecordingReader.ReadPreviewFrameCancellable(
                    filePath, sampleTimestamp, cancellation, ThumbnailMaxWidth, ThumbnailMaxHeight);
                thumb = CreateThumbnail(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, ThumbnailMaxWidth, ThumbnailMaxHeight);
                blur = CreateBlurSource(thumb);
                // If the card went away during decoding, returning here leaves both bitmaps set,
                // so the finally block disposes them.
                if (cancellation.IsCancellationRequested || IsDisposed || !IsHandleCreated) return;
                // The posted lambda captures these copies, so clearing thumb and blur afterwards
                // does not change what SetMedia receives.
                Bitmap? postedThumbnail = thumb;
                Bitmap? postedBlur = blur;
                BeginInvoke(() => SetMedia(postedThumbnail, postedBlur));
                thumb = null; blur = null;
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Media failure: no card thumbnail.
                UiWorkJournal.Report("recording-thumbnail", exception);
            }
            finally
            {
                // Disposed once here, unless ownership has been transferred
                // to the card through the posted delegate.
                thumb?.Dispose(); blur?.Dispose();
            }
        });
    }

    protected override void OnShown(EventArgs eventArgs)
    {
        base.OnShown(eventArgs);
        // A degraded recording (its timeline could not be finalized) still
        // saves: say so on the card.
        if (!string.IsNullOrWhiteSpace(_result.DetailCode)
            && _result.DetailCode!.StartsWith("recording-timeline-", StringComparison.Ordinal))
            ShowStatus("Saved. Cursor and click metadata unavailable.", true, false, false);
    }

    protected override void OnFormClosing(FormClosingEventArgs eventArgs)
    {
        base.OnFormClosing(eventArgs);
        // Another handler may cancel the close, and then the card stays fully active.
        if (!eventArgs.Cancel) _closing = true;
    }

    protected override void OnCardOpen()
    {
        if (_recordingAvailable) OpenEditor();
    }

    protected override bool OnCardShortcut(Keys keyData)
    {
        // Only the key code is compared after the Control check, so Ctrl+Shift+C also copies.
        // Returning false when unavailable lets the key go on to other handling.
        if ((keyData & Keys.Control) != Keys.Control) return false;
        switch (keyData & Keys.KeyCode)
        {
            case Keys.C:
                if (_recordingAvailable) { CopyFile(); return true; }
                return false;
            case Keys.S:
                if (_recordingAvailable) { SaveAs(); return true; }
                return false;
            default:
                return false;
        }
    }

    protected override void OnCardContextMenu(Point screenPoint)
    {
        // Disposes any earlier menu so repeated right-clicks don't pile up strips; _menu also
        // drives KeepOpen.
        _menu?.Dispose();
        ContextMenuStrip menu = new()
        {
            BackColor = Theme.PanelBottom,
            ForeColor = Theme.Text,
            Font = _menuFont
        };
        _menu = menu;
        // Checked when the menu is built; OpenFolder checks again on the worker thread before
        // launching.
        bool directoryExists = !string.IsNullOrWhiteSpace(_result.FilePath) && Directory.Exists(Path.GetDirectoryName(_result.FilePath));
        ToolStripMenuItem openFolder = new("Open folder") { Enabled = directoryExists };
        GaldaVioMenuStyle.SetIcon(openFolder, GaldaVioIcon.Folder);
        openFolder.Click += (_, _) => OpenFolder();
        menu.Items.Add(openFolder);
        ToolStripMenuItem info = new("Recording info");
        GaldaVioMenuStyle.SetIcon(info, GaldaVioIcon.Information);
        info.Click += (_, _) =>
        {
            TimeSpan duration = TimeSpan.FromMilliseconds(_result.DurationMilliseconds);
            ShowStatus($"{(int)duration.TotalMinutes:00}:{duration.Seconds:00} · {_result.Width}×{_result.Height} · {_result.FrameCount:N0} frames", false, false, false);
            // Restarts the auto-close countdown, since the menu has closed and KeepOpen no longer
            // holds the card.
            ResetAutoClose();
        };
        menu.Items.Add(info);
        GaldaVioMenuStyle.Apply(menu, Theme, _menuFont);
        menu.Show(screenPoint);
        ResetAutoClose();
    }

    protected override Task<QuickAccessDragPayload?> CreateDragPayloadAsync()
        => Task.FromResult(_recordingAvailable ? new QuickAccessDragPayload(_result.FilePath, null) : null);

    private void OpenEditor()
    {
        if (_openingEditor) return;
        _openingEditor = true;
        ShowStatus("Opening the editor…", false, true, false);
        try
        {
            // On success the card stays open and the guard stays set; closing is left to the
            // CloseForEditor callback passed in.
            RecordingEditorHost.Show(_result, _settings, CloseForEditor);
        }
        catch (Exception exception)
        {
            _openingEditor = false;
            UiWorkJournal.Report("recording-editor-open", exception);
            ShowStatus("Editor unavailable: " + exception.Message, true, false, false);
            ResetAutoClose();
        }
    }

    private void CloseForEditor()
    {
        try
        {
            // BeginInvoke moves the close onto the UI thread, so the callback may be called from
            // any thread. The catch covers a handle destroyed between the check and the post.
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(() => { if (!IsDisposed) Close(); });
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void CopyFile()
    {
        try
        {
            StringCollection files = [];
            files.Add(_result.FilePath);
            Clipboard.SetFileDropList(files);
            // The card closes only after the clipboard accepted the file; on failure it stays open
            // and shows the error.
            Close();
        }
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException or ArgumentException)
        {
            ShowStatus("Clipboard unavailable: " + exception.Message, true, false, false);
            ResetAutoClose();
        }
    }

    private async void SaveAs()
    {
        if (_saveInFlight) return;
        string source = _result.FilePath;
        // The extension drives the dialog: ".mp4" gives DefaultExt "mp4" and a "Recording
        // (*.mp4)|*.mp4" filter first.
        string extension = Path.GetExtension(source);
        using SaveFileDialog dialog = new()
        {
            AutoUpgradeEnabled = true,
            AddExtension = true,
            DefaultExt = extension.TrimStart('.'),
            Filter = $"Recording (*{extension})|*{extension}|All files (*.*)|*.*",
            FileName = Path.GetFileName(source),
            OverwritePrompt = true,
            RestoreDirectory = true,
            Title = "Save recording as"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            ResetAutoClose();
            return;
        }
        string destination = dialog.FileName;
        _saveInFlight = true;
        SetSlotEnabled(QuickAccessSlot.Save, false);
        ShowStatus("Saving…", false, true, false);
        try
        {
            // Saving onto the source path, compared case-insensitively, skips the copy but still
            // reports success. Overwrite is true because the dialog has already asked.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                await Task.Run(() => File.Copy(source, destination, true), _lifetime.Token);
            // Report success only if the card is still here.
            if (!_closing && !IsDisposed)
                ShowStatus("Saved to " + destination, false, false, true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (!_closing && !IsDisposed)
                ShowStatus("Save unavailable: " + exception.Message, true, false, false);
        }
        finally
        {
            // Cleared even on failure so the Save slot comes back and a retry is possible.
            _saveInFlight = false;
            if (!_closing && !IsDisposed)
            {
                SetSlotEnabled(QuickAccessSlot.Save, true);
                ResetAutoClose();
            }
        }
    }

    private async void OpenFolder()
    {
        string? directory = string.IsNullOrWhiteSpace(_result.FilePath) ? null : Path.GetDirectoryName(_result.FilePath);
        if (string.IsNullOrWhiteSpace(directory)) return;
        try
        {
            // Shell-executing a directory opens it with the system's folder handler; it runs off
            // the UI thread so a slow launch doesn't block the card.
            await Task.Run(() =>
            {
                if (!Directory.Exists(directory)) return;
                ProcessStartInfo startInfo = new()
                {
                    FileName = directory,
                    UseShellExecute = true
                };
                // Disposes the returned Process handle at once; the launched window is not
                // tracked.
                using (Process.Start(startInfo))
                {
                }
            }, _lifetime.Token);
            if (!_closing && !IsDisposed) ResetAutoClose();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("recording-folder", exception);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Marks closing and cancels the token before base disposal, so pending work sees the
            // card as gone.
            _closing = true;
            _lifetime.Cancel();
            _menu?.Dispose();
            _menu = null;
            _menuFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
