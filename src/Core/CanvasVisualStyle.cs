using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// Immutable canvas-level visual appearance operations. Values are stored in full image pixels so
/// every export target receives the same result independently of its destination bitmap scale.
/// </summary>
internal sealed record CanvasVisualStyle(
    double FeatherRadius = 0.0,
    double CornerRadius = 0.0,
    double InsetPixels = 0.0,
    double ExpansionPixels = 0.0,
    uint? BackgroundBgra = null,
    string? BackgroundImageAssetEntryName = null,
    CanvasBackgroundImageScaleMode BackgroundImageScaleMode = CanvasBackgroundImageScaleMode.Fill,
    CanvasBackgroundImageAlignment BackgroundImageAlignment = CanvasBackgroundImageAlignment.Center,
    double AspectRatio = 0.0,
    bool Shadow = false,
    byte ShadowAlpha = 96,
    double ShadowBlur = 24.0,
    double ShadowOffsetX = 0.0,
    double ShadowOffsetY = 10.0,
    int RotationQuarterTurns = 0,
    bool FlipHorizontal = false,
    bool FlipVertical = false,
    int PasteExpandLeft = 0,
    int PasteExpandTop = 0,
    int PasteExpandRight = 0,
    int PasteExpandBottom = 0)
{
    /// <summary>Largest supported paste-expansion per side. Keeps every export target allocatable.</summary>
    public const int MaximumPasteExpansion = 8192;

    /// <summary>
    /// Pseudo-3D tilt of the card. Normalize forces this to Off whenever Device is enabled.
    /// </summary>
    public Tilt3DSettings Tilt3D { get; init; } = Tilt3DSettings.Off;

    /// <summary>Device mockup bezel applied to the finished card image. Mutually exclusive with Tilt3D.</summary>
    public DeviceFrameSettings Device { get; init; } = DeviceFrameSettings.Off;

    /// <summary>Moving light/reflection/parallax overlay. Post-process on a small master; export-independent.</summary>
    public SceneLighting Lighting { get; init; } = SceneLighting.Off;

    /// <summary>Session-only (not persisted): turns the card's lighting off without changing Lighting.</summary>
    [JsonIgnore]
    public bool CardLightingSuppressed { get; init; }

    /// <summary>Lighting actually lit on the card (editor fallback; Browser hover path overrides this).</summary>
    [JsonIgnore]
    public bool CardLit => Lighting.Enabled && !CardLightingSuppressed;

    /// <summary>Selected built-in image background (catalog isn't on Core). The app composites the painted image at render when set.</summary>
    public string? BackgroundBuiltInId { get; init; }

    /// <summary>Selected downloaded image background as encoded PNG bytes. The app codes in Core must not decode/render images.
    /// Non-persisted: survives undo/redo (clone-memo + control flags), never serialized. Carried through
    /// CompositionGraph for share-to-file.</summary>
    [JsonIgnore]
    public byte[]? BackgroundImagePng { get; init; } = Array.Empty<byte>();

    /// <summary>True when any source edge is grown into transparency (brush paste expansion). Part of a "usable" check: a canvas made transparent by edge work alone has no background/pattern/padding yet, but is a finished selection.</summary>
    [JsonIgnore]
    public bool HasPasteExpansion => PasteExpandLeft > 0 || PasteExpandTop > 0 || PasteExpandRight > 0 || PasteExpandBottom > 0;

    /// <summary>
    /// Grows the crop outward on every side by the uniform expansion plus that side's paste
    /// expansion. Left and Top move down and Right and Bottom move up, so the result always
    /// contains the crop.
    /// </summary>
    public ImagePixelRect ExpandCanvas(ImagePixelRect crop)
    {
        // Working from the normalized copy keeps out-of-range or negative fields from shrinking
        // the crop; for example, ExpansionPixels -5 becomes 0.
        var style = Normalize();
        // Expansion is rounded once and applied to all four sides, so 2.5 rounds to 2 (banker's
        // rounding) and a 100x100 crop becomes 104x104 before paste expansion is added.
        var expansion = Math.Max(0, (int)Math.Round(style.ExpansionPixels));
        checked
        {
            // checked turns an int overflow in any edge into an OverflowException instead of a
            // wrapped rectangle; each side can add up to 4096 expansion plus 8192 paste expansion,
            // so crops near the int limits throw.
            return new ImagePixelRect(
                crop.Left - expansion - style.PasteExpandLeft,
                crop.Top - expansion - style.PasteExpandTop,
                crop.Right + expansion + style.PasteExpandRight,
                crop.Bottom + expansion + style.PasteExpandBottom);
        }
    }

    /// <summary>
    /// Returns a copy with every field pulled into its supported range. Calling it again changes
    /// nothing, so it can be applied to any stored or deserialized style.
    /// </summary>
    public CanvasVisualStyle Normalize()
    {
        // Device, Tilt3D and Lighting are init properties and may be null after deserialization,
        // so each one falls back to Off before it is normalized.
        var normalizedDevice = (Device ?? DeviceFrameSettings.Off).Normalize();
        return this with
        {
            Device = normalizedDevice,
            // The bezel owns the image's projection; a pseudo-3D tilt would deform the bezel with it.
            Tilt3D = normalizedDevice.Enabled ? Tilt3DSettings.Off : (Tilt3D ?? Tilt3DSettings.Off).Normalize(),
            Lighting = (Lighting ?? SceneLighting.Off).Normalize(),
            BackgroundBuiltInId = BackgroundBuiltInId is { Length: > 0 and <= 64 } ? BackgroundBuiltInId : null,
            FeatherRadius = Math.Clamp(FeatherRadius, 0.0, 256.0),
            CornerRadius = Math.Clamp(CornerRadius, 0.0, 1024.0),
            InsetPixels = Math.Clamp(InsetPixels, 0.0, 1024.0),
            ExpansionPixels = Math.Clamp(ExpansionPixels, 0.0, 4096.0),
            BackgroundImageScaleMode = Enum.IsDefined(BackgroundImageScaleMode) ? BackgroundImageScaleMode : CanvasBackgroundImageScaleMode.Fill,
            BackgroundImageAlignment = Enum.IsDefined(BackgroundImageAlignment) ? BackgroundImageAlignment : CanvasBackgroundImageAlignment.Center,
            AspectRatio = AspectRatio <= 0.0 ? 0.0 : Math.Clamp(AspectRatio, 0.25, 4.0),
            ShadowBlur = Math.Clamp(ShadowBlur, 0.0, 256.0),
            ShadowOffsetX = Math.Clamp(ShadowOffsetX, -512.0, 512.0),
            ShadowOffsetY = Math.Clamp(ShadowOffsetY, -512.0, 512.0),
            RotationQuarterTurns = ((RotationQuarterTurns % 4) + 4) % 4,
            PasteExpandLeft = Math.Clamp(PasteExpandLeft, 0, MaximumPasteExpansion),
            PasteExpandTop = Math.Clamp(PasteExpandTop, 0, MaximumPasteExpansion),
            PasteExpandRight = Math.Clamp(PasteExpandRight, 0, MaximumPasteExpansion),
            PasteExpandBottom = Math.Clamp(PasteExpandBottom, 0, MaximumPasteExpansion),
        };
    }

    /// <summary>
    /// Shared instance with every parameter at its declared default; records are immutable, so
    /// sharing it is fine.
    /// </summary>
    public static CanvasVisualStyle Default { get; } = new();
}
