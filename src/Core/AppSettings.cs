/*
 * Holds the application's user preferences, each with a starting value set by its property
 * initializer, and repairs stored values so the rest of the program can rely on them. Normalize
 * works in place: it clamps numbers into fixed ranges, resets undefined enum values, trims or
 * rejects text, caps and de-duplicates the collections, and fills in missing hotkeys. CopyFrom
 * runs Normalize on its source first, so every value it copies has been repaired, and it builds
 * new collection containers so the two instances do not share lists or dictionaries.
 * CreateRecordingOptions turns the recording fields into a RecordingOptions. It reads the fields
 * as they stand, so callers should normalize first.
 */
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// A mutable settings object. Out-of-range or unknown values are only corrected when Normalize
/// (directly or through CopyFrom) runs.
/// </summary>
internal sealed class AppSettings
{
    /// <summary>
    /// These defaults are also the fallbacks in normalization. NormalizeThemeId returns
    /// DefaultThemeId for a blank id, and NormalizeMotion falls back to DefaultAeroTint when the
    /// stored tint is not a valid hex color.
    /// </summary>
    public const string DefaultThemeId = "galdavio";
    public const string DefaultAeroTint = "#9CD3FF";
    public const int DefaultAeroTintStrength = 50;

    /// <summary>
    /// Normalize clamps this to 1–60 seconds.
    /// </summary>
    public int SelfTimerSeconds { get; set; } = 3;
    public PostCaptureAction DefaultAction { get; set; }
    public bool HideDesktopIconsDuringCapture { get; set; }
    public bool HideGaldaVioFromCaptures { get; set; }
    public bool AutoRedactAfterCapture { get; set; }
    public bool WarnBeforeCopyingSensitiveData { get; set; } = true;
    public PrivacyMode DefaultRedactionFillMode { get; set; } = PrivacyMode.PixelBlur;
    public bool AreaSelectionSnapToEdges { get; set; } = true;
    /// <summary>
    /// Only the exact, case-sensitive strings "1:1", "4:3", "3:2", "16:9" and "9:16" survive
    /// Normalize. Any other value, including "16:10" or "free", becomes "Free".
    /// </summary>
    public string AreaSelectionAspectPreset { get; set; } = "Free";
    public bool FreezeScreenDuringAreaSelection { get; set; } = true;
    /// <summary>
    /// Normalize clamps the budget to 64–1024 MB and the maximum dimension below to 4096–65,535.
    /// </summary>
    public int ScrollingMemoryBudgetMegabytes { get; set; } = 256;
    public int ScrollingMaximumDimension { get; set; } = 32768;
    public bool QuickAccessEnabled { get; set; } = true;
    /// <summary>
    /// Normalize clamps this to 0–60 seconds.
    /// </summary>
    public int QuickAccessAutoCloseSeconds { get; set; } = 8;
    public QuickAccessCorner QuickAccessCorner { get; set; } = QuickAccessCorner.BottomRight;
    public QuickAccessLayout QuickAccessLayout { get; set; } = QuickAccessLayout.Compact;
    /// <summary>
    /// After Normalize this is either null or an uppercase "#RRGGBB" string, for example "#1A2B3C".
    /// </summary>
    public string? QuickAccessOrbColor { get; set; }
    public SelectorVisualStyle SelectorVisualStyle { get; set; }
    public AreaCaptureStyle AreaCaptureStyle { get; set; }
    public ExportImageFormat ExportFormat { get; set; }
    public ExportScale ExportScale { get; set; } = ExportScale.OneX;
    public RasterUpscaleBackend RasterUpscaleBackend { get; set; } = RasterUpscaleBackend.Fsr1;
    public ExportColorMode ExportColorMode { get; set; } = ExportColorMode.SdrSrgb;
    public bool TextFringeCleanup { get; set; }
    /// <summary>
    /// NormalizeHotkeys reads this marker to run a one-time remapping of old default bindings.
    /// After the first Normalize it is at least 1, so the remapping never runs again.
    /// </summary>
    public int HotkeyDefaultsRevision { get; set; }
    /// <summary>
    /// Normalize clamps this to 85–100, so a stored 70 becomes 85.
    /// </summary>
    public int JpegQuality { get; set; } = 95;
    public bool EditorCpuCanvas { get; set; }
    public bool WelcomeShown { get; set; }
    public string FileNameTemplate { get; set; } = ExportRecipe.Default.FileNameTemplate;
    public CaptureScaleSuffixPolicy CaptureScaleSuffixPolicy { get; set; } = CaptureScaleSuffixPolicy.WhenNotOneX;
    /// <summary>
    /// Bindings are stored as text such as "Ctrl+Shift+1". Normalize restores any action whose
    /// binding is missing or blank from CreateDefaultHotkeys.
    /// </summary>
    public Dictionary<HotkeyAction, string> Hotkeys { get; set; } = CreateDefaultHotkeys();
    public EditorThemePreference EditorTheme { get; set; } = EditorThemePreference.Dark;
    public bool StartWithWindows { get; set; } = true;
    public AutomationMode AutomationMode { get; set; } = AutomationMode.Ask;
    /// <summary>
    /// Both allow-lists are cleaned by NormalizeClientNames: blank entries are dropped, names are
    /// trimmed, and duplicates are removed without regard to case.
    /// </summary>
    public List<string> AutomationAlwaysAllowed { get; set; } = new();
    public List<string> AutomationAlwaysAllowedDrive { get; set; } = new();
    public string ThemeId { get; set; } = DefaultThemeId;
    public string UiFont { get; set; } = string.Empty;
    /// <summary>
    /// Normalize clamps the weight shift to -1..2.
    /// </summary>
    public int UiFontWeightShift { get; set; }
    public bool UiFontItalic { get; set; }
    public AnimationPreference Animations { get; set; } = AnimationPreference.Automatic;
    /// <summary>
    /// Normalize keeps the tint as an uppercase "#RRGGBB" string and clamps the strength to 0–100.
    /// </summary>
    public string AeroTint { get; set; } = DefaultAeroTint;
    public int AeroTintStrength { get; set; } = DefaultAeroTintStrength;
    public bool SuppressUnsavedEditorPrompt { get; set; }
    /// <summary>
    /// Normalize clamps this width to 280–400.
    /// </summary>
    public int EditorInspectorWidth { get; set; } = 320;
    /// <summary>
    /// Keys are matched without regard to case. Normalize drops blank keys and non-finite values,
    /// trims the keys, and clamps the sizes to 1–1024.
    /// </summary>
    public Dictionary<string, double> EditorToolSizeDefaults { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public double? EditorSharedSizeLevel { get; set; }
    public uint? EditorAnnotationColorBgra { get; set; }

    /// <summary>
    /// Normalize keeps at most six distinct entries, each with its highest byte set.
    /// </summary>
    public List<uint> EditorRecentAnnotationColors { get; set; } = new();

    /// <summary>
    /// OR-ing with 0xFF000000 sets the highest byte before Distinct runs. For example, 0x00112233
    /// and 0xFF112233 both become 0xFF112233 and share one slot. Take(6) then keeps the first six
    /// in list order, and a null list yields an empty one.
    /// </summary>
    private static List<uint> NormalizeRecentColors(List<uint>? colors)
        => (colors ?? [])
            .Select(color => color | 0xFF000000u)
            .Distinct()
            .Take(6)
            .ToList();
    /// <summary>
    /// Each entry maps tool names to counts. Normalize keeps the last 20 non-null entries, then
    /// drops blank keys and non-positive counts from each and clamps the remaining counts to
    /// 1–10,000.
    /// </summary>
    public List<Dictionary<string, int>> EditorToolUsageHistory { get; set; } = [];
    /// <summary>
    /// Normalize keeps this array at exactly three slots. Empty slots are null.
    /// </summary>
    public string[] EditorPinnedMostUsedTools { get; set; } = new string[3];
    public string EditorCropAspectPreset { get; set; } = "Free";
    public bool EditorCropSnapToEdges { get; set; } = true;
    /// <summary>
    /// After Normalize there are at most 32 presets, with names unique regardless of case.
    /// </summary>
    public List<CanvasStylePreset> EditorCanvasPresets { get; set; } = [];
    /// <summary>
    /// After Normalize there are at most 50 kits with unique ids. Among kits sharing an id, the
    /// later one wins.
    /// </summary>
    public List<BrandKit> BrandKitLibrary { get; set; } = [];
    public string? DefaultBrandKitId { get; set; }
    public bool BrandLookOnQuickCaptures { get; set; } = true;
    public bool HistoryEnabled { get; set; } = true;
    /// <summary>
    /// Normalize clamps retention to 1–3650 days and the item cap below to 10–5000.
    /// </summary>
    public int HistoryRetentionDays { get; set; } = 30;
    public int HistoryMaximumItems { get; set; } = 500;
    /// <summary>
    /// Normalize clamps the frame rate to 10–120 and the bitrate below to 1,000,000–240,000,000.
    /// </summary>
    public int RecordingFrameRate { get; set; } = RecordingOptions.Default.FrameRate;
    public int RecordingVideoBitrate { get; set; } = RecordingOptions.Default.VideoBitrate;
    public RecordingResolutionPreset RecordingResolution { get; set; }
    public RecordingQualityPreset RecordingQuality { get; set; } = RecordingOptions.Default.QualityPreset;
    public RecordingMotionBlurPreset RecordingMotionBlur { get; set; }
    /// <summary>
    /// Normalize maps any value other than Av1 to H264.
    /// </summary>
    public RecordingVideoCodec RecordingCodec { get; set; }
    public bool RecordingIncludeCursor { get; set; } = RecordingOptions.Default.IncludeCursor;
    public bool RecordingHideCursorWhenIdle { get; set; }
    /// <summary>
    /// Clamped to 0.5–60 seconds by both Normalize and CopyFrom.
    /// </summary>
    public decimal RecordingCursorIdleSeconds { get; set; } = 3;
    public bool RecordingHideDesktopIcons { get; set; } = RecordingOptions.Default.HideDesktopIcons;
    public bool RecordingIncludeMicrophone { get; set; }
    public string? RecordingMicrophoneDeviceId { get; set; }
    public bool RecordingIncludeSystemAudio { get; set; }
    public string? RecordingSystemAudioDeviceId { get; set; }
    /// <summary>
    /// Normalize clears this flag when RecordingSystemAudioApp is empty.
    /// </summary>
    public bool RecordingSystemAudioAppOnly { get; set; }
    public string? RecordingSystemAudioApp { get; set; }
    public bool RecordingCamera { get; set; }
    public string? RecordingCameraDeviceId { get; set; }
    /// <summary>
    /// Normalize rewrites the camera device id, size and frame rate with the values returned by
    /// RecordingWebcamOptions.Normalize.
    /// </summary>
    public int RecordingCameraWidth { get; set; }
    public int RecordingCameraHeight { get; set; }
    public int RecordingCameraFrameRate { get; set; }
    public bool RecordingShowMouseClicks { get; set; }
    public bool RecordingRetainMouseInteractionTimeline { get; set; } = true;
    public bool RecordingShowCommandKeys { get; set; }
    public RecordingAutoZoomSensitivity RecordingAutoZoomSensitivity { get; set; } = RecordingAutoZoomSensitivity.Balanced;
    public OcrProviderBackend OcrProvider { get; set; }
    /// <summary>
    /// Normalize turns a blank value into "auto" and trims any other value.
    /// </summary>
    public string OcrLanguage { get; set; } = "auto";
    public bool OcrPreviewBeforeClipboard { get; set; }
    /// <summary>
    /// Normalize passes both speech values through SpeechModelCatalog.
    /// </summary>
    public string SpeechModelSize { get; set; } = "tiny";
    public string SpeechLanguage { get; set; } = "auto";

    /// <summary>
    /// Each call returns a new dictionary, so a caller can edit it without affecting other
    /// instances. Normalize also uses it as the reference table when filling in missing bindings.
    /// </summary>
    public static Dictionary<HotkeyAction, string> CreateDefaultHotkeys()
        => new()
        {
            [HotkeyAction.Area] = "Ctrl+Shift+1",
            [HotkeyAction.Window] = "Ctrl+Shift+2",
            [HotkeyAction.Fullscreen] = "Ctrl+Alt+F",
            [HotkeyAction.AllDisplays] = "Ctrl+Shift+4",
            [HotkeyAction.PreviousArea] = "Ctrl+Shift+5",
            [HotkeyAction.AllInOne] = "Ctrl+Shift+6",
            [HotkeyAction.SelfTimer] = "Ctrl+Shift+7",
            [HotkeyAction.Scrolling] = "Ctrl+Alt+S",
            [HotkeyAction.History] = "Ctrl+Shift+8",
            [HotkeyAction.OcrPreserveLines] = "Ctrl+Shift+9",
            [HotkeyAction.OcrNormalized] = "Ctrl+Shift+0",
            [HotkeyAction.RecentCaptures] = "Ctrl+Shift+H",
            [HotkeyAction.PinLastCapture] = "Ctrl+Alt+P",
            [HotkeyAction.PinClipboard] = "Ctrl+Alt+V",
            [HotkeyAction.Record] = "Ctrl+Shift+3"
        };

    /// <summary>
    /// A null font name becomes the empty string; any other name is trimmed.
    /// </summary>
    private static string NormalizeUiFont(string? font) => font?.Trim() ?? string.Empty;

    private void NormalizeInterfaceFont()
    {
        UiFont = NormalizeUiFont(UiFont);
        UiFontWeightShift = Math.Clamp(UiFontWeightShift, -1, 2);
    }

    /// <summary>
    /// An undefined animation value becomes Automatic. A tint that NormalizeRgbHex rejects falls
    /// back to DefaultAeroTint, while a bare "9cd3ff" becomes "#9CD3FF".
    /// </summary>
    private void NormalizeMotion()
    {
        if (!Enum.IsDefined(Animations))
        {
            Animations = AnimationPreference.Automatic;
        }

        AeroTint = NormalizeRgbHex(AeroTint) ?? DefaultAeroTint;
        AeroTintStrength = Math.Clamp(AeroTintStrength, 0, 100);
    }

    /// <summary>
    /// There is no check against a list of known themes. Any non-blank id is kept after trimming
    /// and lower-casing, so " Dark " becomes "dark".
    /// </summary>
    private static string NormalizeThemeId(string? themeId)
        => string.IsNullOrWhiteSpace(themeId) ? DefaultThemeId : themeId.Trim().ToLowerInvariant();

    /// <summary>
    /// Revision 0 means the one-time remap has not run. It swaps Fullscreen from Ctrl+Shift+3 to
    /// Ctrl+Alt+F and gives Record Ctrl+Shift+3. This only happens when Fullscreen still has
    /// Ctrl+Shift+3, Record is unbound or on Ctrl+Alt+R, and no action already uses Ctrl+Alt+F. The
    /// revision is set to 1 whether or not the swap happened, so customised bindings are left alone
    /// for good.
    /// </summary>
    private void NormalizeHotkeys()
    {
        Hotkeys ??= CreateDefaultHotkeys();
        if (HotkeyDefaultsRevision < 1)
        {
            if (IsBound(HotkeyAction.Fullscreen, "Ctrl+Shift+3")
                && (!Hotkeys.ContainsKey(HotkeyAction.Record) || IsBound(HotkeyAction.Record, "Ctrl+Alt+R"))
                && !Hotkeys.Values.Any(binding => string.Equals(binding, "Ctrl+Alt+F", StringComparison.OrdinalIgnoreCase)))
            {
                Hotkeys[HotkeyAction.Fullscreen] = "Ctrl+Alt+F";
                Hotkeys[HotkeyAction.Record] = "Ctrl+Shift+3";
            }
            HotkeyDefaultsRevision = 1;
        }

        // Compares bindings without regard to case, so "ctrl+shift+3" counts as bound to
        // "Ctrl+Shift+3". An action with no entry is never bound.
        bool IsBound(HotkeyAction action, string binding)
            => Hotkeys.TryGetValue(action, out var value) && string.Equals(value, binding, StringComparison.OrdinalIgnoreCase);
        // TryAdd only fills actions that have no entry at all. If Fullscreen still holds
        // Ctrl+Shift+3, Record gets Ctrl+Alt+R so the two bindings do not clash.
        Hotkeys.TryAdd(HotkeyAction.PinLastCapture, "Ctrl+Alt+P");
        Hotkeys.TryAdd(HotkeyAction.PinClipboard, "Ctrl+Alt+V");
        Hotkeys.TryAdd(HotkeyAction.Record, IsBound(HotkeyAction.Fullscreen, "Ctrl+Shift+3") ? "Ctrl+Alt+R" : "Ctrl+Shift+3");
    }

    /// <summary>
    /// Calls source.Normalize(), which changes the source in place before anything is copied.
    /// Collections are copied into new containers, so later edits to one instance's lists or
    /// dictionaries do not show up in the other.
    /// </summary>
    public void CopyFrom(AppSettings source)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.Normalize();

        DefaultAction = source.DefaultAction;
        SelfTimerSeconds = source.SelfTimerSeconds;
        HideDesktopIconsDuringCapture = source.HideDesktopIconsDuringCapture;
        HideGaldaVioFromCaptures = source.HideGaldaVioFromCaptures;
        AutoRedactAfterCapture = source.AutoRedactAfterCapture;
        WarnBeforeCopyingSensitiveData = source.WarnBeforeCopyingSensitiveData;
        DefaultRedactionFillMode = source.DefaultRedactionFillMode;
        AreaSelectionSnapToEdges = source.AreaSelectionSnapToEdges;
        AreaSelectionAspectPreset = source.AreaSelectionAspectPreset;
        FreezeScreenDuringAreaSelection = source.FreezeScreenDuringAreaSelection;
        ScrollingMemoryBudgetMegabytes = source.ScrollingMemoryBudgetMegabytes;
        ScrollingMaximumDimension = source.ScrollingMaximumDimension;
        QuickAccessEnabled = source.QuickAccessEnabled;
        QuickAccessAutoCloseSeconds = source.QuickAccessAutoCloseSeconds;
        QuickAccessCorner = source.QuickAccessCorner;
        QuickAccessLayout = source.QuickAccessLayout;
        QuickAccessOrbColor = source.QuickAccessOrbColor;
        SelectorVisualStyle = source.SelectorVisualStyle;
        AreaCaptureStyle = source.AreaCaptureStyle;
        ExportFormat = source.ExportFormat;
        ExportScale = source.ExportScale;
        RasterUpscaleBackend = source.RasterUpscaleBackend;
        ExportColorMode = source.ExportColorMode;
        TextFringeCleanup = source.TextFringeCleanup;
        JpegQuality = source.JpegQuality;
        FileNameTemplate = source.FileNameTemplate;
        CaptureScaleSuffixPolicy = source.CaptureScaleSuffixPolicy;
        // The copy uses the default key comparer for the enum keys.
        Hotkeys = new Dictionary<HotkeyAction, string>(source.Hotkeys);
        HotkeyDefaultsRevision = source.HotkeyDefaultsRevision;
        EditorTheme = source.EditorTheme;
        EditorCpuCanvas = source.EditorCpuCanvas;
        WelcomeShown = source.WelcomeShown;
        StartWithWindows = source.StartWithWindows;
        AutomationMode = source.AutomationMode;
        AutomationAlwaysAllowed = [.. source.AutomationAlwaysAllowed];
        AutomationAlwaysAllowedDrive = [.. source.AutomationAlwaysAllowedDrive];
        ThemeId = source.ThemeId;
        UiFont = source.UiFont;
        UiFontWeightShift = source.UiFontWeightShift;
        UiFontItalic = source.UiFontItalic;
        Animations = source.Animations;
        AeroTint = source.AeroTint;
        AeroTintStrength = source.AeroTintStrength;
        SuppressUnsavedEditorPrompt = source.SuppressUnsavedEditorPrompt;
        EditorInspectorWidth = source.EditorInspectorWidth;
        // The case-insensitive comparer is passed again so lookups in the copy behave the same as
        // in the source.
        EditorToolSizeDefaults = new Dictionary<string, double>(source.EditorToolSizeDefaults, StringComparer.OrdinalIgnoreCase);
        EditorSharedSizeLevel = source.EditorSharedSizeLevel;
        EditorAnnotationColorBgra = source.EditorAnnotationColorBgra;
        EditorRecentAnnotationColors = [.. source.EditorRecentAnnotationColors];
        // Each usage entry is copied into its own case-insensitive dictionary, so the history
        // shares no dictionaries with the source.
        EditorToolUsageHistory = source.EditorToolUsageHistory
            .Select(entry => new Dictionary<string, int>(entry, StringComparer.OrdinalIgnoreCase)).ToList();
        EditorPinnedMostUsedTools = [.. source.EditorPinnedMostUsedTools];
        EditorCropAspectPreset = source.EditorCropAspectPreset;
        EditorCropSnapToEdges = source.EditorCropSnapToEdges;
        // Each preset is rebuilt from its name, style and path. The Style value itself is passed
        // along as is.
        EditorCanvasPresets = source.EditorCanvasPresets
            .Select(preset => new CanvasStylePreset(preset.Name, preset.Style, preset.BackgroundImagePath))
            .ToList();
        // Only the list is new here; the kit elements are not rebuilt.
        BrandKitLibrary = source.BrandKitLibrary.ToList();
        DefaultBrandKitId = source.DefaultBrandKitId;
        BrandLookOnQuickCaptures = source.BrandLookOnQuickCaptures;
        HistoryEnabled = source.HistoryEnabled;
        HistoryRetentionDays = source.HistoryRetentionDays;
        HistoryMaximumItems = source.HistoryMaximumItems;
        RecordingFrameRate = source.RecordingFrameRate;
        RecordingVideoBitrate = source.RecordingVideoBitrate;
        RecordingResolution = source.RecordingResolution;
        RecordingQuality = source.RecordingQuality;
        RecordingMotionBlur = source.RecordingMotionBlur;
        RecordingCodec = source.RecordingCodec;
        RecordingIncludeCursor = source.RecordingIncludeCursor;
        RecordingHideCursorWhenIdle = source.RecordingHideCursorWhenIdle;
        // Uses the same 0.5–60 second range as Normalize.
        RecordingCursorIdleSeconds = Math.Clamp(source.RecordingCursorIdleSeconds, 0.5m, 60);
        RecordingHideDesktopIcons = source.RecordingHideDesktopIcons;
        RecordingIncludeMicrophone = source.RecordingIncludeMicrophone;
        RecordingMicrophoneDeviceId = source.RecordingMicrophoneDeviceId;
        RecordingIncludeSystemAudio = source.RecordingIncludeSystemAudio;
        RecordingSystemAudioDeviceId = source.RecordingSystemAudioDeviceId;
        RecordingSystemAudioAppOnly = source.RecordingSystemAudioAppOnly;
        RecordingSystemAudioApp = source.RecordingSystemAudioApp;
        RecordingCamera = source.RecordingCamera;
        RecordingCameraDeviceId = source.RecordingCameraDeviceId;
        RecordingCameraWidth = source.RecordingCameraWidth;
        RecordingCameraHeight = source.RecordingCameraHeight;
        RecordingCameraFrameRate = source.RecordingCameraFrameRate;
        RecordingShowMouseClicks = source.RecordingShowMouseClicks;
        RecordingRetainMouseInteractionTimeline = source.RecordingRetainMouseInteractionTimeline;
        RecordingShowCommandKeys = source.RecordingShowCommandKeys;
        RecordingAutoZoomSensitivity = source.RecordingAutoZoomSensitivity;
        OcrProvider = source.OcrProvider;
        OcrLanguage = source.OcrLanguage;
        OcrPreviewBeforeClipboard = source.OcrPreviewBeforeClipboard;
        SpeechModelSize = source.SpeechModelSize;
        SpeechLanguage = source.SpeechLanguage;
    }

