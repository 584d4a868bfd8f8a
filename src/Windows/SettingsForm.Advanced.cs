/*
 * Builds the auto-captions part of the settings window and keeps its speech-model status line in
 * step with the chosen model size and spoken language. A change to either choice queues an
 * autosave and, unless a download is running, starts RefreshSpeechModelStatus, which scans the
 * model folder on a worker thread through DescribeSpeechModel and then sets the status text and
 * the Download and Delete buttons. ToggleSpeechModelDownload starts a download under a token
 * linked to the form's lifetime, or cancels the one already running. A non-null
 * _speechDownloadCancellation marks a running download, and the refresh and selection handlers
 * both check it before touching the status line. DeleteSpeechModel asks for confirmation, deletes
 * on a worker thread and refreshes with a note of the space freed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Windows.LocalTranscription;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm
{
    // Two helper lines that are swapped rather than appended, sized to the longest line they can
    // show. Without the size floor, where a line wraps depended on the words rather than the layout,
    // which would move every control below it.
    private const string SpeechStatusSizing =
        "Downloaded and verified · 465 MB on disk · Whisper Small (multilingual). " +
        "Other speech models on disk: 1,000 MB.";
    /// <summary>
    /// These controls are assigned in AddAutoCaptionsSection; the null! initialisers mean no other
    /// member here may use them before that method has run.
    /// </summary>
    private ModernChoice _speechModelSize = null!;
    private ModernChoice _speechLanguage = null!;
    private ModernTextLabel _speechModelStatus = null!;
    private ModernActionButton _speechDownload = null!;
    private ModernActionButton _speechDelete = null!;

    /// <summary>
    /// Non-null only while a download runs: set in ToggleSpeechModelDownload and cleared in its
    /// finally block, so its presence is the busy flag the other handlers test.
    /// </summary>
    private CancellationTokenSource? _speechDownloadCancellation;
    /// <summary>
    /// Each status refresh increments this and remembers its own number; a refresh whose number is
    /// stale when its scan finishes drops its result. For example, if refresh 3 finishes after
    /// refresh 4 has started, 3 != 4 and refresh 3 returns without writing, so a slow older scan
    /// cannot overwrite a newer one.
    /// </summary>
    private int _speechStatusGeneration;

    private void AddAutoCaptionsSection(SettingsRowHost rows, AppSettings settings, ref int y)
    {
        AddSection("Auto-captions", ref y);

        _speechModelSize = AddChoiceRow(rows, "Speech model", ref y);
        // The saved size goes through NormalizeSize before AddOptions uses it to pick the selected
        // entry among the three option values.
        AddOptions(_speechModelSize, SpeechModelCatalog.NormalizeSize(settings.SpeechModelSize), [
            Option("tiny", "Tiny · about 75 MB (recommended)"),
            Option("base", "Base · about 142 MB"),
            Option("small", "Small · about 466 MB")
        ]);
        AddHelper(rows, "Larger models are a little more accurate and take longer to caption.", ref y);

        _speechLanguage = AddChoiceRow(rows, "Spoken language", ref y);
        foreach (var language in SpeechLanguages)
        {
            _speechLanguage.Items.Add(Option(language.Tag, language.Label));
        }
        // Math.Max turns any negative index into 0, so a saved language that gives no match
        // selects the first entry rather than leaving the choice empty.
        _speechLanguage.SelectedIndex = Math.Max(0, FindOptionIndex(_speechLanguage, settings.SpeechLanguage));
        AddHelper(rows, "English uses the smaller English-only model. Other choices use the multilingual one.", ref y);

        // A two-line label sized against SpeechStatusSizing, so swapping in a shorter or longer
        // status keeps the controls below in place.
        _speechModelStatus = AddHelper(
            rows,
            "Checking the speech model…",
            ref y,
            helperLines: 2,
            knownText: SpeechStatusSizing);
        // Wide enough for "Cancel download", the label it shows while a download runs.
        var download = new ModernActionButton(_theme) { Text = "Download" };
        download.Left = FieldLeft - rows.OriginX;
        download.Top = y;
        download.Width = FitButtonWidth("Cancel download", 132);
        download.Height = CompactRowHeight;
        download.AccessibleName = "Download the selected speech model";
        _speechDownload = download;
        _speechDownload.Click += (_, _) => ToggleSpeechModelDownload();
        Controls.Add(_speechDownload);
        var delete = new ModernActionButton(_theme) { Text = "Delete" };
        // Delete sits one RowGap to the right of Download, on the same row.
        delete.Left = _speechDownload.Right + RowGap;
        delete.Top = y;
        delete.Width = FitButtonWidth(delete.Text, 92);
        delete.Height = CompactRowHeight;
        delete.AccessibleName = "Delete the selected speech model from this computer";
        _speechDelete = delete;
        _speechDelete.Click += (_, _) => DeleteSpeechModel();
        Controls.Add(_speechDelete);
        // Moves y past the button row so the privacy note starts below both buttons.
        y += CompactRowHeight + RowGap;
        AddHelper(
            rows,
            "Privacy: captions are made on this PC. The model downloads once from huggingface.co " +
            "(pinned and hash-verified); after that auto-captions work offline, and audio and text never leave this computer.",
            ref y,
            false,
            helperLines: 1);

        // The handlers are attached only after the initial selections are set above, so filling
        // the choices does not trigger an autosave or a status scan.
        _speechModelSize.SelectedIndexChanged += (_, _) => SpeechSelectionChanged();
        _speechLanguage.SelectedIndexChanged += (_, _) => SpeechSelectionChanged();
        // The first folder scan waits until the window is shown.
        Shown += (_, _) => RefreshSpeechModelStatus();
        // Closing the window cancels a running download; the download token is also linked to
        // _lifetime, so either route stops it.
        FormClosed += (_, _) => _speechDownloadCancellation?.Cancel();
    }

    /// <summary>
    /// Falls back to "tiny" and "auto" when nothing is selected; SelectedSpeechModel combines both
    /// values through SpeechModelCatalog.Resolve.
    /// </summary>
    private string SelectedSpeechModelSize() => SelectedOptionValue(_speechModelSize, "tiny");
    private string SelectedSpeechLanguage() => SelectedOptionValue(_speechLanguage, "auto");
    private SpeechModelInfo SelectedSpeechModel() => SpeechModelCatalog.Resolve(SelectedSpeechModelSize(), SelectedSpeechLanguage());

    private void SpeechSelectionChanged()
    {
        // The autosave is queued even during a download; only the status refresh is held back.
        QueueAutosave();
        // A download in progress keeps its own announcement; the poller would overwrite it mid-transfer.
        if (_speechDownloadCancellation is null)
        {
            RefreshSpeechModelStatus();
        }
    }

    private async void RefreshSpeechModelStatus(string? note = null)
    {
        var generation = ++_speechStatusGeneration;
        var model = SelectedSpeechModel();
        try
        {
            // If _lifetime is already cancelled, Task.Run does not start the scan and the await
            // throws OperationCanceledException, which is caught below.
            var (statusText, installed, partial) = await Task.Run(() => DescribeSpeechModel(model), _lifetime.Token);
            // Three reasons to throw the result away: the form is gone, a newer refresh has
            // started, or a download started while this scan ran.
            if (IsDisposed || generation != _speechStatusGeneration || _speechDownloadCancellation is not null)
            {
                return;
            }
            // A note from the caller goes in front, for example "Download cancelled. … " followed
            // by the fresh status sentence.
            _speechModelStatus.Text = note is null ? statusText : note + " " + statusText;
            // A partial file turns the button into "Resume"; an installed model disables it, and
            // Delete is enabled for both installed and partial files.
            _speechDownload.Text = partial ? "Resume" : "Download";
            _speechDownload.Enabled = !installed;
            _speechDelete.Enabled = installed || partial;
        }
        catch (OperationCanceledException)
        {
            // The settings window closed while we were checking; nothing to show.
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The scan can outlive the form, so the label is written only while it still exists.
            if (!IsDisposed)
            {
                _speechModelStatus.Text = "The speech model folder could not be read: " + exception.Message;
            }
        }
    }

    // The folder scan is filesystem work, so callers queue it on a worker thread rather than
    // blocking selection changes and the settings window showing.
    private (string Text, bool Installed, bool Partial) DescribeSpeechModel(SpeechModelInfo model)
    {
        // Inspect reports the selected model's state, file path and any partial byte count.
        var inspection = _speechModels.Inspect(model);
        // The part of the display name before " ·" names the model in a status sentence.
        var label = model.DisplayName[..model.DisplayName.IndexOf(" ·", StringComparison.Ordinal)];
        // Other installed models, which this selection's Delete never touches.
        var otherBytes = SpeechModelCatalog.All.Where(other => other.Id != model.Id && _speechModels.Inspect(other).IsInstalled).Sum(other => other.SizeBytes);
        // Integer division by 1,048,576 (bytes per MB) rounds down, for example 1,572,864,000
        // bytes gives 1,500 MB, printed with a group separator by N0.
        var others = otherBytes > 0 ? $" Other speech models on disk: {otherBytes / 1_048_576L:N0} MB." : string.Empty;
        // Installed reports the real file length. Partial computes PartialBytes * 100 / SizeBytes,
        // for example 233,000,000 of 466,000,000 gives 50%, with Math.Max guarding a zero size.
        // Unreviewed shows the inspection message alone, without the other-models suffix.
        var text = inspection.State switch
        {
            SpeechModelState.Installed
                => $"Downloaded and verified · {new FileInfo(inspection.Path).Length / 1_048_576L:N0} MB on disk · {label}.{others}",
            SpeechModelState.PartiallyDownloaded
                => $"Partly downloaded ({inspection.PartialBytes * 100L / Math.Max(1L, model.SizeBytes)}%) · {label}. Resume continues where it stopped.{others}",
            SpeechModelState.Unreviewed => inspection.Message,
            _ => $"Not downloaded · {label}, about {model.SizeBytes / 1_048_576L} MB. It also downloads on the first Generate captions.{others}"
        };
        // A problem with the native speech runtime is put in front of the status so it is read
        // first.
        var problem = WhisperNativeRuntime.Problem;
        if (problem is not null)
        {
            text = problem + " " + text;
        }
        // Installed comes from IsInstalled, while Partial is derived from the state alone.
        return (text, inspection.IsInstalled, inspection.State == SpeechModelState.PartiallyDownloaded);
    }

    private async void ToggleSpeechModelDownload()
    {
        // A second click while a download runs only cancels it; the first call's finally block and
        // refresh then restore the buttons.
        if (_speechDownloadCancellation is { } active)
        {
            active.Cancel();
            return;
        }

        var model = SelectedSpeechModel();
        // Linked to _lifetime so closing the form also cancels, and disposed when this method
        // returns, after the field has been cleared.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _speechDownloadCancellation = cancellation;
        _speechDownload.Text = "Cancel download";
        _speechDownload.AccessibleName = "Cancel the speech model download";
        _speechDelete.Enabled = false;
        // Both choices are locked so the model being downloaded cannot change underneath it, and
        // no selection change can start a competing refresh.
        _speechModelSize.Enabled = false;
        _speechLanguage.Enabled = false;
        _speechModelStatus.Text = "Connecting to huggingface.co…";
        // Progress<T> posts each report to the context it was created on, here the UI thread;
        // reports after cancellation or disposal are ignored so they cannot overwrite the final
        // message.
        var progress = new Progress<SpeechModelDownloadProgress>(value =>
        {
            if (!IsDisposed && !cancellation.IsCancellationRequested)
            {
                // For example, 71,000,000 of 148,897,792 bytes reads as 47% of 142 MB.
                _speechModelStatus.Text = $"{value.Stage} · {value.ReceivedBytes * 100L / Math.Max(1L, value.TotalBytes)}% of {value.TotalBytes / 1_048_576L} MB";
            }
        });
        string? failure = null;
        try
        {
            // Task.Run unwraps the async download, so its exceptions and cancellation surface at
            // this await.
            await Task.Run(() => _speechModels.EnsureInstalledAsync(model, progress, cancellation.Token), cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Also reached when the form closes, because the token is linked to _lifetime.
            failure = "Download cancelled. It resumes where it stopped next time.";
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or NotSupportedException or InvalidDataException or UnauthorizedAccessException or TimeoutException)
        {
            UiWorkJournal.Report("speech-model-download", exception);
            failure = "Download failed: " + exception.Message;
        }
        finally
        {
            // Cleared in finally so that the refresh below is not suppressed by its own download
            // check.
            _speechDownloadCancellation = null;
        }
        if (!IsDisposed)
        {
            _speechDownload.AccessibleName = "Download the selected speech model";
            _speechModelSize.Enabled = true;
            _speechLanguage.Enabled = true;
            // The refresh also puts back the button text (Download or Resume) and the Delete
            // state, so those are not reset here.
            RefreshSpeechModelStatus(failure);
        }
    }

    private async void DeleteSpeechModel()
    {
        var model = SelectedSpeechModel();
        // Button1, the OK button, is the default; anything but OK leaves the model untouched.
        if (AppDialog.Show(this, _theme, "Delete speech model?", "Delete " + model.DisplayName + " from this computer? Auto-captions download it again the next time they are generated.",
            MessageBoxButtons.OKCancel, AppDialogKind.Warning, MessageBoxDefaultButton.Button1) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // Delete returns the number of bytes it freed, which is shown in MB in the refreshed
            // status.
            var freed = await Task.Run(() => _speechModels.Delete(model), _lifetime.Token);
            if (IsDisposed)
            {
                return;
            }
            RefreshSpeechModelStatus($"Deleted · {freed / 1_048_576L:N0} MB freed.");
        }
        catch (OperationCanceledException)
        {
            // The form closed before the delete ran or finished, so there is nothing left to
            // update.
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            UiWorkJournal.Report("speech-model-delete", exception);
            if (!IsDisposed)
            {
                _speechModelStatus.Text = "The model could not be deleted: " + exception.Message;
            }
        }
    }
}
