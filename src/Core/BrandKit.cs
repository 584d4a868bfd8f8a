using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaVio.Core;

/// <summary>
/// One saved bundle of "how to make this project look like mine", named by the person using it.
/// See <c>BrandKitStore</c> for persistence and <c>Daemon.BrandKitApplier</c> for the applier.
/// The property names are part of the saved JSON's shape, so renaming one is a breaking change
/// to every brand kit already on someone's disk.
/// </summary>
/// <remarks>
/// <see cref="Normalize"/> clamps every value into the range the rest of the app works within,
/// so callers don't have to clamp the same values twice.
/// </remarks>
internal sealed record BrandKit(string Id, string Name)
{
    /// <summary>Longest kit name the library keeps, in characters. A fixed budget so the settings UI isn't hand-sized to whatever a saved brand looked like.</summary>
    public const int MaximumNameLength = 64;

    /// <summary>Widest the border padding offers, in pixels each side.</summary>
    public const int MaximumPaddingPixels = 240;

    /// <summary>Largest corner radius offered, in pixels.</summary>
    public const int MaximumCornerRadiusPixels = 240;

    /// <summary>Kit id. A lowercase <c>N</c> GUID when none valid is present.</summary>
    public string Id { get; init; } = Id;

    /// <summary>The name shown in the library. Limited to <see cref="MaximumNameLength"/> characters.</summary>
    public string Name { get; init; } = Name;

    /// <summary>What dresses the stage. <see cref="BrandKitBackgroundKind.Solid"/> uses <see cref="SolidBgra"/>;
    /// <see cref="BrandKitBackgroundKind.Gradient"/> is a <see cref="BackgroundGradientPreset"/>;
    /// <see cref="BrandKitBackgroundKind.Picture"/> is a bundled built-in backdrop (see <see cref="PictureId"/>);
    /// <see cref="BrandKitBackgroundKind.Image"/> is a file sitting in this kit's staging folder
    /// (see <see cref="ImageFileName"/>).</summary>
    public BrandKitBackgroundKind BackgroundKind { get; init; }

    /// <summary>The solid colour, stored the same way as a <see cref="SceneAppearance"/>'s colour. Kept even while
    /// switching to a gradient, so flipping back keeps the colour.</summary>
    public uint SolidBgra { get; init; } = 0xFF1B1D24u;

    /// <summary>Id of the <see cref="BackgroundGradientPreset"/> the kit uses.
    /// Defaults to <see cref="BackgroundGradientPresets.Default"/>.</summary>
    public string GradientId { get; init; } = BackgroundGradientPresets.Default.Id;

    /// <summary>Id of the <see cref="BuiltInBackgrounds"/> entry when <see cref="BrandKitBackgroundKind.Picture"/>; null otherwise. An unknown id falls back to <see cref="SolidBgra"/>.</summary>
    public string? PictureId { get; init; }

    /// <summary>The file name of the kit's own image when <see cref="BrandKitBackgroundKind.Image"/>: the kit's
    /// staging folder holds nothing else, so the name needs no path and can't escape the folder.
    /// Null otherwise; an unsafe name falls back to <see cref="SolidBgra"/>.</summary>
    public string? ImageFileName { get; init; }

    /// <summary>Border padding around the captured rectangle, in destination pixels.</summary>
    public int PaddingPixels { get; init; } = 48;

    /// <summary>Rounded corner radius on the captured tile, in destination pixels.</summary>
    public int CornerRadiusPixels { get; init; } = 16;

    /// <summary>Whether the drop shadow is drawn.</summary>
    public bool Shadow { get; init; } = true;

    /// <summary>Key-light preset, or null to leave lighting off when the theme applies.
    /// Only carried into the scene when <see cref="Parts"/> includes <see cref="BrandKitParts.Lighting"/>.</summary>
    public SceneLighting? Lighting { get; init; }

    /// <summary>Default font family applied when
    /// <see cref="Parts"/> includes <see cref="BrandKitParts.FontFamily"/>. Null or whitespace means "use the default family".</summary>
    public string? FontFamily { get; init; }

