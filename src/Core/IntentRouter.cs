using System.Globalization;
using System.IO;
using System.Linq;

namespace GaldaVio.Core;

internal static partial class IntentRouter
{
    /// <summary>
    /// Caps both the trimmed path accepted by the two file normalizers and every decoded URI query
    /// value. A file path within this length therefore also fits the query limit.
    /// </summary>
    private const int MaximumExternalPathLength = 4096;
    /// <summary>
    /// Upper bound for --width and --height on the command line; the URI and routed parsers pass
    /// the same 65535 as a literal, and the lower bound is 1.
    /// </summary>
    private const int MaximumRegionDimension = 65535;
    /// <summary>
    /// Upper bound for --x and --y; the lower bound is its negation, written as the literal
    /// -131072. For example, --x=-131072 passes and --x=-131073 is rejected.
    /// </summary>
    private const int MaximumCoordinateMagnitude = 131072;

    /// <summary>
    /// Returned for any option key or bare flag the command-line switches do not recognise, so an
    /// unknown argument reports every accepted form rather than one specific complaint.
    /// </summary>
    internal const string CommandLineUsageError =
        "Unknown or conflicting intent. Use " +
        "--capture=<area|previous-area|fullscreen|all-displays|window|window-frame|window-card|scrolling>, " +
        "--recording=<display|area|window>, optional " +
        "--action=<copy|save|annotate|pin>, optional --timer=<0-60>, optional --display=<1-based index>, " +
        "optional --x/--y/--width/--height for area/scrolling capture or area recording, optional " +
        "--scrolling-direction=<vertical|horizontal> and --scrolling-auto=<true|false> " +
        "for scrolling capture, --ocr=<lines|normalized> with optional --ocr-file/--ocr-language/--ocr-preview " +
        "or region coordinates, --annotate-file=<absolute path>, --video-project=<absolute .galdavio-video path>, " +
        "--quick-access-file=<absolute image path>, --pin-file=<absolute image path>, " +
        "--desktop-icons=<hide|show|toggle>, --clipboard, --history, --restore-quick-access, --all-in-one, " +
        "--settings, or --settings=<section>.";

    private sealed partial class CommandLineIntentState
    {
        /// <summary>
        /// Accumulator that ParseArguments fills one argument at a time and
        /// FinalizeCommandLineIntent reads once. The four region values are plain fields rather
        /// than properties because SetOnce takes them by ref, which C# allows only for fields; null
        /// means not yet supplied.
        /// </summary>
        public int? RegionX;
        public int? RegionY;
        public int? RegionWidth;
        public int? RegionHeight;
        /// <summary>
        /// Holds the lowercased --capture value, or "area" when set by --self-timer. It is checked
        /// against the known modes only in CreateCaptureIntent, so an unknown mode is reported
        /// after every argument has been applied.
        /// </summary>
        public string? Mode { get; set; }
        public PostCaptureAction? Action { get; set; }
        /// <summary>
        /// Starts at 0 and, unlike most options here, has no repeat check; a later --timer replaces
        /// the seconds from an earlier --timer or --self-timer.
        /// </summary>
        public int TimerSeconds { get; set; }
        public int? DisplayIndex { get; set; }
        public string? FilePath { get; set; }
        public string? SettingsSection { get; set; }
        public string? DesktopIconAction { get; set; }
        public OcrTextMode? OcrMode { get; set; }
        public string? OcrLanguage { get; set; }
        public bool? OcrPreview { get; set; }
        public StitchDirection? ScrollingDirection { get; set; }
        public bool? ScrollingAuto { get; set; }
        public RecordingSourceKind? RecordingSourceKind { get; set; }
        /// <summary>
        /// Set by every non-capture command (bare controls, file controls, settings, desktop icons,
        /// --ocr and --record). Most Apply methods refuse to run when either this or Mode is
        /// already set, which is how two conflicting commands are detected.
        /// </summary>
        public CaptureIntentKind? ControlKind { get; set; }

        /// <summary>
        /// Routes a region key to its field. It returns an error message for a repeated or unknown
        /// key and null on success, matching the string-or-null convention of the Apply methods.
        /// </summary>
        public string? SetRegionValue(string key, int value)
        {
            return key switch
            {
                "x" => SetOnce(ref RegionX, value, "Region x coordinate was supplied more than once."),
                "y" => SetOnce(ref RegionY, value, "Region y coordinate was supplied more than once."),
                "width" => SetOnce(ref RegionWidth, value, "Region width was supplied more than once."),
                "height" => SetOnce(ref RegionHeight, value, "Region height was supplied more than once."),
                _ => "Unknown region coordinate."
            };
        }

        /// <summary>
        /// Writes the value only while the field is still null. The ref parameter lets this one
        /// helper serve all four region fields.
        /// </summary>
        private static string? SetOnce(ref int? field, int value, string duplicateError)
        {
            if (field.HasValue)
            {
                return duplicateError;
            }

            field = value;
            return null;
        }
    }

