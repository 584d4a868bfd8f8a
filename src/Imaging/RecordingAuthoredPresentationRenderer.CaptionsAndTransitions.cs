/*
 * Draws timed captions onto a Skia canvas and composes transitions between two frames held as byte
 * buffers with 4 bytes per pixel and a shared row stride. DrawCaption turns a caption's fractional
 * rectangle and the current source time into enter/exit progress, opacity and a transform. It then
 * draws an optional panel, border or accent rule and passes the text to DrawAnimatedTextBlock.
 * That method may shrink the font with ResolveFittedFontSize, wraps the text with
 * BuildWrappedLines and draws it word by word, applying ResolveAnimationTransform to the whole
 * block or, for a staggered reveal, to each word. The transition helpers copy the fully revealed
 * edge region, blend a feathered band, or build crossfade, dip, zoom, push-with-blur and
 * light-leak frames, and they check the cancellation token while they work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging
{
    internal static partial class RecordingAuthoredPresentationRenderer
    {
        /// <summary>
        /// Caption X, Y, Width and Height are fractions of the output frame. For example, X = 0.1
        /// and Width = 0.5 on a 1920-wide output give a left edge of 192 and a right edge of 1152.
        /// The whole caption is drawn inside a Save/Restore pair, so its clip and transform do not
        /// leak to later drawing.
        /// </summary>
        private static void DrawCaption(SKCanvas canvas, RecordingCaptionEdit caption, long sourceTime100Nanoseconds, int width, int height, SKTypeface typeface)
        {
            var bounds = new SKRect(
                (float)(caption.X * width),
                (float)(caption.Y * height),
                (float)((caption.X + caption.Width) * width),
                (float)((caption.Y + caption.Height) * height));
            // A rectangle under 2 pixels in either direction would show nothing useful, so the
            // caption is skipped entirely.
            if (bounds.Width < 2f || bounds.Height < 2f)
            {
                return;
            }

            // Duration is held to at least 1 so the later divisions are always defined. Elapsed
            // and remaining are floored at 0, so a time before the start, or at or after the end,
            // yields zero rather than negative progress.
            long duration = Math.Max(1L, caption.End100NanosecondsExclusive - caption.Start100Nanoseconds);
            long elapsed = Math.Max(0L, sourceTime100Nanoseconds - caption.Start100Nanoseconds);
            long remaining = Math.Max(0L, caption.End100NanosecondsExclusive - sourceTime100Nanoseconds);
            (long enterPhase, long exitPhase) = caption.ResolvePhaseDurations();
            bool authored = caption.Treatment != RecordingCaptionTreatment.Legacy;
            // Authored treatments use the caption's own phase lengths, capped at one tick less
            // than the duration. The legacy treatment uses the shared constant, capped at a
            // quarter of the duration. For example, a legacy caption lasting 2,000,000 ticks gets
            // at most 500,000 ticks for each phase. Both results are kept at 1 or more.
            long enterDuration = authored
                ? Math.Max(1L, Math.Min(enterPhase, Math.Max(1L, duration - 1L)))
                : Math.Max(1L, Math.Min(CaptionEnterDuration100Nanoseconds, duration / 4L));
            long exitDuration = authored
                ? Math.Max(1L, Math.Min(exitPhase, Math.Max(1L, duration - 1L)))
                : Math.Max(1L, Math.Min(CaptionExitDuration100Nanoseconds, duration / 4L));
            // Enter progress grows with time since the start, and exit progress grows with the
            // time still left. Taking the smaller of the two for opacity makes the caption fade in
            // at the start and fade out near the end.
            double enterProgress = EvaluateEasing((double)elapsed / enterDuration, caption.Easing);
            double exitProgress = EvaluateEasing((double)remaining / exitDuration, caption.Easing);
            double opacity = Math.Min(enterProgress, exitProgress);
            // With no animation the caption is fully shown for its whole window, and every
            // progress value is pinned to 1.
            if (caption.Animation == RecordingPresentationAnimation.None)
            {
                opacity = 1d;
                enterProgress = 1d;
                exitProgress = 1d;
            }

            // The scale comes from the shorter side of the output, so portrait and landscape
            // frames of the same short side get the same text size. The result is floored at 8
            // pixels when the font is created below.
            float outputScale = ResolveOutputScale(Math.Min(width, height));
            float fontSize = CaptionSizeAt1080 * outputScale * caption.FontSizePercent / 100f;
            using var font = new SKFont(typeface, Math.Max(8f, fontSize), 1f, 0f);
            // Authored captions get a lower-third transform that also uses the computed opacity.
            // Legacy kinetic captions get an identity transform here, because their words move one
            // by one inside DrawAnimatedTextBlock. Other legacy captions use the generic transform
            // driven by enter progress.
            AnimationTransform transform = authored
                ? ResolveLowerThirdTransform(caption.Animation, enterProgress, opacity, outputScale)
                : caption.Animation == RecordingPresentationAnimation.KineticWords
                    ? new AnimationTransform(1d, 0d, 0d, 1d)
                    : ResolveAnimationTransform(caption.Animation, enterProgress, outputScale, CaptionRiseAt1080, SlideDistanceAt1080);

            // The clip is anti-aliased, and the scale is applied about the centre of the caption
            // rectangle. Both the scale and the translation therefore affect the panel, the rule
            // and the text together.
            canvas.Save();
            canvas.ClipRect(bounds, SKClipOperation.Intersect, true);
            if (transform.Scale != 1d)
            {
                canvas.Scale((float)transform.Scale, (float)transform.Scale, bounds.MidX, bounds.MidY);
            }
            canvas.Translate((float)transform.OffsetX, (float)transform.OffsetY);

            // A SoftPanel whose background colour is fully transparent falls back to a fixed dark
            // translucent fill, so that treatment always draws a panel.
            SKColor background = ToSkColor(caption.BackgroundColorBgra);
            if (caption.Treatment == RecordingCaptionTreatment.SoftPanel && background.Alpha == 0)
            {
                background = new SKColor(28, 28, 36, 196);
            }

            // Only the Legacy and SoftPanel treatments draw a panel, and only when its colour has
            // some alpha. The corner radius reuses the scaled rise distance.
            bool drawsPanel = caption.Treatment is RecordingCaptionTreatment.Legacy or RecordingCaptionTreatment.SoftPanel;
            if (drawsPanel && background.Alpha > 0)
            {
                using var panelPaint = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                    Color = WithAlpha(background, opacity)
                };
                float radius = CaptionRiseAt1080 * outputScale;
                canvas.DrawRoundRect(bounds, radius, radius, panelPaint);
                // SoftPanel adds a thin white outline at 14% of the caption opacity, at least 1
                // pixel wide.
                if (caption.Treatment == RecordingCaptionTreatment.SoftPanel)
                {
                    using var borderPaint = new SKPaint
                    {
                        IsAntialias = true,
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = Math.Max(1f, outputScale),
                        Color = WithAlpha(SKColors.White, opacity * 0.14)
                    };
                    canvas.DrawRoundRect(bounds, radius, radius, borderPaint);
                }
            }

            // AccentRule draws a vertical bar at least 3 pixels wide, 3 scaled pixels in from the
            // left edge and 10 scaled pixels in from the top and bottom. A corner radius of half
            // its width gives it rounded ends.
            float ruleWidth = caption.Treatment == RecordingCaptionTreatment.AccentRule ? Math.Max(3f, 4f * outputScale) : 0f;
            if (ruleWidth > 0f)
            {
                using var rulePaint = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                    Color = WithAlpha(ToSkColor(caption.AccentColorBgra), opacity)
                };
                var rule = new SKRect(
                    bounds.Left + 3f * outputScale,
                    bounds.Top + 10f * outputScale,
                    bounds.Left + 3f * outputScale + ruleWidth,
                    bounds.Bottom - 10f * outputScale);
                canvas.DrawRoundRect(rule, ruleWidth / 2f, ruleWidth / 2f, rulePaint);
            }

            // Minimal uses tight padding of 4 scaled pixels, while the other treatments use 14.
            // The accent rule adds a further left inset so the text clears the bar.
            float padding = caption.Treatment == RecordingCaptionTreatment.Minimal ? 4f * outputScale : 14f * outputScale;
            float ruleInset = ruleWidth > 0f ? CaptionRiseAt1080 * outputScale : 0f;
            var textBounds = new SKRect(bounds.Left + padding + ruleInset, bounds.Top + padding, bounds.Right - padding, bounds.Bottom - padding);
            // Heavy padding on a small caption can leave no room, and then no text is drawn but
            // any panel or rule still shows.
            if (textBounds.Width > 1f && textBounds.Height > 1f)
            {
                // On the authored path the block's movement already comes from the lower-third
                // transform. The text itself therefore animates only when it is kinetic, to avoid
                // applying a second block-level motion.
                bool kinetic = caption.Animation == RecordingPresentationAnimation.KineticWords;
                RecordingPresentationAnimation authoredAnimation = kinetic ? RecordingPresentationAnimation.KineticWords : RecordingPresentationAnimation.None;
                if (caption.Treatment is RecordingCaptionTreatment.AccentRule or RecordingCaptionTreatment.Minimal)
                {
                    canvas.Save();
                    // Accent-rule and minimal treatments draw an offset copy in a contrasting colour at
                    // 68% of the opacity first, as a drop shadow, since they have no panel behind
                    // the text.
                    float shadowOffset = Math.Max(1f, 1.5f * outputScale);
                    canvas.Translate(shadowOffset, shadowOffset);
                    // The shadow call passes applyBlockTransform false and clipToBounds true. The
                    // font is not refitted, so text that overflows textBounds is clipped instead
                    // of shrunk. Its colour is the contrasting text colour at 68% of the caption
                    // opacity.
                    DrawAnimatedTextBlock(canvas, caption.Text, font, WithAlpha(ResolveContrastingText(caption.TextColorBgra), opacity * 0.68), textBounds, authoredAnimation, caption.Easing, elapsed, enterDuration, CaptionRiseAt1080 * outputScale, kinetic, caption.Alignment, false, true);
                    canvas.Restore();
                }
                // Authored captions use the combined opacity for the text colour. Legacy captions
                // use exit progress only, with the caption's own animation passed in to handle the
                // entry side.
                DrawAnimatedTextBlock(canvas, caption.Text, font, WithAlpha(ToSkColor(caption.TextColorBgra), authored ? opacity : exitProgress), textBounds, authored ? authoredAnimation : caption.Animation, caption.Easing, elapsed, enterDuration, CaptionRiseAt1080 * outputScale, kinetic, caption.Alignment, false, true);
            }
            canvas.Restore();
        }

        /// <summary>
        /// Draws wrapped text centred vertically in bounds. It changes font.Size while working and
        /// sets it back to the caller's size on both normal return paths that follow wrapping. When
        /// forceWordStagger is set, each word gets its own transform instead of one transform for
        /// the whole block.
        /// </summary>
        private static void DrawAnimatedTextBlock(
            SKCanvas canvas,
            string text,
            SKFont font,
            SKColor color,
            SKRect bounds,
            RecordingPresentationAnimation animation,
            RecordingPresentationEasing easing,
            long elapsed100Nanoseconds,
            long enterDuration100Nanoseconds,
            float riseDistancePixels,
            bool forceWordStagger,
            RecordingCaptionAlignment alignment = RecordingCaptionAlignment.Center,
            bool applyBlockTransform = true,
            bool clipToBounds = false)
        {
            // Null, empty or whitespace-only text, or bounds at most 1 pixel in either direction,
            // draw nothing and leave the font untouched.
            if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 1f || bounds.Height <= 1f)
            {
                return;
            }

            // The caller's size is kept so it can be restored at the end. It is floored at 0.1 so
            // that measuring never runs with a zero size.
            float originalSize = Math.Max(0.1f, font.Size);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
            // When clipping is on, the given size is kept and any overflow is cut off by the clip.
            // Otherwise the font is shrunk until the wrapped block fits.
            if (!clipToBounds)
            {
                font.Size = ResolveFittedFontSize(text, font, paint, bounds);
            }

            List<WrappedLine> lines = BuildWrappedLines(text, font, paint, bounds.Width);
            if (lines.Count == 0)
            {
                font.Size = originalSize;
                return;
            }

            SKFontMetrics metrics = font.Metrics;
            // Skia reports Ascent as a negative number, so Descent minus Ascent is the full glyph
            // height. For example, ascent -40 and descent 10 give 50, and the 1.16 factor makes a
            // line height of 58. The block is then centred on the vertical midpoint of bounds.
            float lineHeight = Math.Max(1f, (metrics.Descent - metrics.Ascent) * 1.16f);
            float blockHeight = lineHeight * lines.Count;
            float lineTop = bounds.MidY - blockHeight / 2f;
            // Progress is elapsed time over enter duration, clamped to the range 0 to 1. The
            // divisor is kept at 1 or more.
            double progress = Math.Clamp((double)elapsed100Nanoseconds / Math.Max(1L, enterDuration100Nanoseconds), 0d, 1d);
            AnimationTransform blockTransform = ResolveAnimationTransform(animation, EvaluateEasing(progress, easing), 1f, riseDistancePixels, SlideDistanceAt1080);

            canvas.Save();
            if (clipToBounds)
            {
                canvas.ClipRect(bounds, SKClipOperation.Intersect, true);
            }
            // The block-wide transform is skipped when words stagger, because each word then
            // carries its own offset and scale.
            if (applyBlockTransform && !forceWordStagger)
            {
                if (blockTransform.Scale != 1d)
                {
                    canvas.Scale((float)blockTransform.Scale, (float)blockTransform.Scale, bounds.MidX, bounds.MidY);
                }
                canvas.Translate((float)blockTransform.OffsetX, (float)blockTransform.OffsetY);
            }

            int wordIndex = 0;
            // Blank lines contribute no words. The count is floored at 1, which keeps the stagger
            // arithmetic below free of division by zero.
            int wordCount = Math.Max(1, lines.Sum(line => line.Words.Count));
            foreach (WrappedLine line in lines)
            {
                // Left alignment starts at the left edge, right alignment places the line's
                // measured width against the right edge, and any other value centres the line.
                float x = alignment switch
                {
                    RecordingCaptionAlignment.Left => bounds.Left,
                    RecordingCaptionAlignment.Right => bounds.Right - line.Width,
                    _ => bounds.MidX - line.Width / 2f
                };
                // Subtracting the negative ascent moves the baseline down from the top of the line
                // by the ascent height.
                float baseline = lineTop - metrics.Ascent;
                foreach (string word in line.Words)
                {
                    float wordWidth = font.MeasureText(word, paint);
                    double wordProgress = progress;
                    if (forceWordStagger)
                    {
                        // The stagger spreads word start times over a span of 0.055 per extra
                        // word, capped at 0.42. Each word's progress is rescaled over what
                        // remains, so the last word finishes exactly at progress 1. For 5 words,
                        // the span is 0.22 and the last word starts at 0.22; at block progress
                        // 0.61 it reaches (0.61 - 0.22) / 0.78 = 0.5. From 9 words upward the span
                        // stays at 0.42.
                        double staggerSpan = Math.Min(0.42, Math.Max(0d, wordCount - 1) * 0.055);
                        double wordDelay = wordCount <= 1 ? 0d : staggerSpan * wordIndex / (wordCount - 1);
                        wordProgress = Math.Clamp((progress - wordDelay) / Math.Max(0.01, 1d - staggerSpan), 0d, 1d);
                    }

                    double easedProgress = EvaluateEasing(wordProgress, easing);
                    AnimationTransform wordTransform = ResolveAnimationTransform(animation, easedProgress, 1f, riseDistancePixels, SlideDistanceAt1080);
                    // When the block transform is off, the word opacity is capped at 1 before it
                    // is applied to the colour.
                    paint.Color = WithAlpha(color, applyBlockTransform ? wordTransform.Opacity : Math.Min(1d, wordTransform.Opacity));
                    canvas.Save();
                    // A staggered word is shifted first and then scaled about the midpoint of its
                    // own baseline, so it grows in place instead of drifting toward the block
                    // centre.
                    if (forceWordStagger)
                    {
                        canvas.Translate((float)wordTransform.OffsetX, (float)wordTransform.OffsetY);
                        if (wordTransform.Scale != 1d)
                        {
                            canvas.Scale((float)wordTransform.Scale, (float)wordTransform.Scale, x + wordWidth / 2f, baseline);
                        }
                    }
                    canvas.DrawText(word, x, baseline, SKTextAlign.Left, font, paint);
                    canvas.Restore();
                    // The advance uses the same space width that BuildWrappedLines used to measure
                    // the line. This keeps the drawn words within the width that the alignment
                    // step assumed.
                    x += wordWidth + line.SpaceWidth;
                    wordIndex++;
                }
                lineTop += lineHeight;
            }

            canvas.Restore();
            font.Size = originalSize;
        }

        /// <summary>
        /// Shrinks the font size in up to 10 rounds until the wrapped block fits bounds. Each round
        /// scales the size by the tighter of the width and height ratios, times 0.97 so the next
        /// round lands slightly inside the limit, since rewrapping at a new size changes the line
        /// breaks. For example, at size 60 a 300-pixel block in a 200-pixel box whose width already
        /// fits gives ratio 0.667, and the next try is about 38.8. The loop stops once the ratio
        /// reaches 0.995. font.Size is left at the returned size.
        /// </summary>
        private static float ResolveFittedFontSize(string text, SKFont font, SKPaint paint, SKRect bounds)
        {
            float size = Math.Max(0.1f, font.Size);
            for (int attempt = 0; attempt < 10; attempt++)
            {
                font.Size = size;
                List<WrappedLine> lines = BuildWrappedLines(text, font, paint, bounds.Width);
                // Text with no wrappable words has nothing to fit, so the current size is
                // accepted.
                if (lines.Count == 0)
                {
                    return size;
                }

                SKFontMetrics metrics = font.Metrics;
                float blockHeight = Math.Max(0.1f, (metrics.Descent - metrics.Ascent) * 1.16f) * lines.Count;
                float widestLine = lines.Max(line => line.Width);
                // A line can be wider than bounds only when it holds a single word too long to
                // wrap. In that case the width ratio drives the shrink.
                float widthRatio = widestLine <= bounds.Width ? 1f : Math.Max(0.01f, bounds.Width / widestLine);
                float heightRatio = blockHeight <= bounds.Height ? 1f : Math.Max(0.01f, bounds.Height / blockHeight);
                float ratio = Math.Min(widthRatio, heightRatio);
                if (ratio >= 0.995f)
                {
                    return size;
                }
                size = Math.Max(0.1f, size * ratio * 0.97f);
            }

            font.Size = size;
            return size;
        }

        /// <summary>
        /// Greedy word wrap. Carriage returns are removed so CRLF and LF both split paragraphs.
        /// Runs of spaces collapse because empty entries are dropped. A word wider than
        /// maximumWidth still gets a line of its own, because a break only happens when the current
        /// line already has a word. Each WrappedLine stores its words, its measured width including
        /// spaces, and the space width.
        /// </summary>
        private static List<WrappedLine> BuildWrappedLines(string text, SKFont font, SKPaint paint, float maximumWidth)
        {
            var lines = new List<WrappedLine>();
            float spaceWidth = font.MeasureText(" ", paint);
            foreach (string paragraph in text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n', StringSplitOptions.None))
            {
                string[] words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    // A blank paragraph becomes an empty line only after some line exists. Leading
                    // blank lines are therefore dropped, while blank lines between or after
                    // paragraphs keep their vertical space.
                    if (lines.Count > 0)
                    {
                        lines.Add(new WrappedLine(Array.Empty<string>(), 0f, spaceWidth));
                    }
                    continue;
                }

                var current = new List<string>();
                float currentWidth = 0f;
                foreach (string word in words)
                {
                    float wordWidth = font.MeasureText(word, paint);
                    float candidateWidth = current.Count == 0 ? wordWidth : currentWidth + spaceWidth + wordWidth;
                    // The line breaks before the word that would push it past the limit, and that
                    // word starts the next line with its own width.
                    if (current.Count > 0 && candidateWidth > maximumWidth)
                    {
                        lines.Add(new WrappedLine(current.ToArray(), currentWidth, spaceWidth));
                        current.Clear();
                        currentWidth = wordWidth;
                        current.Add(word);
                    }
                    else
                    {
                        currentWidth = candidateWidth;
                        current.Add(word);
                    }
                }

                if (current.Count > 0)
                {
                    lines.Add(new WrappedLine(current.ToArray(), currentWidth, spaceWidth));
                }
            }
            return lines;
        }

        /// <summary>
        /// Maps eased progress to opacity, horizontal offset, vertical offset and scale, in that
        /// argument order. Progress is clamped to 0 to 1 first. At progress 0.25, SlideLeft sits
        /// 0.75 of the slide distance to the left at 25% opacity. KineticWords and the default case
        /// rise from below by the remaining fraction of the rise distance. ScaleFade grows from
        /// 0.96 to full size, and KineticWords from 0.985.
        /// </summary>
        private static AnimationTransform ResolveAnimationTransform(RecordingPresentationAnimation animation, double progress, float outputScale, float riseDistance, float slideDistance)
        {
            double clamped = Math.Clamp(progress, 0d, 1d);
            return animation switch
            {
                RecordingPresentationAnimation.None => new AnimationTransform(1d, 0d, 0d, 1d),
                RecordingPresentationAnimation.Fade => new AnimationTransform(clamped, 0d, 0d, 1d),
                RecordingPresentationAnimation.SlideLeft => new AnimationTransform(clamped, -(1d - clamped) * slideDistance * outputScale, 0d, 1d),
                RecordingPresentationAnimation.ScaleFade => new AnimationTransform(clamped, 0d, 0d, 0.96 + 0.04 * clamped),
                RecordingPresentationAnimation.KineticWords => new AnimationTransform(clamped, 0d, (1d - clamped) * riseDistance * outputScale, 0.985 + 0.015 * clamped),
                _ => new AnimationTransform(clamped, 0d, (1d - clamped) * riseDistance * outputScale, 1d)
            };
        }

        /// <summary>
        /// Copies the leftmost incomingPixels columns of every row from incoming into destination,
        /// at 4 bytes per pixel, using stride to find each row. Checked arithmetic throws on
        /// overflow, and a width of zero or less copies nothing.
        /// </summary>
        private static void CopyLeftIncoming(byte[] destination, byte[] incoming, int height, int stride, int incomingPixels)
        {
            int rowBytes = checked(incomingPixels * 4);
            if (rowBytes <= 0)
            {
                return;
            }
            for (int row = 0; row < height; row++)
            {
                Buffer.BlockCopy(incoming, row * stride, destination, row * stride, rowBytes);
            }
        }

        private static void CopyRightIncoming(byte[] destination, byte[] incoming, int width, int height, int stride, int incomingPixels)
        {
            int rowBytes = checked(incomingPixels * 4);
            if (rowBytes <= 0)
            {
                return;
            }
            // The copied run on each row starts incomingPixels columns before the right edge of
            // the frame.
            int columnOffset = checked((width - incomingPixels) * 4);
            for (int row = 0; row < height; row++)
            {
                int rowOffset = row * stride;
                Buffer.BlockCopy(incoming, rowOffset + columnOffset, destination, rowOffset + columnOffset, rowBytes);
            }
        }

        private static void CopyTopIncoming(byte[] destination, byte[] incoming, int height, int stride, int incomingPixels)
        {
            // Rows follow each other at stride intervals, so the top rows form one contiguous
            // block and a single copy is enough. The row count is clamped to the range 0 to
            // height.
            int byteCount = checked(Math.Clamp(incomingPixels, 0, height) * stride);
            if (byteCount > 0)
            {
                Buffer.BlockCopy(incoming, 0, destination, 0, byteCount);
            }
        }

        private static void CopyBottomIncoming(byte[] destination, byte[] incoming, int height, int stride, int incomingPixels)
        {
            int rows = Math.Clamp(incomingPixels, 0, height);
            int byteCount = checked(rows * stride);
            if (byteCount <= 0)
            {
                return;
            }
            // The bottom rows start height minus rows strides into the buffer and run to the end
            // of the frame.
            int offset = checked((height - rows) * stride);
            Buffer.BlockCopy(incoming, offset, destination, offset, byteCount);
        }

        /// <summary>
        /// Blends the columns between the hard and soft boundaries, measured from the left edge.
        /// Columns left of start are not touched here. Alpha is resolved at each pixel centre,
        /// column + 0.5, relative to edge and halfFeather. End is clamped to be no less than start,
        /// so reversed inputs give an empty band.
        /// </summary>
        private static void BlendLeftFeather(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double edge, double halfFeather, int hardIncomingPixels, int softIncomingPixels, CancellationToken cancellation)
        {
            int start = Math.Clamp(hardIncomingPixels, 0, width);
            int end = Math.Clamp(softIncomingPixels, start, width);
            ForEachRowBand(end - start, height, (first, last) =>
            {
                for (int row = first; row < last; row++)
                {
                    int rowOffset = row * stride;
                    for (int column = start; column < end; column++)
                    {
                        double alpha = ResolveIncomingAlpha(column + 0.5, edge, halfFeather);
                        BlendPixel(destination, outgoing, incoming, rowOffset + column * 4, alpha);
                    }
                }
            }, cancellation);
        }

        /// <summary>
        /// Mirror of the left feather. The band lies softIncomingPixels to hardIncomingPixels in
        /// from the right edge, and distance is measured from that edge: on a 100-wide frame,
        /// column 99 is at 0.5.
        /// </summary>
        private static void BlendRightFeather(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double edge, double halfFeather, int hardIncomingPixels, int softIncomingPixels, CancellationToken cancellation)
        {
            int start = Math.Clamp(width - softIncomingPixels, 0, width);
            int end = Math.Clamp(width - hardIncomingPixels, start, width);
            ForEachRowBand(end - start, height, (first, last) =>
            {
                for (int row = first; row < last; row++)
                {
                    int rowOffset = row * stride;
                    for (int column = start; column < end; column++)
                    {
                        double alpha = ResolveIncomingAlpha(width - column - 0.5, edge, halfFeather);
                        BlendPixel(destination, outgoing, incoming, rowOffset + column * 4, alpha);
                    }
                }
            }, cancellation);
        }

        /// <summary>
        /// The band covers rows hardIncomingPixels to softIncomingPixels down from the top. Alpha
        /// depends only on the row, at its centre row + 0.5.
        /// </summary>
        private static void BlendTopFeather(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double edge, double halfFeather, int hardIncomingPixels, int softIncomingPixels, CancellationToken cancellation)
        {
            int startRow = Math.Clamp(hardIncomingPixels, 0, height);
            int endRow = Math.Clamp(softIncomingPixels, startRow, height);
            BlendFeatherRows(destination, outgoing, incoming, width, stride, startRow, endRow, row => ResolveIncomingAlpha(row + 0.5, edge, halfFeather), cancellation);
        }

        /// <summary>
        /// The band is measured up from the bottom, with the distance for a row taken as height -
        /// row - 0.5.
        /// </summary>
        private static void BlendBottomFeather(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double edge, double halfFeather, int hardIncomingPixels, int softIncomingPixels, CancellationToken cancellation)
        {
            int startRow = Math.Clamp(height - softIncomingPixels, 0, height);
            int endRow = Math.Clamp(height - hardIncomingPixels, startRow, height);
            BlendFeatherRows(destination, outgoing, incoming, width, stride, startRow, endRow, row => ResolveIncomingAlpha(height - row - 0.5, edge, halfFeather), cancellation);
        }

        /// <summary>
        /// Band indices from ForEachRowBand are relative to startRow. Alpha is computed once per
        /// row and applied to every pixel in it.
        /// </summary>
        private static void BlendFeatherRows(byte[] destination, byte[] outgoing, byte[] incoming, int width, int stride, int startRow, int endRow, Func<int, double> resolveAlpha, CancellationToken cancellation)
        {
            ForEachRowBand(width, endRow - startRow, (first, last) =>
            {
                for (int row = startRow + first; row < startRow + last; row++)
                {
                    double alpha = resolveAlpha(row);
                    int rowOffset = row * stride;
                    for (int column = 0; column < width; column++)
                    {
                        BlendPixel(destination, outgoing, incoming, rowOffset + column * 4, alpha);
                    }
                }
            }, cancellation);
        }

        private static void ComposeCrossfade(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double progress, CancellationToken cancellation)
        {
            // The pixel count is computed as a long so large frames cannot overflow int. Frames at
            // or above the threshold go to BlendUniform. Smaller ones are blended pixel by pixel,
            // with cancellation checked once per row.
            if ((long)width * height >= BlendTablePixelThreshold)
            {
                BlendUniform(destination, outgoing, incoming, width, height, stride, progress, cancellation);
                return;
            }

            for (int row = 0; row < height; row++)
            {
                cancellation.ThrowIfCancellationRequested();
                int rowOffset = checked(row * stride);
                for (int column = 0; column < width; column++)
                {
                    BlendPixel(destination, outgoing, incoming, checked(rowOffset + column * 4), progress);
                }
            }
        }

        /// <summary>
        /// The first half fades the outgoing frame toward dipColor and the second half brings the
        /// incoming frame back from it. Progress 0.25 gives phase 0.5 and half the outgoing frame,
        /// while 0.75 gives half the incoming frame. At exactly 0.5 the incoming amount is 0, so
        /// the frame is the plain colour.
        /// </summary>
        private static void ComposeDipToColor(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double progress, SKColor dipColor, CancellationToken cancellation)
        {
            bool secondHalf = progress >= 0.5;
            double phase = Math.Clamp(secondHalf ? (progress - 0.5) * 2d : progress * 2d, 0d, 1d);
            byte[] source = secondHalf ? incoming : outgoing;
            double sourceAmount = secondHalf ? phase : 1d - phase;
            BlendWithColorUniform(destination, source, width, height, stride, dipColor, sourceAmount, cancellation);
        }

        private static void ComposeZoom(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double progress, double intensity, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            int frameBytes = checked(stride * height);
            using RecordingFrameLease outgoingLease = RecordingFrameLease.CopyIfAliased(destination, outgoing, frameBytes);
            using RecordingFrameLease incomingLease = RecordingFrameLease.CopyIfAliased(destination, incoming, frameBytes);
            byte[] outgoingFrame = outgoingLease.Or(outgoing);
            byte[] incomingFrame = incomingLease.Or(incoming);
            // The outgoing frame grows from scale 1 to 1 + zoomAmount while the incoming frame
            // grows from 1 - zoomAmount to 1. With zoomAmount 0.1 at progress 0.5, the scales are
            // 1.05 and 0.95. The layer opacities cross from the outgoing frame to the incoming
            // one.
            double zoomAmount = Lerp(0.035, 0.12, Math.Clamp(intensity, 0d, 1d));
            double outgoingScale = 1d + zoomAmount * progress;
            double incomingScale = 1d - zoomAmount + zoomAmount * progress;
            RasterizeTransitionLayers(destination, width, height, stride, new[]
            {
                ScaledTransitionLayer(outgoingFrame, width, height, outgoingScale, 1d - progress),
                ScaledTransitionLayer(incomingFrame, width, height, incomingScale, progress)
            }, cancellation);
            cancellation.ThrowIfCancellationRequested();
        }

        private static void ComposeRefinedZoom(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double progress, double intensity, double focalX, double focalY, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            int frameBytes = checked(stride * height);
            using RecordingFrameLease outgoingLease = RecordingFrameLease.CopyIfAliased(destination, outgoing, frameBytes);
            using RecordingFrameLease incomingLease = RecordingFrameLease.CopyIfAliased(destination, incoming, frameBytes);
            byte[] outgoingFrame = outgoingLease.Or(outgoing);
            byte[] incomingFrame = incomingLease.Or(incoming);
            double clampedProgress = Math.Clamp(progress, 0d, 1d);
            double clampedIntensity = Math.Clamp(intensity, 0d, 1d);
            double zoomAmount = Lerp(0.028, 0.095, clampedIntensity);
            double outgoingScale = 1d + zoomAmount * clampedProgress;
            // Unlike ComposeZoom, the incoming frame starts enlarged by 1 + zoomAmount and settles
            // to 1, so neither layer is ever smaller than the frame. Both are scaled about the
            // focal point into rented buffers and then crossfaded into destination.
            double incomingScale = 1d + zoomAmount * (1d - clampedProgress);
            using RecordingFrameLease scaledOutgoingLease = RecordingFrameLease.Rent(frameBytes);
            using RecordingFrameLease scaledIncomingLease = RecordingFrameLease.Rent(frameBytes);
            byte[] scaledOutgoing = scaledOutgoingLease.Buffer;
            byte[] scaledIncoming = scaledIncomingLease.Buffer;
            RenderScaledTransitionFrameAtFocal(scaledOutgoing, outgoingFrame, width, height, stride, outgoingScale, focalX, focalY, cancellation);
            RenderScaledTransitionFrameAtFocal(scaledIncoming, incomingFrame, width, height, stride, incomingScale, focalX, focalY, cancellation);
            ComposeCrossfade(destination, scaledOutgoing, scaledIncoming, width, height, stride, clampedProgress, cancellation);
            double fastPhase = ResolveTransitionFastPhase(clampedProgress);
            if (fastPhase > 0d)
            {
                // The blur strength is damped on small frames. The factor is the larger dimension
                // times zoomAmount over 180, clamped to the range 0.15 to 1. For example, 1920
                // with 0.095 gives 182.4 / 180, clamped to 1, while 640 with 0.028 gives about
                // 0.0996, raised to 0.15.
                double sizeFactor = Math.Clamp(Math.Max(width, height) * zoomAmount / 180d, 0.15, 1d);
                ApplySafeTransitionBlur(destination, width, height, stride, Lerp(0.7, 2.4, clampedIntensity) * fastPhase * sizeFactor, cancellation);
            }
            cancellation.ThrowIfCancellationRequested();
        }

        private static void ComposeWhipPan(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double progress, RecordingWipeDirection direction, double intensity, CancellationToken cancellation)
        {
            // The push is composed first, and the trail blur then works on that composed frame in
            // destination.
            ComposePush(destination, outgoing, incoming, width, height, stride, progress, direction, cancellation);
            ApplyDirectionalTrailBlur(destination, width, height, stride, progress, direction, intensity, cancellation);
        }

        private static void ComposeRefinedWhipPan(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double progress, RecordingWipeDirection direction, double intensity, CancellationToken cancellation)
        {
            double clampedProgress = Math.Clamp(progress, 0d, 1d);
            ComposePush(destination, outgoing, incoming, width, height, stride, clampedProgress, direction, cancellation);
            // The refined version adds blur only while the fast phase is positive, so parts of the
            // move stay sharp.
            double fastPhase = ResolveTransitionFastPhase(clampedProgress);
            if (fastPhase <= 0d)
            {
                return;
            }
            ApplyRefinedDirectionalTrailBlur(destination, width, height, stride, direction, Math.Clamp(intensity, 0d, 1d), fastPhase, cancellation);
        }

        private static void ComposeBlur(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double progress, double intensity, CancellationToken cancellation)
        {
            ComposeCrossfade(destination, outgoing, incoming, width, height, stride, progress, cancellation);
            // The blur strength follows a sine arch: 0 at both ends and 1 at progress 0.5. Near
            // the ends the result stays a plain crossfade.
            double strength = Math.Sin(Math.PI * Math.Clamp(progress, 0d, 1d));
            if (strength <= 0.001)
            {
                return;
            }

            double clampedIntensity = Math.Clamp(intensity, 0d, 1d);
            float blurRadius = (float)(1d + Lerp(5d, 15d, clampedIntensity) * strength);
            // Layer opacity is rounded to a byte value before being turned back into a fraction.
            // The crossfaded destination is then blurred and drawn over itself, on a rectangle
            // that extends overscan pixels past every edge, so the blur does not darken the
            // borders.
            float layerOpacity = ToAlphaByte(Lerp(0.48, 0.88, clampedIntensity) * strength) / 255f;
            float overscan = (float)(2d + Lerp(7d, 18d, clampedIntensity) * strength);
            RasterizeBlurredTransitionLayer(destination, width, height, stride, new TransitionLayer(destination, -overscan, -overscan, width + overscan, height + overscan, layerOpacity), blurRadius, cancellation);
            cancellation.ThrowIfCancellationRequested();
        }

        private static void ComposeLightLeak(byte[] destination, byte[] outgoing, byte[] incoming, int width, int height, int stride, double progress, double intensity, uint colorBgra, RecordingTransitionColorMode colorMode, int seed, CancellationToken cancellation)
        {
            ComposeCrossfade(destination, outgoing, incoming, width, height, stride, progress, cancellation);
            cancellation.ThrowIfCancellationRequested();
            double clampedIntensity = Math.Clamp(intensity, 0d, 1d);
            // As progress runs from 0 to 1, the glow centre sweeps from 10% left of the frame to
            // 10% beyond its right edge. Its height comes from the seed, and its strength follows
            // the same sine arch scaled by intensity.
            double strength = Math.Sin(Math.PI * Math.Clamp(progress, 0d, 1d)) * Lerp(0.42, 1d, clampedIntensity);
            double seedUnit = ResolveSeedUnit(seed);
            var center = new SKPoint(
                (float)Lerp(-width * 0.1, width * 1.1, progress),
                (float)(height * Lerp(0.36, 0.62, seedUnit)));
            float radius = Math.Max(width, height) * (float)Lerp(0.48, 0.72, clampedIntensity);
            SKColor authoredColor = ToSkColor(colorBgra);
            // AutoPalette always uses the built-in warm colours and Authored always uses
            // colorBgra. Any other mode uses colorBgra unless it equals 0xFF000000.
            bool useAuthoredColor = colorMode switch
            {
                RecordingTransitionColorMode.AutoPalette => false,
                RecordingTransitionColorMode.Authored => true,
                _ => colorBgra != 0xFF000000u
            };
            // The three gradient stops fade in alpha from core to glow to fringe, ending in
            // transparent. The stop positions come from LightLeakGradientStops.
            SKColor core = useAuthoredColor ? WithAlpha(authoredColor, 0.84 * strength) : new SKColor(255, 246, 214, ToAlphaByte(0.88 * strength));
            SKColor glow = useAuthoredColor ? WithAlpha(authoredColor, 0.48 * strength) : new SKColor(255, 154, 74, ToAlphaByte(0.46 * strength));
            SKColor fringe = useAuthoredColor ? WithAlpha(authoredColor, 0.16 * strength) : new SKColor(210, 64, 122, ToAlphaByte(0.16 * strength));
            SKColor[] colors = { core, glow, fringe, SKColors.Transparent };
            using SKShader shader = SKShader.CreateRadialGradient(center, radius, colors, LightLeakGradientStops, SKShaderTileMode.Clamp);
            // The shader is created once and shared by every strip the callback paints. Its using
            // scope lasts until DrawTransitionStrips has returned.
            DrawTransitionStrips(destination, width, height, stride, canvas =>
            {
                using var paint = new SKPaint
                {
                    IsAntialias = true,
                    Shader = shader
                };
                canvas.DrawRect(0, 0, width, height, paint);
            }, cancellation);
            cancellation.ThrowIfCancellationRequested();
        }
    }
}
