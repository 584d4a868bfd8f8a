using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>Theme gallery page that grows to fit its content so the page scrolls as a whole.</summary>
internal sealed class ThemePickerPage : Panel
{
    /// <summary>
    /// Height is recomputed on every bounds change so the page is never shorter than its parent's
    /// client area, and otherwise tall enough for the lowest child plus DPI-scaled slack.
    /// </summary>
    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        // With no children the requested height is kept as passed.
        if (Controls.Count > 0)
        {
            var content = Controls.Cast<Control>().Max(control => control.Bottom);
            height = Math.Max(Parent?.ClientSize.Height ?? 0, content + GaldaVioThemePickerPanel.PageBottomSlackPx(DeviceDpi));
        }
        base.SetBoundsCore(x, y, width, height, specified);
    }
}
