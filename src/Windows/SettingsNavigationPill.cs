using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// The selection marker of the settings navigation: one rounded accent-tinted pill with an accent
/// bar at its left edge, gliding from the previously selected row to the new one. The rows paint
/// the part of the pill that lies over them, in their parent's coordinates.
/// </summary>
internal sealed class SettingsNavigationPill
{
    private const int GlideMs = 180;
    private RectangleF _from;
    private RectangleF _to;
    private float _progress = 1f;
    private UiAnimation? _glide;
    private IReadOnlyList<SettingsNavigationButton> _rows = [];
    private EditorThemePalette? _theme;

    /// <summary>The pill's rectangle now, in the rows' parent coordinates; empty before the first move.</summary>
    public RectangleF Bounds => _progress >= 1f
        ? _to
        : RectangleF.FromLTRB(
            UiMotion.Lerp(_from.Left, _to.Left, _progress),
            UiMotion.Lerp(_from.Top, _to.Top, _progress),
            UiMotion.Lerp(_from.Right, _to.Right, _progress),
            UiMotion.Lerp(_from.Bottom, _to.Bottom, _progress));

    /// <summary>Moves the pill under the selected row, gliding when asked and motion allows, else at once.</summary>
    public void MoveTo(SettingsNavigationButton selected, IEnumerable<SettingsNavigationButton> rows, EditorThemePalette theme, bool animate)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(rows);
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        _rows = rows.ToArray();
        RectangleF target = selected.Bounds;
        _glide?.Cancel();
        _glide = null;
        if (!animate || _to.IsEmpty || !UiMotion.MovementEnabled || SystemInformation.HighContrast)
        {
            _from = _to = target;
            _progress = 1f;
            InvalidateRows();
            return;
        }
        _from = Bounds;
        _to = target;
        _progress = 0f;
        _glide = UiAnimation.Run(selected, GlideMs, MotionEasing.Standard, amount =>
        {
            _progress = amount;
            InvalidateRows();
        });
    }

    /// <summary>Paints the part of the pill over the row; the graphics are in the row's coordinates.</summary>
    public void Paint(SettingsNavigationButton row, Graphics graphics)
    {
        if (_theme is null) return;
        RectangleF bounds = Bounds;
        if (bounds.IsEmpty || !bounds.IntersectsWith(row.Bounds)) return;
        bounds.Offset(-row.Left, -row.Top);
        float scale = row.DeviceDpi / 96f;
        SmoothingMode smoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(RectangleF.Inflate(bounds, -2 * scale, -2 * scale), 7 * scale))
        using (var fill = new SolidBrush(_theme.AccentSubtle))
            graphics.FillPath(fill, path);
        float barHeight = Math.Max(4 * scale, bounds.Height * 0.45f);
        var bar = new RectangleF(bounds.Left + 3 * scale, bounds.Top + (bounds.Height - barHeight) / 2, 3 * scale, barHeight);
        using (GraphicsPath barPath = GaldaVioSurfacePanel.CreateRoundedPath(bar, 1.5f * scale))
        using (var accent = new SolidBrush(_theme.Accent))
            graphics.FillPath(accent, barPath);
        graphics.SmoothingMode = smoothing;
    }

    private void InvalidateRows()
    {
        foreach (SettingsNavigationButton row in _rows)
            if (!row.IsDisposed) UiMotion.Invalidate(row);
    }
}
