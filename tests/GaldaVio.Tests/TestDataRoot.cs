using GaldaVio.Core;

namespace GaldaVio.Tests;

internal static class TestDataRoot
{
    /// <summary>
    /// AppPaths takes its folders when it is made, so the data folder (XDG_DATA_HOME on Linux) is
    /// pointed at <paramref name="root"/> only for that moment. The folder has to exist, or the
    /// system answers no folder at all. Callers share the "XDG_DATA_HOME" collection.
    /// </summary>
    public static AppPaths PathsUnder(string root)
    {
        Directory.CreateDirectory(root);
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            return new AppPaths();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
