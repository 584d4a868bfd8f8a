using System.Text.Json.Serialization;
namespace GaldaVio.Core;

/// <summary>
/// What the recorder wears this take, and how: the device frame drawn around
/// the recording, its backdrop and its window bar.
/// <para>
/// The device, the angle and the colour are three independent library ids.
/// </para>
/// </summary>
/// <param name="Enabled">Off is the default: the recorder frames only on request.</param>
/// <param name="DeviceId">A <see cref="DeviceCatalog"/> id.</param>
/// <param name="AngleId">A <see cref="DeviceCatalog"/> angle id.</param>
/// <param name="ColourId">One of the picked device's colours; an invalid id falls back to <c>graphite</c>.</param>
/// <param name="Glare">How much of the reflection the lighting adds, 0‥1.</param>
/// <param name="Margin">
/// The backdrop's own edge, as a fraction of its width — the gap between the display
/// and the edge of the picture. 0‥<c>0.3</c>; <see cref="Normalize"/> brings other
/// values into range, with <see cref="DefaultMargin"/> as its fallback.
/// </param>
/// <param name="FillScreen">
/// Whether the footage bleeds to the display's very corners or keeps them rounded.
/// The default is <see langword="false"/>.
/// </param>
/// <param name="FreeFraming">
/// Whether the footage may be re-aimed inside the display through <see cref="Zoom"/>,
/// <see cref="OffsetX"/> and <see cref="OffsetY"/>. It is <see langword="false"/> by default;
/// when it is off, <see cref="IsValid"/> holds only for a zoom of 1 and zero offsets.
/// </param>
/// <param name="Zoom">The footage's zoom on the display, 0.3‥3, <c>1</c> being exactly what fits.</param>
/// <param name="OffsetX">Horizontal pan, fractions of the footage size, −2‥2.</param>
/// <param name="OffsetY">Vertical pan, fractions of the footage size, −2‥2.</param>
/// <param name="Notch">Whether the device's notch is shown; true by default.</param>
/// <param name="Backdrop">A backdrop id — the dressing behind the device.</param>
/// <param name="BackdropBgra">
/// The backdrop colour as BgraColor packs it —
/// <c>(a&lt;&lt;24)|(r&lt;&lt;16)|(g&lt;&lt;8)|b</c>.
/// </param>
/// <param name="FrameCorners">
/// The display's corner size, 0‥<see cref="MaxFrameCorners"/>.
/// </param>
internal sealed record DeviceFrameSettings(
    bool Enabled = false,
    string DeviceId = DeviceFrameSettings.DefaultDevice,
    string AngleId = DeviceFrameSettings.DefaultAngle,
    string ColourId = DeviceFrameSettings.DefaultColour,
    double Glare = DeviceFrameSettings.DefaultGlare,
    double Margin = DeviceFrameSettings.DefaultMargin,
    bool FillScreen = false,
    bool FreeFraming = false,
    double Zoom = 1.0,
    double OffsetX = 0.0,
    double OffsetY = 0.0,
    bool Notch = true,
    string Backdrop = "canvas",
    uint BackdropBgra = 0xFFE6ECF4,
    double FrameCorners = 0.0,
    DeviceZoomStyle Zooms = DeviceZoomStyle.FlyIn,
    // Window chrome: the bar drawn with the device.
    string Address = "",
    string TabTitle = "",
    DeviceWindowButtons Buttons = DeviceWindowButtons.Left,
    bool StartOnScreen = false,
    bool EndOnScreen = false)
{
    public const string DefaultDevice = "laptop-16";
    public const string DefaultAngle = "hero";
    public const string DefaultColour = "graphite";
    public const double DefaultGlare = 0.6;

    /// <summary>
    /// The backdrop's own edge: the gap between the display and the edge of the picture.
    /// </summary>
    public const double DefaultMargin = 0.06;

    /// <summary>The largest margin; larger is clamped.</summary>
    public const double MaxMargin = 0.30;

    /// <summary>
    /// The free-framing zoom range.
    /// </summary>
    public const double MinZoom = 0.3;
    public const double MaxZoom = 3.0;

    /// <summary>The largest pan in either direction, in fractions of the footage size.</summary>
    public const double MaxOffset = 2.0;

    /// <summary>
    /// The ceiling of <see cref="FrameCorners"/>.
    /// </summary>
    public const double MaxFrameCorners = 1024.0;

    public const int MaxAddressLength = 300;
    public const int MaxTabTitleLength = 120;

    /// <summary>
    /// All defaults, so Enabled is false.
    /// </summary>
    public static DeviceFrameSettings Off { get; } = new();

    /// <summary>
    /// Returns this instance untouched when IsValid holds, so only invalid settings are rebuilt. On
    /// rebuild, each bad id falls back to its default, each number goes through Clamp with its
    /// range and default, and undefined enum values fall back to FlyIn and Left. With FreeFraming
    /// off, zoom and pan are forced to 1 and 0 whatever they held, matching the rule IsValid
    /// checks.
    /// </summary>
    public DeviceFrameSettings Normalize() => !IsValid ? this with
    {
        DeviceId = NormalizeId(DeviceId, DefaultDevice),
        AngleId = NormalizeId(AngleId, DefaultAngle),
        ColourId = NormalizeId(ColourId, DefaultColour),
        Backdrop = NormalizeId(Backdrop, "canvas"),
        Glare = Tilt3DSettings.Clamp(Glare, 0.0, 1.0, DefaultGlare),
        Margin = Tilt3DSettings.Clamp(Margin, 0.0, MaxMargin, DefaultMargin),
        FrameCorners = Tilt3DSettings.Clamp(FrameCorners, 0.0, MaxFrameCorners, 0.0),
        Zooms = Enum.IsDefined(Zooms) ? Zooms : DeviceZoomStyle.FlyIn,
        Address = CleanText(Address, MaxAddressLength),
        TabTitle = CleanText(TabTitle, MaxTabTitleLength),
        Buttons = Enum.IsDefined(Buttons) ? Buttons : DeviceWindowButtons.Left,
        Zoom = FreeFraming ? Tilt3DSettings.Clamp(Zoom, MinZoom, MaxZoom, 1.0) : 1.0,
        OffsetX = FreeFraming ? Tilt3DSettings.Clamp(OffsetX, -MaxOffset, MaxOffset, 0.0) : 0.0,
        OffsetY = FreeFraming ? Tilt3DSettings.Clamp(OffsetY, -MaxOffset, MaxOffset, 0.0) : 0.0,
    } : this;

    /// <summary>
    /// Derived from the other members, so it is left out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        ValidId(DeviceId) && ValidId(AngleId) && ValidId(ColourId)
        && ValidId(Backdrop)
        && double.IsFinite(Glare) && Glare is >= 0 and <= 1
        && double.IsFinite(Margin) && Margin is >= 0 and <= MaxMargin
        && double.IsFinite(FrameCorners) && FrameCorners is >= 0 and <= MaxFrameCorners
        && Enum.IsDefined(Zooms)
        && Enum.IsDefined(Buttons)
        && CleanText(Address, MaxAddressLength) == Address
        && CleanText(TabTitle, MaxTabTitleLength) == TabTitle
        && (FreeFraming
            ? double.IsFinite(Zoom) && Zoom is >= MinZoom and <= MaxZoom
                && double.IsFinite(OffsetX) && Math.Abs(OffsetX) <= MaxOffset
                && double.IsFinite(OffsetY) && Math.Abs(OffsetY) <= MaxOffset
            : Zoom == 1.0 && OffsetX == 0.0 && OffsetY == 0.0);

    /// <summary>
    /// Null or empty gives "". Each control character becomes a space, then the ends are trimmed.
    /// For example, "\tMy tab\n" gives "My tab". If the text is still longer than max, it is cut to
    /// max chars and trimmed again, so the result can be shorter than max.
    /// </summary>
    private static string CleanText(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var chars = text;
        // Builds a new string only when there is a control character to replace.
        if (text.Any(char.IsControl))
            chars = new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        var trimmed = chars.Trim();
        // Lengths are counted in UTF-16 chars, as string.Length counts them.
        return trimmed.Length <= max ? trimmed : trimmed[..max].TrimEnd();
    }

    /// <summary>
    /// ValidId returns true only for a non-null id, so the id returned here is never null.
    /// </summary>
    private static string NormalizeId(string? id, string fallback) => ValidId(id) ? id! : fallback;

    /// <summary>
    /// An id has 1 to 64 chars, each an ASCII letter, an ASCII digit or '-'. "laptop-16" passes;
    /// "laptop_16", "" and null fail.
    /// </summary>
    private static bool ValidId(string? id) =>
        id is { Length: > 0 and <= 64 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
}