    /// <summary>Which halves of the theme this kit writes. <see cref="BrandKitParts.All"/> by default.</summary>
    public BrandKitParts Parts { get; init; } = BrandKitParts.All;

    /// <summary>Explicit caption-plate colours this kit's theme wants on, or null to keep whatever
    /// the recording's caption style already has.</summary>
    public BrandCaptionColors? CaptionColors { get; init; }

    /// <summary>Whether this kit writes the part marked.</summary>
    public bool Applies(BrandKitParts part) => (Parts & part) == part;

    /// <summary>The kit's display name, so a plain <c>Console.WriteLine</c> logs something readable.</summary>
    public override string ToString() => Name;

    /// <summary>
    /// Returns a copy with every field clamped into the range the rest of the app works within,
    /// an unknown background kind falling back to <see cref="BrandKitBackgroundKind.Solid"/>,
    /// and an unknown picture id or unsafe image file name dropped the same way.
    /// </summary>
    public BrandKit Normalize()
    {
        // A kind read from JSON can hold any number, not only a named member. Enum.IsDefined sends
        // an undefined value back to Solid.
        BrandKitBackgroundKind kind = Enum.IsDefined(BackgroundKind) ? BackgroundKind : BrandKitBackgroundKind.Solid;

        // A picture id is kept only if its length is between 1 and MaximumNameLength and
        // BuiltInBackgrounds.Find recognises it. Any other value becomes null here.
        string? pictureId = PictureId is { Length: > 0 and <= MaximumNameLength } && BuiltInBackgrounds.Find(PictureId) is not null
            ? PictureId
            : null;

        // The name must equal its own Path.GetFileName result, so any directory part such as
        // "..\a.png" or "sub/a.png" is refused. Only .png and .jpg are kept, in any letter case,
        // up to 80 characters.
        string? imageFileName = ImageFileName is { Length: > 0 and <= 80 } image
            && image == Path.GetFileName(image)
            && (image.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || image.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
            ? image
            : null;

        // A kind whose data can't draw gets corrected rather than left wrong.
        if ((kind == BrandKitBackgroundKind.Picture && pictureId is null) || (kind == BrandKitBackgroundKind.Image && imageFileName is null))
        {
            // Picture with no usable id, or Image with no usable file name, becomes Solid.
            // SolidBgra is always kept, so the kit still has a colour to draw.
            kind = BrandKitBackgroundKind.Solid;
        }

        // Normalize builds a copy with "with", so the instance it is called on stays as it was.
        // Ids that are empty or longer than 64 characters are replaced by a new lowercase N-format
        // GUID, which is 32 characters long.
        return this with
        {
            Id = Id is { Length: > 0 and <= MaximumNameLength } ? Id : Guid.NewGuid().ToString("N"),
            Name = CleanName(Name),
            BackgroundKind = kind,
            GradientId = BackgroundGradientPresets.Find(GradientId).Id,
            PictureId = kind == BrandKitBackgroundKind.Picture ? pictureId : null,
            ImageFileName = kind == BrandKitBackgroundKind.Image ? imageFileName : null,
            PaddingPixels = Math.Clamp(PaddingPixels, 0, MaximumPaddingPixels),
            CornerRadiusPixels = Math.Clamp(CornerRadiusPixels, 0, MaximumCornerRadiusPixels),
            FontFamily = string.IsNullOrWhiteSpace(FontFamily) ? null : RecordingIntroScene.NormalizeFontFamilyName(FontFamily),
            Lighting = Lighting?.Normalize(),
            Parts = Parts & BrandKitParts.All
        };
    }

    /// <summary>Trims the name; an empty result falls back to a working default rather than a blank library entry.</summary>
    public static string CleanName(string? name)
    {
        // Control characters are dropped before the 64-character cut, and the trim comes after it,
        // so a name of 70 visible characters keeps its first 64 and any spaces left at the cut are
        // then trimmed away. A null, empty or all-whitespace name ends up as "Brand kit".
        string trimmed = new string((name ?? string.Empty).Where(character => !char.IsControl(character)).Take(MaximumNameLength).ToArray()).Trim();
        return trimmed.Length == 0 ? "Brand kit" : trimmed;
    }
}
