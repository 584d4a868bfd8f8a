/*
 * Routes every request the tray receives to the capture, recording, OCR and walkthrough
 * coordinators, then reports the outcome through the tray window. Tray menu commands, registered
 * hotkeys and incoming CaptureIntent values all pass through routing methods, which hand the
 * request to the welcome tutorial while it is open. Each Request method takes its own lock and
 * refuses to start while its previous task is still running. Otherwise it starts the work with
 * Task.Run and stores the task, so later requests, the welcome steps and exit can find it. One
 * AppSettings instance is shared by everything: reads of several fields happen under a lock on it,
 * saves are serialized by a one-slot semaphore, and the shutdown token goes to every long-running
 * call until RequestExit or Dispose cancels it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using GaldaVio.Automation;

namespace GaldaVio.App;

/// <summary>
/// Disposes the recording, OCR, window and area coordinators it is given, together with the tray
/// window and history store it creates. The caller therefore must not dispose those coordinators as
/// well.
/// </summary>
internal sealed class TrayAgent : IDisposable
{
    /// <summary>
    /// Full-display and all-displays captures go here; area, window and scrolling captures use the
    /// coordinators below.
    /// </summary>
    private readonly CaptureCoordinator _coordinator;
    private readonly AreaCaptureCoordinator _areaCoordinator;
    private readonly WindowCaptureCoordinator _windowCoordinator;
    private readonly ScrollingCaptureCoordinator _scrollingCoordinator;
    private readonly RecordingCoordinator _recordingCoordinator;
    private readonly OcrCoordinator _ocrCoordinator;
    private readonly CaptureDeliveryService _delivery;
    private readonly DiagnosticsJournal _diagnostics;
    private readonly AppPaths _paths;
    private readonly SettingsStore _settingsStore;
    private readonly CaptureHistoryStore _historyStore;
    private readonly AppUpdateService _updateService;
    private readonly NativeTrayWindow _window;
    /// <summary>
    /// Every coordinator call, file load and background delay receives this token. It is cancelled
    /// by RequestExit and by Dispose, and Dispose disposes it last.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards both _captureTask and the _historyTask chain, so a capture dispatch and a history
    /// enqueue never interleave their reads and writes.
    /// </summary>
    private readonly object _captureSync = new();
    /// <summary>
    /// Shared by RequestRecording and RequestRehearsal, which both store into _recordingTask, so a
    /// rehearsal and a recording can never run at the same time.
    /// </summary>
    private readonly object _recordingSync = new();
    private readonly object _ocrSync = new();
    /// <summary>
    /// One permit. The settings window callback, welcome completion and the History window's save
    /// each hold it across their save. RequestExit takes it and gives it back at once, only to wait
    /// out a save in flight.
    /// </summary>
    private readonly SemaphoreSlim _settingsSaveGate = new(1, 1);
    /// <summary>
    /// Written with Volatile.Write from the background thread that presents a capture, and read by
    /// the pin-last-capture hotkey on another thread.
    /// </summary>
    private string? _lastCapturePath;
    /// <summary>
    /// 0 or 1, switched with Interlocked.Exchange so a second update check started while one runs
    /// returns at once.
    /// </summary>
    private int _updateInFlight;
    private int _exitInFlight;
    /// <summary>
    /// The reference is assigned once in the constructor and never replaced, so it can double as a
    /// lock object. Settings edits are merged or written into this same instance rather than
    /// swapped in.
    /// </summary>
    private AppSettings _settings;
    internal AppSettings CurrentSettings => _settings;
    private Task? _captureTask;
    private Task? _recordingTask;
    private Task? _ocrTask;
    /// <summary>
    /// Starts completed, so the first queued history write runs as soon as it is chained on.
    /// </summary>
    private Task _historyTask = Task.CompletedTask;
    private readonly object _welcomeBrandSync = new();
    /// <summary>
    /// Tail of the chain of welcome brand choices; each new choice is chained after it.
    /// </summary>
    private Task _welcomeBrandWork = Task.CompletedTask;
    private bool _disposed;
    /// <summary>
    /// Id of the brand kit the welcome window added last, so the next choice can find and remove
    /// exactly that kit.
    /// </summary>
    private string? _welcomeKitId;
    /// <summary>
    /// Set to 1 when a recording ends with a file. A welcome step resets it to 0 first and reads it
    /// afterwards to decide the check mark.
    /// </summary>
    private int _lastRecordingSucceeded;
    /// <summary>
    /// Written after every capture (1 on success, 0 otherwise). A welcome step reads it once the
    /// capture task has finished.
    /// </summary>
    private int _lastCaptureSucceeded;

    public TrayAgent(
        CaptureCoordinator coordinator,
        AreaCaptureCoordinator areaCoordinator,
        WindowCaptureCoordinator windowCoordinator,
        ScrollingCaptureCoordinator scrollingCoordinator,
        RecordingCoordinator recordingCoordinator,
        OcrCoordinator ocrCoordinator,
        CaptureDeliveryService delivery,
        DiagnosticsJournal diagnostics,
        AppPaths paths)
    {
        // Runs first in the constructor, before anything that draws themed UI; Dispose later calls
        // its Shutdown.
        WindowsAppearanceCache.Initialize();
        _coordinator = coordinator;
        _areaCoordinator = areaCoordinator;
        _windowCoordinator = windowCoordinator;
        // A window picked inside the area picker is captured by the window coordinator with
        // transparent content, not as a plain rectangle of the screen.
        _areaCoordinator.WindowCaptureHandler = (window, action, previewReady, token) =>
            _windowCoordinator.CaptureKnownWindowAsync(
                window, WindowCaptureOptions.ContentTransparent, action, token, previewReady);
        // The area picker passes its selection back through this, and HandOffAreaPick turns it
        // into a capture or a recording request.
        _areaCoordinator.HandOffRequested = HandOffAreaPick;
        _scrollingCoordinator = scrollingCoordinator;
        _recordingCoordinator = recordingCoordinator;
        _ocrCoordinator = ocrCoordinator;
        _delivery = delivery;
        _diagnostics = diagnostics;
        _paths = paths;
        _settingsStore = new SettingsStore(paths);
        _historyStore = new CaptureHistoryStore(paths);
        _updateService = new AppUpdateService(paths);
        // Each call below reads from the loaded settings, so the load has to come first.
        // CaptureTextCopy receives the same instance, so later merges into _settings are visible
        // to it.
        _settings = _settingsStore.Load();
        CaptureTextCopy.Settings = _settings;
        // The aero tint is configured before the theme is activated, the same order the
        // settings-save callback uses.
        GaldaVio.Windows.GaldaVioThemeCatalog.ConfigureAero(
            _settings.AeroTint, _settings.AeroTintStrength);
        GaldaVio.Windows.GaldaVioThemeCatalog.Activate(
            _settings.ThemeId, _settings.UiFont, _settings.UiFontWeightShift, _settings.UiFontItalic);
        MotionPolicy.Initialize(_settings.Animations);
        ScreenCaptureExclusion.ConfigureApplicationWindows(_settings.HideGaldaVioFromCaptures);
        _delivery.Configure(_settings);
        _areaCoordinator.Configure(_settings);
        // The window is created before ApplyHotkeys because hotkey registration goes through it.
        // Its command callback gives walkthrough commands the first look.
        _window = new NativeTrayWindow(
            command =>
            {
                // Walkthrough commands first; everything else is a regular
                // tray command.
                if (!HandleWalkthroughCommand(command))
                {
                    HandleTrayCommand(command);
                }
            },
            HandleHotkey,
            _settings);
        // Any shortcut that cannot be registered is reported as a notification instead of failing
        // construction.
        ApplyHotkeys();
    }

    /// <summary>
    /// Chooses one notification per recovery outcome. A missing journal or the None outcome shows
    /// nothing. For example, PartialRecovered with an output file name produces "Previous recording
    /// recovered" naming that file, styled as success, while the three removal and deferral
    /// outcomes are styled as failures.
    /// </summary>
    public void PresentRecordingRecovery(RecordingRecoveryResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (!result.JournalFound || result.Outcome == RecordingRecoveryOutcome.None)
        {
            return;
        }

        (string Title, string Body, bool Success) notification = result.Outcome switch
        {
            RecordingRecoveryOutcome.PartialRecovered => (
                "Previous recording recovered",
                string.IsNullOrWhiteSpace(result.OutputFileName)
                    ? "GaldaVio Pro recovered the interrupted recording and saved it to the recording output folder."
                    : $"GaldaVio Pro recovered the interrupted recording as {result.OutputFileName}.",
                true),
            RecordingRecoveryOutcome.FinalAlreadyPresent => (
                "Previous recording is safe",
                string.IsNullOrWhiteSpace(result.OutputFileName)
                    ? "GaldaVio Pro found that the interrupted recording had already been saved successfully."
                    : $"GaldaVio Pro found that {result.OutputFileName} had already been saved successfully.",
                true),
            RecordingRecoveryOutcome.PartialMissing => (
                "Previous recording was interrupted",
                "GaldaVio Pro detected an interrupted recording, but no recoverable partial video remained.",
                false),
            RecordingRecoveryOutcome.PartialUnrecoverableRemoved => (
                "Previous recording could not be recovered",
                "GaldaVio Pro found the interrupted partial video, but Windows could not decode it safely. The unusable temporary file was removed.",
                false),
            RecordingRecoveryOutcome.InvalidJournalRemoved => (
                "Previous recording recovery was reset",
                "GaldaVio Pro found invalid recording recovery data and removed it safely. No user recording file was modified.",
                false),
            RecordingRecoveryOutcome.RecoveryDeferred => (
                "Previous recording still needs recovery",
                "GaldaVio Pro could not safely complete recording recovery on this startup. Recovery information was kept so it can be retried later.",
                false),
            _ => (string.Empty, string.Empty, false)
        };
        // Only the default arm produces an empty title, so an outcome not listed above stays
        // silent.
        if (notification.Title.Length > 0)
        {
            _window.ShowNotification(notification.Title, notification.Body, notification.Success);
        }
    }

    /// <summary>
    /// The welcome tutorial gets the first look. Capture and record kinds return as soon as their
    /// task is started, so awaiting this method does not wait for the capture itself; the
    /// file-based kinds are awaited until their file is loaded and shown. A kind without a case
    /// here is ignored.
    /// </summary>
    public async Task HandleIntentAsync(CaptureIntent intent)
    {
        if (await TryHandleIntentThroughWelcomeAsync(intent))
        {
            return;
        }
        switch (intent.Kind)
        {
            case CaptureIntentKind.CaptureFullscreen:
            case CaptureIntentKind.CaptureAllDisplays:
            case CaptureIntentKind.CaptureArea:
            case CaptureIntentKind.CapturePreviousArea:
            case CaptureIntentKind.CaptureWindow:
            case CaptureIntentKind.CaptureScrolling:
                RequestCapture(intent);
                break;
            case CaptureIntentKind.Record:
                // A missing source kind becomes the enum's default value rather than an error.
                RequestRecording(
                    intent.RecordingSourceKind.GetValueOrDefault(),
                    intent.Region,
                    intent.TimerSeconds);
                break;
            case CaptureIntentKind.AllInOne:
                _window.ShowAllInOneMenu();
                break;
            case CaptureIntentKind.OpenSettings:
                OpenSettingsFile(intent.SettingsSection);
                break;
            case CaptureIntentKind.RestoreQuickAccess:
                _window.RestoreQuickAccess();
                break;
            case CaptureIntentKind.OpenHistory:
                OpenHistory();
                break;
            case CaptureIntentKind.ImportClipboard:
                AnnotationEditorHost.ShowClipboard(_settings);
                break;
            case CaptureIntentKind.OpenAnnotateFile:
                await OpenAnnotateFileAsync(intent.FilePath).ConfigureAwait(false);
                break;
            case CaptureIntentKind.OpenRecordingProject:
                OpenRecordingProject(intent.FilePath);
                break;
            case CaptureIntentKind.OpenQuickAccessFile:
                await OpenQuickAccessFileAsync(intent.FilePath).ConfigureAwait(false);
                break;
            case CaptureIntentKind.PinFile:
                await PinFileAsync(intent.FilePath).ConfigureAwait(false);
                break;
            case CaptureIntentKind.Ocr:
                // The mode defaults to Normalized. A null language or preview flag is filled from
                // the settings inside RequestOcr.
                RequestOcr(
                    intent.OcrMode ?? OcrTextMode.Normalized,
                    intent.Region,
                    intent.FilePath,
                    intent.OcrLanguage,
                    intent.OcrPreview);
                break;
            case CaptureIntentKind.SetDesktopIcons:
                SetDesktopIcons(intent.DesktopIconAction);
                break;
            case CaptureIntentKind.OpenDiagnostics:
                OpenDiagnosticsFolder();
                break;
            case CaptureIntentKind.Exit:
                RequestExit();
                break;
        }
    }

    /// <summary>
    /// Returns at once after Dispose. Otherwise it starts the idle-time prewarms, shows the welcome
    /// window once, schedules the recovery offer and then blocks in the tray message loop until the
    /// window closes.
    /// </summary>
    public void RunMessageLoop()
    {
        if (_disposed) return;
        GaldaVio.Windows.EditorPrewarm.StartWhenIdle(_settings);
        GraphicsCaptureAdapter.PrewarmWhenIdle();
        GraphicsRecordingSession.PrewarmWhenIdle();
        if (!_settings.WelcomeShown)
        {
            ShowWelcome();
        }

        // Only schedules a delayed background check, so the message loop starts without waiting
        // for it.
        OfferEditorRecovery();
        NativeTrayWindow.RunMessageLoop();
    }

    /// <summary>
    /// The brand callback may fire several times while the window is open; the completion callback
    /// fires once with the chosen theme id, or null.
    /// </summary>
    private void ShowWelcome()
    {
        var rows = WelcomeHotkeyRows();
        WelcomeHost.Show(
            _settings.ThemeId,
            _settings.EditorTheme,
            rows,
            ChooseWelcomeBrand,
            selectedChoice => UiWorkJournal.ObserveAsync(
                CompleteWelcomeAsync(selectedChoice), "welcome-complete"));
    }

    /// <summary>
    /// Each choice waits for the one before it. For example, if brand A is picked and then brand B
    /// quickly after, B's task awaits A's and then applies B, and because _welcomeKitId then holds
    /// A's id, B's kit replaces A's.
    /// </summary>
    private void ChooseWelcomeBrand(WelcomeBrandChoice? choice)
    {
        // Choices apply one after another, in the order they were made.
        Task previous;
        // Reading the tail and replacing it inside one lock keeps two quick choices from both
        // chaining onto the same predecessor.
        lock (_welcomeBrandSync)
        {
            previous = _welcomeBrandWork;
            _welcomeBrandWork = Task.Run(async () =>
            {
                try
                {
                    await previous.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // An earlier choice that failed must not block this one.
                }
                await ApplyWelcomeBrandAsync(choice).ConfigureAwait(false);
            });
            UiWorkJournal.ObserveAsync(_welcomeBrandWork, "welcome-brand");
        }
    }

    /// <summary>
    /// A null choice removes the previous welcome kit without adding one. A non-null choice removes
    /// the previous welcome kit, adds the new one and makes it the default.
    /// </summary>
    private async Task ApplyWelcomeBrandAsync(WelcomeBrandChoice? choice)
    {
        // Replace only welcome's own brand kit, never one the user adds later.
        var kit = choice is null
            ? null
            : BrandKits.CreateFromBrand(
                choice.Name, choice.Colors, choice.Style, choice.Seed, choice.Parts, _paths);
        BrandKit? replaced = null;
        var previousId = _welcomeKitId;
        // Safe to update before the save because the chain in ChooseWelcomeBrand runs these calls
        // one at a time.
        _welcomeKitId = kit?.Id;
        await SettingsGate.UpdateAsync(_settings, settings =>
        {
            if (previousId is not null)
            {
                // The removed kit is remembered here so its image is deleted only after
                // UpdateAsync has returned.
                replaced = settings.BrandKitLibrary.FirstOrDefault(item =>
                    string.Equals(item.Id, previousId, StringComparison.Ordinal));
                settings.BrandKitLibrary.RemoveAll(item =>
                    string.Equals(item.Id, previousId, StringComparison.Ordinal));
                // The default is cleared only when it pointed at the removed kit; a default chosen
                // elsewhere stays.
                if (string.Equals(settings.DefaultBrandKitId, previousId, StringComparison.Ordinal))
                {
                    settings.DefaultBrandKitId = null;
                }
            }
            if (kit is not null)
            {
                settings.BrandKitLibrary.Add(kit);
                settings.DefaultBrandKitId = kit.Id;
            }
        }, _paths).ConfigureAwait(false);
        if (replaced is not null)
        {
            BrandKits.DeleteImage(replaced, _paths);
        }
    }

    /// <summary>
    /// Returns true only when the intent was consumed as a tutorial step. When the welcome window
    /// is dismissed for another capture it still returns false, so the caller runs that capture as
    /// asked.
    /// </summary>
    private async Task<bool> TryHandleIntentThroughWelcomeAsync(CaptureIntent intent)
    {
        if (!WelcomeHost.IsOpen)
        {
            return false;
        }
        // While onboarding is open, a tutorial command *is* the next step:
        // the window shrinks, the user performs it, and the window comes back
        // with the check marks earned (an area drag all the way through to
        // the capture's own choice, a window pick, or `allinone` reaching its
        // menu).
        var step = intent.Kind switch
        {
            CaptureIntentKind.CaptureArea => "area",
            CaptureIntentKind.CaptureWindow => "window",
            CaptureIntentKind.AllInOne => "allinone",
            _ => null
        };
        if (step is not null)
        {
            await RunWelcomeTutorialStepAsync(intent, step);
            return true;
        }
        // Any other capture, whatever its source, ends the tutorial: the
        // welcome window goes away.
        if (intent.Kind is CaptureIntentKind.CaptureFullscreen
            or CaptureIntentKind.CaptureAllDisplays
            or CaptureIntentKind.CapturePreviousArea
            or CaptureIntentKind.CaptureScrolling
            or CaptureIntentKind.Record
            or CaptureIntentKind.Ocr)
        {
            await WelcomeHost.DismissForCaptureAsync();
        }
        return false;
    }

    /// <summary>
    /// One welcome step: hide, let the existing command run, and bring the
    /// window back with the step completed when it finished successfully.
    /// </summary>
    private async Task RunWelcomeTutorialStepAsync(CaptureIntent intent, string step)
    {
        await WelcomeHost.StepAsideAsync();
        var completed = false;
        try
        {
            // The all-in-one step counts as completed as soon as the menu returns, whether or not
            // anything is captured from it.
            if (intent.Kind == CaptureIntentKind.AllInOne)
            {
                await _window.ShowAllInOneMenuAsync();
                completed = true;
                // Let the menu finish closing and focus come back before the
                // welcome window returns over it.
                await Task.Delay(250);
                // If a capture is running by now, the welcome window stays hidden until it
                // finishes.
                await WaitForCaptureAsync();
                return;
            }
            // Cleared before the request so a success left over from an earlier capture cannot
            // mark this step.
            Volatile.Write(ref _lastCaptureSucceeded, 0);
            RequestCapture(intent);
            await WaitForCaptureAsync();
            completed = Volatile.Read(ref _lastCaptureSucceeded) == 1;
        }
        finally
        {
            // Back as the window was, never marks for a step that failed or
            // was cancelled.
            WelcomeHost.ReturnFromCapture(completed ? step : null);
        }
    }

    /// <summary>
    /// The record step: the tray's ordinary recording start bar, or the
    /// chosen source straight away for the chip and the shortcut. The
    /// welcome window returns once the recording has ended.
    /// </summary>
    private async Task RunWelcomeRecordStepAsync(RecordingSourceKind? source)
    {
        await WelcomeHost.StepAsideAsync();
        var completed = false;
        try
        {
            // Cleared first, so only a recording that succeeds during this step can light the
            // check mark.
            Volatile.Write(ref _lastRecordingSucceeded, 0);
            if (source is { } chosenSource)
            {
                RequestRecording(
                    chosenSource,
                    countdownSeconds: _settings.SelfTimerSeconds);
            }
            else
            {
                // Takes the start bar's return value, which is false only when a recording was
                // already running.
                completed = await RunRecordingStartBarAsync();
            }
            // Read under the same lock RequestRecording writes under, so this picks up the task
            // the request above just stored.
            Task? running;
            lock (_recordingSync)
            {
                running = _recordingTask;
            }
            if (running is not null)
            {
                // Back when the recording ends too.
                try
                {
                    await running.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A failed recording must not bring the window back
                    // lit for success.
                }
            }
            // The OR keeps a true already earned from the start bar.
            completed |= Volatile.Read(ref _lastRecordingSucceeded) == 1;
        }
        finally
        {
            WelcomeHost.ReturnFromCapture(completed ? "record" : null);
        }
    }

    /// <summary>
    /// The task is read under the lock but awaited outside it, because an await cannot sit inside a
    /// lock statement. With no capture ever started it returns at once.
    /// </summary>
    private async Task WaitForCaptureAsync()
    {
        Task? running;
        lock (_captureSync)
        {
            running = _captureTask;
        }
        if (running is null)
        {
            return;
        }
        try
        {
            await running.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failed capture must not bring the window back lit for success.
        }
    }

    /// <summary>
    /// Order matters here: flags change under the settings lock, the file is saved, then the theme
    /// is activated, the tray menu restyled through its own InvokeAsync, and open editors notified.
    /// A blank theme id keeps the current theme. The gate is released even if the save throws, and
    /// the exception goes to the caller's observer.
    /// </summary>
    private async Task CompleteWelcomeAsync(string? chosenThemeId)
    {
        // The tray settings window may be writing the same settings object;
        // the obligatory startup write must not lose either change.
        await _settingsSaveGate.WaitAsync();
        try
        {
            lock (_settings)
            {
                _settings.WelcomeShown = true;
                if (!string.IsNullOrWhiteSpace(chosenThemeId))
                {
                    _settings.ThemeId = chosenThemeId!;
                }
            }
            await SettingsGate.SaveAsync(_settings, _paths);
            GaldaVio.Windows.GaldaVioThemeCatalog.Activate(
                _settings.ThemeId, _settings.UiFont, _settings.UiFontWeightShift, _settings.UiFontItalic);
            // The tray menu's colours follow the picked theme.
            await _window.InvokeAsync(() =>
            {
                _window.UpdateTheme(_settings.EditorTheme);
                return true;
            });
            GaldaVio.Windows.EditorThemePalette.NotifyAppearanceChanged(_settings.EditorTheme);
        }
        finally
        {
            _settingsSaveGate.Release();
        }
    }

    /// <summary>
    /// If shutdown is requested during the two-second delay, Task.Delay throws and nothing is
    /// scanned. The check after FindLeftovers covers a shutdown during the scan, and an empty list
    /// shows no prompt.
    /// </summary>
    private void OfferEditorRecovery()
    {
        var cancellation = _shutdown.Token;
        UiWorkJournal.ObserveAsync(Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellation).ConfigureAwait(false);
            var entries = EditorRecovery.FindLeftovers(_paths);
            if (entries.Count == 0 || cancellation.IsCancellationRequested)
            {
                return;
            }
            EditorRecoveryPrompt.Show(entries, _settings.EditorTheme, RestoreEditorSessions);
        }, cancellation), "editor-recovery-offer");
    }

    /// <summary>
    /// Each entry gets its own observed task, so one session that fails to restore does not stop
    /// the others.
    /// </summary>
    private void RestoreEditorSessions(IReadOnlyList<EditorRecoveryEntry> entries)
    {
        foreach (var entry in entries)
        {
            UiWorkJournal.ObserveAsync(RestoreEditorSessionAsync(entry), "editor-recovery-restore");
        }
    }

    /// <summary>
    /// Recording sessions reopen in the recording editor straight away. Image sessions load their
    /// project on a worker thread and reopen in the annotation editor.
    /// </summary>
    private async Task RestoreEditorSessionAsync(EditorRecoveryEntry entry)
    {
        if (entry.Manifest.Kind == EditorRecoveryKind.Recording)
        {
            // A stored value outside the enum's defined members falls back to Balanced quality and
            // Source resolution.
            var recordingQuality = Enum.IsDefined(_settings.RecordingQuality)
                ? _settings.RecordingQuality
                : RecordingQualityPreset.Balanced;
            var recordingResolution = Enum.IsDefined(_settings.RecordingResolution)
                ? _settings.RecordingResolution
                : RecordingResolutionPreset.Source;
            RecordingEditorHost.ShowProject(
                entry.ProjectPath, _settings.EditorTheme, recordingQuality, recordingResolution, entry, _settings);
            return;
        }
        try
        {
            var cancellation = _shutdown.Token;
            // Task.Run accepts the async loader and unwraps its task, so the load itself runs off
            // the calling thread.
            var document = await Task.Run(
                () => EditableProjectStore.LoadAsync(entry.ProjectPath, cancellation),
                cancellation).ConfigureAwait(false);
            AnnotationEditorHost.ShowRecovered(document, _settings, entry);
        }
        catch (Exception failure) when (
            failure is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or ArgumentException
            or NotSupportedException)
        {
            EditorRecovery.Journal(
                "restore-failed",
                entry.Manifest.Kind,
                entry.ProjectBytes,
                failure.GetType().Name);
            _window.ShowNotification("Unsaved session could not be restored", failure.Message, false);
        }
    }

    /// <summary>
    /// Capture commands go through RouteCapture so the welcome tutorial can intercept them;
    /// clipboard import, OCR, settings and the other commands run without consulting it.
    /// </summary>
    private void HandleTrayCommand(TrayCommand command)
    {
        switch (command)
        {
            case TrayCommand.CapturePrimary:
                RouteCapture(new CaptureIntent(CaptureIntentKind.CaptureFullscreen));
                break;
            case TrayCommand.CaptureAllDisplays:
                RouteCapture(new CaptureIntent(CaptureIntentKind.CaptureAllDisplays));
                break;
            case TrayCommand.CaptureArea:
                RouteCapture(new CaptureIntent(CaptureIntentKind.CaptureArea));
                break;
            case TrayCommand.CapturePreviousArea:
                RouteCapture(new CaptureIntent(CaptureIntentKind.CapturePreviousArea));
                break;
            case TrayCommand.CaptureWindow:
                // The three window commands differ only in their WindowOptions, which
                // CaptureWindowIntentAsync passes on.
                RouteCapture(new CaptureIntent(CaptureIntentKind.CaptureWindow, WindowOptions: WindowCaptureOptions.ContentTransparent));
                break;
            case TrayCommand.CaptureWindowFrame:
                RouteCapture(new CaptureIntent(CaptureIntentKind.CaptureWindow, WindowOptions: WindowCaptureOptions.ExtendedFrame));
                break;
            case TrayCommand.CaptureWindowCard:
                RouteCapture(new CaptureIntent(CaptureIntentKind.CaptureWindow, WindowOptions: WindowCaptureOptions.Card));
                break;
            case TrayCommand.SelfTimer:
                // An area capture with the settings' countdown. A countdown of zero is skipped in
                // CaptureAndPresentAsync, which only counts when TimerSeconds is above zero.
                RouteCapture(new CaptureIntent(CaptureIntentKind.CaptureArea, TimerSeconds: _settings.SelfTimerSeconds));
                break;
            case TrayCommand.CaptureScrolling:
                RouteCapture(new CaptureIntent(CaptureIntentKind.CaptureScrolling));
                break;
            case TrayCommand.RecordDisplay:
            case TrayCommand.RecordArea:
            case TrayCommand.RecordWindow:
            case TrayCommand.RecordStart:
                HandleRecordCommand(command);
                break;
            case TrayCommand.AllInOne:
                // Through the welcome tutorial while it is open: the window
                // shrinks, the menu shows, and welcome comes back with the
                // step complete.
                RouteAllInOne();
                break;
            case TrayCommand.ImportClipboard:
                AnnotationEditorHost.ShowClipboard(_settings);
                break;
            case TrayCommand.OcrPreserveLines:
                RequestOcr(OcrTextMode.PreserveLineBreaks);
                break;
            case TrayCommand.OcrNormalized:
                RequestOcr(OcrTextMode.Normalized);
                break;
            case TrayCommand.OcrFile:
                // The task is discarded, which is fine because RequestOcrFileAsync catches every
                // exception itself.
                _ = RequestOcrFileAsync();
                break;
            case TrayCommand.OpenSettings:
                OpenSettingsFile();
                break;
            case TrayCommand.CheckForUpdates:
                CheckForUpdates();
                break;
            case TrayCommand.EnterLicenseKey:
                // Runs on a pool thread; the task is discarded, so nothing here reports a failure.
                _ = Task.Run(() => LicenseGate.EnterKey(_paths, _diagnostics));
                break;
            case TrayCommand.BuyLicense:
                // The tray window's handle is passed as the owner of the purchase flow.
                LicenseGate.BuyInStore(_window.Handle);
                break;
            case TrayCommand.RestoreQuickAccess:
                _window.RestoreQuickAccess();
                break;
            case TrayCommand.OpenDiagnostics:
                OpenDiagnosticsFolder();
                break;
            case TrayCommand.ExportDiagnostics:
                DiagnosticsExportHost.Show(_paths, _settings);
                break;
            case TrayCommand.OpenHistory:
                OpenHistory();
                break;
            case TrayCommand.Exit:
                RequestExit();
                break;
        }
    }

    /// <summary>
    /// The OCR hotkeys wait for the welcome window to close. The pin hotkey checks that the last
    /// capture's file still exists on disk. Recording goes through RouteRecording, and every other
    /// action either maps to a capture intent or opens a window.
    /// </summary>
    private void HandleHotkey(HotkeyAction action)
    {
        if (action == HotkeyAction.OcrPreserveLines)
        {
            AfterWelcomeClosed(() => RequestOcr(OcrTextMode.PreserveLineBreaks));
            return;
        }
        if (action == HotkeyAction.OcrNormalized)
        {
            AfterWelcomeClosed(() => RequestOcr(OcrTextMode.Normalized));
            return;
        }
        if (action == HotkeyAction.PinLastCapture)
        {
            // Written by PresentResult on a capture thread, hence the volatile read.
            var lastCapturePath = Volatile.Read(ref _lastCapturePath);
            if (lastCapturePath is null || !File.Exists(lastCapturePath))
            {
                _window.ShowNotification("Pin unavailable", "No capture to pin yet.", false);
                return;
            }
            _ = PinFileAsync(lastCapturePath);
            return;
        }
        if (action == HotkeyAction.PinClipboard)
        {
            _ = PinClipboardAsync();
            return;
        }
        if (action == HotkeyAction.Record)
        {
            RouteRecording();
            return;
        }
        // History, RecentCaptures and AllInOne map to null here and are handled by the checks
        // below; any other unmapped action is ignored.
        var intent = action switch
        {
            HotkeyAction.Area => new CaptureIntent(CaptureIntentKind.CaptureArea),
            HotkeyAction.Window => new CaptureIntent(
                CaptureIntentKind.CaptureWindow,
                WindowOptions: WindowCaptureOptions.ContentTransparent),
            HotkeyAction.Fullscreen => new CaptureIntent(CaptureIntentKind.CaptureFullscreen),
            HotkeyAction.AllDisplays => new CaptureIntent(CaptureIntentKind.CaptureAllDisplays),
            HotkeyAction.PreviousArea => new CaptureIntent(CaptureIntentKind.CapturePreviousArea),
            HotkeyAction.SelfTimer => new CaptureIntent(CaptureIntentKind.CaptureArea, TimerSeconds: _settings.SelfTimerSeconds),
            HotkeyAction.Scrolling => new CaptureIntent(CaptureIntentKind.CaptureScrolling),
            _ => null
        };
        if (action == HotkeyAction.History)
        {
            OpenHistory();
            return;
        }
        if (action == HotkeyAction.RecentCaptures)
        {
            RecentCapturesHost.Show(_paths, _settings);
            return;
        }
        if (action == HotkeyAction.AllInOne)
        {
            RouteAllInOne();
            return;
        }
        if (intent is not null)
        {
            RouteCapture(intent);
        }
    }

    /// <summary>
    /// A capture requested while the welcome window is open: a capture that is
    /// the tutorial's next step runs as one (the window shrinks, does its
    /// part, and returns with the check mark); any other capture ends the
    /// tutorial first — the window goes away and the requested capture runs
    /// as asked.
    /// </summary>
    private void RouteCapture(CaptureIntent intent)
    {
        if (!WelcomeHost.IsOpen)
        {
            RequestCapture(intent);
            return;
        }
        var step = intent.Kind switch
        {
            CaptureIntentKind.CaptureArea => "area",
            CaptureIntentKind.CaptureWindow => "window",
            _ => null
        };
        // The step or the dismissal runs as an observed task, so RouteCapture returns at once.
        // Only area and window captures count as steps on this path.
        UiWorkJournal.ObserveAsync(
            step is not null
                ? RunWelcomeTutorialStepAsync(intent, step)
                : DismissWelcomeThenAsync(() => RequestCapture(intent)),
            "welcome-capture");
    }

    /// <summary>
    /// The all-in-one menu: the tutorial's step while welcome is open, or a
    /// plain menu when welcome is already gone.
    /// </summary>
    private void RouteAllInOne()
    {
        if (!WelcomeHost.IsOpen)
        {
            _window.ShowAllInOneMenu();
            return;
        }
        UiWorkJournal.ObserveAsync(
            RunWelcomeTutorialStepAsync(new CaptureIntent(CaptureIntentKind.AllInOne), "allinone"),
            "welcome-all-in-one");
    }

    /// <summary>
    /// Runs the start action at once when no welcome window is open; otherwise only after
    /// DismissForCaptureAsync completes.
    /// </summary>
    private static void AfterWelcomeClosed(Action start)
    {
        if (!WelcomeHost.IsOpen)
        {
            start();
            return;
        }
        UiWorkJournal.ObserveAsync(DismissWelcomeThenAsync(start), "welcome-dismiss");
    }

    private static async Task DismissWelcomeThenAsync(Action start)
    {
        await WelcomeHost.DismissForCaptureAsync();
        start();
    }

    /// <summary>
    /// Only one OCR request may run at a time. The provider, language and preview flag are copied
    /// into locals before Task.Run, so the task uses the values from request time even if settings
    /// change mid-run. A null language or preview flag falls back to the settings.
    /// </summary>
    private void RequestOcr(
        OcrTextMode mode,
        DesktopPhysicalRect? region = null,
        string? filePath = null,
        string? language = null,
        bool? previewBeforeClipboard = null)
    {
        OcrProviderBackend provider;
        string selectedLanguage;
        bool preview;
        lock (_ocrSync)
        {
            var running = _ocrTask;
            if (running is not null && !running.IsCompleted)
            {
                _window.ShowNotification("OCR in progress", "The previous OCR request is still finishing.", false);
                return;
            }
            provider = _settings.OcrProvider;
            selectedLanguage = language ?? _settings.OcrLanguage;
            preview = previewBeforeClipboard ?? _settings.OcrPreviewBeforeClipboard;
            // Stored inside the lock so a second request made immediately afterwards sees it as
            // running.
            _ocrTask = Task.Run(() => RunOcrAsync(mode, region, filePath, provider, selectedLanguage, preview));
            UiWorkJournal.ObserveAsync(_ocrTask, "ocr-dispatch");
        }
    }

    /// <summary>
    /// Start the recording from the tray/all-in-one entries — the same path
    /// the start bar takes (countdown from the settings), with the source
    /// fixed. With a zero countdown there is nothing to count.
    /// </summary>
    private void HandleRecordCommand(TrayCommand command)
    {
        if (command == TrayCommand.RecordStart)
        {
            RouteRecording();
            return;
        }
        // RecordDisplay, and any command not named here, records a display.
        RecordingSourceKind source = command switch
        {
            TrayCommand.RecordArea => RecordingSourceKind.Area,
            TrayCommand.RecordWindow => RecordingSourceKind.Window,
            _ => RecordingSourceKind.Display
        };
        RouteRecording(source);
    }

    /// <summary>
    /// A recording request from the tray/all-in-one/Record chip/Record
    /// shortcut: straight through unless the tutorial is open, in which case
    /// the welcome window hides first so it is no part of the clip.
    /// </summary>
    private void RouteRecording(RecordingSourceKind? source = null)
    {
        if (WelcomeHost.IsOpen)
        {
            UiWorkJournal.ObserveAsync(RunWelcomeRecordStepAsync(source), "welcome-record");
            return;
        }
        // A fixed source skips the start bar and counts down the settings' self-timer seconds.
        if (source is { } chosenSource)
        {
            RequestRecording(chosenSource, countdownSeconds: _settings.SelfTimerSeconds);
            return;
        }
        ShowRecordingStartBar();
    }

    /// <summary>
    /// The recording start bar: source, microphone, sound, camera, frame
    /// rate and quality, then Start. Changed choices are kept as settings.
    /// </summary>
    private void ShowRecordingStartBar()
    {
        UiWorkJournal.ObserveAsync(RunRecordingStartBarAsync(), "recording-start-bar");
    }

    /// <summary>
    /// Returns false only when a recording is already running at entry. Closing the bar without a
    /// choice returns true and records nothing. Otherwise changed choices are saved and the
    /// recording is requested.
    /// </summary>
    private async Task<bool> RunRecordingStartBarAsync()
    {
        var running = _recordingTask;
        if (running is not null && !running.IsCompleted)
        {
            _window.ShowNotification("Recording in progress", "Stop the current recording before starting another one.", false);
            return false;
        }
        RecordingStartAudio audio;
        RecordingWebcamOptions camera;
        int frameRate;
        RecordingQualityPreset quality;
        EditorThemePreference theme;
        // The settings are snapshotted under their lock so the bar and the comparison below see
        // one consistent set of values.
        lock (_settings)
        {
            audio = new RecordingStartAudio(
                _settings.RecordingIncludeMicrophone,
                _settings.RecordingMicrophoneDeviceId,
                _settings.RecordingIncludeSystemAudio,
                _settings.RecordingSystemAudioAppOnly,
                _settings.RecordingSystemAudioApp);
            // The camera options are normalized before they are shown, and the bar's choice is
            // compared against these normalized values.
            camera = new RecordingWebcamOptions(
                _settings.RecordingCamera,
                _settings.RecordingCameraDeviceId,
                _settings.RecordingCameraWidth,
                _settings.RecordingCameraHeight,
                _settings.RecordingCameraFrameRate).Normalize();
            frameRate = _settings.RecordingFrameRate;
            quality = _settings.RecordingQuality;
            theme = _settings.EditorTheme;
        }
        var choice = await RecordingStartBarHost.ShowAsync(theme, audio, camera, frameRate, quality);
        if (choice is null)
        {
            return true;
        }
        // If any of the four choices differs from the snapshot, all twelve fields are written back
        // together.
        if (choice.Audio != audio || choice.Camera != camera
            || choice.FrameRate != frameRate || choice.Quality != quality)
        {
            // The choices join the settings even when nothing is recorded.
            await SettingsGate.UpdateAsync(_settings, settings =>
            {
                settings.RecordingIncludeMicrophone = choice.Audio.Microphone;
                settings.RecordingMicrophoneDeviceId = choice.Audio.MicrophoneDeviceId;
                settings.RecordingIncludeSystemAudio = choice.Audio.SystemAudio;
                settings.RecordingSystemAudioAppOnly = choice.Audio.AppOnly;
                settings.RecordingSystemAudioApp = choice.Audio.App;
                settings.RecordingCamera = choice.Camera.Enabled;
                settings.RecordingCameraDeviceId = choice.Camera.DeviceId;
                settings.RecordingCameraWidth = choice.Camera.Width;
                settings.RecordingCameraHeight = choice.Camera.Height;
                settings.RecordingCameraFrameRate = choice.Camera.FrameRate;
                settings.RecordingFrameRate = choice.FrameRate;
                settings.RecordingQuality = choice.Quality;
            }, _paths);
        }
        // RequestRecording checks for a running recording again, under its own lock.
        RequestRecording(
            choice.Source,
            countdownSeconds: _settings.SelfTimerSeconds);
        return true;
    }

    /// <summary>
    /// Takes _recordingSync and then _settings, the same nesting RequestRehearsal uses. The options
    /// are snapshotted at request time. Null bounds leave the region to the coordinator;
    /// presetSource carries a source already picked in the area picker.
    /// </summary>
    private void RequestRecording(
        RecordingSourceKind sourceKind,
        DesktopPhysicalRect? requestedBounds = null,
        int countdownSeconds = 0,
        RecordingSource? presetSource = null)
    {
        RecordingOptions options;
        EditorThemePreference editorTheme;
        lock (_recordingSync)
        {
            var running = _recordingTask;
            if (running is not null && !running.IsCompleted)
            {
                _window.ShowNotification("Recording in progress", "Stop the current recording before starting another one.", false);
                return;
            }
            lock (_settings)
            {
                options = _settings.CreateRecordingOptions();
                editorTheme = _settings.EditorTheme;
            }
            _recordingTask = Task.Run(() => RunRecordingAsync(
                sourceKind, requestedBounds, countdownSeconds, options, editorTheme, presetSource));
            UiWorkJournal.ObserveAsync(_recordingTask, "recording-dispatch");
        }
    }

    /// <summary>
    /// The result is written to diagnostics before any branch. A cancelled recording stays silent.
    /// Success needs a non-blank file path; any other outcome, including success without a path, is
    /// shown as "Recording unavailable" with the result's message.
    /// </summary>
    private async Task RunRecordingAsync(
        RecordingSourceKind sourceKind,
        DesktopPhysicalRect? requestedBounds,
        int countdownSeconds,
        RecordingOptions options,
        EditorThemePreference editorTheme,
        RecordingSource? presetSource)
    {
        var result = await _recordingCoordinator.RecordAsync(
            sourceKind,
            options,
            requestedBounds,
            countdownSeconds,
            editorTheme,
            _shutdown.Token,
            presetSource).ConfigureAwait(false);
        _diagnostics.RecordRecordingResult(sourceKind, result);
        if (result.Kind == CaptureResultKind.Cancelled)
        {
            return;
        }
        if (result.Kind == CaptureResultKind.Succeeded && !string.IsNullOrWhiteSpace(result.FilePath))
        {
            Volatile.Write(ref _lastRecordingSucceeded, 1);
            _window.ShowRecordingQuickAccess(result, _settings);
            // A camera failure is reported in addition to the Quick Access card, never in place of
            // it.
            if (result.CameraDetailCode is { } cameraFailure)
            {
                // The recording is kept as the fallback; a failed camera
                // must never be silent.
                _window.ShowNotification(
                    "The camera didn't record",
                    RecordingCameraFailures.Describe(cameraFailure),
                    false);
            }
            return;
        }
        _window.ShowNotification("Recording unavailable", result.Message, false);
    }

    /// <summary>
    /// A blank path means the picker was closed, and nothing happens. Picked files are always read
    /// with line breaks preserved, and any failure of the picker becomes a notification.
    /// </summary>
    private async Task RequestOcrFileAsync()
    {
        try
        {
            var path = await OcrResultHost.PickImageFileAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(path))
            {
                RequestOcr(OcrTextMode.PreserveLineBreaks, filePath: path);
            }
        }
        catch (Exception ex)
        {
            _window.ShowNotification("OCR file unavailable", ex.Message, false);
        }
    }

    /// <summary>
    /// A cancelled run is silent. The preview window opens for pending text, or for any codes or
    /// links found. The notice then depends on the result: text that was not recognized but with
    /// two codes gives "Recognized 2 QR/barcode item(s)…"; recognized text without a pending
    /// preview says it was copied; a null language is shown as "automatic language".
    /// </summary>
    private async Task RunOcrAsync(OcrTextMode mode, DesktopPhysicalRect? region, string? filePath, OcrProviderBackend provider, string language, bool previewBeforeClipboard)
    {
        var result = await _ocrCoordinator.RunAsync(
            mode, region, filePath, provider, language, previewBeforeClipboard, _shutdown.Token).ConfigureAwait(false);
        if (result.Status == OcrWorkflowStatus.Cancelled)
        {
            return;
        }
        // Text goes to the preview window; recognized codes and links do
        // too, even with clipboard preview off and no text found.
        if ((result.PreviewPending && !string.IsNullOrWhiteSpace(result.Text))
            || result.RecognizedCodes.Count > 0
            || result.DetectedLinks.Count > 0)
        {
            OcrResultHost.Show(result, _settings);
        }
        if (result.Status == OcrWorkflowStatus.Succeeded)
        {
            var codeNote = result.RecognizedCodes.Count > 0
                ? $" Found {result.RecognizedCodes.Count} QR/barcode item(s)."
                : string.Empty;
            var notice = !result.IsSuccessfulText
                ? $"Recognized {result.RecognizedCodes.Count} QR/barcode item(s). Review the detected content before taking action."
                : (!result.PreviewPending
                    ? $"Recognized {result.WordCount} words in {result.Language ?? "automatic language"} and copied the result.{codeNote}"
                    : $"Recognized {result.WordCount} words in {result.Language ?? "automatic language"}. Review before copying.{codeNote}");
            _window.ShowNotification("OCR complete", notice, true);
            return;
        }
        _window.ShowNotification("OCR unavailable", result.Message, false);
    }

    /// <summary>
    /// Video picks become recordings with the picked source preset; a null source does nothing.
    /// Image picks prefer a window, then a display's bounds, then the selection's bounds, and when
    /// all are absent nothing is captured.
    /// </summary>
    private void HandOffAreaPick(AreaHandOff handOff)
    {
        if (handOff.Purpose == AreaPickerPurpose.Video)
        {
            // A video pick may be a window, a display or an area.
            var videoSource = RecordingCoordinator.SourceForPick(
                handOff.Window,
                handOff.Display,
                handOff.Selection);
            if (videoSource is not null)
            {
                RequestRecording(
                    videoSource.Kind,
                    countdownSeconds: handOff.TimerSeconds,
                    presetSource: videoSource);
            }
            return;
        }
        if (handOff.Window is { } window)
        {
            RequestCapture(new CaptureIntent(
                CaptureIntentKind.CaptureWindow,
                TimerSeconds: handOff.TimerSeconds)
            {
                KnownWindow = window
            });
            return;
        }
        // When both are present, the display's bounds win over the selection.
        var bounds = handOff.Display?.PhysicalBounds ?? handOff.Selection?.Bounds;
        if (bounds is not null)
        {
            RequestCapture(new CaptureIntent(
                CaptureIntentKind.CaptureArea,
                Region: bounds,
                TimerSeconds: handOff.TimerSeconds));
        }
    }

    /// <summary>
    /// Options default to ContentTransparent. Without a known window the interactive picker runs
    /// with the chosen glow style; a known window, for example one handed off from the area picker,
    /// is captured directly.
    /// </summary>
    private Task<CaptureResult> CaptureWindowIntentAsync(
        CaptureIntent intent, PostCaptureAction action,
        Action<CapturePreview>? previewReady)
    {
        var options = intent.WindowOptions ?? WindowCaptureOptions.ContentTransparent;
        return intent.KnownWindow is null
            ? _windowCoordinator.CaptureAsync(
                options, action, _shutdown.Token, previewReady,
                animatedSelectorGlow: _settings.SelectorVisualStyle
                              == SelectorVisualStyle.AnimatedGlow)
            : _windowCoordinator.CaptureKnownWindowAsync(
                intent.KnownWindow, options, action, _shutdown.Token, previewReady);
    }

    /// <summary>
    /// ForegroundCaptureContext.Capture runs on the calling thread before the busy check, so it is
    /// recorded even for a request that is then refused.
    /// </summary>
    private void RequestCapture(CaptureIntent intent)
    {
        // Recorded per request so it is never stale.
        ForegroundCaptureContext.Capture();
        lock (_captureSync)
        {
            var running = _captureTask;
            if (running is not null && !running.IsCompleted)
            {
                _window.ShowNotification("Capture in progress", "The previous capture is still finishing.", false);
                return;
            }
            // Stored inside the lock so the next request, WaitForCaptureAsync and RequestExit all
            // see it.
            _captureTask = Task.Run(() => CaptureAndPresentAsync(intent));
            UiWorkJournal.ObserveAsync(_captureTask, "capture-dispatch");
        }
    }

    /// <summary>
    /// A countdown is run first if one was asked for, then the coordinator for the intent's kind.
    /// Quick Access may open early while delivery is still running. Finally the result is presented
    /// and, on success, queued for history.
    /// </summary>
    private async Task CaptureAndPresentAsync(CaptureIntent intent)
    {
        // An int instead of a bool so the preview callback, which may run on another thread, can
        // set it with Interlocked and the code below can read it with Volatile.
        var quickAccessPresentedEarly = 0;
        CaptureResult? result;
        try
        {
            if (intent.TimerSeconds > 0 &&
                !await NativeTrayWindow.ShowCountdownAsync(intent.TimerSeconds, _shutdown.Token).ConfigureAwait(false))
            {
                // A cancelled countdown ends as a Cancelled result, which PresentResult ignores
                // without a notification.
                result = CaptureResult.Failure(CaptureResultKind.Cancelled, "Self-timer capture cancelled.", "timer-cancelled");
                _diagnostics.RecordCaptureResult(result);
                PresentResult(result);
                return;
            }
            // A using declaration accepts null and then does nothing. Its scope is the try block,
            // so disposal happens before the result is presented.
            using var _ = _settings.HideDesktopIconsDuringCapture
                ? DesktopIconVisibilityController.HideTemporarily()
                : null;
            // An action given in the intent overrides the settings' default.
            var action = intent.Action ?? _settings.DefaultAction;
            // The preview opens as soon as the frame is in memory — beside the
            // running encoder/clipboard copy — instead of after both finish.
            // Only for Copy: Save and Pin consume the preview through a file
            // or clipboard read and would race an in-flight delivery.
            Action<CapturePreview>? previewReady = action == PostCaptureAction.Copy
                && _settings.QuickAccessEnabled
                ? preview =>
                {
                    _window.ShowQuickAccess(preview, _settings);
                    Interlocked.Exchange(ref quickAccessPresentedEarly, 1);
                }
                : null;
            // Full-display captures use DisplayIndex when one is given, otherwise the selected
            // display. Area captures use a given region or run the interactive picker.
            // Previous-area captures pass true with no glow, and scrolling captures get direction
            // and auto-scroll with defaults.
            result = intent.Kind switch
            {
                CaptureIntentKind.CaptureFullscreen =>
                    intent.DisplayIndex is { } selectedIndex
                        ? await _coordinator.CaptureDisplayByIndexAsync(selectedIndex, action, _shutdown.Token, previewReady).ConfigureAwait(false)
                        : await _coordinator.CaptureSelectedDisplayAsync(action, _shutdown.Token, previewReady).ConfigureAwait(false),
                CaptureIntentKind.CaptureAllDisplays =>
                    await _coordinator.CaptureAllDisplaysAsync(action, _shutdown.Token, previewReady).ConfigureAwait(false),
                CaptureIntentKind.CaptureArea =>
                    intent.Region is { } region
                        ? await _areaCoordinator.CaptureRegionAsync(region, action, _shutdown.Token, previewReady).ConfigureAwait(false)
                        : await _areaCoordinator.CaptureAsync(false, action, _shutdown.Token, previewReady,
                            animatedSelectorGlow: _settings.SelectorVisualStyle
                                          == SelectorVisualStyle.AnimatedGlow).ConfigureAwait(false),
                CaptureIntentKind.CapturePreviousArea =>
                    await _areaCoordinator.CaptureAsync(true, action, _shutdown.Token, previewReady, animatedSelectorGlow: false).ConfigureAwait(false),
                CaptureIntentKind.CaptureWindow =>
                    await CaptureWindowIntentAsync(intent, action, previewReady).ConfigureAwait(false),
                CaptureIntentKind.CaptureScrolling =>
                    await _scrollingCoordinator.CaptureAsync(
                        intent.Region, action, _settings,
                        intent.ScrollingDirection.GetValueOrDefault(),
                        intent.ScrollingAuto ?? false,
                        _shutdown.Token, previewReady).ConfigureAwait(false),
                _ => CaptureResult.Failure(CaptureResultKind.PlatformFailure, "Unsupported Capture Intent.", "intent-not-capture")
            };
        }
        catch (Exception ex)
        {
            // Any exception becomes a PlatformFailure with the HResult as eight hex digits; for
            // example, an HResult of -1 becomes "FFFFFFFF".
            result = CaptureResult.Failure(CaptureResultKind.PlatformFailure, "Capture failed before a complete Artifact was delivered.", ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
            _diagnostics.RecordCaptureResult(result);
        }
        // Read only after the coordinator has returned, so the callback has already run if it was
        // going to.
        var quickAccessAlreadyPresented = Volatile.Read(ref quickAccessPresentedEarly) != 0;
        if (quickAccessAlreadyPresented)
        {
            // The pending Quick Access window completes with the delivery
            // outcome (clipboard) — before the notification, which is only
            // shown when the card is not.
            _window.CompleteQuickAccess(result);
        }
        // Written before PresentResult, so a welcome step that awaits this task already sees the
        // final value.
        Volatile.Write(ref _lastCaptureSucceeded, result.Kind == CaptureResultKind.Succeeded ? 1 : 0);
        PresentResult(result, suppressQuickAccess: quickAccessAlreadyPresented);
        if (result.Kind == CaptureResultKind.Succeeded && _settings.HistoryEnabled)
        {
            // The thumbnail work (downscale + PNG encode) runs at the end of
            // the history chain, never ahead of the delivery notification.
            QueueHistoryPersistence(result);
        }
    }

    /// <summary>
    /// Each write is chained after the previous one with TaskContinuationOptions.None, so it runs
    /// even when the earlier write failed. Unwrap makes the stored task finish only when the async
    /// write itself finishes.
    /// </summary>
    private void QueueHistoryPersistence(CaptureResult result)
    {
        lock (_captureSync)
        {
            // History writes run one after another, in capture order.
            _historyTask = _historyTask.ContinueWith(
                _ => RecordHistoryAsync(result),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
            UiWorkJournal.ObserveAsync(_historyTask, "history-persistence");
        }
    }

    /// <summary>
    /// Without an entry id, or without a frame in memory, no thumbnail is written. The listed I/O
    /// and data errors are reported as a notification; anything else propagates to the chain's
    /// observer.
    /// </summary>
    private async Task RecordHistoryAsync(CaptureResult result)
    {
        try
        {
            // The history store owns the state file, thumbnails and
            // retention.
            var entryId = await _historyStore.RecordAsync(
                result, _settings, CancellationToken.None).ConfigureAwait(false);
            if (entryId is not null && result.Frame is not null)
            {
                CaptureHistoryForm.WriteThumbnailCache(result.Frame, entryId);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The Artifact already exists and must not be hidden by a cache
            // miss. Never report during exit.
            if (!_disposed) _window.ShowNotification("History unavailable", ex.Message, false);
        }
    }

    /// <summary>
    /// Cancelled results show nothing. A successful artifact becomes the target of the
    /// pin-last-capture hotkey. Annotate, then Pin, then Quick Access is tried, and a notification
    /// follows only when nothing was shown or the capture failed.
    /// </summary>
    private void PresentResult(CaptureResult result, bool suppressQuickAccess = false)
    {
        if (result.Kind == CaptureResultKind.Cancelled) return;
        if (result.Kind == CaptureResultKind.Succeeded && result.Artifact is not null)
        {
            Volatile.Write(ref _lastCapturePath, result.Artifact.FullPath);
        }
        // Starts true when Quick Access already opened early for this capture, so no second card
        // or notification appears.
        var shown = suppressQuickAccess
            && result.Kind == CaptureResultKind.Succeeded
            && result.Artifact is not null
            && result.Frame is not null;
        if (result.Kind == CaptureResultKind.Succeeded && result.Artifact is not null && result.Frame is not null
            && result.DeliveryAction == PostCaptureAction.Annotate)
        {
            AnnotationEditorHost.Show(result, _settings);
            shown = true;
        }
        else if (result.Kind == CaptureResultKind.Succeeded && result.Artifact is not null && result.Frame is not null
            && result.DeliveryAction == PostCaptureAction.Pin)
        {
            try
            {
                PinnedCaptureHost.ShowFile(result.Artifact.FullPath);
                shown = true;
            }
            catch (Exception pinFailure) when (pinFailure is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                _window.ShowNotification("Pin unavailable", pinFailure.Message, false);
            }
        }
        else if (result.Kind == CaptureResultKind.Succeeded
                 && result.Artifact is not null && result.Frame is not null
                 && !suppressQuickAccess && _settings.QuickAccessEnabled)
        {
            _window.ShowQuickAccess(result, _settings);
            shown = true;
        }
        if (result.Kind == CaptureResultKind.Succeeded && shown)
        {
            return;
        }
        var notification = CreateNotification(result);
        _window.ShowNotification(notification.Title, notification.Body, notification.Success);
    }

    /// <summary>
    /// Success needs both the frame and the artifact; otherwise the result's message is shown, even
    /// for a Succeeded result missing either one. Quality example: a 3840 × 2160 frame saved at
    /// 1920 × 1080 reads "3840 × 2160 source → 1920 × 1080 output", while equal sizes read "…
    /// physical pixels".
    /// </summary>
    private static (string Title, string Body, bool Success) CreateNotification(CaptureResult result)
    {
        if (result.Kind == CaptureResultKind.Succeeded && result.Frame is not null && result.Artifact is not null)
        {
            var delivery = result.DeliveryAction switch
            {
                PostCaptureAction.Save => "Saved to Pictures.",
                PostCaptureAction.Annotate => "Opened in Annotate.",
                PostCaptureAction.Pin => "Opened as a Pinned Capture.",
                _ => result.ClipboardPublished ? "Copied to clipboard." : "Clipboard was busy."
            };
            var quality = result.Artifact.Width == result.Frame.Width && result.Artifact.Height == result.Frame.Height
                ? $"{result.Frame.Width} × {result.Frame.Height} physical pixels"
                : $"{result.Frame.Width} × {result.Frame.Height} source → {result.Artifact.Width} × {result.Artifact.Height} output";
            var format = result.Artifact.Format == ExportImageFormat.Png ? "PNG" : result.Artifact.Format.ToString();
            return ("Capture complete", $"{result.Artifact.FileName}\n{quality} • {format} • Capture Scale {result.Frame.CaptureScaleLabel}\n{delivery}", true);
        }
        return ("Capture unavailable", result.Message, false);
    }

    private void ApplyHotkeys()
    {
        // Returns the shortcuts that could not be registered; they are joined with ", " into a
        // single notice.
        var conflicts = _window.ConfigureHotkeys(_settings.Hotkeys);
        if (conflicts.Count > 0)
        {
            _window.ShowNotification("Shortcut conflict", "Could not register: " + string.Join(", ", conflicts), false);
        }
    }

    private void OpenSettingsFile(string? initialSection = null)
    {
        // Snapshot of what the settings window last read/wrote. Merging the
        // window's snapshot against the current settings applies only the
        // controls the user actually changed, so a parallel capture or
        // recorder edit elsewhere is never silently reverted by a window
        // that never touched those fields.
        AppSettings? windowBaseline = null;
        // The callback may run many times for one window: windowBaseline lives in the closure and
        // carries over from one save to the next, and it is null for the first save. The gate
        // makes saves run one at a time. Earlier values are copied under the lock so the steps
        // below can tell what changed. Any exception becomes SettingsSaveResult.Failure instead of
        // escaping.
        NativeTrayWindow.ShowSettings(_settings, async (updated, explicitSave) =>
        {
            await _settingsSaveGate.WaitAsync();
            try
            {
                // The incoming settings are normalized before they are merged, so only normalized
                // values reach _settings.
                var normalized = updated.Normalize();
                Dictionary<HotkeyAction, string> previousHotkeys;
                EditorThemePreference previousTheme;
                var previousThemeId = string.Empty;
                var previousUiFont = string.Empty;
                string previousAero;
                var previousStartWithWindows = false;
                lock (_settings)
                {
                    previousHotkeys = new Dictionary<HotkeyAction, string>(_settings.Hotkeys);
                    previousTheme = _settings.EditorTheme;
                    previousThemeId = _settings.ThemeId;
                    previousUiFont = $"{_settings.UiFont}|{_settings.UiFontWeightShift}|{_settings.UiFontItalic}";
                    previousAero = $"{_settings.AeroTint}|{_settings.AeroTintStrength}";
                    previousStartWithWindows = _settings.StartWithWindows;
                }
                SettingsGate.MergeChanged(_settings, windowBaseline, normalized);
                // The next save from this window is compared against what it sent this time, not
                // against its first view.
                windowBaseline = SettingsGate.Snapshot(normalized);
                await SettingsGate.SaveAsync(_settings, _paths);
                _delivery.Configure(_settings);
                _areaCoordinator.Configure(_settings);
                MotionPolicy.SetPreference(_settings.Animations);
                // Registering for startup runs on a pool thread only when the flag changed; a
                // failure goes to diagnostics and does not fail the save.
                if (previousStartWithWindows != _settings.StartWithWindows)
                {
                    var desired = _settings.StartWithWindows;
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            StartWithWindows.Apply(desired);
                        }
                        catch (Exception failure)
                        {
                            _diagnostics.RecordStartupFailure("start-with-windows", failure);
                        }
                    });
                }
                ScreenCaptureExclusion.ConfigureApplicationWindows(_settings.HideGaldaVioFromCaptures);
                // Font and tint are compared as joined strings, case-insensitively. For example,
                // "FontA|0|False" against "FontA|1|False" counts as a font change because the
                // weight shift moved.
                var themeIdChanged = !string.Equals(previousThemeId, _settings.ThemeId, StringComparison.OrdinalIgnoreCase);
                var uiFontChanged = !string.Equals(previousUiFont, $"{_settings.UiFont}|{_settings.UiFontWeightShift}|{_settings.UiFontItalic}", StringComparison.OrdinalIgnoreCase);
                GaldaVio.Windows.GaldaVioThemeCatalog.ConfigureAero(
                    _settings.AeroTint, _settings.AeroTintStrength);
                var aeroChanged = !string.Equals(previousAero, $"{_settings.AeroTint}|{_settings.AeroTintStrength}", StringComparison.OrdinalIgnoreCase);
                if (themeIdChanged || uiFontChanged)
                {
                    GaldaVio.Windows.GaldaVioThemeCatalog.Activate(
                        _settings.ThemeId, _settings.UiFont, _settings.UiFontWeightShift, _settings.UiFontItalic);
                }
                // Theme updates and hotkey registration go through the tray window's InvokeAsync
                // and are awaited before success is reported.
                await _window.InvokeAsync(() =>
                {
                    // Catalog themes carry their own menu and switch colours,
                    // which only a tray update applies.
                    if (themeIdChanged || aeroChanged || previousTheme != _settings.EditorTheme)
                    {
                        _window.UpdateTheme(_settings.EditorTheme);
                    }
                    // Hotkeys are re-registered only when the map actually changed, which also
                    // avoids repeating conflict notices.
                    if (!HotkeysEqual(previousHotkeys, _settings.Hotkeys)) ApplyHotkeys();
                    return true;
                });
                // A save that was not explicit completes without a notification.
                if (explicitSave)
                {
                    _window.ShowNotification("Settings saved", "Capture settings and shortcuts were updated.", true);
                }
                return SettingsSaveResult.Success;
            }
            catch (Exception ex)
            {
                _diagnostics.RecordStartupFailure("settings-save", ex);
                return SettingsSaveResult.Failure(ex.Message);
            }
            finally
            {
                _settingsSaveGate.Release();
            }
        }, initialSection);
    }

    /// <summary>
    /// An async void method, so every exception is caught here. The flag keeps a second check from
    /// overlapping, and finally always clears it. Cancellation is checked after each await.
    /// Operation-cancelled exceptions end quietly; other failures are logged and shown unless the
    /// agent has been disposed.
    /// </summary>
    private async void CheckForUpdates()
    {
        if (Interlocked.Exchange(ref _updateInFlight, 1) != 0) return;
        var cancellation = _shutdown.Token;
        try
        {
            // The check runs on a pool thread, while the question to the user is shown through the
            // tray window's InvokeAsync.
            var check = await Task.Run(_updateService.CheckForUpdates, cancellation);
            cancellation.ThrowIfCancellationRequested();
            switch (check.Kind)
            {
                // Available without an update object falls through to the default notice.
                case AppUpdateCheckKind.Available when check.Update is not null:
                    var answer = await _window.InvokeAsync(() =>
                        AppDialog.Show(
                            owner: null,
                            EditorThemePalette.Resolve(_settings.EditorTheme),
                            "GaldaVio Pro update available",
                            $"{check.Message}\n\nDownload it and restart GaldaVio Pro now?",
                            System.Windows.Forms.MessageBoxButtons.YesNo,
                            AppDialogKind.Information));
                    cancellation.ThrowIfCancellationRequested();
                    if (answer != System.Windows.Forms.DialogResult.Yes) return;
                    _window.ShowNotification(
                        "Updating GaldaVio Pro",
                        $"Downloading GaldaVio Pro {check.Version}.",
                        true);
                    var download = await Task.Run(
                        () => _updateService.Download(check.Update), cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    if (!download.Succeeded)
                    {
                        _window.ShowNotification("Update unavailable", download.Message, false);
                        return;
                    }
                    // The result is checked only for failure; success leaves nothing further to do
                    // here.
                    var apply = await Task.Run(
                        () => _updateService.ApplyAndRestart(check.Update), cancellation);
                    if (!apply.Succeeded)
                    {
                        _window.ShowNotification("Update unavailable", apply.Message, false);
                    }
                    return;
                case AppUpdateCheckKind.UpToDate:
                    _window.ShowNotification("GaldaVio Pro is up to date", check.Message, true);
                    return;
                case AppUpdateCheckKind.NotInstalled:
                    _window.ShowNotification(
                        "Updates unavailable",
                        "Install GaldaVio Pro with its installer to get updates.", false);
                    return;
                case AppUpdateCheckKind.FeedUnavailable:
                    _window.ShowNotification("Local update feed unavailable", check.Message, false);
                    return;
                default:
                    _window.ShowNotification("Update unavailable", check.Message, false);
                    return;
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _diagnostics.RecordStartupFailure("update-check", ex);
            if (!_disposed) _window.ShowNotification("Update unavailable", ex.Message, false);
        }
        finally
        {
            Interlocked.Exchange(ref _updateInFlight, 0);
        }
    }

    /// <summary>
    /// The counts must match and every left key must be present on the right with a
    /// case-insensitively equal value. For example, "Ctrl+Shift+A" and "ctrl+shift+a" count as
    /// equal, so no re-registration happens.
    /// </summary>
    private static bool HotkeysEqual(Dictionary<HotkeyAction, string> left, Dictionary<HotkeyAction, string> right) =>
        left.Count == right.Count && left.All(pair =>
            right.TryGetValue(pair.Key, out var value) && string.Equals(pair.Value, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An async void method, so every failure, including cancellation, is caught and shown.
    /// </summary>
    private async void OpenDiagnosticsFolder()
    {
        try
        {
            // Shell activation can complete COM/process interactions on the
            // caller thread; keep that latency away from the tray message loop.
            await Task.Run(() =>
            {
                // The directory is created first so Explorer always opens an existing folder. The
                // path is quoted so spaces in it survive as one argument.
                Directory.CreateDirectory(_paths.DiagnosticsDirectory);
                using var _ = Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + _paths.DiagnosticsDirectory + "\"",
                    UseShellExecute = true
                });
            }, _shutdown.Token);
        }
        catch (Exception ex)
        {
            _window.ShowNotification("Diagnostics unavailable", ex.Message, false);
        }
    }

    /// <summary>
    /// The callback saves the shared settings under the same gate as the settings window, so the
    /// two saves never overlap.
    /// </summary>
    private void OpenHistory()
    {
        // Settings edited in the History window go through the same durable
        // settings save.
        CaptureHistoryHost.Show(_paths, _settings, async () =>
        {
            await _settingsSaveGate.WaitAsync();
            try
            {
                await SettingsGate.SaveAsync(_settings, _paths);
            }
            catch (Exception ex)
            {
                _diagnostics.RecordStartupFailure("history-settings-save", ex);
                _window.ShowNotification("History settings unavailable", ex.Message, false);
            }
            finally
            {
                _settingsSaveGate.Release();
            }
        });
    }

    /// <summary>
    /// A blank path gets its own message. The project extension is compared case-insensitively; any
    /// other extension is imported as an image. The listed exception types become a notice, and
    /// others propagate.
    /// </summary>
    private async Task OpenAnnotateFileAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            _window.ShowNotification("Annotate unavailable", "The external annotate command did not include a file path.", false);
            return;
        }
        try
        {
            var document = Path.GetExtension(path).Equals(".galdavio", StringComparison.OrdinalIgnoreCase)
                ? await Task.Run(() => EditableProjectStore.LoadAsync(path, _shutdown.Token), _shutdown.Token).ConfigureAwait(false)
                : await Task.Run(() => ImportedImageLoader.Load(path), _shutdown.Token).ConfigureAwait(false);
            AnnotationEditorHost.Show(document, _settings);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _window.ShowNotification("Annotate unavailable", failure.Message, false);
        }
    }

    /// <summary>
    /// Out-of-range stored values fall back to Balanced quality and Source resolution, as in
    /// session recovery.
    /// </summary>
    private void OpenRecordingProject(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            _window.ShowNotification("Video project unavailable", "The external video project command did not include a file path.", false);
            return;
        }
        var recordingQuality = Enum.IsDefined(_settings.RecordingQuality)
            ? _settings.RecordingQuality
            : RecordingQualityPreset.Balanced;
        var recordingResolution = Enum.IsDefined(_settings.RecordingResolution)
            ? _settings.RecordingResolution
            : RecordingResolutionPreset.Source;
        RecordingEditorHost.ShowProject(path, _settings.EditorTheme, recordingQuality, recordingResolution, settings: _settings);
    }

    /// <summary>
    /// ShowClipboard returns null when the pin opened, or a rejection message when it did not.
    /// </summary>
    private async Task PinClipboardAsync()
    {
        try
        {
            var rejection = await Task.Run(PinnedCaptureHost.ShowClipboard, _shutdown.Token).ConfigureAwait(false);
            if (rejection is not null)
            {
                _window.ShowNotification("Pin unavailable", rejection, false);
            }
        }
        catch (Exception failure) when (failure is IOException or ExternalException or ArgumentException or InvalidOperationException)
        {
            _window.ShowNotification("Pin unavailable", failure.Message, false);
        }
    }

    /// <summary>
    /// A blank path is reported without a call. The pin opens on a pool thread, and the listed
    /// exception types become a notice.
    /// </summary>
    private async Task PinFileAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            _window.ShowNotification("Pin unavailable", "The external pin command did not include an image file path.", false);
            return;
        }
        try
        {
            await Task.Run(() => PinnedCaptureHost.ShowFile(path), _shutdown.Token).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _window.ShowNotification("Pin unavailable", failure.Message, false);
        }
    }

    /// <summary>
    /// Builds a Quick Access result that describes the existing file as-is: source and output sizes
    /// are the same, the scale is 1x, and the action is Copy. The format follows the extension:
    /// .jpg and .jpeg are JPEG, .webp is WebP, and any other extension is treated as PNG.
    /// </summary>
    private async Task OpenQuickAccessFileAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            _window.ShowNotification("Quick Access unavailable", "The external Quick Access command did not include an image file path.", false);
            return;
        }
        try
        {
            var document = await Task.Run(() => ImportedImageLoader.Load(path), _shutdown.Token).ConfigureAwait(false);
            var frame = document.Original;
            var extension = Path.GetExtension(path);
            var format = extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                    ? ExportImageFormat.Jpeg
                    : extension.Equals(".webp", StringComparison.OrdinalIgnoreCase)
                        ? ExportImageFormat.WebP
                        : ExportImageFormat.Png;
            var artifact = new ArtifactFile(
                Path.GetFileName(path),
                path,
                frame.Width,
                frame.Height,
                frame.Width,
                frame.Height,
                frame.Source.CaptureScale,
                frame.CaptureScaleMetadata,
                format,
                ExportScale.OneX,
                false);
            var result = CaptureResult.Succeeded(
                frame,
                artifact,
                PostCaptureAction.Copy,
                false,
                EnhancedRenderGraph.CreateOriginalOnly(frame));
            _window.ShowQuickAccess(result, _settings);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _window.ShowNotification("Quick Access unavailable", failure.Message, false);
        }
    }

    /// <summary>
    /// Accepts only "hide", "show" and "toggle"; null or any other string is reported as
    /// unavailable without touching the icons. After a change the actual state is read back and
    /// reported.
    /// </summary>
    private void SetDesktopIcons(string? action)
    {
        bool changed;
        switch (action)
        {
            case "hide":
                changed = DesktopIconVisibilityController.TrySetVisible(false);
                break;
            case "show":
                changed = DesktopIconVisibilityController.TrySetVisible(true);
                break;
            case "toggle":
                changed = DesktopIconVisibilityController.TryToggle(out _);
                break;
            default:
                changed = false;
                break;
        }
        if (!changed)
        {
            _window.ShowNotification("Desktop icons unavailable", "Windows did not expose the desktop icon view or rejected the requested change.", false);
            return;
        }
        DesktopIconVisibilityController.TryGetVisible(out var visibleNow);
        _window.ShowNotification("Desktop icons", visibleNow ? "Desktop icons are visible." : "Desktop icons are hidden.", true);
    }

    /// <summary>
    /// Steps in order: flush an open settings window, wait out a save in progress, cancel, give
    /// work and then history up to three seconds each, then close the window. A timeout or failure
    /// while waiting is only logged and exit goes on. A failure before cancellation keeps the app
    /// running. finally clears the flag so a later Exit can try again.
    /// </summary>
    private async void RequestExit()
    {
        // A second Exit while this one is draining must be a no-op.
        if (Interlocked.Exchange(ref _exitInFlight, 1) != 0)
        {
            return;
        }
        try
        {
            // Commit an open settings window's unsaved edits before exit.
            await SettingsHost.FlushForExitAsync();
            // Wait for any settings save in progress before cancelling work.
            await _settingsSaveGate.WaitAsync();
            // Released at once: the wait only makes sure no save is running when cancellation
            // starts.
            _settingsSaveGate.Release();
            _shutdown.Cancel();

            // Give running work a bounded time to observe cancellation.
            var workCompletion = Task.WhenAll(
                _captureTask ?? Task.CompletedTask,
                _recordingTask ?? Task.CompletedTask,
                _ocrTask ?? Task.CompletedTask);
            try
            {
                // WaitAsync throws TimeoutException after three seconds; the catch logs it and
                // exit continues.
                await workCompletion.WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception failure)
            {
                _diagnostics.RecordStartupFailure("shutdown-work", failure);
            }
            try
            {
                await _historyTask.WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception failure)
            {
                _diagnostics.RecordStartupFailure("shutdown-history", failure);
            }

            // Reached even when work did not finish in time.
            _window.RequestClose();
        }
        catch (Exception failure)
        {
            // Settings could not be saved; stay running so exit can be
            // retried.
            _diagnostics.RecordStartupFailure("shutdown-settings", failure);
            _window.ShowNotification("Exit unavailable", "Settings could not be saved before exit. Please retry.", false);
        }
        finally
        {
            Interlocked.Exchange(ref _exitInFlight, 0);
        }
    }

    /// <summary>
    /// A second call does nothing. Cancelling first lets running work observe shutdown before its
    /// coordinators are disposed, and the token source is disposed last, after everything that was
    /// handed its token.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _shutdown.Cancel();
        WindowsAppearanceCache.Shutdown();
        _window.Dispose();
        _historyStore.Dispose();
        _recordingCoordinator.Dispose();
        _ocrCoordinator.Dispose();
        _windowCoordinator.Dispose();
        _areaCoordinator.Dispose();
        _shutdown.Dispose();
    }

    /// <summary>
    /// The automation service for rehearsing and performing walkthroughs
    /// from the tray.
    /// </summary>
    internal AutomationService? Automation { get; set; }

    /// <summary>
    /// Walkthrough commands: rehearse and perform. Returns whether the
    /// command was one of them and has been handled.
    /// </summary>
    private bool HandleWalkthroughCommand(TrayCommand command)
    {
        switch (command)
        {
            case TrayCommand.RehearseWalkthrough:
                // Rehearsal waits for the welcome window to close, like the OCR hotkeys;
                // performing starts with a file picker and does not check the welcome window.
                AfterWelcomeClosed(RequestRehearsal);
                return true;
            case TrayCommand.PerformWalkthrough:
                UiWorkJournal.ObserveAsync(RequestPerformWalkthroughAsync(), "walkthrough-perform");
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Shares _recordingTask and its lock with RequestRecording, so a rehearsal is refused while a
    /// recording runs and the reverse. The with expression copies the options and changes only the
    /// three listed members.
    /// </summary>
    private void RequestRehearsal()
    {
        RecordingOptions options;
        EditorThemePreference editorTheme;
        lock (_recordingSync)
        {
            var running = _recordingTask;
            if (running is not null && !running.IsCompleted)
            {
                _window.ShowNotification("Recording in progress", "Stop the current recording before starting another one.", false);
                return;
            }
            lock (_settings)
            {
                // Silent, without cursor or camera: the rehearsal records
                // only what happens on screen.
                options = _settings.CreateRecordingOptions() with
                {
                    AudioOptions = RecordingAudioOptions.Disabled,
                    IncludeCursor = false,
                    Webcam = RecordingWebcamOptions.Disabled
                };
                editorTheme = _settings.EditorTheme;
            }
            _recordingTask = Task.Run(() => RunRehearsalAsync(options, editorTheme));
            UiWorkJournal.ObserveAsync(_recordingTask, "walkthrough-rehearsal");
        }
    }

    /// <summary>
    /// Automation is read once into a local, so later changes to the property do not affect this
    /// run. Without it the method returns before anything is recorded. The recording is compiled
    /// into a script, deleted, and the script goes to review.
    /// </summary>
    private async Task RunRehearsalAsync(RecordingOptions options, EditorThemePreference editorTheme)
    {
        WalkthroughCapture? capture = null;
        var automation = Automation;
        if (automation is null)
        {
            return;
        }
        // The countdown is at least three seconds: a self-timer of 0 gives 3 and a self-timer of 5
        // gives 5. The callback builds the input capture with a clock taken from the recording's
        // active elapsed time.
        var (result, window, screenBounds) = await _recordingCoordinator.RehearseAsync(
            options,
            Math.Max(3, _settings.SelfTimerSeconds),
            editorTheme,
            control => capture = new WalkthroughCapture(() => control.ActiveElapsed.Ticks),
            _shutdown.Token).ConfigureAwait(false);
        // Stop runs before the result is checked, so input capture ends on cancel and failure too.
        // If the callback never ran, there are no inputs.
        var inputs = capture?.Stop() ?? Array.Empty<WalkthroughInput>();
        if (result.Kind == CaptureResultKind.Cancelled)
        {
            return;
        }
        // A usable rehearsal needs success, a file path and a target window.
        if (result.Kind != CaptureResultKind.Succeeded || string.IsNullOrWhiteSpace(result.FilePath) || window is null)
        {
            _window.ShowNotification("Rehearsal unavailable", result.Message, false);
            return;
        }
        string? scriptPath;
        WalkthroughScript? script;
        string? note;
        try
        {
            (scriptPath, script, note) = await automation.CompileWalkthroughAsync(
                inputs, result.FilePath, screenBounds, window, _shutdown.Token).ConfigureAwait(false);
        }
        finally
        {
            // The rehearsal recording is only needed to compile the script;
            // remove it and its timeline.
            DeleteQuietly(result.FilePath);
            if (result.TimelinePath is { } timeline)
            {
                DeleteQuietly(timeline);
            }
        }
        // A note means compilation gave up; a missing script or path gives the generic message.
        if (note is not null || script is null || scriptPath is null)
        {
            _window.ShowNotification("Rehearsal not saved", note ?? "The rehearsal could not be turned into steps.", false);
            return;
        }
        await ReviewAndPerformAsync(scriptPath, script.ProcessName, editorTheme).ConfigureAwait(false);
    }

    /// <summary>
    /// The finished script's review window. Confirming starts the actions
    /// going forward (preflight → countdown); stepping away leaves the file.
    /// </summary>
    private async Task ReviewAndPerformAsync(string scriptPath, string processName, EditorThemePreference editorTheme)
    {
        if (!await WalkthroughReviewWindow.ShowAsync(scriptPath, editorTheme).ConfigureAwait(false))
        {
            return;
        }
        if (!await ConfirmStartAsync(scriptPath, processName, editorTheme).ConfigureAwait(false))
        {
            return;
        }
        // Give the user a few seconds to put the app back where it was: the
        // actions move the cursor within milliseconds of starting.
        if (!await NativeTrayWindow.ShowCountdownAsync(3, _shutdown.Token).ConfigureAwait(false))
        {
            return;
        }
        await PerformWalkthroughAsync(scriptPath).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether to start at all: the target window's current contents are
    /// verified against what was captured at its rehearsal, and on a
    /// mismatch the user decides — start anyway, try again, or step away.
    /// </summary>
    private async Task<bool> ConfirmStartAsync(
        string scriptPath,
        string processName,
        EditorThemePreference editorTheme)
    {
        // Loops until the user proceeds or stops, re-reading Automation each pass. With no note
        // and a match of 0.7 or more it starts without asking. For example, a match of 0.65 shows
        // "65% of what was on screen…" with up to three missing lines. No proceeds, Yes checks
        // again, and Cancel or closing the dialog stops.
        while (true)
        {
            var automation = Automation;
            if (automation is null)
            {
                return false;
            }
            var (match, samples, note) = await automation.CheckWalkthroughStartAsync(scriptPath, _shutdown.Token).ConfigureAwait(false);
            if (note is null && match >= 0.7)
            {
                return true;
            }
            var detail = note ?? (
                $"{match:P0} of what was on screen when the rehearsal began shows in {processName} now."
                + (samples.Count > 0 ? " Missing: " + string.Join(", ", samples.Take(3).Select(line => $"“{Shorten(line)}”")) + "." : string.Empty));
            // The dialog runs on its own STA thread, not on the calling thread.
            var answer = await RunOnStaAsync(() => AppDialog.Show(
                null,
                EditorThemePalette.Resolve(editorTheme),
                "Not back at the start yet",
                detail + $"\n\nPut {processName} back where you started.\nYes: check again · No: perform anyway · Cancel: stop.",
                System.Windows.Forms.MessageBoxButtons.YesNoCancel,
                AppDialogKind.Warning)).ConfigureAwait(false);
            if (answer == System.Windows.Forms.DialogResult.No)
            {
                return true;
            }
            if (answer != System.Windows.Forms.DialogResult.Yes)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Lines of 28 characters or fewer are returned unchanged. A 40-character line becomes its
    /// first 27 characters plus an ellipsis, 28 in total.
    /// </summary>
    private static string Shorten(string text) =>
        text.Length <= 28 ? text : text[..27] + "…";

    private async Task RequestPerformWalkthroughAsync()
    {
        // The picker starts in the Walkthroughs folder under the output directory. A cancelled
        // pick, or a file LoadWalkthrough cannot load, ends without a message.
        var folder = Path.Combine(_paths.OutputDirectory, "Walkthroughs");
        var path = await PickWalkthroughAsync(folder).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(path)
            || AutomationService.LoadWalkthrough(path) is not { } loaded)
        {
            return;
        }
        await ReviewAndPerformAsync(path, loaded.ProcessName, _settings.EditorTheme).ConfigureAwait(false);
    }

    /// <summary>
    /// A result without a project path is reported with the automation's note. Otherwise the
    /// project opens first, and the article notice appears only if an article was written.
    /// </summary>
    private async Task PerformWalkthroughAsync(string scriptPath)
    {
        var automation = Automation;
        if (automation is null)
        {
            return;
        }
        var (project, note) = await automation.PerformWalkthroughAsync(scriptPath, _shutdown.Token).ConfigureAwait(false);
        if (project?.ProjectPath is not { } projectPath)
        {
            _window.ShowNotification("Walkthrough stopped", note ?? "The walkthrough did not finish.", false);
            return;
        }
        var quality = Enum.IsDefined(_settings.RecordingQuality)
            ? _settings.RecordingQuality
            : RecordingQualityPreset.Balanced;
        var resolution = Enum.IsDefined(_settings.RecordingResolution)
            ? _settings.RecordingResolution
            : RecordingResolutionPreset.Source;
        // The project opens at once; the help article is written afterwards
        // and announces itself as a notification.
        RecordingEditorHost.ShowProject(projectPath, _settings.EditorTheme, quality, resolution, settings: _settings);
        var article = await automation.WriteWalkthroughArticleAsync(scriptPath, project, _shutdown.Token).ConfigureAwait(false);
        if (article is not null)
        {
            _window.ShowNotification("Help article saved", "Beside the video in Walkthroughs. Open it from the walkthrough's review.", true);
        }
    }

    /// <summary>
    /// A missing file is skipped. I/O and access errors are swallowed so cleanup never fails the
    /// caller, while other exception types still propagate.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A folder that does not exist yields an empty initial directory, leaving the starting folder
    /// to the dialog. Cancelling returns null.
    /// </summary>
    private static Task<string?> PickWalkthroughAsync(string folder)
    {
        return RunOnStaAsync(() =>
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog
            {
                AutoUpgradeEnabled = true,
                Title = "Perform a walkthrough",
                Filter = "Walkthroughs (*.galdavio-script)|*.galdavio-script",
                InitialDirectory = Directory.Exists(folder) ? folder : string.Empty,
                CheckFileExists = true
            };
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
        });
    }

    /// <summary>
    /// Each call starts a new background thread, so it does not keep the process alive. The thread
    /// is set to STA because Windows Forms dialogs require it, and per-monitor DPI awareness is
    /// requested before the work runs. RunContinuationsAsynchronously keeps awaiting code from
    /// continuing inline on the dialog thread, and an exception from the work completes the task as
    /// faulted.
    /// </summary>
    private static Task<T> RunOnStaAsync<T>(Func<T> work)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                System.Windows.Forms.Application.SetHighDpiMode(
                    System.Windows.Forms.HighDpiMode.PerMonitorV2);
                completion.TrySetResult(work());
            }
            catch (Exception failure)
            {
                completion.TrySetException(failure);
            }
        })
        {
            IsBackground = true,
            Name = "GaldaVio walkthrough dialog"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// The welcome window's hotkey summary — only the shortcuts that are
    /// actually set, as the same strings the tray would register.
    /// </summary>
    private List<(string Label, string Shortcut, string Id)> WelcomeHotkeyRows()
    {
        var rows = new List<(string Label, string Shortcut, string Id)>();
        lock (_settings)
        {
            // Each row carries the id of the tutorial step beside its
            // shortcut, so a hotkey used during the step marks it too.
            void add(HotkeyAction action, string label, string id)
            {
                if (_settings.Hotkeys.TryGetValue(action, out var shortcut)
                    && !string.IsNullOrWhiteSpace(shortcut))
                {
                    rows.Add((label, shortcut, id));
                }
            }
            add(HotkeyAction.Area, "Capture an area", "area");
            add(HotkeyAction.Window, "Capture a window", "window");
            add(HotkeyAction.Record, "Record a video", "record");
            add(HotkeyAction.AllInOne, "Open the all-in-one menu", "allinone");
        }
        return rows;
    }
}
