/*
 * Opens the recording editor on its own STA thread, either for a just-finished recording (Show) or
 * for a saved project file (ShowProject). Each path first does the slow work on thread-pool tasks.
 * PrepareSource checks that the video can be decoded, starts background warm-ups, re-reads
 * duration and frame rate from the file and runs timeline analysis; Show also loads the default
 * brand kit. Only after that does a background STA thread build RecordingEditorForm, configure it
 * and run its message loop. Failures at either stage are journaled and shown in an error dialog
 * that names the file left untouched on disk.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// Opens the non-destructive editor over a recording whose finalized MP4 is already safe
/// on disk. The tray callback transfers that file handoff to a thread-owned WinForms UI;
/// completion order, cancellation, diagnostics, and project recovery stay in the editor.
/// </summary>
internal static class RecordingEditorHost
{
    /// <summary>
    /// Show is async void, so no exception may escape it: the outer catch covers setup and the
    /// thread's own catch covers the editor. The optional shown callback fires at most once,
    /// whether the window appears, setup fails or the editor thread ends.
    /// </summary>
    public static async void Show(RecordingResult result, AppSettings settings, Action? shown = null)
    {
        // handedOff is the once-flag for ReportShown; it is shared by the setup path and the
        // editor thread, which can both reach ReportShown.
        int handedOff = 0;
        string? filePath = null;
        void ReportShown()
        {
            // Interlocked.Exchange returns the previous value, so only the call that flips 0 to 1
            // runs the callback. Later calls, such as the finally after Shown already fired,
            // return at once.
            if (shown is null || Interlocked.Exchange(ref handedOff, 1) != 0) return;
            // A throwing callback is journaled rather than rethrown, so it cannot end the editor
            // thread or escape the async void method.
            try { shown(); }
            catch (Exception exception) { UiWorkJournal.Report("recording-editor-hand-off", exception); }
        }
        try
        {
            ArgumentNullException.ThrowIfNull(result);
            ArgumentNullException.ThrowIfNull(settings);
            var fallbackSource = RecordingEditSourceInfo.FromRecordingResult(result);
            // filePath is captured before any slow step so both failure paths can name the saved
            // MP4. It stays null only if the argument checks or FromRecordingResult throw.
            filePath = fallbackSource.FilePath;
            var themePreference = settings.EditorTheme;
            var theme = EditorThemePalette.Resolve(themePreference);
            // Enum.IsDefined rejects out-of-range values stored in settings, falling back to High
            // quality and, below, to Source resolution.
            RecordingQualityPreset defaultOutputQuality = Enum.IsDefined(settings.RecordingQuality)
                ? settings.RecordingQuality
                : RecordingQualityPreset.High;
            RecordingResolutionPreset defaultOutputResolution = Enum.IsDefined(settings.RecordingResolution)
                ? settings.RecordingResolution
                : RecordingResolutionPreset.Source;

            var sensitivity = settings.RecordingAutoZoomSensitivity;
            // Because of ConfigureAwait(false), everything after this await, including creating
            // the editor thread, runs on a thread-pool thread rather than the caller's thread.
            var prepared = await Task.Run(() => PrepareSource(
                fallbackSource,
                sensitivity)).ConfigureAwait(false);
            // LoadDefaultBrand yields null when there is no default kit, and the editor then
            // starts without a brand.
            var brand = await Task.Run(() => LoadDefaultBrand(settings)).ConfigureAwait(false);
            // The editor gets its own thread and message loop; IsBackground means this thread does
            // not keep the process alive.
            var thread = new Thread(() =>
            {
                try
                {
                    // The DPI mode is set on this thread before the form is created, because it
                    // must be chosen before any window exists.
                    Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                    var source = prepared.Source;
                    GaldaVioThemeCatalog.RefreshFontsIfIdle();
                    // The using disposes the form when Application.Run returns after the window
                    // closes.
                    using var editor = new RecordingEditorForm(source, theme, themePreference,
                        defaultOutputQuality, defaultOutputResolution, timelineAnalysis: prepared.Analysis,
                        startingBrand: brand);
                    editor.ConfigureCursorIdleDefaults(settings.RecordingHideCursorWhenIdle, settings.RecordingCursorIdleSeconds);
                    editor.UseBrandKitLibrary(settings);
                    editor.UseAutoZoomPreferences(settings);
                    editor.EnableRecordingAutosave();
                    editor.QueueInitialPreviewOnHandleCreated();
                    // Shown releases the caller as soon as the window first appears, not when it
                    // closes.
                    editor.Shown += (_, _) => ReportShown();
                    Application.Run(editor);
                }
                catch (Exception exception)
                {
                    // After this catch, the finally still calls ReportShown, so the caller is
                    // released even if the form never appeared.
                    ShowEditorFailure(filePath, exception);
                }
                finally { ReportShown(); }
            })
            { IsBackground = true, Name = "GaldaVio recording editor" };
            // WinForms requires a single-threaded apartment, and it must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        catch (Exception exception)
        {
            ShowEditorFailure(filePath, exception);
            // On setup failure no thread was started, so the callback is released here instead.
            ReportShown();
        }
    }

    /// <summary>
    /// Opens a saved project. Unlike Show, it has no hand-off callback, brand kit or cursor idle
    /// defaults, and it applies auto-zoom preferences only when settings are supplied. For a
    /// recovery, content is loaded from projectPath while the editor is given the manifest's
    /// OriginalProjectPath.
    /// </summary>
    public static async void ShowProject(
        string projectPath,
        EditorThemePreference themePreference,
        RecordingQualityPreset defaultOutputQuality,
        RecordingResolutionPreset defaultOutputResolution,
        EditorRecoveryEntry? recovered = null,
        AppSettings? settings = null)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
            // The failure handler below uses the raw projectPath, because fullProjectPath exists
            // only if this call succeeds.
            string fullProjectPath = Path.GetFullPath(projectPath);
            string? editorProjectPath = recovered is null
                ? fullProjectPath
                : recovered.Manifest.OriginalProjectPath;
            var theme = EditorThemePalette.Resolve(themePreference);
            var project = await Task.Run(() => RecordingEditProjectStore.LoadAsync(
                fullProjectPath, CancellationToken.None)).ConfigureAwait(false);
            // No sensitivity is passed, so project analysis always uses the Balanced default
            // rather than a saved setting.
            var prepared = await Task.Run(() => PrepareSource(project.Source)).ConfigureAwait(false);

            var thread = new Thread(() =>
            {
                try
                {
                    Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                    var source = prepared.Source;
                    GaldaVioThemeCatalog.RefreshFontsIfIdle();
                    using var editor = new RecordingEditorForm(source, theme, themePreference,
                        defaultOutputQuality, defaultOutputResolution, project, editorProjectPath,
                        prepared.Analysis);
                    if (settings is not null) editor.UseAutoZoomPreferences(settings);
                    // recovered may be null here, which is the normal case for a project that is
                    // not being restored.
                    editor.EnableRecordingAutosave(recovered);
                    editor.QueueInitialPreviewOnHandleCreated();
                    Application.Run(editor);
                }
                catch (Exception exception) { ShowProjectFailure(fullProjectPath, exception); }
            })
            { IsBackground = true, Name = "GaldaVio recording project editor" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        catch (Exception exception) { ShowProjectFailure(projectPath, exception); }
    }

    /// <summary>
    /// Runs on the caller's thread; both hosts call it inside Task.Run. The AV1 check throws before
    /// any other work, so an undecodable file never reaches the editor. Warm-ups and LUT preloading
    /// are started and never awaited. Duration and frame rate are then re-read from the file, and
    /// the analysis runs on those effective values so the timeline matches the decodable stream.
    /// </summary>
    internal static (RecordingEditSourceInfo Source, RecordingEditTimelineAnalysis Analysis)
        PrepareSource(
            RecordingEditSourceInfo source,
            RecordingAutoZoomSensitivity sensitivity = RecordingAutoZoomSensitivity.Balanced)
    {
        MediaFoundationRecordingReader.ThrowIfAv1CannotBeDecoded(source.FilePath);
        WarmPreviewPipeline(source.FilePath);
        RecordingEditorForm.PreparePresentationFonts();
        _ = Task.Run(() =>
        {
            // Reading each preset's Cube forces it to load. Failures are journaled only and never
            // block opening.
            try { foreach (var preset in RecordingLutPresets.All) _ = preset.Cube; }
            catch (Exception exception) { UiWorkJournal.Report("recording-lut-preload", exception); }
        });
        // The with-expression copies the source record, replacing only the two timing fields. Each
        // reader receives the value already on the source as its second argument.
        var effective = source with
        {
            Duration100Nanoseconds = MediaFoundationRecordingReader.ReadDecodableVideoDuration100Nanoseconds(
                source.FilePath, source.Duration100Nanoseconds),
            SourceFrameRate = MediaFoundationRecordingReader.ReadNativeVideoFrameRate(
                source.FilePath, source.SourceFrameRate)
        };
        var analysis = RecordingEditTimelineAnalyzer.Analyze(effective, sensitivity);
        return (effective, analysis);
    }

    /// <summary>
    /// Starts two independent fire-and-forget tasks. Nothing awaits them, and their failures are
    /// only journaled, so a failed warm-up never stops the editor from opening.
    /// </summary>
    private static void WarmPreviewPipeline(string path)
    {
        _ = Task.Run(() =>
        {
            try
            {
                // Only reading these properties matters; their values are discarded.
                _ = SkiaGpu.Available;
                _ = NvencH264Encoder.SupportsAv1;
            }
            catch (Exception exception)
            {
                UiWorkJournal.Report("recording-preview-warm-gpu", exception);
            }
        });
        _ = Task.Run(() =>
        {
            try
            {
                // A 1280x720 hardware-capable decoder is opened, frame 0 is read with a forced
                // seek, and the decoder is disposed when this block ends.
                using var warmed = MediaFoundationRecordingReader.OpenPreviewDecoder(
                    path, 1280, 720, allowHardware: true);
                _ = warmed.ReadFrame(0, forceSeek: true, CancellationToken.None);
            }
            catch (Exception exception)
            {
                UiWorkJournal.Report("recording-preview-warm-decoder", exception);
            }
        });
    }

    /// <summary>
    /// The journal entry is written first so the error is kept even if the dialog fails. The empty
    /// catch keeps a dialog failure from throwing out of the catch blocks that call this method.
    /// </summary>
    private static void ShowEditorFailure(string? filePath, Exception exception)
    {
        UiWorkJournal.Report("recording-editor-open", exception);
        try
        {
            // When the path is unknown, a generic reassurance is shown instead of an empty path.
            string safety = string.IsNullOrWhiteSpace(filePath)
                ? "Your completed recording remains safe on disk."
                : $"Your saved MP4 remains safe on disk:\n\n{filePath}";
            StartupDialog.ShowError(
                "GaldaVio Pro recording editor failed",
                "The video editor could not continue. " + safety + "\n\n" + exception.Message);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Mirrors ShowEditorFailure for the project path: it journals first, then shows a best-effort
    /// dialog whose own failure is swallowed.
    /// </summary>
    private static void ShowProjectFailure(string projectPath, Exception exception)
    {
        UiWorkJournal.Report("recording-project-open", exception);
        try
        {
            string safety = string.IsNullOrWhiteSpace(projectPath)
                ? "No project or source media was modified."
                : $"The project and its source media remain unchanged:\n\n{projectPath}";
            StartupDialog.ShowError(
                "GaldaVio Pro recording project failed",
                "The video project could not be opened. " + safety + "\n\n" + exception.Message);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns null when FindDefault finds no kit; otherwise it pairs the kit with its background
    /// bytes, which may themselves be null.
    /// </summary>
    private static (BrandKit Brand, byte[]? Background)? LoadDefaultBrand(AppSettings settings)
    {
        var brand = BrandKits.FindDefault(settings);
        return brand is null ? null : (brand, BrandKits.LoadDefaultBackground(brand, new AppPaths()));
    }
}
