using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// CPU composite of a recording area that spans several displays. Each display's captured part
/// is written into one packed BGRA frame at its place in the area; the layout, taken from the
/// selection when recording starts, is checked against the live display topology and colour
/// state so a changed layout fails the recording instead of writing misaligned tiles.
/// </summary>
internal sealed class MultiDisplayRecordingCompositionSession
{
    private readonly MultiDisplayRecordingSourceSnapshot[] _sources;
    private readonly bool[] _received;
    private readonly byte[] _composite;
    private readonly DesktopPhysicalRect _bounds;
    private int _receivedCount;

    private MultiDisplayRecordingCompositionSession(
        DesktopPhysicalRect bounds,
        MultiDisplayRecordingSourceSnapshot[] sources)
    {
        _bounds = bounds;
        _sources = sources;
        _received = new bool[sources.Length];
        // checked, so an oversized area throws instead of allocating a wrapped length. Example:
        // 7680 x 2160 x 4 = 66,355,200 bytes.
        _composite = new byte[checked(bounds.Width * bounds.Height * 4)];
    }

    public int Width => _bounds.Width;

    public int Height => _bounds.Height;

    public int SourceCount => _sources.Length;

    public IReadOnlyList<MultiDisplayRecordingSourceSnapshot> Sources => _sources;

    /// <summary>False until every display has delivered at least one frame.</summary>
    public bool HasFrameFromEverySource => _receivedCount == _sources.Length;

    /// <summary>The packed composite: Width * 4 bytes per row, Height rows.</summary>
    public ReadOnlyMemory<byte> CompositeBgra => _composite;

    public static bool TryCreate(
        Selection selection,
        out MultiDisplayRecordingCompositionSession? session,
        out MultiDisplayRecordingCompositionFailure? failure)
    {
        ArgumentNullException.ThrowIfNull(selection);
        session = null;
        var bounds = selection.Bounds;
        // An empty area, or one with no display parts, cannot be composited.
        if (bounds.IsEmpty || selection.Slices.Count == 0)
        {
            failure = MetadataInvalid("The cross-display recording area has no display parts.");
            return false;
        }

        var sources = new MultiDisplayRecordingSourceSnapshot[selection.Slices.Count];
        long coveredArea = 0;
        for (var index = 0; index < sources.Length; index++)
        {
            var slice = selection.Slices[index];
            var display = slice.Display;
            var destination = slice.DestinationBounds;
            // Tiles are copied one to one without scaling, so source and destination sizes must
            // match. The source must lie inside the display's own pixels, counted from 0, and the
            // destination inside the area.
            if (destination.IsEmpty ||
                slice.SourceBounds.Width != destination.Width ||
                slice.SourceBounds.Height != destination.Height ||
                slice.SourceBounds.Left < 0 || slice.SourceBounds.Top < 0 ||
                slice.SourceBounds.Right > display.PhysicalBounds.Width ||
                slice.SourceBounds.Bottom > display.PhysicalBounds.Height ||
                !bounds.Contains(destination))
            {
                failure = MetadataInvalid("The part of " + display.DeviceName + " in the recording area is inconsistent.");
                return false;
            }

            // Compared only with parts already accepted, so each pair is checked once.
            for (var previous = 0; previous < index; previous++)
            {
                if (sources[previous].MonitorHandle == display.MonitorHandle)
                {
                    failure = new MultiDisplayRecordingCompositionFailure(
                        "recording-cross-display-source-duplicate",
                        display.DeviceName + " appears twice in the recording area.");
                    return false;
                }
            }

            // Summed as long, so the area of several large displays cannot overflow int.
            coveredArea += (long)destination.Width * destination.Height;
            sources[index] = new MultiDisplayRecordingSourceSnapshot(
                display.MonitorHandle,
                display.DeviceName,
                display.PhysicalBounds,
                slice.SourceBounds,
                destination.Offset(-bounds.Left, -bounds.Top),
                display.ColorInfo);
        }

        // Parts lie inside the area (checked above) and displays never overlap, so equal areas
        // mean the parts tile the area without holes.
        if (coveredArea != (long)bounds.Width * bounds.Height || HasOverlap(sources))
        {
            failure = new MultiDisplayRecordingCompositionFailure(
                "recording-cross-display-layout-not-tiled",
                "The recording area is not fully covered by the displays it spans.");
            return false;
        }

        session = new MultiDisplayRecordingCompositionSession(bounds, sources);
        failure = null;
        return true;
    }

