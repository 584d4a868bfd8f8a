/*
 * Shared animation constants: integer durations, press and hover scale factors, rise and slide
 * distances, and response rates.
 */
namespace GaldaVio.Windows;

internal static class MotionTokens
{
    public const int FastMs = 120;
    public const int BaseMs = 200;
    public const int SlowMs = 320;
    public const int PanelMs = 450;
    public const int SupportMs = 220;
    public const int StaggerMs = 45;
    /// <summary>
    /// Scale factors around 1: a 200-unit item multiplied by PressScale gives 194, and by
    /// HoverScale gives 203.
    /// </summary>
    public const float PressScale = 0.97f;
    public const float HoverScale = 1.015f;
    public const int BusyCycleMs = 1200;
    public const float RiseDip = 4f;
    public const float HoverResponse = 20f;
    public const float PressResponse = 28f;
    public const float FocusResponse = 22f;
    public const float SelectResponse = 18f;
    public const float MorphResponse = 22f;
    public const int PopupOpenMs = 160;
    public const int PopupCloseMs = 120;
    public const int ReflowMs = 200;
    public const int KeyRepeatMs = 90;
    public const float SheetRiseDip = 36f;
    public const float SwapRiseDip = 12f;
    public const float SwapSlideDip = 28f;
    public const int SwapStaggerMs = 24;
}
