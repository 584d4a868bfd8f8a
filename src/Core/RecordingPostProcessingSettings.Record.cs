/*
 * Holds the immutable filter settings for a recording's post-processing pass, with defaults for
 * grain size, seed, radii, highlight threshold and LUT strength. IsIdentity is kept out of JSON
 * and reports when the settings leave frames unchanged. Validate throws InvalidDataException on an
 * undefined grain profile, an out-of-range integer or a bad LUT name, and hands any LUT cube text
 * to RecordingCubeLut.Parse.
 */
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

internal sealed record RecordingPostProcessingSettings
{
    public bool Bypass { get; init; }
    public int GrainAmount { get; init; }
    public int GrainSize { get; init; } = 100;
    public RecordingGrainProfile GrainProfile { get; init; }
    public int Seed { get; init; } = 16_016;
    public int HalationAmount { get; init; }
    public int HalationRadius { get; init; } = 12;
    public int BloomAmount { get; init; }
    public int BloomRadius { get; init; } = 32;
    public int HighlightThreshold { get; init; } = 65;
    public int LutAmount { get; init; } = 100;
    public string LutName { get; init; } = string.Empty;
    public string? LutCube { get; init; }

    /// <summary>
    /// True when bypassed, or when all three effect amounts are zero and no cube is set or
    /// LutAmount is zero; radii, size and threshold are ignored here.
    /// </summary>
    [JsonIgnore]
    public bool IsIdentity =>
        Bypass
        || (GrainAmount == 0
            && HalationAmount == 0
            && BloomAmount == 0
            && (LutCube is null || LutAmount == 0));

    public void Validate()
    {
        if (!Enum.IsDefined(GrainProfile))
        {
            throw new InvalidDataException("This recording grain profile is unsupported.");
        }

        CheckRange(GrainAmount, 0, 100);
        CheckRange(GrainSize, 50, 250);
        CheckRange(HalationAmount, 0, 100);
        CheckRange(HalationRadius, 2, 40);
        CheckRange(BloomAmount, 0, 100);
        CheckRange(BloomRadius, 4, 80);
        CheckRange(HighlightThreshold, 10, 95);
        CheckRange(LutAmount, 0, 100);
        // An empty name, the default, passes; only null or more than 160 characters fails.
        if (LutName is null || LutName.Length > 160)
        {
            throw new InvalidDataException("The filter LUT name is invalid.");
        }

        if (LutCube is not null)
        {
            // Parsed only as a check; the result is discarded.
            _ = RecordingCubeLut.Parse(LutCube);
        }
    }

    /// <summary>
    /// Both bounds are inclusive: GrainSize 50 and 250 pass, 49 throws.
    /// </summary>
    private static void CheckRange(int value, int minimum, int maximum)
    {
        if (value < minimum || value > maximum)
        {
            throw new InvalidDataException("A recording filter value is outside its supported range.");
        }
    }

    public static RecordingPostProcessingSettings Default { get; } = new()
    {
        GrainProfile = RecordingGrainProfile.Fine16mmDensity
    };
}
