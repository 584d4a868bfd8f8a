using Vortice.DirectWrite;

namespace GaldaVio.Imaging;

internal static class DirectWriteTextLayoutTuning
{
    /// <summary>
    /// Tracking arrives in pixels and is converted to DIPs before DirectWrite applies it as
    /// trailing spacing on every character except the last.
    /// </summary>
    public static void ApplyCharacterTracking(
        IDWriteTextLayout layout,
        string text,
        double trackingPixels,
        float pixelsPerDipX)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // A single character has no gap to widen, and shifts under 0.01 pixel are treated as none.
        if (text.Length <= 1 || Math.Abs(trackingPixels) < 0.01)
        {
            return;
        }

        // Floors the scale at 0.001 so a zero or tiny pixelsPerDipX cannot divide by zero; for
        // example, 3 pixels at 1.5 pixels per DIP gives 2 DIPs.
        var tracking = (float)(trackingPixels / Math.Max(0.001f, pixelsPerDipX));
        using var layout1 = layout.QueryInterface<IDWriteTextLayout1>();
        layout1.SetCharacterSpacing(
            0,
            tracking,
            0,
            new TextRange(0, checked((uint)(text.Length - 1))));
    }
}
