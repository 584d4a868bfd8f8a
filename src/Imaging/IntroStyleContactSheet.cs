using System.Runtime.InteropServices;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// One tile per intro and moment, row by row — a single picture that shows how each entrance
/// develops over time.
/// </summary>
/// <remarks>
/// <para>The focus is a fractional rectangle (left, top, width, 0..1): the frame is rendered larger so
/// that the chosen part fills a tile. Explicit moments replace the default frame list, and the column
/// labels follow their values.</para>
/// </remarks>
internal static class IntroStyleContactSheet
{
    /// <summary>How much the scene enlarges across a cut dive.</summary>
    private const double DiveZoom = 4;

    /// <summary>
    /// Frame height is likewise capped at 2160. A focus narrower than tile / 3840 is stretched to
    /// fill the tile.
    /// </summary>
    private const int MaximumFrameEdge = 3840;

    /// <summary>Column labels for the default moments.</summary>
    public static readonly string[] MomentLabels = ["in 30%", "in 60%", "in end", "hold", "out 50%"];

    /// <summary>Column labels when the frames are the dive phases instead.</summary>
    public static readonly string[] DiveLabels = ["logo", "dive", "before cut", "after cut", "hold"];

    /// <param name="shutterSeconds">
    /// A sustained exposure ending at every moment; zero renders one sample apiece.
    /// </param>
    public static byte[] Render(
        IReadOnlyList<(string Label, RecordingIntroScene Intro)> rows,
        int tileWidth = 480,
        int tileHeight = 270,
        double shutterSeconds = 0)
        => Render(rows, new IntroSheetOptions(tileWidth, shutterSeconds));

