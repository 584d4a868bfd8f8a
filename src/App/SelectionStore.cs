using System.Text.Json;
using GaldaVio.Core;

namespace GaldaVio.App;

/// <summary>
/// The last area the user picked, kept for "previous area". Only its desktop bounds are saved;
/// loading lays them over the displays as they are now, so a layout that no longer covers the area
/// gives no previous area rather than a broken one.
/// </summary>
internal sealed class SelectionStore
{
    private readonly string _path;

    public SelectionStore(AppPaths paths)
    {
        _path = paths.PreviousSelectionFile;
    }

    public Selection? Load(IReadOnlyList<DisplayDescriptor> displays)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var saved = JsonSerializer.Deserialize<SavedBounds>(File.ReadAllText(_path));
            return saved is null
                ? null
                : SelectionMath.TryCreate(new DesktopPhysicalRect(saved.Left, saved.Top, saved.Right, saved.Bottom), displays);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Written beside and moved over, so a crash never leaves half a file; false when it could not be written.</summary>
    public bool Save(Selection selection)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            var bounds = selection.Bounds;
            File.WriteAllText(temporary, JsonSerializer.Serialize(new SavedBounds(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom)));
            File.Move(temporary, _path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private sealed record SavedBounds(int Left, int Top, int Right, int Bottom);
}
