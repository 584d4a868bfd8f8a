/*
 * Starts the desktop agent: `Run` sets process-wide DPI awareness and the UI font, then either
 * hands off to an MCP stdio server or parses the command line into a capture intent.
 * `RunOwnerOrRoute` takes a single-instance lock. A second process forwards its intent to the
 * running owner through `RouteToExistingInstance`. The owner runs crash recovery, the terms and
 * license gates, and provider registration. It then builds the capture, recording and OCR
 * coordinators around one shared router and delivery service, hands them to the tray, and starts
 * both pipe servers before entering the tray message loop. Startup failures go to a diagnostics
 * journal and, where possible, to a modal dialog, and each path ends in a distinct process exit
 * code.
 */
using System.Runtime.InteropServices;
using GaldaVio.Automation;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Imaging;
using GaldaVio.Windows;
using GaldaVio.Windows.LocalTranscription;

namespace GaldaVio.App;

internal static class GaldaVioApplication
{
    /// <summary>
    /// Exit codes: 0 for normal or silent exit, 1 when DPI or font setup fails, 2 for a rejected
    /// intent, 3 when the running instance can't be reached, 4 when owner or shell setup throws.
    /// The dialog's return value never changes the code.
    /// </summary>
    public static int Run(string[] args)
    {
        try
        {
            // Runs before anything creates a window, since DPI awareness set later would not apply
            // to windows already created.
            StartupDpi.EnsurePerMonitorV2();
        }
        catch (Exception exception)
        {
            RecordStartupFailure("dpi-initialize", exception);
            return StartupDialog.ShowError(
                "GaldaVio Pro startup failed",
                "GaldaVio Pro could not start because Per-Monitor DPI Awareness v2 was not established before window initialization.\n\n" + exception.Message) ? 1 : 1;
        }
        try
        {
            AppTypography.Initialize();
        }
        catch (Exception exception)
        {
            RecordStartupFailure("typography-initialize", exception);
            return StartupDialog.ShowError(
                "GaldaVio Pro startup failed",
                "GaldaVio Pro could not load its bundled Inter UI font.\n\n" + exception.Message) ? 1 : 1;
        }

        // Checked before intent parsing and before the single-instance lock, so an MCP server
        // process runs alongside an already running owner and never competes for the lock.
        if (McpStdioServer.IsRequested(args))
        {
            // The agent owns the real settings file; the MCP process must not race it.
            SettingsGate.DisablePersistence();
            return McpStdioServer.Run();
        }

        // `--with-windows` is a spawn-mode marker from the user's own login
        // toggle — never a capture intent. Consume it *before* command
        // validation so a toggle-spawned launch (`GaldaVio.exe --with-windows`)
        // can never be misread as an unknown intent and surface a blocking
        // "Unrecognized command" dialog during the user's login.
        args = StartWithWindows.ConsumeLaunchMode(args);
        // `args` here no longer carries the launch-mode marker, so the parser sees only intent
        // arguments.
        IntentParseResult parsed = IntentRouter.ParseCommandLine(args);
        if (!parsed.Accepted)
        {
            // The logged arguments are each wrapped in quotes, e.g. `--capture=area x` is recorded
            // as `"--capture=area" "x"`, so arguments containing spaces remain distinguishable.
            RecordStartupFailure(
                "intent-rejected",
                new ArgumentException(parsed.Message + " Arguments: " + string.Join(
                    ' ',
                    args.Select(arg => "\"" + arg + "\""))));
            if (StdioIsPiped())
            {
                // Invoked as a `--for-project` extractor subprocess: the caller
                // reads stdout/exit code, so a blocking modal cannot appear.
                Console.Error.WriteLine("GaldaVio Pro: " + parsed.Message);
                return 2;
            }

            // When the parser returns its generic usage text, the dialog shows the raw arguments
            // instead, e.g. `--foo` becomes "did not understand: --foo". Any more specific parser
            // message is shown as is.
            bool dialogAvailable = StartupDialog.ShowError(
                "Unrecognized command",
                parsed.Message == "Unknown or conflicting intent. Use --capture=<area|previous-area|fullscreen|all-displays|window|window-frame|window-card|scrolling>, --recording=<display|area|window>, optional --action=<copy|save|annotate|pin>, optional --timer=<0-60>, optional --display=<1-based index>, optional --x/--y/--width/--height for area/scrolling capture or area recording, optional --scrolling-direction=<vertical|horizontal> and --scrolling-auto=<true|false> for scrolling capture, --ocr=<lines|normalized> with optional --ocr-file/--ocr-language/--ocr-preview or region coordinates, --annotate-file=<absolute path>, --video-project=<absolute .galdavio-video path>, --quick-access-file=<absolute image path>, --pin-file=<absolute image path>, --desktop-icons=<hide|show|toggle>, --clipboard, --history, --restore-quick-access, --all-in-one, --settings, or --settings=<section>."
                    ? "GaldaVio Pro did not understand: " + string.Join(' ', args)
                    : parsed.Message);
            return dialogAvailable ? 2 : 2;
        }

        try
        {
            // Any exception escaping the owner setup or the message loop ends up here, including
            // registration failures of a type the non-fatal filters below do not catch.
            return RunOwnerOrRoute(parsed.Intent);
        }
        catch (Exception exception)
        {
            RecordStartupFailure("shell-initialize", exception);
            return StartupDialog.ShowError(
                "GaldaVio Pro startup failed",
                "GaldaVio Pro could not initialize its Windows shell integration.\n\n" + exception.Message) ? 4 : 4;
        }
    }

