/*
 * Exposes the timeline's editable items to accessibility clients and declares small value types
 * for painting and layout. The control-level object asks the owner to build the item list on each
 * child query and wraps each entry in an item object that keeps only its key. Each item property
 * looks that key up on the owner again. An item that no longer exists therefore reports empty
 * bounds, an empty name and the Unavailable state instead of stale data. Selection requests and
 * the default action go back through the owner's selection methods.
 */
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl : Control, IThemedControl
{
    private readonly partial record struct TimelinePaintColors(
        Color Text,
        Color MutedText,
        Color Border,
        Color VideoFill,
        Color VideoClipFill,
        Color VideoClipText,
        Color ZoomLaneFill,
        Color EffectLaneFill,
        Color ShortcutLaneFill,
        Color VideoLaneAccent,
        Color ZoomLaneAccent,
        Color EffectLaneAccent,
        Color ShortcutLaneAccent,
        Color ShortcutFill,
        Color ShortcutText,
        Color ZoomFill,
        Color HoverZoomFill,
        Color SelectedZoomFill,
        Color ZoomBorder,
        Color SelectedText,
        Color ManualKeyframe,
        Color AutomaticKeyframe,
        Color ZoomBlockFill,
        Color SelectedZoomBlockFill,
        Color SelectionRing,
        Color BlockTagFill,
        Color BlockTagText)
    {
        /// <summary>
        /// Accent has no color of its own and returns SelectedZoomFill, so changing that fill also
        /// changes the accent.
        /// </summary>
        public Color Accent => SelectedZoomFill;
    }

    private sealed class RecordingTimelineAccessibleObject(RecordingEditorTimelineControl owner) : ControlAccessibleObject(owner)
    {
        public override int GetChildCount()
        {
            // The list is built anew on every call, and GetChild builds it again. A count and a
            // later index only agree if the items have not changed in between.
            return owner.BuildAccessibleItems().Count;
        }

        public override AccessibleObject? GetChild(int index)
        {
            var items = owner.BuildAccessibleItems();
            if (index < 0 || index >= items.Count)
                return null;

            var item = items[index];
            // Only the key is captured. With three items, index 2 wraps items[2].Key, and the
            // wrapper's bounds, name and state are resolved later from that key.
            return new RecordingTimelineItemAccessibleObject(owner, item.Key);
        }

        public override AccessibleObject? GetSelected()
        {
            var item = owner.GetSelectedAccessibleItem();
            return item.HasValue ? new RecordingTimelineItemAccessibleObject(owner, item.Value.Key) : null;
        }

        public override AccessibleObject? GetFocused()
        {
            if (!owner.Focused)
                return null;

            // When the control has focus but nothing is selected, the timeline object itself is
            // reported as focused.
            return GetSelected() ?? this;
        }

        public override string? Value
        {
            get => RecordingEditorTimelineControl.FormatTime(owner._currentPosition100Nanoseconds) +
                " of " +
                RecordingEditorTimelineControl.FormatTime(owner._duration100Nanoseconds);
            // Assignments are ignored, so the value always reflects the current position and
            // duration.
            set { }
        }
    }

    private sealed class RecordingTimelineItemAccessibleObject(
        RecordingEditorTimelineControl Owner,
        TimelineAccessibleItemKey Key) : AccessibleObject
    {
        public override Rectangle Bounds =>
            Owner.TryGetAccessibleItem(Key, out var item)
                ? Owner.ResolveAccessibleItemBounds(item)
                : Rectangle.Empty;

        public override string DefaultAction => "Select";

        public override string Description =>
            Key.Kind == RecordingEditorSelectionKind.Transition
                ? "Editable transition. Select it to edit its properties and timing. For a clip transition, use Control+Up or Control+Down on the timeline to move it to the previous or next clip boundary."
                : "Editable timeline item. Select it to edit its properties and timing.";

        public override string Name =>
            Owner.TryGetAccessibleItem(Key, out var item)
                ? item.Name
                : string.Empty;

        public override AccessibleObject? Parent => Owner.AccessibilityObject;

        public override AccessibleRole Role => AccessibleRole.ListItem;

        public override AccessibleStates State
        {
            get
            {
                if (!Owner.TryGetAccessibleItem(Key, out var item))
                    return AccessibleStates.Unavailable;

                // A disabled owner adds Unavailable but keeps Focusable and Selectable. Focused is
                // added only when the item is selected and the owner holds focus.
                var states = AccessibleStates.Focusable | AccessibleStates.Selectable;
                if (!Owner.Enabled)
                    states |= AccessibleStates.Unavailable;
                if (Owner.IsAccessibleItemSelected(item))
                {
                    states |= AccessibleStates.Selected;
                    if (Owner.Focused)
                        states |= AccessibleStates.Focused;
                }
                if (!Owner.IsAccessibleItemVisible(item))
                    states |= AccessibleStates.Offscreen;

                return states;
            }
        }

        public override void DoDefaultAction()
        {
            if (Owner.Enabled && Owner.TryGetAccessibleItem(Key, out var item))
                Owner.SelectAccessibleItem(item, true);
        }

        public override void Select(AccessibleSelection flags)
        {
            if (!Owner.Enabled || !Owner.TryGetAccessibleItem(Key, out var item))
                return;

            // RemoveSelection wins over any other flags passed in the same call.
            if (flags.HasFlag(AccessibleSelection.RemoveSelection))
            {
                Owner.RemoveAccessibleItemSelection(item);
                return;
            }

            var takeFocus = flags.HasFlag(AccessibleSelection.TakeFocus);
            // Only TakeFocus passes true for focus, so TakeSelection or AddSelection alone select
            // without moving focus. Flags outside these three, such as ExtendSelection alone, do
            // nothing.
            if (flags.HasFlag(AccessibleSelection.TakeSelection) ||
                flags.HasFlag(AccessibleSelection.AddSelection) ||
                takeFocus)
            {
                Owner.SelectAccessibleItem(item, takeFocus);
            }
        }
    }

    private readonly record struct LayoutItem(LayoutLane Lane, long Start, long End, bool Selected = false);

    private readonly record struct LayoutGhost(LayoutLane Lane, RectangleF Bounds, bool Selected);

    internal readonly partial record struct LanePalette;
}
