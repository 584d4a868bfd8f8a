namespace GaldaVio.Core;

/// <summary>How motion effects are used: always included, respectful of system settings, or off.</summary>
internal enum AnimationPreference
{
    /// <summary>Use motion effects when the source and device support them.</summary>
    Automatic,
    /// <summary>Include motion effects even when Windows requests reduced motion.</summary>
    Full,
    /// <summary>Use shorter or simpler motion effects.</summary>
    Reduced,
    /// <summary>Exclude all motion effects.</summary>
    Off,
    /// <summary>Animated Artifacts use the Cinematic bar (their own standard) and are never flattened.</summary>
    Cinematic
}
