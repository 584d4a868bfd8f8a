namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm : Form
{
    /// <summary>
    /// Owns two bitmaps made from the rendered regions; whoever holds it must call Dispose once,
    /// because disposing a copy disposes the same bitmaps.
    /// </summary>
    private readonly record struct FastMovePreviewAssets : IDisposable
    {
        public FastMovePreviewAssets(
            GaldaVio.Imaging.RenderedPreviewRegion clean,
            GaldaVio.Imaging.RenderedPreviewRegion overlay,
            GaldaVio.Core.CanvasVisualStyle style)
        {
            Clean = CreateOrientedPreviewRegion(clean, style, false);
            // If the overlay cannot be made, the clean bitmap made just above is released before
            // rethrowing, so a failed construction leaves nothing behind.
            try
            {
                Overlay = CreateOrientedPreviewRegion(overlay, style, true);
            }
            catch
            {
                Clean.Dispose();
                throw;
            }
        }

        public Bitmap Clean { get; }

        public Bitmap Overlay { get; }

        public void Dispose()
        {
            Clean.Dispose();
            Overlay.Dispose();
        }
    }

    private readonly record struct LightGizmoGeometry(
        PointF Centre,
        PointF Ground,
        PointF? Light,
        PointF Handle,
        PointF? Orbit,
        float Diagonal);

    /// <summary>
    /// One slider row of a Light panel section. It knows how to read its value out of a
    /// light and how to write one back, so the same row builder serves every section.
    /// </summary>
    private sealed class LightRow(
        string label,
        string accessibleName,
        decimal minimum,
        decimal maximum,
        decimal increment,
        int decimals,
        Func<GaldaVio.Core.SceneLighting, double> read,
        Func<GaldaVio.Core.SceneLighting, double, GaldaVio.Core.SceneLighting> write,
        Func<decimal, string> format = null,
        Func<string, decimal?> parse = null)
    {
        public string LabelText { get; } = label;

        public string AccessibleName { get; } = accessibleName;

        public decimal Minimum { get; } = minimum;

        public decimal Maximum { get; } = maximum;

        public decimal Increment { get; } = increment;

        public int Decimals { get; } = decimals;

        public Func<GaldaVio.Core.SceneLighting, double> Read { get; } = read;

        public Func<GaldaVio.Core.SceneLighting, double, GaldaVio.Core.SceneLighting> Write { get; } = write;

        public Func<decimal, string> Format { get; } = format;

        /// <summary>Reads typed text back to a number; null where the text is not one.</summary>
        public Func<string, decimal?> Parse { get; } = parse;

        public Label Label { get; set; }

        public ModernNumberBox Number { get; set; }

        public ModernSlider Slider { get; set; }

        /// <summary>
        /// Init-only, unlike the control slots above, which are filled in after the row is built.
        /// </summary>
        public bool MovesLight { get; init; }
    }
}