    /// <summary>
    /// Chooses how to read the process arguments. A single argument is tried as a URI and then as a
    /// legacy token before the general option parser. For example, ["--settings"] is accepted by
    /// the legacy table as OpenSettings, while ["--capture=area"] misses that table and is parsed
    /// as an option.
    /// </summary>
    public static IntentParseResult ParseCommandLine(IReadOnlyList<string> args)
    {
        // No arguments is a plain launch: an accepted intent of kind None with no action.
        if (args.Count == 0)
        {
            return IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.None, null));
        }

        if (args.Count == 1)
        {
            // Only the scheme prefix is tested here; ParseUri performs the full structural and
            // parameter validation.
            if (args[0].StartsWith("galdavio://", StringComparison.OrdinalIgnoreCase))
            {
                return ParseUri(args[0]);
            }

            // Trimmed and lowercased because ParseLegacyToken compares against exact lowercase
            // strings.
            var legacyToken = args[0].Trim().ToLowerInvariant();
            var legacy = ParseLegacyToken(legacyToken, routed: false);
            // A rejected legacy result is dropped rather than returned, so its generic "Unknown
            // intent." message does not hide the more specific error ParseArguments may give for
            // the same argument.
            if (legacy.Accepted)
            {
                return legacy;
            }
        }

        return ParseArguments(args);
    }

    /// <summary>
    /// The checks run in order. File, OCR, recording and clipboard kinds become URIs first.
    /// Settings and desktop-icon intents become URIs only when they carry a non-blank section or
    /// action; otherwise they fall through to the token or capture branches below.
    /// </summary>
    public static string Serialize(CaptureIntent intent)
    {
        if (intent.Kind == CaptureIntentKind.OpenAnnotateFile)
        {
            // The null-forgiving operator defers the path check to BuildFileUri, which throws on a
            // blank path instead of producing a URI that ParseFileUri would reject.
            return BuildFileUri("annotate", intent.FilePath!);
        }

        if (intent.Kind == CaptureIntentKind.OpenRecordingProject)
        {
            return BuildFileUri("video-project", intent.FilePath!);
        }

        if (intent.Kind == CaptureIntentKind.PinFile)
        {
            return BuildFileUri("pin", intent.FilePath!);
        }

        if (intent.Kind == CaptureIntentKind.OpenQuickAccessFile)
        {
            return BuildFileUri("quick-access", intent.FilePath!);
        }

        if (intent.Kind == CaptureIntentKind.Ocr)
        {
            return BuildOcrUri(intent);
        }

        if (intent.Kind == CaptureIntentKind.Record)
        {
            return BuildRecordingUri(intent);
        }

        if (intent.Kind == CaptureIntentKind.ImportClipboard)
        {
            return "galdavio://clipboard";
        }

        // A settings intent with no section skips this branch and is sent below as the bare
        // "open-settings" token.
        if (intent.Kind == CaptureIntentKind.OpenSettings &&
            !string.IsNullOrWhiteSpace(intent.SettingsSection))
        {
            return "galdavio://settings?tab=" + Uri.EscapeDataString(intent.SettingsSection);
        }

        if (intent.Kind == CaptureIntentKind.SetDesktopIcons &&
            !string.IsNullOrWhiteSpace(intent.DesktopIconAction))
        {
            return "galdavio://desktop-icons?action=" + Uri.EscapeDataString(intent.DesktopIconAction);
        }

        // Each token in this switch is also a spelling that ParseLegacyToken accepts, and
        // ParsePipeMessage routes bare tokens there in routed mode. Any kind not listed, including
        // None, becomes "ping", which only the routed parser accepts.
        if (!intent.IsCapture)
        {
            var controlMode = intent.Kind switch
            {
                CaptureIntentKind.AllInOne => "all-in-one",
                CaptureIntentKind.OpenSettings => "open-settings",
                CaptureIntentKind.RestoreQuickAccess => "restore-quick-access",
                CaptureIntentKind.OpenHistory => "open-history",
                CaptureIntentKind.OpenDiagnostics => "open-diagnostics",
                CaptureIntentKind.Exit => "exit",
                _ => "ping"
            };
            return controlMode;
        }

        // Maps capture kinds to the mode names CreateCaptureIntent accepts. Window capture picks
        // its variant from the route name of its options and falls back to plain "window". Any
        // other kind throws rather than emitting a mode the receiver would refuse.
        var mode = intent.Kind switch
        {
            CaptureIntentKind.CaptureFullscreen => "fullscreen",
            CaptureIntentKind.CaptureAllDisplays => "all-displays",
            CaptureIntentKind.CaptureArea => "area",
            CaptureIntentKind.CapturePreviousArea => "previous-area",
            CaptureIntentKind.CaptureScrolling => "scrolling",
            CaptureIntentKind.CaptureWindow => intent.WindowOptions?.RouteName switch
            {
                "capture-window-frame" => "window-frame",
                "capture-window-card" => "window-card",
                _ => "window",
            },
            _ => throw new InvalidOperationException("The Capture Intent is not serializable as a capture route.")
        };
        // A null action is left out, so the owner applies its own default action as it does for a
        // capture started in place.
        var actionToken = intent.Action.HasValue
            ? ";action=" + intent.Action.Value.ToString().ToLowerInvariant()
            : string.Empty;
        // Display and region are written only when present, because ParseSerializedCapture rejects
        // a field whose value is empty.
        var displayToken = intent.DisplayIndex.HasValue
            ? $";display={intent.DisplayIndex.Value}"
            : string.Empty;
        // The region goes out as left, top, width and height, and the receiver's CreateRegion
        // rebuilds the right and bottom edges by adding. For example, Left 10, Top 20, Width 300
        // and Height 200 give ";x=10;y=20;width=300;height=200".
        var regionToken = intent.Region is DesktopPhysicalRect region
            ? $";x={region.Left};y={region.Top};width={region.Width};height={region.Height}"
            : string.Empty;
        // Scrolling captures always carry both fields. A missing direction is written as the
        // enum's default value and a missing auto flag as false, so after the round trip they are
        // explicit values rather than null.
        var scrollingToken = intent.Kind == CaptureIntentKind.CaptureScrolling
            ? $";direction={intent.ScrollingDirection.GetValueOrDefault().ToString().ToLowerInvariant()};auto={(intent.ScrollingAuto.GetValueOrDefault() ? "true" : "false")}"
            : string.Empty;
        // For example, an area capture with Copy, a 3-second timer and the region above becomes
        // "capture;mode=area;action=copy;timer=3;x=10;y=20;width=300;height=200". The timer is
        // written even when it is 0.
        return $"capture;mode={mode}{actionToken};timer={intent.TimerSeconds}{displayToken}{regionToken}{scrollingToken}";
    }

    /// <summary>
    /// Dispatches a pipe message by prefix, in order: a URI, then a routed capture line, then a
    /// legacy token in routed mode, which also accepts "ping". Both prefix tests ignore case, so
    /// "CAPTURE;mode=area" still reaches ParseSerializedCapture.
    /// </summary>
    public static IntentParseResult ParsePipeMessage(string message)
    {
        var trimmed = message.Trim();
        if (trimmed.StartsWith("galdavio://", StringComparison.OrdinalIgnoreCase))
        {
            return ParseUri(trimmed);
        }

        if (trimmed.StartsWith("capture;", StringComparison.OrdinalIgnoreCase))
        {
            return ParseSerializedCapture(trimmed);
        }

        var token = trimmed.ToLowerInvariant();
        return ParseLegacyToken(token, routed: true);
    }

    /// <summary>
    /// Arguments are applied strictly in order, and the first non-null error ends the parse. Later
    /// arguments are never looked at, and finalizing happens only after every argument applied
    /// cleanly.
    /// </summary>
    private static IntentParseResult ParseArguments(IReadOnlyList<string> args)
    {
        var state = new CommandLineIntentState();
        foreach (var rawArgument in args)
        {
            var argument = rawArgument.Trim();
            var error = ApplyCommandLineArgument(state, argument);

            if (error != null)
            {
                return IntentParseResult.Reject(error);
            }
        }

        return FinalizeCommandLineIntent(state);
    }

    private static string? ApplyCommandLineArgument(CommandLineIntentState state, string argument)
    {
        // Only an '=' after at least one character splits key from value; an argument with no '='
        // or a leading '=' is treated as a bare flag. The key is lowercased but the value keeps
        // its case, so file paths and language tags pass through unchanged; "--Timer=5" gives key
        // "--timer" and value "5".
        var separator = argument.IndexOf('=');
        if (separator > 0)
        {
            var key = argument[..separator].ToLowerInvariant();
            var value = argument[(separator + 1)..];
            return ApplyCommandLineOption(state, key, value);
        }

        // "--settings" with no value lands here as a control, while "--settings=ocr" goes through
        // the option switch instead.
        return ApplyCommandLineControl(state, argument.ToLowerInvariant());
    }

    private static string? ApplyCommandLineOption(CommandLineIntentState state, string key, string value)
    {
        // --record and --recording are aliases, as are --settings and --settings-tab. Only
        // --annotate-file passes allowProject as true, so it alone may open a .galdavio project.
        return key switch
        {
            "--capture" => ApplyCaptureMode(state, value),
            "--action" => ApplyCaptureAction(state, value),
            "--self-timer" => ApplySelfTimer(state, value),
            "--timer" => ApplyTimer(state, value),
            "--display" => ApplyDisplay(state, value),
            "--x" => ApplyRegionValue(state, "x", value),
            "--y" => ApplyRegionValue(state, "y", value),
            "--width" => ApplyRegionValue(state, "width", value),
            "--height" => ApplyRegionValue(state, "height", value),
            "--scrolling-direction" => ApplyScrollingDirection(state, value),
            "--scrolling-auto" => ApplyScrollingAuto(state, value),
            "--record" or "--recording" => ApplyRecordingSource(state, value),
            "--annotate-file" => ApplyFileControl(state, CaptureIntentKind.OpenAnnotateFile, value, true),
            "--video-project" => ApplyRecordingProjectControl(state, value),
            "--quick-access-file" => ApplyFileControl(state, CaptureIntentKind.OpenQuickAccessFile, value, false),
            "--pin-file" => ApplyFileControl(state, CaptureIntentKind.PinFile, value, false),
            "--ocr" => ApplyOcrMode(state, value),
            "--ocr-file" => ApplyOcrFile(state, value),
            "--ocr-language" => ApplyOcrLanguage(state, value),
            "--ocr-preview" => ApplyOcrPreview(state, value),
            "--settings" or "--settings-tab" => ApplySettingsSection(state, value),
            "--desktop-icons" => ApplyDesktopIcons(state, value),
            _ => CommandLineUsageError
        };
    }

    private static string? ApplyCommandLineControl(CommandLineIntentState state, string argument)
    {
        // Kind None doubles as "not recognised" here, so no bare flag can select None itself.
        var control = argument switch
        {
            "--all-in-one" => CaptureIntentKind.AllInOne,
            "--settings" => CaptureIntentKind.OpenSettings,
            "--restore-quick-access" => CaptureIntentKind.RestoreQuickAccess,
            "--history" => CaptureIntentKind.OpenHistory,
            "--clipboard" => CaptureIntentKind.ImportClipboard,
            "--diagnostics" => CaptureIntentKind.OpenDiagnostics,
            "--exit" => CaptureIntentKind.Exit,
            _ => CaptureIntentKind.None
        };

        if (control == CaptureIntentKind.None)
        {
            return CommandLineUsageError;
        }

        // A bare control conflicts with any earlier --capture or --self-timer and with any earlier
        // command that set ControlKind.
        if (state.ControlKind.HasValue || state.Mode != null)
        {
            return "Only one capture mode or control command may be supplied.";
        }

        state.ControlKind = control;
        return null;
    }

    private static string? ApplyCaptureMode(CommandLineIntentState state, string value)
    {
        // Rejects a second --capture, and also a --capture after --self-timer, because
        // --self-timer sets Mode itself.
        if (state.Mode != null || state.ControlKind.HasValue)
        {
            return "Only one capture mode may be supplied.";
        }

        // The empty check runs after storing the value, but a non-null error ends the whole parse,
        // so the stored empty mode is never used.
        state.Mode = value.Trim().ToLowerInvariant();
        return state.Mode.Length == 0 ? "Capture mode may not be empty." : null;
    }

    private static string? ApplyCaptureAction(CommandLineIntentState state, string value)
    {
        if (state.Action.HasValue)
        {
            return "The Post-Capture Action was supplied more than once.";
        }

        // "upload" is tested before the general action parse so that it gets its own message
        // rather than the list of valid actions.
        if (value.Trim().Equals("upload", StringComparison.OrdinalIgnoreCase))
        {
            return "Upload is not available until a cloud destination is configured and implemented.";
        }

        if (!TryParseAction(value, out var action))
        {
            return "Post-Capture Action must be copy, save, annotate, or pin.";
        }

        state.Action = action;
        return null;
    }

    private static string? ApplySelfTimer(CommandLineIntentState state, string value)
    {
        if (state.Mode != null || state.ControlKind.HasValue)
        {
            return "Self-timer cannot be combined with another capture mode or control command.";
        }

        // --self-timer requires 1 through 60 seconds and implies area capture, while --timer
        // allows 0. A later --timer still replaces these seconds.
        if (!int.TryParse(value, out var seconds) || seconds is < 1 or > 60)
        {
            return "Self-timer must be an integer from 1 through 60 seconds.";
        }

        state.Mode = "area";
        state.TimerSeconds = seconds;
        return null;
    }

    private static string? ApplyTimer(CommandLineIntentState state, string value)
    {
        if (!int.TryParse(value, out var seconds) || seconds is < 0 or > 60)
        {
            return "Timer must be an integer from 0 through 60 seconds.";
        }

        state.TimerSeconds = seconds;
        return null;
    }

    /// <summary>
    /// The range is checked here, but whether a display index is allowed depends on the mode;
    /// CreateCaptureIntent decides that later.
    /// </summary>
    private static string? ApplyDisplay(CommandLineIntentState state, string value)
    {
        if (state.DisplayIndex.HasValue)
        {
            return "Display index was supplied more than once.";
        }

        if (!int.TryParse(value, out var index) || index is < 1 or > 64)
        {
            return "Display index must be a 1-based integer from 1 through 64.";
        }

        state.DisplayIndex = index;
        return null;
    }

    private static string? ApplyRegionValue(CommandLineIntentState state, string key, string value)
    {
        // Position values range from -131072 to 131072 and sizes from 1 to 65535, so a zero or
        // negative width or height is refused here. The range is checked before the repeat, so a
        // bad second value reports the range error.
        var minimum = key is "x" or "y" ? -131072 : 1;
        var maximum = key is "x" or "y" ? MaximumCoordinateMagnitude : MaximumRegionDimension;
        if (!int.TryParse(value, out var parsed) || parsed < minimum || parsed > maximum)
        {
            return $"Region {key} must be an integer from {minimum} through {maximum}.";
        }

        return state.SetRegionValue(key, parsed);
    }

    /// <summary>
    /// File controls are exclusive with any mode, any control, and any earlier file. The FilePath
    /// test also catches an earlier --ocr-file, which does not set ControlKind.
    /// </summary>
    private static string? ApplyFileControl(
        CommandLineIntentState state,
        CaptureIntentKind kind,
        string value,
        bool allowProject)
    {
        if (state.ControlKind.HasValue || state.Mode != null || state.FilePath != null)
        {
            return "Only one file/control intent may be supplied.";
        }

        // The normalizer checks the extension, existence and size at parse time, and the path
        // stored is its normalized result rather than the raw argument.
        if (!TryNormalizeExternalFile(value, allowProject, out var normalizedFile, out var fileError))
        {
            return fileError;
        }

        state.ControlKind = kind;
        state.FilePath = normalizedFile;
        return null;
    }

    /// <summary>
    /// Same exclusivity as the other file controls, but uses the separate normalizer that accepts
    /// only .galdavio-video files.
    /// </summary>
    private static string? ApplyRecordingProjectControl(CommandLineIntentState state, string value)
    {
        if (state.ControlKind.HasValue || state.Mode != null || state.FilePath != null)
        {
            return "Only one file/control intent may be supplied.";
        }
        if (!TryNormalizeRecordingProjectFile(value, out var normalizedFile, out var projectError))
        {
            return projectError;
        }
        state.ControlKind = CaptureIntentKind.OpenRecordingProject;
        state.FilePath = normalizedFile;
        return null;
    }

    /// <summary>
    /// Stores the canonical section name rather than the typed one; for example, --settings=hotkeys
    /// stores "shortcuts".
    /// </summary>
    private static string? ApplySettingsSection(CommandLineIntentState state, string value)
    {
        if (state.ControlKind.HasValue || state.Mode != null)
        {
            return "Settings cannot be combined with another capture mode or control command.";
        }

        if (!TryNormalizeSettingsSection(value, out var section))
        {
            return "Settings section must be general, capture, export, quick-access, history, recording, ocr, " +
                   "shortcuts, or about.";
        }

        state.ControlKind = CaptureIntentKind.OpenSettings;
        state.SettingsSection = section;
        return null;
    }

    /// <summary>
    /// Accepts on and off as aliases and stores the canonical hide, show or toggle.
    /// </summary>
    private static string? ApplyDesktopIcons(CommandLineIntentState state, string value)
    {
        if (state.ControlKind.HasValue || state.Mode != null)
        {
            return "Desktop-icons control cannot be combined with another capture mode or control command.";
        }

        if (!TryNormalizeDesktopIconAction(value, out var action))
        {
            return "Desktop-icons action must be hide, show, or toggle.";
        }

        state.ControlKind = CaptureIntentKind.SetDesktopIcons;
        state.DesktopIconAction = action;
        return null;
    }

    /// <summary>
    /// The conflict test tolerates an existing OCR control, but the OcrMode test right after still
    /// rejects a second --ocr.
    /// </summary>
    private static string? ApplyOcrMode(CommandLineIntentState state, string value)
    {
        if (state.Mode != null || (state.ControlKind.HasValue && state.ControlKind != CaptureIntentKind.Ocr))
        {
            return "OCR cannot be combined with another capture mode or control command.";
        }

        if (state.OcrMode.HasValue)
        {
            return "OCR output mode was supplied more than once.";
        }

        if (!TryParseOcrMode(value, out var mode))
        {
            return "OCR mode must be lines or normalized.";
        }

        state.ControlKind = CaptureIntentKind.Ocr;
        state.OcrMode = mode;
        return null;
    }

    /// <summary>
    /// --ocr-file does not set ControlKind, so it may come before or after --ocr. It refuses an
    /// earlier file because every file control also sets FilePath. Only image extensions pass,
    /// because allowProject is false.
    /// </summary>
    private static string? ApplyOcrFile(CommandLineIntentState state, string value)
    {
        if (state.Mode != null ||
            (state.ControlKind.HasValue && state.ControlKind != CaptureIntentKind.Ocr) ||
            state.FilePath != null)
        {
            return "OCR file input cannot be combined with another capture mode or file/control command.";
        }

        if (!TryNormalizeExternalFile(value, false, out var normalizedFile, out var fileError))
        {
            return fileError;
        }

        state.FilePath = normalizedFile;
        return null;
    }

    /// <summary>
    /// Rejects a second language. Any casing of "auto" is stored as "auto"; other tags are stored
    /// as typed.
    /// </summary>
    private static string? ApplyOcrLanguage(CommandLineIntentState state, string value)
    {
        if (state.OcrLanguage != null)
        {
            return "OCR language was supplied more than once.";
        }

        if (!TryNormalizeOcrLanguage(value, out var language))
        {
            return "OCR language must be 'auto' or a bounded BCP-47-style language tag such as en-US.";
        }

        state.OcrLanguage = language;
        return null;
    }

    private static string? ApplyOcrPreview(CommandLineIntentState state, string value)
    {
        if (state.OcrPreview.HasValue)
        {
            return "OCR preview option was supplied more than once.";
        }

        if (!TryParseBoolean(value, out var preview))
        {
            return "OCR preview must be true or false.";
        }

        state.OcrPreview = preview;
        return null;
    }

    /// <summary>
    /// Only parsing and repeat checks happen here; pairing a direction with a non-scrolling mode is
    /// rejected later by CreateCaptureIntent.
    /// </summary>
    private static string? ApplyScrollingDirection(CommandLineIntentState state, string value)
    {
        if (state.ScrollingDirection.HasValue)
        {
            return "Scrolling direction was supplied more than once.";
        }

        if (!TryParseScrollingDirection(value, out var direction))
        {
            return "Scrolling direction must be vertical or horizontal.";
        }

        state.ScrollingDirection = direction;
        return null;
    }

    /// <summary>
    /// Like the direction, the auto flag is checked against the mode only in CreateCaptureIntent.
    /// </summary>
    private static string? ApplyScrollingAuto(CommandLineIntentState state, string value)
    {
        if (state.ScrollingAuto.HasValue)
        {
            return "Scrolling auto mode was supplied more than once.";
        }

        if (!TryParseBoolean(value, out var auto))
        {
            return "Scrolling auto mode must be true or false.";
        }

        state.ScrollingAuto = auto;
        return null;
    }

    /// <summary>
    /// Conflicts with any earlier mode or control. The source accepts the aliases
    /// TryParseRecordingSource knows, such as screen for display.
    /// </summary>
    private static string? ApplyRecordingSource(CommandLineIntentState state, string value)
    {
        if (state.Mode != null || state.ControlKind.HasValue)
        {
            return "Recording cannot be combined with another capture mode or control command.";
        }

        if (!TryParseRecordingSource(value, out var sourceKind))
        {
            return "Recording source must be display, area, or window.";
        }
        state.ControlKind = CaptureIntentKind.Record;
        state.RecordingSourceKind = sourceKind;
        return null;
    }

    /// <summary>
    /// Controls are finalized first. Record and OCR have their own option rules, other controls
    /// take no capture options, and without a control a capture mode is required. CreateRegion is
    /// used here for validation only, and the region is read off the intent it returns.
    /// </summary>
    private static IntentParseResult FinalizeCommandLineIntent(CommandLineIntentState state)
    {
        if (state.ControlKind is { } control)
        {
            if (control == CaptureIntentKind.Record)
            {
                return FinalizeRecordingIntent(state);
            }
            if (control == CaptureIntentKind.Ocr)
            {
                // OCR refuses an action, a nonzero timer, or a display index. An explicit
                // --timer=0 passes because it cannot be told apart from no timer.
                if (state.Action.HasValue || state.TimerSeconds != 0 || state.DisplayIndex.HasValue)
                {
                    return IntentParseResult.Reject("OCR does not accept Post-Capture Action, timer, or display options.");
                }

                var regionResult = CreateRegion(
                    state.RegionX,
                    state.RegionY,
                    state.RegionWidth,
                    state.RegionHeight);

                if (!regionResult.Accepted)
                {
                    return regionResult;
                }

                // A file and a region are mutually exclusive for OCR. Giving neither is allowed
                // and produces OCR with no input chosen here.
                if (state.FilePath != null &&
                    regionResult.Intent.Region.HasValue)
                {
                    return IntentParseResult.Reject("OCR accepts either a local image file or a physical region, not both.");
                }

                return IntentParseResult.Accept(new CaptureIntent(
                    CaptureIntentKind.Ocr,
                    null,
                    0,
                    null,
                    null,
                    regionResult.Intent.Region,
                    state.FilePath,
                    null,
                    null,
                    state.OcrMode ?? OcrTextMode.Normalized,
                    state.OcrLanguage,
                    state.OcrPreview));
            }

            if (state.HasCaptureOnlyOptions)
            {
                return IntentParseResult.Reject(
                    "Post-Capture Action, timer, display, and region options apply only to capture intents.");
            }

            // File, settings and desktop-icon values are copied into their slots; for controls
            // that never set them, they remain null.
            return IntentParseResult.Accept(new CaptureIntent(
                control,
                null,
                0,
                null,
                null,
                null,
                state.FilePath,
                state.SettingsSection,
                state.DesktopIconAction));
        }

        // Reached when no mode or control was given, for example when the arguments were only
        // "--action=copy --timer=3".
        if (state.Mode == null)
        {
            return IntentParseResult.Reject("No capture mode was supplied.");
        }

        // The region is built before the mode is validated. CreateCaptureIntent then decides
        // whether this mode may use a region, a display index or the scrolling options.
        var result = CreateRegion(
            state.RegionX,
            state.RegionY,
            state.RegionWidth,
            state.RegionHeight);
        if (!result.Accepted)
        {
            return result;
        }

        return CreateCaptureIntent(
            state.Mode,
            state.Action,
            state.TimerSeconds,
            state.DisplayIndex,
            result.Intent.Region,
            state.ScrollingDirection,
            state.ScrollingAuto);
    }

    /// <summary>
    /// Recording accepts only a timer and a region, and the region only for an area source. For
    /// example, "--recording=area --x=0 --y=0 --width=640 --height=480" is accepted, while the same
    /// coordinates with display are rejected.
    /// </summary>
    private static IntentParseResult FinalizeRecordingIntent(CommandLineIntentState state)
    {
        // TimerSeconds is deliberately absent from this list, so --timer applies to recordings.
        if (state.Action.HasValue || state.DisplayIndex.HasValue || state.FilePath != null ||
            state.OcrMode.HasValue || state.OcrLanguage != null || state.OcrPreview.HasValue ||
            state.ScrollingDirection.HasValue || state.ScrollingAuto.HasValue)
        {
            return IntentParseResult.Reject(
                "Recording accepts only source, optional timer, and optional area region coordinates.");
        }

        var result = CreateRegion(state.RegionX, state.RegionY, state.RegionWidth, state.RegionHeight);
        if (!result.Accepted)
        {
            return result;
        }
        if (result.Intent.Region.HasValue && state.RecordingSourceKind != RecordingSourceKind.Area)
        {
            return IntentParseResult.Reject("Recording region coordinates are supported only for area recording.");
        }

        return IntentParseResult.Accept(new CaptureIntent(
            CaptureIntentKind.Record,
            null,
            state.TimerSeconds,
            null,
            null,
            result.Intent.Region,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            state.RecordingSourceKind));
    }

    /// <summary>
    /// Checks the overall length before handing the text to System.Uri. It then rejects unsupported
    /// URI parts, decodes the query, and dispatches on the command name.
    /// </summary>
    public static IntentParseResult ParseUri(string rawUri)
    {
        if (string.IsNullOrWhiteSpace(rawUri) || rawUri.Length > 8192)
        {
            return IntentParseResult.Reject("GaldaVio URI is empty or exceeds the supported length.");
        }

        // Rejects text that is not an absolute galdavio URI, and any URI with user info, a
        // fragment, or a port other than the default.
        if (!Uri.TryCreate(rawUri, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals("galdavio", StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            !uri.IsDefaultPort)
        {
            return IntentParseResult.Reject("GaldaVio URI is malformed or uses unsupported authority components.");
        }

        if (!TryParseQuery(uri.Query, out var query, out var queryError))
        {
            return IntentParseResult.Reject(queryError);
        }

        // The command comes from the host. When there is no host, the first path segment is the
        // command and the rest is the workflow path; a path of "capture/area" gives command
        // "capture" and workflow "area". Both are lowercased.
        var commandName = uri.Host.Trim().ToLowerInvariant();
        var workflowPath = uri.AbsolutePath.Trim('/').ToLowerInvariant();
        if (commandName.Length == 0 && workflowPath.Length > 0)
        {
            var separator = workflowPath.IndexOf('/');
            commandName = separator < 0 ? workflowPath : workflowPath[..separator];
            workflowPath = separator < 0 ? string.Empty : workflowPath[(separator + 1)..];
        }

        // "scrolling" is shorthand for a capture with mode scrolling. Only annotate lets
        // TryNormalizeExternalFile accept a .galdavio project.
        return commandName switch
        {
            "capture" => ParseCaptureUri(workflowPath, query),
            "self-timer" => ParseSelfTimerUri(query),
            "annotate" => ParseFileUri(CaptureIntentKind.OpenAnnotateFile, query, allowProject: true),
            "video-project" => ParseRecordingProjectUri(query),
            "pin" => ParseFileUri(CaptureIntentKind.PinFile, query, allowProject: false),
            "quick-access" => ParseFileUri(CaptureIntentKind.OpenQuickAccessFile, query, allowProject: false),
            "clipboard" => ParseParameterlessUri(CaptureIntentKind.ImportClipboard, "Clipboard", query),
            "all-in-one" => ParseParameterlessUri(CaptureIntentKind.AllInOne, "All-In-One", query),
            "history" => ParseParameterlessUri(CaptureIntentKind.OpenHistory, "History", query),
            // `galdavio://recent` is the user-facing name for the most recent closed workflow; retain the
            // previously introduced restore name as an alias rather than adding a second application path.
            "recent" or "restore-quick-access" => ParseParameterlessUri(
                CaptureIntentKind.RestoreQuickAccess,
                "Recently-closed",
                query),
            "settings" => ParseSettingsUri(query),
            "diagnostics" => ParseParameterlessUri(CaptureIntentKind.OpenDiagnostics, "Diagnostics", query),
            "desktop-icons" => ParseDesktopIconsUri(query),
            "ocr" => ParseOcrUri(query),
            "scrolling" => ParseCaptureUri("scrolling", query),
            "recording" or "record" => ParseRecordingUri(workflowPath, query),
            _ => IntentParseResult.Reject("Unknown GaldaVio URI command.")
        };
    }

    /// <summary>
    /// The source may come from the path, from a source parameter, or from both. When both are
    /// present they must match as text, ignoring case.
    /// </summary>
    private static IntentParseResult ParseRecordingUri(string path, IReadOnlyDictionary<string, string> query)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "source", "timer", "x", "y", "width", "height" };
        var unknown = query.Keys.FirstOrDefault(key => !allowed.Contains(key));
        if (unknown != null)
        {
            return IntentParseResult.Reject($"Unknown recording URI parameter '{unknown}'.");
        }

        var sourceText = path.Trim('/');
        if (query.TryGetValue("source", out var querySource))
        {
            if (sourceText.Length > 0 && !sourceText.Equals(querySource.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return IntentParseResult.Reject("Recording source was supplied more than once with conflicting values.");
            }
            sourceText = querySource.Trim();
        }
        if (!TryParseRecordingSource(sourceText, out var source))
        {
            return IntentParseResult.Reject("Recording URI requires source=display|area|window or a matching /display, /area, or /window path.");
        }

        // The timer stays 0 when the parameter is absent. int.TryParse writes the timer only
        // inside the condition, and a failed or out-of-range value is rejected there.
        var timer = 0;
        if (query.TryGetValue("timer", out var timerText) &&
            (!int.TryParse(timerText, out timer) || timer is < 0 or > 60))
        {
            return IntentParseResult.Reject("Recording timer must be an integer from 0 through 60 seconds.");
        }
        // Each coordinate is optional here, and CreateRegion then enforces all four or none. The
        // error out variable is reused across the four reads, so the first failing key supplies
        // the message.
        if (!TryReadOptionalBoundedInteger(query, "x", -131072, 131072, out var x, out var coordError) ||
            !TryReadOptionalBoundedInteger(query, "y", -131072, 131072, out var y, out coordError) ||
            !TryReadOptionalBoundedInteger(query, "width", 1, 65535, out var width, out coordError) ||
            !TryReadOptionalBoundedInteger(query, "height", 1, 65535, out var height, out coordError))
        {
            return IntentParseResult.Reject(coordError);
        }
        var region = CreateRegion(x, y, width, height);
        if (!region.Accepted)
        {
            return region;
        }
        // Same rule as on the command line: coordinates are meaningful only for an area recording.
        if (region.Intent.Region.HasValue && source != RecordingSourceKind.Area)
        {
            return IntentParseResult.Reject("Recording region coordinates are supported only for area recording.");
        }

        return IntentParseResult.Accept(new CaptureIntent(
            CaptureIntentKind.Record,
            null,
            timer,
            null,
            null,
            region.Intent.Region,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            source));
    }

    /// <summary>
    /// Any query parameter at all rejects the command; displayName appears only in that message.
    /// </summary>
    private static IntentParseResult ParseParameterlessUri(
        CaptureIntentKind kind,
        string displayName,
        IReadOnlyDictionary<string, string> query)
    {
        if (query.Count != 0)
        {
            return IntentParseResult.Reject($"{displayName} command does not accept query parameters.");
        }

        return IntentParseResult.Accept(new CaptureIntent(kind, null));
    }

    private static IntentParseResult ParseCaptureUri(string path, IReadOnlyDictionary<string, string> query)
    {
        var modeText = path.Trim('/').ToLowerInvariant();
        if (modeText.Length == 0 && query.TryGetValue("mode", out var queryMode))
        {
            modeText = queryMode.Trim().ToLowerInvariant();
        }

        if (modeText.Length == 0)
        {
            return IntentParseResult.Reject("Capture URI must specify a capture mode.");
        }

        // Unknown keys are rejected before any value is parsed, so a misspelt key such as "timr"
        // fails even when every other parameter is valid.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "mode", "action", "timer", "display", "x", "y", "width", "height", "direction", "auto"
        };
        var unknown = query.Keys.FirstOrDefault(key => !allowed.Contains(key));
        if (unknown != null)
        {
            return IntentParseResult.Reject($"Unknown capture URI parameter '{unknown}'.");
        }

        PostCaptureAction? action = null;
        if (query.TryGetValue("action", out var actionText))
        {
            // Upload gets the same dedicated message as on the command line before the general
            // action parse runs.
            if (actionText.Equals("upload", StringComparison.OrdinalIgnoreCase))
            {
                return IntentParseResult.Reject("Upload is not available until a cloud destination is configured and implemented.");
            }
            if (!TryParseAction(actionText, out var parsedAction))
            {
                return IntentParseResult.Reject("Post-Capture Action must be copy, save, annotate, or pin.");
            }

            action = parsedAction;
        }

        var timer = 0;
        if (query.TryGetValue("timer", out var timerText) &&
            (!int.TryParse(timerText, out timer) || timer is < 0 or > 60))
        {
            return IntentParseResult.Reject("Timer must be an integer from 0 through 60 seconds.");
        }

        // Only the range is checked here; CreateCaptureIntent refuses a display for any mode other
        // than fullscreen.
        int? displayIndex = null;
        if (query.TryGetValue("display", out var displayText))
        {
            if (!int.TryParse(displayText, out var parsedDisplay) || parsedDisplay is < 1 or > 64)
            {
                return IntentParseResult.Reject("Display index must be a 1-based integer from 1 through 64.");
            }
            displayIndex = parsedDisplay;
        }
        // The same bounds as the command line: positions within ±131072 and sizes from 1 through
        // 65535.
        if (!TryReadOptionalBoundedInteger(query, "x", -131072, 131072, out var x, out var rectangleError) ||
            !TryReadOptionalBoundedInteger(query, "y", -131072, 131072, out var y, out rectangleError) ||
            !TryReadOptionalBoundedInteger(query, "width", 1, 65535, out var width, out rectangleError) ||
            !TryReadOptionalBoundedInteger(query, "height", 1, 65535, out var height, out rectangleError))
        {
            return IntentParseResult.Reject(rectangleError);
        }
        // The region is built here but its rejection is returned only after the direction and auto
        // checks. With a partial region and a bad direction, the direction error is reported.
        var regionResult = CreateRegion(x, y, width, height);
        StitchDirection? scrollingDirection = null;
        bool? scrollingAuto = null;
        if (query.TryGetValue("direction", out var directionText))
        {
            // Refuses direction and auto for other modes with URI-specific wording;
            // CreateCaptureIntent applies the same rule for the command-line and routed paths.
            if (modeText != "scrolling")
            {
                return IntentParseResult.Reject("Direction is supported only for scrolling capture.");
            }

            if (!TryParseScrollingDirection(directionText, out var parsedDirection))
            {
                return IntentParseResult.Reject("Scrolling direction must be vertical or horizontal.");
            }

            scrollingDirection = parsedDirection;
        }
        if (query.TryGetValue("auto", out var autoText))
        {
            if (modeText != "scrolling")
            {
                return IntentParseResult.Reject("Auto mode is supported only for scrolling capture.");
            }

            if (!TryParseBoolean(autoText, out var parsedAuto))
            {
                return IntentParseResult.Reject("Scrolling auto mode must be true or false.");
            }

            scrollingAuto = parsedAuto;
        }

        if (!regionResult.Accepted)
        {
            return regionResult;
        }

        // CreateCaptureIntent validates the mode name and rejects a display or region the mode
        // cannot use.
        return CreateCaptureIntent(
            modeText,
            action,
            timer,
            displayIndex,
            regionResult.Intent.Region,
            scrollingDirection,
            scrollingAuto);
    }

    private static IntentParseResult ParseSelfTimerUri(IReadOnlyDictionary<string, string> query)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "seconds", "action" };
        var unknown = query.Keys.FirstOrDefault(key => !allowed.Contains(key));
        if (unknown != null)
        {
            return IntentParseResult.Reject($"Unknown self-timer URI parameter '{unknown}'.");
        }
        if (!query.TryGetValue("seconds", out var secondsText) ||
            !int.TryParse(secondsText, out var seconds) || seconds is < 1 or > 60)
        {
            return IntentParseResult.Reject("Self-timer seconds must be an integer from 1 through 60.");
        }
        PostCaptureAction? action = null;
        if (query.TryGetValue("action", out var actionText))
        {
            if (actionText.Equals("upload", StringComparison.OrdinalIgnoreCase))
            {
                return IntentParseResult.Reject("Upload is not available until a cloud destination is configured and implemented.");
            }
            if (!TryParseAction(actionText, out var parsedAction))
            {
                return IntentParseResult.Reject("Post-Capture Action must be copy, save, annotate, or pin.");
            }
            action = parsedAction;
        }
        return CreateCaptureIntent("area", action, seconds);
    }

    /// <summary>
    /// Requires exactly one parameter, named file, so any extra parameter rejects the URI. Its
    /// value has already been percent-decoded by TryParseQuery.
    /// </summary>
    private static IntentParseResult ParseFileUri(
        CaptureIntentKind kind,
        IReadOnlyDictionary<string, string> query,
        bool allowProject)
    {
        if (query.Count != 1 || !query.TryGetValue("file", out var path))
        {
            return IntentParseResult.Reject("File command requires exactly one 'file' query parameter.");
        }

        if (!TryNormalizeExternalFile(path, allowProject, out var normalizedPath, out var error))
        {
            return IntentParseResult.Reject(error);
        }

        return IntentParseResult.Accept(new CaptureIntent(kind, null, 0, null, null, null, normalizedPath));
    }

    /// <summary>
    /// Same single-parameter shape as ParseFileUri, but validated by the video-project normalizer.
    /// </summary>
    private static IntentParseResult ParseRecordingProjectUri(IReadOnlyDictionary<string, string> query)
    {
        if (query.Count != 1 || !query.TryGetValue("file", out var path))
        {
            return IntentParseResult.Reject("Video project command requires exactly one 'file' query parameter.");
        }
        if (!TryNormalizeRecordingProjectFile(path, out var normalizedPath, out var error))
        {
            return IntentParseResult.Reject(error);
        }
        return IntentParseResult.Accept(new CaptureIntent(
            CaptureIntentKind.OpenRecordingProject,
            null,
            0,
            null,
            null,
            null,
            normalizedPath));
    }

    /// <summary>
    /// An empty query opens settings with no section; otherwise the only accepted parameter is a
    /// recognised tab.
    /// </summary>
    private static IntentParseResult ParseSettingsUri(IReadOnlyDictionary<string, string> query)
    {
        if (query.Count == 0)
        {
            return IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.OpenSettings, null));
        }

        if (query.Count != 1 ||
            !query.TryGetValue("tab", out var tab) ||
            !TryNormalizeSettingsSection(tab, out var section))
        {
            return IntentParseResult.Reject(
                "Settings URI accepts only tab=general|capture|export|quick-access|history|recording|ocr|" +
                "automation|shortcuts|about.");
        }

        return IntentParseResult.Accept(new CaptureIntent(
            CaptureIntentKind.OpenSettings,
            null,
            0,
            null,
            null,
            null,
            null,
            section));
    }

    /// <summary>
    /// Aliases collapse to canonical names; for example "Hotkeys" becomes "shortcuts", "about"
    /// becomes "about-diagnostics", and "ai" becomes "automation". An unmatched value yields an
    /// empty string and false.
    /// </summary>
    private static bool TryNormalizeSettingsSection(string value, out string section)
    {
        section = value.Trim().ToLowerInvariant() switch
        {
            "general" => "general",
            "capture" => "capture",
            "export" => "export",
            "quick-access" or "quick_access" or "quickaccess" => "quick-access",
            "history" => "history",
            "record" or "recording" => "recording",
            "ocr" => "ocr",
            "hotkeys" or "shortcuts" or "global-shortcuts" => "shortcuts",
            "diagnostics" or "about" or "about-diagnostics" => "about-diagnostics",
            "automation" or "ai" => "automation",
            _ => string.Empty
        };
        return section.Length > 0;
    }

    /// <summary>
    /// Requires exactly one parameter, named action, holding hide, show or toggle, or the off and
    /// on aliases.
    /// </summary>
    private static IntentParseResult ParseDesktopIconsUri(IReadOnlyDictionary<string, string> query)
    {
        if (query.Count != 1 ||
            !query.TryGetValue("action", out var action) ||
            !TryNormalizeDesktopIconAction(action, out var normalizedAction))
        {
            return IntentParseResult.Reject("Desktop-icons URI requires action=hide|show|toggle.");
        }

        return IntentParseResult.Accept(new CaptureIntent(
            CaptureIntentKind.SetDesktopIcons,
            null,
            0,
            null,
            null,
            null,
            null,
            null,
            normalizedAction));
    }

    private static IntentParseResult ParseOcrUri(IReadOnlyDictionary<string, string> query)
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "mode",
            "file",
            "language",
            "preview",
            "x",
            "y",
            "width",
            "height"
        };
        var unknown = query.Keys.FirstOrDefault(key => !allowed.Contains(key));
        if (unknown != null)
        {
            return IntentParseResult.Reject($"Unknown OCR URI parameter '{unknown}'.");
        }

        // Normalized is the default. TryParseOcrMode overwrites mode even when it fails, but that
        // path returns a rejection.
        var mode = OcrTextMode.Normalized;
        if (query.TryGetValue("mode", out var modeText) && !TryParseOcrMode(modeText, out mode))
        {
            return IntentParseResult.Reject("OCR mode must be lines or normalized.");
        }

        string? filePath = null;
        // Only image files pass, because allowProject is false; filePath stays null when the
        // parameter is absent.
        if (query.TryGetValue("file", out var rawFile) &&
            !TryNormalizeExternalFile(rawFile, false, out filePath, out var filePathError))
        {
            return IntentParseResult.Reject(filePathError);
        }

        string? language = null;
        if (query.TryGetValue("language", out var rawLanguage) &&
            !TryNormalizeOcrLanguage(rawLanguage, out language))
        {
            return IntentParseResult.Reject("OCR language must be 'auto' or a bounded BCP-47-style language tag such as en-US.");
        }

        bool? preview = null;
        if (query.TryGetValue("preview", out var previewText))
        {
            if (!TryParseBoolean(previewText, out var parsedPreview))
            {
                return IntentParseResult.Reject("OCR preview must be true or false.");
            }

            preview = parsedPreview;
        }

        if (!TryReadOptionalBoundedInteger(query, "x", -131072, 131072, out var x, out var regionError) ||
            !TryReadOptionalBoundedInteger(query, "y", -131072, 131072, out var y, out regionError) ||
            !TryReadOptionalBoundedInteger(query, "width", 1, 65535, out var width, out regionError) ||
            !TryReadOptionalBoundedInteger(query, "height", 1, 65535, out var height, out regionError))
        {
            return IntentParseResult.Reject(regionError);
        }

        var region = CreateRegion(x, y, width, height);
        if (!region.Accepted)
        {
            return region;
        }
        // As on the command line, a file and a region are mutually exclusive, and giving neither
        // is accepted.
        if (filePath != null && region.Intent.Region != null)
        {
            return IntentParseResult.Reject("OCR accepts either a local image file or a physical region, not both.");
        }

        return IntentParseResult.Accept(new CaptureIntent(
            CaptureIntentKind.Ocr,
            null,
            0,
            null,
            null,
            region.Intent.Region,
            filePath,
            null,
            null,
            mode,
            language,
            preview));
    }

    /// <summary>
    /// Accepts off and on as aliases for hide and show, ignoring case and surrounding spaces.
    /// </summary>
    private static bool TryNormalizeDesktopIconAction(string value, out string action)
    {
        action = value.Trim().ToLowerInvariant() switch
        {
            "hide" or "off" => "hide",
            "show" or "on" => "show",
            "toggle" => "toggle",
            _ => string.Empty
        };
        return action.Length > 0;
    }

    /// <summary>
    /// Decodes the query into a case-insensitive dictionary. On failure the partial dictionary is
    /// still assigned, but callers read only the error.
    /// </summary>
    private static bool TryParseQuery(
        string rawQuery,
        out IReadOnlyDictionary<string, string> query,
        out string error)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A leading '?' is stripped, and an empty query succeeds with an empty dictionary.
        var text = rawQuery.StartsWith('?') ? rawQuery[1..] : rawQuery;
        if (text.Length == 0)
        {
            query = result;
            error = string.Empty;
            return true;
        }

        // Empty pieces are dropped, so "a=1&&b=2" and a trailing '&' are tolerated.
        foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // A piece with no '=' or with '=' first is malformed. An empty value such as "file="
            // passes here and is refused by the command's own checks.
            if (separator <= 0)
            {
                query = result;
                error = "GaldaVio URI query contains a malformed parameter.";
                return false;
            }

            try
            {
                // '+' becomes a space before unescaping, so a literal plus must arrive as %2B,
                // which Uri.EscapeDataString in the Build methods produces. The key is trimmed but
                // the value is not; the command parsers trim where they need to.
                var key = Uri.UnescapeDataString(pair[..separator].Replace('+', ' ')).Trim();
                var value = Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' '));
                // Keys must be 1 to 64 characters and values no longer than
                // MaximumExternalPathLength. TryAdd on the case-insensitive dictionary rejects
                // repeats such as "File=a&file=b".
                if (key.Length == 0 || key.Length > 64 || value.Length > MaximumExternalPathLength || !result.TryAdd(key, value))
                {
                    query = result;
                    error = "GaldaVio URI contains an empty, oversized, or duplicate parameter.";
                    return false;
                }
            }
            catch (UriFormatException)
            {
                // A UriFormatException raised while unescaping becomes a rejection rather than
                // escaping the parser.
                query = result;
                error = "GaldaVio URI contains invalid percent-encoding.";
                return false;
            }
        }

        query = result;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Uri.EscapeDataString percent-encodes the whole path, including spaces, ':' and '\', so
    /// TryParseQuery's unescape returns the same path.
    /// </summary>
    private static string BuildFileUri(string command, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("File intent is missing its path.");
        }

        return "galdavio://" + command + "?file=" + Uri.EscapeDataString(path);
    }

    /// <summary>
    /// The mode is always written. The file takes precedence and the region is written only without
    /// one, mirroring the exclusivity rule so that ParseOcrUri accepts the result. Language and
    /// preview are omitted when absent.
    /// </summary>
    private static string BuildOcrUri(CaptureIntent intent)
    {
        // Any mode other than PreserveLineBreaks is written as "normalized".
        var parameters = new List<string>
        {
            "mode=" + (intent.OcrMode == OcrTextMode.PreserveLineBreaks ? "lines" : "normalized")
        };
        if (!string.IsNullOrWhiteSpace(intent.FilePath))
        {
            parameters.Add("file=" + Uri.EscapeDataString(intent.FilePath));
        }
        else if (intent.Region is DesktopPhysicalRect rectangle)
        {
            parameters.Add("x=" + rectangle.Left.ToString(CultureInfo.InvariantCulture));
            parameters.Add("y=" + rectangle.Top.ToString(CultureInfo.InvariantCulture));
            parameters.Add("width=" + rectangle.Width.ToString(CultureInfo.InvariantCulture));
            parameters.Add("height=" + rectangle.Height.ToString(CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrWhiteSpace(intent.OcrLanguage))
        {
            parameters.Add("language=" + Uri.EscapeDataString(intent.OcrLanguage));
        }
        if (intent.OcrPreview.HasValue)
        {
            parameters.Add("preview=" + (intent.OcrPreview.Value ? "true" : "false"));
        }

        return "galdavio://ocr?" + string.Join('&', parameters);
    }

    /// <summary>
    /// The source is the lowercased enum name, which TryParseRecordingSource accepts for Display,
    /// Area and Window. The timer is written only when positive, since the parser defaults it to 0.
    /// </summary>
    private static string BuildRecordingUri(CaptureIntent intent)
    {
        var source = intent.RecordingSourceKind.GetValueOrDefault().ToString().ToLowerInvariant();
        var parameters = new List<string> { "source=" + source };
        if (intent.TimerSeconds > 0)
        {
            parameters.Add("timer=" + intent.TimerSeconds.ToString(CultureInfo.InvariantCulture));
        }
        if (intent.Region is { } rectangle)
        {
            parameters.Add("x=" + rectangle.Left.ToString(CultureInfo.InvariantCulture));
            parameters.Add("y=" + rectangle.Top.ToString(CultureInfo.InvariantCulture));
            parameters.Add("width=" + rectangle.Width.ToString(CultureInfo.InvariantCulture));
            parameters.Add("height=" + rectangle.Height.ToString(CultureInfo.InvariantCulture));
        }
        return "galdavio://recording?" + string.Join('&', parameters);
    }

    /// <summary>
    /// Aliases map to the same kind: "screen" and "fullscreen" to Display, and "region" to Area. On
    /// failure the out value is Display, which callers ignore.
    /// </summary>
    private static bool TryParseRecordingSource(string value, out RecordingSourceKind sourceKind)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "display" or "screen" or "fullscreen":
                sourceKind = RecordingSourceKind.Display;
                return true;
            case "area" or "region":
                sourceKind = RecordingSourceKind.Area;
                return true;
            case "window":
                sourceKind = RecordingSourceKind.Window;
                return true;
            default:
                sourceKind = RecordingSourceKind.Display;
                return false;
        }
    }

    /// <summary>
    /// "lines", "preserve", "preserve-lines" and "line-breaks" all select PreserveLineBreaks. The
    /// out value on failure is not used by callers.
    /// </summary>
    private static bool TryParseOcrMode(string value, out OcrTextMode mode)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "lines" or "preserve" or "preserve-lines" or "line-breaks":
                mode = OcrTextMode.PreserveLineBreaks;
                return true;
            case "normalized" or "normal":
                mode = OcrTextMode.Normalized;
                return true;
            default:
                mode = OcrTextMode.PreserveLineBreaks;
                return false;
        }
    }

    /// <summary>
    /// Any casing of "auto" becomes "auto". Other values must be 2 to 64 ASCII letters, digits or
    /// hyphens and keep their case; only the shape is checked. "en-US" passes, "en_US" fails on the
    /// underscore, and "e" is too short.
    /// </summary>
    private static bool TryNormalizeOcrLanguage(string value, out string? language)
    {
        var normalized = value.Trim();
        if (normalized.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            language = "auto";
            return true;
        }

        if (normalized.Length is < 2 or > 64 ||
            normalized.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-'))
        {
            language = null;
            return false;
        }

        language = normalized;
        return true;
    }

    /// <summary>
    /// Accepts true, yes, on and 1 or false, no, off and 0, trimmed and ignoring case; anything
    /// else fails.
    /// </summary>
    private static bool TryParseBoolean(string value, out bool parsed)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "true" or "yes" or "on" or "1":
                parsed = true;
                return true;
            case "false" or "no" or "off" or "0":
                parsed = false;
                return true;
            default:
                parsed = false;
                return false;
        }
    }

    /// <summary>
    /// Returns a carrier intent of kind None whose Region is the only field callers read. With no
    /// values the region is null and accepted; with one to three values the whole input is
    /// rejected.
    /// </summary>
    private static IntentParseResult CreateRegion(int? x, int? y, int? width, int? height)
    {
        var provided = (x != null ? 1 : 0) + (y != null ? 1 : 0) + (width != null ? 1 : 0) + (height != null ? 1 : 0);
        if (provided == 0)
        {
            return IntentParseResult.Accept(new CaptureIntent(
                CaptureIntentKind.None,
                null,
                0,
                null,
                null,
                null));
        }

        if (provided != 4)
        {
            return IntentParseResult.Reject("Area region requires x, y, width, and height together.");
        }

        // Edges are summed in 64-bit so the addition cannot wrap before the range check. For
        // example, x=100 and width=300 give right 400, and x=-131072 with width=65535 gives right
        // -65537.
        var right = (long)x!.Value + width!.Value;
        var bottom = (long)y!.Value + height!.Value;
        if (right is > int.MaxValue or < int.MinValue || bottom is > int.MaxValue or < int.MinValue)
        {
            return IntentParseResult.Reject("Area region exceeds the supported physical-coordinate range.");
        }

        // DesktopPhysicalRect is built from left, top, right and bottom edges, not from width and
        // height.
        var rectangle = new DesktopPhysicalRect(x.Value, y.Value, (int)right, (int)bottom);
        return IntentParseResult.Accept(new CaptureIntent(
            CaptureIntentKind.None,
            null,
            0,
            null,
            null,
            rectangle));
    }

    /// <summary>
    /// A missing key succeeds with a null value, so optional coordinates pass through. A present
    /// value that does not parse or is out of range fails with a message naming the key and its
    /// bounds.
    /// </summary>
    private static bool TryReadOptionalBoundedInteger(
        IReadOnlyDictionary<string, string> query,
        string key,
        int minimum,
        int maximum,
        out int? value,
        out string error)
    {
        value = null;
        if (!query.TryGetValue(key, out var text))
        {
            error = string.Empty;
            return true;
        }

        if (!int.TryParse(text, out var parsed) || parsed < minimum || parsed > maximum)
        {
            error = $"URI parameter '{key}' must be an integer from {minimum} through {maximum}.";
            return false;
        }

        value = parsed;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Runs the cheap text checks first, then the full-path check, then the extension, and only
    /// then touches the filesystem. normalizedPath stays null on every failure.
    /// </summary>
    private static bool TryNormalizeExternalFile(
        string rawPath,
        bool allowProject,
        out string? normalizedPath,
        out string error)
    {
        normalizedPath = null;
        var candidate = rawPath.Trim();
        // Control characters such as newlines are rejected here, although the message only speaks
        // of an empty or oversized path.
        if (candidate.Length == 0 ||
            candidate.Length > MaximumExternalPathLength ||
            candidate.Any(char.IsControl))
        {
            error = "External file path is empty or exceeds the supported path budget.";
            return false;
        }

        // `SafePath` is the shared policy for local drives and rejects UNC roots, extended/device prefixes, and
        // alternate data streams before any filesystem metadata is requested below.
        if (!SafePath.TryGetTrustedFullPath(candidate, "intent-external-file", out candidate))
        {
            error = "External file path must be an absolute path on a local drive; network shares and device paths are not accepted.";
            return false;
        }

        try
        {
            // The extension is compared ignoring case, so ".PNG" passes; the file's contents are
            // not inspected.
            var extension = Path.GetExtension(candidate);
            var isImage = extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                          extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                          extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                          extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
            // The .galdavio project extension is accepted only when the caller allows it, which
            // is the annotate command. Pin, quick-access and OCR files must be images.
            var isProject = allowProject && extension.Equals(".galdavio", StringComparison.OrdinalIgnoreCase);
            if (!isImage && !isProject)
            {
                error = allowProject
                    ? "Annotate file must be PNG, JPEG, WebP, or .galdavio."
                    : "Image file must be PNG, JPEG, or WebP.";
                return false;
            }

            var info = new FileInfo(candidate);
            // The size limits are 512 MiB for a .galdavio project and 256 MiB for an image. A
            // zero-length file is rejected along with a missing one.
            var maximum = isProject ? 512L * 1024 * 1024 : 256L * 1024 * 1024;
            // For example, a 300 MiB PNG is rejected, while a 300 MiB .galdavio project is
            // accepted for annotate.
            if (!info.Exists || info.Length <= 0 || info.Length > maximum)
            {
                error = "External file is missing, empty, or exceeds the bounded file budget.";
                return false;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
            or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            // Only the listed exception types become a rejection; any other exception propagates
            // to the caller.
            error = "External file path could not be safely resolved.";
            return false;
        }

        // The returned path is the full path produced by the path check, not the raw argument.
        normalizedPath = candidate;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Follows the same steps as TryNormalizeExternalFile, but accepts only the .galdavio-video
    /// extension and caps the file at 64 MiB.
    /// </summary>
    private static bool TryNormalizeRecordingProjectFile(
        string rawPath,
        out string? normalizedPath,
        out string error)
    {
        normalizedPath = null;
        var candidate = rawPath.Trim();
        if (candidate.Length == 0 ||
            candidate.Length > MaximumExternalPathLength ||
            candidate.Any(char.IsControl))
        {
            error = "Video project path is empty or exceeds the supported path budget.";
            return false;
        }
        if (!SafePath.TryGetTrustedFullPath(candidate, "intent-video-project", out candidate))
        {
            error = "Video project path must be an absolute path on a local drive; network shares and device paths are not accepted.";
            return false;
        }
        try
        {
            if (!Path.GetExtension(candidate).Equals(".galdavio-video", StringComparison.OrdinalIgnoreCase))
            {
                error = "Video project file must use the .galdavio-video extension.";
                return false;
            }
            var info = new FileInfo(candidate);
            if (!info.Exists || info.Length <= 0 || info.Length > 64L * 1024 * 1024)
            {
                error = "Video project file is missing, empty, or exceeds the bounded file budget.";
                return false;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
            or PathTooLongException or IOException or UnauthorizedAccessException)
        {
            error = "Video project path could not be safely resolved.";
            return false;
        }
        normalizedPath = candidate;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Parses the line that Serialize writes for captures. It splits on ';' with entries trimmed
    /// and empties dropped, and requires "capture" first with at least one field after it.
    /// </summary>
    private static IntentParseResult ParseSerializedCapture(string message)
    {
        var parts = message.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !parts[0].Equals("capture", StringComparison.OrdinalIgnoreCase))
        {
            return IntentParseResult.Reject("Unknown routed intent.");
        }

        var state = new SerializedCaptureState();
        for (var index = 1; index < parts.Length; index++)
        {
            var separator = parts[index].IndexOf('=');
            // Each field needs a key and a non-empty value. The split is at the first '=', so a
            // value containing '=' stays whole.
            if (separator <= 0 || separator == parts[index].Length - 1)
            {
                // Unknown or malformed fields are not best-effort input.
                return IntentParseResult.Reject("Malformed routed Capture Intent.");
            }

            // Keys are lowercased here; SetMode lowercases the mode itself.
            var key = parts[index][..separator].Trim().ToLowerInvariant();
            var value = parts[index][(separator + 1)..].Trim();
            if (!ApplySerializedCaptureField(state, key, value))
            {
                return IntentParseResult.Reject("Malformed routed Capture Intent.");
            }
        }

        // Only the mode is mandatory; every other field is optional.
        if (state.Mode == null)
        {
            return IntentParseResult.Reject("Routed Capture Intent omitted its mode.");
        }

        var result = CreateRegion(
            state.RegionX,
            state.RegionY,
            state.RegionWidth,
            state.RegionHeight);
        if (!result.Accepted)
        {
            return result;
        }

        return CreateCaptureIntent(
            state.Mode,
            state.Action,
            state.Timer,
            state.DisplayIndex,
            result.Intent.Region,
            state.ScrollingDirection,
            state.ScrollingAuto);
    }

    /// <summary>
    /// Any key not listed returns false, so the whole message is rejected as malformed. The bounds
    /// match the command line.
    /// </summary>
    private static bool ApplySerializedCaptureField(SerializedCaptureState state, string key, string value)
    {
        return key switch
        {
            "mode" => state.SetMode(value),
            "action" => state.SetAction(value),
            "timer" => state.SetTimer(value),
            "display" => state.SetDisplay(value),
            "x" => state.SetRegion("x", value, -131072, 131072),
            "y" => state.SetRegion("y", value, -131072, 131072),
            "width" => state.SetRegion("width", value, 1, 65535),
            "height" => state.SetRegion("height", value, 1, 65535),
            "direction" => state.SetScrollingDirection(value),
            "auto" => state.SetScrollingAuto(value),
            _ => false
        };
    }

    /// <summary>
    /// Each setter returns false on an invalid value or a repeat, and either one rejects the whole
    /// routed message. The exception is Timer, which may repeat.
    /// </summary>
    private sealed class SerializedCaptureState
    {
        public string? Mode;
        public PostCaptureAction? Action;
        public int Timer;
        public int? DisplayIndex;
        public int? RegionX;
        public int? RegionY;
        public int? RegionWidth;
        public int? RegionHeight;
        public StitchDirection? ScrollingDirection;
        public bool? ScrollingAuto;

        /// <summary>
        /// Stores the lowercased mode without checking it; CreateCaptureIntent rejects unknown
        /// modes.
        /// </summary>
        public bool SetMode(string value)
        {
            if (Mode != null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            Mode = value.ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// Routed messages get no special upload message; "upload" simply fails TryParseAction
        /// here.
        /// </summary>
        public bool SetAction(string value)
        {
            if (Action.HasValue || !TryParseAction(value, out var action))
            {
                return false;
            }

            Action = action;
            return true;
        }

        /// <summary>
        /// int.TryParse writes straight into Timer and a repeated field replaces it. A value
        /// outside 0 to 60 returns false, which rejects the message.
        /// </summary>
        public bool SetTimer(string value)
        {
            return int.TryParse(value, out Timer) && Timer is >= 0 and <= 60;
        }

        public bool SetDisplay(string value)
        {
            if (DisplayIndex.HasValue || !int.TryParse(value, out var display) || display is < 1 or > 64)
            {
                return false;
            }

            DisplayIndex = display;
            return true;
        }

        /// <summary>
        /// The range is checked before the repeat test, and an unrecognised key falls through to
        /// false.
        /// </summary>
        public bool SetRegion(string key, string value, int minimum, int maximum)
        {
            if (!int.TryParse(value, out var parsed) || parsed < minimum || parsed > maximum)
            {
                return false;
            }

            return key switch
            {
                "x" => SetOnce(ref RegionX, parsed),
                "y" => SetOnce(ref RegionY, parsed),
                "width" => SetOnce(ref RegionWidth, parsed),
                "height" => SetOnce(ref RegionHeight, parsed),
                _ => false
            };
        }

        public bool SetScrollingDirection(string value)
        {
            if (ScrollingDirection.HasValue || !TryParseScrollingDirection(value, out var direction))
            {
                return false;
            }

            ScrollingDirection = direction;
            return true;
        }

        public bool SetScrollingAuto(string value)
        {
            if (ScrollingAuto.HasValue || !TryParseBoolean(value, out var auto))
            {
                return false;
            }

            ScrollingAuto = auto;
            return true;
        }

        /// <summary>
        /// Same rule as the command-line SetOnce, but returns a bool instead of an error message.
        /// </summary>
        private static bool SetOnce(ref int? field, int value)
        {
            if (field.HasValue)
            {
                return false;
            }

            field = value;
            return true;
        }
    }

    /// <summary>
    /// Final step shared by the command-line, URI, routed and legacy paths. The combination rules
    /// run before the mode is recognised, so "--capture=bogus --display=2" reports the display
    /// error rather than "Unknown capture mode.".
    /// </summary>
    private static IntentParseResult CreateCaptureIntent(
        string mode,
        PostCaptureAction? action,
        int timerSeconds = 0,
        int? displayIndex = null,
        DesktopPhysicalRect? region = null,
        StitchDirection? scrollingDirection = null,
        bool? scrollingAuto = null)
    {
        // "primary" is accepted as an alias of "fullscreen", and only these two modes may carry a
        // display index.
        if (displayIndex.HasValue && mode is not ("fullscreen" or "primary"))
        {
            return IntentParseResult.Reject("Display index is supported only for fullscreen capture.");
        }

        // Only area and scrolling captures may carry a region; previous-area, window and the
        // others take none.
        if (region.HasValue && mode is not ("area" or "scrolling"))
        {
            return IntentParseResult.Reject("Region coordinates are supported only for area or scrolling capture.");
        }

        if ((scrollingDirection.HasValue || scrollingAuto.HasValue) && mode != "scrolling")
        {
            return IntentParseResult.Reject("Scrolling direction and auto mode are supported only for scrolling capture.");
        }

        // Area and scrolling intents carry the region, only scrolling carries direction and auto,
        // and only fullscreen carries the display index. The three window modes differ only in the
        // WindowCaptureOptions value.
        return mode switch
        {
            "area" => IntentParseResult.Accept(new CaptureIntent(
                CaptureIntentKind.CaptureArea,
                action,
                timerSeconds,
                Region: region)),
            "previous-area" => IntentParseResult.Accept(new CaptureIntent(
                CaptureIntentKind.CapturePreviousArea,
                action,
                timerSeconds)),
            "fullscreen" or "primary" => IntentParseResult.Accept(new CaptureIntent(
                CaptureIntentKind.CaptureFullscreen,
                action,
                timerSeconds,
                DisplayIndex: displayIndex)),
            "all-displays" => IntentParseResult.Accept(new CaptureIntent(
                CaptureIntentKind.CaptureAllDisplays,
                action,
                timerSeconds)),
            "window" => IntentParseResult.Accept(new CaptureIntent(
                CaptureIntentKind.CaptureWindow,
                action,
                timerSeconds,
                WindowCaptureOptions.ContentTransparent)),
            "window-frame" => IntentParseResult.Accept(new CaptureIntent(
                CaptureIntentKind.CaptureWindow,
                action,
                timerSeconds,
                WindowCaptureOptions.ExtendedFrame)),
            "window-card" => IntentParseResult.Accept(new CaptureIntent(
                CaptureIntentKind.CaptureWindow,
                action,
                timerSeconds,
                WindowCaptureOptions.Card)),
            "scrolling" => IntentParseResult.Accept(new CaptureIntent(
                CaptureIntentKind.CaptureScrolling,
                action,
                timerSeconds,
                Region: region,
                ScrollingDirection: scrollingDirection,
                ScrollingAuto: scrollingAuto)),
            _ => IntentParseResult.Reject("Unknown capture mode.")
        };
    }

    /// <summary>
    /// Matches exact lowercase tokens, most with and without a leading "--". Every result uses
    /// defaults: no action, no timer and no region. "ping" is accepted only for routed messages,
    /// and the rejection wording depends on the routed flag.
    /// </summary>
    private static IntentParseResult ParseLegacyToken(string token, bool routed)
    {
        return token switch
        {
            "--capture-primary" or "capture-primary" or "--capture-fullscreen" or "capture-fullscreen" =>
                CreateCaptureIntent("fullscreen", null),
            "capture-all-displays" or "--capture-all-displays" =>
                CreateCaptureIntent("all-displays", null),
            "--capture-area" or "capture-area" =>
                CreateCaptureIntent("area", null),
            "--capture-previous-area" or "capture-previous-area" =>
                CreateCaptureIntent("previous-area", null),
            "capture-window" or "--capture-window" =>
                CreateCaptureIntent("window", null),
            "capture-window-frame" or "--capture-window-frame" =>
                CreateCaptureIntent("window-frame", null),
            "--capture-window-card" or "capture-window-card" =>
                CreateCaptureIntent("window-card", null),
            "capture-scrolling" or "--capture-scrolling" =>
                CreateCaptureIntent("scrolling", null),
            "record-display" or "--record-display" =>
                IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.Record, null, 0,
                    null, null, null, null, null, null, null, null, null, null, null, RecordingSourceKind.Display)),
            "--record-area" or "record-area" =>
                IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.Record, null, 0,
                    null, null, null, null, null, null, null, null, null, null, null, RecordingSourceKind.Area)),
            "--record-window" or "record-window" =>
                IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.Record, null, 0,
                    null, null, null, null, null, null, null, null, null, null, null, RecordingSourceKind.Window)),
            "--all-in-one" or "all-in-one" =>
                IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.AllInOne, null)),
            "open-settings" or "--settings" =>
                IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.OpenSettings, null)),
            "restore-quick-access" or "--restore-quick-access" =>
                IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.RestoreQuickAccess, null)),
            "open-history" or "--history" =>
                IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.OpenHistory, null)),
            "import-clipboard" or "--clipboard" =>
                IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.ImportClipboard, null)),
            "open-diagnostics" or "--diagnostics" =>
                IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.OpenDiagnostics, null)),
            "--ocr-lines" or "ocr-lines" =>
                IntentParseResult.Accept(new CaptureIntent(
                    CaptureIntentKind.Ocr,
                    null,
                    0,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    OcrTextMode.PreserveLineBreaks)),
            "ocr-normalized" or "--ocr-normalized" =>
                IntentParseResult.Accept(new CaptureIntent(
                    CaptureIntentKind.Ocr,
                    null,
                    0,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    OcrTextMode.Normalized)),
            "--exit" or "exit" => IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.Exit, null)),
            "ping" when routed => IntentParseResult.Accept(new CaptureIntent(CaptureIntentKind.None, null)),
            _ => IntentParseResult.Reject(routed ? "Unknown routed intent." : "Unknown intent.")
        };
    }

    /// <summary>
    /// Trims and ignores case, and recognises only copy, save, annotate and pin. Callers give
    /// "upload" its own message before calling this; on failure the out value is Copy and is not
    /// used.
    /// </summary>
    private static bool TryParseAction(string value, out PostCaptureAction action)
    {
        if (value.Trim().Equals("copy", StringComparison.OrdinalIgnoreCase))
        {
            action = PostCaptureAction.Copy;
            return true;
        }

        if (value.Trim().Equals("save", StringComparison.OrdinalIgnoreCase))
        {
            action = PostCaptureAction.Save;
            return true;
        }

        if (value.Trim().Equals("annotate", StringComparison.OrdinalIgnoreCase))
        {
            action = PostCaptureAction.Annotate;
            return true;
        }

        if (value.Trim().Equals("pin", StringComparison.OrdinalIgnoreCase))
        {
            action = PostCaptureAction.Pin;
            return true;
        }

        action = PostCaptureAction.Copy;
        return false;
    }

    /// <summary>
    /// "down" and "right" are aliases for vertical and horizontal. On failure the out value is
    /// Vertical, which callers ignore.
    /// </summary>
    private static bool TryParseScrollingDirection(string value, out StitchDirection direction)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "vertical" or "down":
                direction = StitchDirection.Vertical;
                return true;
            case "horizontal" or "right":
                direction = StitchDirection.Horizontal;
                return true;
            default:
                direction = StitchDirection.Vertical;
                return false;
        }
    }
}
