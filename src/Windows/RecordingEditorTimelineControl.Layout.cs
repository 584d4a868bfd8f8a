/*
 * Holds the timeline control's layout geometry and a font helper. TimelineLayout bundles the
 * rectangles for the header column, ruler, track area, scroll viewport and each row's header and
 * content areas, plus the effect rows and the maximum vertical scroll. ScaledFont owns a base font
 * and caches a single scaled copy.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorTimelineControl
{
    private readonly record struct TimelineLayout(
        RectangleF HeaderColumnBounds,
        RectangleF RulerBounds,
        RectangleF TrackBounds,
        RectangleF RowsViewport,
        RectangleF TransitionHeaderBounds,
        RectangleF TransitionBounds,
        RectangleF VideoHeaderBounds,
        RectangleF VideoBounds,
        RectangleF AudioHeaderBounds,
        RectangleF AudioBounds,
        RectangleF WebcamHeaderBounds,
        RectangleF WebcamBounds,
        RectangleF IntroHeaderBounds,
        RectangleF IntroBounds,
        RectangleF CaptionHeaderBounds,
        RectangleF CaptionBounds,
        RectangleF ZoomHeaderBounds,
        RectangleF ZoomBounds,
        RectangleF ShortcutHeaderBounds,
        RectangleF ShortcutBounds,
        IReadOnlyList<EffectRowLayout> EffectRows,
        int MaximumVerticalScroll);

    private sealed class ScaledFont : IDisposable
    {
        private Font _base;
        private Font? _scaled;
        private float _scale;

        public ScaledFont(Font baseFont) => _base = baseFont;

        public Font At(float scale)
        {
            // A scale within 0.001 of 1 returns the base font itself, so callers must never
            // dispose what At returns.
            if (Math.Abs(scale - 1f) < 0.001f)
                return _base;
            if (_scaled is null || Math.Abs(_scale - scale) > 0.001f)
            {
                // Only one scaled font is cached. For example, At(1.5) followed by At(2) disposes
                // the 1.5 font, so a font returned earlier is invalid after the scale changes.
                _scaled?.Dispose();
                _scaled = new Font(_base.FontFamily, _base.Size * scale, _base.Style, _base.Unit);
                _scale = scale;
            }
            return _scaled;
        }

        public void Dispose()
        {
            _scaled?.Dispose();
            // The base font passed to the constructor is disposed here too, so ScaledFont takes
            // ownership of it.
            _base.Dispose();
        }
    }
}
