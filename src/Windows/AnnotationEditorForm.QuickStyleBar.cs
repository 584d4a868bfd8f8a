/*
 * Paints a rounded bar of eight quick-style cells: three size dots, a hue-ring color button and
 * four text cells with chevrons. It also animates a change of size as liquid pouring from the old
 * dot into the new one. OnPaint draws the background and, while a pour runs, evaluates the pour
 * once per frame into the _frame fields that PaintPourHighlight, PaintSizeDot and PaintPour all
 * read. StartPour builds the starting state from rest through SettledStart, or by freezing the
 * running frame with SnapshotPour. It then runs a linear animation whose ticks repaint only the
 * size band. Dot sizes are tracked as mass, with Mass and Radius converting between the two, so
 * merging and draining keep the amount of liquid consistent.
 */
using System.Drawing.Drawing2D;
namespace GaldaVio.Windows;
internal sealed partial class AnnotationEditorForm
{
    private sealed partial class QuickStyleBar : Control
    {
        /// <summary>
        /// The order sets the cell indices: OnPaint treats 0 to 2 as size dots, 3 as the color
        /// button and the rest as text cells, and the array length bounds the paint loop.
        /// </summary>
        private static readonly string[] CellNames =
        {
            "Small size", "Medium size", "Large size", "Color", "Font", "Font style", "Font size in pixels", "Text effect",
        };

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            // Nothing is painted until a theme has been assigned; reading the field once keeps one
            // palette for the whole paint.
            EditorThemePalette? theme = _theme;
            if (theme is null)
            {
                return;
            }

            // Layout has to be current before _cells and _dividers are read below.
            EnsureLayout();
            Graphics graphics = eventArgs.Graphics;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            float scale = DpiScale;
            bool onGlass = AeroGlass.IsOnGlass(this);
            // The outline is inset by half a scaled pixel on each side, and Math.Max keeps the
            // rectangle at least one pixel wide and tall when the control is tiny.
            using (GraphicsPath shape = GaldaVioSurfacePanel.CreateRoundedPath(new RectangleF(scale * 0.5f, scale * 0.5f, Math.Max(1f, Width - scale), Math.Max(1f, Height - scale)), 10f * scale))
            {
                // The fill is skipped when AeroGlass.IsRendered is true; otherwise glass gets a
                // frosted button colour and the plain theme gets PanelBottom.
                if (!AeroGlass.IsRendered(this))
                {
                    using SolidBrush glassFrost = new(onGlass ? AeroGlass.FrostFill(theme.Button) : theme.PanelBottom);
                    graphics.FillPath(glassFrost, shape);
                }
            }

            // Read once so every cell sees the same pour state; the frame is evaluated before any
            // cell is painted because PaintSizeDot reads _frameRing.
            bool pouring = Pouring;
            if (pouring)
            {
                // Fills _frameRadius, _frameRing and _frameDrops for the current progress and
                // returns how many drops are valid; PaintPour reuses this same frame later in the
                // paint.
                _frameDropCount = EvaluatePour(_pourProgress, _frameRadius, _frameRing, _frameDrops, out _frameHighlightAt, out _frameHighlightAlpha);
                // Drawn before the cells so the sliding highlight sits under the dots, standing in
                // for the selection highlight that is suppressed below.
                PaintPourHighlight(graphics, theme, scale, onGlass);
            }

            for (int cell = 0; cell < CellNames.Length; cell++)
            {
                if (!IsCellShown(cell))
                {
                    continue;
                }

                RectangleF highlight = RectangleF.Inflate(_cells[cell], -2f * scale, -2f * scale);
                // During a pour no cell counts as selected, so the static highlight and the filled
                // dot give way to the animated ones.
                bool selected = IsCellSelected(cell) && !pouring;
                bool active = selected || cell == _pressed || cell == _open;
                // Pressed, open or selected cells get full strength; others fade with hover, e.g.
                // a hover level of 0.4 on a wash of alpha 200 gives alpha 80.
                float level = active ? 1f : _hoverFade.Level(cell);
                if (level > 0f && IsCellEnabled(cell))
                {
                    Color wash = active ? theme.ButtonActive : theme.ButtonHover;
                    Color style = onGlass ? AeroGlass.FrostFill(wash) : wash;
                    using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(highlight, 7f * scale);
                    using SolidBrush brush = new(Color.FromArgb((int)Math.Round(style.A * level), style));
                    graphics.FillPath(brush, path);
                }

                // Cells 0 to 2 are the size dots, and their index also picks the dot radius.
                if (cell < 3)
                {
                    PaintSizeDot(graphics, highlight, cell, selected, theme, scale);
                }
                else if (cell == 3)
                {
                    PaintColorButton(graphics, highlight, theme, scale);
                }
                else
                {
                    PaintTextCell(graphics, cell, highlight, theme, scale);
                }
            }

