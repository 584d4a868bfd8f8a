/*
 * Describes one vector shape of an intro logo for SkiaSharp: its path, solid or gradient fill,
 * stroke, opacity, placement, build order and part. The gradient record turns its colors into a
 * shader, fading them by an opacity, and As copies an element under another part.
 */
using SkiaSharp;

namespace GaldaVio.Imaging;

internal sealed record IntroLogoGradient(
    bool Radial,
    SKPoint Start,
    SKPoint End,
    float Radius,
    SKColor[] Colors,
    float[] Positions,
    SKMatrix Matrix)
{
    public Dictionary<string, string>? Source { get; init; }

    public SKShader CreateShader(float opacity)
    {
        // Opacity is clamped to 0..1 and multiplied into each alpha, so alpha 200 at opacity 0.5
        // becomes 100, while opacity 2 keeps 200.
        SKColor[] colors = Colors
            .Select(color => color.WithAlpha((byte)Math.Round(color.Alpha * Math.Clamp(opacity, 0f, 1f))))
            .ToArray();

        // The radius is floored at 0.0001 so a zero radius still passes a positive value.
        return Radial
            ? SKShader.CreateRadialGradient(Start, Math.Max(0.0001f, Radius), colors, Positions, SKShaderTileMode.Clamp, Matrix)
            : SKShader.CreateLinearGradient(Start, End, colors, Positions, SKShaderTileMode.Clamp, Matrix);
    }
}

internal sealed class IntroLogoElement
{
    public required SKPath Path { get; init; }
    public SKColor? Fill { get; init; }
    public IntroLogoGradient? FillGradient { get; init; }
    public SKColor? Stroke { get; init; }
    public float StrokeWidth { get; init; }
    public SKStrokeCap Cap { get; init; }
    public SKStrokeJoin Join { get; init; }
    public float Opacity { get; init; } = 1f;
    public SKPoint Offset { get; init; }
    public SKPoint? Pivot { get; init; }
    public double? BuildOrder { get; init; }
    public IntroLogoPart Part { get; init; } = IntroLogoPart.Mark;

    /// <summary>
    /// Any gradient counts as a fill, even one whose colors are all transparent.
    /// </summary>
    public bool HasFill => (Fill is { Alpha: > 0 }) || FillGradient is not null;
    public bool HasStroke => Stroke is { Alpha: > 0 } && StrokeWidth > 0;

    /// <summary>
    /// Null arguments keep this element's values; the same SKPath instance is shared, not copied.
    /// </summary>
    public IntroLogoElement As(IntroLogoPart part, SKPath? path = null, SKPoint? offset = null, double? buildOrder = null)
        => new()
        {
            Path = path ?? Path,
            Fill = Fill,
            FillGradient = FillGradient,
            Stroke = Stroke,
            StrokeWidth = StrokeWidth,
            Cap = Cap,
            Join = Join,
            Opacity = Opacity,
            Part = part,
            Offset = offset ?? Offset,
            Pivot = Pivot,
            BuildOrder = buildOrder ?? BuildOrder
        };
}
