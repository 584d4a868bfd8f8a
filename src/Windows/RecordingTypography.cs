using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Header placement shared by the studio cards: a trailing label (such as a time range) sits at
/// the right of the title strip, and the title takes the room left of it.
/// </summary>
internal static class RecordingTypography
{
    private const int GapDip = 8;

    /// <summary>
    /// Places <paramref name="trailing"/> flush right (inset by <paramref name="rightInset"/>) on
    /// the heading's line and narrows <paramref name="heading"/> to end before it, never below
    /// <paramref name="minimumLeadingWidth"/>; the trailing label gives way when both do not fit.
    /// Sizes are in DIP at the heading's DPI; <paramref name="cardWidth"/> is in pixels.
    /// </summary>
    public static void PlaceHeaderTrailing(Label heading, Label trailing, int cardWidth, int padding, int rightInset, int minimumLeadingWidth)
    {
        ArgumentNullException.ThrowIfNull(heading);
        ArgumentNullException.ThrowIfNull(trailing);
        int dpi = Math.Max(96, heading.DeviceDpi);
        int Px(int dip) => GaldaVioDesign.Scale(dip, dpi);
        int left = Px(padding);
        int right = cardWidth - Px(rightInset);
        int minimumLeading = Px(minimumLeadingWidth);
        int trailingWidth = string.IsNullOrEmpty(trailing.Text)
            ? 0
            : TextRenderer.MeasureText(trailing.Text, trailing.Font).Width + Px(4);
        trailingWidth = Math.Clamp(trailingWidth, 0, Math.Max(0, right - left - minimumLeading - Px(GapDip)));
        trailing.SetBounds(right - trailingWidth, heading.Top, trailingWidth, heading.Height);
        trailing.Visible = trailingWidth > 0;
        int headingRight = trailingWidth > 0 ? trailing.Left - Px(GapDip) : right;
        heading.SetBounds(left, heading.Top, Math.Max(1, headingRight - left), heading.Height);
    }
}
