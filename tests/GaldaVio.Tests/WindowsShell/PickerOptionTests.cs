/*
 * Checks that `Normalize` keeps only finite aspect ratios strictly between 0.1 and 10 and turns
 * the rest into null. Also checks that DPI scaling never goes below the 96 DPI size.
 */
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class PickerOptionTests
{
    [Fact]
    public void NormalizeKeepsOnlyFiniteAspectRatiosStrictlyBetweenATenthAndTen()
    {
        foreach (double kept in new[] { 0.1001, 1.0, 16.0 / 9.0, 9.999 })
            Assert.Equal(kept, (AreaPickerOptions.Default with { AspectRatio = kept }).Normalize().AspectRatio);
        foreach (double dropped in new[] { 0.1, 10.0, 0.0, -1.5, double.NaN, double.PositiveInfinity })
            Assert.Null((AreaPickerOptions.Default with { AspectRatio = dropped }).Normalize().AspectRatio);
        Assert.Null((AreaPickerOptions.Default with { AspectRatio = null }).Normalize().AspectRatio);
    }

    [Fact]
    public void DipScalingNeverShrinksBelowNinetySixDpi()
    {
        // At 72 DPI, 10 would scale to 7.5, but the result stays 10.
        Assert.Equal(10, GaldaVioDesign.Scale(10, 72));
    }
}
