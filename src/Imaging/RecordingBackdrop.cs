/*
 * Bundles background, plate mode and gap flag; For yields null for a legacy background and takes
 * plate mode from Tilt3D.Enabled.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal readonly record struct RecordingBackdrop(RecordingBackground Background, bool PlateMode, bool GapFrame = false)
{
    public static RecordingBackdrop? For(RecordingEditState state, bool gapFrame = false)
        => state.Background.IsLegacy
            ? null
            : new RecordingBackdrop(state.Background, state.Tilt3D.Enabled, gapFrame);
}
