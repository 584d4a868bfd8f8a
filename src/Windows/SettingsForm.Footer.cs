namespace GaldaVio.Windows;

internal sealed partial class SettingsForm
{
    /// <summary>The save the footer's Retry repeats: the same auto-save an edit runs.</summary>
    private Action AutoSaveAction => AutoSaveSettings;

    /// <summary>
    /// Runs a change to the settings unless the window is closing or gone, then, when asked,
    /// queues the debounced auto-save for it.
    /// </summary>
    private void RunMutation(Action mutation, bool queueAutosave)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        if (IsDisposed || _closingSettings) return;
        mutation();
        if (queueAutosave) QueueAutosave();
    }

    /// <summary>
    /// Keeps Close at the footer's right padding edge, centred in its height, and the save status,
    /// spinner and Retry lined up to its left.
    /// </summary>
    private void PositionFooterActions()
    {
        if (_settingsFooter is null || _footerClose is null) return;
        Size client = _settingsFooter.ClientSize;
        _footerClose.Left = Math.Max(_settingsFooter.Padding.Left, client.Width - _settingsFooter.Padding.Right - _footerClose.Width);
        _footerClose.Top = Math.Max(0, (client.Height - _footerClose.Height) / 2);
        PositionSaveStatus();
    }
}
