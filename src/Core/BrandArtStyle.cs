namespace GaldaVio.Core;

/// <summary>A Brand Art design: the component family ported from styles.css, each rendering
/// in the same two colour systems — the everyday pastels of the customer toolkit, or the deep
/// dramatic colours that come up when Freeze goes down.</summary>
internal enum BrandArtStyle
{
    /// <summary>Three braided strands that split and drift apart then reconverge — the signature ribbon.</summary>
    Ribbon,

    /// <summary>Twin layered flowing curves riding a slow ocean swell.</summary>
    Wave,

    /// <summary>Silken layered half-washes with a bright hairline and a meniscus sheen.</summary>
    Silk,

    /// <summary>Layered translucent sky bodies over a lifted floor with a pale horizon.</summary>
    Aurora,

    /// <summary>Translucent sky bodies and a drifting cloud over a glowing floor-lift.</summary>
    Haze,

    /// <summary>A soft two-fold cloth with a sheen and thread flecks.</summary>
    Drape
}
