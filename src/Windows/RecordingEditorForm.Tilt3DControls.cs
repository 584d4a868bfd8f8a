/*
 * Describes one tilt-3D settings row: label, numeric range, step and decimals, plus delegates that
 * read a double from Tilt3DVideoSettings and return an updated settings value. Its controls and
 * host panel are assigned later, while its flags and reset value are init-only.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class RecordingEditorForm
{
    private sealed partial record Tilt3DVideoRow(
        string Label,
        decimal Minimum,
        decimal Maximum,
        decimal Increment,
        int Decimals,
        Func<Tilt3DVideoSettings, double> Read,
        Func<Tilt3DVideoSettings, double, Tilt3DVideoSettings> Write)
    {
        public ModernNumberBox? Number { get; set; }

        public ModernSlider? Slider { get; set; }

        public bool BasePose { get; init; }

        public double? ResetValue { get; init; }

        public bool ClassicShadow { get; init; }

        public Panel? Host { get; set; }
    }
}
