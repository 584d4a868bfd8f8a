namespace GaldaVio.Core;

/// <summary>
/// The shape text is bent along.
/// </summary>
internal enum TextWarpKind
{
    None,
    Arc,
    Wave,
    Inflate
}
