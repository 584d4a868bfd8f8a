/*
 * Keeps undo snapshots in a linked list, newest last, with a running approximate byte total. Push
 * appends, then drops the oldest snapshots until both the step limit and the memory budget hold,
 * though it never drops the last one left; Pop takes the newest. Account and AccountPayload add or
 * subtract a fixed cost per snapshot and per object, plus image payload lengths, counting each
 * distinct payload array once.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Bounds edit history by both recency and the bytes pinned by snapshots. Undo snapshots include full-frame image
/// payloads, which makes a fixed step count alone an unbounded memory promise.
/// </summary>
internal sealed class EditorUndoHistory
{
    public const int MaximumSteps = 100;
    public const long MemoryBudgetBytes = 512L * 1024 * 1024;

    private const long SnapshotOverheadBytes = 256;
    private const long ObjectOverheadBytes = 160;

    private readonly LinkedList<EditorSnapshot> _snapshots = [];
    /// <summary>
    /// Keyed by array identity, not content, so a payload reused by several snapshots is charged
    /// once and only leaves the total when its last holder goes.
    /// </summary>
    private readonly Dictionary<byte[], int> _payloadReferences = new(ReferenceEqualityComparer.Instance);
    private long _approximateBytes;

    public int Count => _snapshots.Count;
    public long ApproximateBytes => _approximateBytes;

    public void Push(EditorSnapshot snapshot)
    {
        _snapshots.AddLast(snapshot);
        Account(snapshot, +1);

        // The Count > 1 test keeps the just-pushed snapshot even when it alone exceeds the budget.
        while (_snapshots.Count > 1 && (_snapshots.Count > MaximumSteps || _approximateBytes > MemoryBudgetBytes))
        {
            var evicted = _snapshots.First!.Value;
            _snapshots.RemoveFirst();
            Account(evicted, -1);
        }
    }

    public EditorSnapshot Pop()
    {
        var node = _snapshots.Last ?? throw new InvalidOperationException("The history is empty.");
        _snapshots.RemoveLast();
        Account(node.Value, -1);
        return node.Value;
    }

    public void Clear()
    {
        _snapshots.Clear();
        _payloadReferences.Clear();
        _approximateBytes = 0;
    }

    private void Account(EditorSnapshot snapshot, int direction)
    {
        var objects = snapshot.Objects ?? Array.Empty<AnnotationObject>();
        // For example, a snapshot with three objects costs 256 + 3 × 160 = 736 bytes before
        // payloads, and a direction of −1 subtracts the same amount.
        _approximateBytes += direction * (SnapshotOverheadBytes + objects.Count * ObjectOverheadBytes);
        var canvasStyle = snapshot.CanvasStyle;
        if (canvasStyle is not null)
        {
            AccountPayload(canvasStyle.BackgroundImagePng, direction);
        }

        foreach (var payload in objects)
        {
            if (payload is ImageLayerAnnotation image)
            {
                AccountPayload(image.EncodedPng, direction);
            }
        }
    }

    private void AccountPayload(byte[]? payload, int direction)
    {
        if (payload is null || payload.Length == 0)
        {
            return;
        }

        _payloadReferences.TryGetValue(payload, out var references);
        references += direction;
        if (references <= 0)
        {
            _payloadReferences.Remove(payload);
            _approximateBytes -= payload.Length;
        }
        else
        {
            _payloadReferences[payload] = references;
            // Only the first reference adds the length; later ones just raise the count.
            if (references == 1 && direction > 0)
            {
                _approximateBytes += payload.Length;
            }
        }
    }
}
