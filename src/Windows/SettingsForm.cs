/*
 * Declares the settings window's layout constants and the fields that the partial-class files
 * share: one field per settings control, the save callback, and state for saving, shortcut
 * validation, closing and the drag preview. The form also implements IMessageFilter. Controls
 * declared readonly here are set during construction; the null! fields are filled in later, before
 * use.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class SettingsForm : ModernChromeForm, System.Windows.Forms.IMessageFilter
{
    /// <summary>
    /// The row spans from RowLeft 24 across RowWidth 598 to RowRight 622, and the field column from
    /// FieldLeft 252 across FieldWidth 370 also ends at 622, so labels and fields share the same
    /// right edge.
    /// </summary>
    private const int RowLeft = 24;
    private const int RowRight = 622;
    private const int RowWidth = 598;
    private const int FieldLeft = 252;
    private const int FieldWidth = 370;
    private const int NumberWidth = 120;
    private const int ShortcutFieldWidth = 240;
    private const int RowHeight = 36;
    /// <summary>
    /// CompactRowHeight is used for button rows and RowHeight for regular rows.
    /// </summary>
    private const int CompactRowHeight = 32;
    private const int RowGap = 8;
    private const int HelperGap = 2;
    private const int SectionGap = 22;
    private const int SwitchColumnWidth = 56;
    private const int DisclosureInset = 8;
    private readonly System.Windows.Forms.ToolTip _fitTip;
    /// <summary>
    /// A 1920 by 1080 source size used for previews.
    /// </summary>
    private const int PreviewSourceWidth = 1920;
    private const int PreviewSourceHeight = 1080;
    private const float HelperSize = 8.5f;
    private const string RasterUpscaleUnavailableReason = "Available when Default scale is 2× raster upscale.";
    private const string RecordingHideCursorUnavailableReason = "Turn on “Show mouse cursor” and “Keep cursor and click timing” to use this.";
    private const string ShortcutGuidance = "Select a field and press the new key combination, for example Ctrl+Shift+1. Shortcuts need Ctrl, Alt, Shift or Win.";
    /// <summary>
    /// Called to save the settings; it takes the settings and a flag and returns a
    /// SettingsSaveResult asynchronously.
    /// </summary>
    private readonly Func<AppSettings, bool, Task<SettingsSaveResult>> _saved;
    private int _lifetimeDisposed;
    private bool _discoveringOptions;
    private int _saveGeneration;
    private string? _saveFailure;
    /// <summary>
    /// Besides holding the saved values, this object is the lock that guards the automation allow
    /// lists.
    /// </summary>
    private readonly AppSettings _existingSettings;
    private readonly ModernChoice _editorThemeChoice;
    private readonly ThemePickerGrid _colorThemeChoice;
    private readonly ModernChoice _uiFontChoice;
    private readonly ModernChoice _uiFontWeightChoice;
    private readonly ModernToggle _uiFontItalic;
    private readonly ModernToggle _startWithWindows;
    private readonly ModernChoice _animationsChoice;
    private readonly ModernChoice _aeroTintChoice;
    private readonly ModernActionButton _aeroCustomTint;
    private readonly ModernNumberBox _aeroStrength;
    private readonly ModernSlider _aeroIntensitySlider;
    private readonly ModernTextLabel _aeroTransparencyHint;
    private readonly ModernActionButton _aeroTransparencyLink;
    private readonly ModernTextLabel _motionStatus;
    private readonly ModernChoice _defaultAction;
    private readonly ModernChoice _brandLook;
    private readonly ModernToggle _brandLookOnQuickCaptures;
    private readonly ModernNumberBox _timerSeconds;
    private readonly ModernToggle _hideDesktopIconsDuringCapture;
    private readonly ModernToggle _autoRedactAfterCapture;
    private readonly ModernToggle _warnSensitiveBeforeCopy;
    private readonly ModernChoice _defaultRedactionFill;
    private readonly ModernToggle _hideGaldaVioFromCaptures;
    private readonly ModernToggle _areaSnapToEdges;
    private readonly ModernChoice _areaAspectPreset;
    private readonly ModernChoice _areaCaptureTiming;
    private readonly ModernNumberBox _scrollingMemoryBudget;
    private readonly ModernNumberBox _scrollingMaximumDimension;
    private readonly ModernChoice _selectorVisualStyle;
    private readonly ModernChoice _areaCaptureStyle;
    private readonly ModernChoice _exportFormat;
    private readonly ModernChoice _exportScale;
    private readonly ModernChoice _rasterUpscaleBackend;
    private readonly ModernToggle _textFringeCleanup;
    private readonly ModernNumberBox _imageQuality;
    private readonly ModernTextField _fileNameTemplate;
    private readonly ModernChoice _captureScaleSuffix;
    private readonly System.Windows.Forms.Label _qualityHint;
    private readonly ModernTextLabel _areaCaptureTimingHelp;
    private readonly ModernTextLabel _fileNamePreview;
    private readonly ModernTextLabel _fileNamePreviewNote;
    private readonly ModernTextLabel _rasterUpscaleHelp;
    private readonly ModernTextLabel _recordingHideCursorHelp;
    private readonly ModernToggle _quickAccessEnabled;
    private readonly ModernNumberBox _autoCloseSeconds;
    private readonly ModernChoice _corner;
    private readonly ModernChoice _quickAccessLayout;
    private readonly ModernChoice _quickAccessOrbColor;
    private readonly ModernActionButton _quickAccessCustomOrbColor;
    private readonly ModernToggle _historyEnabled;
    private readonly ModernNumberBox _historyRetentionDays;
    private readonly ModernNumberBox _historyMaximumItems;
    private readonly ModernChoice _recordingFrameRate;
    private readonly ModernNumberBox _recordingBitrateMegabits;
    private readonly ModernChoice _recordingResolution;
    private readonly ModernChoice _recordingQuality;
    private readonly ModernChoice _recordingCodec;
    private readonly ModernToggle _recordingIncludeCursor;
    private readonly ModernToggle _recordingHideCursorWhenIdle;
    private readonly ModernNumberBox _recordingCursorIdleSeconds;
    private readonly ModernToggle _recordingHideDesktopIcons;
    private readonly ModernToggle _recordingIncludeMicrophone;
    private readonly ModernChoice _recordingMicrophoneDevice;
    private readonly ModernToggle _recordingIncludeSystemAudio;
    private readonly ModernChoice _recordingSystemAudioDevice;
    private readonly ModernToggle _recordingShowMouseClicks;
    private readonly ModernToggle _recordingRetainMouseInteractionTimeline;
    private readonly ModernToggle _recordingShowCommandKeys;
    private readonly ModernChoice _ocrProvider;
    private readonly ModernChoice _ocrLanguage;
    private readonly ModernToggle _ocrPreviewBeforeClipboard;
    private readonly System.Windows.Forms.Label _rapidOcrModelStatus;
    private readonly RapidOcrModelStore _rapidOcrModelStore;
    private readonly ModernTextLabel _shortcutValidation;
    /// <summary>
    /// Assigned after construction; the null! marks that it must be set before it is read.
    /// </summary>
    private Dictionary<HotkeyAction, string> _lastValidHotkeys = null!;
    private readonly string _initialSection;
    /// <summary>
    /// Every button the section builders create takes this palette, so it must be assigned before
    /// those builders run.
    /// </summary>
    private EditorThemePalette _theme = null!;
    private System.Windows.Forms.TableLayoutPanel _settingsShell = null!;
    private System.Windows.Forms.Panel _settingsNavigation = null!;
    private System.Windows.Forms.Panel _settingsViewportFrame = null!;
    private System.Windows.Forms.Panel _settingsFooter = null!;
    private RoundedTextBadge _saveStatus = null!;
    private SaveStatusGlyph _saveSpinner = null!;
    private ModernActionButton _footerClose = null!;
    private ModernActionButton _retrySave = null!;
    private bool _closingSettings;
    private bool _focusMessageFilterInstalled;
    private bool _shortcutValidationIsError;
    private ModernTextField? _invalidShortcutField;
    private System.Windows.Forms.Timer? _handlePrewarmTimer;
    /// <summary>
    /// Time in milliseconds for the aero drag preview; _aeroDragDirty marks that a drag has changed
    /// something.
    /// </summary>
    private const int AeroDragPreviewMs = 80;
    private bool _aeroDragDirty;
}
