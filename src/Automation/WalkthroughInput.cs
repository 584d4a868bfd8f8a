namespace GaldaVio.Automation;

/// <summary>
/// One global input event seen while a walkthrough was rehearsed. At is in 100-nanosecond ticks
/// of the rehearsal recording's clock; X and Y are desktop physical pixels. Button is 1 for the
/// left button and 2 for the right; Delta is the wheel delta (120 per notch); VirtualKey and the
/// modifier flags describe a key press.
/// </summary>
internal sealed record WalkthroughInput(
    WalkthroughInputKind Kind,
    long At,
    int X,
    int Y,
    int Button = 0,
    int Delta = 0,
    int VirtualKey = 0,
    bool Ctrl = false,
    bool Alt = false,
    bool Shift = false,
    bool Win = false);
