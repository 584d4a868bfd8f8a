using GaldaVio.Core;

namespace GaldaVio.Windows;

sealed partial class LightingPresetSwatchGrid
{
    /// <summary>
    /// Lays out every tile's art for one art size: a card of the 100:70 proportion centred with
    /// room for its shadow, the shadow each look casts from the card (the flat scene solve with
    /// the card lifted IconLiftScale times higher, so the small icon shows its light's
    /// direction), and where the light stands over the tile. Cached shadow bitmaps of the old
    /// size are dropped.
    /// </summary>
    void Solve(Size size)
    {
        foreach (Bitmap bitmap in _shadowBitmaps.Values) bitmap.Dispose();
        _shadowBitmaps.Clear();
        _solvedFor = size;
        _cards = new RectangleF[_looks.Length];
        _lights = new PointF[_looks.Length];
        _masks = new byte[_looks.Length][];

        // The card takes about three quarters of the art, leaving a margin for the shadow to fall into.
        double scale = Math.Min(size.Width / (CardWidth * 1.35), size.Height / (CardHeight * 1.35));
        double width = CardWidth * scale, height = CardHeight * scale;
        double radius = Math.Min(height / 2, 4 * scale);
        double centerX = size.Width / 2.0, centerY = size.Height / 2.0;
        var card = new RectangleF((float)(centerX - width / 2), (float)(centerY - height / 2), (float)width, (float)height);
        double diagonal = Math.Sqrt(width * width + height * height);

        for (int index = 0; index < _looks.Length; index++)
        {
            _cards[index] = card;
            var mask = new byte[size.Width * size.Height];
            _masks[index] = mask;
            SceneLighting look = _looks[index];
            if (!look.Enabled)
            {
                _lights[index] = new PointF((float)centerX, (float)centerY);
                continue;
            }

            SceneLighting lifted = look with { Lift = look.Lift * IconLiftScale };
            SceneFlatShadows shadows = SceneLightingMath.SolveFlat(lifted, width, height, radius);
            for (int y = 0; y < size.Height; y++)
            {
                for (int x = 0; x < size.Width; x++)
                {
                    double px = x + 0.5 - centerX, py = y + 0.5 - centerY;
                    double clear = (1 - Coverage(shadows.Cast, px, py))
                        * (1 - Coverage(shadows.Contact, px, py))
                        * (1 - Coverage(shadows.Ambient, px, py));
                    mask[y * size.Width + x] = (byte)Math.Clamp((int)Math.Round((1 - clear) * 255), 0, 255);
                }
            }

            // The light stands over its ground point, kept inside the tile so its spot is visible.
            var ground = SceneLightingMath.LightGround(lifted, diagonal);
            _lights[index] = new PointF(
                (float)Math.Clamp(centerX + ground.X, 4, size.Width - 4),
                (float)Math.Clamp(centerY + ground.Y, 4, size.Height - 4));
        }
    }

    /// <summary>
    /// How much one soft rounded-rectangle shadow covers a point (relative to the card centre):
    /// its opacity inside, falling off over about two blur radii across the edge.
    /// </summary>
    static double Coverage(SceneRectShadow shadow, double x, double y)
    {
        if (shadow.Opacity <= 0)
        {
            return 0;
        }

        double halfWidth = shadow.Width / 2, halfHeight = shadow.Height / 2;
        double radius = Math.Min(shadow.CornerRadius, Math.Min(halfWidth, halfHeight));
        double qx = Math.Abs(x - shadow.CenterX) - (halfWidth - radius);
        double qy = Math.Abs(y - shadow.CenterY) - (halfHeight - radius);
        double outside = Math.Sqrt(Math.Max(qx, 0) * Math.Max(qx, 0) + Math.Max(qy, 0) * Math.Max(qy, 0));
        double distance = outside + Math.Min(Math.Max(qx, qy), 0) - radius;
        double sigma = Math.Max(0.5, shadow.Sigma);
        return Math.Clamp(shadow.Opacity, 0, 1) / (1 + Math.Exp(1.7 * distance / sigma));
    }
}