            // The liquid is painted after the cells so it covers the ringed dots.
            if (pouring)
            {
                PaintPour(graphics, theme, scale);
            }

            using Pen divider = new(theme.Divider, Math.Max(1f, scale));
            foreach (float x in _dividers)
            {
                // Dividers span the middle 44 percent of the height, from 28 to 72 percent.
                graphics.DrawLine(divider, x, Height * 0.28f, x, Height * 0.72f);
            }
        }

        /// <summary>
        /// The diameter grows by 4.5 per step and is then halved: at scale 1 the radii are 3, 5.25
        /// and 7.5.
        /// </summary>
        private static float DotRadius(int index, float scale) => (6f + index * 4.5f) * scale / 2f;

        private void PaintSizeDot(Graphics graphics, RectangleF cell, int index, bool selected, EditorThemePalette theme, float scale)
        {
            float radius = DotRadius(index, scale);
            PointF center = new(cell.Left + cell.Width / 2f, cell.Top + cell.Height / 2f);
            RectangleF bounds = new(center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
            // A selected dot is a solid disc in the text colour, and the early return skips the
            // ring.
            if (selected)
            {
                using SolidBrush brush = new(theme.Text);
                graphics.FillEllipse(brush, bounds);
                return;
            }

            // Outside a pour the ring is fully opaque; during one its alpha follows this frame's
            // ring weight, e.g. 0.5 gives alpha of about 128.
            float ring = Pouring ? Clamp01(_frameRing[index]) : 1f;
            if (ring <= 0.01f)
            {
                return;
            }

            // Unselected rings brighten from the muted colour toward the text colour with hover.
            Color color = UiMotion.Blend(theme.MutedText, theme.Text, _hoverFade.Level(index));
            using Pen pen = new(Color.FromArgb((int)Math.Round(ring * 255f), color), 1.5f * scale);
            graphics.DrawEllipse(pen, bounds);
        }

        private void PaintColorButton(Graphics graphics, RectangleF cell, EditorThemePalette theme, float scale)
        {
            PointF center = new(cell.Left + cell.Width / 2f, cell.Top + cell.Height / 2f);
            // 36 arcs of 10 degrees each make up the full ring.
            const int steps = 36;

            // The hue wheel, drawn as short overlapping arcs around a ring.
            float radius = 10f * scale;
            float width = 2.6f * scale;
            // Inset by half the pen width so the outer edge of the stroke stays on the scaled
            // 10-pixel radius.
            RectangleF ring = new(
                center.X - radius + width / 2f, center.Y - radius + width / 2f,
                2f * radius - width, 2f * radius - width);
            for (int i = 0; i < steps; i++)
            {
                using Pen pen = new(QuickColorWheel.FromHsv(i * 360d / steps, 0.85d, 1.0d), width);
                // Each arc sweeps 11.2 degrees, 1.2 more than its step, so neighbours overlap and
                // no seams show; arc i has hue i times 10 degrees.
                graphics.DrawArc(pen, ring, -i * 360f / steps, -360f / steps - 1.2f);
            }

            // The chosen color sitting in the middle, read as the button's fill.
            float inner = 6.2f * scale;
            RectangleF fill = new(center.X - inner, center.Y - inner, 2f * inner, 2f * inner);
            using SolidBrush brush = new(Color.FromArgb(255, CurrentColor));
            graphics.FillEllipse(brush, fill);
            using Pen edge = new(UiMotion.Blend(theme.Button, theme.Text, 0.35f), Math.Max(1f, scale));
            graphics.DrawEllipse(edge, fill);
        }

        /// <summary>
        /// Font, face, size and effect as text cells with a small chevron. The font
        /// name is drawn in its own face.
        /// </summary>
        private void PaintTextCell(Graphics graphics, int cell, RectangleF bounds, EditorThemePalette theme, float scale)
        {
            QuickTextState? state = _text;
            // With no text state the text cells stay blank apart from their hover wash.
            if (state is null)
            {
                return;
            }

            // Created on first use and then reused for every text cell.
            _labelFont ??= AppTypography.Create(9f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body);
            bool enabled = IsCellEnabled(cell);
            // idle is the text colour; a disabled cell uses a dim mix 60 percent of the way toward
            // muted text.
            Color idle = enabled ? theme.Text : UiMotion.Blend(theme.Button, theme.MutedText, 0.6f);
            // The chevron and sparkle use label, which rests muted and rises to idle with hover;
            // an open or disabled cell uses idle directly.
            Color label = enabled && cell != _open
                ? UiMotion.Blend(theme.MutedText, idle, _hoverFade.Level(cell))
                : idle;
            float centerY = bounds.Top + bounds.Height / 2f;
            // The chevron sits 9 scaled pixels in from the right edge and points up while this
            // cell's panel is open.
            PaintChevron(graphics, new PointF(bounds.Right - 9f * scale, centerY), label, scale, cell == _open);

            float left = bounds.Left + 7f * scale;
            Font font = _labelFont;
            string text;
            switch ((QuickCell)cell)
            {
                case QuickCell.Font:
                    text = state.Font;
                    // Falls back to the label font when no preview family is set.
                    font = FamilyFont(state.PreviewFamily) ?? _labelFont;
                    break;
                case QuickCell.Face:
                    text = state.Face;
                    break;
                case QuickCell.FontSize:
                    text = state.Size;
                    break;
                // Cells other than Font, Face and FontSize land here: a sparkle is drawn in the
                // accent colour when an effect is set, and the text moves 16 scaled pixels right
                // to clear it.
                default:
                    PaintSparkle(graphics, new PointF(left + 6f * scale, centerY), state.HasEffect ? theme.Accent : label, scale);
                    left += 16f * scale;
                    text = state.Effect;
                    break;
            }

            // The text stops 17 scaled pixels short of the right edge to leave room for the
            // chevron, and the width is kept at least one pixel.
            RectangleF area = new(left, bounds.Top, Math.Max(1f, bounds.Right - 17f * scale - left), bounds.Height);
            AppTypography.DrawText(graphics, text, font, Rectangle.Round(area), idle, StringAlignment.Near, StringAlignment.Center, false, true);
        }

        /// <summary>
        /// The family's own face, kept until a different family is asked for.
        /// </summary>
        private Font? FamilyFont(string? family)
        {
            if (family is null)
            {
                return null;
            }

            // A case-insensitive match avoids rebuilding the font when only letter case differs;
            // the old font is disposed before the field takes the new one.
            if (!string.Equals(family, _familyFontName, StringComparison.OrdinalIgnoreCase))
            {
                _familyFont?.Dispose();
                _familyFont = QuickFontPreview.Create(family, 9.75f);
                _familyFontName = family;
            }

            return _familyFont;
        }

        // A chevron: two lines meeting at a point, pointing up while its panel is open
        // or down while it is not.
        private static void PaintChevron(Graphics graphics, PointF center, Color color, float scale, bool up)
        {
            // With up true, rise is negative, so both ends sit below the middle point and the
            // chevron points up.
            float reach = 3.2f * scale;
            float rise = (up ? -1.6f : 1.6f) * scale;
            using Pen pen = new(color, 1.4f * scale);
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            pen.LineJoin = LineJoin.Round;
            graphics.DrawLines(pen, new[]
            {
                new PointF(center.X - reach, center.Y - rise),
                new PointF(center.X, center.Y + rise),
                new PointF(center.X + reach, center.Y - rise),
            });
        }

        // Two four-point stars, a large one and a small one beside it.
        private static void PaintSparkle(Graphics graphics, PointF center, Color color, float scale)
        {
            using SolidBrush brush = new(color);
            using GraphicsPath path = new();
            // Both stars go into one path and are filled in one call, with the small one offset up
            // and to the right.
            AddSparkle(path, new PointF(center.X - 0.6f * scale, center.Y + 0.8f * scale), 5.6f * scale, 1.1f * scale);
            AddSparkle(path, new PointF(center.X + 4.4f * scale, center.Y - 4.2f * scale), 2.5f * scale, 0.5f * scale);
            graphics.FillPath(brush, path);
        }

        private static void AddSparkle(GraphicsPath path, PointF center, float reach, float waist)
        {
            PointF[] points = new PointF[4];
            for (int i = 0; i < 4; i++)
            {
                // The tips lie at -90, 0, 90 and 180 degrees: top, right, bottom and left.
                float angle = i * MathF.PI / 2f - MathF.PI / 2f;
                points[i] = new PointF(center.X + MathF.Cos(angle) * reach, center.Y + MathF.Sin(angle) * reach);
            }

            // Starting and closing a figure for each star keeps the two stars as separate shapes
            // inside the shared path.
            path.StartFigure();
            for (int i = 0; i < 4; i++)
            {
                // Each edge's control point sits on the diagonal between two tips at waist
                // distance; using it for both Bezier controls pulls the edge toward the centre and
                // gives the concave four-point shape.
                float angle = i * MathF.PI / 2f - MathF.PI / 4f;
                PointF middle = new(center.X + MathF.Cos(angle) * waist, center.Y + MathF.Sin(angle) * waist);
                path.AddBezier(points[i], middle, middle, points[(i + 1) % 4]);
            }

            path.CloseFigure();
        }

        /// <summary>
        /// A pour counts only while an animation handle exists and a target index is set; EndPour
        /// clears both.
        /// </summary>
        private bool Pouring => _pour is not null && _pourTo >= 0;

        private void StartPour(QuickSize? from, QuickSize? to)
        {
            // Read before cancelling, because clearing _pour makes Pouring false.
            bool interrupting = Pouring;
            _pour?.Cancel();
            _pour = null;
            // Nothing animates when the next size is not to pour, there is no target, the size
            // cells are hidden, the control cannot paint yet, motion is turned off or high
            // contrast is on; the state is only reset.
            if (!_pourNextSize || to is not { } target || !_showSizes || !Visible || !IsHandleCreated
                || !UiMotion.MovementEnabled || SystemInformation.HighContrast)
            {
                EndPour();
                return;
            }

            int toIndex = (int)target;
            // An interrupted pour restarts from its frozen current frame; otherwise it starts from
            // the settled dot at from, or from no dot (-1) when from is null.
            if (interrupting)
            {
                SnapshotPour();
            }
            else
            {
                SettledStart(from is { } f ? (int)f : -1, toIndex);
            }

            // Assigned after SnapshotPour, which still needs the old target in _pourTo.
            _pourTo = toIndex;

            // The pour lasts longer the farther the liquid has to travel.
            float travel = 0f;
            _startWeight = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i == toIndex || _startMass[i] <= 0.0f)
                {
                    continue;
                }

                _startWeight += _startMass[i];
                travel = Math.Max(travel, Math.Abs(i - toIndex));
            }

