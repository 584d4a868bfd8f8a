namespace GaldaVio.Tests;

/// <summary>
/// Points the folders AppPaths reads at a fresh folder while a test runs: on Linux the data folder
/// follows XDG_DATA_HOME and Pictures, where recordings go, XDG_PICTURES_DIR. Each folder has to
/// exist, or the system answers no folder at all. Users share the "XDG_DATA_HOME" collection.
/// </summary>
internal sealed class TestDataRoot : IDisposable
{
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _pictures = Environment.GetEnvironmentVariable("XDG_PICTURES_DIR");

    public TestDataRoot()
    {
        Directory.CreateDirectory(Path.Combine(Root, "Pictures"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Path.Combine(Root, "Pictures"));
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "galdavio-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", _pictures);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
