namespace GaldaVio.Core;

/// <summary>The look of a text effect: fonts, gradient fills, warp and the stack of
/// layers drawn for the text.</summary>
internal sealed record TextEffectStyle
{
    public const string FillPerLine = "line";
    public const string FillPerWord = "word";

    public IReadOnlyList<string> FontFamilies { get; init; } = [];

    public bool Embolden { get; init; }

    /// <summary>
    /// The default is a single solid white gradient, so the fills list is never empty unless it is
    /// set that way.
    /// </summary>
    public IReadOnlyList<TextEffectGradient> Fills { get; init; } = [new TextEffectGradient(uint.MaxValue, uint.MaxValue)];

    /// <summary>
    /// Takes FillPerLine or FillPerWord to choose how the gradients cycle.
    /// </summary>
    public string FillCycle { get; init; } = FillPerLine;

    public TextEffectGradient? ShortWordFill { get; init; }

    /// <summary>
    /// By default only the plain fill is drawn. Layers are drawn in list order.
    /// </summary>
    public IReadOnlyList<TextEffectLayer> Layers { get; init; } = [new TextEffectFillLayer()];

    public TextWarpKind Warp { get; init; }

    public float WarpAmount { get; init; }

    public string? FillTextureId { get; init; }
}
