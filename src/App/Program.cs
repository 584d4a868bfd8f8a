using Velopack;

namespace GaldaVio.App;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Velopack's installer hooks run here first; it also sets up what AppUpdateService's
        // UpdateManager reads.
        VelopackApp.Build().Run();
        return GaldaVioApplication.Run(args);
    }
}
