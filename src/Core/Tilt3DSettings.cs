namespace GaldaVio.Core;

/// <summary>
/// 3D tilt transform applied to the whole composed content
/// (<see cref="Tilt3DScope.Content"/>) or just the image, depending on
/// <see cref="Scope"/>. Settings are plain and JSON-serializable.
/// </summary>
/// <param name="Zoom">Zoom factor; only used in Free framing mode, 1 otherwise.</param>
/// <param name="FreeFraming">
/// Camera framing mode. <c>false</c> (default) bounds <see cref="OffsetX"/>/<see
/// cref="OffsetY"/> to ±0.5 and keeps <see cref="Zoom"/> at 1. <c>true</c> widens
/// the offsets to ±3 image-size fractions and makes <see cref="Zoom"/> live
/// within <see cref="MinZoom"/>–<see cref="MaxZoom"/>.
/// </param>
internal sealed record Tilt3DSettings(
    bool Enabled = false,
    double RotateXDegrees = 0.0,
    double RotateYDegrees = 0.0,
    double RotateZDegrees = 0.0,
    double PerspectiveFovDegrees = 35.0,
    double FitMargin = 0.08,
    double OffsetX = 0.0,
    double OffsetY = 0.0,
    double LayerDepthScale = 1.0,
    bool Shadow = true,
    double ShadowOpacity = 0.35,
    double ShadowSoftness = 0.5,
    double ShadowDistance = 0.5,
    double LightAngleDegrees = 90.0,
    Tilt3DScope Scope = Tilt3DScope.Content,
    Tilt3DPresetId Preset = Tilt3DPresetId.Off,
    double Zoom = 1.0,
    bool FreeFraming = false)
{
    /// <summary>
    /// True when the tilt renders as a no-op: disabled, or every rotation,
    /// offset and zoom control is at its identity value.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsIdentity => !Enabled || (RotateXDegrees == 0 && RotateYDegrees == 0 && RotateZDegrees == 0
        && OffsetX == 0 && OffsetY == 0 && Zoom == 1.0);

    /// <summary>The offset range: ±0.5 in Fit mode, ±3 in Free mode.</summary>
    private double OffsetLimit => FreeFraming ? MaxFreeOffset : MaxFitOffset;

    /// <summary>
    /// Normalizes to a valid shape. A disabled model normalizes to the neutral
    /// <see cref="Off"/>. An already-valid model passes through unchanged. An
    /// invalid one has each value clamped to its range; non-finite values take
    /// their defaults.
    /// </summary>
    public Tilt3DSettings Normalize()
    {
        // A disabled model comes back as Off, and any rotations, shadow or scope it held are
        // dropped.
        if (!Enabled) return Off;
        // Returning this unchanged keeps reference identity for a model that is already valid.
        // Clamping would give the same values anyway.
        if (IsValid) return this;
        return this with
        {
            RotateXDegrees = Clamp(RotateXDegrees, -60, 60, 0),
            RotateYDegrees = Clamp(RotateYDegrees, -60, 60, 0),
            RotateZDegrees = Clamp(RotateZDegrees, -90, 90, 0),
            PerspectiveFovDegrees = Clamp(PerspectiveFovDegrees, 0, 90, 35),
            FitMargin = Clamp(FitMargin, 0, 0.4, 0.08),
            OffsetX = Clamp(OffsetX, -OffsetLimit, OffsetLimit, 0),
            OffsetY = Clamp(OffsetY, -OffsetLimit, OffsetLimit, 0),
            Zoom = FreeFraming ? Clamp(Zoom, MinZoom, MaxZoom, 1) : 1,
            LayerDepthScale = Clamp(LayerDepthScale, 0, 3, 1),
            ShadowOpacity = Clamp(ShadowOpacity, 0, 1, 0.35),
            ShadowSoftness = Clamp(ShadowSoftness, 0, 1, 0.5),
            ShadowDistance = Clamp(ShadowDistance, 0, 1, 0.5),
            LightAngleDegrees = double.IsFinite(LightAngleDegrees) ? ((LightAngleDegrees % 360) + 360) % 360 : 90,
            Scope = System.Enum.IsDefined(Scope) ? Scope : Tilt3DScope.Content,
            Preset = System.Enum.IsDefined(Preset) ? Preset : Tilt3DPresetId.Custom,
        };
    }

    /// <summary>
    /// A finite value is clamped into [min, max]. NaN and ±Infinity take the fallback, because
    /// Math.Clamp would let NaN through.
    /// </summary>
    internal static double Clamp(double value, double min, double max, double fallback)
        => double.IsFinite(value) ? System.Math.Clamp(value, min, max) : fallback;

    /// <summary>
    /// True when both enums are defined and every value is finite and within
    /// its range.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsValid =>
    System.Enum.IsDefined(Scope) && System.Enum.IsDefined(Preset)
    && InRange(RotateXDegrees, -60, 60) && InRange(RotateYDegrees, -60, 60)
    && InRange(RotateZDegrees, -90, 90) && InRange(PerspectiveFovDegrees, 0, 90)
    && InRange(FitMargin, 0, 0.4) && InRange(OffsetX, -OffsetLimit, OffsetLimit) && InRange(OffsetY, -OffsetLimit, OffsetLimit)
    && (FreeFraming ? InRange(Zoom, MinZoom, MaxZoom) : Zoom == 1.0)
    && InRange(LayerDepthScale, 0, 3) && InRange(ShadowOpacity, 0, 1)
    && InRange(ShadowSoftness, 0, 1) && InRange(ShadowDistance, 0, 1)
    && InRange(LightAngleDegrees, 0, 360) && LightAngleDegrees < 360;

    /// <summary>
    /// The IsFinite check is required here, since NaN compares false against both bounds and
    /// infinities could pass one-sided checks.
    /// </summary>
    private static bool InRange(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;

    /// <summary>Zoom bounds in Free framing mode.</summary>
    public const double MinZoom = 0.25, MaxZoom = 4.0;

    /// <summary>Fit-mode offset bound (±0.5 image fraction).</summary>
    public const double MaxFitOffset = 0.5;

    /// <summary>Free-mode offset bound (±3 image-size fraction).</summary>
    public const double MaxFreeOffset = 3.0;

    /// <summary>
    /// The disabled default: no transform, neutral preset, content scope.
    /// </summary>
    public static Tilt3DSettings Off { get; }
        = new(Enabled: false, PerspectiveFovDegrees: 35, FitMargin: 0.08,
            LayerDepthScale: 1.0, Shadow: true, ShadowOpacity: 0.35,
            ShadowSoftness: 0.5, ShadowDistance: 0.5, LightAngleDegrees: 90);
}

