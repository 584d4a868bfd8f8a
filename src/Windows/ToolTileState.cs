namespace GaldaVio.Windows;

/// <param name="ShowMarker">The selected background wash draws regardless;
/// this switches only the bottom indicator line, which overlaps rounded corners
/// (Effects tools and the attached steppers pass <c>false</c>).</param>
internal readonly record struct ToolTileState(
    bool Enabled, float Hover, float Press, bool Selected, bool Focused, bool ShowMarker = true);
