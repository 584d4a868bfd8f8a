/*
 * Hands finished preview renders to the UI thread and shows each one as a GPU scene, a GPU pixel
 * frame or a software bitmap. Bitmaps and pixel buffers are recycled through small capped pools.
 * QueuePreviewCompletion keeps at most one pending presentation under _presentationSync, replacing
 * and recycling any older one. It posts CompletePreviewWork only once until that call runs, and
 * CompletePreviewWork shows the result or drops it by generation. The same code maps project time
 * to source time across trims and transitions, saves and opens projects, handles Escape and Ctrl
 * shortcuts, and tears all of this down in a fixed order in Dispose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Intrinsics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    /// <summary>
    /// Turns a render result into the single pending presentation. Each local (bitmap, pixels,
    /// scene) is set to null once the presentation owns it, so on any exit the finally block
    /// disposes only a bitmap that was never handed off.
    /// </summary>
    private void QueuePreviewCompletion(
        int generation,
        RecordingPreviewFrame? frame,
        RecordingGpuScene? scene,
        Exception? failure,
        bool cancelled,
        RecordingCompositionRenderSession renderSession)
    {
        // Owned here until it is stored in the presentation; if an exception or the closing check
        // exits first, finally disposes it.
        Bitmap? bitmap = null;
        try
        {
            BgraFrame? pixels = null;
            // A cancelled or failed result returns its GPU scene to recycling, so the presentation
            // carries only the failure and cancel flags.
            if (cancelled || failure is not null)
            {
                RecyclePreviewContent(scene);
                scene = null;
            }

            // Software content is built only when there is no scene: with GPU frames enabled and a
            // non-empty pixel array, a tightly packed premultiplied copy is made; otherwise a
            // pooled bitmap is filled through a display lease.
            if (!cancelled && failure is null && frame is not null && scene is null)
            {
                if (_previewGpuFrames && frame.Width > 0 && frame.Height > 0 && frame.BgraPixels.Length > 0)
                {
                    pixels = CopyPremultipliedPreviewPixels(frame);
                }
                else
                {
                    using RecordingDisplayFrameLease display = renderSession.CreateDisplayLease(frame);
                    bitmap = RentPreviewBitmap(display.Frame);
                }
            }

            lock (_presentationSync)
            {
                // While closing, the pixel buffer is offered back (RecyclePreviewPixels ignores it
                // during close) and finally disposes the bitmap.
                if (_closing)
                {
                    RecyclePreviewPixels(pixels);
                    return;
                }

                // An unconsumed older presentation is superseded, and its bitmap, pixels and scene
                // go back to their pools, so only the latest completion reaches the screen.
                RecyclePreviewBitmap(_pendingPresentation?.Bitmap);
                RecyclePreviewPixels(_pendingPresentation?.Pixels);
                RecyclePreviewContent(_pendingPresentation?.Scene);
                _pendingPresentation = new PreviewPresentation(
                    generation,
                    bitmap,
                    failure,
                    cancelled,
                    frame?.Tilt3DPlateToOutput is { } plateToOutput
                        ? new StudioPreviewTilt3D(plateToOutput, frame.Width, frame.Height)
                        : null,
                    pixels,
                    scene);
                // Ownership now belongs to _pendingPresentation; clearing the locals stops finally
                // from disposing a bitmap that will still be drawn.
                bitmap = null;
                pixels = null;
                scene = null;
                // A CompletePreviewWork call is already queued and will take whatever presentation
                // is pending when it runs.
                if (_presentationPosted)
                {
                    return;
                }

                _presentationPosted = true;
                try
                {
                    // If BeginInvoke throws, the catch clears the posted flag and recycles the
                    // pending content before rethrowing, so the next completion can post again.
                    _ = BeginInvoke(CompletePreviewWork);
                }
                catch
                {
                    _presentationPosted = false;
                    RecyclePreviewBitmap(_pendingPresentation.Bitmap);
                    RecyclePreviewPixels(_pendingPresentation.Pixels);
                    RecyclePreviewContent(_pendingPresentation.Scene);
                    _pendingPresentation = null;
                    throw;
                }
            }
        }
        finally
        {
            bitmap?.Dispose();
        }
    }

    /// <summary>
    /// Packs the frame into Width*4 bytes per row, reusing a pooled array only when its length
    /// matches exactly. It then premultiplies in place. Example: 1920×1080 gives rowBytes 7,680 and
    /// 8,294,400 bytes.
    /// </summary>
    private BgraFrame CopyPremultipliedPreviewPixels(RecordingPreviewFrame frame)
    {
        int rowBytes = checked(frame.Width * 4);
        int bytes = checked(rowBytes * frame.Height);
        byte[]? destination = null;
        // Pooled arrays of the wrong size are taken out and dropped, so a resolution change drains
        // stale buffers from the pool.
        while (_previewPixelPool.TryTake(out byte[]? pooled))
        {
            if (pooled.Length == bytes)
            {
                destination = pooled;
                break;
            }
        }

        destination ??= new byte[bytes];
        // The source stride can exceed rowBytes; only the first rowBytes of each source row are
        // copied, which drops any padding.
        for (int row = 0; row < frame.Height; row++)
        {
            Buffer.BlockCopy(
                frame.BgraPixels,
                checked(row * frame.Stride),
                destination,
                checked(row * rowBytes),
                rowBytes);
        }

        // Each uint is one BGRA pixel. Read little-endian, alpha is the top byte, which is what
        // the 0xFF000000 mask selects.
        Span<uint> pixels = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(destination.AsSpan());
        int index = 0;
        Vector256<uint> opaqueAlpha = Vector256.Create(0xFF00_0000u);
        while (index < pixels.Length)
        {
            // Fast path: when 256-bit vectors are accelerated and a full block of 8 pixels
            // remains, a block whose alpha bytes are all 255 needs no work and is skipped.
            if (Vector256.IsHardwareAccelerated &&
                index + Vector256<uint>.Count <= pixels.Length)
            {
                Vector256<uint> block = Vector256.Create<uint>(pixels.Slice(index, Vector256<uint>.Count));
                if (Vector256.EqualsAll(block & opaqueAlpha, opaqueAlpha))
                {
                    index += Vector256<uint>.Count;
                    continue;
                }
            }

            // The scalar loop handles at most one block's worth of pixels before the vector test
            // runs again. With 10 pixels, the first 8 are tested as a block and the last 2 always
            // go through the scalar path.
            int limit = Math.Min(pixels.Length, index + Vector256<uint>.Count);
            for (; index < limit; index++)
            {
                PremultiplyPreviewPixel(ref pixels[index]);
            }
        }

        return new BgraFrame(destination, frame.Width, frame.Height);
    }

    /// <summary>
    /// Scales each colour channel by alpha/255 with rounding; alpha 255 keeps the pixel and alpha 0
    /// zeroes it. Example: red 200 at alpha 128 gives (25,600 + 127) / 255 = 100.
    /// </summary>
    private static void PremultiplyPreviewPixel(ref uint pixel)
    {
        uint original = pixel;
        uint alpha = original >> 24;
        if (alpha == 255)
        {
            return;
        }

        if (alpha == 0)
        {
            pixel = 0;
            return;
        }

        pixel =
            alpha << 24 |
            ((((original >> 16) & 0xFF) * alpha + 127) / 255U) << 16 |
            ((((original >> 8) & 0xFF) * alpha + 127) / 255U) << 8 |
            (((original & 0xFF) * alpha + 127) / 255U);
    }

    /// <summary>
    /// The pool is capped at three buffers and is not refilled while closing. A frame goes back
    /// only when its memory spans an entire array from offset 0, so slices and non-array memory are
    /// never pooled.
    /// </summary>
    private void RecyclePreviewPixels(BgraFrame? frame)
    {
        if (frame is null || _closing || _previewPixelPool.Count >= 3)
        {
            return;
        }

        if (System.Runtime.InteropServices.MemoryMarshal.TryGetArray(frame.BgraPixels, out ArraySegment<byte> array) &&
            array.Array is { } owner &&
            array.Offset == 0 &&
            array.Count == owner.Length)
        {
            _previewPixelPool.Add(owner);
        }
    }

    /// <summary>
    /// _previewGpuFrames decides in QueuePreviewCompletion whether to copy pixels or fill a bitmap.
    /// Requeuing while playback is stopped redraws the current frame in the new mode.
    /// </summary>
    private void OnPreviewGpuAvailabilityChanged()
    {
        _previewGpuFrames = _preview.GpuActive;
        if (!_closing && !IsDisposed && !_playbackActive)
        {
            QueueStudioPreview();
        }
    }

    /// <summary>
    /// Reuses a pooled bitmap only when its size matches exactly and disposes the mismatched ones.
    /// A bitmap whose copy throws is disposed rather than pooled.
    /// </summary>
    private Bitmap RentPreviewBitmap(RecordingPreviewFrame frame)
    {
        while (_previewBitmapPool.TryTake(out Bitmap? pooled))
        {
            if (pooled.Width == frame.Width && pooled.Height == frame.Height)
            {
                try
                {
                    CopyFrameToBitmap(frame, pooled);
                    return pooled;
                }
                catch
                {
                    pooled.Dispose();
                    throw;
                }
            }

            pooled.Dispose();
        }

        return CreateBitmap(frame);
    }

    /// <summary>
    /// Keeps at most two spare bitmaps and disposes extras. Taking _presentationSync here lines up
    /// with Dispose, which drains the pool under the same lock after setting _closing.
    /// </summary>
    private void RecyclePreviewBitmap(Bitmap? bitmap)
    {
        if (bitmap is null)
        {
            return;
        }

        lock (_presentationSync)
        {
            if (_closing || _previewBitmapPool.Count >= 2)
            {
                bitmap.Dispose();
                return;
            }

            _previewBitmapPool.Add(bitmap);
        }
    }

    /// <summary>
    /// Tracks the last distinct source frame before the current one. Trace with t=10, 20, 20, 30:
    /// returns null, then 10, then 10 again, then 20. A later t=5 resets the history and returns
    /// null.
    /// </summary>
    private static RecordingPreviewFrame? AdvancePreviewTemporalHistory(
        RecordingPreviewFrame? rawSourceFrame,
        ref RecordingPreviewFrame? latestSourceFrame,
        ref RecordingPreviewFrame? previousDistinctSourceFrame)
    {
        // A missing frame leaves the history untouched.
        if (rawSourceFrame is null)
        {
            return null;
        }

        if (latestSourceFrame is null || rawSourceFrame.Timestamp100Nanoseconds < latestSourceFrame.Timestamp100Nanoseconds)
        {
            // Backward seeks discard the old interval entirely.
            previousDistinctSourceFrame = null;
            latestSourceFrame = rawSourceFrame;
            return null;
        }

        if (rawSourceFrame.Timestamp100Nanoseconds == latestSourceFrame.Timestamp100Nanoseconds)
        {
            // Keep the existing interval; do not let a repeated timestamp erase it.
            return previousDistinctSourceFrame;
        }

        RecordingPreviewFrame latest = latestSourceFrame;
        previousDistinctSourceFrame = latestSourceFrame;
        latestSourceFrame = rawSourceFrame;
        return latest;
    }
    /// <summary>
    /// Maps a project time to a source time inside the normalized trim. When the mapping fails,
    /// only the entrance window [IntroDuration, PreRollDuration), with a positive transition
    /// duration, falls back to the first retained source time; anything else returns null.
    /// hasMappedSourceTimestamp tells callers whether that fallback was taken.
    /// </summary>
    private static long? ResolvePreviewRenderSourceTimestamp(
        RecordingEditState state,
        long projectTimestamp100Nanoseconds,
        out bool hasMappedSourceTimestamp)
    {
        RecordingProjectTimeline timeline = state.ProjectTimeline;
        RecordingTrimRange trim = state.Trim.Normalize(state.Source.Duration100Nanoseconds);
        hasMappedSourceTimestamp = timeline.TryProjectToSource(
            projectTimestamp100Nanoseconds,
            trim.Start100Nanoseconds,
            trim.End100NanosecondsExclusive,
            out long sourceTimestamp);
        if (hasMappedSourceTimestamp)
        {
            return sourceTimestamp;
        }

        // During an entrance transition between the intro and the end of the
        // pre-roll, read the first retained source timestamp.
        if (timeline.EntranceTransitionDuration <= 0 ||
            projectTimestamp100Nanoseconds < timeline.IntroDuration ||
            projectTimestamp100Nanoseconds >= timeline.PreRollDuration)
        {
            return null;
        }

        return ResolveFirstRetainedPreviewSourceTimestamp(state);
    }

    /// <summary>
    /// Picks the earliest-starting clip that overlaps the trim and clamps its start up to the trim
    /// start; with no overlap it returns the trim start. Example: trim [2 s, 10 s) with clips [0, 3
    /// s) and [5, 8 s) yields 2 s.
    /// </summary>
    private static long ResolveFirstRetainedPreviewSourceTimestamp(RecordingEditState state)
    {
        RecordingTrimRange trim = state.Trim.Normalize(state.Source.Duration100Nanoseconds);
        return state.VideoClips
            .Where(clip => clip.End100NanosecondsExclusive > trim.Start100Nanoseconds &&
                clip.Start100Nanoseconds < trim.End100NanosecondsExclusive)
            .OrderBy(static clip => clip.Start100Nanoseconds)
            .Select(clip => Math.Max(trim.Start100Nanoseconds, clip.Start100Nanoseconds))
            .FirstOrDefault(trim.Start100Nanoseconds);
    }

    /// <summary>
    /// Supplies the previous-clip frame for a clip entrance transition after a seek. It applies
    /// only inside the first forcedDuration of the clip that holds the timestamp, where
    /// forcedDuration is clamped to [0, clip length]. It also needs a clip ending exactly where
    /// this clip starts; among several, the latest-starting one is used.
    /// </summary>
    private RecordingPreviewFrame? TryReadForcedClipTransitionPreviewHistory(
        bool previewReadRequiresSeek,
        RecordingEditState state,
        long? sourceTimestamp100Nanoseconds,
        int maximumWidth,
        int maximumHeight,
        CancellationToken cancellation)
    {
        if (!(previewReadRequiresSeek &&
            sourceTimestamp100Nanoseconds is long sourceTimestamp))
        {
            return null;
        }

        RecordingVideoClip? clip = state.VideoClips.FirstOrDefault(item => item.Contains(sourceTimestamp));
        if (clip is null)
        {
            return null;
        }

        RecordingTransitionEdit? forcedTransition = state.ResolveTransitionAtBoundary(
            RecordingTransitionBoundaryKind.VideoClipEntrance,
            clip.Id);
        long clipDuration = Math.Max(0, clip.End100NanosecondsExclusive - clip.Start100Nanoseconds);
        long forcedDuration = Math.Min(
            Math.Max(0, forcedTransition?.Duration100Nanoseconds ?? 0),
            clipDuration);
        long clipLocalTimestamp = sourceTimestamp - clip.Start100Nanoseconds;
        if (forcedDuration <= 0 ||
            clipLocalTimestamp < 0 ||
            clipLocalTimestamp >= forcedDuration)
        {
            return null;
        }

        RecordingVideoClip? previousClip = state.VideoClips
            .Where(item => item.Id != clip.Id &&
                item.End100NanosecondsExclusive == clip.Start100Nanoseconds)
            .OrderByDescending(static item => item.Start100Nanoseconds)
            .FirstOrDefault();
        if (previousClip is null)
        {
            return null;
        }

        // Read the last frame of the preceding clip; only redaction is applied to it.
        long historyTimestamp = Math.Max(
            previousClip.Start100Nanoseconds,
            clip.Start100Nanoseconds - 1);
        // Checks for cancellation before the decode call.
        cancellation.ThrowIfCancellationRequested();
        RecordingPreviewFrame rawSourceFrame = MediaFoundationRecordingReader.ReadPreviewFrameCancellable(
            _source.FilePath,
            historyTimestamp,
            cancellation,
            maximumWidth,
            maximumHeight);
        RecordingPreviewFrame redacted = RecordingRedactionPainter.Apply(rawSourceFrame, state);
        // The decoder's frame time may fall outside the previous clip. Example: previous clip
        // [30,000,000, 50,000,000) reads at 49,999,999 and is clamped into [30,000,000,
        // 49,999,999].
        long clampedTimestamp = Math.Clamp(
            redacted.Timestamp100Nanoseconds,
            previousClip.Start100Nanoseconds,
            Math.Max(previousClip.Start100Nanoseconds, previousClip.End100NanosecondsExclusive - 1));
        return redacted with { Timestamp100Nanoseconds = clampedTimestamp };
    }

    /// <summary>
    /// Never upscales, and each dimension is at least 2. Example: a 1920×1080 source with 960×720
    /// bounds gives scale min(0.5, 0.667) = 0.5 and a 960×540 frame; zero bounds give 2×2.
    /// </summary>
    private RecordingPreviewFrame CreateSyntheticPreviewFrame(
        long timestamp100Nanoseconds,
        int maximumWidth,
        int maximumHeight)
    {
        int sourceWidth = Math.Max(2, _source.Width);
        int sourceHeight = Math.Max(2, _source.Height);
        double scale = Math.Min(1, Math.Min(maximumWidth / (double)sourceWidth, maximumHeight / (double)sourceHeight));
        int width = Math.Max(2, (int)Math.Floor(sourceWidth * scale));
        int height = Math.Max(2, (int)Math.Floor(sourceHeight * scale));

        // No source bytes: an empty frame sized to fit the preview bounds.
        return new RecordingPreviewFrame(
            width,
            height,
            checked(width * 4),
            timestamp100Nanoseconds,
            Array.Empty<byte>());
    }

    /// <summary>
    /// Example: a paused, non-every-frame preview drops a generation 7 result once
    /// _previewGeneration is 9. Any generation below _previewMinimumApplyGeneration is dropped even
    /// during playback.
    /// </summary>
    private bool PreviewPresentationShows(PreviewPresentation presentation)
    {
        // Presentation can happen long after the request finished, so an
        // obsolete frame must not be drawn as current.
        return !_closing && !IsDisposed &&
            !presentation.Cancelled &&
            presentation.Generation >= _previewMinimumApplyGeneration &&
            (presentation.Generation == _previewGeneration ||
                _playbackActive ||
                _previewShowsEveryFrame);
    }

    /// <summary>
    /// Runs on the UI thread through BeginInvoke. Clearing _presentationPosted under the lock lets
    /// the next completion post again. Dropped presentations return all their content to the pools.
    /// </summary>
    private void CompletePreviewWork()
    {
        PreviewPresentation? presentation;
        lock (_presentationSync)
        {
            presentation = _pendingPresentation;
            _pendingPresentation = null;
            _presentationPosted = false;
        }

        if (presentation is null)
        {
            return;
        }

        Bitmap? replacement = presentation.Bitmap;
        if (!PreviewPresentationShows(presentation))
        {
            RecyclePreviewBitmap(replacement);
            RecyclePreviewPixels(presentation.Pixels);
            RecyclePreviewContent(presentation.Scene);
            return;
        }

        // With GPU active, the software image is cleared and the scene is handed over. If the
        // preview gives back a different object, that object is recycled and the tilt is read from
        // the preview. If it gives back the scene itself, the code falls through and draws the
        // scene as a bitmap.
        if (presentation.Scene is { } gpuScene)
        {
            if (_preview.GpuActive)
            {
                Bitmap? retiredSoftware = _previewBitmap;
                _previewBitmap = null;
                _preview.Image = null;
                _previewTilt3D = null;
                RefreshPreviewTransparencyChecker();
                object? retiredGpu = _preview.PresentGpuScene(gpuScene);
                RecyclePreviewBitmap(retiredSoftware);
                if (!ReferenceEquals(retiredGpu, gpuScene))
                {
                    _previewTilt3D = _preview.GpuSceneTilt3DPlateToOutput is { } plateToOutput
                        ? new StudioPreviewTilt3D(plateToOutput, gpuScene.Width, gpuScene.Height)
                        : null;
                    RecyclePreviewContent(retiredGpu);
                    return;
                }
            }

            // Software fallback for a scene: render it to a bitmap, then recycle the scene.
            replacement = gpuScene.CreateBitmap();
            RecyclePreviewContent(gpuScene);
        }
        else if (presentation.Pixels is { } framePixels)
        {
            // Same pattern for packed pixels, except the tilt comes from the presentation and is
            // set before presenting.
            if (_preview.GpuActive)
            {
                Bitmap? retiredSoftware = _previewBitmap;
                _previewBitmap = null;
                _preview.Image = null;
                _previewTilt3D = presentation.Tilt3D;
                RefreshPreviewTransparencyChecker();
                object? frameRetired = _preview.PresentGpuFrame(framePixels);
                RecyclePreviewBitmap(retiredSoftware);
                if (!ReferenceEquals(frameRetired, framePixels))
                {
                    RecyclePreviewContent(frameRetired);
                    return;
                }
            }

            // Software fallback: build a premultiplied bitmap from the packed pixels and return
            // the buffer to the pool.
            replacement = RecordingEditorPreviewBox.CreatePremultipliedBitmap(framePixels);
            RecyclePreviewPixels(framePixels);
        }

        // No content to show. The current image stays, any failure is reported, and the status
        // text changes only while playback is stopped.
        if (replacement is null)
        {
            if (presentation.Failure is not null)
            {
                UiWorkJournal.Report("recording-preview", presentation.Failure);
            }
            if (!_playbackActive)
            {
                _status.Text = presentation.Failure is null
                    ? "Preview unavailable. The completed MP4 is still safe on disk."
                    : "Preview unavailable: " + presentation.Failure.Message;
            }
            return;
        }

        // The new bitmap is assigned to the control before any GPU frame is released, and the old
        // bitmap is recycled only after it is no longer displayed.
        Bitmap? previous = _previewBitmap;
        _previewBitmap = replacement;
        _previewTilt3D = presentation.Tilt3D;
        RefreshPreviewTransparencyChecker();
        _preview.Image = replacement;
        RecyclePreviewContent(_preview.ReleaseGpuFrame());
        RecyclePreviewBitmap(previous);
    }

    /// <summary>
    /// The bitmap is created premultiplied and is disposed if the copy throws.
    /// </summary>
    private static Bitmap CreateBitmap(RecordingPreviewFrame frame)
    {
        Bitmap bitmap = new(frame.Width, frame.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            CopyFrameToBitmap(frame, bitmap);
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The locked format is Format32bppArgb over a PArgb bitmap. The bytes are copied in unchanged,
    /// with Width*4 bytes per row, so any padding in the frame stride is skipped.
    /// </summary>
    private static void CopyFrameToBitmap(RecordingPreviewFrame frame, Bitmap bitmap)
    {
        System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
            new Rectangle(0, 0, frame.Width, frame.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Each row is copied using the frame's stride on the source side and the locked data's
            // stride on the destination side.
            for (int row = 0; row < frame.Height; row++)
            {
                int source = checked(row * frame.Stride);
                IntPtr destination = IntPtr.Add(data.Scan0, checked(row * data.Stride));
                System.Runtime.InteropServices.Marshal.Copy(frame.BgraPixels, source, destination, checked(frame.Width * 4));
            }
        }
        finally
        {
            // The bitmap is unlocked in finally even if a row copy throws.
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Refuses while an export, a save or a close is underway. The pending edit gesture is
    /// committed first so the snapshot includes it. Save-as, or having no project path, prompts for
    /// a file; cancelling that dialog returns false before any busy state is set.
    /// </summary>
    private async Task<bool> SaveRecordingProjectAsync(bool saveAs)
    {
        if (_activeExportCancellation is not null || _savingProject || _closing || IsDisposed)
        {
            return false;
        }

        CommitRecordingEditHistoryGesture();
        string? projectPath = saveAs ? null : _recordingProjectPath;
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            using SaveFileDialog dialog = new()
            {
                AddExtension = true,
                DefaultExt = RecordingEditProjectStore.Extension.TrimStart('.'),
                Filter = "GaldaVio Video Project (*" + RecordingEditProjectStore.Extension + ")|*" +
                    RecordingEditProjectStore.Extension,
                FileName = Path.GetFileNameWithoutExtension(_source.FilePath) + RecordingEditProjectStore.Extension,
                InitialDirectory = Path.GetDirectoryName(_source.FilePath),
                OverwritePrompt = true,
                RestoreDirectory = true,
                Title = "Save editable video project"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }

            projectPath = dialog.FileName;
        }

        try
        {
            _savingProject = true;
            SetStudioBusy("save", true);
            _status.Text = "Saving editable video project…";
            // State and revision are captured before the await. An edit made during the save
            // leaves _recordingEditRevision newer than the persisted revision.
            RecordingEditState snapshot = _state;
            long revision = _recordingEditRevision;
            // The write runs on the thread pool; ConfigureAwait(true) resumes on the UI thread so
            // controls and fields can be updated.
            await Task.Run(() => RecordingEditProjectStore.SaveAsync(snapshot, projectPath, CancellationToken.None)).ConfigureAwait(true);
            if (IsDisposed)
            {
                return false;
            }

            _recordingProjectPath = Path.GetFullPath(projectPath);
            _recordingLastPersistedRevision = revision;
            _status.Text = "Saved editable video project • " + Path.GetFileName(_recordingProjectPath) + ".";
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            UiWorkJournal.Report("recording-project-save", exception);
            if (!IsDisposed)
            {
                _status.Text = "Video project could not be saved: " + exception.Message;
            }

            return false;
        }
        finally
        {
            _savingProject = false;
            SetStudioBusy("save", false);
            // A close requested during the save is posted once the save finishes, also after a
            // failed save.
            if (_closeAfterProjectSave && !_closing && !IsDisposed)
            {
                _closeAfterProjectSave = false;
                BeginInvoke(Close);
            }
        }
    }

    /// <summary>
    /// Escape cascade: cancel export, close a popover, cancel a preview interaction, leave the cut
    /// tool, return to the select tool, clear the selection, otherwise close. Only some branches
    /// set Handled, but every branch suppresses the key press and returns true.
    /// </summary>
    private bool TryHandleRecordingEscape(KeyEventArgs eventArgs)
    {
        if (eventArgs.KeyCode != Keys.Escape)
        {
            return false;
        }

        if (_activeExportCancellation is not null)
        {
            CancelActiveExport();
        }
        else if (CloseStudioPopover(true))
        {
            eventArgs.Handled = true;
        }
        else if (CancelStudioPreviewInteraction())
        {
            eventArgs.Handled = true;
        }
        else if (_studioCutToolActive)
        {
            SetStudioCutToolActive(false);
        }
        else if (_studioToolMode != RecordingEditorToolMode.Select ||
            _interactionStart.HasValue)
        {
            SetStudioToolMode(RecordingEditorToolMode.Select);
        }
        else if (ClearStudioSelection())
        {
            eventArgs.Handled = true;
        }
        else
        {
            Close();
        }

        eventArgs.SuppressKeyPress = true;
        return true;
    }

    /// <summary>
    /// Ctrl+S saves, Ctrl+Shift+S saves as, and Ctrl+O opens; any Alt combination is ignored. The
    /// save task is not awaited.
    /// </summary>
    private bool TryHandleRecordingProjectShortcut(KeyEventArgs eventArgs)
    {
        if (!eventArgs.Control || eventArgs.Alt)
        {
            return false;
        }

        if (eventArgs.KeyCode == Keys.S)
        {
            _ = SaveRecordingProjectAsync(eventArgs.Shift);
        }
        else if (!eventArgs.Shift && eventArgs.KeyCode == Keys.O)
        {
            OpenRecordingProject();
        }
        else
        {
            return false;
        }

        eventArgs.Handled = true;
        eventArgs.SuppressKeyPress = true;
        return true;
    }

    /// <summary>
    /// The chosen project opens through RecordingEditorHost with this editor's theme, output
    /// quality, resolution and auto-zoom settings; this form stays open. The dialog starts in the
    /// project's folder, or in the recording's folder when there is no project.
    /// </summary>
    private void OpenRecordingProject()
    {
        if (_activeExportCancellation is not null || _closing || IsDisposed)
        {
            return;
        }

        using OpenFileDialog dialog = new()
        {
            CheckFileExists = true,
            Filter = "GaldaVio Video Project (*" + RecordingEditProjectStore.Extension + ")|*" +
                RecordingEditProjectStore.Extension,
            InitialDirectory = _recordingProjectPath is null
                ? Path.GetDirectoryName(_source.FilePath)
                : Path.GetDirectoryName(_recordingProjectPath),
            RestoreDirectory = true,
            Title = "Open editable video project"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        RecordingEditorHost.ShowProject(
            dialog.FileName,
            _themePreference,
            _state.OutputQuality,
            _state.OutputResolution,
            null,
            _autoZoomSettings);
        _status.Text = "Opening editable video project • " + Path.GetFileName(dialog.FileName) + ".";
    }

    /// <summary>
    /// Explorer is started with /select so the recording file is highlighted. The async void method
    /// catches its own exceptions, and the launch is skipped if the editor's lifetime token is
    /// already cancelled.
    /// </summary>
    private async void OpenRecordingFolder()
    {
        try
        {
            await Task.Run(() =>
            {
                ProcessStartInfo startInfo = new("explorer.exe", "/select,\"" + _source.FilePath + "\"")
                {
                    UseShellExecute = true
                };
                using Process? _ = Process.Start(startInfo);
            }, _editorLifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("recording-folder-open", exception);
            if (!_closing && !IsDisposed)
            {
                _status.Text = "The recording folder could not be opened: " + exception.Message;
            }
        }
    }

    /// <summary>
    /// Every time helper below normalizes the trim against the source duration on each call, so all
    /// of them follow the current _state.
    /// </summary>
    private long ProjectDuration100Nanoseconds()
    {
        RecordingTrimRange trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        return StudioPlaybackState.ProjectTimeline.ProjectDurationForSourceRange(
            trim.Start100Nanoseconds,
            trim.End100NanosecondsExclusive);
    }

    private long SourceToProjectTimestamp(long sourceTimestamp100Nanoseconds)
    {
        RecordingTrimRange trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        // The clamp includes the trim end, so times past the end map to the project time of the
        // trim end.
        long clampedSource = Math.Clamp(
            sourceTimestamp100Nanoseconds,
            trim.Start100Nanoseconds,
            trim.End100NanosecondsExclusive);
        return StudioPlaybackState.ProjectTimeline.SourceToProject(clampedSource, trim.Start100Nanoseconds);
    }

    private long SourceEndToProjectTimestamp(long sourceEnd100Nanoseconds)
    {
        RecordingTrimRange trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        return StudioPlaybackState.ProjectTimeline.SourceEndToProject(
            Math.Clamp(sourceEnd100Nanoseconds, trim.Start100Nanoseconds, trim.End100NanosecondsExclusive),
            trim.Start100Nanoseconds);
    }

    private bool TryProjectToSourceTimestamp(
        long projectTimestamp100Nanoseconds,
        out long sourceTimestamp100Nanoseconds)
    {
        RecordingTrimRange trim = _state.Trim.Normalize(_source.Duration100Nanoseconds);
        return StudioPlaybackState.ProjectTimeline.TryProjectToSource(
            projectTimestamp100Nanoseconds,
            trim.Start100Nanoseconds,
            trim.End100NanosecondsExclusive,
            out sourceTimestamp100Nanoseconds);
    }

    /// <summary>
    /// Bumping the generation under _previewSync makes in-flight results stale for
    /// PreviewPresentationShows, and the current decode token is cancelled.
    /// </summary>
    private void CancelPreviewDecode()
    {
        CancellationTokenSource? token;
        lock (_previewSync)
        {
            _previewGeneration++;
            token = _previewDecodeCancellation;
            token?.Cancel();
        }
    }

    /// <summary>
    /// Rounds away from zero to whole 100 ns ticks. Example: 1.23456789 s becomes 12,345,678.9 and
    /// rounds to 12,345,679.
    /// </summary>
    private static long SecondsToTimestamp(decimal seconds) =>
        (long)decimal.Round(seconds * TimeSpan.TicksPerSecond, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Negative timestamps become 0 seconds.
    /// </summary>
    private static decimal TimestampToSeconds(long timestamp100Nanoseconds) =>
        Math.Max(0, timestamp100Nanoseconds / (decimal)TimeSpan.TicksPerSecond);

    private static string FormatTime(long timestamp100Nanoseconds) =>
        RecordingTimecode.Format(timestamp100Nanoseconds);

    /// <summary>
    /// Uses 1,024-based units. Example: 1,572,864 bytes shows as 1.5 MB; anything under 1 MiB is
    /// shown in KB, and negative sizes show as 0.0 KB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824L)
        {
            return $"{bytes / 1_073_741_824.0:0.0} GB";
        }

        if (bytes >= 1_048_576L)
        {
            return $"{bytes / 1_048_576.0:0.0} MB";
        }

        return $"{Math.Max(0, bytes) / 1_024.0:0.0} KB";
    }

    protected override void OnVisibleChanged(EventArgs eventArgs)
    {
        base.OnVisibleChanged(eventArgs);
        if (!Visible)
        {
            // Stop any transition audition while the editor is hidden.
            StopStudioTransitionAudition(false);
        }
    }

    /// <summary>
    /// _editorResourcesDisposed makes cleanup run once. _closing is set before anything is
    /// cancelled so the pools stop accepting buffers and new completions are dropped. A running
    /// preview worker is woken through its signal; the signal is disposed here only if the worker
    /// never started. The pending presentation and pooled bitmaps are disposed under
    /// _presentationSync before the displayed bitmap and caches.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_editorResourcesDisposed)
        {
            _editorResourcesDisposed = true;
            StopStudioTransitionAudition(false);
            _closing = true;
            _editorLifetime.Cancel();
            StopPlayback(false);
            CancelActiveExport();
            CancelPreviewDecode();
            Task? worker = _previewWorkerTask;
            if (worker is not null && !worker.IsCompleted)
            {
                _previewWorkSignal.Set();
            }
            else if (!_previewWorkerStarted)
            {
                _previewWorkSignal.Dispose();
            }

            _playbackFrameClock?.Dispose();
            _playbackFrameClock = null;
            _captionTextRecompositionTimer.Dispose();
            _mediaPlayback?.Dispose();
            _mediaPlayback = null;
            _mediaPlaybackSourcePath = null;
            DeleteEditedAudioPreviewFile();
            lock (_presentationSync)
            {
                _pendingPresentation?.Bitmap?.Dispose();
                _pendingPresentation = null;
                while (_previewBitmapPool.TryTake(out Bitmap? pooled))
                {
                    pooled.Dispose();
                }
                _previewPixelPool.Clear();
                _previewOverlayPool.Clear();
            }
            _previewBitmap?.Dispose();
            _previewBitmap = null;
            _studioMenuChoiceFont.Dispose();
            _studioPaintCache.Dispose();
        }

        base.Dispose(disposing);
    }
}
