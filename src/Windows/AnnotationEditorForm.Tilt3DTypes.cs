/*
 * Holds the editor form's nested types for its 3D tilt panel and canvas: row descriptors that tie
 * panel controls to read and write delegates, mutable state for one gesture and one background
 * warm-up, a cache key record, and a native window that filters canvas mouse messages. The input
 * window offers each message in turn to two framing handlers, the light gizmo, a pose-animation
 * snap and 3D selection, and passes whatever is left unclaimed to default handling. A left press
 * it claims sets mouse capture and a flag, so the matching release or capture loss is handled by
 * the same path.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    private sealed partial record RedactionBatch
    {
        /// <summary>
        /// The property takes its starting value from the constructor parameter of the same name,
        /// and init still lets a with-expression replace it.
        /// </summary>
        public string Message { get; init; } = Message;
    }

    // One numeric row of the 3D panel.
    private sealed class Tilt3DRow(
        string label,
        string accessibleName,
        decimal minimum,
        decimal maximum,
        decimal value,
        decimal increment,
        int decimals,
        Func<Tilt3DSettings, double> read,
        Func<Tilt3DSettings, double, Tilt3DSettings> write,
        Func<decimal, string>? format = null,
        Func<string, decimal?>? parse = null)
    {
        public string LabelText => label;
        public string AccessibleName => accessibleName;
        public decimal Minimum => minimum;
        public decimal Maximum => maximum;
        public decimal Value => value;
        public decimal Increment => increment;
        public int Decimals => decimals;
        /// <summary>
        /// Read pulls this row's number out of the settings, and Write returns a new settings value
        /// with that number put back.
        /// </summary>
        public Func<Tilt3DSettings, double> Read => read;
        public Func<Tilt3DSettings, double, Tilt3DSettings> Write => write;
        public Func<decimal, string>? Format => format;
        public Func<string, decimal?>? Parse => parse;
        /// <summary>
        /// The three control properties start as null! and must be assigned after construction,
        /// before anything reads them.
        /// </summary>
        public Label Label { get; set; } = null!;
        public ModernNumberBox Number { get; set; } = null!;
        public ModernSlider Slider { get; set; } = null!;

        public bool ShadowRow { get; init; }
        public bool FitRow { get; init; }
        public bool FreeRow { get; init; }
    }

    private sealed class ObjectShadowRow(
        string label,
        string accessibleName,
        decimal maximum,
        decimal increment,
        Func<AnnotationObject, Tilt3DSettings, double> read,
        Func<AnnotationObject, double, AnnotationObject> write)
    {
        public string LabelText => label;
        public string AccessibleName => accessibleName;
        public decimal Maximum => maximum;
        public decimal Increment => increment;
        /// <summary>
        /// Read takes both the object and the panel settings, and Write returns a changed object
        /// rather than changing the one passed in.
        /// </summary>
        public Func<AnnotationObject, Tilt3DSettings, double> Read => read;
        public Func<AnnotationObject, double, AnnotationObject> Write => write;
        public Label Label { get; set; } = null!;
        public ModernNumberBox Number { get; set; } = null!;
        public ModernSlider Slider { get; set; } = null!;
    }

    // One in-flight 3D gesture.
    private sealed class T3GestureScene
    {
        public Guid Id;
        public required AnnotationObject Start;
        public required Tilt3DLayeredFrame Original;
        public Tilt3DCacheKey OriginalKey;
        public required EditableProjectDocument LayoutDocument;
        public required ExportRecipe Recipe;
        public Tilt3DLayeredFrame? Base;
        public int InsertIndex;
        public Tilt3DSprite? Sprite0;
        public Tilt3DSprite? Sprite;
        public AnnotationObject? Shown;
        public AnnotationObject? Latest;
        // Serial raster: the pointer outruns a raster, so rather than one
        // in-flight task and a queue of stale poses the newest pose parks
        // here and one worker drains it.
        public AnnotationObject? RasterPending;
        /// <summary>
        /// Set while the single worker runs, so a new pose only replaces RasterPending and does not
        /// start a second worker.
        /// </summary>
        public bool RasterRunning;
        public bool Ready;
        public bool Committed;
    }

    // One warm-up off the interactive path: the Base frame and sprite a
    // gesture would otherwise pay for at mouse-down.
    private sealed class T3Prewarm
    {
        public required EditableProjectDocument Document;
        public required Guid Id;
        public required Tilt3DLayeredFrame Frame;
        public required ExportRecipe Recipe;
        public Tilt3DLayeredFrame? Base;
        public Tilt3DSprite? Sprite;
        public int InsertIndex;
        public bool Finished;
        /// <summary>
        /// The gesture scene linked to this warm-up; it is reached only through this field.
        /// </summary>
        public T3GestureScene? Waiter;
    }

    /// <summary>
    /// Record equality compares each member with its own Equals, so Objects matches only the same
    /// list instance unless the list's runtime type overrides Equals.
    /// </summary>
    private sealed record Tilt3DCacheKey(
        AcquiredFrame Original,
        IReadOnlyList<AnnotationObject> Objects,
        ImagePixelRect Crop,
        CanvasVisualStyle Style,
        ExportRecipe Recipe);

    // Routes the canvas's mouse messages to framing, the light gizmo and
    // the 3D selection before the default handling.
    private sealed class Tilt3DInputWindow(AnnotationEditorForm owner) : NativeWindow
    {
        private bool _consumedClick;

        protected override void WndProc(ref Message m)
        {
            // Framing drags and the light gizmo claim the message first.
            if (owner.HandleTilt3DFramingMessage(ref m)) return;
            if (owner.HandleDeviceFramingMessage(ref m)) return;
            // The light gizmo is checked only after both framing handlers decline, and before the
            // animation snap and selection.
            if (HandleLightGizmo(ref m)) return;

            // A click during the pose animation snaps it to its target
            // before the click is routed on.
            if (m.Msg == WmLButtonDown && owner._tilt3DAnimating && !owner.Tilt3DViewActive)
            {
                owner._tilt3DAnimation?.Cancel();
                owner._tilt3DAnimating = false;
                // The display pose jumps to the target pose, so the selection test that follows
                // sees the pose the animation was heading to.
                owner._tilt3DDisplayPose = owner.ResolveTilt3DTargetPose();
                owner._canvas.Invalidate();
            }

            // The low and high words of lParam are cast to short to keep their sign: lParam
            // 0x0014FFF6 gives x = -10 and y = 20.
            if (m.Msg == WmLButtonDown
                && owner.BeginTilt3DSelection(
                    new Point((short)m.LParam, (short)(m.LParam >> 16))))
            {
                _consumedClick = true;
                // Capture keeps the release coming to the canvas when the pointer leaves it, and
                // the flag marks that release as ours.
                owner._canvas.Capture = true;
                // A zero Result marks the message as handled, and returning skips base.WndProc.
                m.Result = 0;
                return;
            }
            if (m.Msg == WmLButtonUp && _consumedClick)
            {
                _consumedClick = false;
                owner._tilt3DPointerFlat = false;
                owner._canvas.Capture = false;
                owner._canvas.Invalidate();
                m.Result = 0;
                return;
            }
            // Losing capture only clears the claim and redraws. The message still goes on to
            // base.WndProc.
            if (m.Msg == WmCaptureChanged && _consumedClick)
            {
                _consumedClick = false;
                owner._tilt3DPointerFlat = false;
                owner._canvas.Invalidate();
            }

            base.WndProc(ref m);
        }

        // The light gizmo's hit-test and move claims, ahead of the
        // selected-object routing so a press at the bulb position can
        // never start an object move.
        private bool HandleLightGizmo(ref Message m)
        {
            long lp = m.LParam;
            // The local function decodes the saved lParam with the same signed low-word and
            // high-word split used in WndProc.
            Point Client() => new((short)lp, (short)(lp >> 16));
            switch (m.Msg)
            {
                case 0x0201: // WM_LBUTTONDOWN
                    if (owner.TryBeginLightGizmo(Client()))
                    {
                        owner._canvas.Capture = true;
                        m.Result = 0;
                        return true;
                    }
                    break;
                case 0x0200: // WM_MOUSEMOVE
                    if (owner.LightGizmoDragging)
                    {
                        // Shift is passed on while dragging.
                        owner.UpdateLightGizmo(
                            Client(), (ModifierKeys & Keys.Shift) != 0);
                        m.Result = 0;
                        return true;
                    }
                    owner.UpdateLightGizmoHover(Client());
                    break;
                case 0x0202: // WM_LBUTTONUP
                    if (owner.LightGizmoDragging)
                    {
                        owner._canvas.Capture = false;
                        owner.EndLightGizmo();
                        m.Result = 0;
                        return true;
                    }
                    break;
                // Losing capture mid-drag ends the drag, but the method returns false, so
                // WndProc's own capture-changed check still runs.
                case 0x0215 when owner.LightGizmoDragging: // WM_CAPTURECHANGED
                    owner.EndLightGizmo();
                    break;
                case 0x020A: // WM_MOUSEWHEEL
                    // The OS hands wheel messages screen-space lParams.
                    Point screen = Client();
                    Point box = owner._canvas.PointToClient(screen);
                    // The wheel delta is the signed high word of wParam, for example -120 for one
                    // notch toward the user.
                    short delta = (short)((long)m.WParam >> 16);
                    if (!owner.TryWheelLightGizmo(box, delta)) break;
                    m.Result = 0;
                    return true;
                case 0x0020: // WM_SETCURSOR
                    // Cursor handling is taken over only while a gizmo part is hovered or a drag
                    // is running; otherwise the default cursor stays.
                    if (owner._lightGizmoHover != LightGizmoPart.None
                        || owner.LightGizmoDragging)
                    {
                        // Orbit, whether hovered or being dragged, shows the four-way cursor, and
                        // every other gizmo part shows the hand.
                        Cursor.Current = owner._lightGizmoHover == LightGizmoPart.Orbit
                            || owner._lightGizmoDrag == LightGizmoPart.Orbit
                            ? Cursors.SizeAll : Cursors.Hand;
                        // Returning TRUE from WM_SETCURSOR stops default processing, which would
                        // otherwise reset the cursor just chosen.
                        m.Result = 1;
                        return true;
                    }
                    break;
            }
            return false;
        }
    }
}
