using Windows.UI.StartScreen;

namespace GaldaVio.App;

/// <summary>
/// The taskbar Jump List's tasks: the captures and recordings the command line takes, one click
/// from the taskbar. The list is written off the start path; a failure is handed to the caller's
/// journal and never stops the tray.
/// </summary>
internal static class TaskbarJumpListRegistration
{
    private static readonly (string Arguments, string Name)[] Tasks =
    [
        ("--capture=area", "Capture area"),
        ("--capture=previous-area", "Capture previous area"),
        ("--capture=fullscreen", "Capture screen"),
        ("--capture=window", "Capture window"),
        ("--capture=scrolling", "Scrolling capture"),
        ("--recording=area", "Record area"),
        ("--recording=display", "Record screen"),
        ("--history", "Capture history"),
    ];

    public static void EnsureRegistered(Action<Exception> failure)
    {
        if (!JumpList.IsSupported())
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                var list = await JumpList.LoadCurrentAsync();
                list.SystemGroupKind = JumpListSystemGroupKind.None;
                list.Items.Clear();
                foreach (var (arguments, name) in Tasks)
                {
                    list.Items.Add(JumpListItem.CreateWithArguments(arguments, name));
                }

                await list.SaveAsync();
            }
            catch (Exception exception)
            {
                failure(exception);
            }
        });
    }
}