    public static byte[] Render(
        IReadOnlyList<(string Label, RecordingIntroScene Intro)> rows,
        IntroSheetOptions options)
    {
        int tileWidth = options.TileWidth;
        int tileHeight = options.TileHeight;

        // The focussed part of the frame is rendered at tile size; without a focus the whole frame is shown.
        SKRect focus = options.Focus is { Width: > 0.01f } area
            ? SKRect.Create(Math.Clamp(area.Left, 0, 0.99f), Math.Clamp(area.Top, 0, 0.99f), Math.Min(area.Width, 1), Math.Min(area.Width, 1))
            : SKRect.Create(0, 0, 1, 1);
        // A 480-wide tile with a 0.25-wide focus renders a 1920-wide frame. The & ~1 rounds it
        // down to even.
        int frameWidth = Math.Min(MaximumFrameEdge, (int)Math.Round(tileWidth / focus.Width)) & ~1;
        int frameHeight = Math.Min(2160, (int)Math.Round(tileHeight / focus.Height)) & ~1;

        int columns;
        // The column count applies to every row. Indexing moments[column] relies on DefaultMoments
        // always returning five moments, as many as MomentLabels has.
        if (options.MomentSeconds is { Count: > 0 } requested)
        {
            columns = requested.Count;
        }
        else
        {
            columns = MomentLabels.Length;
        }

        // With no rows the sheet is still one black tile high.
        using var sheet = new SKBitmap(tileWidth * columns, tileHeight * Math.Max(1, rows.Count), false);
        using SKCanvas canvas = new(sheet);
        canvas.Clear(SKColors.Black);
        // Captions are never smaller than 13, and a 480-wide tile gives 15.
        using var caption = new SKFont(SKTypeface.Default, Math.Max(13, tileWidth / 32), 1, 0);
        using var captionPaint = new SKPaint { Color = SKColors.Yellow, IsAntialias = true };
        using var caseFill = new SKPaint { Color = new SKColor(0, 0, 0, 150) };
        // One BGRA buffer, 4 bytes per pixel, is reused for every tile. A 480x270 frame takes
        // 518,400 bytes.
        var frame = new byte[frameWidth * 4 * frameHeight];

        for (int row = 0; row < rows.Count; row++)
        {
            // Normalization happens before timing is resolved, so both see the same scene.
            RecordingIntroScene intro = rows[row].Intro.Normalize();
            RecordingIntroTiming timing = intro.ResolveTiming();

            long[] moments;
            string[] labels;
            if (options.MomentSeconds is { Count: > 0 } given)
            {
                // Seconds become ticks clamped to the intro, so 1.5 s is 15,000,000 ticks and
                // negative moments show the first frame.
                moments = [.. given.Select(value => Math.Clamp((long)(value * TimeSpan.TicksPerSecond), 0, Math.Max(0, timing.Duration100Nanoseconds - 1)))];
                // Invariant culture keeps the decimal point, so 1.5 gives "1.5 s" and 2 gives "2
                // s".
                labels = [.. given.Select(value => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s")];
            }
            else
            {
                (moments, labels) = DefaultMoments(intro);
            }

            for (int column = 0; column < columns; column++)
            {
                // The stride passed here, width × 4, must match the bitmap rows the buffer is
                // copied into below.
                RecordingAuthoredPresentationRenderer.RenderIntroFrameWithDecodedLogo(
                    frame, frameWidth, frameHeight, frameWidth * 4, moments[column], intro,
                    IntroAssetCache.Decode(intro.LogoPng), shutterSeconds: options.ShutterSeconds, maximumSamples: 32);

                using var image = new SKBitmap(new SKImageInfo(frameWidth, frameHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
                // The whole buffer is copied in one block, which holds only while the bitmap's
                // rows are exactly width × 4 bytes.
                Marshal.Copy(frame, 0, image.GetPixels(), frame.Length);
                using SKImage current = SKImage.FromBitmap(image);
                // Fractional focus maps to frame pixels, so only that part is scaled into the
                // tile.
                var source = SKRect.Create(focus.Left * frameWidth, focus.Top * frameHeight, focus.Width * frameWidth, focus.Height * frameHeight);
                var destination = SKRect.Create((float)column * tileWidth, (float)row * tileHeight, tileWidth, tileHeight);
                canvas.DrawImage(
                    current,
                    source,
                    destination,
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));

                string caseLabel = labels[column];
                // Only the first column carries the row's name.
                string text = column == 0 ? $"{rows[row].Label} · {caseLabel}" : caseLabel;
                float width = caption.MeasureText(text);
                // The box is 12 px wider than the text, giving 6 px padding each side.
                canvas.DrawRect(column * tileWidth, row * tileHeight, width + 12, caption.Size + 7, caseFill);
                canvas.DrawText(text, column * tileWidth + 6, row * tileHeight + caption.Size + 1, SKTextAlign.Left, caption, captionPaint);
            }
        }

        canvas.Flush();
        using SKData data = options.Jpeg
            ? sheet.Encode(SKEncodedImageFormat.Jpeg, 88)
            : sheet.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// The moments an intro is judged at: the phases of its camera dive when it has one, otherwise
    /// the standard entrance, hold and exit frames.
    /// </summary>
    public static (long[] Moments, string[] Labels) DefaultMoments(RecordingIntroScene intro)
    {
        RecordingIntroTiming timing = intro.ResolveTiming();
        var phase = new IntroPhaseClock(timing.EntranceDuration100Nanoseconds / (double)TimeSpan.TicksPerSecond, timing.HoldDuration100Nanoseconds / (double)TimeSpan.TicksPerSecond, timing.ExitDuration100Nanoseconds / (double)TimeSpan.TicksPerSecond);
        if (FindDive(intro.ResolveStyle(), phase) is not (double start, double end))
        {
            return (Moments(timing), MomentLabels);
        }

        // For a dive from 1.0 s to 2.0 s this gives 0.55, 1.5, 1.9 and 2.1 s, then the middle of
        // the hold.
        var values = new[] { start * 0.55, (start + end) / 2, end - 0.1, end + 0.1, phase.Entrance + phase.Hold / 2 };
        // Every dive moment is kept inside the intro, up to its last tick.
        long last = Math.Max(0, timing.Duration100Nanoseconds - 1);
        return
        (
            [.. values.Select(value => Math.Clamp((long)Math.Round(value * TimeSpan.TicksPerSecond), 0, last))],
            [.. DiveLabels.Zip(values, (label, value) => label + " " + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s")]
        );
    }

    /// <summary>
    /// The first group layer whose zoom track has at least two keys, starts positive and spans a
    /// ratio of at least 4 is taken as the dive.
    /// </summary>
    private static (double Start, double End)? FindDive(IntroStyle style, IntroPhaseClock clock)
    {
        double Time(IntroKeyframe key) => key.Time.Resolve(clock.Entrance, clock.Hold, clock.Exit);
        foreach (IntroLayer camera in style.AllLayers.Where(layer => layer.Kind is IntroLayerKind.Group))
        {
            if (camera.Track("zoom") is not { Keyframes: { Count: >= 2 } keys } zoom || keys[0].Value <= 0 ||
                keys.Max(key => key.Value) / Math.Max(1e-6, keys.Min(key => key.Value)) < DiveZoom)
            {
                continue;
            }

            // For zoom values 1, 1.5, 3, 8 the cut index is 2, the first key at double the opening
            // value, so the dive starts at key 1. The index never passes the second-to-last key.
            int cutIndex = 1;
            while (cutIndex < keys.Count - 1 && keys[cutIndex].Value < keys[0].Value * 2)
            {
                cutIndex++;
            }

            double start = Time(keys[cutIndex - 1]);
            // The dive ends at the first opacity key, in track order, at or below 0.05 after the
            // start. Otherwise it ends at the last zoom key.
            double end = camera.Track("opacity")?.Keyframes
                .Where(key => key.Value <= 0.05 && Time(key) > start)
                .Select(Time).DefaultIfEmpty(Time(keys[^1])).First() ?? Time(keys[^1]);
            return (start, end);
        }

        return null;
    }

    /// <summary>
    /// What the entrance shows at: three tenths into it, six tenths, its last frame, the middle of the
    /// hold and the middle of the exit.
    /// </summary>
    private static long[] Moments(RecordingIntroTiming timing) =>
        [
            timing.EntranceDuration100Nanoseconds * 3 / 10,
            timing.EntranceDuration100Nanoseconds * 6 / 10,
            Math.Max(0, timing.EntranceDuration100Nanoseconds - 1),
            timing.EntranceDuration100Nanoseconds + timing.HoldDuration100Nanoseconds / 2,
            timing.Duration100Nanoseconds - timing.ExitDuration100Nanoseconds / 2,
        ];
}
