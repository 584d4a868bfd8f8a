using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Core;

// These tests point XDG_DATA_HOME at their own folder while AppPaths is made: one at a time.
[Collection("XDG_DATA_HOME")]
public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "galdavio-settings-" + Guid.NewGuid().ToString("N"));
    private readonly AppPaths _paths;

    public SettingsStoreTests()
    {
        _paths = TestDataRoot.PathsUnder(_root);
    }

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public void SavedSettingsLoadBackNormalizedAndADamagedFileKeepsWhatItCanAndACopy()
    {
        Assert.StartsWith(_root, _paths.SettingsFile);
        var store = new SettingsStore(_paths);
        Assert.Equal(3, store.Load().SelfTimerSeconds);

        store.Save(new AppSettings { SelfTimerSeconds = 10, JpegQuality = 40, QuickAccessCorner = QuickAccessCorner.TopLeft });
        var loaded = store.Load();
        Assert.Equal(10, loaded.SelfTimerSeconds);
        Assert.Equal(85, loaded.JpegQuality);
        Assert.Equal(QuickAccessCorner.TopLeft, loaded.QuickAccessCorner);

        // One setting of the wrong type spoils the file for the serializer; the others are still read, and the
        // text is copied aside before any save can replace it.
        File.WriteAllText(_paths.SettingsFile, """{ "selfTimerSeconds": 7, "jpegQuality": "high", "welcomeShown": true }""");
        var tolerant = store.Load();
        Assert.Equal(7, tolerant.SelfTimerSeconds);
        Assert.Equal(95, tolerant.JpegQuality);
        Assert.True(tolerant.WelcomeShown);
        Assert.Single(Directory.GetFiles(_paths.LocalRoot, "settings.json.unreadable-*"));
    }
}
