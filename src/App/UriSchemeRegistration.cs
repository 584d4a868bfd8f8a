using Microsoft.Win32;

namespace GaldaVio.App;

/// <summary>
/// Registers the galdavio:// link scheme for the current user, pointing at this copy of the app,
/// so a link (a capture, an annotate or a video-project link) starts it or is routed to the tray.
/// A registration that already points here is left as it is.
/// </summary>
internal static class UriSchemeRegistration
{
    public const string Scheme = "galdavio";

    public static void EnsureRegistered()
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("The path of GaldaVio Pro's executable is not known.");
        var command = "\"" + executable + "\" \"%1\"";
        using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme, writable: true)
            ?? throw new UnauthorizedAccessException("The galdavio link scheme could not be registered.");
        using (var open = root.OpenSubKey(@"shell\open\command"))
        {
            if (open?.GetValue(null) as string == command)
            {
                return;
            }
        }

        root.SetValue(null, "URL:GaldaVio Pro");
        root.SetValue("URL Protocol", string.Empty);
        using (var icon = root.CreateSubKey("DefaultIcon", writable: true))
        {
            icon.SetValue(null, "\"" + executable + "\",0");
        }

        using var shellCommand = root.CreateSubKey(@"shell\open\command", writable: true);
        shellCommand.SetValue(null, command);
    }
}
