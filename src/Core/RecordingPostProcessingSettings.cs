/*
 * Defines three named film-grain presets and helpers that write one into post-processing settings,
 * restore the default grain values, or find which preset the settings currently equal. Each helper
 * returns a new record from a with-expression and leaves its input unchanged, and Match recognises
 * exactly what Apply writes.
 */
using System;
using System.Collections.Generic;

namespace GaldaVio.Core;

internal sealed record RecordingGrainPreset(string Name, int Amount, int Size);

internal static class RecordingGrainPresets
{
    public static IReadOnlyList<RecordingGrainPreset> All { get; } = Array.AsReadOnly(new[]
    {
        new RecordingGrainPreset("Subtle", 20, 90),
        new RecordingGrainPreset("Balanced", 40, 100),
        new RecordingGrainPreset("Strong", 70, 110),
    });

    /// <summary>
    /// Applying a preset also forces the Fine16mmDensity profile, which Match requires, and keeps
    /// the existing seed.
    /// </summary>
    public static RecordingPostProcessingSettings Apply(RecordingPostProcessingSettings settings, RecordingGrainPreset preset) =>
        settings with
        {
            GrainProfile = RecordingGrainProfile.Fine16mmDensity,
            GrainAmount = preset.Amount,
            GrainSize = preset.Size,
        };

    /// <summary>
    /// Unlike Apply, this also resets the seed to its default.
    /// </summary>
    public static RecordingPostProcessingSettings Reset(RecordingPostProcessingSettings settings) =>
        settings with
        {
            GrainProfile = RecordingPostProcessingSettings.Default.GrainProfile,
            GrainAmount = RecordingPostProcessingSettings.Default.GrainAmount,
            GrainSize = RecordingPostProcessingSettings.Default.GrainSize,
            Seed = RecordingPostProcessingSettings.Default.Seed,
        };

    /// <summary>
    /// Returns the preset's index in All, or -1 for another profile or a custom amount and size;
    /// for example, Amount 40 with Size 100 gives 1.
    /// </summary>
    public static int Match(RecordingPostProcessingSettings settings)
    {
        if (settings.GrainProfile != RecordingGrainProfile.Fine16mmDensity)
            return -1;

        for (var i = 0; i < All.Count; i++)
        {
            if (settings.GrainAmount == All[i].Amount && settings.GrainSize == All[i].Size)
                return i;
        }

        return -1;
    }
}
