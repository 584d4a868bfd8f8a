/*
 * Nested helper types for the recording editor form. CardLightLayerKey is an immutable value that
 * identifies a card light layer by backdrop, lighting, card geometry and pixel size, with
 * field-by-field equality and a matching hash so it can be compared or used in hashed collections.
 * PreviewPresentation carries the outcome of one preview render, and the row records pair
 * inspector controls with functions that read or write one setting. StudioPopoverDismissFilter
 * watches application-wide mouse-button presses and reports each one to the editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;
using System.Text;
using System.Windows.Forms;
using GaldaVio.Core;
using GaldaVio.Imaging;
using SkiaSharp;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm : ModernChromeForm
{
    private readonly partial struct CardLightLayerKey : IEquatable<CardLightLayerKey>
    {
        /// <summary>
        /// Each readonly field is set once from the constructor parameter of the same name, so a
        /// key never changes after creation and its hash stays stable.
        /// </summary>
        private readonly RecordingBackdrop? _backdrop = Backdrop;
        private readonly SceneLighting _lighting = Lighting;
        private readonly RecordingCardGeometry _geometry = Geometry;
        private readonly int _width = Width;
        private readonly int _height = Height;

        public RecordingBackdrop? Backdrop
        {
            get => _backdrop;
            init => _backdrop = value;
        }

        public SceneLighting Lighting
        {
            get => _lighting;
            init => _lighting = value;
        }

        public RecordingCardGeometry Geometry
        {
            get => _geometry;
            init => _geometry = value;
        }

        public int Width
        {
            get => _width;
            init => _width = value;
        }

        public int Height
        {
            get => _height;
            init => _height = value;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("CardLightLayerKey");
            builder.Append(" { ");
            // PrintMembers always returns true, so a space is always added before the closing
            // brace, giving text such as "CardLightLayerKey { …, Width = 1920, Height = 1080 }".
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Backdrop = ");
            builder.Append(Backdrop.ToString());
            builder.Append(", Lighting = ");
            builder.Append(Lighting);
            builder.Append(", Geometry = ");
            builder.Append(Geometry.ToString());
            builder.Append(", Width = ");
            builder.Append(Width.ToString());
            builder.Append(", Height = ");
            builder.Append(Height.ToString());
            return true;
        }

        public static bool operator !=(CardLightLayerKey left, CardLightLayerKey right) => !(left == right);

        /// <summary>
        /// Equality is defined once in Equals(CardLightLayerKey). This operator delegates to it,
        /// and != negates it, so the two operators cannot disagree.
        /// </summary>
        public static bool operator ==(CardLightLayerKey left, CardLightLayerKey right) => left.Equals(right);

        public override int GetHashCode()
        {
            // The hash starts from the backdrop's hash and folds in each later field by
            // multiplying the running value by -1521134295 and adding the next hash. With field
            // hashes 0, 0, 0, 1, 2 the result is -1521134293, while swapping width and height
            // gives 1252698707 after int wraparound, so field order matters.
            int hash = EqualityComparer<RecordingBackdrop?>.Default.GetHashCode(_backdrop);
            hash = hash * -1521134295 + EqualityComparer<SceneLighting>.Default.GetHashCode(_lighting);
            hash = hash * -1521134295 + EqualityComparer<RecordingCardGeometry>.Default.GetHashCode(_geometry);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_width);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_height);
            return hash;
        }

        /// <summary>
        /// Only another CardLightLayerKey can be equal, and a boxed one is unboxed before the typed
        /// comparison.
        /// </summary>
        public override bool Equals(object? obj) => obj is CardLightLayerKey other && Equals(other);

        /// <summary>
        /// All five fields must match. The default comparers treat two null backdrops as equal, and
        /// the first mismatch stops the comparison.
        /// </summary>
        public bool Equals(CardLightLayerKey other) =>
            EqualityComparer<RecordingBackdrop?>.Default.Equals(_backdrop, other._backdrop)
            && EqualityComparer<SceneLighting>.Default.Equals(_lighting, other._lighting)
            && EqualityComparer<RecordingCardGeometry>.Default.Equals(_geometry, other._geometry)
            && EqualityComparer<int>.Default.Equals(_width, other._width)
            && EqualityComparer<int>.Default.Equals(_height, other._height);

        /// <summary>
        /// Allows positional unpacking, as in var (backdrop, lighting, geometry, width, height) =
        /// key.
        /// </summary>
        public void Deconstruct(
            out RecordingBackdrop? backdrop,
            out SceneLighting lighting,
            out RecordingCardGeometry geometry,
            out int width,
            out int height)
        {
            backdrop = Backdrop;
            lighting = Lighting;
            geometry = Geometry;
            width = Width;
            height = Height;
        }
    }

    /// <summary>
    /// Records one preview outcome: a bitmap, a failure, or a cancelled flag, tagged with a
    /// generation number. The tilt, pixel frame and GPU scene are optional and default to null.
    /// </summary>
    private sealed record PreviewPresentation(
        int Generation,
        Bitmap? Bitmap,
        Exception? Failure,
        bool Cancelled,
        StudioPreviewTilt3D? Tilt3D = null,
        BgraFrame? Pixels = null,
        RecordingGpuScene? Scene = null);

    /// <summary>
    /// IsVisible decides from the intro scene whether these controls show, and Add places them into
    /// an inspector row layout.
    /// </summary>
    private sealed record IntroInspectorRow(
        Control[] Controls,
        Func<RecordingIntroScene, bool> IsVisible,
        Action<InspectorRowLayout> Add);

    /// <summary>
    /// Read pulls one double out of a SceneLighting, and Write returns a SceneLighting with that
    /// value replaced. The decimal settings give the row's range, step and shown precision.
    /// </summary>
    private sealed record VideoLightRow(
        string Label,
        decimal Minimum,
        decimal Maximum,
        decimal Increment,
        int Decimals,
        Func<SceneLighting, double> Read,
        Func<SceneLighting, double, SceneLighting> Write)
    {
        /// <summary>
        /// These control properties start as null despite their non-null type and must be assigned
        /// after construction, before the row is used.
        /// </summary>
        public ModernNumberBox Number { get; set; } = null!;
        public ModernSlider Slider { get; set; } = null!;
        public Panel Host { get; set; } = null!;
    }

    private sealed class StudioPopoverDismissFilter : IMessageFilter
    {
        private RecordingEditorForm _editor;
        public StudioPopoverDismissFilter(RecordingEditorForm editor)
        { _editor = editor; }
        /// <summary>
        /// Win32 button-down message ids for the left, right and middle buttons in the client area,
        /// plus left and right in the non-client area.
        /// </summary>
        private const int WmLButtonDown = 0x0201;
        private const int WmRButtonDown = 0x0204;
        private const int WmMButtonDown = 0x0207;
        private const int WmNcLButtonDown = 0x00A1;
        private const int WmNcRButtonDown = 0x00A4;

        public bool PreFilterMessage(ref Message message)
        {
            // Every matching press is forwarded with its target window handle. Returning false
            // lets the message continue to its window as usual.
            if (message.Msg is WmLButtonDown or WmRButtonDown or WmMButtonDown or WmNcLButtonDown or WmNcRButtonDown)
                _editor.OnStudioPopoverPointerDown(message.HWnd);
            return false;
        }
    }

    private sealed partial record SketchRow(
        string Label,
        decimal Minimum,
        decimal Maximum,
        decimal Increment,
        int Decimals,
        Func<SketchStyle, double> Read,
        Func<SketchStyle, double, SketchStyle> Write)
    {
        /// <summary>
        /// Same control set as VideoLightRow plus a caption label. All four properties are null
        /// until assigned.
        /// </summary>
        public ModernNumberBox Number { get; set; } = null!;
        public ModernSlider Slider { get; set; } = null!;
        public Panel Host { get; set; } = null!;
        public ModernTextLabel Caption { get; set; } = null!;
    }
}
