/*
 * Settings-level choices shared across the app: theme, image export format and color handling, GIF
 * tuning, hotkey actions, raster upscaling backends, license check results and store access.
 */
namespace GaldaVio.Core;

internal enum EditorThemePreference
{
    Light,
    Dark,
    System
}

internal enum ExportColorMode
{
    SdrSrgb,
    PreserveHdr
}

internal enum ExportImageFormat
{
    Png,
    Jpeg,
    WebP,
    Heic,
    Jxr
}

internal enum ExportScale
{
    /// <summary>
    /// Each member's value equals its multiplier, so a 1000-pixel width times (int)TwoX gives 2000.
    /// </summary>
    OneX = 1,
    TwoX = 2
}

internal enum GifContentMode
{
    Auto,
    FlatUi,
    Photo
}

internal enum GifDitherMode
{
    Auto,
    None,
    ErrorDiffusion
}

internal enum HotkeyAction
{
    Area,
    Window,
    Fullscreen,
    AllDisplays,
    PreviousArea,
    AllInOne,
    SelfTimer,
    Scrolling,
    History,
    OcrPreserveLines,
    OcrNormalized,
    RecentCaptures,
    PinLastCapture,
    PinClipboard,
    Record
}

internal enum LicenseCheckOutcome
{
    Valid,
    Rejected,
    LimitReached,
    Unreachable
}

internal enum RasterUpscaleBackend
{
    Fsr1,
    Anime4KLineArt,
    RealEsrgan
}

internal enum StoreAccess
{
    None,
    Trial,
    Purchased
}