    private static int RunOwnerOrRoute(CaptureIntent intent)
    {
        // The lock is disposed last among this method's `using` locals, so ownership is held until
        // every service declared after it has been torn down.
        using var singleInstance = SingleInstanceOwner.Acquire();
        if (!singleInstance.IsOwner)
        {
            // A background launch that finds an owner already running exits quietly instead of
            // routing an empty intent or showing a dialog.
            if (StartWithWindows.LaunchedInBackground)
            {
                return 0;
            }

            return RouteToExistingInstance(intent);
        }

        var paths = new AppPaths();
        // Recovery runs before the diagnostics journal is opened; its results are kept and written
        // to the journal just afterwards.
        RecordingRecoveryResult startupRecording =
            RecordingRecoveryManager.RecoverAbandonedSession(paths);
        RecordingEnvironmentRecoveryResult recordingEnvironment =
            RecordingEnvironmentScope.RecoverAbandonedState(paths);
        StartupRecoveryCleanupResult recoveryCleanup =
            StartupRecoveryCleanup.Run(paths);
        using var diagnostics = new DiagnosticsJournal(paths);
        Tilt3DOffscreenRenderer.ConfigureDiagnostics(diagnostics);
        SafePath.ConfigureDiagnostics(diagnostics);
        diagnostics.RecordStartup(singleInstance.IsOwner);
        diagnostics.RecordRecordingRecovery(startupRecording);
        diagnostics.RecordRecordingEnvironmentRecovery(recordingEnvironment);
        diagnostics.RecordRecoveryCleanup(recoveryCleanup);
        // Both gates run before any tray, hotkey, capture or network object is created, and either
        // refusal ends the process with exit code 0.
        if (!TermsGate.EnsureAccepted(paths, diagnostics))
        {
            // Decline exits before any service, tray, hotkey, network, or capture path exists.
            return 0;
        }
        if (!LicenseGate.EnsureLicensed(paths, diagnostics))
        {
            return 0;
        }

        // Register the link scheme for this installed agent; best-effort only.
        try { if (!PackagedApp.IsPackaged) UriSchemeRegistration.EnsureRegistered(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        { diagnostics.RecordStartupFailure("uri-registration-nonfatal", exception); }

        // Register Jump-List entries; failure never blocks the tray from coming up.
        try
        {
            // Failures reported through the callback and the two caught exception types are
            // journaled under the same stage name. Other exception types propagate like the URI
            // registration case.
            TaskbarJumpListRegistration.EnsureRegistered(failure =>
                diagnostics.RecordStartupFailure(
                    "taskbar-jump-list-registration-nonfatal", failure));
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        { diagnostics.RecordStartupFailure("taskbar-jump-list-registration-nonfatal", exception); }

        ShellIconRefresh.RefreshIfUpdated(paths);
        CaptureSessionCompat.RequestBorderlessAccess(diagnostics);
        RasterUpscaleRouter.ConfigureProvider(
            RasterUpscaleBackend.Fsr1,
            new WindowsAmdFsr1RasterUpscaler());
        RasterUpscaleRouter.ConfigureProvider(
            RasterUpscaleBackend.Anime4KLineArt,
            new Anime4KLineArtUpscaler());
        // Real-ESRGAN is registered only when `TryCreate` returns an instance; otherwise that
        // backend simply has no provider, while FSR1 and Anime4K are always configured.
        WindowsRealEsrganWinMlUpscaler? realEsrgan =
            WindowsRealEsrganWinMlUpscaler.TryCreate(paths);
        if (realEsrgan is not null)
        {
            RasterUpscaleRouter.ConfigureProvider(
                RasterUpscaleBackend.RealEsrgan,
                realEsrgan);
        }

        // Each lambda builds a fresh `SettingsStore` and reloads the settings on every call, so
        // model size and language changes apply without restarting the transcriber.
        Transcribers.Current = new LocalWhisperTranscriber(
            paths,
            () => new SettingsStore(paths).Load().SpeechModelSize,
            () => new SettingsStore(paths).Load().SpeechLanguage);

        var capture = new GraphicsCaptureAdapter();
        using var router = new DisplayCaptureRouter(
            capture,
            new DxgiOutputDuplicationAdapter());
        var artifacts = new ArtifactStore(paths);
        var textAnalyzer = new WindowsCapturedTextAnalyzer();
        var rapidModelStore = new RapidOcrModelStore(paths);
        // One provider map is shared by the annotation editor, the OCR coordinator and automation.
        // The Windows analyzer instance also serves as the text analyzer of the delivery service.
        IReadOnlyDictionary<OcrProviderBackend, IUserOcrProvider> ocrProviders = new Dictionary<OcrProviderBackend, IUserOcrProvider>
        {
            [OcrProviderBackend.WindowsInstalled] = textAnalyzer,
            [OcrProviderBackend.RapidOcrPpOcr] = new RapidOcrPpOcrProvider(rapidModelStore),
        };
        AnnotationEditorHost.ConfigureOcrProviders(ocrProviders);
        var imaging = new CaptureDeliveryService(
            artifacts,
            textAnalyzer,
            new CapturedTextCandidateAnalyzer(),
            new WindowsCapturedTextTypographyMatcher(),
            new WindowsCapturedTextReconstructionEvaluator());
        // Every coordinator below shares the same `router` and `imaging` instances. Scrolling,
        // recording and OCR capture all build on `areaCoordinator` for region selection.
        using var coordinator = new CaptureCoordinator(
            router,
            imaging,
            diagnostics);
        using var areaCoordinator = new AreaCaptureCoordinator(
            router,
            imaging,
            new SelectionStore(paths),
            diagnostics);
        using var windowCoordinator = new WindowCaptureCoordinator(
            router,
            capture,
            imaging,
            diagnostics);
        using var scrollingCoordinator = new ScrollingCaptureCoordinator(
            areaCoordinator,
            imaging,
            diagnostics);
        using var recordingCoordinator = new RecordingCoordinator(
            router,
            areaCoordinator,
            paths,
            diagnostics);
        using var ocrCoordinator = new OcrCoordinator(
            areaCoordinator,
            ocrProviders,
            diagnostics);
        using var tray = new TrayAgent(
            coordinator,
            areaCoordinator,
            windowCoordinator,
            scrollingCoordinator,
            recordingCoordinator,
            ocrCoordinator,
            imaging,
            diagnostics,
            paths);
        tray.PresentRecordingRecovery(startupRecording);

        // Read on the calling thread before the task starts, so the background sync works from
        // this snapshot rather than touching the tray's settings concurrently.
        bool startWithWindows = tray.CurrentSettings.StartWithWindows;
        // Runs as a fire-and-forget task so the sync never delays the tray. Its exceptions are
        // journaled, not rethrown.
        _ = Task.Run(() =>
        {
            try
            {
                StartWithWindows.SyncAtStartup(startWithWindows);
            }
            catch (Exception exception)
            {
                diagnostics.RecordStartupFailure(
                    "start-with-windows-nonfatal",
                    exception);
            }
        });

        using IDisposable licenseMonitor = LicenseGate.StartPeriodicChecks(paths, diagnostics, tray);
        using IntentPipeServer pipeServer = SingleInstanceOwner.CreatePipeServer(
            tray.HandleIntentAsync,
            diagnostics);

        // Started only after the tray exists, because incoming intents are handed straight to
        // `tray.HandleIntentAsync`.
        pipeServer.Start();

        using var automation = new AutomationService(
            capture,
            router,
            areaCoordinator,
            recordingCoordinator,
            imaging,
            ocrProviders,
            paths,
            () => tray.CurrentSettings);  // live read — reset/import/first-run mutate the store object, never the captured value
        // Assigned before the automation pipe starts, so the tray already holds the service when
        // external automation requests can arrive.
        tray.Automation = automation;
        using var pipeAutomation = new AutomationPipeServer(automation);

        pipeAutomation.Start();

        // `None` means a plain launch with no command. A real intent is dispatched without
        // awaiting so the message loop starts immediately and can service it.
        if (intent.Kind != CaptureIntentKind.None)
        {
            _ = tray.HandleIntentAsync(intent);
        }

        // Blocks until the tray's loop ends; the `using` locals are then disposed in reverse
        // order: the automation pipe and service first, the single-instance lock last.
        tray.RunMessageLoop();
        return 0;
    }

    private static int RouteToExistingInstance(CaptureIntent intent)
    {
        // The three outcomes map to accepted → 0, connected but rejected → 2, not connected → 3.
        SingleInstanceRouteResult result = SingleInstanceOwner.RouteToOwner(intent);
        if (result.Accepted)
        {
            return 0;
        }

        bool dialogAvailable = StartupDialog.ShowError(
            result.Connected ? "GaldaVio Pro intent rejected" : "GaldaVio Pro routing failed",
            result.Connected
                ? "The running GaldaVio Pro instance rejected this intent.\n\n" + result.Message
                : "GaldaVio Pro is already running, but the running agent could not be reached.\n\n" + result.Message);

        if (!dialogAvailable)
        {
            return result.Connected ? 2 : 3;
        }

        return result.Connected ? 2 : 3;
    }

    /// <summary>
    /// True when any standard handle is redirected to a pipe or file — i.e. the
    /// process was spawned by another program (the `--for-project` extractor)
    /// rather than launched from Explorer or a shortcut, whose handles are null.
    /// </summary>
    private static bool StdioIsPiped()
    {
        bool Piped(int which)
        {
            nint handle = NativeStdio.GetStdHandle(which);
            // A zero handle means the process has no such stream, and -1 is the invalid-handle
            // value; neither counts as redirected.
            if (handle == nint.Zero || handle == new nint(-1))
            {
                return false;
            }

            uint type = NativeStdio.GetFileType(handle);
            return type is 3 /* FILE_TYPE_PIPE */ or 1 /* FILE_TYPE_DISK */;
        }

        // Only stdin and stdout are examined; a process whose input or output alone is a pipe or
        // disk file is treated as spawned by another program.
        return Piped(-10 /* STD_INPUT_HANDLE */) || Piped(-11 /* STD_OUTPUT_HANDLE */);
    }

    /// <summary>
    /// Raw kernel32 imports used only by `StdioIsPiped`, which makes this check Windows-specific.
    /// </summary>
    private static class NativeStdio
    {
        [DllImport("kernel32.dll")]
        public static extern nint GetStdHandle(int which);

        [DllImport("kernel32.dll")]
        public static extern uint GetFileType(nint handle);
    }

    private static void RecordStartupFailure(
        string stage,
        Exception exception)
    {
        try
        {
            // Each call opens its own journal with a fresh `AppPaths`, because these failures
            // happen before or outside the owner's journal. All exceptions are swallowed.
            using var diagnostics = new DiagnosticsJournal(new AppPaths());
            diagnostics.RecordStartupFailure(stage, exception);
        }
        catch (Exception)
        {
            // A diagnostic write cannot prevent the user-facing startup error.
        }
    }
}
