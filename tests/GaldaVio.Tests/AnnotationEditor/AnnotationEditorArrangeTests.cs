using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.AnnotationEditor;

public class AnnotationEditorArrangeTests
{
    private static RectangleAnnotation Box(double x, double y, double width, double height) =>
        new(Guid.NewGuid(), new AnnotationRect(x, y, width, height), 0xFFFF0000, 2, 0, false);

    [Fact]
    public void AlignMovesEachObjectOnOneAxisToTheSelectionBounds()
    {
        var a = Box(10, 0, 20, 10);
        // Dragged right to left: normalized it spans 20..50 and 30..60.
        var b = Box(50, 60, -30, -30);
        AnnotationObject[] both = [a, b];

        Assert.Empty(AnnotationEditorArrange.Compute([a], ArrangeAction.Left));

        var left = AnnotationEditorArrange.Compute(both, ArrangeAction.Left);
        Assert.Equal((0d, 0d), left[a.Id]);
        Assert.Equal((-10d, 0d), left[b.Id]);

        var center = AnnotationEditorArrange.Compute(both, ArrangeAction.CenterH);
        Assert.Equal((10d, 0d), center[a.Id]);
        Assert.Equal((-5d, 0d), center[b.Id]);

        var bottom = AnnotationEditorArrange.Compute(both, ArrangeAction.Bottom);
        Assert.Equal((0d, 50d), bottom[a.Id]);
        Assert.Equal((0d, 0d), bottom[b.Id]);

        var middle = AnnotationEditorArrange.Compute(both, ArrangeAction.Middle);
        Assert.Equal((0d, 25d), middle[a.Id]);
        Assert.Equal((0d, -15d), middle[b.Id]);
    }

    [Fact]
    public void DistributeSpacesGapsEquallyOrCentersWhenObjectsOverlap()
    {
        var first = Box(0, 0, 20, 10);
        var last = Box(70, 5, 20, 10);
        var inner = Box(30, 9, 20, 10);

        Assert.Empty(AnnotationEditorArrange.Compute([first, last], ArrangeAction.DistributeH));

        // Span 0..90 holding 60 of width: gaps of 15, kept in order along the axis.
        var spaced = AnnotationEditorArrange.Compute([first, last, inner], ArrangeAction.DistributeH);
        Assert.Equal((0d, 0d), spaced[first.Id]);
        Assert.Equal((5d, 0d), spaced[inner.Id]);
        Assert.Equal((0d, 0d), spaced[last.Id]);

        // Heights 60 each over a span of 0..90: the centers 30, 40 and 60 become 30, 45 and 60.
        var top = Box(0, 0, 5, 60);
        var middle = Box(0, 10, 5, 60);
        var bottom = Box(0, 30, 5, 60);
        var overlapped = AnnotationEditorArrange.Compute([bottom, top, middle], ArrangeAction.DistributeV);
        Assert.Equal((0d, 0d), overlapped[top.Id]);
        Assert.Equal((0d, 5d), overlapped[middle.Id]);
        Assert.Equal((0d, 0d), overlapped[bottom.Id]);
    }
}
