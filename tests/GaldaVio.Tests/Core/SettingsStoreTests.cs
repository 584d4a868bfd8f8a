using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Core;

// These tests point the data folders at their own folder while they run: one at a time.
[Collection("XDG_DATA_HOME")]
public sealed class SettingsStoreTests : IDisposable
{
    private readonly TestDataRoot _data = new();
    private readonly AppPaths _paths = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void SavedSettingsLoadBackNormalizedAndADamagedFileKeepsWhatItCanAndACopy()
    {
        Assert.StartsWith(_data.Root, _paths.SettingsFile);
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
