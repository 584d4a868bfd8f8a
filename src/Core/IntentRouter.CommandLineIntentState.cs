namespace GaldaVio.Core;

internal static partial class IntentRouter
{
    private sealed partial class CommandLineIntentState
    {
        /// <summary>
        /// True when any option that only a capture can use was given: a post-capture action, a
        /// timer, a display index, a region coordinate or a scrolling option.
        /// </summary>
        public bool HasCaptureOnlyOptions =>
            Action.HasValue
            || TimerSeconds != 0
            || DisplayIndex.HasValue
            || RegionX.HasValue
            || RegionY.HasValue
            || RegionWidth.HasValue
            || RegionHeight.HasValue
            || ScrollingDirection.HasValue
            || ScrollingAuto.HasValue;
    }
}
