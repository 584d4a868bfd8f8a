namespace GaldaVio.App;

internal static class Program
{
    [STAThread]
    static int Main(string[] args) => GaldaVioApplication.Run(args);
}