    /// <summary>
    /// A null list gives an empty list. Distinct keeps the first spelling it meets, so [" App ",
    /// "app", ""] becomes ["App"].
    /// </summary>
    private static List<string> NormalizeClientNames(List<string>? names)
    {
        if (names is null)
        {
            return new List<string>();
        }

        var result = new List<string>();
        result.AddRange(names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>
    /// An undefined fill mode falls back to PixelBlur.
    /// </summary>
    private void NormalizeRedaction()
    {
        if (!Enum.IsDefined(DefaultRedactionFillMode))
        {
            DefaultRedactionFillMode = PrivacyMode.PixelBlur;
        }
    }

    /// <summary>
    /// Null kits are removed and each remaining kit is normalized. Kits are then grouped by exact,
    /// case-sensitive id, keeping the last kit in each group. Groups come out in order of each id's
    /// first appearance, and TakeLast(50) keeps the final 50 of them. If no remaining kit has the
    /// default id, the default is cleared.
    /// </summary>
    private void NormalizeBrandKits()
    {
        BrandKitLibrary = BrandKitLibrary
            .Where(kit => kit is not null)
            .Select(kit => kit.Normalize())
            .GroupBy(kit => kit.Id, StringComparer.Ordinal)
            .Select(group => group.Last())
            .TakeLast(50)
            .ToList();
        if (!BrandKitLibrary.Any(kit => string.Equals(kit.Id, DefaultBrandKitId, StringComparison.Ordinal)))
        {
            DefaultBrandKitId = null;
        }
    }

    /// <summary>
    /// Returns the value when the enum type defines it, and the fallback otherwise. For example, a
    /// stored 99 for an enum with no member 99 becomes the fallback.
    /// </summary>
    private static T DefinedOr<T>(T value, T fallback) where T : struct, Enum
        => Enum.IsDefined(value) ? value : fallback;

    /// <summary>
    /// Changes this instance and returns it, so calls can be chained. Some steps depend on order:
    /// the null guards for the tool sizes, pinned tools and brand kits run before the code that
    /// reads them, and NormalizeHotkeys runs before the final loop that fills blank bindings.
    /// </summary>
    public AppSettings Normalize()
    {
        SelfTimerSeconds = Math.Clamp(SelfTimerSeconds, 1, 60);
        NormalizeRedaction();
        RecordingCursorIdleSeconds = Math.Clamp(RecordingCursorIdleSeconds, 0.5m, 60);
        ScrollingMemoryBudgetMegabytes = Math.Clamp(ScrollingMemoryBudgetMegabytes, 64, 1024);
        ScrollingMaximumDimension = Math.Clamp(ScrollingMaximumDimension, 4096, 65_535);
        // The match is case-sensitive, so "free" or "16:10" becomes "Free".
        AreaSelectionAspectPreset = AreaSelectionAspectPreset is "1:1" or "4:3" or "3:2" or "16:9" or "9:16"
            ? AreaSelectionAspectPreset : "Free";
        QuickAccessAutoCloseSeconds = Math.Clamp(QuickAccessAutoCloseSeconds, 0, 60);
        JpegQuality = Math.Clamp(JpegQuality, 85, 100);
        if (!Enum.IsDefined(ExportFormat))
        {
            ExportFormat = ExportImageFormat.Png;
        }
        if (!Enum.IsDefined(QuickAccessCorner))
        {
            QuickAccessCorner = QuickAccessCorner.BottomRight;
        }
        if (!Enum.IsDefined(QuickAccessLayout))
        {
            QuickAccessLayout = QuickAccessLayout.Compact;
        }
        // An invalid orb color becomes null, not a default color.
        QuickAccessOrbColor = NormalizeRgbHex(QuickAccessOrbColor);
        if (!Enum.IsDefined(SelectorVisualStyle))
        {
            SelectorVisualStyle = SelectorVisualStyle.White;
        }
        AreaCaptureStyle = DefinedOr(AreaCaptureStyle, AreaCaptureStyle.Magnetic);
        if (!Enum.IsDefined(ExportScale))
        {
            ExportScale = ExportScale.OneX;
        }
        if (!Enum.IsDefined(RasterUpscaleBackend))
        {
            RasterUpscaleBackend = RasterUpscaleBackend.Fsr1;
        }
        if (!Enum.IsDefined(ExportColorMode))
        {
            ExportColorMode = ExportColorMode.SdrSrgb;
        }
        if (!Enum.IsDefined(CaptureScaleSuffixPolicy))
        {
            CaptureScaleSuffixPolicy = CaptureScaleSuffixPolicy.WhenNotOneX;
        }
        if (!Enum.IsDefined(EditorTheme))
        {
            EditorTheme = EditorThemePreference.Dark;
        }
        ThemeId = NormalizeThemeId(ThemeId);
        NormalizeInterfaceFont();
        NormalizeMotion();
        EditorInspectorWidth = Math.Clamp(EditorInspectorWidth, 280, 400);
        // A blank template falls back to the ExportRecipe default, and the result is then trimmed.
        if (string.IsNullOrWhiteSpace(FileNameTemplate))
        {
            FileNameTemplate = ExportRecipe.Default.FileNameTemplate;
        }
        FileNameTemplate = FileNameTemplate.Trim();
        NormalizeHotkeys();
        EditorToolSizeDefaults ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Entries with blank keys or non-finite sizes are dropped, keys are trimmed, and sizes are
        // clamped to 1–1024. For example, " pen " = 5000 becomes "pen" = 1024.
        EditorToolSizeDefaults = EditorToolSizeDefaults
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && double.IsFinite(pair.Value))
            .ToDictionary(pair => pair.Key.Trim(), pair => Math.Clamp(pair.Value, 1, 1024), StringComparer.OrdinalIgnoreCase);
        EditorRecentAnnotationColors = NormalizeRecentColors(EditorRecentAnnotationColors);
        EditorToolUsageHistory ??= [];
        EditorPinnedMostUsedTools ??= new string[3];
        EditorCanvasPresets ??= [];
        BrandKitLibrary ??= [];
        // Both automation allow-lists get the same cleanup: blanks dropped, names trimmed,
        // case-insensitive duplicates removed.
        AutomationAlwaysAllowed = NormalizeClientNames(AutomationAlwaysAllowed);
        AutomationAlwaysAllowedDrive = NormalizeClientNames(AutomationAlwaysAllowedDrive);
        HistoryRetentionDays = Math.Clamp(HistoryRetentionDays, 1, 3650);
        HistoryMaximumItems = Math.Clamp(HistoryMaximumItems, 10, 5000);
        RecordingFrameRate = Math.Clamp(RecordingFrameRate, 10, 120);
        RecordingVideoBitrate = Math.Clamp(RecordingVideoBitrate, 1_000_000, 240_000_000);
        if (!Enum.IsDefined(RecordingResolution))
        {
            RecordingResolution = RecordingResolutionPreset.Source;
        }
        if (!Enum.IsDefined(RecordingQuality))
        {
            RecordingQuality = RecordingOptions.Default.QualityPreset;
        }
        if (!Enum.IsDefined(RecordingMotionBlur))
        {
            RecordingMotionBlur = RecordingMotionBlurPreset.Off;
        }
        // Keeps Av1 and maps every other codec value to H264.
        RecordingCodec = SupportedRecordingCodec(RecordingCodec);
        RecordingAutoZoomSensitivity = DefinedOr(RecordingAutoZoomSensitivity, RecordingAutoZoomSensitivity.Balanced);
        // Blank device ids and app names become null, and other values are trimmed.
        RecordingMicrophoneDeviceId = NormalizeOptionalText(RecordingMicrophoneDeviceId);
        RecordingSystemAudioDeviceId = NormalizeOptionalText(RecordingSystemAudioDeviceId);
        RecordingSystemAudioApp = NormalizeOptionalText(RecordingSystemAudioApp);
        // With an empty app name, the app-only flag is forced to false whatever it was before.
        RecordingSystemAudioAppOnly &= RecordingSystemAudioApp is not null;
        // The webcam options object does its own validation. Only the device id, size and frame
        // rate are written back; RecordingCamera stays as it was.
        var webcam = new RecordingWebcamOptions(RecordingCamera, RecordingCameraDeviceId, RecordingCameraWidth,
            RecordingCameraHeight, RecordingCameraFrameRate).Normalize();
        RecordingCameraDeviceId = webcam.DeviceId;
        RecordingCameraWidth = webcam.Width;
        RecordingCameraHeight = webcam.Height;
        RecordingCameraFrameRate = webcam.FrameRate;
        if (!Enum.IsDefined(OcrProvider))
        {
            OcrProvider = OcrProviderBackend.WindowsInstalled;
        }
        OcrLanguage = string.IsNullOrWhiteSpace(OcrLanguage) ? "auto" : OcrLanguage.Trim();
        SpeechModelSize = SpeechModelCatalog.NormalizeSize(SpeechModelSize);
        SpeechLanguage = SpeechModelCatalog.NormalizeLanguagePreference(SpeechLanguage);
        // Resizes the pinned tools to three slots. A five-entry array keeps its first three, and
        // [x] becomes [x, null, null].
        if (EditorPinnedMostUsedTools.Length != 3)
        {
            var pinned = new string[3];
            Array.Copy(EditorPinnedMostUsedTools, pinned, Math.Min(3, EditorPinnedMostUsedTools.Length));
            EditorPinnedMostUsedTools = pinned;
        }
        EditorCropAspectPreset = EditorCropAspectPreset is "1:1" or "4:3" or "3:2" or "16:9" or "9:16" ? EditorCropAspectPreset : "Free";
        // TakeLast(20) runs before each entry is filtered, so an entry that ends up empty after
        // filtering still uses one of the 20 slots.
        EditorToolUsageHistory = EditorToolUsageHistory
            .Where(entry => entry is not null)
            .TakeLast(20)
            .Select(entry => entry
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value > 0)
                .ToDictionary(pair => pair.Key.Trim(), pair => Math.Clamp(pair.Value, 1, 10_000), StringComparer.OrdinalIgnoreCase))
            .ToList();
        NormalizeBrandKits();
        // Presets without a usable name are dropped. Names and image paths are trimmed, a null
        // style becomes the default style, and each style is normalized. Among presets whose names
        // match regardless of case, the last one wins. Take(32) keeps the first 32 names in order
        // of first appearance.
        EditorCanvasPresets = EditorCanvasPresets
            .Where(preset => preset is not null && !string.IsNullOrWhiteSpace(preset.Name))
            .Select(preset => new CanvasStylePreset(
                preset.Name.Trim(),
                (preset.Style ?? CanvasVisualStyle.Default).Normalize(),
                string.IsNullOrWhiteSpace(preset.BackgroundImagePath) ? null : preset.BackgroundImagePath.Trim()))
            .GroupBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Take(32)
            .ToList();
        // Fills any action whose binding is missing or blank with its default. Bindings the user
        // set are never replaced here.
        foreach (var (action, binding) in CreateDefaultHotkeys())
        {
            if (!Hotkeys.TryGetValue(action, out var current) || string.IsNullOrWhiteSpace(current))
            {
                Hotkeys[action] = binding;
            }
        }
        return this;
    }