internal static class Tilt3DPresets
{
    /// <summary>
    /// The order of this list is the order presets are listed. The labels are display text, not
    /// identifiers.
    /// </summary>
    public static IReadOnlyList<(Tilt3DPresetId Id, string Label)> All { get; } =
    [
        (Tilt3DPresetId.Off, "Off"),
        (Tilt3DPresetId.Subtle, "Subtle"),
        (Tilt3DPresetId.Hero, "Hero"),
        (Tilt3DPresetId.IsometricLeft, "Isometric L"),
        (Tilt3DPresetId.IsometricRight, "Isometric R"),
        (Tilt3DPresetId.TiltUp, "Tilt up"),
        (Tilt3DPresetId.SideLeft, "Side L"),
        (Tilt3DPresetId.SideRight, "Side R"),
        (Tilt3DPresetId.LowAngle, "Low angle"),
        (Tilt3DPresetId.Dramatic, "Dramatic"),
        (Tilt3DPresetId.Float, "Float"),
    ];

    /// <summary>
    /// The pose for <paramref name="id"/>, preserving the caller's shadow/scope
    /// local value. A preset never erases those.
    /// </summary>
    public static Tilt3DSettings Create(Tilt3DPresetId id,
        Tilt3DSettings? keepShadowFrom = null)
    {
        // The pose fields not named here keep the record's defaults, so the preset resets offsets,
        // zoom, framing, depth and margin. Rotation values all sit inside the ranges that
        // Normalize allows.
        var pose = id switch
        {
            Tilt3DPresetId.Subtle => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: 8, RotateYDegrees: -12, PerspectiveFovDegrees: 30),
            Tilt3DPresetId.Hero => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: 18, RotateYDegrees: -24, RotateZDegrees: 4,
                PerspectiveFovDegrees: 40),
            Tilt3DPresetId.IsometricLeft => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: 52, RotateYDegrees: 0, RotateZDegrees: -38,
                PerspectiveFovDegrees: 0),
            Tilt3DPresetId.IsometricRight => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: 52, RotateYDegrees: 0, RotateZDegrees: 38,
                PerspectiveFovDegrees: 0),
            Tilt3DPresetId.TiltUp => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: 28, RotateYDegrees: 0, RotateZDegrees: 0),
            Tilt3DPresetId.SideLeft => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: 6, RotateYDegrees: 34, RotateZDegrees: 0,
                PerspectiveFovDegrees: 40),
            Tilt3DPresetId.SideRight => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: 6, RotateYDegrees: -34, RotateZDegrees: 0,
                PerspectiveFovDegrees: 40),
            Tilt3DPresetId.LowAngle => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: -22, RotateYDegrees: -10, PerspectiveFovDegrees: 45),
            Tilt3DPresetId.Dramatic => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: 24, RotateYDegrees: -32, RotateZDegrees: -6,
                PerspectiveFovDegrees: 55),
            Tilt3DPresetId.Float => new Tilt3DSettings(Enabled: true,
                RotateXDegrees: 12, RotateYDegrees: 8, RotateZDegrees: -3,
                PerspectiveFovDegrees: 25),
            _ => Tilt3DSettings.Off,
        };
        // Every id the switch doesn't name, including Off, yields the disabled Off settings, which
        // are returned untouched. The caller's shadow and scope are only carried over onto an
        // enabled pose.
        if (!pose.Enabled) return pose;
        var result = keepShadowFrom is null
            ? pose
            : pose with
            {
                Shadow = keepShadowFrom.Shadow,
                ShadowOpacity = keepShadowFrom.ShadowOpacity,
                ShadowSoftness = keepShadowFrom.ShadowSoftness,
                ShadowDistance = keepShadowFrom.ShadowDistance,
                LightAngleDegrees = keepShadowFrom.LightAngleDegrees,
                Scope = keepShadowFrom.Scope,
            };
        // Stamping the id last keeps Preset equal to the requested id even when shadow and scope
        // come from the caller. A disabled pose returns earlier, so it keeps Off's own preset.
        return result with { Preset = id };
    }
}
