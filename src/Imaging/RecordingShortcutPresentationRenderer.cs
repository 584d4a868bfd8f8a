/*
 * Draws floating keystroke badges over BGRA video frames at a given presentation timestamp.
 * RenderInPlace binary-searches the badge list, which is ordered by start time, for the newest
 * badge that has started, then walks back to collect up to four visible combos. For each combo it
 * fetches a cached keycap layout (GetLayout, BuildLayout) and an animation frame (ResolveFrame),
 * places it in a stack that grows away from the anchor, and unions a dirty rectangle.
 * DrawIntoFrame then either draws straight into a GPU frame or renders a per-thread premultiplied
 * scratch layer and composites it over the pixels. StackDraw paints oldest first through
 * DrawCombo, which applies per-key pop, Depress and Flash timing and then hands each key to one
 * style painter. Layouts are shared between threads behind a lock, while paints, scratch buffers
 * and frame arrays belong to each thread.
 */
using System.Globalization;
using GaldaVio.Core;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// The floating shortcut badges, drawn the way the keys are pressed: each key sits in its own
/// keycap, modifiers and the main key separated by small "+" signs, in one of several
/// appearances. Keys pop in one after another, the main key goes down with each recorded
/// press while the modifiers stay down until the last press lifts, and the border flashes
/// as each press is released.
/// </summary>
internal static class RecordingShortcutPresentationRenderer
{
    /// <summary>
    /// Guards every read and write of Layouts. BuildLayout runs outside the lock, so two threads
    /// can build the same key at once; the later write simply replaces the earlier entry.
    /// </summary>
    private static readonly object LayoutGate = new();
    /// <summary>
    /// Keyed by virtual key, modifiers, style, snapped scale and clamped press count. When it
    /// reaches LayoutCacheLimit it is cleared as a whole rather than evicting single entries.
    /// </summary>
    private static readonly Dictionary<LayoutKey, KeycapLayout> Layouts = [];
    // Bound the cache so an ordinary session with unusual scale/press-count combinations
    // cannot retain blobs for the full recording duration.
    private const int LayoutCacheLimit = 192;

    /// <summary>
    /// Every duration is kept in TimeSpan ticks, which are 100-nanosecond units, the same unit as
    /// badge timestamps, so it can be compared with them directly; 260 ms is 2,600,000 ticks.
    /// </summary>
    private static readonly long EnterDuration = TimeSpan.FromMilliseconds(260).Ticks;
    /// <summary>
    /// Entry length for the fade animation, and for any animation name that ResolveFrame does not
    /// recognise.
    /// </summary>
    private static readonly long FadeEnterDuration = TimeSpan.FromMilliseconds(160).Ticks;
    /// <summary>
    /// A badge starts fading and shrinking or sliding out this long before its exclusive end.
    /// </summary>
    private static readonly long ExitDuration = TimeSpan.FromMilliseconds(220).Ticks;
    /// <summary>
    /// How long the next older combo takes to move out of the way of a new one in a stacking
    /// animation.
    /// </summary>
    private static readonly long StackSlideDuration = TimeSpan.FromMilliseconds(200).Ticks;
    /// <summary>
    /// Fade time for a combo pushed into the overflow slot, measured from the newest combo's start.
    /// </summary>
    private static readonly long OverflowFadeDuration = TimeSpan.FromMilliseconds(160).Ticks;
    /// <summary>
    /// Each key's pop starts index × 40 ms after the badge starts, so the third key (index 2)
    /// begins 80 ms in.
    /// </summary>
    private static readonly long KeyStagger = TimeSpan.FromMilliseconds(40).Ticks;
    /// <summary>
    /// Length of one key's pop, counted from its own staggered start.
    /// </summary>
    private static readonly long KeyPopDuration = TimeSpan.FromMilliseconds(230).Ticks;
    /// <summary>
    /// A key reaches full depression 35 ms after a press span begins.
    /// </summary>
    private static readonly long PressRise = TimeSpan.FromMilliseconds(35).Ticks;
    /// <summary>
    /// A key returns to rest over 90 ms after its press span ends.
    /// </summary>
    private static readonly long PressFall = TimeSpan.FromMilliseconds(90).Ticks;
    /// <summary>
    /// The flash fades linearly from 1 to 0 over 320 ms after each release.
    /// </summary>
    private static readonly long FlashDuration = TimeSpan.FromMilliseconds(320).Ticks;
    /// <summary>
    /// Bounds the backward walk in CollectVisibleNewestFirst, so a long recording never scans more
    /// than a minute of badges per frame.
    /// </summary>
    private static readonly long LookBack = TimeSpan.FromSeconds(60).Ticks;

    // A badge that predates per-press spans documents its whole life as one press.
    private static readonly long[] LegacyPressSpans = [0L, RecordingKeystrokeComboBuilder.TapDuration100Nanoseconds];

    // Up to three combos stack; one more slot holds the combo that fades out as a new one
    // pushes in.
    private const int MaximumStackedCombos = 3;

