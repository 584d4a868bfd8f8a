namespace GaldaVio.Core;

/// <summary>
/// How a captured window is cut out and presented. The three presets match the capture routes
/// ("window", "window-frame", "window-card"); RouteName is the command that chose them.
/// </summary>
internal sealed record WindowCaptureOptions(
    WindowBoundsMode BoundsMode,
    WindowBackgroundMode BackgroundMode,
    int Padding,
    bool RoundCorners,
    bool IncludeShadow,
    uint BackgroundColorBgra,
    string RouteName)
{
    /// <summary>
    /// The client content only, rounded like the window, on a transparent background.
    /// </summary>
    public static WindowCaptureOptions ContentTransparent { get; } = new(
        WindowBoundsMode.Content,
        WindowBackgroundMode.Transparent,
        Padding: 0,
        RoundCorners: true,
        IncludeShadow: false,
        BackgroundColorBgra: 0,
        RouteName: "capture-window");

    /// <summary>
    /// The whole window with its frame, as DWM reports its extended frame bounds.
    /// </summary>
    public static WindowCaptureOptions ExtendedFrame { get; } = new(
        WindowBoundsMode.ExtendedFrame,
        WindowBackgroundMode.Transparent,
        Padding: 0,
        RoundCorners: true,
        IncludeShadow: false,
        BackgroundColorBgra: 0,
        RouteName: "capture-window-frame");

    /// <summary>
    /// The window with its frame and a shadow, centred on a padded solid card.
    /// </summary>
    public static WindowCaptureOptions Card { get; } = new(
        WindowBoundsMode.ExtendedFrame,
        WindowBackgroundMode.Solid,
        Padding: 48,
        RoundCorners: true,
        IncludeShadow: true,
        BackgroundColorBgra: 0xFFF3F3F3,
        RouteName: "capture-window-card");

    public WindowCaptureOptions WithPadding(int padding) => this with { Padding = padding };

    /// <summary>The name the window picker shows for these options: content, frame or card.</summary>
    public string PresentationLabel => BackgroundMode == WindowBackgroundMode.Solid
        ? "Card"
        : BoundsMode == WindowBoundsMode.Content ? "Content" : "Frame";
}