    /// <summary>
    /// Each display must still be there with the same name and bounds, the area must cut the same
    /// part out of it, and no other display may have moved into the area.
    /// </summary>
    public bool TryValidateTopology(
        IReadOnlyList<DisplayDescriptor> displays,
        out MultiDisplayRecordingCompositionFailure? failure)
    {
        ArgumentNullException.ThrowIfNull(displays);
        foreach (var source in _sources)
        {
            var display = Find(displays, source.MonitorHandle);
            // Device names are compared without case; a different handle, name or bounds all count
            // as a changed layout.
            if (display is null ||
                !string.Equals(display.DeviceName, source.DeviceName, StringComparison.OrdinalIgnoreCase) ||
                display.PhysicalBounds != source.DisplayBounds)
            {
                failure = new MultiDisplayRecordingCompositionFailure(
                    "recording-cross-display-topology-changed",
                    "The display layout changed while recording across displays.");
                return false;
            }

            // Moved back to desktop coordinates to compare with the live intersection of the area
            // and the display.
            var expected = source.CompositeBounds.Offset(_bounds.Left, _bounds.Top);
            if (_bounds.Intersect(display.PhysicalBounds) != expected)
            {
                failure = new MultiDisplayRecordingCompositionFailure(
                    "recording-cross-display-topology-intersection-changed",
                    "The recording area no longer covers the same part of " + source.DeviceName + ".");
                return false;
            }
        }

        foreach (var display in displays)
        {
            // Source displays were checked above. Any other display that now touches the area
            // fails the recording.
            if (Array.Exists(_sources, source => source.MonitorHandle == display.MonitorHandle)) continue;
            if (display.PhysicalBounds.IntersectsWith(_bounds))
            {
                failure = new MultiDisplayRecordingCompositionFailure(
                    "recording-cross-display-topology-coverage-changed",
                    display.DeviceName + " now overlaps the recording area.");
                return false;
            }
        }

        failure = null;
        return true;
    }

    /// <summary>
    /// Tiles are copied as captured, so every display must be SDR with a known colour state, and
    /// that state must not change during the recording.
    /// </summary>
    public bool TryValidateSdrColor(
        IReadOnlyList<DisplayDescriptor> displays,
        out MultiDisplayRecordingCompositionFailure? failure)
    {
        ArgumentNullException.ThrowIfNull(displays);
        foreach (var source in _sources)
        {
            // Colour missing either now or at the start counts as unverified; both are needed for
            // the comparison below.
            var color = Find(displays, source.MonitorHandle)?.ColorInfo;
            if (color is null || source.ColorInfo is null)
            {
                failure = new MultiDisplayRecordingCompositionFailure(
                    "recording-cross-display-color-unverified",
                    "The colour state of " + source.DeviceName + " could not be read.");
                return false;
            }

            if (color.IsHdrActive || color.IsAdvancedColor)
            {
                failure = new MultiDisplayRecordingCompositionFailure(
                    "recording-cross-display-hdr-not-supported",
                    "Recording across displays needs every display in SDR; " + source.DeviceName + " uses HDR or advanced colour.");
                return false;
            }

            // The live state is known to be SDR here, so any difference from the start, including
            // bit depth or colour space name, counts as a change.
            if (color.IsHdrActive != source.ColorInfo.IsHdrActive ||
                color.IsAdvancedColor != source.ColorInfo.IsAdvancedColor ||
                color.BitsPerColor != source.ColorInfo.BitsPerColor ||
                !string.Equals(color.DxgiColorSpace, source.ColorInfo.DxgiColorSpace, StringComparison.Ordinal))
            {
                failure = new MultiDisplayRecordingCompositionFailure(
                    "recording-cross-display-color-state-changed",
                    "The colour state of " + source.DeviceName + " changed during recording.");
                return false;
            }
        }

        failure = null;
        return true;
    }

    public int IndexOf(nint monitorHandle) =>
        Array.FindIndex(_sources, source => source.MonitorHandle == monitorHandle);

    /// <summary>
    /// Copies one display's part (already cut to its SourceBounds size) into the composite.
    /// </summary>
    public void UpdateSource(int index, ReadOnlySpan<byte> pixels, int rowPitch)
    {
        // The index comes from IndexOf. A value of -1 or out of range throws from the array access
        // before anything is copied.
        var target = _sources[index].CompositeBounds;
        var rowBytes = target.Width * 4;
        // The last row needs only rowBytes, not a full pitch. Example: a 100 x 50 tile with a
        // pitch of 512 needs 49 * 512 + 400 = 25,488 bytes.
        if (rowPitch < rowBytes || pixels.Length < checked((target.Height - 1) * rowPitch + rowBytes))
        {
            throw new ArgumentException("The display part is smaller than its place in the composite.");
        }

        var compositeStride = Width * 4;
        for (var row = 0; row < target.Height; row++)
        {
            pixels.Slice(row * rowPitch, rowBytes).CopyTo(
                _composite.AsSpan((target.Top + row) * compositeStride + target.Left * 4, rowBytes));
        }

        // Each display is counted once, so repeated frames from one display never make
        // HasFrameFromEverySource true early.
        if (!_received[index])
        {
            _received[index] = true;
            _receivedCount++;
        }
    }

    /// <summary>
    /// Linear search by handle; null means the display is gone.
    /// </summary>
    private static DisplayDescriptor? Find(IReadOnlyList<DisplayDescriptor> displays, nint monitorHandle)
    {
        foreach (var display in displays)
        {
            if (display.MonitorHandle == monitorHandle) return display;
        }

        return null;
    }

    private static bool HasOverlap(MultiDisplayRecordingSourceSnapshot[] sources)
    {
        for (var first = 0; first < sources.Length; first++)
        {
            for (var second = first + 1; second < sources.Length; second++)
            {
                if (sources[first].CompositeBounds.IntersectsWith(sources[second].CompositeBounds)) return true;
            }
        }

        return false;
    }

    private static MultiDisplayRecordingCompositionFailure MetadataInvalid(string message) =>
        new("recording-cross-display-source-metadata-invalid", message);
}
