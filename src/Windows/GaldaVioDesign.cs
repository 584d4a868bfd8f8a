/*
 * Holds the window's layout sizes in 96-DPI units, plus helpers that convert those sizes to device
 * pixels for a given DPI.
 */
namespace GaldaVio.Windows;

internal static class GaldaVioDesign
{
    public const int TopCommandBarHeight = 56;
    public const int ToolRailWidth = 80;
    public const int ToolTargetSize = 40;
    public const int CanvasCommandRowHeight = 40;
    public const int InspectorWidth = 320;
    public const int InspectorMinimumWidth = 280;
    public const int InspectorMaximumWidth = 400;
    public const int InspectorPadding = 16;
    public const int StageInset = 24;
    public const int CompactStageInset = 16;
    public const int VideoTransportHeight = 44;
    public const int TimelineDefaultHeight = 200;
    public const int TimelineMinimumHeight = 120;
    public const int TimelineMaximumHeight = 360;
    public const int StatusBarHeight = 28;
    public const int SplitterHitArea = 8;

    public const int RegularControlHeight = 36;
    public const int CompactControlHeight = 32;
    public const int CompactPointerTarget = 32;
    public const int ControlRadius = 8;
    public const int PanelRadius = 14;
    public const int ResultCardRadius = 16;
    public const int PanelGap = 8;
    public const int GroupSpacing = 24;

    /// <summary>
    /// Multiplies by DPI/96 and rounds to the nearest pixel. Any DPI below 96 counts as 96, so
    /// sizes never shrink. Example: Scale(40, 144) gives 40 * 144 / 96 = 60.
    /// </summary>
    public static int Scale(int dip, int deviceDpi) => (int)Math.Round(dip * Math.Max(96, deviceDpi) / 96f);
    /// <summary>
    /// Uses the same ratio without rounding, for sizes that may stay fractional.
    /// </summary>
    public static float Scale(float dip, int deviceDpi) => dip * (Math.Max(96, deviceDpi) / 96f);
}
