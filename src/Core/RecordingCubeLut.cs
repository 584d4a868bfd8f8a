/*
 * Parses a 3D .cube colour lookup table from text and samples it with trilinear interpolation.
 * Parse strips a leading byte-order mark and comments, then routes each line by its first token:
 * numeric lines go to AddValue as table rows, anything else goes to ReadHeader as a directive.
 * Headers must be unique and must all come before the first row, and LUT_3D_SIZE must be known
 * before any row is accepted. After parsing, the domain and the table, stored with red varying
 * fastest, are fixed for the lifetime of the instance.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace GaldaVio.Core;

/// <summary>
/// Immutable deterministic 3D LUT. Values are interpreted and sampled as SDR, non-linear sRGB.
/// </summary>
internal sealed class RecordingCubeLut
{
    public const int MaximumBytes = 2 * 1024 * 1024;
    private readonly Vector3[] _values;
    private readonly Vector3 _minimum;
    private readonly Vector3 _extent;

    internal int Size { get; }
    internal Vector3 Minimum => _minimum;
    internal Vector3 Extent => _extent;
    internal ReadOnlySpan<Vector3> Values => _values;

    private RecordingCubeLut(int size, Vector3 minimum, Vector3 maximum, Vector3[] values)
    {
        Size = size;
        _minimum = minimum;
        // Parse rejects any domain where min is not below max on every axis, so each extent
        // component is positive and Sample's division is defined.
        _extent = maximum - minimum;
        _values = values;
    }

    public static RecordingCubeLut Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Each UTF-16 char encodes to at least one UTF-8 byte, so the length test cheaply rejects
        // oversized text before counting bytes.
        if (text.Length > MaximumBytes || Encoding.UTF8.GetByteCount(text) > MaximumBytes)
        {
            throw new InvalidDataException("LUT files must be no larger than 2 MiB.");
        }

        var size = 0;
        var min = Vector3.Zero;
        var max = Vector3.One;
        var rows = new List<Vector3>();
        var directives = new HashSet<string>(StringComparer.Ordinal);
        using var reader = new StringReader(text.TrimStart('\uFEFF'));
        while (reader.ReadLine() is { } rawLine)
        {
            // Everything after the first '#' is dropped as a comment.
            var line = rawLine.Split('#', 2)[0].Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // A null separator array splits on any whitespace.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                AddValue(parts, size, rows);
                continue;
            }

            if (rows.Count != 0 || !directives.Add(parts[0]))
            {
                throw new InvalidDataException("LUT headers must be unique and precede the table.");
            }

            // Unparsed domain headers keep the defaults of 0 and 1 per axis.
            ReadHeader(parts, ref size, ref min, ref max);
        }

        // A table needs exactly size³ rows, e.g. 35,937 for size 33.
        if (size is 0 || rows.Count != size * size * size ||
            min.X >= max.X || min.Y >= max.Y || min.Z >= max.Z)
        {
            throw new InvalidDataException("The 3D LUT table or input domain is incomplete or invalid.");
        }

        return new(size, min, max, rows.ToArray());
    }

    private static void ReadHeader(string[] parts, ref int size, ref Vector3 minimum, ref Vector3 maximum)
    {
        switch (parts[0])
        {
            case "TITLE":
                // TITLE is accepted with any arguments and otherwise ignored.
                return;
            // Size is limited to 2–33 with unsigned digits only; below 2, Sample would have no
            // cell to interpolate across.
            case "LUT_3D_SIZE" when parts.Length == 2 && int.TryParse(
                parts[1],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsedSize) && parsedSize is >= 2 and <= 33:
                size = parsedSize;
                return;
            case "DOMAIN_MIN":
                minimum = ReadVector(parts, 1);
                return;
            case "DOMAIN_MAX":
                maximum = ReadVector(parts, 1);
                return;
            default:
                throw new InvalidDataException(
                    "Use an SDR 3D .cube LUT (size 2–33); 1D, shaper, and unknown directives are unsupported.");
        }
    }

    private static void AddValue(string[] parts, int size, List<Vector3> values)
    {
        // Rows before LUT_3D_SIZE, or past size³, are rejected here as each line is read.
        if (size is 0 || values.Count >= size * size * size)
        {
            throw new InvalidDataException("The LUT has missing dimensions or too many table entries.");
        }

        values.Add(ReadVector(parts, 0));
    }

    private static Vector3 ReadVector(string[] parts, int offset)
    {
        if (parts.Length != offset + 3)
        {
            throw new InvalidDataException("Each LUT row must contain exactly three finite SDR values.");
        }

        return new(ReadNumber(parts[offset]), ReadNumber(parts[offset + 1]), ReadNumber(parts[offset + 2]));
    }

    private static float ReadNumber(string text)
    {
        // Both table values and domain bounds must lie within 0–1.
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !float.IsFinite(value) || value is < 0 or > 1)
        {
            throw new InvalidDataException("LUT values and domains must be finite and within SDR 0–1.");
        }

        return value;
    }

    public Vector3 Sample(Vector3 input)
    {
        // Input is mapped into the domain and clamped, so out-of-domain colours take edge values.
        var normalized = Vector3.Clamp((input - _minimum) / _extent, Vector3.Zero, Vector3.One);
        var scaled = normalized * (Size - 1);
        // Capping the index at Size − 2 keeps r + 1 in range; at normalized 1 with size 33, scaled
        // is 32, r becomes 31 and t is 1, returning the last entry exactly.
        var r = Math.Min((int)scaled.X, Size - 2);
        var g = Math.Min((int)scaled.Y, Size - 2);
        var b = Math.Min((int)scaled.Z, Size - 2);
        var t = scaled - new Vector3(r, g, b);

        // Interpolates along red, then green, then blue across the eight corners of the cell.
        var x00 = Vector3.Lerp(At(r, g, b), At(r + 1, g, b), t.X);
        var x10 = Vector3.Lerp(At(r, g + 1, b), At(r + 1, g + 1, b), t.X);
        var x01 = Vector3.Lerp(At(r, g, b + 1), At(r + 1, g, b + 1), t.X);
        var x11 = Vector3.Lerp(At(r, g + 1, b + 1), At(r + 1, g + 1, b + 1), t.X);
        return Vector3.Lerp(Vector3.Lerp(x00, x10, t.Y), Vector3.Lerp(x01, x11, t.Y), t.Z);
    }

    /// <summary>
    /// Red is the fastest-varying index, then green, then blue, matching the row order in the file.
    /// </summary>
    private Vector3 At(int r, int g, int b) => _values[r + Size * (g + Size * b)];
}
