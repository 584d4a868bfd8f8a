/*
 * Points IntroStyleLibrary's static SavedDirectory at a fresh temporary folder for each test, and
 * restores the previous folder afterwards. The tests check the built-in default style, the
 * fallback for unknown ids and saving a user style.
 */
using GaldaVio.Core;
using Xunit;

namespace GaldaVio.Tests.Core;

public sealed class IntroStyleLibraryTests : IDisposable
{
    private readonly string _savedDirectory = Path.Combine(Path.GetTempPath(), "galdavio-intro-" + Guid.NewGuid().ToString("N"));
    private readonly string _previousDirectory = IntroStyleLibrary.SavedDirectory;

    public IntroStyleLibraryTests()
    {
        IntroStyleLibrary.SavedDirectory = _savedDirectory;
        // SavedDirectory is static, so Reload is needed after each change for the library to read
        // the new folder.
        IntroStyleLibrary.Reload();
    }

    public void Dispose()
    {
        IntroStyleLibrary.SavedDirectory = _previousDirectory;
        IntroStyleLibrary.Reload();
        if (Directory.Exists(_savedDirectory))
        {
            Directory.Delete(_savedDirectory, recursive: true);
        }
    }

    [Fact]
    public void TheBuiltInStylesLoadAndUnknownIdsFallBackToLogoDive()
    {
        var logoDive = Assert.Single(IntroStyleLibrary.BuiltIns, style => style.Id == IntroStyleLibrary.DefaultId);
        Assert.True(logoDive.UsesLogo);
        Assert.True(logoDive.UsesSlot("headline"));
        Assert.Same(logoDive, IntroStyleLibrary.Resolve("no-such-style"));
    }

    [Fact]
    public void ASavedStyleIsListedAfterTheBuiltInsAndABuiltInIdIsRefused()
    {
        var json = IntroStyleLibrary.Resolve(IntroStyleLibrary.DefaultId).Json;

        // Saving the default style's own JSON reuses a built-in id, so the save is refused and
        // nothing is kept.
        var refused = IntroStyleLibrary.Save(json);
        Assert.NotEmpty(refused.Errors);
        Assert.Empty(IntroStyleLibrary.Saved);

        // Changing the id and the display name makes the same JSON acceptable.
        var saved = IntroStyleLibrary.Save(json.Replace("\"logo-dive\"", "\"harbor-dive\"").Replace("\"Logo dive\"", "\"Harbor dive\""));
        Assert.Empty(saved.Errors);
        Assert.Equal("harbor-dive", Assert.Single(IntroStyleLibrary.Saved).Id);
        Assert.Equal("Harbor dive", IntroStyleLibrary.Resolve("harbor-dive").Name);
        Assert.Equal("harbor-dive", IntroStyleLibrary.All[^1].Id);
    }
}
