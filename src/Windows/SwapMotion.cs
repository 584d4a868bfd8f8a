namespace GaldaVio.Windows;

/// <summary>How an in-place canvas detail change travels between states.</summary>
internal enum SwapMotion
{
    /// <summary>
    /// CrossFade is zero, so it is what an unset motion uses.
    /// </summary>
    CrossFade,
    Rise,
    Fade,
    FromRight,
    FromLeft
}
