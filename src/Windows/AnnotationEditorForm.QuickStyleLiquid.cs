using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    private sealed partial class QuickStyleBar
    {
        /// <summary>
        /// Paints the size dots and the drops running between them as one liquid: each blob adds
        /// an elliptical field, and the pixels where the summed field passes 1 are filled, so
        /// blobs close to each other merge through a neck. The edge is softened over a narrow
        /// band of the field for antialiasing. Only the size band's columns are touched.
        /// </summary>
        private static void FillLiquid(Graphics graphics, ReadOnlySpan<Blob> blobs, Color color, int left, int right)
        {
            if (blobs.Length == 0 || right <= left)
            {
                return;
            }

            float top = float.MaxValue, bottom = float.MinValue;
            foreach (Blob blob in blobs)
            {
                top = Math.Min(top, blob.Y - blob.RadiusY * 1.5f);
                bottom = Math.Max(bottom, blob.Y + blob.RadiusY * 1.5f);
            }

            int y0 = (int)Math.Floor(top), y1 = (int)Math.Ceiling(bottom);
            int width = right - left, height = y1 - y0;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var pixels = new int[width * height];
            for (int y = 0; y < height; y++)
            {
                float py = y0 + y + 0.5f;
                for (int x = 0; x < width; x++)
                {
                    float px = left + x + 0.5f;
                    float field = 0f;
                    foreach (Blob blob in blobs)
                    {
                        if (blob.RadiusX <= 0f || blob.RadiusY <= 0f)
                        {
                            continue;
                        }

                        float dx = (px - blob.X) / blob.RadiusX, dy = (py - blob.Y) / blob.RadiusY;
                        field += 1f / Math.Max(1e-4f, dx * dx + dy * dy);
                    }

                    // A field of 1 is the edge of a lone blob; the alpha ramps over 0.85 to 1.15.
                    float coverage = Math.Clamp((field - 0.85f) / 0.3f, 0f, 1f);
                    int alpha = (int)Math.Round(coverage * color.A);
                    pixels[y * width + x] = alpha << 24 | color.R << 16 | color.G << 8 | color.B;
                }
            }

            using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(pixels, y * width, data.Scan0 + y * data.Stride, width);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            graphics.DrawImageUnscaled(bitmap, left, y0);
        }
    }
}
