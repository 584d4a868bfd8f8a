namespace GaldaVio.Windows;

using GaldaVio.Core;

/// <summary>
/// Runs the area picker over frozen display frames on a worker thread: one overlay per display,
/// its own message loop, and the picked area, window or screen as the result.
/// </summary>
internal static class NativeAreaPicker
{
    private const int SelectorAnimationIntervalMilliseconds = 33;

    public static Task<SelectionPickResult> PickAsync(
        IReadOnlyList<AcquiredFrame> frozenFrames,
        bool animatedSelectorGlow,
        AreaPickerOptions options,
        CancellationToken cancellation)
        => Task.Run(() => Pick(frozenFrames, animatedSelectorGlow, options, cancellation), cancellation);

    private static SelectionPickResult Pick(
        IReadOnlyList<AcquiredFrame> frozenFrames,
        bool animatedSelectorGlow,
        AreaPickerOptions options,
        CancellationToken cancellation)
    {
        if (frozenFrames.Count == 0)
        {
            return new SelectionPickResult(
                SelectionPickResultKind.Cancelled,
                null,
                "Windows did not provide a frozen display frame for area selection.");
        }

        using var session = new AreaPickerSession(frozenFrames, animatedSelectorGlow, options, cancellation);
        return session.Run();
    }

    internal static int AnimationIntervalMilliseconds => SelectorAnimationIntervalMilliseconds;
}
