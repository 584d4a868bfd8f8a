/*
 * Gives each tray command an explicit number from 1 to 29, one distinct value per member.
 */
namespace GaldaVio.Windows;

internal enum TrayCommand
{
    /// <summary>
    /// Numbering starts at 1, so default(TrayCommand), which is zero, matches no named command;
    /// later members take the next unused number.
    /// </summary>
    CapturePrimary = 1,
    CaptureArea = 2,
    CapturePreviousArea = 3,
    CaptureWindow = 4,
    CaptureWindowFrame = 5,
    CaptureWindowCard = 6,
    CaptureAllDisplays = 7,
    SelfTimer = 8,
    AllInOne = 9,
    RestoreQuickAccess = 10,
    OpenSettings = 11,
    OpenDiagnostics = 12,
    Exit = 13,
    ImportClipboard = 14,
    OpenHistory = 15,
    ExportDiagnostics = 16,
    OcrPreserveLines = 17,
    OcrNormalized = 18,
    OcrFile = 19,
    CaptureScrolling = 20,
    RecordDisplay = 21,
    RecordArea = 22,
    RecordWindow = 23,
    CheckForUpdates = 24,
    RehearseWalkthrough = 25,
    PerformWalkthrough = 26,
    RecordStart = 27,
    EnterLicenseKey = 28,
    BuyLicense = 29
}
