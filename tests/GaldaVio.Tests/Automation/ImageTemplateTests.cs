/*
 * Checks ImageTemplate.Find on edge maps, with both picture and screen passed through Edges first.
 * A synthetic 32 by 32 ring-and-bar icon drawn into a 480 by 320 gradient screen must be found at
 * its exact top-left with a high score. A plain bright square must not match, and a screen without
 * the icon must give no match.
 */
using GaldaVio.Automation;
using Xunit;

namespace GaldaVio.Tests.Automation;

public sealed class ImageTemplateTests
{
    // A ring with a bar through it: an icon-like shape with edges in every direction.
    private static float Icon(int x, int y)
    {
        // Pixels more than 9 and less than 13 from the centre (16,16) form the ring, and rows
        // 15..17 between x 5 and 27 form the bar. Both are 230 and the rest is 40.
        var distance = Math.Sqrt((x - 16) * (x - 16) + (y - 16) * (y - 16));
        return distance is > 9 and < 13 || (Math.Abs(y - 16) < 2 && x is > 4 and < 28) ? 230 : 40;
    }

    private static ImageTemplate.Grey Screen(int width, int height, int iconX, int iconY)
    {
        var values = new float[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // The icon fills the 32 by 32 block from iconX, iconY. Outside it, the square at x
                // 300..331 and y 200..231 is 200, and the rest starts at 60 and rises by 1 every
                // 10 columns.
                var inside = x >= iconX && x < iconX + 32 && y >= iconY && y < iconY + 32;
                // A soft gradient background, with a plain square elsewhere that is not the icon.
                values[y * width + x] = inside ? Icon(x - iconX, y - iconY)
                    : x is >= 300 and < 332 && y is >= 200 and < 232 ? 200 : 60 + x / 10f;
            }
        }

        return new ImageTemplate.Grey(width, height, values);
    }

    [Fact]
    public void APictureIsFoundWhereItShowsAndNowhereElse()
    {
        var icon = new float[32 * 32];
        for (var row = 0; row < 32; row++)
        {
            for (var column = 0; column < 32; column++)
            {
                icon[row * 32 + column] = Icon(column, row);
            }
        }

        var picture = new ImageTemplate.Grey(32, 32, icon).Edges();
        // found[0] is expected at the icon's position, so Find's results are read as best match
        // first.
        var found = ImageTemplate.Find(Screen(480, 320, 123, 77).Edges(), picture, 0.6, 8);
        Assert.Equal((123, 77), (found[0].x, found[0].y));
        Assert.True(found[0].score > 0.95);
        Assert.DoesNotContain(found, match => Math.Abs(match.x - 300) < 16 && Math.Abs(match.y - 200) < 16);

        // Placing the icon at -100,-100 puts it entirely off the screen, leaving only the gradient
        // and the square.
        Assert.Empty(ImageTemplate.Find(Screen(480, 320, -100, -100).Edges(), picture, 0.6, 8));
    }
}
