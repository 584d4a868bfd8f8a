/*
 * Lists five bundled colour lookup-table presets and reads each one's cube text from an embedded
 * assembly resource on first access to Cube.
 */
namespace GaldaVio.Core;

internal sealed class RecordingLutPreset
{
    private readonly Lazy<string> _cube;

    public RecordingLutPreset(string name, string filename)
    {
        // With Lazy's default mode a failed load is cached and rethrown on later reads.
        _cube = new Lazy<string>(() => Load(filename));
        Name = name;
        Filename = filename;
    }

    public string Name { get; }
    public string Filename { get; }
    public string Cube => _cube.Value;

    private static string Load(string filename)
    {
        using var stream = typeof(RecordingLutPreset).Assembly.GetManifestResourceStream($"GaldaVio.Assets.Luts.{filename}")
            ?? throw new InvalidOperationException("A bundled SDR LUT is missing.");
        // Invalid UTF-8 throws instead of being replaced; Parse's result is unused, and the text
        // is cached only once that call completes.
        using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true));
        var cube = reader.ReadToEnd();
        RecordingCubeLut.Parse(cube);
        return cube;
    }
}

internal static class RecordingLutPresets
{
    public static IReadOnlyList<RecordingLutPreset> All { get; } = Array.AsReadOnly<RecordingLutPreset>(
    [
        new("Velvet Dusk", "velvet-dusk.cube"),
        new("Copper Drift", "copper-drift.cube"),
        new("Silver Current", "silver-current.cube"),
        new("Amber Veil", "amber-veil.cube"),
        new("Midnight Tide", "midnight-tide.cube")
    ]);
}
