using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed partial class RecordingCinematicGpuAccumulator
{
    private unsafe partial struct CameraBlendConstants
    {
        /// <summary>
        /// One row per sample: the dense shader slots of its previous and current source frames
        /// (-1 when unused) with their weights, and its camera transform (scale, centre x, centre
        /// y in source pixels).
        /// </summary>
        public static CameraBlendConstants Create(
            int width,
            int height,
            int frameCount,
            IReadOnlyList<RecordingCinematicSamplePlanItem> samplePlan,
            ReadOnlySpan<int> sourceSlots)
        {
            var constants = new CameraBlendConstants
            {
                Width = checked((uint)width),
                Height = checked((uint)height),
                FrameCount = checked((uint)frameCount),
                SampleCount = checked((uint)Math.Min(samplePlan.Count, MaximumSamples)),
            };
            for (var index = 0; index < constants.SampleCount; index++)
            {
                var sample = samplePlan[index];
                var row = index * 4;
                constants._sourceWeights[row] = sourceSlots[sample.PreviousSourceIndex];
                constants._sourceWeights[row + 1] = sourceSlots[sample.CurrentSourceIndex];
                constants._sourceWeights[row + 2] = sample.PreviousWeight;
                constants._sourceWeights[row + 3] = sample.CurrentWeight;
                constants._transforms[row] = (float)sample.Transform.Scale;
                constants._transforms[row + 1] = (float)sample.Transform.CenterX;
                constants._transforms[row + 2] = (float)sample.Transform.CenterY;
                constants._transforms[row + 3] = 0f;
            }

            return constants;
        }
    }
}