            for (int i = 0; i < _startDropCount; i++)
            {
                _startWeight += Mass(_startDrops[i].Radius);
                travel = Math.Max(travel, Math.Abs(_startDrops[i].At - toIndex));
            }

            // Too little liquid to flow: the target pops into place instead.
            _pourPops = Radius(_startWeight + _startMass[toIndex]) < 1f;
            // The duration is 380 ms plus 110 ms per slot of travel, with travel clamped to 0.5 to
            // 2 slots (1 to 2 when popping): travel 2 gives 600 ms, travel 1 gives 490 ms and a
            // pour with no travel gives 435 ms.
            _pourMs = (int)MathF.Round(380f + 110f * Math.Clamp(travel, _pourPops ? 1f : 0.5f, 2f));

            // Momentum carried over from the snapshot becomes a coasting distance,
            // capped at two slots either way.
            for (int i = 0; i < _startDropCount; i++)
            {
                // Speed in slots per millisecond times the duration gives a distance, e.g. 0.002
                // over 500 ms becomes 0.85 slots; from here on the Speed field holds that
                // distance.
                float coast = Math.Clamp(_startDrops[i].Speed * _pourMs * 0.85f, -2f, 2f);
                _startDrops[i] = _startDrops[i] with { Speed = coast };
            }

