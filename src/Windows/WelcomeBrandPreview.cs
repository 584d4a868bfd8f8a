/*
 * Renders a preview of a brand look (background art or a checkerboard, a mock app window, optional
 * shadow and caption pill) off the UI thread with SkiaSharp, then shows it by fading the new frame
 * over the old one. Show, ApplyTheme, resizing and handle creation all call Render, which numbers
 * each request so that only the newest one is composed and presented. Composition runs on a
 * thread-pool task serialized by _renderGate, and the finished GDI+ bitmap is handed back to the
 * UI thread through BeginInvoke. Present swaps frames under _gate, which OnPaint and disposal also
 * take, and drives _fade from 0 to 1 while OnPaint blends the two frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SkiaSharp;
using GaldaVio.Core;

namespace GaldaVio.Windows
{
    // A cross-fading preview of the brand look: the previous frame stays on
    // screen and the new one fades in, so the canvas blends through instead of
    // snapping.
    internal sealed class WelcomeBrandPreview : Control
    {
        /// <summary>
        /// Frame currently shown or fading in; owned by this control and freed when replaced twice
        /// over or on disposal.
        /// </summary>
        private Bitmap _frame;
        /// <summary>
        /// Frame being faded out, drawn beneath _frame while _fade is below 1.
        /// </summary>
        private Bitmap _previous;
        private UiAnimation _fadeAnimation;
        /// <summary>
        /// Monotonic request counter; a composed frame is kept only if its captured number still
        /// equals this value.
        /// </summary>
        private int _request;
        /// <summary>
        /// Single-entry cache of the last rendered background art, keyed by colors, style, seed and
        /// pixel size, so a fade or theme change at the same size reuses the art.
        /// </summary>
        private (string Key, SKBitmap Bitmap)? _artCache;
        private EditorThemePalette _theme;
        /// <summary>
        /// Last look passed to Show; Render does nothing until this is set.
        /// </summary>
        private (IReadOnlyList<SKColor> Colors, BrandArtStyle Style, int Seed, BrandKitParts Parts)? _pending;
        private bool _dark;
        /// <summary>
        /// Guards _frame, _previous and _artCache between the UI thread, the render task and
        /// disposal.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Serializes Compose calls so at most one composition runs at a time.
        /// </summary>
        private readonly object _renderGate = new object();
        /// <summary>
        /// Opacity of _frame, from 0 when a fade starts to 1 when settled.
        /// </summary>
        private float _fade = 1f;

        public WelcomeBrandPreview()
        {
            // Double buffering keeps the per-tick repaints of the fade from flickering.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "Preview of your brand look";
            // Cancels the fade first so no tick repaints after the bitmaps below are freed.
            Disposed += (_, _) =>
            {
                _fadeAnimation?.Cancel();
                lock (_gate)
                {
                    _frame?.Dispose();
                    _previous?.Dispose();
                    if (_artCache.HasValue)
                    {
                        _artCache.Value.Bitmap.Dispose();
                    }
                    _artCache = null;
                }
            };
        }

        public void ApplyTheme(EditorThemePalette theme)
        {
            _theme = theme;
            _dark = theme.IsDark;
            BackColor = theme.PanelBottom;
            // Render reads _theme and _dark, so they are stored before it runs.
            Render();
        }

        public void Show(IReadOnlyList<SKColor> colors, BrandArtStyle style, int seed, BrandKitParts parts)
        {
            _pending = (colors, style, seed, parts);
            Render();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Render();
        }

        /// <summary>
        /// Captures size, DPI scale, darkness and surface color on the UI thread so the background
        /// task never touches control state; each call supersedes all earlier ones.
        /// </summary>
        private void Render()
        {
            // Below 8 pixels, or without a theme or a look, there is nothing to draw yet.
            if (!_pending.HasValue || Width < 8 || Height < 8 || _theme == null)
            {
                return;
            }

            var look = _pending.Value;
            int request = Interlocked.Increment(ref _request);
            int width = Width;
            int height = Height;
            // At 144 DPI this gives 1.5, so every fixed size in Compose grows by half.
            float scale = DeviceDpi / 96f;
            bool dark = _dark;
            Color surface = _theme.PanelBottom;

            Task.Run(() =>
            {
                Bitmap frame = null;
                lock (_renderGate)
                {
                    // A newer request arrived while this one waited for _renderGate, so composing
                    // it would be wasted work.
                    if (request != Volatile.Read(ref _request))
                    {
                        return;
                    }
                    try
                    {
                        frame = Compose(look.Colors, look.Style, look.Seed, look.Parts, width, height, scale, dark, surface);
                    }
                    catch (Exception ex)
                    {
                        // A failure is reported and leaves the current frame on screen.
                        UiWorkJournal.Report("welcome-brand-preview", ex);
                    }
                }

                if (frame == null)
                {
                    return;
                }

                try
                {
                    // Without a handle BeginInvoke cannot run; OnHandleCreated renders again once
                    // a handle exists.
                    if (IsDisposed || !IsHandleCreated)
                    {
                        frame.Dispose();
                        return;
                    }
                    BeginInvoke(new Action(() =>
                    {
                        // Rechecked on the UI thread because another request may have started
                        // between composing and this callback.
                        if (IsDisposed || request != Volatile.Read(ref _request))
                        {
                            frame.Dispose();
                            return;
                        }
                        Present(frame);
                    }));
                }
                catch (InvalidOperationException)
                {
                    frame.Dispose();
                }
            });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Picks up any request dropped earlier for lack of a handle.
            Render();
        }

        /// <summary>
        /// Runs on the UI thread only; the old _previous is freed, the shown frame becomes
        /// _previous and the new one becomes _frame.
        /// </summary>
        private void Present(Bitmap frame)
        {
            _fadeAnimation?.Cancel();
            lock (_gate)
            {
                _previous?.Dispose();
                _previous = _frame;
                _frame = frame;
            }

            // The first frame, or any frame when motion is turned off, appears at full opacity
            // with no fade.
            if (_previous == null || !UiMotion.Enabled)
            {
                _fade = 1f;
                Invalidate();
                return;
            }

            _fade = 0f;
            // Each tick sets _fade to the eased value and repaints; a new Present cancels a fade
            // still running.
            _fadeAnimation = UiAnimation.Run(this, 200, MotionEasing.Standard, value =>
            {
                _fade = value;
                Invalidate();
            }, null);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            // Held while drawing so the render task's art cache and disposal cannot swap or free
            // bitmaps mid-paint.
            lock (_gate)
            {
                Bitmap previous = _previous;
                if (previous != null && _fade < 1f)
                {
                    // The old frame stays fully opaque underneath so the blend never shows the
                    // bare background.
                    graphics.DrawImageUnscaled(previous, 0, 0);
                }

                Bitmap frame = _frame;
                if (frame == null)
                {
                    return;
                }

                if (_fade >= 1f)
                {
                    graphics.DrawImageUnscaled(frame, 0, 0);
                    return;
                }

                using (var attributes = new ImageAttributes())
                {
                    // Matrix33 scales the alpha channel, so a _fade of 0.25 draws the new frame at
                    // a quarter opacity over the old one.
                    attributes.SetColorMatrix(new ColorMatrix { Matrix33 = _fade });
                    graphics.DrawImage(frame, new Rectangle(0, 0, frame.Width, frame.Height), 0, 0, frame.Width, frame.Height, GraphicsUnit.Pixel, attributes);
                }
            }
        }

        /// <summary>
        /// Draws onto a BGRA premultiplied Skia surface, the same layout as the Format32bppPArgb
        /// bitmap ToBitmap fills, and returns a new GDI+ bitmap the caller owns.
        /// </summary>
        private Bitmap Compose(IReadOnlyList<SKColor> colors, BrandArtStyle style, int seed, BrandKitParts parts, int width, int height, float scale, bool dark, Color surface)
        {
            using (SKSurface skSurface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul)))
            {
                SKCanvas canvas = skSurface.Canvas;
                canvas.Clear(new SKColor(surface.R, surface.G, surface.B));
                // At scale 1.5 the preview's own corners are rounded with a 21 pixel radius.
                float radius = 14f * scale;
                using var clip = new SKRoundRect(new SKRect(0f, 0f, width, height), radius, radius);
                canvas.Save();
                canvas.ClipRoundRect(clip, SKClipOperation.Intersect, true);

                if ((parts & BrandKitParts.Background) != 0)
                {
                    // Art returns the cached bitmap, which the cache owns; only the SKImage
                    // wrapper is disposed here.
                    using (SKImage art = SKImage.FromBitmap(Art(colors, style, seed, width, height)))
                    {
                        canvas.DrawImage(art, 0f, 0f, new SKSamplingOptions(SKFilterMode.Linear), null);
                    }
                }
                else
                {
                    DrawChecker(canvas, width, height, 10f * scale, dark);
                }

                bool padded = (parts & BrandKitParts.Padding) != 0;
                // With padding on a 400 by 300 preview the card spans 40 to 360 across and 36 to
                // 276 down; without it the card fills the canvas.
                float inset = padded ? width * 0.1f : 0f;
                var card = new SKRect(inset, padded ? height * 0.12f : 0f, width - inset, padded ? height * 0.92f : height);
                float corner = (parts & BrandKitParts.Corners) != 0 ? 12f * scale : 0f;

                // The shadow is drawn only around a padded card, since an unpadded card covers the
                // whole canvas.
                if ((parts & BrandKitParts.Shadow) != 0 && padded)
                {
                    using (var ambient = new SKPaint
                    {
                        IsAntialias = true,
                        Color = new SKColor(0, 0, 0, 90),
                        MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 14f * scale)
                    })
                    {
                        // A wide soft shadow offset down and left, then a tight darker one just
                        // below the edge, stacked for depth.
                        SKRect ambientRect = card;
                        ambientRect.Offset(-6f * scale, 12f * scale);
                        canvas.DrawRoundRect(ambientRect, corner, corner, ambient);

                        using (var contact = new SKPaint
                        {
                            IsAntialias = true,
                            Color = new SKColor(0, 0, 0, 60),
                            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 3f * scale)
                        })
                        {
                            SKRect contactRect = card;
                            contactRect.Offset(0f, 2f * scale);
                            canvas.DrawRoundRect(contactRect, corner, corner, contact);
                        }
                    }
                }

                DrawMockWindow(canvas, card, corner, scale, colors);
                if ((parts & BrandKitParts.Captions) != 0)
                {
                    DrawCaption(canvas, card, scale, colors);
                }
                // Restores the rounded clip set before the background so the snapshot below is
                // taken unclipped.
                canvas.Restore();

                using (SKImage snapshot = skSurface.Snapshot())
                using (SKBitmap bitmap = SKBitmap.FromImage(snapshot))
                {
                    return ToBitmap(bitmap);
                }
            }
        }

        /// <summary>
        /// Reads and replaces the cache under _gate but renders outside it, so painting is not
        /// blocked during the slow render; a new key frees the previous cached bitmap.
        /// </summary>
        private SKBitmap Art(IReadOnlyList<SKColor> colors, BrandArtStyle style, int seed, int width, int height)
        {
            // The size is part of the key, so any resize renders the art again.
            string key = $"{string.Join(',', colors)}|{style}|{seed}|{width}x{height}";

            lock (_gate)
            {
                if (_artCache.HasValue && _artCache.Value.Key == key)
                {
                    return _artCache.Value.Bitmap;
                }
            }

            SKBitmap bitmap = BrandArt.Render(style, colors, seed, width, height, true, false, BrandArtTone.Auto);

            lock (_gate)
            {
                if (_artCache.HasValue)
                {
                    _artCache.Value.Bitmap.Dispose();
                }
                _artCache = (key, bitmap);
            }
            return bitmap;
        }

        /// <summary>
        /// The canvas is filled with the base tone, then every other cell gets the darker tone,
        /// each row shifted by one cell; with a cell of 10, row 0 fills columns 0, 2, 4 and row 1
        /// fills columns 1, 3, 5.
        /// </summary>
        private static void DrawChecker(SKCanvas canvas, int width, int height, float cell, bool dark)
        {
            canvas.Clear(dark ? new SKColor(42, 44, 51) : new SKColor(241, 242, 245));
            using (var paint = new SKPaint { Color = dark ? new SKColor(51, 53, 61) : new SKColor(228, 230, 235) })
            {
                for (int row = 0; row * cell < height; row++)
                {
                    for (int column = row % 2; column * cell < width; column += 2)
                    {
                        canvas.DrawRect(column * cell, row * cell, cell, cell, paint);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a stylized app window inside the card, clipped to its rounded shape, with
        /// accent-colored highlights taken from the palette.
        /// </summary>
        private static void DrawMockWindow(SKCanvas canvas, SKRect card, float corner, float scale, IReadOnlyList<SKColor> colors)
        {
            BrandArtPalette palette = BrandArtPalette.From(colors);
            // A monochrome palette has no useful hue, so a dark neutral stands in for the accent.
            SKColor accent = palette.Monochrome ? new SKColor(43, 46, 54) : palette.Primary;

            using (var shape = new SKRoundRect(card, corner, corner))
            {
                canvas.Save();
                canvas.ClipRoundRect(shape, SKClipOperation.Intersect, true);

                using var paint = new SKPaint { IsAntialias = true, Color = new SKColor(251, 251, 252) };
                canvas.DrawRect(card, paint);

                // Every inner size is a fraction of the card, so the window scales with the
                // control.
                float titleBar = card.Height * 0.11f;
                paint.Color = new SKColor(239, 240, 243);
                canvas.DrawRect(new SKRect(card.Left, card.Top, card.Right, card.Top + titleBar), paint);

                SKColor[] lights =
                {
                    new SKColor(255, 95, 87),
                    new SKColor(254, 188, 46),
                    new SKColor(40, 200, 64)
                };
                for (int index = 0; index < 3; index++)
                {
                    paint.Color = lights[index];
                    // Lights sit at 0.55, 1.05 and 1.55 title-bar heights from the left, each with
                    // a radius of 0.16 title-bar heights.
                    canvas.DrawCircle(card.Left + titleBar * (0.55f + index * 0.5f), card.Top + titleBar / 2f, titleBar * 0.16f, paint);
                }

                var sidebar = new SKRect(card.Left, card.Top + titleBar, card.Left + card.Width * 0.24f, card.Bottom);
                paint.Color = new SKColor(243, 244, 247);
                canvas.DrawRect(sidebar, paint);

                // Bar thickness never drops below 3 pixels, so the lines stay visible on small
                // cards.
                float line = Math.Max(3f, card.Height * 0.035f);
                for (int item = 0; item < 5; item++)
                {
                    // The second sidebar item is tinted with the accent as the selected entry.
                    paint.Color = item == 1 ? accent.WithAlpha(60) : new SKColor(221, 224, 230);
                    float top = sidebar.Top + card.Height * (0.08f + item * 0.1f);
                    canvas.DrawRoundRect(new SKRect(sidebar.Left + card.Width * 0.03f, top, sidebar.Right - card.Width * 0.03f, top + line), line / 2f, line / 2f, paint);
                }

                var content = new SKRect(sidebar.Right + card.Width * 0.05f, card.Top + titleBar + card.Height * 0.08f, card.Right - card.Width * 0.05f, card.Bottom - card.Height * 0.08f);
                paint.Color = new SKColor(43, 46, 54);
                canvas.DrawRoundRect(new SKRect(content.Left, content.Top, content.Left + content.Width * 0.45f, content.Top + line * 1.6f), line, line, paint);

                paint.Color = new SKColor(213, 216, 223);
                for (int row = 0; row < 2; row++)
                {
                    float top = content.Top + line * 3.2f + row * line * 2f;
                    canvas.DrawRoundRect(new SKRect(content.Left, top, content.Left + content.Width * (row == 0 ? 0.85f : 0.62f), top + line), line / 2f, line / 2f, paint);
                }

                float chartTop = content.Top + line * 8f;
                int bars = 6;
                float gap = content.Width * 0.035f;
                // The five gaps are taken out of the content width first; for 300 pixels the gap
                // is 10.5 and each bar about 41.25 wide.
                float barWidth = (content.Width - gap * (bars - 1)) / bars;
                float[] levels = { 0.45f, 0.7f, 0.55f, 0.9f, 0.65f, 0.8f };
                for (int bar = 0; bar < bars; bar++)
                {
                    float top = content.Bottom - (content.Bottom - chartTop) * levels[bar];
                    // The tallest bar is fully opaque and the others are translucent accent.
                    paint.Color = bar == 3 ? accent : accent.WithAlpha(110);
                    canvas.DrawRoundRect(new SKRect(content.Left + bar * (barWidth + gap), top, content.Left + bar * (barWidth + gap) + barWidth, content.Bottom), 3f * scale, 3f * scale, paint);
                }

                // The outline is drawn after the clip is removed so the outer half of the stroke
                // is not cut off.
                canvas.Restore();

                using (var outline = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = Math.Max(1f, scale),
                    Color = new SKColor(0, 0, 0, 28)
                })
                {
                    canvas.DrawRoundRect(shape, outline);
                }
            }
        }

        private static void DrawCaption(SKCanvas canvas, SKRect card, float scale, IReadOnlyList<SKColor> colors)
        {
            // Unpacks a packed color: bits 16 to 23 are red, 8 to 15 green, 0 to 7 blue and 24 to
            // 31 alpha.
            SKColor FromBgra(uint bgra)
            {
                return new SKColor((byte)(bgra >> 16), (byte)(bgra >> 8), (byte)bgra, (byte)(bgra >> 24));
            }

            BrandCaptionColors captionColors = BrandKits.CaptionColorsFor(colors);
            // The pill has a fixed scaled size of 170 by 34 and sits 14 scaled pixels above the
            // card bottom, independent of the card's width.
            float pillHeight = 34f * scale;
            var pill = new SKRect(
                card.Left + card.Width * 0.06f,
                card.Bottom - pillHeight - 14f * scale,
                card.Left + card.Width * 0.06f + 170f * scale,
                card.Bottom - 14f * scale);

            using (var paint = new SKPaint { IsAntialias = true, Color = FromBgra(captionColors.PanelBgra) })
            {
                canvas.DrawRoundRect(pill, 8f * scale, 8f * scale, paint);

                // The panel keeps its own alpha, while the accent stripe and the text are forced
                // fully opaque.
                paint.Color = FromBgra(captionColors.AccentBgra | 0xFF000000u);
                canvas.DrawRoundRect(new SKRect(pill.Left + 10f * scale, pill.Top + 9f * scale, pill.Left + 14f * scale, pill.Bottom - 9f * scale), 2f * scale, 2f * scale, paint);

                using (SKTypeface typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold))
                using (var font = new SKFont(typeface, 13f * scale, 1f, 0f))
                {
                    paint.Color = FromBgra(captionColors.TextBgra | 0xFF000000u);
                    // The baseline is 4.5 scaled pixels below the pill's middle, which roughly
                    // centers 13 pixel bold text vertically.
                    canvas.DrawText("Your title", pill.Left + 24f * scale, pill.MidY + 4.5f * scale, SKTextAlign.Left, font, paint);
                }
            }
        }

        /// <summary>
        /// Copies pixels straight into the locked GDI+ buffer using its stride; both sides are
        /// premultiplied BGRA, so no conversion is requested.
        /// </summary>
        internal static Bitmap ToBitmap(SKBitmap source)
        {
            var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                var info = new SKImageInfo(source.Width, source.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (SKPixmap pixmap = source.PeekPixels())
                {
                    pixmap.ReadPixels(info, data.Scan0, data.Stride, 0, 0);
                }
            }
            finally
            {
                // Unlocked even if the copy throws so the bitmap stays usable and disposable.
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        /// <summary>
        /// Builds a GDI+ rounded-rectangle path with four corner arcs drawn clockwise from the top
        /// left.
        /// </summary>
        internal static GraphicsPath Rounded(RectangleF bounds, float radius)
        {
            var path = new GraphicsPath();
            // The diameter is capped by the shorter side, so a radius of 14 on a 20 by 100
            // rectangle gives a diameter of 20 and fully round ends.
            float diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
            // A diameter this small would draw degenerate arcs, so a plain rectangle is used
            // instead.
            if (diameter <= 0.5f)
            {
                path.AddRectangle(bounds);
                return path;
            }

            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