    /// <summary>
    /// Any codec other than Av1, including undefined values, becomes H264.
    /// </summary>
    private static RecordingVideoCodec SupportedRecordingCodec(RecordingVideoCodec codec)
        => codec is RecordingVideoCodec.Av1 ? RecordingVideoCodec.Av1 : RecordingVideoCodec.H264;

    /// <summary>
    /// Reads the current fields without clamping them, so callers should normalize first. The
    /// maximum duration always comes from RecordingOptions.Default. The system audio app is passed
    /// only when the app-only flag is set. The overlay starts from Disabled and turns on only
    /// clicks and keystrokes. The webcam options are passed without being normalized.
    /// </summary>
    public RecordingOptions CreateRecordingOptions()
        => new RecordingOptions(
            RecordingFrameRate,
            RecordingVideoBitrate,
            RecordingIncludeCursor,
            RecordingHideDesktopIcons,
            RecordingOptions.Default.MaximumDuration)
        {
            ResolutionPreset = RecordingResolution,
            QualityPreset = RecordingQuality,
            MotionBlurPreset = RecordingMotionBlur,
            VideoCodec = RecordingCodec,
            RetainMouseInteractionTimeline = RecordingRetainMouseInteractionTimeline,
            AudioOptions = new RecordingAudioOptions(
                RecordingIncludeMicrophone, RecordingMicrophoneDeviceId,
                RecordingIncludeSystemAudio, RecordingSystemAudioDeviceId)
            { SystemAudioApp = RecordingSystemAudioAppOnly ? RecordingSystemAudioApp : null },
            OverlayOptions = RecordingOverlayOptions.Disabled with
            {
                ShowMouseClicks = RecordingShowMouseClicks,
                ShowKeystrokes = RecordingShowCommandKeys
            },
            Webcam = new RecordingWebcamOptions(
                RecordingCamera, RecordingCameraDeviceId, RecordingCameraWidth,
                RecordingCameraHeight, RecordingCameraFrameRate)
        }.AsRawMaster();

    /// <summary>
    /// Returns null for null, empty or whitespace text, and the trimmed text otherwise.
    /// </summary>
    private static string? NormalizeOptionalText(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Accepts "RRGGBB" or "#RRGGBB" after trimming and returns it uppercase with the leading '#'.
    /// For example, " 9cd3ff " becomes "#9CD3FF", while "#FFF" and "#GG0000" return null.
    /// </summary>
    private static string? NormalizeRgbHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var text = value.Trim();
        if (text.Length == 6)
        {
            text = "#" + text;
        }
        if (text.Length != 7 || text[0] != '#')
        {
            return null;
        }
        for (var i = 1; i < text.Length; i++)
        {
            if (!Uri.IsHexDigit(text[i]))
            {
                return null;
            }
        }
        return text.ToUpperInvariant();
    }
}
