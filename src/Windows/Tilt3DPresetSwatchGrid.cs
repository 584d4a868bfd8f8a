using System.Drawing;
using System.Numerics;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The 3D preset chooser: one tile per preset showing a card in that preset's pose, projected
/// with the same perspective solve the canvas uses. The grid owns this painter and disposes it.
/// </summary>
sealed class Tilt3DPresetSwatchGrid : IDisposable
{
    const double CardWidth = 100, CardHeight = 64;
    readonly Tilt3DSettings[] _poses;
    readonly UiPaintCache _paint = new();
    readonly PointF[] _quad = new PointF[4];

    Tilt3DPresetSwatchGrid(IReadOnlyList<(Tilt3DPresetId Id, string Label)> presets, string accessibleName)
    {
        _poses = presets.Select(preset => Tilt3DPresets.Create(preset.Id)).ToArray();
        Grid = new ModernSwatchGrid { AccessibleName = accessibleName, SelectionStyle = SwatchSelectionStyle.Pill, ShowLabels = true, MinimumTileDip = 56, MaximumTileDip = 88, TileAspect = 0.74f };
        Grid.SetItems(presets.Select(preset => new SwatchItem(preset.Id.ToString(), preset.Label + " 3D view", preset.Label)));
        Grid.TilePainter = new SwatchTilePainter(Paint);
        Grid.Disposed += (_, _) => Dispose();
    }

    public ModernSwatchGrid Grid { get; }

    public static ModernSwatchGrid Create(IReadOnlyList<(Tilt3DPresetId Id, string Label)> presets, string accessibleName) =>
        new Tilt3DPresetSwatchGrid(presets, accessibleName).Grid;

    void Paint(Graphics graphics, RectangleF art, int index, SwatchTileState state)
    {
        if (index < 0 || index >= _poses.Length || art.Width < 8 || art.Height < 8) return;
        // The card keeps its proportion and leaves room around it for the tilted corners.
        double scale = Math.Min(art.Width / (CardWidth * 1.3), art.Height / (CardHeight * 1.3));
        var plate = new Tilt3DRect(0, 0, CardWidth * scale, CardHeight * scale);
        Tilt3DSettings pose = _poses[index];
        if (pose.Enabled)
        {
            Tilt3DProjection projection = Tilt3DMath.Solve(pose, plate, art.Width, art.Height, ReadOnlySpan<Tilt3DLayer>.Empty);
            Corner(0, projection, 0, 0, art);
            Corner(1, projection, plate.Width, 0, art);
            Corner(2, projection, plate.Width, plate.Height, art);
            Corner(3, projection, 0, plate.Height, art);
        }
        else
        {
            // Off shows the card flat, centred.
            float left = art.X + (float)(art.Width - plate.Width) / 2f, top = art.Y + (float)(art.Height - plate.Height) / 2f;
            _quad[0] = new PointF(left, top);
            _quad[1] = new PointF(left + (float)plate.Width, top);
            _quad[2] = new PointF(left + (float)plate.Width, top + (float)plate.Height);
            _quad[3] = new PointF(left, top + (float)plate.Height);
        }

        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.FillPolygon(_paint.Brush(Color.FromArgb(state.Enabled ? 235 : 120, state.Foreground)), _quad);
        graphics.DrawPolygon(_paint.Pen(Color.FromArgb(state.Enabled ? 255 : 130, state.Accent), Math.Max(1f, state.Scale)), _quad);
    }

    void Corner(int slot, Tilt3DProjection projection, double x, double y, RectangleF art)
    {
        Vector2 point = Tilt3DMath.Project(projection.PlateToOutput, new Vector2((float)x, (float)y));
        _quad[slot] = new PointF(art.X + point.X, art.Y + point.Y);
    }

    public void Dispose() => _paint.Dispose();
}
