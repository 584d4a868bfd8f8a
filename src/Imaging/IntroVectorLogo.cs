/*
 * Holds a logo as a list of drawable elements, each with a path, a solid or gradient fill, a
 * stroke, an opacity, an offset, a pivot, a build order and a part. Parse gathers gradient
 * definitions by id first, then walks the SVG tree, composing transforms and inheriting
 * presentation values into each shape. Its box comes from the viewBox, from width and height, or
 * from the union of the shapes. OnTile moves the marks into a square at the centre of the 512-unit
 * tile, and Draw plays the build. The tile grows over the first half, and each mark's scale and
 * alpha come from FillBuild at its staggered point. The aim is found by rasterizing the marks onto
 * a 96-cell grid and passing the coverage to IntroLogoAim.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SkiaSharp;

namespace GaldaVio.Imaging;

/// <summary>
/// A logo as vector shapes, read from SVG (paths, basic shapes, groups with transforms, solid and
/// gradient fills, strokes) or built from a glyph, optionally sitting on a rounded tile in the
/// 512-unit tile space. It draws at any size and plays a build: the tile grows in first, then the
/// mark's shapes one after another in their build order.
/// </summary>
internal sealed class IntroVectorLogo
{
    /// <summary>The side of the square tile space.</summary>
    public const float TileSize = 512f;

    /// <summary>The square a mark is fitted into at the centre of the tile.</summary>
    private const float MarkOnTile = 290.16f;

    /// <summary>The tile's corner radius in tile units.</summary>
    private const float TileRadius = 114.5f;

    // Share of the build the marks' start times are spread over; each mark then builds over the rest.
    private const double Stagger = 0.35;

    /// <summary>
    /// Used only as the tile colour of AppIcon.
    /// </summary>
    private static readonly SKColor AppIconGreen = new(0x17, 0xA2, 0x4F);

    /// <summary>
    /// Tile elements are told apart by Part. List order gives the default build order of the marks.
    /// </summary>
    private readonly IReadOnlyList<IntroLogoElement> _elements;

    private IntroVectorLogo(IReadOnlyList<IntroLogoElement> elements, SKRect bounds, SKPoint? aim)
    {
        _elements = elements;
        Bounds = bounds;
        // TileOnly and OnTile pass an aim in. Parse and Monogram pass null, so the aim is computed
        // from the marks' coverage.
        Aim = aim ?? FindAim(elements, bounds);
    }

    /// <summary>The logo's box in its own units; the logo is placed and scaled by this box.</summary>
    public SKRect Bounds { get; }

    /// <summary>Where the eye is drawn to inside the logo: the deepest point of the mark, near its centre.</summary>
    public SKPoint Aim { get; }

    /// <summary>The tile the logo sits on, or null.</summary>
    public IntroLogoElement? Tile => _elements.FirstOrDefault(element => element.Part == IntroLogoPart.Tile);

    /// <summary>The application's icon: its tile in the brand green. No vector art of the mark ships
    /// with the program, so the tile stands alone.</summary>
    public static IntroVectorLogo AppIcon { get; } = TileOnly(AppIconGreen, new SKPoint(TileSize / 2, TileSize / 2));

    /// <summary>A bare tile, carrying the aim of what will be drawn on it.</summary>
    public static IntroVectorLogo TileOnly(SKColor tile, SKPoint aim) =>
        new([TileElement(tile)], SKRect.Create(TileSize, TileSize), aim);

    /// <summary>A glyph outline in the ink colour, fitted onto a tile.</summary>
    public static IntroVectorLogo Monogram(SKPath path, SKColor tile, SKColor ink)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The glyph path is copied, so the caller keeps ownership of the path it passed in.
        var mark = new IntroLogoElement { Path = new SKPath(path), Fill = ink };
        // The box is the glyph's tight ink bounds, so OnTile fits the ink itself, not the font's
        // advance box, into the centre square.
        return new IntroVectorLogo([mark], path.TightBounds, null).OnTile(tile);
    }

    /// <summary>
    /// The scale and opacity of a shape at a point of its build (0 to 1): it fades in over the
    /// first 60% and grows from 86% to full size with a slight overshoot.
    /// </summary>
    public static (float Scale, float Amount) FillBuild(double build)
    {
        // A NaN or infinite build counts as fully built.
        var t = Math.Clamp(double.IsFinite(build) ? build : 1, 0, 1);
        // The opacity ramp reaches 1 at t = 0.6. For example, t = 0.3 gives 0.5.
        var amount = Math.Clamp(t / 0.6, 0, 1);
        // easeOutBack: rises past 1 by about 10% near t = 0.7 and settles at exactly 1.
        const double c1 = 1.70158, c3 = c1 + 1;
        // At t = 0 this is 1 - 2.70158 + 1.70158 = 0, so the scale starts at 0.86. At t = 1 it is
        // 1, so the scale ends at 1.
        var eased = 1 + c3 * Math.Pow(t - 1, 3) + c1 * Math.Pow(t - 1, 2);
        // The opacity is smoothstepped. For example, amount 0.5 gives 0.25 × 2 = 0.5, while amount
        // 0.25 gives about 0.156.
        return ((float)(0.86 + 0.14 * eased), (float)(amount * amount * (3 - 2 * amount)));
    }

    /// <summary>True when the bytes read as an SVG document (an XML prolog, comment or doctype
    /// may come before the root).</summary>
    public static bool LooksLikeSvg(byte[] data)
    {
        if (data is null || data.Length == 0) return false;
        // Only the first 4096 bytes are decoded. A byte order mark and leading whitespace are
        // trimmed away.
        var head = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 4096)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        // The text must start with a tag, and "<svg" may sit anywhere in the head, which lets a
        // prolog or comment come first.
        return head.StartsWith('<') && head.Contains("<svg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reads an SVG document; null with a reason when it is not one or draws nothing.</summary>
    public static IntroVectorLogo? Parse(string svg, out string? reason)
    {
        reason = null;
        XDocument document;
        try
        {
            // DTDs are refused so an entity cannot expand without bound or reach the file system.
            using var reader = XmlReader.Create(new StringReader(svg ?? string.Empty),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            // The reader settings leave DTD content unprocessed, and with no resolver nothing
            // outside the string is loaded.
            document = XDocument.Load(reader);
        }
        catch (XmlException exception)
        {
            reason = "The SVG is not well-formed XML: " + exception.Message;
            return null;
        }

        var root = document.Root;
        // Only the local name is compared, so an svg root in any namespace, or in none, is
        // accepted.
        if (root is null || root.Name.LocalName != "svg")
        {
            reason = "The file is not an SVG document.";
            return null;
        }

        var gradients = new Dictionary<string, XElement>(StringComparer.Ordinal);
        // Gradients are collected from the whole document before the walk, so a url() reference
        // resolves wherever its definition sits. A later duplicate id replaces an earlier one.
        foreach (var element in root.Descendants().Where(e => e.Name.LocalName is "linearGradient" or "radialGradient"))
        {
            if ((string?)element.Attribute("id") is { Length: > 0 } id) gradients[id] = element;
        }

        var elements = new List<IntroLogoElement>();
        // Fill starts as black, so a shape with no fill anywhere above it is still painted.
        var inherited = new Dictionary<string, string>(StringComparer.Ordinal) { ["fill"] = "black" };
        Walk(root, SKMatrix.Identity, inherited, gradients, elements);
        if (elements.Count == 0)
        {
            reason = "The SVG has no shapes to draw.";
            return null;
        }

        // A valid viewBox wins. Otherwise width and height are used, and failing those the union
        // of the shapes, strokes included.
        var bounds = ViewBox(root) ?? Union(elements);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            reason = "The SVG's shapes have no area.";
            return null;
        }

        return new IntroVectorLogo(elements, bounds, null);
    }

    /// <summary>The same logo on a tile of the colour: an existing tile is recoloured, otherwise the
    /// logo is fitted into the square at the tile's centre.</summary>
    public IntroVectorLogo OnTile(SKColor tile)
    {
        // A logo that already has a tile keeps its geometry and aim. Only the tile element is
        // rebuilt in the new colour.
        if (Tile is not null)
        {
            var recoloured = _elements.Select(element => element.Part == IntroLogoPart.Tile ? TileElement(tile) : element).ToArray();
            return new IntroVectorLogo(recoloured, Bounds, Aim);
        }

        // The longer side of the box becomes 290.16 units. For example, a 100 × 50 box gives fit
        // 2.9016, so it becomes 290.16 × 145.08.
        var fit = MarkOnTile / Math.Max(0.001f, Math.Max(Bounds.Width, Bounds.Height));
        // A point p maps to p × fit + (256 − mid × fit), which puts the box centre at the tile
        // centre (256, 256).
        var matrix = SKMatrix.CreateTranslation(TileSize / 2f - Bounds.MidX * fit, TileSize / 2f - Bounds.MidY * fit)
            .PreConcat(SKMatrix.CreateScale(fit, fit));
        var placed = new List<IntroLogoElement> { TileElement(tile) };
        foreach (var element in _elements)
        {
            // Each path is copied before it is transformed, so the source logo's elements are left
            // unchanged.
            var path = new SKPath(element.Path);
            path.Transform(matrix);
            // Everything in logo units moves with the path. The gradient is placed under the same
            // matrix, stroke width and offset are scaled by fit, and an explicit pivot is mapped
            // through the matrix.
            placed.Add(new IntroLogoElement
            {
                Path = path,
                Fill = element.Fill,
                FillGradient = element.FillGradient is { } gradient ? gradient with { Matrix = matrix.PreConcat(gradient.Matrix) } : null,
                Stroke = element.Stroke,
                StrokeWidth = element.StrokeWidth * fit,
                Cap = element.Cap,
                Join = element.Join,
                Opacity = element.Opacity,
                Offset = new SKPoint(element.Offset.X * fit, element.Offset.Y * fit),
                Pivot = element.Pivot is { } pivot ? matrix.MapPoint(pivot) : null,
                BuildOrder = element.BuildOrder,
                Part = element.Part,
            });
        }

        // The new logo's box is the whole tile square, and the aim moves through the same
        // placement.
        return new IntroVectorLogo(placed, SKRect.Create(TileSize, TileSize), matrix.MapPoint(Aim));
    }

    /// <summary>
    /// Draws the logo in its own units at a point of its build. The tile (when drawn) builds over
    /// the first half, then each mark over its own stretch in build order. <paramref name="art"/>,
    /// when given, paints over the drawn marks only, so it shows through them as through a window.
    /// </summary>
    public void Draw(SKCanvas canvas, double build, float opacity, bool drawTile, Action<SKCanvas>? art = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        opacity = Math.Clamp(opacity, 0f, 1f);
        if (opacity <= 0f) return;
        // Any non-finite build is treated as 1 here too, so the logo draws complete.
        build = Math.Clamp(double.IsFinite(build) ? build : 1, 0, 1);
        var hasTile = drawTile && Tile is not null;
        if (hasTile)
        {
            // The tile builds twice as fast as the whole logo and is complete at build 0.5.
            DrawElement(canvas, Tile!, Math.Clamp(build * 2, 0, 1), opacity);
        }

        // Marks without data-build take their index among the non-tile elements. OrderBy is
        // stable, so equal orders keep document order.
        var marks = _elements.Where(element => element.Part != IntroLogoPart.Tile)
            .Select((element, index) => (Element: element, Order: element.BuildOrder ?? index))
            .OrderBy(item => item.Order)
            .ToArray();
        if (marks.Length == 0) return;

        // On a tile, the marks start once the tile is half built.
        var start = hasTile ? 0.25 : 0;
        // The rest of the build is rescaled to the range 0 to 1 for the marks. For example, with a
        // tile, build 0.625 gives (0.625 − 0.25) / 0.75 = 0.5.
        var markBuild = Math.Clamp((build - start) / (1 - start), 0, 1);
        var layered = art is not null;
        // The marks go into their own layer, so the SrcIn art combines only with their pixels and
        // not with the tile or whatever is below.
        if (layered) canvas.SaveLayer();
        for (var rank = 0; rank < marks.Length; rank++)
        {
            // Start points spread evenly from 0 to 0.35. With three marks they are 0, 0.175 and
            // 0.35, and each then builds over 0.65 of markBuild, so the last one finishes exactly
            // at 1.
            var begin = marks.Length == 1 ? 0 : Stagger * rank / (marks.Length - 1);
            DrawElement(canvas, marks[rank].Element, Math.Clamp((markBuild - begin) / (1 - Stagger), 0, 1), opacity);
        }

        if (layered)
        {
            // The art is drawn into the marks' layer before Restore composites that layer onto the
            // canvas.
            art!(canvas);
            canvas.Restore();
        }
    }

    /// <summary>The fully built logo on a transparent raster whose longer edge is <paramref name="size"/>.</summary>
    public SKBitmap Rasterize(int size)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(size);
        // The longer side of the box maps to size. For example, a 512 × 256 box at size 128 gives
        // scale 0.25 and a 128 × 64 raster.
        var scale = size / Math.Max(0.001f, Math.Max(Bounds.Width, Bounds.Height));
        var width = Math.Max(1, (int)Math.Round(Bounds.Width * scale));
        var height = Math.Max(1, (int)Math.Round(Bounds.Height * scale));
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        canvas.Scale(scale);
        // The scale comes before the translate, so the box's top-left corner lands at the raster
        // origin.
        canvas.Translate(-Bounds.Left, -Bounds.Top);
        Draw(canvas, 1, 1, true);
        canvas.Flush();
        // The bitmap is returned undisposed, and the caller owns it.
        return bitmap;
    }

    private static void DrawElement(SKCanvas canvas, IntroLogoElement element, double build, float opacity)
    {
        var (scale, amount) = FillBuild(build);
        var alpha = amount * opacity * element.Opacity;
        // Shapes whose combined alpha would round to nothing are skipped without touching the
        // canvas.
        if (alpha <= 0.002f) return;
        // Scaling happens about the pivot, by default the path's centre, so a shape grows in
        // place. The offset shifts it before the scale applies.
        var pivot = element.Pivot ?? new SKPoint(element.Path.Bounds.MidX, element.Path.Bounds.MidY);
        canvas.Save();
        canvas.Translate(element.Offset.X, element.Offset.Y);
        canvas.Scale(scale, scale, pivot.X, pivot.Y);
        if (element.HasFill)
        {
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            if (element.FillGradient is { } gradient)
            {
                // The gradient builds its own shader with the combined alpha folded in, since the
                // paint colour is not used when a shader is set.
                fill.Shader = gradient.CreateShader(alpha);
            }
            else
            {
                var color = element.Fill!.Value;
                // The fill's own alpha is scaled, so a half-transparent colour at alpha 0.5 draws
                // at a quarter opacity.
                fill.Color = color.WithAlpha((byte)Math.Round(color.Alpha * alpha));
            }

            canvas.DrawPath(element.Path, fill);
        }

        if (element.HasStroke)
        {
            var color = element.Stroke!.Value;
            using var stroke = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = element.StrokeWidth,
                StrokeCap = element.Cap,
                StrokeJoin = element.Join,
                Color = color.WithAlpha((byte)Math.Round(color.Alpha * alpha)),
            };
            canvas.DrawPath(element.Path, stroke);
        }

        canvas.Restore();
    }

    private static IntroLogoElement TileElement(SKColor tile)
    {
        var path = new SKPath();
        // The tile covers 0 to 512 on both axes with 114.5-unit corner radii.
        path.AddRoundRect(SKRect.Create(TileSize, TileSize), TileRadius, TileRadius);
        return new IntroLogoElement { Path = path, Fill = tile, Part = IntroLogoPart.Tile };
    }

    /// <summary>The aim of the marks, found on a 96-cell coverage raster of the bounds.</summary>
    private static SKPoint FindAim(IReadOnlyList<IntroLogoElement> elements, SKRect bounds)
    {
        const int grid = 96;
        var marks = elements.Where(element => element.Part != IntroLogoPart.Tile).ToArray();
        // With no marks or an empty box, the aim falls back to the box centre.
        if (marks.Length == 0 || bounds.Width <= 0 || bounds.Height <= 0) return new SKPoint(bounds.MidX, bounds.MidY);
        // The grid covers a square whose side is the box's longer side, centred on the box, so a
        // wide mark is not stretched.
        var side = Math.Max(bounds.Width, bounds.Height);
        var scale = grid / side;
        using var raster = new SKBitmap(new SKImageInfo(grid, grid, SKColorType.Alpha8, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(raster))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(scale);
            // The square's corner is moved to the origin before the scale applies. For example, a
            // 0 to 512 box gives scale 0.1875 and no shift.
            canvas.Translate(-(bounds.MidX - side / 2), -(bounds.MidY - side / 2));
            using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
            foreach (var mark in marks) canvas.DrawPath(mark.Path, paint);
        }

        var alpha = raster.GetPixelSpan();
        var covered = new bool[grid * grid];
        // A cell counts as covered when its coverage exceeds 24 out of 255, so faint antialiased
        // edges are ignored.
        for (var i = 0; i < covered.Length; i++) covered[i] = alpha[i] > 24;
        var cell = IntroLogoAim.Find(covered, null, grid);
        // The chosen cell is mapped back to logo units. In the 512 example, cell (48, 48) becomes
        // (256, 256).
        return new SKPoint(bounds.MidX - side / 2 + cell.X / scale, bounds.MidY - side / 2 + cell.Y / scale);
    }

    private static void Walk(XElement parent, SKMatrix transform, Dictionary<string, string> inherited,
        Dictionary<string, XElement> gradients, List<IntroLogoElement> output)
    {
        foreach (var node in parent.Elements())
        {
            var name = node.Name.LocalName;
            // Definitions and non-drawing elements are skipped whole. Gradients were already
            // gathered, and clip paths, masks, patterns, filters and symbols are not applied.
            if (name is "defs" or "linearGradient" or "radialGradient" or "clipPath" or "mask" or "title" or "desc"
                or "metadata" or "style" or "symbol" or "pattern" or "filter")
            {
                continue;
            }

            var style = Presentation(node, inherited);
            // A hidden element is skipped together with everything inside it.
            if (style.TryGetValue("display", out var display) && display == "none") continue;
            // PreConcat applies the child's own transform to points first and the parent's after,
            // as SVG nesting requires.
            var matrix = transform.PreConcat(ParseTransform((string?)node.Attribute("transform")));
            if (name is "g" or "a" or "svg")
            {
                // Children receive the merged style, which is how fill, stroke and the other
                // values inherit down the tree.
                Walk(node, matrix, style, gradients, output);
                continue;
            }

            if (Shape(node) is not { } path) continue;
            // The bounds are taken before the transform, because bounding-box gradients are
            // defined against the shape's untransformed box.
            var local = path.TightBounds;
            path.Transform(matrix);
            // The square root of the absolute determinant gives one scale factor for stroke width.
            // For example, scale(2, 8) gives 4.
            var scale = MathF.Sqrt(MathF.Abs(matrix.ScaleX * matrix.ScaleY - matrix.SkewX * matrix.SkewY));
            var opacity = Number(style, "opacity", 1);
            var fill = Paint(style, "fill", Number(style, "fill-opacity", 1), gradients, matrix, local, out var gradient);
            // Stroke paint ignores gradients, and Paint returns null for a url() stroke, so such a
            // stroke is not drawn.
            var stroke = Paint(style, "stroke", Number(style, "stroke-opacity", 1), gradients, matrix, local, out _);
            if (style.TryGetValue("fill-rule", out var rule) && rule == "evenodd") path.FillType = SKPathFillType.EvenOdd;
            var element = new IntroLogoElement
            {
                Path = path,
                Fill = fill,
                FillGradient = gradient,
                Stroke = stroke,
                StrokeWidth = Number(style, "stroke-width", 1) * scale,
                Cap = style.GetValueOrDefault("stroke-linecap") switch { "round" => SKStrokeCap.Round, "square" => SKStrokeCap.Square, _ => SKStrokeCap.Butt },
                Join = style.GetValueOrDefault("stroke-linejoin") switch { "round" => SKStrokeJoin.Round, "bevel" => SKStrokeJoin.Bevel, _ => SKStrokeJoin.Miter },
                Opacity = Math.Clamp(opacity, 0f, 1f),
                BuildOrder = double.TryParse((string?)node.Attribute("data-build"), NumberStyles.Float, CultureInfo.InvariantCulture, out var order) ? order : null,
                Part = ((string?)node.Attribute("data-part"))?.ToLowerInvariant() switch
                {
                    "tile" => IntroLogoPart.Tile,
                    "offset" => IntroLogoPart.Offset,
                    _ => IntroLogoPart.Mark,
                },
            };
            // A shape with neither paint is dropped, and its path is disposed because nothing else
            // holds it.
            if (element.HasFill || element.HasStroke) output.Add(element);
            else path.Dispose();
        }
    }

    private static SKPath? Shape(XElement node)
    {
        // A missing or unparseable attribute reads as 0.
        float A(string name) => float.TryParse((string?)node.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0f;
        var path = new SKPath();
        switch (node.Name.LocalName)
        {
            case "path":
                var data = (string?)node.Attribute("d");
                if (string.IsNullOrWhiteSpace(data)) break;
                using (var parsed = SKPath.ParseSvgPathData(data))
                {
                    if (parsed is not null) path.AddPath(parsed);
                }
                break;
            case "rect":
                var rx = A("rx");
                var ry = node.Attribute("ry") is null ? rx : A("ry");
                // When only one corner radius is given, the other copies it. For example, rx = 10
                // alone gives ry = 10.
                if (node.Attribute("rx") is null) rx = ry;
                if (A("width") > 0 && A("height") > 0)
                    path.AddRoundRect(SKRect.Create(A("x"), A("y"), A("width"), A("height")), rx, ry);
                break;
            case "circle":
                if (A("r") > 0) path.AddCircle(A("cx"), A("cy"), A("r"));
                break;
            case "ellipse":
                if (A("rx") > 0 && A("ry") > 0) path.AddOval(new SKRect(A("cx") - A("rx"), A("cy") - A("ry"), A("cx") + A("rx"), A("cy") + A("ry")));
                break;
            case "line":
                path.MoveTo(A("x1"), A("y1"));
                path.LineTo(A("x2"), A("y2"));
                break;
            case "polygon":
            case "polyline":
                var numbers = Numbers((string?)node.Attribute("points"));
                // Coordinates are taken in pairs, and a trailing odd number is ignored.
                for (var i = 0; i + 1 < numbers.Count; i += 2)
                {
                    if (i == 0) path.MoveTo(numbers[i], numbers[i + 1]);
                    else path.LineTo(numbers[i], numbers[i + 1]);
                }
                // A polygon is closed back to its first point once it has at least two points.
                if (node.Name.LocalName == "polygon" && numbers.Count >= 4) path.Close();
                break;
        }

        // A shape that produced no geometry returns null, and its path is disposed.
        if (!path.IsEmpty) return path;
        path.Dispose();
        return null;
    }

    /// <summary>The element's presentation values (attributes, then its style attribute) over the inherited ones.</summary>
    private static Dictionary<string, string> Presentation(XElement node, Dictionary<string, string> inherited)
    {
        var style = new Dictionary<string, string>(inherited, StringComparer.Ordinal);
        // Opacity multiplies down the tree rather than being inherited as a value.
        style.Remove("opacity");
        var parentOpacity = inherited.TryGetValue("opacity", out var value) ? value : null;
        foreach (var attribute in node.Attributes())
        {
            if (attribute.Name.NamespaceName.Length == 0) style[attribute.Name.LocalName] = attribute.Value.Trim();
        }

        // The style attribute is applied after the plain attributes, so its declarations win.
        if ((string?)node.Attribute("style") is { } inline)
        {
            foreach (var declaration in inline.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = declaration.IndexOf(':');
                // A declaration with no name before its colon is ignored.
                if (colon > 0) style[declaration[..colon].Trim()] = declaration[(colon + 1)..].Trim();
            }
        }

        if (parentOpacity is not null)
        {
            var own = Number(style, "opacity", 1);
            // The element's opacity is multiplied by the parent's value. For example, parent 0.5
            // and own 0.8 store 0.4. With no parent value, the element's own value is kept.
            style["opacity"] = (own * Number(new() { ["opacity"] = parentOpacity }, "opacity", 1)).ToString(CultureInfo.InvariantCulture);
        }

        return style;
    }

    private static SKColor? Paint(Dictionary<string, string> style, string name, float opacity,
        Dictionary<string, XElement> gradients, SKMatrix matrix, SKRect local, out IntroLogoGradient? gradient)
    {
        gradient = null;
        // A missing value, none or transparent means no paint of this kind.
        if (!style.TryGetValue(name, out var value) || value is "none" or "transparent") return null;
        if (value.StartsWith("url(", StringComparison.Ordinal))
        {
            // The url() wrapper, the leading # and any quotes are stripped. For example,
            // url('#g1') gives the id g1.
            var id = value[4..].TrimEnd(')').Trim().TrimStart('#').Trim('\'', '"');
            if (name == "fill" && gradients.TryGetValue(id, out var definition))
            {
                gradient = Gradient(definition, gradients, matrix, local, opacity);
                return null;
            }

            return null;
        }

        // currentColor takes the element's color value, or black when that is unset.
        if (value == "currentColor") value = style.GetValueOrDefault("color", "black");
        if (!SKColor.TryParse(NamedColor(value), out var color)) return null;
        // The paint's opacity scales the colour's alpha. For example, #ff0000 at 0.5 gives alpha
        // 128.
        return color.WithAlpha((byte)Math.Round(color.Alpha * Math.Clamp(opacity, 0f, 1f)));
    }

    private static IntroLogoGradient? Gradient(XElement definition, Dictionary<string, XElement> gradients, SKMatrix matrix, SKRect local, float opacity)
    {
        // Stops may come from a gradient this one references.
        var stopsFrom = definition;
        // While the current gradient has no stops, its href is followed for up to 8 hops.
        // Everything except the stops still comes from the original definition.
        for (var hops = 0; !stopsFrom.Elements().Any(e => e.Name.LocalName == "stop") && hops < 8; hops++)
        {
            var href = (string?)stopsFrom.Attributes().FirstOrDefault(a => a.Name.LocalName == "href");
            if (href is null || !gradients.TryGetValue(href.TrimStart('#'), out var next)) break;
            stopsFrom = next;
        }

        var colors = new List<SKColor>();
        var positions = new List<float>();
        foreach (var stop in stopsFrom.Elements().Where(e => e.Name.LocalName == "stop"))
        {
            // A stop's style is read without inheritance, so stop-color defaults to black and
            // stop-opacity defaults to 1.
            var stopStyle = Presentation(stop, new Dictionary<string, string>(StringComparer.Ordinal));
            if (!SKColor.TryParse(NamedColor(stopStyle.GetValueOrDefault("stop-color", "black")), out var color)) color = SKColors.Black;
            var alpha = Number(stopStyle, "stop-opacity", 1) * opacity;
            colors.Add(color.WithAlpha((byte)Math.Round(color.Alpha * Math.Clamp(alpha, 0f, 1f))));
            var offset = stopStyle.GetValueOrDefault("offset", "0");
            var position = offset.EndsWith('%')
                ? float.TryParse(offset[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) ? percent / 100f : 0f
                : float.TryParse(offset, NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction) ? fraction : 0f;
            // Each position is raised to at least the previous one and kept within 0 to 1. For
            // example, 0.6 after 0.8 becomes 0.8.
            positions.Add(Math.Clamp(Math.Max(position, positions.Count > 0 ? positions[^1] : 0f), 0f, 1f));
        }

        if (colors.Count == 0) return null;
        // A single stop is doubled at position 1, so the shader always gets at least two colours.
        if (colors.Count == 1)
        {
            colors.Add(colors[0]);
            positions.Add(1f);
        }

        // A percentage becomes a fraction, so "50%" reads as 0.5. A missing or unreadable value
        // takes the fallback.
        float G(string name, float fallback) =>
            float.TryParse(((string?)definition.Attribute(name))?.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? (((string?)definition.Attribute(name))!.EndsWith('%') ? value / 100f : value)
                : fallback;
        // Coordinates are fractions of the shape's own box unless the gradient says userSpaceOnUse.
        if ((string?)definition.Attribute("gradientUnits") != "userSpaceOnUse")
        {
            // Gradient coordinates in the unit square are mapped onto the shape's box. For
            // example, a box at (10, 20) that is 100 wide puts x1 = 0.5 at x = 60.
            matrix = matrix.PreConcat(SKMatrix.CreateTranslation(local.Left, local.Top))
                .PreConcat(SKMatrix.CreateScale(Math.Max(0.001f, local.Width), Math.Max(0.001f, local.Height)));
        }

        // gradientTransform applies to gradient coordinates before the box mapping and the
        // element's transform.
        var gradientMatrix = matrix.PreConcat(ParseTransform((string?)definition.Attribute("gradientTransform")));
        var radial = definition.Name.LocalName == "radialGradient";
        // A radial gradient uses its centre as both points, with r as its radius. A linear one
        // runs from (x1, y1) to (x2, y2), by default across the box from left to right.
        return new IntroLogoGradient(
            radial,
            radial ? new SKPoint(G("cx", 0.5f), G("cy", 0.5f)) : new SKPoint(G("x1", 0f), G("y1", 0f)),
            radial ? new SKPoint(G("cx", 0.5f), G("cy", 0.5f)) : new SKPoint(G("x2", 1f), G("y2", 0f)),
            G("r", 0.5f),
            [.. colors],
            [.. positions],
            gradientMatrix)
        {
            // The definition's raw attributes are kept on the gradient alongside the values
            // already read.
            Source = definition.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value, StringComparer.Ordinal),
        };
    }

    private static SKRect? ViewBox(XElement root)
    {
        var box = Numbers((string?)root.Attribute("viewBox"));
        // A viewBox is used only when it has four numbers and a positive width and height.
        if (box.Count == 4 && box[2] > 0 && box[3] > 0) return SKRect.Create(box[0], box[1], box[2], box[3]);
        var width = Length((string?)root.Attribute("width"));
        var height = Length((string?)root.Attribute("height"));
        // A percentage width or height counts as absent, because Length returns 0 for it.
        return width > 0 && height > 0 ? SKRect.Create(width, height) : null;
    }

    private static SKRect Union(IEnumerable<IntroLogoElement> elements)
    {
        var bounds = SKRect.Empty;
        foreach (var element in elements)
        {
            var box = element.Path.TightBounds;
            // Stroked shapes are widened by half the stroke width on each side, since the stroke
            // straddles the path.
            if (element.HasStroke) box.Inflate(element.StrokeWidth / 2, element.StrokeWidth / 2);
            bounds = bounds.IsEmpty ? box : SKRect.Union(bounds, box);
        }

        return bounds;
    }

    private static SKMatrix ParseTransform(string? text)
    {
        var matrix = SKMatrix.Identity;
        if (string.IsNullOrWhiteSpace(text)) return matrix;
        // Functions compose in written order. Because each step is PreConcat, the rightmost
        // function acts on points first, as SVG specifies.
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, @"(\w+)\s*\(([^)]*)\)"))
        {
            var n = Numbers(match.Groups[2].Value);
            float N(int index, float fallback = 0f) => index < n.Count ? n[index] : fallback;
            var step = match.Groups[1].Value switch
            {
                "matrix" when n.Count == 6 => new SKMatrix(n[0], n[2], n[4], n[1], n[3], n[5], 0, 0, 1),
                "translate" => SKMatrix.CreateTranslation(N(0), N(1)),
                "scale" => SKMatrix.CreateScale(N(0, 1), N(1, N(0, 1))),
                "rotate" => SKMatrix.CreateRotationDegrees(N(0), N(1), N(2)),
                "skewX" => SKMatrix.CreateSkew(MathF.Tan(N(0) * MathF.PI / 180f), 0),
                "skewY" => SKMatrix.CreateSkew(0, MathF.Tan(N(0) * MathF.PI / 180f)),
                _ => SKMatrix.Identity,
            };
            matrix = matrix.PreConcat(step);
        }

        return matrix;
    }

    private static List<float> Numbers(string? text)
    {
        var numbers = new List<float>();
        if (string.IsNullOrWhiteSpace(text)) return numbers;
        // A sign or a second decimal point starts a new number. For example, "10-5" gives 10 and
        // −5, and ".5.5" gives 0.5 and 0.5.
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?"))
        {
            if (float.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) numbers.Add(value);
        }

        return numbers;
    }

    private static float Length(string? text)
    {
        var numbers = Numbers(text);
        return numbers.Count > 0 && text is not null && !text.TrimEnd().EndsWith('%') ? numbers[0] : 0f;
    }

    private static float Number(Dictionary<string, string> style, string name, float fallback)
    {
        if (!style.TryGetValue(name, out var text)) return fallback;
        text = text.Trim();
        var percent = text.EndsWith('%');
        // A percentage becomes a fraction and "px" is dropped. Any other unit fails to parse, and
        // the fallback is used.
        return float.TryParse(percent ? text[..^1] : text.Replace("px", string.Empty, StringComparison.Ordinal), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? percent ? value / 100f : value
            : fallback;
    }

    // SKColor.TryParse reads hex forms; the CSS colour keywords logos commonly use are mapped here,
    // and rgb()/rgba() are read as well.
    private static string NamedColor(string value)
    {
        value = value.Trim();
        if (value.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            var n = Numbers(value);
            var percent = value.Contains('%');
            // With any % in the value, each channel is scaled by 2.55, so 100% gives 255.
            byte C(int index) => (byte)Math.Clamp((int)Math.Round(percent ? n[index] * 2.55f : n[index]), 0, 255);
            if (n.Count >= 3)
            {
                // An alpha above 1 is read as a percentage. For example, rgba(0, 0, 0, 0.5) and
                // rgba(0, 0, 0, 50) both give alpha 128.
                var alpha = n.Count >= 4 ? (byte)Math.Clamp((int)Math.Round((n[3] > 1 ? n[3] / 100f : n[3]) * 255), 0, 255) : (byte)255;
                // The colour is written as #AARRGGBB so SKColor.TryParse can read it.
                return $"#{alpha:X2}{C(0):X2}{C(1):X2}{C(2):X2}";
            }
        }

        // Values that are not in the map pass through unchanged, so hex forms reach
        // SKColor.TryParse as written.
        return value.ToLowerInvariant() switch
        {
            "black" => "#000000",
            "white" => "#ffffff",
            "red" => "#ff0000",
            "green" => "#008000",
            "lime" => "#00ff00",
            "blue" => "#0000ff",
            "yellow" => "#ffff00",
            "orange" => "#ffa500",
            "purple" => "#800080",
            "gray" or "grey" => "#808080",
            "silver" => "#c0c0c0",
            "navy" => "#000080",
            "teal" => "#008080",
            "maroon" => "#800000",
            "olive" => "#808000",
            "aqua" or "cyan" => "#00ffff",
            "fuchsia" or "magenta" => "#ff00ff",
            _ => value,
        };
    }
}