    /// <summary>
    /// Loaded once, on first use, by a single thread. A null result (the file is missing or cannot
    /// be read) makes both render entry points return without drawing anything.
    /// </summary>
    private static readonly Lazy<SKTypeface?> ShortcutTypeface = new(
        () => LoadShortcutTypeface("Inter-SemiBold.ttf"),
        System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// The draw helpers overwrite the shared SKPaint objects' shader, mask filter, colour and
    /// stroke width, so each thread keeps its own kit instead of sharing one.
    /// </summary>
    [ThreadStatic] private static PaintKit? t_paints;

    /// <summary>
    /// A record struct compares by value, including the Style string's contents, so equal style
    /// names held in different string instances hit the same cache entry.
    /// </summary>
    private readonly record struct LayoutKey(
        int VirtualKey,
        RecordingOverlayKeyModifiers Modifiers,
        string Style,
        float Scale,
        int PressCount);

    // MARK: Public API

    private static int _reducedMotion;

    /// <summary>
    /// Per-thread CPU layer buffer for DrawIntoFrame. It only grows and is reused across frames.
    /// </summary>
    [ThreadStatic] private static byte[]? t_scratch;
    /// <summary>
    /// Sized for three stacked combos plus the overflow slot, and reused on every call from this
    /// thread.
    /// </summary>
    [ThreadStatic] private static ComboFrame[]? t_frames;
    /// <summary>
    /// Holds this frame's layouts by slot. It is cleared after drawing so that it does not keep
    /// evicted layouts alive.
    /// </summary>
    [ThreadStatic] private static KeycapLayout[]? t_layouts;

    /// <summary>
    /// Backed by an int so the value can be read and written with Interlocked from any thread.
    /// </summary>
    public static bool ReducedMotion
    {
        // CompareExchange with equal comparand and value acts as an atomic read and never changes
        // the field.
        get => Interlocked.CompareExchange(ref _reducedMotion, 0, 0) != 0;
        set => Interlocked.Exchange(ref _reducedMotion, value ? 1 : 0);
    }

    /// <summary>Draw every keystroke badge visible at a presentation timestamp.</summary>
    public static void RenderInPlace(
        byte[] pixels,
        int width,
        int height,
        int stride,
        long timestamp100Nanoseconds,
        RecordingShortcutPresentationSettings settings,
        IReadOnlyList<RecordingShortcutBadgeEdit> shortcutBadges,
        CancellationToken cancellation = default)
    {
        // Validation runs before the enabled check, so a malformed buffer throws even when nothing
        // would be drawn.
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(shortcutBadges);
        // Throws when the size is not positive, when the stride is shorter than a row, or when the
        // buffer is too small; see ValidateFrame.
        ValidateFrame(pixels, width, height, stride);

        // Every later read of settings uses the normalized copy.
        settings = settings.Normalize();
        // Three early outs: overlay disabled, no badges, or no typeface available.
        if (!settings.Enabled || shortcutBadges.Count == 0 || ShortcutTypeface.Value is not { } typeface)
        {
            return;
        }

        // The only cancellation check before the badge search.
        cancellation.ThrowIfCancellationRequested();

        // The newest badge that has started. Walking back from it while the badge is still
        // within its life yields every combo on screen, newest first.
        var latest = FindLastAtOrBefore(shortcutBadges, timestamp100Nanoseconds);
        // -1 means every badge starts after the timestamp.
        if (latest < 0)
        {
            return;
        }

        // Four slots: three stacked combos plus the one being pushed out.
        // CollectVisibleNewestFirst stops once they are full.
        Span<int> visible = stackalloc int[MaximumStackedCombos + 1];
        var visibleCount = CollectVisibleNewestFirst(shortcutBadges, latest, timestamp100Nanoseconds, visible);
        if (visibleCount == 0)
        {
            return;
        }

        // The style id selects the palette, layout metrics and key painter further down.
        var style = RecordingKeycapStyles.Resolve(settings.KeycapStyle);
        // Reduced motion turns the animation off but leaves the dwell alone: the combo still
        // shows for its whole life, it just does not stack.
        var animation = ReducedMotion ? "fade" : RecordingKeystrokeAnimations.Resolve(settings.Animation);

        // The badge is sized against the shorter side of the frame, relative to 1080 pixels.
        var uniformScale = Math.Clamp(Math.Min(width, height) / 1080f, 0.5f, 4f) * settings.SizePercent / 100f;

        var anchor = settings.Anchor;
        // Decides both which way the stack grows and which way ResolveFrame's slide moves.
        var anchoredAtBottom = anchor is RecordingOverlayAnchor.BottomLeft
            or RecordingOverlayAnchor.BottomCenter
            or RecordingOverlayAnchor.BottomRight;
        // The positions are multiplied by the frame size, so they act as fractions of width and
        // height; baseX then puts the badge's left edge, centre or right edge on this point.
        var originX = (float)(settings.PositionX * width);
        var originY = (float)(settings.PositionY * height);

        // MARK: Layout and placement

        var frames = t_frames ??= new ComboFrame[MaximumStackedCombos + 1];
        // Entries past visibleCount keep stale data from earlier frames; StackDraw only reads the
        // first visibleCount entries.
        var layouts = t_layouts ??= new KeycapLayout[MaximumStackedCombos + 1];
        // Height already taken by newer combos, each weighted by how far its slide has progressed.
        var consumedHeight = 0f;
        // Union of every drawn combo's bleed-inflated rectangle; it bounds the pixel work in
        // DrawIntoFrame.
        var rendered = SKRect.Empty;

        // Slot 0 holds the newest badge and higher slots hold older ones, so the newest sits
        // against the anchor.
        for (var slot = 0; slot < visibleCount; slot++)
        {
            cancellation.ThrowIfCancellationRequested();

            // visible holds indices into shortcutBadges, not the badges themselves.
            var badge = shortcutBadges[visible[slot]];
            // Goes through the shared cache, so combos with the same key, modifiers, style, scale
            // and press count share one layout.
            var layout = GetLayout(typeface, badge.VirtualKey, badge.Modifiers, style, uniformScale, badge.PressCount);
            layouts[slot] = layout;

            // ResolveFrame sets alpha, scale, slide and press spans, but not the final position.
            var frame = ResolveFrame(badge, layout, timestamp100Nanoseconds, animation, anchoredAtBottom, uniformScale);

            // A combo being pushed out of the stack fades as the newest one arrives, even
            // though its own life is far from over.
            if (slot == MaximumStackedCombos)
            {
                // The overflow fade runs on the newest badge's clock. 80 ms after it starts, alpha
                // is multiplied by 1 − 80/160 = 0.5, and from 160 ms on it is 0, so the combo
                // drops out of both the dirty rectangle and the drawing.
                var newestStarted = shortcutBadges[visible[0]].Start100Nanoseconds;
                frame.Alpha *= 1f - Clamp01((timestamp100Nanoseconds - newestStarted) / (float)OverflowFadeDuration);
            }

            // Centre anchors put the badge's middle on the origin, right anchors its right edge,
            // and every other anchor its left edge.
            var baseX = anchor switch
            {
                RecordingOverlayAnchor.TopCenter or RecordingOverlayAnchor.BottomCenter
                    => originX - layout.Width / 2f,
                RecordingOverlayAnchor.TopRight or RecordingOverlayAnchor.BottomRight
                    => originX - layout.Width,
                _ => originX,
            };

            // A stack grows away from the anchored edge.
            var baseY = anchoredAtBottom
                ? originY - layout.Height - consumedHeight
                : originY + consumedHeight;

            // Keeps the badge inside the frame. Math.Max pins a badge wider than the frame at x =
            // 0 instead of giving Clamp an inverted range.
            frame.X = Math.Clamp(baseX, 0f, Math.Max(0f, width - layout.Width));
            // SlideY is added after the clamp, so a slide animation can carry a badge partly past
            // the frame edge.
            frame.Y = Math.Clamp(baseY, 0f, Math.Max(0f, height - layout.Height)) + frame.SlideY;
            // Copied into the per-thread array because frame is a mutable struct.
            frames[slot] = frame;

            // The next combo moves into place while this one's entry slide runs; with the
            // fade animation the stack stands still.
            var slide = animation == "fade"
                ? 1f
                : EaseOutCubic(Clamp01((timestamp100Nanoseconds - badge.Start100Nanoseconds) / (float)StackSlideDuration));
            // Example: a 60-pixel layout with a 10-pixel gap whose badge started 100 ms ago has
            // progress 0.5 and EaseOutCubic 0.875, so the next older combo sits 61.25 pixels
            // further out rather than 70.
            consumedHeight += (layout.Height + layout.StackGap) * slide;

            // Same threshold as StackDraw, so the dirty rectangle covers every combo that will be
            // painted.
            if (frame.Alpha > 0.002f)
            {
                var rect = new SKRect(frame.X, frame.Y, frame.X + layout.Width, frame.Y + layout.Height);
                // Bleed leaves room for shadows, glows and the growing flash ring, which reach
                // past the layout's box.
                rect.Inflate(layout.Bleed, layout.Bleed);
                rendered = rendered.IsEmpty ? rect : SKRect.Union(rendered, rect);
            }
        }

        // Every combo is effectively transparent, so no buffer is touched.
        if (rendered.IsEmpty)
        {
            return;
        }

        // MARK: Drawing

        var stack = new StackDraw(frames, layouts, visibleCount, animation);
        // Passed by in reference so the struct is not copied; the GPU path still copies it for its
        // lambda.
        DrawIntoFrame(pixels, width, height, stride, rendered, in stack);

        // The layouts stay cached; dropping this thread's references to them here lets an
        // evicted layout be collected.
        Array.Clear(layouts);
        // Checked again after drawing, so when this throws the pixels may already hold the badges.
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Draw a sample key combo into an opaque BGRA frame, for the keycap Settings thumbnails.
    /// </summary>
    public static void RenderStyleSample(
        byte[] pixels, int width, int height, int stride, string styleId, bool pressed = false)
    {
        // Unlike RenderInPlace, pixels is not null-checked before validation.
        ValidateFrame(pixels, width, height, stride);
        if (ShortcutTypeface.Value is not { } typeface)
        {
            return;
        }

        // The same resolver RenderInPlace uses, so thumbnails match the live overlay.
        var style = RecordingKeycapStyles.Resolve(styleId);

        // Measure unscaled first, then scale down to fit the tile with its breathing room.
        var natural = GetLayout(
            typeface, 0x43, RecordingOverlayKeyModifiers.Control, style, scale: 1f, pressCount: 1);
        // Fits the layout into 80% of the tile width and 42% of its height. Example: natural
        // 200×60 in a 160×90 tile gives min(128/200 = 0.64, 37.8/60 = 0.63) = 0.63, inside the 0.2
        // to 4 clamp.
        var scale = Math.Clamp(
            Math.Min(width * 0.8f / natural.Width, height * 0.42f / natural.Height), 0.2f, 4f);
        // Both measuring and final layouts land in the shared cache like live layouts.
        var layout = GetLayout(
            typeface, 0x43, RecordingOverlayKeyModifiers.Control, style, scale, pressCount: 1);

        // A Control+C combo shown after it has fully entered; when pressed, its one press
        // lasts long enough that the key is still down at the sampled moment.
        var sample = new RecordingShortcutBadgeEdit(
            Guid.Empty, 0, 0x43, RecordingOverlayKeyModifiers.Control,
            0, TimeSpan.FromSeconds(10).Ticks,
            Hidden: false)
        {
            PressSpans100Nanoseconds = pressed ? [0L, 50_000_000L] : LegacyPressSpans,
        };

        // Both times are past EnterDuration and past the second key's pop end (40 + 230 = 270 ms),
        // and about nine seconds remain, so the exit factor is 1. At 900 ms the pressed sample's
        // 5-second span is still held. The pop animation is used even when ReducedMotion is on.
        var frame = ResolveFrame(
            sample, layout, TimeSpan.FromMilliseconds(pressed ? 900 : 1200).Ticks,
            "pop", bottom: true, scale);
        // Centring replaces ResolveFrame's position; pop never sets SlideY, so nothing else
        // offsets it.
        frame.X = (width - layout.Width) / 2f;
        frame.Y = (height - layout.Height) / 2f;

        // The whole tile is the dirty area, so the full frame is rendered and composited.
        var dirty = new SKRect(0, 0, width, height);
        var stack = new StackDraw([frame], [layout], 1, "pop");
        DrawIntoFrame(pixels, width, height, stride, dirty, in stack);
    }

    /// <summary>One key of the combo, not the whole label.</summary>
    internal static string FormatKeyLabel(RecordingTimelineKeystrokeEvent keyEvent)
    {
        // Uses a press count of 1, so only the key and its modifiers are labelled.
        return RecordingKeyLabels.Compact(keyEvent.VirtualKey, keyEvent.Modifiers, 1);
    }

    internal static string FormatKeyLabel(RecordingShortcutBadgeEdit badge)
    {
        // The only overload that passes the badge's own press count.
        return RecordingKeyLabels.Compact(badge.VirtualKey, badge.Modifiers, badge.PressCount);
    }

    internal static string FormatKeyLabel(int virtualKey, RecordingOverlayKeyModifiers modifiers)
    {
        // Same as the timeline overload, for callers that hold only the raw key and modifiers.
        return RecordingKeyLabels.Compact(virtualKey, modifiers, 1);
    }

    // MARK: Layout

    private static KeycapLayout GetLayout(
        SKTypeface typeface,
        int virtualKey,
        RecordingOverlayKeyModifiers modifiers,
        string style,
        float scale,
        int pressCount)
    {
        // The scale is snapped to 1/64 so nearly equal sizes share one cached layout.
        var snappedScale = MathF.Round(scale * 64f) / 64f;
        // Scale is snapped to 1/64: 0.7413 × 64 = 47.44 rounds to 47, giving 0.734375. The press
        // count is clamped to 1–32, so a badge with 40 presses shares the 32-press layout and its
        // repeat array.
        var key = new LayoutKey(virtualKey, modifiers, style, snappedScale, Math.Clamp(pressCount, 1, 32));

        // The lookup and the insert take the lock separately, so the Skia work in BuildLayout
        // never blocks other threads' cache hits.
        lock (LayoutGate)
        {
            if (Layouts.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        var layout = BuildLayout(typeface, key);

        lock (LayoutGate)
        {
            // Clearing drops only the cache's references; layouts already held in threads' arrays
            // stay usable for the frame in progress.
            if (Layouts.Count >= LayoutCacheLimit)
            {
                Layouts.Clear();
            }

            // The indexer overwrites any layout another thread built for the same key in the
            // meantime.
            Layouts[key] = layout;
        }

        // Returns the freshly built layout even if another thread's copy is what stays in the
        // cache.
        return layout;
    }

    private static KeycapLayout BuildLayout(SKTypeface typeface, LayoutKey key)
    {
        // Floors the scale at 0.05 so fonts, radii and blur sigmas never collapse to zero or go
        // negative.
        var scale = Math.Max(0.05f, key.Scale);
        var style = key.Style;
        var palette = KeycapPalette.For(style);
        // All geometry is based on a 42-pixel key at scale 1.
        var keyHeight = 42f * scale;

        // Extra height below the face for the mechanical skirt and the macOS base plate; other
        // styles are flat.
        var depth = style switch
        {
            "mechanical" => 7f * scale,
            "macos" => 2f * scale,
            _ => 0f,
        };
        // Only palettes with a tray (glass and neon) get padding around the keys.
        var trayPadding = palette.HasTray ? 9f * scale : 0f;
        // Flat caps use half the key height as radius, which rounds their ends fully.
        var radius = style switch
        {
            "flat" => keyHeight / 2f,
            "macos" => 7f * scale,
            "mechanical" => 8f * scale,
            "neon" => 9f * scale,
            _ => 10f * scale,
        };

        // The fonts are needed only to measure text and create blobs here, and are disposed when
        // BuildLayout returns.
        using var labelFont = new SKFont(typeface, 18f * scale, 1f, 0f) { Subpixel = true, Edging = SKFontEdging.Antialias };
        using var modifierFont = new SKFont(typeface, 12.5f * scale, 1f, 0f) { Subpixel = true, Edging = SKFontEdging.Antialias };
        using var symbolFont = new SKFont(typeface, 14f * scale, 1f, 0f) { Subpixel = true, Edging = SKFontEdging.Antialias };
        using var plusFont = new SKFont(typeface, 16f * scale, 1f, 0f) { Subpixel = true, Edging = SKFontEdging.Antialias };

        var labelMetrics = labelFont.Metrics;
        // Skia's ascent is negative, so descent minus ascent is the positive line height.
        var labelHeight = labelMetrics.Descent - labelMetrics.Ascent;
        var padding = (style == "flat" ? 16f : 13f) * scale;

        // Modifiers are added first, in RecordingKeyLabels.Modifiers order, and the main key last.
        var caps = new List<(string Text, string? Symbol, bool Modifier)>(5);
        foreach (var modifier in RecordingKeyLabels.Modifiers)
        {
            if (key.Modifiers.HasFlag(modifier.Item1))
            {
                // The macOS style takes the tuple's third item as cap text and other styles the
                // second; the fourth becomes the corner symbol.
                caps.Add((style == "macos" ? modifier.Item3 : modifier.Item2, modifier.Item4, true));
            }
        }

        // A virtual key that is itself a modifier adds no main cap, so a combo of modifiers alone
        // stays modifier-only.
        if (!RecordingKeystrokeComboBuilder.IsModifierVirtualKey(key.VirtualKey))
        {
            var (label, symbol) = RecordingKeyLabels.MainKey(key.VirtualKey);
            if (label.Length > 0)
            {
                // Only the label font is checked; when it lacks a glyph the label is swapped for
                // RecordingKeyLabels.ArrowFallback's text.
                if (!labelFont.ContainsGlyphs(label))
                {
                    label = RecordingKeyLabels.ArrowFallback(label);
                }

                // The symbol is appended after a space only when the font can draw it, otherwise
                // it is dropped.
                if (symbol is not null && labelFont.ContainsGlyphs(symbol))
                {
                    label = label + " " + symbol;
                }

                caps.Add((label, null, false));
            }
        }

        if (caps.Count == 0)
        {
            // With neither modifiers nor a main label, a placeholder cap is drawn and counts as
            // the main key.
            caps.Add(("Key", null, false));
        }

        // Since modifiers always come first, the last cap is a modifier only when the combo has no
        // main key.
        var hasMain = !caps[^1].Modifier;
        var keys = new KeyCap[caps.Count];
        // One plus sign between each adjacent pair of caps; none for a single cap.
        var pluses = new PlusSign[Math.Max(0, caps.Count - 1)];
        var plusWidth = plusFont.MeasureText("+");
        var plusGap = 7f * scale;
        var plusMetrics = plusFont.Metrics;
        var plusBaselineOffset = (keyHeight - (plusMetrics.Descent - plusMetrics.Ascent)) / 2f - plusMetrics.Ascent;
        // x advances across caps, pluses and the repeat counter, and ends as the right edge of the
        // content.
        var x = trayPadding;
        var top = trayPadding;

        for (var index = 0; index < caps.Count; index++)
        {
            var cap = caps[index];
            // Mac modifiers print their name small in a corner, with the symbol opposite.
            var compact = style == "macos" && cap.Modifier;
            var font = compact ? modifierFont : labelFont;
            var textWidth = font.MeasureText(cap.Text);
            // Compact macOS modifiers are at least 1.45 key heights wide. Other caps are at least
            // square, else the text plus padding on both sides: at scale 1 a 10-pixel label gets
            // max(42, 36) = 42 and a 30-pixel label gets 56.
            var capWidth = compact
                ? Math.Max(keyHeight * 1.45f, textWidth + 18f * scale)
                : Math.Max(keyHeight, textWidth + padding * 2f);
            var rect = new SKRect(x, top, x + capWidth, top + keyHeight);

            float labelX, labelBaseline;
            if (compact)
            {
                // Compact labels sit 7 units in from the left and up from the bottom edge.
                labelX = rect.Left + 7f * scale;
                labelBaseline = rect.Bottom - 7f * scale;
            }
            else
            {
                labelX = rect.Left + (capWidth - textWidth) / 2f;
                // Centres the label's line box vertically; mechanical labels are raised 1.5 units
                // to sit in the dish rather than the skirt.
                labelBaseline = rect.Top + (keyHeight - labelHeight) / 2f - labelMetrics.Ascent
                                - (depth > 0f && style == "mechanical" ? 1.5f * scale : 0f);
            }

            SKTextBlob? symbolBlob = null;
            var symbolX = 0f;
            var symbolBaseline = 0f;
            // A symbol blob is made only for compact caps whose symbol the symbol font can draw;
            // it goes in the top-right corner, opposite the label.
            if (compact && cap.Symbol is { } symbolText && symbolFont.ContainsGlyphs(symbolText))
            {
                symbolBlob = SKTextBlob.Create(symbolText, symbolFont);
                symbolX = rect.Right - 7f * scale - symbolFont.MeasureText(symbolText);
                symbolBaseline = rect.Top + 7f * scale - symbolFont.Metrics.Ascent;
            }

            // Shaders are built per cap because their gradients are anchored to the cap's own
            // rectangle.
            keys[index] = new KeyCap(
                rect, cap.Modifier, SKTextBlob.Create(cap.Text, font), labelX, labelBaseline,
                symbolBlob, symbolX, symbolBaseline,
                CreateFaceShader(style, rect, cap.Modifier, palette),
                CreateDishShader(style, rect, scale, cap.Modifier));

            x = rect.Right;
            // The plus is placed one gap after the cap, and the next cap starts after gap, plus
            // width and gap.
            if (index < caps.Count - 1)
            {
                pluses[index] = new PlusSign(x + plusGap, top + plusBaselineOffset);
                x += plusGap * 2f + plusWidth;
            }
        }

        // Repeat counters "×2", "×3", … are indexed by the number of presses so far.
        var repeatBlobs = Array.Empty<SKTextBlob?>();
        var repeatX = 0f;
        var repeatBaseline = 0f;
        // Repeat blobs are indexed directly by press number, so entries 0 and 1 stay null.
        if (key.PressCount > 1)
        {
            repeatBlobs = new SKTextBlob?[key.PressCount + 1];
            for (var count = 2; count <= key.PressCount; count++)
            {
                repeatBlobs[count] = SKTextBlob.Create("×" + count.ToString(CultureInfo.InvariantCulture), plusFont);
            }

            // Width is reserved for the highest count, so the badge does not widen as the counter
            // climbs.
            repeatX = x + 9f * scale;
            repeatBaseline = top + plusBaselineOffset;
            x = repeatX
                + plusFont.MeasureText("×" + key.PressCount.ToString(CultureInfo.InvariantCulture))
                + 2f * scale;
        }

        // The tray padding is added on both sides horizontally; vertically the depth is added
        // once, below the keys.
        var width = x + trayPadding;
        var height = trayPadding * 2f + keyHeight + depth;
        // The keys area without the tray; the flash ring uses it for styles that have no tray.
        var keysBounds = new SKRect(trayPadding, trayPadding, x, trayPadding + keyHeight + depth);
        var trayRect = new SKRect(0f, 0f, width, height);

        // Bleed is 30 units plus 6% of the width, so wider combos get more room for their effects.
        // The tray radius is the key radius plus the padding, which keeps the corners concentric.
        // The four blurs (shadow, soft, text, glow) have minimum sigmas so that tiny scales still
        // blur.
        return new KeycapLayout(
            style, scale, palette, width, height,
            30f * scale + width * 0.06f, 10f * scale, depth, radius, radius + trayPadding,
            trayRect, keysBounds, keys, pluses, hasMain,
            SKTextBlob.Create("+", plusFont), repeatBlobs, repeatX, repeatBaseline,
            SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.6f, 5f * scale)),
            SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.5f, 3.2f * scale)),
            SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.4f, 1.3f * scale)),
            SKMaskFilter.CreateBlur(SKBlurStyle.Normal, Math.Max(0.8f, 9f * scale)));
    }

    /// <summary>
    /// Only glass, mechanical and macOS get a face gradient; it runs top to bottom and is clamped
    /// at the cap edges.
    /// </summary>
    private static SKShader? CreateFaceShader(string style, SKRect rect, bool modifier, KeycapPalette palette)
    {
        SKColor top, bottom;
        switch (style)
        {
            // Glass fades from more to less opaque white so that the video shows through.
            case "glass":
                top = new SKColor(255, 255, 255, 84);
                bottom = new SKColor(255, 255, 255, 22);
                break;
            // Mechanical modifier caps are dark and main-key caps light.
            case "mechanical" when modifier:
                top = new SKColor(104, 109, 122);
                bottom = new SKColor(76, 80, 92);
                break;
            case "mechanical":
                top = new SKColor(250, 250, 252);
                bottom = new SKColor(222, 223, 228);
                break;
            case "macos":
                top = new SKColor(255, 255, 255);
                bottom = new SKColor(244, 244, 246);
                break;
            default:
                // The remaining styles paint their faces with plain colours, so no shader is built
                // for them.
                return null;
        }

        return SKShader.CreateLinearGradient(
            new SKPoint(rect.Left, rect.Top), new SKPoint(rect.Left, rect.Bottom),
            [top, bottom], null, SKShaderTileMode.Clamp);
    }

    private static SKShader? CreateDishShader(string style, SKRect rect, float s, bool modifier)
    {
        // Only mechanical caps have a dish.
        if (style != "mechanical")
        {
            return null;
        }

        var dish = DishRect(rect, s);
        // Each dish gradient runs in the opposite direction to its face gradient.
        var (top, bottom) = modifier
            ? (new SKColor(70, 74, 86), new SKColor(98, 103, 116))
            : (new SKColor(226, 227, 232), new SKColor(252, 252, 253));

        return SKShader.CreateLinearGradient(
            new SKPoint(dish.Left, dish.Top), new SKPoint(dish.Left, dish.Bottom),
            [top, bottom], null, SKShaderTileMode.Clamp);
    }

    private static SKRect DishRect(SKRect face, float s)
    {
        // Insets the face by 5 on each side, 3.5 at the top and 7 at the bottom in scaled units.
        // The same rectangle is used for the shader and for drawing, so the gradient lines up.
        return new SKRect(face.Left + 5f * s, face.Top + 3.5f * s, face.Right - 5f * s, face.Bottom - 7f * s);
    }

    // MARK: Presentation functions

    private static ComboFrame ResolveFrame(
        RecordingShortcutBadgeEdit badge,
        KeycapLayout layout,
        long timestamp,
        string animation,
        bool bottom,
        float scale)
    {
        // Both are in ticks: local counts from the badge's start and remaining runs to its
        // exclusive end.
        var local = timestamp - badge.Start100Nanoseconds;
        var remaining = badge.End100NanosecondsExclusive - timestamp;
        // Positive Y points down, so bottom-anchored badges slide toward the bottom edge and
        // top-anchored ones toward the top.
        var direction = bottom ? 1f : -1f;

        // Badges without press spans fall back to LegacyPressSpans, which covers one press.
        var frame = new ComboFrame
        {
            Local = local,
            Alpha = 1f,
            Scale = 1f,
            Spans = badge.PressSpans100Nanoseconds ?? LegacyPressSpans,
        };

        // Every animation begins and ends gently; the exit never depends on the enter having
        // finished, so a badge cut short at the floor still closes cleanly.
        var outProgress = Clamp01(remaining / (float)ExitDuration);

        // outProgress stays 1 until the last 220 ms, then falls linearly; 110 ms before the end it
        // is 0.5.
        switch (animation)
        {
            case "pop":
            {
                // Scale runs from 0.8 to 1 with overshoot on the way in and down to 0.9 on the way
                // out, and alpha ramps over the first 90 ms. At 130 ms progress is 0.5,
                // EaseOutBack gives about 1.088, and the scale is about 1.018.
                var progress = Clamp01(local / (float)EnterDuration);
                frame.Scale = (0.8f + 0.2f * EaseOutBack(progress)) * (0.9f + 0.1f * EaseOutCubic(outProgress));
                frame.Alpha = Clamp01(local / (float)TimeSpan.FromMilliseconds(90).Ticks) * outProgress;
                frame.KeyPop = true;
                break;
            }

            case "slide":
            {
                var progress = Clamp01(local / (float)EnterDuration);
                // Enters from 26 units toward the anchored edge and leaves 16 units toward it,
                // both scaled by the badge scale.
                frame.SlideY = direction * scale
                               * (26f * (1f - EaseOutCubic(progress)) + 16f * (1f - outProgress));
                frame.Alpha = EaseOutCubic(progress) * outProgress;
                break;
            }

            default:
            {
                // Covers "fade" and any other animation name. Static turns off per-key pop and
                // motion-based press effects.
                frame.Alpha = Clamp01(local / (float)FadeEnterDuration) * outProgress;
                frame.Static = true;
                break;
            }
        }

        return frame;
    }

    /// <summary>How far each key sits pressed, 0 released to 1 fully down.</summary>
    private static float Depress(long local, long[] spans, bool heldWholeCombo)
    {
        // Rise is 0 before a press starts and reaches 1 after 35 ms. Fall holds 1 until the
        // release and drops to 0 over 90 ms.
        static float Rise(long since) => since >= 0 ? Clamp01(since / (float)PressRise) : 0f;
        static float Fall(long sinceRelease) => sinceRelease > 0 ? 1f - Clamp01(sinceRelease / (float)PressFall) : 1f;

        // The spans are read as start and end pairs, and spans[^1] is the end of the last press.
        if (heldWholeCombo)
        {
            // A modifier held under the main key goes down at once and lifts with the last press.
            return Rise(local) * Fall(local - spans[^1]);
        }

        var depress = 0f;
        // The deepest of all press pairs wins, and a trailing unpaired entry is ignored. With
        // spans [0, 1,000,000, 3,000,000, 4,000,000] at local 1,450,000, the first pair is 45 ms
        // past its release, giving 1 − 45/90 = 0.5, and the second has not started, so the result
        // is 0.5.
        for (var index = 0; index + 1 < spans.Length; index += 2)
        {
            depress = Math.Max(depress, Rise(local - spans[index]) * Fall(local - spans[index + 1]));
        }

        return depress;
    }

    /// <summary>The border's one-shot flash, timed to each press being released.</summary>
    private static float Flash(long local, long[] spans, out int pressesSoFar)
    {
        // The flash is the strongest of the recent releases; 80 ms after a release it is 1 −
        // 80/320 = 0.75.
        var flash = 0f;
        pressesSoFar = 0;

        for (var index = 0; index + 1 < spans.Length; index += 2)
        {
            // Counts the presses that have started, including one still held, so the repeat
            // counter moves up as a press begins.
            if (local >= spans[index])
            {
                pressesSoFar++;
            }

            var since = local - spans[index + 1];
            if (since >= 0 && since < FlashDuration)
            {
                flash = Math.Max(flash, 1f - since / (float)FlashDuration);
            }
        }

        return flash;
    }

    // MARK: Keycaps

    private static void DrawCombo(SKCanvas canvas, KeycapLayout layout, ComboFrame frame, string animation)
    {
        // Created lazily the first time this thread draws a combo.
        var kit = t_paints ??= new PaintKit();
        var motion = !frame.Static;

        canvas.Save();
        canvas.Translate(frame.X, frame.Y);
        // The pivot is the horizontal centre, 60% of the way down, and a scale within 0.0005 of 1
        // is skipped.
        if (Math.Abs(frame.Scale - 1f) > 0.0005f)
        {
            canvas.Scale(frame.Scale, frame.Scale, layout.Width / 2f, layout.Height * 0.6f);
        }

        // A faded combo is drawn into a layer whose paint alpha is applied once when the layer is
        // restored, so overlapping shadows, faces and labels do not blend twice.
        var faded = frame.Alpha < 0.997f;
        if (faded)
        {
            kit.Layer.Color = new SKColor(255, 255, 255, (byte)Math.Clamp((int)MathF.Round(frame.Alpha * 255f), 0, 255));
            var bounds = new SKRect(-layout.Bleed, -layout.Bleed, layout.Width + layout.Bleed, layout.Height + layout.Bleed);
            canvas.SaveLayer(bounds, kit.Layer);
        }

        if (layout.Palette.HasTray)
        {
            DrawTray(canvas, layout, kit);
        }

        // Computed once per combo; the press count it returns picks the repeat blob.
        var flash = Flash(frame.Local, frame.Spans, out var presses);

        for (var index = 0; index < layout.Keys.Length; index++)
        {
            var keyCap = layout.Keys[index];
            var pop = 1f;
            if (frame.KeyPop && motion)
            {
                // Each key's pop follows the stagger. Keys below 0.02 are skipped entirely, and so
                // is the plus sign after them.
                var progress = Clamp01((frame.Local - index * KeyStagger) / (float)KeyPopDuration);
                pop = Math.Max(0f, EaseOutBack(progress));
                if (pop < 0.02f)
                {
                    continue;
                }
            }

            // Modifiers stay held through the whole combo only when a main key exists; a combo of
            // modifiers alone follows its press spans.
            var heldWholeCombo = keyCap.Modifier && layout.HasMain;
            var depress = Depress(frame.Local, frame.Spans, heldWholeCombo);
            // The flash tints only the main key, or every key when the combo has only modifiers.
            var keyFlash = !keyCap.Modifier || !layout.HasMain ? flash : 0f;

            canvas.Save();
            if (Math.Abs(pop - 1f) > 0.0005f)
            {
                canvas.Scale(pop, pop, keyCap.Rect.MidX, keyCap.Rect.MidY);
            }

            DrawKey(canvas, layout, keyCap, depress, keyFlash, motion, kit);
            canvas.Restore();

            // Plus sign i is drawn after key i, between key i and key i + 1, outside the key's pop
            // scale.
            if (index < layout.Pluses.Length)
            {
                DrawPlainText(canvas, layout, layout.PlusBlob, layout.Pluses[index].X, layout.Pluses[index].Baseline, kit);
            }
        }

        // The counter appears from the second press. The bounds check also covers counts past the
        // array, which is sized by the clamped press count.
        if (layout.RepeatBlobs.Length != 0 && presses >= 2 && presses < layout.RepeatBlobs.Length
            && layout.RepeatBlobs[presses] is { } repeat)
        {
            DrawPlainText(canvas, layout, repeat, layout.RepeatX, layout.RepeatBaseline, kit);
        }

        // The ring is drawn last so it sits on top of every key.
        if (flash > 0.001f)
        {
            DrawFlashRing(canvas, layout, flash, motion, kit);
        }

        // The layer is restored before the outer Save, mirroring the order in which they were
        // pushed.
        if (faded)
        {
            canvas.Restore();
        }

        canvas.Restore();
    }

    private static void DrawTray(SKCanvas canvas, KeycapLayout layout, PaintKit kit)
    {
        var palette = layout.Palette;
        var tray = layout.TrayRect;

        // The paints are shared, so every helper sets Shader and MaskFilter itself before drawing
        // rather than relying on earlier state.
        var fill = kit.Fill;
        fill.Shader = null;
        fill.MaskFilter = layout.ShadowBlur;
        fill.Color = new SKColor(0, 0, 0, 90);
        // The shadow is the tray shifted 5 units down and blurred.
        canvas.DrawRoundRect(Offset(tray, 0f, 5f * layout.Scale), layout.TrayRadius, layout.TrayRadius, fill);

        fill.MaskFilter = null;
        fill.Color = palette.Tray;
        canvas.DrawRoundRect(tray, layout.TrayRadius, layout.TrayRadius, fill);

        var stroke = kit.Stroke;
        stroke.StrokeWidth = Math.Max(1f, 1f * layout.Scale);
        stroke.Color = palette.TrayBorder;
        var border = tray;
        // Insetting by half the stroke width keeps the border inside the tray.
        border.Inflate(-stroke.StrokeWidth / 2f, -stroke.StrokeWidth / 2f);
        canvas.DrawRoundRect(border, layout.TrayRadius, layout.TrayRadius, stroke);
    }

    private static void DrawKey(
        SKCanvas canvas, KeycapLayout layout, KeyCap key, float depress, float flash, bool motion, PaintKit kit)
    {
        // Unknown styles fall through to flat, the same default the palette and radius switches
        // use.
        switch (layout.Style)
        {
            case "glass":
                DrawGlassKey(canvas, layout, key, depress, flash, motion, kit);
                return;
            case "mechanical":
                DrawMechanicalKey(canvas, layout, key, depress, flash, motion, kit);
                return;
            case "outline":
                DrawOutlineKey(canvas, layout, key, depress, flash, motion, kit);
                return;
            case "macos":
                DrawMacKey(canvas, layout, key, depress, flash, motion, kit);
                return;
            case "neon":
                DrawNeonKey(canvas, layout, key, depress, flash, motion, kit);
                return;
            default:
                DrawFlatKey(canvas, layout, key, depress, flash, motion, kit);
                return;
        }
    }

    private static void DrawGlassKey(
        SKCanvas canvas, KeycapLayout layout, KeyCap key, float depress, float flash, bool motion, PaintKit kit)
    {
        var s = layout.Scale;
        canvas.Save();
        if (motion)
        {
            // Pressing moves the key 1.6 units down and shrinks it 4%, but only in motion. A
            // static frame shows the press only through the highlight and border alpha.
            canvas.Translate(0f, 1.6f * s * depress);
            var shrink = 1f - 0.04f * depress;
            canvas.Scale(shrink, shrink, key.Rect.MidX, key.Rect.MidY);
        }

        var fill = kit.Fill;
        fill.MaskFilter = null;
        fill.Shader = key.Face;
        fill.Color = SKColors.White;
        canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);
        fill.Shader = null;

        // Example: depress 1 with flash 0.5 gives an alpha of 58 + 35 = 93.
        var highlight = (byte)Math.Clamp((int)(58f * depress + 70f * flash), 0, 255);
        if (highlight > 0)
        {
            fill.Color = new SKColor(255, 255, 255, highlight);
            canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);
        }

        var stroke = kit.Stroke;
        stroke.StrokeWidth = Math.Max(1f, 1.2f * s);
        // The border's alpha runs from 118 at rest to 198 fully pressed.
        stroke.Color = new SKColor(255, 255, 255, (byte)Math.Clamp(118 + (int)(80f * depress), 0, 255));
        canvas.DrawRoundRect(Inset(key.Rect, stroke.StrokeWidth / 2f), layout.Radius, layout.Radius, stroke);

        // A thin sheen along the top edge.
        stroke.StrokeWidth = Math.Max(0.8f, 1f * s);
        stroke.Color = new SKColor(255, 255, 255, 96);
        var sheenY = key.Rect.Top + 2.2f * s;
        // The sheen stops one radius short of each side so that it stays on the straight top edge.
        canvas.DrawLine(key.Rect.Left + layout.Radius, sheenY, key.Rect.Right - layout.Radius, sheenY, stroke);

        DrawLabel(canvas, layout, key, SKColors.White, new SKColor(0, 0, 0, 120), kit);
        canvas.Restore();
    }

    private static void DrawMechanicalKey(
        SKCanvas canvas, KeycapLayout layout, KeyCap key, float depress, float flash, bool motion, PaintKit kit)
    {
        var s = layout.Scale;
        var depth = layout.Depth;
        // The face sinks up to 72% of the depth in motion and 40% when static, so a press shows
        // even with fade. At scale 1 (depth 7) a full press moves it 5.04 pixels.
        var travel = depth * (motion ? 0.72f : 0.4f) * depress;
        var face = Offset(key.Rect, 0f, travel);
        // The skirt starts half a depth below the top and reaches a full depth below the face, so
        // it shows under and behind the face.
        var skirt = new SKRect(key.Rect.Left, key.Rect.Top + depth * 0.5f, key.Rect.Right, key.Rect.Bottom + depth);

        var fill = kit.Fill;
        fill.Shader = null;
        fill.MaskFilter = layout.ShadowBlur;
        // As the key goes down, its shadow lightens from alpha 120 to 80 and rises from 4 to 2
        // units.
        fill.Color = new SKColor(0, 0, 0, (byte)(120f - 40f * depress));
        canvas.DrawRoundRect(Offset(skirt, 0f, (4f - 2f * depress) * s), layout.Radius, layout.Radius, fill);

        fill.MaskFilter = null;
        fill.Color = key.Modifier ? new SKColor(40, 43, 52) : new SKColor(164, 168, 178);
        canvas.DrawRoundRect(skirt, layout.Radius, layout.Radius, fill);

        fill.Shader = key.Face;
        fill.Color = SKColors.White;
        canvas.DrawRoundRect(face, layout.Radius, layout.Radius, fill);

        fill.Shader = key.Dish;
        // The dish, flash and label move with the face; this Save is closed by the Restore at the
        // end.
        canvas.Save();
        canvas.Translate(0f, travel);
        canvas.DrawRoundRect(DishRect(key.Rect, s), layout.Radius * 0.75f, layout.Radius * 0.75f, fill);
        fill.Shader = null;

        if (flash > 0.001f)
        {
            // The flash alpha is at most 90.
            fill.Color = layout.Palette.Flash.WithAlpha((byte)(90f * flash));
            canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);
        }

        var labelColor = key.Modifier ? new SKColor(240, 241, 245) : new SKColor(38, 40, 46);
        DrawLabel(canvas, layout, key, labelColor, key.Modifier ? new SKColor(0, 0, 0, 90) : SKColor.Empty, kit);
        canvas.Restore();
    }

    private static void DrawFlatKey(
        SKCanvas canvas, KeycapLayout layout, KeyCap key, float depress, float flash, bool motion, PaintKit kit)
    {
        var s = layout.Scale;
        canvas.Save();
        if (motion)
        {
            var shrink = 1f - 0.06f * depress;
            canvas.Scale(shrink, shrink, key.Rect.MidX, key.Rect.MidY);
        }

        var fill = kit.Fill;
        fill.Shader = null;
        fill.MaskFilter = layout.SoftBlur;
        fill.Color = new SKColor(0, 0, 0, 80);
        canvas.DrawRoundRect(Offset(key.Rect, 0f, 2f * s), layout.Radius, layout.Radius, fill);

        fill.MaskFilter = null;
        // The face lightens from near black to grey as the key is pressed.
        fill.Color = Lerp(new SKColor(26, 27, 32, 236), new SKColor(64, 67, 80, 245), depress);
        canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);

        if (flash > 0.001f)
        {
            fill.Color = layout.Palette.Flash.WithAlpha((byte)(110f * flash));
            canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);
        }

        DrawLabel(canvas, layout, key, SKColors.White, SKColor.Empty, kit);
        canvas.Restore();
    }

    private static void DrawOutlineKey(
        SKCanvas canvas, KeycapLayout layout, KeyCap key, float depress, float flash, bool motion, PaintKit kit)
    {
        var s = layout.Scale;
        canvas.Save();
        if (motion)
        {
            var shrink = 1f - 0.05f * depress;
            canvas.Scale(shrink, shrink, key.Rect.MidX, key.Rect.MidY);
        }

        var fill = kit.Fill;
        fill.Shader = null;
        fill.MaskFilter = null;
        // The fill goes from faint black to near-opaque white by whichever is larger, the press or
        // 60% of the flash.
        fill.Color = Lerp(new SKColor(0, 0, 0, 64), new SKColor(255, 255, 255, 236), Math.Max(depress, flash * 0.6f));
        canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);

        var stroke = kit.Stroke;
        // A blurred dark stroke drawn first gives a shadow behind the crisp white stroke; both are
        // inset by half the stroke width.
        stroke.MaskFilter = layout.TextBlur;
        stroke.StrokeWidth = Math.Max(1f, 2f * s);
        stroke.Color = new SKColor(0, 0, 0, 90);
        canvas.DrawRoundRect(Inset(key.Rect, stroke.StrokeWidth / 2f), layout.Radius, layout.Radius, stroke);

        stroke.MaskFilter = null;
        stroke.Color = SKColors.White;
        canvas.DrawRoundRect(Inset(key.Rect, stroke.StrokeWidth / 2f), layout.Radius, layout.Radius, stroke);

        // Once the key fills white the label turns dark.
        var inverted = Math.Max(depress, flash * 0.6f);
        DrawLabel(
            canvas, layout, key,
            Lerp(SKColors.White, new SKColor(20, 20, 24), inverted),
            inverted < 0.5f ? new SKColor(0, 0, 0, 140) : SKColor.Empty,
            kit);
        canvas.Restore();
    }

    private static void DrawMacKey(
        SKCanvas canvas, KeycapLayout layout, KeyCap key, float depress, float flash, bool motion, PaintKit kit)
    {
        var s = layout.Scale;
        // macOS caps travel 90% of the 2-unit depth in motion and 50% when static.
        var travel = layout.Depth * (motion ? 0.9f : 0.5f) * depress;

        var fill = kit.Fill;
        fill.Shader = null;
        fill.MaskFilter = layout.SoftBlur;
        fill.Color = new SKColor(0, 0, 0, (byte)(70f - 30f * depress));
        canvas.DrawRoundRect(Offset(key.Rect, 0f, 2.5f * s), layout.Radius, layout.Radius, fill);

        fill.MaskFilter = null;
        fill.Color = new SKColor(190, 191, 198);
        // The grey base plate sits one depth lower, so the face uncovers it as it rises above it.
        canvas.DrawRoundRect(Offset(key.Rect, 0f, layout.Depth), layout.Radius, layout.Radius, fill);

        // Face, shade, flash and label share the travel; the Restore at the end closes this Save.
        canvas.Save();
        canvas.Translate(0f, travel);
        fill.Shader = key.Face;
        fill.Color = SKColors.White;
        canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);
        fill.Shader = null;

        var shade = Math.Max(depress * 0.8f, 0f);
        if (shade > 0.001f)
        {
            // The press shading is a faint blue-black whose alpha reaches about 21 at a full
            // press.
            fill.Color = new SKColor(0, 0, 10, (byte)(26f * shade));
            canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);
        }

        if (flash > 0.001f)
        {
            fill.Color = layout.Palette.Flash.WithAlpha((byte)(70f * flash));
            canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);
        }

        DrawLabel(canvas, layout, key, new SKColor(29, 29, 31), SKColor.Empty, kit);
        canvas.Restore();
    }

    private static void DrawNeonKey(
        SKCanvas canvas, KeycapLayout layout, KeyCap key, float depress, float flash, bool motion, PaintKit kit)
    {
        var s = layout.Scale;
        // Modifiers glow pink and main keys cyan.
        var glow = key.Modifier ? new SKColor(255, 72, 196) : new SKColor(40, 230, 255);

        canvas.Save();
        if (motion)
        {
            var shrink = 1f - 0.04f * depress;
            canvas.Scale(shrink, shrink, key.Rect.MidX, key.Rect.MidY);
        }

        // The intensity can reach 1.4, so the alpha products saturate: 200 × 1.4 = 280 is clamped
        // to 255.
        var intensity = Math.Clamp(0.55f + 0.45f * depress + 0.6f * flash, 0f, 1.4f);

        var fill = kit.Fill;
        fill.Shader = null;
        fill.MaskFilter = null;
        // The body shifts toward a translucent glow colour by at most 65% when fully pressed and
        // flashing.
        fill.Color = Lerp(new SKColor(10, 10, 26, 228), glow.WithAlpha(110), Math.Min(1f, 0.35f * depress + 0.3f * flash));
        canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, fill);

        var stroke = kit.Stroke;
        // A wide blurred stroke makes the halo, and a thinner crisp stroke on top makes the tube.
        stroke.MaskFilter = layout.GlowBlur;
        stroke.StrokeWidth = Math.Max(1.5f, 3.2f * s);
        stroke.Color = glow.WithAlpha((byte)Math.Clamp((int)(150f * intensity), 0, 255));
        canvas.DrawRoundRect(key.Rect, layout.Radius, layout.Radius, stroke);

        stroke.MaskFilter = null;
        stroke.StrokeWidth = Math.Max(1f, 1.6f * s);
        stroke.Color = Lerp(glow, SKColors.White, 0.25f * depress);
        canvas.DrawRoundRect(Inset(key.Rect, stroke.StrokeWidth / 2f), layout.Radius, layout.Radius, stroke);

        var text = kit.Text;
        // A blurred copy of the label in the glow colour sits under the crisp label drawn next.
        text.MaskFilter = layout.GlowBlur;
        text.Color = glow.WithAlpha((byte)Math.Clamp((int)(200f * intensity), 0, 255));
        canvas.DrawText(key.Label, key.LabelX, key.LabelBaseline, text);
        text.MaskFilter = null;

        DrawLabel(canvas, layout, key, Lerp(new SKColor(236, 252, 255), SKColors.White, depress), SKColor.Empty, kit);
        canvas.Restore();
    }

    private static void DrawLabel(
        SKCanvas canvas, KeycapLayout layout, KeyCap key, SKColor color, SKColor shadow, PaintKit kit)
    {
        var text = kit.Text;
        // The shadow sits one unit below the label; an empty colour, with alpha 0, skips it.
        if (shadow.Alpha > 0)
        {
            text.MaskFilter = layout.TextBlur;
            text.Color = shadow;
            canvas.DrawText(key.Label, key.LabelX, key.LabelBaseline + 1f * layout.Scale, text);
            text.MaskFilter = null;
        }

        text.Color = color;
        canvas.DrawText(key.Label, key.LabelX, key.LabelBaseline, text);

        if (key.Symbol is { } symbol)
        {
            // The symbol uses the label colour and gets no shadow.
            canvas.DrawText(symbol, key.SymbolX, key.SymbolBaseline, text);
        }
    }

    private static void DrawPlainText(
        SKCanvas canvas, KeycapLayout layout, SKTextBlob blob, float x, float baseline, PaintKit kit)
    {
        var palette = layout.Palette;
        var text = kit.Text;

        // Without a tray behind it the text needs a shadow to read against the video.
        if (!palette.HasTray)
        {
            text.MaskFilter = layout.SoftBlur;
            text.Color = new SKColor(0, 0, 0, 170);
            canvas.DrawText(blob, x, baseline + 1f * layout.Scale, text);
            text.MaskFilter = null;
        }

        // Plus signs and counters take the palette's separator colour.
        text.Color = palette.Separator;
        canvas.DrawText(blob, x, baseline, text);
    }

    private static void DrawFlashRing(SKCanvas canvas, KeycapLayout layout, float flash, bool motion, PaintKit kit)
    {
        var s = layout.Scale;
        // The ring surrounds the tray if the palette has one, otherwise the bare keys.
        var ring = layout.Palette.HasTray ? layout.TrayRect : layout.KeysBounds;
        // In motion the ring grows from 2 to 13 units as the flash fades; a static frame keeps it
        // at 3 units.
        var grow = motion ? (1f - flash) * 11f * s + 2f * s : 3f * s;
        ring.Inflate(grow, grow);
        // The radius grows by the same amount as the rectangle so the ring's corners stay
        // concentric with the shape inside.
        var radius = (layout.Palette.HasTray ? layout.TrayRadius : layout.Radius) + grow;

        var stroke = kit.Stroke;
        stroke.MaskFilter = layout.SoftBlur;
        // A blurred wider stroke forms the halo and a crisp narrower one the line.
        stroke.StrokeWidth = Math.Max(1f, 3f * s);
        stroke.Color = layout.Palette.Flash.WithAlpha((byte)Math.Clamp((int)(200f * flash), 0, 255));
        canvas.DrawRoundRect(ring, radius, radius, stroke);

        stroke.MaskFilter = null;
        stroke.StrokeWidth = Math.Max(1f, 1.6f * s);
        stroke.Color = layout.Palette.Flash.WithAlpha((byte)Math.Clamp((int)(230f * flash), 0, 255));
        canvas.DrawRoundRect(ring, radius, radius, stroke);
    }

    // MARK: Buffer

    private readonly struct StackDraw(
        ComboFrame[] frames,
        KeycapLayout[] layouts,
        int count,
        string animation)
    {
        /// <summary>
        /// The frames and layouts are the caller's per-thread arrays, referenced rather than
        /// copied, so they are read as they are when Draw runs.
        /// </summary>
        public void Draw(SKCanvas canvas)
        {
            // Oldest first, so the newest combo lands on top; the list is newest-first.
            for (var index = count - 1; index >= 0; index--)
            {
                // Same alpha cut-off that RenderInPlace uses for the dirty rectangle.
                if (frames[index].Alpha > 0.002f)
                {
                    DrawCombo(canvas, layouts[index], frames[index], animation);
                }
            }
        }
    }

    /// <summary>Draws the stack over the BGRA frame, within the dirty rectangle.</summary>
    private static unsafe void DrawIntoFrame(
        byte[] pixels,
        int width,
        int height,
        int stride,
        SKRect dirty,
        in StackDraw draw)
    {
        // The dirty rectangle is rounded outward to whole pixels and clamped to the frame.
        var left = Math.Clamp((int)MathF.Floor(dirty.Left), 0, width);
        var top = Math.Clamp((int)MathF.Floor(dirty.Top), 0, height);
        var right = Math.Clamp((int)MathF.Ceiling(dirty.Right), 0, width);
        var bottom = Math.Clamp((int)MathF.Ceiling(dirty.Bottom), 0, height);

        var layerWidth = right - left;
        var layerHeight = bottom - top;
        // Anything fully off-frame clamps to an empty area and draws nothing.
        if (layerWidth <= 0 || layerHeight <= 0)
        {
            return;
        }

        // Inside a GPU frame, draw straight into the frame's target, clipped to the dirty
        // rectangle.
        if (SkiaGpu.InFrame(pixels))
        {
            // A lambda cannot capture an in parameter, so the struct is copied into a local first.
            var stack = draw;
            SkiaGpu.Draw(pixels, width, height, stride, SKAlphaType.Unpremul, loadExisting: true, canvas =>
            {
                // The clip keeps GPU drawing to the same pixels the CPU path would composite.
                canvas.ClipRect(
                    SKRect.Create(left, top, layerWidth, layerHeight),
                    SKClipOperation.Intersect, antialias: false);
                stack.Draw(canvas);
            });
            return;
        }
        // The layer is packed tightly at 4 bytes per pixel, independent of the frame's stride.
        var stride2 = layerWidth * 4;
        var needed = stride2 * layerHeight;
        var scratch = t_scratch;
        if (scratch is null || scratch.Length < needed)
        {
            // Allocates at least 64 KiB, so small layers don't grow the buffer several times in a
            // row.
            scratch = new byte[Math.Max(needed, 64 * 1024)];
            t_scratch = scratch;
        }
        // Only the prefix in use is cleared, so the layer starts transparent without touching the
        // rest of the buffer.
        Array.Clear(scratch, 0, needed);

        // fixed pins the managed array while Skia writes through its address; the bitmap and
        // canvas are disposed inside the block, before the pin is released.
        fixed (byte* raw = scratch)
        {
            // Premultiplied BGRA, which is what the compositing call below takes.
            var info = new SKImageInfo(layerWidth, layerHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var bitmap = new SKBitmap();
            if (!bitmap.InstallPixels(info, (IntPtr)raw, stride2))
            {
                throw new InvalidOperationException("Could not map the key-combo layer.");
            }

            using var surface = new SKCanvas(bitmap);
            // Shifts frame coordinates so the dirty rectangle's corner lands at the layer's
            // origin.
            surface.Translate(-left, -top);
            draw.Draw(surface);
            // Flushed before the fixed block ends, so all drawing reaches the pinned buffer.
            surface.Flush();
        }

        // The premultiplied layer is composited over the frame.
        RecordingAuthoredPresentationRenderer.CompositePremultipliedOver(
            pixels, stride, scratch, stride2,
            left, top, layerWidth, layerHeight, opacity: 1);
    }

    // MARK: Helpers

    private static void ValidateFrame(byte[] pixels, int width, int height, int stride)
    {
        // checked turns an overflowing width × 4 or stride × height into an OverflowException
        // instead of a wrapped value.
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (pixels.Length < checked(stride * height))
        {
            throw new ArgumentException(
                "Recording shortcut buffer is smaller than the declared BGRA frame.", nameof(pixels));
        }
    }

    /// <summary>
    /// Badges that apply at or before the timestamp, newest first, capped at the stack limit.
    /// </summary>
    private static int CollectVisibleNewestFirst(
        IReadOnlyList<RecordingShortcutBadgeEdit> badges,
        int latestIndex,
        long timestamp,
        Span<int> destination)
    {
        // Badges that started more than the look-back window ago end the walk; the
        // destination's length caps the count.
        var floor = timestamp - LookBack;
        // Both stops, the floor and a full destination, rely on badges being ordered by start, as
        // FindLastAtOrBefore also requires.
        var count = 0;

        // Ends at the start of the list, when the destination is full, or at the first badge older
        // than the floor.
        for (var index = latestIndex; index >= 0 && count < destination.Length; index--)
        {
            var badge = badges[index];
            if (badge.Start100Nanoseconds < floor)
            {
                break;
            }

            // A badge that has started but is no longer visible is skipped without ending the
            // walk.
            if (badge.IsVisibleAt(timestamp))
            {
                destination[count++] = index;
            }
        }

        return count;
    }

    private static int FindLastAtOrBefore(IReadOnlyList<RecordingShortcutBadgeEdit> badges, long timestamp)
    {
        // A binary search that needs start times in non-decreasing order; among equal starts it
        // returns the last one. For starts [0, 10, 10, 30] at timestamp 20 it returns 2.
        int lower = 0, upper = badges.Count - 1, result = -1;

        while (lower <= upper)
        {
            // Computes the midpoint from the span, so lower + upper never has to be formed and
            // cannot overflow.
            var middle = lower + ((upper - lower) >> 1);
            if (badges[middle].Start100Nanoseconds <= timestamp)
            {
                result = middle;
                lower = middle + 1;
            }
            else
            {
                upper = middle - 1;
            }
        }

        return result;
    }

    private static SKRect Offset(SKRect rect, float dx, float dy)
    {
        return new SKRect(rect.Left + dx, rect.Top + dy, rect.Right + dx, rect.Bottom + dy);
    }

    private static SKRect Inset(SKRect rect, float amount)
    {
        return new SKRect(rect.Left + amount, rect.Top + amount, rect.Right - amount, rect.Bottom - amount);
    }

    private static SKColor Lerp(SKColor from, SKColor to, float t)
    {
        // The cast truncates each channel: black to white at t = 0.5 gives 127, not 128.
        t = Clamp01(t);
        return new SKColor(
            (byte)(from.Red + (to.Red - from.Red) * t),
            (byte)(from.Green + (to.Green - from.Green) * t),
            (byte)(from.Blue + (to.Blue - from.Blue) * t),
            (byte)(from.Alpha + (to.Alpha - from.Alpha) * t));
    }

    private static float Clamp01(float value) => value < 0 ? 0f : (value > 1 ? 1f : value);

    /// <summary>
    /// Fast at first, then settling: 0.5 maps to 0.875, and 0 and 1 map to themselves.
    /// </summary>
    private static float EaseOutCubic(float t)
    {
        var remaining = 1 - t;
        return 1 - remaining * remaining * remaining;
    }

    /// <summary>
    /// Maps 0 to 0 and 1 to 1 but overshoots in between, peaking near 1.1, which gives the pop its
    /// bounce.
    /// </summary>
    private static float EaseOutBack(float t)
    {
        const float overshoot = 1.70158f;
        var shifted = t - 1;
        return 1 + (overshoot + 1) * shifted * shifted * shifted + overshoot * shifted * shifted;
    }

    // MARK: Typography

    private static SKTypeface? LoadShortcutTypeface(string fileName)
    {
        // The font is looked up under the application's base directory. A missing file, or an IO
        // or argument error while loading, returns null instead of throwing.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", fileName);
        try
        {
            return File.Exists(path) ? SKTypeface.FromFile(path) : null;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            return null;
        }
    }

    // MARK: Types

    private sealed record KeyCap(
        SKRect Rect,
        bool Modifier,
        SKTextBlob Label,
        float LabelX,
        float LabelBaseline,
        SKTextBlob? Symbol,
        float SymbolX,
        float SymbolBaseline,
        SKShader? Face,
        SKShader? Dish);

    /// <summary>
    /// Position of one plus sign's text baseline in layout coordinates.
    /// </summary>
    private readonly record struct PlusSign(float X, float Baseline);

    /// <summary>
    /// Built once per cache key and then only read, so its blobs, shaders and mask filters are
    /// shared by every thread that draws it.
    /// </summary>
    private sealed record KeycapLayout(
        string Style,
        float Scale,
        KeycapPalette Palette,
        float Width,
        float Height,
        float Bleed,
        float StackGap,
        float Depth,
        float Radius,
        float TrayRadius,
        SKRect TrayRect,
        SKRect KeysBounds,
        KeyCap[] Keys,
        PlusSign[] Pluses,
        bool HasMain,
        SKTextBlob PlusBlob,
        SKTextBlob?[] RepeatBlobs,
        float RepeatX,
        float RepeatBaseline,
        SKMaskFilter ShadowBlur,
        SKMaskFilter SoftBlur,
        SKMaskFilter TextBlur,
        SKMaskFilter GlowBlur);

    /// <summary>
    /// Only glass and neon set HasTray. The others leave Tray and TrayBorder empty and use just the
    /// separator and flash colours.
    /// </summary>
    private sealed record KeycapPalette(
        bool HasTray,
        SKColor Tray,
        SKColor TrayBorder,
        SKColor Separator,
        SKColor Flash)
    {
        private static readonly KeycapPalette GlassPalette = new(
            true, new SKColor(16, 18, 28, 150), new SKColor(255, 255, 255, 40),
            new SKColor(255, 255, 255, 210), new SKColor(255, 255, 255));

        private static readonly KeycapPalette NeonPalette = new(
            true, new SKColor(6, 6, 16, 205), new SKColor(40, 230, 255, 80),
            new SKColor(190, 244, 255), new SKColor(40, 230, 255));

        private static readonly KeycapPalette MechanicalPalette = new(
            false, SKColor.Empty, SKColor.Empty, SKColors.White, new SKColor(255, 196, 64));

        private static readonly KeycapPalette FlatPalette = new(
            false, SKColor.Empty, SKColor.Empty, SKColors.White, new SKColor(96, 160, 255));

        private static readonly KeycapPalette OutlinePalette = new(
            false, SKColor.Empty, SKColor.Empty, SKColors.White, SKColors.White);

        private static readonly KeycapPalette MacPalette = new(
            false, SKColor.Empty, SKColor.Empty, SKColors.White, new SKColor(10, 132, 255));

        /// <summary>
        /// Unknown styles get the flat palette, matching the flat painter fallback in DrawKey.
        /// </summary>
        public static KeycapPalette For(string style) => style switch
        {
            "glass" => GlassPalette,
            "neon" => NeonPalette,
            "mechanical" => MechanicalPalette,
            "outline" => OutlinePalette,
            "macos" => MacPalette,
            _ => FlatPalette,
        };
    }

    /// <summary>
    /// Four reusable paints whose properties are overwritten on each use; the Layer paint only
    /// carries the layer alpha.
    /// </summary>
    private sealed class PaintKit
    {
        public SKPaint Fill { get; } = new() { IsAntialias = true, Style = SKPaintStyle.Fill };

        public SKPaint Stroke { get; } = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeJoin = SKStrokeJoin.Round,
        };

        public SKPaint Text { get; } = new() { IsAntialias = true, Style = SKPaintStyle.Fill };

        public SKPaint Layer { get; } = new() { IsAntialias = true };
    }

    /// <summary>
    /// A mutable struct: ResolveFrame fills its timing fields and RenderInPlace adds position and
    /// overflow fade before storing it. Spans are read as start and end pairs relative to the
    /// badge's start.
    /// </summary>
    private struct ComboFrame
    {
        public long Local;
        public float X;
        public float Y;
        public float SlideY;
        public float Alpha;
        public float Scale;
        public bool KeyPop;
        public bool Static;
        public long[] Spans;
    }
}