            // Progress starts at zero before the first tick, so a paint before then draws the
            // start state.
            _pourProgress = 0f;
            _pour = UiAnimation.Run(this, _pourMs, MotionEasing.Linear, progress =>
            {
                // Each tick invalidates only the size band.
                _pourProgress = progress;
                UiMotion.Invalidate(this, SizeBand());
            }, () =>
            {
                // On completion the pour state is reset first, and the band is repainted unless
                // the control has been disposed.
                EndPour();
                if (!IsDisposed)
                {
                    Invalidate(SizeBand());
                }
            });
        }

        private void EndPour()
        {
            _pour = null;
            _pourTo = -1;
            // Progress 1 and target -1 leave the pour idle once Pouring turns false.
            _pourProgress = 1f;
            _echoDot = -1;
        }

        /// <summary>
        /// The true settled state when the bar is shown and the pour starts from rest.
        /// </summary>
        private void SettledStart(int from, int target)
        {
            for (int i = 0; i < 3; i++)
            {
                // Masses are kept at scale 1 so they do not depend on DPI; only the from dot holds
                // liquid, and its ring is hidden because it shows as a solid disc.
                _startMass[i] = i == from ? Mass(DotRadius(i, 1f)) : 0f;
                _startRing[i] = i == from ? 0f : 1f;
            }

            _startDropCount = 0;
            // With no previous size the highlight starts on the target at alpha 0 and only fades
            // in.
            _startHighlightAt = from >= 0 ? from : target;
            _startHighlightAlpha = from >= 0 ? 1f : 0f;
            _echoDot = -1;
        }

        /// <summary>
        /// The visual state at the current progress, frozen so a new pour can start
        /// from it.
        /// </summary>
        private void SnapshotPour()
        {
            float t = _pourProgress;
            Span<float> radius = stackalloc float[3];
            Span<float> ring = stackalloc float[3];
            // backward holds the radii in its first three entries and the rings in its last three
            // for the earlier evaluation; before receives that evaluation's drops in the same
            // order as drops, because the same start state is walked.
            Span<float> backward = stackalloc float[6];
            Span<PourDrop> drops = stackalloc PourDrop[6];
            Span<PourDrop> before = stackalloc PourDrop[6];
            int count = EvaluatePour(t, radius, ring, drops, out float highlightAt, out float highlightAlpha);
            const float eps = 0.02f;
            // Looks back 0.02 of progress, or less near the start; at t 0 there is no earlier
            // frame and every speed becomes 0.
            float eased = Math.Min(t, eps);
            if (eased > 0f)
            {
                EvaluatePour(t - eased, backward[..3], backward[3..], before, out _, out _);
            }

            float rippleT = RippleProgress(t);
            float echoT = EchoProgress(t);
            // A ripple still spreading on the old target carries over as an echo on that dot from
            // the ripple's current progress; a running echo continues from where it is; otherwise
            // no echo remains.
            if (rippleT > 0f && rippleT < 1f)
            {
                _echoDot = _pourTo;
                _echoFrom = rippleT;
            }
            else if (echoT > 0f && echoT < 1f)
            {
                _echoFrom = echoT;
            }
            else
            {
                _echoDot = -1;
            }

            for (int i = 0; i < 3; i++)
            {
                // The frozen pools become the new start masses, in scale-1 units.
                _startMass[i] = Mass(radius[i]);
                _startRing[i] = ring[i];
            }

            int kept = 0;
            for (int i = 0; i < count; i++)
            {
                PourDrop drop = drops[i];
                // A drop that is small and near a pool folds into that pool's mass instead of
                // travelling on.
                int? landed = SinksInto(drop, radius);
                if (landed is { } merge)
                {
                    _startMass[merge] += Mass(drop.Radius);
                    continue;
                }

                // Drops that have all but vanished are discarded.
                if (drop.Radius < 0.01f)
                {
                    continue;
                }

                // The drop's speed, from where it was a moment earlier.
                float speed = eased > 0f && _pourMs > 0 ? (drop.At - before[i].At) / (eased * _pourMs) : 0f;
                drops[kept++] = drop with { Speed = speed };
            }

            // At most four drops are kept, so the start drops plus up to two draining pools fit
            // the six-entry buffers that EvaluatePour writes into.
            while (kept > 4)
            {
                kept = MergeClosestDrops(drops, kept);
            }

            drops[..kept].CopyTo(_startDrops);
            _startDropCount = kept;
            _startHighlightAt = highlightAt;
            _startHighlightAlpha = highlightAlpha;
        }

        /// <summary>
        /// The slot whose pool a small drop sinks into, when the drop sits close
        /// enough to it.
        /// </summary>
        private static int? SinksInto(PourDrop drop, ReadOnlySpan<float> radius)
        {
            // Drops of radius 1 or more are never absorbed.
            if (drop.Radius >= 1f)
            {
                return null;
            }

            // The nearest slot, clamped to 0 to 2.
            int slot = (int)Math.Clamp(MathF.Round(drop.At), 0f, 2f);
            // The distance in slots times 30 is compared with the pool's radius, taken as at least
            // 1, so a pool of radius 3 catches drops within 0.1 slots.
            return Math.Abs(drop.At - slot) * 30f <= Math.Max(radius[slot], 1f) ? slot : null;
        }

        /// <summary>
        /// Folds the closest pair of drops into one, keeping their combined mass.
        /// </summary>
        private static int MergeClosestDrops(Span<PourDrop> drops, int count)
        {
            int ai = 0;
            int bi = 1;
            float closest = float.MaxValue;
            // Exhaustive pair search; with at most six drops it stays small.
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    float gap = Math.Abs(drops[i].At - drops[j].At);
                    if (gap < closest)
                    {
                        closest = gap;
                        ai = i;
                        bi = j;
                    }
                }
            }

            float ma = Mass(drops[ai].Radius);
            float mb = Mass(drops[bi].Radius);
            // weight is the second drop's share of the mass, so position and speed lean toward the
            // heavier drop: masses 1 and 3 place the result three quarters of the way to the
            // second drop.
            float weight = mb / Math.Max(ma + mb, 1e-6f);
            // The radius comes from the summed mass, so the volume of liquid is kept; the stretch
            // takes the larger of the two.
            drops[ai] = new PourDrop(
                Lerp(drops[ai].At, drops[bi].At, weight),
                Radius(ma + mb),
                Math.Max(drops[ai].Stretch, drops[bi].Stretch),
                Lerp(drops[ai].Speed, drops[bi].Speed, weight));
            // The last drop fills the freed entry; when bi is already last this copies it onto
            // itself before the count shrinks.
            drops[bi] = drops[count - 1];
            return count - 1;
        }

        /// <summary>
        /// Evaluates the visible state for one frame and returns the number of drops
        /// written. Called for the frame itself and, when a pour is interrupted, a
        /// moment earlier to measure each drop's momentum.
        /// </summary>
        private int EvaluatePour(float t, Span<float> radius, Span<float> ring, Span<PourDrop> drops, out float highlightAt, out float highlightAlpha)
        {
            // Callers evaluate only while Pouring, so to is a valid index from 0 to 2.
            int to = _pourTo;
            float targetRadius = DotRadius(to, 1f);
            // The highlight slides across the first 85 percent of the pour and reaches full alpha
            // by 60 percent.
            highlightAt = Lerp(_startHighlightAt, to, EaseInOutCubic(Clamp01(t / 0.85f)));
            highlightAlpha = Lerp(_startHighlightAlpha, 1f, Smooth(0f, 0.6f, t));
            // Rings on the other dots fade in early (5 to 50 percent), while the target's ring
            // fades out late (45 to 90 percent) as it fills.
            float emptyRing = Smooth(0.05f, 0.5f, t);
            float liveRing = Smooth(0.45f, 0.9f, t);
            for (int i = 0; i < 3; i++)
            {
                ring[i] = i == to ? Lerp(_startRing[i], 0f, liveRing) : Lerp(_startRing[i], 1f, emptyRing);
                radius[i] = 0f;
            }

            // Pop case: everything else shrinks away over the first 40 percent while the target
            // grows straight to its size, and drops stop moving.
            if (_pourPops)
            {
                float fade = 1f - Smooth(0f, 0.4f, t);
                for (int i = 0; i < 3; i++)
                {
                    if (i != to)
                    {
                        radius[i] = Radius(_startMass[i] * fade);
                    }
                }

                // EaseOutBack runs from 0 to 1 but passes above 1 on the way, about 1.05 at t 0.8,
                // so the dot briefly overshoots.
                radius[to] = Lerp(Radius(_startMass[to]), targetRadius, EaseOutBack(t));
                for (int i = 0; i < _startDropCount; i++)
                {
                    drops[i] = _startDrops[i] with { Radius = Radius(Mass(_startDrops[i].Radius) * fade), Speed = 0f };
                }

                return _startDropCount;
            }

            // Sources drain from 2 to 55 percent, and the target fills from 55 to 98 percent.
            float emptyPool = Smooth(0.02f, 0.55f, t);
            float fill = Smooth(0.55f, 0.98f, t);
            float target = Mass(targetRadius);
            // A 12 percent swell peaks at t 0.9, where Smooth gives 0.5 and the sine is 1, and is
            // gone again at t 1.
            radius[to] = Radius(Lerp(_startMass[to], target, fill)) * (1f + 0.12f * MathF.Sin(MathF.PI * Smooth(0.8f, 1f, t)));
            // carry scales each source mass so the mass in flight matches what the target still
            // lacks: summed over the sources, mass times carry is the target's deficit times (1 -
            // fill), which falls to 0 as fill reaches 1.
            float carry = Math.Max(0f, target - _startMass[to]) * (1f - fill) / Math.Max(_startWeight, 1e-6f);

            // What was already in flight keeps the momentum it had at the snapshot and
            // coasts under an ease-out, so switching mid-pour reads as the same liquid
            // going somewhere new rather than the bar restarting from its rest.
            int kept = 0;
            const float launch = 0.6f;
            float u = Clamp01(t / 0.85f);
            float eased = Smooth(0f, 1f, u);
            for (int i = 0; i < _startDropCount; i++)
            {
                PourDrop drop = _startDrops[i];
                float mass = Mass(drop.Radius);
                // The coast term u(1-u)² is zero at both ends and peaks near 0.148 at u of one
                // third, so with the 0.6 launch a full two-slot coast strays at most about 0.18
                // slots from the straight path.
                float at = Lerp(drop.At, to, eased) + drop.Speed * u * (1f - u) * (1f - u) * launch;
                // Stretch relaxes from the snapshot value toward 1 over the first half but never
                // falls below the travel stretch, which peaks at 1.6 mid-flight.
                float stretch = Math.Max(Lerp(drop.Stretch, 1f, Smooth(0f, 0.5f, u)), 1f + 0.6f * MathF.Sin(MathF.PI * eased));
                // Output speed is 0; speed is measured again from positions only when a snapshot
                // is taken.
                drops[kept++] = new PourDrop(at, Radius(Lerp(mass, mass * carry, eased)), stretch, 0f);
            }

            // Every other pool drains toward the target as a travelling drop.
            float wait = EaseInOutCubic(Clamp01((t - 0.08f) / 0.77f));
            for (int i = 0; i < 3; i++)
            {
                if (i == to || _startMass[i] <= 0.0f)
                {
                    continue;
                }

                float mass = _startMass[i];
                radius[i] = Radius(mass * (1f - emptyPool));
                // Each draining pool's lost mass becomes a drop moving from slot i to the target,
                // and its mass then blends toward the share set by carry.
                drops[kept++] = new PourDrop(Lerp(i, to, wait), Radius(Lerp(mass * emptyPool, mass * carry, wait)), 1f + 0.6f * MathF.Sin(MathF.PI * wait), 0f);
            }

            return kept;
        }

        /// <summary>
        /// The target ripple starts at 45 percent for a pop and at 78 percent for a pour, during
        /// the final swell.
        /// </summary>
        private float RippleProgress(float t) => Smooth(_pourPops ? 0.45f : 0.78f, 1f, t);

        /// <summary>
        /// The echo resumes from where it was frozen and finishes within the first 30 percent of
        /// the new pour; a value of 1 means no echo, which PaintRipple skips.
        /// </summary>
        private float EchoProgress(float t) => _echoDot >= 0 ? Lerp(_echoFrom, 1f, Clamp01(t / 0.3f)) : 1f;

        private Rectangle SizeBand()
        {
            EnsureLayout();
            // Spans from the left edge to four scaled pixels past the third size cell, rounded up,
            // at full height.
            return new Rectangle(0, 0, (int)Math.Ceiling(_cells[2].Right + 4f * DpiScale), Height);
        }

        private PointF DotCenter(int index)
        {
            RectangleF cell = _cells[index];
            return new PointF(cell.Left + cell.Width / 2f, cell.Top + cell.Height / 2f);
        }

        /// <summary>
        /// Treats the size cells as evenly spaced, so a slot position p maps to p times this
        /// distance from dot 0.
        /// </summary>
        private float DotSpacing() => DotCenter(1).X - DotCenter(0).X;

        /// <summary>
        /// The selection highlight, sliding from the old size toward the new one.
        /// </summary>
        private void PaintPourHighlight(Graphics graphics, EditorThemePalette theme, float scale, bool onGlass)
        {
            float alpha = Clamp01(_frameHighlightAlpha);
            if (alpha <= 0.004f)
            {
                return;
            }

            RectangleF slot = RectangleF.Inflate(_cells[0], -2f * scale, -2f * scale);
            // The highlight is cell 0 shifted by the fractional slot, e.g. 1.5 centres it halfway
            // between dots 1 and 2.
            RectangleF bounds = slot with { X = slot.X + _frameHighlightAt * DotSpacing() };
            Color wash = onGlass ? AeroGlass.FrostFill(theme.ButtonActive) : theme.ButtonActive;
            using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, 7f * scale);
            using SolidBrush brush = new(Color.FromArgb((int)Math.Round(wash.A * alpha), wash));
            graphics.FillPath(brush, path);
        }

        private void PaintPour(Graphics graphics, EditorThemePalette theme, float scale)
        {
            PointF row = DotCenter(0);
            float spacing = DotSpacing();
            // Nine entries hold three pools plus at most six drops.
            Span<Blob> blobs = stackalloc Blob[9];
            int count = 0;
            for (int i = 0; i < 3; i++)
            {
                // Frame radii are in scale-1 units, hence the multiply.
                float diameter = _frameRadius[i] * scale;
                if (diameter > 0f)
                {
                    blobs[count++] = new Blob(row.X + i * spacing, row.Y, diameter, diameter);
                }
            }

            for (int i = 0; i < _frameDropCount; i++)
            {
                PourDrop drop = _frameDrops[i];
                float major = drop.Radius * scale;
                if (major <= 0f)
                {
                    continue;
                }

                // A stretch of 1.6 widens a drop by 1.6 and flattens it to about 0.79 of its
                // height.
                blobs[count++] = new Blob(row.X + drop.At * spacing, row.Y, major * drop.Stretch, major / MathF.Sqrt(drop.Stretch));
            }

            Rectangle band = SizeBand();
            FillLiquid(graphics, blobs[..count], theme.Text, band.Left, band.Right);

            float t = _pourProgress;
            // The target always gets its ripple call, and PaintRipple ignores progress outside 0
            // to 1.
            PaintRipple(graphics, theme, DotCenter(_pourTo), DotRadius(_pourTo, scale), scale, RippleProgress(t));
            if (_echoDot >= 0)
            {
                PaintRipple(graphics, theme, DotCenter(_echoDot), DotRadius(_echoDot, scale), scale, EchoProgress(t));
            }
        }

        /// <summary>
        /// Mass and Radius are inverse powers, so adding two masses and taking Radius combines two
        /// dots into one; negative radii and masses count as empty.
        /// </summary>
        private static float Mass(float radius) => MathF.Pow(Math.Max(0f, radius), Goo);

        private static float Radius(float mass) => mass <= 0f ? 0f : MathF.Pow(mass, 1f / Goo);

        private static int Premultiplied(Color color, float coverage)
        {
            int a = (int)MathF.Round(coverage * 255f);
            // Packs an ARGB value with the colour channels scaled by coverage, e.g. coverage 0.5
            // gives alpha 128 and turns a red of 255 into 128.
            return (a << 24) | (color.R * a / 255 << 16) | (color.G * a / 255 << 8) | (color.B * a / 255);
        }

        private readonly partial record struct PourDrop(float At, float Radius, float Stretch, float Speed);

        private static void PaintRipple(Graphics graphics, EditorThemePalette theme, PointF center, float radius, float scale, float progress)
        {
            if (progress <= 0f || progress >= 1f)
            {
                return;
            }

            // The ring grows from 2 to 7 scaled pixels beyond the dot while its alpha falls from
            // 110; at progress 0.5 it sits 4.5 pixels out at alpha 55.
            float reach = radius + (2f + 5f * progress) * scale;
            using Pen pen = new(Color.FromArgb((int)Math.Round(110f * (1f - progress)), theme.Text), 1.2f * scale);
            graphics.DrawEllipse(pen, center.X - reach, center.Y - reach, reach * 2f, reach * 2f);
        }

        private static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

        private static float Lerp(float from, float to, float amount) => from + (to - from) * amount;

        /// <summary>
        /// Smoothstep: 0 before edge0, 1 after edge1 and eased between, e.g. Smooth(0, 1, 0.25) is
        /// 0.15625 and Smooth(0, 1, 0.5) is 0.5.
        /// </summary>
        private static float Smooth(float edge0, float edge1, float value)
        {
            float t = Clamp01((value - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Cubic ease in and out: 0.25 maps to 0.0625, 0.5 to 0.5 and 0.75 to 0.9375.
        /// </summary>
        private static float EaseInOutCubic(float x) => x < 0.5f ? 4f * x * x * x : 1f - MathF.Pow(-2f * x + 2f, 3f) / 2f;

        private static float EaseOutBack(float x)
        {
            const float overshoot = 1.70158f;
            float t = x - 1f;
            return 1f + (overshoot + 1f) * t * t * t + overshoot * t * t;
        }

        /// <summary>
        /// Supplies the bar's own accessible object in place of the default one.
        /// </summary>
        protected override AccessibleObject CreateAccessibilityInstance() => new BarAccessibleObject(this);
    }
}
