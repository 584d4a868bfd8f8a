namespace GaldaVio.Windows;

/// <summary>Focus-ring and fade colours: a colour with its alpha scaled by an opacity.</summary>
internal static class FocusRingColor
{
    /// <summary>
    /// The opacity is clamped to 0..1 and multiplies the colour's own alpha, so an opaque colour at
    /// 0.5 gets alpha 128.
    /// </summary>
    public static Color WithOpacity(Color color, float opacity)
    {
        float amount = float.IsNaN(opacity) ? 0 : Math.Clamp(opacity, 0, 1);
        return Color.FromArgb((int)MathF.Round(color.A * amount), color.R, color.G, color.B);
    }
}
