/*
 * Exercises the editor's undo history through Push, Pop, Clear, Count and ApproximateBytes. The
 * tests cover the step limit, newest-first popping, how byte payloads shared between snapshots are
 * charged, and the memory budget. Each snapshot is told apart by the left edge of its crop
 * rectangle, which Step sets to the step index.
 */
using GaldaVio.Core;
using GaldaVio.Windows;
using Xunit;

namespace GaldaVio.Tests.AnnotationEditor;

public class EditorUndoHistoryTests
{
    /// <summary>
    /// Builds a snapshot whose crop rectangle starts at x = index and is 10 wide, so the result of
    /// Pop can be matched to its push through CropBounds.Left. Objects fall back to an empty list
    /// and the style to the default.
    /// </summary>
    private static EditorSnapshot Step(int index, IReadOnlyList<AnnotationObject>? objects = null, CanvasVisualStyle? style = null) =>
        new(new ImagePixelRect(index, 0, index + 10, 10), objects ?? [], style ?? CanvasVisualStyle.Default);

    /// <summary>
    /// Makes an image layer with a fresh Guid on each call, so two layers carrying the same byte
    /// array are still distinct objects. Only EncodedPng varies between tests.
    /// </summary>
    private static ImageLayerAnnotation Layer(byte[] png) =>
        new(Guid.NewGuid(), new AnnotationRect(0, 0, 20, 20), "layer.png", 20, 20, 0xFF000000, 0, false, 0, 0, 0, 0)
        {
            EncodedPng = png,
        };

    [Fact]
    public void UndoPopsNewestFirstAndDropsTheOldestPastTheStepLimit()
    {
        var history = new EditorUndoHistory();
        // Pushes MaximumSteps + 1 snapshots, indices 0 through MaximumSteps, one more than the
        // history keeps, so index 0 is the one expected to be dropped.
        for (int index = 0; index <= EditorUndoHistory.MaximumSteps; index++)
        {
            history.Push(Step(index));
        }

        Assert.Equal(EditorUndoHistory.MaximumSteps, history.Count);
        // Pops count down from MaximumSteps to 1, newest first, and index 0 never comes back.
        for (int expected = EditorUndoHistory.MaximumSteps; expected >= 1; expected--)
        {
            Assert.Equal(expected, history.Pop().CropBounds.Left);
        }

        Assert.Equal(0, history.Count);
        Assert.Equal(0, history.ApproximateBytes);
        Assert.Throws<InvalidOperationException>(() => history.Pop());
    }

    [Fact]
    public void APayloadSharedBySnapshotsIsChargedOnceUntilItsLastSnapshotGoes()
    {
        var payload = new byte[1000];
        var history = new EditorUndoHistory();
        // One snapshot holding the same bytes as its canvas picture and as an image layer.
        history.Push(Step(0, [Layer(payload)], CanvasVisualStyle.Default with { BackgroundImagePng = payload }));
        // The expected total is 256 for the snapshot, 160 for its one layer, and the 1000 bytes
        // once, even though both the layer and the background reference them. Later checks bear
        // out the split: a bare snapshot is 256, and one with an empty layer is 256 + 160.
        Assert.Equal(256 + 160 + 1000, history.ApproximateBytes);

        // A second snapshot sharing the bytes adds only its own overhead.
        history.Push(Step(1, style: CanvasVisualStyle.Default with { BackgroundImagePng = payload }));
        Assert.Equal(256 + 160 + 1000 + 256, history.ApproximateBytes);

        history.Pop();
        // Popping the newer snapshot removes only its 256. The payload stays charged because the
        // older snapshot still references it.
        Assert.Equal(256 + 160 + 1000, history.ApproximateBytes);
        history.Pop();
        // With the last reference gone, the total returns to zero.
        Assert.Equal(0, history.ApproximateBytes);

        // An empty payload costs nothing; after Clear the same bytes are charged afresh.
        history.Push(Step(2, [Layer([])]));
        Assert.Equal(256 + 160, history.ApproximateBytes);
        history.Clear();
        Assert.Equal(0, history.ApproximateBytes);
        history.Push(Step(3, [Layer(payload)]));
        Assert.Equal(256 + 160 + 1000, history.ApproximateBytes);
    }

    [Fact]
    public void TheNewestStepStaysEvenAboveTheMemoryBudgetUntilAnotherArrives()
    {
        // Uninitialized, so the pages of the oversized picture are never touched.
        var huge = GC.AllocateUninitializedArray<byte>(checked((int)(EditorUndoHistory.MemoryBudgetBytes + 1)));
        var history = new EditorUndoHistory();
        history.Push(Step(0, style: CanvasVisualStyle.Default with { BackgroundImagePng = huge }));
        Assert.Equal(1, history.Count);
        Assert.True(history.ApproximateBytes > EditorUndoHistory.MemoryBudgetBytes);

        // Pushing another step evicts the oversized one: Count stays 1, the total falls to a bare
        // snapshot's 256, and the step left is index 1.
        history.Push(Step(1));
        Assert.Equal(1, history.Count);
        Assert.Equal(256, history.ApproximateBytes);
        Assert.Equal(1, history.Pop().CropBounds.Left);
    }
}
