/*
 * Loads named vector icon sets from text files under the app's Assets/Icons folder, parses each
 * icon line into layers of flattened path points and types, and draws those layers scaled from a
 * 24-unit design grid. Use picks the active set through Load, which caches each successfully
 * parsed set by case-insensitive name behind a lock. A set that fails to load is not cached, so a
 * later call reads the file again. Draw rebuilds a GraphicsPath for each layer on every call,
 * filling tinted layers with the tint colour and the others with the main colour plus an optional
 * stroke.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace GaldaVio.Windows;

/// <summary>
/// Switchable vector icon sets, read from path files under Assets/Icons. A set whose file is
/// missing or malformed is not used.
/// </summary>
internal static class GaldaVioIconSets
{
    /// <summary>
    /// Tint selects the wash brush and skips the stroke in Draw; Points and Types are the flattened
    /// GraphicsPath arrays, kept together so a path can be rebuilt from them.
    /// </summary>
    internal readonly record struct Layer(bool Tint, PointF[] Points, byte[] Types);

    /// <summary>
    /// Guards Loaded, so concurrent loads of one name parse the file once and then share the cached
    /// result.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, IReadOnlyDictionary<GaldaVioIcon, Layer[]>> Loaded =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null when no usable set is active; Use sets it together with ActiveName and ActiveWeight.
    /// </summary>
    public static IReadOnlyDictionary<GaldaVioIcon, Layer[]>? Active { get; private set; }
    public static string? ActiveName { get; private set; }

    /// <summary>Stroke width, in design units, drawn over the active set's filled layers.</summary>
    public static float ActiveWeight { get; private set; }

    /// <summary>Applies an icon set and picks its stroke weight.</summary>
    public static void Use(string name)
    {
        ActiveName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        Active = ActiveName is null ? null : Load(ActiveName);
        // Blank names and sets that fail to load both end with ActiveName null, so the weight
        // below falls to 0.
        if (Active is null)
        {
            ActiveName = null;
        }

        // The switch compares with ordinary string equality, unlike the case-insensitive cache;
        // any name not listed, including null, gets 0, which makes Draw skip the stroke.
        ActiveWeight = ActiveName switch
        {
            "fluent-regular" => 0.45f,
            "phosphor-regular" or "phosphor-duotone" => 0.3f,
            "material-rounded" or "material-sharp" => 0.2f,
            _ => 0f,
        };
    }

    /// <summary>Loads (and caches) an installed icon set, or null when it is unusable.</summary>
    public static IReadOnlyDictionary<GaldaVioIcon, Layer[]>? Load(string name)
    {
        lock (Gate)
        {
            if (Loaded.TryGetValue(name, out IReadOnlyDictionary<GaldaVioIcon, Layer[]>? cached))
            {
                return cached;
            }

            string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", name + ".txt");
            IReadOnlyDictionary<GaldaVioIcon, Layer[]>? icons = null;
            try
            {
                // Names containing invalid file-name characters are treated as missing and never
                // reach the file system; a missing file leaves icons null.
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(path))
                {
                    icons = Parse(File.ReadLines(path));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
            {
                // I/O, access and format failures, including a bad number or unknown command
                // thrown from Parse, make the set unusable instead of propagating.
                icons = null;
            }

            // Only successful parses are cached; a failed name is retried on the next Load.
            if (icons is not null)
            {
                Loaded[name] = icons;
            }

            return icons;
        }
    }

    private static Dictionary<GaldaVioIcon, Layer[]> Parse(IEnumerable<string> lines)
    {
        Dictionary<GaldaVioIcon, Layer[]> icons = new();

        foreach (string line in lines)
        {
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            // Each icon line is a GaldaVioIcon enum name, a tab, then ';'-separated layers; lines
            // with nothing before the tab or an unrecognised name are skipped silently, while
            // malformed layers throw.
            int tab = line.IndexOf('\t');
            if (tab <= 0 || !Enum.TryParse(line.AsSpan(0, tab), out GaldaVioIcon icon))
            {
                continue;
            }

            List<Layer> layers = [];
            foreach (string layer in line[(tab + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // A layer needs a flag character, ':' and at least one command character, as in
                // 'T:M2 2L22 2Z'; any flag other than 'T' means untinted.
                if (layer.Length < 3 || layer[1] != ':')
                {
                    throw new FormatException("icon layer");
                }

                // GraphicsPath is single-use, so it is flattened to arrays and rebuilt per
                // draw; the arrays are the immutable cache payload.
                using GraphicsPath path = new(FillMode.Winding);
                AddCommands(path, layer.AsSpan(2));
                layers.Add(new Layer(layer[0] == 'T', path.PathPoints, path.PathTypes));
            }

            // A later line for the same icon replaces the earlier one.
            icons[icon] = [.. layers];
        }

        return icons;
    }

    /// <summary>SVG path subset: M/L/Z/C with absolute coordinates.</summary>
    private static void AddCommands(GraphicsPath path, ReadOnlySpan<char> text)
    {
        // Coordinates are absolute, so current only tracks the pen position that starts the next L
        // or C segment.
        PointF current = PointF.Empty;
        int index = 0;
        while (index < text.Length)
        {
            char command = text[index++];
            switch (command)
            {
                case 'M':
                    // Starting a new figure keeps a fresh M from being joined to the previous
                    // subpath.
                    path.StartFigure();
                    current = new PointF(Number(text, ref index), Number(text, ref index));
                    break;
                case 'L':
                    PointF next = new(Number(text, ref index), Number(text, ref index));
                    path.AddLine(current, next);
                    current = next;
                    break;
                case 'C':
                    PointF c1 = new(Number(text, ref index), Number(text, ref index));
                    PointF c2 = new(Number(text, ref index), Number(text, ref index));
                    PointF end = new(Number(text, ref index), Number(text, ref index));
                    path.AddBezier(current, c1, c2, end);
                    current = end;
                    break;
                case 'Z':
                    path.CloseFigure();
                    break;
                case ' ':
                    break;
                default:
                    throw new FormatException("icon path command " + command);
            }
        }
    }

    private static float Number(ReadOnlySpan<char> text, ref int index)
    {
        // Skips leading spaces, then takes an optional '-' and a run of digits and dots; an empty
        // run or one like '1.2.3' makes float.Parse throw FormatException. A number may abut the
        // next command letter, as in 'M2 2L22 2'.
        while (index < text.Length && text[index] == ' ')
        {
            index++;
        }

        int start = index;
        if (index < text.Length && text[index] == '-')
        {
            index++;
        }
        while (index < text.Length && (char.IsAsciiDigit(text[index]) || text[index] == '.'))
        {
            index++;
        }

        return float.Parse(text[start..index], NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public static void Draw(Graphics graphics, Layer[] layers, RectangleF bounds, float size, Color color, Color tint, float weight)
    {
        GraphicsState state = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = AeroGlass.EdgeQuality;
            graphics.CompositingMode = CompositingMode.SourceOver;
            // Centres a size-by-size square in bounds, then maps the 24-unit grid onto it: with
            // bounds 100x40 and size 32, the origin moves to (34, 4) and the scale is 32/24, about
            // 1.33.
            graphics.TranslateTransform(bounds.Left + (bounds.Width - size) / 2f, bounds.Top + (bounds.Height - size) / 2f);
            graphics.ScaleTransform(size / 24f, size / 24f);
            using SolidBrush fill = new(color);
            using SolidBrush wash = new(tint);
            using Pen? pen = weight > 0f ? new Pen(color, weight) { LineJoin = LineJoin.Round } : null;
            foreach (Layer layer in layers)
            {
                using GraphicsPath path = new(layer.Points, layer.Types, FillMode.Winding);
                graphics.FillPath(layer.Tint ? wash : fill, path);
                // The pen width is in design units because the scale transform applies to it:
                // weight 0.3 draws about 0.4 pixels wide at size 32.
                if (pen is not null && !layer.Tint)
                {
                    graphics.DrawPath(pen, path);
                }
            }
        }
        finally
        {
            // Restoring the saved state removes the transform and quality settings, so the
            // caller's Graphics is left as it was.
            graphics.Restore(state);
        }
    }
}
